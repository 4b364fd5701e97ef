using System;
using LitJson;
using vim;

namespace amazon.lib
{
    // The synchronous request, the reading of the server's replies and the log in by password.
    public partial class Web
    {
        /// <summary>
        /// Sends the API method as RequestAsync does (GET with the parameters in the query, POST
        /// with them in the body), waits for the reply and reads it. Network errors are thrown,
        /// for TryWithHandle500 and the callers to handle.
        /// </summary>
        private static JsonData Request(Methods method, int timeout, bool checkSignature, out ResultInfo resInfo, params string[] prms)
        {
            if (MethodFiltered(method))
            {
                resInfo = new ResultInfo();
                return new JsonData();
            }
            // The standalone build (IsBinaryConsolidated) leaves Web.init off: there is no server to ask.
            if (EvvirelDomain == null)
            {
                resInfo = new ResultInfo(Result.ServerDown, "no server");
                return null;
            }
            string requestString, contentString = null;
            string requestType = GetMethodRequestType(method);
            if (requestType == null || !requestType.Equals("POST"))
            {
                requestString = MakeRequestString(method, true, prms);
            }
            else
            {
                requestString = MakeRequestStringPOST(method, false, prms);
                contentString = MakeContentString(method, prms);
            }
            string response = iSendRequest(requestString, contentString, null, null, timeout);
            var data = ParseServerRespond(requestString, null, response, out resInfo, checkSignature);
            // As in RequestAsync: a parameters error on login is a wrong login.
            if (resInfo.res == Result.UserParamsIncorrect && method == Methods.userAuth)
                resInfo.res = Result.WrongLogin;
            return data;
        }

        /// <summary>
        /// Reads a reply {result, message, ...} (unwrapped from the senders' {"response",
        /// "contentType"}): the server's result becomes the Result, its
        /// message the info, and the whole reply is returned (its "data", "count" and other
        /// members are read by the callers); a bare array (a list) is returned with OK. Any other
        /// reply gives FailedJSONAnswer and null. A wrong signature of a signed request is logged.
        /// </summary>
        internal static JsonData ParseServerRespond(string requestString, string contentType, string responseFromServer, out ResultInfo resInfo, bool checkSignature)
        {
            if (string.IsNullOrEmpty(responseFromServer))
            {
                resInfo = new ResultInfo(Result.FailedJSONAnswer, "empty answer");
                return null;
            }
            JsonData data;
            try
            {
                data = JsonMapper.ToObject(responseFromServer);
            }
            catch (Exception e)
            {
                Log.Write("ParseServerRespond {0} : not JSON [{1}]", trimSignature(requestString), responseFromServer);
                resInfo = new ResultInfo(Result.FailedJSONAnswer, e.Message, e);
                return null;
            }
            // the senders (iSendRequest, SendRequestInvoke) wrap the reply's text as {"response", "contentType"}
            string body;
            if (contentType == null && data.IsObject && data.TryGetValue("response", out body))
            {
                string replyType;
                data.TryGetValue("contentType", out replyType);
                return ParseServerRespond(requestString, replyType ?? string.Empty, body, out resInfo, checkSignature);
            }
            if (!data.IsObject && !data.IsArray)
            {
                resInfo = new ResultInfo(Result.FailedJSONAnswer, "answer is not an object");
                return null;
            }

            // a list is answered as a bare array, which carries no result of its own
            int apiResult = data.IsArray ? (int)WebAPIResult.DATA_ARRAY : 0;
            data.TryGetValue("result", out apiResult);
            string message;
            data.TryGetValue("message", out message);

            bool wrongSignature;
            var res = convertResult(apiResult, out wrongSignature);
            if (wrongSignature && checkSignature)
                Log.Write("ParseServerRespond {0} : wrong signature", trimSignature(requestString));
            if (res != Result.OK)
                Log.Write("ParseServerRespond {0} : result {1} ({2}) {3}", trimSignature(requestString), apiResult, res, message);
            resInfo = new ResultInfo(res, message);
            return data;
        }

        /// <summary>
        /// Logs in with e-mail and password in 'region' (its API server; the default one when
        /// null), and gives the ticket "name&amp;token&amp;avatar&amp;id" of the user. region
        /// becomes the user's region the server names.
        /// </summary>
        internal static ITicket GetAuthTicket(string userName, char[] password, ref ServerNode region, out ResultInfo resInfo, out string avatar, string secret = null)
        {
            avatar = null;
            if (region != null)
            {
                resInfo = ChangeRegion(region);
                if (!resInfo.IsOk)
                    return null;
            }
            JsonData data = null;
            var prms = secret == null
                ? new[] { "login", userName, "password", new string(password) }
                : new[] { "login", userName, "password", new string(password), "secret", secret };
            resInfo = TryWithHandle500(() =>
            {
                ResultInfo res;
                data = Request(Methods.userAuth, 0, false, out res, prms);
                return res;
            }, "GetAuthTicket");
            if (!resInfo.IsOk || data == null)
                return null;

            string token, fullName, userId;
            if (!data.TryGetValue("ticket", out token) || string.IsNullOrEmpty(token))
            {
                resInfo = new ResultInfo(Result.NoTicket, "no ticket in the answer");
                return null;
            }
            JsonData user;
            fullName = userName;
            userId = null;
            if (data.TryGetValue("user", out user) && user != null && user.IsObject)
            {
                fullName = User.GetFullName(user);
                user.TryGetValue("id", out userId);
                user.TryGetValue("avatar", out avatar);
            }
            string regionData;
            if (data.TryGetValue("region", out regionData) && !string.IsNullOrEmpty(regionData))
                region = JsonMapper.ToObject<ServerNode>(regionData);
            return new Ticket(string.Join("&", new[] { fullName, token, avatar ?? string.Empty, userId ?? string.Empty }), secret);
        }

        /// <summary>The reply of project.unsubscribe.</summary>
        public class RS_PR_Unsubscribe
        {
            public int result;
            public string message;
        }
    }

    /// <summary>
    /// The user's login ticket; its value is read by vim.UserInfo.ExtractUserNameAndToken.
    /// </summary>
    public class Ticket : ITicket
    {
        string value;

        public Ticket(string value, string secret = null)
        {
            this.value = value;
            Secret = secret;
        }

        public bool SlidingExpiration { get; set; }
        public string Value { get { return value; } }
        public string Secret { get; set; }

        //the avatar is the third part of the value
        public void UpdateAvatar(string avatarUrl)
        {
            var parts = value.Split('&');
            if (parts.Length < 3)
                Array.Resize(ref parts, 3);
            parts[2] = avatarUrl ?? string.Empty;
            value = string.Join("&", parts);
        }
    }
}
