/*
 * Represents one project held in a storage backend, either a ZIP archive or a folder with a ".db"
 * SQLite database, plus the project parameters read from it. Static factories build a Project from
 * a path, open or create the matching storage, and load the revision parameters. Change detection
 * groups items under string keys, each holding a DiffInfo: localCopyVims comes from the recorded
 * parameters (miscFiles, syncDate, stored CRCs) and projectVims from the entries now in storage.
 * CreateChanges hands each pair to a caller-supplied delegate. FlushAndSave and AbortChanges share
 * updateFlags and a cloned parameter snapshot, so edits can be saved or rolled back.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using amazon.lib;

using ralveto.difference;

using vim;
using ICSharpCode.SharpZipLib.Checksums;
using SQLite;
using ralveto.db;
using LitJson;

namespace ralveto
{
    public partial class Project : IEnumerable, IDisposable, IEnumerable<ProjectEntry>
    {
        protected const string ChunksFileName = "project.chunks";
        public const string VimedSceneName = "scene.vimed";
        protected const string CustomPropsFileName = "objectcustomprops";
        protected const string SettingsFileName = "settings";
        /// <summary>
        /// These combine into ".vzr/objectcustomprops" and ".vzr/settings"; GetChanges matches
        /// entry names against SettingsFilePath exactly.
        /// </summary>
        public const string CustomPropsFilePath = ".vzr/" + CustomPropsFileName;
        public const string SettingsFilePath = ".vzr/" + SettingsFileName;

        /// <summary>
        /// The trailing slash lets GetChanges use StartsWith to match only entries inside this
        /// directory, and lets Substring(VimTablesDir.Length) leave just the table name. ItemsInfo
        /// trims the slash off for its directory column.
        /// </summary>
        public const string VimTablesDir = ".vims/";
        public const string Extension = ".vimproj";
        public const string ScreenshotExtension = ".jpg";
        /// <summary>
        /// GetLocalPreviewSmallStream tries "&lt;scene&gt;_thumb.jpg" first and falls back to
        /// "&lt;scene&gt;_small.jpg" with THUMB_CLOUD_SUFFIX.
        /// </summary>
        public const string THUMB_SUFFIX = "_thumb";
        public const string THUMB_CLOUD_SUFFIX = "_small";
        public const string SceneName = "scene";                    // without extension
        public const string SkyName = ".sky/panorama";              // without extension
        public const string WatermarkName = "watermark";            // without extension
        public const string ProjectFolder = "project";
        /// <summary>
        /// Change detection strips this suffix and its separator from a group key, so thumbnails
        /// fall under their parent folder's key: ".screenshots/.thumbnails" (24 chars) minus 11
        /// minus 1 leaves ".screenshots".
        /// </summary>
        public const string ThumbnailDir = ".thumbnails";
        protected const string LocalCopyDir = ".localcopy/";

        
        /// <summary>
        /// Raised from Dispose(true), only while the project is open, with the project's reference;
        /// exceptions thrown by handlers are logged and swallowed.
        /// </summary>
        public static Action<ProjectReference> ProjectClosed;

        /// <summary>
        /// Lookups index this table by (int)FileType, so each row must sit at its enum value's
        /// position (the trailing numbers). Each row pairs a FileType with its directory name, such
        /// as ".screenshots", and a ChangesFlags value; change detection compares group types with
        /// the Dir of the Screenshot and Views rows.
        /// </summary>
        protected static readonly ItemInfo[] ItemsInfo = {
                    new ItemInfo( FileType.Unknown,     string.Empty,          false,      false,      ChangesFlags.NONE,           string.Empty,            string.Empty ),                 // 0
                    new ItemInfo( FileType.VimTable,    VimTablesDir.TrimEnd('/'),          false,      false,      ChangesFlags.SCENE,      string.Empty,            string.Empty ),                 // 1
                    new ItemInfo( FileType.Screenshot,  ".screenshots",     true,       true,       ChangesFlags.SCREENSHOTS,    ScreenshotExtension,     ScreenshotExtension ),          // 2
                    new ItemInfo( FileType.Marker,      ".markers",         true,       false,      ChangesFlags.MARKERS,        string.Empty,            string.Empty ),                 // 3
                    new ItemInfo( FileType.Track,       ".tracks",          true,       true,       ChangesFlags.MOVIES,         string.Empty,            string.Empty ),                 // 4
                    new ItemInfo( FileType.Sound,       ".sounds",          false,      false,      ChangesFlags.UNKNOWN,        string.Empty,            string.Empty ),                 // 5
                    new ItemInfo( FileType.Sheets,      ".sheets",          true,       true,       ChangesFlags.SHEETS,         string.Empty,            vim.SSheet.IMAGE_EXT ),         // 6
                    new ItemInfo( FileType.Views,       ".views",           true,       false,      ChangesFlags.VIEWS,          string.Empty,            string.Empty ),                 // 7
        };

        protected bool _disposed = false;

        /// <summary>
        /// Collects ChangesFlags until FlushAndSave reports them through ProjectChanged.
        /// FlushAndSave and AbortChanges both reset it to NONE.
        /// </summary>
        ChangesFlags updateFlags = ChangesFlags.NONE;

        /// <summary>
        /// キチントチェック
        /// </summary>
        public bool cureMode;

        /// <summary>
        /// Project reference
        /// </summary>
        protected ProjectReference projectReference;

        /// <summary>
        /// 例外時の再試行
        /// </summary>
        public static MessageBoxRequest tryIOExceptionRequest;

        private DateTime? date;

        /// <summary>
        /// GUIDとファイル名の変換
        /// </summary>
        public static ItemNewGuidDelegate ItemNewGuidFunc;

        private Storage _storage;


        private ProjectParams localParams;
        /// <summary>
        /// Holds a clone taken by each FlushAndSave; AbortChanges clones it back into localParams,
        /// discarding edits made since the last save.
        /// </summary>
        private ProjectParams localParamsCopy;

        private Dictionary<string, IDocument> documents_cache = new Dictionary<string, IDocument>();
        private bool documents_cache_enabled = true;
        private bool viewer_branch_changed_enable = true;
        public static Action<bool> OnViewerBranchChanged;
        private static bool viewer_branch_changed;

        DB data;

        /// <summary>
        /// Protected, so instances come only from the static factories. Name is the file name
        /// without extension, e.g. "house.vimproj" gives "house". Assigning Title goes through its
        /// setter, which creates localParams when Params is null.
        /// </summary>
        protected Project(string path)
        {
            Name = Path.GetFileNameWithoutExtension(path);
            ProjectPath = path;
            Title = Name;
        }

        ProjectRev __currentProjectRev;
        bool _currentProjectRev_isSelected;

        #region EVENT processing

        List<Scene> scenes = new List<Scene>();

        public static Action OnEditorSettingsChanged;

        public static Action OnViewerSceneChanged;

        public static Action<ViewPoint> OnHomeViewPointChanged;

        public static Action<List<IDocument>> OnDocumentListAdded;
        public static Action<List<IDocument>> OnDocumentListRemoved;
        public static Action<List<DocumentChange>> OnDocumentListChanged;
        public static Action<List<IDocument>> OnDocumentListClosed;

        bool _editorSettingsChanged = false;
        bool _viewerSceneChanged = false;
        bool _documentsCacheHomeViewPointChanged = false;
        List<IDocument> _documentsCacheAdded = null;
        List<IDocument> _documentsCacheRemoved = null;
        List<DocumentChange> _documentsCacheChanged = null;
        System.Action doDocumentsCacheAction;

        /// <summary>
        /// 情報が書き換えられたかの通知
        /// </summary>
        public event Action<ChangesFlags> ProjectChanged;
        #endregion


        #region IEnumerable implementation
        IEnumerator IEnumerable.GetEnumerator()
        {
            // The non-generic enumerator delegates to getEnumerator.
            return getEnumerator();
        }
        #endregion // IEnumerable implementation


        #region Project info
        public string Name { get; private set; }
        public string ProjectPath { get; private set; }
        public string Title
        {
            get
            {
                // Falls back to Name when there are no parameters or the stored title is empty.
                return Params == null || string.IsNullOrEmpty(Params.title) ? Name : Params.title;
            }

            set
            {
                // Creates an empty parameter set on first use so the title can be stored before
                // any parameters have been loaded.
                if (Params == null)
                {
                    localParams = new ProjectParams();
                }
                Params.title = value;
            }
        }

        #endregion


        #region Save/Upload project

        /// <summary>
        /// クラウドサーバ上のシーンファイルのパスを返します
        /// </summary>
        public static string getCloudScenePath(string key = "viewer", string revisionStr = "", bool isProject = false)
        {
            // Project paths keep only the file name of key: key "a/house.vimproj" with revisionStr
            // "_3" gives ".project/house.vimproj_3". Otherwise the defaults give ".scene/viewer/",
            // which GetChanges's ".scene/viewer/scene" entry falls under.
            if (isProject)
            {
                return string.Format(".{0}/{1}{2}", ProjectFolder, Path.GetFileName(key), revisionStr);
            }
            else
            {
                return string.Format(".scene/{0}/{1}", key, revisionStr);
            }
        }
        #endregion

        public bool IsDisposed
        {
            get { return _disposed; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Runs only once, and only on the disposing path. ProjectClosed fires before storage is
        /// closed, so handlers can still build the project reference from Params. A failing handler
        /// is logged so that storage still gets closed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) // If disposed already
                return;

            if( disposing ) {
                if (ProjectClosed != null && IsOpened)
                {
                    try
                    {
                        ProjectClosed(GetProjectReference());
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Exception at ProjectClosed: [{0}]", ex.Message);
                    }
                }

                if (storage != null)
                {
                    storage.Close();
                    storage = null;
                }

                _disposed = true;
            }
        }

        protected void ThrowIfDisposed()
        {
            if (_disposed)
            {
                // Throws ObjectDisposedException naming the runtime type, so subclasses report
                // their own name.
                throw new ObjectDisposedException(GetType().FullName);
            }
        }


        #region 提供
        public virtual bool IsLocal
        {
            get { return true; }
        }
        #endregion

        #region Scene processing
        /// <summary>
        /// The comparison is strict, so a project at exactly "v2.01" still takes the older naming
        /// path in GetSceneName.
        /// </summary>
        public bool IsFormat_1_5()
        {
            // Anything after "v2.01" uses the fixed scene name.
            return ProjectParams.CompareVersions(Params.version, "v2.01") > 0;
        }

        /// <summary>
        /// 現在のShotName を取得します
        /// </summary>
        public string GetSceneName()
        {
            // Newer projects always use the fixed name "scene"; older ones take the first name
            // yielded by the Vims enumerator.
            if (IsFormat_1_5())
                return SceneName;
            else
            {
                string first;
                using (var e = Vims)
                    first = e.GetFirst();
                return first;
            }
        }
        #endregion

        #region Preview processing
        /// <summary>
        /// Load local preview. Return Stream [MemoryStream] 
        /// </summary>
        public MemoryStream GetLocalPreviewStream()
        {
            // The scene name depends on Params.version, so without parameters there is nothing to
            // look up and null is returned. Otherwise the path is e.g. "scene.jpg", and the
            // entry's date is discarded.
            if (Params == null)
                return null;

            string scenePath = GetSceneName() + ScreenshotExtension;

            DateTime date;
            return ExtractFileToStream(scenePath, out date, false);
        }

        /// <summary>
        /// Load local small preview. Return Stream [MemoryStream] 
        /// </summary>
        public MemoryStream GetLocalPreviewSmallStream()
        {
            if (Params == null)
                return null;

            string scenePath = GetSceneName() + THUMB_SUFFIX + ScreenshotExtension;

            DateTime date;
            MemoryStream st = ExtractFileToStream(scenePath, out date, false);
            // A null stream means the local thumbnail was not found, so the cloud-size name
            // ("scene_small.jpg") is tried. If that also yields null, null is returned.
            if (st == null)
            {
                scenePath = GetSceneName() + THUMB_CLOUD_SUFFIX + ScreenshotExtension;

                st = ExtractFileToStream(scenePath, out date, false);
            }

            return st;
        }
        #endregion Preview

        #region Project reference

        public ProjectReference GetProjectReference()
        {
            // Built lazily from Params on first call and cached, so later changes to bucketName or
            // the storage path do not reach a reference already created.
            if (projectReference == null)
            {
                projectReference = new ProjectReference(Params.bucketName, ProjectPath, Params.GetLocalStoragePath());
            }
            return projectReference;
        }
        #endregion



        #region Open / Create

        /// <summary>
        /// Returns null, after disposing the instance, when storage did not open. If reading the
        /// revision parameters throws, the error is logged with the path, the instance is disposed,
        /// and the exception is rethrown.
        /// </summary>
        public static Project Open(string pathOrName, string bucketName = null, bool readOnly = false, bool throwEx = false)
        {
            Project prj = new Project(pathOrName);
            prj.OpenStorage(prj.ProjectPath, readOnly? FileAccess.Read : FileAccess.ReadWrite, throwEx);
            try
            {
                if (prj.IsOpened)
                {
                    prj.Prj4_getRevisionParamsLocal(bucketName);
                    return prj;
                }
                else
                {
                    prj.Dispose();
                    return null;
                }

            }
            catch (Exception e)
            {
                Log.Write("ERROR at Project.Open : {0} [{1}]", e, prj.ProjectPath);
                prj.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Only IOException from OpenStorage can be retried, and only while tryIOExceptionRequest
        /// agrees. Any other failure, including a declined retry or an error loading parameters,
        /// disposes the project before rethrowing, so no half-open instance escapes.
        /// </summary>
        protected void OpenFromFile(string bucketName, FileAccess access)
        {
            try
            {
                while (true)
                {
                    try
                    {
                        OpenStorage(ProjectPath, access, false);
                        break;
                    }
                    catch (IOException ex)
                    {
                        if (tryIOExceptionRequest != null && tryIOExceptionRequest(ex.Message, null))
                        {
                            // retry
                        }
                        else
                        {
                            throw;
                        }
                    }
                }

                Prj4_getRevisionParamsLocal(bucketName);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Checks sqlite_master for the table. The column is aliased to "author" only so the row
        /// maps onto Responce; only the row count matters.
        /// </summary>
        public static bool isExistTableCloudFileFingerprint(SQLiteConnection dbc)
        {
            List<Responce> lst = dbc.Query<Responce>(
                "SELECT name AS author FROM sqlite_master WHERE type='table' AND name='CloudFileFingerprint'");
            return lst != null && lst.Count > 0;            
        }

        ResultInfo checkSchemaDB()
        {
            // All checks run inside one transaction through try_transaction_commit, and its
            // ResultInfo is the method's result.
            ResultInfo result = try_transaction_commit((dbc) =>
            {
                ResultInfo schemaCheck = new ResultInfo();

                // CloudFileFingerprint
                if (isExistTableCloudFileFingerprint(dbc))
                {
                    // Only whether any row exists matters; ordering by Id descending with LIMIT 1
                    // fetches at most one row. An existing but empty table throws ResultException
                    // instead of going on to the per-content checks.
                    CloudFileFingerprint ml_channel = dbc.FindWithQuery<CloudFileFingerprint>("SELECT * FROM CloudFileFingerprint ORDER BY Id DESC LIMIT 1");
                    if (ml_channel == null)
                    {
                        throw new ResultException("not exist any row at CloudFileFingerprint", true);
                    }
                }

                enum_content(dbc, (content) =>
                {
                    // A broken content is logged but merged rather than thrown, so every content
                    // is checked and all failures collect in schemaCheck.
                    ResultInfo ok = content.checkDB(dbc);
                    if (!ok.IsSucceeded)
                        amazon.lib.Log.Write("FATAL error: {0} is broken", new object[] { content });
                    schemaCheck.Merge(ok);
                });

                return schemaCheck;
            });

            if (!result.IsSucceeded)
                amazon.lib.Log.Write("checkSchemaDB error: {0}", new object[] { result.ToString() });

            return result;
        }

        /// <summary>
        /// Any open storage is closed first. An existing database is kept only when its version is
        /// at least "v4.00" and checkSchemaDB succeeds; otherwise, or when there is no ".db" file,
        /// FolderStorage.Create builds the folder storage and the revision parameters are read.
        /// </summary>
        protected void openOrCreateFolderStorage(string bucketName)
        {
            if (storage != null)
            {
                storage.Close();
                storage = null;
            }

            // The folder is the project path minus its extension: "/p/house.vimproj" gives folder
            // "/p/house" and database "/p/house/.db".
            string path = Path.Combine(Path.GetDirectoryName(ProjectPath), Path.GetFileNameWithoutExtension(ProjectPath));
            string db_path = Path.Combine(path, ".db");
            if (File.Exists(db_path))
            {
                storage = FolderStorage.Open(path);

                ProjectParams params_ = Prj4_getProjectParams(bucketName);
                if (ProjectParams.CompareVersions(params_.version, "v4.00") >= 0)
                {
                    ResultInfo schemaCheck = checkSchemaDB();
                    if (schemaCheck.IsSucceeded)
                        return;
                }

                storage.Close();
            }

            storage = FolderStorage.Create(path);
            Prj4_getRevisionParamsLocal(bucketName);
        }

        /// <summary>
        /// Never creates storage; a rejected or absent database leaves storage null. Without
        /// enableV3_99 the version must be at least "v4.00", and a read-only open then skips the
        /// schema check. With enableV3_99 the version is not checked; a read-only open is accepted
        /// as is, and a writable one must pass checkSchemaDB. Only the project parameters are read
        /// here, not the revision parameters.
        /// </summary>
        protected void openFolderStorage(string bucketName, bool enableV3_99 = false, bool readOnly = false)
        {
            if (storage != null)
            {
                storage.Close();
                storage = null;
            }

            string path = Path.Combine(Path.GetDirectoryName(ProjectPath), Path.GetFileNameWithoutExtension(ProjectPath));
            string db_path = Path.Combine(path, ".db");
            if (File.Exists(db_path))
            {
                storage = FolderStorage.Open(path);

                ProjectParams params_ = Prj4_getProjectParams(bucketName);
                if( !enableV3_99 )
                {
                    if (ProjectParams.CompareVersions(params_.version, "v4.00") >= 0)
                    {
                        if (readOnly)
                            return;
                        ResultInfo schemaCheck = checkSchemaDB();
                        if (schemaCheck.IsSucceeded)
                            return;
                    }

                    storage.Close();
                    storage = null;
                }
                else if (!readOnly)
                {
                    var result = checkSchemaDB();
                    if (!result.IsSucceeded)
                    {
                        storage.Close();
                        storage = null;
                    }
                }
            }
        }

        /// <summary>
        /// Goes through OpenFromFile, which disposes and rethrows on failure, so it either returns
        /// an opened project or throws.
        /// </summary>
        public static Project Create(string pathOrName, string bucketName = null, FileAccess access = FileAccess.ReadWrite)
        {
            Project prj = new Project(pathOrName);
            prj.OpenFromFile(bucketName, access);
            return prj;
        }

        public static Project OpenOrCreateFolderStorage(string pathOrName, string bucketName = null)
        {
            Project prj = new Project(pathOrName);
            prj.openOrCreateFolderStorage(bucketName);
            return prj;
        }

        /// <summary>
        /// Returns the instance even when openFolderStorage left storage null, so the caller must
        /// check whether storage actually opened.
        /// </summary>
        public static Project OpenFolderStorage(string pathOrName, string bucketName = null, bool readOnly = false)
        {
            Project prj = new Project(pathOrName);
            prj.openFolderStorage(bucketName, readOnly: readOnly);
            return prj;
        }

        /// <summary>
        /// Passes no bucket name and enables the v3.99 path writable, so any version is accepted as
        /// long as checkSchemaDB succeeds.
        /// </summary>
        public static Project OpenFolderStorageV3_99(string pathOrName)
        {
            Project prj = new Project(pathOrName);
            prj.openFolderStorage(null, true);
            return prj;
        }

        /// <summary>
        /// Creates ZIP-backed storage at the given path, stamped with the current time.
        /// </summary>
        public static Project CreateZIP(string pathOrName, string bucketName = null)
        {
            Project prj = new Project(pathOrName);

            prj.CreateZIPStorage(pathOrName, DateTime.Now, true);

            return prj;
        }
        
        public VimEnumerator Vims
        {
            get { return null; }
        }
        #endregion

        #region 初期化

        /// <summary>
        /// True only for a "v1.01" project read by ClassVersion "v1.02". GetChanges then shifts vim
        /// table dates by one minute, so those names no longer match names built from unshifted
        /// dates.
        /// </summary>
        protected bool ForceSceneChanged()
        {
            return Params.version == "v1.01" && ProjectParams.ClassVersion == "v1.02";
        }

        protected bool IsJsonString(string str)
        {
            // Only the first character is tested. It tells JSON misc-file items, which are grouped
            // by their group's type, from plain path items, which are grouped by their directory.
            return !string.IsNullOrEmpty( str ) && str[0] == '{';
        }
        #endregion

        #region Project::Get changes
        /// <summary>
        /// Uses the same grouping as GetChanges for recorded misc files and passes every file entry
        /// through TryAddMiscFile. It skips GetChanges's special entries (vim tables, scene, vimed,
        /// sky, watermark, settings), the marker fix-up and the Views exclusion. Returns true as
        /// soon as CreateChanges yields at least one changed group.
        /// </summary>
        public bool HasViewerChanges(GetChangesDelegate getChangesFunc)
        {
            Dictionary<string, DiffInfo> diffFiles = new Dictionary<string, DiffInfo>();

            DiffInfo vcl;

            if (Params.miscFiles != null)
            {
                foreach (MiscFilesGroup mfg in Params.miscFiles)
                {
                    if (mfg.items.Count == 0)
                        continue;

                    string key;
                    // Example: a JSON item is keyed by mfg.type. A path item ".markers/a" is keyed
                    // by ".markers" and skipped when isMarkerType accepts it.
                    // ".screenshots/.thumbnails/x" is keyed by ".screenshots".
                    if (IsJsonString(mfg.items[0]))
                        key = mfg.type;
                    else
                    {
                        key = Path.GetDirectoryName(ProjectFile.ExtractName(mfg.items[0]));

                        if (isMarkerType(key))
                            continue;

                        if (key.EndsWith(ThumbnailDir))
                            key = key.Substring(0, key.Length - ThumbnailDir.Length - 1);
                    }

                    List<string> listFiles = mfg.items;
                    // Screenshot items are parsed as MiscFileItem JSON, and those with a negative
                    // id are left out of the recorded list before comparison.
                    if (mfg.type == ItemsInfo[(int)FileType.Screenshot].Dir)
                    {
                        listFiles = new List<string>();

                        foreach (string entry in mfg.items)
                        {
                            MiscFileItem miscFile = JsonMapper.ToObject<MiscFileItem>(entry);
                            if (miscFile.id < 0)                                // If we have '/thumbnails/0' entry
                                continue;

                            listFiles.Add(entry);
                        }
                    }

                    // Groups that resolve to the same key are merged by appending their items to
                    // the existing recorded list.
                    if (diffFiles.TryGetValue(key, out vcl))
                        vcl.localCopyVims.AddRange(listFiles);
                    else
                        diffFiles.Add(key, new DiffInfo() { localCopyVims = listFiles, projectVims = new List<string>() });
                }
            }

            List<MiscFileItem> markerItems = null;

            foreach (ProjectEntry entry in this)
            {
                if (!entry.IsFile)
                    continue;

                TryAddMiscFile(diffFiles, entry, true, ref markerItems);
            }


            return CreateChanges(diffFiles, getChangesFunc).Count > 0;
        }

        /// <summary>
        /// チェックサムの取得
        /// </summary>
        ICSharpCode.SharpZipLib.Checksums.Crc32 getVimedCRC()
        {
            DateTime date;
            ICSharpCode.SharpZipLib.Checksums.Crc32 crc = null;
            using (Stream stream = GetFileStream(VimedSceneName, out date, false, null))
            {
                int headerSize = 24;
                byte[] header = new byte[headerSize];
                stream.Read(header, 0, headerSize);
                UpdateCRC(ref crc, stream, false);
            }

            return crc;
        }

        /// <summary>
        /// チェックサムの取得（ファイル別）
        /// </summary>
        public IDictionary<string, Changes> GetChanges(GetChangesDelegate getChangesFunc)
        {
            Dictionary<string, DiffInfo> diffFiles = new Dictionary<string, DiffInfo>();

            DiffInfo vcl;

            if (Params.miscFiles != null)
            {
                foreach (MiscFilesGroup mfg in Params.miscFiles)
                {
                    if (mfg.items.Count == 0)
                        continue;

                    string key;
                    if (IsJsonString(mfg.items[0]))
                        key = mfg.type;
                    else
                    {
                        key = Path.GetDirectoryName(ProjectFile.ExtractName(mfg.items[0]));

                        // A path item with no directory falls back to the group type. If that is
                        // empty too, the group is logged and skipped.
                        if (string.IsNullOrEmpty(key))
                        {
                            key = mfg.type;
                            if (string.IsNullOrEmpty(key))
                            {
                                Log.Write("GetChanges : unexpected key '{0}' for '{1}'", key, mfg.items[0]);
                                continue;
                            }
                        }

                        if (isMarkerType(key))
                            continue;

                        if (key.EndsWith(ThumbnailDir))
                            key = key.Substring(0, key.Length - ThumbnailDir.Length - 1);
                    }

                    // Views groups are left out of GetChanges entirely, after their key has been
                    // worked out.
                    if (mfg.type == ItemsInfo[(int)FileType.Views].Dir)
                        continue;

                    List<string> listFiles = mfg.items;
                    if (mfg.type == ItemsInfo[(int)FileType.Screenshot].Dir)
                    {
                        listFiles = new List<string>();

                        foreach (string entry in mfg.items)
                        {
                            MiscFileItem miscFile = JsonMapper.ToObject<MiscFileItem>(entry);
                            if (miscFile.id < 0)                                // If we have '/thumbnails/0' entry
                                continue;

                            listFiles.Add(entry);
                        }
                    }

                    if (diffFiles.TryGetValue(key, out vcl))
                        vcl.localCopyVims.AddRange(listFiles);
                    else
                        diffFiles.Add(key, new DiffInfo() { localCopyVims = listFiles, projectVims = new List<string>() });
                }
            }

            List<MiscFileItem> markerItems = null;

            // The shared key for vim tables. Entries under ".vims/" feed the recorded list and
            // entries ending in ".vim" feed the current list, each named as table name plus date
            // via MakeNameDate. While Params.incompleted is set, ".vims/" entries are not added to
            // the recorded list.
            string latestVimName = ".vzr/";
            foreach (ProjectEntry entry in this)
            {
                string entryName = entry.Name;
                if (!entry.IsFile)
                    continue;

                if (entryName.StartsWith(VimTablesDir) && !Params.incompleted)
                {
                    if (!entryName.EndsWith(".vzr/entries"))         // for incompleted
                    {
                        DateTime dateTime = entry.DateTime;
                        if(ForceSceneChanged())
                            dateTime = dateTime.AddMinutes(1);
                        // Example: entry ".vims/wall" becomes "wall" joined with its (possibly
                        // shifted) date.
                        string name = ProjectFile.MakeNameDate(entryName.Substring(VimTablesDir.Length), dateTime);
                        if (diffFiles.TryGetValue(latestVimName, out vcl))
                            vcl.localCopyVims.Add(name);
                        else
                            diffFiles.Add(latestVimName, new DiffInfo() { localCopyVims = new List<string>() { name }, projectVims = new List<string>() });
                    }
                }
                else if (entryName.EndsWith(".vim"))
                {
                    string name = ProjectFile.MakeNameDate(Path.GetFileNameWithoutExtension(entryName), entry.DateTime);
                    if (diffFiles.TryGetValue(latestVimName, out vcl))
                        vcl.projectVims.Add(name);
                    else
                        diffFiles.Add(latestVimName, new DiffInfo() { localCopyVims = new List<string>(), projectVims = new List<string>() { name } });
                }
                else if (entryName == ".scene/viewer/scene")
                {
                    string projectFilePath = ProjectFile.MakeNameDate(Path.GetFileNameWithoutExtension(entryName), entry.DateTime);
                    if (diffFiles.TryGetValue(entryName, out vcl))
                    {
                        vcl.projectVims.Add(projectFilePath);
                    }
                    else
                    {
                        // The recorded side is the scene name stamped with Params.syncDate. When
                        // that does not parse, the current time stands in, so the entry's own date
                        // is compared against "now".
                        DateTime syncDate;
                        if (!DateTime.TryParse(Params.syncDate, out syncDate))              //  初回はsyncDate == ""
                            syncDate = DateTime.Now;

                        diffFiles.Add(entryName, new DiffInfo()
                        {
                            localCopyVims = new List<string>() { 
                                ProjectFile.MakeNameDate(Path.GetFileNameWithoutExtension(entryName), syncDate) 
                            }, 
                            projectVims = new List<string>() { projectFilePath }
                        });
                    }
                }
                else if (entryName == VimedSceneName)
                {
                    // The vimed scene is compared by the CRC of its body after the 24-byte header
                    // against Params.vimedCRC, not by date.
                    Crc32 vimedCRC = getVimedCRC();
                    string projectVimedName = ProjectFile.MakeNameCrc(Path.GetFileNameWithoutExtension(entryName), vimedCRC.Value);
                    if (diffFiles.TryGetValue(entryName, out vcl))
                        vcl.projectVims.Add(projectVimedName);
                    else
                        diffFiles.Add(entryName, new DiffInfo()
                        {
                            localCopyVims = new List<string>() { 
                                ProjectFile.MakeNameCrc(Path.GetFileNameWithoutExtension(entryName), Params.vimedCRC) 
                            },
                            projectVims = new List<string>() { projectVimedName }
                        });
                }
                else if (entryName == SkyName)
                {
                    // ".sky/panorama" gives the name "panorama"; the entry's stored Crc is
                    // compared with Params.skyCRC. Watermark and settings below follow the same
                    // pattern with their own CRC fields.
                    string projectVimedName = ProjectFile.MakeNameCrc(Path.GetFileNameWithoutExtension(entryName), entry.Crc);
                    if (diffFiles.TryGetValue(entryName, out vcl))
                        vcl.projectVims.Add(projectVimedName);
                    else
                        diffFiles.Add(entryName, new DiffInfo()
                        {
                            localCopyVims = new List<string>() { 
                                ProjectFile.MakeNameCrc(Path.GetFileNameWithoutExtension(entryName), Params.skyCRC) 
                            }, 
                            projectVims = new List<string>() { projectVimedName }
                        });
                }
                else if (entryName == WatermarkName)
                {
                    string projectVimedName = ProjectFile.MakeNameCrc(Path.GetFileNameWithoutExtension(entryName), entry.Crc);
                    if (diffFiles.TryGetValue(entryName, out vcl))
                        vcl.projectVims.Add(projectVimedName);
                    else
                        diffFiles.Add(entryName, new DiffInfo()
                        {
                            localCopyVims = new List<string>() { 
                                ProjectFile.MakeNameCrc(Path.GetFileNameWithoutExtension(entryName), Params.watermarkCRC) 
                            }, 
                            projectVims = new List<string>() { projectVimedName }
                        });
                }
                else if (entryName == SettingsFilePath)
                {
                    string projectVimedName = ProjectFile.MakeNameCrc(Path.GetFileNameWithoutExtension(entryName), entry.Crc);
                    if (diffFiles.TryGetValue(entryName, out vcl))
                        vcl.projectVims.Add(projectVimedName);
                    else
                        diffFiles.Add(entryName, new DiffInfo()
                        {
                            localCopyVims = new List<string>() {
                                ProjectFile.MakeNameCrc(Path.GetFileNameWithoutExtension(entryName), Params.settingsCRC)
                            },
                            projectVims = new List<string>() { projectVimedName }
                        });
                }

                // Every file entry, including those matched above, is also offered to
                // TryAddMiscFile, which shares the diffFiles map and can collect markerItems.
                TryAddMiscFile(diffFiles, entry, true, ref markerItems);
            }


            // Each marker item collected during the walk goes through processNonGuidItem. If there
            // were any, the revision is rewritten and saved before comparison.
            if (markerItems != null)
            {
                foreach (MiscFileItem item in markerItems)
                    processNonGuidItem(diffFiles, item);


                if (markerItems.Count > 0)
                {
                    // write current revision with GUID's
                    writeRevisionParamsLocal(DateTime.Now, false, false);
                    FlushAndSave();

                    string dirGuidScreenshot = ItemsInfo[(int)FileType.Screenshot].Dir;
                    string dirScreenshot = ItemsInfo[(int)FileType.Screenshot].Dir;
                    DiffInfo vclScreenshot;
                    // The screenshot group's current list is emptied and refilled from a fresh
                    // pass over the entries, so it reflects the entries after the save rather than
                    // before it.
                    if( diffFiles.TryGetValue(dirGuidScreenshot, out vclScreenshot) )
                        vclScreenshot.projectVims.Clear();
                    if (diffFiles.TryGetValue(dirScreenshot, out vclScreenshot))
                        vclScreenshot.projectVims.Clear();

                    // add HISTORY files
                    foreach (ProjectEntry entry in this)
                    {
                        if (!entry.IsFile)
                            continue;

                        if( entry.Name.StartsWith( dirGuidScreenshot ) || entry.Name.StartsWith( dirScreenshot ) )
                            TryAddMiscFile(diffFiles, entry, true, ref markerItems);
                    }            
                }
            }

            return CreateChanges(diffFiles, getChangesFunc);
        }

        /// <summary>
        /// Requires a delegate. Both lists of each group are sorted in place before the delegate
        /// sees them. A group is dropped when both deleted and inserted come back null; with
        /// cureMode set, the full lists replace the delegate's result. Example: recorded ["a","b"],
        /// current ["b","c"] go to the delegate already sorted.
        /// </summary>
        public Dictionary<string, Changes> CreateChanges(Dictionary<string, DiffInfo> diffFiles, GetChangesDelegate getChangesFunc)
        {
            if (getChangesFunc == null)
            {
                throw new ArgumentNullException("getChangesFunc must be specified!");
            }

            Dictionary<string, Changes> changes = new Dictionary<string, Changes>();
            foreach (KeyValuePair<string, DiffInfo> pair in diffFiles)
            {
                pair.Value.localCopyVims.Sort();
                pair.Value.projectVims.Sort();
                Changes diffChanges = getChangesFunc(pair.Value.localCopyVims, pair.Value.projectVims);
                if (cureMode)
                {
                    diffChanges.deleted = pair.Value.localCopyVims;
                    diffChanges.inserted = pair.Value.projectVims;
                }

                if (diffChanges.deleted == null && diffChanges.inserted == null)
                    continue;

                changes.Add(pair.Key, diffChanges);
            }

            return changes;
        }

        /// <summary>
        /// The base class has no chunk data and returns null; an override can supply a stream.
        /// </summary>
        protected virtual MemoryStream getChunksStream()
        {
            return null;
        }
        #endregion

        #region Methods
        public int getNumVims()
        {
            int n = 0;
            foreach (var _ in Vims)
                n++;
            return n;
        }
        #endregion

        #region Sync
        internal void SyncDate()
        {
            DateTime syncDate;
            if (Params == null)
                return;

            if (!DateTime.TryParse(Params.syncDate, out syncDate))
                return;
        }
        #endregion

        #region UpdateHandlers
        public long GetProjectSize()
        {
            return 0;
        }

        /// <summary>
        /// With disposeEnabled, the path is read first and the file is deleted only after Dispose
        /// has closed storage. Otherwise the project stays open and its unsaved parameter edits are
        /// rolled back.
        /// </summary>
        public void RevertOrDispose(bool disposeEnabled, bool deleteFile = false)
        {
            if (disposeEnabled)
            {
                string path = ProjectPath;

                Dispose();

                if (deleteFile)
                {
                    Utils.TryDeleteFile(path);
                }
            }
            else
            {
                AbortChanges();
            }
        }

        /// <summary>
        /// If FlushAndSave has never run there is no snapshot, so localParams keeps its edits and
        /// only the pending flags are cleared.
        /// </summary>
        public void AbortChanges()
        {
            if (localParamsCopy != null)
            {
                localParams = localParamsCopy.Clone();
            }

            updateFlags = ChangesFlags.NONE;
        }
        /// <summary>
        /// Parameters are written only when the PARAMS flag is pending. ProjectChanged receives the
        /// flags before they are reset, so handlers see what changed. The new snapshot is a clone,
        /// giving AbortChanges a copy separate from further edits.
        /// </summary>
        public void FlushAndSave()
        {
            if ((updateFlags & ChangesFlags.PARAMS) != ChangesFlags.NONE)
                writeRevisionParamsLocal(DateTime.Now, false, true);

            CommitUpdates();

            amazon.lib.Log.Write("FlushAndSave: {0}", updateFlags);

            if (ProjectChanged != null)
                ProjectChanged(updateFlags);

            updateFlags = ChangesFlags.NONE;
            localParamsCopy = localParams.Clone();
        }

        #endregion


        #region File methods - Abstract

        /// <summary>
        /// Every transfer method here throws NotSupportedException; a subclass has to override them
        /// for downloads, uploads or a client to work.
        /// </summary>
        public virtual MemoryStream[] DownloadItems(IList<string> names, out Result res,
                                                    FileType fileType = FileType.Unknown, int start = 0, int count = -1)
        {
            throw new NotSupportedException();
        }
        public virtual IAsyncResult BeginDownloadFile(string keyOrPath, string filePath, AsyncCallback callback, object @object, EventArgs progress = null)
        {
            throw new NotSupportedException();
        }
        public virtual IAsyncResult BeginDownloadFile(string keyOrPath, System.IO.Stream stream, AsyncCallback callback, object @object, EventArgs progress = null)
        {
            throw new NotSupportedException();
        }
        public virtual Result EndDownloadFile(IAsyncResult ar)
        {
            throw new NotSupportedException();
        }
        public virtual IAsyncResult BeginUploadFile(string keyOrPath, string inputFilePath, AsyncCallback callback, object @object, EventArgs progress = null)
        {
            throw new NotSupportedException();
        }
        public virtual IAsyncResult BeginUploadFile(string keyOrPath, System.IO.Stream stream, AsyncCallback callback, object @object, EventArgs progress = null)
        {
            throw new NotSupportedException();
        }
        public virtual Result EndUploadFile(IAsyncResult ar)
        {
            throw new NotSupportedException();
        }
        public virtual IDisposable CreateClient(out Result res, bool finishS3TaskOnDispose = true)
        {
            throw new NotSupportedException();
        }
        #endregion


        /// <summary>
        /// Passes every argument straight to the storage, including whether the storage should
        /// dispose the stream.
        /// </summary>
        public bool ReplaceFileInZIP( string entryName, Stream stream, DateTime? date = null,
            bool disposeStream = false, Action<Stream> writeFunc = null, Func<long> getLength = null)
        {
            return storage.ReplaceFileInZIP(entryName, stream, date, disposeStream, writeFunc, getLength);
        }

    }
}
