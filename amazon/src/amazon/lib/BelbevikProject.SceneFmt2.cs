/*
 * Moves a scene between a project and a cloud path as a scene descriptor plus content-hashed blob
 * files, and can also export it to a local folder. GetSceneFmt2 downloads and inflates the
 * descriptor for one revision and compares it with the locally stored scene. It then downloads
 * only the blobs whose path and hash differ, checks them, and rewrites the entries under
 * ".scene/viewer/" in the project zip. PutSceneFmt2 and ExportSceneToWebFolder repack every
 * storage the local scene references into numbered blob files of about 32 MiB, repointing each
 * StorageDef as they go, and then serialize and deflate the descriptor. PutSceneFmt2 uploads only
 * the blobs that changed from the previous remote descriptor, and it uploads the descriptor last,
 * under the next revision. One 16 KiB buffer is passed down to every copy, hash and inflate or
 * deflate step.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Amazon.Util;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using vim;

namespace amazon.lib
{
    internal partial class BelbevikProject : ralveto.Project
    {
        /// <summary>
        /// Returns NotModified when the inflated remote descriptor hashes the same as the stored
        /// "scene" entry, and Succeed once the project has been rewritten. Progress runs from 0.05
        /// after the descriptor, through up to 0.8 across blob downloads, to 0.9 after checking and
        /// 1 after saving.
        /// </summary>
        internal Result GetSceneFmt2(string cloudPathName, string currentCloudRevision, BelbevikProgressArgs progress, UpdateMode updateMode)
        {
            // On StandaloneWebGL both flags are true, so both compressed texture sets are
            // considered. Elsewhere only the set matching the native format is.
            bool bCompressDxt = UnityHelper.Runtime == Runtime.StandaloneWebGL || UnityHelper.nativeTextureFormat == NativeTextureFormat.dxt;           //dxt
            bool bCompressPvrtc = UnityHelper.Runtime == Runtime.StandaloneWebGL || UnityHelper.nativeTextureFormat == NativeTextureFormat.pvrtc;      //pvrtc

            // Stays null when the project is not opened or the open throws. Null turns off both
            // the not-modified shortcut and the reuse of already stored blobs.
            Storage fstCloudScene = null;
            if (IsOpened)
            {
                try { fstCloudScene = FolderStorage.Open(ProjectPath, "scene"); }
                catch { } // do not care exception here. fstCloudScene will be null.
            }

            // Every temp path below is this prefix concatenated directly with a name, with no
            // separator added.
            string tempWorkItemPath = ZipConstants.CreateTempDirectory();
            // Prefix of the project entries that hold the viewer scene. An entry's name minus this
            // prefix is compared with blob paths.
            string scenePatn = ".scene/viewer/";
            try
            {
                Log.Write("Downloading scene fmt2...");
                Stopwatch sw = Stopwatch.StartNew();

                // Shared by every hash, inflate and copy call in this method.
                byte[] buff = new byte[16 * 1024];

                //read scene
                string tempSceneFilePath = tempWorkItemPath + "scene";

                // Up to three attempts, each downloading the descriptor again before inflating it.
                // Only SharpZipBaseException, meaning the compressed data could not be read,
                // triggers a retry; any other exception leaves at once.
                int tryCount = 0;
                while (++tryCount <= 3)
                {
                    IAsyncResult sceneResult = BeginDownloadFile(cloudPathName + "scene" + currentCloudRevision, tempSceneFilePath, null, null, progress.Child(.05f));
                    EndDownloadFile(sceneResult);
                    try
                    {
                        // Replaces the downloaded file in place with its decompressed content, so
                        // tempSceneFilePath afterwards holds the plain descriptor.
                        _GetSceneFmt2_Inflate(tempWorkItemPath, "scene", buff);
                        break;
                    }
                    catch (SharpZipBaseException exception)
                    {
                        Log.Write("SharpZipBaseException on {1}. Retrying...attemp:{0}", tryCount, "scene" + currentCloudRevision);
                        // The third failed inflate is rethrown unchanged. Earlier failures only
                        // log and loop.
                        if (tryCount >= 3) throw;
                    }
                }

                //If the current stored scene is the same, just return.
                if (fstCloudScene != null)
                {
                    // Both sides are hashed decompressed: the stored entry as read, and the
                    // download after inflating. Equal hashes mean the project already holds this
                    // revision.
                    ulong inputHash = 0;
                    using (var sceneStream = fstCloudScene.OpenEntry("scene"))
                    {
                        inputHash = Hash.stream(0, sceneStream, buff);
                    }

                    ulong outputHash = Hash.file(0, tempSceneFilePath, -1, buff);
                    if (outputHash == inputHash)
                    {
                        // Returns before the project is touched. The finally block still removes
                        // the temp directory.
                        return Result.NotModified;
                    }
                }

                SceneDef cloudScene = null;
                using (var stream = File.OpenRead(tempSceneFilePath))
                {
                    cloudScene = SceneDef.Deserialize(stream);
                }
                progress.SetValue(.05f);

                //CHECK VERSION COMPACT
                if (!SceneDef.IsSupportedVersion(cloudScene.major_version, cloudScene.minor_version))
                {
                    throw new Exception(String.Format("Not supported scene version {0}.{1}", cloudScene.major_version, cloudScene.minor_version));
                }

                //CHECK VERSION FORMAT
                foreach (var item in cloudScene.blobs)
                {
                    switch (item.format)
                    {
                        case BlobDef.Format.File:
                        case BlobDef.Format.Package:
                            break;
                        default:
                            throw new Exception("Not supported file format");
                    }
                }

                //fill list all blobs
                Dictionary<String, BlobDef> itemFilesDictionary = new Dictionary<string, BlobDef>();
                #region BUILD LIST
                //corres collectTexture
                {
                    // A compressed texture set is used only when its list exists and has exactly
                    // one entry per original texture. For example, 10 textures and 10 dxt entries
                    // on a dxt device collect only the dxt blobs. With 9 dxt entries, the
                    // originals are collected instead. WebGL always adds the originals as well.
                    bool useOriginalTexture = true;

                    if (bCompressDxt)
                    {
                        if (cloudScene.textures_dxt != null && cloudScene.textures_dxt.Count == cloudScene.textures.Count)
                        {
                            useOriginalTexture = false;
                            foreach (var item in cloudScene.textures_dxt)
                            {
                                // Several storages may share one blob. The dictionary keeps one
                                // entry per blob path, so each blob is downloaded once.
                                _GetSceneFmt2_collectFileName(cloudScene, item.storage, itemFilesDictionary);
                            }
                        }
                    }

                    if (bCompressPvrtc)
                    {
                        if (cloudScene.textures_pvrtc != null && cloudScene.textures_pvrtc.Count == cloudScene.textures.Count)
                        {
                            useOriginalTexture = false;
                            foreach (var item in cloudScene.textures_pvrtc)
                            {
                                _GetSceneFmt2_collectFileName(cloudScene, item.storage, itemFilesDictionary);
                            }
                        }
                    }

                    if (useOriginalTexture || UnityHelper.Runtime == Runtime.StandaloneWebGL)
                    {
                        foreach (var item in cloudScene.textures)
                        {
                            _GetSceneFmt2_collectFileName(cloudScene, item.storage, itemFilesDictionary);
                        }
                    }
                }


                //corres collectLightmap
                foreach (var item in cloudScene.lightMaps)
                {
                    _GetSceneFmt2_collectFileName(cloudScene, item.storage, itemFilesDictionary);
                }

                //corres updateCloudScene
                foreach (var item in cloudScene.meshes)
                {
                    var lods = item.lods;
                    if (lods != null)
                    {
                        foreach (var lod in lods)
                        {
                            _GetSceneFmt2_collectFileName(cloudScene, lod.storage, itemFilesDictionary);
                        }
                    }
                }
                if (cloudScene.tree_objects != null)
                    _GetSceneFmt2_collectFileName(cloudScene, cloudScene.tree_objects.storage, itemFilesDictionary);

                foreach (var item in cloudScene.colliders)
                {
                    _GetSceneFmt2_collectFileName(cloudScene, item.storage, itemFilesDictionary);
                }
                if (cloudScene.tree_colliders != null)
                    _GetSceneFmt2_collectFileName(cloudScene, cloudScene.tree_colliders.storage, itemFilesDictionary);

                foreach (var item in cloudScene.objectsDescrip)
                {
                    _GetSceneFmt2_collectFileName(cloudScene, item.storage, itemFilesDictionary);
                }
                #endregion BUILD LIST

                // Every blob path comes from the downloaded descriptor and is used as a file name
                // under the temp directory. Each one is checked before any blob file is written.
                foreach (var item in itemFilesDictionary)
                {
                    if (!_GetSceneFmt2_IsInsideFolder(tempWorkItemPath, item.Key))
                    {
                        throw new ProjectIntegrityException("GetSceneFmt2 : invalid blob path : " + item.Key);
                    }
                }

                cloudScene = null;

                //if BlobDef is the same (same hash and path), it can skip downloadsing.
                HashSet<string> identifyDownloadFile = new HashSet<string>();
                // A blob already stored with the same path and hash is dropped from the download
                // set. Its path is remembered so its project entry survives the deletion pass
                // below.
                if (fstCloudScene != null)
                {
                    foreach (var item in fstCloudScene.sceneDef.blobs)
                    {
                        if (itemFilesDictionary.ContainsKey(item.path) && itemFilesDictionary[item.path].hash == item.hash)
                        {
                            identifyDownloadFile.Add(item.path);
                            itemFilesDictionary.Remove(item.path);
                        }
                    }
                }

                List<IAsyncResult> listSceneResults = new List<IAsyncResult>();
                // Progress share per remaining blob. For example, at 0.05 with 15 blobs each gets
                // (0.8 - 0.05) / 15 = 0.05. An empty set gives a float infinity, which no download
                // then uses.
                float delta = (0.8f - progress.Value) / itemFilesDictionary.Count;
                long totalDownloadSize = 0;

                // Sums remote object sizes for the blobs still to fetch. A blob with no object
                // info is left out of the total but is still downloaded below.
                foreach (var item in itemFilesDictionary)
                {
                    string preBuiltUrl = cloudPathName + item.Value.hash;

                    S3Sample.MiscFileInfo objectInfo = S3Sample.GetObjectInfo(preBuiltUrl, false, false);

                    if (objectInfo == null)
                    {
                        continue;
                    }

                    totalDownloadSize += objectInfo.size;                    
                }

                // The operation is recorded as Checkout in checkout mode and as Update otherwise.
                if (ScoreCounter.InitIfNotExist(totalDownloadSize, updateMode == UpdateMode.Checkout ? SyncOperation.Checkout : SyncOperation.Update))
                {
                    ScoreCounter.ScoreInfo scoreInfo = ScoreCounter.GetScoreInfo();

                    if (scoreInfo != null)
                    {
                        ScoreCounter.DecrementTotal(-totalDownloadSize);
                    }
                }

                //remoteDownload zips
                int fileCount = itemFilesDictionary.Count;
                // Batch size is the smaller of the file count and 3 on Standalone or 10 elsewhere.
                // For example, 7 files on Standalone are fetched as batches of 3, 3 and 1.
                int DOWNLOAD_WORKERS = Math.Min(fileCount, vim.HostApp.runtime == vim.HostApp.Runtime.Standalone ? 3 : 10);
                foreach (var item in itemFilesDictionary)
                {
                    listSceneResults.Add(BeginDownloadFile(cloudPathName + item.Value.hash, tempWorkItemPath + item.Key, null, null, progress.Child(delta)));
                    fileCount--;
                    // fileCount reaching 0 flushes the last, partly filled batch.
                    if (listSceneResults.Count == DOWNLOAD_WORKERS || fileCount == 0)
                    {
                        //Wait for Complete
                        Exception ex = null;
                        // Every download in the batch is ended even after one fails, so none is
                        // left pending. Only the last exception seen is rethrown.
                        foreach (var result in listSceneResults)
                        {
                            try
                            {
                                EndDownloadFile(result);
                            }
                            catch (Exception e)
                            {
                                ex = e;
                            }
                        }
                        if (ex != null)
                            throw ex;
                        listSceneResults.Clear();
                    }
                }

                // Checks the downloaded blobs: Package blobs by inflating them, File blobs by
                // hash.
                foreach (var item in itemFilesDictionary)
                {
                    //unzip
                    Log.Write("dowloading part : {0}, file.Value.format={1}", tempWorkItemPath + item.Key, item.Value.format);
                    if (item.Value.format == BlobDef.Format.Package)
                    {
                        // The first attempt inflates the file already downloaded. Attempts 2 and 3
                        // download it again before inflating.
                        int tryCountFile = 0;
                        while (++tryCountFile <= 3)
                        {
                            try
                            {
                                if (tryCountFile > 1)
                                {
                                    IAsyncResult sceneResult = BeginDownloadFile(cloudPathName + item.Value.hash, tempWorkItemPath + item.Key, null, null, progress.Child(delta));
                                    EndDownloadFile(sceneResult);
                                }

                                _GetSceneFmt2_Inflate(tempWorkItemPath, item.Key, buff);
                                break;
                            }
                            catch (SharpZipBaseException exception)
                            {
                                Log.Write("SharpZipBaseException on {1}. Retrying...attemp:{0}", tryCountFile, item.Key);
                                if (tryCountFile >= 3) throw;
                            }
                        }
                    }
                    else
                    {
                        // At most three hash checks with two downloads in between. After the third
                        // mismatch, tryCountFile is 3 and the loop ends. A match on any check
                        // leaves it below 3.
                        int tryCountFile = 0;
                        while (tryCountFile < 3)
                        {
                            // File blobs are stored under their hash, so the hash of the local
                            // file must equal the BlobDef hash.
                            ulong localCheckSum = Hash.file(0, tempWorkItemPath + item.Key);
                            if (localCheckSum == item.Value.hash)
                            {
                                break;
                            }
                            if (++tryCountFile == 3)
                            {
                                break;
                            }
                            //redownload....
                            IAsyncResult itemResult = BeginDownloadFile(cloudPathName + item.Value.hash, tempWorkItemPath + item.Key, null, null, progress.Child(delta));
                            EndDownloadFile(itemResult);
                        }

                        // Reaching 3 means the third check still mismatched. The earlier break on
                        // the second-to-last increment gives the same count.
                        if (tryCountFile == 3)
                        {
                            throw new ProjectIntegrityException("GetSceneFmt2 : check sum failed : " + item.Key);
                        }
                    }
                }
                progress.SetValue(0.9f);
                Log.Write("...downloading scene fmt2 done in {0} ms", sw.ElapsedMilliseconds);

                sw.Reset();
                Log.Write("Saving scene fmt2...");
                sw.Start();
                //remove other

                if (IsOpened)
                {
                    List<string> listToDelete = new List<string>();
                    // Names are collected first and deleted after the enumeration, so the project
                    // is not changed while it is being walked. The old "scene" entry is never in
                    // the kept set, so it is always replaced.
                    foreach (ralveto.ProjectEntry item in this)
                    {
                        if (item.IsFile && item.Name.StartsWith(scenePatn))
                        {
                            string scenePath = item.Name.Substring(scenePatn.Length);
                            if (identifyDownloadFile.Contains(scenePath))
                            {
                                continue;
                            }
                            listToDelete.Add(item.Name);
                        }
                    }

                    foreach (var item in listToDelete)
                    {
                        DeleteFileFromZIP(item);
                    }
                }
                else
                {
                    // A project that was not opened gets a new zip storage, and there is nothing
                    // in it to delete.
                    CreateZIPStorage(ProjectPath);
                }

                // Only the descriptor and the newly downloaded blobs are added. Reused blobs keep
                // their existing entries.
                TryBeginUpdate();
                Add(tempWorkItemPath + "scene", scenePatn + "scene");
                foreach (var item in itemFilesDictionary)
                {
                    Add(tempWorkItemPath + item.Key, scenePatn + item.Key);
                }
                CommitUpdates();
                Log.Write("...saving scene fmt2 done in {0} ms", sw.ElapsedMilliseconds);
                progress.SetValue(1);
            }
            catch
            {
                throw;
            }
            finally
            {
                // Runs on every exit, including the NotModified return, so the temp directory
                // never outlives the call. A failed delete is ignored.
                try { Directory.Delete(tempWorkItemPath, true); }
                catch { }
            }
            return Result.Succeed;
        }

        /// <summary>
        /// Keeps the first BlobDef seen for each path. Later storages that point at the same blob
        /// add nothing.
        /// </summary>
        private void _GetSceneFmt2_collectFileName(SceneDef scene, StorageDef st, Dictionary<string, BlobDef> itemFiles)
        {
            String blobPath = scene.blobs[st.blob_index].path;
            if (!itemFiles.ContainsKey(blobPath))
            {
                itemFiles.Add(blobPath, scene.blobs[st.blob_index]);
            }
        }

        /// <summary>
        /// Rejects empty and rooted names, then resolves both paths and requires the result to be
        /// strictly longer than the folder and start with it, ignoring case. For example, folder
        /// "T\" with "a" gives "T\a" (accepted), and with "..\b" it resolves outside T (rejected).
        /// </summary>
        private static bool _GetSceneFmt2_IsInsideFolder(String folder, String name)
        {
            if (string.IsNullOrEmpty(name) || Path.IsPathRooted(name))
                return false;
            string root = Path.GetFullPath(folder);
            string full = Path.GetFullPath(folder + name);
            return full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Decompresses prefix+fileName into a sibling "_tmp_" file, deletes the original and moves
        /// the result into its place. Callers treat a SharpZipBaseException from here as a damaged
        /// download.
        /// </summary>
        private void _GetSceneFmt2_Inflate(String fileNamePrefix, String fileName, byte[] buff)
        {
            //uncompress
            string tempfile = fileName + "_tmp_";
            using (var fileToUncompress = File.Create(fileNamePrefix + tempfile))
            {
                using (var inputStreamUncompress = new InflaterInputStream(File.OpenRead(fileNamePrefix + fileName)))
                {
                    // Reads until the inflater reports no more data available, writing each chunk
                    // as it is read.
                    while (inputStreamUncompress.Available != 0)
                    {
                        int rbSize = inputStreamUncompress.Read(buff, 0, buff.Length);
                        fileToUncompress.Write(buff, 0, rbSize);
                    }
                }
            }
            File.Delete(fileNamePrefix + fileName);
            File.Move(fileNamePrefix + tempfile, fileNamePrefix + fileName);
        }
        
        /// <summary>
        /// Repacks the local scene into new blobs, then uploads the changed blobs and the
        /// descriptor. Returns NotModified when the remote descriptor for currentRemoteRevision
        /// hashes the same as the new one. Any failure before the upload stage deletes the temp
        /// directory and rethrows.
        /// </summary>
        internal Result PutSceneFmt2(string cloudPathName, string currentRemoteRevision, string nextRemoteRevision, BelbevikProgressArgs progress)
        {
            //read scene xml;
            FolderStorage fst = vim.FolderStorage.Open(ProjectPath, "scene");

            //zip
            string temp = ZipConstants.CreateTempDirectory();

            // Blob files are named stem plus a running index, for example items0, items1, texs0.
            string blobNameItems = "items";
            string blobNameTexs = "texs";
            string blobNameLights = "lights";
            string blobNameTexs_dxt = "texs_dxt";
            string blobNameTexs_pvrtc = "texs_pvrtc";

            // Soft cap, checked only after an item is written. A blob at 31 MiB that receives a 5
            // MiB item ends at 36 MiB before the next one starts.
            long maxFileSize = 1024 * 1024 * 32;

            // This is the same SceneDef that fst reads from, so its storages are rewritten in
            // place as they are copied.
            var srcSceneDef = fst.sceneDef;

            // New blob list, in creation order. Each copy targets its last element, index Count -
            // 1.
            var sceneDef_Destination = new List<BlobDef>();


            SceneDef previousCloudSceneDef = null;

            byte[] buff = new byte[16 * 1024];
            FileStream fs = null;
            IAsyncResult currentSceneResult = null;
            try
            {
                progress.SetValue(0);

                // The remote descriptor is fetched while repacking runs, and it is ended only in
                // the comparison step or in the catch block.
                if (!string.IsNullOrEmpty(currentRemoteRevision))
                {
                    currentSceneResult = BeginDownloadFile(cloudPathName + "scene" + currentRemoteRevision, temp + "scene" + currentRemoteRevision, null, null, progress.Child(.01f));
                }

                String currentFileName;
                int currentBlobIndex = 0;

                // Item blobs are created as Package, so they are deflated when closed. Texture and
                // lightmap blobs are created as plain File.
                fs = _PutSceneFmt2_nextFile(true, null, temp, blobNameItems, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                //save scene info
                var meshes = srcSceneDef.meshes;
                //mesh lod
                foreach (var item in meshes)
                {
                    var lods = item.lods;
                    if (lods != null)
                    {
                        foreach (var lod in lods)
                        {
                            _PutSceneFmt2_entryCopy(fst, lod.storage, fs, buff, sceneDef_Destination.Count - 1);
                        }
                    }
                    // Checked per mesh rather than per LOD, so all LODs of one mesh stay in the
                    // same blob.
                    if (fs.Position > maxFileSize)
                    {
                        fs = _PutSceneFmt2_nextFile(true, fs, temp, blobNameItems, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                    }
                }
                //tree_objects
                if (srcSceneDef.tree_objects != null)
                {
                    _PutSceneFmt2_entryCopy(fst, srcSceneDef.tree_objects.storage, fs, buff, sceneDef_Destination.Count - 1);
                    if (fs.Position > maxFileSize)
                    {
                        fs = _PutSceneFmt2_nextFile(true, fs, temp, blobNameItems, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                    }
                }

                //colliders
                var colliders = srcSceneDef.colliders;
                foreach (var item in colliders)
                {
                    _PutSceneFmt2_entryCopy(fst, item.storage, fs, buff, sceneDef_Destination.Count - 1);
                    if (fs.Position > maxFileSize)
                    {
                        fs = _PutSceneFmt2_nextFile(true, fs, temp, blobNameItems, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                    }
                }

                //colliders_tree
                if (srcSceneDef.tree_colliders != null)
                {
                    _PutSceneFmt2_entryCopy(fst, srcSceneDef.tree_colliders.storage, fs, buff, sceneDef_Destination.Count - 1);
                    if (fs.Position > maxFileSize)
                    {
                        fs = _PutSceneFmt2_nextFile(true, fs, temp, blobNameItems, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                    }
                }

                //descript
                var descript = srcSceneDef.objectsDescrip;
                foreach (var item in descript)
                {
                    _PutSceneFmt2_entryCopy(fst, item.storage, fs, buff, sceneDef_Destination.Count - 1);
                    if (fs.Position > maxFileSize)
                    {
                        fs = _PutSceneFmt2_nextFile(true, fs, temp, blobNameItems, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                    }
                }
                // A null blob name closes and finalizes the current blob without opening another,
                // and fs becomes null.
                fs = _PutSceneFmt2_nextFile(true, fs, temp, null, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);

                progress.SetValue(0.05f);

                //save textures
                currentBlobIndex = 0;
                // The index restarts per stem, so texture blobs are numbered from texs0.
                fs = _PutSceneFmt2_nextFile(false, null, temp, blobNameTexs, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                var texs = srcSceneDef.textures;
                foreach (var item in texs)
                {
                    _PutSceneFmt2_entryCopy(fst, item.storage, fs, buff, sceneDef_Destination.Count - 1);
                    if (fs.Position > maxFileSize)
                    {
                        fs = _PutSceneFmt2_nextFile(false, fs, temp, blobNameTexs, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                    }
                }
                fs = _PutSceneFmt2_nextFile(false, fs, temp, null, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);

                //save light maps
                currentBlobIndex = 0;
                fs = _PutSceneFmt2_nextFile(false, null, temp, blobNameLights, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                var lightMaps = srcSceneDef.lightMaps;
                foreach (var item in lightMaps)
                {
                    _PutSceneFmt2_entryCopy(fst, item.storage, fs, buff, sceneDef_Destination.Count - 1);
                    if (fs.Position > maxFileSize)
                    {
                        fs = _PutSceneFmt2_nextFile(false, fs, temp, blobNameLights, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                    }
                }
                fs = _PutSceneFmt2_nextFile(false, fs, temp, null, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);

                //save textures dxt
                if (srcSceneDef.textures_dxt != null)
                {
                    currentBlobIndex = 0;
                    fs = _PutSceneFmt2_nextFile(false, null, temp, blobNameTexs_dxt, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                    var texs_dxt = srcSceneDef.textures_dxt;
                    foreach (var item in texs_dxt)
                    {
                        _PutSceneFmt2_entryCopy(fst, item.storage, fs, buff, sceneDef_Destination.Count - 1);
                        if (fs.Position > maxFileSize)
                        {
                            fs = _PutSceneFmt2_nextFile(false, fs, temp, blobNameTexs_dxt, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                        }
                    }
                    fs = _PutSceneFmt2_nextFile(false, fs, temp, null, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                }

                //save textures pvrtc
                if (srcSceneDef.textures_pvrtc != null)
                {
                    currentBlobIndex = 0;
                    fs = _PutSceneFmt2_nextFile(false, null, temp, blobNameTexs_pvrtc, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                    var texs_pvrtc = srcSceneDef.textures_pvrtc;
                    foreach (var item in texs_pvrtc)
                    {
                        _PutSceneFmt2_entryCopy(fst, item.storage, fs, buff, sceneDef_Destination.Count - 1);
                        if (fs.Position > maxFileSize)
                        {
                            fs = _PutSceneFmt2_nextFile(false, fs, temp, blobNameTexs_pvrtc, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                        }
                    }
                    fs = _PutSceneFmt2_nextFile(false, fs, temp, null, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                }
                progress.SetValue(0.1f);

                //save scene
                srcSceneDef.blobs = sceneDef_Destination;

                using (FileStream fstemp = File.Create(temp + "scene"))
                {
                    SceneDef.Serialize(fstemp, srcSceneDef);
                }

                ulong sceneHash;
                float sceneRatio;
                // sceneHash is the hash of the uncompressed scene. It is compared with the hash
                // of the inflated remote scene below.
                _PutSceneFmt2_deflate(temp, "scene", string.Empty, buff, out sceneHash, out sceneRatio);

                progress.SetValue(.15f);
                //upload scene

                if (currentSceneResult != null)
                {
                    //Compare current remote version for skipping unnessary uploading.
                    //If the scene on remote is same as local, just return.
                    try
                    {
                        // Any failure while ending, inflating, hashing or parsing the remote
                        // descriptor is only logged. The upload then proceeds with no previous
                        // descriptor, so every blob is uploaded.
                        EndDownloadFile(currentSceneResult);

                        _GetSceneFmt2_Inflate(temp, "scene" + currentRemoteRevision, buff);
                        ulong remoteSceneCheckSum = Hash.file(0, temp + "scene" + currentRemoteRevision, -1, buff);
                        if (remoteSceneCheckSum == sceneHash)
                        {
                            // This early return bypasses the outer catch, so the temp directory is
                            // removed here.
                            try { Directory.Delete(temp, true); }
                            catch { }
                            return Result.NotModified;
                        }

                        using (var stream = File.OpenRead(temp + "scene" + currentRemoteRevision))
                        {
                            // The previous remote descriptor supplies the per-path hashes used to
                            // skip unchanged blobs.
                            previousCloudSceneDef = SceneDef.Deserialize(stream);
                        }
                    }
                    catch (Exception ex)
                    {
                        //On Error, just ignore scene comparing routine...
                        Console.WriteLine("CloudProject.PutSceneFmt2 ignore error: " + ex.ToString());
                    }
                }
            }
            catch
            {
                // Each cleanup step is wrapped separately, so a cleanup failure never replaces the
                // exception rethrown at the end.
                if (currentSceneResult != null)
                {
                    try { EndDownloadFile(currentSceneResult); }
                    catch { }
                }

                try { fs.Close(); }
                catch { }

                try { Directory.Delete(temp, true); }
                catch { }

                throw;
            }
            //size of local zip ( exclude scene.vimed, .sky/panorama, watermark and .vzr/settings )
            long localProjectSize = GetProjectSize() -
                (GetEntrySize("scene.vimed") +
                GetEntrySize(".sky/panorama") +
                GetEntrySize("watermark") +
                GetEntrySize(".vzr/settings"));

            // Sums the bytes to be uploaded: blobs whose path is missing from the previous
            // descriptor or whose hash differs, plus the new descriptor. A blob file that cannot
            // be measured is left out.
            long totalDownloadSize = 0;
            foreach (var item in sceneDef_Destination)
            {
                bool needToUpload = true;
                if (previousCloudSceneDef != null)
                {
                    foreach (var prevItem in previousCloudSceneDef.blobs)
                    {
                        if (string.Equals(prevItem.path, item.path))
                        {
                            needToUpload = prevItem.hash != item.hash;
                            break;
                        }
                    }
                }

                if (!needToUpload)
                    continue;

                try
                {
                    totalDownloadSize += new FileInfo(temp + item.path).Length;
                }
                catch { }
            }
            totalDownloadSize += new FileInfo(temp + "scene").Length;

            if (ScoreCounter.InitIfNotExist(totalDownloadSize, SyncOperation.Commit))
            {
                ScoreCounter.AddTotal(totalDownloadSize);
            }

            // The per-blob share counts skipped blobs too, so progress jumps to 0.9 after the loop
            // when some are skipped.
            float delta = (0.9f - progress.Value) / sceneDef_Destination.Count;

            Exception lastException = null;
            //Fast Upload  ( Check hash codes )
            foreach (var item in sceneDef_Destination)
            {
                bool needToUpload = true;
                if (previousCloudSceneDef != null)
                {
                    foreach (var prevItem in previousCloudSceneDef.blobs)
                    {
                        if (string.Equals(prevItem.path, item.path))
                        {
                            needToUpload = prevItem.hash != item.hash;
                            break;
                        }
                    }
                }

                if (!needToUpload)
                    continue;

                try
                {
                    EndUploadFile(BeginUploadFile(cloudPathName + item.hash, temp + item.path, null, null, progress.Child(delta, item.path)));
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    break;
                }
            }
            progress.SetValue(.9f);

            // The descriptor is uploaded only after every changed blob it lists has uploaded
            // without error.
            if (lastException == null)
            {
                //Upload scene
                currentSceneResult = BeginUploadFile(cloudPathName + "scene" + nextRemoteRevision, temp + "scene", null, null, null);
                try
                {
                    EndUploadFile(currentSceneResult);
                }
                catch (Exception ex)
                {
                    lastException = ex;
                }
            }

            // The temp directory is removed before any stored upload exception is rethrown.
            try { Directory.Delete(temp, true); }
            catch (Exception ex) { Log.Write("ERROR at PutSceneFmt2.Directory.Delete : {0}", ex.Message); }
            progress.SetValue(1f);
            if (lastException != null)
                throw lastException;
            return Result.Succeed;
        }

        /// <summary>
        /// Same as the overload below, with no file name suffix.
        /// </summary>
        private static FileStream _PutSceneFmt2_nextFile(bool compressed, FileStream currentFileStream, String fileNamePrefix, String blobName, List<BlobDef> blobs, ref int blobIndex, out String fileName, byte[] buff)
        {
            return _PutSceneFmt2_nextFile(compressed, currentFileStream, fileNamePrefix, blobName, string.Empty, blobs, ref blobIndex, out fileName, buff);
        }

        /// <summary>
        /// Finalizes the open blob, which must be the last entry in blobs. An empty blob is dropped
        /// along with its file. A Package blob is deflated in place and records the hash of its
        /// uncompressed bytes and the ratio. A File blob records the hash of its bytes and a ratio
        /// of 1. A null blobName then returns null. Otherwise it adds a BlobDef named
        /// blobName+index, for example "texs" with index 0 gives "texs0" and leaves index at 1.
        /// </summary>
        private static FileStream _PutSceneFmt2_nextFile(bool compressed, FileStream currentFileStream, String fileNamePrefix, String blobName, String fileNameSuffix, List<BlobDef> blobs, ref int blobIndex, out String blobNameN, byte[] buff)
        {
            if (currentFileStream != null)                              //is not first file
            {
                bool empty = currentFileStream.Position == 0;
                currentFileStream.Close();

                //remote file info
                var remoteBlobData = blobs[blobs.Count - 1];             //obtain current blob
                if (empty)
                {
                    blobs.RemoveAt(blobs.Count - 1);
                    try
                    {
                        // BlobDef.path excludes the suffix, so the suffix is appended again to
                        // find the file on disk.
                        File.Delete(fileNamePrefix + remoteBlobData.path + fileNameSuffix);
                    }
                    catch
                    {
                    }
                }
                else if (remoteBlobData.format == BlobDef.Format.Package)
                {
                    //deflate file
                    ulong hash_del;
                    float ratio_del;
                    _PutSceneFmt2_deflate(fileNamePrefix, remoteBlobData.path, fileNameSuffix, buff, out hash_del, out ratio_del);
                    remoteBlobData.hash = hash_del;
                    remoteBlobData.CompressedRatio = ratio_del;
                }
                else
                {
                    remoteBlobData.hash = Hash.file(0, fileNamePrefix + remoteBlobData.path + fileNameSuffix, -1, buff);
                    remoteBlobData.CompressedRatio = 1.0f;
                }
            }

            if (blobName == null)
            {
                blobNameN = null;
                return null;
            }

            String currentFileName = blobName + (blobIndex++);
            // Records the path without the prefix or suffix, since that relative name is what
            // other code uses to find the blob later.
            BlobDef currentBlobData = new BlobDef { path = currentFileName, format = compressed ? BlobDef.Format.Package : BlobDef.Format.File };
            blobs.Add(currentBlobData);
            String filePath = fileNamePrefix + currentFileName + fileNameSuffix;

            blobNameN = currentFileName;

            return File.Create(filePath);
        }

        /// <summary>
        /// Streams the source into a "_tmp_" file through a deflater while hashing the uncompressed
        /// bytes chunk by chunk from a seed of 0. It then replaces the source with the compressed
        /// file. The ratio is source length over deflater output length, for example 1000 bytes
        /// into 250 gives 4.0.
        /// </summary>
        private static void _PutSceneFmt2_deflate(String fileNamePrefix, String blobName, String fileNameSuffix, byte[] buff, out ulong hash, out float ratio)
        {
            String currentFileNameDeflate = blobName + "_tmp_";

            hash = 0;
            ratio = 0;
            using (var itemFile_Source = File.Create(fileNamePrefix + currentFileNameDeflate + fileNameSuffix))
            {
                using (var outputStream = new DeflaterOutputStream(itemFile_Source))
                {
                    using (var currentFileSource = File.OpenRead(fileNamePrefix + blobName + fileNameSuffix))
                    {
                        while (true)
                        {
                            int numRead = currentFileSource.Read(buff, 0, buff.Length);
                            if (numRead <= 0) break;
                            hash = Hash.encode(hash, buff, numRead);
                            outputStream.Write(buff, 0, numRead);
                        }
                        ratio = 1.0f * currentFileSource.Length / outputStream.Length;
                    }
                }
            }
            File.Delete(fileNamePrefix + blobName + fileNameSuffix);
            File.Move(fileNamePrefix + currentFileNameDeflate + fileNameSuffix, fileNamePrefix + blobName + fileNameSuffix);
        }

        /// <summary>
        /// Copies st.lenght bytes starting at st.offset of the source blob entry to the current end
        /// of `to`, then repoints st at the new offset and blob index. For example, with `to` at
        /// 5000 and length 20000, it writes 16384 then 3616 bytes and sets offset to 5000. A zero
        /// length writes nothing but still repoints.
        /// </summary>
        private static void _PutSceneFmt2_entryCopy(Storage storage, StorageDef st, Stream to, byte[] buff, int blob_index)
        {
            long newFilePosition = to.Position;

            // Resolves the source blob through the storage's own descriptor and the old
            // blob_index, which is why st is updated only after the copy.
            String blobPath = storage.sceneDef.blobs[st.blob_index].path;
            long offset = st.offset;
            long remaining = st.lenght;

            using (var inStream = storage.OpenEntry(blobPath))
            {
                inStream.Position = offset;

                while (remaining > 0)
                {
                    int unitSize = buff.Length;
                    if (unitSize > remaining)
                        unitSize = (int)remaining;

                    int rb = inStream.Read(buff, 0, unitSize);
                    // A short read is treated as a truncated entry and aborts the copy.
                    if (rb != unitSize)
                        throw new IOException();

                    to.Write(buff, 0, unitSize);
                    remaining -= unitSize;
                }
            }

            st.offset = newFilePosition;
            st.blob_index = blob_index;
        }
        /// <summary>
        /// Repacks the local scene into files under folder+projectName, the same way PutSceneFmt2
        /// does, with ".zip" appended to every file name. It skips the dxt and pvrtc sets and
        /// uploads nothing. The descriptor ends up deflated as "scene.zip". Texture and lightmap
        /// blobs are written uncompressed despite the extension.
        /// </summary>
        internal static Result ExportSceneToWebFolder(ralveto.Project project, string projectName, string folder)
        {
            //read scene xml;

            FolderStorage fst = vim.FolderStorage.Open(project.ProjectPath, "scene");
            //zip

            string output = folder + projectName;

            // The stems match PutSceneFmt2, so blob paths in the exported descriptor, such as
            // items0, are the file names without the prefix and extension.
            string blobNameItems = "items";
            string blobNameTexs = "texs";
            string blobNameLights = "lights";

            string extName = ".zip";
            long maxFileSize = 1024 * 1024 * 32;

            var srcSceneDef = fst.sceneDef;

            var sceneDef_Destination = new List<BlobDef>();

            byte[] buff = new byte[16 * 1024];
            FileStream fs = null;
            try
            {
                String currentFileName;
                int currentBlobIndex = 0;
                // Each blob file is created as output + name + ".zip", for example output +
                // "items0.zip", while the BlobDef keeps only "items0".
                fs = _PutSceneFmt2_nextFile(true, null, output, blobNameItems, extName, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                //save scene info
                var meshes = srcSceneDef.meshes;
                //mesh lod
                foreach (var item in meshes)
                {
                    var lods = item.lods;
                    if (lods != null)
                    {
                        foreach (var lod in lods)
                        {
                            _PutSceneFmt2_entryCopy(fst, lod.storage, fs, buff, sceneDef_Destination.Count - 1);
                        }
                    }
                    if (fs.Position > maxFileSize)
                    {
                        fs = _PutSceneFmt2_nextFile(true, fs, output, blobNameItems, extName, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                    }
                }
                //tree_objects
                if (srcSceneDef.tree_objects != null)
                {
                    _PutSceneFmt2_entryCopy(fst, srcSceneDef.tree_objects.storage, fs, buff, sceneDef_Destination.Count - 1);
                    if (fs.Position > maxFileSize)
                    {
                        fs = _PutSceneFmt2_nextFile(true, fs, output, blobNameItems, extName, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                    }
                }

                //colliders
                var colliders = srcSceneDef.colliders;
                foreach (var item in colliders)
                {
                    _PutSceneFmt2_entryCopy(fst, item.storage, fs, buff, sceneDef_Destination.Count - 1);
                    if (fs.Position > maxFileSize)
                    {
                        fs = _PutSceneFmt2_nextFile(true, fs, output, blobNameItems, extName, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                    }
                }

                //colliders_tree
                if (srcSceneDef.tree_colliders != null)
                {
                    _PutSceneFmt2_entryCopy(fst, srcSceneDef.tree_colliders.storage, fs, buff, sceneDef_Destination.Count - 1);
                    if (fs.Position > maxFileSize)
                    {
                        fs = _PutSceneFmt2_nextFile(true, fs, output, blobNameItems, extName, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                    }
                }

                //descript
                var descript = srcSceneDef.objectsDescrip;
                foreach (var item in descript)
                {
                    _PutSceneFmt2_entryCopy(fst, item.storage, fs, buff, sceneDef_Destination.Count - 1);
                    if (fs.Position > maxFileSize)
                    {
                        fs = _PutSceneFmt2_nextFile(true, fs, output, blobNameItems, extName, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                    }
                }
                // Closes and deflates the last item blob, so the texture blobs start from a new
                // file.
                fs = _PutSceneFmt2_nextFile(true, fs, output, null, extName, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);

                //save textures
                currentBlobIndex = 0;
                fs = _PutSceneFmt2_nextFile(false, null, output, blobNameTexs, extName, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                var texs = srcSceneDef.textures;
                foreach (var item in texs)
                {
                    _PutSceneFmt2_entryCopy(fst, item.storage, fs, buff, sceneDef_Destination.Count - 1);
                    if (fs.Position > maxFileSize)
                    {
                        fs = _PutSceneFmt2_nextFile(false, fs, output, blobNameTexs, extName, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                    }
                }
                fs = _PutSceneFmt2_nextFile(false, fs, output, null, extName, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);

                //save light maps
                currentBlobIndex = 0;
                fs = _PutSceneFmt2_nextFile(false, null, output, blobNameLights, extName, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                var lightMaps = srcSceneDef.lightMaps;
                foreach (var item in lightMaps)
                {
                    _PutSceneFmt2_entryCopy(fst, item.storage, fs, buff, sceneDef_Destination.Count - 1);
                    if (fs.Position > maxFileSize)
                    {
                        fs = _PutSceneFmt2_nextFile(false, fs, output, blobNameLights, extName, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);
                    }
                }
                fs = _PutSceneFmt2_nextFile(false, fs, output, null, extName, sceneDef_Destination, ref currentBlobIndex, out currentFileName, buff);

                //save scene
                srcSceneDef.blobs = sceneDef_Destination;

                using (FileStream fstemp = File.Create(output + "scene" + extName))
                {
                    SceneDef.Serialize(fstemp, srcSceneDef);
                }

                ulong sceneHash;
                float sceneRatio;
                // The hash and ratio are computed but not used by this export.
                _PutSceneFmt2_deflate(output, "scene", extName, buff, out sceneHash, out sceneRatio);
            }
            catch
            {
                // Closes whichever blob file was open when the failure happened, then rethrows.
                // Files already written stay in the folder.
                try { fs.Close(); }
                catch { }

                throw;
            }

            return Result.Succeed;
        }
    }

}
