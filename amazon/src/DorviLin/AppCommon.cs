using System;
using System.Collections.Generic;

namespace DorviLin
{
    /// <summary>
    /// An app on the local router: the master of this process, or the mirror of another process's
    /// app. Each has its own rpc, whose handlers are found by name on the app's class.
    /// A message's peer_id names the app that handles it (the sender's own id, or the id of the
    /// mirror it talks through); dest_peer_id names the process it goes to.
    /// </summary>
    public class AppCommon
    {
        public AppConfig config;
        public RPC rpc;

        public AppCommon(AppConfig config)
        {
            this.config = config;
            this.rpc = new RPC(this);
        }

        public virtual int PeerID { get { return -1; } }
        public virtual bool IsConnected { get { return false; } }
        public virtual AppCommon AppMaster { get { return null; } }

        public virtual void Post(Router.Msg msg)
        {
        }

        //post to the remote side of 'to' (of this app when null); the server sees the message too only if includeServerMirror
        public void Post(byte[] buf, byte type, AppCommon to = null, bool includeServerMirror = false)
        {
            var msg = new Router.Msg()
            {
                type = includeServerMirror ? type : (byte)(type | Router.Msg.TYPE_ROUTE_BIT),
                buf = buf,
                dest_peer_id = (byte)(to != null ? to.PeerID : PeerID)
            };
            Post(msg);
        }

        public void PostBroadcast(byte[] buf, byte type)
        {
            Post(new Router.Msg() { type = (byte)(type | Router.Msg.TYPE_BROADCAST_BIT), buf = buf });
        }

        public virtual void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            if ((msg.type & Router.Msg.TYPE_MASK) == Router.Msg.TYPE_RPC)
                rpc.OnInputMsgRPC(from, msg, MsgRPC.Deserialize(msg.buf));
        }

        public virtual void RequestLogFiles(Action<List<string>> answer)
        {
            answer(new List<string>());
        }
    }

    /// <summary>
    /// An app of a client process, talking through ServiceClient's router.
    /// </summary>
    public class AppClient : AppCommon
    {
        public int peer_id = -1;

        public AppClient(AppConfig config) : base(config)
        {
        }

        public override int PeerID { get { return peer_id; } }

        public override AppCommon AppMaster { get { return ServiceClient.Singleton.appMaster; } }

        public override void Post(Router.Msg msg)
        {
            msg.peer_id = (byte)PeerID;
            ServiceClient.Singleton.router.write(msg);
        }

        public virtual void OnDisconnected(AppClient app)
        {
            rpc.OnDisconnected(app);
        }
    }

    /// <summary>
    /// The app of this process. appShare is the service's share app once it has connected.
    /// </summary>
    public partial class AppMasterClient : AppClient
    {
        public AppShareMirrorClient appShare;

        public event Action<AppClient> ActionOnConnected;

        public AppMasterClient(AppConfig config) : base(config)
        {
        }

        public override bool IsConnected { get { return ServiceClient.Singleton.IsConnected; } }

        public virtual void OnConnected(AppClient app)
        {
            if (app is AppShareMirrorClient)
                appShare = (AppShareMirrorClient)app;

            var on_connected = ActionOnConnected;
            if (on_connected != null)
                on_connected(app);
        }

        public override void OnDisconnected(AppClient app)
        {
            base.OnDisconnected(app);
            if (app == appShare)
                appShare = null;
        }
    }

    /// <summary>
    /// The mirror of another process's app; peer_id is that app's router id.
    /// </summary>
    public class AppMirrorClient : AppClient
    {
        public volatile bool isConnected = true;

        public AppMirrorClient(int peer_id, AppConfig config) : base(config)
        {
            this.peer_id = peer_id;
        }

        public override bool IsConnected { get { return isConnected; } }

        public virtual void OnStart()
        {
        }

        public virtual void OnEnd()
        {
        }
    }

    /// <summary>
    /// The service's share app. It relays the holders of the service's lock hosts
    /// (rpcActionLockHost) and the shared online state (rpcActionOnline).
    /// </summary>
    public partial class AppShareMirrorClient : AppMirrorClient
    {
        //lock host id + "+" + folder -> peer id of the app that holds it
        Dictionary<string, int> lockHosts = new Dictionary<string, int>();

        public event Action<string /*lock host id*/, string /*folder*/, int /*peer id*/> eventOnLockHost;

        public AppShareMirrorClient(int peer_id, AppConfig config) : base(peer_id, config)
        {
        }

        //whether an app holds the lock host 'id' for 'folder'
        public bool IsLockHost(string id, string folder)
        {
            var key = id + "+" + (folder ?? string.Empty).ToLowerInvariant();
            lock (lockHosts)
                return lockHosts.ContainsKey(key);
        }

        public void rpcActionLockHost(AppCommon from, byte[] data)
        {
            var arg = MsgArg.Deserialize(data);
            int peer = arg.asInt.val;
            string id = arg.asStrings.list[0], folder = arg.asStrings.list[1];
            lock (lockHosts)
            {
                if (peer < 0)
                    lockHosts.Remove(id + "+" + folder);
                else
                    lockHosts[id + "+" + folder] = peer;
            }

            var on_lock_host = eventOnLockHost;
            if (on_lock_host != null)
                on_lock_host(id, folder, peer);
        }
    }

    public class AppConsoleMirrorClient : AppMirrorClient
    {
        public AppConsoleMirrorClient(int peer_id, AppConfig config) : base(peer_id, config)
        {
        }
    }

    public class AppEditorMirrorClient : AppMirrorClient
    {
        public AppEditorMirrorClient(int peer_id, AppConfig config) : base(peer_id, config)
        {
        }
    }

    public class AppViewerMirrorClient : AppMirrorClient
    {
        public AppViewerMirrorClient(int peer_id, AppConfig config) : base(peer_id, config)
        {
        }
    }

    /// <summary>
    /// A CAD add-in's app. It follows the add-in's active document from the marker API messages
    /// the add-in posts (see AppCommon.Cad.cs).
    /// </summary>
    public partial class AppCadMirrorClient : AppMirrorClient
    {
        public string documentActive;

        public AppCadMirrorClient(int peer_id, AppConfig config) : base(peer_id, config)
        {
        }

        protected virtual void OnDocumentActive(string prevDoc, string newDoc, bool renamed)
        {
        }

        void onDocumentActive(string documentActive, bool renamed)
        {
            string prev;
            lock (this)
            {
                if (String.Equals(this.documentActive, documentActive))
                    return;
                prev = this.documentActive;
                this.documentActive = documentActive;
            }
            OnDocumentActive(prev, documentActive, renamed);
        }
    }
}
