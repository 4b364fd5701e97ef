/*
 * Gives a project a single storage backend in `storage`, either a zip archive or a folder with a
 * ".db" file, and routes entry reads, writes and updates through it. Zip-only operations cast
 * `storage` to ZipStorage and throw NotImplementedException for folder storage. Static path
 * helpers use the `ItemsInfo` table, indexed by `(int)FileType`, to map item types to directories,
 * extensions and thumbnail paths. The misc-item methods turn preview entries into keys grouped by
 * base directory in a `DiffInfo` dictionary. A viewpoint camera can be written into the project
 * params as JSON.
 */
using vim;

using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using System.Xml.Serialization;


using LitJson;
using amazon.lib;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Checksums;
using ICSharpCode.SharpZipLib.Core;
using static vim.MarkerAPI.Cache;
using System.Linq;


namespace ralveto
{
	public partial class Project : IEnumerable<ProjectEntry>
	{
		/// <summary>
		/// CreateNewZIPWithFile reads this right after creating storage to decide whether it can
		/// add the entry.
		/// </summary>
		public bool IsOpened
		{
			get {
				return storage != null;
			}
		}

		public bool IsEntryExist(string entryName)
		{
			if (this.storage == null)
				return false;
			return this.storage.IsEntryExist(entryName);
		}

		/// <summary>
		/// Returns null when no storage is attached; the caller disposes the returned stream.
		/// `date` is set to the current time, not to the entry's own time.
		/// </summary>
		public Stream GetFileStream(string fileName, out DateTime date, bool bOnlyDate = false, long? zcrc=null)
		{
			date = DateTime.Now;

			if (this.storage == null)
				return null;

			return this.storage.OpenEntry(fileName);
		}
		
		/// <summary>
		/// Works only with zip storage; with folder storage or no storage at all it throws.
		/// </summary>
		public bool DeleteFileFromZIP(string del_file)
		{
			var zipstorage = this.storage as ZipStorage;
			if (zipstorage != null)
				return zipstorage.zipManager.DeleteFileFromZIP(del_file);
			throw new NotImplementedException();
		}

		/// <summary>
		/// Closes any open storage, creates a new zip at `destinationZIP` and adds the stream as
		/// `entryName`. An IOException is logged and gives false; other exceptions propagate. The
		/// finally block disposes the stream when `disposeStream` is set, also on failure or early
		/// return.
		/// </summary>
		public bool CreateNewZIPWithFile(string entryName, string destinationZIP, Stream stream, bool disposeStream = true, DateTime? date = null, bool compress=true)
		{
			try
			{
				CreateZIPStorage(destinationZIP, date, compress);
				if (!IsOpened)
					return false;
				Add(stream, entryName);
			}
			catch (IOException e)
			{
				Console.WriteLine("Ex: {0}", e);
				return false;
			}
			finally
			{
				if (disposeStream && stream != null)
					stream.Dispose();
			}

			return true;
		}

		public void CreateZIPStorage(string destinationZIP, DateTime? date = null, bool compress = true)
		{
			// `storage` is cleared before Create runs, so if Create throws, the project is left
			// closed.
			if (this.storage != null)
			{
				this.storage.Close();
				this.storage = null;
			}

			this.storage = ZipStorage.Create(destinationZIP, date, compress);
		}

		public void CreateFolderStorage(string destinationProjectPath)
		{
			if (this.storage != null)
			{
				this.storage.Close();
				this.storage = null;
			}

			// The folder sits beside the project file and takes its name without extension, e.g.
			// "C:/p/site.vpz" gives "C:/p/site".
			var destProjectDir = Path.Combine(Path.GetDirectoryName(destinationProjectPath), Path.GetFileNameWithoutExtension(destinationProjectPath));
			this.storage = FolderStorage.Create(destProjectDir);
			data = new DB(this);
		}

		public void ReOpenStorage()
		{
			OpenStorage(GetProjectReference().FilePath);
		}
		
		/// <summary>
		/// A project counts as a folder project when a file named ".db" exists in the directory
		/// derived as in CreateFolderStorage; otherwise the project file itself is opened as zip
		/// storage. If neither exists, `storage` is left unchanged.
		/// </summary>
		protected void OpenStorage(string ProjectPath, FileAccess access = FileAccess.ReadWrite, bool throwEx = false)
		{
			var projectDir = Path.Combine(Path.GetDirectoryName(ProjectPath), Path.GetFileNameWithoutExtension(ProjectPath));
			var projectDBPath = Path.Combine(projectDir, ".db");
			if (File.Exists(projectDBPath))
			{
				this.storage = FolderStorage.Open(projectDir);
				data = new DB(this);
				
				// Even when the folder exists, a project file whose params version is below
				// "v4.00" switches the project back to zip storage.
				if (File.Exists(ProjectPath))
				{
					var p = Prj4_getProjectParams(null);
					// if old project data version => work with vpz project
					if (ProjectParams.CompareVersions(p.version, "v4.00") < 0)
					{
						// The DB, local params and cached revision come from the folder and are
						// cleared so none of them stays paired with the zip storage.
						data = null;
						this.localParams=null;
						this._currentProjectRev=null;
						this.storage.Close();
						this.storage = ZipStorage.Open(this);
						return;
					}
				}

				// The schema is checked only for writable opens. A failed check leaves the project
				// closed (IsOpened false), while read-only opens keep the folder storage.
				if (access == FileAccess.ReadWrite)
				{
					if (!checkSchemaDB().IsSucceeded)
					{
						this.storage.Close();
						this.storage = null;
						data = null;
					}
				}
			}
			else if (File.Exists(ProjectPath))
			{
				this.storage = ZipStorage.Open(this);
			}
		}
		
		/// <summary>
		/// Copies the whole entry into memory through a 64 KB buffer and rewinds the result to
		/// position 0. The source entry stream is always disposed. Returns null with `date` left at
		/// default when there is no storage or no such entry.
		/// </summary>
		public MemoryStream ExtractFileToStream(string fileName, out DateTime date, bool bOnlyDate = false)
				{
			date = default(DateTime);

			if (this.storage == null)
				return null;

			MemoryStream stream = null;
			var entryStream = this.storage.OpenEntry(fileName);
			try
			{
				if (entryStream == null)
					return null;

				date = DateTime.Now;

				stream = new MemoryStream();

				StreamUtils.Copy(entryStream, stream, new byte[1024 * 64]);
				stream.Position = 0;
			}
			finally
			{
				if (entryStream != null)
					entryStream.Dispose();
			}
			return stream;
		}

		public Stream ExtractFileToChunkedStream(string fileName, out DateTime date, out long zcrc, bool bOnlyDate = false)
		{
			var zipstorage = this.storage as ZipStorage;
			if (zipstorage != null)
				return zipstorage.zipManager.ExtractFileToChunkedStream(fileName, out date, out zcrc, bOnlyDate);
			throw new NotImplementedException();
		}

		public bool GetEntryCrc(string entryName, out long crc)
		{
			var zipstorage = this.storage as ZipStorage;
			if (zipstorage != null)
				return zipstorage.zipManager.GetEntryCrc(entryName, out crc);
			throw new NotImplementedException("GetEntryCrc folder storage");
		}

		public long GetEntrySize(string entryName)
		{
			var zipstorage = this.storage as ZipStorage;
			if (zipstorage != null)
				return zipstorage.zipManager.GetEntrySize(entryName);
			throw new NotImplementedException("GetEntrySize folder storage");
		}

		/// <summary>
		/// Requires attached storage; unlike IsEntryExist, this and the two update methods below do
		/// not check for null.
		/// </summary>
		public ProjectEntry GetEntry(string name)
		{
			return this.storage.GetEntry(name);
		}

		// update project(project.zip) if need
		public void CommitUpdates()
		{
			this.storage.CommitUpdates();
		}

		public void TryBeginUpdate()
		{
			this.storage.TryBeginUpdate();
		}

		/// <summary>
		/// The two Add overloads differ only in the flag passed to ReplaceFileInZIP: true for the
		/// file stream opened here, false for a stream the caller supplies.
		/// </summary>
		public void Add(string srcFilePath, string entryName)
		{
			ReplaceFileInZIP(entryName, File.OpenRead(srcFilePath), null, true);
		}

		public void Add(Stream stream, string entryName, Action<Stream> writeFunc = null)
		{
			ReplaceFileInZIP(entryName, stream, null, false, writeFunc);
		}

		public IEnumerator<ProjectEntry> GetEnumerator()
		{
			return getEnumerator();
		}

		/// <summary>
		/// Enumeration exists only for zip storage, so `foreach` over a project, as in
		/// FindPreviewItemName, throws for folder storage.
		/// </summary>
		IEnumerator<ProjectEntry> getEnumerator() {
			if (this.storage as ZipStorage != null)
				return new ZipEnumerator(this.storage as ZipStorage);
			throw new NotImplementedException("GetEnumerator folder storage");
		}

		public void SetDate(DateTime date)
		{
			this.date = date;
		}

		/// <summary>
		/// Gives null rather than throwing when storage is a folder or absent.
		/// </summary>
		public ZipManager zipManager { get {
			var zipstorage = this.storage as ZipStorage;
			return zipstorage != null ? zipstorage.zipManager : null;
		}}

		/// <summary>
		/// Creates the Crc32 when `crcc` is null, so passing the same reference across calls
		/// accumulates one checksum over several streams. Reads in 4096-byte chunks. Only a
		/// seekable stream with `seekToZero` is rewound before and after; otherwise the stream is
		/// read from its current position and left at its end.
		/// </summary>
		public static void UpdateCRC(ref Crc32 crcc, Stream stream, bool seekToZero = true )
						{
			var buffer = new byte[4096];
			if (seekToZero && stream.CanSeek)
			{
				stream.Position = 0;
			}
			
			if (crcc == null)
				crcc = new Crc32();

			
			int bytesRead;
			while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
			{
				crcc.Update(buffer, 0, bytesRead);
			}
			if (seekToZero && stream.CanSeek)
				{
				stream.Position = 0;
			}
		}

		/// <summary>
		/// Takes the first Unknown-type entry that does not end in ".vim" and whose file name
		/// without extension equals `sceneName`, e.g. "a.png" for scene "a". Returns null when the
		/// list is null or nothing matches.
		/// </summary>
		public string GetScenePreviewName(string sceneName)
		{
			List<string> preview = GetFilesList(FileType.Unknown);
			if (preview == null)
				return null;
			foreach (var eName in preview)
			{
				if (eName.EndsWith(".vim"))
					continue;
				if (Path.GetFileNameWithoutExtension(eName) != sceneName)
					continue;
				return eName;
			}
			return null;
		}

		/// <summary>
		/// Screenshot, Track, Sheet and Viewpoint map to their FileType; any other value gives
		/// Unknown.
		/// </summary>
		public static FileType getFileType(SMiscFileItem.TypeEnum t)
		{
			switch (t)
					{
				case SMiscFileItem.TypeEnum.Screenshot: return FileType.Screenshot;
				case SMiscFileItem.TypeEnum.Track: return FileType.Track;
				case SMiscFileItem.TypeEnum.Sheet: return FileType.Sheets;
				case SMiscFileItem.TypeEnum.Viewpoint: return FileType.Views;
				default: return FileType.Unknown;
			}
		}

		#region ItemInfo
		public static bool IsThumbnailName(string name)
		{
			// Matches ThumbnailDir anywhere in the name, not only as a whole directory.
			return name.IndexOf(Project.ThumbnailDir) >= 0;
		}

		/// <summary>
		/// Puts ThumbnailDir between the directory and the file name, e.g. "d/x.png" gives
		/// "d/&lt;ThumbnailDir&gt;/x.png". Names that already contain it come back unchanged, so
		/// repeated calls are harmless.
		/// </summary>
		public static string ToThumbnailName(string name)
		{
			if (name.IndexOf(Project.ThumbnailDir) >= 0)
				return name;
			return ZipEntry.CleanName(Path.GetDirectoryName(name) + '/' + ThumbnailDir + '/' + Path.GetFileName(name));
		}

		protected string GetShortName(string name, FileType type)
		{
			var str = Path.GetFileName(name);
			// Removes the type's thumbnail extension when the name ends with it; types without one
			// keep the full file name.
			var thumbExt = ItemsInfo[(int)type].thumbExt;
			if (string.IsNullOrEmpty(thumbExt))
				return str;
			if (str.EndsWith(thumbExt))
				str = str.Substring(0, str.Length - thumbExt.Length);
			return str;
		}

		/// <summary>
		/// Removes the first ThumbnailDir and the one character after it, reversing
		/// ToThumbnailName: "d/&lt;ThumbnailDir&gt;/x.png" gives "d/x.png".
		/// </summary>
		protected internal static string FromThumbnailName(string name)
		{
			int pos = name.IndexOf(Project.ThumbnailDir);
			if (pos < 0)
				return name;
			return name.Substring(0, pos) + name.Substring(pos + Project.ThumbnailDir.Length + 1);
		}

		/// <summary>
		/// Drops `key` and one separator only when something remains after them; "tracks/x" with
		/// key "tracks" gives "x", while "tracks/" stays unchanged.
		/// </summary>
		public static string MakeShortName(string str, string key)
		{
			var shortName = Project.FromThumbnailName(str);
			if (shortName.StartsWith(key) && shortName.Length > key.Length + 1)
				shortName = shortName.Substring(key.Length + 1);
			return shortName;
		}

		public static string MakePath(FileType fileType, string nameOrPath)
		{
			var dir = ItemsInfo[(int)fileType].Dir;
			// Unknown-type names are used as given; every other type is placed under its
			// directory.
			var path = fileType == FileType.Unknown ? nameOrPath : Path.Combine(dir, nameOrPath);
			return ZipEntry.CleanName(path);
		}

		public static bool IsNeedThumb(FileType fileType)
		{
			return ItemsInfo[(int)fileType].NeedThumbnail;
		}

		/// <summary>
		/// Adds the preview thumbnail extension or the normal extension only when the name lacks
		/// it. Non-preview sheets go under TILES_FOLDER, and preview paths are routed through
		/// ToThumbnailName.
		/// </summary>
		public static string MakeItemPath(FileType fileType, string nameOrPath, bool preview = false)
		{
			if (preview)
			{
				string thumbExt = ItemsInfo[(int)fileType].thumbExt;
				if (!string.IsNullOrEmpty(thumbExt) && !nameOrPath.EndsWith(thumbExt))
					nameOrPath += thumbExt;
			}
			else
			{
				string ext = ItemsInfo[(int)fileType].Ext;
				if (!string.IsNullOrEmpty(ext) && !nameOrPath.EndsWith(ext))
					nameOrPath += ext;
			}

			var dir = ItemsInfo[(int)fileType].Dir;
			if (fileType == FileType.Sheets && !preview)
				dir = Path.Combine(dir, SSheet.TILES_FOLDER);
			var path = fileType == FileType.Unknown ? nameOrPath : Path.Combine(dir, nameOrPath);

			return preview ? Project.ToThumbnailName(path) : ZipEntry.CleanName(path);
		}

		internal static bool IsMiscEntry(ZipEntry entry)
		{
			if (!entry.IsFile)
				return false;

			string subPath = Path.GetDirectoryName(entry.Name);
			// Checks `ItemsInfo` entries 2 to 7 and needs an exact directory match, so files in
			// subfolders of those directories do not count.
			for (int i = 2; i <= 7; i++)
			{
				if (subPath == ItemsInfo[i].Dir)
					return true;
			}
			return false;
		}

		public static FileType GetTypeFromPath(string path)
		{
			for (int i = 2; i <= 7; i++)
			{
				// Unlike IsMiscEntry, this is a prefix match, and the first matching entry in
				// index order wins.
				if (path.StartsWith(ItemsInfo[i].Dir))
				return ItemsInfo[i].Type;
			}
			return FileType.Unknown;
		}

		protected static FileType FindMiscFileType(string nameOrPath, ref FileType fileType)
		{
			// Takes the first entry marked IsMiscFile whose Dir prefixes the name; if none
			// matches, `fileType` keeps its incoming value.
			foreach (var info in ItemsInfo)
			{
				if (!info.IsMiscFile)
					continue;
				if (!nameOrPath.StartsWith(info.Dir))
					continue;
				fileType = info.Type;
				break;
			}
			return fileType;
		}

		/// <summary>
		/// Returns the type's base directory when the entry counts as a preview, otherwise null.
		/// </summary>
		private static string IsMiscPreviewEntry(ProjectEntry entry)
		{
			if (!entry.IsFile)
				return null;

			var path = Path.GetDirectoryName(entry.Name);

			// Find file type and base folder name
			FileType type = GetTypeFromPath(entry.Name);
			if (type == FileType.Unknown)
				return null;
			
			var dir = ItemsInfo[(int)type].Dir;
			if (type == FileType.Marker || type == FileType.Sound || path.Length > dir.Length)
			{
				// Subfolders whose relative name is a prefix of LocalCopyDir are excluded; sheet
				// previews must sit in a folder ending with ThumbnailDir.
				if (path.Length > dir.Length + 1 && LocalCopyDir.StartsWith(path.Substring(dir.Length + 1)))
					return null;
				if (type == FileType.Sheets && !path.EndsWith(Project.ThumbnailDir))
					return null;
				// The first `dir.Length` characters of the path are the type's base directory, so
				// every preview is grouped under that directory.
				return path.Substring(0, dir.Length);
			}
			
			// In the sheets root, only the sheets description file counts.
			if (type == FileType.Sheets)
			{
				var name = Path.GetFileName(entry.Name);
				if (name == vim.SSheet.SHEETS_DESC_FILE)
					return dir;
			}

			return null;
		}

		public void processNonGuidItem( Dictionary<string, DiffInfo> diffFiles, MiscFileItem item)
		{
			DateTime date;
			var title = item.title;

			// ignoring incoming path from SMiscFileItem item
			var short_title = Path.GetFileName(item.title);

			var vimStream = GetItemStreamCopy(short_title, out date, item.type);
			if (vimStream != null)
			{
				var dir = ItemsInfo[(int)item.type].Dir;
				DiffInfo di = null;
				if (diffFiles.TryGetValue(dir, out di))
				{
					// check is changed?
					foreach(var vim in di.localCopyVims)
					{
						var json = ProjectFile.ExtractName(vim);
						if (json == title)
						{
							List<MiscFileItem> unprocessedItems;
							GetScreenshotsOrTracks(item.type, out unprocessedItems);
							return;
						}
					}
				}
				
				// The preview must be read before DeleteItemAndPreview removes it, so it can be
				// saved again with the item.
				var newItemStream= GetPreviewStream(short_title, item.type);
				
				// delete old
				DeleteItemAndPreview(short_title, item.type);

				// create new
				var sname = SaveItem(short_title, vimStream, item.type, date, newItemStream);

				MiscFileItem screen;
				// The saved name is reduced to its short form so the new key can be resolved; the
				// key is then added under the item's directory, creating its DiffInfo if needed.
				var key = getItemInfoByGuid(GetShortName(sname, item.type), item.type, out screen);

				// add to project
				if (di != null)
				{
					di.projectVims.Add(key);
				}
				else
				{
					diffFiles.Add(dir, new DiffInfo { localCopyVims = new List<string>(), projectVims = new List<string> { key } });
				}
			}
			else
			{
				// delete json from localcopy
				List<MiscFileItem> unprocessedItems;
				GetScreenshotsOrTracks(item.type, out unprocessedItems);

				DeleteItemAndPreview(short_title, item.type);
			}
		}

		// decode 'item guid' { id_json, gif_thumb }
		// return - 'item_key' to reference in projectViewSelected ( projectData.mVims.Add / Replace ) - for LitJson.JsonMapper.ToObject<MiscFileItem>
		public string getItemInfoByGuid(string guid, FileType type, out MiscFileItem screen)
		{
			screen = null;
			var miscDir = ItemsInfo[(int)type].Dir;

			if (type == FileType.Screenshot || type==FileType.Views)
			{
				// get json string
				var shortName = GetShortName(guid, type);
				var list = getLocalCopyMiscFiles(miscDir, true);
				foreach (var json in list)
				{
					if (!IsJsonString(json))
						continue;
					var item = LitJson.JsonMapper.ToObject<MiscFileItem>(json);
					if (shortName.EndsWith(item.guid))
					{
						screen = item;
						screen.type = type;
						return json;
					}
				}
			}
			else if (type == FileType.Sheets)
			{
				var shortName = GetShortName(guid, type);

				DateTime dt;
				var file_stream = GetFileStream(MakePath(type, SSheet.SHEETS_DESC_FILE), out dt);
				try
				{
					if (file_stream != null)
					{
						var sheets = SSheets.Deserialize(file_stream);
						foreach(var ss in sheets.sheets)
						{
							if (ss.id.ToString() == shortName)
							{
								screen = new MiscFileItem()
								{
									guid = shortName,
									type = type,
									title = ss.GetName(),
									previewImageLink = MakeItemPath(type, guid, true)
								};
								return null;
							}
						}
					}
				}
				finally
				{
					// The description stream is disposed even if deserialization throws.
					if (file_stream != null)
						file_stream.Dispose();
				}
			}
			else // markers, tracks, svg, sounds
			{
				screen = new MiscFileItem();
				screen.type = type;
				screen.title = guid;
				screen.guid = guid;
				
				if (type == FileType.Track)
				{
					DateTime date;
					Stream trackStream = GetItemStream(guid, out date, type);
					try
					{
						if (trackStream != null)
							screen.durationMS = tryGetTrackDuration(trackStream, out screen.firstFrame);
					}
					finally
					{
						if (trackStream != null)
							trackStream.Dispose();
					}
					
					// add existing track base on thumbnail
					var projectThumbs = getLocalCopyMiscFiles(ItemsInfo[(int)type].Dir, true);
					if (projectThumbs != null)
					{
						foreach (var png in projectThumbs)
						{
							var shortName = MakeShortName(ProjectFile.ExtractName(png), ItemsInfo[(int)type].Dir);
							if (shortName == guid)
							{
								screen.previewImageLink = ProjectFile.ExtractName(png);
							}
						}
					}
				}
			}
			return null;
		}
		#endregion

		protected static string getEntryNameFromThumb(string thumbName, FileType fileType = FileType.Unknown)
		{
			if (fileType == FileType.Unknown)
				fileType = GetTypeFromPath(thumbName);

			string name;
			// For sheets, ThumbnailDir becomes TILES_FOLDER and every occurrence of IMAGE_EXT is
			// removed; other types only lose the thumbnail folder.
			if (fileType == FileType.Sheets)
			{
				name = thumbName.Replace(Project.ThumbnailDir, SSheet.TILES_FOLDER);
				name = name.Replace(SSheet.IMAGE_EXT, string.Empty);
			}
			else
			{
				name = Project.FromThumbnailName(thumbName);
			}
			return name;
		}

		/// <summary>
		/// Returns false when the name is outside the type's directory. Otherwise it returns true,
		/// and a null `value` adds a placeholder to `unprocessedItems`, which is created on first
		/// use.
		/// </summary>
		private bool getItemInfo(FileType fileType, string name, out string value, ref List<MiscFileItem> unprocessedItems)
		{
			var miscDir = ItemsInfo[(int)fileType].Dir;
			value = null;
			if (!name.StartsWith(miscDir))
				return false;

			var list = getLocalCopyMiscFiles(miscDir, false);

			MiscFileItem unprocessedItem;
			value = getItemInfoByGuid(GetShortName(name, fileType), fileType, out unprocessedItem);
			if (value == null)
			{
				if (unprocessedItems == null)
					unprocessedItems = new List<MiscFileItem>();
				unprocessedItems.Add(new MiscFileItem() {title=name, type=fileType});
			}

			return true;
		}

		/// <summary>
		/// Only entries that IsMiscPreviewEntry accepts are used, and only while the params are not
		/// marked incompleted. On success, a key is added to `projectVims` under the entry's base
		/// directory.
		/// </summary>
		public bool TryAddMiscFile( Dictionary<string, DiffInfo> diffFiles, ProjectEntry entry, bool bSkipMarkers, ref List<MiscFileItem> unprocessedItems)
		{
			var projDir = IsMiscPreviewEntry(entry);
			if (projDir != null && !this.Params.incompleted)
			{
				var thumb = entry.Name;
				
				if (entry.Name.StartsWith(vim.MarkerAPI.Cache.ZipStorage.markers_folder))
					return false;

				// skip marker jsons - read event validStartTime
				var isMrk = Path.GetDirectoryName(thumb)==ItemsInfo[(int)FileType.Marker].Dir;
				if (bSkipMarkers && isMrk)
					return false;

				if (Path.GetDirectoryName(thumb) == ItemsInfo[(int)FileType.Sound].Dir)
					return false;

				// Markers get CRC 0, so their key does not depend on their content.
				var crc = !isMrk ? entry.Crc : 0;

				string prName;
				// Screenshot previews need a matching JSON; when none is found, the entry is
				// skipped and left in `unprocessedItems`.
				if (getItemInfo(FileType.Screenshot, thumb, out prName, ref unprocessedItems))
				{
					if (prName == null)
						return false; // skip if not needed any more
				}
					
				var key = getEntryNameFromThumb(thumb);
				// A missing base entry is only logged; the thumbnail is still added.
				if (!IsEntryExist(key))
					amazon.lib.Log.Write("TryAddMiscFile : skipped thumb '{0}', no corresponding entry exist", thumb);

				// Items with no JSON key are named from the thumbnail path and CRC.
				if (String.IsNullOrEmpty(prName))
				{
					prName = ProjectFile.MakeNameCrc(thumb, crc);
				}
				DiffInfo diffInfo;
				if (diffFiles.TryGetValue(projDir, out diffInfo))
				{
					diffInfo.projectVims.Add(prName);
				}
				else
				{
					diffFiles.Add(projDir, new DiffInfo() { localCopyVims = new List<string>(), projectVims = new List<string> { prName } });
				}

				return true;
			}
			return false;
		}

		protected internal static bool isMarkerType(string item)
		{
			return item.StartsWith(Project.ItemsInfo[(int)FileType.Marker].Dir);
		}

		/// <summary>
		/// Takes the first enumerated entry whose name contains both the short name and
		/// "&lt;Dir&gt;/&lt;ThumbnailDir&gt;". Because matching is by substring, a short name
		/// contained in a longer one can match it.
		/// </summary>
		protected string FindPreviewItemName(string itemShortName, FileType fileType)
		{
			var _key = ItemsInfo[(int)fileType].Dir + '/' + Project.ThumbnailDir;
			foreach (var entry in this)
			{
				if (entry.Name.Contains(itemShortName) && entry.Name.Contains(_key))
						return entry.Name;
			}

			return null;
		}
		
		/// <summary>
		/// Negates only x, e.g. (1, 2, 3) gives (-1, 2, 3); position, forward and up are converted
		/// the same way.
		/// </summary>
		static Vector3 fromViewerVimVector3(vim.Vector3 v)
		{
			return new Vector3(-v.x, v.y, v.z);
		}
		
		/// <summary>
		/// Writes the converted camera as JSON into `Params.campos`. When the viewpoint or its
		/// camera is null, it returns false and the params stay unchanged.
		/// </summary>
		public bool refreshParamsCamposByViewpoint(SViewPoint vp)
		{
			if (vp != null && vp.camera != null)
			{
				ProjectParams.CamLoc obj;
				obj.pos = fromViewerVimVector3(vp.camera.position);
				obj.dir = fromViewerVimVector3(vp.camera.forward);
				obj.up = fromViewerVimVector3(vp.camera.up);
				Params.campos = JsonMapper.ToJson(obj);
				return true;
			}
			return false;
		}
	}
}
