/*
 * Sends crash and error reports, then later collects the feedback the server attaches to them. It
 * also downloads the cached content of a CAD item, lists revisions off the calling thread, and
 * implements the web side of the misc-files API for tracks, sheets and viewpoints. ErrorReport
 * posts a report; when the server returns an id, AddCrashreportRequest appends it to a JSON file
 * under the common application data folder. CheckCrashreportAnswer reads that file, asks the
 * server about every stored id, and rewrites or deletes it. Callbacks bound for UI code are mostly
 * queued through MainThreadActions. Track and sheet listings come from an S3 object listing, where
 * thumbnails are matched by file name to their companion objects and given presigned links.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using System.Threading;
using ralveto;
using static ralveto.Project;
using vim;
using ralveto.db;
using LitJson;
using amazon.lib.Notifier;
using Aliyun.OSS;
using Amazon.Util;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        /// <summary>
        /// Per-instance send bookkeeping plus static helpers that all work on one request-id file.
        /// Only AddCrashreportRequest takes crashreportRequestLock for its read-modify-write of
        /// that file.
        /// </summary>
        public class CrashInfo
        {
            public Nullable<DateTime> lastReportSendTime = null;
            public int lastSendedEditorPos = 0;
            public int lastSendedJournalLine = 0;

            public bool SendEditorLog { get; set; }

            /// <summary>
            /// Every call gives the same path: a crash_req.txt file in a HostApp.AppName folder
            /// under the common application data folder. Both the writer (AddCrashreportRequest)
            /// and the reader (CheckCrashreportAnswer) of crash request ids depend on this single
            /// location.
            /// </summary>
            public static string GetCrashReportReqFileName()
            {
                string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                return Path.Combine(Path.Combine(commonAppData, HostApp.AppName), "crash_req.txt");
            }

            /// <summary>
            /// Taken only by AddCrashreportRequest, so concurrent report callbacks cannot
            /// interleave their reads and writes of the request file.
            /// </summary>
            static object crashreportRequestLock = new object();

            /// <summary>
            /// Returns null when there is nothing to check: an enterprise host, no request file, no
            /// ids key, or a failed batch request. Returns an empty string for an empty file or
            /// when no entry had feedback. Otherwise it returns every non-empty feedback text, one
            /// per line. Ids still waiting for feedback stay in the file for the next call.
            /// </summary>
            public static string CheckCrashreportAnswer()
            {
                if (HostApp.IsEnterprise)
                {
                    return null;
                }

                string answer = null;

                // The delegate runs under the name CheckCrashreportAnswer. answer is assigned only
                // on the two success paths inside it, so every early return except the empty-file
                // one leaves it null.
                RevisionControl.Try(delegate()
                {
                    string reqFile = GetCrashReportReqFileName();
                    if (!File.Exists(reqFile)) return Result.ok;

                    JsonData requestIDs;
                    JsonData responce = null;
                    using (var reqStream = new StreamReader(reqFile))
                    {
                        var st = reqStream.ReadToEnd();

                        // An empty file yields an empty answer rather than null, and the file is
                        // left in place untouched.
                        if (st.Length == 0)
                        {
                            answer = string.Empty;
                            return Result.ok;
                        }


                        // The file holds an object such as {"ids":[12,57]}. The whole ids array is
                        // sent as one JSON string in a single batch request, and a non-ok result
                        // is returned before the response is read.
                        var json = JsonMapper.ToObject(st);
                        if (json.TryGetValue("ids", out requestIDs))
                        {
                            Result res;
                            responce = Web.Request(Web.Methods.statisticsCrashFeedbackBatch, out res, "ids", requestIDs.ToJson());

                            if (res != Result.ok) return res;
                        }
                        else
                            return Result.ok;
                    }

                    var newRequestIDs = new JsonData();
                    var sb = new StringBuilder();

                    // An entry with a non-empty feedback string counts as answered: its text is
                    // collected and its id is not kept. Any other entry keeps its id, unless its
                    // created value parses and lies more than 14 days before now. For example,
                    // created 20 days ago drops the id, created 3 days ago keeps it, and a missing
                    // or unparseable created always keeps it.
                    foreach (JsonData entry in responce)
                    {

                        string fb;
                        if (entry.TryGetValue("feedback", out fb) && !string.IsNullOrEmpty(fb))
                        {
                            sb.AppendLine(fb);
                        }
                        else
                        {
                            string createdS;
                            DateTime created;
                            if (
                                entry.TryGetValue("created", out createdS) && DateTime.TryParse(createdS, out created)
                                )
                            {
                                // The parsed created value is subtracted from DateTime.UtcNow with
                                // no conversion, so the 14-day cutoff is measured against UTC.
                                var now = DateTime.UtcNow;
                                var lastPendingTime = now - created;

                                if (lastPendingTime.TotalDays > 14)
                                {
                                    continue;
                                }
                            }

                            JsonData id;
                            if (entry.TryGetValue("id", out id))
                            {
                                // Ids are stored back as ints, the same form AddCrashreportRequest
                                // writes, so both writers keep the array uniform.
                                newRequestIDs.Add((int)id);
                            }
                        }
                    }

                    // если считаны не все запросы, то перезаписываем файл, для следующей попытки
                    if (!newRequestIDs.IsArray || requestIDs.Count != newRequestIDs.Count || newRequestIDs.Count == 0)
                    {
                        // Reached when the kept ids are fewer than the stored ones, or none are
                        // kept. A JsonData never given an element is not an array, which is why
                        // IsArray is tested. Kept ids are written back as {"ids":[...]}. If
                        // serialization gives an empty string, the file is deleted instead. Write
                        // errors are swallowed so the collected feedback is still returned. When
                        // every stored id is still pending, the file is left as it was.
                        try
                        {
                            JsonData json = new JsonData();
                            if (newRequestIDs.IsArray && newRequestIDs.Count > 0)
                            {
                                json["ids"] = newRequestIDs;
                            }
                            var str = json.ToJson();
                            if (str.Length > 0)
                            {
                                using (StreamWriter wrStream = new StreamWriter(reqFile))
                                {
                                    wrStream.Write(str);
                                    wrStream.Close();
                                }
                            }
                            else if (File.Exists(reqFile))
                            {
                                File.Delete(reqFile);
                            }
                        }
                        catch { }
                    }

                    // Feedback texts are joined with line breaks, so a response with no feedback
                    // at all gives string.Empty, not null.
                    answer = sb.ToString();
                    return Result.ok;
                }, "CheckCrashreportAnswer");

                return answer;
            }

            /// <summary>
            /// Appends a numeric report id to the ids array in the request file, creating the file
            /// if it does not exist. Other keys already in the file survive because the parsed
            /// object is written back whole. Write errors are swallowed, so a failed save simply
            /// loses that id.
            /// </summary>
            static void AddCrashreportRequest(string sID)
            {
                lock (crashreportRequestLock)
                {
                    JsonData json;
                    JsonData requestIDs = null;
                    string reqFile = GetCrashReportReqFileName();
                    if (File.Exists(reqFile))
                    {
                        using (StreamReader rdStream = new StreamReader(reqFile))
                        {
                            string st = rdStream.ReadToEnd();
                            json = JsonMapper.ToObject(st);
                            json.TryGetValue("ids", out requestIDs);
                        }
                    }
                    else
                    {
                        json = new JsonData();
                    }

                    if (requestIDs == null)
                    {
                        requestIDs = new JsonData();
                    }

                    int id;
                    // For example, "57" turns {"ids":[12]} into {"ids":[12,57]}. A non-numeric sID
                    // adds nothing, but the file is still rewritten. Duplicates are not filtered,
                    // so an id added twice is asked about twice.
                    if (int.TryParse(sID, out id))
                    {
                        requestIDs.Add(id);
                    }

                    try
                    {
                        using (StreamWriter wrStream = new StreamWriter(reqFile))
                        {
                            json["ids"] = requestIDs;
                            wrStream.Write(json.ToJson());
                            wrStream.Close();
                        }
                    }
                    catch { }
                }
            }

            /// <summary>
            /// Posts the subject, optional session id and body without waiting. The returned
            /// ResultInfo only tells whether the request could be started. The report id arrives
            /// later in the callback, which records it for CheckCrashreportAnswer.
            /// RevisionControl.ErrorMessage is restored to its value on entry, so anything the send
            /// path stores there is discarded.
            /// </summary>
            public static ResultInfo ErrorReport(string subject, string body)
            {
                string fullDump = RevisionControl.ErrorMessage;
                ResultInfo ret;
                try
                {
                    var list = new List<string>();
                    // Parameters go as a flat name/value list in alternating order. The log field
                    // is always sent with the same fixed placeholder text.
                    list.Add("subject"); list.Add(subject);
                    if (!string.IsNullOrEmpty(amazon.lib.v2.RevisionControl.SessionId))
                    {
                        list.Add("session_id"); list.Add(amazon.lib.v2.RevisionControl.SessionId);
                    }
                    list.Add("dump"); list.Add(body);
                    list.Add("log"); list.Add("empty string");
                    // The callback acts only when the response JSON carries an id. That id is read
                    // as a string and parsed to an int by AddCrashreportRequest.
                    Web.RequestAsync(Web.Methods.errorReport,
                        (ResultInfo resInfo, JsonData jData, bool CompletedSynchronously) =>
                        {
                            string sID;
                            if ((jData != null) && jData.TryGetValue("id", out sID))
                            {
                                AddCrashreportRequest(sID);
                            }
                        },
                        list.ToArray());
                    ret = ResultInfo.Ok;
                }
                catch (Exception exc)
                {
                    // Only exceptions thrown while building or starting the request become ErrorC
                    // here. Errors that reach the callback later are not reflected in the returned
                    // value.
                    ret = new ResultInfo(Result.ErrorC, exc.Message);
                }
                ErrorMessage = fullDump;
                return ret;
            }
        }

        /// <summary>
        /// Exception type that also implements the AWS SDK's IUserCancelException interface and
        /// declares no members of its own.
        /// </summary>
        public class UserCancelException : Exception, AWSSDKUtils.IUserCancelException
        {
        }

        /// <summary>
        /// Downloads the property, user property and body content of a CAD item. Calls answer with
        /// AlreadyExists when every non-empty path is already cached locally, and with ErrorD when
        /// the project is not a BelbevikProject. With onlyComputeSize set it reports the total size
        /// through progress and downloads nothing.
        /// </summary>
        public static void Prj4_RequestEditorCad(ralveto.Project.Cad cad, int timeout, Action<ResultInfo> answer, ralveto.ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, bool onlyComputeSize = false)
        {
            // проверка, что всё есть в локальном кеше - не нужно выполнять операции с сервером
            {
                // A null content, or one whose responce has no location, is skipped in both
                // passes. So a cad whose contents all lack a location counts as fully cached and
                // answers AlreadyExists.
                ralveto.Project.Content[] list = { cad.property, cad.user_property, cad.body };
                bool isLocaExist = true;
                foreach (var it in list)
                {
                    if (it == null) continue;
                    var location = it.responce;
                    if (location.location != null)
                    {
                        int nPathes = it.Pathes();
                        for (int pathcount = 0; pathcount < nPathes; ++pathcount)
                        {
                            // Empty path slots are ignored. The first non-empty slot missing from
                            // the local cache ends the scan and forces the download path.
                            if (!it.IsEmpty(pathcount) && !it.IsLocalExistByIndex(pathcount))
                            {
                                isLocaExist = false;
                                break;
                            }
                        }

                        if (!isLocaExist) break;
                    }
                }

                if (isLocaExist)
                {
                    // answer runs synchronously on the calling thread here, whereas the download
                    // path queues it to the main thread.
                    answer(new ResultInfo(Result.AlreadyExists));
                    return;
                }
            }

            var belbevikProj = cad.project as BelbevikProject;
            if (belbevikProj != null)
            {
                var lst = new List<RequestContentItem>();
                long total_size = 0;

                {
                    // This pass does not consult IsLocalExistByIndex: every non-empty path with a
                    // non-empty local path becomes a request item, even in a partially cached cad.
                    ralveto.Project.Content[] list = { cad.property, cad.user_property, cad.body };
                    foreach (var it in list)
                    {
                        if (it == null) continue;
                        var location = it.responce;
                        if (location.location != null)
                        {
                            int nPathes = it.Pathes();
                            for (int pathcount = 0; pathcount < nPathes; ++pathcount)
                            {
                                if (it.IsEmpty(pathcount)) continue;
                                var local = it.FullLocalPathByIndex(pathcount);
                                if (string.IsNullOrEmpty(local)) continue;
                                var item = new RequestContentItem
                                {
                                    cloudPath = it.CloudPathByIndex(pathcount),
                                    localPath = local,
                                    location = it.GetLocation(pathcount)
                                };
                                if (item.location.cloud_size == 0) Log.Write("Achtung!! {0} : cloud_size is 0 [{1}]", it, it.LocalPathByIndex(pathcount));
                                // The size prefers cloud_size and falls back to size when
                                // cloud_size is 0. For example, one item with cloud_size 1000 and
                                // another with cloud_size 0 and size 400 total 1400, and the
                                // second is also logged.
                                total_size += item.location.cloud_size != 0 ? item.location.cloud_size : item.location.size;
                                lst.Add(item);
                            }
                        }
                    }
                }

                // When only sizing, the total goes out as the third setOperation argument and
                // answer is called synchronously. No ProgressAsync is created and RequestContent
                // is never called.
                if (onlyComputeSize)
                {
                    if (progress != null)
                    {
                        progress.setOperation(0, 0, total_size);
                    }
                    answer(new ResultInfo(Result.ok));
                    return;
                }

                // Relays each update to the caller's progress object. The bytes done come from
                // GetOperation, the total is the precomputed total_size rather than the callee's
                // count, and the fraction and status text pass through unchanged.
                var progressAsyncRec = new ralveto.ProgressAsync(
                    (prs) =>
                    {
                        if (progress != null)
                        {
                            long op_b, op_c;
                            prs.GetOperation(out op_b, out op_c);
                            string op_s;
                            float op_p = prs.Get(out op_s);
                            progress.setOperation(0, op_b, total_size);
                            progress.set(op_p, op_s);
                        }
                    }
                ,false);


                // The completion is queued with MainThreadActions, so answer runs on the main
                // thread whatever thread RequestContent finishes on.
                belbevikProj.RequestContent(lst, timeout, (res) =>
                        {
                            MainThreadActions.Add(() => answer(res));
                        }, progressAsyncRec, numAttemps, priority);
            }
            else
            {
                // Any project other than a BelbevikProject gets ErrorD synchronously, even though
                // the cache check above already ran.
                answer(new ResultInfo(Result.ErrorD, "Prj4_RequestEditorCad : Belbevik project expected" ));
            }
        }

        /// <summary>
        /// Resets ScoreCounter on Dispose, so a using block resets it on every exit path, including
        /// exceptions.
        /// </summary>
        private class ResetScoreCounter : IDisposable
        {
            public void Dispose()
            {
                ScoreCounter.Reset();
            }

        }

        /// <summary>
        /// Orders paths by the names ProjectFile.ExtractName gives for them, using the
        /// culture-sensitive string.Compare. Two paths whose extracted names are equal compare as
        /// equal whatever their folders.
        /// </summary>
        internal class VimItemCompare : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                return string.Compare(ProjectFile.ExtractName(x), ProjectFile.ExtractName(y));
            }
        }

        /// <summary>
        /// Fetches a bucket's revision list on a thread-pool worker and delivers it through answer,
        /// queued to the main thread by default. A null answer makes the call fire-and-forget.
        /// </summary>
        public static void Prj4_RequestListRevisions(
            string bucketName
            , Action<ResultInfo, List<Prj4_Revision>> answer
            , bool answerInMainThread = true)
        {
            // Wraps answer so the success and exception paths share the same null check and the
            // same choice of thread.
            Action<ResultInfo, List<Prj4_Revision>> ans = (ResultInfo res, List<Prj4_Revision> list) =>
            {
                if (answer != null)
                {
                    if (answerInMainThread)
                    {
                        vim.MainThreadActions.Add(() =>
                        {
                            answer(res, list);
                        });
                    }
                    else
                    {
                        answer(res, list);
                    }
                }
            };

            ThreadPool.QueueUserWorkItem(delegate(object _state)
            {
                try
                {
                    ResultInfo ri;
                    List<Prj4_Revision> lstVimItems = Prj4_GetListRevisions(bucketName, out ri);
                    ans(ri, lstVimItems);
                }
                catch (Exception exc)
                {
                    // The exception is kept inside the ResultInfo and the list is null, so callers
                    // must check the result before using the list.
                    ans(new ResultInfo(Result.ErrorD, null, exc), null);
                }
            });
        }

        static void tc(ProgressAsyncInterface prs)
        {
        }

        /// <summary>
        /// Only the App and Player runtimes set the cancel flag; every other runtime leaves
        /// BelbevikProgressArgs.Canceled untouched.
        /// </summary>
        static void setCanceled()
        {
            if (HostApp.runtime == HostApp.Runtime.App || HostApp.runtime == HostApp.Runtime.Player)
            {
                BelbevikProgressArgs.Canceled = true;
            }
        }
        static void resetScoreCounter()
        {
            ScoreCounter.Reset();
        }
        private class RequestCheckState
        {
            public UserInfo user;
        }

        /// <summary>
        /// Plain data holder with public fields; any field not assigned keeps the CLR default, null
        /// for strings and false for booleans.
        /// </summary>
        public class UserDataInfo
        {
            public string email;
            public string firstname;
            public string lastname;
            public string avatar;
            public bool receiveemails;
            public bool is_employee;
            public bool pending;
        }

        public partial class MiscFilesWeb : MiscFilesAPI.Web
        {
            /// <summary>
            /// Downloads url to outputFileName and reports a Result through answer. A null or empty
            /// url answers invalidParams synchronously; every other outcome is queued to the main
            /// thread. A file URI is read straight from disk through S3Sample.ReadLocalObject. Any
            /// other URL, a string the Uri constructor rejects, or a local read that throws falls
            /// through to Web.DownloadFileTry, which uses a temporary file.
            /// </summary>
            public override void Request_DownloadFile(string url, string outputFileName, Action<Result> answer)
            {
                Result res;
                if (string.IsNullOrEmpty(url))
                {
                    var res_ = Result.invalidParams;
                    if (answer != null) answer(res_);
                    return;
                }

                bool tryMultithreadDownloadFilePart = true;

                if (tryMultithreadDownloadFilePart)
                {

                    NameValueCollection metadata;

                    try
                    {
                        Uri uri = new Uri(url);
                        if (uri.IsFile)
                        {
                            FileInfo fi;
                            Stream stream = S3Sample.ReadLocalObject(null, url, out metadata, out fi);
                            try
                            {
                                // A missing local object becomes invalidParams but is still
                                // answered through the main-thread queue. The finally disposes the
                                // source stream after the answer is queued.
                                res = stream != null ? Result.ok : Result.invalidParams;
                                if (stream != null)
                                {
                                    try
                                    {
                                        string dirName = Path.GetDirectoryName(outputFileName);
                                        // dirCreateLock serialises the existence check and
                                        // CreateDirectory across concurrent downloads into the
                                        // same folder.
                                        lock (dirCreateLock)
                                        {
                                            if (!Directory.Exists(dirName))
                                            {
                                                Directory.CreateDirectory(dirName);
                                            }
                                        }

                                        using (var outStream = File.Create(outputFileName))
                                        {
                                            // Only a compressed metadata value of exactly "1"
                                            // selects decompression. Any other value, or no
                                            // metadata, copies the bytes unchanged in 8 KB chunks.
                                            if (metadata != null && S3Sample.tryGetMetadata(metadata, "compressed") == "1")
                                            {
                                                Utils.Decompress2Stream(stream, null, outStream);
                                            }
                                            else
                                            {
                                                ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(stream, outStream, new byte[8192]);
                                            }

                                        }

                                    }
                                    catch (Exception exc)
                                    {
                                        Log.Write("Request_DownloadFile : Saving failed : {0}", exc.Message);
                                        res = Result.ErrorC;
                                    }
                                }
                                // Returning from inside the try skips the web download. answer
                                // still runs on the main thread even though the copy happened on
                                // the calling thread.
                                if (answer != null) vim.MainThreadActions.Add(() => answer(res));
                                return;
                            }
                            finally
                            {
                                if (stream != null) stream.Dispose();
                            }
                        }
                    }
                    catch { }

                    // The suffix is appended with no dot, so a.png downloads to a.pngtmp in the
                    // same folder, and the later Move stays within one directory.
                    string outputFileNameTmp = outputFileName + "tmp";
                    // Completion handler for DownloadFileTry. On ok, it makes sure the folder
                    // exists, then either decompresses the temp file into outputFileName and
                    // deletes the temp file, or renames the temp file into place. A failure while
                    // saving turns the result into ErrorC carrying the exception message. A
                    // download that did not return ok is passed on unchanged.
                    Action<ResultInfo, NameValueCollection, bool> rm = (res2, metadata2, CompletedSynchronously) =>
                        {

                            if (res2.res == Result.ok)
                            {
                                try
                                {
                                    string dirName = Path.GetDirectoryName(outputFileName);
                                    lock (dirCreateLock)
                                    {
                                        if (!Directory.Exists(dirName))
                                        {
                                            Directory.CreateDirectory(dirName);
                                        }
                                    }

                                    if (metadata2 != null && S3Sample.tryGetMetadata(metadata2, "compressed") == "1")
                                    {
                                        using (FileStream inStream = File.OpenRead(outputFileNameTmp))
                                        {
                                            using (var outStream = File.Create(outputFileName))
                                            {
                                                Utils.Decompress2Stream(inStream, null, outStream);

                                            }
                                        }
                                        try
                                        {
                                            // A temp file left behind after a successful
                                            // decompression does not change the result.
                                            File.Delete(outputFileNameTmp);
                                        }
                                        catch { }
                                    }
                                    else
                                    {
                                        // File.Move throws when outputFileName already exists;
                                        // that lands in the catch below and is reported as ErrorC.
                                        File.Move(outputFileNameTmp, outputFileName);
                                    }

                                }
                                catch (Exception exc)
                                {
                                    Log.Write("Request_DownloadFile : Saving failed : {0}", exc.Message);
                                    res2.res = Result.ErrorC;
                                    res2.info = exc.Message;
                                }
                            }
                            if (answer != null) vim.MainThreadActions.Add(() => answer(res2.res));
                        };


                    Web.DownloadFileTry(url, outputFileNameTmp, rm);
                }
                else
                {
                    MemoryStream ms = new MemoryStream();
                    res = Web.downloadStream(url, ms);
                    if (res == Result.ok)
                    {
                        ms.Position = 0;
                        Log.Write("Request_DownloadFile : writting file {0}", outputFileName);
                        using (FileStream fs = new FileStream(outputFileName, FileMode.Create, FileAccess.Write))
                        {
                            if (ms.CanSeek)
                            {
                                ms.Seek(0, SeekOrigin.Begin);
                            }
                            ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(ms, fs, new byte[56636]);
                        }
                    }
                }
            }

            /// <summary>
            /// Tutova hosts need only Web.LastConnected. Every other host also needs
            /// NetworkBaseClient.Instance to exist and be ready, otherwise the result is
            /// ErrorNetworkBaseError. Any non-ok result logs both states, printing NULL for a
            /// missing client.
            /// </summary>
            public override Result MiscfileOperationEnabled()
            {
                Result res;
                if (vim.HostApp.id == vim.HostApp.Id.Tutova)
                {
                    res = Web.LastConnected ? Result.ok : Result.ErrorLackOfInternet;
                }
                else if (!Web.LastConnected)
                {
                    res = Result.ErrorLackOfInternet;
                }
                else
                {
                    res = NetworkBaseClient.Instance != null && NetworkBaseClient.Instance.IsReady ? Result.ok : Result.ErrorNetworkBaseError;
                }
                if (res != Result.ok)
                {
                    Log.Write("Web.LastConnected : {0}, NetworkBaseClient : {1}", Web.LastConnected, NetworkBaseClient.Instance == null ? "NULL" : NetworkBaseClient.Instance.IsReady.ToString());
                }
                return res;
            }

            /// <summary>
            /// Folder parts of both sides are dropped before comparing, so only the type from
            /// GetTypeFromPath and the bare file name must agree. The first match in list order
            /// wins, and null means no match.
            /// </summary>
            private static S3Sample.MiscFileInfo findKey(FileType t, string name, List<S3Sample.MiscFileInfo> list)
            {
                name = Path.GetFileName(name);
                foreach (var it in list)
                {
                    if (ralveto.Project.GetTypeFromPath(it.name) == t && Path.GetFileName(it.name) == name)
                    {
                        return it;
                    }
                }

                return null;
            }
            /// <summary>
            /// Scans the rows for an exact, case-sensitive name match, then reads duration as int
            /// and preview as string. With no match it returns false with 0 and null. Each row is
            /// indexed directly, so every row scanned must have a name key, and the matching one
            /// must also have duration and preview.
            /// </summary>
            private static bool getTrackInfo(JsonData data, string name, out int dura, out string preview)
            {
                foreach (JsonData dbrow in data)
                {
                    if (dbrow["name"].ToString() == name)
                    {
                        dura = (int)dbrow["duration"];
                        preview = (string)dbrow["preview"];
                        return true;
                    }
                }

                dura = 0; preview = null;
                return false;
            }

            /// <summary>
            /// Builds a track item from a thumbnail object. Its bare file name becomes both Title
            /// and Id, and the thumbnail becomes the preview link. Listed key and wav objects with
            /// the same file name supply the full image and sound links. Duration and first frame
            /// are read from tracksData only when a key object exists; otherwise they stay 0 and
            /// null. Every link is presigned with the argument 120.
            /// </summary>
            private static SMiscFileItem getTrackItem(S3Sample.MiscFileInfo it, JsonData tracksData, List<S3Sample.MiscFileInfo> files_list, SMiscFileOperation op)
            {
                S3Sample.MiscFileInfo key_file = findKey(FileType.fileTrackKey, it.name, files_list);
                S3Sample.MiscFileInfo wave_file = findKey(FileType.fileTrackWav, it.name, files_list);

                int durationSec = 0;
                string firstFrame = null;
                if (key_file != null && null != tracksData)
                {
                    getTrackInfo(tracksData, Path.GetFileName(it.name), out durationSec, out firstFrame);
                }

                return new SMiscFileItem()
                {
                    belbevik_id = -1,
                    Title = Path.GetFileName(it.name),
                    Id = Path.GetFileName(it.name),
                    type = SMiscFileItem.TypeEnum.track,

                    previewImageLink = S3Sample.GetPresignedUrl(it.key, 120),
                    fullImageLink = key_file == null || string.IsNullOrEmpty(key_file.key) ? null : S3Sample.GetPresignedUrl(key_file.key, 120),
                    soundLink = wave_file == null || string.IsNullOrEmpty(wave_file.key) ? null : S3Sample.GetPresignedUrl(wave_file.key, 120),

                    created = it.date,

                    durationSec = durationSec,
                    firstFrame = firstFrame
                };
            }

            /// <summary>
            /// Maps a sheet thumbnail to a sheet item. Removing IMAGE_EXT from its name gives the
            /// sheet object's path, and the bare file name must equal the decimal id of an entry in
            /// sheets, whose GetName becomes the Title. For example, a thumbnail named 42 plus
            /// IMAGE_EXT is kept only if a sheet object named 42 is listed and a sheet with id 42
            /// exists. Otherwise the result is null and the miss is logged.
            /// </summary>
            private static SMiscFileItem getSheetTilesData(S3Sample.MiscFileInfo it, SSheets sheets, List<S3Sample.MiscFileInfo> files_list, SMiscFileOperation op)
            {
                // Replace removes every occurrence of IMAGE_EXT, not just a trailing one.
                var basename = it.name.Replace(SSheet.IMAGE_EXT, string.Empty);

                S3Sample.MiscFileInfo file = findKey(FileType.fileSheet, basename, files_list);

                if (file == null)
                {
                    Log.Write("No sheet for thumb file : {0}", basename);
                    return null;

                }

                string sheetName = Path.GetFileName(basename);
                int id = -1;
                if (sheets != null)
                {
                    foreach (var sh in sheets.sheets)
                    {
                        int intid = sh.id;
                        string strid = intid.ToString();
                        if (strid == sheetName)
                        {
                            sheetName = sh.GetName();
                            id = sh.id;
                            break;
                        }
                    }
                }

                if (id == -1)
                {
                    Log.Write("No sheet data for file : {0}", basename);
                    return null;
                }

                int size = 120;

                return new SMiscFileItem()
                {
                    belbevik_id = -1,
                    Title = sheetName,
                    Id = id.ToString(),
                    type = SMiscFileItem.TypeEnum.sheet,

                    previewImageLink = S3Sample.GetPresignedUrl(it.key, size),
                    fullImageLink = file == null || string.IsNullOrEmpty(file.key) ? null : S3Sample.GetPresignedUrl(file.key, size),

                    created = it.date.ToUniversalTime()
                };
            }

            /// <summary>
            /// Fills op.out_items with one item per thumbnail of op.fileType in the project bucket.
            /// For sheets, it starts reading the sheets description asynchronously before the
            /// listing and joins that read when first needed. The finally waits on any read still
            /// pending, so the method never returns while the callback may still run. For track
            /// keys, it also fetches the server track list and fails with that result if the
            /// request fails.
            /// </summary>
            private static ResultInfo TrackOrSheetsGetChanges(SMiscFileOperation op)
            {
                using (var mainWatch = new ralveto.Utils.LogStopwatch("TrackOrSheetsGetChanges " + op.fileType.ToString()))
                {
                    ResultInfo readSheetsInfo = default(ResultInfo);
                    IAsyncResult sheetsAr = null;
                    System.Threading.ManualResetEvent eventSheet = null;

                    try
                    {
                        using (var fs = new MemoryStream())
                        {

                            if (op.fileType == FileType.fileSheet) //читаем описание листов асинхронно
                            {
                                eventSheet = new System.Threading.ManualResetEvent(false);
                                var sheets_desc_path = ralveto.Project.MakePath(FileType.fileSheet, SSheet.SHEETS_DESC_FILE);
                                // op.sheets is replaced only when the read succeeds. An exception
                                // is recorded in readSheetsInfo. The event is set in every case,
                                // so each wait below ends once the callback has run.
                                sheetsAr = S3Sample.BeginReadingAnObject(sheets_desc_path, fs, string.Empty, null, true, (ar) =>
                                {
                                    try
                                    {
                                        var succ = S3Sample.EndReadingAnObject(sheetsAr);
                                        if (succ)
                                        {
                                            op.sheets = SSheets.Deserialize(fs);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Write("ERROR at MiscFiles.TrackOrSheetsGetChanges : failed loading sheetDesc: {0}", e.Message);
                                        readSheetsInfo = new ResultInfo(Result.ErrorD, e.Message, e);
                                    }
                                    finally
                                    {
                                        eventSheet.Set();
                                    }
                                }, null);

                            }

                            S3Sample.MiscFileInfoHolder data;
                            var basePath = ralveto.Project.MakePath(op.fileType, string.Empty);

                            // Lists the non-empty objects under the folder MakePath gives for this
                            // file type. On failure the listing result is returned, after the
                            // finally has waited for the sheets read.
                            var resInfo = S3Sample.ListingObjectsInProject(op.projectReference.BucketName, out data, S3Sample.ListingObjectsFlags.SkipEmpty, basePath, false);
                            if (resInfo.res != Result.ok)
                            {
                                Log.Write("ERROR at MiscFiles.TrackOrSheetsGetChanges : failed ListingObjects: {0}", resInfo.info);
                                return resInfo;
                            }

                            JsonData tracksData = null;

                            // Only the track-key type asks the server for trackList; its entities
                            // array is later searched by getTrackInfo.
                            if (op.fileType == FileType.fileTrackKey)
                            {
                                tracksData = Web.Request(Web.Methods.trackList, out resInfo, "project_id",
                                    op.projectReference.BucketName);
                                if (resInfo.res == Result.ok)
                                {
                                    tracksData = tracksData["entities"];
                                }
                                else
                                {
                                    Log.Write("MiscFiles.TrackOrSheetsGetChanges.trackList failed : {0}", resInfo);
                                    return new ResultInfo(resInfo.res, "MiscFiles.TrackOrSheetsGetChanges.trackList");
                                }
                            }

                            IDictionary<string, S3Sample.MiscFileInfo> all_list = data.GetList();
                            List<S3Sample.MiscFileInfo> thumbnails_list = new List<S3Sample.MiscFileInfo>();
                            List<S3Sample.MiscFileInfo> others_list = new List<S3Sample.MiscFileInfo>();
                            string sheets_name = ralveto.Project.MakePath(FileType.fileSheet, SSheet.SHEETS_DESC_FILE);
                            Nullable<DateTime> dateSheetsTime = null;

                            // Splits the listing into thumbnails of the requested type and
                            // everything else; companion lookups search only the second list. For
                            // sheets, the first object named exactly like the description path
                            // supplies the listing time, converted to UTC.
                            foreach(var it in all_list)
                            {
                                var it_it = it.Value;
                                var it_name = it_it.name;
                                if (ralveto.Project.IsThumbnailName(it_it.name) && ralveto.Project.GetTypeFromPath(it_it.name) == op.fileType) //миниатюры для текущего типа файлов
                                {
                                    thumbnails_list.Add(it.Value);
                                }
                                else
                                {
                                    others_list.Add(it.Value);
                                }

                                if (op.fileType == FileType.fileSheet && !dateSheetsTime.HasValue && it_it.name == sheets_name)
                                {
                                    dateSheetsTime = it_it.date.ToUniversalTime();
                                }
                            }

                            op.out_items = new System.Collections.Generic.List<SMiscFileItem>(thumbnails_list.Count);

                            foreach (var it in thumbnails_list)
                            {
                                SMiscFileItem item = null;
                                if (op.fileType == FileType.fileTrackKey)
                                {
                                    item = getTrackItem(it, tracksData, others_list, op);
                                }
                                else if (op.fileType == FileType.fileSheet)
                                {
                                    // The first sheet thumbnail blocks until the description read
                                    // finishes. Clearing eventSheet makes later iterations and the
                                    // check after the loop skip the wait.
                                    if (eventSheet != null) //на данный момент ассинхронно читался sheets_desc.js
                                    {
                                        eventSheet.WaitOne();
                                        eventSheet = null;
                                        if (readSheetsInfo.res != Result.ok)
                                        {
                                            return readSheetsInfo;
                                        }
                                    }
                                    item = getSheetTilesData(it, op.sheets, others_list, op);
                                }

                                if (item != null)
                                {
                                    op.out_items.Add(item);
                                }
                            }

                            // Covers the case with no sheet thumbnails, where the loop never
                            // waited for the description read.
                            if (op.fileType == FileType.fileSheet)
                            {
                                if (eventSheet != null) //на данный момент ассинхронно читался sheets_desc.js
                                {
                                    eventSheet.WaitOne();
                                    eventSheet = null;
                                    if (readSheetsInfo.res != Result.ok)
                                    {
                                        return readSheetsInfo;
                                    }
                                }

                                if (op.sheets != null)
                                {
                                    // A description without its own modified time takes the
                                    // description object's listing time, or DateTime's default
                                    // when that object was not listed.
                                    if (op.sheets.dateModifiedUTC == default(DateTime))
                                    {
                                        op.sheets.dateModifiedUTC = dateSheetsTime.GetValueOrDefault();
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (eventSheet != null)
                        {
                            eventSheet.WaitOne();
                            eventSheet = null;
                        }
                    }

                    return ResultInfo.Ok;
                }
            }
        
            /// <summary>
            /// Collects, through addToDeletedList, the S3 keys for the marker's title, asks the
            /// server to remove the track by name, then deletes those keys. Only the S3 delete
            /// result is returned; the result of trackRemoveByName is not part of it.
            /// </summary>
            private ResultInfo deleteTracks(SMiscFileOperation op)
            {
                List<string> list = new List<string>();
                BelbevikProject.addToDeletedList(ralveto.Project.FileType.fileTrackKey, null, op.in_marker.Title, list);
                ResultInfo res;
                Web.Request(Web.Methods.trackRemoveByName, out res, "name", op.in_marker.Title, "project_id",
                    op.projectReference.BucketName);
                return S3Sample.DeleteObjects(list);
            }

            /// <summary>
            /// For the Deleting and ForceDeletingMarker codes, uploads op.sheets as the sheets
            /// description with a fresh UTC modification time. Any other code, or a null op.sheets,
            /// returns Result.none and uploads nothing. The upload is started without waiting, so
            /// ok means only that the write began; the stream is disposed in its completion
            /// callback.
            /// </summary>
            private ResultInfo deleteSheets(SMiscFileOperation op)
            {
                ResultInfo res = new ResultInfo(Result.none);

                if (op.sheets != null)
                {
                    var keys_to_remove = new List<string>();

                    if (op.code == SMiscFileOperation.Code.ForceDeletingMarker)
                    {
                        res.res = Result.ok;
                    }
                    else if (op.code == SMiscFileOperation.Code.Deleting)
                    {
                        res.res = Result.ok;
                    }
                

                    if (res.res == Result.ok)
                    {
                        string sheets_desc_path = ralveto.Project.MakePath(FileType.fileSheet, SSheet.SHEETS_DESC_FILE);

                        MemoryStream stream = new MemoryStream();
                        op.sheets.dateModifiedUTC = DateTime.UtcNow;
                        vim.MiscFilesAPI.Cache.printSheet(op.sheets, "upload sheet desc");
                        SSheets.Serialize(stream, op.sheets);

                        S3Sample.BeginWritingAnObject(sheets_desc_path, stream, null, null, (ar) =>
                        {
                            stream.Dispose();
                        }, null, false);
                    }
                
                }

                return res;
            }

            /// <summary>
            /// Returns the root when it has no children, or when some child's flags differ from the
            /// root's. Returns null when every child shares the root's flags, and then formVPParams
            /// sends no visibility field. For example, root flags 1 with children 1 and 1 gives
            /// null, while children 1 and 0 give the root.
            /// </summary>
            private VisGroup packVisGroup(VisGroup visibilityRoot)
            {
                if (null == visibilityRoot)
                {
                    return null;
                }

                if (visibilityRoot.childs == null || visibilityRoot.childs.Count == 0)
                {
                    return visibilityRoot;
                }

                foreach (var it in visibilityRoot.childs)
                {
                    if (visibilityRoot.flags != it.flags)
                    {
                        return visibilityRoot;
                    }
                }
                return null;
            }

            /// <summary>
            /// Builds a JSON description of the extra viewpoint fields that are set, or returns
            /// null when none of the triggering fields is. owningSourceId is written only alongside
            /// another trigger and never starts a description on its own. sheetPosition counts as
            /// set when its squared length exceeds 1e-8, that is, a length above 1e-4. It is stored
            /// as a JSON string nested inside the description.
            /// </summary>
            private static string formVPExtParams(SViewPoint vp)
            {
                bool nonZeroSheetPos = vp.sheetPosition.LengthSquared() > 0.00000001;
                if (vp.walkMode || vp.itemPosition > 0 || vp.cameraHeight != 0.0f || 
                    !string.IsNullOrEmpty(vp.sheetGuid) || !string.IsNullOrEmpty(vp.sheetViewPortId) || nonZeroSheetPos)
                {
                    JsonData data = new JsonData();
                    if (vp.itemPosition > 0)
                    {
                        data["itemPosition"] = vp.itemPosition;
                    }
                    if (vp.walkMode)
                    {
                        data["walkMode"] = vp.walkMode;
                    }
                    if (vp.cameraHeight != 0.0f)
                    {
                        data["cameraHeight"] = vp.cameraHeight;
                    }

                    if (!string.IsNullOrEmpty(vp.sheetGuid))
                    {
                        data["sheetGuid"] = vp.sheetGuid;
                    }

                    if (nonZeroSheetPos)
                    {
                        data["sheetPosition"] = JsonMapper.ToJson(vp.sheetPosition);
                    }

                    if (!string.IsNullOrEmpty(vp.sheetViewPortId))
                    {
                        data["sheetViewPortId"] = vp.sheetViewPortId;
                    }
                    if (!string.IsNullOrEmpty(vp.owningSourceId))
                    {
                        data["owningSourceId"] = vp.owningSourceId;
                    }


                    return JsonMapper.ToJson(data);
                }
                return null;
            }

            /// <summary>
            /// Builds the request parameters for one viewpoint. The id tag is added only for id
            /// &gt;= 0, so a negative id leaves it out. synchronizable is "true" or "false" in
            /// lower case, the inverse of changedByUser. description, sections and visibility are
            /// added only when present.
            /// </summary>
            private Web.RequestParams formVPParams(SViewPoint vp, int id)
            {
                Web.RequestParams prms = new Web.RequestParams();
                if (id >= 0)
                {
                    prms.Add(Web.VIEWPOINT_ID_TAG, id.ToString());
                }
                prms.Add("name", vp.name);
                prms.Add("type", ((int)vp.viewType).ToString());

                prms.Add("camera", JsonMapper.ToJson(vp.camera));
                prms.Add("uuid", vp.guid);
                prms.Add("synchronizable", (!vp.changedByUser).ToString().ToLower());
                {
                    string desc = formVPExtParams(vp);
                    if (!string.IsNullOrEmpty(desc))
                    {
                        prms.Add("description", desc);
                    }
                }
                if (null != vp.sections)
                {
                    prms.Add("sections", JsonMapper.ToJson(vp.sections));
                }

                VisGroup packedVisibility = packVisGroup(vp.visibilityRoot);
                if (null != packedVisibility)
                {
                    prms.Add("visibility", JsonMapper.ToJson(packedVisibility));
                }

                return prms;
            }

            /// <summary>
            /// Once the accumulated array holds more than maxElems viewpoints, packs all of them
            /// into one VPParams with the given code. It then resets data through the ref so the
            /// caller keeps appending to a fresh array. With maxElems 50, a call that sees 51
            /// elements flushes all 51. Data that is not an array, such as a JsonData never given
            /// an element, is never flushed here.
            /// </summary>
            private void flushVPParams(ref JsonData data, SMiscFileOperation.Code code, List<VPParams> res, int maxElems)
            {
                if (data.IsArray && data.Count > maxElems)
                {
                    Web.RequestParams prms = new Web.RequestParams();
                    prms.Add("viewpoints", JsonMapper.ToJson(data));
                    res.Add(new VPParams()
                        {
                            prms = prms,
                            code = code
                        });
                    data = new JsonData();
                }
            }
        }
    }
}
