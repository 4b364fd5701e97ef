// Stand-in for the Aliyun OSS SDK (Aliyun.OSS, not served by a package registry): only the members
// that amazon.lib.S3Sample.AliyunClient calls. There is no OSS service here: every request fails
// with an OssException, which the storage layer reports as a storage error.
using System;
using System.Collections.Generic;
using System.IO;

namespace Aliyun.OSS
{
    public class OssException : Exception
    {
        public OssException(string message) : base(message) { }
    }

    public class ObjectMetadata
    {
        public IDictionary<string, string> UserMetadata { get; private set; }
        public long ContentLength { get; set; }
        public DateTime LastModified { get; set; }

        public ObjectMetadata()
        {
            UserMetadata = new Dictionary<string, string>();
        }
    }

    public class OssObject
    {
        public Stream Content { get; set; }
        public ObjectMetadata Metadata { get; set; }
    }

    public class OssObjectSummary
    {
        public string Key { get; set; }
        public long Size { get; set; }
        public DateTime LastModified { get; set; }
    }

    public class ListObjectsRequest
    {
        public string BucketName { get; private set; }
        public string Prefix { get; set; }
        public string Marker { get; set; }

        public ListObjectsRequest(string bucketName)
        {
            BucketName = bucketName;
        }
    }

    public class ObjectListing
    {
        public IEnumerable<OssObjectSummary> ObjectSummaries { get; set; }
        public bool IsTruncated { get; set; }
        public string NextMarker { get; set; }
    }

    public class OssClient
    {
        readonly string endpoint;

        /// <summary>
        /// The key id, secret and token are dropped in this stub, while the OSS SDK's client keeps
        /// them to sign its requests.
        /// </summary>
        public OssClient(string endpoint, string accessKeyId, string accessKeySecret, string securityToken)
        {
            this.endpoint = endpoint;
        }

        OssException unavailable()
        {
            return new OssException("OSS service " + endpoint + " is not available in this build");
        }

        public void PutObject(string bucketName, string key, Stream content, ObjectMetadata metadata) { throw unavailable(); }
        public OssObject GetObject(string bucketName, string key) { throw unavailable(); }
        public ObjectMetadata GetObjectMetadata(string bucketName, string key) { throw unavailable(); }
        public ObjectListing ListObjects(ListObjectsRequest request) { throw unavailable(); }
        public void DeleteObject(string bucketName, string key) { throw unavailable(); }
        /// <summary>
        /// The OSS SDK signs such a link locally, with no call to the service; this stub throws
        /// here too.
        /// </summary>
        public Uri GeneratePresignedUri(string bucketName, string key, DateTime expiration) { throw unavailable(); }
    }
}
