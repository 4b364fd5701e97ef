/*
 * Nested helpers of Project, each taking its inputs through public fields and running one database
 * step on a SQLiteConnection: removing a document part, gathering what changed since a revision
 * number, and writing project settings, scene definitions and thumbnails. Most reach shared state
 * through the project field, above all currentProjectRev, which decides whether a row is edited in
 * place or a new row is written for the current revision. The caller must fill the fields before
 * calling the method. Every method shown returns ResultInfo.Ok; a First() that finds no row throws
 * instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SQLite;
using amazon.lib;
using ICSharpCode.SharpZipLib.Zip;
using ralveto.db;

namespace ralveto
{
public partial class Project : IEnumerable<ProjectEntry>, IDisposable
{
	partial class PartRemover
	{
		public amazon.lib.ResultInfo RemovePart(SQLiteConnection dbc)
		{

			// First() throws if the part row does not exist, so the part must already be in the
			// table.
			ralveto.db.DocumentPart doc_part = dbc.Table<ralveto.db.DocumentPart>().Where(row => row.id == this.part_id).First();
			var cur = project.currentProjectRev;
			// A part created in the current revision has no history to keep, so it and its
			// current-revision contents are deleted outright; an older part is instead marked
			// removed with a path content whose location is null.
			if(doc_part.created_project_revision_id == cur.id) {
				//新規
				dbc.Delete<ralveto.db.DocumentPart>(part_id);
				{
					//contentも削除
					var contents = dbc.Table<ralveto.db.DocumentPartContent>().Where(
						row => row.document_part_id == part_id && row.project_revision_id == cur.id
					);
					if(contents != null) {
						foreach(var a in contents) {
							dbc.Delete<ralveto.db.DocumentPartContent>(a.id);
						}
					}
				}
			}
			else {
				//更新
				var responce = project.queryDocumentPartContent(part_id, ralveto.db.DocumentContentType.path, null);
				// With no path content found, nothing is written for an older part, but the cache
				// entry below is still removed.
				if(responce != null) {
					// For example, a path row from revision 5 while the current revision is 7 gets
					// a new path row with a null location in revision 7, and revision 5 stays
					// untouched.
					if(responce.project_revision_id != cur.id) {
						//別のリビジョン->新しいデータを作成
						ralveto.db.DocumentPartContent content = new ralveto.db.DocumentPartContent() {
							uuid = Guid.NewGuid().ToString("N"),
							type = ralveto.db.DocumentContentType.path,
							document_part_id = part_id,
							location = null,
							project_revision_id = cur.id
						};
						dbc.Insert(content);
					}
					else {
						// The path row already belongs to this revision, so its location is
						// cleared in place rather than adding a second path row.
						var row2 = dbc.Table<ralveto.db.DocumentPartContent>().Where(
							row => row.id == responce.content_id
						).First();
						//同じリビジョン->locationを削除
						row2.location = null;
						dbc.Update(row2);
					}
					{
						//contentも削除
						var contents = dbc.Table<ralveto.db.DocumentPartContent>().Where(
							row => row.document_part_id == part_id && row.project_revision_id == cur.id
						);
						if(contents != null) {
							foreach(var a in contents) {
								// The path row is kept because its null location records the
								// removal; other content types of this revision for the part are
								// deleted.
								if(a.type != ralveto.db.DocumentContentType.path) {
									dbc.Delete<ralveto.db.DocumentPartContent>(a.id);
								}
							}
						}
					}

				}
			}
			// Runs on both branches, so the cache no longer holds the part after any removal.
			project.documentsCacheRemove(doc_part.external_uuid, idoc, true);
			return amazon.lib.ResultInfo.Ok;
		}
	}
	class SynkChangeCollector
	{
		/// <summary>
		/// Documents that get UpdateAfterSynk at the end of CollectChanges, keyed by uuid.
		/// </summary>
		public Dictionary<string, IDocument> changes;
		public int fromNumber;
		public bool homeViewPointChanged;
		/// <summary>
		/// Revision uuid left out of every query below.
		/// </summary>
		public string exclude;
		public bool editorSettingsChanged;
		public bool viewerSceneChanged;
		/// <summary>
		/// Called with the external uuid of each changed document or part found by the queries.
		/// </summary>
		public Action<string> addChangedDocument;
		public List<string> view_added;
		public List<string> sheet_added;
		public List<string> track_added;

		public void AddChange(string uuid)
		{
			//新しく追加する
			Project.IDocument idoc;
			// Only documents already in documents_cache are added, and a uuid already present is
			// ignored, so repeated calls are harmless.
			if(!changes.ContainsKey(uuid) && project.documents_cache.TryGetValue(uuid, out idoc)) {
				changes.Add(uuid, idoc);
			}
		}
		public Project project;
		public amazon.lib.ResultInfo CollectChanges(SQLiteConnection dbc)
		{
			ProjectRev cur = project.currentProjectRev;
			//ホーム視点が変更されたか
			if(!project.Prj4_PropAsBool(ProjectPropType.home_viewpoint_changed)) {
				ProjectRev p = dbc.Table<ProjectRev>().Where(row => row.number == (fromNumber - 1) && row.branch_type == ProjectBranchType.main).FirstOrDefault();
				if(p != null) {
					homeViewPointChanged = !string.Equals(p.home_viewpoint_uuid, project._currentProjectRev.home_viewpoint_uuid);
				}
			}
			// Each query counts revisions on the main branch plus the current revision, numbered
			// fromNumber or higher and not matching exclude; any result row means a settings
			// content was written in that range.
			List<Responce> settings = dbc.Query<Responce>(@"SELECT max(pr.number) AS number
				FROM Content c
				INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id
				WHERE (pr.branch_type == ? OR pr.id == ?) AND pr.number >= ? AND pr.uuid != ? AND c.content_type == ? GROUP BY c.content_type",
				ProjectBranchType.main, cur.id, fromNumber, exclude, ContentType.e_settings);
			if(settings != null && settings.Count > 0) {
				editorSettingsChanged = true;
			}
			// Content types below v_scene_SIZE are the viewer scene contents, so any such row in
			// the range sets viewerSceneChanged.
			List<Responce> content = dbc.Query<Responce>(@"SELECT max(pr.number) AS number
				FROM Content c
				INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id
				WHERE (pr.branch_type == ? OR pr.id == ?) AND pr.number >= ? AND pr.uuid != ? AND c.content_type < ? GROUP BY c.content_type",
				ProjectBranchType.main, cur.id, fromNumber, exclude, ralveto.db.ContentType.v_scene_SIZE);
			if(content != null && content.Count > 0) {
				viewerSceneChanged = true;
			}
			// GROUP BY d.id gives one row per document, so each changed document is reported once
			// however many revisions touched it.
			List<Responce> changed = dbc.Query<Responce>(@"SELECT max(pr.number) AS number, d.external_uuid AS external_uuid 
				FROM DocumentContent dc
				INNER JOIN Document d ON dc.document_id == d.id
				INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id
				WHERE (pr.branch_type == ? OR pr.id == ?) AND pr.number >= ? AND pr.uuid != ? GROUP BY d.id",
				ProjectBranchType.main, cur.id, fromNumber, exclude);
			if(changed != null) {
				foreach(Responce row in changed) {
					addChangedDocument(row.external_uuid);
				}
			}
			// Documents created in the range are sorted by type; types other than view, sheet and
			// track are dropped.
			List<Responce> added = dbc.Query<Responce>(@"SELECT max(pr.number) AS number, d.external_uuid AS external_uuid, d.type AS document_type 
				FROM Document d
				INNER JOIN ProjectRev pr ON d.created_project_revision_id == pr.id
				WHERE (pr.branch_type == ? OR pr.id == ?) AND pr.number >= ? AND pr.uuid != ? GROUP BY d.id",
				ProjectBranchType.main, cur.id, fromNumber, exclude);
			if(added != null) {
				foreach(ralveto.db.Responce row in added) {
					switch(row.document_type) {
						case ralveto.db.DocumentType.view:
							view_added.Add(row.external_uuid);
							break;
						case ralveto.db.DocumentType.sheet:
							sheet_added.Add(row.external_uuid);
							break;
						case ralveto.db.DocumentType.track:
							track_added.Add(row.external_uuid);
							break;
					}
				}
			}
			List<Responce> changed_part = dbc.Query<Responce>(@"SELECT max(pr.number) AS number, dp.external_uuid AS external_uuid
				FROM DocumentPartContent dpc
				INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id
				INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id
				WHERE (pr.branch_type == ? OR pr.id == ?) AND pr.number >= ? AND pr.uuid != ? GROUP BY dp.id",
				ProjectBranchType.main, cur.id, fromNumber, exclude);
			if(changed_part != null) {
				foreach(ralveto.db.Responce row in changed_part) {
					addChangedDocument(row.external_uuid);
				}
			}
			// Created parts are sorted into the same lists; only view and sheet part types are
			// handled.
			List<Responce> added_part = dbc.Query<Responce>(@"SELECT max(pr.number) AS number, dp.external_uuid AS external_uuid, dp.type AS document_part_type 
				FROM DocumentPart dp
				INNER JOIN ProjectRev pr ON dp.created_project_revision_id == pr.id
				WHERE (pr.branch_type == ? OR pr.id == ?) AND pr.number >= ? AND pr.uuid != ? GROUP BY dp.id",
				ProjectBranchType.main, cur.id, fromNumber, exclude);
			if(added_part != null) {
				foreach(ralveto.db.Responce row in added_part) {
					switch(row.document_part_type) {
						case ralveto.db.DocumentPartType.view:
							view_added.Add(row.external_uuid);
							break;
						case ralveto.db.DocumentPartType.sheet:
							sheet_added.Add(row.external_uuid);
							break;
					}
				}
			}
			// Notifications are sent only after every query has run, so the flags are complete
			// when the project reacts.
			if(editorSettingsChanged) {
				project.opEditorSettingsChanged(true);
			}
			if(viewerSceneChanged) {
				project.opViewerSceneChanged(true);
			}
			if(homeViewPointChanged) {
				project.opHomeViewPointChanged(true);
			}
			foreach(var i in changes) {
				var p = i.Value;
				p.UpdateAfterSynk();
			}
			// Each added uuid is fetched through the project by its kind, tracks first, then view
			// points, then sheets.
			foreach(var tr in track_added) {
				var t1 = project.Prj4_GetTrack(tr, null);
			}
			foreach(var vw in view_added) {
				var t2 = project.Prj4_GetViewPoint(vw, null);
			}
			foreach(var sh in sheet_added) {
				var t3 = project.Prj4_GetSheet(sh, null);
			}
			return amazon.lib.ResultInfo.Ok;
		}

	}
	class ProjectSettingsWriter
	{
		public ralveto.db.Content db_settings;
		public Project project;

		public amazon.lib.ResultInfo Write(SQLiteConnection dbc)
		{
			// A null revision argument is used for the current settings lookup.
			ralveto.db.Responce responce = project.queryContent(ContentType.p_settings, null);
			if(responce != null) {
				ralveto.db.Content db_retrieved = dbc.Table<ralveto.db.Content>().Where(row => row.id == responce.content_id).First();
				// Equal location means nothing changed, so no row is written and the viewer flag
				// is left alone.
				if(Utils.IsEquals(db_retrieved.location, db_settings.location)) {
					return amazon.lib.ResultInfo.Ok;
				}
				// Settings already written in this revision are edited in place instead of adding
				// a second row.
				if(responce.project_revision_id == project.currentProjectRev.id) {
					db_retrieved.location = db_settings.location;
					dbc.Update(db_retrieved);
					if(project.currentProjectRev.branch_type == ProjectBranchType.viewer) {
						//比較先がviewer作成中の場合
						int main_revision_id = project.Prj4_PropAsInt(ProjectPropType.last_revision_id);
						// Zero means no last revision id is stored, so the comparison with main is
						// skipped.
						if(main_revision_id != 0) {
							var rev_main = dbc.Table<ralveto.db.ProjectRev>().Where(row => row.id == main_revision_id).FirstOrDefault();
							if(rev_main != null) {
								var responce_main = project.queryContent(ContentType.p_settings, rev_main);
								var db_retrieved_main = responce_main == null ? null : dbc.Table<ralveto.db.Content>().Where(row => row.id == responce_main.content_id).First();
								// If the viewer edit now matches main's settings, the viewer row
								// is redundant and is deleted, then the viewer-branch flag is
								// recomputed instead of forced on.
								if(db_retrieved_main != null && Utils.IsEquals(db_retrieved_main.location, db_settings.location)) {
									//mainと同じになる場合は削除
									dbc.Delete(db_retrieved);
									project.prj4_do_viewer_branch_changed(project.prj4_is_viewer_branch_changed());
								}
							}
						}
					}


					return amazon.lib.ResultInfo.Ok;
				}
			}
			// Reached when there are no settings yet or they come from an older revision; the new
			// row makes the viewer branch count as changed.
			dbc.Insert(db_settings);
			project.prj4_do_viewer_branch_changed(true);
			return amazon.lib.ResultInfo.Ok;
		}

	}
	class SceneDefinitionChecker
	{
		public bool exist;
		public Project project;

		public amazon.lib.ResultInfo Check(SQLiteConnection dbc)
		{
			// Zero means there is no main revision, and exist keeps whatever value it had.
			int main_revision_id = project.Prj4_QueryLastRevision(ProjectBranchType.main);
			if(main_revision_id == 0) {
				return amazon.lib.ResultInfo.Ok;
			}
			ralveto.db.ProjectRev rev = dbc.Table<ralveto.db.ProjectRev>().Where(
					row => row.id == main_revision_id
				).First();
			ralveto.db.Responce responce = project.queryContent(ContentType.v_scene_definition, rev);
			// A definition row with a null location counts as absent.
			if(responce != null && responce.location != null) {
				exist = true;
			}
			else {
				exist = false;
			}

			return amazon.lib.ResultInfo.Ok;
		}
	}
	class SceneDefinitionWriter
	{
		public ralveto.db.Responce responce;
		public amazon.lib.ResultInfo Write(SQLiteConnection dbc)
		{
			ProjectRev cur = project.currentProjectRev;
			// When responce already belongs to this revision, every scene content of this revision
			// is deleted, and the definition is queried again to find what older revisions still
			// hold.
			if(responce.project_revision_id == cur.id) {
				//更新なので削除してから挿入
				var deleteres = dbc.Table<ralveto.db.Content>().Where(
					row => row.project_revision_id == cur.id && row.content_type < ralveto.db.ContentType.v_scene_SIZE
				);
				if(deleteres != null) {
					foreach(ralveto.db.Content c1 in deleteres) {
						dbc.Delete<ralveto.db.Content>(c1.id);
					}
				}
				responce = project.queryContent(ContentType.v_scene_definition, null);
				// For example, if the older definition has location L, a new row with L is written
				// for this revision; if none remains or its location is null, nothing is inserted.
				if(responce == null || responce.location==null) {
					return amazon.lib.ResultInfo.Ok;
				}
			}
			{
				//挿入
				ralveto.db.Content content = new ralveto.db.Content() {
					uuid = Guid.NewGuid().ToString("N"),
					project_revision_id = cur.id,
					content_type = ralveto.db.ContentType.v_scene_definition,
					location = responce.location,
				};
				dbc.Insert(content);
				return amazon.lib.ResultInfo.Ok;
			}
		}
		public Project project;
	}
	class ThumbnailWriter
	{
		public ralveto.db.Content content;
		public Project project;
		public amazon.lib.ResultInfo Write(SQLiteConnection dbc)
		{
			ralveto.db.Responce responce = project.queryContent(ContentType.thumb, null);
			// An existing thumbnail with a null location is not reused, so a new row is inserted.
			if(responce != null && responce.location!=null) {
				ralveto.db.Content content_org = dbc.Table<ralveto.db.Content>().Where(row => row.id == responce.content_id).First();
				// Only a thumbnail row of the current revision is changed in place; older
				// revisions keep their rows and get a new one.
				if(content_org.project_revision_id == project.currentProjectRev.id) {
					content_org.location = content.location;
					dbc.Update(content_org);
					return amazon.lib.ResultInfo.Ok;
				}
			}
			dbc.Insert(content);
			return amazon.lib.ResultInfo.Ok;
		}
	}
	partial class CadCreation
	{
		public ralveto.db.Responce path_responce;
		public Project.Cad cad;
		public ProjectRev projectRev;
		public Project project;
	}
}
}
