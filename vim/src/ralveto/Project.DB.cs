/*
 * Stores the project's CAD and sheet documents in the project SQLite database as content rows
 * tagged with a project revision id. The nested DB helper inserts document and content rows for
 * the document it holds. Once CurrentDocumentId has picked a CAD, DB searches that CAD's link tree
 * to map a scene id to a vimed id or a database file name. SheetContent holds a sheet's serialized
 * SheetLocation with two item slots, preview at index 0 and sheet body at index 1, and maps them
 * to relative paths under .sheets. Sheet owns one SheetContent as its body and restores or
 * replaces its path and body rows inside commit transactions. It then refreshes its state from the
 * stored rows in UpdateAfterSynk, which reports changes to the project's document cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using amazon;
using amazon.lib;
using SQLite;
using vim;
using ralveto.db;
using System.Linq;
using System.Linq.Expressions;

using LocalPath=System.String;
using RemotePath=System.String;

using ContentId = System.Int32;
using Obj3DPropId = System.Int32;
using MergedId = System.Int32;
using MergedTable = System.Collections.Generic.Dictionary<System.Int32, System.String>;

namespace ralveto
{
    public partial class Project : IEnumerable, IDisposable, IEnumerable<ProjectEntry>
    {
        /// <summary>
        /// Per-project helper that holds the id of the document being written and the CAD that
        /// matches it; each row it inserts is stamped with the owning Project's current revision
        /// id.
        /// </summary>
        class DB
        {
            /// <summary>
            /// Starts as a tree with a single root node whose vimed id is a new GUID string, so the
            /// tree always has a root.
            /// </summary>
            public LinkLocation linkLoc = new LinkLocation { root = new VimedTreeNode { vimed_id = Guid.NewGuid().ToString() } };
            /// <summary>
            /// Starts with an empty, non-null item list.
            /// </summary>
            public VimedsLocation propsLocs = new VimedsLocation { list = new List<ItemLocation>() };

            /// <summary>
            /// Target of InsertDocContent; set either by InsertDoc from the new row's id or through
            /// the CurrentDocumentId setter.
            /// </summary>
            private int documentId;
            private Project prj;

            public DB(Project proj)
            {
                prj = proj;
            }

            /// <summary>
            /// Both properties read through the owning Project on every access, so they follow
            /// later changes to its connection or current revision instead of values captured at
            /// construction.
            /// </summary>
            private SQLiteConnection sqliteConnection { get { return prj.sqliteConnection; } }
            private int projectRevId { get { return prj.currentProjectRev.id; } }
            /// <summary>
            /// CAD chosen by the CurrentDocumentId setter; it stays null when no CAD has that id,
            /// and findVimedId and FindDBPath then return null.
            /// </summary>
            private Project.Cad currentCad;

            #region Vimeds

            /// <summary>
            /// Depth-first, pre-order search. A node matches when its source id equals sceneId and
            /// transformsEqual accepts its transform. The first match wins, so a parent is found
            /// before its children and earlier children before later ones. Returns null when
            /// nothing in the subtree matches.
            /// </summary>
            VimedTreeNode findVimedTreeNodeTr(VimedTreeNode node, string sceneId, Transform_d trans)
            {
                if (node.source_id == sceneId && vim.Transform_d.transformsEqual(node.transform, trans))
                {
                    return node;
                }

                // Leaf nodes may carry a null child list, which ends the descent there.
                if (node.childs != null)
                {
                    foreach (var ch in node.childs)
                    {
                        var res = findVimedTreeNodeTr(ch, sceneId, trans);
                        if (res != null)
                        {
                            return res;// foreach recursion
                        }
                    }
                }

                return null;//recursion ended
            }

            /// <summary>
            /// Same pre-order search but matching the source id alone, so when one scene appears
            /// several times the first node found is returned whatever its transform.
            /// </summary>
            VimedTreeNode findVimedTreeNode(VimedTreeNode node, string sceneId)
            {
                if (node.source_id == sceneId)
                {
                    return node;
                }

                if (node.childs != null)
                {
                    foreach (var ch in node.childs)
                    {
                        var res = findVimedTreeNode(ch, sceneId);
                        if (res != null)
                        {
                            return res;// foreach recursion
                        }
                    }
                }

                return null;//recursion ended
            }

            /// <summary>
            /// Maps one placed instance of a scene to its vimed id. Returns null when no CAD is
            /// selected, the CAD has no link tree, or no node matches both id and transform.
            /// </summary>
            internal string findVimedId(string sceneId, Transform_d tr)
            {
                if (currentCad == null || currentCad.link == null)
                {
                    return null;
                }

                var vimedNode = findVimedTreeNodeTr(currentCad.link.root, sceneId, tr);
                return vimedNode != null ? vimedNode.vimed_id : null;
            }

            /// <summary>
            /// Resolves a scene id to a file name by using the matching link node's index as an
            /// item index into the CAD's property content. Returns null when the CAD, its link, its
            /// property content or any path is missing, and likewise when no node matches.
            /// </summary>
            public string FindDBPath(string sceneId)
            {
                if (currentCad == null || currentCad.link == null || currentCad.property == null || currentCad.property.Pathes() == 0)
                {
                    return null;
                }

                var vimedNode = findVimedTreeNode(currentCad.link.root, sceneId);
                if (vimedNode == null)
                {
                    return null;
                }
                // The node's index selects the item in the property content; a null location gives
                // a null result.
                var loc = currentCad.property.GetLocation(vimedNode.index);
                return loc == null ? null : loc.file_name;
            }

            /// <summary>
            /// The setter looks up the CAD with this id among the project's CADs and caches it. The
            /// id is stored even when no CAD matches, and the lookups above then return null.
            /// InsertDoc writes documentId directly, so it leaves currentCad unchanged.
            /// </summary>
            public int CurrentDocumentId
            {
                get { return documentId; }
                set
                {
                    var cads = prj.Prj4_GetCads();
                    // A null CAD list is treated like a missing CAD, which leaves currentCad null.
                    currentCad = (cads != null ? cads.Find(c => c.id == value) : null);
                    Log.Write("setting CurrentDocumentId : {0} cads, cad with id='{1}' {2} found", cads != null ? cads.Count : 0, value, (currentCad != null ? string.Empty : "not"));
                    if (currentCad != null)
                    {
                        Log.Write("currentCad.link = {0}", currentCad.link);
                    }

                    documentId = value;
                }
            }
            #endregion

            /// <summary>
            /// Inserts a cad-type document row tied to the current revision, with a fresh uuid and
            /// a fresh external uuid (32 hex digits, no dashes), and makes it the target of later
            /// InsertDocContent calls.
            /// </summary>
            public void InsertDoc()
            {
                Log.Write("InsertDoc");
                var doc = new db.Document
                {
                    uuid = Guid.NewGuid().ToString("N"),
                    external_uuid = Guid.NewGuid().ToString("N"),
                    type = DocumentType.cad,
                    created_project_revision_id = projectRevId,
                };
                sqliteConnection.Insert(doc);
                // Must run after Insert, because the new row's id is read back from the inserted
                // object.
                documentId = doc.id;
            }
            /// <summary>
            /// Adds one content row of the given type for the document in documentId. InsertDoc or
            /// the CurrentDocumentId setter must run first, or the row goes to whichever id was
            /// held last.
            /// </summary>
            public void InsertDocContent(DocumentContentType type, byte[] loc)
            {
                sqliteConnection.Insert(new DocumentContent
                {
                    uuid = Guid.NewGuid().ToString("N"),
                    document_id = documentId,
                    type = type,
                    location = loc,
                    project_revision_id = projectRevId,
                });
            }
        }
    }

    public partial class Project : IEnumerable, IDisposable, IEnumerable<ProjectEntry>
    {
        ///for Tiles body_loc must be sheet text dscriptions
        /// body type validation is excepted
        public class SheetContent : Content
        {
            /// <summary>
            /// The assignment goes through the overridden responce setter, which also deserializes
            /// the location and takes the sheet from it.
            /// </summary>
            public SheetContent(Project project, Sheet.BodyTypeEnum bodyType, Responce responce)
                : this(project, bodyType)
            {
                this.responce = responce;
            }

            /// <summary>
            /// location stays null until setLocation or the responce setter runs, so one of these
            /// must come before any call that reads items or paths.
            /// </summary>
            public SheetContent(Project project, Sheet.BodyTypeEnum bodyType)
                : base(project)
            {
                BodyType = bodyType;
            }

            public Sheet.BodyTypeEnum BodyType { get; private set; }

            public SheetLocation location { get; protected set; }
            /// <summary>
            /// Kept beside location.sheet; the responce getter copies this value into location
            /// before serializing, so a sheet set through _setSSheet is the one that gets saved.
            /// </summary>
            public SSheet sheet { get; private set; }

            /// <summary>
            /// Changes only this field; location.sheet catches up the next time responce is read.
            /// </summary>
            public void _setSSheet(SSheet newSheet)
            {
                sheet = newSheet;
            }

            /// <summary>
            /// Two item slots: the preview and the sheet body.
            /// </summary>
            public override int Pathes()
            {
                return 2;
            }

            /// <summary>
            /// Index 0 is the preview and index 1 the sheet; any other index yields NumElems.
            /// </summary>
            protected override ContentSubtype contentSubtypeByIndx(int indx)
            {
                switch (indx)
                {
                    case 0:
                        return ContentSubtype.Preview;
                    case 1:
                        return ContentSubtype.Sheet;
                    default:
                        return ContentSubtype.NumElems;
                }
            }

            /// <summary>
            /// Returns the stored item for index 0 or 1, and null outside that range.
            /// </summary>
            public override ItemLocation GetLocation(int indx)
            {
                if (indx < 0 || indx > 1)
                {
                    return null;
                }

                return location.items[indx];
            }

            /// <summary>
            /// Keeps sheet in step with the new location; a null location also clears the sheet.
            /// </summary>
            public void setLocation(SheetLocation location)
            {
                this.location = location;
                if (location != null)
                {
                    sheet = location.sheet;
                }
                else
                {
                    sheet = null;
                }
            }

            /// <summary>
            /// Compares this location with a serialized one. A blob that fails to deserialize is
            /// logged and counts as unequal; a null blob is compared as a null location.
            /// </summary>
            public override bool IsLocalEquals(byte[] otherLocation)
            {
                SheetLocation otherSheetLocation = null;
                if (otherLocation != null)
                    try
                    {
                        otherSheetLocation = SheetLocation.Deserialize(otherLocation);
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                        return false;
                    }
                return SheetLocation.IsLocalEquals(location, otherSheetLocation);
            }

            /// <summary>
            /// An index counts as empty only when both the location's own file name and that item's
            /// file name are null or empty. A set location file name therefore makes both indexes
            /// non-empty, and out-of-range indexes count as empty.
            /// </summary>
            public override bool IsEmpty(int indx)
            {
                if (indx < 0 || indx > 1)
                {
                    return true;
                }
                var res = String.IsNullOrEmpty(location.file_name);
                if (res)
                {
                    res = String.IsNullOrEmpty(location.items[indx].file_name);
                }
                return res;
            }

            /// <summary>
            /// Builds the relative path of one subtype's file. When the location has a file name, a
            /// set item file name is used as it stands; otherwise a default is derived from the
            /// location name and body type. When the location has no file name, the item file name
            /// goes into a folder chosen by subtype and body type. Examples: location "a" with an
            /// empty preview item gives .sheets/.thumbnails/a.png, and no location name with PDF
            /// sheet item "123.pdf" gives .sheets/.pdfs/123.pdf, before normalisation.
            /// </summary>
            protected override RemotePath commonPath(ContentSubtype subtype)
            {
                string common_path = null;
                var index = GetIndexBySubtype(subtype);
                if (!String.IsNullOrEmpty(location.file_name))
                {
                    if (!String.IsNullOrEmpty(location.items[index].file_name))
                    {
                        common_path = location.items[index].file_name;
                    }
                    else
                    {
                        switch (subtype)
                        {
                            case ContentSubtype.Preview:
                                common_path = Path.Combine(".sheets/.thumbnails", location.file_name + ".png");
                                break;
                            case ContentSubtype.Sheet:
                                switch (BodyType)
                                {
                                    case Sheet.BodyTypeEnum.Tiles:
                                        // Tiles use the location name as a folder, with no
                                        // extension added.
                                        common_path = Path.Combine(".sheets/.tiles", location.file_name);
                                        break;
                                    case Sheet.BodyTypeEnum.PDF:
                                        common_path = Path.Combine(".sheets", location.file_name + ".pdf");
                                        break;
                                    case Sheet.BodyTypeEnum.DWF:
                                        common_path = Path.Combine(".sheets", location.file_name + ".dwf");
                                        break;
                                    default:
                                        // Body types other than Tiles, PDF and DWF yield null
                                        // instead of a path.
                                        return null;
                                }
                                break;
                            default:
                                return null;
                        }
                    }
                }
                else
                {
                    switch (subtype)
                    {
                        case ContentSubtype.Preview:
                            common_path = Path.Combine(".sheets/.thumbnails", location.items[index].file_name);
                            break;
                        case ContentSubtype.Sheet:
                            // In this branch every body type other than PDF, Tiles included, goes
                            // to the .dwfs folder.
                            if (BodyType == Sheet.BodyTypeEnum.PDF)
                            {
                                common_path = Path.Combine(".sheets/.pdfs", location.items[index].file_name);
                            }
                            else
                            {
                                common_path = Path.Combine(".sheets/.dwfs", location.items[index].file_name);
                            }
                            break;
                        default:
                            return null;
                    }
                }
                return Utils.PathNormalise(common_path);
            }

            /// <summary>
            /// Replaces the in-memory item first and then writes the whole serialized location to
            /// the existing content row in a commit transaction. The in-memory change stays even
            /// when the write fails, and the result is true only for Result.Ok.
            /// </summary>
            public override bool UpdateLocation(int indx, ItemLocation location)
            {
                if (indx < 0 || indx > 1)
                {
                    return false;
                }

                this.location.items[indx] = location;

                return project.try_transaction_commit(updateContentLocation).res == Result.Ok;
            }
            /// <summary>
            /// Reading responce re-serializes the current location and sheet. Those bytes are
            /// stored in the row with this content's id, in the part table or the document table as
            /// isPart selects. First throws when no such row exists.
            /// </summary>
            private ResultInfo updateContentLocation(SQLiteConnection dbc)
            {
                var respsonce = responce;
                if (isPart)
                {
                    var partContent = dbc.Table<DocumentPartContent>().Where(row => row.id == content_id).First();
                    partContent.location = respsonce.location;
                    dbc.Update(partContent);
                }
                else
                {
                    var content = dbc.Table<DocumentContent>().Where(row => row.id == content_id).First();
                    content.location = respsonce.location;
                    dbc.Update(content);
                }
                return ResultInfo.Ok;
            }

            /// <summary>
            /// The getter copies sheet into location and serializes location into the base response
            /// on every read, so the bytes reflect the latest in-memory state. The setter does the
            /// reverse: it deserializes the bytes and takes sheet from them.
            /// </summary>
            public override Responce responce
            {
                get
                {
                    Responce res = base.responce;
                    location.sheet = sheet;
                    res.location = vim.SheetLocation.SerializeToBytes(location);
                    return res;
                }
                set
                {
                    base.responce = value;
                    location = vim.SheetLocation.Deserialize(value.location);
                    sheet = location.sheet;
                }
            }
        }
        public partial class Sheet : DocumentPart
        {
            /// <summary>
            /// Builds a sheet from its path response only; body stays null until makeBody or
            /// UpdateAfterSynk creates one.
            /// </summary>
            public Sheet(Project project, Responce responce_path)
                : base(project)
            {
                responce = responce_path;
            }

            /// <summary>
            /// The body response's sub_type is cast to BodyTypeEnum to pick the content kind. The
            /// code treats BodyTypeEnum and DocumentContentSubType as sharing values and casts
            /// between them here and in UpdateAfterSynk. makeBody then loads the bytes and the link
            /// transform.
            /// </summary>
            public Sheet(Project project, SQLiteConnection dbc, Responce responce_path, Responce responce_body)
                : base(project)
            {
                responce = responce_path;
                body = new SheetContent(project, (Sheet.BodyTypeEnum)responce_body.sub_type);
                makeBody(dbc, responce_body);
            }

            /// <summary>
            /// Maps each body type to the matching SSheet type; any other value gives UNKNOWN.
            /// </summary>
            public static SSheet.SheetType SSheetType(BodyTypeEnum bodyType)
            {
                switch (bodyType)
                {
                    case BodyTypeEnum.Tiles: return vim.SSheet.SheetType.Tiles;
                    case BodyTypeEnum.PDF: return vim.SSheet.SheetType.Pdf;
                    case BodyTypeEnum.DWF: return vim.SSheet.SheetType.Dwf;
                    default: return vim.SSheet.SheetType.UNKNOWN;
                }
            }

            /// <summary>
            /// Chooses the subtype from the lower-cased extension: .png means tiles, .pdf means
            /// PDF, and .dwf, .dwfx or .xps mean DWF. For example "A.DWFX" gives sheet_dwf and
            /// "a.txt" gives _default.
            /// </summary>
            public static DocumentContentSubType SubType(String path)
            {

                var ext = Path.GetExtension(path).ToLower();
                switch (ext)
                {
                    case ".png":
                        return DocumentContentSubType.sheet_tiles;
                    case ".pdf":
                        return DocumentContentSubType.sheet_pdf;
                    case ".dwf":
                    case ".dwfx":
                    case ".xps":
                        return DocumentContentSubType.sheet_dwf;
                }
                return DocumentContentSubType._default;
            }

            public SheetContent body { get; protected set; }
            public override IContent Body { get { return body; } }

            /// <summary>
            /// Adds the body's revision id to the base list only when a body exists.
            /// </summary>
            protected override List<int> getContentRevisionIds()
            {
                var res = base.getContentRevisionIds();
                if (Body != null)
                    res.Add(Body.revision_id);
                return res;
            }

            /// <summary>
            /// Loads this sheet by its UUID as it was in the given revision.
            /// </summary>
            public override IDocument SelectRevision(ProjectRev revision)
            {
                return project.Prj4_GetSheet(UUID, revision);
            }

            /// <summary>
            /// After the base restore, copies the path and body contents of the given revision into
            /// the current revision and then reloads the in-memory state. Part sheets use
            /// DocumentPartContent and other sheets use DocumentContent. Returns false when the
            /// base restore fails, when either content is missing in that revision, or when the
            /// transaction fails.
            /// </summary>
            public override bool RestoreRevision(ProjectRev revision)
            {
                if (!base.RestoreRevision(revision))
                {
                    return false;
                }
                // res carries a missing-content result out of the lambda; the lambda still returns
                // Ok in that case, so the transaction commits whatever it has written, and the two
                // flags are combined at the end.
                var res = true;
                var res_from_transaction = ResultInfo.Ok;
                if (IsPart)
                {
                    res_from_transaction = project.try_transaction_commit((dbc) =>
                    {

                        //path content
                        var path_resp = project.queryDocumentPartContent(part_id, DocumentContentType.path, revision);
                        if (path_resp == null || path_resp.location == null)
                        {
                            res = false;
                            return ResultInfo.Ok;
                        }

                        //body content
                        var body_resp = project.queryDocumentPartContent(part_id, DocumentContentType.body, revision);
                        if (body_resp == null || body_resp.location == null)
                        {
                            res = false;
                            return ResultInfo.Ok;
                        }

                        // The path row the query returns with no revision given; a copy is needed
                        // only when it is a different row from the restored one.
                        var path_resp_last = project.queryDocumentPartContent(part_id, DocumentContentType.path);
                        if (path_resp_last == null || path_resp.content_id != path_resp_last.content_id)
                        {
                            // A row that already belongs to the current revision is overwritten in
                            // place, so a revision keeps one path row; otherwise a new row is
                            // inserted. Example: restoring revision 3 while on revision 7, if that
                            // row is from revision 5 a new revision-7 row is inserted, and if it
                            // is from revision 7 it is updated.
                            if (path_resp_last == null || path_resp_last.project_revision_id != project.currentProjectRev.id)
                            {
                                dbc.Insert(new DocumentPartContent
                                {
                                    uuid = Guid.NewGuid().ToString("N"),
                                    document_part_id = this.part_id,
                                    project_revision_id = project.currentProjectRev.id,
                                    type = DocumentContentType.path,
                                    location = path_resp.location,
                                });
                            }
                            else
                            {
                                var content = dbc.Table<DocumentPartContent>().Where(row => row.id == path_resp_last.content_id).First();
                                content.location = path_resp.location;
                                dbc.Update(content);
                            }
                        }

                        // The body is handled the same way, and its sub_type is copied as well
                        // because the body type can differ between revisions.
                        var body_resp_last = project.queryDocumentPartContent(part_id, DocumentContentType.body);
                        if (body_resp_last == null || body_resp.content_id != body_resp_last.content_id)
                        {
                            if (body_resp_last == null || body_resp_last.project_revision_id != project.currentProjectRev.id)
                            {
                                dbc.Insert(new DocumentPartContent
                                {
                                    uuid = Guid.NewGuid().ToString("N"),
                                    document_part_id = this.part_id,
                                    project_revision_id = project.currentProjectRev.id,
                                    type = DocumentContentType.body,
                                    sub_type = body_resp.sub_type,
                                    location = body_resp.location,
                                });
                            }
                            else
                            {
                                var content = dbc.Table<DocumentPartContent>().Where(row => row.id == body_resp_last.content_id).First();
                                content.sub_type = body_resp.sub_type;
                                content.location = body_resp.location;
                                dbc.Update(content);
                            }
                        }
                        return ResultInfo.Ok;
                    });
                }
                else
                {
                    // Same steps as the part branch, keyed by the document id in DocumentContent.
                    res_from_transaction = project.try_transaction_commit((dbc) =>
                    {

                        //path content
                        var path_resp = project.queryDocumentContent(id, DocumentContentType.path, revision);
                        if (path_resp == null || path_resp.location == null)
                        {
                            res = false;
                            return ResultInfo.Ok;
                        }

                        //body content
                        var body_resp = project.queryDocumentContent(id, DocumentContentType.body, revision);
                        if (body_resp == null || body_resp.location == null)
                        {
                            res = false;
                            return ResultInfo.Ok;
                        }

                        var path_resp_last = project.queryDocumentContent(id, DocumentContentType.path);
                        if (path_resp_last == null || path_resp.content_id != path_resp_last.content_id)
                        {
                            if (path_resp_last == null || path_resp_last.project_revision_id != project.currentProjectRev.id)
                            {
                                dbc.Insert(new DocumentContent
                                {
                                    uuid = Guid.NewGuid().ToString("N"),
                                    document_id = this.id,
                                    project_revision_id = project.currentProjectRev.id,
                                    type = DocumentContentType.path,
                                    location = path_resp.location,
                                });
                            }
                            else
                            {
                                var content = dbc.Table<DocumentContent>().Where(row => row.id == path_resp_last.content_id).First();
                                content.location = path_resp.location;
                                dbc.Update(content);
                            }
                        }

                        var body_resp_last = project.queryDocumentContent(id, DocumentContentType.body);
                        if (body_resp_last == null || body_resp.content_id != body_resp_last.content_id)
                        {
                            if (body_resp_last == null || body_resp_last.project_revision_id != project.currentProjectRev.id)
                            {
                                dbc.Insert(new DocumentContent
                                {
                                    uuid = Guid.NewGuid().ToString("N"),
                                    document_id = this.id,
                                    project_revision_id = project.currentProjectRev.id,
                                    type = DocumentContentType.body,
                                    sub_type = body_resp.sub_type,
                                    location = body_resp.location,
                                });
                            }
                            else
                            {
                                var content = dbc.Table<DocumentContent>().Where(row => row.id == body_resp_last.content_id).First();
                                content.sub_type = body_resp.sub_type;
                                content.location = body_resp.location;
                                dbc.Update(content);
                            }
                        }
                        return ResultInfo.Ok;
                    });
                }
                // UpdateAfterSynk runs only after a successful commit, so the in-memory state is
                // refreshed from rows that were written.
                res = res && res_from_transaction.IsOk;
                if (res)
                {
                    UpdateAfterSynk();
                }
                return res;
            }
            
            /// <summary>
            /// Rereads the path and body rows inside a transaction that ends in rollback. Without a
            /// path row the sheet is dropped from the documents cache. Otherwise a changed path
            /// replaces the response, and a missing body, a different sub type or different body
            /// bytes rebuild the body. Any change is reported to the cache as Path, Body or both.
            /// </summary>
            public override void UpdateAfterSynk()
            {
                // Casts the body type to the shared subtype values so that it can be compared with
                // the stored row's sub_type.
                Func<DocumentContentSubType> body_sub_type = () => { return (DocumentContentSubType)BodyType; };
                Action<DocumentContentSubType> new_body = (DocumentContentSubType sub_type) =>
                {
                    body = new SheetContent(project, (BodyTypeEnum)sub_type);
                };
                project.try_transaction_rollback((dbc) =>
                {
                    Responce path_resp = null;
                    if (IsPart)
                    {
                        path_resp = project.queryDocumentPartContent(part_id, DocumentContentType.path);
                    }
                    else
                    {
                        path_resp = project.queryDocumentContent(id, DocumentContentType.path);
                    }
                    // A sheet without a path row is removed from the cache by its external uuid,
                    // and nothing else is compared.
                    if (path_resp == null || path_resp.location == null) // remove item from cache
                    {
                        project.documentsCacheRemove(external_uuid, this);
                        return ResultInfo.Ok;
                    }
                    var changed = DocumentChange.Field.None;
                    if (!Utils.IsEquals(path_resp.location, responce.location))
                    {
                        changed |= DocumentChange.Field.Path;
                        responce = path_resp;
                    }

                    Responce resBody = null;
                    if (IsPart)
                    {
                        resBody = project.queryDocumentPartContent(part_id, DocumentContentType.body);
                    }
                    else
                    {
                        resBody = project.queryDocumentContent(id, DocumentContentType.body);
                    }
                    if (resBody != null)
                    {
                        // body == null is tested first, so body_responce is read only when a body
                        // exists.
                        if (body == null || resBody.sub_type != body_sub_type() || !Utils.IsEquals(resBody.location, body_responce.location))
                        {
                            changed |= DocumentChange.Field.Body;
                            // A new SheetContent is created before makeBody, because a content's
                            // body type is fixed at construction.
                            new_body(resBody.sub_type);
                            makeBody(dbc, resBody);
                        }
                    }

                    if (changed != DocumentChange.Field.None)
                    {
                        project.documentsCacheChange(UUID, this, changed);
                    }
                    return ResultInfo.Ok;
                });
            }

            #region setBody
            /// <summary>
            /// Forwards to the body's responce, whose setter deserializes the location and whose
            /// getter serializes it; body must be non-null.
            /// </summary>
            public Responce body_responce
            {
                get
                {
                    return body.responce;
                }
                set
                {
                    body.responce = value;
                }
            }

            /// <summary>
            /// Loads the body bytes first because setLink needs sheet, which comes from the body's
            /// location; the link row is then looked up by document id.
            /// </summary>
            internal void makeBody(SQLiteConnection dbc, Responce responce_body)
            {
                body_responce = responce_body;
                var linkResp = project.queryDocumentContent(id, DocumentContentType.link);
                setLink(linkResp);
            }
            #endregion

            #region Acces properties
            /// <summary>
            /// Page number, OCR text and rotation come straight from the body's deserialized
            /// location, so a body must be loaded.
            /// </summary>
            public int PageNumber
            {
                get
                {
                    return body.location.page_num;
                }
            }
            public string PageOCR
            {
                get
                {
                    return body.location.page_ocr;
                }
            }
            public int Rotation
            {
                get
                {
                    return body.location.rotation;
                }
            }

            public BodyTypeEnum BodyType
            {
                get
                {
                    return body.BodyType;
                }
            }

            public SSheet sheet { get { return body.sheet; } }

            /// <summary>
            /// Set by setLink, which never leaves it null.
            /// </summary>
            public Transform_d transform { get; private set; }


            /// <summary>
            /// Deserializes the link tree and asks traverseVimeds for the transform belonging to
            /// the sheet's owning source id. A missing link row or bytes, no sheet, a deserialize
            /// error or a null result falls back to the identity transform: unit axes and origin at
            /// zero.
            /// </summary>
            public void setLink(Responce res)
            {
                transform = null;
                if (res != null && res.location != null && sheet != null)
                {
                    try
                    {
                        var linkLoc = LinkLocation.Deserialize(res.location);
                        transform = this.traverseVimeds(linkLoc.root, sheet.owningSourceId);
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                    }
                }
                if (transform == null)
                {
                    transform = new Transform_d()
                    {
                        BasisX = new Vector3d() { x = 1, y = 0, z = 0 },
                        BasisY = new Vector3d() { x = 0, y = 1, z = 0 },
                        BasisZ = new Vector3d() { x = 0, y = 0, z = 1 },
                        Orig = new Vector3d() { x = 0, y = 0, z = 0 },
                    };
                }
            }

            /// <summary>
            /// Null when no sheet is loaded.
            /// </summary>
            public Dictionary<string, string> GetDescriptions()
            {
                if (sheet != null)
                {
                    return sheet.GetDesc();
                }
                return null;
            }

            #endregion

            /// <summary>
            /// Swaps in the new SSheet, serializes the body with it and saves that as the body
            /// content in a commit transaction. If the save reports failure, the old SSheet is put
            /// back and the lambda returns SQLError. The cache is not notified here.
            /// </summary>
            public bool updateSSheet(SSheet newSheet)
            {
                var res = project.try_transaction_commit(dbc =>
                {
                    var oldSSheet = sheet;
                    body._setSSheet(newSheet);
                    // Reading responce is the step that writes newSheet into location and
                    // serializes it.
                    var responce = body.responce;
                    var resb = false;
                    if (IsPart)
                    {
                        resb = saveChangesDocumentPartContent(DocumentContentType.body, responce);
                    }
                    else
                    {
                        resb = saveChangesDocumentContent(DocumentContentType.body, responce);
                    }
                    if (!resb)
                    {
                        body._setSSheet(oldSSheet);
                        return new ResultInfo(Result.SQLError);
                    }
                    return ResultInfo.Ok;
                });
                return res.IsOk;
            }
            /// <summary>
            /// Notifies the documents cache of a Body change only when the save succeeded.
            /// </summary>
            public bool UpdateSSheet(SSheet newSheet)
            {
                var res = updateSSheet(newSheet);
                if (res)
                {
                    project.documentsCacheChange(UUID, this, DocumentChange.Field.Body);
                }
                return res;
            }

            /// <summary>
            /// Replaces the sheet body with new files. Both paths must be set, the current revision
            /// must not be the main one, and the sheet must be PDF or DWF. The files are copied
            /// into the branch folder under hash-based names, and then the body row of the current
            /// revision is replaced. Returns false on any failed check, copy error or failed
            /// transaction; the in-memory body is left as it was.
            /// </summary>
            public bool Update(string thumbPath, string sheetPath, int page_number, string page_ocr, int rotation,
                SSheet ssheet = null)
            {
                if (string.IsNullOrEmpty(thumbPath) || string.IsNullOrEmpty(sheetPath))
                {
                    return false;
                }


                // Edits are refused while the main revision is current.
                if (project.Prj4_currentProjectRevIsMain())
                {
                    return false;
                }

                DocumentContentSubType sub_type = SubType(sheetPath);
                if (sub_type != DocumentContentSubType.sheet_pdf
                    && sub_type != DocumentContentSubType.sheet_dwf)
                {
                    return false; //formats which supported : pdf and dwf
                }

                var newLocation = new SheetLocation();
                // Two empty items, slot 0 for the preview and slot 1 for the sheet. The location's
                // own file name stays unset, so commonPath files them by item name.
                newLocation.items = ItemLocation.CreateEmptyList(2);
                newLocation.page_num = page_number;
                newLocation.page_ocr = page_ocr;
                newLocation.rotation = rotation;
                newLocation.sheet = ssheet;
                var loc = newLocation;

                // Names come from Hash.file of each source with seed 0. The thumbnail always gets
                // .png whatever its extension, while the sheet keeps its own lower-cased
                // extension; for example a thumbnail hashing to 42 is stored as 42.png.
                ulong hash = Hash.file(0, thumbPath);
                loc.items[0].file_name = hash.ToString() + ".png";
                hash = Hash.file(0, sheetPath);

                var ext = Path.GetExtension(sheetPath).ToLower();
                loc.items[1].file_name = hash.ToString() + ext;


                // A temporary content used only to compute the target paths: Preview maps to
                // .sheets/.thumbnails/<hash>.png and Sheet to .sheets/.pdfs or .sheets/.dwfs,
                // under the branch folder.
                var new_content = new SheetContent(project, (BodyTypeEnum)sub_type);
                new_content.setLocation(loc);
                try
                {
                    var new_path = new_content.FullLocalPath(ContentSubtype.Preview, project.currentProjectRev.branch_folder);
                    // An existing file with that name is kept and not copied again.
                    if (!File.Exists(new_path))
                    {
                        Utils.EnsureDirectory(new_path);
                        File.Copy(thumbPath, new_path);
                    }
                    new_path = new_content.FullLocalPath(ContentSubtype.Sheet, project.currentProjectRev.branch_folder);
                    if (!File.Exists(new_path))
                    {
                        Utils.EnsureDirectory(new_path);
                        File.Copy(sheetPath, new_path);
                    }
                }
                catch (Exception e)
                {
                    Log.Write("{0}", e.ToString());
                    return false;
                }
                if (IsPart)
                {
                    var resp = project.try_transaction_commit((x) =>
                    {
                        // The new body row carries this sheet's part id, which links it to the
                        // sheet; a body row of this revision is replaced, since of two rows in one
                        // revision the query keeps the older.
                        x.Execute("DELETE FROM DocumentPartContent WHERE document_part_id = ? AND type = ? AND project_revision_id = ?", part_id, DocumentContentType.body, project.currentProjectRev.id);
                        var b_content = new DocumentPartContent
                        {
                            uuid = Guid.NewGuid().ToString("N"),
                            document_part_id = this.part_id,
                            project_revision_id = project.currentProjectRev.id,
                            type = DocumentContentType.body,
                            sub_type = sub_type,
                            location = SheetLocation.SerializeToBytes(loc),
                        };
                        x.Insert(b_content);
                        return ResultInfo.Ok;
                    });
                    return resp.res == Result.Ok;
                }

                {
                    var resp = project.try_transaction_commit((x) =>
                    {
                        // Same delete-then-insert as the part branch, on DocumentContent keyed by
                        // the document id.
                        x.Execute("DELETE FROM DocumentContent WHERE document_id = ? AND type = ? AND project_revision_id = ?", id, DocumentContentType.body, project.currentProjectRev.id);
                        var b_content = new DocumentContent
                        {
                            uuid = Guid.NewGuid().ToString("N"),
                            document_id = this.id,
                            project_revision_id = project.currentProjectRev.id,
                            type = DocumentContentType.body,
                            sub_type = sub_type,
                            location = SheetLocation.SerializeToBytes(loc),
                        };
                        x.Insert(b_content);
                        return ResultInfo.Ok;
                    });
                    return resp.res == Result.Ok;
                }
            }
        }
    }
}
