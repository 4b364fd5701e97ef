/*
 * Wraps a SharpZipLib ZipFile opened from a disk file or from a stream. It offers locked lookups
 * of entry metadata, extraction into memory streams, and staged edits that add, replace or delete
 * entries. Entry lookups and extractions enter the ZipFile's UpdateMonitor before touching
 * entries, and the enumerator holds that monitor until it is disposed. Edits start an update with
 * BeginUpdate or TryBeginUpdate. They take effect only when CommitUpdates runs the
 * OnWriteToProject handlers and then commits, at which point ZipFile reads each MyStream source.
 * Dispose closes the archive and, for a disk archive, stamps the date given to SetDate onto the
 * file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using MindTouch.IO;

namespace ralveto
{
	public class ZipManager : IEnumerable, IDisposable, IEnumerable<ZipEntry>
	{
		/// <summary>
		/// Sentinel stored in ZIPFilename when the archive was opened from a stream. MemoryStorage
		/// compares against it so that Save, DeleteExistingFile, CreateNewZIP and Dispose skip
		/// their disk work.
		/// </summary>
		const string MemoryStorageid = "$memory";
		/// <summary>
		/// Directory prefix that EntryName strips from transformed file names, so entries are
		/// stored relative to it; null or empty disables the stripping.
		/// </summary>
		protected string baseDir;
		/// <summary>
		/// In-memory archive image that getZipSize measures and Save writes out to ZIPFilename;
		/// Dispose releases it.
		/// </summary>
		MemoryStream zipStream;

		public ZipManager(string baseDir)
		{
			this.baseDir = baseDir;
		}

		protected ZipFile zFile;
		/// <summary>
		/// Method passed to every ZipFile.Add call, except CreateNewZIPWithFile with compress
		/// false, which forces Stored.
		/// </summary>
		CompressionMethod compressionMethod;
		/// <summary>
		/// Timestamp set by SetDate. Dispose writes it as the file's last write time when it is
		/// non-null and the archive is on disk.
		/// </summary>
		DateTime? date;
		/// <summary>
		/// Backing delegate of OnWriteToProject; CommitUpdates invokes it with the ZipFile just
		/// before committing.
		/// </summary>
		Action<ZipFile> ok;

		#region ++++++++++++++ OnWriteToProject разбираемся читать или писать

		/// <summary>
		/// Shared by every instance: any code copying an entry through the single static tmpReadBuf
		/// must hold this lock.
		/// </summary>
		internal static object tmpBufLock = new object();

		internal static byte[] tmpReadBuf = new byte[64 * 1024];

		/// <summary>
		/// Subscribers run inside CommitUpdates while the update is still pending. The Synchronized
		/// accessors lock on this instance, so concurrent subscribe and unsubscribe calls do not
		/// lose handlers.
		/// </summary>
		public event Action<ZipFile> OnWriteToProject
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add
			{
				this.ok += value;
			}

			[MethodImpl(MethodImplOptions.Synchronized)] remove
			{
				this.ok -= value;
			}
		}

		System.Collections.IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator(); }

		#endregion +++ OnWriteToProject

		public ZipFile zipFile
		{
			get
			{
				return zFile;
			}
		}

		public string ZIPFilename { get; private set; }

		public long ZipSize { get; private set; }

		#region !!!! ok ProjectExtractor открытие архива

		/// <summary>
		/// Resets ZIPFilename and zFile, then opens fileZip and builds the ZipFile on it. The share
		/// mode is the inverse of the access: ReadWrite lets others only read, Read lets others
		/// read and write, and any other access also gets Read. With throwEx false and no file on
		/// disk, nothing is opened, yet the name is recorded and true is returned, leaving IsOpened
		/// false. Zip and method-access errors are logged and return false with ZIPFilename left
		/// null.
		/// </summary>
		internal bool OpenZip(string fileZip, FileAccess access = FileAccess.ReadWrite, bool throwEx = false)
		{
			ZIPFilename = null;
			zFile = null;
			if (throwEx || File.Exists(fileZip)) {
				try {
					var share = FileShare.Read;
					if (access == FileAccess.ReadWrite) {
						share = FileShare.Read;
					} else if (access == FileAccess.Read) {
						share = FileShare.ReadWrite;
					}
					var fs = File.Open(fileZip, FileMode.Open, access, share);
					zFile = new ZipFile(fs);
					ZipSize = fs.Length;
				} catch (ZipException ex) {
					amazon.lib.Log.Write("Error at OpenZip : {0} [{1}]", ex, fileZip);
					return false;
				} catch (MethodAccessException ex) {
					amazon.lib.Log.Write("Error at OpenZip : {0} [{1}]", ex, fileZip);
					return false;
				}
			}
			ZIPFilename = fileZip;
			return true;
		}

		/// <summary>
		/// Opens an archive from a stream and marks the instance as memory storage. IO and zip
		/// errors leave both zFile and ZIPFilename null. A NotSupportedException, such as from
		/// Length on an unseekable stream, is swallowed and still marks memory storage, with zFile
		/// set if the ZipFile itself was built.
		/// </summary>
		protected void OpenZip(Stream stream)
		{
			ZIPFilename = null;
			zFile = null;
			try {
				zFile = new ZipFile(stream);
				ZipSize = stream.Length;
			} catch (IOException) {
				return;
			} catch (ZipException) {
				return;
			} catch (NotSupportedException) {
			}
			ZIPFilename = MemoryStorageid;
		}

		public bool MemoryStorage
		{
			get{ return ZIPFilename == MemoryStorageid; }
		}
        
		/// <summary>
		/// Refreshes ZipSize, starting from zipStream's length, or 0 without one. For memory
		/// storage with nothing there, it falls back to the ZipFile's BasedStreamLength. For a disk
		/// archive, the file's current length replaces the value when the file exists.
		/// </summary>
		protected long getZipSize()
		{
			this.ZipSize = (this.zipStream == null ? 0 : this.zipStream.Length);
			if (this.MemoryStorage) {
				if (this.ZipSize == 0) {
					var basedstream = this.zFile;
					if (basedstream != null) {
						this.ZipSize = basedstream.BasedStreamLength;
					}
				}
				return this.ZipSize;
			} else {
				Console.WriteLine("before getZipSizeImpl, MemoryStorage: {0}", this.ZIPFilename);
				return getZipSizeImpl();
			}
		}

		/// <summary>
		/// Any failure while reading the file length is printed, and the previous ZipSize is
		/// returned unchanged.
		/// </summary>
		long getZipSizeImpl()
		{
            try
            {
                if (File.Exists(this.ZIPFilename))
                {
                    this.ZipSize = new FileInfo(this.ZIPFilename).Length;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("{0}", ex);
            }
			return this.ZipSize;
		}

		#endregion

		/// <summary>
		/// True once an archive is loaded and either holds entries or has an update in progress. A
		/// freshly created empty archive therefore reads as not opened until BeginUpdate has run.
		/// </summary>
		public bool IsOpened {
			get { return zFile != null && (zFile.Count>0 || zFile.IsUpdating); }
		}

		public IEnumerator<ZipEntry> GetEnumerator()
		{
			// Each enumerator takes the UpdateMonitor on creation, so callers must dispose it
			// (foreach does) or the monitor stays held.
			return new MyEnumerator(zFile);
		}

        /// <summary>
        /// Index-based enumerator that reads the entry at the current position on each Current and
        /// rechecks Count on every MoveNext.
        /// </summary>
        class MyEnumerator : IEnumerator<ZipEntry>,IDisposable
        {
			private ZipFile zf;
			private int position = -1;

            public MyEnumerator(ZipFile zf)
            {
				// A null ZipFile means no archive is open; MoveNext then yields nothing and
				// Dispose does nothing.
				zf?.UpdateMonitorEnter();
				this.zf = zf;
            }

            void IDisposable.Dispose()
            {
                zf?.UpdateMonitorExit();
            }

            object IEnumerator.Current => Current;

            public bool MoveNext()
            {
				if (zf == null)
					return false;
				position++;
				return (position < zf.Count);
            }

            public void Reset()
            {
				position = -1;
            }

			public ZipEntry Current {
				get {
					try {
						// Before the first MoveNext (position -1) or past the end, the index
						// lookup fails. That failure is rethrown as InvalidOperationException, as
						// the IEnumerator contract expects for Current.
						return zf.get_EntryByIndex(position);
					} catch (IndexOutOfRangeException) {
						throw new InvalidOperationException();
					}
				}
			}
        }

	
		/// <summary>
		/// Convenience overload that discards the entry CRC.
		/// </summary>
		public MemoryStream ExtractFileToStream(string fileName, out DateTime date, bool bOnlyDate = false)
		{
			long zcrc;
			return ExtractFileToStream(fileName, out date, out zcrc, bOnlyDate);
		}

		public bool IsEntryExist(string entryName)
		{
			if (zFile == null) {
				return false;
			}
			Monitor.Enter(zFile.UpdateMonitor);
			try {
				return zFile.GetEntry(entryName) != null;
			} finally {
				Monitor.Exit(zFile.UpdateMonitor);
			}
		}

		public long GetEntrySize(string entryName)
		{
			if (zFile == null) {
				return 0;
			}
			Monitor.Enter(zFile.UpdateMonitor);
			try {
				var entry = zFile.GetEntry(entryName);
				// A missing entry and an empty entry both give 0.
				return entry == null ? 0 : entry.Size;
			} finally {
				Monitor.Exit(zFile.UpdateMonitor);
			}
		}

		public bool GetEntryCrc(string entryName, out long crc)
		{
			crc = 0;
			if (zFile == null) {
				return false;
			}
			Monitor.Enter(zFile.UpdateMonitor);
			try {
				var entry = zFile.GetEntry(entryName);
				if (entry == null)
					return false;
				crc = entry.Crc;
				return true;
			} finally {
				Monitor.Exit(zFile.UpdateMonitor);
			}
		}

		public bool GetEntryDate(string entryName, out DateTime date)
		{
			date = new DateTime();
			if (zFile == null) {
				return false;
			}
			Monitor.Enter(zFile.UpdateMonitor);
			try {
				var entry = zFile.GetEntry(entryName);
				if (entry == null)
					return false;
				date = entry.DateTime;
				return true;
			} finally {
				Monitor.Exit(zFile.UpdateMonitor);
			}
		}

		/// <summary>
		/// Copies one entry fully into a new MemoryStream rewound to 0. When the entry exists, date
		/// and zcrc are filled from it; otherwise date stays DateTime.Now, zcrc stays 0 and the
		/// result is null. With bOnlyDate the metadata is filled but null is returned, so null
		/// alone does not mean the entry is missing.
		/// </summary>
		public MemoryStream ExtractFileToStream(string fileName, out DateTime date, out long zcrc, bool bOnlyDate = false)
		{
			date = DateTime.Now;
			zcrc = 0;
			if (zFile == null) {
				return null;
			}
			Monitor.Enter(zFile.UpdateMonitor);
			try {
				var entry = zFile.GetEntry(fileName);
				if (entry == null) {
					return null;
				}
				zcrc = entry.Crc;
				date = entry.DateTime;
				if (bOnlyDate) {
					return null;
				}
				MemoryStream stream = new MemoryStream();

				// The UpdateMonitor is always taken before tmpBufLock, here and in
				// ExtractFileToChunkedStream, keeping one lock order across the copying methods.
				lock (tmpBufLock) {
					using (var instream = zFile.GetInputStream(entry)) {
						StreamUtils.Copy(instream, stream, tmpReadBuf);
					}
				}
				stream.Position = 0;
				return stream;
			} finally {
				Monitor.Exit(zFile.UpdateMonitor);
			}
		}

        /// <summary>
        /// Same as ExtractFileToStream, but the copy lands in a ChunkedMemoryStream returned as a
        /// plain Stream.
        /// </summary>
        public Stream ExtractFileToChunkedStream(string fileName, out DateTime date, out long zcrc, bool bOnlyDate = false)
        {
            date = DateTime.Now;
            zcrc = 0;
            if (zFile == null)
            {
                return null;
            }
			Monitor.Enter(zFile.UpdateMonitor);
            try
            {
                var entry = zFile.GetEntry(fileName);
                if (entry == null)
                {
                    return null;
                }
                zcrc = entry.Crc;
                date = entry.DateTime;
                if (bOnlyDate)
                {
                    return null;
                }
                var stream = new ChunkedMemoryStream();

                lock (tmpBufLock)
                {
                    using (var instream = zFile.GetInputStream(entry))
                    {
                        StreamUtils.Copy(instream, stream, tmpReadBuf);
                    }
                }
                stream.Position = 0;
                return stream;
            }
            finally
            {
				Monitor.Exit(zFile.UpdateMonitor);
            }
        }

		/// <summary>
		/// Returns the entry's own input stream rather than a copy. Reading therefore happens after
		/// the UpdateMonitor has been released, and the caller must dispose the stream. Missing
		/// entries and bOnlyDate return null, as in ExtractFileToStream.
		/// </summary>
		public Stream GetFileStream(string fileName, out DateTime date, bool bOnlyDate = false, long? zcrc = null)
		{
			date = DateTime.Now;
			if (zFile == null) {
				return null;
			}
			Monitor.Enter(zFile.UpdateMonitor);
			try {
				var entry = zFile.GetEntry(fileName);
				if (entry == null) {
					return null;
				}
				if (zcrc != null) {
					zcrc = entry.Crc;
				}
				date = entry.DateTime;
				if (bOnlyDate) {
					return null;
				}
				var stream = zFile.GetInputStream(entry);
				// Position is reset only when the stream supports seeking and is non-empty.
				if (stream.CanSeek)
					if (stream.Length > 0)
						stream.Position = 0;
				return stream;
			} finally {
				Monitor.Exit(zFile.UpdateMonitor);
			}
		}

		/// <summary>
		/// Turns a disk path into an entry name with the ZipFile's name transform, then strips the
		/// transformed baseDir. With the default transform, baseDir C:\proj and file
		/// C:\proj\a\b.txt give proj/a/b.txt minus proj/, that is a/b.txt. A file outside baseDir
		/// keeps its full transformed name.
		/// </summary>
		string EntryName(ZipFile zfile, string sourceFile)
		{
			string entryName = zfile.NameTransform.TransformFile(sourceFile);
			if (!string.IsNullOrEmpty(baseDir)) {
				string zipDir = zfile.NameTransform.TransformDirectory(baseDir);
				if (entryName.StartsWith(zipDir))
					entryName = entryName.Substring(zipDir.Length);
			}
			return entryName;
		}

		/// <summary>
		/// Removes an existing archive file before creation; failures are ignored, and memory
		/// storage never touches disk.
		/// </summary>
		void DeleteExistingFile(string destinationZIP)
		{
			if (MemoryStorage)
				return;
			try {
				if (File.Exists(destinationZIP))
					File.Delete(destinationZIP);
			} catch {
			}
		}

		/// <summary>
		/// For a disk archive, replaces any file at destinationZIP with a new empty ZipFile and
		/// records its name; in memory mode the already-open ZipFile is kept. A non-null date
		/// switches the entry factory to a fixed time, so every entry added afterwards carries that
		/// timestamp. Only IOException is turned into false.
		/// </summary>
		public bool CreateNewZIP(string destinationZIP, DateTime? date, bool compress = true)
		{
			try {
				if (!MemoryStorage) {
				  DeleteExistingFile(destinationZIP);
				  zFile = ZipFile.Create(destinationZIP);
				  ZIPFilename = destinationZIP;
				}
				if (date != null) {
					// required for TRACE
					// http://stackoverflow.com/questions/239403/what-are-the-debug-assertion-failed-and-debug-assertion-failed-messagebox-that-o?lq=1
					var zef = zFile.EntryFactory as ZipEntryFactory;
					if (zef != null) {
						zef.Setting = ZipEntryFactory.TimeSetting.Fixed;
						zef.FixedDateTime = date.Value;
					}
				}
			} catch (IOException ex) {
                amazon.lib.Log.Write("ERROR at CreateNewZIP : {0}", ex);
                return false;
			}
			return true;
		}

		/// <summary>
		/// Creates the archive and stages one entry from stream; the entry is written only when
		/// CommitUpdates runs later. With compress false the entry is Stored; otherwise
		/// compressionMethod is used.
		/// </summary>
		public bool CreateNewZIPWithFile(string entryName, string destinationZIP, Stream stream, bool disposeStream, DateTime? date, bool compress = true)
		{
			try {
				if (!CreateNewZIP(destinationZIP, date, compress)) {
					return false;
				}
				zFile.BeginUpdate();
				zFile.Add(new MyStream(stream, disposeStream), entryName, !compress ? CompressionMethod.Stored : compressionMethod);
			} catch (IOException ex) {
				Console.WriteLine("Ex: {0}", ex);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Stages each disk file under entryNames[i] when that name is non-empty, else under the
		/// name EntryName derives. entryNames, when given, must be at least as long as sourceFiles,
		/// and nothing is written before CommitUpdates.
		/// </summary>
		public void AddFileToZIP(string[] sourceFiles, string[] entryNames = null)
		{
			zFile.TryBeginUpdate();
			int count = 0;
			foreach (var sour in sourceFiles) {
				string en = entryNames != null && !string.IsNullOrEmpty(entryNames[count]) ? entryNames[count] : EntryName(zFile, sour);
				count++;
				zFile.Add(sour, en, compressionMethod);
			}
		}

		/// <summary>
		/// Returns false for a missing entry or when the ZipFile refuses the delete; the deletion
		/// itself lands at commit.
		/// </summary>
		public bool DeleteFileFromZIP(string del_file)
		{
			if (!IsEntryExist(del_file))
				return false;
			zFile.TryBeginUpdate();
			try {
				zFile.Delete(del_file);
			} catch (ZipException) {
				return false;
			}
			return true;
		}

        /// <summary>
        /// Stages entryName with new content or, with no content, updates just its date. A seekable
        /// stream is rewound first so the copy MyStream makes starts at byte 0. With no stream, no
        /// writeFunc and no date, there is nothing to do and false is returned. Under the web
        /// runtime the date is dropped; otherwise a non-null date fixes the entry factory's time
        /// before any entry is added.
        /// </summary>
        public bool ReplaceFileInZIP(string entryName, Stream stream, DateTime? date, bool disposeStream = false, Action<Stream> writeFunc = null, Func<long> getLength = null)
		{
			amazon.lib.Log.Write("ReplaceFileInZIP : {0}", entryName);

			if (stream != null) {
				if (stream.CanSeek) {
					stream.Seek(0, SeekOrigin.Begin);
				}
			} else {
				if (date == null && writeFunc == null) {
					return false;
				}
			}
			if (Serializer.WebRuntime) {
				date = null;
			}
			// required for TRACE
			// http://stackoverflow.com/questions/239403/what-are-the-debug-assertion-failed-and-debug-assertion-failed-messagebox-that-o?lq=1			
			if (date != null) {
				Monitor.Enter(zFile.UpdateMonitor);
				try {
					var zef = zFile.EntryFactory as ZipEntryFactory;
					if (zef != null) {
						zef.Setting = ZipEntryFactory.TimeSetting.Fixed;
						zef.FixedDateTime = date.Value;
					}
				} finally {
					Monitor.Exit(zFile.UpdateMonitor);
				}				
			}
			Monitor.Enter(zFile.UpdateMonitor);
			try {
				// Linear scan by exact name. On a match, the old entry is deleted and the new
				// content added, or with only a date the entry's DateTime is set. The method then
				// returns and the finally releases the monitor.
				foreach (ZipEntry zipEntry in zFile) {
					if (zipEntry.Name == entryName) {
						zFile.TryBeginUpdate();
						if (stream != null || writeFunc != null) {
							zFile.Delete(zipEntry.Name);
							zFile.Add(new MyStream(stream, disposeStream, writeFunc, getLength), entryName, compressionMethod);
						} else {
							if (date != null) {
								zipEntry.DateTime = date.Value;
							}
						}
						return true;
					}
				}
			} finally {
				Monitor.Exit(zFile.UpdateMonitor);
			}
			// No existing entry: a date alone cannot create one, so false is returned. Otherwise
			// the content is added as a new entry, outside the monitor.
			if (stream == null && writeFunc == null) {
				return false;
			}
			zFile.TryBeginUpdate();
			zFile.Add(new MyStream(stream, disposeStream, writeFunc, getLength), entryName, compressionMethod);
			return true;
		}

		/// <summary>
		/// Disk-file variant that derives the entry name from entryPath via EntryName. It deletes a
		/// matching entry and stages the file, or just stages the file when no entry matched.
		/// </summary>
		public void ReplaceFileInZIP(string entryPath)
		{
			string entryName = EntryName(zFile, entryPath);
			Monitor.Enter(zFile.UpdateMonitor);
			try {
				foreach (ZipEntry zipEntry in zFile) {
					if (zipEntry.Name == entryName) {
						zFile.TryBeginUpdate();
						zFile.Delete(zipEntry.Name);
						zFile.Add(entryPath, entryName, compressionMethod);
						return;
					}
				}
			} finally {
				Monitor.Exit(zFile.UpdateMonitor);
			}
			zFile.TryBeginUpdate();
			zFile.Add(entryPath, entryName, compressionMethod);
		}

		/// <summary>
		/// Handlers run before the commit, so anything they stage on the ZipFile is written in the
		/// same commit.
		/// </summary>
		public void CommitUpdates()
		{
			if (ok != null) {
				ok(zFile);
			}
			zFile.TryCommitUpdate();
		}

		/// <summary>
		/// Writes the whole zipStream image over ZIPFilename after rewinding it. It does nothing
		/// for memory storage, when ZIPFilename has no directory part, or when no zipStream exists.
		/// </summary>
		protected void Save()
		{
			if (MemoryStorage)
				return;
			// directory may be removed
			if (!string.IsNullOrEmpty(Path.GetDirectoryName(ZIPFilename))) {
				if (zipStream != null) {
					using (var fs = File.Create(ZIPFilename)) {
						byte[] buf = new byte[64 * 1024];
						zipStream.Position = 0;
						StreamUtils.Copy(zipStream, fs, buf);
						fs.Flush();
					}
				}
			}
		}

		public void SetDate(DateTime date)
		{
			this.date = date;
		}

        #region --- IDisposable implement ---

        /// <summary>
        /// Closes the ZipFile, then releases zipStream, and only afterwards stamps the date on a
        /// disk archive, so the close's own writes cannot replace that timestamp. The fields are
        /// nulled, so a second call only repeats UpdateTime.
        /// </summary>
        public virtual void Dispose()
        {
            if (zFile != null) {
                zFile.Close();
                zFile = null;
            }

            if (zipStream != null) {
                zipStream.Dispose();
                zipStream = null;
            }
            if (!MemoryStorage)
                if (this.date != null) {
                    UpdateTime();
                }
        }

        #endregion --- IDisposable implement ---

		/// <summary>
		/// Sets the archive's last write time to date; a missing file or any IO error is silently
		/// ignored.
		/// </summary>
		void UpdateTime()
		{
			try {
				FileInfo fi = new FileInfo(this.ZIPFilename);
				if (!fi.Exists) {
					return;
				}
				fi.LastWriteTime = this.date.Value;
				fi.Refresh();
			} catch {
			}
		}

		/// <summary>
		/// Data source handed to ZipFile.Add. ZipFile reads it through GetSource when the update is
		/// committed, which can be long after the adding call returned.
		/// </summary>
		public class MyStream : IStaticDataSource
		{
			private Stream stream;

            /// <summary>
            /// Without a stream, writeFunc is required and is wrapped in a DelegateStream. With
            /// disposeStream true, the caller's stream itself is used. Otherwise its remaining
            /// bytes are copied into a ChunkedMemoryStream, so the caller may reuse or close its
            /// stream right away.
            /// </summary>
            public MyStream(Stream stream, bool disposeStream, Action<Stream> writeFunc = null, Func<long> getLength = null)
            {
                if (stream == null)
                {
                    if (writeFunc == null)
                        throw new ArgumentNullException("writeFunc");
                    this.stream = new DelegateStream(writeFunc, getLength);
                } else {
                    if (disposeStream) {
                        this.stream = stream;
                    } else {
                        // The copy buffer is sized from the stream length, capped at 64 KB and
                        // floored at 128. A 10,000-byte stream gets 10,000 and a 1 MB stream gets
                        // 65,536. An unseekable stream (hint 0) or one of int.MaxValue bytes or
                        // more (hint -1) gets 128.
                        int hint = 0;
                        if (stream.CanSeek) {
                            hint = stream.Length >= int.MaxValue ? -1 : (int)stream.Length;
                        }
                        this.stream = new MindTouch.IO.ChunkedMemoryStream();
                        int bufsize = Math.Min(64 * 1024, hint);
                        if (bufsize < 128) {
                            bufsize = 128;
                        }
                        StreamUtils.Copy(stream, this.stream, new byte[bufsize]);
                    }
                    // Rewound so ZipFile reads from the first byte.
                    if (this.stream.CanSeek) {
						this.stream.Position = 0;
                    }
                }
			}

			public Stream GetSource()
			{
				return stream;
			}
		}
	}
}
