/*
 * Keeps a project's zip archive and the misc-file lists in its params in step with misc items
 * (screenshots, tracks, sheets, views) held by a MiscFilesAPI cache, and provides save, read, list
 * and delete operations for those items. UpdateMiscItem walks each category, copies missing or
 * changed item files and previews from cache storage into the zip, and edits that category's
 * string list. It then rewrites the sheets descriptor and the home viewpoint, and writes params
 * once at the end if anything changed. getLocalCopyMiscFiles hands out the list object stored in
 * Params.miscFiles, so every edit callers make to it lands directly in params. Each zip write or
 * delete that succeeds ORs the category's changesFlag into the shared updateFlags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Checksums;

using amazon.lib;

using LitJson;
using vim;

namespace ralveto
{
	public partial class Project : IDisposable, IEnumerable<ProjectEntry>
	{
        /// <summary>
        /// Returns Result.Ok if any item stream was found, any list entry changed, or the
        /// descriptor or home view changed; otherwise NoChanges. itemsList carries current items
        /// with a changed flag, and itemsDeleted the items to drop from both the list and the zip.
        /// </summary>
        internal Result UpdateMiscItem(List<SMiscFileItem> itemsList, List<SMiscFileItem> itemsDeleted, MiscFilesAPI.Cache cache)
        {
            Result result = Result.NoChanges;
            bool changedParams = false;
            List<string> sheetMiscFilesList = new List<string>();

            // Categories run in this fixed order; the Sheets pass also captures its list for the
            // descriptor step after the loop.
            FileType[] fileTypes = new FileType[] { FileType.Screenshot, FileType.Track, FileType.Sheets, FileType.Views };

            foreach (FileType fileType in fileTypes)
            {
                // Stays true when this category has no changed and no deleted item. It is passed
                // as noObjects, so a missing group is not created and the whole category is
                // skipped.
                bool bMiscFilesInit = true;
                foreach (var item in itemsList)
                    if( item.changed && getFileType( item.type ) == fileType )
                    {
                        bMiscFilesInit = false;
                        break;
                    }

                foreach (var item in itemsDeleted)
                    if( getFileType( item.type ) == fileType )
                    {
                        bMiscFilesInit = false;
                        break;
                    }

                // local copy of the project's misc files list for this category
                List<string> miscFilesList = getLocalCopyMiscFiles( ItemsInfo[ (int)fileType ].Dir, bMiscFilesInit );
                // Null only when no group exists for the category and there is nothing to add or
                // remove; if Params.miscFiles itself is null, a group is created anyway.
                if (miscFilesList == null)
                    continue;

                // If the Sheets category is skipped, this stays the fresh empty list, and the
                // no-sheets test below then depends only on cache.sheets.
                if (fileType == FileType.Sheets)
                    sheetMiscFilesList = miscFilesList;

                bool needThumbnail = ItemsInfo[ (int)fileType ].NeedThumbnail;
                // Thumbnail categories handle the preview (true) before the main file (false), so
                // the CRC taken from the preview is ready when the list entry is written after
                // this loop.
                bool[] lstItemSubtype = !needThumbnail ? new bool[] { false } : new bool[] { true, false };
                foreach (var item in itemsList)
                {
                    if (getFileType(item.type) != fileType)
                        continue;
                    // For thumbnail categories the list update is allowed from the start. For
                    // other categories it becomes true only once the main file has actually been
                    // copied.
                    var miscUpdateFlags = needThumbnail;
                    Crc32 crc32 = null;

                    foreach (bool bIsPreview in lstItemSubtype)
                    {
                        var itemGuidInZip = MakeItemPath(fileType, item.Id, bIsPreview);

                        // An entry is copied only when missing from the zip, except views, which
                        // are recopied every time they are marked changed.
                        if (!IsEntryExist(itemGuidInZip) || (fileType == FileType.Views && item.changed) )
                        {
                            // Preview is the subtype for the preview pass; the main pass maps the
                            // category to its own subtype, and an unmatched category keeps
                            // Preview.
                            MiscFilesAPI.ItemSubtype type_ = MiscFilesAPI.ItemSubtype.Preview;
                            if (!bIsPreview)
                                switch (fileType)
                                {
                                    case FileType.Screenshot:
                                        type_ = MiscFilesAPI.ItemSubtype.Image;
                                        break;
                                    case FileType.Track:
                                        type_ = MiscFilesAPI.ItemSubtype.Track;
                                        break;
                                    case FileType.Sheets:
                                        type_ = MiscFilesAPI.ItemSubtype.Sheet;
                                        break;
                                    case FileType.Views:
                                        type_ = MiscFilesAPI.ItemSubtype.View;
                                        break;
                                }

                            string path = cache.getItemFullPath(item, type_);
                            // Without folderStorage the path is read from disk and a missing file
                            // yields null; with folderStorage the entry is opened from there. A
                            // null stream skips the copy without error.
                            using (Stream itemStream = cache.folderStorage == null ? (File.Exists(path) ? File.OpenRead(path) : null) : cache.folderStorage.OpenEntry(path, false))
                            {
                                if (itemStream != null)
                                {
                                    var date = item.created;
                                    if (fileType == FileType.Sheets) {
                                        // Sheet entries are stamped one second after the item's
                                        // creation time; other categories use the creation time as
                                        // is.
                                        date = date.AddSeconds(1);
                                    }

                                    // The category flag is set only when ReplaceFileInZIP reports
                                    // the entry was written.
                                    if (ReplaceFileInZIP(itemGuidInZip, itemStream, date))
                                        updateFlags |= ItemsInfo[(int)fileType].changesFlag;

                                    // The CRC is taken from the preview stream in thumbnail
                                    // categories and from the main stream otherwise; only the
                                    // Sheets branch below uses it.
                                    if (bIsPreview || !needThumbnail)
                                    {
                                        miscUpdateFlags = true;
                                        UpdateCRC(ref crc32, itemStream);
                                    }
                                    // Ok is set whenever a source stream was found, even if the
                                    // zip write itself reported false.
                                    result = Result.Ok;
                                }
                            }
                            // update home view inside item
                            if (fileType == FileType.Views && item.changed && cache.HomeViewPointId == item.Id)
                            {
                                // When the changed view is the cache's home viewpoint, its
                                // viewpoint refreshes the camera params, and a refresh counts as a
                                // params change.
                                if (refreshParamsCamposByViewpoint(item.viewpoint))
                                {
                                    changedParams = true;
                                    if (result == Result.NoChanges)
                                        result = Result.Ok;
                                }
                            }
                        }
                        else if (bIsPreview)
                        {
                            // The preview already exists, so nothing is copied and crc32 stays
                            // null; the list may still be updated from the existing zip entry's
                            // CRC.
                            miscUpdateFlags = true; // is not changed, crc32 is undefined
                        }
                    }

                    // Only changed items touch the list. Screenshots and views are stored as a
                    // MiscFileItem entry; cloud sheets are stored as a name-plus-CRC string for
                    // the preview path.
                    if (item.changed && miscUpdateFlags)
                        if (fileType == FileType.Screenshot || fileType == FileType.Views)
                        {
                            var mi = new MiscFileItem(item);
                            if (ReplaceMiscFileItem(miscFilesList, mi))
                            {
                                changedParams = true;
                                if (result == Result.NoChanges)
                                    result = Result.Ok;
                            }
                        }
                        else if (fileType == FileType.Sheets && item.IsCloudItem(this))
                        {
                            string crcName = MakeItemPath(fileType, item.Id, true);
                            ProjectEntry entry = GetEntry(crcName);
                            if (entry != null || crc32 != null)
                            {
                                // The CRC of the existing zip entry wins; the freshly computed one
                                // is used only when no entry exists. With neither, the item is
                                // left out of the list.
                                long crc = entry != null ? entry.Crc : crc32.Value;
                                if (ReplaceMiscFileItem(miscFilesList, crcName, crc))
                                {
                                    changedParams = true;
                                    if (result == Result.NoChanges)
                                        result = Result.Ok;
                                }
                            }
                        }
                }

                // Removing a deleted item from the list forces Ok. The zip delete below passes
                // removeLocalCopy false because the list is already handled here, and
                // removeFromApi false so MiscFilesAPI is not asked to delete again.
                foreach (var item in itemsDeleted)
                {
                    var mi = new MiscFileItem(item);
                    if (RemoveFromMiscFiles(miscFilesList, mi))
                    {
                        changedParams = true;
                        result = Result.Ok;
                    }

                    if (DeleteItemAndPreview(mi, null, false, false) && result == Result.NoChanges)
                        result = Result.Ok;
                }
            }

            string sheetFilePath = MakePath(FileType.Sheets, SSheet.SHEETS_DESC_FILE);
            // no custom or default sheet, or only the descriptor remains - sheets_desc.json should be deleted
            bool noSheets = sheetMiscFilesList.Count == 0 && (cache.sheets == null || cache.sheets.sheets == null || cache.sheets.sheets.Count == 0);
            // A sheets list holding only the descriptor's own entry also counts as having no
            // sheets, so the descriptor is removed rather than kept alone.
            if (!noSheets && sheetMiscFilesList.Count == 1 && ProjectFile.ExtractName(sheetMiscFilesList[0]) == sheetFilePath)
                noSheets = true;

            ProjectEntry sheetsEntry = GetEntry(sheetFilePath);
            if (noSheets) {
                // removeSheetDescItem reports a change only when the descriptor entry is actually
                // deleted from the zip.
                if (sheetsEntry != null && removeSheetDescItem(sheetMiscFilesList))
                {
                    changedParams = true;
                    result = Result.Ok;
                }
            }
            else if( cache.sheets != null ) { // there are sheets, need to save sheets_desc.json
                // The descriptor is serialized into memory first so its CRC can be compared with
                // the stored entry before anything is written.
                Crc32 sheetsCrc32 = null;

                using (var stream = new MemoryStream())
                {
                    var sheets2 = cache.sheets;
                    vim.SSheets.Serialize(stream, sheets2);
                    UpdateCRC(ref sheetsCrc32, stream);

                    // The list entry for the descriptor is updated only when the sheets are marked
                    // synced; the zip entry below is written regardless of that flag.
                    if (sheets2.synced && ReplaceMiscFileItem(sheetMiscFilesList, sheetFilePath, sheetsCrc32.Value)) {
                        changedParams = true;
                        if (result == Result.NoChanges) {
                            result = Result.Ok;
                        }
                    }
                    
                    // The descriptor is rewritten only when it is absent or its CRC differs, so an
                    // unchanged sheets set causes no zip write.
                    if (sheetsEntry == null || sheetsEntry.Crc != sheetsCrc32.Value) {
                        MiscFilesAPI.Cache.printSheet(sheets2, "save to zip");
                        if (ReplaceFileInZIP(sheetFilePath, stream)) // update in zip only if CRC32 is changed
                        {
                            updateFlags |= ChangesFlags.SHEETS;
                            result = Result.Ok;
                        }
                    }
                }
            }

            // update home view inside params
            if (cache.HomeViewPointId != this.Params.homeViewpointId)
            {
                // A home viewpoint the cache knows is copied into params; an unknown one clears
                // the params id, but only if one was set.
                var viewPoint = cache.Get(cache.HomeViewPointId);
                if (viewPoint != null)
                {
                    this.Params.homeViewpointId = cache.HomeViewPointId;
                    changedParams = true;
                    result = Result.Ok;
                }
                else if (this.Params.homeViewpointId != null)
                {
                    this.Params.homeViewpointId = null;
                    changedParams = true;
                    result = Result.Ok;
                }
            }

            // Params are written once, stamped with the current local time, and only when a list
            // or the home viewpoint changed.
            if (changedParams)
                writeRevisionParamsLocal(DateTime.Now);

            return result;
        }        

        /// <summary>
        /// For sheets and tracks, deletes every thumbnail entry whose main entry is gone, then
        /// empties the category list in params. Returns true if either category had a non-empty
        /// list. updateFlags is not touched here.
        /// </summary>
        public bool DetachMiscFiles()
        {
            bool changed = false;

            FileType[] fileTypes = new FileType[] { FileType.Sheets, FileType.Track }; 

            foreach (var fileType in fileTypes) {
                var miscFiles = getLocalCopyMiscFiles(ItemsInfo[(int)fileType].Dir, true);
                if (miscFiles == null || miscFiles.Count == 0) continue;
                foreach (var nameOrPath in miscFiles)
                {
                    var name = ProjectFile.ExtractName(nameOrPath);
                    if (IsThumbnailName(name) && IsEntryExist(name))
                    {
                        // The thumbnail name is mapped back to its main entry name; the thumbnail
                        // is deleted only when that main entry is absent.
                        var originalName = getEntryNameFromThumb(name, FileType.Unknown);
                        if (!IsEntryExist(originalName))
                            DeleteFileFromZIP(name);
                    }
                }

                // Clearing empties the list stored in Params.miscFiles, because
                // getLocalCopyMiscFiles returns that list itself.
                miscFiles.Clear();
                changed = true;

            }
            return changed;
        }

        /// <summary>
        /// True only when the descriptor entry exists and the sheets group holds the exact
        /// name-plus-CRC string of its current CRC. A list entry with an older CRC therefore counts
        /// as not synced.
        /// </summary>
        public bool IsSheetsSynced()
        {
            var sheetFilePath = MakePath(FileType.Sheets, SSheet.SHEETS_DESC_FILE);
            long crc;
           
            if (!GetEntryCrc(sheetFilePath, out crc))
                return false;

            if (this.Params.miscFiles == null)
                return false;

            // Built the same way removeSheetDescItem builds the descriptor's list entry, so plain
            // string equality is enough below.
            var sheetFileItem = ProjectFile.MakeNameCrc(sheetFilePath, crc);
            var fileType = MakePath(FileType.Sheets, string.Empty);
            
            foreach (var miscFilesGroup in this.Params.miscFiles)
            {
                if (miscFilesGroup.type != fileType)
                    continue;

                if (miscFilesGroup.items == null)
                    continue;
                   
                foreach (var item in miscFilesGroup.items)
                {
                    if (item == sheetFileItem)
                        return true;
                }
                // Only the first group whose type matches is examined.
                break;
            }
            return false;
        }

        /// <summary>
        /// Logs the count and strings of the group whose key is the category path. noObjects is
        /// true, so no group is added unless Params.miscFiles is null.
        /// </summary>
        public void PrintParams(FileType tp) {
           
            var sheetMiscFilesList = getLocalCopyMiscFiles( MakePath( tp, string.Empty ), true );
            
            Log.Write("{0} : found {1} items", tp, sheetMiscFilesList == null ? "null" : sheetMiscFilesList.Count.ToString() );
            if (sheetMiscFilesList != null)
                foreach (var item in sheetMiscFilesList )
                    Log.Write("  {0}", item);
        }

        public void LogSheets()
        {
            // The log scope is timed; every zip entry whose name starts with the sheets path is
            // listed with its CRC.
            using (new Utils.LogStopwatch($"========{this.Name} : LogSheets========"))
            {
                PrintParams(FileType.Sheets);
                Log.Write("entries:");
                foreach (var entry in this) {
                    if (entry.Name.StartsWith(MakePath(FileType.Sheets, string.Empty))) {
                        Log.Write("  {0}:{1}", entry.Name, entry.Crc);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the items list of the group for category cat, which is the object held in
        /// params, not a separate copy. A group matches when its type equals cat, or when its first
        /// item starts with cat. When no group matches, a new one is appended unless noObjects is
        /// true, in which case null is returned. If Params.miscFiles is null, a one-group list is
        /// created whatever noObjects says.
        /// </summary>
        protected List<string> getLocalCopyMiscFiles(string cat, bool noObjects)
        {
            List<string> miscFilesList = null;
            if (Params.miscFiles == null)
            {
                Params.miscFiles = new List<MiscFilesGroup>();
                Params.miscFiles.Add(new MiscFilesGroup(cat));
                Params.miscFiles[0].items = new List<string>();
                miscFilesList = Params.miscFiles[0].items;
            }
            else {
                foreach (var group in Params.miscFiles)
                {
                    // The prefix test also matches a group whose type is empty; such a group is
                    // given cat as its type below, so later lookups match it by type.
                    if (group.type != cat && !(group.items.Count > 0 && group.items[0].StartsWith(cat)))
                            continue;
                    if (string.IsNullOrEmpty(group.type))
                        group.type = cat;
                    miscFilesList = group.items;
                    break;
                }

                if (miscFilesList == null)
                {
                    if (noObjects)
                        return null;
                    miscFilesList = new List<string>();
                    Params.miscFiles.Add(new MiscFilesGroup(cat));
                    Params.miscFiles[Params.miscFiles.Count - 1].items = miscFilesList;
                }
            }
            return miscFilesList;
        }

        /// <summary>
        /// Creates a new zip at ProjectPath holding just this entry when the archive isn't open,
        /// otherwise replaces the entry. Only a successful write sets the category's flag; the
        /// default Unknown type uses the Unknown slot of ItemsInfo.
        /// </summary>
        protected void saveItem(string entryName, Stream stream, DateTime? date, bool disposeStream, FileType fileType = FileType.Unknown)
        {
            bool result;
            if (!IsOpened)
                result = CreateNewZIPWithFile(entryName, ProjectPath, stream, disposeStream, date);
            else
                result = ReplaceFileInZIP(entryName, stream, date, disposeStream);

            if (result)
                updateFlags |= ItemsInfo[(int)fileType].changesFlag;
        }

        /// <summary>
        /// Only rule enforced: a screenshot must come with a thumbnail, otherwise
        /// ArgumentNullException is thrown before anything is saved.
        /// </summary>
        private void CheckParams(string nameOrPath, MemoryStream stream,
            FileType fileType = FileType.Unknown, DateTime? date = null,  // date = null means 'DateTime.Now'
            MemoryStream thumbnail = null, string thumbnailExt = null)
        {
            if (fileType == FileType.Screenshot && thumbnail == null)
                throw new ArgumentNullException("thumbnail", "Missing thumbnail for screenshot");
        }

        /// <summary>
        /// The item id is ItemNewGuidFunc's result when that delegate is set and returns a
        /// non-empty string, else a new Guid. entryName is rewritten to the path built from that
        /// id, so the zip entry uses the id, not the caller's name. The brief JSON is appended to
        /// the category list (created if absent), and PARAMS is flagged when saveEntries is true.
        /// </summary>
        private MiscFileItem addScreenInfo(string nameOrPath, FileType fileType, ref string entryName, 
            DateTime? date = null, // date = null means 'DateTime.Now'
            bool saveEntries = true)
        {
            var guid = default(string);

            if (ItemNewGuidFunc != null)
                guid = ItemNewGuidFunc();

            if (string.IsNullOrEmpty(guid))
                guid = Guid.NewGuid().ToString();

            var mi = new MiscFileItem()
            {
                title = nameOrPath,
                guid = guid.ToString(),
                type = fileType
            };

            entryName = MakeItemPath(fileType, mi.guid);

            var list = getLocalCopyMiscFiles(ItemsInfo[(int)fileType].Dir, false );

            var briefJson = mi.ToBriefJson();
            list.Add(briefJson);

            if (saveEntries)
                updateFlags |= ChangesFlags.PARAMS;

            return mi;
        }

        /// <summary>
        /// Reads the JSON track and returns its duration in milliseconds, taken from the timer
        /// (seconds) of the last cameraStream element. For example, timer 2.3456 gives 2345.6 + 0.5
        /// = 2346.1, which truncates to 2346. firstFrame receives the first element as JSON. The
        /// stream is rewound before and after when seekable. The reader is not disposed, so the
        /// stream is not closed by it. Any parse or lookup error is logged and leaves 0, with
        /// firstFrame set only if it was reached.
        /// </summary>
        public static int tryGetTrackDuration( Stream stream, out string firstFrame ) {
            int durationMS = 0;
            firstFrame = null;
            try {
                if (stream.CanSeek) {
                    stream.Seek(0, SeekOrigin.Begin);
                }
                var r = new System.IO.StreamReader(stream);
                var j = JsonMapper.ToObject(r);
                var cameraStream = j["cameraStream"];
                if (cameraStream.IsArray && cameraStream.Count > 0) {
                    var lastCameraStream = cameraStream[cameraStream.Count - 1];
                    firstFrame = JsonMapper.ToJson(cameraStream[0]);
                    var timer = (double)lastCameraStream["timer"];
                    durationMS = (int)(timer * 1000 + 0.5);
                }
                if (stream.CanSeek) {
                    stream.Seek(0, SeekOrigin.Begin);
                }
            }
            catch (Exception exc) {
                Log.Write(exc.ToString());
            }
            return durationMS;
        }

        /// <summary>
        /// Saves an item and its optional thumbnail into the zip and returns the entry name; for
        /// screenshots and views this name is built from a generated id. Screenshots and views get
        /// a params list entry through addScreenInfo; tracks get an item carrying duration and
        /// first frame. An item is registered with MiscFilesAPI only when this project is the API's
        /// current project, and answer is called only from that registration's callback.
        /// </summary>
        public virtual string SaveItem(string nameOrPath, MemoryStream stream,
            FileType fileType = FileType.Unknown, DateTime? date = null, // date = null means 'DateTime.Now'
            MemoryStream thumbnail = null, string thumbnailExt = null,
            bool disposeStream = false, System.Action<Result, MiscFileItem> answer = null)
        {
            CheckParams(nameOrPath, stream, fileType, date, thumbnail, thumbnailExt);

            var entryName = MakeItemPath(fileType, nameOrPath);

            MiscFileItem item = null; //itemForUploadingToCloud

            if (fileType == FileType.Screenshot || fileType == FileType.Views) {
                // Adds links to zip file params
                // <list type="Screenshot">  ..
                item = addScreenInfo(nameOrPath, fileType, ref entryName);
            }

            // Add link to zip file params
            // <list type="Track">  ..
            if (stream != null) {
                string firstFrame = null;
                int durationMS = 0;
                if (fileType == FileType.Track) {
                    // The duration is read before the stream is saved, since saving may dispose
                    // the stream when disposeStream is true.
                    durationMS = tryGetTrackDuration(stream, out firstFrame);
                    Log.Write("SaveTrack : durationMS: {0}", durationMS);
                    item = new MiscFileItem() {
                        title = nameOrPath,
                        guid = nameOrPath,
                        type = fileType,
                        durationMS = durationMS,
                        firstFrame = firstFrame,
                    };
                }
                // Saving starts from the beginning whatever position writing left the stream at.
                stream.Position = 0;
                saveItem(entryName, stream, date, disposeStream, fileType);
                // add item to api
                if (item != null && 
                    MiscFilesAPI.Instance.CurrentProjectReference() == this.GetProjectReference()) {
                    MiscFilesAPI.Instance.Add(item, (res, it) => {
                        if ( it.type == FileType.Track ) {
                            // After registration the cached copy of a track is marked not changed;
                            // if the cache has no such key, this dereferences null.
                            var mfi = MiscFilesAPI.Instance.getCache().Get(it.Key);
                            mfi.changed = false;
                        }
                        if (answer != null) {
                            answer(res, it);
                        }
                    });
                }
            }
            
            // The thumbnail is saved even when stream is null, using the same date and
            // disposeStream choice as the main entry.
            if (thumbnail != null)
            {
                thumbnail.Position = 0;
                string thumbName = ToThumbnailName(entryName);

                // set thumbnail extension. Thumbnails have to be jpg, so use Path.ChangeExtension only if .tga or .bmp thumbnails are in use
                if (thumbnailExt != null)
                    thumbName = Utils.ChangeExtension(thumbName, thumbnailExt);

                saveItem(thumbName, thumbnail, date, disposeStream, fileType);
            }

            return entryName;
        }

        /// <summary>
        /// Returns true only when MiscFilesAPI has a loaded item of that name whose type is Track;
        /// it changes nothing.
        /// </summary>
        public bool SetTrackDuration( string name, int durationSec ) {
            var mfi = MiscFilesAPI.Instance.GetLoaded( name );
            if (mfi == null || mfi.type != FileType.Track ) {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Extracts the preview entry into memory and rewinds it. IO errors are logged and give
        /// null; other exceptions propagate.
        /// </summary>
        public MemoryStream GetPreviewStream(string name, FileType fileType = FileType.Unknown)
        {
            try
            {
                string entryName = MakeItemPath(fileType, name, true);

                DateTime _;
                var res = ExtractFileToStream(entryName, out _);

                if (res != null)
                    res.Position = 0;

                return res;
            }
            catch (System.IO.IOException exc)
            {
                Log.Write("GetPreviewStream : {0}", exc.Message);
            }

            return null;
        }

        public System.IO.Stream GetItemStream(string name, out DateTime date, FileType fileType = FileType.Unknown, bool bOnlyDate = false)
        {            
            // date is reset first so it has a defined value on every return path, including the
            // logged IO error.
            date = new DateTime();

            try
            {
                var entryName = MakePath(fileType, name); // name will contain only "guid"

                // The stream comes from GetFileStream. When bOnlyDate is true only date is filled
                // and null is returned.
                var stream = GetFileStream(entryName, out date, bOnlyDate);

                if (bOnlyDate)
                    return null;

                if (stream == null)
                    return null;

                // Non-seekable streams are returned wherever they stand.
                if (stream.CanSeek)
                    stream.Position = 0;

                return stream;
            }
            catch (System.IO.IOException exc)
            {
                Log.Write("GetItemStream : {0}", exc.Message);
            }

            return null;
        }

        /// <summary>
        /// Same as GetItemStream, but it returns a memory copy, so the result does not depend on
        /// the archive staying open.
        /// </summary>
        public MemoryStream GetItemStreamCopy(string name, out DateTime date, FileType fileType = FileType.Unknown, bool bOnlyDate = false)
        {
            date = new DateTime();

            try
            {
                var entryName = MakePath(fileType, name); // name will contain only "guid"

                // ExtractFileToStream produces the in-memory copy; as with GetItemStream,
                // bOnlyDate returns null after filling date.
                var stream = ExtractFileToStream(entryName, out date, bOnlyDate);

                if (bOnlyDate)
                    return null;

                if (stream == null)
                    return null;

                stream.Position = 0;

                return stream;
            }
            catch (System.IO.IOException exc)
            {
                Log.Write("GetItemStreamCopy : {0}", exc.Message);
            }

            return null;
        }

        /// <summary>
        /// For thumbnail categories the thumbnail subfolder is listed, so the names returned are
        /// thumbnail file names. Only direct children of that folder count: with directory dir and
        /// thumbnail folder T, the entry dir/T/a.jpg yields a.jpg, while dir/a.jpg and
        /// dir/T/x/b.jpg are skipped.
        /// </summary>
        public List<string> GetFilesList(FileType fileType)
        {
            List<string> files = new List<string>();

            var item = ItemsInfo[(int)fileType];
            var dir = item.Dir;

            if (item.NeedThumbnail)
                dir += '/' + ThumbnailDir;

            foreach (var e in this)
            {
                // skip folders or not proper parent directory
                if (!e.IsFile || Path.GetDirectoryName(e.Name).Replace('\\', '/') != dir)
                    continue;

                files.Add(Path.GetFileName(e.Name));
            }

            return files;
        }

        /// <summary>
        /// Deletes the entry, its preview, and for tracks the matching sound entry, then flags the
        /// category. If this project is current in MiscFilesAPI, the item is also removed there by
        /// title. With removeLocalCopy, its params list entry is dropped as well, plus the sheets
        /// descriptor when no thumbnail names remain in the sheets list. Returns true if anything
        /// in the zip or the list changed.
        /// </summary>
        public bool DeleteItemAndPreview(string nameOrPath, FileType fileType = FileType.Unknown, bool removeLocalCopy = false)
        {
            // Screenshot names are forced to the screenshot extension before the path is built.
            if (fileType == FileType.Screenshot && Path.GetExtension(nameOrPath) != ScreenshotExtension)
                nameOrPath = Utils.ChangeExtension(nameOrPath, ScreenshotExtension);

            // The path is built from the type as passed, before an Unknown type is resolved below.
            string entry_name = MakePath(fileType, nameOrPath);

            if( fileType == FileType.Unknown )
                FindMiscFileType(nameOrPath, ref fileType);

            bool changed = false;

            if (ItemsInfo[(int)fileType].NeedThumbnail)
            {
                String short_name = GetShortName(entry_name, fileType);
                string preview_name = FindPreviewItemName(short_name, fileType);
                // The preview is deleted first, and its result initializes changed.
                if (preview_name != null)
                    changed = DeleteFileFromZIP(preview_name);
            }

            bool res = DeleteFileFromZIP(entry_name);
            if (res)
                changed = true;

            if (fileType == FileType.Track)
            {
                // A track's sound entry shares the track's name under the Sound category.
                var soundName = MakePath(FileType.Sound, nameOrPath);
                bool resSound = DeleteFileFromZIP(soundName);
                if (resSound)
                    changed = true;
            }

            if (changed)
                updateFlags |= ItemsInfo[(int)fileType].changesFlag;

            var itemName = nameOrPath;

            var itm = default(MiscFileItem);
            var isCurrentProject = MiscFilesAPI.Instance.CurrentProjectReference() == this.GetProjectReference();
            if (isCurrentProject)
            {
                // we do not have nameOrPath, but entryName suits them very well
                if (fileType == FileType.Screenshot || fileType == FileType.Views)
                {
                    // MiscFilesAPI is looked up by title, so for screenshots and views the id in
                    // the name is matched against loaded items to recover the title.
                    string guid = GetShortName(nameOrPath, fileType);
                    foreach (MiscFileItem it in MiscFilesAPI.Instance.GetAllLoaded(fileType))
                    {
                        if (it.guid == guid)
                        {
                            itemName = it.title;
                            break;
                        }
                    }
                }

               itm = MiscFilesAPI.Instance.GetLoaded(itemName);
                if (itm != null)
                {
                    // The delete callback only logs; its result does not affect this method's
                    // return value.
                    MiscFilesAPI.Instance.Delete(itm, (res2, it) => {
                        var list = MiscFilesAPI.Instance.GetAllLoaded(fileType);
                        Log.Write("cache : Delete {0} res = {1} remains {2} item(s)", it == null ? nameOrPath : it.title, res2, list.Count);
                    });
                }
                else
                {
                    Log.Write("DeleteItemAndPreview : '{0}' not found in MiscFilesAPI", nameOrPath);
                }
            }

            if (removeLocalCopy)
            {
                var miscFiles = getLocalCopyMiscFiles(ItemsInfo[(int)fileType].Dir, true);
                if (miscFiles != null)
                {
                    if (itm == null) {
                        // When MiscFilesAPI had no item, the info is recovered from params by id
                        // so the list entry can still be removed.
                        getItemInfoByGuid(nameOrPath, fileType, out itm);
                        if (itm == null) {
                            Log.Write("DeleteItemAndPreview.getItemInfoByGuid returns 'null' for '{0}'", nameOrPath);
                        }
                        else {
                            itemName = itm.title;
                        }
                    }

                    if (itm != null)
                    {
                        if (RemoveFromMiscFiles(miscFiles, itm))
                            changed = true;

                        // The descriptor goes only when no thumbnail names are left in the sheets
                        // list, so it is not left behind once every sheet is removed.
                        if (itm.type == FileType.Sheets)
                        {
                            bool hasThumbnails = false;
                            foreach (var nameOrPathItem in miscFiles)
                            {
                                if (IsThumbnailName(nameOrPathItem)) {
                                    hasThumbnails = true;
                                    break;
                                }
                            }
                            if ( !hasThumbnails ) {
                                if (removeSheetDescItem(miscFiles)) {
                                    changed = true;
                                }
                            }
                        }
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// Removes the descriptor's name-plus-CRC string for the entry's current CRC; a string
        /// holding any other CRC stays in the list. Returns true only when the zip entry was
        /// deleted, which also flags SHEETS.
        /// </summary>
        private bool removeSheetDescItem(List<string> miscFiles) {
            var sheetFilePath = MakePath(FileType.Sheets, SSheet.SHEETS_DESC_FILE);
            var sheetsEntry = GetEntry(sheetFilePath);

            if (sheetsEntry != null) {
                miscFiles.Remove(ProjectFile.MakeNameCrc(sheetFilePath, sheetsEntry.Crc));
                if (DeleteFileFromZIP(sheetFilePath)) {
                    updateFlags |= ChangesFlags.SHEETS;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same removal as the name-based overload, but the entry path comes from item.guid and
        /// item.type, so no type lookup is needed. answer is called only when removeFromApi is true
        /// and MiscFilesAPI holds an item with this title; otherwise it is never called.
        /// </summary>
        public bool DeleteItemAndPreview(MiscFileItem item, System.Action<Result> answer = null, bool removeLocalCopy = false, bool removeFromApi = true)
        {
            if (item == null)
            {
                Log.Write("DeleteItemAndPreview: items is null");
                return false;
            }
            
            string nameOrPath = item.guid;
            string entry_name = MakeItemPath(item.type, nameOrPath);

            bool changed = false;

            string preview_name = null;
            // Only categories with thumbnails look for a preview; its delete result initializes
            // changed.
            if (ItemsInfo[(int)item.type].NeedThumbnail)
            {             
                string short_name = GetShortName(entry_name, item.type);               
                preview_name = FindPreviewItemName(short_name, item.type);
                if (preview_name != null)
                    changed = DeleteFileFromZIP(preview_name);
            }

            bool res = DeleteFileFromZIP(entry_name);
            if (res)
                changed = true;

            if (item.type == FileType.Track)
            {
                var soundName = MakePath(FileType.Sound, nameOrPath);
                Log.Write("DeleteItemAndPreview: soundEntryName = {0}", soundName);
                bool resSound = DeleteFileFromZIP(soundName);
                if (resSound) {
                    changed = true;
                }
            }

            if (changed)
                updateFlags |= ItemsInfo[(int)item.type].changesFlag;

            if (removeFromApi == true) {
                // Lookup in MiscFilesAPI is by title, not by id.
                var mi = MiscFilesAPI.Instance.GetLoaded(item.title);
                if (mi != null) {
                    MiscFilesAPI.Instance.Delete(mi, (res2, it) => {
                        var list = MiscFilesAPI.Instance.GetAllLoaded(item.type);
                        Log.Write("cache : Delete {0} res = {1} remains {2} item(s)", it == null ? nameOrPath : it.title, res2, list.Count);
                        if (res2 == Result.Ok) {
                            changed = true;
                        }
                        if (answer != null) {
                            answer(res2);
                        }
                    });
                }
                else {
                    Log.Write("DeleteItemAndPreview : '{0}' not found in MiscFilesAPI", nameOrPath);
                }
            }

            if (removeLocalCopy) {
                var miscFiles = getLocalCopyMiscFiles(ItemsInfo[(int)item.type].Dir, true);
                if (miscFiles != null) {
                    // RemoveFromMiscFiles decides the match; for sheets, the descriptor is then
                    // dropped once no thumbnail names remain.
                    if (RemoveFromMiscFiles(miscFiles, item))
                        changed = true;
                    if (item.type == FileType.Sheets) {
                        bool hasThumbnails = false;
                        foreach (var nameOrPathItem in miscFiles) {
                            if (IsThumbnailName(nameOrPathItem)) {
                                hasThumbnails = true;
                                break;
                            }
                        }
                        if (!hasThumbnails) {
                            if (removeSheetDescItem(miscFiles)) {
                                changed = true;
                            }
                        }
                    }
                }
            }

            return changed;
        }
        
        /// <summary>
        /// True when the preview path for id appears, by name part, in the group keyed by the
        /// category path. Only the first group with that key is searched, and a missing
        /// Params.miscFiles gives false.
        /// </summary>
        public bool ContainsInMiscFiles(FileType type, string id)
        {
            if (Params.miscFiles == null)
                return false;

            string path = MakeItemPath(type, id, true);
            var fileType = MakePath(type, string.Empty);
            foreach (var miscFiles in Params.miscFiles)
            {
                if (miscFiles.type != fileType)
                    continue;
                
                foreach (string s in miscFiles.items)
                    if (ProjectFile.ExtractName(s) == path)
                        return true;
                break;
            }
            return false;
        }

        /// <summary>
        /// Only screenshot and view lists hold JSON entries; each is parsed and the raw string
        /// whose guid matches is returned. Non-JSON strings are skipped, and other types always
        /// give null.
        /// </summary>
        private string FindMiscFiles(List<string> miscFiles, MiscFileItem m)
        {
            if (m.type == FileType.Screenshot || m.type == FileType.Views)
            {
                foreach (var f in miscFiles)
                {
                    if (IsJsonString(f))
                    {
                        var mi = LitJson.JsonMapper.ToObject<MiscFileItem>(f);
                        if (m.guid == mi.guid)
                            return f;
                    }
                }
            }
            return null;
        }
    }
}
