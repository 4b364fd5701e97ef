/*
 * Static helpers for the UI around the loaded project. They open the save-as, export and import
 * dialogs and pass the chosen name or path to ProjectOpener or ViewerMaster. They clean file and
 * path strings with lazily built regexes, and load preview images either synchronously from local
 * streams into TextureCache or asynchronously through a content request followed by an image
 * download. They also turn projects and references into ids and URIs; a project's id is its bucket
 * name when cloud-based and its ProjectPath when local. The last-video-preview properties share
 * one texture and raise OnLastPreviewWasChanged when it changes.
 */
using System.Text.RegularExpressions;
using UnityEngine;

using System.Collections.Generic;
using amazon.lib;
using MessageBox = MessageBoxWindow;
using DorviLin;
using licenses;

namespace aux
{
    using vim;

    using System.IO;
    using System;
    using ralveto;


    public static class ProjectHelper
    {
        #region Attributes

        private static Regex _containsABadFileNameCharacter;
        /// <summary>
        /// Built on first use from the platform's invalid file name characters and reused
        /// afterwards; escaping keeps those characters literal inside the character class.
        /// </summary>
        private static Regex ContainsABadFileNameCharacter
        {
            get
            {
                if (_containsABadFileNameCharacter != null)
                    return _containsABadFileNameCharacter;

                var invalidFileChars = Path.GetInvalidFileNameChars();
                _containsABadFileNameCharacter = new Regex("[" + Regex.Escape(new string(invalidFileChars)) + "]");

                return _containsABadFileNameCharacter;
            }
        }

        #endregion

        #region Actions

        /// <summary>
        /// Does nothing when no project is loaded. Otherwise it suggests the title plus the
        /// localized copy suffix, and the name the user confirms is logged as a statistic and
        /// passed to ProjectOpener.Dublicate.
        /// </summary>
        public static void ShowSaveAsDialog()
        {
            var project = LoadedProject.Instance;
            if (project == null)
                return;

            Action<string> SaveAsProject = name =>
            {
                Statistics.AddStat(StatActionType.ProjectSaveAs);
                ProjectOpener.Instance.Dublicate(name);
            };

            string copySuffix = " - " + UserText.copySuffix;
            ProjectSaveAsMessage.Instance.Show(project.Title + copySuffix, SaveAsProject);
        }

        public static void ShowExportToExeDialog()
        {
            ShowExportToDialog(false);
        }

        public static void ShowExportToAppDialog()
        {
            ShowExportToDialog(true);
        }

        /// <summary>
        /// Both export targets need a live connection and a valid license. toApp picks a folder
        /// dialog for a .app bundle; otherwise a save-file dialog filtered to .exe is used.
        /// </summary>
        private static void ShowExportToDialog(bool toApp)
        {
            var myInternetIsWork = Web.LastConnected;
            var userHasLicense = LicensesHelper.Instance.DoesUserHaveAValidLicense;

            if (!myInternetIsWork || !userHasLicense)
            {
                // The offline text is shown when there is no connection or the last license result
                // is anything but OfflineLicenseExpired. Only an online user whose offline license
                // expired gets the store message.
                var message =
                    !myInternetIsWork || (Result) LicensesHelper.Instance.LastRequestResult != Result.OfflineLicenseExpired
                        ? UserText.GetLocalizedString("Can't validate your license while offline.\nExport to exe won't be launched.")
                        : UserText.GetLocalizedString("You must have a valid license in order to use export to exe.\nPlease visit our online store for more details.");

                MessageBox.Instance.ShowInformation(message);
                return;
            }

            // A cancelled dialog or an empty path ends the callback before any statistic is
            // recorded.
            Action<bool, string> callback = (approved, path) =>
            {
                if (!approved)
                    return;

                if (string.IsNullOrEmpty(path))
                    return;

                Statistics.AddStat(StatActionType.ProjectExporttoEXE);

                if (toApp)
                {
                    // Example: choosing folder /Out for a project titled Demo gives /Out/Demo.app,
                    // while a path already ending in .app, in any letter case, is kept as chosen.
                    if(!string.Equals(Path.GetExtension(path), ".app", StringComparison.OrdinalIgnoreCase))
                        path = Path.Combine(path, string.Format("{0}.app", LoadedProject.Instance.Title));

                    ProjectOpener.Instance.Dublicate(null, path, true);
                }
                else
                {
                    ProjectOpener.Instance.Dublicate(null, path);
                }
            };

            if (toApp)
            {
                NativeDialogs.OpenSelectFolderDialog(string.Empty, callback);
            }
            else
            {
                NativeDialogs.OpenSaveFileDialog(callback, LoadedProject.Instance.Title, "Executable Files|*.exe||", "exe");
            }
        }

        public static void ShowImportNewSourceDialog()
        {
            // Import is refused while ViewerMaster reports IsLockHostDB, before any dialog opens.
            if (DorviLin.ViewerMaster.instance.IsLockHostDB)
            {
                MessageBox.Instance.ShowError(UserText.ErrorProjectIsLocked);
                return;
            }

            Action<bool, string[]> callback = (approved, pathes) =>
            {
                if (!approved || pathes == null || pathes.Length == 0)
                    return;

                // Only the first selected file is imported.
                string path = pathes[0];

                if (string.IsNullOrEmpty(path))
                    return;

                // The statistic is wrapped so that an exception while recording it is logged and
                // the import below still runs.
                try
                {
                    var extention = System.IO.Path.GetExtension(path);
                    var stat = new Dictionary<string, string>
                    {
                        {"type", extention}
                    };

                    Statistics.AddStat(StatActionType.ImportScene, stat);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }

                ViewerMaster.instance.ActivateImport(path);
            };

            // The first filter accepts both formats; the other two narrow the dialog to one.
            var filters = new Dictionary<string, string>
                          {
                              { "IFC (*.ifc) or FBX (*.fbx)", "*.ifc;*.fbx" },
                              {"FBX (*.fbx)", "*.fbx"},
                              {"IFC (*.ifc)", "*.ifc"}
                          };
            NativeDialogs.OpenSelectFileDialog(callback, filters);
        }
#endregion

#region Paths

        /// <summary>
        /// Returns the value unchanged when it has no invalid path characters, otherwise strips
        /// them. Example: null fails IsValidPath through its caught exception, Replace then throws
        /// on null, and the result is an empty string.
        /// </summary>
        public static string AdaptForPath(string value)
        {
            if (IsValidPath(value))
                return value;

            try
            {
                return ContainsABadCharacter.Replace(value, string.Empty);
            }
            catch (Exception ex)
            {
                DebugConsole.LogError("{0}", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Each invalid character is replaced by replace, or removed when replace is null. Example:
        /// "a/b" with "_" gives "a_b", since '/' is invalid in file names.
        /// </summary>
        public static string AdaptForFileName(string value, string replace = null)
        {
            if (IsValidFileName(value))
                return value;

            try
            {
                return ContainsABadFileNameCharacter.Replace(value, replace ?? string.Empty);
            }
            catch (Exception ex)
            {
                DebugConsole.LogError("{0}", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Any exception, including one from a null value, makes the name count as invalid.
        /// </summary>
        public static bool IsValidFileName(string value)
        {
            try
            {
                if (ContainsABadFileNameCharacter.IsMatch(value))
                    return false;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static Regex containsABadCharacter;
        private static Regex ContainsABadCharacter
        {
            get
            {
                if (containsABadCharacter != null)
                    return containsABadCharacter;

                // Same lazy pattern as the file name regex, but built from the invalid path
                // characters, which allow separators such as '/'.
                containsABadCharacter = new Regex("[" + Regex.Escape(new string(Path.GetInvalidPathChars())) + "]");

                return containsABadCharacter;
            }
        }

        public static bool IsValidPath(string value)
        {
            try
            {
                if (ContainsABadCharacter.IsMatch(value))
                    return false;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

#endregion

#region Project.Document helper

        /// <summary>
        /// Name is the last element of doc.path; a null or empty path list gives an empty string.
        /// </summary>
        public static string Name(this Project.Document doc)
        {
            if (doc.path == null || doc.path.Count == 0)
                return string.Empty;

            return doc.path[doc.path.Count - 1];
        }

#endregion

#region ViewerMaster helper

        /// <summary>
        /// TextureCache key. Example: project id B, file f.png, small gives
        /// "B_f.png_PreviewStream_"; normal size ends with "_ImageStream_" instead.
        /// </summary>
        public static string GetIdForCache(Project project, string filename, bool small)
        {
            return project.Id() + "_" + filename + (small ? "_PreviewStream_" : "_ImageStream_");
        }

        /// <summary>
        /// Asynchronous: setPreview gets the texture downloaded from the source RevisionControl
        /// returns, using Point filtering for small and Trilinear for normal images. It gets null
        /// on an error result, an empty source or an exception, and nothing happens when content or
        /// setPreview is null.
        /// </summary>
        public static void CreateImage(Project.IContent content, bool small, Action<Texture> setPreview)
        {
            if (content == null || setPreview == null)
                return;

            try
            {
                Action<ResultInfo, string> callback = (result, source) =>
                                                       {
                                                           if (result.res != Result.Ok)
                                                           {
                                                               Debug.LogError("source (" + source + ") receiving error: " + result + " ( " +result.info + " )");
                                                               setPreview(null);
                                                           }
                                                           else
                                                           {
                                                               if (!string.IsNullOrEmpty(source))
                                                                   RequestToDownloadImage(source, true, small ? FilterMode.Point : FilterMode.Trilinear, setPreview);
                                                               else
                                                                   setPreview(null);
                                                           }
                                                       };

                amazon.lib.RevisionControl.Prj4_RequestContent(content, small ? Project.ContentSubtype.kSMALL : Project.ContentSubtype.kNORMAL, callback);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                setPreview(null);
            }
        }

        /// <summary>
        /// Synchronous variant: the local file for the chosen size is read into TextureCache once
        /// under its GetIdForCache key, and later calls reuse that entry. It returns null for
        /// missing content, an empty local path, a null stream or any exception.
        /// </summary>
        public static Texture CreateImage(Project.IContent content, bool small)
        {
            if (content == null)
                return null;

            try
            {
                string filename = content.LocalPath(small ? Project.ContentSubtype.kSMALL : Project.ContentSubtype.kNORMAL);

                if (string.IsNullOrEmpty(filename))
                    return null;

                string id = GetIdForCache(content.project, filename, small);

                if (!TextureCache.Contains(id))
                {
                    using (var stream = content.GetStream(small ? Project.ContentSubtype.kSMALL : Project.ContentSubtype.kNORMAL))
                    {
                        if (stream == null)
                        {
                            Debug.LogWarning("stream is null, id: " + id + ", filename: " + filename);
                            return null;
                        }

                        // Local images are cached with Point filtering and no mipmaps, whatever
                        // their size.
                        const bool noMipmaps = true;
                        var memory = new byte[stream.Length]; // download into memory
                        stream.Read(memory, 0, memory.Length);
                        TextureCache.Add(id, memory, FilterMode.Point, noMipmaps);
                    }
                }

                // Reached both when the entry was just added and when it was already cached.
                return TextureCache.Use(id);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return null;
            }
        }

        public static Texture CreatePreview(Project.IContent content)
        {
            return CreateImage(content, true);
        }

        /// <summary>
        /// Follows the same request path as the asynchronous CreateImage, but always asks for the
        /// normal subtype with Point filtering, and answer receives the downloaded bytes instead of
        /// a texture.
        /// </summary>
        public static void GetRawData(Project.IContent content, Action<byte[]> answer)
        {
            if (answer == null)
                return;

            try
            {
                Action<ResultInfo, string> callback = (result, source) =>
                {
                    if (result.res != Result.Ok)
                    {
                        Debug.LogError("source (" + source + ") receiving error: " + result.res + " ( "+ result.info + " )");
                        answer(null);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(source))
                            RequestToDownloadImage(source, true, FilterMode.Point, answer);
                        else
                            answer(null);
                    }
                };

                amazon.lib.RevisionControl.Prj4_RequestContent(content, Project.ContentSubtype.kNORMAL, callback);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                answer(null);
            }
        }

        /// <summary>
        /// The cache id starts as the project id plus "_LocalPreviewSmall". When the thumbnail has
        /// a small local file, the id becomes the project id plus that full path, so a changed
        /// thumbnail path creates a new cache entry instead of reusing the old texture.
        /// </summary>
        public static Texture GetPreviewFromLocalProject(Project project)
        {
            if (project == null)
                return null;

            // =============== Local preview stream
            string id = project.Id() + "_LocalPreviewSmall";

            // load maybe version preview with modifications ?
            var t = project.Prj4_GetTrumb();

            if (t != null)
            {
                var localPath = t.FullLocalPath(Project.ContentSubtype.kSMALL);

                if (!string.IsNullOrEmpty(localPath))
                    id = project.Id() + localPath;
            }

            if (!TextureCache.Contains(id))
            {
                try
                {
                    using (Stream stream = project.Prj4_GetLocalPreviewSmallStream())
                    {
                        // A missing stream returns null without adding a cache entry, so the next
                        // call tries again.
                        if (stream == null)
                            return null;

                        const bool noMipmaps = true;
                        var memory = new byte[stream.Length]; // download into memory
                        stream.Read(memory, 0, memory.Length);
                        TextureCache.Add(id, memory, FilterMode.Point, noMipmaps);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    return null;
                }
            }

            return TextureCache.Use(id);
        }

        /// <summary>
        /// The three overloads differ only in the answer type handed to TextureCache.Request:
        /// texture with bytes, texture alone, or bytes alone.
        /// </summary>
        public static void RequestToDownloadImage(string url, bool makeNoLongerReadable, FilterMode filterMode, Action<Texture, byte[]> answer)
        {
            TextureCache.Request(url, makeNoLongerReadable, filterMode, answer);
        }

        public static void RequestToDownloadImage(string url, bool makeNoLongerReadable, FilterMode filterMode, Action<Texture> answer)
        {
            TextureCache.Request(url, makeNoLongerReadable, filterMode, answer);
        }

        public static void RequestToDownloadImage(string url, bool makeNoLongerReadable, FilterMode filterMode, Action<byte[]> answer)
        {
            TextureCache.Request(url, makeNoLongerReadable, filterMode, answer);
        }

#endregion

#region Project helper

        public static string GetScreenShotTitle(this Project project, string screenShotId)
        {
            try
            {
                Project.MiscFileItem item;
                project.getItemInfoByGuid(screenShotId, Project.FileType.kMisc, out item);

                // Uses the misc item's title when the GUID is found; otherwise it uses the id's
                // file name without extension. On an exception, the id itself is returned.
                return item == null ? Path.GetFileNameWithoutExtension(screenShotId) : item.title;
            }
            catch (Exception ex)
            {
                DebugConsole.LogError("{0}", ex);
                return screenShotId;
            }
        }

        /// <summary>
        /// Match to a project name (titles)
        /// </summary>
        /// <param name="project"></param>
        /// <param name="projectId">Bucket name or local path or project title</param>
        /// <param name="doesCheckIdBeforeDetaching"></param>
        /// <returns></returns>
        public static bool Match(this Project project, string projectId, bool doesCheckIdBeforeDetaching = false)
        {
            if (project == null || string.IsNullOrEmpty(projectId))
                return false;

            projectId = ToACanonicalForm(projectId);

            var id = Id(project); // Bucket name or local path or project title
            var pp = project.ProjectPath;  // Path for import/export project, can be "file:\\\C:\Project5.v4{GUID}"
            // The pre-detach bucket name is read only for local projects and compared only when
            // doesCheckIdBeforeDetaching is set; for cloud projects it is empty and cannot equal
            // the non-empty query.
            var id0 = !project.IsLocal ? string.Empty : project.Params.bucketNameBeforeDetaching;

            return
                string.Compare(id, projectId, StringComparison.CurrentCultureIgnoreCase) == 0 ||
                string.Compare(pp, projectId, StringComparison.CurrentCultureIgnoreCase) == 0 ||
                doesCheckIdBeforeDetaching && string.Compare(id0, projectId, StringComparison.CurrentCultureIgnoreCase) == 0;
        }

        /// <summary>
        /// A null project yields Ok with NONE, and a local project is always OWNER. A cloud project
        /// asks RevisionControl and keeps NONE when no info object comes back, returning that
        /// call's result even when it failed.
        /// </summary>
        public static ResultInfo GetProjectAcess(this Project project, out ProjectAccess access)
        {
            access = ProjectAccess.NONE;

            if (project == null)
                return ResultInfo.Ok;

            if (project.IsLocal)
            {
                access = ProjectAccess.OWNER;
                return ResultInfo.Ok;
            }

            BelbevikProjectInfo cpinfo;
            var info = amazon.lib.RevisionControl.GetProjectInfo(project.GetProjectReference(), out cpinfo);

            if (cpinfo != null)
                access = cpinfo.accessLevel;

            return info;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="project"></param>
        /// <returns> Bucket name or local path or project title </returns>
        public static string Id(this Project project)
        {
            if (project == null)
                return string.Empty;

            return !project.IsLocal ? project.Params.bucketName : project.ProjectPath;
        }

        private static Texture _lastVideoPreview;
        /// <summary>
        /// UUID of the loaded project's last track; empty when no project is loaded, there are no
        /// tracks or reading them throws.
        /// </summary>
        public static string LastVideoPreviewId
        {
            get
            {
                Project project = LoadedProject.Instance;
                if (project == null)
                    return string.Empty;

                try
                {
                    var tracks = project.Prj4_GetTracks();

                    return tracks.Count > 0 ? tracks[tracks.Count - 1].UUID : string.Empty;
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    return string.Empty;
                }
            }
        }

        public static Texture LastVideoPreview
        {
            get
            {
                try
                {
                    var id = LastVideoPreviewId;

                    if (string.IsNullOrEmpty(id))
                        return null;

                    var project = LoadedProject.Instance;

                    if (project == null)
                        return null;

                    var track = project.Prj4_GetTrack(id);

                    if (track == null || track.Body == null)
                        return null;

                    // When the callback runs after this getter returns, the value returned below
                    // is the texture from an earlier request, null at first.
                    // OnLastPreviewWasChanged then reports the new one.
                    Action<Texture> callback = texture => LastVideoPreviewInternal = texture;
                    CreateImage(track.Body, true, callback);

                    return LastVideoPreviewInternal;
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    return null;
                }
            }
        }

        private static Texture LastVideoPreviewInternal
        {
            set
            {
                // Setting the same texture again raises no event.
                if (_lastVideoPreview == value)
                    return;

                _lastVideoPreview = value;

                if (OnLastPreviewWasChanged != null)
                    OnLastPreviewWasChanged(_lastVideoPreview);
            }
            get
            {
                return _lastVideoPreview;
            }
        }

        public static event Action<Texture> OnLastPreviewWasChanged;
        #endregion

        #region project.references

        public static string Uri(this ProjectReference reference)
        {
            if (reference == null)
                return string.Empty;

            // Online cloud references resolve to the bucket name; offline or non-cloud ones
            // resolve to their file path in file URI form.
            return Web.LastConnected && reference.IsCloudProject()
                ? reference.BucketName
                : ToUri(reference.FilePath);
        }

        public static bool UriToTheCloud(string uri)
        {
            // Unanchored match: true only when no http, https or file scheme appears anywhere, so
            // a bare bucket name counts as cloud.
            var match = Regex.Match(uri, @"(http|https|file):(\\|/)*");

            return !match.Success;
        }

        public static bool UriToTheWebSolidProject(string uri)
        {
            // Same test without file, so a file URI also returns true here; only strings
            // containing http or https return false.
            var match = Regex.Match(uri, @"(http|https):(\\|/)*");

            return !match.Success;
        }


        #endregion

        #region both

        public static bool IsUri(string path)
        {
            var match = Regex.Match(path, @"(http|https|file):(\\|/)*");

            return match.Success;
        }

        public static string ToUri(string path)
        {
            return IsUri(path) ? path : string.Format("file://{0}", path);
        }

        public static string ToACanonicalForm(string uri)
        {
            return Regex.Replace(uri, @"file://", string.Empty);
        }

        /// <summary>
        /// Multi-line debug text for a project item; a null item prints "null".
        /// </summary>
        public static string ToString2(this amazon.lib.RevisionControl.ProjectItem project)
        {
            if (project == null)
                return "null";

            return string.Format("project Id: {0}\n Title: {1}\n FilePath: {2}\n IsCloud: {3}\n HasCache: {4}\n SmallPreviewLink: {5}",
 project.Id,
 project.Title,
 project.Reference.FilePath,
 project.IsCloud,
 project.HasCache,
 project.SmallPreviewLink);
        }

        #endregion

        /// <summary>
        /// Pass-through to ProjectOpener for callers that only use this helper.
        /// </summary>
        public static void SyncLoadedProject()
        {
            ProjectOpener.Instance.SyncLoadedProject();
        }
    }
}
