/*
 * Opens and creates remote-backed projects, rebuilds a scene's JSON text from a chain of stored
 * line diffs, moves compressed strings, chunk lists and settings through S3Sample storage, uploads
 * screenshots, and fetches, parses and caches the project header from the web API. PutFilter and
 * LoadFilter track which chunk hashes a put or load pass has already handled, sharing the caller's
 * collections. GetHeader keeps one header and its JSON in static fields under getHeaderLock and
 * reuses them while the same user asks for the same bucket; ClearProjectInfoCache drops them.
 * Revision descriptions are stored as JSON, and the RevisionDesc4 form carries a leading "*".
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using ralveto;
using vim;
using System.Linq;
using SQLite;
using LitJson;
using System.Threading;
using difference;
using amazon;
using System.Globalization;
using scene = ralveto.scene;

namespace amazon.lib {
	partial class BelbevikProject : ralveto.Project {
		/// <summary>
		/// Decides which chunk hashes a put pass skips: with a changed set given, any hash outside
		/// it is skipped; otherwise each hash is let through once, recorded and counted.
		/// </summary>
		class PutFilter : IFilter {
			/// <summary>
			/// Set owned by the caller, so hashes added here are seen by the caller and by any
			/// other filter sharing it.
			/// </summary>
			HashSet<ulong> processedChunks;
			private HashSet<ulong> changedChunks;
			public PutFilter (HashSet<ulong> chunks, HashSet<ulong> changedChunks) {
				processedChunks = chunks;
				this.changedChunks = changedChunks;
			}
			public bool IsSkip (ulong hash) {
				// A null changed set means no restriction; only duplicates are skipped.
				if (changedChunks != null) {
					if (!changedChunks.Contains (hash)) {
						return true;
					}
				}
				// Duplicates are skipped after the first pass: hash 7 seen twice returns false
				// then true, and NumProceeded stays 1.
				if (processedChunks.Contains (hash))
					return true;
				processedChunks.Add (hash);
				numProceeded++;
				return false;
			}
			int numProceeded = 0;
			public int NumProceeded { get { return numProceeded; } }
		}
		partial class LoadFilter : ILoadFilter {
			IDictionary<ulong, scene.Chunk> processedChunks;
			HashSet<ulong> changedChunks;
			Func<ulong, bool> skipDelegate;
			S3Sample.ChunkGroup chunkGroup;

			public LoadFilter (Func<ulong, bool> skipDelegate, IDictionary<ulong, scene.Chunk> chunks, HashSet<ulong> changedChunks, S3Sample.ChunkGroup chunkGroup) {
				processedChunks = chunks;
				this.changedChunks = changedChunks;
				this.skipDelegate = skipDelegate;
				this.chunkGroup = chunkGroup;
			}
			public void Clean () {
				if (processedChunks != null)
					processedChunks.Clear ();
			}
			/// <summary>
			/// A cached chunk gets its Hash recomputed from Data and goes to actionIfLoaded then
			/// actionIfSuccess. A new chunk is filled from a stream when the chunk group has an
			/// element for the hash, otherwise by actionIfNotLoaded, then passed to
			/// actionIfSuccess. actionBatchFlush is not called here.
			/// </summary>
			public void GetLoaded<T> (ulong hash, Action<T> actionIfNotLoaded, Action<T, Stream, S3Sample.Element> actionIfNotLoadedStream, Action<T> actionIfLoaded, Action<T> actionIfSuccess, Action actionBatchFlush) where T:scene.Chunk, new () {
				scene.Chunk chunkData;
				if (processedChunks.TryGetValue (hash, out chunkData)) {
					chunkData.Hash = Extensions.getHash (chunkData.Data);
					var chunk = chunkData as T;
					if (actionIfLoaded != null)
						actionIfLoaded.Invoke (chunk);
					if (actionIfSuccess != null)
						actionIfSuccess.Invoke (chunk);
				} else {
					T newChunk = new T ();
					// The empty chunk is registered before it is filled, so a repeat request for
					// the same hash gets this same object.
					processedChunks.Add (hash, newChunk);
					if (actionIfNotLoadedStream != null) {
						string nameAssigned;
						// Chunks are looked up by the invariant decimal text of the hash, e.g. 42
						// becomes "42".
						var el = chunkGroup.GetChunk (hash.ToString (CultureInfo.InvariantCulture), out nameAssigned);
						if (el != null) {
							actionIfNotLoadedStream.Invoke (newChunk, chunkGroup.GetStream (nameAssigned), el);
							// Clearing the plain action keeps a stream-filled chunk from being
							// filled a second time.
							actionIfNotLoaded = null;
						}
					}
					if (actionIfNotLoaded != null)
						actionIfNotLoaded.Invoke (newChunk);
					if (actionIfSuccess != null)
						actionIfSuccess.Invoke (newChunk);
				}
			}
			int numLoaded = 0;
			#region ILoadFilter implementation
			/// <summary>
			/// Never skips; only counts the calls.
			/// </summary>
			public bool IsSkip (ulong hash) {
				numLoaded++;
				return false;
			}
			#endregion
		}


		/// <summary>
		/// Rebuilds the scene JSON for revision. It walks down from revision, collecting revisions
		/// whose metadata marks "storediff", and stops at the first one stored whole (nbase). It
		/// starts from that full copy, or from the local text when the walk reached localRevision,
		/// then applies the collected diffs oldest first. Progress goes to 0.4 before merging and
		/// to 1.0 after.
		/// </summary>
		internal static string getRemoteVimTable (string vimTableKeyPrefix, int revision, int localRevision, ref string json_scene_local, BelbevikProgressArgs progress) {
			// When the local copy is already at the target revision it counts as unusable and
			// localRevision becomes 0, so the walk can go down to revision 1 to find a full copy.
			bool localUsable = localRevision != revision;
			if (localRevision == revision)
				localRevision = 0;
			List<int> ll = new List<int>();
			int nbase;
			// Example: revision 8, local 5, with 8 and 7 stored as diffs and 6 stored whole gives
			// ll = [7, 8] and nbase = 6. If 8, 7 and 6 are all diffs, the loop ends with nbase = 5
			// and the local text is the base.
			for (nbase = revision; nbase > localRevision; nbase--) {
				NameValueCollection md;
				// A revision whose metadata can't be read is neither added nor ends the walk.
				if (S3Sample.ReadingMetadata (vimTableKeyPrefix + nbase, out md, true)) {
					bool storeDiffValue = md != null ? !string.IsNullOrEmpty (S3Sample.tryGetMetadata (md, "storediff")) : false;
					if (!storeDiffValue) {
						break;
					} else {
						ll.Insert (0, nbase);
					}
				}
			}

			bool justNew = false;
			string json_scene_base = json_scene_local;

			// With no usable local text at nbase, the full copy at nbase is downloaded and used as
			// the base, and it is remembered that the text is fresh. The caller's local text is
			// replaced only when it was empty.
			if (string.IsNullOrEmpty ( json_scene_local) || !localUsable || nbase != localRevision){ 

				using (var baseStream = new MemoryStream()) {
					S3Sample.ReadingAnObject (vimTableKeyPrefix + nbase.ToString(CultureInfo.InvariantCulture), baseStream, string.Empty, null, false);
					var compr = Utils.Decompress (baseStream);
					json_scene_base = Encoding.UTF8.GetString (compr);
					if (string.IsNullOrEmpty (json_scene_local))
						json_scene_local = json_scene_base;
					justNew = true;
				}
			}
			// The writer holds the current text; "\n" line ends keep the rebuilt lines in the same
			// form that ReadLine splits.
			using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture)) { 
				writer.NewLine = "\n";
				writer.Write (json_scene_base);

				progress.SetValue (0.4f);

				string json_scene;

				// nbase equal to revision means the target itself is stored whole and there are no
				// diffs to apply.
				if (nbase != revision) {
					foreach (var ln in ll) {
						// Each diff applies to the output of the one before, so the current text
						// is split into lines and the writer is emptied for the next result.
						StringReader reader = new StringReader (writer.ToString());
						writer.GetStringBuilder ().Length = 0;
						List<string> linesBase = new List<string> ();
						string ls = reader.ReadLine ();
						while (ls != null) {
							linesBase.Add (ls);
							ls = reader.ReadLine ();
						}

						using (var nstream = new MemoryStream()) {
							S3Sample.ReadingAnObject (vimTableKeyPrefix + ln.ToString(CultureInfo.InvariantCulture), nstream, string.Empty, null, false);
							using (var decStream = Utils.Decompress2Stream (nstream)) {
								BinaryReader br = new BinaryReader (decStream);
								int kk = 0;
								int bb = 0;
								// Diff layout: an Int32 item count, then per item four Int32
								// values (deletedA, insertedB, StartA, StartB) followed by
								// insertedB strings.
								int countDifs = br.ReadInt32 ();
								difff[] difs = new difff[countDifs];
								for(int i =0; i < countDifs; i++){
									difs[i] = new difff();
									Diff.Item it = new Diff.Item(); 
									it.deletedA = br.ReadInt32();
									it.insertedB = br.ReadInt32();
									it.StartA = br.ReadInt32();
									it.StartB = br.ReadInt32();
									difs[i].item = it;
									if(it.insertedB > 0){
										difs[i].inserted = new string[it.insertedB];
										for(int j =0; j < it.insertedB; j++){
											difs[i].inserted[j] = br.ReadString();
										}
									}
								}
								// kk counts lines written to the new text and bb is the read
								// position in the base. Base lines are copied until kk reaches
								// StartB, deletedA base lines are skipped, then the inserted lines
								// are written. Example: base a,b,c with StartB=1, deletedA=1 and
								// inserted ["x"] writes a, skips b, writes x, and the tail loop
								// adds c.
								foreach (difff dif in difs) {
									Diff.Item item = dif.item;
									string[] inserted = dif.inserted;
									while (kk < item.StartB) {
										string a = linesBase [bb++];
										writer.WriteLine (a);
										kk++;
									}
									bb += item.deletedA;
									for (int j = 0; j < item.insertedB; j++) {
										string s = inserted [j];
										writer.WriteLine (s);
									}
									kk += item.insertedB;
								}
								// Base lines after the last item are copied unchanged.
								while (bb < linesBase.Count) {
									var s = linesBase [bb++];
									writer.WriteLine (s);
								}
							}
						}
						// The remaining 0.6 of progress is split over revision - nbase steps; with
						// three steps each adds 0.2.
						progress.Increment (0.6f / (revision - nbase));
					}
					// The merged text goes through fixJsonTextAfterMerge before the trailing trim.
					json_scene = fixJsonTextAfterMerge (writer.ToString());
				} else {
					// With no diffs, the result is the full copy at the target revision.
					if (justNew) {
						json_scene = json_scene_base;
					} else {
						using (var baseStream = new MemoryStream()) {
							S3Sample.ReadingAnObject (vimTableKeyPrefix + revision.ToString(CultureInfo.InvariantCulture), baseStream, string.Empty, null, false);
							json_scene = Encoding.UTF8.GetString (Utils.Decompress (baseStream));
						}
					}
				}

				// Trailing spaces, newlines and NUL padding are removed from every result.
				char[] ch = { ' ', '\n', '\0' };
				json_scene = json_scene.TrimEnd (ch);
				return json_scene;
			}
		}



		/// <summary>
		/// Reports the project as not local.
		/// </summary>
		public override bool IsLocal { get { return false; } }



		/// <summary>
		/// Opens the storage read-only or read-write. On success it loads revision parameters for
		/// the bucket; a storage that did not open is disposed and null is returned. An exception
		/// after opening is logged, the project is disposed and the exception is rethrown.
		/// </summary>
		public static Project Open (string pathOrName, string bucketName = null, bool readOnly = false, bool throwEx = false) {
			var prj =  new BelbevikProject (pathOrName);
			prj.OpenStorage (prj.ProjectPath, readOnly ? FileAccess.Read : FileAccess.ReadWrite, throwEx);
			try {
				if (prj.IsOpened) {
					prj.Prj4_getRevisionParamsLocal(bucketName);
					return prj;
				} else {
					prj.Dispose ();
					return null;
				}
			} catch(Exception e) {
				Log.Write ("ERROR at Project.Open : {0} [{1}]", e, prj.ProjectPath);
				prj.Dispose();
				throw;
			}
		}
		/// <summary>
		/// Factory methods like Create and the two folder-storage variants return the instance
		/// whether or not the open step succeeded.
		/// </summary>
		public static BelbevikProject Create (string pathOrName, string bucketName = null, FileAccess access = FileAccess.ReadWrite) {
			var prj = new BelbevikProject (pathOrName);
			prj.OpenFromFile (bucketName, access);
		
			return prj;
		}
		public static BelbevikProject OpenOrCreateFolderStorage (string pathOrName, string bucketName = null) {
			var prj = new BelbevikProject(pathOrName);
			prj.openOrCreateFolderStorage(bucketName);
			return prj;
		}

		public static BelbevikProject OpenFolderStorage(string pathOrName, string bucketName = null) {
			var prj = new BelbevikProject(pathOrName);
			prj.openFolderStorage(bucketName);
            return prj;
		}

		/// <summary>
		/// Loads the vimTable from the local copy of the scene (<i>the previously uploaded latest version known by this DVS</i>)
		/// </summary>
		/// <param name="vimName">Name of the vim table.</param>
		/// <param name="json_scene_local">read from</param>
		/// <param name="localCopyHash">Hash of cached local copy of the scene</param>
		/// <param name="size">Size.</param>
		/// <param name="date">Date.</param>
		internal Result LoadVimTableRemoteCopy (string vimName, out string json_scene_local, out ulong? localCopyHash, out long size, out DateTime date) {
			json_scene_local = null;
			localCopyHash = null;
			size = 0;
			date = new DateTime ();
			DateTime dt;

		
			// Returns ERR with RevisionControl.ErrorMessage set when there is no Bson copy; the
			// out values then keep their defaults.
			using (var localVimTable = GetItemStreamCopy(vimName, out dt, FileType.Bson)) {
				if (localVimTable == null) {
					RevisionControl.ErrorMessage = "No local copy";
					return Result.ERR;
				}

				// Hash and size describe the stored compressed stream, not the decompressed text.
				localCopyHash = Hash.Long (localVimTable);
				size = localVimTable.Length;

        
				using (var decompStream = (Utils.Decompress2Stream (localVimTable, null, new MemoryStream ()) as MemoryStream)) {
					// GetBuffer returns the whole backing array, including unused capacity, so the
					// trailing NUL bytes are trimmed on the next line.
					json_scene_local = Encoding.UTF8.GetString (decompStream.GetBuffer ());
					json_scene_local = json_scene_local.TrimEnd ( new char[]{ ' ', '\n', '\0' });
				}
			}
			date = dt;
			return Result.OK;
		}

		/// <summary>
		/// Builds two entries, full preview then thumbnail, downloading each from its header link
		/// into a new stream. A null link leaves that entry with only its suffix and no stream.
		/// </summary>
		private ScreenshotInfo[] getScreenShot(string vimName, BelbevikProgressArgs progress = null) {
			
			var suffixes = new string[]{string.Empty, "_thumb"};
			var reserveSuffixes = new string[]{string.Empty, "_small"};
			var urls = new string[]{
				S3Sample.RemoteHeader.PreviewLink,
				S3Sample.RemoteHeader.SmallPreviewLink
			};
			ScreenshotInfo[] infos= new ScreenshotInfo[2];
				
			for(int i = 0; i < suffixes.Length; i++){
				string suffix = suffixes[i];
				string reserved = reserveSuffixes[i];
				infos[i] = new ScreenshotInfo();
				infos[i].suffix = suffix; 

				if (urls[i] != null) {
					var scr = new MemoryStream();
					Result res = Web.downloadStream(urls[i], scr, null, progress);
					infos[i].stream = scr;
					continue;
				}
			}
			return infos;
		}


		/// <summary>
		/// Example: ("scene", "0") gives "scene/screen0.jpg".
		/// </summary>
		private string makeProjectPreviewTitle(string vimName, string revisionStr) {
			return vimName + "/screen" + revisionStr + ".jpg";
		}

		/// <summary>
		/// True when the last path segment is "screen", an integer, and a four-character suffix
		/// that is not itself checked. "scene/screen12.jpg" yields "12" and true;
		/// "scene/screen.jpg" leaves no digits and returns false, as does a title with no
		/// separator.
		/// </summary>
		public static bool isProjectPreviewTitle(string title) {
			if (string.IsNullOrEmpty(title))
				return false;
			var index = title.LastIndexOfAny(new char[]{'\\', '/'});
			if (index < 0 || index == title.Length - 1)
				return false;
			if (index > 0)
				title = title.Substring(index + 1);
			if (title.StartsWith("screen")) {
				int postfixLength = 4; // ".jpg"
				int revStringTitleLength = title.Length - "screen".Length - postfixLength;
				if (revStringTitleLength > 0) {
					string revStr = title.Substring("screen".Length, revStringTitleLength);
					int revision;
					if (int.TryParse(revStr, out revision)) {
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Puts the scene screenshot.
		/// </summary>
		internal Result putSceneScreenshot() {
			// Uploads the default scene's screenshot under revision "0".
			return putSceneScreenshot("scene", "0");
		}
		/// <summary>
		/// Extracts the .jpg stored beside vimName; if there is none it returns OK without
		/// uploading. Otherwise it sends the image as multipart field "pic" with the project id and
		/// title, and logs and returns any failure.
		/// </summary>
		private Result putSceneScreenshot(string vimName, string revisionStr, bool bAsync = false) {
			DateTime dt;
			Result result = Result.OK;
            
			string title = makeProjectPreviewTitle(vimName, revisionStr);

			var scr = ExtractFileToStream (ralveto.Utils.ChangeExtension(vimName, ".jpg"), out dt);
			if (scr == null)
				return Result.OK;
			var mfi = new Web.MultipartFormDataItem() {
				content = scr,
				content_type = "image/jpeg",
				name = "pic",
				filename = "s1.jpg"
			};
			JsonData jdata = Web.Upload(Web.Methods.screenShotUploadPreview, new List<Web.MultipartFormDataItem>() { mfi }, out result, 
				new string[] {Web.PROJECT_ID_TAG, Params.bucketName, "title", title});
			if (result != Result.OK) {
                Log.Write("Error uploading screenshot [{0}]", result);
			}
			return result;
		}


		/// <summary>
		/// Compresses the UTF-8 text and starts an asynchronous write; the compressed stream is
		/// disposed in the completion callback. Returns null when compression yields nothing.
		/// </summary>
		internal static IAsyncResult writeString(string data, string name, string category) {
			byte[] bytes = Encoding.UTF8.GetBytes(data);
			var m2 = Utils.Compress(bytes, -1);
			if (m2 != null) {
				return S3Sample.BeginWritingAnObject (name, m2, category, null, ar => m2.Dispose(), null, false);
			}
			return null;
		}

		/// <summary>
		/// Tries revision, revision-1 and so on down to 0, returning the first object found,
		/// decompressed; null if none exists. Example: revision 2 with suffix "_s" tries "2_s",
		/// then "1_s", then "0_s".
		/// </summary>
		internal static string readString(int revision, string category, string suffix = null) {
			string data = null;
			using (var m1 = new MemoryStream()) {
				while (revision >= 0) {
					var refName = revision.ToString(CultureInfo.InvariantCulture);
					if (!string.IsNullOrEmpty(suffix)) {
						refName += suffix;
					}
					if (S3Sample.ReadingAnObject(refName, m1, category, null, true)) {
						var uncomp = Utils.Decompress (m1);
						data = Encoding.UTF8.GetString (uncomp);
						break;
					}
					revision--;
				}
			}
			return data;
		}


		/// <summary>
		/// Writes one "category/hashes" line per category, then compresses the text; returns null
		/// when there is no chunk map.
		/// </summary>
		protected override MemoryStream getChunksStream() {
			byte[] bytes = null;
			using (var writer = new StringWriter(CultureInfo.InvariantCulture)) {
				if (categoryChunks != null) {
					foreach (var kv in categoryChunks) {
						writer.Write (kv.Key);
						writer.Write ('/');
						writer.WriteLine (kv.Value.toString ());
					}
				} else {
					return null;
				}
				bytes = Encoding.UTF8.GetBytes(writer.ToString());
			}
			return Utils.Compress(bytes, -1);
		}

		/// <summary>
		/// Rebuilds the category map from the text written by getChunksStream, holding
		/// categoryChunksLock while the map is replaced. Lines whose hash list fails to parse are
		/// dropped.
		/// </summary>
		private void getChunksFromStream(MemoryStream s) {
			lock (categoryChunksLock) {
				if (categoryChunks == null)
					categoryChunks = new Dictionary<string, HashSet<ulong>> ();
				else
					categoryChunks.Clear ();
				var bytes = Utils.Decompress (s);
				string str = Encoding.UTF8.GetString(bytes);
				using (var reader = new StringReader(str)) {
					string line;
					while ((line = reader.ReadLine()) != null) {
						var items = line.Split('/');
						HashSet<ulong> list;
						if (Extensions.tryParse (items [1], out list)) {
							categoryChunks.Add (items [0], list);
						}
					}
				}
			}
			// In cure mode, after the lock is released, each category's hashes are checked against
			// the batch the DB client finds, and missing ones are logged and removed. An exception
			// leaves that category unchanged.
			if (cureMode){
				foreach (var kv in categoryChunks) {
					IDictionary<ulong, string> prefixesFound = null;
                    var category = kv.Key;
					var hashes = kv.Value;
					try{
						S3Sample.DBClient.GetChunksBatch(category, out prefixesFound);
						if(prefixesFound != null){
							var notFound = new List<ulong>();
                            foreach(var hash in hashes){
								if(!prefixesFound.ContainsKey(hash)){
									notFound.Add (hash);
								}
							}
							if(notFound.Count > 0){
								Log.Write ("{1}: missed {0} items", notFound.Count, category);
								hashes.ExceptWith (notFound);
							}
						}
					}catch(Exception) {

					}
				}
			}
		}


		/// <summary>
		/// Uploads the chunk map as "project.chunks" in category "project" and disposes the stream
		/// when the write completes; does nothing when there is no map.
		/// </summary>
		internal void WriteRemoteChunks() {
			var m1 = getChunksStream();
			if (m1 != null) {
				S3Sample.BeginWritingAnObject ("project.chunks", m1, "project", null, ar => m1.Dispose(), null, false);
			}
		}

		/// <summary>
		/// Uploads the settings and object custom properties items separately; a missing item is
		/// skipped and each stream is disposed when its write completes.
		/// </summary>
		internal void WriteSettings() {
			DateTime dt;
			var s1 = GetItemStreamCopy(".vzr/settings", out dt, FileType.Settings);
			if (s1 != null) {
				S3Sample.BeginWritingAnObject ("settings", s1, "project", null, ar => s1.Dispose(), null, false);
			}
			var s2 = GetItemStreamCopy (".vzr/objectcustomprops", out dt, FileType.Settings);
			if (s2 != null) {
				S3Sample.BeginWritingAnObject ("objectcustomprops", s2, "project", null, ar => s2.Dispose (), null, false);
			}
		}

		/// <summary>
		/// Replaces the in-memory chunk map only when "project.chunks" exists remotely.
		/// </summary>
		internal void ReadRemoteChunksList () {
			using (var m = new MemoryStream()) {
				if (S3Sample.ReadingAnObject ("project.chunks", m, "project", null, true)) {
					getChunksFromStream (m);
				}
			}
		}

		/// <summary>
		/// Restores only object custom properties, saving them locally with the current time.
		/// </summary>
		internal void ReadSettings () {
			using (var m = new MemoryStream()) {
				if (S3Sample.ReadingAnObject ("objectcustomprops", m, "project", null, true)) {
					saveItem(".vzr/objectcustomprops", m, DateTime.Now, false, FileType.Settings);
				}
			}
		}

		#region ProjectKeeper
		/// <summary>
		/// Revert the specified scene to backup version
		/// </summary>
		/// <param name="progress">Progress.</param>
		internal ResultInfo Revert (BelbevikProgressArgs progress) {
			Result result;
			foreach (var vim in base.Vims) {
				DateTime dt = DateTime.Now;
				var scene = LoadScene(vim, ref dt, progress.Child (0.3F / getNumVims (), "loadscene: " + vim, 1f));

                result = RevertScene(scene, vim, progress.Child(0.7F / getNumVims(), "revertscene: " + vim, 1f));
				if (result != Result.OK) {
					AbortChanges ();
					return new ResultInfo (result);
				}
			}
			FlushAndSave ();
			return ResultInfo.Ok;
		}   
		#endregion

		internal void SyncDate () {
            if (Params != null) {
				DateTime syncDate;
                if (DateTime.TryParse(Params.syncDate, out syncDate)) {
                 }
			}
		}

		/// <summary>
		/// Resolves the user for the bucket; with no user it returns null and res holds the lookup
		/// result.
		/// </summary>
		public override IDisposable CreateClient (out Result res, bool finishS3TaskOnDispose = true) {
			User assignee;
			res = User.GetUser(null, out assignee, false, Params.bucketName);
			if (assignee == null)
				return null;
			return S3Sample.CreateClient (assignee, this, out res, finishS3TaskOnDispose);
		}

		/// <summary>
		/// Same as the three-argument form, discarding the response JSON.
		/// </summary>
		internal static ResultInfo GetHeader (ProjectReference reference, out BelbevikProjectInfo header) {
			JsonData data;
			return GetHeader (reference, out header, out data);
		}

		[Obsolete("GetHeader by projectId has been deprecated in favor of the GetHeader by reference")]
		internal static ResultInfo GetHeader (string projectId, out BelbevikProjectInfo header) {
			JsonData data;
			return GetHeader (new ProjectReference(projectId), out header, out data);
		}

		internal static void ClearProjectInfoCache() {
			lock (getHeaderLock) {
				_currentHeader = null;
				_data = null;
			}
		}

		/// <summary>
		/// Cached entries are reused; otherwise the projectGet request runs and the response is
		/// parsed into a header. Only a fully parsed header is cached for later calls.
		/// </summary>
		internal static ResultInfo GetHeader (ProjectReference reference, out BelbevikProjectInfo header, out JsonData data) {
			var projectId = reference.BucketName;
			data = null;
			// An empty bucket name gets an empty header and ERR without any request.
			if (string.IsNullOrEmpty(projectId)) {
				header = new BelbevikProjectInfo (null, null);
				return new ResultInfo (Result.ERR, "projectId is empty");
			}
			lock (getHeaderLock) {
				if (_currentHeader != null) {
					TimeSpan expTime = _currentHeader.Expired - DateTime.Now;

					// The cache is reused only while more than 100 minutes remain before Expired,
					// for the same user token and bucket. The JSON is handed out as a deep copy
					// made by serializing and reparsing, so callers can't change the cached data.
					if (expTime.TotalMinutes > 100 && vim.UserInfo.CurrentUser != null && _currentHeader.UserToken == vim.UserInfo.CurrentUser.Token
						&& _currentHeader.bucketName == projectId) {
						Log.Write ("reusing projectGet, access = {0}", _currentHeader.accessLevel);
						data = _data == null ? null : LitJson.JsonMapper.ToObject (LitJson.JsonMapper.ToJson (_data));
						header = _currentHeader;
						return ResultInfo.Ok;
					}
				}
				using (var timer = new ralveto.Utils.LogStopwatch ("GetHeader", null)) {
					// The cache is cleared before requesting, so a failed request leaves no stale
					// header behind.
					_currentHeader = null;
					_data = null;
					header = null;

					// Without a signed-in user it returns UNKNOWN_USER and makes no request.
					if (vim.UserInfo.CurrentUser == null) {
						header = new BelbevikProjectInfo (null, null) {
							bucketName = projectId
						};
						header = _currentHeader;
						return new ResultInfo (Result.UNKNOWN_USER);
					}
					Web.RequestParams requestParams = new Web.RequestParams() {
						new[]{Web.PROJECT_ID_TAG}, new[]{projectId}
					};
					int attempts = 0;
					int retries = 3;
					ResultInfo resultInfo;

					// Only timeouts are retried: up to three attempts 500 ms apart, then
					// ERR_TIMEOUT. ERR_NOT_FOUND returns at once. Any other error caches and
					// returns a header with NONE access; except for ERR_ACCESS, the access level
					// is taken from the cached team entry matching the current email, ignoring
					// case.
					while (true) {
						data = Web.Request (Web.Methods.projectGet, out resultInfo, requestParams.Get());
						if (resultInfo.res == Result.OK) {
							break;
						}

						if (resultInfo.res != Result.ERR_TIMEOUT) {
							if (resultInfo.res == Result.ERR_NOT_FOUND) {
								return resultInfo;
							}

							_currentHeader = new BelbevikProjectInfo(null, null) { bucketName = projectId, accessLevel = ProjectAccess.NONE };

							if (resultInfo.res != Result.ERR_NOT_FOUND && resultInfo.res != Result.ERR_ACCESS) {
								var team = MarkerAPI.Cache.TeamLoad(reference);
								if (team != null) {
									foreach (var person in team) {
										if (0 == string.Compare(person.EMail, vim.UserInfo.CurrentUserEMail, true)) {
											_currentHeader.accessLevel = (ProjectAccess) person.AccessLevel;
											break;
										}
									}
								}
							}
							header = _currentHeader;
							return resultInfo;

                        } else {
							++attempts;
							if (attempts >= retries) {
								return new ResultInfo(Result.ERR_TIMEOUT);
							} else {
								Thread.Sleep(500);
							}
						}
					}
					// A deep copy of the response is kept for later reuse.
					_data = LitJson.JsonMapper.ToObject (LitJson.JsonMapper.ToJson (data));
					JsonData jdata = null;
					JsonData jdRev = data ["revision"];
					int revNo = 0;
					long revSize = 0;
					ProjectAccess access = ProjectAccess.NONE;
					string preview = null;
					string smallPreview = null;
					// A response without a revision object is treated as not found.
					if (jdRev != null) {
						jdata = jdRev ["author"];
						revNo = (int)jdRev ["number"];
						revSize = (long)jdRev ["size"];

					} else {
						return new ResultInfo(Result.ERR_NOT_FOUND, "No revision data");
					}
					access = User.readAccessLevel(data, "accessLevel");
					JsonData jdPreview = data ["preview"];
					preview = jdPreview != null ? (string)jdPreview : null;
					jdPreview = data ["smallPreview"];
					smallPreview = jdPreview != null ? (string)jdPreview : null;
					// Optional flags keep their defaults when absent; viewpoint defaults to -1,
					// and memberLicenseId becomes -1 when a member license has no id.
					bool isLocal;
					data.TryGetValue ("isLocal", out isLocal);

					string localStorage = null;
					if (isLocal) {
						data.TryGetValue ("localPath", out localStorage);
					}
					header = new BelbevikProjectInfo (preview, smallPreview) {
						bucketName = data ["id"].ToString (),
						Name = (string)data ["title"],
						accessLevel = access,
						localStorage = localStorage
					};
					data.TryGetValue ("frozen", out header.suspended);
					data.TryGetValue ("archived", out header.archived);
					if (!data.TryGetValue ("viewpoint", out header.viewpoint)) {
						header.viewpoint = -1;
					}
					JsonData memberData, licenseData;
					if (data.TryGetValue ("member", out memberData)) {
						if (memberData.TryGetValue ("license", out licenseData) && 
							(!licenseData.TryGetValue("id", out header.memberLicenseId))) {
							header.memberLicenseId = -1;
						}
					}
					data.TryGetValue ("license_id", out header.license_id);
					int uRole = 0;
					if (data.TryGetValue ("licenseRole", out uRole)) {
						header.license_role = (UserInfo.UserRole)uRole;
					}
					var revInfo = header.revision;
					revInfo.number = (int)jdRev ["number"];
					revInfo.size = (long)jdRev ["size"];
					revInfo.author.fullName = User.GetFullName (jdata);
					revInfo.author.id = (int)jdata ["id"];
					revInfo.description = (string)jdRev ["description"];
					// The description is parsed both as the "*"-prefixed RevisionDesc4 and as
					// plain RevisionDesc; when the plain form fails, its fields are read from the
					// revision JSON instead.
					readParamsFromDesc (revInfo.description, out revInfo.desc4);
					if (!readParamsFromDesc (revInfo.description, out revInfo.desc)) {
						try {
							revInfo.desc.projectVersion = (string)jdRev["project_version"];
							// The old fields are read only for versions before "v4.00". Any missing
							// field throws, and the catch drops the fields that remain.
							if (ralveto.ProjectParams.CompareVersions(revInfo.desc.projectVersion, "v4.00") < 0) {
								JsonData jdSR = jdRev["sceneRevision"];						
								if (jdSR != null){
									revInfo.desc.vimedRevision = (int)jdSR;
								}
								revInfo.desc.camPos = (string)jdRev ["campos"];            
								revInfo.desc.vimedCRC = (int)jdRev ["vimed_crc"];
								revInfo.desc.viewerRevision = (int)jdRev["viewerRevision"];
								revInfo.desc.vimedRevision = (int)jdRev["vimedRevision"];
								revInfo.desc.size = (int)jdRev ["revision_size"];
								JsonData jset = jdRev["skyRevision"];
								if(jset != null){
									revInfo.desc.skyRevision = (int)jset;
								}else{
									revInfo.desc.skyRevision = -1;
								}
								jset = jdRev["watermarkRevision"];
								if(jset != null){
									revInfo.desc.watermarkRevision = (int)jset;
								}else{
									revInfo.desc.watermarkRevision = -1;
								}
								JsonData jsetting = jdRev["settingsRevision"];
								if(jsetting != null){
									revInfo.desc.settingsRevision = (int)jsetting;
								}else{
									revInfo.desc.settingsRevision = -1;
								}
							}
						}catch{
	 
						}
					}
					// The header is cached only after every field above has been parsed.
					revInfo.date = RevisionControl.getDate(jdRev["created"]);
					_currentHeader = header;
					timer.ExtInfo = string.Format("access = {0}", _currentHeader.accessLevel);
					JsonData permData;
					// Permissions start as 36 defaults allowing author and assignee but not other
					// users, then the JSON overrides them.
					if (data.TryGetValue ("permissions", out permData)) {
						var ar = new SPermissions();
						ar.ops = new List<SPermission>(36);
						for(int i = 0; i < 36; i++)
						{
							ar.ops.Add(new SPermission{author = true, assigned = true, user = false});
						}
						ar.email = UserInfo.CurrentUserEMail;
						SMarker.PermissionsFromJson(permData, ar);
						header.Permisions = ar;
					}
				}
			}
			return new ResultInfo (Result.OK);
		}

		/// <summary>
		/// The leading "*" marks the RevisionDesc4 form; readParamsFromDesc drops the first
		/// character before parsing.
		/// </summary>
		static string writeParamsToDesc (RevisionDesc4 desc) {
			return "*" + JsonMapper.ToJson (desc);
		}
		/// <summary>
		/// Any failure, including a null or non-JSON description, gives a default RevisionDesc4 and
		/// false.
		/// </summary>
		internal static bool readParamsFromDesc (string desc, out RevisionDesc4 revDesc) {
			try {
				revDesc = JsonMapper.ToObject<RevisionDesc4>(desc.Substring(1));
			}catch {
				revDesc = new RevisionDesc4();
				return false;
			}
			return true;
		}


		static string writeParamsToDesc(RevisionDesc desc) {
			return JsonMapper.ToJson (desc);
		}
		/// <summary>
		/// Returns false with a default RevisionDesc when the text is not a JSON object or fails to
		/// parse. The sky, watermark and settings revisions become -1 when their keys are absent.
		/// </summary>
		internal static bool readParamsFromDesc (string desc, out RevisionDesc revDesc) {
			try {
				JsonData data = JsonMapper.ToObject(desc);
				if (!data.IsObject) {
					revDesc = new RevisionDesc();
					return false;
				}

				string string_value;
				// Only the presence of these keys is used; the values read here are discarded.
				bool skyAvailable = data.TryGetValue("skyRevision", out string_value);
				bool watermarkAvailable = data.TryGetValue("watermarkRevision" , out string_value);
				bool settingsAvailable = data.TryGetValue("settingsRevision" , out string_value);

				revDesc = JsonMapper.ToObject<RevisionDesc>(desc);

				if(!skyAvailable){
					revDesc.skyRevision = -1;
				}
				if(!watermarkAvailable){
					revDesc.watermarkRevision = -1;
				}
				if(!settingsAvailable){
					revDesc.settingsRevision = -1;
				}

			} catch {
				revDesc = new RevisionDesc ();
				return false;
			}
			return true;
		}

		/// <summary>
		/// The revision size sent is the transferred byte count from the score counter, or 0
		/// without one. The description embeds the full RevisionDesc as JSON, and scene_changed is
		/// "true" when vimedRevision is 0 or more.
		/// </summary>
		internal static Result PutHeader (BelbevikProjectInfo header, User user) {
			Result result;
			ScoreCounter.ScoreInfo scoreInfo = ScoreCounter.GetScoreInfo ();
			header.revision.desc.size = scoreInfo == null ? 0 : scoreInfo.transferredBytes;
			Web.Request (Web.Methods.projectCommit, out result, Web.PROJECT_ID_TAG, header.bucketName,
				"size", header.revision.size.ToString (CultureInfo.InvariantCulture),
				"revizion_size", header.revision.desc.size.ToString (),
				"version", header.revision.desc.projectVersion,
				"description", writeParamsToDesc (header.revision.desc),
				"scene_changed", header.revision.desc.vimedRevision >= 0 ? "true" : "false",
				"campos", header.revision.desc.camPos,
				"vimed_crc", header.revision.desc.vimedCRC.ToString (),
				"viewerRevision", header.revision.desc.viewerRevision.ToString(),
				"vimedRevision", header.revision.desc.vimedRevision.ToString(),
				"skyRevision", header.revision.desc.skyRevision.ToString(),
				"watermarkRevision", header.revision.desc.watermarkRevision.ToString(),
				"settingsRevision" , header.revision.desc.settingsRevision.ToString (),
				"userComment", header.revision.desc.userComment);
			return result;
		}


		/// <summary>
		/// Returns a disposable ProjectLocker for the bucket; Unlock sends the projectUnlock
		/// request directly.
		/// </summary>
		internal static IDisposable Lock(string bucketName) {
			return new ProjectLocker(bucketName);
		}
		internal static Result Unlock(string bucketName) {
			Result result;
			Web.Request(Web.Methods.projectUnlock, out result, Web.PROJECT_ID_TAG, bucketName);
			return result;
		}


		/// <summary>
		/// Only checks that a user is given.
		/// </summary>
		internal ResultInfo GetCheckLimits (User user) {
			if (user == null) {
				return new ResultInfo(Result.NO_USER);
			}
			return ResultInfo.Ok;
		}

		/// <summary>
		/// Asks the server to make the given revision current for this bucket.
		/// </summary>
		internal Result SwitchToRevision (int revision) {
			Result result;
			Web.Request (Web.Methods.projectSwitchToRevision, out result, Web.PROJECT_ID_TAG, Params.bucketName, "number", revision.ToString());
			return result;
		}


		/// <summary>
		/// Atomically decrements the pending compression task count in uploadState after logging
		/// the change.
		/// </summary>
		void compressTaskDone() {
			Log.Write("numCompressTasks {0}->{1}", uploadState.numCompressTasks, uploadState.numCompressTasks - 1);
			Interlocked.Decrement(ref uploadState.numCompressTasks);
		}


		/// <summary>
		/// Deletes every diff branch row, stopping at the first failure with ERR_EXCEPTION;
		/// branches deleted before it stay deleted.
		/// </summary>
		private ResultInfo deleteDiffBranches(SQLiteConnection dbc) {
			var dr = dbc.Table<ralveto.db.ProjectRev>().Where(row=>row.branch_type == ralveto.db.ProjectBranchType.BRANCH_DIFF);
			if (dr != null) {
				foreach (var r in dr) {
					if (!Prj4_deleteBranch (r, true)) {
						return new ResultInfo (Result.ERR_EXCEPTION);
					}
				}
			}

			return new ResultInfo (Result.OK);
		}
	}
}
