using System;
using System.Collections.Concurrent;
using vim;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.Runtime;
using Aliyun.OSS;
using WebSocketSharp;

namespace amazon.lib
{
    class AmazonDBException : Exception
    {
        public AmazonDBException(string msg) : base(msg) { }
        public AmazonDBException(string message, Exception innerException) : base(message, innerException) { }
    }
}
