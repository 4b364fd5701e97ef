/*
 * Holds the storage layer's chunk, journal and transfer code, built around one shared S3 client.
 * Chunks are JSON objects under db/category. ChunkWriter writes them in batches, DBClient.GetChunk
 * and ChunkGroup read them, and GetChunksBatch enumerates them by hash. A download or upload is a
 * TransferFunc: it starts on the thread pool as soon as it is built, captures the static client at
 * that moment, and hands its Result to EndInvoke and the callback. AccountDB keeps an in-memory
 * journal behind one lock, and AliyunClient maps the same S3 calls onto an OSS client.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using LitJson;
using vim;

namespace amazon.lib
{
    // The rest of the storage layer: chunk groups and the chunk store, file transfers, the user's
    // journal, and the Aliyun storage client.
    public static partial class S3Sample
    {
        /// <summary>Where a chunk of a group is: its object, its bytes in it, its metadata (name, value pairs).</summary>
        public class Element
        {
            /// <summary>
            /// The name ChunkGroup cached the chunk's stream under, so GetStream(masterKey) returns
            /// its bytes.
            /// </summary>
            public string masterKey;
            public int offsetInMaster;
            public int length;
            /// <summary>
            /// Flattened pairs: each name sits at an even index, with its value right after it.
            /// </summary>
            public string[] metadata;
        }

        /// <summary>The chunks of one category of the current project, read on demand.</summary>
        public class ChunkGroup
        {
            readonly string category;
            /// <summary>
            /// Streams read by GetChunk, keyed by assigned name; every access locks the dictionary,
            /// so GetChunk, GetStream and Close may run on different threads.
            /// </summary>
            readonly Dictionary<string, MemoryStream> streams = new Dictionary<string, MemoryStream>();

            public ChunkGroup(string category)
            {
                this.category = category;
            }

            //the element of chunk 'name', or null when it is not stored; nameAssigned names its stream
            public Element GetChunk(string name, out string nameAssigned)
            {
                nameAssigned = MakeKey(name, category);
                var stream = new MemoryStream();
                var metadata = new NameValueCollection();
                // When ReadingAnObject reports failure, both the out name and the result are null
                // and nothing is cached.
                if (!ReadingAnObject(name, stream, category, metadata, true))
                {
                    nameAssigned = null;
                    return null;
                }
                // A later GetChunk of the same name replaces this entry.
                lock (streams)
                    streams[nameAssigned] = stream;
                // Metadata is flattened for Element; e.g. author=x and size=3 become [author, x,
                // size, 3].
                var pairs = new List<string>();
                foreach (string key in metadata)
                {
                    pairs.Add(key);
                    pairs.Add(metadata[key]);
                }
                // Each chunk is a whole object of its own, so its offset is 0 and its length is
                // the stream's length, cast to int.
                return new Element { masterKey = nameAssigned, offsetInMaster = 0, length = (int)stream.Length, metadata = pairs.ToArray() };
            }

            public Stream GetStream(string nameAssigned)
            {
                lock (streams)
                {
                    MemoryStream stream;
                    if (!streams.TryGetValue(nameAssigned, out stream))
                        return null;
                    // The same stream is handed out on every call, rewound to the start. The
                    // result is null for a name GetChunk never cached, and after Close.
                    stream.Position = 0;
                    return stream;
                }
            }

            /// <summary>
            /// Disposes every cached stream and empties the cache; streams returned earlier by
            /// GetStream cannot be read afterwards.
            /// </summary>
            public void Close()
            {
                lock (streams)
                {
                    foreach (var s in streams.Values)
                        s.Dispose();
                    streams.Clear();
                }
            }
        }

        internal static class S3_DB
        {
            public static Func<BelbevikProject> getProjectFunc;
        }

        /// <summary>
        /// The chunk store: each chunk of a category is a JSON object "db/category/hash" of the
        /// current project.
        /// </summary>
        public static class DBClient
        {
            /// <summary>
            /// Chunk objects live under db/ followed by the category, e.g. db/cat; every DBClient
            /// call goes through this, so reading, listing and writing use the same keys.
            /// </summary>
            static string dbCategory(string category)
            {
                return "db/" + category;
            }

            public static bool GetChunk<T>(string key, out T chunk, string category) where T : ralveto.scene.Chunk
            {
                // Returns false with chunk null when the object cannot be read; otherwise the
                // bytes are decoded as UTF-8 JSON into T. A null metadata collection is passed, so
                // no metadata is gathered.
                chunk = null;
                using (var ms = new MemoryStream())
                {
                    if (!ReadingAnObject(key, ms, dbCategory(category), null, true))
                        return false;
                    chunk = JsonMapper.ToObject<T>(Encoding.UTF8.GetString(ms.ToArray()));
                    return true;
                }
            }

            //the hashes of the category's chunks, with their keys
            public static ResultInfo GetChunksBatch(string category, out IDictionary<ulong, string> found)
            {
                found = null;
                MiscFileInfoHolder data;
                var res = ListingObjectsInProject(CurrentBucket, out data, ListingObjectsFlags.None, dbCategory(category), false);
                // When listing fails, found stays null and the failing result is returned as it
                // is.
                if (!res.IsOk)
                    return res;
                found = new Dictionary<ulong, string>();
                foreach (var info in data.GetList().Values)
                {
                    ulong hash;
                    // Only names that parse as a decimal ulong count, which matches the keys
                    // ChunkWriter writes. E.g. name 12345 maps 12345 to its key. Other names are
                    // skipped, and a repeated hash keeps the last key.
                    if (ulong.TryParse(info.name, NumberStyles.Integer, CultureInfo.InvariantCulture, out hash))
                        found[hash] = info.key;
                }
                return res;
            }

            public static ChunkWriter BatchPut(string category, Action<int> progress)
            {
                // The returned writer holds a batch writer until it is disposed, so callers wrap
                // it in using.
                return new ChunkWriter(dbCategory(category), progress);
            }

            public class ChunkWriter : IDisposable
            {
                readonly BatchWriter writer;
                readonly string category;
                readonly Action<int> progress;

                internal ChunkWriter(string category, Action<int> progress)
                {
                    // The category arrives with its db/ prefix already applied by BatchPut.
                    this.category = category;
                    this.progress = progress;
                    writer = BatchWrite(category, 64, 0);
                }

                public void PutChunk(ralveto.scene.Chunk chunk)
                {
                    using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(JsonMapper.ToJson(chunk))))
                        writer.Add(chunk.Hash.ToString(CultureInfo.InvariantCulture), ms, category, null);
                    if (progress != null)
                        progress(1);
                }

                public void Dispose()
                {
                    writer.Dispose();
                }
            }
        }

        /// <summary>The journal of the user's operations, sent with crash reports.</summary>
        internal static class AccountDB
        {
            public static readonly object logJournalLock = new object();
            /// <summary>
            /// The journal is public; code that reads logJournal directly must hold logJournalLock,
            /// as AddLogEntry and WriteLog do.
            /// </summary>
            public static readonly List<LogJournalEntry> logJournal = new List<LogJournalEntry>();

            public static void AddLogEntry(string user, string action)
            {
                lock (logJournalLock)
                    logJournal.Add(new LogJournalEntry { user = user, action = action });
            }

            public static void WriteLog()
            {
                lock (logJournalLock)
                    foreach (var e in logJournal)
                        Log.Write("{0} {1}", e.GetDate().ToString("s"), e.ToString());
            }

            public static string GetUserName(ITicket ticket)
            {
                string userName, token, errMsg;
                // A null ticket, or one whose value cannot be split, gives null rather than an
                // error.
                if (ticket == null || !ExtractUserNameAndToken(ticket.Value, out userName, out token, out errMsg))
                    return null;
                return userName;
            }

            /// <summary>The user name and token of a ticket's value (see vim.UserInfo for its format).</summary>
            public static bool ExtractUserNameAndToken(string ticket, out string userName, out string token, out string errMsg)
            {
                string avatar, userId, expires, expiration;
                userName = token = null;
                // A null or empty ticket fails here with errMsg "no ticket", before UserInfo is
                // called; the avatar, id and expiry parts that UserInfo returns are dropped.
                if (string.IsNullOrEmpty(ticket))
                {
                    errMsg = "no ticket";
                    return false;
                }
                return UserInfo.ExtractUserNameAndToken(ticket, out userName, out token, out avatar, out userId, out expires, out expiration, out errMsg);
            }
        }

        public interface IBelbevikProgress
        {
            BelbevikProgressArgs Progress { get; }
        }

        /// <summary>An object of the project to download; key is its full key (see Set).</summary>
        public class DownloadInfo
        {
            public string projectName;
            public string key;
            public string filePath;
            public Stream stream;
            public EventHandler<WriteObjectProgressArgs> downloadFileProgressCallback;

            //a key of the project, given with or without the project's id in front
            public void Set(string keyOrPath)
            {
                // projectName must be set first. A key already starting with projectName/ is kept;
                // otherwise leading slashes are dropped and the id is put in front. With p1, both
                // a/b and /a/b give p1/a/b, while p1x/a gives p1/p1x/a because the check includes
                // the slash.
                key = keyOrPath.StartsWith(projectName + "/", StringComparison.Ordinal) ? keyOrPath : projectName + "/" + keyOrPath.TrimStart('/');
            }
        }

        public class UploadInfo
        {
            public string projectName;
            public string key;
            public string filePath;
            public string contentType;
            public Stream stream;
            public BelbevikProgressArgs progress;
            public EventHandler<TransferProgressArgs> uploadFileProgressCallback;

            public UploadInfo(string projectName, string filePath, string contentType, EventHandler<TransferProgressArgs> uploadFileProgressCallback)
            {
                this.projectName = projectName;
                this.filePath = filePath;
                this.contentType = contentType;
                this.uploadFileProgressCallback = uploadFileProgressCallback;
            }

            public void Set(string keyOrPath)
            {
                // Same rule as DownloadInfo.Set, with projectName taken from the constructor.
                key = keyOrPath.StartsWith(projectName + "/", StringComparison.Ordinal) ? keyOrPath : projectName + "/" + keyOrPath.TrimStart('/');
            }
        }

        /// <summary>A transfer run on the thread pool with the current client; EndInvoke waits for its result.</summary>
        public abstract class TransferFunc : IAsyncResult
        {
            /// <summary>
            /// A manual-reset event, so once it is set, every later EndInvoke or AsyncWaitHandle
            /// wait returns at once.
            /// </summary>
            readonly ManualResetEvent done = new ManualResetEvent(false);
            Result result = Result.UnexpectedError;
            // what the transfer moves, set before the transfer starts on its thread
            protected readonly object info;

            protected TransferFunc(object info, AsyncCallback callback, object state)
            {
                // info is assigned before the work item is queued, so run can read it; the work is
                // queued here, before a subclass constructor body runs.
                this.info = info;
                AsyncState = state;
                // The static client is captured now, so a client swapped in later does not affect
                // this transfer; a null client still reaches run, which returns NoConnections.
                var c = client;
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    // currentClient is set for the length of run and reset to null in finally,
                    // even when run throws.
                    currentClient = c;
                    try
                    {
                        result = run(c);
                    }
                    catch (Exception e)
                    {
                        Log.Write("{0}: {1}", GetType().Name, e.ToString());
                        var s3e = e as AmazonS3Exception;
                        // A NotFound S3 error, like the one LocalClient raises for a missing file,
                        // becomes MissingObject; any other exception becomes AmazonError. The
                        // exception is logged under the concrete transfer type's name.
                        result = s3e != null && s3e.StatusCode == System.Net.HttpStatusCode.NotFound ? Result.MissingObject : Result.AmazonError;
                    }
                    finally
                    {
                        currentClient = null;
                    }
                    // IsCompleted is set before the event, and the callback runs last on the pool
                    // thread, so a callback can call EndInvoke without blocking.
                    IsCompleted = true;
                    done.Set();
                    if (callback != null)
                        callback(this);
                });
            }

            protected abstract Result run(IAmazonS3 client);

            public Result EndInvoke()
            {
                done.WaitOne();
                return result;
            }

            public object AsyncState { get; private set; }
            public WaitHandle AsyncWaitHandle { get { return done; } }
            public bool CompletedSynchronously { get { return false; } }
            public bool IsCompleted { get; private set; }
        }

        public class BeginDownloadFileFunc : TransferFunc
        {
            DownloadInfo data { get { return (DownloadInfo)info; } }

            public BeginDownloadFileFunc(DownloadInfo data, AsyncCallback callback, object state) : base(data, callback, state)
            {
            }

            protected override Result run(IAmazonS3 client)
            {
                if (client == null)
                    return Result.NoConnections;
                // The object comes from ProjectsBucket, and the response is disposed after
                // copying. A filePath takes precedence over stream, and progress events are raised
                // only for a file target.
                using (var response = client.GetObject(new GetObjectRequest { BucketName = ProjectsBucket, Key = data.key }))
                {
                    if (data.filePath != null)
                    {
                        if (data.downloadFileProgressCallback != null)
                            response.WriteObjectProgressEvent += data.downloadFileProgressCallback;
                        response.WriteResponseStreamToFile(data.filePath);
                    }
                    else
                        response.ResponseStream.CopyTo(data.stream);
                }
                return Result.OK;
            }
        }

        public class BeginUploadFileFunc : TransferFunc, IBelbevikProgress
        {
            UploadInfo data { get { return (UploadInfo)info; } }

            public BeginUploadFileFunc(UploadInfo data, AsyncCallback callback, object state) : base(data, callback, state)
            {
            }

            public BelbevikProgressArgs Progress { get { return data.progress; } }

            protected override Result run(IAmazonS3 client)
            {
                if (client == null)
                    return Result.NoConnections;
                // AutoCloseStream false keeps the caller's stream open after the put; a stream
                // takes precedence over filePath.
                var request = new PutObjectRequest { BucketName = ProjectsBucket, Key = data.key, AutoCloseStream = false };
                if (data.stream != null)
                    request.InputStream = data.stream;
                else
                    request.FilePath = data.filePath;
                if (!string.IsNullOrEmpty(data.contentType))
                    request.ContentType = data.contentType;
                if (data.uploadFileProgressCallback != null)
                    request.StreamTransferProgress += (s, e) =>
                        data.uploadFileProgressCallback(this, new TransferProgressArgs(e.IncrementTransferred, e.TransferredBytes, e.TotalBytes));
                client.PutObject(request);
                return Result.OK;
            }
        }

        //the transfer that an outer IAsyncResult carries as its state
        public static IAsyncResult FromInnerAsyncResult(IAsyncResult asyncResult)
        {
            // Returns the transfer carried as an outer result's state, or null for a null result
            // or a state that is not an IAsyncResult.
            return asyncResult == null ? null : asyncResult.AsyncState as IAsyncResult;
        }

        /// <summary>
        /// The Aliyun object storage (a service URL starting with "oss") through the S3 calls the
        /// storage layer makes.
        /// </summary>
        public class AliyunClient : AmazonS3Client, IAmazonS3
        {
            readonly Aliyun.OSS.OssClient oss;

            public AliyunClient(AWSCredentials credentials, AmazonS3Config config) : base(credentials, config)
            {
                // Credentials are resolved once, so the OSS client keeps the key, secret and token
                // as they were at construction; its endpoint is config.ServiceURL.
                var c = credentials.GetCredentials();
                oss = new Aliyun.OSS.OssClient(config.ServiceURL, c.AccessKey, c.SecretKey, c.Token);
            }

            public override PutObjectResponse PutObject(PutObjectRequest request)
            {
                var metadata = new Aliyun.OSS.ObjectMetadata();
                foreach (var name in request.Metadata.Keys)
                    metadata.UserMetadata[name.Replace("x-amz-meta-", "")] = request.Metadata[name];
                using (var input = request.InputStream ?? File.OpenRead(request.FilePath))
                    oss.PutObject(request.BucketName, request.Key, input, metadata);
                return new PutObjectResponse { HttpStatusCode = System.Net.HttpStatusCode.OK };
            }

            public override GetObjectResponse GetObject(GetObjectRequest request)
            {
                var o = oss.GetObject(request.BucketName, request.Key);
                // The OSS content stream becomes the response stream unread, and user metadata is
                // copied name by name.
                var response = new GetObjectResponse { BucketName = request.BucketName, Key = request.Key, ResponseStream = o.Content, LastModified = o.Metadata.LastModified, ContentLength = o.Metadata.ContentLength };
                foreach (var kv in o.Metadata.UserMetadata)
                    response.Metadata.Add(kv.Key, kv.Value);
                return response;
            }

            public override GetObjectMetadataResponse GetObjectMetadata(GetObjectMetadataRequest request)
            {
                var m = oss.GetObjectMetadata(request.BucketName, request.Key);
                var response = new GetObjectMetadataResponse { LastModified = m.LastModified, ContentLength = m.ContentLength };
                foreach (var kv in m.UserMetadata)
                    response.Metadata.Add(kv.Key, kv.Value);
                return response;
            }

            public override ListObjectsResponse ListObjects(ListObjectsRequest request)
            {
                var listing = oss.ListObjects(new Aliyun.OSS.ListObjectsRequest(request.BucketName) { Prefix = request.Prefix, Marker = request.Marker });
                // Truncation and NextMarker are passed through, so a caller pages by sending
                // NextMarker back as Marker.
                var response = new ListObjectsResponse { IsTruncated = listing.IsTruncated, NextMarker = listing.NextMarker };
                foreach (var o in listing.ObjectSummaries)
                    response.S3Objects.Add(new S3Object { BucketName = request.BucketName, Key = o.Key, Size = o.Size, LastModified = o.LastModified });
                return response;
            }

            public override DeleteObjectResponse DeleteObject(DeleteObjectRequest request)
            {
                oss.DeleteObject(request.BucketName, request.Key);
                return new DeleteObjectResponse();
            }

            public override DeleteObjectsResponse DeleteObjects(DeleteObjectsRequest request)
            {
                var response = new DeleteObjectsResponse();
                // One OSS delete runs per key. Each key is reported as deleted once its call
                // returns, and an exception stops the loop.
                foreach (var o in request.Objects)
                {
                    oss.DeleteObject(request.BucketName, o.Key);
                    response.DeletedObjects.Add(new DeletedObject { Key = o.Key });
                }
                return response;
            }

            public new string GetPreSignedURL(GetPreSignedUrlRequest request)
            {
                // Because this is declared with new and the class lists IAmazonS3 again, calls
                // through IAmazonS3 reach it; the link's expiry is request.Expires.
                return oss.GeneratePresignedUri(request.BucketName, request.Key, request.Expires).AbsoluteUri;
            }
        }
    }
}
