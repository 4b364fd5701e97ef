/*
 * Private helpers nested in Project hold the state for SQLite connection callbacks that work on
 * project revisions (branches). They check whether a branch holds anything, delete a branch's
 * rows, delete every branch of one type, and find the source and target revisions for moving
 * import content into the viewer branch. The caller sets each helper's fields (cur, project,
 * branchType, the move arguments) before calling its method, which takes the open SQLiteConnection
 * and returns a ResultInfo. The scope classes only group references to the row being handled and
 * its owning helper; none of them holds logic of its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using amazon.lib;
using vim;
using ralveto.db;
using SQLite;

namespace ralveto {
    public partial class Project : IEnumerable<ProjectEntry>, IDisposable {
        private sealed partial class BranchEmptyCheck {
            /// <summary>
            /// The return value is always Ok; the answer goes into the empty field, which is set to
            /// true only when every check below finds nothing for cur. Any early return leaves
            /// empty unchanged.
            /// </summary>
            internal amazon.lib.ResultInfo check (SQLite.SQLiteConnection dbc) {
                SQLite.TableQuery<ralveto.db.Content> contents;
                // Any Content row tied to the current revision is enough to count the branch as
                // non-empty, so the later checks are skipped.
                contents = dbc.Table<ralveto.db.Content>().Where(row => row.project_revision_id == cur.id);
                if (contents != null && contents.Count() > 0) {
                    return amazon.lib.ResultInfo.Ok;
                }
                SQLite.TableQuery<ralveto.db.DocumentContent> documentContents = dbc.Table<ralveto.db.DocumentContent>().Where(row => row.project_revision_id == cur.id);

                if (documentContents != null && documentContents.Count() > 0)
                {
                    // When no_sync_vimed is false, any document content row in the revision counts
                    // as content. When it is true, rows of type body, import, property or
                    // user_property count only if their document is not cad, and a row of any
                    // other type counts at once.
                    if (no_sync_vimed)
                    {
                        foreach (ralveto.db.DocumentContent item in documentContents)
                        {
                            if (item.type == ralveto.db.DocumentContentType.body
                                || item.type == ralveto.db.DocumentContentType.import
                                || item.type == ralveto.db.DocumentContentType.property
                                || item.type == ralveto.db.DocumentContentType.user_property)
                            {
                                ralveto.db.Responce responce_body = this.project.queryDocumentContent(item.document_id, item.type, null);
                                // A row whose document content can't be fetched is skipped, so it
                                // neither counts as content nor stops the loop.
                                if (responce_body == null) { continue; }
                                ralveto.db.DocumentType type = responce_body.document_type;
                                if (type != ralveto.db.DocumentType.cad)
                                {
                                    return amazon.lib.ResultInfo.Ok;
                                }
                            }
                            else
                            {
                                return amazon.lib.ResultInfo.Ok;
                            }
                        }
                    }
                    else
                    {
                        return amazon.lib.ResultInfo.Ok;
                    }
                }
                // When no_sync_vimed is false and the host runtime is Native or Unity, cad
                // documents are also checked for files that exist on the local machine. This check
                // runs only after the document content rows gave no answer.
                if (!no_sync_vimed)
                {
                    if (vim.HostApp.runtime == vim.HostApp.Runtime.Native || vim.HostApp.runtime == vim.HostApp.Runtime.Unity)
                    {
                        // Unlike the table queries above, this call is not given cur's id, so the
                        // documents it returns are not filtered by revision here.
                        List<ralveto.db.Responce> cadDocuments = this.project.queryDocuments(ralveto.db.DocumentType.cad, ralveto.db.DocumentContentType.path, null);
                        if (cadDocuments != null)
                        {
                            foreach (ralveto.db.Responce item2 in cadDocuments)
                            {
                                if (item2.location != null)
                                {
                                    ralveto.db.Responce responce_body2 = this.project.queryDocumentContent(item2.id, ralveto.db.DocumentContentType.body, null);
                                    if (responce_body2 != null && responce_body2.location != null)
                                    {
                                        ralveto.Project.CadContent p = new ralveto.Project.CadContent(this.project, responce_body2);
                                        int pathes = p.Pathes();
                                        // Paths are walked by index from 0 to Pathes() - 1, and
                                        // empty entries are skipped. The first path counts as
                                        // content if its location has the bit with value 2 clear
                                        // in cloud_flags and IsLocalExistByIndex finds the file.
                                        // For example, a path with cloud_flags 3 is passed over,
                                        // while one with cloud_flags 1 and a local file makes the
                                        // branch non-empty.
                                        for (int i = 0; i < pathes; i++)
                                        {
                                            if (!p.IsEmpty(i))
                                            {
                                                ItemLocation location = p.GetLocation(i);
                                                if ((location.cloud_flags & 2) == 0 && p.IsLocalExistByIndex(i, null))
                                                {
                                                    return amazon.lib.ResultInfo.Ok;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Document part contents are checked last. Only if none exist is the branch marked
                // empty.
                SQLite.TableQuery<ralveto.db.DocumentPartContent> partContents = dbc.Table<ralveto.db.DocumentPartContent>().Where(row => row.project_revision_id == cur.id);
                if (partContents != null && partContents.Count() > 0) {
                    return amazon.lib.ResultInfo.Ok;
                }
                empty = true;
                return amazon.lib.ResultInfo.Ok;
            }
        }

        /// <summary>
        /// Deletes every row that belongs to revision cur. Content, DocumentContent and
        /// DocumentPartContent rows are matched by project_revision_id, and Document and
        /// DocumentPart rows by created_project_revision_id.
        /// </summary>
        private sealed class BranchRowsDeleter {
            internal ralveto.db.ProjectRev cur;

            /// <summary>
            /// When true, the ProjectRev row itself is removed after its rows. When false, the
            /// branch record stays and only its contents are cleared.
            /// </summary>
            internal bool deleteBranchRecord;

            public BranchRowsDeleter() {
            }

            /// <summary>
            /// Rows that refer to documents or parts are removed before the documents and parts
            /// themselves, and the revision row goes last, so no row is left pointing at something
            /// already deleted. The method always returns Ok.
            /// </summary>
            internal amazon.lib.ResultInfo delete(SQLite.SQLiteConnection dbc)
            {
                SQLite.TableQuery<ralveto.db.Content> contents;
                contents = dbc.Table<ralveto.db.Content>().Where(row => row.project_revision_id == cur.id);

                if (contents != null)
                {
                    foreach (ralveto.db.Content item in contents)
                    {
                        // Each row is deleted by its primary key id, one statement per row.
                        dbc.Delete<ralveto.db.Content>(item.id);
                    }
                }
                SQLite.TableQuery<ralveto.db.DocumentContent> documentContents = dbc.Table<ralveto.db.DocumentContent>().Where(row => row.project_revision_id == cur.id);
                if (documentContents != null)
                {
                    foreach (ralveto.db.DocumentContent item2 in documentContents)
                    {
                        dbc.Delete<ralveto.db.DocumentContent>(item2.id);
                    }
                }
                SQLite.TableQuery<ralveto.db.Document> documents = dbc.Table<ralveto.db.Document>().Where(row => row.created_project_revision_id == cur.id);
                if (documents != null)
                {
                    foreach (ralveto.db.Document item3 in documents)
                    {
                        dbc.Delete<ralveto.db.Document>(item3.id);
                    }
                }
                SQLite.TableQuery<ralveto.db.DocumentPartContent> partContents = dbc.Table<ralveto.db.DocumentPartContent>().Where(row => row.project_revision_id == cur.id);

                if (partContents != null && partContents != null)
                {
                    foreach (ralveto.db.DocumentPartContent item4 in partContents)
                    {
                        dbc.Delete<ralveto.db.DocumentPartContent>(item4.id);
                    }
                }
                SQLite.TableQuery<ralveto.db.DocumentPart> parts = dbc.Table<ralveto.db.DocumentPart>().Where(row => row.created_project_revision_id == cur.id);
                if (parts != null)
                {
                    foreach (ralveto.db.DocumentPart item5 in parts)
                    {
                        dbc.Delete<ralveto.db.DocumentPart>(item5.id);
                    }
                }
                // This step runs only after every dependent row of the revision has been removed.
                if (this.deleteBranchRecord)
                {
                    dbc.Delete<ralveto.db.ProjectRev>(this.cur.id);
                }
                return amazon.lib.ResultInfo.Ok;
            }
        }
        /// <summary>
        /// Deletes every revision whose branch_type equals branchType by passing each one to the
        /// owning project's Prj4_deleteBranch.
        /// </summary>
        private sealed class BranchTypeDeleter {
            internal ralveto.db.ProjectBranchType branchType;

            internal Project project;

            public BranchTypeDeleter() {
            }

            internal amazon.lib.ResultInfo deleteAll(SQLite.SQLiteConnection dbc)
            {
                SQLite.TableQuery<ralveto.db.ProjectRev> branches;
                branches = dbc.Table<ralveto.db.ProjectRev>().Where(row => row.branch_type == branchType);

                if (branches != null)
                {
                    // The first branch that fails to delete stops the loop and returns SQLError.
                    // Later branches are not tried, and branches deleted before the failure are
                    // not restored here. If no branch matches, the result is Ok.
                    foreach (ralveto.db.ProjectRev item in branches)
                    {
                        if (!this.project.Prj4_deleteBranch(item, true))
                        {
                            return new amazon.lib.ResultInfo(amazon.lib.Result.SQLError, null, null);
                        }
                    }
                }
                return amazon.lib.ResultInfo.Ok;
            }
        }
        /// <summary>
        /// Holds the source revision cur, the collected move_contents and branch_folder for moving
        /// a branch's content. The row scopes share one MainRevisionScope, so each of them can
        /// reach both main_rev and this mover.
        /// </summary>
        private sealed class BranchContentMove {
            internal ralveto.db.ProjectRev cur;

            internal List<ralveto.Project.IContent> move_contents;

            internal string branch_folder;

            internal Project project;

            public BranchContentMove() {
            }

            internal sealed class MainRevisionScope
            {
                internal ralveto.db.ProjectRev main_rev;

                internal ralveto.Project.BranchContentMove move;

                public MainRevisionScope()
                {
                }
            }
            internal sealed class ContentRowScope
            {
                internal ralveto.db.Content item;

                internal ralveto.Project.BranchContentMove move;

                internal ralveto.Project.BranchContentMove.MainRevisionScope mainRevision;
            }
            internal sealed class DocumentContentRowScope
            {
                internal ralveto.db.DocumentContent item;

                internal ralveto.Project.BranchContentMove move;

                internal ralveto.Project.BranchContentMove.MainRevisionScope mainRevision;
            }
            internal sealed class PartContentRowScope
            {
                internal ralveto.db.DocumentPartContent item;

                internal ralveto.Project.BranchContentMove move;

                internal ralveto.Project.BranchContentMove.MainRevisionScope mainRevision;
            }
        }
        private sealed class BranchContentTransfer {
            /// <summary>
            /// Documents are keyed by uuid and filled only through addChange, so each uuid appears
            /// at most once.
            /// </summary>
            internal Dictionary<string, IDocument> changes;

            internal MoveImportToViewerArgs moveImportToViewerArgs;

            internal ralveto.db.ProjectRev from;

            internal ralveto.db.ProjectRev to;

            internal List<ralveto.Project.IContent> move_contents;

            internal bool viewerSceneChanged;

            internal bool editorSettingsChanged;

            internal Action<string> addChangedDocument;

            internal List<string> view_added;

            internal List<string> sheet_added;

            internal List<string> track_added;

            internal string from_folder;

            internal Project project;

            public BranchContentTransfer() {
            }

            /// <summary>
            /// Adds the cached document for uuid to changes. Nothing happens when changes is null,
            /// when the uuid is already present, or when documents_cache has no entry for it.
            /// </summary>
            internal void addChange(string uuid)
            {
                IDocument item;

                // The ContainsKey test keeps Dictionary.Add from throwing on a second call with
                // the same uuid. For example, calling addChange("a") twice leaves one entry.
                if ((this.changes != null) && (!this.changes.ContainsKey(uuid)) &&
                    this.project.documents_cache.TryGetValue(uuid, out item))
                {
                    this.changes.Add(uuid, item);
                }
            }
            internal sealed class DocumentContentScope
            {
                internal ralveto.db.DocumentContent c;

                public DocumentContentScope()
                {
                }
            }
            internal sealed class DocumentScope
            {
                internal ralveto.db.Document _doc;

                internal ralveto.Project.BranchContentTransfer.DocumentContentScope contentScope;
            }

            internal sealed class ContentRowScope
            {
                internal ralveto.db.Content item;

                internal ralveto.Project.BranchContentTransfer transfer;
            }
            internal sealed class DocumentContentRowScope
            {
                internal ralveto.db.DocumentContent item;

                internal ralveto.Project.BranchContentTransfer transfer;
            }
            internal sealed class ResponceBodyScope
            {
                internal ralveto.db.Responce responce_body;

                internal ralveto.Project.BranchContentTransfer transfer;
            }

            internal sealed class PartContentRowScope
            {
                internal ralveto.db.DocumentPartContent item;

                internal ralveto.Project.BranchContentTransfer transfer;
            }
        }
        /// <summary>
        /// Finds the two revisions for moving import content into the viewer branch: from is the
        /// import revision named in the arguments, and to is the viewer branch.
        /// </summary>
        private sealed class ImportToViewerMove {
            internal vim.MoveImportToViewerArgs moveImportToViewerArgs;

            internal ralveto.db.ProjectRev from;

            internal ralveto.db.ProjectRev to;

            internal Project project;

            public ImportToViewerMove() {
            }

            /// <summary>
            /// First throws when no ProjectRev has import_revision_id, so the argument must name an
            /// existing revision. On success from is set and the result is Ok.
            /// </summary>
            internal amazon.lib.ResultInfo loadImportRevision(SQLite.SQLiteConnection dbc)
            {
                this.from = dbc.Table<ralveto.db.ProjectRev>().Where(row => row.id == moveImportToViewerArgs.import_revision_id).First();
                return amazon.lib.ResultInfo.Ok;
            }

            /// <summary>
            /// Uses the first existing viewer branch. If there is none, the method asks the project
            /// to create one and then reads the new row back.
            /// </summary>
            internal amazon.lib.ResultInfo findOrCreateViewerBranch(SQLite.SQLiteConnection dbc)
            {
                this.to = dbc.Table<ralveto.db.ProjectRev>().Where(row => row.branch_type == ralveto.db.ProjectBranchType.viewer).FirstOrDefault();
                if (this.to == null)
                {
                    // A failed creation returns SQLError and leaves to null.
                    if (!this.project.Prj4_createRevisionBranch(ralveto.db.ProjectBranchType.viewer, false, true))
                    {
                        return new amazon.lib.ResultInfo(amazon.lib.Result.SQLError, null, null);
                    }
                    // First is used here because the viewer branch was just created, so the query
                    // is expected to find a row.
                    this.to = dbc.Table<ralveto.db.ProjectRev>().Where(row => row.branch_type == ralveto.db.ProjectBranchType.viewer).First();
                }
                return amazon.lib.ResultInfo.Ok;
            }
        }
        private sealed partial class RevisionRestore {
            internal int rev_number;

            internal ralveto.db.ProjectRev cur;

            /// <summary>
            /// Reference to the owning Project, as the other helpers here hold, so that code
            /// working with this state can call the project's instance methods.
            /// </summary>
            internal Project project;

            public RevisionRestore() {
            }
        }
    }
}
