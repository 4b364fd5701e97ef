using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using ralveto;
using ralveto.db;

namespace amazon.lib
{
    // Members the v4 commit and update paths (BelbevikProject.CommitV4 and .UpdateV4AndRequestContent) call.
    partial class BelbevikProject
    {
        private string lastError;

        /// <summary>Why the last update stopped.</summary>
        void SetLastError(string error)
        {
            lastError = error;
        }

        /// <summary>
        /// The revisions pulled by _updateV4 in [fromRevisionNum, toRevisionNum] join the main
        /// branch once all their records are stored.
        /// </summary>
        ResultInfo rearrangeOnUpdate(int fromRevisionNum, int toRevisionNum, SQLiteConnection dbc)
        {
            var pulled = dbc.Table<ProjectRev>().Where(row => row.branch_type == ProjectBranchType.revisiondelta).ToList();
            foreach (var rev in pulled)
            {
                if (rev.number < fromRevisionNum || rev.number > toRevisionNum)
                    continue;
                rev.branch_type = ProjectBranchType.main;
                dbc.Update(rev);
            }
            return ResultInfo.Ok;
        }

        /// <summary>Writes the revision operation (commit, update...) to the project's log.</summary>
        ResultInfo registerRevisionHistory(SQLiteConnection dbc, string operation, ProjectRev branch)
        {
            if (branch == null)
                return new ResultInfo(Result.WrongParameters, "no revision");
            Log.Write("revision {0}: {1} #{2} '{3}'", operation, branch.uuid, branch.number, branch.notes);
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Gives the cloud paths and hashes of the content of the given type, for the storage
        /// records written after a commit.
        /// </summary>
        void fn_PrepareContentHashesForUpload(ref List<string> keys, ref List<string> hashs, ralveto.db.ContentType type)
        {
            var content = GetContent(type);
            if (content == null)
                return;
            if (keys == null)
                keys = new List<string>();
            for (int i = 0; i < content.Pathes(); i++)
            {
                var loc = content.GetLocation(i);
                var path = content.CloudPathByIndex(i);
                if (loc == null || string.IsNullOrEmpty(path))
                    continue;
                keys.Add(path);
                hashs.Add(loc.hash.ToString());
            }
        }

        /// <summary>Views of a document's revisions: the viewer's and the designer's (the CAD program's).</summary>
        internal enum ViewType
        {
            VIEWER,
            DESIGNER,
        }

        /// <summary>
        /// The viewer scene definition stored with the current revision when an earlier revision
        /// has one as well (the scene was changed in this revision): its content id, else 0.
        /// </summary>
        int Prj4_GetViewerSceneIdOld()
        {
            var cur = currentProjectRev;
            int id = 0;
            try_transaction_rollback(dbc =>
            {
                var scenes = dbc.Table<ralveto.db.Content>().Where(row => row.content_type == ralveto.db.ContentType.v_scene_definition).ToList();
                var own = scenes.FirstOrDefault(row => row.project_revision_id == cur.id);
                if (own != null && scenes.Any(row => row.project_revision_id != cur.id))
                    id = own.id;
                return ResultInfo.Ok;
            });
            return id;
        }
    }
}
