/*
 * Supplies small helpers nested inside the project class: checks on upload state, a string reader
 * that tracks how many characters it has consumed, a record pairing a diff item with inserted
 * lines, and a scoped project lock. The lock is requested by a web call when it is constructed and
 * released in Dispose, so it fits a using block.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.IO;

using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using ICSharpCode.SharpZipLib.Zip;
using Aliyun;
using Aliyun.OSS;
using LitJson;
using SQLite;
using ralveto;
using ralveto.db;
using vim;
using difference;

namespace amazon.lib
{
	partial class BelbevikProject: Project
	{
		private partial class UploadState
		{
			internal long getUploadItemsSize()
			{
				return currentUploadsSize;
			}

			internal bool checkForError()
			{
				// A stored exception is rethrown before the result code is looked at; otherwise a
				// negative uploadRes signals failure.
				if (exception != null)
				{
					throw exception;
				}
				return uploadRes < 0;
			}
		}

		private class StringReaderWithPos : StringReader
		{
			public StringReaderWithPos(string s) : base(s)
			{
				Length = s.Length;
			}

			public int Pos { get; private set; }

			public int Length { get; private set; }

			public override int Read()
			{
				Pos++;
				return base.Read();
			}

			/// <summary>
			/// Pos advances by the count actually read, not by the count requested.
			/// </summary>
			public override int Read(char[] buffer, int index, int count)
			{
				int read = base.Read(buffer, index, count);
				Pos += read;
				return read;
			}

			public override string ReadLine()
			{
				string line = base.ReadLine();
				if (line != null)
				{
					Pos += line.Length;
				}
				return line;
			}

			public override string ReadToEnd()
			{
				// Pos jumps straight to the full length, because ReadToEnd consumes everything
				// that remains.
				Pos = Length;
				return base.ReadToEnd();
			}
		}

		private class difff
		{
			public global::difference.Diff.Item item;
			public string[] inserted;
		}

		private class ProjectLocker : IDisposable
		{
			private string bucketName;

			public ProjectLocker(string bucketName)
			{
				Result result;
				// The bucket name is sent as the value for the project id tag.
				Web.Request(Web.Methods.projectLock, out result, new string[] { Web.PROJECT_ID_TAG, bucketName });
				this.bucketName = bucketName;
			}

			public void Dispose()
			{
				BelbevikProject.Unlock(bucketName);
			}
		}
	}
}
