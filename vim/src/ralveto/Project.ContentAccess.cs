/*
 * Reads and writes project content and documents for the current project revision, stored as rows
 * in an SQLite database with their payload files under the project folder or its branch folder.
 * Most write methods refuse to run while the current revision is main. They copy any payload to
 * disk first and only then insert a new row through try_transaction_commit, so a failed copy
 * leaves no row behind. Tracks, views, sheets and project settings are held in documents_cache,
 * keyed by external UUID. After an update, Prj4_documentsCacheApplyChangesAfterUpdate rebuilds
 * that cache from revision history and reports each change through documentsCacheChange to
 * OnDocumentListChanged subscribers.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using amazon.lib;
using LitJson;

using SQLite;

using ContentType = ralveto.db.ContentType;
using DocumentType = ralveto.db.DocumentType;
using ProjectRev = ralveto.db.ProjectRev;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

using Project = ralveto.Project;

namespace ralveto
{
	public partial class Project : IEnumerable, IDisposable, IEnumerable<ProjectEntry>
	{
		#region 4.X

		#region document changes

		/// <summary>
		/// Records one document change for listeners and does nothing while the cache is disabled.
		/// The viewer branch is marked changed first, unless the caller passes false or
		/// viewer_branch_changed_enable has been cleared. A change is queued only when
		/// OnDocumentListChanged has a subscriber. The list is created on first use, the change is
		/// appended, and tryAddDocumentsCacheAction is called to deliver it.
		/// </summary>
		private void documentsCacheChange(string ExternalUUID, IDocument idoc, DocumentChange.Field fields, bool update_viewer_branch_changed = true)
		{
			if (!isDocumentsCacheEnabled()) {
				return;
			}

			if (update_viewer_branch_changed && viewer_branch_changed_enable) {
				prj4_do_viewer_branch_changed(true);
			}

			if (OnDocumentListChanged != null) {
				if (_documentsCacheChanged == null) {
					_documentsCacheChanged = new List<DocumentChange>();
				}

				_documentsCacheChanged.Add(new DocumentChange(){doc = idoc, fields = fields});
				tryAddDocumentsCacheAction();
			}
		}

		/// <summary>
		/// Shuts the document cache down before the project closes. The flag is cleared first, so
		/// later documentsCacheChange calls return at once. With an OnDocumentListClosed
		/// subscriber, every cached document is copied to a list, the cache is emptied and the list
		/// is handed over. A handler exception is logged, not rethrown. Without a subscriber the
		/// cache is left filled. Any pending delivery action is then taken off
		/// vim.MainThreadActions.
		/// </summary>
		public void Prj4_DocumentCacheBeforeCloseProject()
		{
			if (!isDocumentsCacheEnabled()) {
				return;
			}

			documents_cache_enabled = false;

			if (OnDocumentListClosed != null) {
				var lst = new List<IDocument>(documents_cache.Count);
				foreach(var kv in documents_cache) {
					lst.Add(kv.Value);
				}

				documents_cache.Clear();

				try { OnDocumentListClosed(lst); }
				catch(Exception ex) { Log.Write(ex.ToString()); }
			}

			if (doDocumentsCacheAction != null) {
				vim.MainThreadActions.Rem(doDocumentsCacheAction);
				doDocumentsCacheAction = null;
			}
		}

		#endregion document changes

		#endregion 4.X

		/// <summary>
		/// Rebuilds documents_cache from the revision history queried with fromNumber and exclude,
		/// and reports each reloaded document. viewer_branch_changed_enable is cleared for the pass
		/// and set back to true at the end, whatever it was on entry. Nothing happens when the
		/// cache is disabled or no project revision is current.
		/// </summary>
		public void Prj4_documentsCacheApplyChangesAfterUpdate(int fromNumber, string exclude = "")
		{
			if (!isDocumentsCacheEnabled()) {
				return;
			}

			if (_currentProjectRev == null) {
				return;
			}

			viewer_branch_changed_enable = false;

			bool editorSettingsChanged = false;
			bool viewerSceneChanged = false;
			bool homeViewPointChanged = false;

			// Scratch dictionary: each pass below copies the surviving cache entries into it,
			// swaps it in as documents_cache, and starts a fresh one.
			Dictionary<string, IDocument> changes = new Dictionary<string, IDocument>();

			// UUIDs the history reports as added or updated, per type. An empty list means that
			// type's cached entries are carried over untouched.
			List<string> track_added = new List<string>();
			List<string> view_added = new List<string>();
			List<string> sheet_added = new List<string>();

			// Moves a cached entry into changes. Because changes later becomes documents_cache,
			// the entry survives the rebuild without passing the first filter.
			Action<string> addChangedDocument = delegate(string external_uuid) {
				if (documents_cache.ContainsKey(external_uuid)) {
					changes[external_uuid] = documents_cache[external_uuid];
					documents_cache.Remove(external_uuid);
				}
			};

			try_transaction_rollback((SQLite.SQLiteConnection dbc) => {
				// Any of Added, Updated or Deleted in the settings history counts as a change.
				int projectSettingsChanges = 	(int)DocumentChange.Field.Added | 
												(int)DocumentChange.Field.Updated | 
												(int)DocumentChange.Field.Deleted;

				if ((whatInRevisionHistory(ContentType.p_settings, 0, fromNumber, exclude) & projectSettingsChanges) != 0) {
					addChangedDocument(ProjectSettingsDefines.ExternalUUID);
					editorSettingsChanged = true;
				}

				// Editor settings have no cache entry, so only the flag is set.
				if ((whatInRevisionHistory(	ContentType.e_settings, 0, fromNumber, exclude) & projectSettingsChanges) != 0) {

					editorSettingsChanged = true;
				}

				// A list is filled only when the history reports Added or Updated for that type. A
				// history with only Deleted leaves the list empty, so those cached entries stay as
				// they were.
				if ((whatInRevisionHistory(	DocumentType.track, 0, fromNumber, exclude) & 
					((int)DocumentChange.Field.Added | (int)DocumentChange.Field.Updated)) != 0) {
					track_added = documentUUIDsInRevisionHistory(DocumentType.track, 0, fromNumber, exclude);
				}

				if ((whatInRevisionHistory(	DocumentType.dimension_viewer_view, 0, fromNumber, exclude) & 
					((int)DocumentChange.Field.Added | (int)DocumentChange.Field.Updated)) != 0) {
					sheet_added = documentUUIDsInRevisionHistory(DocumentType.dimension_viewer_view, 0, fromNumber, exclude);
				}

				if ((whatInRevisionHistory( DocumentType.m_view, 0, fromNumber, exclude) & 
					((int)DocumentChange.Field.Added | (int)DocumentChange.Field.Updated)) != 0) {
					view_added = documentUUIDsInRevisionHistory(DocumentType.m_view, 0, fromNumber, exclude);
				}

				// collect changes

				#region track changed
				{
					// First pass: keep every cached entry that is not in any of the three reload
					// lists. View and sheet entries dropped here are rebuilt by the later passes.
					foreach(KeyValuePair<string, IDocument> addDoc in documents_cache) {
						if (track_added.Contains(addDoc.Key)) {
							continue;
						}

						if (view_added.Contains(addDoc.Key)) {
							continue;
						}

						if (sheet_added.Contains(addDoc.Key)) {
							continue;
						}

						changes[addDoc.Key] = addDoc.Value;
					}

					documents_cache = changes;
					changes = new Dictionary<string, IDocument>();

					// Each track is read at currentProjectRev, which also keeps Prj4_GetTrack from
					// caching it. Example: cache {A, B} with track_added [B] leaves {A} after the
					// filter, so B is reported as Added. With cache {B} only, the cache is empty
					// at that point and B is reported as None. A UUID listed twice is found the
					// second time and reported as Updated, or as Deleted when the track is null.
					foreach(string UUID in track_added) {
						Track track = Prj4_GetTrack(UUID, currentProjectRev);
						if (!documents_cache.ContainsKey(UUID)) {
							documentsCacheChange(UUID, track, 
								(documents_cache.Count == 0) ? DocumentChange.Field.None : DocumentChange.Field.Added, 
								false);
						} else {
							documentsCacheChange(UUID, track, 
								(track == null) ? DocumentChange.Field.Deleted : DocumentChange.Field.Updated, 
								false);
						}
						// The track is stored after its change is queued, so a later duplicate in
						// the list sees it. A null track from Prj4_GetTrack is passed on as is.
						documentsCacheAdd(UUID, track);
					}
				}
				#endregion track changed

				#region m_view changed
				{
					// Second pass drops only cached views being reloaded. Tracks added just above
					// are kept because only view_added is checked.
					foreach(KeyValuePair<string, IDocument> addDoc in documents_cache) {
						if (view_added.Contains(addDoc.Key)) {
							continue;
						}

						changes[addDoc.Key] = addDoc.Value;
					}

					documents_cache = changes;
					changes = new Dictionary<string, IDocument>();

					foreach(string UUID in view_added) {
						if (homeViewPointChanged) {}
						else {
							homeViewPointChanged = true;
						}

						// Uses the cached view or else wraps the type and UUID in an
						// ExternalDocumentEntity, so view is never null when its change is
						// reported.
						IDocument view = documentsCacheGet(UUID);
						if (view == null) {
							view = new ExternalDocumentEntity(DocumentType.m_view, UUID);
						}
						if (!documents_cache.ContainsKey(UUID)) {
							documentsCacheChange(UUID, view, 
								(documents_cache.Count == 0) ? DocumentChange.Field.None : DocumentChange.Field.Added, 
								false);
						} else {
							documentsCacheChange(UUID, view, 
								(view == null) ? DocumentChange.Field.Deleted : DocumentChange.Field.Updated, 
								false);
						}
						documentsCacheAdd(UUID, view);
					}
				}
				#endregion m_view changed

				#region dimension_viewer_view changed
				{
					// Third pass does the same for sheets, reading each at currentProjectRev
					// through Prj4_GetSheet.
					foreach(KeyValuePair<string, IDocument> addDoc in documents_cache) {
						if (sheet_added.Contains(addDoc.Key)) {
							continue;
						}

						changes[addDoc.Key] = addDoc.Value;
					}

					documents_cache = changes;
					changes = new Dictionary<string, IDocument>();

					foreach(string UUID in sheet_added) {
						Sheet sheet = Prj4_GetSheet(UUID, currentProjectRev);
						if (!documents_cache.ContainsKey(UUID)) {
							documentsCacheChange(UUID, sheet, 
								(documents_cache.Count == 0) ? DocumentChange.Field.None : DocumentChange.Field.Added, 
								false);
						} else {
							documentsCacheChange(UUID, sheet, 
								(sheet == null) ? DocumentChange.Field.Deleted : DocumentChange.Field.Updated, 
								false);
						}
						documentsCacheAdd(UUID, sheet);
					}

				}
				#endregion dimension_viewer_view changed

				// An empty cache is kept as is. Otherwise the entries are copied into a fresh
				// dictionary that replaces documents_cache.
				if (documents_cache.Count == 0) {
					return ResultInfo.Ok;
				}

				#region collect changes
				foreach(var kv in documents_cache) {
					changes[kv.Key] = kv.Value;
				}

				// Clearing the old dictionary leaves changes intact, since changes already holds
				// every entry.
				documents_cache.Clear();
				documents_cache = changes;
				
				#endregion collect changes

				return ResultInfo.Ok;
			});

			// Only reached after the transaction call. The early returns above leave the flag as
			// it was.
			viewer_branch_changed_enable = true;
		}

		/// <summary>
		/// </summary>
		/// <returns>The project settings.</returns>
		public vim.ProjectSettingsLocation Prj4_ProjectSettings()
		{
			// With no settings row or no location bytes, a new default ProjectSettingsLocation is
			// returned instead of null.
			var responce = queryContent(ralveto.db.ContentType.p_settings);
			if (responce == null || responce.location == null) {
				return new vim.ProjectSettingsLocation();
			}

			return vim.ProjectSettingsLocation.Deserialize(responce.location);
		}

		/// <summary>
		/// </summary>
		/// <param name="settings">Settings.</param>
		public bool Prj4_UpdateProjectSettings(vim.ProjectSettingsLocation settings)
		{
			// Each update inserts a new p_settings row with a fresh UUID for the current revision,
			// with the serialized settings stored in location. Existing rows are not changed.
			if (Prj4_currentProjectRevIsMain()) {
				return false;
			}

			var db_settings = new ralveto.db.Content() {
				uuid = System.Guid.NewGuid().ToString("N"),
				content_type = ralveto.db.ContentType.p_settings,
				project_revision_id = currentProjectRev.id,
				location = vim.ProjectSettingsLocation.SerializeToBytes(settings)
			};
			
			var res = this.try_transaction_commit((SQLiteConnection dbc) => {
				dbc.Insert(db_settings);

				return ResultInfo.Ok;
			});

			return res.IsSucceeded;
		}

		/// <summary>
		/// </summary>
		/// <returns><c>true</c>, if existe viewer scene was ised, <c>false</c> otherwise.</returns>
		public bool Prj4_IsExistViewerScene()
		{
			// Only checks that a file name can be resolved from the stored row, not that the file
			// is on disk.
			return !string.IsNullOrEmpty(Prj4_ViewerScene_DefinitionLocalFileName());
		}

		/// <summary>
		/// Prj4s the viewer scene definition local file name.
		/// </summary>
		/// <returns>The viewer scene definition local file name.</returns>
		public string Prj4_ViewerScene_DefinitionLocalFileName()
		{
			// Returns the first item's file name, joined to branch_folder when the row has one.
			// For example, branch "b1" and file "scene" give "b1/scene" on a system that uses "/".
			// A location that fails to deserialize or has no first item is logged and yields null.
			var responce = queryContent(ralveto.db.ContentType.v_scene_definition);
			if (responce == null || responce.location == null) {
				return null;
			}

			try {				
				var location = vim.ItemsLocation.Deserialize(responce.location);
				if (String.IsNullOrEmpty(responce.branch_folder)) {
					return location.items[0].file_name;
				} else {
					return Path.Combine(responce.branch_folder, location.items[0].file_name);
				}
			} catch (Exception e) {
				Log.Write(e.ToString());
			}

			return null;
		}

		/// <summary>
		/// </summary>
		/// <returns><c>true</c>, if viewer scene on cloud, <c>false</c> otherwise.</returns>
		public bool Prj4_IsViewerScenePresentOnCloud()
		{
			// Local projects never report a cloud scene. Otherwise the scene definition row counts
			// only when exist_local_content finds it and UriOrPathIsRemote says its location is
			// remote. The transaction result is not used; exist alone decides.
			if (IsLocal) {
				return false;
			}

			bool exist = false;
			var result = this.try_transaction_rollback((SQLiteConnection dbc) => {
				ralveto.db.Responce responce;
				if (exist_local_content(dbc, ralveto.db.ContentType.v_scene_definition, out responce)) {
					if (UriOrPathIsRemote(responce)) {
						exist = true;
					}
				}

				return ResultInfo.Ok;
			});

			return exist;
		}

		/// <summary>
		/// </summary>
		/// <returns><c>true</c>, if viewer scene was removed, <c>false</c> otherwise.</returns>
		public bool Prj4_RemoveViewerScene()
		{
			// Removal is recorded by inserting a new scene definition row whose location is
			// Utils.DELETED, not by deleting rows. With no current scene it returns true without
			// writing. opViewerSceneChanged runs whatever the insert result was, and the return
			// value reports the insert.
			if (Prj4_currentProjectRevIsMain()) {
				return false;
			}

			var responce = queryContent(ralveto.db.ContentType.v_scene_definition);
			if (responce == null || responce.location == null) {
				return true;
			}

			var res = this.try_transaction_commit((SQLiteConnection dbc) => {		
				ralveto.db.Content content = new ralveto.db.Content() {
					uuid = System.Guid.NewGuid().ToString("N"),
					content_type = ralveto.db.ContentType.v_scene_definition,
					project_revision_id = currentProjectRev.id,
					location = Utils.DELETED
				};

				dbc.Insert(content);

				return ResultInfo.Ok;
			});

			opViewerSceneChanged(true);

			return res.IsOk;
		}

		/// <summary>
		/// Prj4s the viewer scene open properies.
		/// </summary>
		public Project.ViewerSceneProps Prj4_ViewerSceneOpenProps()
		{	
			// Null when no scene property row or location exists. Otherwise the row is wrapped
			// first in ViewerScenePropsContent, then in ViewerSceneProps.
			var responce = queryContent(ralveto.db.ContentType.v_scene_property);
			if (responce == null || responce.location == null) {
				return null;
			}

			var viewer_content = new ViewerScenePropsContent(this, responce);
			return new ViewerSceneProps(viewer_content);
		}

		/// <summary>
		/// localParams.title is updated only after the property write succeeds. With set_changed,
		/// title_changed is set and the viewer branch is marked changed. The result of that second
		/// write is neither checked nor returned.
		/// </summary>
		public ResultInfo Prj4_UpdateTitle(string title, bool set_changed = true)
		{
			var result = Prj4_PropSet(ralveto.db.ProjectPropType.title, title);
			if (result.IsOk) {
				localParams.title = title;

				if (set_changed) {
					Prj4_PropSet (ralveto.db.ProjectPropType.title_changed, true);
					prj4_do_viewer_branch_changed(true);
				}
			}

			return result;
		}

		/// <summary>
		/// Prj4s the get trumb.
		/// </summary>
		/// <returns>The get trumb.</returns>
		public Trumb Prj4_GetTrumb()
		{
			// Thumbnails resolve only for FolderStorage; any other storage gets null.
			if (storage is FolderStorage == false) {
				return null;
			}

			var responce = queryContent(ralveto.db.ContentType.thumb);
			if (responce == null || responce.location == null) {
				return null;
			}

			return new Trumb(this, responce);
		}

		/// <summary>
		/// Other storages fall back to GetLocalPreviewSmallStream. Folder storage opens the Preview
		/// stream of the thumbnail row, or returns null when there is none.
		/// </summary>
		public Stream Prj4_GetLocalPreviewSmallStream()
		{
			if (storage is FolderStorage == false) {
				return GetLocalPreviewSmallStream();
			}

			var responce = queryContent(ralveto.db.ContentType.thumb);
			if (responce == null || responce.location == null) {
				return null;
			}

			return new Trumb(this, responce).GetStream(ContentSubtype.Preview);
		}

		/// <summary>
		/// Prj4s the update thumb.
		/// </summary>
		public ResultInfo Prj4_UpdateTrumb(Stream small_stream, string contentType, bool dispose_stream = true)
		{
			// Checks run in order: a null stream gives WrongParameters, then the main revision
			// gives SQLError. In both cases the stream is not disposed.
			if (small_stream == null) {
				return new ResultInfo(Result.WrongParameters, null, null);
			}

			if (Prj4_currentProjectRevIsMain()) {
				return new ResultInfo(Result.SQLError, null, null);
			}

			// The row UUID doubles as the file name. Only the exact string "image/jpeg" gets
			// ScreenshotExtension; any other type, such as "image/JPEG", gets ".png".
			var content = new ralveto.db.Content() {
				uuid = System.Guid.NewGuid().ToString("N"),
				project_revision_id = currentProjectRev.id,
				content_type = ralveto.db.ContentType.thumb
			};

			string file_name = ("image/jpeg".Equals(contentType) ? content.uuid + ScreenshotExtension : content.uuid + ".png");

			vim.ItemsLocation location = vim.ItemsLocation.CreateEmpty(1);
			location.items[0].file_name = file_name;

			content.location = vim.ItemsLocation.SerializeToBytes(location);

			// A Trumb over the unsaved row supplies the destination path under the current branch
			// folder before anything is written.
			var thumb = new Trumb(this, new ralveto.db.Responce() {
				location = content.location,
				branch_folder = currentProjectRev.branch_folder
			});

			try {
				// Streams over 8 MiB (8,388,608 bytes) are rejected. A stream that cannot report
				// Length throws into the catch below.
				if (small_stream.Length > (1024 * 1024 * 8)) {
					if (dispose_stream) {
						small_stream.Dispose();
					}

					return new ResultInfo(Result.WrongParameters, String.Format("Max upload size = {0}", 1024 * 1024 * 8), null);
				}

				byte[] data = new byte[16*1024];
				
				string destFileName = thumb.FullLocalPath(ContentSubtype.Preview);
				Utils.EnsureDirectory(destFileName);

				// Rewinds so the whole stream is copied even if the caller left it at the end. The
				// copy goes through the 16 KB buffer.
				small_stream.Position = 0;
				using (FileStream output = File.Create(destFileName)) {
					StreamUtils.Copy(small_stream, output, data);
				}

				if (dispose_stream) {
					small_stream.Dispose();
				}
			}
			catch(System.Exception e) {
				// On failure the partial preview file is deleted with errors ignored, and no row
				// is inserted.
				Log.Write(e.ToString());

				try { 
					File.Delete(thumb.FullLocalPath(ContentSubtype.Preview));
				}
				catch {}

				return new ResultInfo(Result.UnexpectedError, e.Message, null);
			}

			// The row is inserted only once the file is on disk. The viewer branch is marked
			// changed whatever the insert result.
			ResultInfo result = this.try_transaction_commit((SQLiteConnection dbc) => {
				dbc.Insert(content);

				return ResultInfo.Ok;
			});

			prj4_do_viewer_branch_changed(true);

			return result;
		}

		/// <summary>
		/// Lists tracks that have both a path and a body. Cached tracks are returned without
		/// re-reading their body. New ones get their body row and are cached with false as the
		/// third argument. Rows without a body are skipped and not cached.
		/// </summary>
		public List<Track> Prj4_GetTracks()
		{
			List<Track> lst = new List<Track>();

			ResultInfo result = this.try_transaction_rollback((SQLiteConnection dbc) => {
				List<ralveto.db.Responce> rows = queryDocuments(DocumentType.track, ralveto.db.DocumentContentType.path);

				if (rows != null) {
					foreach(ralveto.db.Responce row in rows) {
						if (row.location != null) {							
							IDocument doc = documentsCacheGet(row.external_uuid);
							if (doc != null) {
								lst.Add(doc as Track);
								continue;
							}

							Track track = new Track(this, row);

							var body_responce = queryDocumentContent(track.id, ralveto.db.DocumentContentType.body); 
							if (body_responce != null && body_responce.location != null) {
								track.body_responce = body_responce;
								lst.Add(track);
								documentsCacheAdd(row.external_uuid, track, false);
							}
						}
					}
				}

				return ResultInfo.Ok;
			});

			return lst;
		}

		/// <summary>
		/// Without a revision, the cache is checked first and a loaded track is cached. With an
		/// explicit revision, the cache is neither read nor written, so a historical read never
		/// replaces the current entry. A path without a body yields null.
		/// </summary>
		public Track Prj4_GetTrack(string external_uuid, ProjectRev revision = null)
		{
			ProjectRev rev = currentProjectRev;

			if (revision == null) {
				var doc = documentsCacheGet(external_uuid);
				if (doc != null) {
					return doc as Track;
				}
			} else {
				rev = revision;
			}

			var track = (Track)null;

			ResultInfo result = this.try_transaction_rollback((SQLiteConnection dbc) => {
				ralveto.db.Responce path_responce = queryDocumentContentExternal(external_uuid, ralveto.db.DocumentContentType.path, rev);
				if (path_responce == null || path_responce.location == null) {
					return ResultInfo.Ok;
				}

				track = new Track(this, path_responce);

				ralveto.db.Responce body_responce = queryDocumentContent(track.id, ralveto.db.DocumentContentType.body, rev);
				if (body_responce != null && body_responce.location != null) {
					track.body_responce = body_responce;
					if (revision == null) {
						documentsCacheAdd(external_uuid, track, false);
					}
				} else {
					track = null;
				}

				return ResultInfo.Ok;
			});

			return track;
		}

		/// <summary>
		/// Title, main stream and preview stream are required; sound is optional. Duration and
		/// first frame are read from the stream before the main-revision check. Early returns leave
		/// the streams undisposed.
		/// </summary>
		public bool Prj4_AddTrack(string title, MemoryStream stream, MemoryStream small_stream, MemoryStream sound_stream)
		{
			if (String.IsNullOrEmpty(title) || stream == null || small_stream == null) {
				return false;
			}

			string firstframeUUID = null;
			int duration = tryGetTrackDuration(stream, out firstframeUUID);

			if (Prj4_currentProjectRevIsMain()) {
				return false;
			}

			vim.TrackLocation body_location = new vim.TrackLocation();
			{
				body_location.file_name = null;
				body_location.durationMS = duration;

				body_location.firstFrame = firstframeUUID;

				// Reserves 3 empty item slots when there is sound and 2 without.
				body_location.items = vim.ItemLocation.CreateEmptyList(
					(sound_stream != null) ?
						3 :
						2
					);
			}

			// The document gets a separate external_uuid, which is the key used for
			// documents_cache.
			ralveto.db.Document doc = new ralveto.db.Document();
			doc.uuid = System.Guid.NewGuid().ToString("N");
			doc.external_uuid = System.Guid.NewGuid().ToString("N");
			doc.type = DocumentType.track;
			doc.created_project_revision_id = currentProjectRev.id;
			{
				ralveto.db.DocumentContent path_content = new ralveto.db.DocumentContent();
				path_content.uuid = System.Guid.NewGuid().ToString("N");
				path_content.project_revision_id = currentProjectRev.id;
				path_content.type = ralveto.db.DocumentContentType.path;
				{
					vim.PathLocation pathes_location = new vim.PathLocation();
					pathes_location.items = new List<string>(1);
					pathes_location.items.Add(title);

					path_content.location = vim.PathLocation.SerializeToBytes(pathes_location);
				}				

				ralveto.db.DocumentContent body_content = new ralveto.db.DocumentContent();
				body_content.uuid = System.Guid.NewGuid().ToString("N");
				body_content.project_revision_id = currentProjectRev.id;
				body_content.type = ralveto.db.DocumentContentType.body;
				// The body row UUID becomes the base file name for the track files, so it must be
				// set before body_location is serialized.
				body_location.file_name = body_content.uuid;
				body_content.location = vim.TrackLocation.SerializeToBytes(body_location);

				var body_responce = new ralveto.db.Responce() {
					location = body_content.location,
					branch_folder = currentProjectRev.branch_folder
				};

				// A TrackContent over the unsaved body supplies the destination path for each
				// subtype.
				var trackContentData = new TrackContent(this, body_responce);

				try {
					byte[] data = new byte[16*1024];
					string destFileName;

					// track
					{
						destFileName = trackContentData.FullLocalPath(ContentSubtype.Track);
						Utils.EnsureDirectory(destFileName);

						// Each caller stream is disposed by its using block once it has been
						// copied.
						using (stream) {
							stream.Position = 0;
							using (FileStream output = File.Create(destFileName)) {
								StreamUtils.Copy(stream, output, data);
							}
						}
					}

					// preview
					{
						destFileName = trackContentData.FullLocalPath(ContentSubtype.Preview);
						Utils.EnsureDirectory(destFileName);

						using (small_stream) {
							small_stream.Position = 0;
							using (FileStream output = File.Create(destFileName)) {
								StreamUtils.Copy(small_stream, output, data);
							}
						}
					}

					// sounds
					if (sound_stream != null) {
						destFileName = trackContentData.FullLocalPath(ContentSubtype.Sound);
						Utils.EnsureDirectory(destFileName);

						using (sound_stream) {
							sound_stream.Position = 0;
							using (FileStream output = File.Create(destFileName)) {
								StreamUtils.Copy(sound_stream, output, data);
							}
						}
					}
				}
				catch(System.Exception e) {
					// Any failure deletes every file that may have been written, ignoring delete
					// errors, and returns false before the database is touched.
					Log.Write(e.ToString());

					try { File.Delete(trackContentData.FullLocalPath(ContentSubtype.Track)); } 
					catch {}

					try { File.Delete(trackContentData.FullLocalPath(ContentSubtype.Preview)); } 
					catch {}

					if (sound_stream != null) {
						try { File.Delete(trackContentData.FullLocalPath(ContentSubtype.Sound)); } 
						catch {}
					}

					return false;
				}

				Track track = null;

				// Document, path and body rows go into one committing transaction. doc.id exists
				// only after doc is inserted, so the contents are linked after it. The track is
				// then rebuilt from the stored rows.
				ResultInfo result = this.try_transaction_commit((SQLiteConnection dbc) => {
					dbc.Insert(doc);

					path_content.document_id = doc.id;
					dbc.Insert(path_content);

					body_content.document_id = doc.id;
					dbc.Insert(body_content);

					ralveto.db.Responce path_responce = queryDocumentContent(doc.id, ralveto.db.DocumentContentType.path);
					track = new Track(this, path_responce);

					var b_responce = queryDocumentContent(track.id, ralveto.db.DocumentContentType.body);
					track.body_responce = b_responce;

					return ResultInfo.Ok;
				});

				// Only a constructed track is cached. The return value reflects the commit.
				if (track != null) {
					documentsCacheAdd(doc.external_uuid, track);
				}

				return result.IsOk;
			}
		}

		/// <summary>
		/// </summary>
		/// <returns><c>true</c>, if exist cads was prj4ed, <c>false</c> otherwise.</returns>
		public bool Prj4_IsExistCads()
		{
			// True when at least one cad has a body and every non-empty path of every such cad
			// either has bit 0x02 set in cloud_flags or exists locally. The first path failing
			// both checks ends the search with false. With no cads it stays false.
			bool exist = false;

			ResultInfo result = this.try_transaction_rollback((SQLiteConnection dbc) => {
				List<ralveto.db.Responce> rows = queryDocuments(DocumentType.cad, ralveto.db.DocumentContentType.path);
				if (rows != null) {
					foreach(ralveto.db.Responce row in rows) {
						if (row.location != null) {
							ralveto.db.Responce body_responce = queryDocumentContent(row.id, ralveto.db.DocumentContentType.body); 
							if (body_responce != null && body_responce.location != null) {
								exist = true;

								CadContent cad_content = new CadContent(this, body_responce);
								int count = cad_content.Pathes();
								for(int index=0; index < count; index++) {
									if (cad_content.IsEmpty(index)) {
										continue;
									}
											
									vim.ItemLocation item = cad_content.GetLocation(index);
									if ((item.cloud_flags & 0x02) != 0) {
										continue;
									}

									if (cad_content.IsLocalExistByIndex(index)) { 
										continue;
									}

									exist = false;
									return ResultInfo.Ok;
								}
							}
						}
					}
				}

				return ResultInfo.Ok;
			});

			return exist;
		}

		/// <summary>
		/// Builds a Cad from a path row plus its body row at projectRev. Returns null if either is
		/// absent.
		/// </summary>
		private Cad Prj4_CreateCad(ralveto.db.Responce path_responce, ralveto.db.ProjectRev projectRev = null)
		{
			Cad cad = null;

			if (path_responce != null && path_responce.location != null) {
				ResultInfo result = this.try_transaction_rollback((SQLiteConnection dbc) => {
					ralveto.db.Responce body_responce = queryDocumentContent(path_responce.id, ralveto.db.DocumentContentType.body, projectRev);
					if (body_responce != null && body_responce.location != null) {
						cad = new Cad(this, path_responce, body_responce);
					}

					return ResultInfo.Ok;
				});
			}
			
			return cad;
		}

		/// <summary>
		/// Resolves the path row by external UUID. Prj4_CreateCad then runs its own
		/// try_transaction_rollback to fetch the body.
		/// </summary>
		public Cad Prj4_GetCad(string UUID, ProjectRev projectRev = null)
		{
			Cad cad = null;

			ResultInfo result = this.try_transaction_rollback((SQLiteConnection dbc) => {
				ralveto.db.Responce path_responce = queryDocumentContentExternal(UUID, ralveto.db.DocumentContentType.path, projectRev);

				cad = Prj4_CreateCad(path_responce, projectRev);

				return ResultInfo.Ok;
			});

			return cad;
		}

		/// <summary>
		/// Cads whose body row is absent are left out.
		/// </summary>
		public List<Cad> Prj4_GetCads(ProjectRev projectRev = null)
		{
			List<Cad> lst = new List<Cad>();

			ResultInfo result = this.try_transaction_rollback((SQLiteConnection dbc) => {
				List<ralveto.db.Responce> rows = queryDocuments(DocumentType.cad, ralveto.db.DocumentContentType.path, projectRev);

				if (rows != null) {
					foreach(ralveto.db.Responce path_responce in rows) {
						var cad = Prj4_CreateCad(path_responce, projectRev);
						if (cad != null) {
							lst.Add(cad);
						}
					}
				}

				return ResultInfo.Ok;
			});

			return lst;
		}

		/// <summary>
		/// Only a document row and a path row are inserted; no body is written. Prj4_CreateCad and
		/// Prj4_GetCads therefore return nothing for this cad until a body row exists. The returned
		/// Cad is built from the path row alone and is not cached.
		/// </summary>
		public Cad Prj4_AddCad(List<string> path)
		{
			if (path == null || path.Count == 0) {
				return null;
			}

			if (Prj4_currentProjectRevIsMain()) {
				return null;
			}

			ralveto.db.Document doc = new ralveto.db.Document();
			doc.uuid = System.Guid.NewGuid().ToString("N");
			doc.external_uuid = System.Guid.NewGuid().ToString("N");
			doc.type = DocumentType.cad;
			doc.created_project_revision_id = currentProjectRev.id;
			{
				var path_content = new ralveto.db.DocumentContent();
				path_content.uuid = System.Guid.NewGuid().ToString("N");
				path_content.project_revision_id = currentProjectRev.id;
				path_content.type = ralveto.db.DocumentContentType.path;
				{
					var pathLocation = new vim.PathLocation();
					pathLocation.items = path;

					path_content.location = vim.PathLocation.SerializeToBytes(pathLocation);
				}

				Cad cad = null;

				ResultInfo result = this.try_transaction_commit((SQLiteConnection dbc) => {
					dbc.Insert(doc);

					path_content.document_id = doc.id;
					dbc.Insert(path_content);

					ralveto.db.Responce path_responce = queryDocumentContent(doc.id, ralveto.db.DocumentContentType.path);
					cad = new Cad(this, path_responce);

					return ResultInfo.Ok;
				});

				return cad;
			}
		}

		/// <summary>
		/// Prj4s the update editor scene settings json.
		/// </summary>
		/// <returns><c>true</c>, if update editor scene settings json was prj4ed, <c>false</c> otherwise.</returns>
		/// <param name="jData">JData.</param>
		public bool Prj4_UpdateEditorSceneSettingsJson(JsonData jData)
		{
			if (Prj4_currentProjectRevIsMain()) {
				return false;
			}

			// ToString() without "N" keeps the dashes in this file name, unlike the row UUIDs.
			string file_name = ".project/" + System.Guid.NewGuid().ToString();

			string folderPath = Prj4_FolderPath();
			if (!String.IsNullOrEmpty(currentProjectRev.branch_folder)) {
				folderPath = Path.Combine(Prj4_FolderPath(), currentProjectRev.branch_folder);
			}

			try { 
				string text = JsonMapper.ToJson(jData);

				var destFileName = Path.Combine(folderPath, file_name);
				Utils.EnsureDirectory(destFileName);
				using (var strw = File.CreateText(destFileName)) {
					strw.Write(text);
					strw.Flush();
				}
			}
			catch(System.Exception e) { 
				// A failed write is logged and no database row is inserted.
				Log.Write("ERROR at Prj4_UpdateEditorSceneSettingsJson : [{0}]", e.Message);
				return false;
			}

			vim.ItemLocation loc = Utils.LocalItemLocation(file_name, folderPath);

			var db_settings = new ralveto.db.Content() {
				uuid = System.Guid.NewGuid().ToString("N"),
				content_type = ralveto.db.ContentType.e_settings,
				project_revision_id = currentProjectRev.id,
				location = vim.ItemLocation.SerializeToBytes(loc)
			};

			// watermarkPath stays null unless the SettingsFileName node has watermarkEnabled set
			// to true. Prj4_UpdateWatermark is called either way and its result is ignored. A
			// disabled watermark therefore still inserts an e_watermark row with no path, before
			// the settings row.
			string watermarkPath = null;
			LitJson.JsonData first;
			bool watermarkEnabled;

			if (jData.TryGetValue(SettingsFileName, out first))
			{
				if (first.TryGetValue("watermarkEnabled", out watermarkEnabled))
				{
					if (watermarkEnabled)
					{
						first.TryGetValue("watermarkPath", out watermarkPath);
					}
				}
			}
			Prj4_UpdateWatermark(watermarkPath);

			var res = this.try_transaction_commit((SQLiteConnection dbc) => {
				dbc.Insert(db_settings);

				return ResultInfo.Ok;
			});

			// Listeners are told only after the settings row is committed.
			if (res.IsSucceeded) {
				opEditorSettingsChanged(true);
			}

			return res.IsSucceeded;
		}

		/// <summary>
		/// A given fileName is stored as is, under the branch folder when one exists. A path
		/// without fileName is copied into a new .project/ file under that folder and the new name
		/// is stored. With neither, a row is still inserted with both names null and folderPath
		/// left as the plain project folder.
		/// </summary>
		public bool Prj4_UpdateContent(string fileName, string path, ralveto.db.ContentType type)
		{
			if (Prj4_currentProjectRevIsMain()) {
				return false;
			}

			string folderPath = Prj4_FolderPath();

			if (!String.IsNullOrEmpty(path) || !String.IsNullOrEmpty(fileName))
			{
				if (!String.IsNullOrEmpty(currentProjectRev.branch_folder)) {
					folderPath = Path.Combine(Prj4_FolderPath(), currentProjectRev.branch_folder);
				}

				if (String.IsNullOrEmpty(fileName))
				{
					fileName = ".project/" + System.Guid.NewGuid().ToString();
					try
					{
						var destFileName = Path.Combine(folderPath, fileName);

						Utils.EnsureDirectory(destFileName);

						// Overwrites an existing destination. A copy error is logged with the
						// content type and returns false without inserting a row.
						File.Copy(path, destFileName, true);
					}
					catch(System.Exception e) {
						Log.Write("ERROR at Prj4_UpdateContent[{1}] : [{0}]", e.Message, type);
						return false;
					}
				}
			}

			var loc = Utils.LocalItemLocation(fileName, folderPath, path);

			var db_settings = new ralveto.db.Content() {
				uuid = System.Guid.NewGuid().ToString("N"),
				content_type = type,
				project_revision_id = currentProjectRev.id,
				location = vim.ItemLocation.SerializeToBytes(loc)
			};

			var res = this.try_transaction_commit((SQLiteConnection dbc) => {
				dbc.Insert(db_settings);

				return ResultInfo.Ok;
			});

			return res.IsSucceeded;
		}

		public bool Prj4_UpdateWatermark(string path)
		{
			// Passing a null or empty path records an e_watermark row without a file.
			return Prj4_UpdateContent(null, path, ralveto.db.ContentType.e_watermark);
		}

		public JsonData Prj4_EditorSceneSettingsJson()
		{
			// Reads item 0 of the e_settings content as UTF-8 JSON. Returns null when there is no
			// row, the local file is absent, or reading or parsing throws.
			IContent content = GetContent(ralveto.db.ContentType.e_settings);

			if (content == null) {
				return null;
			}

			try {
				
				int index = 0;

				if (!content.IsLocalExistByIndex(index))
				{
					return null;
				}

				string fn = content.FullLocalPathByIndex(index);

				var data = File.ReadAllBytes(fn);
				var text = Utils.EncodingUTF8.GetString(data, 0, data.Length);
				var jsonItem = JsonMapper.ToObject(text);

				JsonData settingsNode;
				bool watermarkEnabled;

				// When the watermark is enabled, watermarkPath is replaced by the full local path
				// of the e_watermark content. If that row is absent, the whole method returns null
				// even though the settings were read.
				if (jsonItem.TryGetValue(SettingsFileName, out settingsNode))
				{
					if (settingsNode.TryGetValue("watermarkEnabled", out watermarkEnabled))
					{
						if (watermarkEnabled)
						{
							var watermarkContent = GetContent(ralveto.db.ContentType.e_watermark);

							if (watermarkContent == null) {
								return null;
							}

							string watermarkPath = watermarkContent.FullLocalPathByIndex(0);
							if (!String.IsNullOrEmpty(watermarkPath))
							{
								settingsNode["watermarkPath"] = watermarkPath;

								jsonItem[SettingsFileName] = settingsNode;
							}
						}
					}
				}

				return jsonItem;
			} catch (System.Exception e) {
				Log.Write("ERROR at Prj4_EditorSceneSettingsJson [{0}]", e.ToString());
				return null;
			}
		}

		public bool Prj4_EditorSceneSettings_IsMakeColls()
		{
			// False when the settings, lm_settings or MakeColls are absent. Only a stored true
			// returns true.
			JsonData jsonItem = Prj4_EditorSceneSettingsJson();

			if (jsonItem == null) {
				Log.Write("Prj4_EditorSceneSettings_IsMakeColls : props null");
				return false;
			}

			JsonData lm_settingsNode;

			if (!jsonItem.TryGetValue("lm_settings", out lm_settingsNode)) {
				return false;
			}

			bool makeColls;

			if (!lm_settingsNode.TryGetValue("MakeColls", out makeColls)) {
				return false;
			}

			return makeColls;
		}

		public bool Prj4_EditorSceneSettings_RealtimeShadows()
		{
			// Same lookup as Prj4_EditorSceneSettings_IsMakeColls, reading isRealtimeShadows
			// instead.
			JsonData jsonItem = Prj4_EditorSceneSettingsJson();

			if (jsonItem == null) {
				Log.Write("Prj4_EditorSceneSettings_RealtimeShadows : props null");
				return false;
			}

			JsonData lm_settingsNode;

			if (!jsonItem.TryGetValue("lm_settings", out lm_settingsNode)) {
				return false;
			}

			bool isRealtimeShadows;

			if (!lm_settingsNode.TryGetValue("isRealtimeShadows", out isRealtimeShadows)) {
				return false;
			}

			return isRealtimeShadows;
		}

		public SceneDesc Prj4_GetSceneDesc(bool import = false)
		{
			// Only FolderStorage projects resolve a description. import selects m_scene_import
			// over m_scene_description.
			if (storage is FolderStorage == false) {
				return null;
			}

			var responce = queryContent(import ? ralveto.db.ContentType.m_scene_import : ralveto.db.ContentType.m_scene_description);
			if (responce == null || responce.location == null) {
				return null;
			}

			return new SceneDesc(this, responce);
		}
	}
}
