/*
 * Serves the marker API's web operations by running each issue operation as a call to the cloud
 * API on a thread-pool thread, then delivering the outcome through RevisionControl.workersQueue.
 * An issue travels as the base64 of SMarker.SerializeToBytes in a "data" field, and comments
 * travel as base64 strings in a JSON array. Replies are decoded the same way. A volatile switch,
 * combined with login and connection state, decides whether web operations may run. exec
 * dispatches on the operation code and fills the operation's out fields before the answer callback
 * sees it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using LitJson;
using ralveto;
using vim;

namespace amazon.lib
{
    /// <summary>
    /// The issue tracker's link to the cloud (installed by NetworkBaseClient.init): issues and
    /// their comments go through the issue/* methods of the API, each issue as its serialized
    /// SMarker ("data", base64); the team and permissions come from the project's team and header.
    /// </summary>
    public class MarkerWebAPI : vim.MarkerAPI.Web
    {
        /// <summary>
        /// volatile so that a change made by one thread is seen by whichever thread reads the flag
        /// next, without a lock.
        /// </summary>
        volatile bool operationEnabled = true;

        public override bool MarkerOperationEnabled()
        {
            return operationEnabled;
        }

        public override void MarkerOperationEnable(bool enable)
        {
            operationEnabled = enable;
        }

        public override bool MarkerWebOperationEnabled()
        {
            // Web operations need all three conditions: the local switch, a logged-in user and
            // Web's connection flag; turning operationEnabled off blocks both checks.
            return operationEnabled && UserInfo.IsLogin && Web.LastConnected;
        }

        public override void Request_DownloadFile(string url, string outputFileName, Action<ResultInfo> answer, ProgressAsyncInterface progress = null)
        {
            // The download callback's headers and sync arguments are dropped, and only the result
            // reaches answer.
            Web.DownloadFileTry(url, outputFileName, (res, headers, sync) =>
            {
                if (answer != null)
                    answer(res);
            }, progress);
        }

        public override void Request_ProjectTeam(ProjectReference projectReference, Action<ResultInfo, ProjectReference, List<Project.TeamUser>> answer)
        {
            RevisionControl.Request_ProjectTeam(projectReference, (res, reference, team) =>
            {
                // A null team becomes an empty list, so the answer can iterate it without a null
                // test; the result is rewrapped in a new ResultInfo.
                if (answer != null)
                    answer(new ResultInfo(res), reference, team ?? new List<Project.TeamUser>());
            });
        }

        public override void Request_ProjectPermissions(ProjectReference projectReference, Action<ResultInfo, ProjectReference, SPermissions> answer)
        {
            // GetProjectInfo is called on a pool thread, and the answer is queued on workersQueue
            // instead of being invoked from that thread.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                BelbevikProjectInfo header;
                var res = RevisionControl.GetProjectInfo(projectReference, out header);
                // Permissions are read from header only when the result is OK; otherwise the
                // answer receives null.
                if (answer != null)
                    RevisionControl.workersQueue.AddAnswer(() => answer(res, projectReference, res.IsOk ? header.Permisions : null));
            });
        }

        static string encode(SMarker sm)
        {
            return Convert.ToBase64String(SMarker.SerializeToBytes(sm));
        }

        static SMarker decode(JsonData item)
        {
            string data;
            // Returns null instead of throwing when item is null or has no non-empty "data";
            // callers treat null as no marker in the reply.
            return item != null && item.TryGetValue("data", out data) && !string.IsNullOrEmpty(data)
                ? SMarker.Deserialize(Convert.FromBase64String(data)) : null;
        }

        static List<SMarker.Comment> decodeComments(JsonData reply)
        {
            var list = new List<SMarker.Comment>();
            JsonData entities;
            if (reply != null && reply.TryGetValue("entities", out entities) && entities.IsArray)
                foreach (JsonData item in entities)
                {
                    string data;
                    // Entities without "data" are skipped, and the list keeps the order of the
                    // reply array.
                    if (item.TryGetValue("data", out data))
                        list.Add(SMarker.Comment.Deserialize(Convert.FromBase64String(data)));
                }
            return list;
        }

        static string encodeComments(List<SMarker.Comment> comments)
        {
            var array = new JsonData();
            array.SetJsonType(JsonType.Array);
            // A null list still produces a valid, empty JSON array.
            if (comments != null)
                foreach (var c in comments)
                    array.Add(Convert.ToBase64String(SMarker.Comment.SerializeToBytes(c)));
            return array.ToJson();
        }

        /// <summary>
        /// Runs the operation on a worker thread: the answer (on the workers queue) carries the
        /// server's result and the issues or comments it sent back.
        /// </summary>
        public override void MarkerOperationExec(SMarkerOperation op, Action<ResultInfo, SMarkerOperation> answer)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // exec runs inside RevisionControl.Try, labelled with the operation code, and the
                // queued answer receives both the result and op, whose out fields exec has filled.
                var res = RevisionControl.Try(() => exec(op), "MarkerOperationExec " + op.code);
                if (answer != null)
                    RevisionControl.workersQueue.AddAnswer(() => answer(res, op));
            });
        }

        static ResultInfo exec(SMarkerOperation op)
        {
            // A project with no reference, or one that is not a cloud project, succeeds at once
            // with nothing sent and no out field set.
            if (op.projectReference == null || !op.projectReference.IsCloudProject())
                return new ResultInfo(Result.OK);
            if (!UserInfo.IsLogin)
                return new ResultInfo(Result.LoginFail);

            string pid = op.projectReference.BucketName;
            // mid is null when there is no in_marker, and the marker-bound requests below pass it
            // on as it is.
            string mid = op.in_marker == null ? null : op.in_marker.guid;
            ResultInfo res;
            JsonData reply;
            switch (op.code)
            {
                case SMarkerOperation.Code.Add:
                    reply = Web.Request(Web.Methods.markerAdd, out res, "project_id", pid, "data", encode(op.in_marker));
                    if (res.IsOk)
                        op.out_marker = decode(reply) ?? op.in_marker;
                    return res;
                case SMarkerOperation.Code.Change:
                case SMarkerOperation.Code.AddTags:
                    reply = Web.Request(Web.Methods.markerSync, out res, Web.MARKER_ID_TAG, mid, "data", encode(op.in_marker));
                    if (res.IsOk)
                        op.out_marker = decode(reply) ?? op.in_marker;
                    return res;
                case SMarkerOperation.Code.Delete:
                    // Delete, Readed and ReadedComments ignore the reply body, so only res reaches
                    // the caller.
                    Web.Request(Web.Methods.markerDelete, out res, Web.MARKER_ID_TAG, mid);
                    return res;
                case SMarkerOperation.Code.Get:
                    reply = Web.Request(Web.Methods.markerGet, out res, Web.MARKER_ID_TAG, mid);
                    if (res.IsOk)
                        op.out_marker = decode(reply);
                    return res;
                case SMarkerOperation.Code.GetChanges:
                    // A null synchronized cursor starts from START_SYNC_TIME, and sync_full is
                    // sent as "1" or "0".
                    reply = Web.Request(Web.Methods.markerList, out res, Web.PROJECT_ID_TAG, pid, "synchronized", op.synchronized ?? vim.MarkerAPI.Web.START_SYNC_TIME, "full", op.sync_full ? "1" : "0");
                    if (res.IsOk)
                    {
                        // out_markers is replaced rather than appended to, and entities that
                        // decode to null are dropped.
                        op.out_markers = new List<SMarker>();
                        JsonData entities;
                        if (reply.TryGetValue("entities", out entities) && entities.IsArray)
                            foreach (JsonData item in entities)
                            {
                                var sm = decode(item);
                                if (sm != null)
                                    op.out_markers.Add(sm);
                            }
                        string synchronized;
                        // The cursor returned by the server is stored back on op so the next
                        // GetChanges can continue from it; when the reply omits it, the old value
                        // stays.
                        if (reply.TryGetValue("synchronized", out synchronized))
                            op.synchronized = synchronized;
                    }
                    return res;
                case SMarkerOperation.Code.AddComments:
                    reply = Web.Request(Web.Methods.markerCommentAdd, out res, "issue_id", mid, "comments", encodeComments(op.in_comments));
                    if (res.IsOk)
                        op.out_comments = decodeComments(reply);
                    return res;
                case SMarkerOperation.Code.GetComments:
                    // from_last_order_comments is sent as its decimal string.
                    reply = Web.Request(Web.Methods.markerCommentList, out res, Web.MARKER_ID_TAG, mid, "from", op.from_last_order_comments.ToString());
                    if (res.IsOk)
                        op.out_comments = decodeComments(reply);
                    return res;
                case SMarkerOperation.Code.Readed:
                    Web.Request(Web.Methods.markerRead, out res, Web.MARKER_ID_TAG, mid);
                    return res;
                case SMarkerOperation.Code.ReadedComments:
                    Web.Request(Web.Methods.markerReadComments, out res, Web.MARKER_ID_TAG, mid, "count", op.comments_readed.ToString());
                    return res;
            }
            // Any code not handled above returns Unhandled, with the code's name as the message.
            return new ResultInfo(Result.Unhandled, op.code.ToString());
        }
    }
}
