/*
 * Reads and writes the objects of projects in one storage bucket, prefixing each key with the
 * current project's id. Process, ProcessExisting and CreateClient open a storage client (Amazon
 * S3, Aliyun or a local folder) and set it as the thread's or the shared current client and
 * bucket. The reading, listing, deletion and writing helpers use that client. Asynchronous writes
 * on the thread pool capture the caller's client and bucket and are registered in asyncWrites, and
 * Process waits for them before it disposes the client. BatchWriter groups such writes and waits
 * for each group.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using LitJson;
using vim;

namespace amazon.lib
{
    /// <summary>
    /// The object storage of projects: one bucket (ProjectsBucket) holds every project under its
    /// id, an object's key being "project id/category/name" (or "project id/name"). A
    /// Process call opens the client of the user (or of the project's local storage path) for
    /// the current project and runs the job with it; the read and write helpers use that client.
    /// </summary>
    public static partial class S3Sample
    {
        /// <summary>
        /// numAttemps bounds the retries of ReadingAnObject and WritingAnObject and is also the
        /// SDK's MaxErrorRetry. UseSSL picks the scheme of "oss" endpoints and of presigned links.
        /// </summary>
        public static class settings
        {
            public static int numAttemps = 3;
            public static bool UseTest = false;
            public static bool useStage = false;
            public static bool UseSSL = true;
            public static int TokenLifeTimeMinutes = 55;
            /// <summary>A region name (us-east-1), a service URL, or an "oss..." endpoint of the Aliyun storage.</summary>
            public static string S3ServiceURL = "us-east-1";
        }

        /// <summary>
        /// Maps read and write rights to ProjectAccess values.
        /// </summary>
        public static class RightLevel
        {
            public const ProjectAccess Read = ProjectAccess.VIEW_ONLY;
            public const ProjectAccess Write = ProjectAccess.EDIT;
        }

        /// <summary>
        /// Flags taken by Process and ProcessExisting; ConnectBoth is the union of the other two.
        /// </summary>
        [Flags]
        public enum ProcessFlags
        {
            ConnectS3 = 1,
            ConnectDB = 2,
            ConnectBoth = ConnectS3 | ConnectDB,
        }

        [Flags]
        public enum ListingObjectsFlags
        {
            None = 0,
            SkipEmpty = 1,
        }

        /// <summary>
        /// Carries the object key as its message and the storage error as its inner exception.
        /// Process rethrows it instead of turning it into a result.
        /// </summary>
        public class GetObjectException : Exception
        {
            public GetObjectException(string key, Exception inner = null) : base(key, inner) { }
        }

        /// <summary>A project of the user's projects list.</summary>
        public class ProjectInfo
        {
            public string name;
            public string bucketName;
            public string author;
            public int revision = -1;
            public int access;
            public bool archived;
            public bool suspended;
            public bool viewerOnly;
            public long size;
            public DateTime date;
            public DateTime created;
            public string previewLink;
            public string smallPreviewLink;
            public string localStorage;

            public ProjectInfo(string bucketName)
            {
                this.bucketName = bucketName;
            }
        }

        /// <summary>An object of a project: its key, its name under the listed folder, size and date.</summary>
        public class MiscFileInfo
        {
            public string key;
            public string name;
            public long size;
            public DateTime date;
        }

        /// <summary>
        /// Objects are keyed by name, so adding a second object with the same name replaces the
        /// first.
        /// </summary>
        public class MiscFileInfoHolder
        {
            readonly Dictionary<string, MiscFileInfo> list = new Dictionary<string, MiscFileInfo>();

            public void Add(MiscFileInfo info) { list[info.name] = info; }
            public IDictionary<string, MiscFileInfo> GetList() { return list; }
        }

        /// <summary>The header of the current project (read by ProcessExisting).</summary>
        public static BelbevikProjectInfo RemoteHeader { get; set; }

        public static bool SyncCanceled { get; set; }

        /// <summary>Writes run on the thread pool (see FinishAsyncWriteTasks).</summary>
        public static bool UseAsync = true;
        /// <summary>Chunks are read from and written to the chunk store (DBClient) instead of JSON objects.</summary>
        public static bool UseS3_DB = true;
        public static bool UseWriteS3_DB = true;

        /// <summary>
        /// Set by each successful ReadingAnObject. It is a plain static shared by all threads, so
        /// with concurrent reads it holds the date of whichever read finished last.
        /// </summary>
        public static DateTime ReadingObjectLastModified { get; private set; }

        /// <summary>
        /// The one storage bucket of all projects; CurrentBucket is instead the project id that
        /// prefixes keys inside it.
        /// </summary>
        static string projectsBucket = "evvirel-projects";
        public static string ProjectsBucket
        {
            get { return projectsBucket; }
            set { projectsBucket = value; }
        }

        /// <summary>
        /// Per-thread client and project id set by Process; the shared pair below is set by
        /// CreateClient and serves threads that have none of their own.
        /// </summary>
        [ThreadStatic] static IAmazonS3 currentClient;
        [ThreadStatic] static string currentBucket;
        static IAmazonS3 sharedClient;
        static string sharedBucket;

        static IAmazonS3 client
        {
            get { return currentClient ?? sharedClient; }
        }

        public static string CurrentBucket
        {
            get { return currentBucket ?? sharedBucket; }
        }

        /// <summary>
        /// Sets both the calling thread's bucket and the shared one, so pool threads without their
        /// own value see it too.
        /// </summary>
        public static void SetCurrentBucket(string bucketName, bool clearHeader)
        {
            currentBucket = bucketName;
            sharedBucket = bucketName;
            if (clearHeader)
                RemoteHeader = null;
        }

        public static AmazonS3Config GetS3Config()
        {
            var config = new AmazonS3Config();
            var url = settings.S3ServiceURL ?? string.Empty;
            if (url.Contains("://"))
                config.ServiceURL = url;
            else if (url.StartsWith("oss", StringComparison.InvariantCultureIgnoreCase))
                config.ServiceURL = (settings.UseSSL ? "https://" : "http://") + url;
            else if (url.Length > 0)
                config.RegionEndpoint = RegionEndpoint.GetBySystemName(url);
            config.MaxErrorRetry = settings.numAttemps;
            return config;
        }

        /// <summary>
        /// A local storage path takes precedence over the user. Without a path, a user lacking
        /// credentials yields null, which callers report as IdentificationFailed.
        /// </summary>
        static IAmazonS3 newClient(User user, string localStoragePath)
        {
            if (!string.IsNullOrEmpty(localStoragePath))
                return new LocalClient(localStoragePath);
            if (user == null || user.Credentials == null)
                return null;
            if (settings.S3ServiceURL.StartsWith("oss", StringComparison.InvariantCultureIgnoreCase))
                return new AliyunClient(user.Credentials, GetS3Config());
            return new AmazonS3Client(user.Credentials, GetS3Config());
        }

        /// <summary>
        /// Opens the client of the user (or of localStoragePath) and runs the job with it. Errors
        /// of the job are returned, not thrown.
        /// </summary>
        internal static ResultInfo Process(User user, Func<ResultInfo> job, string localStoragePath, ProcessFlags flags, string operation)
        {
            // The thread's previous client and bucket are saved so nested Process calls restore
            // the outer ones in finally.
            var prevClient = currentClient;
            var prevBucket = currentBucket;
            try
            {
                using (var c = newClient(user, localStoragePath))
                {
                    if (c == null)
                        return new ResultInfo(Result.IdentificationFailed, "no storage client for " + operation);
                    currentClient = c;
                    // A thread without its own bucket inherits the shared one, for example one set
                    // by SetCurrentBucket or CreateClient.
                    if (currentBucket == null)
                        currentBucket = sharedBucket;
                    if (user != null)
                        AccountDB.AddLogEntry(user.Name, operation);
                    var res = job();
                    // Asynchronous writes hold this client, so they must end before the using
                    // block disposes it.
                    FinishAsyncWriteTasks();
                    return res;
                }
            }
            catch (GetObjectException)
            {
                // A missing object raised by a non-silent read reaches the caller as an exception,
                // unlike other errors.
                throw;
            }
            catch (Exception e)
            {
                Log.Write("S3Sample.{0}: {1}", operation, e.ToString());
                return new ResultInfo(Result.AmazonError, e.Message, e);
            }
            finally
            {
                currentClient = prevClient;
                currentBucket = prevBucket;
            }
        }

        /// <summary>
        /// Like Process, for a project that exists: the job runs on the project's objects, after its
        /// header has been read into RemoteHeader when readHeader is set.
        /// </summary>
        internal static ResultInfo ProcessExisting(User user, BelbevikProject project, Func<ResultInfo> job, ProcessFlags flags, bool readHeader, ralveto.ProgressAsyncInterface progress, string operation)
        {
            // The bucket is read here but assigned inside the job, after Process has set its own
            // fallback, so the project's id wins.
            var bucket = project.Params.bucketName;
            return Process(user, () =>
            {
                currentBucket = bucket;
                if (readHeader)
                {
                    BelbevikProjectInfo header;
                    var res = BelbevikProject.GetHeader(project.GetProjectReference(), out header);
                    // A failed header read is returned as the result and the job is not run.
                    if (!res.IsOk)
                        return res;
                    RemoteHeader = header;
                }
                return job();
            }, project.Params.GetLocalStoragePath(), flags, operation);
        }

        /// <summary>
        /// Keeps the client of the user for the project open (shared by all threads) until the
        /// returned object is disposed.
        /// </summary>
        internal static IDisposable CreateClient(User user, BelbevikProject project, out Result res, bool finishS3TaskOnDispose)
        {
            // Unlike Process, the client goes into the shared statics, so every thread without its
            // own client uses it until disposal. The disposer restores the values saved at
            // creation, so nested clients must be disposed in reverse order.
            var c = newClient(user, project.Params.GetLocalStoragePath());
            if (c == null)
            {
                res = Result.IdentificationFailed;
                return null;
            }
            res = Result.OK;
            var prevClient = sharedClient;
            var prevBucket = sharedBucket;
            sharedClient = c;
            sharedBucket = project.Params.bucketName;
            return new Disposer(() =>
            {
                // Waiting first keeps pending asynchronous writes from using a disposed client.
                if (finishS3TaskOnDispose)
                    FinishAsyncWriteTasks();
                sharedClient = prevClient;
                sharedBucket = prevBucket;
                c.Dispose();
            });
        }

        class Disposer : IDisposable
        {
            Action onDispose;
            public Disposer(Action onDispose) { this.onDispose = onDispose; }
            public void Dispose()
            {
                // Swapping the action out atomically makes Dispose run it at most once, even when
                // called twice or from two threads.
                var a = Interlocked.Exchange(ref onDispose, null);
                if (a != null)
                    a();
            }
        }

        /// <summary>"project id/category/name" of the current project.</summary>
        public static string MakeKey(string name, string category)
        {
            // Example: with CurrentBucket "p1", name "a" and category "chunks" give "p1/chunks/a".
            // With no category the result is "p1/a", and with no current bucket it is "chunks/a".
            var key = string.IsNullOrEmpty(category) ? name : category + "/" + name;
            return string.IsNullOrEmpty(CurrentBucket) ? key : CurrentBucket + "/" + key;
        }

        static NameValueCollection toCollection(MetadataCollection metadata)
        {
            var res = new NameValueCollection();
            foreach (var name in metadata.Keys)
                res[name.StartsWith("x-amz-meta-", StringComparison.OrdinalIgnoreCase) ? name.Substring("x-amz-meta-".Length) : name] = metadata[name];
            return res;
        }

        //metadata given as name, value pairs
        static void setMetadata(PutObjectRequest request, string[] metadata)
        {
            if (metadata == null)
                return;
            // Values are read in pairs. An odd trailing name has no value and is ignored, so
            // {"a","1","b"} adds only a=1.
            for (int i = 0; i + 1 < metadata.Length; i += 2)
                request.Metadata.Add(metadata[i], metadata[i + 1]);
        }

        static bool isNotFound(AmazonS3Exception e)
        {
            return e.StatusCode == System.Net.HttpStatusCode.NotFound;
        }

        //
        // Reading
        //

        /// <summary>
        /// Reads the object into 'stream' (from its start) and its metadata into 'metadata'. A
        /// missing object gives false when silent, else throws GetObjectException.
        /// </summary>
        public static bool ReadingAnObject(string name, Stream stream, string category, NameValueCollection metadata, bool silent = false)
        {
            // Each attempt reads the whole object again. With numAttemps 3 there are up to four
            // tries, but a not-found error stops at once. Errors other than AmazonS3Exception are
            // not caught here.
            var key = MakeKey(name, category);
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (var response = client.GetObject(new GetObjectRequest { BucketName = ProjectsBucket, Key = key }))
                    {
                        // The stream is rewound to where the copy began so the caller can read the
                        // data. A stream that cannot seek is left at its end.
                        long start = stream.CanSeek ? stream.Position : 0;
                        response.ResponseStream.CopyTo(stream);
                        if (stream.CanSeek)
                            stream.Position = start;
                        ReadingObjectLastModified = response.LastModified;
                        if (metadata != null)
                            metadata.Add(toCollection(response.Metadata));
                        return true;
                    }
                }
                catch (AmazonS3Exception e)
                {
                    if (isNotFound(e) || attempt >= settings.numAttemps)
                    {
                        if (silent)
                            return false;
                        throw new GetObjectException(key, e);
                    }
                }
            }
        }

        public static bool ReadingAnObject(string name, out MemoryStream stream)
        {
            stream = new MemoryStream();
            // Reads silently with no category or metadata. On failure the stream is disposed and
            // set to null, so callers only check the result.
            if (ReadingAnObject(name, stream, string.Empty, null, true))
                return true;
            stream.Dispose();
            stream = null;
            return false;
        }

        public static bool CheckReadObject(string name, bool silent, bool withMetadata, string category)
        {
            NameValueCollection metadata;
            DateTime date;
            // MakeKeyName adds only the category; ReadingMetadata adds the project id, so the key
            // is prefixed once.
            return ReadingMetadata(MakeKeyName(name, category), out metadata, out date, silent);
        }

        static string MakeKeyName(string name, string category)
        {
            return string.IsNullOrEmpty(category) ? name : category + "/" + name;
        }

        public static bool ReadingMetadata(string name, out NameValueCollection metadata, bool silent)
        {
            DateTime date;
            return ReadingMetadata(name, out metadata, out date, silent);
        }

        /// <summary>
        /// Unlike ReadingAnObject, there are no retries, and every storage error returns false.
        /// Only errors other than not-found are logged, and only when not silent.
        /// </summary>
        public static bool ReadingMetadata(string name, out NameValueCollection metadata, out DateTime lastModified, bool silent)
        {
            metadata = null;
            lastModified = DateTime.MinValue;
            var key = MakeKey(name, null);
            try
            {
                var response = client.GetObjectMetadata(new GetObjectMetadataRequest { BucketName = ProjectsBucket, Key = key });
                metadata = toCollection(response.Metadata);
                lastModified = response.LastModified;
                return true;
            }
            catch (AmazonS3Exception e)
            {
                if (!silent && !isNotFound(e))
                    Log.Write("ReadingMetadata {0}: {1}", key, e.Message);
                return false;
            }
        }

        public static string tryGetMetadata(NameValueCollection metadata, string name)
        {
            if (metadata == null)
                return null;
            // Falls back to the lower-case name, e.g. "Author" finds a value stored as "author".
            return metadata[name] ?? metadata[name.ToLowerInvariant()];
        }

        public static string GetMetadataValue(NameValueCollection metadata, string name)
        {
            return GetMetadataValue(metadata, name, false, null);
        }

        /// <summary>A value written with MakeUSASCIICompatible is decoded when base64 is set.</summary>
        public static string GetMetadataValue(NameValueCollection metadata, string name, bool base64, string defaultValue)
        {
            // With base64, "title" is looked up as "titleBase64" and decoded from UTF-8. A
            // malformed value makes Convert.FromBase64String throw FormatException. If there is no
            // such entry, the plain "title" value is returned undecoded, and defaultValue is used
            // only when neither exists.
            var value = tryGetMetadata(metadata, name + (base64 ? "Base64" : string.Empty));
            if (value != null && base64)
                return Encoding.UTF8.GetString(Convert.FromBase64String(value));
            value = value ?? tryGetMetadata(metadata, name);
            return value ?? defaultValue;
        }

        /// <summary>Metadata values must be US-ASCII: the text is sent as base64 of its UTF-8 bytes.</summary>
        public static string MakeUSASCIICompatible(string value)
        {
            // Example: "é" is the UTF-8 bytes C3 A9, sent as "w6k=". Null gives an empty string.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        /// <summary>Reads an object given by its file: URL (a local storage object) with its metadata.</summary>
        public static Stream ReadLocalObject(string category, string url, out NameValueCollection metadata, out FileInfo fileInfo)
        {
            var path = new Uri(url).LocalPath;
            fileInfo = new FileInfo(path);
            metadata = null;
            // For a missing file, metadata stays null but fileInfo is still set, so the caller can
            // inspect the path.
            if (!fileInfo.Exists)
                return null;
            metadata = LocalClient.ReadMetadata(path);
            return File.OpenRead(path);
        }

        /// <summary>Size and date of an object given by its key or URL, or null when it is missing.</summary>
        public static MiscFileInfo GetObjectInfo(string keyOrUrl, bool silent, bool inProject = true)
        {
            try
            {
                Uri uri;
                // Only absolute URIs take the file or HTTP branches. A key such as "p1/a" is not
                // absolute and is looked up in the bucket.
                if (Uri.TryCreate(keyOrUrl, UriKind.Absolute, out uri))
                {
                    if (uri.IsFile)
                    {
                        var fi = new FileInfo(uri.LocalPath);
                        return fi.Exists ? new MiscFileInfo { key = keyOrUrl, name = fi.Name, size = fi.Length, date = fi.LastWriteTimeUtc } : null;
                    }
                    // A HEAD request gets the size and date without downloading the body.
                    var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);
                    request.Method = "HEAD";
                    using (var response = (System.Net.HttpWebResponse)request.GetResponse())
                        return new MiscFileInfo { key = keyOrUrl, name = Path.GetFileName(uri.LocalPath), size = response.ContentLength, date = response.LastModified.ToUniversalTime() };
                }
                // With inProject false, the key is used as given, without the project id.
                var key = inProject ? MakeKey(keyOrUrl, null) : keyOrUrl;
                var meta = client.GetObjectMetadata(new GetObjectMetadataRequest { BucketName = ProjectsBucket, Key = key });
                return new MiscFileInfo { key = key, name = Path.GetFileName(key), size = meta.ContentLength, date = meta.LastModified };
            }
            catch (Exception e)
            {
                // Any failure, including not-found, network or parse errors, yields null.
                if (!silent)
                    Log.Write("GetObjectInfo {0}: {1}", keyOrUrl, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Lists the objects of the project 'bucketName' under 'path'; names are relative to it.
        /// </summary>
        public static ResultInfo ListingObjectsInProject(string bucketName, out MiscFileInfoHolder data, ListingObjectsFlags flags, string path, bool recursive)
        {
            data = new MiscFileInfoHolder();
            // Example: bucketName "p1" and path "docs/" give prefix "p1/docs/", and an empty path
            // gives "p1/". Object "p1/docs/a/b.txt" is named "a/b.txt" and is skipped unless
            // recursive.
            var prefix = bucketName + "/" + (string.IsNullOrEmpty(path) ? string.Empty : path.TrimEnd('/') + "/");
            try
            {
                var request = new ListObjectsRequest { BucketName = ProjectsBucket, Prefix = prefix };
                ListObjectsResponse response;
                do
                {
                    response = client.ListObjects(request);
                    foreach (var o in response.S3Objects)
                    {
                        var name = o.Key.Substring(prefix.Length);
                        if (!recursive && name.Contains('/'))
                            continue;
                        if ((flags & ListingObjectsFlags.SkipEmpty) != 0 && o.Size == 0)
                            continue;
                        data.Add(new MiscFileInfo { key = o.Key, name = name, size = o.Size, date = o.LastModified });
                    }
                    // When the response has no NextMarker, the last key of the page serves as the
                    // marker of the next request.
                    request.Marker = response.NextMarker ?? (response.S3Objects.Count > 0 ? response.S3Objects.Last().Key : null);
                } while (response.IsTruncated);
                return ResultInfo.Ok;
            }
            catch (AmazonS3Exception e)
            {
                return new ResultInfo(Result.AmazonError, e.Message, e);
            }
        }

        /// <summary>A link to the object that works for 'lifeTimeMinutes'.</summary>
        public static string GetPresignedUrl(string key, int lifeTimeMinutes)
        {
            // The key is passed as given, without the project id, so callers pass a full key.
            return client.GetPreSignedURL(new GetPreSignedUrlRequest
            {
                BucketName = ProjectsBucket,
                Key = key,
                Expires = DateTime.UtcNow.AddMinutes(lifeTimeMinutes),
                Protocol = settings.UseSSL ? Protocol.HTTPS : Protocol.HTTP,
            });
        }

        //
        // Writing
        //

        static readonly List<ManualResetEvent> asyncWrites = new List<ManualResetEvent>();

        /// <summary>
        /// AutoCloseStream is false and the position is reset before each attempt, so every try
        /// uploads the stream from its start. Any storage error is retried up to numAttemps more
        /// times before false is returned.
        /// </summary>
        public static bool WritingAnObject(string name, Stream stream, string category, string[] metadata)
        {
            var request = new PutObjectRequest { BucketName = ProjectsBucket, Key = MakeKey(name, category), InputStream = stream, AutoCloseStream = false };
            setMetadata(request, metadata);
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (stream.CanSeek)
                        stream.Position = 0;
                    client.PutObject(request);
                    return true;
                }
                catch (AmazonS3Exception e)
                {
                    if (attempt >= settings.numAttemps)
                    {
                        Log.Write("WritingAnObject {0}: {1}", request.Key, e.Message);
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the object (on the thread pool when UseAsync and async); 'callback' gets the
        /// result, EndWritingAnObject tells whether the write succeeded.
        /// </summary>
        public static IAsyncResult BeginWritingAnObject(string name, Stream stream, string category, string[] metadata, AsyncCallback callback, object state, bool async = true)
        {
            // The client and bucket are thread-static, so they are captured on the caller's thread
            // for use on the pool thread.
            var c = client;
            var bucket = CurrentBucket;
            var ar = new TaskResult(state);
            Action write = () =>
            {
                var prevClient = currentClient;
                var prevBucket = currentBucket;
                currentClient = c;
                currentBucket = bucket;
                try
                {
                    // Succeeded stays false when the write throws. The error is logged, and the
                    // result still completes, so waiters are not blocked.
                    ar.Succeeded = WritingAnObject(name, stream, category, metadata);
                }
                catch (Exception e)
                {
                    Log.Write("BeginWritingAnObject {0}: {1}", name, e.ToString());
                }
                finally
                {
                    currentClient = prevClient;
                    currentBucket = prevBucket;
                }
                // Complete runs before the callback, so the callback sees IsCompleted set and a
                // waiter may wake before the callback has run.
                ar.Complete();
                if (callback != null)
                    callback(ar);
            };
            // Only writes on the thread pool are registered for FinishAsyncWriteTasks. Otherwise
            // the write and its callback run before this method returns.
            if (async && UseAsync)
            {
                lock (asyncWrites)
                    asyncWrites.Add(ar.Done);
                ThreadPool.QueueUserWorkItem(_ => write());
            }
            else
                write();
            return ar;
        }

        public static bool EndWritingAnObject(IAsyncResult ar)
        {
            // Blocks until the read or write ends. An IAsyncResult not made by these methods fails
            // the cast.
            var t = (TaskResult)ar;
            t.AsyncWaitHandle.WaitOne();
            return t.Succeeded;
        }

        public static IAsyncResult BeginReadingAnObject(string name, Stream stream, string category, NameValueCollection metadata, bool silent, AsyncCallback callback, object state = null)
        {
            var c = client;
            var bucket = CurrentBucket;
            var ar = new TaskResult(state);
            // Reads always run on the thread pool and are not registered in asyncWrites, so
            // FinishAsyncWriteTasks does not wait for them.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                currentClient = c;
                currentBucket = bucket;
                try
                {
                    ar.Succeeded = ReadingAnObject(name, stream, category, metadata, silent);
                }
                catch (Exception e)
                {
                    Log.Write("BeginReadingAnObject {0}: {1}", name, e.Message);
                }
                finally
                {
                    // The pool thread's statics are cleared afterwards, so the next work item on
                    // that thread does not inherit this client.
                    currentClient = null;
                    currentBucket = null;
                }
                ar.Complete();
                if (callback != null)
                    callback(ar);
            });
            return ar;
        }

        public static bool EndReadingAnObject(IAsyncResult ar)
        {
            // Reads and writes share TaskResult, so ending them is the same wait.
            return EndWritingAnObject(ar);
        }

        /// <summary>Waits until the writes begun on the thread pool have ended.</summary>
        public static void FinishAsyncWriteTasks()
        {
            ManualResetEvent[] waits;
            // The list is copied and cleared under the lock and waited on outside it. Writes begun
            // meanwhile are not in this snapshot.
            lock (asyncWrites)
            {
                waits = asyncWrites.ToArray();
                asyncWrites.Clear();
            }
            foreach (var w in waits)
                w.WaitOne();
        }

        /// <summary>Deletes the objects (keys of the current project) and tells whether all went.</summary>
        public static ResultInfo DeleteObjects(IEnumerable<string> names)
        {
            var request = new DeleteObjectsRequest { BucketName = ProjectsBucket };
            foreach (var name in names)
                request.AddKey(name.StartsWith(CurrentBucket + "/", StringComparison.Ordinal) ? name : MakeKey(name, null));
            // With no keys, the request is not sent.
            if (request.Objects.Count == 0)
                return ResultInfo.Ok;
            try
            {
                var response = client.DeleteObjects(request);
                // Only the first per-object error is reported, as the result's message.
                if (response.DeleteErrors != null && response.DeleteErrors.Count > 0)
                    return new ResultInfo(Result.AmazonError, response.DeleteErrors[0].Message);
                return ResultInfo.Ok;
            }
            catch (AmazonS3Exception e)
            {
                return new ResultInfo(Result.AmazonError, e.Message, e);
            }
        }

        /// <summary>Collects objects of one category and writes them when disposed.</summary>
        public static BatchWriter BatchWrite(string category, int maxBatchSize, int flags)
        {
            return new BatchWriter(category, maxBatchSize);
        }

        public class BatchWriter : IDisposable
        {
            readonly string category;
            readonly int maxBatchSize;
            readonly List<IAsyncResult> pending = new List<IAsyncResult>();

            /// <summary>
            /// maxBatchSize 0 or below becomes 1, so each Add waits for its own write.
            /// </summary>
            public BatchWriter(string category, int maxBatchSize)
            {
                this.category = category;
                this.maxBatchSize = maxBatchSize > 0 ? maxBatchSize : 1;
            }

            public void Add(string name, Stream stream, string category, string[] metadata = null)
            {
                // The data is copied so the caller may reuse or dispose its stream at once. The
                // copy is disposed by the write's callback.
                var copy = new MemoryStream();
                if (stream.CanSeek)
                    stream.Position = 0;
                stream.CopyTo(copy);
                copy.Position = 0;
                pending.Add(BeginWritingAnObject(name, copy, category ?? this.category, metadata, ar => copy.Dispose(), null));
                // When the batch is full, Add blocks until every pending write has ended.
                if (pending.Count >= maxBatchSize)
                    flush();
            }

            void flush()
            {
                foreach (var ar in pending)
                    EndWritingAnObject(ar);
                pending.Clear();
            }

            /// <summary>
            /// Waits for the writes left in the last, partial batch.
            /// </summary>
            public void Dispose()
            {
                flush();
            }
        }

        /// <summary>The IAsyncResult of the reads and writes above.</summary>
        public class TaskResult : IAsyncResult
        {
            /// <summary>
            /// Manual reset, so every waiter and later EndWritingAnObject calls pass once the
            /// operation is done.
            /// </summary>
            internal readonly ManualResetEvent Done = new ManualResetEvent(false);

            public TaskResult(object state) { AsyncState = state; }

            public bool Succeeded { get; internal set; }
            public object AsyncState { get; private set; }
            public WaitHandle AsyncWaitHandle { get { return Done; } }
            public bool CompletedSynchronously { get { return false; } }
            public bool IsCompleted { get; private set; }

            internal void Complete()
            {
                // IsCompleted is set before the event, so a thread released by the wait sees it
                // true.
                IsCompleted = true;
                Done.Set();
            }
        }
    }
}
