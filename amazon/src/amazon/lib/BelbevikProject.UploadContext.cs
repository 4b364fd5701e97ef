/*
 * Uploads a project's content files to cloud storage and records each completed upload in the
 * project's SQLite database. It also supplies a chunk filter that reads chunk data from the
 * database in batches. An upload run builds one work item per distinct cloud path and checks the
 * database for earlier uploads; it then hashes the files, compresses the ones whose flags ask for
 * it, and uploads. Uploads run in parallel, capped both by a task count and by the bytes in
 * flight, and failed uploads are retried with a growing delay. All items share one result object,
 * and the first failure stored there cancels the remaining work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Linq;

using Amazon;

using ralveto;
using ralveto.db;
using ralveto.scene;
using vim;

using static amazon.lib.S3Sample;
using Amazon.Util;
using SQLite;

namespace amazon.lib {

	internal partial class BelbevikProject : Project {
		private partial class LoadFilter : ILoadFilter {
			/// <summary>
			/// Stores the chunk under its hash, replacing any chunk already stored for that hash.
			/// </summary>
			public void SetChunk(ulong hash, Chunk chunk) {
				processedChunks[hash] = chunk;
			}
			public int NumLoaded { get { return numLoaded; } }
		}

		private class LoadedDBChunks {
			public IDictionary<ulong, string> chunks;
			public bool allLoaded;
		}
		/// <summary>
		/// Serves chunks from the database rather than from memory: batches come from
		/// loadChunksFunc, which moves through the shared chunksIterator, and only one batch is
		/// held at a time.
		/// </summary>
		private class LoadFilterDB : ILoadFilter {
			private IDictionary<ulong, string> processedChunks;
			private readonly HashSet<ulong> changedChunks = null;
			private readonly IDictionary<int, ulong> locallyChangedChunksSet;

			private readonly LoadChunksDelegate loadChunksFunc;
			private readonly Func<ulong, bool> skipDelegate;
			private readonly IDictionary<int, string> conflictedChunks;
			/// <summary>
			/// Counts IsSkip calls, so NumLoaded reports how many chunks were asked about rather
			/// than how many were found.
			/// </summary>
			private int numLoaded = 0;
			/// <summary>
			/// Holds the position reached in the database across loadChunksFunc calls, which is why
			/// it is passed by ref to each call.
			/// </summary>
			private IEnumerator<ulong> chunksIterator;

			public LoadFilterDB(
				Func<ulong, bool> skipDelegate,
				LoadChunksDelegate loadChunksFunc,
				HashSet<ulong> changedChunks,
				IDictionary<int, ulong> locallyChangedChunksSet,
				IDictionary<int, string> conflicts)
			{
				this.processedChunks = null;

				this.changedChunks = changedChunks;
				this.locallyChangedChunksSet = locallyChangedChunksSet;
				this.loadChunksFunc = loadChunksFunc;
				this.skipDelegate = skipDelegate;
				this.conflictedChunks = conflicts;
			}

			/// <summary>
			/// Leaves processedChunks null when no batch was ever loaded, so the next GetLoaded
			/// call still loads the first batch.
			/// </summary>
			public void Clean() {
				if (processedChunks != null) {
					processedChunks.Clear();
				}
			}
			/// <summary>
			/// Never skips a chunk; it only counts the request.
			/// </summary>
			public bool IsSkip(ulong hash) {
				numLoaded += 1;
				return false;
			}

			/// <summary>
			/// Looks up the hash in the current batch and, on a miss, loads the next batch and
			/// tries again until the reader says every batch has been read. A hit is turned into a
			/// T, given its hash, checked for a local conflict and passed to actionIfSuccess. When
			/// no batch holds the hash, it logs the size of the last batch and throws
			/// GetObjectException.
			/// </summary>
			public void GetLoaded<T>(ulong hash,
				Action<T> actionIfNotLoaded,
				Action<T, Stream, S3Sample.Element> actionIfNotLoadedStream,
				Action<T> actionIfLoaded,
				Action<T> actionIfSuccess,
				Action actionBatchFlush)
				where T: Chunk, new() {
				string js;
				T ch;
				bool allLoaded = false;

				if (processedChunks == null) {
					// The first call loads the first batch lazily; its allLoaded value is not used
					// to stop the loop, so the loop still reads at least one more batch on a miss.
					processedChunks = loadChunksFunc(ref chunksIterator, out allLoaded);
				}

				bool nonLoaded = true;
				while (true) {
					if (processedChunks.TryGetValue(hash, out js)) {
						// Chunk text is either wrapped in a stream and handed to SetData, or
						// mapped from JSON by LitJson, depending on the global HierStream setting.
						if (HierStream.IsUseFileStream) {
							ch = new T();
							ch.SetData(HierStream.CreateFromString(js));
						} else {
							ch = LitJson.JsonMapper.ToObject<T>(js);
						}
						ch.Hash = hash;
						ISceneElement cse = ch as ISceneElement;
						ulong locallyChangedHash;
						// A scene element whose Id maps to a different locally changed hash is a
						// conflict. For example, if the local map holds {5: 11} and the loaded
						// chunk has Id 5 and hash 12, SceneConflictException is thrown with 11.
						if (cse != null && locallyChangedChunksSet != null &&
							locallyChangedChunksSet.TryGetValue(cse.Id, out locallyChangedHash) &&
							locallyChangedHash != hash)
						{
							throw new SceneConflictException(locallyChangedHash, null);
						}
						if (actionIfSuccess != null) {
							actionIfSuccess(ch);
						}
						return;
					}
					// nonLoaded is true until a load reports that every batch has been read; after
					// that final batch has been searched, the loop ends.
					if (nonLoaded) {
						// Starts loading the next batch asynchronously so actionBatchFlush can run
						// at the same time. EndInvoke then waits for the batch, and the new batch
						// replaces the old one, which is dropped.
						IAsyncResult loadChunks = loadChunksFunc.BeginInvoke(ref chunksIterator, out allLoaded, null, null);
						if (actionBatchFlush != null) {
							actionBatchFlush();
						}
						processedChunks = loadChunksFunc.EndInvoke(ref chunksIterator, out allLoaded, loadChunks);

						nonLoaded = !allLoaded;

					} else {
						break;
					}
				}
				Log.Write("processedChunks : {0}", processedChunks == null ? -1 : processedChunks.Count);
				throw new GetObjectException(string.Format("{0} chunk '{1}'",typeof(T).Name, hash));
			}
			public void SetChunk(ulong hash, Chunk chunk) {
			}

			public int NumLoaded { get { return numLoaded; } }
		}
		private class ScreenshotEqComparer : EqualityComparer<string> {
			public override bool Equals(string x, string y) {
				MiscFileItem projectX = LitJson.JsonMapper.ToObject<MiscFileItem>(x);
				MiscFileItem projectY = LitJson.JsonMapper.ToObject<MiscFileItem>(y);

				// Two screenshot entries count as equal when their titles match. GetHashCode uses
				// the title too, so matching titles give the same hash code.
				return projectX.title == projectY.title;
			}

			/// <summary>
			/// Hashes only the title, with a null title hashing to 0, so that it agrees with
			/// Equals.
			/// </summary>
			public override int GetHashCode(string obj) {
				string title = LitJson.JsonMapper.ToObject<MiscFileItem>(obj).title;
				return title == null ? 0 : title.GetHashCode();
			}

		}

		#region ProjectFactory

		/// <summary>
		/// Holds a set of scene change flags together with four CRC values.
		/// </summary>
		internal class Changes {
			public SceneChangedFlags flags;
			public long vimedCRC;
			public long skyCRC;
			public long watermarkCRC;
			public long settingsCRC;
		}

		/// <summary>
		/// Runs one upload pass for a list of content objects on a branch. Do is the entry point
		/// and drives every step through TryDo; the items, counters and commonResult are shared
		/// between the calling thread and the upload callbacks.
		/// </summary>
		class UploadContext {
			int minUploadTasks = 1;
			/// <summary>
			/// The task cap starts at the configured value and can shrink during a run, because
			/// each retried upload halves it.
			/// </summary>
			int maxUploadTasks = ralveto.Utils.GlobalConfig.GetMaxUploadTasks();
			int maxUploadAttemps = ralveto.Utils.GlobalConfig.GetNumUploadAttemps();
			/// <summary>
			/// Budget for the bytes of uploads in progress: 100 * 1024 * 1024 = 104,857,600 bytes.
			/// </summary>
			const long maxUploadQueueSize = 100 * 1024 * 1024;
			/// <summary>
			/// Signalled on the first failure, so a retry delay that is waiting on it ends at once.
			/// </summary>
			ManualResetEvent cancelEvent = new ManualResetEvent(false);

			/// <summary>
			/// Shared result guarded by lock(this). The setter keeps only the first failure:
			/// storing Ok, or a failure after an earlier one, changes nothing.
			/// </summary>
			ResultInfo _commonResult = ResultInfo.Ok;
			public ResultInfo commonResult {
				get {
					lock (this) {
						return _commonResult;
					}
				}
				set {
					lock (this) {
						// Only a move from Ok to a failure is stored. It also sets the global
						// cancel flag and wakes any waiting retries, so one failure stops the
						// whole run.
						if (_commonResult.IsOk && !value.IsOk) {

							Log.Write("Upload result: {0}", value);
							if (value.ex != null) {
								Log.Write("Upload error stack: {0}", value.ex.ToString());
							}

							_commonResult = value;
							if (!BelbevikProgressArgs.Canceled) {
								BelbevikProgressArgs.Canceled = true;
							}
							cancelEvent.Set();
						}
					}
				}
			}
			public BelbevikProject project;
			public ProjectRev branch;
			List<IContent> all_content;
			BelbevikProgressArgs progress;
			public UploadContext(BelbevikProject project, ProjectRev branch, List<IContent> all_content, BelbevikProgressArgs progress) {
				this.project = project;
				this.branch = branch;
				this.all_content = all_content;
				this.progress = progress;
			}

			#region upload items
			/// <summary>
			/// Holds one entry per distinct cloud path; content entries that share a cloud path
			/// ride along as the first item's equalsPaths.
			/// </summary>
			List<Item> items;                           // this is the list of items to upload

			/// <summary>
			/// One file to upload. Its state moves from Init to ReadyForCompress or ReadyForUpload
			/// (or to OldUploaded when the database already has it), then to Uploading, and ends as
			/// Uploaded or ErrorUploaded.
			/// </summary>
			public class Item {
				public enum State {
					Init,
					ReadyForCompress,
					ReadyForUpload,
					Uploading,
					Uploaded,
					ErrorUploaded,
					OldUploaded,
				}
				public State state;
				public ContentPath contentPath;
				public BelbevikProgressArgs progress;

				/// <summary>
				/// Other content entries with the same cloud path; Commit copies the final location
				/// values onto each of them.
				/// </summary>
				List<ContentPath> equalsPaths;

				BelbevikProject.UploadContext context;
				Stopwatch sw;
				int attempCount;
				/// <summary>
				/// Created by StartUpload and set once the item reaches a final state;
				/// WaitAllUpload blocks on it while the item is Uploading.
				/// </summary>
				public ManualResetEvent endUploadEvent;

				public Item(BelbevikProject.UploadContext context, ContentPath contentPath) {
					this.context = context;
					this.contentPath = contentPath;
				}

				/// <summary>
				/// Resolves a content entry and index into its location, local path, cloud path and
				/// upload path.
				/// </summary>
				public struct ContentPath {
					public Project.IContent content;
					public int index;
					public ItemLocation loc;
					public string LocalPath;
					public string UploadPath;
					public string CloudPath;

					public ContentPath(Project.IContent content, int index, ProjectRev branch) {
						this.content = content;
						this.index = index;
						this.loc = content.GetLocation(index);
						this.LocalPath = content.FullLocalPathByIndex(index, branch.branch_folder);
						// When the masked compression bits are set, uploads go from a temporary
						// file next to the source; for example "a.bin" uploads from "a.bin_tmp_".
						// Otherwise the source file is uploaded directly.
						this.UploadPath = ((loc.cloud_flags & 13) != 0) ? LocalPath + "_tmp_" : LocalPath;
						this.CloudPath = content.CloudPathByIndex(index);
					}
				}
				/// <summary>
				/// Marks the item as uploaded in its content entries. With commitFinger set, it
				/// first inserts a CloudContent row keyed by the hash of the lowercased cloud path,
				/// plus a CloudFileFingerprint row when that table exists. The first UpdateLocation
				/// that fails ends the call with UpdateLocationError.
				/// </summary>
				public ResultInfo Commit(SQLiteConnection dbc, bool commitFinger) {
					if (commitFinger) {
						string hname = contentPath.CloudPath;
						string hnameLower = hname.ToLowerInvariant();
						// This key must match the one Init uses to look up earlier uploads, which
						// also lowercases the cloud path before hashing it.
						long hash = (long)Hash.Long(hnameLower);
#pragma warning disable CRR0035 // Check for return of mutable static
						// The initializer also ORs Cloud_Uploaded into contentPath.loc itself, so
						// the stored row and the in-memory location carry the same flags.
						vim.ItemLocation loc = new vim.ItemLocation {
							file_name = hname,
							cloud_flags = contentPath.loc.cloud_flags |= (int)ItemLocation.Flags.Cloud_Uploaded,
							cloud_hash = contentPath.loc.cloud_hash,
							cloud_size = contentPath.loc.cloud_size,
							hash = contentPath.loc.hash,
							size = contentPath.loc.size,

						};

						ralveto.db.CloudContent r = new ralveto.db.CloudContent {
							hash = hash,
							location = vim.ItemLocation.SerializeToBytes(loc),
						};
						dbc.Insert(r);

						// The flag is read once in TryDo before any Commit runs, so a database
						// without this table still gets its CloudContent row.
						if (context.existTableCloudFileFingerprint) {
							ralveto.db.CloudFileFingerprint rBase = new ralveto.db.CloudFileFingerprint {
								hash = hash,
							};
							dbc.Insert(rBase);
						}
#pragma warning restore CRR0035         // Check for return of mutable static
					}

					contentPath.loc.cloud_flags |= (int)ItemLocation.Flags.Cloud_Uploaded;
					if (!(contentPath.content.UpdateLocation(contentPath.index, contentPath.loc))) {
						return new ResultInfo(Result.UpdateLocationError, null);
					}
					// Duplicate content entries receive the same flags, sizes and hashes, so every
					// entry that shares this cloud path is marked uploaded.
					if (equalsPaths != null) {
						foreach (ContentPath p in equalsPaths) {
							p.loc.cloud_flags = contentPath.loc.cloud_flags;
							p.loc.cloud_size = contentPath.loc.cloud_size;
							p.loc.cloud_hash = contentPath.loc.cloud_hash;
							p.loc.size = contentPath.loc.size;
							p.loc.hash = contentPath.loc.hash;
							if (!p.content.UpdateLocation(p.index, p.loc)) {
								return new ResultInfo(Result.UpdateLocationError, null);
							}
						}
					}
					return ResultInfo.Ok;
				}
				/// <summary>
				/// Starts one attempt, and the completion callback decides what happens next. A
				/// success or a reported failure ends the item. An exception is retried until
				/// attempCount reaches maxUploadAttemps, unless the user cancelled.
				/// </summary>
				void TryUpload() {
					sw = Stopwatch.StartNew();
					context.project.BeginUploadFile(contentPath.CloudPath, contentPath.UploadPath, (IAsyncResult ar) => {
						try {
							Result uploadRes = context.project.EndUploadFile(ar);

							Log.Write("EndUploadItem [{3}] : '{0}', {2}, time={1}", context.project.toRelPath(contentPath.LocalPath), ralveto.Utils.MillisecToString(sw.ElapsedMilliseconds), Log.appendSizeString(null, contentPath.loc.cloud_size), uploadRes);

							// Locking the context takes the same monitor that commonResult and
							// TryStartNextUpload lock; monitors are reentrant, so these nested
							// calls do not deadlock.
							lock (context) {
								if (uploadRes == Result.Success) {
									this.state = State.Uploaded;
								} else {
									this.state = State.ErrorUploaded;
									context.commonResult = new ResultInfo(uploadRes);
								}
								endUploadEvent.Set();
								ResultInfo ri = context.commonResult;
								if (ri.IsOk) {
									context.TryStartNextUpload();
								}
							}
						} catch (Exception ex) {
							bool repeatUploading = false;
							lock (context) {
								// attempCount counts failed attempts: with 3 allowed, failures 1
								// to 3 are retried and the fourth failure ends the item.
								repeatUploading = attempCount++ < context.maxUploadAttemps;
								if (ex is AWSSDKUtils.IUserCancelException || BelbevikProgressArgs.Canceled) {
									repeatUploading = false;
									Log.Write("CANCELING uploading item '{0}'", context.project.toRelPath(contentPath.LocalPath));
									state = State.ErrorUploaded;
									context.commonResult = new ResultInfo(Result.StoppedByUser);
									endUploadEvent.Set();

								} else if (repeatUploading) {
									Log.Write("WARN attemp {2}/{3} uploading item '{1}' : [{0}]", ex.ToString(), context.project.toRelPath(contentPath.LocalPath), attempCount, context.maxUploadAttemps);
									// Each retry halves the shared task cap, down to
									// minUploadTasks; for example 8 becomes 4, then 2, then 1.
									if (context.maxUploadTasks > context.minUploadTasks) {
										int newNum = context.maxUploadTasks / 2;
										if (newNum < context.minUploadTasks) {
											newNum = context.minUploadTasks;
										}
										context.maxUploadTasks = newNum;

									}
								} else {
									Log.Write("ERROR uploading item '{1}' : [{0}]", ex.ToString(), context.project.toRelPath(contentPath.LocalPath));
									state = State.ErrorUploaded;
									context.commonResult = new ResultInfo(Result.UnknownError, ex.Message, ex);
									endUploadEvent.Set();
								}
							}

							if (repeatUploading) {
								// Subtracts the progress this attempt already made, so the retry
								// starts the item's progress from zero.
								progress.Increment(-progress.Value);
								Log.Write("Upload item '{0}', decrement progress to '{1}'", progress.Message, progress.Value);

								// The delay doubles with each failure: 2 s after the first, 4 s
								// after the second, 8 s after the third.
								int sleepSeconds = 1 << attempCount;
								Log.Write("Upload item '{0}',sleeping {1} sec...", progress.Message, sleepSeconds);
								// Waiting on cancelEvent rather than sleeping lets a failure
								// elsewhere cut the delay short.
								context.cancelEvent.WaitOne(sleepSeconds * 1000);

								// if no error occurred during sleeping.
								lock (context) {
									if (context.commonResult.IsOk) {
										TryUpload();
									} else {
										state = State.ErrorUploaded;
										endUploadEvent.Set();
									}
								}
							}
						}
					},
					this, progress);
				}

				/// <summary>
				/// A new event is created before the state changes to Uploading, so WaitAllUpload
				/// never sees Uploading with a missing event.
				/// </summary>
				public void StartUpload() {
					endUploadEvent = new ManualResetEvent(false);
					state = State.Uploading;
					TryUpload();
				}

				/// <summary>
				/// Compresses the local file into UploadPath with the method chosen by the masked
				/// cloud_flags bits, reusing the caller's buffer. It then stores the compressed
				/// file's hash and size as the cloud values. counter appears only in the log line.
				/// </summary>
				public ResultInfo Compress(int counter, byte[] buff) {
					using (new Utils.LogStopwatch(string.Format("doCompess: {1} '{0}'", context.project.toRelPath(contentPath.LocalPath), Log.appendSizeString(null, contentPath.loc.size)), () => {
						Log.Write("{0} -> {1} [{2}], numCompressTasks {3}", Log.appendSizeString(null, contentPath.loc.size), Log.appendSizeString(null, contentPath.loc.cloud_size), (ItemLocation.Flags)(contentPath.loc.cloud_flags & 13), counter);
					})) {
						try {
							ItemLocation.Flags cm = (ItemLocation.Flags)(contentPath.loc.cloud_flags & 13);

							if (cm == ItemLocation.Flags.CompressionMethod_Deflate) {
								// Copies the source in buffer-sized reads until Read returns 0;
								// disposing the deflater finishes the compressed file.
								using (ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream sw = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream(System.IO.File.Create(contentPath.UploadPath))) {
									using (FileStream sr = File.OpenRead(contentPath.LocalPath)) {
										bool cont = true; ;
										while (cont) {
											int readed = sr.Read(buff, 0, buff.Length);
											if (readed > 0) {
												sw.Write(buff, 0, readed);
											} else {
												cont = false;
											}
										}
									}
								}
							} else if (cm == ItemLocation.Flags.CompressionMethod_LZMA) {
								ResultInfo resCompress = LZMA.Lzma2Compress(contentPath.LocalPath, contentPath.UploadPath, null);
								if (!resCompress.IsOk) {
									return resCompress;
								}
							} else {
								Log.Write("doCompess unknown compress method : '{0}'", (int)(cm));
								return new ResultInfo(Result.UnknownError, "unknown compress method");
							}
							// The cloud hash and size describe the compressed file, which is the
							// file that gets uploaded.
							contentPath.loc.cloud_hash = Hash.file(0, contentPath.UploadPath, -1, buff);
							contentPath.loc.cloud_size = new System.IO.FileInfo(contentPath.UploadPath).Length;
							// Reduces the score total by the bytes saved: a 10 MB file that
							// compresses to 4 MB reduces it by 6 MB.
							ScoreCounter.DecrementTotal(contentPath.loc.size - contentPath.loc.cloud_size);

						} catch (Exception ex) {
							Log.Write(ex.ToString());
							return new ResultInfo(Result.FileError, ex.Message, ex);
						}
						// The item becomes uploadable only after compression succeeded; on failure
						// it stays ReadyForCompress.
						state = State.ReadyForUpload;
						return ResultInfo.Ok;
					}
				}

				/// <summary>
				/// Decides the item's starting state. A database row under this cloud path's key
				/// means it was uploaded before, so the stored location is copied and the item
				/// becomes OldUploaded. Otherwise the local file is hashed and measured, and the
				/// item becomes ReadyForCompress or ReadyForUpload.
				/// </summary>
				public ResultInfo Init(byte[] buff) {
					// compute fingerprint hash for current content
					string keyName = contentPath.CloudPath.ToLowerInvariant();
					long cloud_fingerprint = (long)(Hash.Long(keyName));
					bool exist = false;

					// Read-only lookup inside a transaction that is rolled back; the lambda always
					// returns Ok, so only database errors reach ri.
					ResultInfo ri = context.project.try_transaction_rollback((SQLiteConnection dbc) => {
						ralveto.db.CloudContent cloudContent = dbc.Table<ralveto.db.CloudContent>().Where(row => row.hash == cloud_fingerprint).FirstOrDefault();
						exist = (cloudContent != null);
						if (exist) {
							ItemLocation storedStoationLocation = ItemLocation.Deserialize(cloudContent.location);
							contentPath.loc.cloud_flags = storedStoationLocation.cloud_flags;
							contentPath.loc.cloud_hash = storedStoationLocation.cloud_hash;
							contentPath.loc.cloud_size = storedStoationLocation.cloud_size;
							contentPath.loc.hash = storedStoationLocation.hash;
							contentPath.loc.size = storedStoationLocation.size;
							state = State.OldUploaded;
						}
						return ResultInfo.Ok;
					});
					if (!ri.IsSucceeded) {
						Log.Write("CommitV4 Init error: " + ri.ToString());
						return ri;
					}
					// Compute file_hash and size
					if (!exist) {
						// The cloud values are cleared here and filled later, either by Compress
						// or just below.
						vim.ItemLocation loc = contentPath.loc;
						try {
							string localPath = contentPath.LocalPath;
							ulong hash = Hash.file(0, localPath, -1, buff);
							long size = new System.IO.FileInfo(localPath).Length;

							loc.size = size;
							loc.hash = hash;
							loc.cloud_size = 0;
							loc.cloud_hash = 0;
						} catch (Exception ex) {
							Log.Write(ex.ToString());
							return new ResultInfo(Result.FileError, ex.Message, ex);
						}
						// An item that is not compressed uploads its local file unchanged, so its
						// cloud size and hash are the local ones.
						if ((loc.cloud_flags & 13) != 0) {
							state = State.ReadyForCompress;
						} else {
							loc.cloud_size = loc.size;
							loc.cloud_hash = loc.hash;
							state = State.ReadyForUpload;
						}
					}
					return ResultInfo.Ok;
				}

				/// <summary>
				/// Creates the list on first use; items with no duplicates keep equalsPaths null.
				/// </summary>
				public void AddEquals(ContentPath c) {
					if (equalsPaths == null) {
						equalsPaths = new System.Collections.Generic.List<ContentPath>();
					}
					equalsPaths.Add(c);
				}

			}

			/// <summary>
			/// Writes every finished item in one transaction and removes the temporary compressed
			/// files. Uploaded items insert new database rows; OldUploaded items only update their
			/// content entries. The first failing Commit stops the loop, and its result goes to
			/// commonResult.
			/// </summary>
			void CommitUploaded() {

				ResultInfo ri = project.try_transaction_commit((dbc) => {
					ResultInfo ri2 = ResultInfo.Ok;
					foreach (Item item in items) {
						if (item.state == Item.State.Uploaded) {
							ri2 = item.Commit(dbc, true);
						} else if (item.state == Item.State.OldUploaded) {
							ri2 = item.Commit(dbc, false);
						}

						// Items that were compressed leave a temporary file in these states; a
						// file that cannot be deleted is ignored.
						if (item.state == Item.State.Uploaded
							|| item.state == Item.State.ErrorUploaded
							|| item.state == Item.State.ReadyForUpload) {
							if ((item.contentPath.loc.cloud_flags & 13) != 0) {
								try {
									File.Delete(item.contentPath.UploadPath);
								} catch {
								}
							}
						}
						// Checked after the file cleanup, so the failing item's temporary file is
						// still removed.
						if (!ri2.IsOk) {
							return ri2;
						}
					}

					return ResultInfo.Ok;
				});

				this.commonResult = ri;
			}
			/// <summary>
			/// Waits for the items one at a time, in list order. Uploading items are waited on
			/// through their events; ReadyForUpload items are polled every 100 ms until they start,
			/// or until a failure means they never will.
			/// </summary>
			void WaitAllUpload() {
				using (new ralveto.Utils.LogStopwatch("Wait for uploads finished", null)) {
					int counter = 0;
					foreach (Item item in items) {
						bool wait = true;
						bool waitMsg = false;
						while (wait) {
							Item.State state;
							ManualResetEvent endUploadEvent;
							bool cancelled = false;
							// State and event are read under the lock, but the wait itself happens
							// outside it, because the upload callback needs the same lock to set
							// the event.
							lock (this) {
								state = item.state;
								endUploadEvent = item.endUploadEvent;
								cancelled = !this.commonResult.IsOk;
							}
							switch (state) {
								// A ready item still waits for a free slot; it is given up on only
								// once commonResult holds a failure.
								case Item.State.ReadyForUpload:
									if (cancelled) {
										wait = false;
									} else {
										if (!waitMsg) {
											waitMsg = true;
											Log.Write("{0}/{1} '[{2}]' wait uploading", counter, items.Count, project.toRelPath(item.contentPath.LocalPath));
										}
										Thread.Sleep(100);
									}
									break;
								case Item.State.Uploading:
									Log.Write("{0}/{1} '[{2}]' uploading", counter, items.Count, project.toRelPath(item.contentPath.LocalPath));
									endUploadEvent.WaitOne();
									wait = false;
									break;
								default:
									wait = false;
									break;
							}
						}
						counter++;
					}
				}
			}
			/// <summary>
			/// Starts more uploads while the bytes in flight stay under maxUploadQueueSize and the
			/// running count stays under maxUploadTasks. It is called after the initial setup,
			/// after each compression and from every successful upload callback.
			/// </summary>
			void TryStartNextUpload() {
				lock (this) {
					// Nothing new starts once a failure has been recorded.
					if (!this.commonResult.IsOk) return;

					int num_ready4Upload = 0;
					int numUploading = 0;
					long size = 0;
					foreach (Item item in items) {
						if (item.state == Item.State.Uploading) {
							numUploading++;
							size += item.contentPath.loc.cloud_size;
						} else if (item.state == Item.State.ReadyForUpload || item.state == Item.State.ReadyForCompress) {
							num_ready4Upload++;
						}
					}
					// Each pass starts the largest ready item that fits the remaining budget. For
					// example, with 60 MB in flight, ready items of 30 MB and 50 MB leave 40 MB
					// available, so the 30 MB item starts.
					while (size < maxUploadQueueSize && numUploading < maxUploadTasks) {
						Item matched_item = null;
						Item largest_item = null;
						long available_size = maxUploadQueueSize - size;
						foreach (Item item in items) {
							if (item.state == Item.State.ReadyForUpload) {
								if (item.contentPath.loc.cloud_size <= available_size) {
									if (matched_item == null) {
										matched_item = item;
									} else if (item.contentPath.loc.cloud_size > matched_item.contentPath.loc.cloud_size) {
										matched_item = item;
									}
								}
								if (largest_item == null) {
									largest_item = item;
								} else if (item.contentPath.loc.cloud_size > largest_item.contentPath.loc.cloud_size) {
									largest_item = item;
								}
							}
						}
						if (largest_item == null) {
							break;
						} else {
							// With nothing running, the largest item starts even when it is over
							// budget, so a 150 MB file can still upload; the loop then stops
							// because size exceeds the budget.
							if (numUploading == 0) {
								matched_item = largest_item;
							} else {
								if (matched_item == null) {
									break;
								}
							}
							matched_item.StartUpload();
							numUploading++;
							num_ready4Upload--;
							size += matched_item.contentPath.loc.cloud_size;
							Log.Write("added to upload queue '{0}' (curQueueSz={1}, tasks={2}/{3})", project.toRelPath(matched_item.contentPath.LocalPath), Log.appendSizeString(null, size), numUploading, maxUploadTasks);
						}
					}
				}
			}
			/// <summary>
			/// Builds the items and runs their Init steps, assigns child progress, then compresses
			/// and uploads with the two overlapping. It waits for all uploads and commits the
			/// results. Returns the first failure, or Ok.
			/// </summary>
			ResultInfo TryDo() {
				if (all_content.Count == 0) return ResultInfo.Ok;

				items = new System.Collections.Generic.List<Item>();
				// Maps each cloud path to the item that first claimed it; the key comparison is an
				// exact, case-sensitive match.
				System.Collections.Generic.Dictionary<string, Item> cloudPathDict = new System.Collections.Generic.Dictionary<string, Item>();
				foreach (Project.IContent content in all_content) {
					int count = content.Pathes();
					for (int i = 0; i < count; i++) {
						vim.ItemLocation loc = content.GetLocation(i);
						// Skips entries with no location, empty entries and entries whose local
						// file is missing from the branch folder.
						if (loc == null || content.IsEmpty(i) || !content.IsLocalExistByIndex(i, branch.branch_folder)) {
							continue;
						}
						// Entries with this flag bit set are never uploaded.
						if ((loc.cloud_flags & 2) != 0) {
							continue;
						}
						Item.ContentPath newContentPath = new Item.ContentPath(content, i, branch);
						string cp = newContentPath.CloudPath;
						Item item;
						if (cloudPathDict.TryGetValue(cp, out item)) {
							item.AddEquals(newContentPath);
						} else {
							item = new Item(this, newContentPath);
							items.Add(item);
							cloudPathDict.Add(cp, item);
						}
					}
				}
				if (items.Count == 0) return ResultInfo.Ok;

				// A default progress object is created when the caller gave none, because each
				// item needs a parent for its child progress.
				if (progress == null) {
					progress = new BelbevikProgressArgs("uploadContents", null, 0, 1, 1);
				}
				int numNeedCompress = 0;
				int num_ready4Upload = 0;
				long needUploadSize = 0;

				byte[] buff = new byte[16384];

				// Checks once whether the fingerprint table exists; Commit reads this flag later.
				project.try_transaction_rollback((SQLiteConnection dbc) => {
					existTableCloudFileFingerprint = Project.isExistTableCloudFileFingerprint(dbc);
					return ResultInfo.Ok;
				});

				foreach (Item item in items) {
					// Assigning through the property records only a failure; reading it back
					// afterwards gives the first failure stored, which ends the setup.
					commonResult = item.Init(buff);
					ResultInfo cr = commonResult;
					if (!cr.IsOk) {
						return commonResult;
					}
					switch (item.state) {
						case Item.State.ReadyForCompress:
						case Item.State.ReadyForUpload:
							if (item.state == Item.State.ReadyForCompress) {
								numNeedCompress++;
							}
							num_ready4Upload++;
							needUploadSize += item.contentPath.loc.size;
							break;
					}
				}
				if (num_ready4Upload > 0) {
					Log.Write("{0} items to compress, {1} items to upload, sz<{2}", numNeedCompress, num_ready4Upload, Log.appendSizeString(null, needUploadSize));
					if (ScoreCounter.InitIfNotExist(needUploadSize, SyncOperation.Commit)) {
						ScoreCounter.AddTotal(needUploadSize);
					}
					foreach (Item item in items) {
						if (item.state == Item.State.ReadyForCompress || item.state == Item.State.ReadyForUpload) {
							// Each item's share of the progress bar is proportional to its size: a
							// 30 MB item in 120 MB of work gets 0.25.
							float progressRate = (float)(item.contentPath.loc.size * 1.0 / needUploadSize);
							item.progress = progress.Child(progressRate, Path.GetFileName(item.contentPath.LocalPath));
						}
					}
					// Items that need no compression start uploading at once, while the loop below
					// compresses the rest on this thread.
					TryStartNextUpload();
					foreach (Item item in items) {
						// The counter passed to Compress counts down the compressions still left
						// and is only logged.
						if (item.state == Item.State.ReadyForCompress) {
							commonResult = item.Compress(--numNeedCompress, buff);
							if (!commonResult.IsOk) {
								// A compression failure still waits for the uploads in flight and
								// commits those that finished, so their database rows are not
								// lost.
								WaitAllUpload();
								CommitUploaded();
								return commonResult;
							}
							TryStartNextUpload();
						}
					}
					WaitAllUpload();
				}
				CommitUploaded();
				return commonResult;
			}
			/// <summary>
			/// Records a user stop as a failure, which cancels the other uploads through the
			/// commonResult setter.
			/// </summary>
			void OnUserCancel() {
				commonResult = new ResultInfo(Result.StoppedByUser);
			}

			#endregion upload items

			/// <summary>
			/// Subscribes to the user-cancel event for the duration of the run and returns TryDo's
			/// result. The callback passed to LogStopwatch unsubscribes, sets the progress to
			/// complete when no failure was recorded, and logs the score counter.
			/// </summary>
			public ResultInfo Do() {
				using (new Utils.LogStopwatch(string.Format("uploadContents to '{0}': {1} items (MaxUploadTasks={2}, NumUploadAttemps={3})", project.Params.bucketName, all_content.Count, maxUploadTasks, maxUploadAttemps), () => {
					BelbevikProgressArgs.OnDoCancel -= OnUserCancel;
					if (commonResult.IsOk && progress != null) {
						progress.SetValue(1);
					}
					Log.Write(ScoreCounter.ToString(null));
				})) {
					BelbevikProgressArgs.OnDoCancel += OnUserCancel;
					return TryDo();
				}
			}

			/// <summary>
			/// Set in TryDo before any Commit runs; tells Commit whether to add a
			/// CloudFileFingerprint row.
			/// </summary>
			public bool existTableCloudFileFingerprint;
		}


		/// <summary>
		/// Holds a file's original local path and, when compressed, the path of its compressed
		/// copy, along with size, flags, progress and retry count.
		/// </summary>
		class UploadItem {
			public string localCPath;
			string localPath;
			public string cloudPath;
			public long size;
			public int compress_flags;
			public ContentPath c;
			public List<ContentPath> c_list;
			public bool cloudExist;
			public Stopwatch sw;
			public bool noRemoveCompress;
			public BelbevikProgressArgs progress;
			public int attempCount = 0;

			public UploadItem(string localPath) {
				this.localPath = localPath;
			}
			public string OrigLocalPath {
				get { return localPath; }
			}
			/// <summary>
			/// An empty localCPath means no compressed copy exists, so the original path is used.
			/// </summary>
			public string LocalPath {
				get { return (string.IsNullOrEmpty(localCPath)) ? localPath : localCPath; }
			}
			/// <summary>
			/// True only when a compressed path is set and differs from the original path, ignoring
			/// case.
			/// </summary>
			public bool compressed {
				get { return (!String.IsNullOrEmpty(localCPath)) && String.Compare(localCPath, localPath, true) != 0; }
			}
			public ItemLocation loc {
				get { return c.content.GetLocation(c.index); }
			}
			/// <summary>
			/// Integer division rounds down: 1,500,000 bytes gives 1464 KB and 1 MB.
			/// </summary>
			public int sizeKB {
				get { return (int)(size / 1024); }
			}
			public int sizeMB {
				get { return (int)(size / (1024 * 1024)); }
			}
		}

		partial class UploadState {
			/// <summary>
			/// Read from the global configuration once, in the constructor.
			/// </summary>
			internal readonly int maxUploadAttemps;

			internal long currentUploadsSize = 0;
			internal int numCompressTasks = 0;
			internal volatile Result uploadRes;
			internal List<UploadItem> uploadItemsQueue = new List<UploadItem>();

			readonly internal object uploadItemsLock = new object();
			internal int numUploadTasks = 0;
			internal int uploadEndInvokeInProcess = 0;
			internal int doCompressEndInvokeInProcess = 0;
			internal int max_upload_tasks = MaxUploadTasks();
			internal Exception exception = null;
			internal int numProcessedItems = 0;
			internal Dictionary<String, ItemLocation> compressed_items = new Dictionary<String, ItemLocation>();
			readonly internal object compressed_itemsLock = new object();
			internal Dictionary<String, List<UploadItem>> postUploadList = new Dictionary<String, List<UploadItem>>();
			readonly internal object filesLock = new object();

			internal float progress_scale = 1f;

			/// <summary>
			/// Holds shared counters, queues and separate lock objects for the upload queue,
			/// compressed items and files, with the attempt limit taken from configuration.
			/// </summary>
			internal UploadState() {
				maxUploadAttemps = ralveto.Utils.GlobalConfig.GetNumUploadAttemps();
			}
		}
		#endregion
	}
}
