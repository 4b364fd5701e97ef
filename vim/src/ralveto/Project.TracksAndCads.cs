/*
 * Defines the document and content types that a Project uses for tracks, scene descriptions,
 * thumbnails and CAD models, plus helpers for scenes and viewer property databases. Each content
 * class keeps a decoded location object in memory. Its responce getter re-serializes that object
 * into location bytes, and its setter decodes incoming bytes back into it. UpdateLocation edits
 * the in-memory item first and then writes responce.location to the database row identified by
 * content_id. Track restores older revisions by copying their path and body rows into the current
 * project revision. ViewerSceneProps resolves authoring tool ids and relatives through per-scene
 * SQLite databases, reading inside transactions that are always rolled back.
 */
using System;
using System.IO;
using System.Data;
using System.Timers;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using vim;
using amazon.lib;
using System.Security.Cryptography;
using SQLite;
using ralveto;
using ralveto.db;
using System.Linq;

namespace ralveto
{
    public partial class Project : IEnumerable, IEnumerable<ProjectEntry>, IDisposable
    {
        /// <summary>
        /// A document with one TrackContent body; its path content and body content are stored as
        /// separate DocumentContent rows per project revision.
        /// </summary>
        public class Track : Document
        {
            /// <summary>
            /// this(project) runs first, so the body already exists when the document's own
            /// responce is assigned; the body's responce is set separately through body_responce.
            /// </summary>
            public Track (Project project, Responce responce) : this (project)
            {
                this.responce = responce;
            }

            public Track(Project project) : base(project)
            {
                body = new TrackContent(project);
            }

            public TrackContent body { get; private set; }

            public override IContent Body
            {
                get
                {
                    return body;
                }
            }

            /// <summary>
            /// Appends the body's revision id to whatever the base class collects, so the list
            /// covers both the document and its body.
            /// </summary>
            protected override List<int> getContentRevisionIds()
            {
                var res = base.getContentRevisionIds();
                if (Body != null)
                {
                    res.Add(Body.revision_id);
                }
                return res;
            }

            /// <summary>
            /// Asks the project to load the track with the same external_uuid as it was at the
            /// given revision, returning whatever Prj4_GetTrack returns.
            /// </summary>
            public override IDocument SelectRevision(ProjectRev revision)
            {
                return project.Prj4_GetTrack(external_uuid, revision);
            }

            public override bool RestoreRevision(ProjectRev revision)
            {
                // If the base restore fails, no content row has been touched yet and false is
                // returned immediately.
                if (false == base.RestoreRevision(revision))
                {
                    return false;
                }

                // res is captured by the lambda to report missing content separately from a failed
                // transaction; the lambda still returns Ok in that case, but both lookups come
                // before any write, so nothing has changed.
                bool res = true;
                var result = project.try_transaction_commit((dbc) =>
                {
                    // Path content as it was at the target revision; a missing row or null
                    // location means there is nothing to restore.
                    var qResp = project.queryDocumentContent(id, ralveto.db.DocumentContentType.path, revision);
                    if (qResp == null || qResp.location == null)
                    {
                        res = false;
                        return ResultInfo.Ok;
                    }

                    // The body is checked before any write, so a missing body also leaves the path
                    // rows untouched.
                    var qBody = project.queryDocumentContent(id, ralveto.db.DocumentContentType.body, revision);
                    if (qBody == null || qBody.location == null)
                    {
                        res = false;
                        return ResultInfo.Ok;
                    }

                    // Passing null as the revision reads the path row in effect now, which is
                    // compared by content_id against the old one.
                    var qResp_curProj = project.queryDocumentContent(id, DocumentContentType.path, null);
                    // A new content row pointing at the old location is added to the current
                    // project revision only when it differs from the current one. A row of the current
                    // revision (such as a removal's empty path) is replaced, since of two rows in one
                    // revision the query keeps the older.
                    if (qResp_curProj == null || qResp.content_id != qResp_curProj.content_id)
                    {
                        // The delete only touches rows of this document and type in the current
                        // revision, so rows belonging to earlier revisions stay as history.
                        dbc.Execute("DELETE FROM DocumentContent WHERE document_id = ? AND type = ? AND project_revision_id = ?", id, ralveto.db.DocumentContentType.path, project.currentProjectRev.id);
                        // The new row gets a fresh uuid in "N" format, 32 hex digits without
                        // hyphens, and reuses the old location bytes as they are.
                        dbc.Insert(new ralveto.db.DocumentContent()
                        {
                            uuid = Guid.NewGuid().ToString("N"),
                            document_id = id,
                            project_revision_id = project.currentProjectRev.id,
                            type = ralveto.db.DocumentContentType.path,
                            location = qResp.location
                        });
                    }

                    // Body is handled on its own, so when only the path differs, only the path row
                    // is rewritten and the body is left as it is.
                    var qBody_curProj = project.queryDocumentContent(id, ralveto.db.DocumentContentType.body, null);
                    if (qBody_curProj == null || qBody.content_id != qBody_curProj.content_id)
                    {
                        dbc.Execute("DELETE FROM DocumentContent WHERE document_id = ? AND type = ? AND project_revision_id = ?", id, ralveto.db.DocumentContentType.body, project.currentProjectRev.id);
                        dbc.Insert(new ralveto.db.DocumentContent()
                        {
                            uuid = Guid.NewGuid().ToString("N"),
                            document_id = id,
                            project_revision_id = project.currentProjectRev.id,
                            type = ralveto.db.DocumentContentType.body,
                            location = qBody.location
                        });
                    }
                    
                    return ResultInfo.Ok;
                });

                // False if either content row was missing in the target revision or the
                // transaction itself failed.
                res = res && result.IsOk;

                if (res)
                {
                    SelectRevision(revision);
                }

                return res;
            }

            /// <summary>
            /// After synchronization, a track whose current path row is missing or has a null
            /// location is removed from the project's documents cache. The read runs in a
            /// transaction that is rolled back, since nothing is written.
            /// </summary>
            public override void UpdateAfterSynk()
            {
                project.try_transaction_rollback((dbc) =>
                {
                    var qResp = project.queryDocumentContent(id, ralveto.db.DocumentContentType.path, null);
                    if (qResp == null || qResp.location == null)
                    {
                        project.documentsCacheRemove(external_uuid, this, true);
                    }
                    return ResultInfo.Ok;
                });
            }

            /// <summary>
            /// Passes straight through to the body, so reading it re-serializes the body's current
            /// location, duration and first frame.
            /// </summary>
            public Responce body_responce { get { return body.responce; } set { body.responce = value; } }
        }

        /// <summary>
        /// Content for a track, whose location items are indexed by TrackItemsOrder: thumbnail,
        /// track and optionally sound. The duration and first frame are mirrored as properties.
        /// </summary>
        public class TrackContent : Content
        {
            /// <summary>
            /// Stays null until a responce carrying location bytes is assigned; the path and index
            /// methods read location.items and need it to be set first.
            /// </summary>
            private TrackLocation location = null;

            public TrackContent(Project project, Responce responce) : this(project)
            {
                this.responce = responce;

            }

            public TrackContent(Project project) : base(project)
            {
            }

            /// <summary>
            /// Copied into location each time responce is read, overriding the value that was
            /// decoded.
            /// </summary>
            public int DurationMS { get; set; } = 0;

            public string FirstFrame { get; set; } = null;

            /// <summary>
            /// Builds a relative path for a subtype from the single location.file_name. For
            /// example, "a.mp4" gives ".tracks/a.mp4" for Track, ".tracks/.thumbnails/a.mp4" for
            /// Preview and ".sounds/a.mp4" for Sound. Any other subtype gives null.
            /// </summary>
            protected override string commonPath(ContentSubtype subtype)
            {
                var file = "";
                switch (subtype)
                {
                    case ContentSubtype.Preview:
                        file = Path.Combine(".tracks/.thumbnails", location.file_name);
                        break;
                    case ContentSubtype.Track:
                        file = Path.Combine(".tracks", location.file_name);
                        break;
                    case ContentSubtype.Sound:
                        // A location with exactly two items has thumbnail and track only, so there
                        // is no sound path.
                        if (location.items.Count == 2)
                        {
                            return null;
                        }
                        file = Path.Combine(".sounds", location.file_name);
                        break;
                    default:
                        return null;
                }

                return Utils.PathNormalise(file);
            }

            public override int Pathes()
            {
                // Equals the stored item count, so a track without a sound item reports 2.
                return location.items.Count; // preview, track, sound
            }

            protected override ContentSubtype contentSubtypeByIndx(int indx)
            {
                // The index is cast to TrackItemsOrder; any value outside the three known items
                // maps to NumElems, meaning no subtype.
                switch ((TrackItemsOrder)indx)
                {
                    case TrackItemsOrder.Thumbnail:
                        return ContentSubtype.Preview;
                    case TrackItemsOrder.Track:
                        return ContentSubtype.Track;
                    case TrackItemsOrder.Sound:
                        return ContentSubtype.Sound;
                    default:
                        return ContentSubtype.NumElems;
                }
            }

            public override ItemLocation GetLocation(int indx)
            {
                // Checked against the actual item count, so an index past the list gives null
                // instead of throwing.
                if (indx < 0 || indx >= location.items.Count)
                {
                    return null;
                }
                return location.items[indx];
            }

            public override bool UpdateLocation(int indx, ItemLocation location)
            {
                // The range is checked against the enum bounds Thumbnail through Sound, not
                // against the current item count.
                if (indx < (int)TrackItemsOrder.Thumbnail || indx > (int)TrackItemsOrder.Sound)
                {
                    return false;
                }

                // The in-memory item is replaced before the database write and is not put back if
                // the commit fails.
                this.location.items[indx] = location;

                return project.try_transaction_commit(dbc =>
                {
                    // First() requires a DocumentContent row with this content_id to exist.
                    var item = dbc.Table<ralveto.db.DocumentContent>().Where(row => row.id == content_id).First();
                    // Reading responce re-serializes the whole location, so the stored bytes
                    // include the replaced item and the current DurationMS and FirstFrame.
                    item.location = responce.location;
                    dbc.Update(item);
                    return ResultInfo.Ok;

                }).IsOk;
            }

            public override bool IsLocalEquals(byte[] otherLocation)
            {
                TrackLocation other = null;
                // Null bytes are compared as a null location; bytes that fail to decode are logged
                // and reported as not equal.
                if (otherLocation != null)
                {
                    try
                    {
                        other = TrackLocation.Deserialize(otherLocation);
                    }
                    catch (Exception exc) {
                        Log.Write(exc.ToString());
                        return false;
                    }
                }

                return vim.TrackLocation.IsLocalEquals(location, other);
            }

            public override bool IsEmpty(int indx)
            {
                // Only an index outside the item list counts as empty here; an item's file name is
                // not inspected.
                var p = GetLocation(indx);
                if (p == null)
                {
                    return true;
                }
                return false;
            }

            public override Responce responce
            {
                get
                {
                    // Duration and first frame are written into the location before serializing,
                    // so changes made through the properties reach the stored bytes. With no
                    // location, the base responce is returned unchanged.
                    var res = base.responce;
                    if (location != null)
                    {
                        location.durationMS = DurationMS;
                        location.firstFrame = FirstFrame;
                        res.location = TrackLocation.SerializeToBytes(location);
                    }
                    return res;
                }

                set
                {
                    base.responce = value;
                    // A responce without location bytes keeps the previously decoded location
                    // along with its duration and first frame.
                    if (value.location != null)
                    {
                        location = TrackLocation.Deserialize(value.location);

                        DurationMS = location.durationMS;
                        FirstFrame = location.firstFrame;
                    }
                }
            }
        } // class TrackContent

        /// <summary>
        /// Content whose location bytes encode a SceneDescContent; it has no file paths of its own.
        /// </summary>
        public class SceneDesc : Content
        {
            private SceneDescContent data = null;

            public SceneDesc(Project project, Responce responce) : this(project)
            {
                this.responce = responce;
            }

            public SceneDesc(Project project) : base(project)
            {
            }

            public SceneDescContent Data { get { return data; } }

            public override bool IsLocalEquals(byte[] otherLocation)
            {
                // A byte-for-byte comparison of freshly serialized data with the other bytes, so
                // equality depends on serialization giving identical bytes for equal data.
                return Utils.IsEquals(responce.location, otherLocation);
            }

            public override Responce responce
            {
                get
                {
                    var res = base.responce;
                    // With no decoded data, the base responce's bytes are returned as they are.
                    if (data != null)
                    {
                        res.location = SceneDescContent.SerializeToBytes(data);
                    }
                    return res;
                }

                set
                {
                    base.responce = value;
                    if (value.location != null)
                    {
                        // A null location leaves any previously decoded data in place.
                        data = SceneDescContent.Deserialize(value.location);
                    }
                }
            }
        }

        /// <summary>
        /// Content with a single thumbnail item taken from an ItemsLocation.
        /// </summary>
        public class Trumb : Content
        {
            private ItemsLocation location = null;

            public Trumb(Project project, Responce responce) : this(project)
            {
                this.responce = responce;
            }

            public Trumb(Project project) : base(project)
            {
            }

            protected override string commonPath(ContentSubtype subtype)
            {
                var file = "";
                switch (subtype)
                {
                    case ContentSubtype.Preview:
                        // The path is ".thumb/" followed by the thumbnail item's file name,
                        // normalised afterwards.
                        file = ".thumb/" + location.items[(int)ItemsLocation.LocationOrder.Thumbnail].file_name;
                        break;
                    default:
                        return null;
                }

                return Utils.PathNormalise(file);
            }

            protected override ContentSubtype contentSubtypeByIndx(int indx)
            {
                switch ((ItemsLocation.LocationOrder)indx)
                {
                    case ItemsLocation.LocationOrder.Thumbnail:
                        return ContentSubtype.Preview;
                    default:
                        return ContentSubtype.NumElems;
                }
            }

            public override int Pathes()
            {
                // Always one path, whatever the item count of the location is.
                return 1; // preview
            }

            public override ItemLocation GetLocation(int indx)
            {
                // Only index 0 is accepted; any other index gives null.
                if (indx < 0 || indx > 0)
                {
                    return null;
                }
                return location.items[indx];
            }

            public override bool UpdateLocation(int indx, ItemLocation location)
            {
                // Only the Thumbnail index is accepted.
                if (indx < (int)ItemsLocation.LocationOrder.Thumbnail || indx > (int)ItemsLocation.LocationOrder.Thumbnail)
                {
                    return false;
                }

                this.location.items[indx] = location;

                var dbc = project.sqliteConnection;
                // Locking the shared connection serializes this update with other code that locks
                // the same object.
                lock (dbc)
                {
                    // When a transaction is already open, beginning, committing and rolling back
                    // are left to its owner, and this update becomes part of that outer
                    // transaction.
                    bool bInTransaction = project.sqliteConnection.IsInTransaction;

                    try
                    {
                        if (!bInTransaction)
                        {
                            dbc.BeginTransaction();
                        }
                        // Updates the Content table rather than DocumentContent; if no row
                        // matches, First() throws and the catch below handles it.
                        var item = dbc.Table<ralveto.db.Content>().Where(row => row.id == content_id).First();
                        // The responce getter re-serializes the location, which already contains
                        // the replaced thumbnail item.
                        item.location = responce.location;

                        dbc.Update(item);

                        if (!bInTransaction)
                        {
                            dbc.Commit();
                        }
                        return true;

                    }
                    catch (Exception exc)
                    {
                        // Only a transaction begun here is rolled back. Inside an outer
                        // transaction the error is logged and false is returned, leaving the
                        // decision to the outer caller.
                        if (!bInTransaction)
                        {
                            dbc.Rollback();
                        }
                        Log.Write(exc.ToString());
                    }
                }

                // Reached only after an exception; the in-memory item has already been replaced by
                // then.
                return false;
            }

            public override bool IsLocalEquals(byte[] otherLocation)
            {
                ItemsLocation other = null;
                // As with the other content types, null bytes compare as a null location and
                // undecodable bytes are logged and count as not equal.
                if (otherLocation != null)
                {
                    try
                    {
                        other = ItemsLocation.Deserialize(otherLocation);
                    }
                    catch (Exception exc)
                    {
                        Log.Write(exc.ToString());
                        return false;
                    }
                }

                return vim.ItemsLocation.IsLocalEquals(location, other);
            }

            public override Responce responce
            {
                get
                {
                    var res = base.responce;
                    if (location != null)
                    {
                        // The getter serializes the current in-memory location, so edits made by
                        // UpdateLocation appear here.
                        res.location = ItemsLocation.SerializeToBytes(location);
                    }
                    return res;
                }

                set
                {
                    base.responce = value;
                    if (value.location != null)
                    {
                        location = ItemsLocation.Deserialize(value.location);
                    }
                }
            }
        } // class Trumb

        /// <summary>
        /// A CAD document holding three CadContent parts (property, user property and body), a
        /// separately identified link location, and optional import-local information kept in the
        /// ImportLocal table.
        /// </summary>
        public class Cad : Document
        {
            /// <summary>
            /// Content row id of the link, kept apart from the document's own content_id and
            /// substituted when link_responce is read.
            /// </summary>
            private int link_id = 0;
            public Cad (Project project, Responce responce) : this (project)
            {
                this.responce = responce;
            }

            /// <summary>
            /// Constructor order: the contents are created, then the path responce becomes the
            /// document's responce, then the body receives its own responce.
            /// </summary>
            public Cad(Project project, Responce path_responce, Responce body_responce) : this(project, path_responce)
            {
                this.body_responce = body_responce;
            }

            public Cad(Project project) : base(project)
            {
                // All three parts exist from construction, each without a location until a
                // responce is assigned.
                property = new CadContent(project);
                user_property = new CadContent(project);
                body = new CadContent(project);
            }

            public ImportLocalLocation import_local { get; private set; } = null;

            public CadContent property { get; private set; }

            public CadContent user_property { get; private set; }

            public CadContent body { get; private set; }

            public LinkLocation link { get; private set; } = null;

            public override IContent Body
            {
                get
                {
                    return body;
                }
            }

            protected override List<int> getContentRevisionIds()
            {
                // Collects up to three extra revision ids, in the order property, user property,
                // body.
                var res = base.getContentRevisionIds();
                if (property != null)
                {
                    res.Add(property.revision_id);
                }
                if (user_property != null)
                {
                    res.Add(user_property.revision_id);
                }
                if (body != null)
                {
                    res.Add(body.revision_id);
                }
                return res;
            }

            public override IDocument SelectRevision(ProjectRev revision)
            {
                // Revision handling is not provided for CAD documents: selection yields null, and
                // restore reports false without calling the base class.
                return null;
            }

            public override bool RestoreRevision(ProjectRev revision)
            {
                return false;
            }

            public Responce property_responce { get { return property.responce; } set { property.responce = value; } }
            public Responce user_property_responce { get { return user_property.responce; } set { user_property.responce = value; } }
            public Responce body_responce { get { return body.responce; } set { body.responce = value; } }
            public Responce link_responce
            {
                get
                {
                    // Starts from the document's responce, then replaces content_id with link_id
                    // and location with the serialized link, or null when there is no link.
                    Responce res = responce;
                    res.content_id = link_id;

                    if (link != null)
                    {
                        res.location = LinkLocation.SerializeToBytes(link);
                    }
                    else
                    {
                        res.location = null;
                    }
                    return res;
                }

                set
                {
                    // A responce without location bytes keeps the previous link, but its
                    // content_id is still taken as the link id.
                    if (value.location != null)
                    {
                        link = LinkLocation.Deserialize(value.location);
                    }
                    link_id = value.content_id;
                }
            }

            /// <summary>
            /// True when every non-empty body path that is missing on local disk has the bit with
            /// value 2 set in its cloud_flags. Example: three paths where the first is empty, the
            /// second exists locally and the third is missing with cloud_flags 3 gives true; with
            /// cloud_flags 1 it gives false. A null body gives false.
            /// </summary>
            public bool IsCloudExist()
            {
                bool res = true;

                if (body != null)
                {
                    for (int i = 0, e = body.Pathes(); i < e; ++i)
                    {
                        // Empty entries and files already on disk are skipped, so only missing
                        // files need the flag.
                        if (!body.IsEmpty(i) && !body.IsLocalExistByIndex(i))
                        {
                            var l = body.GetLocation(i);
                            if ((l.cloud_flags & 2) == 0)
                            {
                                res = false;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    res = false;
                }

                return res;
            }

            public override bool Remove()
            {
                bool bRes = base.Remove();

                // The ImportLocal row is deleted only after the base removal succeeds and only
                // when import information is loaded in memory.
                if (bRes && import_local != null)
                {
                    // The commit result is not checked; the return value reflects the base removal
                    // alone.
                    project.try_transaction_commit(dbc =>
                    {
                        var r = dbc.Table<ralveto.db.ImportLocal>().Where(row => row.document_id == id).FirstOrDefault();
                        if (r != null)
                        {
                            dbc.Delete(r);
                        }
                        return ResultInfo.Ok;
                    });
                }

                 return bRes;
            }

            /// <summary>
            /// Removes the document but leaves any ImportLocal row in place.
            /// </summary>
            public bool RemoveWithoutImport()
            {
                return base.Remove();
            }

            public bool IsLocalImported(string cad_file_path)
            {
                if (import_local == null)
                {
                    return false;
                }
                // Compares paths with invariant culture, ignoring case, so "C:\A.dwg" and
                // "c:\a.DWG" match; without import information the answer is false.
                return string.Compare(cad_file_path, import_local.cad_file_path, StringComparison.InvariantCultureIgnoreCase) == 0;
            }

            /// <summary>
            /// Inserts or updates the ImportLocal row keyed by document_id on the given connection;
            /// the caller owns the transaction, as ImportLocalUpdate does. If several rows match,
            /// FirstOrDefault picks one.
            /// </summary>
            internal static void importLocalUpdate(SQLiteConnection dbc, int doc_id, ImportLocalLocation importLocalLocation)
            {
                ralveto.db.ImportLocal r = dbc.Table<ralveto.db.ImportLocal>().Where(row => row.document_id == doc_id).FirstOrDefault();
                if (r != null){
                    r.location = ImportLocalLocation.SerializeToBytes(importLocalLocation);
                    dbc.Update(r);
                } else{
                    r = new ralveto.db.ImportLocal();
                    r.document_id = doc_id;
                    r.location = ImportLocalLocation.SerializeToBytes(importLocalLocation);
                    dbc.Insert(r);
                }
            }

            public bool ImportLocalUpdate(ImportLocalLocation importLocalLocation, bool update_db = true)
            {
                if (update_db)
                {
                    // A null value is refused before the in-memory field changes, so the stored
                    // record stays as it was.
                    if (importLocalLocation == null)
                    {
                        return false;
                    }

                    // The field is set before the write and is not reverted if the transaction
                    // fails.
                    import_local = importLocalLocation;

                    var result = project.try_transaction_commit((dbc) =>
                    {
                        importLocalUpdate(dbc, id, importLocalLocation);
                        return ResultInfo.Ok;
                    });
                    return result.IsOk;
                }
                else
                {
                    // The memory-only path accepts null and then clears the import information
                    // without touching the database.
                    import_local = importLocalLocation;
                    return true;
                }
            }
        } // class Cad

        /// <summary>
        /// CAD content whose location is a VimedsLocation list of items; local, full and cloud
        /// paths are all derived from an item's file_name.
        /// </summary>
        public class CadContent : Content
        {
            private VimedsLocation location = null;

            public CadContent(Project project, Responce responce) : this(project)
            {
                this.responce = responce;
            }

            public CadContent(Project project) : base(project)
            {
            }

            public override string LocalPathByIndex(int indx, string branchFolder = null)
            {
                // An index out of range gives null, and the base path helpers then receive that
                // null.
                var fileLocation = GetLocation(indx);
                if (fileLocation == null)
                {
                    return null;
                }
                return localPath(fileLocation.file_name, branchFolder);
            }

            public override string FullLocalPathByIndex(int indx, string branchFolder = null)
            {
                // Local, full, existence and stream lookups are chained, each building on
                // LocalPathByIndex with the same branch folder.
                return fullLocalPath(LocalPathByIndex(indx, branchFolder));
            }

            public override bool IsLocalExistByIndex(int indx, string branchFolder = null)
            {
                return isLocalExist(FullLocalPathByIndex(indx, branchFolder));
            }

            public override Stream GetStreamByIndex(int indx, string branchFolder = null)
            {
                return getStream(FullLocalPathByIndex(indx, branchFolder));
            }

            public override string CloudPathByIndex(int indx)
            {
                // Passes string.Empty instead of the null default as the branch folder when
                // building the cloud path.
                return LocalPathByIndex(indx, string.Empty);
            }

            public override int Pathes()
            {
                // Returns 0 when no location is decoded, so every index counts as out of range and
                // GetLocation returns null.
                return location != null ? location.list.Count : 0;
            }

            public override ItemLocation GetLocation(int indx)
            {
                var n = Pathes();
                if (indx < 0 || indx >= n)
                {
                    return null;
                }
                return location.list[indx];
            }

            public override bool IsEmpty(int indx)
            {
                // Empty when the index is out of range or the item's file name is null or "".
                var p = GetLocation(indx);
                if (p == null)
                {
                    return true;
                }
                return string.IsNullOrEmpty(p.file_name);
            }

            public override bool UpdateLocation(int indx, ItemLocation location)
            {
                // The bound is the live list count, unlike TrackContent, which checks enum limits.
                var n = Pathes();
                if (indx < 0 || indx >= n)
                {
                    return false;
                }

                // The old file name is kept only for the log lines below.
                var old_file_name = this.location.list[indx].file_name;
                this.location.list[indx] = location;

                // The responce getter re-serializes the whole list, including the new item, into
                // the DocumentContent row.
                var res = project.try_transaction_commit((dbc) =>
                {
                    var item = dbc.Table<ralveto.db.DocumentContent>().Where(row => row.id == content_id).First();
                    item.location = responce.location;

                    dbc.Update(item);
                    return ResultInfo.Ok;
                });

                Log.Write($"CadContent : UpdateLocation '{old_file_name}'");
                Log.Write($"                            '{location.file_name}' [{res}]");


                // Success means the transaction result's code equals Result.Ok; the in-memory list
                // keeps the new item either way.
                return res.res == Result.Ok;
            }

            public override bool IsLocalEquals(byte[] otherLocation)
            {
                VimedsLocation other = null;
                if (otherLocation != null)
                {
                    try
                    {
                        other = VimedsLocation.Deserialize(otherLocation);
                    }
                    catch (Exception exc)
                    {
                        Log.Write(exc.ToString());
                        return false;
                    }
                }

                return vim.VimedsLocation.IsLocalEquals(location, other);
            }

            public override Responce responce
            {
                get
                {
                    var res = base.responce;
                    if (location != null)
                    {
                        res.location = VimedsLocation.SerializeToBytes(location);
                    }
                    return res;
                }

                set
                {
                    base.responce = value;
                    if (value.location != null)
                    {
                        location = VimedsLocation.Deserialize(value.location);
                    }
                }
            }
        } // class CadContent

        public partial class Scene
        {
            Project prj;

            public Scene (Project prj)
            {
                this.prj = prj;
            }

            string _dbPath;

            /// <summary>
            /// When the scene has no own path, this reads refScene's private field rather than its
            /// property, so the fallback goes exactly one level.
            /// </summary>
            public string dbPath { get { return _dbPath == null ? refScene._dbPath : _dbPath; } private set { _dbPath = value; } } // db file path

            SQLiteConnection _dbProps;

            /// <summary>
            /// Follows the same one-level fallback to refScene's own connection.
            /// </summary>
            public SQLiteConnection dbProps { get { return _dbProps == null ? refScene._dbProps : _dbProps; } } // db for properties for each scene

            public void ResetProps()
            {
                // Only drops this scene's reference without disposing it; dbProps then falls back
                // to refScene's connection.
                _dbProps = null;
            }

            public string sceneId; // vimex unique ID

            public string path; // normalized scene path

            public vim.VimedTreeNode node; // structure of scene objects

            public Scene refScene; // if reference different sceneId the it is not null

            public static string CytatecName = @"test.cytatec";

            public bool IsEqual(string sceneId, vim.Transform_d trans)
            {
                // Requires node to be set, since its transform is compared with transformsEqual.
                return this.sceneId == sceneId && vim.Transform_d.transformsEqual(node.transform, trans);
            }
        }

        public partial class ViewerSceneProps : IDisposable
        {
            /// <summary>
            /// The shape of a user property row: a Guid, a group, a key and a value.
            /// </summary>
            private class UserPropertyKeysValues
            {
                public string Guid { get; set; }
                public string Group { get; set; }
                public string Key { get; set; }
                public string Value { get; set; }
            }

            /// <summary>
            /// Pairs an open property database with its cached user property rows.
            /// </summary>
            private class DBData
            {
                public SQLiteConnection db;
                public List<UserPropertyKeysValues> userProps;

                public List<UserPropertyKeysValues> GetUserProps(string famName)
                {
                    // Returns the rows whose Guid equals famName, or an empty list when none
                    // match; userProps must already be loaded.
                    return userProps.FindAll((UserPropertyKeysValues e) => { return e.Guid == famName; } );
                }
            }

            #region Get Relatives by obj's authoring_tool_id
            public List<long> GetRelatives(string authoring_tool_id)
            {
                // A null or empty id gives null without opening any database.
                if (string.IsNullOrEmpty(authoring_tool_id))
                {
                    return null;
                }

                List<long> res = null;

                // cause every db's scene contains links to other dbs
                var num_dbs = content.Pathes() / 2;
                // Two content paths per database, so 6 paths give database indices 0 to 2; an odd
                // count rounds down.
                for (var indx = 0; indx < num_dbs; ++indx)
                {
                    var db = getDB(indx);
                    if (db == null)
                    {
                        continue;
                    }

                    // The first database that returns a non-null result wins, and later databases
                    // are not queried.
                    res = getRelatives(db, authoring_tool_id);
                    if (res != null)
                    {
                        break;
                    }
                }

                return res;
            }

            private class Resp
            {
                public string value { get; set; }
            }

            /// <summary>
            /// Resolves an authoring tool id for a collider. It starts from the node with the
            /// collider's evvirel_id and walks up through parents, at most 10 steps, until it finds
            /// an id that occurs in exactly one row. The out parameter receives the evvirel_id of
            /// the node where the walk stopped.
            /// </summary>
            private string getAuthoringToolId(ObjectColliderDef obj, out long _evvirel_id)
            {
                _evvirel_id = 0;
                if (obj == null)
                {
                    return null;
                }

                var evvirel_id = obj.evvirel_id;
                var authoring_tool_id = obj.authoring_tool_id;

                // With no property database, or no matching row, the collider's own evvirel_id
                // and authoring_tool_id are returned unchanged.
                var db = getDB(obj);
                if (db != null)
                {
                    try
                    {
                        // Reads are grouped in a transaction that the finally block always rolls
                        // back, so nothing persists.
                        db.db.BeginTransaction();

                        var node = db.db.Table<ObjectsInSceneHierarchy>().Where((row) => row.EvvirelId == evvirel_id).FirstOrDefault();

                        if (node != null)
                        {
                            // cause 'Renamed' scene has the same EvvirelId but different AuthoringToolId
                            const int nMax = 10;
                            for (var i = 0; i < nMax; ++i)
                            {
                                // Both ids are taken from the same node so they stay paired. The
                                // caller looks up relatives by this EvvirelId, which may belong
                                // to an ancestor rather than to obj.
                                evvirel_id = node.EvvirelId;
                                authoring_tool_id = node.AuthoringToolId;
                                // check uniq
                                if (!string.IsNullOrEmpty(authoring_tool_id))
                                {
                                    // Counts rows sharing this id. For example, if a node's id is
                                    // shared by 2 rows and its parent's id by 1, the parent's ids
                                    // are returned.
                                    var num = db.db.Table<ralveto.db.ObjectsInSceneHierarchy>().Where((row) => row.AuthoringToolId == authoring_tool_id).Count();
                                    if (num == 1)
                                    {
                                        break;
                                    }
                                }

                                var parent_id = node.ParentObject;
                                // Moves to the parent row; a missing parent ends the walk with the
                                // last node's ids, even if they are empty or not unique.
                                node = db.db.Table<ralveto.db.ObjectsInSceneHierarchy>().Where((row) => row.EvvirelId == parent_id).FirstOrDefault();
                                if (node == null)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    finally
                    {
                        db.db.Rollback();
                    }
                }

                // After 10 steps without a unique id, the ids of the tenth node are returned.
                _evvirel_id = evvirel_id;

                return authoring_tool_id;
            }

            public string GetAuthoringToolId(ObjectColliderDef obj)
            {
                // The evvirel_id found by the walk is discarded; only the authoring tool id is
                // returned.
                return getAuthoringToolId(obj, out var _evvirel_id);
            }

            public List<long> GetRelatives(ObjectColliderDef obj, out string authoring_tool_id)
            {
                authoring_tool_id = null;
                if (obj == null)
                {
                    return null;
                }

                // The walk may stop at an ancestor, and relatives are then looked up by that
                // ancestor's evvirel_id, not the collider's.
                var authoring_tool_id2 = getAuthoringToolId(obj, out long evvirel_id2);
                authoring_tool_id = authoring_tool_id2;

                if (!string.IsNullOrEmpty(authoring_tool_id))
                {
                    // The database is looked up again for the same object, as in the resolver
                    // above.
                    var db = getDB(obj);
                    if (db != null)
                    {
                        try
                        {
                            // A read-only transaction that is rolled back even when the helper
                            // returns normally.
                            db.db.BeginTransaction();

                            // minDepth starts at 0 and is passed by reference; its final value is
                            // not used here.
                            var minDepth = 0;
                            return getRelatives(db, evvirel_id2, ref minDepth);
                        }
                        finally
                        {
                            db.db.Rollback();
                        }
                    }
                }

                // Fallback when no usable authoring id or database exists: a single-element list
                // holding only the object's own evvirel_id. It is never null for a non-null obj.
                return new List<long>(1) { obj.evvirel_id };
            }
            #endregion

            #region Dispose-related

            /// <summary>
            /// Releases the cached property connections, then suppresses finalization because
            /// nothing is left to clean up.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            // The bulk of the clean-up code is implemented in Dispose(bool)
            protected virtual void Dispose(bool disposing)
            {
                // Repeated calls return at once, so each connection is disposed only once.
                if (_disposed)
                {
                    return;
                }

                if (disposing)
                {
                    if (dbPropsConnections != null)
                    {
                        // cleanup managed resources
                        foreach (var db in dbPropsConnections)
                        {
                            // Disposes every cached connection; the collection itself is not
                            // cleared.
                            db.Value.db.Dispose();
                        }
                    }
                    // The disposed flag is set only on the disposing path; a call with false
                    // neither releases connections nor marks the object.
                    _disposed = true;
                }
            }

            // Let us call this method from the derived class or from even
            // from inside our Dispose() method whenever an object is
            // encountered in the disposed state
            protected void ThrowIfDisposed()
            {
                // Throws ObjectDisposedException carrying the runtime type's full name once
                // Dispose has completed.
                if (this._disposed)
                {
                    throw new ObjectDisposedException(this.GetType().FullName);
                }
            }
            #endregion
        }
    }

}
