/*
 * Implements helper classes nested in Project that restore, copy and version-mark project
 * revisions in a SQLite project database, clear its cloud-sync state, and read single project
 * properties. Each helper is set up through its internal fields and then run with a
 * SQLiteConnection, returning a ResultInfo. Restoring compares each content slot of an older
 * editor revision with the current state and writes new rows for the current revision only where
 * the two differ. Copying is two-step: collectContents gathers content objects from a source
 * project's revision, then copyContents copies their files into the target project and records
 * rows for cur. The property readers load one ProjectProp row and leave its converted value in res
 * for the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using amazon.lib;
using SQLite;
using ralveto.db;

namespace ralveto
{
    public partial class Project : IEnumerable<ProjectEntry>, IDisposable
    {
        private sealed partial class RevisionRestore
        {
            /// <summary>
            /// Reads rev_number, cur and project from the other part of this partial class, deletes
            /// the current branch, then walks scene contents, other contents, documents and
            /// document parts, inserting rows for cur so that each slot resolves as it did in the
            /// chosen editor revision.
            /// </summary>
            internal ResultInfo replaceCurrentRevision(SQLiteConnection dbc)
            {
                // TableQuery.First fails instead of returning null when no editor-branch revision
                // has this number, so the caller must pass an existing number.
                ralveto.db.ProjectRev from = dbc.Table<ralveto.db.ProjectRev>().Where(
            row => (row.number == rev_number) && (row.branch_type == ralveto.db.ProjectBranchType.editor)
            ).First();
                // On failure nothing else has been written here yet, so an SQLError return leaves
                // the revision rows untouched.
                if (project.Prj4_deleteBranch(cur, false) == false)
                {
                    return new ResultInfo(Result.SQLError, null, null);
                }

                // The last revision is needed only to detect the case where the restored revision
                // is already the newest one.
                int last_revision_id = project.Prj4_PropAsInt(ralveto.db.ProjectPropType.last_revision_id);
                ralveto.db.ProjectRev to = dbc.Table<ralveto.db.ProjectRev>().Where(
                    row => (row.id == last_revision_id)).FirstOrDefault();
                if (to == null)
                {
                    return new ResultInfo(Result.UnexpectedError, null, null);
                }
                // This runs before the early return below, so the home viewpoint is restored even
                // when no content rows are written; both the cached cur and its stored row are
                // changed so they keep matching.
                if (string.Equals(cur.home_viewpoint_uuid, from.home_viewpoint_uuid) == false)
                {
                    var to2 = dbc.Table<ralveto.db.ProjectRev>().Where(
            row => row.id == cur.id
            ).First();
                    cur.home_viewpoint_uuid = from.home_viewpoint_uuid;
                    to2.home_viewpoint_uuid = from.home_viewpoint_uuid;
                    dbc.Update(to2);
                }
                // Restoring the newest revision needs no content rows: the deleted branch already
                // leaves the same contents visible.
                if (to.id == from.id)
                {
                    return new ResultInfo(Result.Ok, null, null);
                }

                // The names run opposite to from: fromParam holds the current state (no revision
                // given), toParam holds the restored revision's state.
                Responce fromParam = project.queryContent(ralveto.db.ContentType.v_scene_definition, null);
                Responce toParam = project.queryContent(ralveto.db.ContentType.v_scene_definition, from);
                // The scene definition gates the whole v_scene group: if the restored revision has
                // none, only that gap is recorded and the loop over the other v_scene types is
                // skipped.
                if ((toParam == null) || (toParam.location == null))
                {
                    if ((fromParam != null) && (fromParam.location != null))
                    {
                        // A row with no location is written for cur; the checks in this file read
                        // a null location as absent, so the scene definition no longer shows as
                        // present.
                        ralveto.db.Content content = new ralveto.db.Content()
                        {
                            uuid = Guid.NewGuid().ToString("N"),
                            project_revision_id = cur.id,
                            content_type = ralveto.db.ContentType.v_scene_definition,
                        };
                        dbc.Insert(content);
                    }
                }
                else
                {
                    // Covers content types from 0 up to v_scene_SIZE, which includes the scene
                    // definition itself.
                    for (int idx = 0; idx < (int)ralveto.db.ContentType.v_scene_SIZE; idx++)
                    {
                        toParam = project.queryContent((ralveto.db.ContentType)idx, from);
                        if (toParam == null) { continue; }

                        fromParam = project.queryContent((ralveto.db.ContentType)idx, null);
                        // Matching project_revision_id values mean the current state already takes
                        // this type from the same revision. Example: both report revision 12,
                        // skipped; restored gives 12 and current gives 15, a row pointing at
                        // revision 12's location is inserted for cur.
                        if ((fromParam != null) && (toParam.project_revision_id == fromParam.project_revision_id)) { continue; }

                        ralveto.db.Content content = new ralveto.db.Content()
                        {
                            uuid = Guid.NewGuid().ToString("N"),
                            project_revision_id = cur.id,
                            content_type = (ralveto.db.ContentType)idx,
                            location = toParam.location,
                        };
                        dbc.Insert(content);
                    }
                }

                // Types from scene_desc up to SIZE are compared one by one, with no gate like the
                // scene definition above.
                for (int ide = (int)ralveto.db.ContentType.scene_desc; ide < (int)ralveto.db.ContentType.SIZE; ide++)
                {
                    fromParam = project.queryContent((ralveto.db.ContentType)ide, null);

                    toParam = project.queryContent((ralveto.db.ContentType)ide, from);
                    if ((toParam == null) || (toParam.location == null))
                    {
                        if ((fromParam != null) && (fromParam.location != null))
                        {
                            ralveto.db.Content content = new ralveto.db.Content()
                            {
                                uuid = Guid.NewGuid().ToString("N"),
                                project_revision_id = cur.id,
                                content_type = (ralveto.db.ContentType)ide,
                            };
                            dbc.Insert(content);
                        }
                        // A type missing from the restored revision never gets a copied location,
                        // only the location-less marker when the current state has one.
                        continue;
                    }

                    // Same revision on both sides means the current state already matches, so no
                    // row is needed.
                    if ((fromParam != null) && (fromParam.project_revision_id == toParam.project_revision_id)) { continue; }

                    ralveto.db.Content content2 = new ralveto.db.Content()
                    {
                        uuid = Guid.NewGuid().ToString("N"),
                        project_revision_id = cur.id,
                        content_type = (ralveto.db.ContentType)ide,
                        location = toParam.location,
                    };
                    dbc.Insert(content2);
                }

                // Every document in the table is checked, whether or not the restored revision
                // knew it.
                var list = dbc.Table<ralveto.db.Document>();
                foreach (ralveto.db.Document doc in list)
                {
                    Responce resp_path;
                    // For non-CAD documents the path content decides whether the document exists
                    // in the restored revision; CAD documents skip this gate and go straight to
                    // the per-type loop.
                    if (doc.type != DocumentType.cad)
                    {
                        resp_path = project.queryDocumentContent(doc.id, DocumentContentType.path, from);
                        if ((resp_path == null) || (resp_path.location == null))
                        {
                            // sub_type is carried over from the current path row so the
                            // location-less marker keeps the same subtype.
                            Responce resp_path_from = project.queryDocumentContent(doc.id, DocumentContentType.path, null);
                            if ((resp_path_from != null) && (resp_path_from.location != null))
                            {
                                ralveto.db.DocumentContent content = new ralveto.db.DocumentContent()
                                {
                                    uuid = Guid.NewGuid().ToString("N"),
                                    project_revision_id = cur.id,
                                    document_id = doc.id,
                                    type = ralveto.db.DocumentContentType.path,
                                    sub_type = resp_path_from.sub_type,
                                };
                                dbc.Insert(content);
                            }
                            // The document is treated as absent in the restored revision, so its
                            // other content types are not compared.
                            continue;
                        }
                    }
                    // For non-CAD documents that passed the gate, the path type is compared again
                    // here along with every other type.
                    for (int idx = 0; idx < (int)DocumentContentType.SIZE; idx++)
                    {
                        Responce res2_path = project.queryDocumentContent(doc.id, (DocumentContentType)idx, null);
                        resp_path = project.queryDocumentContent(doc.id, (DocumentContentType)idx, from);
                        if ((resp_path == null) || (resp_path.location == null))
                        {
                            if ((res2_path != null) && (res2_path.location != null))
                            {
                                ralveto.db.DocumentContent content = new ralveto.db.DocumentContent()
                                {
                                    uuid = Guid.NewGuid().ToString("N"),
                                    project_revision_id = cur.id,
                                    document_id = doc.id,
                                    type = (ralveto.db.DocumentContentType)idx,
                                    sub_type = res2_path.sub_type,
                                };
                                dbc.Insert(content);
                            }
                            continue;
                        }

                        // resp_path is known non-null with a location here, so only equal revision
                        // ids lead to a skip.
                        if ((res2_path != null) && (resp_path.project_revision_id == res2_path.project_revision_id))
                        {
                            continue;
                        }

                        ralveto.db.DocumentContent content2 = new ralveto.db.DocumentContent()
                        {
                            uuid = Guid.NewGuid().ToString("N"),
                            project_revision_id = cur.id,
                            document_id = doc.id,
                            type = (ralveto.db.DocumentContentType)idx,
                            sub_type = resp_path.sub_type,
                            location = resp_path.location,
                        };
                        dbc.Insert(content2);
                    }
                }

                {
                    // Document parts follow the same rules as documents, but every part goes
                    // through the path gate; there is no type exemption like CAD.
                    var list2 = dbc.Table<ralveto.db.DocumentPart>();
                    foreach (ralveto.db.DocumentPart doc in list2)
                    {
                        Responce resp_path = project.queryDocumentPartContent(doc.id, DocumentContentType.path, from);
                        if ((resp_path == null) || (resp_path.location == null))
                        {
                            Responce res2_path = project.queryDocumentPartContent(doc.id, DocumentContentType.path, null);
                            if ((res2_path != null) && (res2_path.location != null))
                            {
                                ralveto.db.DocumentPartContent content = new ralveto.db.DocumentPartContent()
                                {
                                    uuid = Guid.NewGuid().ToString("N"),
                                    project_revision_id = cur.id,
                                    document_part_id = doc.id,
                                    type = ralveto.db.DocumentContentType.path,
                                    sub_type = res2_path.sub_type,
                                };
                                dbc.Insert(content);
                            }
                            continue;
                        }
                        // Reached only when the part's path exists in the restored revision.
                        for (int idx = 0; idx < (int)DocumentContentType.SIZE; idx++)
                        {
                            Responce res2_path = project.queryDocumentPartContent(doc.id, (DocumentContentType)idx, null);
                            resp_path = project.queryDocumentPartContent(doc.id, (DocumentContentType)idx, from);

                            if ((resp_path == null) || (resp_path.location == null))
                            {
                                if ((res2_path != null) && (res2_path.location != null))
                                {
                                    ralveto.db.DocumentPartContent content = new ralveto.db.DocumentPartContent()
                                    {
                                        uuid = Guid.NewGuid().ToString("N"),
                                        project_revision_id = cur.id,
                                        document_part_id = doc.id,
                                        type = (ralveto.db.DocumentContentType)idx,
                                        sub_type = res2_path.sub_type,
                                    };
                                    dbc.Insert(content);
                                }
                                continue;
                            }

                            // The same revision on both sides means this part content already
                            // matches.
                            if ((res2_path != null) && (resp_path.project_revision_id == res2_path.project_revision_id))
                            {
                                continue;
                            }

                            ralveto.db.DocumentPartContent content2 = new ralveto.db.DocumentPartContent()
                            {
                                uuid = Guid.NewGuid().ToString("N"),
                                project_revision_id = cur.id,
                                document_part_id = doc.id,
                                type = (ralveto.db.DocumentContentType)idx,
                                sub_type = resp_path.sub_type,
                                location = resp_path.location,
                            };
                            dbc.Insert(content2);
                        }
                    }
                }

                // Any row that differs produces an insert; none of the inserts here report a
                // failure through the result.
                return ResultInfo.Ok;
            }
        }

        /// <summary>
        /// Carries contents of one revision of the source project into the cur revision of the
        /// target project; collectContents must run before copyContents, which only iterates what
        /// was collected.
        /// </summary>
        private sealed class ContentCopier
        {
            /// <summary>
            /// Source project whose queries and content factories build the content objects.
            /// </summary>
            internal Project from;

            /// <summary>
            /// Revision of the source project whose contents are read.
            /// </summary>
            internal ralveto.db.ProjectRev from_rev;

            /// <summary>
            /// Must be created by the caller before collectContents; it accumulates project,
            /// document and document-part contents in that order.
            /// </summary>
            internal List<IContent> copy_contents;

            /// <summary>
            /// Revision of the target project that receives the new Content rows.
            /// </summary>
            internal ralveto.db.ProjectRev cur;
            internal Project target;

            /// <summary>
            /// Queries every slot of from_rev and adds a content object for each one that has a
            /// location; slots with no row or no location are left out, so an empty revision leaves
            /// copy_contents unchanged.
            /// </summary>
            internal ResultInfo collectContents(SQLiteConnection dbc)
            {
                // Project contents of every content type.
                for (int idx = 0; idx < (int)ralveto.db.ContentType.SIZE; idx++)
                {

                    Responce resp = from.queryContent((ralveto.db.ContentType)idx, from_rev);
                    if ((resp == null) || (resp.location == null)) { continue; }

                    // The content type is set explicitly after creation because copyContents reads
                    // it from the object when writing the row.
                    var _content = from.createContent(resp.content_id,
                        (ralveto.db.ContentType)idx, resp.location, null);
                    if (_content != null)
                    {
                        ((Content)_content).content_type = (ralveto.db.ContentType)idx;
                        copy_contents.Add(_content);
                    }
                }
                // Documents, each with its contents.
                for (int i = 0; i < 4; i++)
                {
                    // Only documents whose path content has a location are expanded into their
                    // individual content types.
                    List<Responce> doc_list = from.queryDocuments((ralveto.db.DocumentType)i,
                        DocumentContentType.path, from_rev);
                    if (doc_list == null) { continue; }

                    foreach (var doc in doc_list)
                    {
                        if (doc.location == null) { continue; }

                        for (int ii = 0; ii < (int)DocumentContentType.SIZE; ii++)
                        {
                            // doc.id from the path query identifies the document whose per-type
                            // contents are read.
                            Responce resp = from.queryDocumentContent(doc.id, (DocumentContentType)ii, from_rev);
                            if ((resp == null) || (resp.location == null)) { continue; }

                            // The document type index i is passed on, so each content object knows
                            // which kind of document it came from.
                            var _doc = from.createDocumentContent(resp.content_id,
                                (ralveto.db.DocumentType)i, (ralveto.db.DocumentContentType)ii, resp.sub_type, resp.location, null);
                            if (_doc != null)
                            {
                                copy_contents.Add(_doc);
                            }
                        }
                    }
                }
                // Document parts, each with its contents.
                for (int i = 0; i < 2; i++)
                {
                    // Document parts are gathered the same way, with the part type index in place
                    // of the document type.
                    List<Responce> doc_list = from.queryDocumentParts((ralveto.db.DocumentPartType)i,
                        DocumentContentType.path, from_rev);
                    if (doc_list == null) { continue; }

                    foreach (var doc in doc_list)
                    {
                        if (doc.location == null) { continue; }

                        for (int ii = 0; ii < (int)DocumentContentType.SIZE; ii++)
                        {
                            // Parts are addressed by part_id, not by the id used for documents
                            // above.
                            Responce resp = from.queryDocumentPartContent(doc.part_id, (DocumentContentType)ii, from_rev);
                            if ((resp == null) || (resp.location == null)) { continue; }

                            var _doc = from.createDocumentPartContent(resp.content_id,
                                (ralveto.db.DocumentPartType)i, (ralveto.db.DocumentContentType)ii, resp.sub_type, resp.location, null);
                            if (_doc != null)
                            {
                                copy_contents.Add(_doc);
                            }
                        }
                    }
                }

                // Returns Ok even when nothing was collected.
                return ResultInfo.Ok;
            }

            /// <summary>
            /// Copies each collected content's file from the source project folder into the target
            /// and records a Content row for cur, inside the source project's
            /// try_transaction_rollback.
            /// </summary>
            internal ResultInfo copyContents(SQLiteConnection dbc)
            {
                ResultInfo res = from.try_transaction_rollback(
                    conn =>
                    {
                        foreach (IContent content in copy_contents)
                        {
                            // The file copy comes before the insert, so a row is only written for
                            // content whose copy reported Ok.
                            ResultInfo contentMoveRes = target.copyContentLocation(content, from.Prj4_FolderPath(), null);
                            if (content == null || contentMoveRes.res != Result.Ok)
                            {
                                // The first failing copy ends the loop; its IOError result is what
                                // try_transaction_rollback receives, and rows inserted for earlier
                                // contents came before it.
                                return new ResultInfo(Result.IOError, "file move/copy fault", null);
                            }

                            // The location comes from the content's responce, the value
                            // collectContents passed to the factory.
                            ralveto.db.Content row = new ralveto.db.Content()
                            {
                                uuid = Guid.NewGuid().ToString("N"),
                                project_revision_id = cur.id,
                                content_type = ((Content)content).content_type,
                                location = ((Content)content).responce.location,
                            };
                            dbc.Insert(row);
                        }

                        return ResultInfo.Ok;
                    });

                // The result of try_transaction_rollback is returned unchanged.
                return res;
            }
        }

        /// <summary>
        /// Stamps the current revision with a fixed project version and can strip editor content in
        /// the same pass.
        /// </summary>
        private sealed class RevisionVersionMarker
        {
            internal ralveto.db.ProjectRev cur;
            internal bool exclude_editor_content;
            internal Project project;

            /// <summary>
            /// Reloads cur's row by id so the stored row is updated rather than the cached object
            /// alone; First fails if cur's row is missing.
            /// </summary>
            internal ResultInfo markVersion(SQLiteConnection dbc)
            {
                ralveto.db.ProjectRev found = dbc.Table<ralveto.db.ProjectRev>().Where(
                    row => row.id == cur.id
                    ).First();

                // Both the stored row and the cached cur get the same version string, so callers
                // that hold cur see the change without rereading.
                cur.project_version = found.project_version = "v4.00";

                dbc.Update(found);

                // Editor content is removed only after the version is written, using the same
                // connection.
                if (exclude_editor_content) { project.prj4_remove_editor_content(dbc); }

                return ResultInfo.Ok;
            }
        }

        /// <summary>
        /// Holds cur, the clearing callback, the editor-content switch and the project together; no
        /// logic of its own is shown.
        /// </summary>
        private sealed class CloudFlagContext
        {
            internal ralveto.db.ProjectRev cur;
            internal Action<IContent> clearCloudFlag;
            internal bool exclude_editor_content;
            internal Project project;
        }

        /// <summary>
        /// Passes every present content of the current state to clearCloudFlag, then empties the
        /// cloud tracking tables.
        /// </summary>
        private sealed class CloudFlagClearer
        {
            /// <summary>
            /// Called once for each content object rebuilt from its stored row; what clearing means
            /// is left to this callback.
            /// </summary>
            internal Action<IContent> clearCloudFlag;
            internal Project project;

            /// <summary>
            /// Visits project contents, then documents, then document parts, each with no revision
            /// given, so only the current state is touched.
            /// </summary>
            internal ResultInfo clearAll(SQLiteConnection dbc)
            {
                for (int i = 0; i < (int)ralveto.db.ContentType.SIZE; i++)
                {
                    Responce resp = project.queryContent((ralveto.db.ContentType)i, null);
                    if ((resp != null) && (resp.location != null))
                    {
                        // The row is reread by content_id so the callback gets the stored id, type
                        // and location rather than the query result.
                        ralveto.db.Content content = dbc.Table<ralveto.db.Content>().Where(
                            row => row.id == resp.content_id
                            ).First();
                        clearCloudFlag(project.createContent(content.id, content.content_type, content.location, null));
                    }
                }

                foreach (ralveto.db.Document doc in dbc.Table<ralveto.db.Document>())
                {
                    Responce resp_path = project.queryDocumentContent(doc.id, ralveto.db.DocumentContentType.path, null);
                    // As in the restore, a document counts as present only when its path content
                    // has a location; its other types are visited only then.
                    if ((resp_path != null) && (resp_path.location != null))
                    {
                        for (int i = 0; i < (int)ralveto.db.DocumentContentType.SIZE; i++)
                        {
                            Responce resp = project.queryDocumentContent(doc.id, (ralveto.db.DocumentContentType)i, null);
                            if ((resp != null) && (resp.location != null))
                            {
                                ralveto.db.DocumentContent content = dbc.Table<ralveto.db.DocumentContent>().Where(
                                    row => row.id == resp.content_id
                                    ).First();
                                clearCloudFlag(project.createDocumentContent(content.id,
                                    doc.type, content.type, content.sub_type, content.location, null));
                            }
                        }
                    }
                }

                // Document parts are handled like documents, with the part's own type passed to
                // the factory.
                foreach (ralveto.db.DocumentPart part in dbc.Table<ralveto.db.DocumentPart>())
                {
                    Responce resp_path = project.queryDocumentPartContent(part.id, ralveto.db.DocumentContentType.path, null);
                    if ((resp_path != null) && (resp_path.location != null))
                    {
                        for (int i = 0; i < (int)ralveto.db.DocumentContentType.SIZE; i++)
                        {
                            Responce resp = project.queryDocumentPartContent(part.id, (ralveto.db.DocumentContentType)i, null);
                            if ((resp != null) && (resp.location != null))
                            {
                                ralveto.db.DocumentPartContent content = dbc.Table<ralveto.db.DocumentPartContent>().Where(
                                    row => row.id == resp.content_id
                                    ).First();
                                clearCloudFlag(project.createDocumentPartContent(content.id,
                                    part.type, content.type, content.sub_type, content.location, null));
                            }
                        }
                    }
                }

                // The fingerprint table is checked first because it may not exist in every project
                // database, while CloudContent is deleted from unconditionally.
                if (Project.isExistTableCloudFileFingerprint(dbc))
                {
                    foreach (ralveto.db.CloudFileFingerprint cff in dbc.Table<ralveto.db.CloudFileFingerprint>())
                    {
                        dbc.Delete(cff);
                    }
                }

                // Rows are deleted one at a time; an empty table simply deletes nothing.
                foreach (ralveto.db.CloudContent cloud_content in dbc.Table<ralveto.db.CloudContent>())
                {
                    dbc.Delete(cloud_content);
                }

                // The result is Ok whenever the loops finish; a missing row makes First fail
                // before this point.
                return new ResultInfo(Result.Ok, null, null);
            }
        }

        /// <summary>
        /// Reads one property as an int; set type, run read with a connection, then take res.
        /// </summary>
        private sealed class PropIntReader
        {
            internal ralveto.db.ProjectPropType type;
            internal int res;

            /// <summary>
            /// First fails when no ProjectProp row has this type as its id, so res is only set for
            /// stored properties.
            /// </summary>
            internal ResultInfo read(SQLiteConnection dbc)
            {
                res = dbc.Table<ralveto.db.ProjectProp>().Where(
                    row => row.id == type
                    ).First().asInt;
                return ResultInfo.Ok;
            }
        }

        /// <summary>
        /// Same pattern as the int reader, converting the property with asBool.
        /// </summary>
        private sealed class PropBoolReader
        {
            internal ralveto.db.ProjectPropType type;
            internal bool res;

            internal ResultInfo read(SQLiteConnection dbc)
            {
                res = dbc.Table<ralveto.db.ProjectProp>().Where(
                    row => row.id == type
                    ).First().asBool;
                return ResultInfo.Ok;
            }
        }

        /// <summary>
        /// Same pattern, converting the property with asString.
        /// </summary>
        private sealed class PropStringReader
        {
            internal ralveto.db.ProjectPropType type;
            internal string res;

            internal ResultInfo read(SQLiteConnection dbc)
            {
                res = dbc.Table<ralveto.db.ProjectProp>().Where(
                    row => row.id == type
                    ).First().asString;
                return ResultInfo.Ok;
            }
        }

        /// <summary>
        /// Same pattern, converting the property with asDateTime.
        /// </summary>
        private sealed class PropDateTimeReader
        {
            internal ralveto.db.ProjectPropType type;
            internal DateTime res;

            internal ResultInfo read(SQLiteConnection dbc)
            {
                res = dbc.Table<ralveto.db.ProjectProp>().Where(
                    row => row.id == type
                    ).First().asDateTime;
                return ResultInfo.Ok;
            }
        }

        private sealed partial class PropBlobReader
        {
            /// <summary>
            /// Property to read; the other part of this partial class fills res.
            /// </summary>
            internal ralveto.db.ProjectPropType type;
            internal byte[] res;
        }
    }
}
