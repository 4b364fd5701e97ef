/*
 * Keeps a local cache of markers and their files, and changes that cache as marker operations run
 * and finish. A storage object sits under the cache: a base with no-op defaults, a disk-folder
 * variant, and a variant that reads entries under a fixed prefix inside a project zip. The cache
 * methods resolve snapshot and attachment paths on disk. When a file is missing there and the
 * storage is the zip variant, they copy the entry out of the zip, opening and disposing the
 * project if none is attached. OperationExec applies a local operation at once and appends it to
 * the operation log; OperationComplete merges the server's answer into the cache and drops the
 * operation from the log for the listed final results. A Web base class answers every request with
 * NoConnections, and ExportFile snapshots a marker list before calling start.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using ralveto;
using amazon.lib;

namespace vim
{
    public partial class MarkerAPI
    {
        public partial class Cache
        {
            //Transparent cache for BCF markers and web-markers

            public class Storage
            {
                /// <summary>
                /// Lock object for the base and folder storages; each instance gets its own private
                /// object, so locks on different folder storages do not block each other.
                /// </summary>
                protected object updateMonitor = new object();

                /// <summary>
                /// Callers lock on this around storage reads and writes, as GetAttachmentFile and
                /// GetSnapshotFile do before OpenEntry; overrides may return a shared object
                /// instead of the per-instance one.
                /// </summary>
                public virtual object UpdateMonitor
                {
                    get { return updateMonitor; }
                }

                /// <summary>
                /// Base default: no marker directories are known, so callers must treat a null
                /// result as an empty cache.
                /// </summary>
                public virtual List<string> GetMarkerDirs()
                {
                    return null;
                }

                /// <summary>
                /// Base default returns null for any path, the same value the overrides use for a
                /// missing entry, so callers check for null before reading.
                /// </summary>
                public virtual Stream OpenEntry(string path)
                {
                    return null;
                }

                /// <summary>
                /// Base default ignores the write, including disposeStream, so a stream passed here
                /// with disposeStream set stays open.
                /// </summary>
                public virtual void ReplaceEntry(
                    string path,
                    Stream stream, bool disposeStream = false,
                    Action<Stream> writeFunc = null
                    )
                {
                }

                /// <summary>
                /// Base default does nothing; overrides remove everything stored under the given
                /// marker-relative path.
                /// </summary>
                public virtual void DeleteDir(string path)
                {
                }

                /// <summary>
                /// Base default has nothing to commit; only the zip variant forwards this call to
                /// its project.
                /// </summary>
                public virtual void CommitUpdates()
                {
                }
            }

            /// <summary>
            /// Disk-backed storage: every relative path is appended to project_folder_path, one
            /// folder per bucket under the shared cache root.
            /// </summary>
            public class FolderStorage : Storage
            {
                /// <summary>
                /// Absolute folder of this bucket, always ending in '/', so relative paths like
                /// "guid/file.png" can be concatenated without a separator.
                /// </summary>
                public string project_folder_path;
                /// <summary>
                /// Shared cache root for every FolderStorage; it is static, so changing it affects
                /// later constructors and the zip snapshot paths built from it.
                /// </summary>
                public static string folder_path { get; set; }

                public FolderStorage(
                    string bucketName
                    )
                {
                    // The root is read once here, so SetWorkingFolder must run before
                    // construction; with folder_path "W/.markers_cache" and bucket "b" the result
                    // is "W/.markers_cache/b/", and if folder_path is still null the string
                    // concatenation yields "/b/".
                    project_folder_path = folder_path + "/" + bucketName + "/";
                }

                public static void SetWorkingFolder(
                    string projectsWorkingFolder
                    )
                {
                    // The root becomes a ".markers_cache" subfolder of the global working folder;
                    // Path.Combine uses the platform separator, while later paths append '/'.
                    folder_path = Path.Combine(
                        Utils.GlobalConfig.GetWorkingFolder(),
                        ".markers_cache"
                        );
                }

                /// <summary>
                /// Returns only the names of the bucket's subfolders, one per marker, not their
                /// full paths.
                /// </summary>
                public override List<string> GetMarkerDirs()
                {
                    try
                    {
                        // A bucket that was never written has no folder; this returns null rather
                        // than an empty list.
                        if (!Directory.Exists(project_folder_path))
                            return null;

                        // GetDirectories returns paths that start with the string passed in, which
                        // is what makes the Substring below strip exactly the bucket prefix.
                        var dirs = Directory.GetDirectories(project_folder_path);

                        if (dirs != null)
                        {
                            var res = new List<string>(dirs.Length);

                            foreach (var dir in dirs)
                            {
                                // With project_folder_path "W/.markers_cache/b/" and dir
                                // "W/.markers_cache/b/abc", the substring after the prefix is
                                // "abc".
                                res.Add(dir.Substring(project_folder_path.Length));
                            }

                            return res;
                        }
                        return null;
                    }
                    catch (Exception ex)
                    {
                        // Any IO or access error is logged and swallowed, and the caller sees
                        // null, the same as a missing folder.
                        Log.Write("{0}", ex.ToString());
                    }
                    return null;
                }

                /// <summary>
                /// Opens a cached file for reading; the caller owns the returned stream and must
                /// dispose it.
                /// </summary>
                public override Stream OpenEntry(string path)
                {
                    Stream result = null;
                    try
                    {
                        var full_path = project_folder_path + path;
                        // A missing file yields null without logging; only exceptions are logged.
                        if (File.Exists(full_path))
                            result = new FileStream(
                                full_path, FileMode.Open, FileAccess.Read
                                );
                    }
                    catch (Exception ex)
                    {
                        // Open failures such as sharing or access errors are logged and also
                        // produce null.
                        Log.Write("{0}", ex.ToString());
                    }
                    return result;
                }

                /// <summary>
                /// Writes one file at an absolute path, creating its parent folder; it is static so
                /// the cache can write snapshots into the folder tree even when the active storage
                /// is a zip.
                /// </summary>
                public static void DoReplaceEntry(
                    string full_path,
                    Stream stream, bool disposeStream = false,
                    Action<Stream> writeFunc = null
                    )
                {
                    try
                    {
                        //создаём папку если её вдруг нет
                        var dir_end = full_path.LastIndexOf('/');
                        var dir = full_path.Substring(0, dir_end);
                        if (!Directory.Exists(dir))
                        {
                            // CreateDirectory also creates any missing parent folders, so a new
                            // marker folder can be written in one call.
                            Directory.CreateDirectory(dir);
                        }

                        //пишем файл

                        using (var fs_out = new FileStream(
                            full_path, FileMode.Create, FileAccess.Write
                            ))
                        {

                            // FileMode.Create truncates an existing file, so the old content is
                            // replaced even when stream is null and only writeFunc adds data, or
                            // when neither is given and the file ends up empty.
                            if (stream != null)
                            {
                                // Rewinding lets a stream that was already read, such as one just
                                // filled in memory, be copied from its start; non-seekable streams
                                // are copied from their current position.
                                if (stream.CanSeek)
                                    stream.Seek(0, SeekOrigin.Begin);

                                // The copy runs until the source is exhausted; the array is only
                                // the transfer buffer.
                                StreamUtils.Copy(
                                    stream, fs_out, new byte[56636]
                                    );

                                // The source is disposed only when it was given and the caller
                                // asked for it; on an exception before this point it is left open.
                                if (disposeStream)
                                    stream.Dispose();
                            }

                            // writeFunc runs after the stream copy on the same output, so its
                            // bytes follow any copied content.
                            if (writeFunc != null)
                                writeFunc(fs_out);

                        }

                    }
                    catch (Exception ex)
                    {
                        // Errors are logged, not rethrown, so callers cannot tell a failed write
                        // from a successful one.
                        Log.Write("{0}", ex.ToString());
                    }
                }

                /// <summary>
                /// Resolves the relative path against the bucket folder and delegates to
                /// DoReplaceEntry, so the same truncate, copy and callback order applies.
                /// </summary>
                public override void ReplaceEntry(
                    string path,
                    Stream stream, bool disposeStream = false,
                    Action<Stream> writeFunc = null
                    )
                {
                    var full_path = project_folder_path + path;
                    DoReplaceEntry(
                        full_path, stream, disposeStream, writeFunc
                        );
                }

                /// <summary>
                /// Removes a marker folder with everything in it; a missing folder is not an error.
                /// </summary>
                public override void DeleteDir(string path)
                {
                    try
                    {
                        var full_path = project_folder_path + path;

                        if (Directory.Exists(full_path))
                            Directory.Delete(full_path, true);


                    }
                    catch (Exception ex)
                    {
                        // Deletion failures, for example a file held open, are logged and the
                        // folder may be left partly deleted.
                        Log.Write("{0}", ex.ToString());
                    }
                }
            }

            /// <summary>
            /// Storage backed by entries inside a project zip; relative paths are placed under the
            /// markers_folder prefix.
            /// </summary>
            public class ZipStorage : Storage
            {
                /// <summary>
                /// Prefix of all marker entries in the zip; it ends in '/', so "guid/file.png"
                /// becomes ".markers3/guid/file.png".
                /// </summary>
                public readonly static string markers_folder = ".markers3/";

                /// <summary>
                /// The zip project this storage reads; the cache temporarily sets and clears it
                /// when it has to open the project itself, so it can be null between uses.
                /// </summary>
                public ZipManager project;

                /// <summary>
                /// Returns the zip file's own monitor, so locking it locks the same object the zip
                /// exposes, not a per-storage object; project must be non-null when this is read.
                /// </summary>
                public override object UpdateMonitor
                {
                    get { return project.zipFile.UpdateMonitor; }
                }

                public ZipStorage(ZipManager project)
                {
                    this.project = project;
                }

                /// <summary>
                /// Derives marker folder names from the flat entry list, since a zip only stores
                /// entry names.
                /// </summary>
                public override List<string> GetMarkerDirs()
                {
                    var lst = new List<string>();
                    var map = new Dictionary<string, string>();

                    foreach (ZipEntry ze in project.zipFile)
                    {
                        var nm = ze.Name;
                        if (nm.StartsWith(markers_folder))
                        {
                            // The search starts after the prefix, so a found index is always past
                            // it; an entry directly under the prefix with no further '/' gives -1
                            // and is skipped.
                            var i = nm.IndexOf('/', markers_folder.Length);
                            if (i > 0)
                            {
                                // For ".markers3/abc/def.png" the prefix length is 10, i is 13,
                                // and the substring of length 3 is "abc".
                                var dir_name = nm.Substring(
                                    markers_folder.Length, i - markers_folder.Length
                                    );
                                // Every file of a marker yields the same folder name; the map
                                // keeps each name once while the list keeps first-seen order.
                                if (!map.ContainsKey(dir_name))
                                {
                                    lst.Add(dir_name);
                                    map.Add(dir_name, dir_name);
                                }
                            }
                        }
                    }
                    return lst;
                }

                /// <summary>
                /// Checks one entry by its marker-relative path, prefixing it the same way as the
                /// other members.
                /// </summary>
                public bool ExistEntry(string path)
                {
                    return project.IsEntryExist(markers_folder + path);
                }

                /// <summary>
                /// The entry's time value is required by GetFileStream but not used; as with the
                /// folder variant, the caller disposes the stream.
                /// </summary>
                public override Stream OpenEntry(string path)
                {
                    DateTime dt;
                    return project.GetFileStream(
                        markers_folder + path, out dt, false
                        );
                }

                /// <summary>
                /// Forwards the write to the project with the prefixed name, passing disposeStream
                /// and writeFunc through.
                /// </summary>
                public override void ReplaceEntry(
                    string path,
                    Stream stream, bool disposeStream = false,
                    Action<Stream> writeFunc = null
                    )
                {
                    project.ReplaceFileInZIP(
                        markers_folder + path,
                        stream, null, disposeStream,
                        writeFunc
                        );
                }

                /// <summary>
                /// Removes every zip entry whose name starts with the prefixed path.
                /// </summary>
                public override void DeleteDir(string path)
                {
                    var full_path = markers_folder + path;

                    var lst = new List<string>();

                    // Names are collected first and deleted afterwards, so the zip is not changed
                    // while it is being enumerated.
                    foreach (ZipEntry ze in project.zipFile)
                    {
                        var nm = ze.Name;
                        if (nm.StartsWith(full_path))
                        {
                            lst.Add(nm);
                        }
                    }

                    // An update is begun only when there is something to delete; committing it is
                    // left to CommitUpdates.
                    if (lst.Count > 0)
                    {
                        project.zipFile.TryBeginUpdate();
                        foreach (var nm in lst)
                        {
                            project.zipFile.Delete(nm);
                        }

                    }
                }


                /// <summary>
                /// Completes pending zip changes, such as the deletions from DeleteDir, through the
                /// project.
                /// </summary>
                public override void CommitUpdates()
                {
                    project.CommitUpdates();
                }
            }

            //Attachment files

            //Получить файл вложения, проверить что есть полный файл
            public bool GetAttachmentFile(
                SMarker s, SMarker.Comment sc, bool small,
                out string full_path
                )
            {
                full_path = null;

                // A small version is requested but the comment has none, so there is nothing to
                // look for.
                if (small && !sc.ExistSmall())
                    return false;

                // The filename is later joined into paths; names that are empty, "." or "..", or
                // contain invalid file-name characters such as '/', are refused so the path stays
                // inside the marker folder.
                if (!isPlainFileName(sc.filename))
                    return false;

                //попробовать полный путь
                full_path = getAttachmentFullPath(s, sc, small);
                // No full path could be built for this comment, so neither disk lookup nor zip
                // extraction is tried.
                if (full_path == null)
                    return false;

                try
                {
                    // GetFullPath normalises the path; any exception from it or from Exists is
                    // ignored so the short path is tried next.
                    full_path = System.IO.Path.GetFullPath(full_path);
                    if (System.IO.File.Exists(full_path))
                        return true;
                }
                catch (Exception)
                {
                }

                //попробовать короткий путь
                full_path = getAttachmentFullPathShort(s, sc, small);
                // Unlike the first attempt, a failure here is logged and ends the lookup with
                // false, so zip extraction is never tried after an invalid short path, including a
                // null one.
                try
                {
                    full_path = System.IO.Path.GetFullPath(full_path);
                    if (System.IO.File.Exists(full_path))
                        return true;
                }
                catch (Exception ex)
                {
                    Log.Write("{0}", ex.ToString());
                    return false;
                }

                //попробовать достать из ZIP архива
                var result = false;

                // Only the zip variant can supply a missing file; for folder storage the result
                // stays false with full_path set to the short path.
                if (storage is ZipStorage)
                {
                    var zip = (storage as ZipStorage);
                    // Records whether this call owns the project, so only a project opened here is
                    // disposed in finally.
                    var close_zip_project = zip.project == null;

                    try
                    {
                        // The project must be attached before the lock below, because the zip
                        // storage's UpdateMonitor comes from project.zipFile.
                        if (close_zip_project)
                        {
                            //открываем проект с полным zipStorage
                            zip.project = Project.Open(
                                projectReference.FilePath,
                                projectReference.BucketName,
                                true, false
                                ).zipManager;
                        }

                        // Reading the entry under the zip's monitor keeps it from running during
                        // other work that locks the same object.
                        lock (storage.UpdateMonitor)
                        {
                            // The entry name uses marker guid, comment guid and filename, with
                            // "small_" before the name for the small version; with small true and
                            // filename "a.png" it is "mguid/cguid/small_a.png".
                            using (var stream_in = storage.OpenEntry(
                                s.guid + "/" + sc.guid + "/" + (!small ? string.Empty : "small_") + sc.filename
                                ))
                            {
                                // A missing entry leaves result false and writes nothing.
                                if (stream_in != null)
                                {
                                    //Создаём папки если их нет
                                    var dir = System.IO.Path.GetDirectoryName(full_path);
                                    // The file is extracted to the short path from the second
                                    // attempt, so the next call finds it on disk.
                                    if (!Directory.Exists(dir))
                                    {
                                        Directory.CreateDirectory(dir);
                                    }

                                    //копируем на диск
                                    using (var fs_out = new FileStream(full_path, FileMode.Create, FileAccess.Write))
                                    {
                                        // Rewinding lets the copy start at the beginning if the
                                        // stream was already read; otherwise it copies from the
                                        // current position.
                                        if (stream_in.CanSeek)
                                            stream_in.Seek(0, System.IO.SeekOrigin.Begin);

                                        StreamUtils.Copy(
                                            stream_in,
                                            fs_out,
                                            new byte[56636]
                                            );
                                    }
                                    // True only after the output file was closed without an
                                    // exception; a failure during the copy is logged and can leave
                                    // a partial file on disk.
                                    result = true;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write("{0}", ex.ToString());
                    }
                    finally
                    {
                        // A project opened by this call is disposed and detached so the storage
                        // returns to its earlier state; a project attached by the caller is left
                        // open.
                        if (close_zip_project)
                        {
                            if (zip.project != null)
                                zip.project.Dispose();
                            zip.project = null;
                        }
                    }

                }

                return result;
            }

            //Имя файла без папок и переходов по каталогам
            private static bool isPlainFileName(string name)
            {
                return !string.IsNullOrEmpty(name)
                    && name != "." && name != ".."
                    && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
            }

            //Addon snapshots to marker store
            protected internal void addSnapshot(SMarker s)
            {
                // Markers without a snapshot or with an unusable filename are left untouched, and
                // their data fields are not cleared.
                if (s.snapshot == null)
                    return;

                if (!isPlainFileName(s.snapshot.filename))
                    return;

                // Folder storage writes through ReplaceEntry, so files land under
                // project_folder_path in the marker's guid folder.
                if (storage is FolderStorage)
                {
                    var marker_path = s.guid + "/";

                    if (s.snapshot.data_original != null)
                    {
                        storage.ReplaceEntry(
                            marker_path + s.snapshot.filename,
                            s.snapshot.data_original
                            );
                        // The data is dropped after writing, so a later call does not write it
                        // again and the marker no longer holds it.
                        s.snapshot.data_original = null;
                    }

                    if (s.snapshot.data_small != null)
                    {
                        // The small image uses the same name with a "small_" prefix, matching what
                        // getSnapshotFullPath builds for small = true.
                        storage.ReplaceEntry(
                            marker_path + "small_" + s.snapshot.filename,
                            s.snapshot.data_small
                            );
                        s.snapshot.data_small = null;
                    }
                }
                else if (storage is ZipStorage)
                {
                    // With zip storage the snapshot still goes to disk, not into the zip, under
                    // the shared cache root and the cache's own guid folder, e.g.
                    // "W/.markers_cache/cacheGuid/markerGuid/".
                    var marker_path = FolderStorage.folder_path
                        + "/"
                        + cacheId.guid + "/" + s.guid + "/"
                        ;

                    if (s.snapshot.data_original != null)
                    {
                        // DoReplaceEntry creates the marker folder if needed and does not dispose
                        // the snapshot stream, since disposeStream keeps its default.
                        FolderStorage.DoReplaceEntry(
                            marker_path + s.snapshot.filename,
                            s.snapshot.data_original
                            );
                        s.snapshot.data_original = null;
                    }

                    if (s.snapshot.data_small != null)
                    {
                        FolderStorage.DoReplaceEntry(
                            marker_path + "small_" + s.snapshot.filename,
                            s.snapshot.data_small
                            );
                        s.snapshot.data_small = null;
                    }
                }
            }

            //Получить путь к снимку маркера
            private string getSnapshotFullPath(
                SMarker s,
                bool small
                )
            {
                if (s.snapshot == null) return null;

                if (!isPlainFileName(s.snapshot.filename)) return null;

                // For marker guid "g", small = true and filename "a.png" the relative path is
                // "g/small_a.png"; with small = false it is "g/a.png".
                var rel_path = s.guid
                    + "/"
                    + (!small ? string.Empty : "small_")
                    + s.snapshot.filename;

                // Folder storage resolves under its bucket folder, while zip storage resolves
                // under the cache guid folder that addSnapshot uses.
                if (storage is FolderStorage)
                    return (storage as FolderStorage).project_folder_path + rel_path;
                else if (storage is ZipStorage)
                    return FolderStorage.folder_path
                        + "/"
                        + cacheId.guid + "/"
                        + rel_path;

                return null;
            }

            //Получить файл снимка, проверить что для маркера есть снимок и полный файл
            public bool GetSnapshotFile(
                SMarker s, bool small,
                out string full_path
                )
            {
                full_path = getSnapshotFullPath(s, small);
                if (full_path == null)
                    return false;

                // The path is normalised first, so the copy below writes to the same absolute
                // location that is checked here.
                full_path = System.IO.Path.GetFullPath(full_path);
                if (System.IO.File.Exists(full_path))
                    return true;

                //попробовать достать из ZIP архива
                var result = false;

                // Only the zip variant can supply a missing snapshot; folder storage returns
                // false.
                if (storage is ZipStorage)
                {
                    var zip = (storage as ZipStorage);
                    // Same ownership rule as in GetAttachmentFile: a project opened here is
                    // disposed in finally and the field reset to null.
                    var close_zip_project = zip.project == null;

                    try
                    {
                        // The project is attached before reading UpdateMonitor, which comes from
                        // the project's zip file.
                        if (close_zip_project)
                        {
                            //открываем проект с полным zipStorage

                            zip.project = Project.Open(
                                projectReference.FilePath,
                                projectReference.BucketName,
                                true, false
                                ).zipManager;
                        }

                        // The entry is read under the zip's monitor, like the attachment read.
                        lock (storage.UpdateMonitor)
                        {
                            // The zip entry uses the same relative layout as the disk path, guid
                            // then optional "small_" then filename, here under the markers prefix.
                            using (var stream_in = storage.OpenEntry(
                                s.guid + "/"
                                + (!small ? string.Empty : "small_")
                                + s.snapshot.filename
                                ))
                            {
                                if (stream_in != null)
                                {
                                    //Создаём папки если их нет
                                    var dir = System.IO.Path.GetDirectoryName(full_path);
                                    // The cache guid folder may not exist yet when no snapshot was
                                    // ever written to it.
                                    if (!Directory.Exists(dir))
                                    {
                                        Directory.CreateDirectory(dir);
                                    }

                                    using (var fs_out = new FileStream(full_path, FileMode.Create, FileAccess.Write))
                                    {
                                        // Rewinding lets the copy start at the beginning when the
                                        // stream is seekable; otherwise it copies from the current
                                        // position.
                                        if (stream_in.CanSeek)
                                            stream_in.Seek(0, System.IO.SeekOrigin.Begin);

                                        StreamUtils.Copy(
                                            stream_in,
                                            fs_out,
                                            new byte[56636]
                                            );
                                    }
                                    // The extracted file now sits where getSnapshotFullPath
                                    // points, so the next call returns at the disk check.
                                    result = true;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write("{0}", ex.ToString());
                    }
                    finally
                    {
                        // Only a project opened by this call is disposed; a project the caller
                        // attached stays open.
                        if (close_zip_project)
                        {
                            if (zip.project != null)
                                zip.project.Dispose();
                            zip.project = null;
                        }
                    }

                }

                return result;
            }

            //проверить и добавить теги
            private bool addTags(List<string> tags)
            {
                if (tags == null) return false;

                var result = false;
                // The loop does not stop at the first new tag, so every tag in the list is added.
                foreach (var tag in tags)
                {
                    if (addTag(tag)) result = true;
                }
                return result;
            }

            //добавить тег
            private bool addTag(string tag)
            {
                // Null or empty tags are never stored.
                if(string.IsNullOrEmpty(tag))
                    return false;

                // Contains is a linear, case-sensitive search, so "Bug" and "bug" are kept as two
                // tags.
                if (!tagsList.Contains(tag))
                {
                    tagsList.Add(tag);
                    return true;
                }

                return false;
            }

            //Проверить возможно ли выполнить операцию
            public bool IsEnable(
                SMarker sm,
                Marker.OP op
                )
            {
                if (projectReference == null)
                    return false;

                //not a cloud project
                if (!projectReference.IsCloudProject())
                    return true;

                //no permission info 
                if (permissions == null)
                    return false;

                switch (op)
                {
                    //Can User
                    case Marker.OP.CreateMarker:
                    case Marker.OP.CreateTag:
                    case Marker.OP.ViewPublicIssue:
                        return permissions.IsEnable(Marker.PermissionRole.User, op);

                    //Can What User
                    default:
                        // Operations on an existing marker need it in order to find the user's
                        // role for it; with no marker they are refused.
                        if (sm == null)
                            return false;

                        // The role comes from the permissions for this marker, and the same
                        // operation is then looked up for that role.
                        return permissions.IsEnable(permissions.Role(sm), op);
                }
            }

            //Set & Compare project setup
            protected internal bool setPermissions(SPermissions p, out bool isViewPublicChanged)
            {
                isViewPublicChanged = false;

                //no permissions
                if (permissions == null && p == null)
                {
                    return false;
                }

                //compare visible flag
                if (permissions == null || p == null)
                {
                    isViewPublicChanged = true;
                }
                else
                {
                    //compare permissions
                    var anyChanged = false;
                    // Scans all Marker.OP.SIZE permission entries and stops at the first one whose
                    // author, assigned or user flag differs; anyChanged is then true.
                    for (var i = 0; i < (int)Marker.OP.SIZE; i++)
                    {
                        // Both ops arrays are indexed up to Marker.OP.SIZE, so each must have at
                        // least that many entries.
                        var r_old = permissions.ops[i];
                        var r_new = p.ops[i];

                        if (r_old.author != r_new.author ||
                            r_old.assigned != r_new.assigned ||
                            r_old.user != r_new.user
                            )
                        {
                            anyChanged = true;
                            break;
                        }
                    }

                    // If none of the entries differ, the stored permissions are kept and
                    // nothing is flagged as changed.
                    if (!anyChanged)
                    {
                        //no changed
                        return false;
                    }

                    //compare visible flag
                    {
                        // Only the ViewPublicIssue entry decides isViewPublicChanged. A change in any
                        // other entry still replaces the permissions but leaves this flag false.
                        var r_old = permissions.ops[(int)Marker.OP.ViewPublicIssue];
                        var r_new = p.ops[(int)Marker.OP.ViewPublicIssue];
                        isViewPublicChanged = (
                            r_old.author != r_new.author ||
                            r_old.assigned != r_new.assigned ||
                            r_old.user != r_new.user
                            );
                    }

                }

                // Reached only when something changed; the flags below mark the cache so the new
                // permissions are persisted.
                permissions = p;

                permissions_changed = true;
                changed = true;                

                return true;
            }

            //Update cache data if invisible markers
            protected internal void updateVisibility(bool IsEnableViewPublic)
            {
                var lst = new List<SMarker>();

                //удаляем маркеры которые стали невидимыми
                foreach (var sm in markersList)
                {
                    // Markers are collected first and removed afterwards, because removing from
                    // markersList inside its own foreach would throw.
                    if (!sm.isAvailable(IsEnableViewPublic))
                    {
                        lst.Add(sm);
                    }
                }

                foreach (var sm in lst)
                {
                    // Each marker is removed from both the map and the list so the two collections
                    // keep the same content, and it is recorded as deleted.
                    markersMap.Remove(sm.GUID);
                    markersList.Remove(sm);
                    markersDeleted.Add(sm);
                    // The log is cleared of this marker's entries so no queued operation is sent
                    // for a marker the user can no longer see.
                    clearLogDeletedMarker(sm);
                    log_changed = true;
                }

                // log_changed is a field, so Changed is also set when it was already true from
                // earlier work even if nothing was removed here.
                if (log_changed) Changed = true;
            }

            //Не синхронизированные и не выполненные операции
            public void OperationExec(SMarkerOperation op)
            {
                switch (op.code)
                {
                    case SMarkerOperation.Code.Add:
                        {
                            //Создать маркер
                            var sm = new SMarker();
                            // The new marker is a copy built from the operation's marker, so later
                            // changes to op.in_marker do not touch the cache.
                            sm.from(op.in_marker, false, true, false);
                            sm.changed = true;

                            // Snapshot data is written to disk before the marker is cached, and
                            // addSnapshot clears the in-memory images afterwards.
                            if (sm.snapshot != null)
                                addSnapshot(sm);

                            // Dictionary.Add throws on a duplicate, so the GUID must not already
                            // be cached; the list and map are kept in step.
                            markersMap.Add(sm.GUID, sm);
                            markersList.Add(sm);

                            if (addTags(sm.tags))
                                tags_changed = true;
                        }
                        break;
                    case SMarkerOperation.Code.Change:
                        {
                            // Change only marks the cached marker as changed and collects its
                            // tags; the marker's fields are not copied here.
                            var sm = Get(op.in_marker.GUID);
                            if (sm != null)
                            {
                                sm.changed = true;
                                if (addTags(sm.tags))
                                    tags_changed = true;
                            }
                        }
                        break;
                    case SMarkerOperation.Code.Delete:
                        {
                            var sm = Get(op.in_marker.GUID);
                            if (sm != null)
                            {
                                // The marker leaves the map and list and is kept in
                                // markersDeleted, as in updateVisibility.
                                markersMap.Remove(sm.GUID);
                                markersList.Remove(sm);
                                markersDeleted.Add(sm);

                                // The early return skips the log append at the end, so this Delete
                                // is not queued for the server.
                                if (clearLogDeletedMarker(sm))
                                {
                                    log_changed = true;
                                    Changed = true;
                                    //операция не нужна, маркер создан и удалён
                                    return;
                                }
                            }
                        }
                        break;
                    case SMarkerOperation.Code.Readed:
                        {
                            var sm = Get(op.in_marker.GUID);
                            if (sm != null)
                            {
                                // Marking read is local; the operation is still queued so the
                                // server learns of it.
                                sm.unread = false;
                                sm.changed = true;
                            }
                        }
                        break;
                    case SMarkerOperation.Code.AddComments:
                        {
                            var sm = Get(op.in_marker.GUID);
                            if (sm != null)
                            {
                                // Comments are inserted right away so they show before the server
                                // confirms; if the upload fails with an IOError, OperationComplete
                                // removes them again.
                                sm.insertComments(op.in_comments);

                                //если у комментариев есть вложения то записать их в кэш

                                foreach(var sc in op.in_comments)
                                {
                                    // Only attachment and markup comments that still carry data
                                    // are written to the cache, other comment types have no file.
                                    if (((sc.type == SMarker.Comment.CommentType.Attachment) || (sc.type == SMarker.Comment.CommentType.Markups)) && (sc.data_original != null))
                                    {
                                        addAttachment(sm, sc);
                                    }
                                }

                                // The unread count of this marker is reset to 0 when comments are
                                // added here.
                                sm.unread_comments = 0;
                                sm.changed = true;
                            }
                        }
                        break;
                    case SMarkerOperation.Code.ReadedComments:
                        {
                            var sm = Get(op.in_marker.GUID);
                            if (sm != null)
                            {
                                sm.unread_comments = 0;
                                sm.changed = true;
                            }
                        }
                        break;
                    case SMarkerOperation.Code.AddTags:
                        {
                            // Tags that are not tied to a marker only change the shared tag list.
                            if (addTags(op.tags))
                                tags_changed = true;
                        }
                        break;
                }

                // Every code, including ones not handled above, reaches this append; only Delete
                // can return earlier.
                log.AddLast(op);
                log_changed = true;
                this.Changed = true;
            }

            //Отсинхронизированные и выполненные операции
            public void OperationComplete(
                ResultInfo res,
                SMarkerOperation op
                )
            {
                if (res.IsOk)
                {
                    // GetChanges carries a batch of server markers and is merged separately; it
                    // returns before the log-removal step at the end.
                    if (op.code == SMarkerOperation.Code.GetChanges)
                    {

                        if (op.tags != null)
                            if (addTags(op.tags))
                                tags_changed = true;

                        var exist_changes = false;

                        Dictionary<Guid, SMarker> markersFullMap = null;
                        // On a full sync, every cached marker not confirmed by the server is
                        // deleted afterwards; the map starts with all cached markers and loses
                        // each one the server returns.
                        if (op.sync_full)
                        {
                            //изменилось состояние подключения,
                            //нужно заменить маркеры из сервера
                            //чтобы удалить лишние
                            markersFullMap = new Dictionary<Guid, SMarker>();
                            foreach (var sm in markersList)
                            {
                                //новые добавленные но не синхронизированные маркеры не учитывать
                                if (!existLogAddMarker(sm.GUID))
                                {
                                    markersFullMap.Add(sm.GUID, sm);
                                }
                            }
                        }

                        // Deletions are collected first and applied after the loop, so the loop
                        // never changes the collections it reads through Get.
                        var toDel = new List<SMarker>();

                        if (op.out_markers != null)
                        {
                            foreach (var web_sm in op.out_markers)
                            {
                                var sm = Get(web_sm.GUID);

                                //удаление маркера
                                if (web_sm.status == SMarker.StatusEnum.Deleted)
                                {
                                    if (sm != null)
                                    {
                                        toDel.Add(sm);
                                    }
                                }
                                else
                                {
                                    //обычная синхронизация
                                    if (sm != null)
                                    {
                                        // from returns whether anything changed, so exist_changes
                                        // is set only when the server copy differs.
                                        sm.changed = sm.from(web_sm, true, true, false);
                                        if (sm.changed)
                                            exist_changes = true;
                                    }
                                    else
                                    {
                                        //новый маркер из сервера, не нужно гетить, 
                                        //если маркер не был локально удалён
                                        if (existLogDeleteMarker(web_sm.GUID))
                                            continue;

                                        sm = new SMarker();
                                        sm.from(web_sm, true, true, false);
                                        // Dictionary.Add is safe here because Get just returned
                                        // null for this GUID.
                                        markersMap.Add(sm.GUID, sm);
                                        markersList.Add(sm);
                                        exist_changes = sm.changed = true;
                                    }

                                    if (addTags(sm.tags))
                                        tags_changed = true;
                                }

                                // Every marker the server returned, deleted ones included, is
                                // taken out of the full-sync map and so is not deleted as missing.
                                if (markersFullMap != null && markersFullMap.ContainsKey(web_sm.GUID))
                                {
                                    markersFullMap.Remove(web_sm.GUID);
                                }

                            }
                        }

                        //удаляем маркеры которые не пришли с сервера
                        if (markersFullMap != null && markersFullMap.Count > 0)
                        {
                            foreach (var pr in markersFullMap)
                            {
                                toDel.Add(pr.Value);
                            }
                        }

                        foreach (var sm in toDel)
                        {
                            //удаляем из кэша
                            {
                                markersMap.Remove(sm.GUID);
                                markersList.Remove(sm);
                                markersDeleted.Add(sm);

                                // Log entries of deleted markers are cleared so they are not sent
                                // later.
                                clearLogDeletedMarker(sm);
                                log_changed = true;
                            }
                        }

                        // This assigns rather than only sets, so Changed becomes false when none
                        // of the three flags is true; tags_changed and log_changed are fields and
                        // can still be true from earlier calls.
                        this.Changed = tags_changed || exist_changes || log_changed;
                        return;
                    }
                    else
                    {
                        SMarker sm = null;

                        // Operations without an input marker never find a cached marker and fall
                        // into the not-found branch.
                        if (op.in_marker != null)
                            sm = Get(op.in_marker.GUID);


                        if (sm == null)
                        {
                            // Only Add and Get may create a missing marker from the answer; other
                            // codes for an uncached marker change nothing except AddTags.
                            if (op.code == SMarkerOperation.Code.Add || op.code == SMarkerOperation.Code.Get)
                            {
                                //создать новый маркер
                                sm = new SMarker();
                                // The input marker is applied first and the server's out_marker
                                // over it, so server values win where both are set.
                                sm.from(op.in_marker, true, false, false);

                                if (op.out_marker != null)
                                {
                                    sm.from(op.out_marker, true, false, false);
                                }

                                //не добавлять в кэш публичный маркер если он не доступен
                                if (!sm.isAvailable(IsEnable(sm, Marker.OP.ViewPublicIssue)))
                                    return;

                                // A marker is unread unless its author is the current user,
                                // compared case-insensitively.
                                sm.unread = !string.Equals(sm.author, UserInfo.CurrentUserEMail, StringComparison.InvariantCultureIgnoreCase);

                                markersMap.Add(sm.GUID, sm);
                                markersList.Add(sm);

                                sm.changed = true;
                                this.Changed = true;

                                if (addTags(sm.tags))
                                    tags_changed = true;

                                //удаляем из списка удалённых если остался
                                if (markersDeleted.Count > 0)
                                {
                                    SMarker sm_del = null;
                                    // markersDeleted is searched by GUID because it may hold a
                                    // different object than the one just created.
                                    foreach (var sm1 in markersDeleted)
                                    {
                                        if (sm1.GUID == sm.GUID)
                                        {
                                            sm_del = sm1;
                                            break;
                                        }
                                    }
                                    if (sm_del != null)
                                    {
                                        markersDeleted.Remove(sm_del);
                                    }
                                }
                            }
                            else if (op.code == SMarkerOperation.Code.AddTags)
                            {
                                //если маркер не нашли но создали тег - добавить в общий список
                                if (addTags(op.tags))
                                    tags_changed = true;
                            }
                        }
                        else
                        {
                            switch (op.code)
                            {
                                case SMarkerOperation.Code.Add:
                                    {
                                        if (op.out_marker != null)
                                        {
                                            // The server's version replaces local fields, and
                                            // fromWebDefaults fills values the server defines for
                                            // new markers.
                                            sm.from(op.out_marker, true, false, false);
                                            sm.fromWebDefaults(op.out_marker);
                                            sm.changed = true;
                                            this.Changed = true;

                                            if (addTags(sm.tags))
                                                tags_changed = true;
                                        }
                                    }
                                    break;
                                case SMarkerOperation.Code.Change:
                                    {
                                        // For a Remote change the input marker is applied first
                                        // and the server result on top.
                                        if (op.src == SMarkerOperation.Src.Remote)
                                        {
                                            sm.from(op.in_marker, true, false, false);
                                        }

                                        if (op.out_marker != null)
                                        {
                                            sm.from(op.out_marker, true, false, false);
                                            sm.changed = true;
                                            this.Changed = true;
                                        }

                                        if (addTags(sm.tags))
                                            tags_changed = true;
                                    }
                                    break;
                                case SMarkerOperation.Code.Delete:
                                    {
                                        markersMap.Remove(sm.GUID);
                                        markersList.Remove(sm);
                                        markersDeleted.Add(sm);
                                        this.Changed = true;

                                        // When delete_not_available is set, the log is not cleared
                                        // here and the operation still reaches the log-removal
                                        // step below.
                                        if (op.delete_not_available == false)
                                        {
                                            // The early return skips the log-removal step at the
                                            // end for this operation.
                                            if (clearLogDeletedMarker(sm))
                                            {
                                                log_changed = true;
                                                //операция не нужна, маркер создан и удалён
                                                return;
                                            }
                                        }
                                    }
                                    break;
                                // Read and read-comments are already applied in OperationExec;
                                // completion only removes them from the log.
                                case SMarkerOperation.Code.Readed:
                                    break;
                                case SMarkerOperation.Code.AddComments:
                                    {
                                        if (op.out_comments != null)
                                        {
                                            sm.insertComments(op.out_comments);

                                            // Remote comments raise the unread count; local ones,
                                            // already inserted by OperationExec, do not.
                                            if (op.src == SMarkerOperation.Src.Remote)
                                            {
                                                //увеличить прочитанный комментариев если они пришли с сервера,
                                                //без выполнения комманды GetComments

                                                int new_comments = 0;
                                                // Only comments by other users count; with 3
                                                // comments of which 1 is by the current user,
                                                // unread_comments grows by 2.
                                                foreach (var sc in op.out_comments)
                                                {
                                                    if (!string.Equals(UserInfo.CurrentUserEMail, sc.author, StringComparison.InvariantCultureIgnoreCase))
                                                        new_comments++;
                                                }

                                                sm.unread_comments += new_comments;
                                            }

                                            sm.changed = true;
                                            this.Changed = true;
                                        }
                                    }
                                    break;
                                case SMarkerOperation.Code.ReadedComments:
                                    break;
                                case SMarkerOperation.Code.GetComments:
                                    {
                                        var this_changed = false;

                                        if (op.out_marker != null)
                                        {
                                            sm.from(op.out_marker, true, false, false);
                                            this_changed = true;
                                        }

                                        if (op.out_comments != null)
                                        {
                                            sm.insertComments(op.out_comments);
                                            this_changed = true;
                                        }

                                        // Recording the last fetched order lets the next comment
                                        // request start from it; a mismatch alone is enough to
                                        // mark the marker changed.
                                        if (sm.last_request_order_comments != sm.last_order_comments)
                                        {
                                            sm.last_request_order_comments = sm.last_order_comments;
                                            this_changed = true;
                                        }

                                        if (this_changed)
                                        {
                                            sm.changed = true;
                                            this.Changed = true;
                                        }
                                    }
                                    break;
                            }

                        }

                    }
                }
                else if (res.res == Result.IOError && op.code == SMarkerOperation.Code.AddComments)
                {
                    //удалить комментарии, не добавились на сервере
                    if (op.in_marker != null && op.in_comments != null)
                    {
                        var sm = Get(op.in_marker.GUID);
                        if (sm != null)
                        {
                            // The comments OperationExec inserted are removed again because the
                            // server never stored them.
                            sm.removeComments(op.in_comments);
                            sm.changed = true;
                        }
                    }

                    //rollback network error

                    res = ResultInfo.Ok;
                }

                // These results are final for the operation; other results, such as NoConnections
                // or an IOError outside AddComments, leave it queued.
                if (
                    (res.res == Result.Ok) ||
                    (res.res == Result.WrongParameters) ||
                    (res.res == Result.NoSuchMarker) ||
                    (res.res == Result.AccessDenied) ||
                    (res.res == Result.RequestEntityTooLarge)
                    )
                {
                    //убираем из лога
                    //при сетевых ошибках ничего не делаем (операция в логе останется)

                    var log_node = log.Find(op);
                    if (log_node != null)
                    {
                        log.Remove(log_node);
                        log_changed = true;
                        this.Changed = true;
                    }
                }
            }
        }

        /// <summary>
        /// Offline default for server access: every request calls its callback at once with
        /// NoConnections, and all enable checks return false.
        /// </summary>
        public class Web
        {
            /// <summary>
            /// Start time of a sync, written as a date-time string in "yyyy-MM-dd HH:mm:ss" layout.
            /// </summary>
            public const string START_SYNC_TIME = "2000-01-01 00:00:00";

            public virtual void Request_DownloadFile(
                string url,
                string outputFileName,
                Action<ResultInfo> answer,
                ProgressAsyncInterface progress = null
                )
            {
                // The callback runs synchronously on the caller's thread, and no file is
                // downloaded.
                if (answer != null)
                    answer(new ResultInfo(Result.NoConnections));
            }

            //set/get cache enable flag
            public virtual bool MarkerOperationEnabled()
            {
                return false;
            }
            public virtual void MarkerOperationEnable(bool enable)
            {
            }

            /// <summary>
            /// Reports whether web marker operations are enabled; the default always says no.
            /// </summary>
            public virtual bool MarkerWebOperationEnabled()
            {
                return false;
            }

            public virtual void MarkerOperationExec(
                SMarkerOperation op,
                Action<ResultInfo, SMarkerOperation> answer
                )
            {
                // The operation is passed back with the result, so a caller such as
                // OperationComplete can match it; NoConnections is not in its list of final
                // results, so a logged operation stays queued.
                if (answer != null)
                    answer(new ResultInfo(Result.NoConnections), op);
            }

            //значение по умолчанию для вэб-маркеров
            public virtual int MAX_UPLOAD_SIZE()
            {
                return 8 * 1024 * 1024;
            }

            //list & permissions
            public virtual void Request_ProjectTeam(
                ProjectReference projectReference,
                Action<ResultInfo, ProjectReference, List<Project.TeamUser>> answer
                )
            {
                if (answer != null)
                    answer(new ResultInfo(Result.NoConnections), projectReference, new List<Project.TeamUser>());
            }

            public virtual void Request_ProjectPermissions(
                ProjectReference projectReference,
                Action<ResultInfo, ProjectReference, SPermissions> answer
                )
            {
                // Null permissions reach the callback; given to setPermissions, null makes
                // IsEnable refuse every operation of a cloud project.
                if (answer != null)
                    answer(new ResultInfo(Result.NoConnections), projectReference, null);
            }


            /// <summary>
            /// The default keeps no listeners, so the function passed here is never called.
            /// </summary>
            public virtual void AddWebBackgroundListener(
                System.Func<bool> listener
                )
            {
            }
        }

        public partial class ExportFile
        {
            /// <summary>
            /// Export format flag; false unless the second constructor is asked for BCF.
            /// </summary>
            private bool asBCF;
            private string file_name;
            /// <summary>
            /// The markers to export, captured at construction so later changes to the caller's
            /// list do not affect the export.
            /// </summary>
            private List<Marker> markers;

            /// <summary>
            /// Exports every loaded marker, with asBCF false and no file name.
            /// </summary>
            public ExportFile(
                System.Func<float, bool> on_progress,
                Action<ResultInfo> on_end
                )
            {
                markers = null;
                // markers is reset first and then filled by GetAllLoaded through the out
                // parameter.
                Marker.api.GetAllLoaded(out markers);

                this.asBCF = false;
                this.file_name = null;

                this.on_progress = on_progress;
                this.on_end = on_end;

                // start runs last so it sees the markers, options and both callbacks already set.
                start();
            }

            public ExportFile(
                List<Marker> markers,
                bool asBCF,
                string file_name,
                System.Func<float, bool> on_progress,
                Action<ResultInfo> on_end
                )
            {
                // A given list is copied, not shared; a null list falls back to every loaded
                // marker.
                if (markers != null)
                {
                    this.markers = new List<Marker>(markers);
                }
                else
                {
                    Marker.api.GetAllLoaded(out this.markers);
                }

                this.asBCF = asBCF;
                this.file_name = file_name;

                this.on_progress = on_progress;
                this.on_end = on_end;

                // As in the other constructor, start is called only after every field is assigned.
                start();
            }

            /// <summary>
            /// Progress callback receiving a float; its bool return is passed back to whoever
            /// raises the event.
            /// </summary>
            event Func<float, bool> on_progress;
            event Action<ResultInfo> on_end;
            /// <summary>
            /// Outcome of the export, with a private setter so only this class sets it.
            /// </summary>
            public ResultInfo result { get; private set; }
            public float progress { get; private set; }
            public bool IsEnded { get; private set; }

            int currentMarker;
            int processedMarkers;

            /// <summary>
            /// Export items keyed by Guid, created empty with the object.
            /// </summary>
            private Dictionary<Guid, Item> itemsMap = new Dictionary<Guid, Item>();
        }
    }
}
