/*
 * Extends Project with the viewpoint document, an enumerator over the vim entries of a zip
 * archive, and revision branching and merging. A ViewPoint keeps its path content in responce and
 * its body as a deserialized SViewPoint. body_responce reserializes that object on every read, so
 * comparing its bytes with body_location_origin shows whether the body was edited. SaveChanges,
 * IsChanged and UpdateAfterSynk all rely on that comparison before they write, report or refresh
 * and notify the documents cache. Branch inserts a new ProjectRev, and Prj4_mergeToParent moves
 * the main revision's number up to the last revision's.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;

using SQLite;

using amazon.lib;
using vim;
using ralveto.db;

namespace ralveto
{

    public partial class Project : IEnumerable<ProjectEntry>, IDisposable
    {
        public partial class Sheet : DocumentPart{
            public enum BodyTypeEnum : int
            {
                UNKNOWN = 0,
                Tiles = 1,
                PDF = 2,
                DWF = 3,
                Scan = 5,	// 4 is the sub type of a sheet description (DocumentContentSubType.sheet_desc)
                // names the viewer uses for the tiled (older) sheets
                Legacy = Tiles,
                /// <summary>
                /// Legacy and svg share the value 1 with Tiles, so parsing either name yields the
                /// same value as Tiles.
                /// </summary>
                svg = Tiles,
            }
        }
        public class ViewPoint : DocumentPart
        {
            public ViewPoint(Project project, Responce responce) :
                this(project)
            {
                this.responce = responce;
            }

            public ViewPoint(Project project) :
                base(project)
            {
            }

            /// <summary>
            /// Path supplies the revision, content id and location of responce. Body goes through
            /// the body_responce setter, so sViewPoint is deserialized and its bytes are recorded
            /// as the unedited baseline.
            /// </summary>
            public ViewPoint(Project project, db.Document doc, DocumentContent path, DocumentContent body) : this(project)
            {
                responce = new Responce { id = doc.id, uuid = doc.uuid, external_uuid = doc.external_uuid, created_project_revision_id = doc.created_project_revision_id,
                    document_type = doc.type, project_revision_id = path.project_revision_id, content_id = path.id, location = path.location };
                body_responce = new Responce { id = doc.id, project_revision_id = body.project_revision_id, content_id = body.id, location = body.location };
            }
            /// <summary>
            /// A viewpoint that is not a document part is reported read-only.
            /// </summary>
            public bool IsReadOnly{get{ return !IsPart;}}
            public int content_id{get;protected set;}
            public vim.SViewPoint sViewPoint{get;set;}
            /// <summary>
            /// Body bytes as last loaded or saved, and null until a body with a location is
            /// assigned. They are compared with the freshly serialized sViewPoint to detect edits.
            /// </summary>
            private byte[] body_location_origin{get;set;}
            private int body_revision_id;
            public Transform_d transform{get;private set;}
            /// <summary>
            /// Recomputes transform from a link location and the viewpoint's owning source id. Any
            /// deserialization or traversal exception is logged rather than thrown, and the
            /// identity transform is used instead.
            /// </summary>
            public void setLink(Responce res)
            {
                transform = null;
                if (res != null && res.location != null && sViewPoint != null)
                {
                    try
                    {
                        LinkLocation lr = LinkLocation.Deserialize(res.location);
                        transform = traverseVimeds(lr.root, sViewPoint.owningSourceId);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                    }
                } 
                // This fallback is also taken when res, its location or sViewPoint is null, so
                // transform is never left null.
                if (transform == null)
                    transform = new Transform_d
                    {
                        BasisX = new Vector3d { x = 1, y = 0, z = 0 },
                        BasisY = new Vector3d { x = 0, y = 1, z = 0 },
                        BasisZ = new Vector3d { x = 0, y = 0, z = 1 },
                        Orig = new Vector3d { x = 0, y = 0, z = 0 }
                    };
            }
            public override bool SaveChanges()
            {
                var changed = DocumentChange.Field.None;
                // While the current revision is the main one, nothing is written and false is
                // returned.
                if (project.Prj4_currentProjectRevIsMain())
                    return false;
                var res = project.try_transaction_commit((dbc) =>
                {
                    // Base fields are saved first in the same transaction; returning SQLError
                    // aborts the body write as well.
                    if (base.IsChanged() && !base.SaveChanges())
                        return new ResultInfo(Result.SQLError, null, null);
                    var body = body_responce;
                    if (!Utils.IsEquals(body_location_origin, body.location))
                    {
                        bool ok = false;
                        // Parts write their content through the part content path, whole documents
                        // through the document content path.
                        if (IsPart)
                            ok = saveChangesDocumentPartContent(DocumentContentType.body, body);
                        else
                            ok = saveChangesDocumentContent(DocumentContentType.body, body);
                        if (ok)
                        {
                            // Moving the baseline to the saved bytes makes IsChanged false until
                            // sViewPoint is edited again.
                            body_location_origin = body.location;
                            body_revision_id = project.currentProjectRev.id;
                            changed = DocumentChange.Field.Body;
                        }
                        else
                            return new ResultInfo(Result.SQLError, null, null);
                    }
                    return ResultInfo.Ok;
                });
                // The cache is told only after the transaction lambda has finished, and only when
                // the body was actually written.
                if (changed != DocumentChange.Field.None)
                {
                    project.documentsCacheChange(UUID, this, changed, true);
                }
                return res.IsOk;
            }
            public override bool IsChanged() {
                if (base.IsChanged())
                    return true;
                var body = body_responce;
                // Reading body_responce serializes the current sViewPoint, so in-memory edits
                // count as changes even though no field was set.
                return !Utils.IsEquals(body_location_origin, body.location);
            }
            protected override List<int> getContentRevisionIds()
            {
                List<int> vals = base.getContentRevisionIds();
                // The body's revision counts only once a body has been loaded or saved.
                if (body_location_origin != null)
                    vals.Add(body_revision_id);
                return vals;
            }
            /// <summary>
            /// Viewpoints offer no revision selection or restore; callers get null here and false
            /// below.
            /// </summary>
            public override IDocument SelectRevision(ProjectRev revision)
            {
                return null;
            }
            public override bool RestoreRevision(ProjectRev revision)
            {
                return false;
            }
            public override void UpdateAfterSynk()
            {
                // Rereads path and body after a sync inside a rolled-back transaction, so nothing
                // is written back.
                project.try_transaction_rollback((dbc) =>
                {
                    Responce res;
                    if(IsPart)
                        res = project.queryDocumentPartContent(part_id, DocumentContentType.path);
                    else
                        res = project.queryDocumentContent(id, DocumentContentType.path);
                    // A missing path means the document is gone, so it is dropped from the cache
                    // and the body is not queried.
                    if (res == null || res.location == null) 
                    {
                        project.documentsCacheRemove(external_uuid, this, true);
                        return ResultInfo.Ok;
                    }
                    var changed = DocumentChange.Field.None;
                    if (!Utils.IsEquals(res.location, responce.location))
                    {
                        changed |= DocumentChange.Field.Path;
                        responce.isPart = IsPart;
                        responce = res;
                    }
                    if (IsPart)
                        res = project.queryDocumentPartContent(part_id, DocumentContentType.body);
                    else
                        res = project.queryDocumentContent(id, DocumentContentType.body);
                    // Assigning body_responce deserializes the new body into sViewPoint and resets
                    // the baseline, so IsChanged turns false for the body.
                    if (res != null && !Utils.IsEquals(res.location, body_responce.location))
                    {
                        changed |= DocumentChange.Field.Body;
                        body_responce = res;
                    }
                    if (changed != DocumentChange.Field.None)
                        project.documentsCacheChange(UUID, this, changed, true);
                    return ResultInfo.Ok;
                });
            }
            public Responce body_responce
            {
                get
                {
                    // Builds the body view on the responce object, with the body's content id, its
                    // revision and the current serialized viewpoint.
                    var res = responce;
                    res.content_id = content_id;
                    res.project_revision_id = body_revision_id;
                    if(sViewPoint != null)
                    {
                        res.location = vim.SViewPoint.SerializeToBytes(sViewPoint);
                    }
                    return res;
                }
                set
                {
                    content_id = value.content_id;
                    body_revision_id = value.project_revision_id;
                    // A null location keeps the previous sViewPoint, yet the baseline still
                    // becomes null.
                    if (value.location != null)
                        sViewPoint = vim.SViewPoint.Deserialize(value.location);
                    body_location_origin = value.location;
                }
            }
        }
        public class VimEnumerator : IEnumerator<string>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Enters the zip's update monitor; it is exited only in Dispose, so each instance must
            /// be disposed to release it.
            /// </summary>
            public VimEnumerator(ZipFile zf)
            {
                if (zf != null)
                    zf.UpdateMonitorEnter();
                this.zf = zf;
            }
            void IDisposable.Dispose() {
                if (zf != null)
                    zf.UpdateMonitorExit();
            }
            object IEnumerator.Current
            {
                get { return Current; }
            }
            /// <summary>
            /// Returns itself, so a foreach over this shares and advances the same position.
            /// </summary>
            public IEnumerator<string> GetEnumerator()
            {
                return this;
            }
            public bool MoveNext()
            {
                if (zf == null)
                    return false;
                ZipEntry ze;
                // Steps past entries for which IsVimEntry is false. On exhaustion position equals
                // zf.Count and false is returned.
                while ((position = position+1) < zf.Count)
                {
                    ze = zf[position];
                    if(IsVimEntry(ze.Name))
                        break;
                }
                return (position < zf.Count);
            }
            /// <summary>
            /// Runs the same scan as MoveNext from the current position, so it is the first match
            /// only on a fresh or reset enumerator; returns null when none remains.
            /// </summary>
            public string GetFirst()
            {
                if (zf == null)
                    return null;
                ZipEntry ze;
                while ((position = position+1) < zf.Count)
                {
                    ze = zf[position];
                    if(IsVimEntry(ze.Name))
                        break;
                }
                return (position < zf.Count) ? Current : null;
            }
            public void Reset()
            {
                position = -1;
            }
            ZipFile zf;
            int position = -1;

            public string Current
            {
                get
                {
                    try
                    {
                        // Yields the entry name without directory or extension, for example
                        // "a/b.vim" gives "b".
                        return System.IO.Path.GetFileNameWithoutExtension(zf[position].Name);
                    }
                    catch (IndexOutOfRangeException)
                    {
                        // Reading before MoveNext or after the end indexes outside the entries,
                        // and this becomes the exception enumerators conventionally throw.
                        throw new InvalidOperationException();
                    }
                }
            }
        }
        /// <summary>
        /// Reads the last revision in a read-only transaction, then inserts a new revision in a
        /// committed one.
        /// </summary>
        public ResultInfo Branch(string uuid, ProjectBranchType branchType, string folderName, bool isChangeCurrent)
        {
            ProjectRev main_revision = null;
            project_try_read_main_revision:
            try_transaction_rollback((dbc) =>
            {
                var id = Prj4_PropAsInt(ProjectPropType.last_revision_id);
                // A stored id of 0 leaves main_revision null, which selects the defaults below.
                if (id != 0)
                    main_revision = dbc.Table<ProjectRev>().Where(row => row.id == id).First();
                return ResultInfo.Ok;
            });
            return try_transaction_commit((dbc) =>
            {
                // With no prior revision, the new row gets version "v4.00", no home viewpoint and
                // number 0; otherwise these three values come from currentProjectRev.
                var pr = new ProjectRev
                {
                    uuid = uuid,
                    branch_type = branchType,
                    branch_folder = folderName,
                    author = UserInfo.CurrentUserEMail,
                    created = DateTime.Now.ToUniversalTime(),
                    project_version = main_revision != null ? currentProjectRev.project_version : "v4.00",
                    home_viewpoint_uuid = main_revision != null ? currentProjectRev.home_viewpoint_uuid : null,
                    number = main_revision != null ? currentProjectRev.number : 0
                };
                dbc.Insert(pr);
                dbc.Commit();
                // Only when requested does the new row become the current revision, and the local
                // parameters are then refreshed from it.
                if (isChangeCurrent)
                {
                    _currentProjectRev = pr;
                    Prj4_updateLocalParams();
                }
                return ResultInfo.Ok;
            });
        }
        /// <summary>
        /// Sets the main branch row's number to the number of the revision named by
        /// last_revision_id. For example, with main at 7 and the last revision at 9, main becomes 9
        /// and the callback receives 7.
        /// </summary>
        public ResultInfo Prj4_mergeToParent()
        {
            int from_revision_id = 0;
            bool changed = false;
            var res = try_transaction_commit((dbc) => 
            {
                var id = Prj4_PropAsInt(ProjectPropType.last_revision_id);
                // A missing last revision or main row fails with UnexpectedError and nothing is
                // updated.
                var cur = dbc.Table<ProjectRev>().Where(row => row.id == id).FirstOrDefault();
                if (cur == null)
                    return new ResultInfo(Result.UnexpectedError, null, null);
                var pr = dbc.Table<ProjectRev>().Where(row => row.branch_type == ProjectBranchType.main).FirstOrDefault();
                if (pr == null)
                    return new ResultInfo(Result.UnexpectedError, null, null);
                from_revision_id = pr.number;
                // Equal numbers mean there is nothing to merge; changed stays false, so no
                // callback fires.
                if (from_revision_id == cur.number)
                {
                    return ResultInfo.Ok;
                }
                pr.number = cur.number;
                // A viewer-branch session is switched onto the main row so that it follows the
                // merged number.
                if (_currentProjectRev != null && _currentProjectRev.branch_type == ProjectBranchType.viewer)
                {
                    _currentProjectRev = pr;
                    Prj4_updateLocalParams();
                }
                changed = true;
                dbc.Update(pr);
                return ResultInfo.Ok;
            });
            if (res.IsOk&&changed)
            {
                // The callback runs after the transaction and only for a successful merge that
                // changed the number.
                if (externalInterface != null)
                    externalInterface.prj4_onMergedToMain(from_revision_id);
            }
            return res;
        }
    }
}
