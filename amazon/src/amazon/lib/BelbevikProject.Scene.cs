/*
 * Uploads and downloads the parts of a scene between the local ZIP project storage and cloud
 * storage. PutScene walks the change flags in a Changes record. It starts scene.vimed on a
 * delegate thread through BeginPutSingleItem, uploads sky, watermark and settings on the calling
 * thread through PutSingleItem, and sends viewer data through PutSceneFmt2. It then waits for
 * vimed, records CRCs in Params and deletes the temp files gathered in one shared list.
 * GetScene_1_5 downloads changed items into a temp directory and writes them into the ZIP, while
 * GetScene uses vimTable hashes to choose between a full and an incremental chunk load for the
 * older format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using LitJson;

using MindTouch.IO;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using amazon.lib;
using ralveto;
using System.Diagnostics;
using Amazon.Util;

namespace amazon.lib
{
    internal partial class BelbevikProject : Project
    {
        /// <summary>
        /// Runs on a delegate thread started by BeginPutSingleItem. The outcome is reported only
        /// through res, since every path returns true. The item is compressed unless it is the
        /// settings entry, then spooled to a temp file and uploaded. EndUploadFile blocks this
        /// worker thread, not the caller, until the upload finishes.
        /// </summary>
        internal bool PutSingleItem2(string filename, Stream stream, string sRevision, BelbevikProgressArgs progress, ref Result res, ref List<string> tmpFileNames)
        {
            // Progress is split 30% for compression and 70% for upload. The settings entry is
            // never compressed, so it never advances the 30% share.
            float progressScale = 0.3f;
            float progressScale2 = 1.0f - progressScale;
            string progressStr = "upload";

            Stopwatch sw = Stopwatch.StartNew();

            // Only ".vzr/settings" is sent as it is. The same flag goes to getCloudScenePath, and
            // the download side in GetScene_1_5 likewise skips decompression for this item.
            bool isProject = filename == ".vzr/settings";
            Stream stream1 = isProject ? stream : null;
            if (!isProject)
            {
                Log.Write("compressing '{0}'...", filename);
                stream1 = Utils.CompressToChunkedStream(stream, progress.Child(progressScale, "compress", 1));
                Log.Write("..compressing done at '{0}'sec.", sw.ElapsedMilliseconds / 1000);
            }

            // The upload reads from a temp file when possible. If creating or copying the file
            // throws, tmpFile becomes empty and a seekable stream is rewound, because the partial
            // copy has moved its position; the stream is then uploaded directly.
            string tmpFile = ZipConstants.GetTempFileName();
            try
            {
                using (FileStream fs = File.Create(tmpFile))
                {
                    StreamUtils.Copy(stream1, fs, new byte[16384]);
                }
            }
            catch { tmpFile = string.Empty; if (stream1.CanSeek) stream1.Position = 0; }

            // This size feeds both ScoreCounter and the HUGE_SIZE check. A non-seekable stream
            // counts as 100 bytes, so it never takes the projectGetAccess path.
            long size = stream1.CanSeek ? stream1.Length : 100;
            if (ScoreCounter.InitIfNotExist(size, SyncOperation.Commit))
            {
                ScoreCounter.AddTotal(size);
            }

            IAsyncResult ar;
            BelbevikProgressArgs progress2 = progress.Child( progressScale2, progressStr, 1);

            string pathOnCloude = getCloudScenePath(filename, sRevision, isProject);
            if (string.IsNullOrEmpty(tmpFile))
            {
                ar = this.BeginUploadFile(pathOnCloude, stream1, null, null, progress2);
            }
            else
            {
                ar = this.BeginUploadFile(pathOnCloude, tmpFile, null, null, progress2);
                // The temp file path joins the shared list, which PutScene deletes only after
                // every upload, including this one, has been awaited.
                tmpFileNames.Add(tmpFile);
            }

            res = EndUploadFile(ar);
            // Over 104857600 bytes (100 MiB), a projectGetAccess request is made after the upload,
            // and its result replaces a successful upload result in res. Smaller items report the
            // upload result.
            if (size > HUGE_SIZE)
            {
                Result accessRes;
                JsonData data = Web.Request(Web.Methods.projectGetAccess, out accessRes, Web.PROJECT_ID_TAG, Params.bucketName);
                if (res == Result.Ok)
                {
                    res = accessRes;
                }
            }
            return true;
        }

        /// <summary>
        /// Extracts the entry and its CRC, then starts PutSingleItem2 through BeginInvoke. It
        /// returns false with ar null when the entry cannot be extracted. With delegate
        /// BeginInvoke, the ref values written by the worker reach the caller's variables only
        /// through EndInvoke on the same delegate type, which PutScene does.
        /// </summary>
        internal bool BeginPutSingleItem(string filename, out long crc, string sRevision, BelbevikProgressArgs progress,
            out IAsyncResult ar, ref Result res, ref List<string> tmpFileNames)
        {
            ar = null;
            DateTime modified;
            // The open stream is handed to the delegate, which compresses and uploads it after
            // this method has returned.
            Stream stream = ExtractFileToChunkedStream(filename, out modified, out crc, false);
            if (stream == null)
                return false;

            // The delegate type must match PutSingleItem2's signature, including both ref
            // parameters, for BeginInvoke and EndInvoke to marshal res and tmpFileNames.
            BeginPutSingleItem2Delegate method = PutSingleItem2;
            ar = method.BeginInvoke(filename, stream, sRevision, progress, ref res, ref tmpFileNames, null, null);
            return true;
        }

        /// <summary>
        /// Synchronous counterpart of PutSingleItem2: the upload is awaited and res reports its
        /// result. Over 100 MiB a projectGetAccess request follows and its result replaces a
        /// successful upload result.
        /// </summary>
        internal bool PutSingleItem(string filename, out long crc, string sRevision,  BelbevikProgressArgs progress,
            out IAsyncResult ar, ref Result res, ref List<string> tmpFileNames)
        {
            DateTime modified;
            // The using block disposes the extracted stream only after the upload below has been
            // awaited. This matters for settings, where stream1 is the same stream being uploaded.
            using (Stream stream = ExtractFileToChunkedStream(filename, out modified, out crc, false))
            {
                if (stream != null )
                {

                    float progressScale = 0.3f;
                    float progressScale2 = 1.0f - progressScale;
                    string progressStr = "upload";

                    Stopwatch sw = Stopwatch.StartNew();

                    // Same rule as PutSingleItem2: only the settings entry skips compression.
                    bool isProject = filename == ".vzr/settings";
                    Stream stream1 = isProject ? stream : null;
                    if (!isProject)
                    {
                        Log.Write("compressing '{0}'...", filename);
                        stream1 = Utils.CompressToChunkedStream(stream, progress.Child(progressScale, "compress", 1));
                        Log.Write("..compressing done at '{0}'sec.", sw.ElapsedMilliseconds / 1000);
                    }

                    // Same temp-file spooling as PutSingleItem2: on failure, the upload falls back
                    // to the rewound stream and no temp path is recorded.
                    string tmpFile = ZipConstants.GetTempFileName();
                    try
                    {
                        using (FileStream fs = File.Create(tmpFile))
                        {
                            StreamUtils.Copy(stream1, fs, new byte[16384]);
                        }
                    }
                    catch { tmpFile = string.Empty; if (stream1.CanSeek) stream1.Position = 0; }

                    // A non-seekable stream counts as 100 bytes here too, which keeps it below
                    // HUGE_SIZE.
                    long size = stream1.CanSeek ? stream1.Length : 100;
                    if (ScoreCounter.InitIfNotExist(size, SyncOperation.Commit))
                    {
                        ScoreCounter.AddTotal(size);
                    }

                    BelbevikProgressArgs progress2 = progress.Child(progressScale2, progressStr, 1);

                    string pathOnCloude = getCloudScenePath(filename, sRevision, isProject);
                    if (string.IsNullOrEmpty(tmpFile))
                    {
                        ar = this.BeginUploadFile(pathOnCloude, stream1, null, null, progress2);
                    }
                    else
                    {
                        ar = this.BeginUploadFile(pathOnCloude, tmpFile, null, null, progress2);
                        tmpFileNames.Add(tmpFile);
                    }

                    // Every item is awaited here, so its result is known before PutScene stores
                    // its CRC and deletes the temp files.
                    if (size > HUGE_SIZE)
                    {
                        res = EndUploadFile(ar);
                        Result accessRes;
                        JsonData data = Web.Request(Web.Methods.projectGetAccess, out accessRes, Web.PROJECT_ID_TAG, Params.bucketName);
                        if (res == Result.Ok)
                        {
                            res = accessRes;
                        }

                    }
                    else
                    {
                        res = EndUploadFile(ar);
                    }
                    return true;
                }
            }
            // Reached only when the entry could not be extracted. crc holds whatever
            // ExtractFileToChunkedStream wrote.
            ar = null;
            return false;
        }
        /// <summary>
        /// Uploads every item flagged in changes1 under revision's string and returns the combined
        /// result. The Vimed flag is always cleared. Sky, Watermark and Settings flags are cleared
        /// only when their entry is missing. Viewer is cleared, then set again only after a
        /// successful viewer upload.
        /// </summary>
        internal Result PutScene(ref Changes changes1, DateTime vimDate, int revision, string remoreRevisionStr, BelbevikProgressArgs progress)
        {
            using (ralveto.Utils.LogStopwatch LogStopwatch0 = new ralveto.Utils.LogStopwatch("PutScene"))
            {
                List<string> tmpFileNames = new List<string>();
                RevisionControl.ErrorMessage = string.Empty;
                // res starts as Cancel. When nothing is uploaded, the method returns Cancel and
                // progress is not forced to 1.
                Result res = Result.Cancel;
                // The shares add up to 1.0: vimed 0.4, viewer 0.4, sky 0.05, watermark 0.05,
                // settings 0 and screenshot 0.1. When no viewer change is flagged, vimed takes 0.9
                // instead.
                float vimedScale = 0.4f;
                float viewerScale = 0.4f;
                float skyScale = 0.05f;
                float watermarkScale = 0.05f;
                float settingsScale = 0.0f;
                if ((changes1.flags & SceneChangedFlags.Viewer) == 0)
                {
                    vimedScale = 0.9f;
                }

                string newRevision = revision.ToString();
                IAsyncResult arVimed = null, arSky = null, arWm = null, arSettings = null;

                // vimed is the only asynchronous upload. It overlaps the sky, watermark, settings
                // and viewer uploads below, and its result is collected by EndInvoke further down.
                if ((changes1.flags & SceneChangedFlags.Vimed) != 0)
                {
                    long tmpcrc;
                    // When no upload starts because the entry is missing, the extracted CRC is
                    // kept only if changes1.vimedCRC is still zero. After a started upload, tmpcrc
                    // is discarded, and Params.vimedCRC later takes changes1.vimedCRC as it
                    // stands.
                    if (!BeginPutSingleItem("scene.vimed", out tmpcrc, newRevision, progress.Child(vimedScale, "uploadVimedScene", 1), out arVimed, ref res, ref tmpFileNames))
                    {
                        if (changes1.vimedCRC == 0)
                        {
                            changes1.vimedCRC = tmpcrc;
                        }
                    };
                    changes1.flags &= ~SceneChangedFlags.Vimed;
                }

                if ((changes1.flags & SceneChangedFlags.Sky) != 0)
                {
                    // The sky CRC goes straight into changes1.skyCRC. Each synchronous call
                    // overwrites res, so the last item uploaded sets res until vimed is awaited.
                    if (!PutSingleItem(".sky/panorama", out changes1.skyCRC, newRevision, progress.Child(skyScale, "uploadSky", 1), out arSky, ref res, ref tmpFileNames))
                    {
                        changes1.flags &= ~SceneChangedFlags.Sky;
                    }
                }

                if ((changes1.flags & SceneChangedFlags.Watermark) != 0)
                {
                    if (!PutSingleItem("watermark", out changes1.watermarkCRC, newRevision, progress.Child(watermarkScale, "uploadWatermark", 1), out arWm, ref res, ref tmpFileNames))
                    {
                        changes1.flags &= ~SceneChangedFlags.Watermark;
                    }
                }

                if ((changes1.flags & SceneChangedFlags.Settings) != 0)
                {
                    if (!PutSingleItem(".vzr/settings", out changes1.settingsCRC, newRevision, progress.Child(settingsScale, "uploadSettings", 1), out arSettings, ref res, ref tmpFileNames))
                    {
                        changes1.flags &= ~SceneChangedFlags.Settings;
                    }
                }
                if ((changes1.flags & SceneChangedFlags.Viewer) != 0)
                {
                    changes1.flags &= ~SceneChangedFlags.Viewer;
                    if (IsEntryExist(".scene/viewer/scene"))
                    {
                        if ((changes1.flags & SceneChangedFlags.Vimed) == 0)
                        {
                            viewerScale = 0.9f;
                        }

                        // The remote viewer revision is passed only when a remote header exists
                        // and Params.viewerRevision is not negative. For example, 7 gives "7",
                        // while -1 or no header gives null.
                        string viewerRevision = S3Sample.RemoteHeader != null ? (Params.viewerRevision >= 0 ? Params.viewerRevision.ToString() : null) : null;
                        Result viewerRes = PutSceneFmt2(getCloudScenePath("viewer", string.Empty, false), viewerRevision, newRevision, progress.Child(viewerScale, "uploadViewerScene"));

                        // Ok takes over res. Cancel leaves res and the cleared flag as they are.
                        // Any other result is returned at once, without the steps below.
                        if (viewerRes == Result.Ok)
                        {
                            res = viewerRes;
                            changes1.flags |= SceneChangedFlags.Viewer; // we don't need to wait for "viewer".
                        }
                        else if (viewerRes != Result.Cancel)
                        {
                            return viewerRes;
                        }
                    }
                }

                // The AsyncResult cast recovers the delegate so EndInvoke can be called. EndInvoke
                // writes the worker's res back, so a vimed result replaces whatever the
                // synchronous uploads left. For example, a failed sky upload followed by a
                // successful vimed upload yields Ok.
                if (arVimed != null)
                {
                    System.Runtime.Remoting.Messaging.AsyncResult ar = (System.Runtime.Remoting.Messaging.AsyncResult)arVimed; // wait for vimed. It is really important.
                    BeginPutSingleItem2Delegate del = (BeginPutSingleItem2Delegate)ar.AsyncDelegate;
                    Log.Write("Waiting for vimed...");
                    del.EndInvoke(ref res, ref tmpFileNames, arVimed);
                    Log.Write("...vimed uploaded");
                }

                // The screenshot is uploaded only when the final result is Ok, and it fills the
                // remaining 0.1 of progress.
                if (res == Result.Ok)
                {
                    string projectName = this.GetSceneName();
                    putSceneScreenshot(projectName, newRevision, true);
                    progress.Increment(0.1f);
                }

                S3Sample.FinishAsyncWriteTasks();
                // CRCs move into Params for each item whose upload started, whatever res is. For
                // the synchronous items, a non-null ar means extraction succeeded.
                if (arVimed != null)
                {
                    Params.vimedCRC = changes1.vimedCRC;
                }
                if (arSky != null)
                {
                    Params.skyCRC = changes1.skyCRC;
                }
                if (arWm != null)
                {
                    Params.watermarkCRC = changes1.watermarkCRC;
                }
                if (arSettings != null)
                {
                    Params.settingsCRC = changes1.settingsCRC;
                }

                // Temp files are deleted only here, after every upload has finished reading them.
                // Errors on delete are ignored.
                foreach (string tmpFile in tmpFileNames)
                {
                    try
                    {
                        File.Delete(tmpFile);
                    }
                    catch { }
                }
                if (res != Result.Cancel)
                {
                    progress.SetValue(1.0f);
                }

                LogStopwatch0.ExtInfo = res.ToString();
                return res;
            }
        }

        /// <summary>
        /// Handed to S3Sample.S3_DB.getProjectFunc by GetScene before chunks are loaded.
        /// </summary>
        internal BelbevikProject getProject()
        {
            return this;
        }
        /// <summary>
        /// Downloads the changed parts of a 1.5-format scene. Replace and ReplaceLocalCopy return
        /// Cancel immediately. vimed is fetched from the newest revision that exists, and viewer is
        /// loaded while a small vimed download is still running. vimed is then written only when
        /// its content CRC differs from the stored entry. Sky, watermark and settings follow
        /// through getItem, and the returned value is res2.
        /// </summary>
        internal Result GetScene_1_5(RevisionDesc revDesc, BelbevikProgressArgs progress, UpdateMode updateMode = UpdateMode.Normal, int sceneRevision = -1)
        {
            if (updateMode == UpdateMode.Replace || updateMode == UpdateMode.ReplaceLocalCopy)
            {
                return Result.Cancel;
            }
            IAsyncResult arScreenshot = null;
            GetScreenshotFunc ss = (string vimName, BelbevikProgressArgs progressScrn) =>
            {
                GetScreenshotFunc s = getScreenShot;
                return s(vimName, null);
            };

            bool viewerChanged, vimedChanged, skyChanged, wmChanged, settingsChanged;
            // Checkout and RevertToRevision fetch every item that has a remote revision (>= 0),
            // and settings always. Otherwise an item is fetched only when the remote revision is
            // newer: for example, remote sky 5 against Params 4 is fetched, while 5 against 5 is
            // not.
            if (updateMode == UpdateMode.Checkout || updateMode == UpdateMode.RevertToRevision)
            {
                viewerChanged = revDesc.viewerRevision >= 0;
                vimedChanged = revDesc.vimedRevision >= 0;
                skyChanged = revDesc.skyRevision >= 0;
                wmChanged = revDesc.watermarkRevision >= 0;
                settingsChanged = true;
            }
            else
            {
                viewerChanged = revDesc.viewerRevision > Params.viewerRevision;
                vimedChanged = revDesc.vimedRevision > Params.vimedRevision;
                skyChanged = revDesc.skyRevision > Params.skyRevision;
                wmChanged = revDesc.watermarkRevision > Params.watermarkRevision;
                settingsChanged = revDesc.settingsRevision > Params.settingsRevision;
            }
            // Without an available Windows or Mac editor, sky and watermark are skipped. vimed is
            // then fetched whenever a remote revision exists and the ZIP already has scene.vimed,
            // overriding the comparison above.
            bool hasEditor = (UnityHelper.Runtime == Runtime.WindowsEditor || UnityHelper.Runtime == Runtime.MacOSEditor) && RevisionControl.IsEditorAvalable();

            if (!hasEditor)
            {
                vimedChanged = revDesc.vimedRevision >= 0 && IsEntryExist("scene.vimed");
                skyChanged = false;
                wmChanged = false;
            }
           
            IAsyncResult arVimed = null;
            // Every download lands in this directory, which is removed with its contents near the
            // end.
            string tmpDir = ZipConstants.CreateTempDirectory();
            string vimedTmpFile = tmpDir + "scene.vimed";
            Result res = Result.Cancel, res2 = Result.Cancel;

            // When only one of vimed and viewer changes, that one's 0.4 share is doubled below to
            // 0.8.
            float vimedScale = 0.4f, viewerScale = 0.4f, skyScale = 0.05f, wmScale = 0.05f, settingsScale = 0.0f;


            // Downloads one item under the given revision, or an empty revision string when it is
            // negative. If the download cannot start or does not return Ok, it returns silently
            // and Params is left untouched. Otherwise it runs successCallback, decompresses the
            // file unless isProject is set, and replaces the ZIP entry.
            UpdateProjItemDelegate getItem = (itemName, isProject, progressName, revision, progressScale, successCallback) =>
            {
                string strRevision = revision >= 0 ? revision.ToString() : string.Empty;

                string tmpFile = tmpDir + itemName;
                IAsyncResult ar = BeginDownloadFile(getCloudScenePath(itemName, strRevision, isProject), tmpFile, null, null, progress.Child(progressScale, progressName, 1));
                if (ar == null) return;

                if (EndDownloadFile(ar) != Result.Ok) return;
                // Params is updated as soon as the download succeeds, before the ZIP entry is
                // rewritten.
                successCallback();

                if (!IsOpened)
                {
                    this.CreateZIPStorage(this.ProjectPath);
                }
                using (FileStream fs = File.OpenRead(tmpFile))
                {
                    Stream stream;

                    if (!isProject)
                    {
                        stream = Utils.Decompress2ChunkedStream(fs, new byte[32768]);
                    }
                    else
                    {
                        stream = fs;
                    }
                    this.TryBeginUpdate();
                    this.ReplaceFileInZIP(itemName, stream);
                }
            };
            // Searches downward from the wanted revision for the first object that exists. For
            // example, with vimedRevision 3, if revision 3 is missing but 2 exists, revision 2's
            // path is used. The second argument to GetObjectInfo is true for every revision above
            // 0.
            if (vimedChanged)
            {
                if (!viewerChanged) vimedScale *= 2;
                S3Sample.MiscFileInfo info = null;
                string path = null;
                int revId = revDesc.vimedRevision;
                for (; revId >= 0; revId--)
                {
                    string strRevision = revId.ToString();
                    bool isFirstRev = (revId > 0);
                    path = getCloudScenePath("scene.vimed", strRevision, false);
                    info = S3Sample.GetObjectInfo(path, isFirstRev);
                    if (info != null) break;
                }
                if (info != null)
                {
                    long size = info.size;
                    ScoreCounter.Init(size, updateMode == UpdateMode.Checkout ? SyncOperation.Update : SyncOperation.Commit);
                    arVimed = BeginDownloadFile(path, vimedTmpFile, null, null, progress.Child(vimedScale, "loadVimedScene", 1));
                    // Above HUGE_SIZE, the download is awaited here: res takes its result, arVimed
                    // is cleared, and the projectGetAccess result goes to res2. Below it, arVimed
                    // stays pending and res stays Cancel.
                    if (info.size > HUGE_SIZE)
                    {
                        res = EndDownloadFile(arVimed);
                        arVimed = null;
                        JsonData data = Web.Request(Web.Methods.projectGetAccess, out res2, Web.PROJECT_ID_TAG, Params.bucketName);
                    }
                }
            }

            // For RevertToRevision, the revisions and CRCs recorded in Params come from the remote
            // header, while the downloads still use revDesc's revision numbers.
            RevisionDesc targetRevDesc = (updateMode == UpdateMode.RevertToRevision) ? S3Sample.RemoteHeader.revision.desc : revDesc;

            if (viewerChanged)
            {
                if (!vimedChanged) viewerScale *= 2;
                // Runs while a small vimed download may still be in flight. Params.viewerRevision
                // advances on Ok or Cancel, and res2 is overwritten by the viewer result.
                res2 = GetSceneFmt2(getCloudScenePath("viewer", string.Empty, false), revDesc.viewerRevision.ToString(), progress.Child(viewerScale, "loadViewerScene", 1), updateMode);
                if (res2 == Result.Ok || res2 == Result.Cancel)
                {
                    Params.viewerRevision = targetRevDesc.viewerRevision;
                }
            }

            // Entered after a huge download that returned Ok, or with a small download still
            // pending. In the huge case, res2 is set to Ok, replacing the projectGetAccess result.
            if (res == Result.Ok || arVimed != null)
            {
                res2 = arVimed != null ? EndDownloadFile(arVimed) : Result.Ok;
                if (res2 == Result.Ok)
                {
                    if (!IsOpened)
                    {
                        this.CreateZIPStorage(this.ProjectPath);
                    }
                    Params.vimedRevision = targetRevDesc.vimedRevision;
                    Params.vimedCRC = targetRevDesc.vimedCRC;
                    using (FileStream fs = File.OpenRead(vimedTmpFile))
                    {
                        Stream stream = Utils.Decompress2ChunkedStream(fs, new byte[32678]);
                        // A CRC32 of the decompressed content is compared with the stored entry's
                        // CRC. When they match, nothing is written and res2 becomes Cancel, which
                        // also skips the screenshots. Params has already been updated either way.
                        ICSharpCode.SharpZipLib.Checksums.Crc32 crc = new ICSharpCode.SharpZipLib.Checksums.Crc32();
                        Project.UpdateCRC(ref crc, stream);
                        long crc0 = 0;
                        if (GetEntryCrc("scene.vimed", out crc0) && crc0 == crc.Value)
                        {
                            res2 = Result.Cancel;
                        }
                        else
                        {
                            this.TryBeginUpdate();
                            this.ReplaceFileInZIP("scene.vimed", stream);
                        }
                    }
                }
            }

            // Sky, watermark and settings are fetched one after another, and their outcomes do not
            // change res2.
            if (skyChanged)
            {
                getItem(".sky/panorama", false, "loadSky", revDesc.skyRevision, skyScale, () =>
                {
                    Params.skyRevision = targetRevDesc.skyRevision;
                    Params.skyCRC = targetRevDesc.skyCRC;
                });
            }
            if (wmChanged)
            {
                getItem("watermark", false, "loadWatermark", revDesc.watermarkRevision, wmScale, () =>
                {
                    Params.watermarkRevision = targetRevDesc.watermarkRevision;
                    Params.watermarkCRC = targetRevDesc.watermarkCRC;
                });
            }

            if (settingsChanged)
            {
                getItem(".vzr/settings", true, "loadSettings", revDesc.settingsRevision, settingsScale, () =>
                {
                    Params.settingsRevision = targetRevDesc.settingsRevision;
                    Params.settingsCRC = targetRevDesc.settingsCRC;
                });
            }

            try 
            {
                Directory.Delete(tmpDir, true);
            }
            catch { }
            // At this point res2 holds the vimed outcome when the vimed block ran, otherwise the
            // viewer result, and otherwise Cancel. Screenshots are saved as "scene" plus each
            // suffix with a .jpg extension.
            if (res2 == Result.Ok)
            {
                string projectName = "scene";
                GetScreenshotFunc s = getScreenShot;
                ScreenshotInfo[] screenshots = s(projectName, null);

                foreach (ScreenshotInfo screenshot in screenshots)
                {
                    if (screenshot.stream != null)
                    {
                        this.saveItem(ralveto.Utils.ChangeExtension(projectName + screenshot.suffix, ".jpg"), screenshot.stream, null, false);
                    }
                }
                if (arScreenshot != null)
                {
                    ScreenshotInfo[] screenshots2 = ss.EndInvoke(arScreenshot);
                    foreach (ScreenshotInfo screenshot in screenshots2)
                    {
                        if (screenshot.stream != null)
                        {
                            this.ReplaceFileInZIP(ralveto.Utils.ChangeExtension(projectName + screenshot.suffix, ".jpg"), screenshot.stream);
                        }
                    }
                }
            }
            // Progress is set to 1 whatever the result.
            progress.SetValue(1.0f);
            return res2;
        }
        /// <summary>
        /// Loads an older-format scene and throws if the project is 1.5. It fetches the remote
        /// vimTable hash and compares it with the stored copy to choose between a full update from
        /// that copy and an incremental load of changed chunks. It then loads the chunks and writes
        /// the .vim entry.
        /// </summary>
        internal Result GetScene(Scene2 scene, string vimName, DateTime sceneDate, BelbevikProgressArgs progress, UpdateMode updateMode = UpdateMode.Normal, int sceneRevision = -1, int localRevision=0)
        {
            IAsyncResult arScreenshot = null;

            GetScreenshotFunc ss = (vimName2, progress2) =>
            {
                GetScreenshotFunc s = getScreenShot;
                return s(vimName2, null);
            };

            bool isFmt2 = this.IsFormat_1_5();
            if (isFmt2)
            {
                throw new ApplicationException("calling project.GetScene for 1.5");
            }

            string localString = null;
            ulong? localHash = null;
            bool needFullUpdate = false;
            DateTime targetDate = sceneDate;
            ulong remoteHash = 1;

            string localTable = null;
            string remoteUrl = vimName + "/vimTable";
            Result res = getRemoteVimTableHash(remoteUrl, sceneRevision, out remoteHash);
            if (res != Result.Ok)
            {
                return res;
            }

            long vimTableSize;
            DateTime date = DateTime.Now;
            // Checkout and Replace skip the stored copy by treating the load as Failed, which
            // leaves needFullUpdate false and sends them down the incremental path.
            res = updateMode == UpdateMode.Checkout || updateMode == UpdateMode.Replace
                ? Result.Failed
                : LoadVimTableRemoteCopy(vimName, out localString, out localHash, out vimTableSize, out date);
            // A full update happens only when the stored copy loads, the revisions match, and the
            // hashes are equal and non-null. The scene must also be either not loaded, or loaded
            // with a serialization that differs and a sceneDate earlier than the stored date;
            // otherwise Cancel is returned.
            if (res == Result.Ok)
            {
                if (sceneRevision == localRevision)
                {
                    if (remoteHash == localHash && localHash != null)
                    {
                        if (scene.IsLoaded)
                        {
                            if (sceneDate >= date) return Result.Cancel; // no update
                            string localData2 = Belbevik.Serialize(scene);
                            if (string.Compare(localData2, localString) == 0)
                            {
                                return Result.Cancel; // no update
                            }
                            needFullUpdate = true;
                            Log.Write1("Difference between local copy and local file!");
                        }
                        else // first time - no file
                        {
                            Log.Write1("No local '{0}.vim' file.", vimName);
                            needFullUpdate = true;
                        }
                    }
                }
            }
            Belbevik.SetWriteChunksAsId(true);
            // The current scene, serialized with chunk ids, is used below to find changes made
            // locally against the stored copy.
            string localTable2 = Belbevik.Serialize(scene);
            string sRevision = sceneRevision.ToString(CultureInfo.InvariantCulture);
            if (needFullUpdate)
            {
                char[] trimChar = {' ', '\n', '\0'}; // Need to trim end because of checkout: no diff between local & remote always because of "\n\0"
                // On this path the stored copy itself becomes the table passed to LoadChunks, and
                // no remote table is requested.
                localTable = localString.TrimEnd(trimChar);
                scene.categoryChanges = null;
            }
            else
            {
                ulong hashTable;
                // When the stored copy belongs to another revision, the remote hash for that
                // revision is fetched. NotFound is tolerated, and with Checkout the scene
                // revision's hash is reused instead.
                if (localRevision != sceneRevision && updateMode != UpdateMode.Checkout)
                {
                    res = getRemoteVimTableHash(remoteUrl, localRevision, out hashTable);
                    if (res != Result.Ok && res != Result.NotFound)
                    {
                        return res;
                    }
                }
                else
                {
                    hashTable = remoteHash;
                }
                // If the stored copy does not match the remote table for its revision, it is
                // dropped and localRevision is reset to 0 before getRemoteVimTable is called.
                if (hashTable != localHash || localHash == null)
                {
                    localString = null;
                    localRevision = 0;
                    localHash = null;
                }
                localTable = getRemoteVimTable(remoteUrl, sceneRevision, localRevision, ref localString, progress.Child(0.1f));
                if (localHash != null)
                {
                    // Two diffs are taken: the stored table against the remote one fills
                    // categoryChanges, and the stored table against the current scene fills
                    // categoryLocallyChanges.
                    Belbevik.GetChangedChunks(localString, localTable, false, out scene.categoryChanges);
                    Belbevik.GetChangedChunks(localString, localTable2, false, out scene.categoryLocallyChanges);
                }
                else
                {
                    scene.categoryChanges = null; // get full vim
                }
                
                // Screenshots are fetched only when no local changes were recorded. With UseAsync
                // they start here and are collected after the chunks load; otherwise they are
                // saved now.
                if (scene.categoryLocallyChanges == null)
                {
                    if (S3Sample.UseAsync)
                    {
                        arScreenshot = ss.BeginInvoke(vimName, null, null, null);
                    }
                    else
                    {
                        GetScreenshotFunc s = getScreenShot;
                        ScreenshotInfo[] screenshots = s(vimName, null);
                        foreach (ScreenshotInfo screenshot in screenshots)
                        {
                            if (screenshot.stream != null)
                            {
                                this.saveItem(ralveto.Utils.ChangeExtension(vimName + screenshot.suffix, ".jpg"), screenshot.stream, null, false);
                            }
                        }
                    }
                }
            }
            // The table step accounts for 0.1 of progress and chunk loading for 0.8.
            progress.SetValue(0.1f);

            if (updateMode != UpdateMode.ReplaceLocalCopy)
            {
                // getProjectFunc is set before LoadChunks. The last argument is false for Checkout
                // and Replace.
                S3Sample.S3_DB.getProjectFunc = getProject;
                scene.LoadChunks(sceneRevision, localTable, progress.Child(0.8f, "loadchunks"), updateMode != UpdateMode.Checkout && updateMode != UpdateMode.Replace);
            }
            // Only the incremental path stores the new table, UTF-8 encoded and compressed, under
            // vimName with the unadjusted targetDate.
            if (!needFullUpdate)
            {
                this.SaveItem(vimName, Utils.Compress(System.Text.Encoding.UTF8.GetBytes(localTable)), FileType.Misc, targetDate );
            }

            bool needVim = true;

            // ReplaceLocalCopy skips both the chunk load above and the .vim write here.
            if (needVim && updateMode != UpdateMode.ReplaceLocalCopy)
            {
                if (arScreenshot != null)
                {
                    ScreenshotInfo[] screenshots2 = ss.EndInvoke(arScreenshot);
                    foreach (ScreenshotInfo screenshot in screenshots2)
                    {
                        if (screenshot.stream != null)
                        {
                            this.ReplaceFileInZIP(ralveto.Utils.ChangeExtension(vimName + screenshot.suffix, ".jpg"), screenshot.stream);
                        }
                    }
                }

                string vimname2 = ralveto.Utils.ChangeExtension(vimName, ".vim");
                scene.FixChunksId();
                Belbevik.SetWriteChunksAsId(true);
                localTable2 = Belbevik.Serialize(scene);
                // If the scene re-serialized after FixChunksId differs from the loaded table, the
                // .vim gets a date one second later. For example, a table saved at 10:00:00 pairs
                // with a .vim dated 10:00:01.
                if (string.Compare(localTable2, localTable) != 0)
                {
                    targetDate = targetDate.AddSeconds(1);
                }
                // The entry is written through a callback that serializes the scene straight into
                // the ZIP entry stream.
                this.ReplaceFileInZIP(vimname2, null, targetDate, true, (Stream s) =>
                {
                    Log.Write("Saving scene...");
                    System.Diagnostics.Stopwatch sw = Stopwatch.StartNew();
                    Serializer.Write(scene, s, true);
                    Log.Write("...saving scene done in {0} ms", sw.ElapsedMilliseconds);
                });
            }
            return Result.Ok;
        }

        /// <summary>
        /// Reads the .vim entry into a new Scene2 and returns null when LoadFromStream reports an
        /// error message. A missing entry yields an empty scene, with date as GetFileStream set it.
        /// </summary>
        public Scene2 LoadScene(string vimName, ref DateTime date, BelbevikProgressArgs progress)
        {
            Scene2 scene = new Scene2(this);

            using (Stream stream = GetFileStream(ralveto.Utils.ChangeExtension(vimName, ".vim"), out date))
            {
                if (stream != null)
                {
                    RevisionControl.ErrorMessage = scene.LoadFromStream(stream, progress);
                    if (!string.IsNullOrEmpty( RevisionControl.ErrorMessage))
                    {
                        return null;
                    }
                }
            }
            VimTable vimTable = null;
            scene.CollectChunks(vimTable);
            return scene;
        }

        /// <summary>
        /// Reloads chunks from the stored vimTable copy at the remote header's revision number. The
        /// .vim entry is rewritten only when LoadChunks reports a change. Ok is returned whenever
        /// the stored copy loaded, whether or not the entry was rewritten.
        /// </summary>
        Result RevertScene(Scene2 scene, string vimName, BelbevikProgressArgs progress)
        {
            string localString = null;
            ulong? localHash = null;

            long vimTableSize;
            DateTime date = DateTime.Now;
            Result res = LoadVimTableRemoteCopy(vimName, out localString, out localHash, out vimTableSize, out date);
            if (res != Result.Ok)
            {
                return res;
            }
            Belbevik.SetWriteChunksAsId(true);
            string localTable = localString;
            bool localTableUpdated = scene.LoadChunks(S3Sample.RemoteHeader.revision.number, localTable, progress.Child(1.0f, "loadchunks"), false);
            if (localTableUpdated)
            {
                MemoryStream ms = new MemoryStream();
                scene.FixChunksId();
                Serializer.Write(scene, ms, false);
                Belbevik.SetWriteChunksAsId(true);
                string localTable2 = Belbevik.Serialize(scene);

                if (!this.ReplaceFileInZIP(vimName + ".vim", ms, date, true))
                {
                    ms.Dispose();
                    Log.Write("{0} : scene not replaced", vimName);
                }
            }
            return Result.Ok;
        }
    }
}
