/*
 * Implements the project Storage interface on top of one ZipManager, forwarding entry lookup,
 * opening, replacement and commits to it. Instances come only from Create, which makes a new
 * archive, or Open, which opens a project's archive file. Both use the archive's own directory as
 * the ZipManager base directory, so entry names become relative to it. Close disposes the manager,
 * and a second Close does nothing.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;

namespace ralveto
{
	/// <summary>
	/// Project storage as ZIP
	/// </summary>
	public class ZipStorage : Storage
    {
        private ZipStorage()
            : base()
        {

        }

        public ZipManager zipManager { get; protected set; }

        public override Stream OpenEntry(string path) {
			DateTime date;
			return zipManager.GetFileStream(path, out date);
		}

		/// <summary>
		/// Exposes the ZipFile's lock so callers can serialize with ZipManager's locked reads; it
		/// requires an open archive.
		/// </summary>
		public override object UpdateMonitor {
			get { return zipManager.zipFile.UpdateMonitor; }
		}

        public override void AddUpdateEventHandler(ICSharpCode.SharpZipLib.Zip.UpdateEventHandler handler)
        {
            zipManager.zipFile.updateEvent += handler;
        }

        public override string GetEntryName(string path, bool showLog)
        {
            return path;
        }
        

        /// <summary>
        /// Copies name, CRC and date into a ProjectEntry, or returns null when the entry is absent;
        /// every entry found is reported as a file.
        /// </summary>
        public override ProjectEntry GetEntry(string entryName)
		{
			ZipEntry entry = zipManager.zipFile.GetEntry(entryName);
			if (entry == null) {
				return null;
			}
			var pentry = new ProjectEntry();
			pentry.Name = entry.Name;
			pentry.Crc = entry.Crc;
			pentry.DateTime = entry.DateTime;
			pentry.IsFile = true;
			return pentry;
		}

        /// <summary>
        /// Reports where the entry lies in the archive file. Returns true only when the entry was
        /// located and is Stored, so the bytes at that offset are its uncompressed content and can
        /// be read straight from fullFileName.
        /// </summary>
        public override bool GetEntryFileInfo(string path, out string fullFileName, out long offset)
        {
            fullFileName = this.zipManager.ZIPFilename;
            long size;
            long compressedSize;
            CompressionMethod method;
            offset = this.zipManager.zipFile.LocateEntry(path, out size, out compressedSize, out method);
            return offset >= 0 && method == CompressionMethod.Stored;
        }

		public override bool IsEntryExist(string entryName) {
			return zipManager.IsEntryExist(entryName);
		}

		/// <summary>
		/// Left empty; ZipManager's edit methods call TryBeginUpdate themselves.
		/// </summary>
		public override void TryBeginUpdate()
		{
		}

		public override void CommitUpdates() {
			zipManager.CommitUpdates();
		}


		public override bool ReplaceFileInZIP(string entryName, Stream stream, DateTime? date, bool disposeStream = false,
            Action<Stream> writeFunc = null, Func<long> getLength = null)
		{
			return zipManager.ReplaceFileInZIP(entryName, stream, date, disposeStream, writeFunc, getLength);
		}


		static public ZipStorage Create(string destinationZIP, DateTime? date, bool compress = true)
		{
			var zipStorage = new ZipStorage();
			zipStorage.zipManager = new ZipManager(Path.GetDirectoryName(destinationZIP));
			if (!zipStorage.zipManager.CreateNewZIP(destinationZIP, date, compress)) {
				return null;
			}
			return zipStorage;
		}

		/// <summary>
		/// Opens the project file read-write and returns null when opening fails. A missing file
		/// still yields a storage whose manager has no open archive.
		/// </summary>
		static public ZipStorage Open(Project project)
		{
            string path = project.ProjectPath;
            var zipStorage = new ZipStorage();
            zipStorage.zipManager = new ZipManager(Path.GetDirectoryName(path));
            if (!zipStorage.zipManager.OpenZip(path, FileAccess.ReadWrite)) {
                return null;
            }
			return zipStorage;
		}

        public override void Close() {
			if (zipManager != null) {
				zipManager.Dispose();
				zipManager = null;
			}
		}
	}
}
