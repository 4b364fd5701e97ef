/*
 * Moves a project's items, chunks and misc files between local storage, S3 (through the S3Sample
 * helpers) and a web API (through Web.Request and Web.Upload). The Begin/End download and upload
 * methods build S3Sample info objects and wire them to two progress callbacks. Those callbacks
 * find a transfer's progress either on the sender or through key2Progress, which the download
 * methods fill by object key. Chunk filters come from per-category caches that are built lazily
 * under locks and dropped by CleanCategories. Screenshots and tracks are reconciled between the
 * local list and the remote list, then committed through PutMiscFile, with S3 deletions batched at
 * the end of each group.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Amazon.S3.IO;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using LitJson;
using ralveto;
using ralveto.difference;
using vim;

namespace amazon.lib
{
	internal partial class BelbevikProject : Project
	{
		private const long HUGE_SIZE = 104857600;
		private static Dictionary<string, List<Action<ResultInfo, string>>> requestsContent = new Dictionary<string, List<Action<ResultInfo, string>>>();
		/// <summary>
		/// 100 * 1024 * 1024 bytes, i.e. 100 MiB, the same value HUGE_SIZE spells out as a literal.
		/// </summary>
		private const long maxUploadQueueSize = 100L*1024*1024;
		/// <summary>
		/// 10 * 1024 * 1024 bytes, i.e. 10 MiB.
		/// </summary>
		private const long itemSizeToAsyncCompress = 10L*1024*1024;
		private const int minUploadTasks = 1;
		/// <summary>
		/// GetLoadedFilter sends these categories to GetLoadedFilterDB, which loads chunk text from
		/// the web API; every other category gets a binary ChunkGroup.
		/// </summary>
		private static List<String> SimpleDBCategories = new List<string> { "Materials", "Lights", "Objects" };

		/// <summary>
		/// Maps an S3 object key to its progress. BeginDownloadFile fills it, both callbacks look
		/// keys up in it, and downloadFileProgressCallback removes a key once TransferredBytes
		/// reaches TotalBytes.
		/// </summary>
		private Dictionary<string, BelbevikProgressArgs> key2Progress;

		/// <summary>
		/// Cached remote screenshot list. GetScreenshotsOrTracks returns it when it is set, and
		/// ClearScreenshotsCache sets it back to null so the next call asks the server again.
		/// </summary>
		private List<MiscFileItem> screenshotList;
		private UploadState uploadState;

		private static BelbevikProjectInfo _currentHeader = null;
		private static readonly object getHeaderLock = new object();
		private static JsonData _data;

		/// <summary>
		/// Converts S3 transfer events into increments on a BelbevikProgressArgs. The first event
		/// that arrives while no ScoreCounter exists and the value is below 0.99 creates the
		/// counter, and that event is passed as processCurrent. Example: TotalBytes 1000,
		/// TransferredBytes 200, IncrementTransferred 100 gives progress 0.2 and increment 0.1. If
		/// Progress.Value is already 0.5, then 0.2 &lt;= 0.5, so increment becomes 0.1 - 0.5 =
		/// -0.4.
		/// </summary>
		private void uploadFileProgressCallback(object sender, TransferProgressArgs e)
		{
			S3Sample.IBelbevikProgress belbevikProgress = sender as S3Sample.IBelbevikProgress;
			if (belbevikProgress != null)
			{
				if (belbevikProgress.Progress != null)
				{
					bool processCurrent = false;
					if (belbevikProgress.Progress.counter == null
						&& belbevikProgress.Progress.Value < 0.99f)
					{
						belbevikProgress.Progress.counter = ScoreCounter.ProcessFile(e.TransferredBytes,
							e.TotalBytes, belbevikProgress.Progress.SizeRatio,
							ScoreCounter.objType.uploadFile);
						processCurrent = true;
					}

					if (belbevikProgress.Progress.counter != null)
					{
						belbevikProgress.Progress.counter.UpdateTransfered(e.TransferredBytes,
							belbevikProgress.Progress.SizeRatio);
					}

					float progress = 1f*e.TransferredBytes/e.TotalBytes;
					float increment = 1f*e.IncrementTransferred/e.TotalBytes;
					// A nonzero current value that is at or above the transfer's own fraction is
					// subtracted from this event's increment, which lowers the reported progress.
					if (belbevikProgress.Progress.Value != 0 && progress <= belbevikProgress.Progress.Value)
					{
						Log.Write("Decrement progress: {0}<={1}", progress, belbevikProgress.Progress.Value);
						increment -= belbevikProgress.Progress.Value;
					}
					belbevikProgress.Progress.Increment(
						increment,
						null, processCurrent);
				}
			}
			else
			{
				// Without an IBelbevikProgress sender, progress can only be looked up by object
				// key, and only for write events whose key was registered beforehand.
				WriteObjectProgressArgs writeArgs = e as WriteObjectProgressArgs;
				BelbevikProgressArgs progress;
				if (writeArgs != null && key2Progress.TryGetValue(writeArgs.Key, out progress))
				{
					progress.Increment(1f*e.IncrementTransferred/e.TotalBytes, null);
				}
			}
		}

		/// <summary>
		/// Reports progress only for keys that BeginDownloadFile registered in key2Progress. The
		/// counter logic matches the upload callback but uses the downloadFile object type.
		/// </summary>
		private void downloadFileProgressCallback(object sender, WriteObjectProgressArgs e)
		{
			BelbevikProgressArgs progress;
			if (key2Progress.TryGetValue(e.Key, out progress))
			{
				bool processCurrent = false;
				if (progress.counter == null
					&& progress.Value < 0.99f)
				{
					progress.counter = ScoreCounter.ProcessFile(e.TransferredBytes,
						e.TotalBytes, progress.SizeRatio,
						ScoreCounter.objType.downloadFile);
					processCurrent = true;
				}

				if (progress.counter != null)
				{
					progress.counter.UpdateTransfered(e.TransferredBytes,
						progress.SizeRatio);
				}
				progress.Increment(1f*e.IncrementTransferred/e.TotalBytes, null, processCurrent);
				// Once the transfer is complete the key is dropped, so a later download of the
				// same key has to be registered again to report progress.
				if (e.TransferredBytes == e.TotalBytes)
				{
					key2Progress.Remove(e.Key);
				}
			}
		}

		/// <summary>
		/// Private, so only code inside this class can create instances. key2Progress must exist
		/// before any callback runs.
		/// </summary>
		private BelbevikProject(string path)
			: base(path)
		{
			key2Progress = new Dictionary<string, BelbevikProgressArgs>();
		}

		/// <summary>
		/// Returns null when no bucket name is set. If no BelbevikProgressArgs is passed, a fresh
		/// one spanning 0 to 1 is created, so the download callback always finds an entry for this
		/// transfer's key.
		/// </summary>
		public override IAsyncResult BeginDownloadFile(string keyOrPath, string outputFilePath, AsyncCallback callback, object @object, EventArgs progress = null)
		{
			if (string.IsNullOrEmpty(Params.bucketName))
				return null;

			var data = new S3Sample.DownloadInfo
			{
				projectName = Params.bucketName,
				filePath = outputFilePath,
				downloadFileProgressCallback = downloadFileProgressCallback
			};
			data.Set(keyOrPath);

			BelbevikProgressArgs belbevikProgress = progress as BelbevikProgressArgs;

			if (belbevikProgress == null)
			{
				belbevikProgress = new BelbevikProgressArgs("DownloadFile", null, 0f,
					1f, 1f);
			}
			// Registered under data.key, the key that data.Set derived from keyOrPath. The
			// download callback looks progress up by the event's key, so the two must match.
			key2Progress[data.key] = belbevikProgress;
			Log.Write("BeginDownloadFile : {0}", keyOrPath);
			return new S3Sample.BeginDownloadFileFunc(data, callback, @object);
		}

		public override IAsyncResult BeginDownloadFile(string keyOrPath, Stream stream, AsyncCallback callback, object @object, EventArgs progress = null)
		{
			if (string.IsNullOrEmpty(Params.bucketName))
				return null;

			var data = new S3Sample.DownloadInfo { projectName = Params.bucketName, stream = stream, downloadFileProgressCallback = downloadFileProgressCallback };
			data.Set(keyOrPath);

			// Unlike the file overload, this one registers progress only when the caller supplies
			// it; otherwise the download callback finds no entry and reports nothing.
			if (progress as BelbevikProgressArgs != null)
				key2Progress[data.key] = progress as BelbevikProgressArgs;

			Log.Write("BeginDownloadStream : {0}", keyOrPath);
			return new S3Sample.BeginDownloadFileFunc(data, callback, @object);
		}

		/// <summary>
		/// Expects the IAsyncResult returned by one of the BeginDownloadFile overloads. The as-cast
		/// yields null for any other type, and EndInvoke is then called on null.
		/// </summary>
		public override Result EndDownloadFile(IAsyncResult asyncResult)
		{
			S3Sample.BeginDownloadFileFunc func = asyncResult as S3Sample.BeginDownloadFileFunc;
			Result result = func.EndInvoke();
			Log.Write("EndDownloadFile : {0}", result);
			return result;
		}

		/// <summary>
		/// Returns null when no bucket name is set. Progress is stored on the UploadInfo, not in
		/// key2Progress, so the upload callback's keyed fallback does not find it.
		/// </summary>
		public override IAsyncResult BeginUploadFile(string keyOrPath, string inputFilePath, AsyncCallback callback, object @object, EventArgs progress = null)
		{
			if (string.IsNullOrEmpty(Params.bucketName))
				return null;

			var data = new S3Sample.UploadInfo(Params.bucketName,
				inputFilePath, string.Empty,
				uploadFileProgressCallback);
			data.Set(keyOrPath);
			data.progress = progress as BelbevikProgressArgs;
			return new S3Sample.BeginUploadFileFunc(data, callback, @object);
		}

		public override IAsyncResult BeginUploadFile(string keyOrPath, Stream stream,
			AsyncCallback callback, object @object,
			EventArgs progress = null)
		{
			if (string.IsNullOrEmpty(Params.bucketName))
				return null;

			var data = new S3Sample.UploadInfo(Params.bucketName, null, string.Empty,
				uploadFileProgressCallback);
			data.stream = stream;
			data.Set(keyOrPath);
			data.progress = progress as BelbevikProgressArgs;
			Log.Write("BeginUploadStream : {0}", keyOrPath);
			return new S3Sample.BeginUploadFileFunc(data, callback, @object);
		}

		/// <summary>
		/// Accepts either the BeginUploadFileFunc itself or a result that
		/// S3Sample.FromInnerAsyncResult resolves to one. A null or unresolvable result is logged
		/// and returns InternalError without waiting for anything.
		/// </summary>
		public override Result EndUploadFile(IAsyncResult asyncResult)
		{
			if (asyncResult == null)
			{
				Log.Write("EndUploadFile : asyncResult == null");
				return Result.InternalError;
			}

			S3Sample.BeginUploadFileFunc s3AsyncResult = asyncResult as S3Sample.BeginUploadFileFunc;
			if (s3AsyncResult == null)
				s3AsyncResult = S3Sample.FromInnerAsyncResult(asyncResult) as S3Sample.BeginUploadFileFunc;
			if (s3AsyncResult == null)
			{
				Log.Write("EndUploadFile : s3AsyncResult == null");
				return Result.InternalError;
			}

			return s3AsyncResult.EndInvoke();
		}
		#region Categories
		/// <summary>
		/// Per-category sets of chunk ids. Null means not yet built; GetPutFilter builds it on
		/// first use and CleanCategories resets it.
		/// </summary>
		private IDictionary<string, HashSet<ulong>> categoryChunks;
		private object categoryChunksLock = new object();

		/// <summary>
		/// Clean new resources: chunks, remote chunks
		/// </summary>
		internal void CleanCategories()
		{
			categoryChunks = null;
			categoryLoadedBinaryChunks = null;
			categoryLoadedTextChunks = null;
			if (categoryLoadedBinaryGroups != null)
			{
				foreach (KeyValuePair<string, S3Sample.ChunkGroup> keyValuePair in categoryLoadedBinaryGroups)
				{
					S3Sample.ChunkGroup g = keyValuePair.Value;
					if (g != null)
						g.Close();
				}
				categoryLoadedBinaryGroups = null;
			}
		}

		/// <summary>
		/// The first call creates the dictionary and runs ReadRemoteChunksList while holding
		/// categoryChunksLock, so concurrent callers wait until it returns. A second lock then gets
		/// or creates the category's set, and PutFilter receives that cached set itself, not a
		/// copy.
		/// </summary>
		internal IFilter GetPutFilter(string category, HashSet<ulong> chunksSet)
		{
			lock (categoryChunksLock)
			{
				if (categoryChunks == null)
				{
					categoryChunks = new Dictionary<string, HashSet<ulong>>();
					ReadRemoteChunksList();
				}
			}

			HashSet<ulong> chunks;
			lock (categoryChunksLock)
			{
				if (!categoryChunks.TryGetValue(category, out chunks))
				{
					chunks = new HashSet<ulong>(UInt64Comparer.Instance);
					categoryChunks.Add(category, chunks);
				}
			}

			return new PutFilter(chunks, chunksSet);
		}

		private IDictionary<String, IDictionary<ulong, ralveto.scene.Chunk>> categoryLoadedBinaryChunks;
		private Object categoryLoadedBinaryChunksLock = new object();
		private IDictionary<String, S3Sample.ChunkGroup> categoryLoadedBinaryGroups;
		private Object categoryLoadedBinaryGroupsLock = new object();

		/// <summary>
		/// DB categories go through GetLoadedFilterDB; locallyChangedChunksSet and conflicts are
		/// used only on that path. For other categories, one ChunkGroup and one chunk dictionary
		/// per category are fetched or created, each under its own lock, and both are shared by
		/// every LoadFilter built for that category.
		/// </summary>
		internal ILoadFilter GetLoadedFilter(Func<UInt64, bool> skipDelegate, string category, HashSet<UInt64> chunksSet, IDictionary<int, ulong> locallyChangedChunksSet, IDictionary<int, string> conflicts)
		{
			if (SimpleDBCategories.Contains(category))
				return GetLoadedFilterDB(skipDelegate, category, chunksSet, locallyChangedChunksSet, conflicts);

			S3Sample.ChunkGroup fileChunks;
			lock(categoryLoadedBinaryGroupsLock)
			{
				if (categoryLoadedBinaryGroups == null)
					categoryLoadedBinaryGroups = new Dictionary<String, S3Sample.ChunkGroup>();
				if (!categoryLoadedBinaryGroups.TryGetValue(category, out fileChunks))
			{
					fileChunks = new S3Sample.ChunkGroup(category);
					categoryLoadedBinaryGroups.Add(category, fileChunks);
				}
			}

			lock (categoryLoadedBinaryChunksLock)
			{
				if (categoryLoadedBinaryChunks == null)
					categoryLoadedBinaryChunks = new Dictionary<string, IDictionary<ulong, ralveto.scene.Chunk>>();
			}

			IDictionary<ulong, ralveto.scene.Chunk> chunks;
			lock (categoryLoadedBinaryChunksLock)
			{
				if (!categoryLoadedBinaryChunks.TryGetValue(category, out chunks))
				{
					chunks = new Dictionary<ulong, ralveto.scene.Chunk>(UInt64Comparer.Instance);
					categoryLoadedBinaryChunks.Add(category, chunks);
				}
			}

			return new LoadFilter( skipDelegate, chunks, chunksSet, fileChunks);
		}

		private IDictionary<String, LoadedDBChunks> categoryLoadedTextChunks;
		private Object categoryLoadedTextChunksLock = new object();

		/// <summary>
		/// Returns a LoadFilterDB whose loader fetches the whole category in one chunksLoad
		/// request. Results accumulate in categoryLoadedTextChunks[category], keyed by chunk id,
		/// with the chunk text as value.
		/// </summary>
		private ILoadFilter GetLoadedFilterDB(Func<ulong, bool> skipDelegate, string category, HashSet<ulong> chunksSet, IDictionary<int, ulong> locallyChangedChunksSet, IDictionary<int, string> conflicts)
		{
			lock (categoryLoadedTextChunksLock)
			{
				if (categoryLoadedTextChunks == null)
					categoryLoadedTextChunks = new Dictionary<string, LoadedDBChunks>();
			}

			// The loader runs later, inside LoadFilterDB: it loads the category's chunks in one
			// request into categoryLoadedTextChunks[category] and gives them, all loaded.
			LoadChunksDelegate dbLoader = delegate(ref IEnumerator<ulong> chunksIter, out bool allLoaded)
			{
				string cat = category;
				LoadedDBChunks loaded;
				// This locks the dictionary object, not categoryLoadedTextChunksLock, for both the
				// lookup and the writes below.
				lock (categoryLoadedTextChunks)
					if (!categoryLoadedTextChunks.TryGetValue(cat, out loaded))
						categoryLoadedTextChunks[cat] = loaded = new LoadedDBChunks { chunks = new Dictionary<ulong, string>() };
				allLoaded = true;
				var projectName = Params.bucketName;
				Result res;
				var data = Web.Request(Web.Methods.chunksLoad, out res, "project_id", projectName, "category", cat);
				// On a failed request the loader still sets allLoaded to true and returns whatever
				// the cache already held, leaving loaded.allLoaded unchanged.
				if (res != Result.Ok)
					return loaded.chunks;
				foreach (JsonData d in data)
				{
					// chunk_id arrives as a decimal string; ulong.Parse throws if it is malformed
					// or out of range.
					var key = ulong.Parse((string) d["chunk_id"]);
					lock (categoryLoadedTextChunks)
						loaded.chunks[key] = (string) d["data"];
				}
				loaded.allLoaded = true;
				return loaded.chunks;
			};

			return new LoadFilterDB(skipDelegate, dbLoader, chunksSet, locallyChangedChunksSet, conflicts);
		}

		#endregion

		/// <summary>
		/// Reads count names starting at start and wrapping around the list. Each object is fetched
		/// from S3, but a local copy is preferred when one exists. count below zero means all
		/// names. An empty list or a count of zero returns null with Ok. When a read fails, Try
		/// receives Error, and the partly filled array is still returned.
		/// </summary>
		public override MemoryStream[] DownloadItems(IList<string> names, out Result res, FileType fileType = FileType.Unknown, int start = 0, int count = -1)
		{
			res = Result.InternalError;
			if (count < 0) count = names.Count;
			if (count == 0 || names.Count == 0)
			{
				res = Result.Ok;
				return null;
			}
			var ticket = UserInfo.CurrentTicket;
			var progress = new BelbevikProgressArgs("DownloadItems", null, 0f, 1f, 1f);
			float progressStep = 1.0f/count;
			var streams = new MemoryStream[count];
			res = RevisionControl.Try(() =>
			{
				// j indexes the output and i the names, wrapping with modulo. Example: 5 names,
				// start 3, count 4 reads names 3, 4, 0, 1 into slots 0 to 3.
				for (int j = 0, i = start; j < count; j++, i = (i + 1)%names.Count)
				{
					var entryName = names[i];
					MemoryStream memoryStream;
					if (!S3Sample.ReadingAnObject(MakeItemPath(fileType, entryName, false), out memoryStream))
						return Result.Error;
					// A missing object leaves its slot null and adds no progress step.
					if( memoryStream == null )
						continue;
					DateTime updated;
					MemoryStream mem = GetItemStreamCopy(entryName, out updated, fileType, false);
					// If there is no local copy, the downloaded stream is used and the local store
					// is flushed. Otherwise the downloaded stream is disposed and the local copy
					// is what goes into the slot.
					if (mem == null)
					{
						mem = memoryStream;
						FlushAndSave();
					}
					else
					{
						if (memoryStream != null)
							memoryStream.Dispose();
					}
					streams[j] = mem;
					if (progress != null)
						progress.Increment(progressStep);
				}
				return Result.Ok;
			}, "DownloadItems", -1);
			FlushAndSave();
			return streams;
		}

		/// <summary>
		/// Replaces the caller's stream with a compressed copy and closes the original, which is
		/// why stream is passed by ref. It also sets metadata to the compression flag, duration and
		/// first frame. Before that, it registers the track with the web API and uploads a
		/// compressed copy of the local BinaryTracks item, when one exists.
		/// </summary>
		private void ProcessTrackEntry( string entryName, ref MemoryStream stream, ref string[] metadata )
		{
			string trackPreview;
			int durationSec = tryGetTrackDuration(stream, out trackPreview);
			metadata = new[]{ "compressed", "1", "durationSec", durationSec.ToString(), "firstFrame", trackPreview };
			string filename = Path.GetFileName(entryName);
			Result res;
			var _array = Web.Request(Web.Methods.trackAdd,
				out res,
				new[]
				{
					"project_id", Params.bucketName,
					"name", filename,
					"duration", durationSec.ToString(),
					"preview", trackPreview
				});

			DateTime updated;
			using( var decompressedStream = GetItemStreamCopy(filename, out updated, FileType.BinaryTracks, false))
			{
				if(decompressedStream != null)
				{
					// GetBuffer returns the whole backing array, which can be longer than the
					// data, so Length bounds what is compressed.
					var compressedStream = Utils.Compress(decompressedStream.GetBuffer(), (int)decompressedStream.Length);
					S3Sample.BeginWritingAnObject(MakeItemPath(FileType.BinaryTracks, filename, false), compressedStream, null, metadata,
						differenceFileStreamAr =>
						{
							// The compressed stream is disposed only when the asynchronous write
							// completes.
							compressedStream.Dispose();
						}, null, false);
				}
			}

			MemoryStream streamCompressed = Utils.Compress(stream.GetBuffer(), (int)stream.Length);
			stream.Close();
			stream = streamCompressed;
		}

		/// <summary>
		/// Sends the image as a multipart JPEG field "pic". id stays -1 unless the upload returns
		/// Ok, in which case it comes from the response's "id".
		/// </summary>
		private Result uploadScreenshot(Stream screenshotStream, string title, out int id, BelbevikProgressArgs progress)
		{
			Result state;
			var file = new Web.MultipartFormDataItem { content = screenshotStream, content_type = "image/jpeg", name = "pic", filename = "s1.jpg" };
			var array = Web.Upload(Web.Methods.screenShotUpload, new List<Web.MultipartFormDataItem> { file }, out state, progress,
				Web.PROJECT_ID_TAG, Params.bucketName,
				"title", title);
			id = -1;
			if (state == Result.Ok)
				id = (int)array["id"];
			return state;
		}

		/// <summary>
		/// A null stream returns -1. Screenshots are uploaded synchronously inside a ScoreCounter
		/// scope, the stream is disposed even when the upload throws, and the server id (or -1) is
		/// returned. Any other item is written to S3 under title, with metadata hash = entryId; the
		/// stream is disposed when that write completes, and -1 is returned.
		/// </summary>
		private int PutScreenshot(Stream stream, string title, string entryId, bool isScreenshot, BelbevikProgressArgs progress)
		{
			if (stream == null)
				return -1;
			if (isScreenshot)
			{
				int id;
				var state = Result.InternalError;
				long size = 0;
				try
				{
					// Length throws on streams that cannot seek; the size then stays 0 for the
					// counter.
					size = stream.Length;
				}
				catch
				{

				}
				using (ScoreCounter.ProcessS3(size, 1f, ScoreCounter.objType.uploadFile))
				{
					try
					{
						state = uploadScreenshot(stream, title, out id, progress);
					}
					finally
					{
						stream.Dispose();
					}
				}
				return state == Result.Ok ? id : -1;
			}
			S3Sample.BeginWritingAnObject(title, stream, null, new[]{"hash", entryId}, differenceFileStreamAr => stream.Dispose(), null, false);
			return -1;
		}

		/// <summary>
		/// Reads the thumbnail's local copy. A null name returns -1; a missing copy reaches
		/// PutScreenshot as null, which also returns -1.
		/// </summary>
		private int PutThumbnail(string thumbnailName, string entryId)
		{
			if (thumbnailName == null)
				return -1;

			DateTime thumbUpdated;

			var thumbStream = GetItemStreamCopy(thumbnailName, out thumbUpdated, FileType.None, false);
			return PutScreenshot(thumbStream, thumbnailName, entryId, false, null);
		}

		/// <summary>
		/// Uploads one misc file and returns NotExist or NothingToCommit when its local data is
		/// missing. A screenshot entry is a MiscFileItem in JSON; its image is read from the local
		/// jpg named after guid, and changedItem returns the JSON carrying the new server id. For
		/// other types, the thumbnail is uploaded before the item, and tracks are compressed with
		/// metadata first.
		/// </summary>
		internal Result PutMiscFile(string _entryName, FileType fileType,
			out string changedItem, BelbevikProgressArgs progress)
		{
			DateTime updated;
			var preview = (string)null;
			changedItem = null;
			var state = Result.Ok;
			if (fileType == FileType.None)
				FindMiscFileType(_entryName, ref fileType);
			if (fileType == FileType.Screenshots)
			{
				var mfi = LitJson.JsonMapper.ToObject<MiscFileItem>(_entryName);
				if (mfi.id >= 0 && S3Sample.RemoteHeader != null)
				{
					// A screenshot that already has a server id must not be uploaded again while a
					// remote header exists.
					throw new ArgumentException("PutScreenshot with id >= 0");
				}
				var _stream = GetItemStreamCopy(ralveto.Utils.ChangeExtension(mfi.guid, ".jpg"), out updated,
					FileType.Screenshots, false);

				if (_stream != null)
				{
					mfi.id = PutScreenshot(_stream, mfi.title, null, true, progress);
					changedItem = LitJson.JsonMapper.ToJson(mfi);
				}
				else
				{
					Log.Write("PutMiscFile : screenshot {0} not found", mfi.guid);
					return Result.NotExist;
				}
			}
			else
			{
				string entryId;
				string entryName = ProjectFile.ExtractNameAndSecond(_entryName, out entryId);
				// When the entry is a thumbnail, it becomes the preview and the main entry name is
				// derived from it. Sounds get no preview lookup.
				if (entryName.Contains(".thumbnails"))
				{
					preview = entryName;
					entryName = getEntryNameFromThumb(entryName, fileType);
				}
				else if (fileType != FileType.Sounds)
				{
					var shortName = GetShortName(entryName, fileType);
					preview = FindPreviewItemName(shortName, fileType);
				}

				var stream = GetItemStreamCopy(entryName, out updated, FileType.None, false);

				if (stream != null)
				{
					PutThumbnail(preview, entryId);
					if( fileType == FileType.Screenshots )
					{
						PutScreenshot(stream, entryName, entryId, false, progress);
					}
					else
					{
						string[] metadata = null;
						if (fileType == FileType.Tracks)
							ProcessTrackEntry(entryName, ref stream, ref metadata);

						S3Sample.BeginWritingAnObject(entryName, stream, null, metadata,
							ar => stream.Dispose(), null, false);
					}
				}
				else
				{
					Log.Write("PutMiscFile : skipped thumb '{0}', no corresponding entry exist", _entryName);
					state = Result.NothingToCommit;
				}
			}
			return state;
		}

		#region "Misc Files"
		/// <summary>
		/// For a JSON screenshot item: downloads its preview image, gives it a new guid, saves the
		/// image as the local thumbnail, and returns the rewritten JSON. If the download fails, the
		/// counter size is set to -1 and the item comes back unchanged. For any other item: reads
		/// the first remote thumbnail whose name starts with the item's thumbnail name, stores it
		/// locally under the entry name, and returns the item as given.
		/// </summary>
		private string updateThumbnailsFromCloudNoMarkers(string item, IEnumerable<string> remotedThumbnails)
		{
			var updated = DateTime.Now;
			if( IsJsonString(item) )
			{
				var mpi = LitJson.JsonMapper.ToObject<MiscFileItem>(item);
				var stream = new MemoryStream();
				using( var scoreCounter = ScoreCounter.ProcessS3(0, 1, ScoreCounter.objType.unknown)  )
				{
					var result = Web.downloadStream(mpi.previewImageLink, stream);
					if( result == Result.Ok )
					{
						scoreCounter.Size = stream.Length;
						// The stream was just written to, so its position is at the end; it is
						// rewound before it is saved.
						stream.Position = 0; //Position must be zero otherwise we can't reopen stream
						mpi.guid = Guid.NewGuid().ToString();
						var entryName = MakeItemPath( FileType.Screenshots, mpi.guid, false );
						var thumbName = ToThumbnailName( entryName );
						saveItem( thumbName, stream, updated, true, FileType.Screenshots );
						return LitJson.JsonMapper.ToJson(mpi);
					}
					else
					{
						scoreCounter.Size = -1;
					}
				}
			}
			else
			{
				var entryName = ProjectFile.ExtractName(item);
				var thumbName = ToThumbnailName( entryName );
				foreach (var remotedItem in remotedThumbnails)
				{
					if (!remotedItem.StartsWith(thumbName))
						continue;
					var stream = new MemoryStream();
					S3Sample.ReadingAnObject(thumbName, stream, string.Empty, null, false);
					SaveItem(entryName, null, FileType.None, updated, stream, null, true);
					break;
				}
			}
			return item;
		}

		/// <summary>
		/// Applies the difference between lst and remoted to lst in place. Removed items are
		/// deleted locally along with their preview. Changed and posted items are appended in their
		/// refreshed form. notChanged items are taken out of lst. Only the net count is compared at
		/// the end: removing one item and posting one leaves the count equal and returns false. A
		/// false result from GetLists returns false with lst untouched.
		/// </summary>
		private bool ChangeFilesListNoMarkers(List<string> lst, IEnumerable<string> remoted, IEnumerable<string> remotedThumbnails, IComparer<string> comparer, EqualityComparer<string> eqComparer = null)
		{
			var changes = Belbevik.GetChanges(lst, remoted);
			List<string> notChanged;
			List<string> toRemove;
			List<string> toChange;
			List<string> toPost;
			if( !changes.GetLists(out notChanged, out toChange, out toRemove, out toPost, comparer, eqComparer) )
			{
				return false;
			}

			int count = lst.Count;
			foreach( var item in toRemove )
			{
				string itemToRemove = null;
				try
				{
					var mfi = LitJson.JsonMapper.ToObject<MiscFileItem>(item);
					// A screenshot with id -1 is skipped here, so it stays in lst and on disk.
					if( mfi.id == -1 )
						continue;
					itemToRemove = MakeItemPath(FileType.Screenshots, mfi.guid, false);
				}
				catch( JsonException ){}

				lst.Remove( item );
				if(itemToRemove == null)
					itemToRemove = FromThumbnailName(ProjectFile.ExtractName(item));
				DeleteItemAndPreview(itemToRemove, FileType.None, false);
			}

			foreach( var item in notChanged )
			{
				lst.Remove(item);
			}

			foreach( var item in toChange )
			{
				lst.Add(updateThumbnailsFromCloudNoMarkers(item, remotedThumbnails));
			}

			foreach (var item in toPost)
			{
				lst.Add(updateThumbnailsFromCloudNoMarkers(item, remotedThumbnails));
			}

			return count != lst.Count;
		}

		/// <summary>
		/// Yields the screenshot and track item kinds. Index -2 stands for a Screenshots entry with
		/// an empty directory, index -1 is skipped, and then every ItemsInfo entry of type
		/// Screenshots or Tracks is yielded with only its type and directory copied.
		/// </summary>
		private IEnumerable<ItemInfo> GetMiscItems()
		{
			for( int i = -2; i < ItemsInfo.Length; i++ )
			{
				if( i == -1 )
					continue;

				var itemInfo = i >= 0 ? ItemsInfo[i] : (ItemInfo?)null;
				var type = itemInfo != null ? itemInfo.Value.Type : FileType.Screenshots;
				var dir = itemInfo != null ? itemInfo.Value.Dir : string.Empty;

				if( type != FileType.Screenshots && type != FileType.Tracks )
					continue;
				yield return new ItemInfo(type, dir, false, false, default(ChangesFlags), null, null);
			}
		}

		public override void ClearScreenshotsCache()
		{
			screenshotList = null;
		}

		/// <summary>
		/// Handles only screenshots; any other type returns InternalError. A cached list is
		/// returned directly. Otherwise the remote list is fetched, and any local entry that is not
		/// valid JSON is deleted with its preview; if there was any such entry, the whole local
		/// list is cleared. Remote items are then merged in through ChangeFilesListNoMarkers. If no
		/// local list exists, list stays null and the request's Ok is returned.
		/// </summary>
		protected override Result GetScreenshotsOrTracks(FileType fileType, out List<MiscFileItem> list)
		{
			Result state = Result.NothingToCommit;
			list = null;
			var dir = ItemsInfo[(int)fileType].Dir;
			if (fileType == FileType.Screenshots)
			{
				if (screenshotList != null)
				{
					list = screenshotList;
					return Result.Ok;
				}
				var remoteList = Web.Request(Web.Methods.screenShotList, out state, Web.PROJECT_ID_TAG, Params.bucketName);
				if (state != Result.Ok)
					return state;
				bool remoteEmpty = remoteList.Count == 0;
				List<string> localList = getLocalCopyMiscFiles(ItemsInfo[(int)FileType.Screenshots].Dir, remoteEmpty);
				if (localList != null)
				{
					bool hasInvalid = false;
					foreach (string localItem in localList)
					{
						try
						{
							JsonData json = JsonMapper.ToObject(localItem);
							if (json.GetJsonType() == JsonType.None)
							{
								DeleteItemAndPreview(FromThumbnailName(ProjectFile.ExtractName(localItem)), FileType.None, false);
								hasInvalid = true;
							}
						}
						catch (JsonException)
						{
							DeleteItemAndPreview(FromThumbnailName(ProjectFile.ExtractName(localItem)), FileType.None, false);
							hasInvalid = true;
						}
					}
					if (hasInvalid)
						localList.Clear();

					list = screenshotList = new List<MiscFileItem>(remoteList.Count);
					var remoteItems = new List<string>();
					foreach (JsonData remoteItem in (IEnumerable)remoteList)
					{
						var url = remoteItem["url"];
						var mfi = new MiscFileItem
						{
							id = (int)remoteItem["id"],
							title = (string)remoteItem["title"],
							previewImageLink = (string)url["small"],
							fullImageLink = (string)url["original"]
						};
						// Project preview screenshots are left out of both the returned list and
						// the merge.
						if (isProjectPreviewTitle(mfi.title))
							continue;
						list.Add(mfi);
						remoteItems.Add(LitJson.JsonMapper.ToJson(mfi));
					}
					if (ChangeFilesListNoMarkers(localList, remoteItems, remoteItems, new ScreenshotComparer(), new ScreenshotEqComparer()))
						state = Result.Ok;
					else
						state = Result.NothingToCommit;
				}
			}
			else
			{
				state = Result.InternalError;
			}
			return state;
		}

		internal static void addToDeletedList(FileType type, string thumbName, string itemName,
			List<string> objectsToDelete)
		{
			if (string.IsNullOrEmpty(thumbName))
			{
				thumbName = MakeItemPath(type, itemName, true);
			}
			objectsToDelete.Add(getEntryNameFromThumb(thumbName, type));
			objectsToDelete.Add(thumbName);
		}

		/// <summary>
		/// Commits each misc directory present in categoryMap. The first pass counts those
		/// directories so that each gets an equal share of progress; with 2 directories, each child
		/// gets 0.5. progress must be non-null once any directory matches. Changed and posted items
		/// are uploaded, removals are sent to the server or collected as S3 keys, and the matching
		/// Params.miscFiles group is brought up to date.
		/// </summary>
		internal Result CommitMiscFiles(IDictionary<string, ralveto.difference.Changes> categoryMap, BelbevikProgressArgs progress)
		{
			Result state = Result.NothingToCommit;
			IComparer<string> comparer;
			int commit_types = 0;
			ralveto.difference.Changes change;
			foreach (ItemInfo cur in GetMiscItems())
			{
				var dir = cur.Dir;
				if (!categoryMap.TryGetValue(dir, out change))
					continue;
				commit_types++;
			}
			if (commit_types == 0)
				return Result.NothingToCommit;

			ScoreCounter.InitIfNotExist(0, SyncOperation.UpdateItems);
			float inc = 1f/((commit_types > 0) ? commit_types : 1);
			foreach (ItemInfo cur in GetMiscItems())
			{
				var dir = cur.Dir;
				if (!categoryMap.TryGetValue(dir, out change))
					continue;

				BelbevikProgressArgs pc = progress.Child(inc, "commit" + dir);
				if (cur.Type == FileType.Screenshots)
					comparer = new ScreenshotComparer();
				else
					comparer = new RevisionControl.VimItemCompare();
				List<string> toPost, notChanged, toRemove, toChange;
				if (!change.GetLists(out notChanged, out toPost, out toRemove, out toChange, comparer))
					continue;

				for (int i = 0; i < toChange.Count; i++)
				{
					var _entryName = toChange[i];
					string changedItem;
					if (PutMiscFile(_entryName, cur.Type, out changedItem, pc.Child(1.0f/toChange.Count, "commitItem"+i)) == Result.Ok)
					{
						if (changedItem != null) // remap entry
							toChange[i] = changedItem;
						state = Result.Ok;
					}
					else
					{
						// A failed upload is dropped from toChange, so it is not written into the
						// group below; i-- keeps the next item from being skipped.
						toChange.RemoveAt(i);
						i--;
					}
				}

				foreach (var _entryName in toPost)
				{
					string changedItem;
					if (PutMiscFile(_entryName, cur.Type, out changedItem, null) == Result.Ok)
						state = Result.Ok;
				}

				var objectsToDelete = new List<string>();
				foreach (string _entryName in toRemove)
				{
					if (cur.Type == FileType.Screenshots)
					{
						var mfi = LitJson.JsonMapper.ToObject<MiscFileItem>(_entryName);
						// Each screenshot removal overwrites state with the delete request's
						// result, but state is set to Ok again at the end of the directory.
						Web.Request(Web.Methods.screenShotDelete, out state, Web.SCREENSHOT_ID_TAG,
							mfi.id.ToString());
						// delete from server
					}
					else
					{
						var entryName = ProjectFile.ExtractName(_entryName);
						addToDeletedList(cur.Type,
							entryName,
							null,
							objectsToDelete);
					}
				}

				MiscFilesGroup newGroup = null;
				if (Params.miscFiles == null)
					Params.miscFiles = new List<MiscFilesGroup>();
				else
					foreach (MiscFilesGroup group in Params.miscFiles)
					    if (group.type == dir || group.items.Count > 0 && group.items[0].StartsWith(dir))
					    {
					        newGroup = group;
					        break;
					    }
				if (newGroup == null)
				{
				    newGroup = new MiscFilesGroup(dir) { items = new List<string>() };
				    Params.miscFiles.Add(newGroup);
				}

				foreach (var item in notChanged)
					newGroup.items.Remove(item);
				foreach (var item in toRemove)
					newGroup.items.Remove(item);
				newGroup.items.AddRange(toPost);

				// For the screenshot directory, each changed item replaces the group entry with
				// the same guid, and its new id is copied into the loaded item when one exists.
				// Non-JSON group entries met during that scan are removed. Other directories
				// simply append their changed items.
				if (newGroup.type == ItemsInfo[(int)FileType.Screenshots].Dir)
				{
					foreach (var item in toChange)
					{
						var changedMfi = LitJson.JsonMapper.ToObject<MiscFileItem>(item);
						var loadedMfi = MiscFilesAPI.Instance.GetLoaded(changedMfi.title);
						if (loadedMfi != null)
							loadedMfi.id = changedMfi.id;
						for (int j = 0; j < newGroup.items.Count; j++)
						{
							var groupItem = newGroup.items[j];
							if (!IsJsonString(groupItem))
							{
								newGroup.items.RemoveAt(j);
								j--;
							}
							else
							{
								var groupMfi = LitJson.JsonMapper.ToObject<MiscFileItem>(groupItem);
								if (changedMfi.guid == groupMfi.guid)
								{
									newGroup.items[j] = item;
									break;
								}
							}
						}
					}
				}
				else
				{
					newGroup.items.AddRange(toChange);
				}

				// All S3 keys collected for this directory are deleted in one call after the group
				// has been updated.
				S3Sample.DeleteObjects(objectsToDelete);
				state = Result.Ok;
			}
			return state;
		}
		#endregion

		/// <summary>
		/// revisionStr must parse as an int, or int.Parse throws. The changes flag params, chunks
		/// and misc files, and add the vim file and vim diff only when Params.SyncVimed. PutScene
		/// receives a null fourth argument.
		/// </summary>
		internal Result PutNewScene(DateTime vimDate, string revisionStr, BelbevikProgressArgs progress, out Changes changes)
		{
			string sceneName = GetSceneName();
			int revision = int.Parse(revisionStr);
			changes = new Changes
			{
				flags = SceneChangedFlags.Params | SceneChangedFlags.Chunks | SceneChangedFlags.MiscFiles
					| (Params.SyncVimed ? SceneChangedFlags.VimFile | SceneChangedFlags.VimDiff : 0)
			};
			return PutScene(ref changes, vimDate, revision, null, progress);
		}
	}
}
