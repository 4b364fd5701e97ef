// Stand-in for the members the older, modified SharpZipLib copy had on ZipFile and ZipConstants (update monitor and event, TryBeginUpdate/TryCommitUpdate, LocateEntry, BasedStreamLength, EntryByIndex, Add with entry name and method, temp files), as C# 14 extension members over the package's ZipFile.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;

namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Told true when an update of the archive begins and false when it is committed.
	/// </summary>
	public delegate void UpdateEventHandler(bool begin);
}

// In the global namespace, so that callers which name the SharpZipLib types in full find the members too.
public static class ZipFileUpdates
{
	class UpdateState
	{
		public readonly object monitor = new object();
		public UpdateEventHandler handlers;
	}

	static readonly ConditionalWeakTable<ZipFile, UpdateState> states = new ConditionalWeakTable<ZipFile, UpdateState>();

	// the package keeps the archive's stream and the offset of an embedded archive to itself
	static readonly FieldInfo baseStreamField = typeof(ZipFile).GetField("baseStream_", BindingFlags.Instance | BindingFlags.NonPublic);
	static readonly FieldInfo firstEntryField = typeof(ZipFile).GetField("offsetOfFirstEntry", BindingFlags.Instance | BindingFlags.NonPublic);

	static string cachePath;

	extension(ZipFile zf)
	{
		/// <summary>
		/// The object to lock while reading or changing the archive from several threads.
		/// </summary>
		public object UpdateMonitor
		{
			get { return states.GetOrCreateValue(zf).monitor; }
		}

		public UpdateEventHandler updateEvent
		{
			get { return states.GetOrCreateValue(zf).handlers; }
			set { states.GetOrCreateValue(zf).handlers = value; }
		}

		public void UpdateMonitorEnter()
		{
			Monitor.Enter(zf.UpdateMonitor);
		}

		public void UpdateMonitorExit()
		{
			Monitor.Exit(zf.UpdateMonitor);
		}

		/// <summary>
		/// Begins an update unless one is already open.
		/// </summary>
		public void TryBeginUpdate()
		{
			UpdateEventHandler handlers = null;
			lock (zf.UpdateMonitor)
			{
				if (zf.IsUpdating)
					return;
				zf.BeginUpdate();
				handlers = zf.updateEvent;
			}
			if (handlers != null)
				handlers(true);
		}

		/// <summary>
		/// Commits the open update, if there is one.
		/// </summary>
		public void TryCommitUpdate()
		{
			UpdateEventHandler handlers = null;
			lock (zf.UpdateMonitor)
			{
				if (!zf.IsUpdating)
					return;
				zf.CommitUpdate();
				handlers = zf.updateEvent;
			}
			if (handlers != null)
				handlers(false);
		}

		public ZipEntry get_EntryByIndex(int index)
		{
			return zf[index];
		}

		/// <summary>
		/// Adds the file fileName under entryName, stored with the given method.
		/// </summary>
		public void Add(string fileName, string entryName, CompressionMethod compressionMethod)
		{
			ZipEntry entry = zf.EntryFactory.MakeFileEntry(fileName, entryName, true);
			entry.CompressionMethod = compressionMethod;
			zf.Add(new StaticDiskDataSource(fileName), entry);
		}

		/// <summary>
		/// Length of the stream that holds the archive.
		/// </summary>
		public long BasedStreamLength
		{
			get
			{
				Stream stream = (Stream)baseStreamField.GetValue(zf);
				return stream != null ? stream.Length : 0;
			}
		}

		/// <summary>
		/// Offset of the entry's data in the archive stream, or -1 when there is no such entry.
		/// </summary>
		public long LocateEntry(string name)
		{
			long size, compressedSize;
			CompressionMethod method;
			return zf.LocateEntry(name, out size, out compressedSize, out method);
		}

		public long LocateEntry(string name, out long size, out long compressedSize, out CompressionMethod method)
		{
			size = 0;
			compressedSize = 0;
			method = CompressionMethod.Stored;
			ZipEntry entry = zf.GetEntry(name);
			if (entry == null)
				return -1;
			size = entry.Size;
			compressedSize = entry.CompressedSize;
			method = entry.CompressionMethod;
			Stream stream = (Stream)baseStreamField.GetValue(zf);
			long header = (long)firstEntryField.GetValue(zf) + entry.Offset;
			byte[] local = new byte[ZipConstants.LocalHeaderBaseSize];
			lock (stream)
			{
				stream.Seek(header, SeekOrigin.Begin);
				int read = 0;
				while (read < local.Length)
				{
					int n = stream.Read(local, read, local.Length - read);
					if (n <= 0)
						throw new ZipException("Unexpected end of archive at the local header of " + name);
					read += n;
				}
			}
			if (BitConverter.ToInt32(local, 0) != ZipConstants.LocalHeaderSignature)
				throw new ZipException("Wrong local header signature for " + name);
			int nameLength = local[26] | (local[27] << 8);
			int extraLength = local[28] | (local[29] << 8);
			return header + ZipConstants.LocalHeaderBaseSize + nameLength + extraLength;
		}
	}

	extension(ZipConstants)
	{
		/// <summary>
		/// Folder for temporary files; the system's temp folder while unset.
		/// </summary>
		public static string temporaryCachePath
		{
			get { return cachePath; }
			set { cachePath = value; }
		}

		/// <summary>
		/// A new, unused file path in the temporary folder; the file is not created.
		/// </summary>
		public static string GetTempFileName()
		{
			return Path.Combine(TempFolder(), Guid.NewGuid().ToString("N") + ".tmp");
		}

		/// <summary>
		/// Creates a new folder in the temporary folder and returns its path, ending with a separator.
		/// </summary>
		public static string CreateTempDirectory()
		{
			string path = Path.Combine(TempFolder(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(path);
			return path + Path.DirectorySeparatorChar;
		}
	}

	static string TempFolder()
	{
		string folder = string.IsNullOrEmpty(cachePath) ? Path.GetTempPath() : cachePath;
		Directory.CreateDirectory(folder);
		return folder;
	}
}
