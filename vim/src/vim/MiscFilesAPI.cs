/*
 * Manages a project's auxiliary items (screenshots, tracks, sheets and viewpoints) on three
 * layers: the singleton MiscFilesAPI keeps the user-facing Project.MiscFileItem lists, the nested
 * Cache keeps SMiscFileItem records with a pending-operation log, and a replaceable Web object
 * talks to the remote side. Cache data lives either in the project archive (ZipStorage) or in a
 * per-bucket folder under a static working folder (FolderStorage), and extracted item files go to
 * a disk cache under that same folder. A local change builds an SMiscFileOperation; beginOperation
 * applies and logs it in the cache, sends it through Web, and endOperation reconciles cache and
 * user lists, answers the caller and raises events. SyncList pulls the server list with
 * GetChanges, and UploadChanges replays logged operations one at a time.
 * FolderStorage.SetWorkingFolder must run before OpenProject for any storage to be used, and Flush
 * (or FlushCache) must run before CloseProject to keep changes.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Threading;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using LitJson;
using SilentOrbit.ProtocolBuffers;
using amazon.lib;
using ralveto;

namespace vim {
	/// <summary>
	/// Static state is one process-wide instance with its Web layer and Cache; nearly every public
	/// method first checks that a project is open and otherwise answers UnexpectedError or returns
	/// null.
	/// </summary>
	public class MiscFilesAPI {
		/// <summary>
		/// Default remote layer whose every call reports no connection or offline. Operations
		/// therefore complete locally with failure codes unless SetWebAPI installs a subclass that
		/// overrides these virtual methods.
		/// </summary>
		public class Web {
			public Web() {
			}
			/// <summary>
			/// Answers synchronously with NoConnections; RequestItem passes any non-Ok result to
			/// every waiting callback for that item part.
			/// </summary>
			public virtual void Request_DownloadFile(string url, string outputFileName, Action<Result> answer) {
				if (answer != null) {
					answer(Result.NoConnections);
				}
			}
			/// <summary>
			/// Anything but Ok makes UploadChanges and uploadStep stop, and makes SyncList queue
			/// its request for OnConnectionEstablished.
			/// </summary>
			public virtual Result MiscfileOperationEnabled() {
				return Result.Offline;
			}
			/// <summary>
			/// The same operation object is handed back so the callers can compare its
			/// projectReference with the project open now.
			/// </summary>
			public virtual void MiscFileOperationExec(SMiscFileOperation op, Action<Result, SMiscFileOperation> answer) {
				if (answer != null) {
					answer(Result.NoConnections, op);
				}
			}
		}

		public class Cache {
			/// <summary>
			/// Base storage that does nothing: reads return null, writes and deletes are ignored.
			/// Cache uses it when no working folder is set, and its UpdateMonitor is the object
			/// Cache locks while loading and extracting.
			/// </summary>
			public class Storage {
				protected object updateMonitor = new object();
				public Storage() {
				}
				/// <summary>
				/// Virtual so ZipStorage can return the project's monitor instead of its own.
				/// </summary>
				public virtual object UpdateMonitor {
					get {
						return this.updateMonitor;
					}
				}
				/// <summary>
				/// Relative item paths that Cache.load reads; null means there are no items to
				/// load.
				/// </summary>
				public virtual List<string> GetItemsDirs() {
					return null;
				}
				public virtual Stream OpenEntry(string path, bool item = false) {
					return null;
				}
				/// <summary>
				/// dt is always assigned, with the default DateTime when nothing is found.
				/// </summary>
				public virtual Stream OpenEntry(string path, out DateTime dt, bool item = false) {
					dt = new DateTime();
					return null;
				}
				/// <summary>
				/// stream is copied into the entry and writeFunc may then write directly into the
				/// target; either may be null.
				/// </summary>
				public virtual void ReplaceEntry(string path, Stream stream, bool disposeStream = false, Action<Stream> writeFunc = null) {
				}
				public virtual void DeleteDir(string path) {
				}
				public virtual void CommitUpdates() {
				}
			}

			/// <summary>
			/// Keeps entries as plain files under folder_path/&lt;bucketName&gt;/. folder_path is
			/// static and shared by every instance, so SetWorkingFolder must run before the first
			/// one is built; Cache only builds one after checking that it is set.
			/// </summary>
			public class FolderStorage : Storage {

				/// <summary>
				/// Always ends with a directory separator, which lets callers append relative paths
				/// by plain string concatenation.
				/// </summary>
				public string project_folder_path;

				public FolderStorage(string bucketName) {
					project_folder_path = Path.Combine(folder_path, bucketName) + Path.DirectorySeparatorChar;
				}

				public static string folder_path { get; set; }

				/// <summary>
				/// Example: a working folder /work makes the cache root /work/.files_cache. While
				/// folder_path is empty, Cache treats caching as switched off.
				/// </summary>
				public static void SetWorkingFolder(string projectsWorkingFolder) {
					FolderStorage.folder_path = Path.Combine(projectsWorkingFolder, ".files_cache");
				}

				/// <summary>
				/// No item list here, so Cache.load on a folder storage reads only the 'log' entry.
				/// </summary>
				public override List<string> GetItemsDirs() {
					return null;
				}

				public override Stream OpenEntry(string path, bool item = false) {
					DateTime d;
					return OpenEntry(path, out d, item);
				}

				/// <summary>
				/// Resolves the path in this order: with item set the entry name 'item' is
				/// appended; a path that already exists as a file, or is rooted, is used as given;
				/// otherwise it is taken relative to project_folder_path and normalised by
				/// GetFullPath. A missing file or any exception yields null and the default date;
				/// the caller owns and disposes the read-only stream.
				/// </summary>
				public override Stream OpenEntry(string path, out DateTime date, bool item = false) {
					Stream stream = null;
					date = new DateTime();
					try {
						string temp_path_rel = item ? Path.Combine(path, "item") : path;
						// Example: 'Views/a' with item true, not an existing file, becomes
						// <project folder>/Views/a/item.
						string temp_path = File.Exists(temp_path_rel) || Path.IsPathRooted(path) ? temp_path_rel : Path.GetFullPath(this.project_folder_path + temp_path_rel);
						if (File.Exists(temp_path)) {
							stream = new FileStream(temp_path, FileMode.Open, FileAccess.Read);
							date = new FileInfo(temp_path).LastWriteTime;
						}
					} catch (Exception e) {
						Log.Write("Failed FolderStorage.OpenEntry : '{0}'", e.Message);
					}
					return stream;
				}

				/// <summary>
				/// Static so caches backed by the archive can still write extracted files to the
				/// disk cache. Creates the parent directory, creates or truncates the target,
				/// rewinds a seekable source before copying, then lets writeFunc write after the
				/// copied data. Failures are only logged, so callers get no result.
				/// </summary>
				public static void DoReplaceEntry(string full_path, Stream stream, bool disposeStream = false, Action<Stream> writeFunc = null) {
					try {
						string dir = Path.GetDirectoryName(full_path);
						if (!Directory.Exists(dir)) {
							Directory.CreateDirectory(dir);
						}
						using (FileStream fs = new FileStream(full_path, System.IO.FileMode.Create, System.IO.FileAccess.Write)) {
							if (stream != null) {
								if (stream.CanSeek) {
									stream.Seek(0, SeekOrigin.Begin);
								}
								StreamUtils.Copy(stream, fs, new byte[56636]);
								// The source is disposed only when disposeStream is set; otherwise
								// the caller keeps ownership.
								if (disposeStream) {
									stream.Dispose();
								}
							}
							if (writeFunc != null) {
								writeFunc(fs);
							}
						}
					} catch (Exception e) {
						Log.Write("Failed FolderStorage.DoReplaceEntry : '{0}'", e.Message);
					}
				}
				/// <summary>
				/// Relative paths that climb out of the project folder, such as '../x', are logged
				/// and nothing is written.
				/// </summary>
				public override void ReplaceEntry(string path, Stream stream, bool disposeStream = false, Action<Stream> writeFunc = null) {
					string full_path = project_folder_path + path;
					if (!IsPathInside(project_folder_path, full_path)) {
						Log.Write("Failed FolderStorage.ReplaceEntry : '{0}' is outside of the cache folder", path);
						return;
					}
					DoReplaceEntry(full_path, stream, disposeStream, writeFunc);
				}

				/// <summary>
				/// The path may name a file or a directory; both are removed if present, the
				/// directory recursively. An empty path resolves to the project folder itself,
				/// which IsPathInside rejects because the checked path loses its trailing
				/// separator, so nothing is deleted.
				/// </summary>
				public override void DeleteDir(string path) {
					try {
						string full_path = project_folder_path + path;
						if (!IsPathInside(project_folder_path, full_path)) {
							Log.Write("Failed FolderStorage.DeleteDir : '{0}' is outside of the cache folder", path);
							return;
						}
						if (File.Exists(full_path)) {
							File.Delete(full_path);
						}
						if (Directory.Exists(full_path)) {
							Directory.Delete(full_path, true);
						}
					} catch (Exception e) {
						Log.Write("Failed FolderStorage.DeleteDir : '{0}'", e.Message);
					}
				}
			}

			/// <summary>
			/// Maps cache entries onto the project archive: marker entries live under the
			/// '..files/' prefix, and item records are built from the project's own file lists
			/// rather than stored entries. project may be null between uses; Cache.GetItemFile
			/// reopens it for a single call when needed.
			/// </summary>
			public class ZipStorage : Storage {
				public Project project;
				/// <summary>
				/// Added by ExistEntry and ReplaceEntry to every path, and by OpenEntry only to
				/// bare names without a directory part.
				/// </summary>
				string markers_folder = "..files/";
				/// <summary>
				/// Paths handed out by RegisterTempFilePath, kept so CleanupTempFiles can delete
				/// them.
				/// </summary>
				List<string> tmpFilePaths = new List<string>();
				public ZipStorage(Project project) {
					this.project = project;
				}
				/// <summary>
				/// Returns the monitor of project.storage, so locks taken through this cache and
				/// through that storage exclude each other; throws when project is null.
				/// </summary>
				public override object UpdateMonitor {
					get {
						return this.project.storage.UpdateMonitor;
					}
				}
				/// <summary>
				/// Creates the nested temp folder when missing and returns a random file name
				/// inside it; only the path is produced, no file is created.
				/// </summary>
				string RegisterTempFilePath() {
					string commonAppDataPath = System.IO.Path.GetTempPath();
					commonAppDataPath = System.IO.Path.Combine(commonAppDataPath, "Daltalia");
					commonAppDataPath = System.IO.Path.Combine(commonAppDataPath, "Cloud");
					DirectoryInfo di = new DirectoryInfo(commonAppDataPath);
					if (!di.Exists) {
						di.Create();
					}
					commonAppDataPath = System.IO.Path.Combine(commonAppDataPath, System.IO.Path.GetRandomFileName());
					tmpFilePaths.Add(commonAppDataPath);
					return commonAppDataPath;
				}
				/// <summary>
				/// The first exception ends the loop and is ignored, and the list is not cleared.
				/// </summary>
				void CleanupTempFiles() {
					try {
						foreach (var filePath in tmpFilePaths) {
							File.Delete(filePath);
						}
					} catch {
					}
				}
				/// <summary>
				/// Collects item paths for the four item-bearing file types, asking MakeItemPath
				/// for the thumbnail form where IsNeedThumb says so. The dictionary filters
				/// duplicates while the list keeps first-seen order, so Cache.load reads each path
				/// once.
				/// </summary>
				public override List<string> GetItemsDirs() {
					List<string> d = new List<string>();
					Dictionary<string, string> all = new Dictionary<string, string>();
					Project.FileType[] tt = new Project.FileType[] { Project.FileType.Screenshot, Project.FileType.Track, Project.FileType.Sheets, Project.FileType.Views };
					foreach (var t in tt) {
						var lst = this.project.GetFilesList(t);
						foreach (var guid in lst) {
							var path = Project.MakeItemPath(t, guid, Project.IsNeedThumb(t));
							if (!all.ContainsKey(path)) {
								d.Add(path);
								all.Add(path, path);
							}
						}
					}
					return d;
				}
				/// <summary>
				/// Checks the archive for path under the markers prefix.
				/// </summary>
				public bool ExistEntry(string path) {
					return this.project.IsEntryExist(markers_folder + path);
				}
				public override Stream OpenEntry(string path, bool isItem = false) {
					DateTime d;
					return OpenEntry(path, out d, isItem);
				}
				/// <summary>
				/// With isItem the archive is not read for data: the last path segment is the guid,
				/// the item is looked up in the project and serialised into a new in-memory
				/// SMiscFileItem, dated with the archive entry time (default if the entry is
				/// absent). An unknown item gives null. Without isItem the file stream comes from
				/// the project.
				/// </summary>
				public override Stream OpenEntry(string path, out DateTime date, bool isItem = false) {
					date = new DateTime();
					if (isItem) {
						string temp_path = path;
						string guid = Path.GetFileName(temp_path);
						Project.FileType ft = Project.GetTypeFromPath(temp_path);
						Project.MiscFileItem item;
						this.project.getItemInfoByGuid(guid, ft, out item);
						if (item != null) {
							var entry = this.project.GetEntry(temp_path);
							date = entry != null ? entry.DateTime : new DateTime();
							var sMiscFileItem = item.create(date);
							MemoryStream ms = new MemoryStream();
							SMiscFileItem.Serialize(ms, sMiscFileItem);
							ms.Position = 0;
							return ms;
						} else
							return null;
					} else {
						// Example: 'log' becomes '..files/log', while 'Views/abc' is read
						// unchanged.
						if (string.IsNullOrEmpty(Path.GetDirectoryName(path)))
							path = markers_folder + path;
						return this.project.GetFileStream(path, out date);
					}
				}
				/// <summary>
				/// Writes into the in-memory archive only; CommitUpdates is what saves the project.
				/// </summary>
				public override void ReplaceEntry(string path, Stream stream, bool disposeStream = false, Action<Stream> writeFunc = null) {
					this.project.ReplaceFileInZIP(markers_folder + path, stream, null, disposeStream, writeFunc);
				}

				/// <summary>
				/// Does nothing; Cache.save still calls it per deleted item after handing the
				/// deleted list to the project's UpdateMiscItem.
				/// </summary>
				public override void DeleteDir(string path) {
				}
				/// <summary>
				/// Saves the whole project archive.
				/// </summary>
				public override void CommitUpdates() {
					this.project.FlushAndSave();
				}
			}

			const string prefix = ".files";
			/// <summary>
			/// Current storage: the archive, the cloud bucket folder, or the inert base Storage
			/// when no working folder is set; null after CloseProject.
			/// </summary>
			Storage storage;
			/// <summary>
			/// The archive storage kept for reading sheets, views and the id even after storage
			/// switched to a bucket folder for a cloud project; null when OpenProject got no
			/// project.
			/// </summary>
			ZipStorage storageZip = null;
			ProjectReference projectReference;
			/// <summary>
			/// Identity of a local project's disk cache; its guid names the folder under
			/// folder_path.
			/// </summary>
			public SMarkerCacheId cacheId {
				get;
				private set;
			}
			/// <summary>
			/// Keyed lookup and ordered list of the same cache items; every add and remove in this
			/// class updates both.
			/// </summary>
			Dictionary<string, SMiscFileItem> itemsMap = new Dictionary<string, SMiscFileItem>();
			List<SMiscFileItem> itemsList = new List<SMiscFileItem>();
			/// <summary>
			/// Items removed since the last save; save deletes their cached files, passes them to
			/// the project and then clears the list.
			/// </summary>
			List<SMiscFileItem> itemsDeleted = new List<SMiscFileItem>();
			/// <summary>
			/// Operations not yet confirmed by the server, persisted under the entry 'log' and
			/// replayed by UploadChanges; its changed flag decides whether save rewrites the entry.
			/// </summary>
			SMiscFileOperations log = new SMiscFileOperations();

			/// <summary>
			/// Deletes the disk cache of a project without opening it as current: cloud projects
			/// use their bucket name, local ones read the archive's id entry for the folder guid.
			/// The do/while(false) lets the cloud branch skip the archive read with break. Any
			/// failure, including a missing id entry, leaves nothing deleted and raises nothing.
			/// </summary>
			public static void ClearCache(global::ralveto.ProjectReference item) {
				string full_path = null;
				do {
					if (item.IsCloudProject()) {
						full_path = Path.Combine(Cache.FolderStorage.folder_path, item.BucketName);
						break;
					}
					if (!string.IsNullOrEmpty(item.FilePath)) {
						try {
							using (var p = Project.Open(item.FilePath, null, true, false)) {
								var storage = new ZipStorage(p);
								using (var miscFilesStream = storage.OpenEntry("id", false)) {
									if (miscFilesStream != null) {
										var mfi = SMarkerCacheId.Deserialize(miscFilesStream);
										full_path = Path.Combine(Cache.FolderStorage.folder_path, mfi.guid);
									}
								}
							}
						} catch {
						}
					}
				} while (false);
				if (!string.IsNullOrEmpty(full_path)) {
					try {
						if (Directory.Exists(full_path)) {
							Directory.Delete(full_path, true);
						}
					} catch {
					}
				}
			}

			/// <summary>
			/// Copies item references, so both caches afterwards share the same SMiscFileItem
			/// objects; the pending log and storage are not copied.
			/// </summary>
			public void CopyItemsFrom(Cache _other) {
				this.itemsDeleted.Clear();
				this.itemsList.Clear();
				this.itemsMap.Clear();
				foreach (var item in _other.itemsDeleted) {
					this.itemsDeleted.Add(item);
				}
				foreach (var item in _other.itemsList) {
					this.itemsList.Add(item);
					this.itemsMap.Add(item.Key, item);
				}
				// Any nonzero mask marks the copy as changed, so the next Flush writes it.
				this.changed = 192;
			}

			/// <summary>
			/// Set when the id entry must be written by the next save, which clears it.
			/// </summary>
			bool bSaveCacheId = false;

			/// <summary>
			/// changed is a bit mask with one bit per SMiscFileOperation.FileType value.
			/// </summary>
			public bool Changed {
				get {
					return changed > 0;
				}
			}
			int changed = 0;
			private void ClearChanged() {
				changed = 0;
			}

			/// <summary>
			/// While true, SetCacheChanged ignores every call, so nothing is marked and no
			/// OnCacheChanged event fires.
			/// </summary>
			public bool projectSavingInProcess = false;

			/// <summary>
			/// Sets or clears bit 1 &lt;&lt; typ and raises OnCacheChanged only when that bit
			/// actually flips. Example: a type with value 2 uses bit 4; marking it twice raises one
			/// event, and clearing it later raises another. The event always goes through the
			/// singleton Instance, also for separate caches such as those made by Export.
			/// </summary>
			public void SetCacheChanged(SMiscFileOperation.FileType typ, bool b, string msg = null) {
				if (projectSavingInProcess) {
					return;
				}
				int i = 1 << (int)typ;
				bool bChanged = false;
				if (b) {
					if ((changed & i) == 0) {
						changed |= i;
						bChanged = true;
					}
				} else if ((changed & i) != 0) {
					changed &= ~i;
					bChanged = true;
				}
				if (bChanged && MiscFilesAPI.Instance.OnCacheChanged != null) {
					MiscFilesAPI.Instance.OnCacheChanged(b, typ, msg);
				}
			}


			/// <summary>
			/// Only sheets and viewpoints map to their own types; every other item type counts as
			/// Unknown.
			/// </summary>
			private SMiscFileOperation.FileType TypeEnumToSFileType(SMiscFileItem.TypeEnum t) {
				switch (t) {
				case SMiscFileItem.TypeEnum.Sheet:
					return SMiscFileOperation.FileType.Sheets;
				case SMiscFileItem.TypeEnum.Viewpoint:
					return SMiscFileOperation.FileType.Views;
				}
				return SMiscFileOperation.FileType.Unknown;
			}
			private void SetCacheChanged(SMiscFileItem.TypeEnum typ, bool b, string msg = null) {
				SetCacheChanged(TypeEnumToSFileType(typ), b, msg);
			}

			/// <summary>
			/// Read from the project parameters on open and changed by SetHomeViewpoint operations
			/// and sync results.
			/// </summary>
			public string HomeViewPointId { get; private set; }

			/// <summary>
			/// Null unless storage is a FolderStorage at the moment.
			/// </summary>
			public Storage folderStorage {
				get {
					return this.storage as FolderStorage;
				}
			}

			/// <summary>
			/// Appends every item the storage lists to itemsMap and itemsList and replaces the log
			/// with the stored one, holding the storage monitor throughout. Items are added, not
			/// replaced, so a key already present makes Dictionary.Add throw; that exception is
			/// caught per item, logged, and the item skipped.
			/// </summary>
			private void load() {
				lock (this.storage.UpdateMonitor) {

					var files = this.storage.GetItemsDirs();
					if (files != null) {
						foreach (var file in files) {
							try {
								using (var stream = this.storage.OpenEntry(file, true)) {
									if (stream != null) {
										SMiscFileItem item = SMiscFileItem.Deserialize(stream);
										this.itemsMap.Add(item.Key, item);
										this.itemsList.Add(item);
									}
								}
							} catch (Exception e) {
								Log.Write("FAILED MiscFilesCache.OpenEntry {0}", e.ToString());
							}
						}
					}
					Log.Write("load {0}, total items : {1}", this.storage, this.itemsList.Count);
					try {
						// A missing log entry keeps the current log; a stored one replaces it
						// entirely.
						Stream stream = this.storage.OpenEntry("log");
						if (stream != null) {
							using (stream) {
								this.log = SMiscFileOperations.Deserialize(stream);
							}
						}
					} catch (Exception e) {
						Log.Write("Open log failed : {0}", e.Message);
					}
				}
			}

			/// <summary>
			/// Runs only when some change bit is set or the id must be written. Order: hand items
			/// to the open project, delete files of removed items, rewrite the sheets description
			/// (folder storage only), the log and the id, then optionally commit. storageZip is
			/// committed only when UpdateMiscItem returned Ok and it is not the storage just
			/// committed. Change bits are cleared at the end whatever the outcome.
			/// </summary>
			private void save(bool bCommit) {
				if (this.Changed || bSaveCacheId) {
					Result res = Result.NoChanges;
					if (this.storageZip != null) {
						if (this.storageZip.project != null)
							if (this.storageZip.project.IsOpened) {
								res = this.storageZip.project.UpdateMiscItem(this.itemsList, this.itemsDeleted, this);
							}
					}
					// Each removed item's directory is deleted through the storage; archive
					// storage ignores that call, so the extracted copies under
					// folder_path/<cacheId.guid>/ are removed directly next.
					if (itemsDeleted.Count > 0) {
						foreach (var item in itemsDeleted) {
							Project.FileType ft = Project.getFileType(item.type);
							string item_path = Project.MakePath(ft, item.Id);
							this.storage.DeleteDir(item_path);
						}
						if (this.storage is ZipStorage) {
							string full_path = FolderStorage.folder_path + "/" + cacheId.guid + '/';
							foreach (var item in itemsDeleted) {
								string item_path = full_path + item.Id;
								// Ids that would resolve outside the cache folder, for example one
								// containing '..', are skipped.
								if (!IsPathInside(full_path, item_path)) {
									continue;
								}
								try {
									if (Directory.Exists(item_path)) {
										Directory.Delete(item_path, true);
									}
								} catch (Exception e) {
									e.ToString();
								}
							}
						}
						itemsDeleted.Clear();
					}
					// Only a FolderStorage gets the sheets description file; the writer serialises
					// straight into the target file.
					if (this.sheets != null)
						if (this.storage is FolderStorage) {
							string sheetsDescFileName = Project.MakePath(Project.FileType.Sheets, SSheet.SHEETS_DESC_FILE);
							this.storage.ReplaceEntry(sheetsDescFileName, null, true, (stream) => {
								SSheets.Serialize(stream, this.sheets);
							});
						}
					// With a null source stream, the writer callback supplies the whole content of
					// the rewritten entry.
					if (log.changed) {
						this.storage.ReplaceEntry("log", null, true, (stream) => {
							SMiscFileOperations.Serialize(stream, log);
						});
						log.changed = false;
					}
					if (bSaveCacheId) {
						this.storage.ReplaceEntry("id", null, true, (stream) => {
							SMarkerCacheId.Serialize(stream, cacheId);
						});
						bSaveCacheId = false;
					}
					if (bCommit) {
						this.storage.CommitUpdates();
						if (this.storageZip != null)
							if (res == Result.Ok && this.storageZip != this.storage) {
								this.storageZip.CommitUpdates();
							}
					}
					ClearChanged();
				}
			}

			/// <summary>
			/// Sheet table read from the archive on open or replaced by a newer one from
			/// GetChanges; null when none exists.
			/// </summary>
			public SSheets sheets = null;
			/// <summary>
			/// Reads the sheets description from the archive. A default modification date falls
			/// back to the entry's write time converted to UTC, and synced comes from the project.
			/// storageZip must be set; OpenProject calls this only after checking it.
			/// </summary>
			private void checkSheets() {
				DateTime dt;
				string sheetsDescFileName = Project.MakePath(Project.FileType.Sheets, SSheet.SHEETS_DESC_FILE);
				using (var stream = this.storageZip.OpenEntry(sheetsDescFileName, out dt)) {
					if (stream != null) {
						this.sheets = SSheets.Deserialize(stream);
						if (this.sheets.dateModifiedUTC == new DateTime()) {
							this.sheets.dateModifiedUTC = dt.ToUniversalTime();
						}
						this.sheets.synced = this.storageZip.project.IsSheetsSynced();
						Log.Write("MiscFiles.Cache.checkSheets: {0} sheets at sheetDesc", this.sheets.sheets == null ? "NULL" : "synced:" + this.sheets.synced + ", " + this.sheets.sheets.Count);
						printSheet(this.sheets, "open project");
					}
				}
			}

			/// <summary>
			/// Resets all state, then chooses storage. With no working folder the inert Storage is
			/// used and nothing loads. Otherwise items come from the archive when a project is
			/// given, and a cloud project then switches to its bucket folder and loads that
			/// folder's log over the archive's. With an archive, sheets, cache id and viewpoints
			/// are read from it, and the project pointer is dropped afterwards unless
			/// keepProjectPtr is set.
			/// </summary>
			public void OpenProject(ProjectReference projectReference, Project project, bool keepProjectPtr, double[] offset = null) {
				this.CloseProject();
				this.projectReference = projectReference;
				if (string.IsNullOrEmpty(FolderStorage.folder_path)) {
					this.storage = new Storage();
				} else {
					this.storage = new ZipStorage(project);
					if (project != null) {
						load();
						this.storageZip = this.storage as ZipStorage;
					}
					if (projectReference.IsCloudProject()) {
						this.storage = new FolderStorage(projectReference.BucketName);
						load();
					}

					if (this.storageZip != null) {
						this.checkSheets();
						// Only local projects use a cache id; cloud projects name their folder by
						// bucket. A missing id gets a new guid that the next save writes.
						if (this.storage is ZipStorage) {
							using (Stream stream = this.storageZip.OpenEntry("id", false)) {
								if (stream != null) {
									this.cacheId = SMarkerCacheId.Deserialize(stream);
								}
							}
							if (this.cacheId == null) {
								this.cacheId = new SMarkerCacheId();
								this.cacheId.GUID = Guid.NewGuid();
								this.cacheId.update_guid();
								this.bSaveCacheId = true;
							}
						}
						// Each viewpoint item's view is read from the archive, shifted by offset
						// and copied to the disk cache by addViewpoint. Example: offset (10, 0, 0)
						// moves a camera at x = 12 to x = 2 and marks views changed; offsets whose
						// squared length is at most 0.0001 are ignored. A failing item is logged
						// and the rest still load.
						foreach (var s in this.itemsList) {
							try {
								Project.FileType ft = Project.getFileType(s.type);
								if (s.type == SMiscFileItem.TypeEnum.Viewpoint) {
									using (var viewFileStream = this.storageZip.OpenEntry(Project.MakePath(Project.FileType.Views, s.Key))) {
										s.viewpoint = SViewPoint.Deserialize(viewFileStream);
										if (offset != null && offset[0] * offset[0] + offset[1] * offset[1] + offset[2] * offset[2] > 0.0001) {
											s.viewpoint.camera.position.x = (float)(s.viewpoint.camera.position.x - offset[0]);
											s.viewpoint.camera.position.y = (float)(s.viewpoint.camera.position.y - offset[1]);
											s.viewpoint.camera.position.z = (float)(s.viewpoint.camera.position.z - offset[2]);
											SetCacheChanged(SMiscFileOperation.FileType.Views, true, "viewpoint offset");
										}
										this.addViewpoint(s);
									}
								}
							} catch (Exception e) {
								Log.Write("ERROR at MiscFileCache: load {1} : {0}", e, s.type);
							}
						}
						// With the pointer dropped, GetItemFile reopens the project on demand and
						// Flush needs a project passed in.
						if (!keepProjectPtr)
							this.storageZip.project = null;
					}
				}
				if (project != null) {
					this.HomeViewPointId = project.Params.homeViewpointId;
				} else {
					this.HomeViewPointId = null;
				}
			}

			/// <summary>
			/// Saves pending changes. Skipped when nothing is open or no working folder is set;
			/// with archive storage a project is required and attached first, since OpenProject may
			/// have dropped it.
			/// </summary>
			public void Flush(Project project, bool bCommit) {
				if (this.storage == null)
					return;
				if (string.IsNullOrEmpty(Cache.FolderStorage.folder_path))
					return;
				if (this.storage is ZipStorage) {
					if (project == null)
						return;
					(this.storage as ZipStorage).project = project;
				}
				if (this.storageZip != null)
					if (project != null) {
						this.storageZip.project = project;
					}
				this.save(bCommit);
			}

			/// <summary>
			/// Forgets items, log, sheets and storage references without saving; Flush first to
			/// keep changes. cacheId is kept.
			/// </summary>
			public void CloseProject() {
				this.itemsList.Clear();
				this.itemsMap.Clear();
				this.itemsDeleted.Clear();
				this.log = new SMiscFileOperations();
				this.ClearChanged();
				this.storage = null;
				this.storageZip = null;
				this.HomeViewPointId = null;
				this.projectReference = null;
				this.sheets = null;
			}

			/// <summary>
			/// Every item that had a remote id becomes local again (-1), is flagged changed, and
			/// its waiting request callbacks are dropped without being answered.
			/// </summary>
			public void DetachFromCloud() {
				foreach (var s in this.itemsList) {
					if (s.belbevik_id != -1) {
						s.belbevik_id = -1;
						s.changed = true;
						for (int i = 0; i < s.requests.GetLength(0); ++i) {
							s.requests.SetValue(null, i);
						}
						this.SetCacheChanged(s.type, true, "DetachFromCloud");
					}
				}
			}
			/// <summary>
			/// Returns null for unknown keys.
			/// </summary>
			public SMiscFileItem Get(string guid) {
				if (this.itemsMap.ContainsKey(guid)) {
					return this.itemsMap[guid];
				}
				return null;
			}
			/// <summary>
			/// Returns the live list, not a copy; changes to it change the cache.
			/// </summary>
			public List<SMiscFileItem> All() {
				return this.itemsList;
			}
			public List<SMiscFileOperation> getLogChanges() {
				return this.log.operations;
			}
			/// <summary>
			/// A null list, not an empty one, is what UploadChanges and the clearLog helpers treat
			/// as no pending operations.
			/// </summary>
			public void clearLogChanges() {
				if (this.log.operations != null) {
					this.log.operations = null;
					this.log.changed = true;
					SetCacheChanged(SMiscFileOperation.FileType.Unknown, true, "clearLogChanges");
				}
			}
			/// <summary>
			/// Removes every SetHomeViewpoint entry from the log, compacting in place: index
			/// advances only when nothing was removed at that position. Returns false without
			/// touching the log while an upload run is active, because uploadStep is then working
			/// through operations taken from it.
			/// </summary>
			private bool clearLogSetHome(MiscFilesAPI api, SMiscFileItem s) {
				if (api.IsUploadingChanges())
					return false;
				if (this.log.operations == null)
					return false;
				bool retVal = false;
				int count = this.log.operations.Count;
				int index = 0;
				while (index < count) {
					var op = this.log.operations[index];
					if (op.code == SMiscFileOperation.Code.SetHomeViewpoint) {
						retVal = true;
						this.log.operations.RemoveAt(index);
						--count;
					} else {
						++index;
					}
				}
				return retVal;
			}
			/// <summary>
			/// Removes every logged operation whose in_marker has the same Id as s and returns true
			/// only if one of them was an Add. Example: log [Add x, Change x, Change y] becomes
			/// [Change y] and the result is true. Does nothing while an upload run is active or the
			/// log is empty.
			/// </summary>
			private bool clearLogDeletedItem(MiscFilesAPI api, SMiscFileItem s) {
				if (api.IsUploadingChanges())
					return false;
				if (this.log.operations == null)
					return false;
				bool retVal = false;
				int count = this.log.operations.Count;
				int index = 0;
				while (index < count) {
					var op = this.log.operations[index];
					if (op.in_marker != null) {
						if (op.in_marker.Id == s.Id) {
							if (op.code == SMiscFileOperation.Code.Add) {
								retVal = true;
							}
							this.log.operations.RemoveAt(index);
							--count;
						} else {
							++index;
						}
					} else {
						++index;
					}
				}
				return retVal;
			}
			/// <summary>
			/// Creates a fresh cache id without scheduling it for writing; used by Export and
			/// Import for throwaway caches.
			/// </summary>
			protected internal void makeCacheId() {
				cacheId = new SMarkerCacheId();
				cacheId.GUID = Guid.NewGuid();
				cacheId.update_guid();
				bSaveCacheId = false;
			}
			/// <summary>
			/// Adds to map and list and marks the type changed; a key already present throws.
			/// </summary>
			protected internal void add(SMiscFileItem s) {
				this.itemsMap.Add(s.Key, s);
				this.itemsList.Add(s);
				this.SetCacheChanged(s.type, true, "add SMiscFileItem");
			}
			/// <summary>
			/// Archive path of an item file: with a valid preview URL the item's own name for the
			/// subtype is used, otherwise the project's item path, in thumbnail form only for the
			/// Preview subtype.
			/// </summary>
			static string getLocalPath(SMiscFileItem s, ItemSubtype subtype) {
				Project.FileType ft = Project.getFileType(s.type);
				if (SMiscFileItem.IsValidPreviewUrl(s.previewImageLink)) {
					return s.getName(subtype);
				} else {
					bool previewFlag = subtype == ItemSubtype.Preview;
					return Project.MakeItemPath(ft, s.Id, previewFlag);
				}
			}
			/// <summary>
			/// Relative disk-cache path: &lt;Id&gt;/&lt;subtype name&gt; under the file type's
			/// folder. Sheets append the binary form of their creation time, so a sheet recreated
			/// later gets a different file name and an older copy is not reused.
			/// </summary>
			static string getCachePath(SMiscFileItem s, ItemSubtype subtype) {
				Project.FileType ft = Project.getFileType(s.type);
				string path = System.IO.Path.Combine(s.Id, subtype.ToString());
				if (s.type == SMiscFileItem.TypeEnum.Sheet)
					path += s.created.ToBinary();
				return Project.MakePath(Project.getFileType(s.type), path);
			}
			/// <summary>
			/// Roots the relative path at the bucket folder for folder storage or at
			/// folder_path/&lt;cacheId.guid&gt; for archive storage. Returns null when the result
			/// would leave that root or when storage is neither kind.
			/// </summary>
			internal string getItemFullPath(SMiscFileItem s, ItemSubtype subtype) {
				string item_path_rel = getCachePath(s, subtype);
				if (string.IsNullOrEmpty(item_path_rel))
					return null;
				if (this.storage is FolderStorage) {
					string base_path = (this.storage as FolderStorage).project_folder_path;
					string item_full_path = Path.Combine(base_path, item_path_rel);
					return IsPathInside(base_path, item_full_path) ? item_full_path : null;
				} else
					if (this.storage is ZipStorage) {
						string base_path = FolderStorage.folder_path + "/" + cacheId.guid;
						string item_full_path = base_path + '/' + item_path_rel;
						return IsPathInside(base_path, item_full_path) ? item_full_path : null;
					}
				return null;
			}
			/// <summary>
			/// Stamps the file with the sheet's creation time, then moves it to the path computed
			/// now if that differs, returning the new path through full_path.
			/// </summary>
			internal void updateSheetCacheFileDate(SMiscFileItem s, ItemSubtype subtype, ref string full_path) {
				System.IO.FileInfo fileInfo = new System.IO.FileInfo(full_path);
				MiscFilesAPI.setCacheFileTime(full_path, s.created);
				string new_full_path = getItemFullPath(s, subtype);
				new_full_path = System.IO.Path.GetFullPath(new_full_path);
				if (full_path != new_full_path) {
					full_path = new_full_path;
					fileInfo.MoveTo(new_full_path);
				}
				fileInfo.Refresh();
			}
			/// <summary>
			/// Makes an item file available in the disk cache and returns its full path. An
			/// existing file is used as is; otherwise it is extracted from an archive: the current
			/// storage when the item has a valid preview URL, else storageZip. Returns false with
			/// no working folder, a path outside the cache, or a failed extraction; in the last
			/// case full_path is still set, so RequestItem can download into it.
			/// </summary>
			internal bool GetItemFile(SMiscFileItem s, ItemSubtype subtype, out string full_path) {
				if (string.IsNullOrEmpty(Cache.FolderStorage.folder_path)) {
					full_path = null;
					return false;
				}
				full_path = getItemFullPath(s, subtype);
				if (full_path == null)
					return false;
				full_path = System.IO.Path.GetFullPath(full_path);
				if (File.Exists(full_path))
					return true;
				bool res = false;
				Storage storage = this.storage;
				if (!SMiscFileItem.IsValidPreviewUrl(s.previewImageLink))
					storage = this.storageZip;
				if (storage is ZipStorage) {
					ZipStorage z = storage as ZipStorage;
					// Remembers whether this call opened the project, so finally disposes only a
					// project it opened itself.
					bool bNewProjectOpen = z.project == null;
					try {
						if (bNewProjectOpen) {
							z.project = Project.Open(projectReference.FilePath, projectReference.BucketName);
						}
						// Locks the current storage's monitor, which for archive storage is the
						// project's own.
						lock (this.storage.UpdateMonitor) {
							string item_path_rel = getLocalPath(s, subtype);
							using (Stream stream = z.OpenEntry(item_path_rel)) {
								if (stream != null) {
									string dir = Path.GetDirectoryName(full_path);
									if (!Directory.Exists(dir)) {
										Directory.CreateDirectory(dir);
									}
									using (FileStream fs = new FileStream(full_path, System.IO.FileMode.Create, System.IO.FileAccess.Write)) {
										if (stream.CanSeek) {
											stream.Seek(0, SeekOrigin.Begin);
										}
										StreamUtils.Copy(stream, fs, new byte[65536]);
									}
									if (s.type == SMiscFileItem.TypeEnum.Sheet) {
										this.updateSheetCacheFileDate(s, subtype, ref full_path);
									}
									res = true;
								} else {
									Log.Write("GetItemFile : can't load '{0}'", item_path_rel);
								}
							}
						}
					} catch (Exception e) {
						Log.Write("GetSnapshotFile : {0}", e);
					} finally {
						if (bNewProjectOpen && z.project != null) {
							z.project.Dispose();
							z.project = null;
						}
					}
				}
				return res;
			}
			/// <summary>
			/// Stores an image for a known item through the current storage, unless the disk cache
			/// already holds it, which also counts as success. Returns false for an unknown guid,
			/// no working folder, or a path outside the cache.
			/// </summary>
			public bool SaveItem(string guid, Stream stream) {
				var s = Get(guid);
				if (s == null)
					return false;
				string full_path;
				if (string.IsNullOrEmpty(Cache.FolderStorage.folder_path)) {
					full_path = null;
					return false;
				}
				ItemSubtype subtype = ItemSubtype.Image;
				full_path = getItemFullPath(s, subtype);
				if (full_path == null)
					return false;
				full_path = System.IO.Path.GetFullPath(full_path);
				if (File.Exists(full_path))
					return true;
				string item_path_rel = getLocalPath(s, subtype);
				this.storage.ReplaceEntry(item_path_rel, stream);
				return true;
			}

			/// <summary>
			/// Writes the item's viewpoint into the disk cache: via the bucket storage for folder
			/// storage, or straight to a file under folder_path/&lt;cacheId.guid&gt; for archive
			/// storage, since ReplaceEntry there would write into the archive. The serialised
			/// stream is left at its end; DoReplaceEntry rewinds it before copying.
			/// </summary>
			protected internal void addViewpoint(SMiscFileItem s) {
				if (s.viewpoint == null)
					return;
				MemoryStream stream = new MemoryStream();
				SViewPoint.Serialize(stream, s.viewpoint);
				if (this.storage is FolderStorage) {
					string item_path = getCachePath(s, MiscFilesAPI.ItemSubtype.View);
					this.storage.ReplaceEntry(item_path, stream);
				} else
					if (this.storage is ZipStorage) {
						string item_path = getCachePath(s, MiscFilesAPI.ItemSubtype.View);
						string base_path = FolderStorage.folder_path + "/" + cacheId.guid;
						item_path = base_path + '/' + item_path;
						if (!IsPathInside(base_path, item_path)) {
							Log.Write("addViewpoint : '{0}' is outside of the cache folder", item_path);
							return;
						}
						FolderStorage.DoReplaceEntry(item_path, stream);
					}
			}

			/// <summary>
			/// Removes the cached view file and its item directory, for viewpoint items only; with
			/// archive storage the directory must lie inside the cache root.
			/// </summary>
			protected internal void deleteViewpoint(SMiscFileItem s) {
				if (s.type != SMiscFileItem.TypeEnum.Viewpoint)
					return;
				string item_path = getCachePath(s, MiscFilesAPI.ItemSubtype.View);
				if (this.storage is FolderStorage) {
					this.storage.DeleteDir(item_path);
				} else {
					string base_path = Path.Combine(FolderStorage.folder_path, cacheId.guid);
					item_path = Path.Combine(base_path, item_path);
					try {
						if (!IsPathInside(base_path, Path.GetDirectoryName(item_path))) {
							Log.Write("ERROR deleteing viewpoint file : '{0}' is outside of the cache folder", item_path);
							return;
						}
						if (File.Exists(item_path))
							File.Delete(item_path);
						string dir = Path.GetDirectoryName(item_path);
						if (Directory.Exists(dir)) {
							Directory.Delete(dir, true);
						}
					} catch (Exception e) {
						Log.Write("ERROR deleteing viewpoint file : {0}", e.Message);
					}
				}
			}

			/// <summary>
			/// Moves the cached item to itemsDeleted and drops its view file. If the log still held
			/// an Add for it, the log is marked changed; otherwise a sheets operation carries the
			/// current sheet table.
			/// </summary>
			private void doDeleteItem(SMiscFileItem s2, MiscFilesAPI api, SMiscFileOperation op) {
				var s = this.Get(s2.Key);
				if (s != null) {
					this.itemsMap.Remove(s.Key);
					this.itemsList.Remove(s);
					this.itemsDeleted.Add(s);
					if (s.viewpoint != null) {
						this.deleteViewpoint(s);
					}
					if (this.clearLogDeletedItem(api, s)) {
						log.changed = true;
						this.SetCacheChanged(op.type, true, "doDeleteItem");
					} else {
						if (op.fileType == Project.FileType.Sheets)
							op.sheets = this.sheets;
					}
				}
			}
			/// <summary>
			/// Applies a new operation to the cache before any server answer. Adds and changes
			/// create or update items and write view files, deletes go through doDeleteItem,
			/// HideBatch clears sendToViewer on matching sheets, and SetHomeViewpoint moves the
			/// home id. Afterwards the type is marked changed and, unless the operation is remote,
			/// concerns tracks or screenshots, or adds a view, it is appended to the log for later
			/// upload.
			/// </summary>
			public void OperationExec(MiscFilesAPI api, SMiscFileOperation op) {
				Log.Write("MiscFile.Cache.OperationExec '{0}'", op);
				switch (op.code) {
				case SMiscFileOperation.Code.Add: {
						SMiscFileItem s = new SMiscFileItem();
						s.from(op.in_marker);
						s.changed = true;
						if (op.in_marker.viewpoint != null) {
							this.addViewpoint(s);
						}
						this.itemsMap.Add(s.Key, s);
						this.itemsList.Add(s);
						break;
					}
				case SMiscFileOperation.Code.AddBatch: {
						// Batch adds and changes are applied only for views; other file types
						// still reach the log below.
						if (op.fileType == Project.FileType.Views) {
							foreach (var o in op.in_items) {
								SMiscFileItem s = new SMiscFileItem();
								s.from(o);
								s.changed = true;
								if (o.viewpoint != null) {
									this.addViewpoint(s);
								}
								this.itemsMap.Add(s.Key, s);
								this.itemsList.Add(s);
							}
						}
						break;
					}
				case SMiscFileOperation.Code.Change: {
						if (op.fileType == Project.FileType.Views) {
							var s = this.Get(op.in_marker.Key);
							if (s != null) {
								s.viewpoint = op.in_marker.viewpoint;
								if (op.in_marker.viewpoint != null) {
									this.addViewpoint(s);
								}
								s.changed = true;
							}
						}
						break;
					}
				case SMiscFileOperation.Code.ChangeBatch: {
						if (op.fileType == Project.FileType.Views) {
							foreach (var o in op.in_items) {
								var s = this.Get(o.Key);
								if (s != null) {
									s.viewpoint = o.viewpoint;
									if (o.viewpoint != null) {
										this.addViewpoint(s);
									}
									s.changed = true;
								}
							}
						}
						break;
					}
				case SMiscFileOperation.Code.Delete: {
						this.doDeleteItem(op.in_marker, api, op);
						break;
					}
				case SMiscFileOperation.Code.DeleteBatch: {
						foreach (var o in op.in_items) {
							this.doDeleteItem(o, api, op);
						}
						break;
					}
				// Sheet ids are parsed as integers and matched against the sheet table;
				// non-numeric ids are skipped. When no sheet flag changed the method returns here,
				// so the operation is neither marked nor logged.
				case SMiscFileOperation.Code.HideBatch: {
						if (op.fileType == Project.FileType.Sheets) {
							op.sheets = this.sheets;
							bool bSheetTableChanged = false;
							foreach (var o in op.in_items) {
								int sheet_id;
								if (this.sheets != null)
									if (this.sheets.sheets != null)
										if (int.TryParse(o.Id, out sheet_id)) {
											foreach (var sheet in this.sheets.sheets) {
												if (sheet.id == sheet_id) {
													if (sheet.sendToViewer) {
														sheet.sendToViewer = false;
														bSheetTableChanged = true;
													}
													break;
												}
											}
										}
							}
							if (!bSheetTableChanged)
								return;
							sheets.dateModifiedUTC = DateTime.UtcNow;
							sheets.synced = false;
							SetCacheChanged(op.type, true, "HideBatch");
						}
						break;
					}
				// Setting the current home view again returns early without logging. A new one
				// first removes older SetHomeViewpoint entries from the log, unless an upload run
				// is active, before this one is appended.
				case SMiscFileOperation.Code.SetHomeViewpoint: {

						if (op.fileType == Project.FileType.Views) {

							if (this.HomeViewPointId != op.in_marker.Id) {
								SetCacheChanged(op.type, true, "SetHomeViewpoint");
								this.HomeViewPointId = op.in_marker.Id;
							} else {
								return;
							}
						} else if (op.fileType == Project.FileType.Screenshot) {
							SetCacheChanged(op.type, true, "SetHomeViewpoint");
						} else {
							Log.Write("MiscFileCache:OperationExec : Unexpected fileType : {0} for SetHomeViewpoint");
						}
						if (this.clearLogSetHome(api, op.in_marker))
							this.log.changed = true;
						break;
					}
				}
				SetCacheChanged(op.type, true, "OperationExec");
				if (op.remote) {
					return;
				}
				// View Adds are not logged; UploadViewpoints later sends every view without a
				// remote id as one AddBatch.
				if (op.fileType == Project.FileType.Track
					|| op.fileType == Project.FileType.Screenshot
					|| (op.code == SMiscFileOperation.Code.Add &&
						op.fileType == Project.FileType.Views)) {
					return;
				} else {
					this.log.changed = true;
					if (this.log.operations == null) {
						this.log.operations = new List<SMiscFileOperation>();
					}
					this.log.operations.Add(op);
				}
			}
			/// <summary>
			/// Creates a cache item from in_item, taking the remote id from out_item when present
			/// and writing the viewpoint to the disk cache.
			/// </summary>
			private void addNewItem(SMiscFileItem in_item, SMiscFileItem out_item, SViewPoint viewpoint) {
				SMiscFileItem s = new SMiscFileItem();
				s.from(in_item);
				if (out_item != null) {
					s.belbevik_id = out_item.belbevik_id;
				}
				if (viewpoint != null) {
					s.viewpoint = viewpoint;
					this.addViewpoint(s);
				}
				this.itemsMap.Add(s.Key, s);
				this.itemsList.Add(s);
				s.changed = true;
				this.SetCacheChanged(s.type, true, "addNewItem");
			}
			public static void printSheet(SSheets ss, string msg = "") {
			}
			/// <summary>
			/// Decides whether a downloaded sheet table replaces the local one: never when both are
			/// the same object or the cloud one is null, always when the local one is null,
			/// otherwise when the local table has forceUpdate or the cloud date is newer. Example:
			/// local 10:00 and cloud 10:05 give true; equal dates give false.
			/// </summary>
			static bool sheetDescUpdated(SSheets local, SSheets cloud) {
				if (local == cloud)
					return false;
				if (local == null)
					return true;
				if (cloud == null)
					return false;
				return local.forceUpdate || cloud.dateModifiedUTC > local.dateModifiedUTC;
			}

			/// <summary>
			/// Reconciles the cache with a finished operation. GetChanges merges the returned
			/// items, adopts a newer sheet table and home view, and removes cloud items the server
			/// no longer lists, returning Ok when anything needs saving and NoChanges otherwise.
			/// Batch and single operations copy remote ids and viewpoints onto cache items.
			/// Afterwards, for Ok and the listed error results, the operation leaves the log.
			/// </summary>
			public Result OperationComplete(MiscFilesAPI api, Result res, SMiscFileOperation op) {
				Log.Write("MiscFile.Cache.OperationComplete {2}'{0}', res = {1}", op, res, (op.remote ? "remoted " : string.Empty));
				if (res == Result.Ok) {
					if (op.code == SMiscFileOperation.Code.GetChanges) {
						bool bNeedSave = false;
						if (op.fileType == Project.FileType.Sheets)
							if (sheetDescUpdated(this.sheets, op.sheets)) {
								Log.Write("Sheet desc updated; sheets:{0}, op.sheets:{1}",
									this.sheets == null ? "null" : this.sheets.dateModifiedUTC.ToString(),
									op.sheets == null ? "null" : op.sheets.dateModifiedUTC.ToString()
									);
								this.sheets = op.sheets;
								if (this.sheets != null) {
									this.sheets.synced = true;
									printSheet(this.sheets);
								}
								bNeedSave = true;
								SetCacheChanged(op.type, true, "GetChanges");
							} else {
								Log.Write("skip Sheet desc update : sheets:{0}, op.sheets:{1}",
									this.sheets == null ? "null" : this.sheets.dateModifiedUTC.ToString(),
									op.sheets == null ? "null" : op.sheets.dateModifiedUTC.ToString()
									);
							}
						// retMap collects the keys the server returned, so items of this type
						// missing from it can be found further down.
						var retMap = new Dictionary<string, SMiscFileItem>();
						if (op.out_items != null)
							foreach (var c in op.out_items) {
								if (c == null)
									continue;
								SMiscFileItem s = this.Get(c.Key);
								if (s != null) {
									// from reports which fields changed; only a real change
									// rewrites the view file and, for sheets in folder storage,
									// deletes the cached sheet files so they are fetched again.
									var f = s.from(c);
									if (f != SMiscFileItem.ChangedFlags.None) {
										if (c.viewpoint != null) {
											this.addViewpoint(c);
										}
										if (this.folderStorage != null) {
											if (c.type == SMiscFileItem.TypeEnum.Sheet) {
												this.folderStorage.DeleteDir(Project.MakePath(Project.getFileType(c.type), c.Id));
											}
										}
									}
								} else {
									s = new SMiscFileItem();
									s.from(c);
									this.itemsMap.Add(s.Key, s);
									this.itemsList.Add(s);
									if (c.viewpoint != null) {
										this.addViewpoint(c);
									}
									s.changed = true;
								}
								// On Android, changed sheets neither mark the cache nor request a
								// save.
								if (s.changed) {
									if (!(HostApp.runtime == HostApp.Runtime.Android
										&& s.type == SMiscFileItem.TypeEnum.Sheet)) {
										bNeedSave = true;
										SetCacheChanged(s.type, true, "GetChanges");
									}
								}
								if (!retMap.ContainsKey(s.Key)) {
									retMap.Add(s.Key, s);
								}
							}
						// out_marker names the server's home view by remote id; the local item
						// with that id becomes the home view, and a negative id is ignored.
						if (op.fileType == Project.FileType.Views && op.out_marker != null) {
							if (op.out_marker.belbevik_id >= 0)
								foreach (var s2 in this.itemsList) {
									if (s2.belbevik_id == op.out_marker.belbevik_id) {
										if (this.HomeViewPointId != s2.Id) {
											this.HomeViewPointId = s2.Id;
											SetCacheChanged(op.type, true, "HomeViewPointId");
											bNeedSave = true;
										}
										break;
									}
								}
						}
						// Removals are collected first, because removing from itemsList while
						// iterating it would throw.
						List<SMiscFileItem> il = new List<SMiscFileItem>();
						foreach (var s in this.itemsList) {
							if (op.fileType == Project.getFileType(s.type))
								if (!retMap.ContainsKey(s.Key))
									if (s.IsCloudItem(op.project)) {
										il.Add(s);
									}
						}
						foreach (var s in il) {
							this.itemsMap.Remove(s.Key);
							this.itemsList.Remove(s);
							this.itemsDeleted.Add(s);
							if (s.viewpoint != null) {
								this.deleteViewpoint(s);
							}
							if (this.clearLogDeletedItem(api, s)) {
								log.changed = true;
								bNeedSave = true;
								this.SetCacheChanged(op.type, true, "GetChanged");
							}
						}
						// Returns here, so a GetChanges operation never reaches the log cleanup
						// below.
						return bNeedSave ? Result.Ok : Result.NoChanges;
					} else
						if (op.code == SMiscFileOperation.Code.Delete) {
						} else if (op.code == SMiscFileOperation.Code.AddBatch) {
							// in_items and out_items are paired by index; items unknown to the
							// cache are added, known ones receive the remote id.
							if (op.in_items != null)
								for (int i = 0; i < op.in_items.Count; ++i) {
									var in_item = op.in_items[i];
									var out_item = op.out_items != null ? op.out_items[i] : null;
									var s = this.Get(in_item.Key);
									if (s == null) {
										this.addNewItem(in_item, out_item, in_item.viewpoint);
									} else {
										if (out_item != null) {
											s.belbevik_id = out_item.belbevik_id;
											s.changed = true;
											SetCacheChanged(op.type, true, "AddBatch");
										}
									}
								}
						} else
							if (op.code == SMiscFileOperation.Code.ChangeBatch) {
								// An item keeps its own viewpoint unless it had none; any
								// viewpoint it then has is rewritten to the disk cache.
								if (op.in_items != null) {
									for (int i = 0; i < op.in_items.Count; ++i) {
										var in_item = op.in_items[i];
										var out_item = op.out_items != null ? op.out_items[i] : null;
										var s = this.Get(in_item.Key);
										if (s.viewpoint == null)
											if (in_item.viewpoint != null) {
												s.viewpoint = in_item.viewpoint;
											}
										if (s.viewpoint != null) {
											this.addViewpoint(s);
											SetCacheChanged(op.type, true, "ChangeBatch");
										}
										if (out_item != null) {
											s.belbevik_id = out_item.belbevik_id;
											s.changed = true;
											SetCacheChanged(op.type, true, "belbevik_id");
										}
									}
								}
							} else {
								// An Add for an item the cache lacks creates it, which is how
								// remote adds arrive; other codes need an existing item and are
								// otherwise ignored.
								var s = op.in_marker != null ? this.Get(op.in_marker.Key) : null;
								if (s == null && op.code == SMiscFileOperation.Code.Add) {
									this.addNewItem(op.in_marker, op.out_marker, op.viewpoint);
								} else if (s != null) {
									switch (op.code) {
									case SMiscFileOperation.Code.Add:
									case SMiscFileOperation.Code.Change:
									case SMiscFileOperation.Code.SetHomeViewpoint: {
											if (s.viewpoint == null)
												if (op.viewpoint != null) {
													s.viewpoint = op.viewpoint;
												}
											if (s.viewpoint != null) {
												if (op.code != SMiscFileOperation.Code.SetHomeViewpoint) {
													this.addViewpoint(s);
													SetCacheChanged(op.type, true, op.code.ToString());
												}
											}
											if (op.out_marker != null) {
												s.belbevik_id = op.out_marker.belbevik_id;
												s.changed = true;
												SetCacheChanged(op.type, true, "belbevik_id");
											}
											// When a logged SetHomeViewpoint was cleared, returns
											// Ok at once and skips the log cleanup below.
											if (op.code == SMiscFileOperation.Code.SetHomeViewpoint) {
												if (this.HomeViewPointId != op.in_marker.Id) {
													SetCacheChanged(op.type, true, "SetHomeViewpoint");
													this.HomeViewPointId = op.in_marker.Id;
												}
												if (this.clearLogSetHome(api, s)) {
													log.changed = true;
													return Result.Ok;
												}
											}
											break;
										}
									case SMiscFileOperation.Code.Delete: {
											this.itemsMap.Remove(s.Key);
											this.itemsList.Remove(s);
											this.itemsDeleted.Add(s);
											if (s.viewpoint != null) {
												this.deleteViewpoint(s);
											}
											SetCacheChanged(op.type, true, "Delete item");
											// As above, clearing a logged Add for the item returns
											// Ok before the log cleanup.
											if (clearLogDeletedItem(api, s)) {
												log.changed = true;
												return Result.Ok;
											}
											break;
										}
									}
								}
							}
				}
				// These results end the operation and remove it from the log, matched by reference
				// to the object OperationExec logged. Other results, such as NoConnections or
				// Offline, leave it there for a later UploadChanges.
				switch (res) {
				case Result.Ok:
				case Result.NoChanges:
				case Result.WrongParameters:
				case Result.MissingObject:
				case Result.AccessDenied:
				case Result.RequestEntityTooLarge: {
						if (log.operations != null) {
							int opIndex = log.operations.IndexOf(op);
							if (opIndex >= 0) {
								log.operations.RemoveAt(opIndex);
								log.changed = true;
								SetCacheChanged(op.type, true, "log.changed");
							}
						}
						break;
					}
				}
				return res;
			}
			/// <summary>
			/// A sheet counts as filtered when there is no sheet table, no sheet with that id, or
			/// the sheet is not marked sendToViewer.
			/// </summary>
			public bool SheetFiltered(string sheetId) {
				if (this.sheets == null)
					return true;
				if (this.sheets.sheets == null)
					return true;
				var sheet = this.sheets.sheets.Find((s) => {
					return s.id.ToString() == sheetId;
				});
				if (sheet == null) {
					Log.Write("SheetFiltered : sheet with id '{0}' not found", sheetId);
					return true;
				}
				return !sheet.sendToViewer;
			}
			/// <summary>
			/// Matches the argument against each sheet id in string form; null when there is no
			/// table.
			/// </summary>
			public SSheet FindSheetById(string sheetId) {
				if (this.sheets == null)
					return null;
				if (this.sheets.sheets == null)
					return null;
				return this.sheets.sheets.Find((s) => {
					return s.id.ToString() == sheetId;
				});
			}
			/// <summary>
			/// Matches the argument against each sheet guid in string form; null when there is no
			/// table.
			/// </summary>
			public SSheet FindSheetByGuid(string guid) {
				if (this.sheets == null)
					return null;
				if (this.sheets.sheets == null)
					return null;
				return this.sheets.sheets.Find((s) => {
					return s.guid.ToString() == guid;
				});
			}
			/// <summary>
			/// Returns descriptions only for sheets shown in the viewer; a hidden sheet logs the
			/// same 'not found' message as a missing one.
			/// </summary>
			public Dictionary<string, string> GetSheetDescriptions(string sheetId) {
				if (this.sheets == null)
					return null;
				if (this.sheets.sheets == null)
					return null;
				var sheet = this.sheets.sheets.Find((s) => {
					return s.id.ToString() == sheetId;
				});
				if (sheet != null) {
					if (sheet.sendToViewer)
						return sheet.GetDesc();
				}
				Log.Write("GetSheetDescriptions : sheet with id '{0}' not found", sheetId);
				return null;
			}
			/// <summary>
			/// Turns a local project's cache into a cloud one: each viewpoint is marked changed and
			/// extracted to disk, the folder named by cacheId.guid is renamed to the bucket name,
			/// and storage switches to the bucket folder before a save without commit. Only archive
			/// storage is handled. cacheId is null afterwards, so code that builds paths from
			/// cacheId.guid throws until a new id is set.
			/// </summary>
			public void MoveToCloud(Project project, string bucketName) {
				if (!(this.storage is ZipStorage))
					return;
				foreach (var s in itemsList) {
					if (s.type != SMiscFileItem.TypeEnum.Viewpoint)
						continue;
					s.changed = true;
					string tmp;
					GetItemFile(s, MiscFilesAPI.ItemSubtype.View, out tmp);
				}
				this.SetCacheChanged(SMiscFileOperation.FileType.Unknown, true, "MoveToCloud");
				this.bSaveCacheId = false;
				try {
					if (Directory.Exists(FolderStorage.folder_path + "/" + cacheId.guid)) {
						Directory.Move(FolderStorage.folder_path + "/" + cacheId.guid, FolderStorage.folder_path + "/" + bucketName);
					}
				} catch (Exception e) {
					Log.Write("ERROR at MoveToCloud : {0}", e.ToString());
				}
				this.cacheId = null;
				(this.storage as ZipStorage).project = project;
				this.storage.DeleteDir(string.Empty);
				this.storage = new FolderStorage(bucketName);
				this.save(false);
			}
			/// <summary>
			/// Deletes the whole disk cache of the current project: the bucket folder for cloud
			/// projects, the cacheId.guid folder for local ones, nothing when neither is known.
			/// Errors are logged.
			/// </summary>
			public void RemoveDirectory() {
				if (projectReference == null)
					return;
				try {
					string name;
					if (projectReference.IsCloudProject()) {
						name = projectReference.BucketName;
					} else {
						if (cacheId != null)
							name = cacheId.guid;
						else
							return;
					}
					string full_path = Path.Combine(FolderStorage.folder_path, name);
					if (Directory.Exists(full_path)) {
						Directory.Delete(full_path, true);
					}
				} catch (Exception e) {
					Log.Write("ERROR at RemoveDirectory : {0}", e.ToString());
				}
			}
		}

		/// <summary>
		/// Compares normalised full paths with an ordinal prefix test. The base gets exactly one
		/// trailing separator, so '/cache/ab' is not inside '/cache/a'; trailing separators are
		/// trimmed from path, so the base itself is not inside either. Any path error returns
		/// false.
		/// </summary>
		private static bool IsPathInside(string baseDir, string path) {
			try {
				string fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
				string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
				return fullPath.StartsWith(fullBase, StringComparison.Ordinal);
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Process-wide instance; every Cache raises OnCacheChanged through it.
		/// </summary>
		private static MiscFilesAPI _miscFilesAPI = new MiscFilesAPI();
		public static MiscFilesAPI Instance {
			get {
				return MiscFilesAPI._miscFilesAPI;
			}
		}

		/// <summary>
		/// Taken only by CloseProject.
		/// </summary>
		static object projectLock = new object();

		Web web = new Web();
		Cache cache = new Cache();

		/// <summary>
		/// User-facing items mirroring the cache items by Key; Add, Delete and the batch methods
		/// change these lists at once, before the server answers.
		/// </summary>
		Dictionary<string, Project.MiscFileItem> itemsMap = new Dictionary<string, Project.MiscFileItem>();
		List<Project.MiscFileItem> itemsList = new List<Project.MiscFileItem>();
		ProjectReference projectReference;
		Project project;

		/// <summary>
		/// Operations still to be sent by uploadStep; non-null exactly while an upload run is
		/// active, which IsUploadingChanges reports.
		/// </summary>
		LinkedList<SMiscFileOperation> uploadList;

		static object syncListAnswerLock = new object();
		/// <summary>
		/// Deferred sync requests, at most one per file type, each with the caller's progress
		/// callback; changed under syncListAnswerLock.
		/// </summary>
		Queue<KeyValuePair<Project.FileType, Action<Result, int>>> syncListAnswer = new Queue<KeyValuePair<Project.FileType, Action<Result, int>>>();

		public event System.Action<Project.MiscFileItem> OnMiscFileAdded;
		public event System.Action<Project.MiscFileItem> OnMiscFileDeleted;
		public event System.Action<Project.MiscFileItem> OnMiscFileChanged;
		public event System.Action<string> OnChangeHomeViewpoint;
		public event System.Action OnSheetsUpdated;
		public event System.Action<byte[]> OnMiscFileOperation;
		/// <summary>
		/// Receives the new bit state, the file type and a reason text whenever a change bit in any
		/// cache flips.
		/// </summary>
		public event System.Action<bool, SMiscFileOperation.FileType, string> OnCacheChanged;

		public string HomeViewpointId {
			get {
				return this.cache.HomeViewPointId;
			}
		}
		public MiscFilesAPI.Cache getCache() {
			return this.cache;
		}
		public void SetWebAPI(Web web) {
			this.web = web;
		}
		public void OpenProject(Project project, bool keepProjectPtr = true) {
			this.OpenProject(project.GetProjectReference(), project, keepProjectPtr);
		}
		/// <summary>
		/// Clears remote ids on the user-facing items, then in the cache.
		/// </summary>
		public void DetachFromCloud() {
			foreach (var item in this.itemsList) {
				item.id = -1;
			}
			cache.DetachFromCloud();
		}
		/// <summary>
		/// Closes the previous project, lets the cache load from archive and folder, then wraps
		/// each cache item in a new user-facing item.
		/// </summary>
		public void OpenProject(ProjectReference projectReference, Project project, bool keepProjectPtr = true, double[] offset = null) {
			CloseProject();
			this.projectReference = projectReference;
			this.project = project;
			cache.OpenProject(projectReference, project, keepProjectPtr, offset);
			List<SMiscFileItem> itemsList = cache.All();
			foreach (var s in itemsList) {
				var item = new Project.MiscFileItem(s);
				this.itemsMap.Add(item.Key, item);
				this.itemsList.Add(item);
			}
		}

		public ProjectReference CurrentProjectReference() {
			return this.projectReference;
		}

		/// <summary>
		/// Saves the cache for the given project or, when null, the current one. A project whose
		/// reference differs from the open one is refused, and exceptions are logged; both report
		/// false. The LogStopwatch wraps the whole call.
		/// </summary>
		public bool FlushCache(Project project, bool bCommit) {
			using (var x = new ralveto.Utils.LogStopwatch("MiscFiles.FlushCache"))
				try {
					if (project == null)
						project = this.project;
					if (project != null)
						if (!object.Equals(this.projectReference, project.GetProjectReference())) {
							Log.Write("SKIPPED : MiscFiles.FlushCache : project:[{0}], expected [{1}]", project.GetProjectReference(), this.projectReference);
							return false;
						}
					cache.Flush(project, bCommit);
				} catch (Exception e) {
					Log.Write("FAILED FlushCache : {0}", e.ToString());
					return false;
				}
			return true;
		}
		/// <summary>
		/// Does nothing when no project is open; otherwise discards all state, the running upload
		/// and the queued sync requests without answering their callbacks.
		/// </summary>
		public void CloseProject() {
			if (this.projectReference != null) {
				lock (projectLock) {
					cache.CloseProject();
					itemsMap.Clear();
					itemsList.Clear();
					this.projectReference = null;
					this.project = null;
					uploadList = null;
					this.ClearSyncListQueue();
					this.syncList_in_process = Project.FileType.Unknown;
					this.syncList_executed = false;
				}
			}
		}
		public Project.MiscFileItem GetLoaded(string guid) {
			if (this.projectReference == null)
				return null;
			if (string.IsNullOrEmpty(guid))
				return null;
			if (this.itemsMap.ContainsKey(guid)) {
				return this.itemsMap[guid];
			}
			return null;
		}
		public List<Project.MiscFileItem> GetAllLoaded(Project.FileType type) {
			if (this.projectReference == null)
				return null;
			List<Project.MiscFileItem> retList = new List<Project.MiscFileItem>();
			foreach (var item in this.itemsList) {
				if (item.type == type) {
					retList.Add(item);
				}
			}
			return retList;
		}

		/// <summary>
		/// syncList_in_process is the file type being synced, Unknown when idle; syncList_executed
		/// records that SyncList ran since the project opened.
		/// </summary>
		bool syncList_executed = false;
		Project.FileType syncList_in_process = Project.FileType.Unknown;

		public bool IsUploadingChanges() {
			return uploadList != null;
		}
		/// <summary>
		/// After reconnecting, resumes syncing for cloud projects. If a sync is running nothing
		/// happens; otherwise the first queued request runs, or, when the queue is empty but a sync
		/// ran before, sheets and views are both queued and sheets starts. Views then runs when
		/// sheets ends. SyncList is started through the delegate's BeginInvoke, so it does not run
		/// on the caller's thread.
		/// </summary>
		public void OnConnectionEstablished() {
			if (this.projectReference == null || !this.projectReference.IsCloudProject()) {
				return;
			}
			if (syncList_in_process != Project.FileType.Unknown || (!HasSyncListAnswer() && !syncList_executed))
				return;
			Log.Write("OnConnectionEstablished : MiscFilesAPI.SyncList called");
			var answer = PopSyncListAnswer();
			if (answer.Key == Project.FileType.Unknown) {
				AddSyncListAnswer(Project.FileType.Sheets, null);
				AddSyncListAnswer(Project.FileType.Views, null);
				answer = PopSyncListAnswer();
			}
			if (answer.Key != Project.FileType.Unknown) {
				Delegate_SyncMiscFiles d = SyncList;
				d.BeginInvoke(answer.Key, (res, progress) => {
					if (answer.Value != null)
						answer.Value(res, progress);
				}, false, null, null);
			}
		}

		/// <summary>
		/// Starts replaying logged operations of one file type. It stops at the first entry that is
		/// still executing or belongs to another type, so later entries wait for a later call, and
		/// it skips view Adds. Example: [Change view a, Delete view b, Change sheet c] with Views
		/// sends two operations. Nothing starts when Web is not enabled, a run is active, or the
		/// log is empty.
		/// </summary>
		public void UploadChanges(Project.FileType fileType) {
			if (this.web.MiscfileOperationEnabled() != Result.Ok) {
				return;
			}
			if (this.uploadList != null) {
				return;
			}
			List<SMiscFileOperation> logList = cache.getLogChanges();
			if (logList == null || logList.Count == 0) {
				return;
			}
			this.uploadList = new LinkedList<SMiscFileOperation>();
			foreach (var item in logList) {
				if (item.execute || item.fileType != fileType)
					break;
				if (item.code == SMiscFileOperation.Code.Add && item.fileType == Project.FileType.Views)
					continue;
				item.projectReference = this.projectReference;
				item.project = this.project;
				this.uploadList.AddLast(item);
			}
			if (this.uploadList.Count == 0) {
				this.uploadList = null;
				return;
			}
			this.uploadStep(false);
		}
		/// <summary>
		/// Takes the next queued operation and sends it; its answer calls endOperation and then
		/// this method again, so operations go strictly one after another. A project switch, a
		/// disabled Web layer, or a result other than Ok, WrongParameters or MissingObject ends the
		/// run with uploadList null, leaving the rest in the log.
		/// </summary>
		private void uploadStep(bool fromCheckin) {
			if (!fromCheckin && this.web.MiscfileOperationEnabled() != Result.Ok) {
				this.uploadList = null;
				return;
			}
			if (this.uploadList == null || this.uploadList.Count == 0) {
				this.uploadList = null;
				return;
			}
			var operation = this.uploadList.First.Value;
			this.uploadList.RemoveFirst();
			if (!object.Equals(operation.projectReference, this.projectReference)) {
				this.uploadList = null;
				return;
			}
			Log.Write("starting uploadStep : {0} '{1}'", operation.code, operation.in_marker == null ? string.Empty : operation.in_marker.Title);
			// A view Add without a viewpoint loads it first; a loaded view that is not 3D is
			// skipped and the next operation taken.
			if (operation.code == SMiscFileOperation.Code.Add)
				if (operation.in_marker.type == SMiscFileItem.TypeEnum.Viewpoint) {
					if (operation.in_marker.viewpoint == null) {
						var item = this.GetLoaded(operation.in_marker.Key);
						var view = this.GetView(item);
						operation.in_marker.viewpoint = view;
						if (view != null) {
							if (view.viewType != SViewPoint.ViewType.ThreeD) {
								this.uploadStep(fromCheckin);
								return;
							}
						}
					}
				}
			if (operation.type == SMiscFileOperation.FileType.Sheets) {
				operation.sheets = this.getCache().sheets;
			}
			// A view Change takes the remote id now in the cache, which the item may have received
			// after the operation was logged.
			if (operation.in_marker != null)
				if (operation.fileType == Project.FileType.Views)
					if (operation.code == SMiscFileOperation.Code.Change) {
						var out_item = cache.Get(operation.in_marker.Key);
						if (out_item != null)
							operation.in_marker.belbevik_id = out_item.belbevik_id;
					}

			// The answer runs endOperation, which removes the entry from the log, before the next
			// step starts.
			this.web.MiscFileOperationExec(operation, (res, op) => {
				if (!object.Equals(this.projectReference, op.projectReference)) {
					this.uploadList = null;
					return;
				}
				Log.Write("complete uploadStep : {0} '{1}', {2}", operation.code, operation.in_marker == null ? string.Empty : operation.in_marker.Title, res);
				if (res != Result.Ok &&
					res != Result.WrongParameters &&
					res != Result.MissingObject) {
					this.uploadList = null;
					return;
				}
				// Suppresses the per-item events for replayed operations; OnMiscFileOperation can
				// still fire.
				op.noInvokeListeners = true;
				this.endOperation(res, op);
				this.uploadStep(fromCheckin);
			});
		}

		bool HasSyncListAnswer() {
			return this.syncListAnswer != null && this.syncListAnswer.Count > 0;
		}
		/// <summary>
		/// Returns a default pair (Unknown key, null callback) when the queue is empty, which
		/// callers test for.
		/// </summary>
		KeyValuePair<Project.FileType, Action<Result, int>> PopSyncListAnswer() {
			lock (syncListAnswerLock) {
				if (this.syncListAnswer.Count == 0)
					return new KeyValuePair<Project.FileType, Action<Result, int>>();
				return this.syncListAnswer.Dequeue();
			}
		}
		/// <summary>
		/// True when no request for the file type is queued.
		/// </summary>
		private bool CheckSyncListAnswer(Project.FileType fileType) {
			lock (syncListAnswerLock) {
				foreach (var item in this.syncListAnswer) {
					if (item.Key == fileType)
						return false;
				}
				return true;
			}
		}
		/// <summary>
		/// Queues at most one request per file type; a second request for a queued type is refused
		/// and its callback is not stored.
		/// </summary>
		private bool AddSyncListAnswer(Project.FileType fileType, Action<Result, int> answer) {
			lock (syncListAnswerLock) {
				foreach (var item in this.syncListAnswer) {
					if (item.Key == fileType)
						return false;
				}
				this.syncListAnswer.Enqueue(new KeyValuePair<Project.FileType, Action<Result, int>>(fileType, answer));
				Log.Write("{1} : AddSyncListAnswer {0}", this.syncListAnswer.Count, fileType);
				return true;
			}
		}
		/// <summary>
		/// Runs the next queued request only if it has a callback; a request without one is
		/// dropped.
		/// </summary>
		private void ProcessQueuedTask() {
			KeyValuePair<Project.FileType, Action<Result, int>> answer = PopSyncListAnswer();
			if (answer.Value != null) {
				SyncList(answer.Key, answer.Value, false);
			}
		}
		private void ClearSyncListQueue() {
			lock (syncListAnswerLock) {
				this.syncListAnswer.Clear();
			}
		}
		/// <summary>
		/// Callback exceptions are logged so they cannot break the sync flow.
		/// </summary>
		static void trySyncListAnswer(Action<Result, int> answer, Result res, int progress) {
			if (answer != null)
				try {
					answer(res, progress);
				} catch (Exception e) {
					Log.Write("Error at MiscFilesAPI.SyncList.answer : {0}", e);
				}
		}
		delegate void Delegate_SyncMiscFiles(Project.FileType fileType, Action<Result, int> answer, bool fromCheckin);

		/// <summary>
		/// Fetches the server's item list for one file type and reconciles local items with it.
		/// Only one type syncs at a time: a request for another type is queued and runs when the
		/// current one ends. A request for the running or an already queued type polls every second
		/// for up to 30 seconds, returning unanswered once it is no longer pending, else answering
		/// Conflict. Callbacks get progress 50 at the start and 100 with the result.
		/// </summary>
		public void SyncList(Project.FileType fileType,
			Action<Result, int> answer,
			bool fromCheckin = false) {

			if (this.projectReference == null || !this.projectReference.IsCloudProject()) {
				trySyncListAnswer(answer, Result.NoRemoteProject, 100);
				this.ClearSyncListQueue();
				return;
			}
			if (this.syncList_in_process != Project.FileType.Unknown) {
				if (syncList_in_process == fileType || !AddSyncListAnswer(fileType, answer)) {
					Log.Write("{0} : MiscFiles.SyncList : syncList_in_process", fileType);
					int tout = 30 * 1000;
					int i = 0;
					while (i < tout) {
						int t = 1000;
						Log.Write("{0} : MiscFiles.SyncList : waiting {1} ms", fileType, i);
						Thread.Sleep(t);
						i += t;
						if (syncList_in_process != fileType)
							if (CheckSyncListAnswer(fileType)) {
								Log.Write("{0} : MiscFiles.SyncList : CheckSyncListAnswer = true, syncListAnswer.Count = {1}", fileType, this.syncListAnswer.Count);
								return;
							}
					}
					trySyncListAnswer(answer, Result.Conflict, 100);
				}
				return;
			}
			// Marked before the enabled check, so a deferred first request still lets
			// OnConnectionEstablished resume syncing later.
			this.syncList_executed = true;
			if (!fromCheckin) {
				Result enabled;
				if ((enabled = this.web.MiscfileOperationEnabled()) != Result.Ok) {
					Log.Write("{0} : MiscFilesAPI.SyncList deferred..", fileType);
					this.AddSyncListAnswer(fileType, answer);
					return;
				}
			}
			this.syncList_in_process = fileType;
			trySyncListAnswer(answer, Result.Ok, 50);
			SMiscFileOperation syncOp = new SMiscFileOperation() {
				projectReference = this.projectReference,
				code = SMiscFileOperation.Code.GetChanges,
				fileType = fileType,
				project = project
			};
			// Syncs triggered from check-in raise no item events.
			bool invokeListener = !fromCheckin;
			this.web.MiscFileOperationExec(syncOp, (res, op) => {

				if (!object.Equals(this.projectReference, op.projectReference))
					return;

				if (res == Result.Ok) {

					// The result starts as NoChanges and becomes Ok once an item is new or
					// changed, a save is needed, or the home view moved.
					res = Result.NoChanges;
					var retMap = new Dictionary<string, Project.MiscFileItem>();
					var invokeItems = new List<Project.MiscFileItem>();

					if (op.out_items != null)
						foreach (var out_item in op.out_items) {
							var in_item = this.GetLoaded(out_item.Key);
							if (in_item != null) {
								bool changed = in_item.from(out_item);
								if (changed) {
									res = Result.Ok;
									if (invokeListener)
										if (this.OnMiscFileChanged != null) {
											invokeItems.Add(in_item);
										}
								}
							} else {
								in_item = new Project.MiscFileItem(out_item);
								this.itemsMap.Add(in_item.Key, in_item);
								this.itemsList.Add(in_item);
								res = Result.Ok;
							}
							if (!retMap.ContainsKey(in_item.Key)) {
								retMap.Add(in_item.Key, in_item);
							}
						}
					var HomeVpOld = this.HomeViewpointId;
					// The cache runs the same reconciliation on its own items; for sheets its
					// result decides whether user items are refreshed and removals applied.
					Result cacheComplete = cache.OperationComplete(this, Result.Ok, op);
					if (op.fileType == Project.FileType.Sheets) {
						if (cacheComplete == Result.Ok) {
							foreach (var out_item in op.out_items) {
								var in_item = this.GetLoaded(out_item.Key);
								if (in_item != null) {
									bool changed = in_item.from(out_item);
									res = Result.Ok;
									if (invokeListener)
										if (this.OnMiscFileChanged != null)
											invokeItems.Add(in_item);
								}
							}
						} else if (cacheComplete == Result.NoChanges)
							if (res == Result.Ok)
								if (HostApp.runtime == HostApp.Runtime.Android) {
									res = Result.NoChanges;
								}
					}
					if (this.OnMiscFileChanged != null) {
						if (invokeItems.Count > 0) {
							foreach (var o in invokeItems) {
								try {
									this.OnMiscFileChanged(o);
								} catch (Exception e) {
									Log.Write("{0}", e.ToString());
								}
							}
						}
					}

					bool bNeedSave = false;
					List<Project.MiscFileItem> il = new List<Project.MiscFileItem>();
					// Removal runs for every type except sheets whose table the cache did not
					// update; the project deletes each item with its preview and reports whether a
					// save is needed.
					if (cacheComplete == Result.Ok || fileType != Project.FileType.Sheets) {
						foreach (var s in this.itemsList) {
							if (fileType == s.type)
								if (!retMap.ContainsKey(s.Key))
									if (s.IsCloudItem(this.project)) {
										il.Add(s);
									}
						}

						foreach (var s in il) {
							this.itemsMap.Remove(s.Key);
							this.itemsList.Remove(s);
							if (this.project.DeleteItemAndPreview(s, (res_d) => {
							}, true, true))
								bNeedSave = true;
							if (invokeListener)
								if (this.OnMiscFileDeleted != null) {
									this.OnMiscFileDeleted(s);
								}
						}
					}
					// When sheet items were removed and none remain, the sheets description file
					// is deleted from the archive.
					if (op.fileType == Project.FileType.Sheets) {
						if (il.Count > 0) {
							bool flag_not_have_any_sheets = true;
							foreach (var s in this.itemsList) {
								if (s.type == Project.FileType.Sheets) {
									flag_not_have_any_sheets = false;
									break;
								}
							}
							if (flag_not_have_any_sheets) {
								string path = Project.MakePath(Project.FileType.Sheets, SSheet.SHEETS_DESC_FILE);
								if (this.project.DeleteFileFromZIP(path))
									bNeedSave = true;
							}
						}
						if (cacheComplete == Result.Ok)
							if (this.OnSheetsUpdated != null) {
								this.OnSheetsUpdated();
							}
					}
					if (bNeedSave) {
						res = Result.Ok;
					}
					if (HomeViewpointId != HomeVpOld) {
						res = Result.Ok;
						if (invokeListener)
							if (this.OnChangeHomeViewpoint != null) {
								this.OnChangeHomeViewpoint(HomeViewpointId);
							}
					}
				}
				trySyncListAnswer(answer, res, 100);

				// Clears the running marker before starting the next queued request, which runs
				// within this callback.
				this.syncList_in_process = Project.FileType.Unknown;
				var ansPair = PopSyncListAnswer();
				if (ansPair.Key != Project.FileType.Unknown) {
					SyncList(ansPair.Key, ansPair.Value, false);
				}
			});
		}
		/// <summary>
		/// Adds the user item at once, then applies the operation to the cache and sends it; the
		/// answer arrives through endOperation. A key already loaded throws before anything is
		/// sent.
		/// </summary>
		public void Add(Project.MiscFileItem item, Action<Result, Project.MiscFileItem> answer) {
			if (this.projectReference == null) {
				if (answer != null)
					answer(Result.UnexpectedError, null);
				return;
			}
			SMiscFileOperation op = new SMiscFileOperation() {
				projectReference = this.projectReference,
				answer = answer,
				code = SMiscFileOperation.Code.Add,
				in_marker = item.create(DateTime.Now),
				fileType = item.type,
				project = project,
				noInvokeListeners = true
			};
			this.itemsMap.Add(item.Key, item);
			this.itemsList.Add(item);
			this.beginOperation(op);
		}
		/// <summary>
		/// in_marker is a snapshot of the item taken now; the user item is updated when the answer
		/// comes back.
		/// </summary>
		public void Change(Project.MiscFileItem item, Action<Result, Project.MiscFileItem> answer) {
			if (this.projectReference == null) {
				if (answer != null)
					answer(Result.UnexpectedError, null);
				return;
			}
			SMiscFileOperation op = new SMiscFileOperation() {
				projectReference = this.projectReference,
				answer = answer,
				code = SMiscFileOperation.Code.Change,
				fileType = item.type,
				in_marker = item.create(DateTime.Now),
				project = project,
				noInvokeListeners = true
			};
			this.beginOperation(op);
		}

		/// <summary>
		/// The first item's file type decides the batch type, so items must not be empty and should
		/// share one type; only views and sheets are accepted.
		/// </summary>
		public void ChangeBatch(List<Project.MiscFileItem> items, Action<ResultInfo, List<Project.MiscFileItem>> answer) {
			if (this.projectReference == null) {
				if (answer != null)
					answer(new ResultInfo(global::amazon.lib.Result.UnexpectedError, "projectReference == null", null), null);
				return;
			}
			Project.FileType fileType = items[0].type;
			if (fileType != Project.FileType.Views && fileType != Project.FileType.Sheets) {
				if (answer != null)
					answer(new ResultInfo(global::amazon.lib.Result.WrongParameters, string.Format("ChangeBatch for '{0}'", fileType), null), null);
				return;
			}
			var op = new SMiscFileOperation() {
				projectReference = this.projectReference,
				answerBatch = answer,
				code = SMiscFileOperation.Code.ChangeBatch,
				fileType = fileType,
				in_items = new List<SMiscFileItem>(),
				project = project,
				noInvokeListeners = true
			};
			foreach (var item in items) {
				var s2 = item.create(DateTime.Now);
				op.in_items.Add(s2);
			}
			this.beginOperation(op);
		}
		/// <summary>
		/// Sheets are hidden rather than deleted, through a one-item DeleteBatch whose batch answer
		/// is unwrapped for this callback. Other items leave the user lists before the operation is
		/// sent.
		/// </summary>
		public void Delete(Project.MiscFileItem item, Action<Result, Project.MiscFileItem> answer) {
			if (this.projectReference == null) {
				if (answer != null)
					answer(Result.UnexpectedError, null);
				return;
			}
			if (item.type == Project.FileType.Sheets) {
				var l = new List<Project.MiscFileItem>();
				l.Add(item);
				this.DeleteBatch(l, (res, lst) => {
					if (answer != null)
						answer(res.res, lst != null && lst.Count != 0 ? lst[0] : null);
				});
				return;
			}
			SMiscFileItem s = item.create(DateTime.Now);
			SMiscFileOperation op = new SMiscFileOperation() {
				projectReference = this.projectReference,
				answer = answer,
				code = SMiscFileOperation.Code.Delete,
				in_marker = s,
				fileType = item.type,
				project = project,
				noInvokeListeners = true
			};
			this.itemsMap.Remove(item.Key);
			this.itemsList.Remove(item);
			this.beginOperation(op);
		}
		/// <summary>
		/// Takes the same path as DeleteBatch, which turns sheet items into a HideBatch.
		/// </summary>
		public void HideBatch(List<Project.MiscFileItem> items, Action<ResultInfo, List<Project.MiscFileItem>> answer) {
			this.DeleteBatch(items, answer);
		}

		/// <summary>
		/// Sheets become a HideBatch and stay in the user lists; views become a DeleteBatch and
		/// leave the lists at once.
		/// </summary>
		public void DeleteBatch(List<Project.MiscFileItem> items, Action<ResultInfo, List<Project.MiscFileItem>> answer) {
			if (this.projectReference == null) {
				if (answer != null)
					answer(new ResultInfo(amazon.lib.Result.UnexpectedError, "projectReference == null", null), null);
				return;
			}
			Project.FileType fileType = items[0].type;
			if (fileType != Project.FileType.Views && fileType != Project.FileType.Sheets) {
				if (answer != null)
					answer(new ResultInfo(amazon.lib.Result.WrongParameters, string.Format("DeleteBatch for '{0}'", fileType), null), null);
				return;
			}
			var op = new SMiscFileOperation() {
				projectReference = this.projectReference,
				answerBatch = answer,
				code = fileType == Project.FileType.Sheets ? SMiscFileOperation.Code.HideBatch : SMiscFileOperation.Code.DeleteBatch,
				in_items = new List<SMiscFileItem>(),
				fileType = fileType,
				project = project,
				noInvokeListeners = true
			};
			foreach (var item in items) {
				if (op.code == SMiscFileOperation.Code.DeleteBatch) {
					this.itemsMap.Remove(item.Key);
					this.itemsList.Remove(item);
				}
				var s = item.create(DateTime.Now);
				op.in_items.Add(s);
			}
			this.beginOperation(op);
		}

		/// <summary>
		/// Values index an item's requests array in RequestItem and are also the directory names in
		/// the disk-cache paths.
		/// </summary>
		public enum ItemSubtype {
			Preview = 0,
			Image = 1,
			Track = 2,
			Sound = 3,
			Sheet = 4,
			View = 5,
			NumElems = 6,
		}

		static void tryRequestItemAnswer(Action<Result, string, Project.MiscFileItem> answer, Result res, string filePath, Project.MiscFileItem item) {
			if (answer != null)
				try {
					answer(res, filePath, item);
				} catch (Exception e) {
					Log.Write("Error at MiscFilesAPI.RequestItem.answer : {0}", e);
				}
		}
		/// <summary>
		/// On Android the time comes from a JSON side file with the same name and extension 'data',
		/// written by setCacheFileTime; if that is missing or unreadable, the file's own UTC write
		/// time is used.
		/// </summary>
		static DateTime getCacheFileTime(string full_path) {
			if (HostApp.runtime == HostApp.Runtime.Android) {

				try {
					string dataPath = Utils.ChangeExtension(full_path, "data");
					using (System.IO.StreamReader file = new StreamReader(dataPath)) {
						JsonReader reader = new JsonReader(file);

						JsonData jsonData = JsonMapper.ToObject(reader);
						string str;
						DateTime dt;
						if (jsonData.TryGetValue("LastWriteTimeUtc", out str) && DateTime.TryParse(str, out dt)) {
							return dt;
						}
					}
				} catch (Exception e) {
					Log.Write("Error getting datetime for '{0}' : {1}", full_path, e);
				}
			}
			{
				var fileInfo = new FileInfo(full_path);
				return fileInfo.LastWriteTimeUtc;
			}
		}
		/// <summary>
		/// On Android writes the time in the sortable 's' format, seconds precision and no zone, to
		/// the side file and logs failures; elsewhere sets the file's UTC write time, and
		/// exceptions reach the caller.
		/// </summary>
		internal static void setCacheFileTime(string full_path, DateTime utcDate) {
			if (HostApp.runtime == HostApp.Runtime.Android) {
				try {
					string dataPath = Utils.ChangeExtension(full_path, "data");
					using (System.IO.StreamWriter file = new StreamWriter(dataPath)) {
						JsonWriter writer = new JsonWriter(file);
						JsonData jsonData = new JsonData();
						jsonData["LastWriteTimeUtc"] = utcDate.ToString("s");
						JsonMapper.ToJson(jsonData, writer);
						file.Flush();
					}
				} catch (Exception e) {
					Log.Write("Error setting datetime for '{0}' : {1}", full_path, e);
				}
			} else {
				var fileInfo = new FileInfo(full_path);
				fileInfo.LastWriteTimeUtc = utcDate;
				fileInfo.Refresh();
			}
		}
		/// <summary>
		/// Answers with a local file path for one part of an item. A file already in the disk cache
		/// is used, unless it is a sheet created after the cached file's time. Otherwise the part
		/// is fetched into the cache path: views through a GetInfo operation whose viewpoint is
		/// serialised to disk, other parts by URL download. Concurrent requests for the same part
		/// share one fetch; their callbacks wait in the item's requests slot and are all answered
		/// when it ends.
		/// </summary>
		public void RequestItem(
			Project.MiscFileItem item,
			ItemSubtype subtype,
			Action<Result, string, Project.MiscFileItem> answer) {
			if (this.projectReference == null) {
				tryRequestItemAnswer(answer, Result.UnexpectedError, null, null);
				return;
			}
			string full_path;
			var s = cache.Get(item.Key);
			bool cacheFileFresh;
			if (cache.GetItemFile(s, subtype, out full_path)) {
				cacheFileFresh = true;
				if (item.type == Project.FileType.Sheets) {
					// Example: a sheet created at 12:00 with a cached file stamped 11:00 is
					// fetched again.
					if (item.dateCreated > getCacheFileTime(full_path)) {
						cacheFileFresh = false;
					}
				}
				if (cacheFileFresh) {
					tryRequestItemAnswer(answer, Result.Ok, full_path, item);
					return;
				}
			}
			string url = null;
			switch (subtype) {
			case ItemSubtype.Preview:
				url = s.previewImageLink;
				break;
			case ItemSubtype.Image:
			case ItemSubtype.Track:
			case ItemSubtype.Sheet:
				url = s.fullImageLink;
				break;
			case ItemSubtype.Sound:
				if (!item.hasSound) {
					Log.Write("No sound file for track '{0}'", item.title);
					tryRequestItemAnswer(answer, Result.MissingObject, null, item);
					return;
				}
				url = s.soundLink;
				break;
			case ItemSubtype.View:
				break;
			// Unknown subtypes return without answering the callback.
			default:
				Log.Write(string.Empty);
				return;
			}
			// A fetch for this part is already running, so the callback only joins the waiting
			// list.
			if (s.requests[(int)subtype] != null) {
				s.requests[(int)subtype].Add(answer);
				return;
			}
			s.requests[(int)subtype] = new List<Action<Result, string, Project.MiscFileItem>>();
			s.requests[(int)subtype].Add(answer);

			if (subtype == ItemSubtype.View) {
				SMiscFileOperation infoOp = new SMiscFileOperation() {
					projectReference = this.projectReference,
					answer = null,
					code = SMiscFileOperation.Code.GetInfo,
					in_marker = s,
					fileType = item.type,
					project = project
				};
				this.web.MiscFileOperationExec(infoOp, (res, op) => {
					if (!object.Equals(this.projectReference, op.projectReference))
						return;
					if (res == Result.Ok) {
						try {
							var dir = Path.GetDirectoryName(full_path);
							if (!Directory.Exists(dir)) {
								Directory.CreateDirectory(dir);
							}
							using (var stream = File.Create(full_path)) {
								SViewPoint.Serialize(stream, op.out_marker.viewpoint);
							}
						} catch (Exception e) {
							Log.Write("Request Viewpoint: Saving failed : {0}", e.Message);
							res = Result.UnexpectedError;
						}
					}
					// Every waiting callback is answered and the list is emptied.
					if (s.requests[(int)subtype] != null) {
						var list = s.requests[(int)subtype];
						foreach (var cb in list) {
							tryRequestItemAnswer(cb, res, full_path, item);
						}
						s.requests[(int)subtype] = null;
					}
				});
			} else {
				// For sheets the downloaded file gets the creation time and may be renamed, so
				// callbacks receive the updated full_path.
				this.web.Request_DownloadFile(url, full_path, (res) => {
					if (res == Result.Ok)
						if (item.type == Project.FileType.Sheets) {
							cache.updateSheetCacheFileDate(s, subtype, ref full_path);
						}
					if (s.requests[(int)subtype] != null) {
						var list = s.requests[(int)subtype];
						foreach (var cb in list) {
							tryRequestItemAnswer(cb, res, full_path, item);
						}
						s.requests[(int)subtype] = null;
					}
				});
			}
		}
		/// <summary>
		/// Marks the operation as executing, so UploadChanges stops at it, applies it to the cache,
		/// which may log it, and sends it unless it is remote.
		/// </summary>
		private void beginOperation(SMiscFileOperation op) {
			op.execute = true;
			this.cache.OperationExec(this, op);
			if (op.remote == false) {
				this.web.MiscFileOperationExec(op, this.endOperation);
			}
		}
		/// <summary>
		/// Applies an operation received from elsewhere as if the server had answered Ok.
		/// OperationExec is skipped, so the cache changes only through OperationComplete and
		/// nothing is logged or sent.
		/// </summary>
		public void RemoteOperation(SMiscFileOperation op) {
			if (this.projectReference == null)
				return;
			op.projectReference = this.projectReference;
			op.remote = true;
			this.endOperation(Result.Ok, op);
		}
		/// <summary>
		/// Raises the per-item event for the code unless listeners are suppressed. Then, for local
		/// views operations involving a remote id, hands OnMiscFileOperation a packet: the
		/// length-prefixed serialised operation, followed, when the view can be loaded, by the
		/// length-prefixed serialised viewpoint.
		/// </summary>
		private void performEvents(Project.MiscFileItem item, SMiscFileOperation op) {
			if (item != null && !op.noInvokeListeners) {
				switch (op.code) {
				case SMiscFileOperation.Code.Add:
					if (this.OnMiscFileAdded != null) {

						this.OnMiscFileAdded(item);
					}
					break;
				case SMiscFileOperation.Code.Delete:
					if (this.OnMiscFileDeleted != null) {
						this.OnMiscFileDeleted(item);
					}
					break;
				case SMiscFileOperation.Code.Change:
					if (this.OnMiscFileChanged != null) {
						this.OnMiscFileChanged(item);
					}
					break;
				case SMiscFileOperation.Code.SetHomeViewpoint:
					if (this.OnChangeHomeViewpoint != null) {
						this.OnChangeHomeViewpoint(item.guid);
					}
					break;
				}
			}
			if (this.OnMiscFileOperation != null)
				if (op.fileType == Project.FileType.Views) {
					if (op.remote == false) {
						// True when either marker carries a non-negative remote id; otherwise no
						// packet is sent.
						bool belbevikFlag =
						   (op.out_marker != null)
						   &&
						   (op.out_marker.belbevik_id >= 0)
					   ||
						   (op.in_marker != null)
						   &&
						   (op.in_marker.belbevik_id >= 0)
						   ;
						if (!belbevikFlag)
							return;
						try {
							switch (op.code) {
							case SMiscFileOperation.Code.Add:
							case SMiscFileOperation.Code.Delete:
							case SMiscFileOperation.Code.Change:
							case SMiscFileOperation.Code.SetHomeViewpoint: {
									using (var ms_m = new MemoryStream()) {
										using (var ms = new MemoryStream()) {
											SMiscFileOperation.Serialize(ms, op);
											var len = ((uint)ms.Length);
											ProtocolParser.WriteUInt32(ms_m, len);
											// GetBuffer may be longer than the data, so only len
											// bytes are copied.
											ms_m.Write(ms.GetBuffer(), 0, (int)len);
										}
										if (item != null) {
											var vp = GetView(item);
											if (vp != null) {
												using (var vp_stream = new MemoryStream()) {
													SViewPoint.Serialize(vp_stream, vp);
													var vp_len = ((uint)vp_stream.Length);
													ProtocolParser.WriteUInt32(ms_m, vp_len);
													ms_m.Write(vp_stream.GetBuffer(), 0, (int)vp_len);
												}
											} else {
												Log.Write("OnMiscFileOperation : null vp");	
											}
										}
										this.OnMiscFileOperation(ms_m.ToArray());
									}
									break;
								}
							}
						} catch (Exception e) {
							Log.Write("ERROR at MiscFileApi.endOperation : {0}", e.ToString());
						}
					}
				}
		}

		/// <summary>
		/// Creates a user item for an item added elsewhere, with its remote id from out_item.
		/// </summary>
		private Project.MiscFileItem addRemotedItem(SMiscFileItem in_item, SMiscFileItem out_item, SViewPoint viewpoint) {
			var item = new Project.MiscFileItem(in_item);
			if (out_item != null) {
				item.id = out_item.belbevik_id;
			}
			if (viewpoint != null) {
				item.viewpoint = viewpoint;
			}
			this.itemsMap.Add(item.Key, item);
			this.itemsList.Add(item);
			return item;
		}
		/// <summary>
		/// Finishes an operation after a server answer, a remote notice or an upload step; answers
		/// for another project are ignored. The cache is reconciled first, then on Ok the user
		/// lists are updated to match. Batch operations get one answer with the touched items plus
		/// per-item events, single ones get their callback, and sheets operations raise
		/// OnSheetsUpdated on Ok or Offline.
		/// </summary>
		private void endOperation(Result res, SMiscFileOperation op) {
			if (!object.Equals(this.projectReference, op.projectReference))
				return;
			op.execute = false;
			cache.OperationComplete(this, res, op);
			var item = op.in_marker == null ? null : this.GetLoaded(op.in_marker.Key);
			if (res == Result.Ok) {
				// An Add for an unknown item creates the user item; known items take the remote id
				// or changed fields.
				if (item == null && op.code == SMiscFileOperation.Code.Add) {
					item = addRemotedItem(op.in_marker, op.out_marker, op.viewpoint);
				} else if (item != null) {
					switch (op.code) {
					case SMiscFileOperation.Code.Add:
						if (op.out_marker != null) {
							item.id = op.out_marker.belbevik_id;
						}
						break;
					case SMiscFileOperation.Code.Change:
						if (op.remote) {
							item.from(op.in_marker);
						}
						if (op.out_marker != null)
							item.from(op.out_marker);
						if (op.viewpoint != null) {
							item.viewpoint = op.viewpoint;
						}
						break;
					case SMiscFileOperation.Code.Delete:
						this.itemsMap.Remove(item.Key);
						this.itemsList.Remove(item);
						break;
					}
				} else
					if (op.in_items != null) {
						if (op.code == SMiscFileOperation.Code.AddBatch) {
							for (int i = 0; i < op.in_items.Count; ++i) {
								var in_item = op.in_items[i];
								var out_item = op.out_items != null ? op.out_items[i] : null;
								item = this.GetLoaded(in_item.Key);
								if (item == null) {
									addRemotedItem(in_item, out_item, in_item.viewpoint);
								} else {
									if (out_item != null) {
										item.id = out_item.belbevik_id;
									}
								}
							}
						} else
							if (op.code == SMiscFileOperation.Code.ChangeBatch) {
								for (int i = 0; i < op.in_items.Count; ++i) {
									var in_item = op.in_items[i];
									var out_item = op.out_items != null ? op.out_items[i] : null;
									item = this.GetLoaded(in_item.Key);
									if (op.remote)
										item.from(in_item);
									if (out_item != null) {
										item.from(out_item);
									}
									if (in_item.viewpoint != null) {
										item.viewpoint = in_item.viewpoint;
									}
								}
							} else
								if (op.code == SMiscFileOperation.Code.DeleteBatch) {
									foreach (var in_item in op.in_items) {
										Project.MiscFileItem item2 = this.GetLoaded(in_item.Key);
										if (item2 != null) {
											this.itemsMap.Remove(item2.Key);
											this.itemsList.Remove(item2);
										}
									}
								}
					}
			}
			if (op.code == SMiscFileOperation.Code.AddBatch || op.code == SMiscFileOperation.Code.DeleteBatch || op.code == SMiscFileOperation.Code.ChangeBatch) {
				if (op.in_items != null) {
					List<Project.MiscFileItem> il = new List<Project.MiscFileItem>();
					foreach (var in_item2 in op.in_items) {
						// Deleted items are no longer in the user lists, so new wrappers are built
						// from the operation for the answer and events.
						Project.MiscFileItem item2 = (op.code == SMiscFileOperation.Code.DeleteBatch) ? new Project.MiscFileItem(in_item2) : this.GetLoaded(in_item2.Key);
						if (item2 == null) {
							continue;
						}
						il.Add(item2);
						if (res == Result.Ok) {
							SMiscFileOperation op2 = new SMiscFileOperation() {
								in_marker = in_item2,
								remote = op.remote,
								type = op.type,
								noInvokeListeners = op.noInvokeListeners,
								fileType = op.fileType
							};
							if (op.code == SMiscFileOperation.Code.DeleteBatch) {
								op2.code = SMiscFileOperation.Code.Delete;
							} else if (op.code == SMiscFileOperation.Code.AddBatch) {
								op2.code = SMiscFileOperation.Code.Add;
							} else {
								op2.code = SMiscFileOperation.Code.Change;
							}
							this.performEvents(item2, op2);
						}
					}
					if (op.answerBatch != null) {
						try {
							op.answerBatch(new ResultInfo(res), il);
						} catch (Exception e) {
							Log.Write("MiscFiles.endOperation : Exception in answerBatch : {1} : {0}", e, op);
						}
					}
				}
			} else if (op.answer != null) {
				// A single answer gets an item whenever the operation had a marker, even one
				// already removed.
				if (item == null && op.in_marker != null) {
					item = new Project.MiscFileItem(op.in_marker);
				}
				try {
					op.answer(res, item);
				} catch (Exception e) {
					Log.Write("MiscFiles.endOperation : Exception in answer : {1} : {0}", e, op);
				}
			}
			// performEvents has no case for batch codes, so batches fire only the per-item events
			// raised above.
			if (res == Result.Ok)
				this.performEvents(item, op);
			if (res == Result.Ok || res == Result.Offline) {
				if (op.fileType == Project.FileType.Sheets) {
					if (this.OnSheetsUpdated != null) {
						this.OnSheetsUpdated();
					}
				}
			}
		}

		/// <summary>
		/// Opens a tile archive and reads its 'tilesDesc' entry. The returned image keeps the open
		/// ZipFile for later tile reads, so the file stays open; on failure the file is closed and
		/// null returned.
		/// </summary>
		public TiledImage OpenTiledImage(string name) {
			FileStream file_stream = null;
			try {
				file_stream = File.OpenRead(name);
				var zip_file = new ZipFile(file_stream);

				var tilesDesc = zip_file.GetEntry("tilesDesc");
				using (var file = zip_file.GetInputStream(tilesDesc)) {
					var tiledImage = TiledImage.Deserialize(file);
					tiledImage.SetStorage(zip_file);
					tiledImage.Name = name;
					return tiledImage;
				}
			} catch (Exception e) {
				if (file_stream != null)
					file_stream.Close();
				Log.Write("Exception at GetTiledImage : {0}", e.Message);
			}
			return null;
		}

		/// <summary>
		/// Reads the entry named by tileId plus the sheet image extension into memory and returns
		/// it rewound; the archive file is closed on return. Needs an open project, and any error
		/// yields null.
		/// </summary>
		public Stream GetTile(string imageName, string tileId) {
			if (this.projectReference == null)
				return null;
			try {
				using (FileStream file_stream = File.OpenRead(imageName)) {
					var zip_file = new ZipFile(file_stream);
					var tile = zip_file.GetEntry(tileId + SSheet.IMAGE_EXT);

					MemoryStream memory_stream = new MemoryStream();
					using (Stream zip_stream = zip_file.GetInputStream(tile)) {
						StreamUtils.Copy(zip_stream, memory_stream, new byte[16384]);
					}
					memory_stream.Position = 0;
					return memory_stream;
				}
			} catch (Exception e) {
				Log.Write("Exception at GetTile : {0}", e.Message);
			}
			return null;
		}

		/// <summary>
		/// Adds desc_value to the set for desc_key, creating the set on first use.
		/// </summary>
		private void addSheetDesc(IDictionary<string, HashSet<string>> groups, string desc_key, string desc_value, int sheet_id) {
			HashSet<string> values;
			if (!groups.TryGetValue(desc_key, out values)) {
				values = new HashSet<string>();
				groups.Add(desc_key, values);
			}
			values.Add(desc_value);
		}

		/// <summary>
		/// Groups sheet description values by key across all sheets, keys sorted and values
		/// deduplicated. Example: sheets with {Floor: 1}, {Floor: 2} and {Floor: 1} give Floor
		/// -&gt; {1, 2}.
		/// </summary>
		public IDictionary<string, HashSet<string>> GetSheetsGroups() {
			if (this.projectReference == null)
				return null;
			if (cache.sheets == null)
				return null;
			if (cache.sheets.sheets == null)
				return null;
			var groups = new SortedList<string, HashSet<string>>();
			foreach (SSheet s in cache.sheets.sheets) {
				if (s.desc == null)
					continue;
				if (s.desc.descriptions == null)
					continue;
				foreach (var desc in s.GetDesc()) {
					addSheetDesc(groups, desc.Key, desc.Value, s.id);
				}
			}
			return groups;
		}

		/// <summary>
		/// Looks up the cache item by the user item's key and checks the sheet table by that cache
		/// item's Id; an item missing from the cache counts as filtered.
		/// </summary>
		public bool SheetFiltered(Project.MiscFileItem item) {
			var s = cache.Get(item.Key);
			if (s == null) {
				Log.Write("GetSheetDescriptions : no sheet with found [{0}]", item.title);
				return true;
			}
			return cache.SheetFiltered(s.Id);
		}

		public Dictionary<string, string> GetSheetDescriptions(Project.MiscFileItem item) {
			var s = cache.Get(item.Key);
			if (s == null) {
				Log.Write("GetSheetDescriptions : no sheet with found [{0}]", item.title);
				return null;
			}
			return cache.GetSheetDescriptions(s.Id);
		}

		/// <summary>
		/// Finds the sheet by guid and maps it to the loaded item keyed by the sheet's name.
		/// </summary>
		public Project.MiscFileItem FindSheetItem(string guid) {
			SSheet sheet = cache.FindSheetByGuid(guid);
			if (sheet == null) {
				return null;
			}
			return this.GetLoaded(sheet.GetName());
		}

		public SSheet GetSheet(Project.MiscFileItem sheetItem) {
			if (sheetItem == null)
				return null;
			return cache.FindSheetById(sheetItem.guid.ToString());
		}

		/// <summary>
		/// Writes all cache items into a new archive at file_name, replacing an existing file. A
		/// temporary cache opened on the new project gets a fresh id, receives copies of the items
		/// with their views, and is flushed with commit; its disk folder is removed afterwards.
		/// Always reports Ok; exceptions propagate.
		/// </summary>
		public ResultInfo Export(string file_name) {
			var itemsList = cache.All();
			try {
				if (File.Exists(file_name))
					File.Delete(file_name);
			} catch {
			}
			using (var project = Project.Create(file_name, null, FileAccess.ReadWrite)) {
				project.CreateNewZIPWithFile("id", file_name, new MemoryStream());
				var ec = new MiscFilesAPI.Cache();
				ec.OpenProject(project.GetProjectReference(), project, true);
				// makeCacheId replaces whatever id OpenProject set and clears the pending id
				// write.
				ec.makeCacheId();
				foreach (var s in itemsList) {
					var s2 = new SMiscFileItem();
					s2.from(s);
					ec.add(s2);
					ec.addViewpoint(s2);
				}
				ec.Flush(project, true);
				string full_path = Cache.FolderStorage.folder_path + "/" + ec.cacheId.guid;
				if (Directory.Exists(full_path)) {
					Directory.Delete(full_path, true);
				}
			}
			return new ResultInfo(Result.Ok);
		}
		/// <summary>
		/// Merges items from an archive as new local items; belbevik_id -1 forces them to be added
		/// again remotely.
		/// </summary>
		public void Import(string file_name) {
			if (projectReference == null) {
				return;
			}
			using (var project = Project.Create(file_name, null, FileAccess.ReadWrite)) {
				var ec = new MiscFilesAPI.Cache();
				// An id entry read by OpenProject replaces this one; either way its guid names the
				// folder removed at the end.
				ec.makeCacheId();
				ec.OpenProject(project.GetProjectReference(), project, true);
				// Known items are sent as a Change only when from reports a difference; unknown
				// ones go through Add. Neither waits for an answer.
				foreach (var s2 in ec.All()) {
					s2.belbevik_id = -1;
					var item = this.GetLoaded(s2.Key);
					if (item != null) {
						if (item.from(s2)) {
							this.Change(item, null);
						}
					} else {
						item = new Project.MiscFileItem(s2);
						item.from(s2);
						this.Add(item, null);
					}
				}
				string full_path = Cache.FolderStorage.folder_path + "/" + ec.cacheId.guid;
				if (Directory.Exists(full_path)) {
					Directory.Delete(full_path, true);
				}
			}
		}
		/// <summary>
		/// Rejects views whose guid is already loaded; an empty guid gets a new one. The view
		/// travels with the item through Add.
		/// </summary>
		public void AddView(SViewPoint vp, Action<Result, Project.MiscFileItem> answer = null) {
			if (this.projectReference == null) {
				if (answer != null)
					answer(Result.UnexpectedError, null);
				return;
			}
			if (this.GetLoaded(vp.guid) != null) {
				Log.Write("Already contain vp {0}", vp.name);
				if (answer != null)
					answer(Result.UnexpectedError, null);
				return;
			}
			if (string.IsNullOrEmpty(vp.guid)) {
				vp.guid = Guid.NewGuid().ToString();
			}
			vp.changedByUser = true;
			var item = new Project.MiscFileItem() {
				guid = vp.guid,
				title = vp.name,
				type = Project.FileType.Views,
				viewpoint = vp
			};
			this.Add(item, answer);
		}
		/// <summary>
		/// Adds all views to the user lists and sends them as one AddBatch; unlike AddView no guid
		/// is generated.
		/// </summary>
		public void AddViews(List<SViewPoint> views, Action<ResultInfo, List<Project.MiscFileItem>> answer = null) {
			if (this.projectReference == null) {
				if (answer != null)
					answer(new ResultInfo(amazon.lib.Result.UnexpectedError, "projectReference == null", null), null);
				return;
			}
			List<global::vim.SMiscFileItem> l = new List<global::vim.SMiscFileItem>();
			foreach (var vp in views) {
				var item = new Project.MiscFileItem() {
					guid = vp.guid,
					title = vp.name,
					type = Project.FileType.Views,
					viewpoint = vp
				};
				l.Add(item.create(DateTime.Now));
				this.itemsMap.Add(item.Key, item);
				this.itemsList.Add(item);
			}
			SMiscFileOperation op = new SMiscFileOperation() {
				projectReference = this.projectReference,
				answerBatch = answer,
				code = SMiscFileOperation.Code.AddBatch,
				fileType = Project.FileType.Views,
				in_items = l,
				project = project,
				noInvokeListeners = true
			};
			this.beginOperation(op);
		}
		/// <summary>
		/// Replaces the stored view of a known item and sends a Change.
		/// </summary>
		public void ChangeView(SViewPoint vp, Action<Result, Project.MiscFileItem> answer = null) {
			if (this.projectReference == null) {
				if (answer != null)
					answer(Result.UnexpectedError, null);
				return;
			}
			Project.MiscFileItem item;
			if (!this.itemsMap.TryGetValue(vp.guid, out item)) {
				Log.Write("MiscFilesAPI.ChangeView : item '{0}' not found", vp.name);
				if (answer != null)
					answer(Result.MissingObject, null);
				return;
			}
			item.viewpoint = vp;
			this.Change(item, answer);
		}
		/// <summary>
		/// Each unknown view is reported through answer with MissingObject, and the rest still go
		/// as one ChangeBatch, so answer can be called more than once.
		/// </summary>
		public void ChangeViews(List<SViewPoint> views, Action<ResultInfo, List<Project.MiscFileItem>> answer = null) {
			if (this.projectReference == null) {
				if (answer != null)
					answer(new ResultInfo(amazon.lib.Result.UnexpectedError, "projectReference == null", null), null);
				return;
			}
			var items = new List<Project.MiscFileItem>();
			foreach (var vp in views) {
				Project.MiscFileItem item;
				if (!this.itemsMap.TryGetValue(vp.guid, out item)) {
					Log.Write("MiscFilesAPI.ChangeViews : item '{0}' not found", vp.name);
					if (answer != null)
						answer(new ResultInfo(amazon.lib.Result.MissingObject, string.Format("item '{0}' not found", vp.name), null), null);
					continue;
				}
				item.viewpoint = vp;
				items.Add(item);
			}
			this.ChangeBatch(items, answer);
		}
		public void DeleteView(SViewPoint vp, Action<Result, Project.MiscFileItem> answer = null) {
			if (this.projectReference == null) {
				if (answer != null)
					answer(Result.UnexpectedError, null);
				return;
			}
			Project.MiscFileItem item;
			if (!this.itemsMap.TryGetValue(vp.guid, out item)) {
				Log.Write("MiscFilesAPI.DeleteView : item '{0}' not found", vp.name);
				if (answer != null)
					answer(Result.MissingObject, null);
				return;
			}
			this.Delete(item, answer);
		}
		/// <summary>
		/// As with ChangeViews, unknown views are answered individually and the rest go as one
		/// DeleteBatch.
		/// </summary>
		public void DeleteViews(List<SViewPoint> views, Action<ResultInfo, List<Project.MiscFileItem>> answer = null) {
			if (this.projectReference == null) {
				if (answer != null)
					answer(new ResultInfo(amazon.lib.Result.UnexpectedError, "projectReference == null", null), null);
				return;
			}
			var items = new List<Project.MiscFileItem>();
			foreach (var vp in views) {
				Project.MiscFileItem item;
				if (!this.itemsMap.TryGetValue(vp.guid, out item)) {
					Log.Write("MiscFilesAPI.DeleteViews : item '{0}' not found", vp.name);
					if (answer != null)
						answer(new ResultInfo(amazon.lib.Result.MissingObject, string.Format("item '{0}' not found", vp.name), null), null);
					continue;
				}
				items.Add(item);
			}
			this.DeleteBatch(items, answer);
		}
		/// <summary>
		/// Returns the stored view, or fetches it through RequestItem and waits up to two seconds
		/// for the answer. Without a timely answer the item's viewpoint is set to null and null is
		/// returned.
		/// </summary>
		public SViewPoint GetView(Project.MiscFileItem item) {
			if (this.projectReference == null)
				return null;
			if (item == null)
				return null;
			if (item.type != Project.FileType.Views)
				return null;
			if (item.viewpoint == null) {
				SViewPoint vp = null;
				ManualResetEvent eventVP = new ManualResetEvent(false);
				Instance.RequestItem(item, MiscFilesAPI.ItemSubtype.View, (res3, path, item2) => {
					try {
						if (res3 == Result.Ok) {
							using (var file = File.OpenRead(path)) {
								vp = SViewPoint.Deserialize(file);
							}
						}
					} finally {
						eventVP.Set();
					}
				});
				if (eventVP != null) {
					eventVP.WaitOne(2000);
					eventVP = null;
				}
				item.viewpoint = vp;
			}
			return item.viewpoint;
		}
		/// <summary>
		/// in_marker is the cache item itself, so filling its missing viewpoint changes the cache
		/// item too.
		/// </summary>
		public void SetHomeViewpoint(SViewPoint vp, Action<Result, Project.MiscFileItem> answer = null, bool remote = false) {
			if (this.projectReference == null) {
				if (answer != null)
					answer(Result.UnexpectedError, null);
				return;
			}
			Project.MiscFileItem item;
			if (!this.itemsMap.TryGetValue(vp.guid, out item)) {
				Log.Write("MiscFilesAPI.SetHomeViewpoint : item not found (name = '{0}')", vp.name);
				if (answer != null)
					answer(Result.UnexpectedError, null);
				return;
			}
			if (HomeViewpointId == vp.guid) {
				Log.Write("SetHomeViewpoint for '{0}' {1} : No changes", item.title, item.id);
				if (answer != null)
					answer(Result.NoChanges, null);
				return;
			}
			Log.Write("SetHomeViewpoint for '{0}' {1}", item.title, item.id);
			SMiscFileOperation op = new SMiscFileOperation() {
				projectReference = this.projectReference,
				answer = answer,
				code = SMiscFileOperation.Code.SetHomeViewpoint,
				in_marker = this.cache.Get(vp.guid),
				fileType = item.type,
				project = project,
				remote = remote,
				noInvokeListeners = true
			};
			if (op.in_marker.viewpoint == null)
				op.in_marker.viewpoint = vp;
			this.beginOperation(op);
		}
		/// <summary>
		/// With a snapshot, writes it and its preview into the archive under names derived from
		/// 'scene' and 'scene_thumb' and saves the project; then starts a Screenshot
		/// SetHomeViewpoint operation without a marker.
		/// </summary>
		public void UpdateProjectPreview(Stream snapshotStream, Stream snapshotPreviewStream, Action<Result, Project.MiscFileItem> answer = null) {
			if (this.projectReference == null) {
				if (answer != null)
					answer(Result.UnexpectedError, null);
				return;
			}
			Log.Write("UpdateProjectPreview");
			if (snapshotStream != null) {
				var full_name = Utils.ChangeExtension("scene", ".jpg");
				project.ReplaceFileInZIP(full_name, snapshotStream, null, true);
				full_name = Utils.ChangeExtension("scene_thumb", ".jpg");
				project.ReplaceFileInZIP(full_name, snapshotPreviewStream, null, true);
				project.FlushAndSave();
			}
			SMiscFileOperation op = new SMiscFileOperation() {
				projectReference = this.projectReference,
				answer = answer,
				code = SMiscFileOperation.Code.SetHomeViewpoint,
				fileType = Project.FileType.Screenshot,
				project = project,
				noInvokeListeners = true
			};
			this.beginOperation(op);
		}

		/// <summary>
		/// Sends every view item without a remote id as one AddBatch of cache items, loading
		/// missing viewpoints first. On a usable answer endOperation records the new remote ids,
		/// and queued upload operations whose marker still has -1 take the id now in the cache.
		/// </summary>
		public void UploadViewpoints() {
			var items = new List<SMiscFileItem>();
			foreach (var s in this.itemsList) {
				if (s.type != Project.FileType.Views || s.id >= 0)
					continue;
				var s2 = cache.Get(s.Key);
				if (s2.viewpoint == null) {
					s2.viewpoint = GetView(s);
				}
				items.Add(s2);
			}
			if (items.Count > 0) {
				SMiscFileOperation op = new SMiscFileOperation() {
					projectReference = this.projectReference,
					code = SMiscFileOperation.Code.AddBatch,
					fileType = Project.FileType.Views,
					in_items = items,
					project = project
				};
				this.web.MiscFileOperationExec(op, (res, op2) => {
					if (!object.Equals(this.projectReference, op2.projectReference)) {
						uploadList = null;
						return;
					}
					Log.Write("complete uploadViewpoints : {0}", res);
					if (res != Result.Ok &&
						res != Result.WrongParameters &&
						res != Result.MissingObject) {
						return;
					}
					op2.noInvokeListeners = true;
					this.endOperation(res, op2);
					if (uploadList != null)
						foreach (var op3 in uploadList) {
							if (op3.in_marker == null)
								continue;
							var in_item = this.getCache().Get(op3.in_marker.Key);
							if (op3.in_marker.belbevik_id == -1 && in_item.belbevik_id != -1) {
								op3.in_marker.belbevik_id = in_item.belbevik_id;
							}
						}
				});
			}
		}
		/// <summary>
		/// Returns a cache holding the same item objects; SetItemsCache copies such a snapshot back
		/// into the live cache and marks it changed.
		/// </summary>
		public MiscFilesAPI.Cache GetItemsCacheCopy() {
			var c = new MiscFilesAPI.Cache();
			c.CopyItemsFrom(this.cache);
			return c;
		}
		public void SetItemsCache(MiscFilesAPI.Cache _cache) {
			this.cache.CopyItemsFrom(_cache);
		}
	}
}
