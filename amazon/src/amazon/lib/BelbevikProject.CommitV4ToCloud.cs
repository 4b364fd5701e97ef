/*
 * Promotes the project's latest local revision to a main revision in the SQLite project database
 * and uploads its contents to S3, with helpers that prune revision data and keep the
 * LAST_REVISION_ID property in step. updateV4 drives the flow. First, commitV4ToCloud snapshots
 * the branch's Content and Document rows, rewrites the branch as MAIN with the given number, calls
 * Prj4_createRevisionBranch for a new LOCAL branch and uploads the gathered contents through
 * Postdata.put. Afterwards, COMMIT revisions are turned into MAIN and LAST_REVISION_ID is raised
 * to the highest number seen, on success and on a cancel request alike. UploadItem and ContentPath
 * are plain holders for upload bookkeeping.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Core;
using Amazon.S3;
using Amazon.S3.Model;
using SQLite;

using amazon.lib.db;


namespace amazon.lib
{
    partial class BelbevikProject : ralveto.Project
    {

        /// <summary>
        /// Sets LAST_REVISION_ID to the number of the revision row whose id Prj4_QueryLastRevision
        /// reports for the MAIN branch type. The row lookup runs inside the delegate, and the
        /// property write comes after it, so a missing row leaves the property untouched and the
        /// method returns Ok.
        /// </summary>
        ResultInfo updateProjectPropLastRevisionV4()
        {
            ResultInfo ret = ResultInfo.Ok;
            log.startGroup("BelbevikProject.updateProjectPropLastRevisionV4");
            ralveto.db.ProjectRev last_main_rev = null;
            vim.Util.ex(delegate(SQLiteConnection dbc)
            {
                int id = Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.MAIN);
                // An id of 0 means no MAIN revision was reported, so no row is looked up and the
                // property stays as it is.
                if (id != 0)
                {
                    last_main_rev = dbc.Table<ralveto.db.ProjectRev>().Where(row => row.id == id).FirstOrDefault();
                }
                return ResultInfo.Ok;
            });

            if (last_main_rev != null)
            {
                ret = Prj4_PropSet(ralveto.db.ProjectPropType.LAST_REVISION_ID, last_main_rev.number);
            }
            log.stopGroup();
            return ret;
        }

        /// <summary>
        /// Deletes the DOCUMENT_MODEL content rows of doc in revision cur, but only when doc has at
        /// least one DocumentPart created in that same revision. Otherwise nothing is deleted and
        /// ERROR_CANCEL is returned, so callers can tell the two cases apart.
        /// </summary>
        ResultInfo deleteOldPartsData(ralveto.db.ProjectRev cur, ralveto.Project.Document doc)
        {
            return vim.Util.ex(delegate(SQLiteConnection dbc)
            {
                bool exist_parts;
                var docs = dbc.Table<ralveto.db.DocumentPart>().Where(row =>
                    row.created_project_revision_id == cur.id &&
                    row.document_id == doc.id
                );

                exist_parts = docs != null && docs.Count() > 0;

                if (exist_parts)
                {
                    var dcontent = dbc.Table<ralveto.db.DocumentContent>().Where(row =>
                        row.project_revision_id == cur.id &&
                        row.document_id == doc.id &&
                        row.type == ralveto.db.ContentType.DOCUMENT_MODEL
                    );

                    if(dcontent != null)
                    {
                        foreach (var item in dcontent)
                        {
                            dbc.Delete(item);
                        }
                    }
                    return ResultInfo.Ok;
                }

                return new ResultInfo(Result.ERROR_CANCEL);
            });
        }

        /// <summary>
        /// Removes every Content row of revision cur except those of type
        /// ESTIMATING_REPORT_ITEM_LIST, which are kept; ESTIMATING_SETTINGS rows go as well.
        /// Returns Ok whether or not any row matched.
        /// </summary>
        ResultInfo deleteOldContentData(ralveto.db.ProjectRev cur)
        {
            return vim.Util.ex(delegate(SQLiteConnection dbc)
            {
                bool eSettingsChanged = false;
                bool removed = false;
                var contents = dbc.Table<ralveto.db.Content>().Where(row => 
                    row.project_revision_id == cur.id
                );
                if (contents != null && contents.Count() >0)
                {
                    foreach (var item in contents)
                    {
                        if (item.content_type == ralveto.db.ContentType.ESTIMATING_SETTINGS)
                        {
                            dbc.Delete(item);
                            eSettingsChanged = true;
                        }
                        else if(item.content_type != ralveto.db.ContentType.ESTIMATING_REPORT_ITEM_LIST)
                        {
                            dbc.Delete(item);
                            removed = true;
                        }
                    }
                }
                return ResultInfo.Ok;
            });
        }

        /// <summary>
        /// Commits the last branch as main revision commit_branch_number and uploads its contents
        /// under branch_folder. Rows are read into the JSON lists first, because the later database
        /// step renumbers the branch and opens a new local one. The objects to upload are then
        /// fetched by the revision and item uuids kept in those lists. The database changes are
        /// made before the upload, so an upload failure returns ERROR_WRITE with the branch already
        /// promoted.
        /// </summary>
        ResultInfo commitV4ToCloud(string branch_folder, int commit_branch_number, ralveto.ProgressAsyncInterface progress)
        {
            // local_branch must org(ProjectRev.number = 0)
            ResultInfo res = ResultInfo.Ok;
            log.startGroup("commitV4ToCloud start");
            List<ralveto.Project.IContent> all_content = new List<ralveto.Project.IContent>();
            ralveto.Project.IContent trumbContent = null;

            var branch = Prj4_LastBranchGet();

            List<ContentJsonTo> contentsJson = new List<ContentJsonTo>();
            List<DocumentJsonTo> docsJson = new List<DocumentJsonTo>();
            List<DocumentContentJsonTo> documentContentsJson = new List<DocumentContentJsonTo>();
            List<DocumentPartJsonTo> docPartsJson = new List<DocumentPartJsonTo>();
            List<DocumentPartContentJsonTo> documentPartContentsJson = new List<DocumentPartContentJsonTo>();

            res = vim.Util.ex(delegate(SQLiteConnection dbc)
            {
                // Snapshots the branch's own content rows; the uuids kept here are used after
                // promotion to load the objects to upload.
                var query = dbc.Table<ralveto.db.Content>().Where(row =>
                    row.project_revision_id == branch.id
                    );
                if (query != null) {
                    foreach (ralveto.db.Content row in query) {
                        ContentJsonTo item = new ContentJsonTo(row);
                        contentsJson.Add(item);
                    }
                }
                return ResultInfo.Ok;
            });
            if (!res.IsOk) { return res; }
            res = vim.Util.ex(delegate(SQLiteConnection dbc)
            {
                // Documents are matched by the revision that created them rather than by a plain
                // revision id column.
                var query = dbc.Table<ralveto.db.Document>().Where(row =>
                    row.created_project_revision_id == branch.id
                );
                if (query != null)
                {
                    foreach (var row in query)
                    {
                        DocumentJsonTo item = new DocumentJsonTo(row);
                        docsJson.Add(item);
                    }
                }

                return ResultInfo.Ok;
            });
            if (!res.IsOk) { return res; }
            // Rewrites the branch row in place as MAIN with the commit number and a cleared
            // folder, keeping the old number to find a MAIN revision that already carries it.
            res = vim.Util.ex(delegate(SQLiteConnection dbc)
            {
                branch.branch_folder = null;
                int cur_branch_number = branch.number;
                branch.number = commit_branch_number;
                branch.branch_type = ralveto.db.ProjectBranchType.MAIN;

                ralveto.db.ProjectRev exsit_branch = dbc.Table<ralveto.db.ProjectRev>().Where( row =>
                    row.number == cur_branch_number &&
                    row.branch_type == ralveto.db.ProjectBranchType.MAIN
                ).FirstOrDefault();
                // With no MAIN revision at the old number, LAST_REVISION_ID becomes -1 for a
                // nonzero commit number and 0 for commit number 0. When one exists, the property
                // is set to the commit number only if that is exactly one above the old number:
                // old 3 with commit 4 gives 4, while old 3 with commit 6 leaves it unchanged.
                if (exsit_branch == null)
                {
                    // local work
                    if (branch.number != 0)
                    {
                        dbc.Update(new ralveto.db.ProjectProp{id = ralveto.db.ProjectPropType.LAST_REVISION_ID, asInt = -1});
                    }
                    else
                    {
                        dbc.Update(new ralveto.db.ProjectProp { id = ralveto.db.ProjectPropType.LAST_REVISION_ID, asInt = branch.number});
                    }
                }
                else
                {
                    // branch up
                    if (exsit_branch.number + 1 == branch.number)
                    {
                        // ok
                        dbc.Update(new ralveto.db.ProjectProp{id = ralveto.db.ProjectPropType.LAST_REVISION_ID, asInt = branch.number});
                    }

                }
                // The branch row is saved only after the property decisions, which need its old
                // number, and BRANCH_ID is then pointed at it.
                dbc.Update(branch);
                dbc.Update(new ralveto.db.ProjectProp{ id = ralveto.db.ProjectPropType.BRANCH_ID, asInt = branch.id});

                // The new LOCAL branch is created and TUTORIAL_OFF cleared inside the same
                // delegate as the promotion, before any upload takes place.
                Prj4_createRevisionBranch(ralveto.db.ProjectBranchType.LOCAL, true, true);
                Prj4_PropSet(ralveto.db.ProjectPropType.TUTORIAL_OFF, false);

                return ResultInfo.Ok;
            });

            if (!res.IsOk) { return res; }

            // Thumbnail content is passed to the upload separately; if several thumbnail rows
            // exist, the last one read wins. Every other content item is uploaded in the order
            // read.
            foreach (var item in contentsJson)
            {
                if (item.@get().content_type == ralveto.db.ContentType.THUMBNAIL)
                {
                    trumbContent = Prj4_ContentGet(item.revision_uuid, item.uuid);
                }
                else
                {
                    all_content.Add(Prj4_ContentGet(item.revision_uuid, item.uuid));
                }
            }

            // Each document is reloaded through Prj4_DocGetV4, and all of its content objects join
            // the same upload list as the plain contents.
            foreach (var item in docsJson)
            {
                ralveto.Project.Document doc = Prj4_DocGetV4(item.revision_uuid, item.uuid);
                foreach (var content in doc.content)
                {
                    all_content.Add(content);
                }
            }

            vim.S3File s3 = new vim.S3File(this, getS3Key());
            // Any upload failure is reported as ERROR_WRITE, replacing whatever detail up_res
            // carried.
            var up_res = Postdata.put(s3, branch_folder, trumbContent, all_content, progress);
            if (!up_res.IsOk) {
                return new ResultInfo(Result.ERROR_WRITE);
            }

            log.stopGroup();
            return res;
        }

        /// <summary>
        /// Turns every COMMIT revision into MAIN and raises LAST_REVISION_ID to the highest number
        /// among them when that exceeds the stored value. For example, a stored 4 with commit
        /// revisions 5 and 7 ends at 7 with revision 7 as target; with only revision 3 it stays 4
        /// and no target is chosen. The target's home viewpoint is applied unless TUTORIAL_OFF is
        /// set or the project is empty.
        /// </summary>
        ResultInfo updateV4_rollback()
        {

            ResultInfo ret = vim.Util.ex(delegate(SQLiteConnection dbc)
            {
                int prop = Prj4_PropAsInt(ralveto.db.ProjectPropType.LAST_REVISION_ID);
                var rows = dbc.Table<ralveto.db.ProjectRev>().Where(row =>
                    row.branch_type == ralveto.db.ProjectBranchType.COMMIT
                );
                ralveto.db.ProjectRev target_commit_branch = null;
                foreach (ralveto.db.ProjectRev b in rows)
                {
                    b.branch_type = ralveto.db.ProjectBranchType.MAIN;
                    dbc.Update(b);

                    // Strictly greater keeps the first row among equal numbers and leaves the
                    // target null when no commit number exceeds the stored value.
                    if (prop < b.number)
                    {
                        prop = b.number;
                        target_commit_branch = b;
                    }
                }

                if (target_commit_branch != null)
                {
                    if (Prj4_PropAsBool(ralveto.db.ProjectPropType.TUTORIAL_OFF) == false && Prj4_IsEmpty() == false)
                    {
                        prj4_HomeViewPointSet(target_commit_branch.home_viewpoint_uuid);
                    }
                }

                // The property is written even when no commit revision was found, with its
                // unchanged value.
                return Prj4_PropSet(ralveto.db.ProjectPropType.LAST_REVISION_ID, prop);
            });

            return ret;
        }

        
        /// <summary>
        /// Runs the commit and upload, then settles the revision state. A cancel request overrides
        /// the commit's result with ERROR_CANCEL and runs updateV4_rollback, whose result is
        /// ignored. On success, the same COMMIT-to-MAIN pass runs, and
        /// updateProjectPropLastRevisionV4 then recalculates LAST_REVISION_ID from the last MAIN
        /// revision. A failed commit without a cancel request returns its error and skips both
        /// passes.
        /// </summary>
        ResultInfo updateV4(string branch_folder, int commit_branch_number, ralveto.ProgressAsyncInterface progress)
        {
            ResultInfo res = commitV4ToCloud(branch_folder, commit_branch_number, progress);
            // The cancel check comes first, so a cancel wins even when the commit succeeded.
            if (progress.isCancelRequest()) 
            {
                res = new ResultInfo(Result.ERROR_CANCEL);
                updateV4_rollback();
                return res;
            }
            else if (res.IsOk)
            {

                // Repeats the pass in updateV4_rollback line for line, so a change to one does not
                // reach the other.
                res = vim.Util.ex(delegate(SQLiteConnection dbc)
                {
                    // done !
                    int number = Prj4_PropAsInt(ralveto.db.ProjectPropType.LAST_REVISION_ID);
                    var rows = dbc.Table<ralveto.db.ProjectRev>().Where(row =>
                        row.branch_type == ralveto.db.ProjectBranchType.COMMIT
                    );
                    ralveto.db.ProjectRev target_commit_branch = null;
                    foreach (ralveto.db.ProjectRev b in rows)
                    {
                        b.branch_type = ralveto.db.ProjectBranchType.MAIN;
                        dbc.Update(b);
                        if (number < b.number)
                        {
                            number = b.number;
                            target_commit_branch = b;
                        }
                    }

                    if (target_commit_branch != null)
                    {
                        if (Prj4_PropAsBool(ralveto.db.ProjectPropType.TUTORIAL_OFF) == false && Prj4_IsEmpty() == false)
                        {
                            prj4_HomeViewPointSet(target_commit_branch.home_viewpoint_uuid);
                        }
                    }

                    return Prj4_PropSet(ralveto.db.ProjectPropType.LAST_REVISION_ID, number);
                });
                // LAST_REVISION_ID is recomputed only when the pass succeeded, and this second
                // write can replace the value just set.
                if (res.IsOk)
                {
                    res = updateProjectPropLastRevisionV4();
                }
            }

            return res;
        }

        /// <summary>
        /// Upload bookkeeping for one revision: three content lists plus two flags. reset clears
        /// both flags and replaces every field, so an instance can be reused for another revision.
        /// </summary>
        class UploadItem
        {
            public int revision_id;
            public bool val;
            public bool cloudExist;
            public IndexedContent[] a_list;
            public IndexedContent[] d_list;
            public ContentPath[] c_list;

            public UploadItem(int revision_id, IndexedContent[] a_list, IndexedContent[] d_list, ContentPath[] c_list)
            {
                reset(revision_id, a_list, d_list, c_list);
            }

            public void reset(int revision_id, IndexedContent[] a_list, IndexedContent[] d_list, ContentPath[] c_list)
            {
                this.revision_id = revision_id;
                this.val = false;
                this.cloudExist = false;
                this.a_list = a_list;
                this.d_list = d_list;
                this.c_list = c_list;
            }
        }

        /// <summary>
        /// Pairs a content object with a shadow path and index; horizontalImage is set only by the
        /// IndexedContent constructor, which also takes the content from it.
        /// </summary>
        class ContentPath
        {
            public ralveto.Project.IContent content;
            public ralveto.Project.IndexedContent horizontalImage;
            public string shadowPath;
            public int index;

            public ContentPath(ralveto.Project.IContent content, string shadowPath, int index)
            {
                reset(content, shadowPath, index);
            }

            public ContentPath(ralveto.Project.IndexedContent hcontent, string shadowPath, int index)
            {
                reset(hcontent.content, shadowPath, index);
                horizontalImage = hcontent;
            }

            /// <summary>
            /// reset does not change horizontalImage, so that field keeps whatever value the
            /// instance already had.
            /// </summary>
            public void reset(ralveto.Project.IContent content, string shadowPath, int index)
            {
                this.content = content;
                this.shadowPath = shadowPath;
                this.index = index;
            }
        }
    }
}
