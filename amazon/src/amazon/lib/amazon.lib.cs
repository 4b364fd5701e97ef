/*
 * Defines an internal exception type that carries a message and optionally a cause; the
 * InternalsVisibleTo attribute lets the amazon.Tests assembly see it.
 */
using System;
using System.Collections.Concurrent;
using vim;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.Runtime;
using Aliyun.OSS;
using WebSocketSharp;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("amazon.Tests")]

namespace amazon.lib
{
    class AmazonDBException : Exception
    {
        public AmazonDBException(string msg) : base(msg) { }
        /// <summary>
        /// Passing the caught exception through keeps it as InnerException, so its stack trace
        /// survives the wrap.
        /// </summary>
        public AmazonDBException(string message, Exception innerException) : base(message, innerException) { }
    }
}
