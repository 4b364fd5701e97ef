using System;
using LitJson;
using ralveto;

namespace amazon.lib
{
    partial class BelbevikProject
    {
        /// <summary>
        /// Sends a project method (the project's id as its only parameter, retried on a server
        /// error when retry is set) and gives the server's result; T is the shape of the reply.
        /// </summary>
        internal static ResultInfo requestJsonResult<T>(Web.Methods method, ProjectReference reference, bool retry) where T : new()
        {
            Func<ResultInfo> request = () =>
            {
                ResultInfo res;
                var data = Web.Request(method, out res, Web.PROJECT_ID_TAG, reference.BucketName);
                if (data != null && !res.IsOk)
                    Log.Write("{0} : {1}", method, JsonMapper.ToJson(JsonMapper.ToObject<T>(data.ToJson())));
                return res;
            };
            return retry ? Web.TryWithHandle500(request, method.ToString()) : request();
        }

        /// <summary>
        /// Takes the refreshed permissions into the project; when the local changes are no longer
        /// allowed by them, the answer says so (NoAccessPrivileges) and nothing is uploaded.
        /// </summary>
        internal ResultInfo Prj4_RightChangesRollback(BelbevikProjectInfo header)
        {
            Params.Permissions = header.Permisions;
            updateProjectPropPermisions();
            return Prj4_RightChangesCheck() ? ResultInfo.Ok : new ResultInfo(Result.NoAccessPrivileges, "local changes are not allowed by the project rights");
        }
    }
}
