/*
 * Declares a project's document and content contracts, the enums that name file types, location
 * kinds, change bits and content subtypes, and a storage layer that keeps entries as files under
 * one folder beside a SQLite database. Storage gives every operation a do-nothing default, so a
 * subclass overrides only what it supports. FolderStorage.Open attaches to an existing folder,
 * while Create wipes the folder, builds the schema in one transaction and returns the opened
 * storage. Callers that change storage are expected to bracket the work with UpdateMonitorEnter
 * and UpdateMonitorExit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SQLite;
using System.Collections;
using System.Threading;
using ralveto.db;
using ralveto.difference;
using vim;
using amazon.lib;

namespace ralveto
{
    public partial class Project: IEnumerable, IDisposable, IEnumerable<ProjectEntry>
    {
        /// <summary>
        /// A document in a project: its identity, path and body, plus calls that save it, remove it
        /// and move between its revisions.
        /// </summary>
        public interface IDocument {
            string UUID { get; }

            List<string> path { get; }
            IContent Body { get;}

            string author { get; }
            DateTime created { get; }

            bool removed { get; set; }
             
            bool Remove();

            bool SaveChanges();

            bool IsChanged();

            ProjectRev Revision();
            List<ProjectRev> Revisions();
            IDocument SelectRevision(ProjectRev revision);
            bool RestoreRevision(ProjectRev revision);
            bool RemoveViewerRevision();
            void UpdateAfterSynk();
        }

        /// <summary>
        /// Content that can have several stored locations, reached either by ContentSubtype or by a
        /// plain index from 0 up to the count Pathes returns.
        /// </summary>
        public interface IContent
        {
            /// <summary>Bits of a content location's cloud_flags.</summary>
            public static class CFile
            {
                /// <summary>
                /// Each member takes its value from ItemLocation.Flags, so these bits can be tested
                /// directly against a location's stored flags.
                /// </summary>
                public enum CloudFlags { CLOUD_EXIST = ItemLocation.Flags.CLOUD_EXIST, CF_METHOD_MASK = ItemLocation.Flags.COMPRESS_MASK,
                    CF_METHOD_DEFLATE = ItemLocation.Flags.DEFLATE, CF_METHOD_LZMA = ItemLocation.Flags.LZMA2 }
            }

            Project project { get; }
            int content_id { get; }

            int revision_id { get; set; }

            bool isPart { get; }

            string LocalPath(ContentSubtype subtype, string branchFolder = null);
            string FullLocalPath(ContentSubtype subtype, string branchFolder = null);

            bool IsLocalExist(ContentSubtype subtype, string branchFolder = null);

            Stream GetStream(ContentSubtype subtype, string branchFolder = null);

            string CloudPath(ContentSubtype subtype);

            int GetIndexBySubtype(ContentSubtype subtype);

            int Pathes();

            string LocalPathByIndex(int indx, string branchFolder = null);

            string FullLocalPathByIndex(int indx, string branchFolder = null);

            bool IsLocalExistByIndex(int indx, string branchFolder = null);
            Stream GetStreamByIndex(int indx, string branchFolder = null);
            string CloudPathByIndex(int indx);

            ItemLocation GetLocation(int indx);

            bool IsEmpty(int indx);

            bool UpdateLocation(int indx, ItemLocation location);

            bool IsLocalEquals(byte[] otherLocation);

            void Delete(string branchFolder = null);
        }

        /// <summary>
        /// Many names share one value, so parsing any alias by name gives the same member.
        /// Converting a shared value back to text may return any of its names.
        /// </summary>
        public enum FileType
        {
            Unknown,
            VimTable,
            Screenshot,
            Marker,
            Track,
            Sound,
            Sheets,
            Views,
            Scene = VimTable,
            /// <summary>
            /// Views is 7, so File is 8, the only value that no alias repeats.
            /// </summary>
            File = Views + 1, // misc file entry, a JSON item named by its title
            // names the cloud library (amazon) uses
            None = Unknown,
            unknown = Unknown,
            Settings = Unknown, // named by its whole path
            SCENE = Scene,
            FileType_Scene = Scene,
            Bson = VimTable,
            Misc = VimTable,
            Screenshots = Screenshot,
            SCREENSHOT = Screenshot,
            image = Screenshot,
            Tracks = Track,
            TRACK = Track,
            track = Track,
            FileType_Track = Track,
            BinaryTracks = Track,
            fileTrackKey = Track,
            track_meta = Track,
            Sounds = Sound,
            fileTrackWav = Sound,
            SHEET = Sheets,
            sheet = Sheets,
            fileSheet = Sheets,
            FileType_Sheet = Sheets,
            VIEWPOINT = Views,
            view = Views,
            FileType_ViewPoint = Views,
            kMisc = Screenshot, // the viewer (ui) asks screenshot titles with it
        }

        /// <summary>
        /// Compares two item sequences and returns what differs between them.
        /// </summary>
        public delegate ralveto.difference.Changes GetChangesDelegate(IEnumerable lst1, IEnumerable lst2);

        public delegate bool MessageBoxRequest(string message, string title);

        public delegate String ItemNewGuidDelegate ();

        public enum LocationType
        {
            Unknown,
            Screenshot,
            Thumb,
            Track,
            Sheet,
            video_file = Thumb,
            video_image = Screenshot,
            video_link = Track,
        }

        /// <summary>
        /// Bits combine, so a value can mark several kinds of change. For example SCENE | SHEETS is
        /// 0b_0010_0010, which is 34.
        /// </summary>
        [Flags]
        public enum ChangesFlags
        {
            NONE = 0b_0000_0000,
            INFO = 0b_0000_0001,
            SCENE = 0b_0000_0010,
            MOVIES = 0b_0000_0100,
            SCREENSHOTS = 0b_0000_1000,
            MARKERS = 0b_0001_0000,
            SHEETS = 0b_0010_0000,
            VIEWS = 0b_0100_0000,
            PARAMS = 0b_1000_0000,
            /// <summary>
            /// The ninth bit, 256, sits past the byte that holds the other flags.
            /// </summary>
            UNKNOWN = 0b_1_0000_0000,
        }

        public enum ContentSubtype
        {
            Preview,
            Image,
            Track,
            Sound,
            Sheet,
            /// <summary>
            /// NumElems is 5, the count of distinct subtypes. The aliases below come after it so
            /// they cannot shift that count.
            /// </summary>
            NumElems,
            none = Preview,
            SmallPreview = Preview,
            THUMBNAIL = Preview,
            kSMALL = Preview, // names the viewer (ui) uses
            kNORMAL = Image,
            Original = Sheet,
            sheets = Sheet,
            Tiles = Sheet,
            CONTENT_2D = Sheet,
        }
    }

    /// <summary>
    /// Every virtual member returns null, false or nothing unless a subclass overrides it.
    /// </summary>
    public abstract class Storage
    {
        public virtual Stream OpenEntry(string path)
        {

            return null;
        }

        /// <summary>
        /// Changed only while the monitor is held. It rises by one on each Enter and falls on each
        /// Exit, so it shows how deeply the current holder has nested.
        /// </summary>
        int debug_monitor_counter = 0;

        object updateMonitor = new object();
        public virtual object UpdateMonitor
        {
            get
            {
                return updateMonitor;
            }
        }
        /// <summary>
        /// UpdateEventHandler is SharpZipLib's type, and the base ignores the handler.
        /// </summary>
        public virtual void AddUpdateEventHandler(ICSharpCode.SharpZipLib.Zip.UpdateEventHandler handler)
        {

        }
        public virtual string GetEntryName(string path, bool showLog)
        {

            return null;
        }
        public virtual bool GetEntryFileInfo(string path, out string fullFileName, out long offset)
        {

            fullFileName = null;
            offset = 0;
            return false;
        }
        public virtual ProjectEntry GetEntry(string name)
        {

            return null;
        }
        public virtual bool IsEntryExist(string entryName)
        {

            return false;
        }

        public virtual void Close()
        {

        }

        public virtual void TryBeginUpdate()
        {

        }

        public virtual void CommitUpdates()
        {

        }
        /// <summary>
        /// The base replaces nothing and reports false.
        /// </summary>
        public virtual bool ReplaceFileInZIP(string entryName, Stream stream, DateTime? date, bool disposeStream = false, Action<Stream> writeFunc = null, Func<long> getLength = null)
        {

            return false;
        }

        /// <summary>
        /// Each call must be matched by UpdateMonitorExit on the same thread. Monitor.Exit throws
        /// if the calling thread does not hold the lock.
        /// </summary>
        public void UpdateMonitorEnter ()
        {
            System.Threading.Monitor.Enter(this.UpdateMonitor);

            debug_monitor_counter++;
        }

        public void UpdateMonitorExit()
        {
            // The counter drops before the lock is released, so it never changes outside the lock.
            debug_monitor_counter--;

            System.Threading.Monitor.Exit(this.UpdateMonitor);
        }
    }




    /// <summary>
    /// Stores entries as plain files under folderPath, and keeps a SQLite connection to a ".db"
    /// file in the same folder.
    /// </summary>
    public class FolderStorage : Storage
    {
        public string folderPath {get; protected set; }
        public SQLiteConnection dbc;

        /// <summary>
        /// Private, so instances come only from Open or Create.
        /// </summary>
        private FolderStorage()
        {

        }


        public string EntryFullFileName(string path)
        {
            return System.IO.Path.Combine(folderPath, path); 
        }


        
        /// <summary>
        /// The folder layout maps paths one to one, so the entry name is the path itself.
        /// </summary>
        public override string GetEntryName(string path, bool showLog)
        {
            return path;
        }

       
        public override Stream OpenEntry(string path)
        {
            string name = GetEntryName(path, true);
            // A null or empty path gives null and opens nothing.
            if (string.IsNullOrEmpty(name)) return null;

            string fileName = Path.Combine(folderPath, name);

            // File.OpenRead throws if the file is missing. The caller owns and must dispose the
            // returned stream.
            return File.OpenRead(fileName);
		}


        public override bool GetEntryFileInfo(string path, out string fullFileName, out long offset)
        {
            // Every entry is a whole file, so data starts at offset 0. True comes back without
            // checking that the file exists.
            fullFileName = EntryFullFileName(path);
            offset = 0;
			return true;
		}


        public override bool IsEntryExist(string entryName)
        {
            return this.GetEntry(entryName)!=null;
        }

        public override void Close()
        {
            // Copying the field first lets the lock be taken on the connection itself. Clearing
            // dbc inside the lock keeps later code from seeing a connection that is closing.
            if (dbc != null)
            {
                var conn = dbc;
                lock (conn)
                {
                    dbc = null;
                    conn.Close();
                }
            }
        }

        public static FolderStorage Open(string folderPath)
        {
            FolderStorage s = new FolderStorage ();
            s.folderPath = folderPath;
            var path = Path.Combine(folderPath, ".db");
            // The true argument tells sqlite-net to store DateTime values as ticks.
            s.dbc = new SQLiteConnection(path, true);
            return s;
        }

        /// <summary>
        /// Any existing folder at folderPath is deleted with all of its contents before a fresh one
        /// is made.
        /// </summary>
        public static FolderStorage Create(string folderPath)
        {
            if (Directory.Exists(folderPath))
            {
                Directory.Delete(folderPath, true);
            }

            Directory.CreateDirectory(folderPath);

            FolderStorage s = FolderStorage.Open(folderPath);
            if (vim.HostApp.runtime == vim.HostApp.Runtime.Native || vim.HostApp.runtime == vim.HostApp.Runtime.Unity)
            {
                // Write-ahead logging is switched on only under the Native and Unity runtimes.
                // Other runtimes keep SQLite's default journal.
                s.dbc.ExecuteScalar<string>("PRAGMA journal_mode = wal");
            }

            // All tables and seed rows are written in one transaction, so one commit stores the
            // whole schema.
            s.dbc.BeginTransaction();

            s.dbc.CreateTable<ProjectProp>();
            {
                ProjectProp pp = new ProjectProp();
                // Inserts one property row for each id from 0 to 31, cast to ProjectPropType. The
                // same object is reused, and only its id changes between inserts.
                for (int i = 0; i < 32; i++)
                {
                    pp.id = (ProjectPropType)i;
                    s.dbc.Insert(pp);
                }
            }

            s.dbc.CreateTable<ProjectRev>();

            s.dbc.CreateTable<Content>();

            s.dbc.CreateTable<Document>();

            s.dbc.CreateTable<DocumentContent>();

            s.dbc.CreateTable<DocumentPart>();

            s.dbc.CreateTable<DocumentPartContent>();

            // CloudFileFingerprint is made where the first fingerprint is recorded (recordMobileCopyFingerprints): the schema check refuses the
            // table without rows

            s.dbc.CreateTable<CloudContent>();

            s.dbc.CreateTable<ImportLocal>();

            // Until this commit, none of the tables or rows created above is written to the
            // database.
            s.dbc.Commit();

            return s;
        }
    }
}
