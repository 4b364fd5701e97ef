/*
 * Server-side app objects, each tied to a router peer, that deliver messages and serve RPC calls
 * for one kind of client. AppServer stamps every outgoing message with its own peer id and writes
 * it to one destination peer, or to every non-null peer from slot 1 up when the broadcast bit is
 * set. AppMirrorServer adds start, end and replication hooks that subclasses fill in. The CAD
 * mirror tracks the active document from incoming marker messages, replays it to newly replicated
 * apps, and relays export and link requests to the service GUI. The console mirror streams log
 * lines while started, and the share GUI mirror launches editors, viewers and CAD sessions and
 * answers with the new app's peer id or -1.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using vim;

namespace DorviLin
{
    public class AppServer : AppCommon
    {
        /// <summary>
        /// May be null, in which case PeerID reports -1 and IsConnected reports false.
        /// </summary>
        public RouterServer.Peer peer;

        public override int PeerID
        {
            get
            {
                return peer == null ? -1 : peer.ID;
            }
        }
        public override bool IsConnected
        {
            get
            {
                return peer == null ? false : peer.connected;
            }
        }
        public override AppCommon AppMaster
        {
            get
            {
                // Every server app reports the same master: the shared appShare held by the
                // service singleton.
                return ServiceServer.Singleton.appShare;
            }
        }

        public override void Post(Router.Msg msg)
        {
            // In the default unchecked context a PeerID of -1 (no peer) is stored as 255.
            msg.peer_id = (byte)PeerID;
            if ((msg.type & Router.Msg.TYPE_BROADCAST_BIT) != 0)
            {
                var peers = ServiceServer.Singleton.router.peers;
                // The loop starts at 1, so slot 0 of the peer table never receives broadcasts; the
                // sending peer itself is not skipped.
                for (var i = 1; i < peers.Length; ++i)
                {
                    var p = peers[i];
                    if (p != null) p.write(msg);
                }
            }
            else
            {
                // Direct sends go to exactly one slot; an empty slot drops the message without any
                // error.
                var p = ServiceServer.Singleton.router.peers[msg.dest_peer_id];
                if (p != null) p.write(msg);
            }
        }

        /// <summary>
        /// Passes the disconnected app on to this app's RPC layer.
        /// </summary>
        public virtual void OnDisconnected(AppServer app)
        {
            rpc.OnDisconnected(app);
        }

        public AppServer(RouterServer.Peer peer, AppConfig config) : base(config)
        {
            this.peer = peer;
        }
    }

    public class AppMirrorServer : AppServer
    {
        /// <summary>
        /// Empty by default; AppConsoleMirrorServer uses the pair to attach and detach its log
        /// listener.
        /// </summary>
        public virtual void OnStart() { }
        public virtual void OnEnd() { }

        public virtual void OnReplicated(AppServer to) { }

        public AppMirrorServer(RouterServer.Peer peer, AppConfig config) : base(peer, config)
        {
        }
    }

    public class AppCadMirrorServer : AppMirrorServer
    {
        /// <summary>
        /// Name of the document the CAD client reports as open; null or empty when none is known.
        /// </summary>
        public string documentActive;

        void onDocumentActive(string documentActive, bool renamed)
        {
            if (!String.Equals(this.documentActive, documentActive))
            {
                this.documentActive = documentActive;
            }
        }
        /// <summary>
        /// Brings a newly replicated app up to date by sending it an OnDocumentOpened marker for
        /// the current document; nothing is sent when no document is active.
        /// </summary>
        public override void OnReplicated(AppServer to)
        {
            base.OnReplicated(to);
            if (!String.IsNullOrEmpty(documentActive))
            {
                Post(
                    vim.SMarkerApi.SerializeToBytes(
                        new vim.SMarkerApi
                        {
                            code = vim.SMarkerApi.Code.OnDocumentOpened,
                            file_name = documentActive,
                            result = 0,
                        }),
                    0,
                    to);
            }
        }
        public override void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            base.OnInputMsg(from, msg);
            // Only messages whose TYPE_MASK bits are all zero are treated as marker messages;
            // others pass through base handling alone.
            if ((msg.type & Router.Msg.TYPE_MASK) == 0)
            {
                try
                {
                    var data = vim.SMarkerApi.Deserialize(msg.buf);
                    // Opened always replaces the active document; Renamed moves it only when the
                    // old name matches, e.g. active "A" renamed "A"→"B" becomes "B", while "C"→"D"
                    // leaves "A"; Closed clears it only when the closed file is the active one;
                    // other codes are ignored.
                    switch (data.code)
                    {
                        case vim.SMarkerApi.Code.OnDocumentOpened:
                            onDocumentActive(data.file_name, false);
                            break;
                        case vim.SMarkerApi.Code.OnDocumentRenamed:
                            if (String.Equals(documentActive, data.file_name_prev))
                            {
                                onDocumentActive(data.file_name, true);
                            }
                            break;
                        case vim.SMarkerApi.Code.OnDocumentClosed:
                            if (String.Equals(documentActive, data.file_name))
                            {
                                onDocumentActive(null, false);
                            }
                            break;
                    }
                }
                catch (Exception e)
                {
                    // A message that fails to deserialize is logged and dropped so it does not
                    // interrupt further input handling.
                    DorviLin.SLog.Write("{0}", e.ToString());
                }
            }
        }

        public AppCadMirrorServer(RouterServer.Peer peer, AppConfig config) : base(peer, config)
        {
        }

        /// <summary>
        /// Obtains the service GUI through LaunchServiceGUI; if none is available the caller gets a
        /// null answer, otherwise the request is rebuilt and the GUI's reply bytes are passed back
        /// unchanged.
        /// </summary>
        public void rpcRequestExport(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ServiceServer.Singleton.appShare.LaunchServiceGUI((appGUI) =>
            {
                if (appGUI == null)
                {
                    answer(null);
                    return;
                }
                // Only the incoming UInt64 and bool values are copied; this app's PeerID is added
                // so the GUI can tell which CAD peer asked. The result code in the reply callback
                // is ignored.
                var arg = MsgArg.Deserialize(data);
                var request = new MsgArg
                {
                    asUInt64 = new MsgArgUInt64 { val = arg.asUInt64.val },
                    asBool = new MsgArgBool { val = arg.asBool.val },
                    asInt = new MsgArgInt { val = PeerID }
                };
                appGUI.rpc.request("rpcRequestExport", MsgArg.SerializeToBytes(request), (res, _data) =>
                {
                    answer(_data);
                });
            });
        }
        /// <summary>
        /// Same relay as rpcRequestExport but forwards only the UInt64 value plus this app's
        /// PeerID.
        /// </summary>
        public void rpcRequestProjectLink(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ServiceServer.Singleton.appShare.LaunchServiceGUI((appGUI) =>
            {
                if (appGUI == null)
                {
                    answer(null);
                    return;
                }
                var arg = MsgArg.Deserialize(data);
                var request = new MsgArg
                {
                    asUInt64 = new MsgArgUInt64 { val = arg.asUInt64.val },
                    asInt = new MsgArgInt { val = PeerID }
                };
                appGUI.rpc.request("rpcRequestProjectLink", MsgArg.SerializeToBytes(request), (res, _data) =>
                {
                    answer(_data);
                });
            });
        }
        /// <summary>
        /// Same relay pattern: UInt64 value plus PeerID, reply bytes returned as received.
        /// </summary>
        public void rpcRequestExportClashes(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ServiceServer.Singleton.appShare.LaunchServiceGUI((appGUI) =>
            {
                if (appGUI == null)
                {
                    answer(null);
                    return;
                }
                var arg = MsgArg.Deserialize(data);
                var request = new MsgArg
                {
                    asUInt64 = new MsgArgUInt64 { val = arg.asUInt64.val },
                    asInt = new MsgArgInt { val = PeerID }
                };
                appGUI.rpc.request("rpcRequestExportClashes", MsgArg.SerializeToBytes(request), (res, _data) =>
                {
                    answer(_data);
                });
            });
        }
        /// <summary>
        /// Same relay pattern as the other requests, forwarding the UInt64 value and this app's
        /// PeerID.
        /// </summary>
        public void rpcRequestLinkViewer(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ServiceServer.Singleton.appShare.LaunchServiceGUI((appGUI) =>
            {
                if (appGUI == null)
                {
                    answer(null);
                    return;
                }
                var arg = MsgArg.Deserialize(data);
                var request = new MsgArg
                {
                    asUInt64 = new MsgArgUInt64 { val = arg.asUInt64.val },
                    asInt = new MsgArgInt { val = PeerID }
                };
                appGUI.rpc.request("rpcRequestLinkViewer", MsgArg.SerializeToBytes(request), (res, _data) =>
                {
                    answer(_data);
                });
            });
        }
    }

    public class AppConsoleMirrorServer : AppMirrorServer
    {
        public AppConsoleMirrorServer(RouterServer.Peer peer, AppConfig config) : base(peer, config)
        {
        }
        static Action onMain;
        /// <summary>
        /// Queues the exit on MainThreadActions so OnServerExit runs on the main thread rather than
        /// the RPC handler's thread, with exit code -1.
        /// </summary>
        public void rpcOnExitService(AppCommon from, byte[] data)
        {
            MainThreadActions.Add(() =>
            {
                var app = (Application.Current as App);
                app.OnServerExit(-1);
            });
        }

        /// <summary>
        /// Each new log line is sent immediately as a one-element string list.
        /// </summary>
        void OnMsg(string logMsg)
        {
            var Msg = new MsgStrings { list = new List<string> { logMsg } };
            rpc.action("rpcOnLog", MsgStrings.SerializeToBytes(Msg));
        }

        /// <summary>
        /// Subscribes before taking the log snapshot, so a line written in between is not lost,
        /// though it may reach the client twice.
        /// </summary>
        public override void OnStart()
        {
            SLog.OnMsg += OnMsg;

            var log = new MsgStrings { list = SLog.GetLog() };
            rpc.action("rpcOnLog", MsgStrings.SerializeToBytes(log));
        }
        /// <summary>
        /// Detaching stops log lines being sent through this app after it ends.
        /// </summary>
        public override void OnEnd()
        {
            SLog.OnMsg -= OnMsg;
        }
    }

    public class AppEditorMirrorServer : AppMirrorServer
    {
        public AppEditorMirrorServer(RouterServer.Peer peer, AppConfig config) : base(peer, config)
        {
        }
    }

    public class AppShareGUIMirrorServer : AppMirrorServer
    {
        public AppShareGUIMirrorServer(RouterServer.Peer peer, AppConfig config) : base(peer, config)
        {
        }

        /// <summary>
        /// Passes the incoming asString value to LaunchEditor and answers with the editor's peer
        /// id, or -1 when no editor was produced.
        /// </summary>
        public void rpcRequestLaunchEditor(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var strings = MsgArg.Deserialize(data).asString;
            ServiceServer.Singleton.appShare.LaunchEditor(strings,
                (AppServer appEditor) =>
                {
                    if (appEditor == null)
                    {
                        answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = -1 }));
                        return;
                    }
                    answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = appEditor.PeerID }));
                });
        }
        /// <summary>
        /// Expects at least two strings that form the project reference, plus an optional third for
        /// the revision; fewer strings or bad data are logged and answered with -1 before any
        /// launch.
        /// </summary>
        public void rpcRequestLaunchViewer(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ralveto.ProjectReference pref = null;
            string revision = null;
            try
            {
                var msgStrings = MsgStrings.Deserialize(data);
                pref = new ralveto.ProjectReference(msgStrings.list[0], msgStrings.list[1], null);
                if (msgStrings.list.Count > 2)
                {
                    revision = msgStrings.list[2];
                }
            }
            catch (Exception e)
            {
                SLog.Write(e.ToString());
                answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = -1 }));
                return;
            }
            ServiceServer.Singleton.appShare.LaunchViewer(pref, revision, (AppServer appEditor) =>
            {
                if (appEditor == null)
                {
                    answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = -1 }));
                    return;
                }
                answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = appEditor.PeerID }));
            });
        }
        /// <summary>
        /// Reads project and revision from the first two strings, an optional file from the third,
        /// and open_for_edit from asBool, which defaults to false when absent.
        /// </summary>
        public void rpcRequestLaunchCad(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var dict = MsgArg.Deserialize(data);
            string project = dict.asStrings.list[0], revision = dict.asStrings.list[1];
            bool open_for_edit = false;
            if (dict.asBool != null) open_for_edit = dict.asBool.val;
            string file = null;
            if (dict.asStrings.list.Count > 2)
            {
                file = dict.asStrings.list[2];
            }
            ServiceServer.Singleton.appShare.LaunchCad(project, revision, file, open_for_edit,
                (AppServer appEditor) =>
                {
                    if (appEditor == null)
                    {
                        answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = -1 }));
                        return;
                    }
                    answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = appEditor.PeerID }));
                });
        }
        /// <summary>
        /// Closes the process of the first app whose peer id matches; no match does nothing, and no
        /// reply is sent either way.
        /// </summary>
        public void rpcActionCloseCad(AppCommon from, byte[] data)
        {
            var dict = MsgArg.Deserialize(data);
            int peer_id = dict.asInt.val;
            foreach (var app in ServiceServer.Singleton.apps)
            {
                if (app.PeerID == peer_id)
                {
                    ServiceServer.Singleton.appShare.CloseAppProcess(app);
                    break;
                }
            }
        }
    }
}
