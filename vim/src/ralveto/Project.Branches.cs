using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using ralveto.db;
using SQLite;
using vim;

namespace ralveto
{
	/// <summary>Cache key of the project settings in the documents cache.</summary>
	public static class ProjectSettingsDefines
	{
		public const string ExternalUUID = "project_settings";
	}

	/// <summary>Told when a branch was merged to main (set by the program that owns the project).</summary>
	public interface IProjectExternalInterface
	{
		void prj4_onMergedToMain(int from_revision_id);
	}

	public partial class Project
	{
		public IProjectExternalInterface externalInterface;

		// cached query of queryLastRevision
		private Func<SQLiteConnection, Responce> lastRevisionQuery;

		private sealed partial class BranchEmptyCheck
		{
			internal Project project;
			internal ProjectRev cur;
			internal bool empty;
			internal bool no_sync_vimed;
		}

		partial class PartRemover
		{
			internal Project project;
			internal int part_id;
			internal IDocument idoc;
		}

		/// <summary>A branch is empty when none of its revision rows holds content (see BranchEmptyCheck.check).</summary>
		bool Prj4_IsEmptyBranch(ProjectRev cur)
		{
			if (cur.branch_type == ProjectBranchType.none)
				return true;
			if (IsLocal && cur.branch_type == ProjectBranchType.viewer)
				return true;
			var q = new BranchEmptyCheck { project = this, cur = cur, no_sync_vimed = Prj4_ProjectSettings().no_sync_vimed == 1 };
			try_transaction_rollback(q.check);
			return q.empty;
		}

		/// <summary>
		/// Adds a revision row for a branch of the given type, based on the last revision (or the current one), and makes it
		/// current when isChangeCurrent. True at once when that revision already has the type; false for none, for projects
		/// older than v4.00 or when the branch folder can't be made. Branches other than viewer get their own folder.
		/// </summary>
		public bool Prj4_createRevisionBranch(ProjectBranchType branchType, bool isChangeCurrent = true, bool useMainLastRevision = true)
		{
			if (branchType == ProjectBranchType.none)
				return false;
			ProjectRev main_revision = _currentProjectRev;
			if (useMainLastRevision)
			{
				try_transaction_rollback((dbc) => {
					main_revision = dbc.Table<ProjectRev>().Where(pr => pr.branch_type == ProjectBranchType.main).OrderBy(pr => pr.number).LastOrDefault() ?? main_revision;
					return ResultInfo.Ok;
				});
			}
			if (main_revision != null)
			{
				if (ProjectParams.CompareVersions(main_revision.project_version, "v4.00") < 0)
					return false;
				if (main_revision.branch_type == branchType)
					return true;
			}
			var uuid = Guid.NewGuid().ToString("N");
			string folderName = null;
			if (branchType != ProjectBranchType.viewer)
			{
				folderName = ".branch_" + vim.Hash.Long(uuid);
				try
				{
					var folderPath = Path.Combine(Prj4_FolderPath(), folderName);
					if (Directory.Exists(folderPath))
						Directory.Delete(folderPath, true);
					Directory.CreateDirectory(folderPath);
				}
				catch (Exception exc)
				{
					Log.Write(exc.ToString());
					return false;
				}
			}
			var rev = new ProjectRev {
				branch_type = branchType,
				uuid = uuid,
				branch_folder = folderName,
				number = main_revision == null ? 0 : main_revision.number,
				project_version = main_revision == null ? "v4.00" : main_revision.project_version,
				author = main_revision == null ? null : main_revision.author,
				created = DateTime.UtcNow,
				home_viewpoint_uuid = main_revision == null ? null : main_revision.home_viewpoint_uuid,
			};
			var res = try_transaction_commit((dbc) => {
				dbc.Insert(rev);
				return ResultInfo.Ok;
			});
			if (res.IsOk && isChangeCurrent)
				_currentProjectRev = rev;
			return res.IsOk;
		}

		/// <summary>Deletes the rows of a branch revision (see BranchRowsDeleter.delete) and, after the commit, its folder.</summary>
		public bool Prj4_deleteBranch(ProjectRev cur, bool deleteBranchRecord = true)
		{
			if (cur == null || cur.branch_type == ProjectBranchType.none)
				return true;
			var r = try_transaction_commit(new BranchRowsDeleter { cur = cur, deleteBranchRecord = deleteBranchRecord }.delete);
			if (!r.IsOk)
				return false;
			if (!string.IsNullOrEmpty(cur.branch_folder))
			{
				try
				{
					var branch_folder = Path.Combine(Prj4_FolderPath(), cur.branch_folder);
					if (Directory.Exists(branch_folder))
						Directory.Delete(branch_folder, true);
				}
				catch (Exception exc)
				{
					Log.Write(exc.ToString());
				}
			}
			return true;
		}

		public bool Prj4_deleteBranches(ProjectBranchType branchType)
		{
			return try_transaction_commit(new BranchTypeDeleter { branchType = branchType, project = this }.deleteAll).IsOk;
		}

		/// <summary>Makes the viewer revision show the editor revision rev_number again (see RevisionRestore.replaceCurrentRevision).</summary>
		public ResultInfo prj4_restore_revision(int rev_number)
		{
			var cur = _currentProjectRev;
			if (cur == null || cur.branch_type != ProjectBranchType.viewer)
				return new ResultInfo(Result.WrongParameters, null, null);
			return try_transaction_commit(new RevisionRestore { rev_number = rev_number, cur = cur, project = this }.replaceCurrentRevision);
		}

		/// <summary>Copies the contents of the viewer revision of another project into this project's viewer revision.</summary>
		public ResultInfo prj4_37copy_to_viewer(Project from)
		{
			var cur = _currentProjectRev;
			if (cur == null || cur.branch_type != ProjectBranchType.viewer)
				return new ResultInfo(Result.WrongParameters, null, null);
			from.Prj4_selectViewerRevision();
			var from_rev = from._currentProjectRev;
			if (from_rev == null)
				return new ResultInfo(Result.UnexpectedError, null, null);
			var copier = new ContentCopier { from = from, from_rev = from_rev, copy_contents = new List<IContent>(), cur = cur, target = this };
			var r = from.try_transaction_rollback(copier.collectContents);
			if (!r.IsOk)
				return r;
			return try_transaction_commit(copier.copyContents);
		}

		/// <summary>The newest revision of the main branch (the committed ones), null when there is none.</summary>
		public ProjectRev Prj4_GetLatestMainCommited(SQLiteConnection dbc)
		{
			return dbc.Table<ProjectRev>().Where(row => row.branch_type == ProjectBranchType.main).OrderByDescending(row => row.number).FirstOrDefault();
		}

		/// <summary>Forgets the cloud copies: every location of the current revision loses its cloud hash, size and flag.</summary>
		public void Prj4_ClearCloudFlags()
		{
			try_transaction_commit(new CloudFlagClearer { clearCloudFlag = clearCloudFlag, project = this }.clearAll);
		}

		static void clearCloudFlag(IContent cnt)
		{
			if (cnt == null)
				return;
			for (int i = 0; i < cnt.Pathes(); i++)
			{
				ItemLocation loc = cnt.GetLocation(i);
				if (loc == null)
					continue;
				loc.cloud_hash = 0;
				loc.cloud_size = 0;
				loc.cloud_flags &= ~(int)ItemLocation.Flags.CLOUD_EXIST;
				cnt.UpdateLocation(i, loc);
			}
		}

		/// <summary>
		/// Turns a cloud project's revision (the viewer revision when revision is negative) into a local one: older
		/// projects are stamped v4.00, editor content is dropped on request, and the cloud flags are cleared.
		/// </summary>
		public ResultInfo prj4_cloud_to_local(int revision, bool exclude_editor_content = false)
		{
			var cur_number = Prj4_selectViewerRevision();
			if (revision >= 0)
			{
				if (cur_number != revision)
					cur_number = Prj4_selectRevisonByNumber(revision);
				if (cur_number != revision)
					return new ResultInfo(Result.WrongParameters, null, null);
			}
			var cur = _currentProjectRev;
			if (cur == null)
				return new ResultInfo(Result.WrongParameters, null, null);
			ResultInfo res;
			if (ProjectParams.CompareVersions(cur.project_version, "v4.00") < 0)
				res = try_transaction_commit(new RevisionVersionMarker { cur = cur, exclude_editor_content = exclude_editor_content, project = this }.markVersion);
			else
				res = try_transaction_commit((dbc) => {
					if (exclude_editor_content)
						prj4_remove_editor_content(dbc);
					return ResultInfo.Ok;
				});
			if (res.IsOk)
				Prj4_ClearCloudFlags();
			return res;
		}

		/// <summary>Gives every row of the project a new uuid (see renameGuids).</summary>
		public void Prj4_RenameGuids()
		{
			try_transaction_commit(renameGuids);
		}

		/// <summary>
		/// Bases the viewer revision on the last main revision, so it shows the main revisions that came in meanwhile,
		/// and tells the documents cache about them when documentsCacheApplyChanges. False without folder storage or
		/// viewer revision.
		/// </summary>
		public bool Prj4_updateViewerRevizionBranch(bool documentsCacheApplyChanges = true)
		{
			if (!IsFolderStorage)
				return false;
			int from_number = 0;
			bool changed = false;
			var res = try_transaction_commit((dbc) => {
				var viewer = dbc.Table<ProjectRev>().Where(r => r.branch_type == ProjectBranchType.viewer).FirstOrDefault();
				if (viewer == null)
					return new ResultInfo(Result.MissingObject, "no viewer revision", null);
				var main = dbc.Table<ProjectRev>().Where(r => r.branch_type == ProjectBranchType.main).OrderBy(r => r.number).LastOrDefault();
				if (main == null || main.number <= viewer.number)
					return ResultInfo.Ok;
				from_number = viewer.number;
				viewer.number = main.number;
				viewer.project_version = main.project_version;
				dbc.Update(viewer);
				if (_currentProjectRev != null && _currentProjectRev.id == viewer.id)
					_currentProjectRev = viewer;
				changed = true;
				return ResultInfo.Ok;
			});
			if (!res.IsOk)
				return false;
			if (changed && documentsCacheApplyChanges)
				Prj4_documentsCacheApplyChangesAfterUpdate(from_number + 1);
			return true;
		}

		/// <summary>
		/// Moves what an import revision holds (contents, documents and their files) into the viewer revision, made when
		/// missing (see ImportToViewerMove), and then deletes the import branch.
		/// </summary>
		public ResultInfo Prj4_moveImportToViewer(MoveImportToViewerArgs moveImportToViewerArgs)
		{
			if (moveImportToViewerArgs == null)
				return new ResultInfo(Result.WrongParameters, null, null);
			var q = new ImportToViewerMove { moveImportToViewerArgs = moveImportToViewerArgs, project = this };
			var res = try_transaction_rollback(q.loadImportRevision);
			if (!res.IsOk)
				return res;
			if (q.from.branch_type != ProjectBranchType.import)
				return new ResultInfo(Result.WrongParameters, null, null);
			res = try_transaction_commit(q.findOrCreateViewerBranch);
			if (!res.IsOk)
				return res;
			var from = q.from;
			var to = q.to;
			string from_folder = string.IsNullOrEmpty(from.branch_folder) ? Prj4_FolderPath() : Path.Combine(Prj4_FolderPath(), from.branch_folder);
			string to_folder = string.IsNullOrEmpty(to.branch_folder) ? Prj4_FolderPath() : Path.Combine(Prj4_FolderPath(), to.branch_folder);
			if (from_folder != to_folder && Directory.Exists(from_folder))
			{
				foreach (var src in Directory.GetFiles(from_folder, "*", SearchOption.AllDirectories))
				{
					var dst = Path.Combine(to_folder, Utils.SafeMakeRelativePath(from_folder, src));
					Utils.EnsureDirectory(dst);
					if (File.Exists(dst))
						File.Delete(dst);
					File.Move(src, dst);
				}
			}
			res = try_transaction_commit((dbc) => {
				foreach (var c in dbc.Table<db.Content>().Where(row => row.project_revision_id == from.id).ToList())
				{
					foreach (var old in dbc.Table<db.Content>().Where(row => row.project_revision_id == to.id && row.content_type == c.content_type).ToList())
						dbc.Delete<db.Content>(old.id);
					c.project_revision_id = to.id;
					dbc.Update(c);
				}
				foreach (var c in dbc.Table<DocumentContent>().Where(row => row.project_revision_id == from.id).ToList())
				{
					foreach (var old in dbc.Table<DocumentContent>().Where(row => row.project_revision_id == to.id && row.document_id == c.document_id && row.type == c.type).ToList())
						dbc.Delete<DocumentContent>(old.id);
					c.project_revision_id = to.id;
					dbc.Update(c);
				}
				foreach (var c in dbc.Table<DocumentPartContent>().Where(row => row.project_revision_id == from.id).ToList())
				{
					foreach (var old in dbc.Table<DocumentPartContent>().Where(row => row.project_revision_id == to.id && row.document_part_id == c.document_part_id && row.type == c.type).ToList())
						dbc.Delete<DocumentPartContent>(old.id);
					c.project_revision_id = to.id;
					dbc.Update(c);
				}
				foreach (var d in dbc.Table<db.Document>().Where(row => row.created_project_revision_id == from.id).ToList())
				{
					d.created_project_revision_id = to.id;
					dbc.Update(d);
				}
				foreach (var d in dbc.Table<db.DocumentPart>().Where(row => row.created_project_revision_id == from.id).ToList())
				{
					d.created_project_revision_id = to.id;
					dbc.Update(d);
				}
				return ResultInfo.Ok;
			});
			if (!res.IsOk)
				return res;
			if (_currentProjectRev != null && _currentProjectRev.id == from.id)
				_currentProjectRev = to;
			Prj4_deleteBranch(from);
			return ResultInfo.Ok;
		}

		/// <summary>
		/// Removes a document as seen from the current revision: one created in it is erased with its rows, an older one
		/// gets a path content without location in this revision.
		/// </summary>
		protected ResultInfo removeDocument(SQLiteConnection dbc, int id)
		{
			var cur = currentProjectRev;
			var doc = dbc.Table<db.Document>().Where(row => row.id == id).FirstOrDefault();
			if (doc == null)
				return new ResultInfo(Result.MissingObject);
			foreach (var c in dbc.Table<DocumentContent>().Where(row => row.document_id == id && row.project_revision_id == cur.id).ToList())
				dbc.Delete<DocumentContent>(c.id);
			if (doc.created_project_revision_id == cur.id)
			{
				foreach (var part in dbc.Table<db.DocumentPart>().Where(row => row.document_id == id).ToList())
				{
					foreach (var pc in dbc.Table<DocumentPartContent>().Where(row => row.document_part_id == part.id).ToList())
						dbc.Delete<DocumentPartContent>(pc.id);
					dbc.Delete<db.DocumentPart>(part.id);
				}
				dbc.Delete<db.Document>(id);
			}
			else
			{
				dbc.Insert(new DocumentContent { uuid = Guid.NewGuid().ToString("N"), document_id = id, project_revision_id = cur.id, type = DocumentContentType.path, location = null });
			}
			documentsCacheRemove(doc.external_uuid, null, true);
			return ResultInfo.Ok;
		}

		protected ResultInfo removeDocumentPart(SQLiteConnection dbc, int part_id, IDocument idoc)
		{
			return new PartRemover { project = this, part_id = part_id, idoc = idoc }.RemovePart(dbc);
		}

		/// <summary>Calls action for every content of the current revision (the newest row of each content type).</summary>
		void enum_content(SQLiteConnection dbc, Action<Content> action)
		{
			for (int i = 0; i < (int)ContentType.SIZE; i++)
			{
				var r = queryContent((ContentType)i);
				if (r == null || r.location == null)
					continue;
				var c = createContent(r.content_id, (ContentType)i, r.location, r.branch_folder) as Content;
				if (c != null)
					action(c);
			}
		}

		bool exist_local_content(SQLiteConnection dbc, ContentType type, out Responce responce)
		{
			responce = queryContent(type);
			return responce != null && responce.location != null;
		}

		/// <summary>True when the content's files are kept on the cloud (flag CLOUD_EXIST or a URL as name).</summary>
		static bool UriOrPathIsRemote(Responce responce)
		{
			if (responce == null || responce.location == null)
				return false;
			List<ItemLocation> items;
			try { items = ItemsLocation.Deserialize(responce.location).items; }
			catch (Exception) { return false; }
			if (items == null)
				return false;
			foreach (var it in items)
			{
				if (it == null)
					continue;
				if ((it.cloud_flags & (int)ItemLocation.Flags.CLOUD_EXIST) != 0)
					return true;
				if (it.file_name != null && (it.file_name.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || it.file_name.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
					return true;
			}
			return false;
		}

		/// <summary>Main revisions from fromNumber on (the first one the viewer has not seen) but the revision whose uuid is exclude.</summary>
		List<ProjectRev> revisionsAfter(SQLiteConnection dbc, int fromNumber, string exclude)
		{
			return dbc.Table<ProjectRev>().Where(r => r.branch_type == ProjectBranchType.main && r.number >= fromNumber).ToList()
				.Where(r => r.uuid != exclude).ToList();
		}

		/// <summary>
		/// What happened to the content of a type in the main revisions from fromNumber on: a combination of
		/// DocumentChange.Field.Added (first row), Updated (a later row) and Deleted (a row without location).
		/// </summary>
		int whatInRevisionHistory(ContentType type, int id, int fromNumber, string exclude)
		{
			int res = 0;
			var dbc = sqliteConnection;
			var revs = revisionsAfter(dbc, fromNumber, exclude);
			bool existedBefore = queryContentBefore(dbc, type, fromNumber);
			foreach (var rev in revs.OrderBy(r => r.number))
			{
				foreach (var c in dbc.Table<db.Content>().Where(row => row.project_revision_id == rev.id && row.content_type == type).ToList())
				{
					if (id != 0 && c.id != id)
						continue;
					if (c.location == null)
						res |= (int)DocumentChange.Field.Deleted;
					else
						res |= existedBefore ? (int)DocumentChange.Field.Updated : (int)DocumentChange.Field.Added;
					existedBefore = c.location != null;
				}
			}
			return res;
		}

		bool queryContentBefore(SQLiteConnection dbc, ContentType type, int number)
		{
			var ids = dbc.Table<ProjectRev>().Where(r => r.branch_type == ProjectBranchType.main && r.number < number).ToList().Select(r => r.id).ToList();
			return dbc.Table<db.Content>().Where(row => row.content_type == type).ToList().Any(row => ids.Contains(row.project_revision_id) && row.location != null);
		}

		/// <summary>Same for the documents of a type (id 0: all of them).</summary>
		int whatInRevisionHistory(DocumentType type, int id, int fromNumber, string exclude)
		{
			int res = 0;
			foreach (var kv in documentChangesAfter(type, id, fromNumber, exclude))
				res |= kv.Value;
			return res;
		}

		/// <summary>External uuids of the documents of a type changed in the main revisions from fromNumber on.</summary>
		List<string> documentUUIDsInRevisionHistory(DocumentType type, int id, int fromNumber, string exclude)
		{
			return documentChangesAfter(type, id, fromNumber, exclude).Keys.ToList();
		}

		Dictionary<string, int> documentChangesAfter(DocumentType type, int id, int fromNumber, string exclude)
		{
			var res = new Dictionary<string, int>();
			var dbc = sqliteConnection;
			var revs = revisionsAfter(dbc, fromNumber, exclude);
			var revIds = revs.Select(r => r.id).ToList();
			foreach (var doc in dbc.Table<db.Document>().Where(d => d.type == type).ToList())
			{
				if (id != 0 && doc.id != id)
					continue;
				int f = 0;
				foreach (var c in dbc.Table<DocumentContent>().Where(row => row.document_id == doc.id).ToList())
				{
					if (!revIds.Contains(c.project_revision_id))
						continue;
					if (c.type == DocumentContentType.path && c.location == null)
						f |= (int)DocumentChange.Field.Deleted;
					else
						f |= revIds.Contains(doc.created_project_revision_id) ? (int)DocumentChange.Field.Added : (int)DocumentChange.Field.Updated;
				}
				if (f != 0)
					res[doc.external_uuid ?? doc.uuid] = f;
			}
			return res;
		}

		/// <summary>Replaces the settings content of the current revision by content (none when content is null).</summary>
		void updateLocationAndSubType(Scene.VisibilityMapMetric metric, db.Content content)
		{
			var dbc = sqliteConnection;
			var cur = currentProjectRev;
			var type = content != null ? content.content_type : ContentType.e_settings;
			foreach (var c in dbc.Table<db.Content>().Where(row => row.project_revision_id == cur.id && row.content_type == type).ToList())
				dbc.Delete<db.Content>(c.id);
			if (content != null && content.location != null)
				dbc.Insert(content);
		}

		public partial class Scene
		{
			/// <summary>The scene description a settings content was written from (null: no description).</summary>
			public class VisibilityMapMetric
			{
				public vim.SceneDescContent desc { get; private set; }

				public VisibilityMapMetric(vim.SceneDescContent desc)
				{
					this.desc = desc;
				}
			}
		}

		ResultInfo prj4_AddViewPoint(SQLiteConnection dbc, db.Document doc, DocumentContent path_content, DocumentContent body_content)
		{
			dbc.Insert(doc);
			path_content.document_id = doc.id;
			body_content.document_id = doc.id;
			dbc.Insert(path_content);
			dbc.Insert(body_content);
			return ResultInfo.Ok;
		}

		/// <summary>Copies the files of a content from another project folder into this project.</summary>
		ResultInfo copyContentLocation(IContent content, string fromFolder, string branchFolder)
		{
			try
			{
				for (int i = 0; i < content.Pathes(); i++)
				{
					if (content.IsEmpty(i))
						continue;
					var src = Path.Combine(fromFolder, content.LocalPathByIndex(i));
					var dst = Path.Combine(Prj4_FolderPath(), content.LocalPathByIndex(i, branchFolder));
					if (!File.Exists(src))
						continue;
					Utils.EnsureDirectory(dst);
					File.Copy(src, dst, true);
				}
				return ResultInfo.Ok;
			}
			catch (Exception e)
			{
				return new ResultInfo(Result.IOError, e.Message, e);
			}
		}

		public partial class Content
		{
			/// <summary>Type of the content row it was read from, where known.</summary>
			public ContentType content_type { get; set; }

			/// <summary>A content is broken when one of its locations can't be read.</summary>
			public virtual ResultInfo checkDB(SQLiteConnection dbc)
			{
				try
				{
					for (int i = 0; i < Pathes(); i++)
						GetLocation(i);
					return ResultInfo.Ok;
				}
				catch (Exception e)
				{
					return new ResultInfo(Result.DBError, e.Message, e);
				}
			}
		}

		/// <summary>
		/// A document known only by its uuid: the documents cache holds it for a view that an update added or changed
		/// (Prj4_documentsCacheApplyChangesAfterUpdate) until the view is read again, which replaces it.
		/// </summary>
		public class ExternalDocumentEntity : IDocument
		{
			public DocumentType type { get; private set; }
			public string UUID { get; private set; }

			public ExternalDocumentEntity(DocumentType type, string uuid)
			{
				this.type = type;
				UUID = uuid;
			}

			public List<string> path { get { return null; } }
			public IContent Body { get { return null; } }
			public string author { get { return null; } }
			public DateTime created { get { return DateTime.MinValue; } }
			public bool removed { get; set; }
			public bool Remove() { return false; }
			public bool SaveChanges() { return false; }
			public bool IsChanged() { return false; }
			public ProjectRev Revision() { return null; }
			public List<ProjectRev> Revisions() { return new List<ProjectRev>(); }
			public IDocument SelectRevision(ProjectRev revision) { return null; }
			public bool RestoreRevision(ProjectRev revision) { return false; }
			public bool RemoveViewerRevision() { return false; }
			public void UpdateAfterSynk() { }
		}
	}
}
