/*
 * Serves the S3 calls the storage layer makes from a folder on disk, by overriding them on an
 * AmazonS3Client subclass. Every call turns the key into a path under one root with GetPath and
 * ignores the bucket, so two buckets holding the same key share one file. Object bytes live in the
 * file itself, and user metadata lives in a sidecar file beside it. PutObject writes the sidecar,
 * and ReadMetadata reads it back for GetObject and GetObjectMetadata. A missing object raises an
 * AmazonS3Exception with a NotFound status, the same shape a remote client throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace amazon.lib
{
    public static partial class S3Sample
    {
        /// <summary>
        /// The object store of a project kept on a local or shared folder (a project's local
        /// storage path): an object's key is its path under the folder, whatever the bucket, and its
        /// metadata sits beside it in "key.metadata" (one "name=value" line each).
        /// </summary>
        public class LocalClient : AmazonS3Client, IAmazonS3
        {
            /// <summary>
            /// Appended to an object's path to name its metadata sidecar; ListObjects skips files
            /// ending with it, so sidecars never show up as objects.
            /// </summary>
            const string MetadataSuffix = ".metadata";

            /// <summary>
            /// Absolute folder that every key resolves under; ListObjects cuts root.Length
            /// characters off file paths to get keys back, so it must be the same full path GetPath
            /// combines with.
            /// </summary>
            readonly string root;

            /// <summary>
            /// The base client gets anonymous credentials and a localhost URL; the overridden calls
            /// below work on files and do not use that endpoint.
            /// </summary>
            public LocalClient(string localStoragePath)
                : base(new AnonymousAWSCredentials(), new AmazonS3Config { ServiceURL = "http://localhost" })
            {
                root = Path.GetFullPath(localStoragePath);
            }

            public string GetPath(string key)
            {
                // Leading slashes are dropped so that Path.Combine does not treat the key as
                // rooted and discard root; e.g. root C:\store and key /a/b.txt give
                // C:\store\a\b.txt on Windows.
                return Path.Combine(root, key.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
            }

            static AmazonS3Exception notFound(string key)
            {
                // NotFound with error code NoSuchKey is what TransferFunc maps to
                // Result.MissingObject.
                return new AmazonS3Exception("The specified key does not exist: " + key) { StatusCode = HttpStatusCode.NotFound, ErrorCode = "NoSuchKey" };
            }

            /// <summary>
            /// Returns an empty collection when there is no sidecar. Each line splits at its first
            /// '=', so the escaped value may hold '='; a line with no '=' or with an empty name is
            /// skipped. E.g. author=J%20D gives author = "J D", and a repeated name keeps its last
            /// value.
            /// </summary>
            public static NameValueCollection ReadMetadata(string path)
            {
                var metadata = new NameValueCollection();
                var metadataPath = path + MetadataSuffix;
                if (File.Exists(metadataPath))
                    foreach (var line in File.ReadAllLines(metadataPath))
                    {
                        int i = line.IndexOf('=');
                        if (i > 0)
                            metadata[line.Substring(0, i)] = Uri.UnescapeDataString(line.Substring(i + 1));
                    }
                return metadata;
            }

            static void fillMetadata(MetadataCollection to, NameValueCollection from)
            {
                foreach (string name in from)
                    to.Add(name, from[name]);
            }

            public override PutObjectResponse PutObject(PutObjectRequest request)
            {
                var path = GetPath(request.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // File.Create truncates an existing file, so a put replaces the object. The body
                // comes from InputStream, else FilePath, else ContentBody; with none of them, the
                // object is an empty file.
                using (var file = File.Create(path))
                {
                    if (request.InputStream != null)
                        request.InputStream.CopyTo(file);
                    else if (request.FilePath != null)
                        using (var input = File.OpenRead(request.FilePath))
                            input.CopyTo(file);
                    else if (request.ContentBody != null)
                    {
                        var bytes = System.Text.Encoding.UTF8.GetBytes(request.ContentBody);
                        file.Write(bytes, 0, bytes.Length);
                    }
                }
                // The caller's stream is disposed only when AutoCloseStream is set;
                // BeginUploadFileFunc clears it to keep its stream open.
                if (request.AutoCloseStream && request.InputStream != null)
                    request.InputStream.Dispose();

                // Each name loses its x-amz-meta- prefix and each value is percent-escaped, so a
                // value containing '=' or a line break stays on one line; a null value is stored
                // as empty. E.g. x-amz-meta-author with value J D becomes author=J%20D.
                var lines = request.Metadata.Keys.Select(name => name.Replace("x-amz-meta-", "") + "=" + Uri.EscapeDataString(request.Metadata[name] ?? string.Empty));
                // A put without metadata deletes a sidecar left by an earlier put, so the object
                // does not report stale values.
                if (request.Metadata.Count > 0)
                    File.WriteAllLines(path + MetadataSuffix, lines);
                else if (File.Exists(path + MetadataSuffix))
                    File.Delete(path + MetadataSuffix);
                return new PutObjectResponse { HttpStatusCode = HttpStatusCode.OK };
            }

            public override GetObjectResponse GetObject(GetObjectRequest request)
            {
                var path = GetPath(request.Key);
                if (!File.Exists(path))
                    throw notFound(request.Key);
                // The whole file is read into memory, so the returned stream does not hold the
                // file open.
                var info = new FileInfo(path);
                var response = new GetObjectResponse
                {
                    BucketName = request.BucketName,
                    Key = request.Key,
                    LastModified = info.LastWriteTimeUtc,
                    ContentLength = info.Length,
                    HttpStatusCode = HttpStatusCode.OK,
                    ResponseStream = new MemoryStream(File.ReadAllBytes(path)),
                };
                fillMetadata(response.Metadata, ReadMetadata(path));
                return response;
            }

            public override GetObjectMetadataResponse GetObjectMetadata(GetObjectMetadataRequest request)
            {
                var path = GetPath(request.Key);
                if (!File.Exists(path))
                    throw notFound(request.Key);
                var info = new FileInfo(path);
                var response = new GetObjectMetadataResponse
                {
                    LastModified = info.LastWriteTimeUtc,
                    ContentLength = info.Length,
                    HttpStatusCode = HttpStatusCode.OK,
                };
                fillMetadata(response.Metadata, ReadMetadata(path));
                return response;
            }

            public override ListObjectsResponse ListObjects(ListObjectsRequest request)
            {
                var prefix = request.Prefix ?? string.Empty;
                var response = new ListObjectsResponse { Name = request.BucketName, Prefix = prefix, HttpStatusCode = HttpStatusCode.OK };
                // the folder of the prefix; the objects under it whose key starts with the prefix
                int slash = prefix.LastIndexOf('/');
                // Only the folder up to the prefix's last '/' is scanned. E.g. prefix db/cat/12
                // scans db/cat and keeps keys starting with db/cat/12, while a prefix without '/'
                // scans all of root. A missing folder gives an empty, untruncated listing.
                var dir = slash < 0 ? root : GetPath(prefix.Substring(0, slash));
                if (!Directory.Exists(dir))
                    return response;
                var keys = Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                    .Where(f => !f.EndsWith(MetadataSuffix, StringComparison.Ordinal))
                    .Select(f => new { file = f, key = f.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/') })
                    .Where(o => o.key.StartsWith(prefix, StringComparison.Ordinal)
                        && (request.Marker == null || String.CompareOrdinal(o.key, request.Marker) > 0))
                    .OrderBy(o => o.key, StringComparer.Ordinal);
                foreach (var o in keys)
                {
                    // A MaxKeys of zero or less means no limit. With MaxKeys 2 and keys a, b, c,
                    // the loop adds a and b; c then finds the count at 2, so IsTruncated is set
                    // and NextMarker is b. With exactly two keys, the loop ends without
                    // truncation.
                    if (request.MaxKeys > 0 && response.S3Objects.Count >= request.MaxKeys)
                    {
                        response.IsTruncated = true;
                        response.NextMarker = response.S3Objects[response.S3Objects.Count - 1].Key;
                        break;
                    }
                    var info = new FileInfo(o.file);
                    response.S3Objects.Add(new S3Object { BucketName = request.BucketName, Key = o.key, Size = info.Length, LastModified = info.LastWriteTimeUtc });
                }
                return response;
            }

            public override DeleteObjectResponse DeleteObject(DeleteObjectRequest request)
            {
                var path = GetPath(request.Key);
                // Deleting a missing key is not an error: each of the two files is removed only if
                // present, and the reply is NoContent either way.
                if (File.Exists(path))
                    File.Delete(path);
                if (File.Exists(path + MetadataSuffix))
                    File.Delete(path + MetadataSuffix);
                return new DeleteObjectResponse { HttpStatusCode = HttpStatusCode.NoContent };
            }

            public override DeleteObjectsResponse DeleteObjects(DeleteObjectsRequest request)
            {
                var response = new DeleteObjectsResponse { HttpStatusCode = HttpStatusCode.OK };
                // Every requested key is reported as deleted, whether or not it existed.
                foreach (var o in request.Objects)
                {
                    DeleteObject(new DeleteObjectRequest { BucketName = request.BucketName, Key = o.Key });
                    response.DeletedObjects.Add(new DeletedObject { Key = o.Key });
                }
                return response;
            }

            //a file: URL of the object; it does not expire
            public new string GetPreSignedURL(GetPreSignedUrlRequest request)
            {
                // Because this is declared with new and the class lists IAmazonS3 again, calls
                // through IAmazonS3 or LocalClient reach it, while a reference typed as
                // AmazonS3Client reaches the base method. The result is a file URL built from the
                // absolute path.
                return new Uri(GetPath(request.Key)).AbsoluteUri;
            }
        }
    }
}
