/*
 * Extends the partial Project class with code that records scene descriptions and settings
 * content, registers scenes with their property databases and tree nodes, commits those scenes,
 * adds and lists sheet documents, and deletes unreferenced files from the project folder. Most
 * database writes run as a lambda passed to try_transaction_commit, which receives the connection
 * and returns a ResultInfo; sheet listing reads through try_transaction_rollback. Scenes are
 * matched by scene id plus a project-space transform. The first registered scene with a given id
 * becomes the reference scene for later scenes with that id and lends them its PropsLocs slot.
 * PropsLocs is indexed by each scene node's index, so AddScene must create a scene's slot before
 * CommitProps overwrites it with the final database location.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using LitJson;
using SQLite;
using amazon.lib;
using System.IO;

using vim;

namespace ralveto
{
	public partial class Project: IEnumerable, IDisposable, IEnumerable<ProjectEntry>
	{
        /// <summary>
        /// Builds a settings Content row whose location is the serialized description, or null when
        /// desc is null. The import flag chooses the content type e_settings_import or e_settings.
        /// The result is an SQLError carrying "currentProjectRevIsMain" when the current revision
        /// is the main one; otherwise it is whatever try_transaction_commit returns for the lambda.
        /// </summary>
        public amazon.lib.ResultInfo Prj4_UpdateSceneDesc(vim.SceneDescContent desc, bool import = false)
        {
            // Scene descriptions are never written to the main revision; the check runs before any
            // row is built or logged.
            if (Prj4_currentProjectRevIsMain()) {
                return new amazon.lib.ResultInfo(amazon.lib.Result.SQLError, "currentProjectRevIsMain", null);
            }

            db.Responce responce;
            ralveto.db.Content content = new ralveto.db.Content() { 
                uuid = Guid.NewGuid().ToString("N"),
                project_revision_id = currentProjectRev.id,
                content_type = import ? ralveto.db.ContentType.e_settings_import : ralveto.db.ContentType.e_settings,
                location = (desc != null) ? vim.SceneDescContent.SerializeToBytes(desc) : null
            };
            responce = new ralveto.db.Responce() { location = content.location, branch_folder = currentProjectRev.branch_folder };
            Project.SceneDesc sceneDesc = new Project.SceneDesc(this, responce);
            // The log line holds the full JSON of the description, or the text NULL when none is
            // given.
            amazon.lib.Log.Write("Prj4_UpdateSceneDesc : [{0}]", desc == null ? "NULL" : JsonMapper.ToJson(desc));
            amazon.lib.ResultInfo rez = try_transaction_commit
                ((dbc) =>
                {
                    // In import mode, every e_settings_import row of the current revision is
                    // deleted before the new row is inserted, so this revision keeps only the new
                    // import row. Otherwise the row and a VisibilityMapMetric of the description
                    // go to updateLocationAndSubType instead of a plain insert.
                    if (import)
                    {
                        dbc.Table<ralveto.db.Content>().Delete(row => (row.project_revision_id == currentProjectRev.id)
                                && (row.content_type == ralveto.db.ContentType.e_settings_import));
                        dbc.Insert(content);
                    }
                    else
                        updateLocationAndSubType(new Project.Scene.VisibilityMapMetric(desc), content);
                    return amazon.lib.ResultInfo.Ok;
                }
                );
            return rez;
        }
        /// <summary>
        /// Returns false on the main revision. It returns true without touching the database when
        /// no content of the chosen type exists for projectRev or its location is null. Otherwise
        /// it returns whether the transaction that passes a null-description metric and null
        /// content to updateLocationAndSubType succeeded.
        /// </summary>
        public bool Prj4_RemoveSceneDesc(bool import = false, ralveto.db.ProjectRev projectRev = null)
        {
            if (Prj4_currentProjectRevIsMain())
            {
                return false;
            }
            ralveto.db.ContentType contentType = import ? ralveto.db.ContentType.e_settings_import : ralveto.db.ContentType.e_settings;
            ralveto.db.Responce responce = queryContent(contentType, projectRev);
            if (responce == null || responce.location == null)
                return true;
            amazon.lib.ResultInfo rez = try_transaction_commit
                ((dbc) =>
                {
                    updateLocationAndSubType(new Project.Scene.VisibilityMapMetric(null), null);
                    return amazon.lib.ResultInfo.Ok;
                }
                );
            return rez.IsOk;
        }
        
        /// <summary>
        /// Works in two phases. First it deletes, inside one commit transaction, every branch whose
        /// type is neither main nor viewer; the first failing Prj4_deleteBranch makes the lambda
        /// return SQLError, and the file phase is then skipped. Second it collects every path still
        /// referenced by content plus the database files, and recursively deletes everything else
        /// under the project folder.
        /// </summary>
        public void Prj4_GC() {
            amazon.lib.ResultInfo rez =
                try_transaction_commit((dbc) => {
                        // Main and viewer branches are the only ones kept; branches of any other
                        // type are passed to Prj4_deleteBranch with true.
                        var otherBranches = dbc.Table<ralveto.db.ProjectRev>().Where(row => ( row.branch_type != db.ProjectBranchType.main && row.branch_type != db.ProjectBranchType.viewer));
                        if (otherBranches != null) {
                             foreach (var item in otherBranches) {
                                if (!Prj4_deleteBranch(item, true)) {
                                    return new amazon.lib.ResultInfo(Result.SQLError, null, null);                                   
                                }
                            }
                        }
                        return amazon.lib.ResultInfo.Ok;
                    }
                );
            if (!rez.IsOk) {
                return;
            }

            // Holds full, lower-cased paths, so a kept file matches regardless of letter case:
            // "C:\Prj\A.DB" and "c:\prj\a.db" are the same entry.
            HashSet<string> needed_files = new HashSet<string>();

            // The delegate is declared as null first so that the lambda assigned next can call
            // itself through the variable for subfolders.
            Func<DirectoryInfo, bool> clear = null;
            // Returns true only when the folder ended up empty of files and subfolders. A kept
            // needed file, a failed file delete, or a subfolder that did not clear all make it
            // false. A folder is deleted only when its own clear returned true, so one needed file
            // deep in a tree keeps every folder above it.
            clear = (folder) => {
                bool ret = true;
                FileInfo[] files = folder.GetFiles();
                if (files != null) {
                    foreach (var ifile in files) {
                        var fname = ifile.Name;
                        if (".".Equals(fname) || "..".Equals(fname))
                            continue;
                        // The file's path is normalized the same way as the needed paths, full and
                        // lower-cased, so the set lookup compares like with like.
                        var fpath = Path.GetFullPath(ifile.FullName).ToLowerInvariant();
                        if (needed_files.Contains(fpath)) {
                            ret = false;
                        } else {
                            try {
                                ifile.Delete();
                            } catch {
                                ret = false;
                            }
                        }

                    }
                }
                var folders = folder.GetDirectories();
                if (folders != null) {
                    foreach (var ifolder in folders) {
                        var fpath = ifolder.Name;
                        if (".".Equals(fpath) || "..".Equals(fpath))
                            continue;
                        // Depth-first: the subfolder's contents are cleared before the subfolder
                        // itself is deleted, because a non-empty folder is not removed.
                        if (clear(ifolder)) {
                            try {
                                ifolder.Delete();
                            } catch {
                                ret = false;
                            }
                        } else {
                            ret = false;
                        }
                    }
                }
                return ret;
            };

            // Any exception while collecting paths or clearing folders is only logged; GC returns
            // normally, and files already deleted stay deleted.
            try {
                // Without a content list nothing is deleted, since every file would otherwise
                // count as unneeded.
                var all_content = Prj4_AllContent();
                if (all_content == null) {
                    return;
                }

                // The SQLite database file and its -shm and -wal companions in the project folder
                // root are kept, because no content row lists them.
                needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), ".db")).ToLowerInvariant());
                needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), ".db-shm")).ToLowerInvariant());
                needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), ".db-wal")).ToLowerInvariant());

                // Each content reports how many local paths it has through Pathes(); indexes 0 to
                // num-1 are resolved, and empty results are skipped.
                foreach (var content in all_content) {
                    var num = content.Pathes();
                    for (int i = 0; i < num; i++) {
                        var item = content.FullLocalPathByIndex(i, null);
                        if (string.IsNullOrEmpty(item))
                            continue;
                        item = Path.GetFullPath(item).ToLowerInvariant();
                        if (!needed_files.Contains(item))
                            needed_files.Add(item);
                    }
                }
                // Clearing starts at the project folder. The root itself is never deleted, because
                // clear only deletes the subfolders it visits.
                DirectoryInfo rootFolder = new DirectoryInfo(Prj4_FolderPath());
                clear(rootFolder);
            } catch( Exception ex) {
                amazon.lib.Log.Write(ex.ToString());
            }
        }

        /// <summary>
        /// Gives the scene a tree node. Without a parent, the scene takes the root LinkLoc node and
        /// fills in its source id and name, and its vimed id when one is given. With a parent, a
        /// new child node is created. Its index is the reference scene's node index, or
        /// PropsLocs.list.Count for the next free slot. Its vimed id is the given one or a new
        /// GUID. Example: with 3 entries in PropsLocs, a child scene without a reference gets index
        /// 3, and the check below appends a fourth entry at index 3.
        /// </summary>
        private void CreatePropsAndNodes(Scene sc, VimedTreeNode parent, string scene_id)
        {
            VimedTreeNode foundNode = null;
            if (parent == null)
            {
                sc.node = LinkLoc;
                sc.node.source_id = sc.sceneId;
                sc.node.source_name = sc.path;
                if (!string.IsNullOrEmpty(scene_id))
                {
                     sc.node.vimed_id = scene_id;
                }
                foundNode = sc.node;
            }
            else
            {
                VimedTreeNode pnode = (VimedTreeNode)parent;
                // The child list is created lazily on the first child added to this parent.
                if (pnode.childs == null)
                    pnode.childs = new List<VimedTreeNode>();

                if ( foundNode == null)
                {
                    foundNode = new vim.VimedTreeNode
                    {
                        source_id = sc.sceneId,
                        source_name = sc.path,
                        index =  (sc.refScene != null ? sc.refScene.node.index : PropsLocs.list.Count),
                        vimed_id = (!string.IsNullOrEmpty(scene_id)) ? scene_id : Guid.NewGuid().ToString()
                    };
                    pnode.childs.Add(foundNode);
                    sc.node = foundNode;
                }
            }

            // The node records the reference scene's vimed id, or null, so readers can tell which
            // node's property slot it shares.
            foundNode.ref_scene_id = sc.refScene != null ? sc.refScene.node.vimed_id : null;
            // A new slot is appended only when the index points past the end of the list. A
            // reference scene's index already exists, so shared scenes add nothing. The appended
            // location is built from sc.dbPath with cloud_flags 1; CommitProps later replaces it
            // at the same index.
            if (foundNode.index >= PropsLocs.list.Count)
            {
                ItemLocation loc = Utils.LocalItemLocation(sc.dbPath, Prj4_currentBranchFolderPath(), null);
                loc.cloud_flags = 1;
                PropsLocs.list.Add(loc);
            }
        }

        /// <summary>
        /// Unless transIsProject is true, the transform is first converted to project space. Scenes
        /// are scanned in list order, and onFind is called for every scene with the id before its
        /// transform is compared, so the callback also sees the scene that ends up returned. The
        /// first scene whose node transform equals the converted one is returned. The null-result
        /// warning is logged only when no callback was passed.
        /// </summary>
        public Scene FindScene(string sceneId, Transform_d trans, bool transIsProject, Action<Scene> onFind = null)
        {
            if (!transIsProject)
            {
                trans = toProjectTransform(trans);
            }
            foreach (Scene sc in scenes)
            {
                if (sc.sceneId == sceneId)
                {
                    if (onFind != null)
                    {
                        onFind(sc);
                    }
                    if (sc.node != null && vim.Transform_d.transformsEqual(sc.node.transform, trans))
                    {
                        return sc;
                    }
                }
            }
            if (onFind == null)
            {
                amazon.lib.Log.Write("ACHTUNG : FindScene returns null");
            }
            return null;
        }

        /// <summary>
        /// When set, each incoming transform is composed with this one through RelToAbs; when null,
        /// transforms pass through unchanged.
        /// </summary>
        public vim.Transform_d BaseTransform {get; set;}

        /// <summary>
        /// Uses the identity transform, which the other overload then turns into BaseTransform when
        /// one is set.
        /// </summary>
        public Scene AddScene(string sceneId, string path, VimedTreeNode parent)
        {
            return AddScene(sceneId, path, Transform_d.CreateIdentity(), parent);
        }


        /// <summary>
        /// With a base transform, a null transform becomes the identity before composition, so the
        /// result is the base applied to identity. With no base transform, the input, null
        /// included, is returned unchanged.
        /// </summary>
        private Transform_d toProjectTransform(Transform_d trans)
        {
            if (BaseTransform != null) {
                if (trans == null) {
                    trans = vim.Transform_d.CreateIdentity();
                }
                trans = vim.Transform_d.RelToAbs(BaseTransform, trans);
            }
            return trans;
        }



        /// <summary>
        /// Returns the existing scene when one with the same id and the same project-space
        /// transform exists, without creating anything. Otherwise it creates a scene whose
        /// reference is the first scene with the same id, if any. Only scenes without a reference
        /// create a property database. Every new scene gets a node through CreatePropsAndNodes, and
        /// that node stores the converted transform.
        /// </summary>
        public Scene AddScene(string sceneId, string path, Transform_d trans, VimedTreeNode parent)
        {
            Scene refScene = null;

            using (new Utils.LogStopwatch("AddScene")) {

                Log.Write("sceneId:'{0}' path:'{1}'", sceneId, path);
                // The transform is converted once here, so FindScene is called with transIsProject
                // true to keep BaseTransform from being applied twice.
                trans = toProjectTransform(trans);

                // The callback keeps only the first same-id scene seen, and that scene becomes
                // refScene when no exact match is found.
                var existScene = FindScene(sceneId, trans, true, s => {
                    if (refScene == null)
                        refScene = s;
                });

                if (existScene != null)
                {
                    Log.Write("ACHTUNG! AddScene : scene with same doc & transform exist");
                    return existScene;
                }
                var sc = new Scene(this);
                sc.sceneId = sceneId;
                sc.path = path;
                sc.refScene = refScene;
                // The scene is listed before its database and node exist. CreatePropsAndNodes
                // reads refScene's node, which scenes added earlier already have.
                scenes.Add(sc);
                if (refScene == null)
                {
                    string dbPath = null;
                    Log.Write(Utils.GlobalConfig.LogFlag.Content, "FindDBPath : '{0}'", dbPath);
                    sc.CreatePropsDB(dbPath);
                }
                else
                {
                    Log.Write("REF SCENE = {0} {1}", refScene.sceneId, refScene.path);
                }
                // The vimed id is looked up by scene id and project transform. When it comes back
                // empty, a child node gets a new GUID, while a root node keeps its current id.
                var vimed_id = data.findVimedId(sceneId, trans);
                CreatePropsAndNodes(sc, parent, vimed_id);

                // The node stores the project-space transform, which later FindScene calls compare
                // against.
                if (sc.node != null)
                {
                    sc.node.transform = trans;
                }
                return sc;
            }
        }



        /// <summary>
        /// Loads the current e_settings file, if any, into memory and lets
        /// Utils.writeProjectSettings write the scene definition and site location into that
        /// buffer. The last argument is true when no earlier settings content exists. The buffer is
        /// then written to a new GUID-named file under ".project/" in the branch folder and
        /// recorded as a new e_settings content row with cloud flag 0. Errors are logged and not
        /// rethrown, so callers cannot see a failure.
        /// </summary>
        private void writeESettings(cytatec.SceneDesc sceneDef = null, vim.SiteLocation siteLocation = null)
        {
            MemoryStream buff = new MemoryStream();
            db.ContentType cont_type = db.ContentType.e_settings; 
            Project.IContent cont = GetContent(cont_type);

            try {
                if (cont != null) {
                    // Only the first local path of the existing content is read into the buffer.
                    using (FileStream fs = File.OpenRead(cont.FullLocalPathByIndex(0, null))) {
                        ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(fs, buff, new byte[0x10000]);
                        // The position is reset so that writeProjectSettings starts from the
                        // beginning of the copied content.
                        buff.Position = 0;
                    }
                }

                var json = new JsonWriter {
                    PrettyPrint = true
                };
                JsonMapper.ToJson(sceneDef, json);
                var sd = json.ToString();

                // The writer is reused for the site location; the literal "null" stands in the log
                // when no site location is given.
                json.Reset();
                var sl = "null";
                if (siteLocation != null) {
                    JsonMapper.ToJson(siteLocation, json);
                    sl = json.ToString();
                }
                amazon.lib.Log.Write("writeESettings : sceneDef: '{0}'\n sl:'{1}' ", sd, sl);
                Utils.writeProjectSettings(buff, sceneDef, siteLocation, 0, cont == null);

                string branchFolder = Prj4_currentBranchFolderPath();
                string fileName = ".project/" + Guid.NewGuid().ToString();
                string path = Path.Combine(branchFolder, fileName);

                Utils.EnsureDirectory(path);
                using (FileStream fs = System.IO.File.Create(path)) {
                    // The buffer is truncated at the position where writeProjectSettings left it,
                    // so copied old bytes past that point are not written to the new file.
                    buff.SetLength(buff.Position);
                    buff.Position = 0;
                    ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(buff, fs, new byte[0x10000]);
                }
                // The row is inserted through sqliteConnection with the current revision's id,
                // pointing at the file just written.
                saveContent(cont_type, sqliteConnection, currentProjectRev.id, 0, branchFolder, fileName);
            } catch (Exception ex) {
                Log.Write("Error while saving e_settings : '{0}'", ex.Message);
            } finally {
                if (buff != null) {
                    buff.Dispose();
                    buff = null;
                }
            }
        }

		/// <summary>
		/// Handles only scenes without a reference scene. On commit, it indexes and commits each
		/// property database, then disposes it; on cancel, it only disposes it. On commit, the
		/// scene's PropsLocs slot gets the final database location, and the export file is renamed.
		/// A cancel returns UserCancel after closing. Otherwise, document contents, settings and
		/// optional viewpoints are written in one commit transaction.
		/// </summary>
		public ResultInfo CommitProps(IPlansExporter planesExp, cytatec.SceneDesc sceneDef = null, vim.SiteLocation siteLocation = null, bool cancel = false)
		{
            using (new Utils.LogStopwatch(!cancel? "CommitProps" : "ClosingProps")) {
				foreach (var sc in scenes) {
					if (sc.refScene != null)
						continue;
                    using( new Utils.LogStopwatch(string.Format("{2} '{0}' src='{1}'", sc.sceneId, sc.path, !cancel? "commit scene" : "closing")))
                    {
                        if (!cancel)
                        {
                            using (new Utils.LogStopwatch("creating db indexes"))
                            {
                                // Four indexes are created on the property tables right before the
                                // commit; ExecuteScalar is used here only to run each statement.
                                sc.dbProps.ExecuteScalar<string>("CREATE INDEX StringsIndx on StringsDictionary (Id)");
                                sc.dbProps.ExecuteScalar<string>("CREATE INDEX PropertyIndx on PropertyKeysValues (Id)");
                                sc.dbProps.ExecuteScalar<string>("CREATE INDEX ObjectPropertiesIndx on ObjectPropertiesHierarchy (Id)");
                                sc.dbProps.ExecuteScalar<string>("CREATE INDEX ObjectsInSceneIndx on ObjectsInSceneHierarchy (EvvirelId)");
                                sc.dbProps.Commit();
                            }
                        }
                        sc.dbProps.Dispose();
                    }

					if (!cancel && sc.refScene == null)
                    {
                        // The slot must already exist, as added by CreatePropsAndNodes. An index
                        // past the end is logged, and the location and rename steps are skipped
                        // for that scene.
                        if (sc.node.index < PropsLocs.list.Count)
                        {
                            // The location is rebuilt from the committed database at sc.dbPath
                            // with cloud_flags 1, and its hash gives the export file's new name.
                            ItemLocation dbLoc = Utils.LocalItemLocation(sc.dbPath, Prj4_currentBranchFolderPath(), null);
                            dbLoc.cloud_flags = 1;
                            PropsLocs.list[sc.node.index] = dbLoc;
                            var fullName = Path.Combine(Prj4_currentBranchFolderPath(), dbLoc.file_name);
                            var folder = Path.GetDirectoryName(fullName);
                            var oldName = Path.Combine(folder, Scene.CytatecName);
                            var newName = Path.Combine(folder, String.Format("{0}.cytatec", dbLoc.hash));
                            // The fixed-name export file is renamed to "<hash>.cytatec" beside the
                            // database, so its name follows the database contents.
                            if (File.Exists(oldName))
                            {
                                Utils.TryMove(oldName, newName, true, Prj4_currentBranchFolderPath());
                            }
                        }
                        else
                        {
                            Log.Write("CommitProps : unexpected sc.node.index < PropsLocs.list.Count ({0}/{1})", sc.node.index, PropsLocs.list.Count);
                        }
                    }
					// Scene property state is reset only after its database has been disposed and
					// its location recorded.
					sc.ResetProps();                       
				}

                if (cancel)
                {
                    // On cancel, databases are closed but no database transaction runs, so
                    // document contents and settings stay unchanged.
                    return new ResultInfo(Result.UserCancel, null, null);
                }
				return try_transaction_commit((s) =>
				{
					// The title falls back to Title and is taken from the first scene's id only
					// when that id is non-empty.
					string title = Title;
					if (scenes.Count > 0) {
						// Document contents are written only when at least one scene exists.
						addDocContents(scenes[0].path);
						if (!string.IsNullOrEmpty(scenes[0].sceneId))
							title = scenes[0].sceneId;
					}

					// Runs inside the lambda. writeESettings logs its own errors instead of
					// throwing, so a failed settings write does not change the ResultInfo returned
					// here.
					writeESettings(sceneDef, siteLocation);
					if (planesExp != null)
					{
						try {
							bool is_import_local = true;
							// Viewpoints are saved only when an exporter is given, with the local
							// import flag set to true.
							vim.SViewPoints.SaveToProject(this, planesExp, title, is_import_local);
						}
						catch (Exception ex) {
							// Exceptions from SaveToProject leave the lambda and reach
							// try_transaction_commit.
							throw ex;
						}
					}
					return ResultInfo.Ok;
				});
			}
		}

		/// <summary>
		/// This root node is the one CreatePropsAndNodes assigns to a scene added without a parent.
		/// </summary>
		public VimedTreeNode LinkLoc
		{
			get { return data.linkLoc.root; }
		}

        /// <summary>
        /// Each scene node's index selects its entry in this list.
        /// </summary>
        public vim.VimedsLocation PropsLocs
        {
            get { return data.propsLocs; }
        }

        private void updateVimedTreeNode(VimedTreeNode node)
        {

        }

		/// <summary>
		/// Builds the item location of fileName relative to branchFolder and ORs cloud_flag into
		/// its flags, so passing 0 keeps the flags as built. It then inserts a content row with a
		/// new uuid for the given revision. The connection is passed in, so the insert joins
		/// whatever transaction the caller holds on it.
		/// </summary>
		public static void saveContent(ralveto.db.ContentType type, SQLiteConnection dbc, int project4_revision_id, int cloud_flag, string branchFolder, string fileName)
		{
			ItemLocation loc = Utils.LocalItemLocation(fileName, branchFolder, null);
			loc.cloud_flags |= cloud_flag;
			var content = new ralveto.db.Content
			{
				uuid = Guid.NewGuid().ToString("N"),
				content_type = type,
                location = ItemLocation.SerializeToBytes(loc),
				project_revision_id = project4_revision_id
			};
			dbc.Insert(content);
			Log.Write("insertContent '{0}'", type);
			Log.Write("              '{0}'", loc.file_name);
		}

		/// <summary>
		/// The link location is stored only when data.linkLoc exists; the property locations are
		/// always stored.
		/// </summary>
		private void addDocContents(string cadPath)
		{
			if (data.linkLoc != null)
            {
                updateVimedTreeNode(data.linkLoc.root);
                data.InsertDocContent(ralveto.db.DocumentContentType.link, LinkLocation.SerializeToBytes(data.linkLoc));
            }
            data.InsertDocContent(ralveto.db.DocumentContentType.property, VimedsLocation.SerializeToBytes(data.propsLocs));
        }

        /// <summary>
        /// Returns null for an empty path list, an empty thumbnail or sheet path, the main
        /// revision, or a sheet that is neither PDF nor DWF. Files are copied before any database
        /// row is written, so a failed copy leaves the database untouched. On success, the Sheet is
        /// built from the rows queried back inside the transaction and cached under the document's
        /// external uuid.
        /// </summary>
        public Sheet Prj4_AddSheet(List<string> path, string thumbPath, string sheetPath, int page_number, string page_ocr, int rotation)
        {
            if (path == null || path.Count == 0 || string.IsNullOrEmpty(thumbPath) || string.IsNullOrEmpty(sheetPath))
            {
                return null;
            }
            if (Prj4_currentProjectRevIsMain())
            {
                return null;
            }

            db.DocumentContentSubType subType = Project.Sheet.SubType(sheetPath);
            if (subType != db.DocumentContentSubType.sheet_pdf && subType != db.DocumentContentSubType.sheet_dwf)
                return null;

            var doc = new ralveto.db.Document
            {
                uuid = Guid.NewGuid().ToString("N"),
                external_uuid = Guid.NewGuid().ToString("N"),
                type = ralveto.db.DocumentType.sheet,
                created_project_revision_id = currentProjectRev.id
            };

            var path_content = new ralveto.db.DocumentContent
            {
                uuid = Guid.NewGuid().ToString("N"),
                project_revision_id = currentProjectRev.id,
                type = ralveto.db.DocumentContentType.path,
            };
            path_content.location = PathLocation.SerializeToBytes(new PathLocation{ items = path });
             
            // The body location holds two items: index 0 names the thumbnail and index 1 names the
            // sheet file.
            SheetLocation sheet = new SheetLocation
            {
                items = ItemLocation.CreateEmptyList(2),
                page_num = page_number,
                page_ocr = page_ocr,
                rotation = rotation
            };

            // Stored names come from file hashes. If the sheet hashes to 123 and its path ends in
            // ".PDF", it is stored as "123.pdf". The same file always gets the same name, so an
            // existing copy is reused.
            ulong hash = Hash.file(0, thumbPath);
            sheet.items[0].file_name = hash.ToString() + ".png";
            hash = Hash.file(0, sheetPath);
            sheet.items[1].file_name = hash.ToString() + Path.GetExtension(sheetPath).ToLower();

            var body_content  = new ralveto.db.DocumentContent
            {
                uuid = Guid.NewGuid().ToString("N"),
                project_revision_id = currentProjectRev.id,
                type = ralveto.db.DocumentContentType.body,
                sub_type = subType,
                location = SheetLocation.SerializeToBytes(sheet)
            };

            var sc = new Project.SheetContent(this, (Project.Sheet.BodyTypeEnum)subType);
            sc.setLocation(sheet);
            try {
                // The thumbnail's destination is the Preview subtype path and the sheet file's
                // destination is the Sheet subtype path, both under the current branch folder.
                // Existing files are not overwritten.
                string fileName = sc.FullLocalPath(ContentSubtype.Preview, currentProjectRev.branch_folder);
                if (!File.Exists(fileName)) {
                    Utils.EnsureDirectory(fileName);
                    File.Copy(thumbPath, fileName);
                }

                fileName = sc.FullLocalPath(ContentSubtype.Sheet, currentProjectRev.branch_folder);
                if (!File.Exists(fileName)) {
                    Utils.EnsureDirectory(fileName);
                    File.Copy(sheetPath, fileName);
                }
            } catch(Exception ex) {
                amazon.lib.Log.Write("{0}", ex.ToString());
                return null;
            }

            Sheet sheet_product = null;

            amazon.lib.ResultInfo rez = try_transaction_commit(
                (dbc) => {

                dbc.Insert(doc);
                // doc.id is read after dbc.Insert(doc), so the child rows reference the id
                // assigned by that insert.
                path_content.document_id = doc.id;
                dbc.Insert(path_content);

                body_content.document_id = doc.id;
                dbc.Insert(body_content);

                var resp = queryDocumentContent(doc.id, ralveto.db.DocumentContentType.path);
                var respb = queryDocumentContent(doc.id, ralveto.db.DocumentContentType.body);

                // The sheet is set only inside the lambda, so it stays null when the transaction
                // body does not reach this point.
                sheet_product = new Sheet(this, dbc, resp, respb);
                return amazon.lib.ResultInfo.Ok;
            });

            if (sheet_product != null) {
                documentsCacheAdd(doc.external_uuid, sheet_product, true);
            }
            return sheet_product;
        }


        /// <summary>
        /// Adds a sheet as a part of the current document. It throws InvalidOperationException when
        /// there is no current document, when the branch is not an import branch, or when the
        /// transaction fails. An existing part with the sheet's guid is reused; otherwise a new
        /// part row is inserted. Path and body rows are always inserted anew for the current
        /// revision.
        /// </summary>
        public void Prj4_AddSheet(vim.SSheet sheetDesc, List<string> path, string tilesPath, string thumbPath)
        {
            if (data == null || data.CurrentDocumentId == 0)
            {
                throw new InvalidOperationException("Invalid data or CurrentDocumentId");
            }
            if (currentProjectRev.branch_type != ralveto.db.ProjectBranchType.import)
            {
                throw new InvalidOperationException("Invalid branch type");
            }

            ResultInfo ri0 = try_transaction_commit(
                (dbc) => {

                var document_id = data.CurrentDocumentId;

                int document_part_id = 0;
                // An existing path content for this document and external guid gives the part id
                // to reuse, so importing the same sheet again adds rows to the same part.
                var ptr_path = queryDocumentPartContentExternal(document_id, sheetDesc.guid, ralveto.db.DocumentContentType.path);
                if (ptr_path != null) {
                    document_part_id = ptr_path.part_id;
                } else {
                    var doc_part = new ralveto.db.DocumentPart
                    {
                        uuid = Guid.NewGuid().ToString("N"),
                        external_uuid = sheetDesc.guid,
                        document_id = document_id,
                        type = ralveto.db.DocumentPartType.sheet,
                        created_project_revision_id = currentProjectRev.id
                    };
                    dbc.Insert(doc_part);
                    document_part_id = doc_part.id;
                }

                    // Keeps a "descriptionTitle" entry. Without an old description, a new one
                    // holds only the title. A missing entry is appended. An existing title is
                    // replaced only when it still equals the old sheet's name. Example: old name
                    // "A1", title "A1", new name "A2" turns the title into "A2", while a title
                    // "Plan" stays.
                    string descKey = "descriptionTitle";
                    Project.Sheet old_sheet = Prj4_GetSheet(sheetDesc.guid, null);
                    ObjectDescripData objectDesc = null;
                    int desc_idx = -1;
                    if (old_sheet != null && old_sheet.desc != null && old_sheet.desc.descriptions != null) {
                        desc_idx = old_sheet.desc.descriptions.FindIndex( (d) => d.key == descKey );
                        objectDesc = old_sheet.desc;
                    } 
                    EntryStringString eEntry = new EntryStringString { key = descKey, value = sheetDesc.name };

                    if (objectDesc == null) {
                        objectDesc = new ObjectDescripData { descriptions = new List<EntryStringString> { eEntry } };
                    } else if (desc_idx == -1) {                             
                        objectDesc.descriptions.Add(eEntry);
                    }
                    else if (objectDesc.descriptions[desc_idx].value == old_sheet.sheet.name)
                    {
                        objectDesc.descriptions[desc_idx].value = sheetDesc.name;
                    }
                    PathLocation loc = new PathLocation { items = path, desc = objectDesc};

                    var path_content = new ralveto.db.DocumentPartContent
                    {
                        uuid = Guid.NewGuid().ToString("N"),
                        document_part_id = document_part_id,
                        project_revision_id = currentProjectRev.id,
                        type = ralveto.db.DocumentContentType.path,
                        location = PathLocation.SerializeToBytes(loc)
                    };

                    var body_content = new ralveto.db.DocumentPartContent
                    {
                        uuid = Guid.NewGuid().ToString("N"),
                        document_part_id = document_part_id,
                        project_revision_id = currentProjectRev.id,
                        type = ralveto.db.DocumentContentType.body,
                        sub_type = (db.DocumentContentSubType)Project.Sheet.SubType(tilesPath),
                    };

                    // The serialize and deserialize round trip gives a separate object, so
                    // removing entries below does not change the caller's sheetDesc.
                    byte[] buf = vim.SSheet.SerializeToBytes(sheetDesc);
                    var cloneSheetDesc = vim.SSheet.Deserialize(buf);

                    // Entries whose key or value is longer than 64 characters are dropped.
                    // Example: a 65-character value is removed. After each RemoveAt, i steps back
                    // so the entry shifted into that slot is also checked.
                    int MaxStrLen = 64;
                    if (cloneSheetDesc.desc != null && cloneSheetDesc.desc.descriptions != null)
                    {
                        var l = cloneSheetDesc.desc.descriptions;
                        for (int i = 0; i < l.Count; ++i)
                        {
                            if ((l[i].value != null && l[i].value.Length > MaxStrLen) || (l[i].key != null && l[i].key.Length > MaxStrLen))
                            {
                                l.RemoveAt(i);
                                --i;
                            }
                        }
                    }
                        
                    // The file name is the sheet id. Relative paths under the Sheets folder take
                    // the tiles file's extension.
                    var sheet = new SheetLocation { file_name = sheetDesc.id.ToString(), sheet = cloneSheetDesc, items = ItemLocation.CreateEmptyList(2) };
                    
                    string path_rel = Project.MakePath(Project.FileType.Sheets, Path.ChangeExtension(sheet.file_name, Path.GetExtension(tilesPath)));
                    string path_final = Path.Combine(Prj4_currentBranchFolderPath(), path_rel);
                    const int itemIdxSheet = 0;
                    const int itemIdxPreview = 1;

                    // For sheet_tiles, the item only records the relative path; other subtypes get
                    // a full item location built from the moved file in the branch folder. The
                    // tiles file is recorded at itemIdxPreview in both cases.
                    if (body_content.sub_type == db.DocumentContentSubType.sheet_tiles)
                    {
                        var path_tiles = Path.Combine( Prj4_currentBranchFolderPath(), Project.MakePath(Project.FileType.Sheets, Path.ChangeExtension (sheet.file_name, Path.GetExtension(tilesPath))));
                        Utils.TryMove(tilesPath, path_tiles, false, null);
                        sheet.items[itemIdxPreview].file_name = path_rel;
                    } else {
                        Utils.TryMove(tilesPath, path_final, false, null);
                        Utils.UpdateItemLocation(sheet.items[itemIdxPreview], path_rel, Prj4_currentBranchFolderPath());
                    }
                    sheet.items[itemIdxPreview].cloud_flags = 0;
                   
                    // The thumbnail is moved to the item path from MakeItemPath and recorded at
                    // itemIdxSheet, with cloud flags cleared like the other item.
                    path_rel = Project.MakeItemPath(Project.FileType.Sheets, sheet.file_name, true);
                    path_final = System.IO.Path.Combine(Prj4_currentBranchFolderPath(), path_rel);
                    Utils.TryMove(thumbPath, path_final, false, null);
                    sheet.items[itemIdxSheet] = Utils.LocalItemLocation(path_rel, Prj4_currentBranchFolderPath(), null);
                    sheet.items[itemIdxSheet].cloud_flags = 0;
                    
                    
                    // The body location is serialized only after both items are filled in, because
                    // the SheetLocation is copied into bytes at this point.
                    body_content.location = SheetLocation.SerializeToBytes(sheet); 

                    dbc.Insert(path_content);
                    dbc.Insert(body_content);
                                        
                    return amazon.lib.ResultInfo.Ok;
                });
            if (!ri0.IsOk)
            {
                throw new InvalidOperationException("Failed to store sheet part");
            }
        }

        /// <summary>
        /// Builds the list from whole sheet documents first, then from sheet document parts. Each
        /// entry with a path location is taken from the documents cache by external uuid, or built
        /// from its body content and cached with false. Entries without a path location or body
        /// location are skipped. The list is returned even if the transaction helper reports a
        /// failure.
        /// </summary>
        public List<Sheet> Prj4_GetListSheets()
        {
            List<Sheet> lst = new List<Sheet>();
            try_transaction_rollback(
                (dbc) =>
                {
                    var docsItems = queryDocuments(db.DocumentType.sheet, db.DocumentContentType.path);
                    if (docsItems != null)
                    {
                        foreach (var item in docsItems)
                        {
                            if (item.location != null)
                            {
                                Project.IDocument doc = documentsCacheGet(item.external_uuid);
                                if (doc != null) {
                                    lst.Add(doc as Sheet);
                                } else {
                                    var docContent = queryDocumentContent(item.id, db.DocumentContentType.body);
                                    if (docContent != null && docContent.location != null)
                                    {
                                        Sheet sheet = new Sheet(this, dbc, item, docContent);
                                        lst.Add(sheet);
                                        documentsCacheAdd(item.external_uuid, sheet, false);
                                    }
                                }
                            }
                        }
                    }
                    var docPartsItems = queryDocumentParts(db.DocumentPartType.sheet, db.DocumentContentType.path);
                    if (docPartsItems != null)
                    {
                        foreach (var item in docPartsItems)
                        {
                            if (item.location != null)
                            {
                                Project.IDocument doc = documentsCacheGet(item.part_external_uuid);
                                if (doc != null)
                                {
                                    lst.Add(doc as Sheet);
                                } else {
                                    var docContent = queryDocumentPartContent(item.part_id, db.DocumentContentType.body);
                                    if (docContent != null && docContent.location != null)
                                    {
                                        Sheet sheet = new Sheet(this, dbc, item, docContent);
                                        lst.Add(sheet);
                                        documentsCacheAdd(item.part_external_uuid, sheet, false);
                                    }
                                }                                
                            }
                        }
                    }
                    return amazon.lib.ResultInfo.Ok;
                }
            );
            return lst;
        }        
    }
}
