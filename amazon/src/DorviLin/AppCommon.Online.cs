using System;
using amazon.lib;

namespace DorviLin
{
    // the parts of the app model that rest on amazon.lib.Web and vim's marker API

    public partial class AppMasterClient
    {
        //ask the share app for the online state (connection, proxy, login) and take it over, then call 'done'
        public void webShareOnlineRequestState(Action done)
        {
            var share = appShare;
            if (share == null)
            {
                if (done != null)
                    done();
                return;
            }
            share.rpc.request("rpcRequestOnlineState", null, (RPC.Result res, byte[] data) =>
            {
                if (res == RPC.Result.OK && data != null)
                    Web.OnSharedOnlineState(MsgOnline.Deserialize(data));
                if (done != null)
                    done();
            });
        }

        //asks the service to convert a project of version 2 to version 4 in place; answer gets the result
        public void requestConvert2to4(ralveto.ProjectReference reference, bool convertViewer, Action<ResultInfo> answer, ralveto.ProgressAsyncInterface progress = null)
        {
            var arg = new MsgArg
            {
                asStrings = new MsgStrings { list = new System.Collections.Generic.List<string> { reference.BucketName ?? string.Empty, reference.FilePath } },
                asBool = new MsgArgBool { val = convertViewer },
            };
            appShare.rpc.task("rpcTaskConvert2to4", MsgArg.SerializeToBytes(arg), (RPC.Result res, byte[] data) =>
            {
                if (res != RPC.Result.OK || data == null)
                {
                    answer(new ResultInfo(Result.EConnect, string.Format("DorviLin rpc.error {0}", res)));
                    return;
                }
                var msg = MsgArg.Deserialize(data);
                answer(new ResultInfo((Result)msg.asInt.val, msg.asString));
            }, progress);
        }

        //when the share app connects, the online state of this process follows it, and the log in,
        //log out, proxy change and connection check of this process (a mirror) are made by it
        public void webShareOnlineOnConnected(AppClient app)
        {
            var share = app as AppShareMirrorClient;
            if (share == null)
                return;
            RevisionControl.sharedOnlineLoginDelegate = (userName, password, region, rememberMe, answer) =>
                share.rpc.request("rpcRequestOnlineLogin", MsgOnline.SerializeToBytes(new MsgOnline { email = userName, pwd = new string(password), region = region == null ? null : LitJson.JsonMapper.ToJson(region), remember_me = rememberMe }),
                    (res, data) => onlineAnswer(res, data, (msg, info) => answer(msg == null || string.IsNullOrEmpty(msg.region) ? region : LitJson.JsonMapper.ToObject<vim.ServerNode>(msg.region), info)));
            RevisionControl.sharedOnlineLogoutDelegate = (answer) =>
                share.rpc.request("rpcRequestOnlineLogout", null, (res, data) => onlineAnswer(res, data, (msg, info) => answer(info)));
            Web.sharedOnlineProxyDelegate = (answer) =>
                share.rpc.request("rpcRequestOnlineProxy", MsgOnline.SerializeToBytes(Web.ShareOnlineGetMsg()), (res, data) => onlineAnswer(res, data, (msg, info) => { if (answer != null) answer(info.res); }));
            Web.sharedOnlineForceUpdateDelegate = () => share.rpc.action("rpcActionOnlineForceUpdate", null, share);
            webShareOnlineRequestState(null);
        }

        //the share app's answer to a log in, log out or proxy change: its online state is taken over, then done gets the result
        static void onlineAnswer(RPC.Result res, byte[] data, Action<MsgOnline, ResultInfo> done)
        {
            if (res != RPC.Result.OK || data == null)
            {
                done(null, new ResultInfo(Result.EConnect, string.Format("DorviLin rpc.error {0}", res)));
                return;
            }
            var msg = MsgOnline.Deserialize(data);
            Web.OnSharedOnlineState(msg);
            done(msg, new ResultInfo((Result)msg.res, msg.res_info));
        }
    }

    public partial class AppShareMirrorClient
    {
        public void rpcActionOnline(AppCommon from, byte[] data)
        {
            Web.OnSharedOnlineState(MsgOnline.Deserialize(data));
        }
    }

    public partial class AppCadMirrorClient
    {
        /// <summary>Every marker API message of a CAD host, after its document was followed.</summary>
        public static event Action<AppCadMirrorClient, vim.SMarkerApi> OnMarkerApi;

        public override void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            base.OnInputMsg(from, msg);
            if ((msg.type & Router.Msg.TYPE_MASK) != Router.Msg.TYPE_DEFAULT)
                return;
            try
            {
                var data = vim.SMarkerApi.Deserialize(msg.buf);
                switch (data.code)
                {
                    case vim.SMarkerApi.Code.OnDocumentOpened:
                        onDocumentActive(data.file_name, false);
                        break;
                    case vim.SMarkerApi.Code.OnDocumentRenamed:
                        if (String.Equals(documentActive, data.file_name_prev))
                            onDocumentActive(data.file_name, true);
                        break;
                    case vim.SMarkerApi.Code.OnDocumentClosed:
                        if (String.Equals(documentActive, data.file_name))
                            onDocumentActive(null, false);
                        break;
                }
                var onMarkerApi = OnMarkerApi;
                if (onMarkerApi != null)
                    onMarkerApi(this, data);
            }
            catch (Exception e)
            {
                SLog.Write("{0}", e.ToString());
            }
        }
    }
}
