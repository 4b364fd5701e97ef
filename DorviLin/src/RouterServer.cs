/*
 * Runs a message router between local processes over Windows named pipes. A handshake pipe accepts
 * a client only if its Windows user matches the host user, then gives it a decimal pipe number.
 * The client then connects to a pair of per-peer pipes ("in" plus number and "out" plus number),
 * each served by its own Peer thread. Every message is an 8-byte header plus a body; inputMsg
 * forwards it to one peer, broadcasts it, or raises OnInputMsg. Slot 0 of the peer table is an
 * in-process AppShareMasterPeer. The file also holds a viewer mirror that tracks window, project
 * and GUI state and answers RPCs by launching helper apps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Text;
using amazon.lib;
using vim;

namespace DorviLin
{
    /// <summary>
    /// Owns the 256-slot peer table, the handshake accept thread and the process-wide singleton
    /// pipe; Start must run before any client can connect.
    /// </summary>
    public class RouterServer : Router
    {
        /// <summary>
        /// Raised on the sending peer's reader thread for every non-route message and for route
        /// messages addressed to 0; exceptions from handlers are logged and swallowed.
        /// </summary>
        public event Action<RouterServer.Peer, Router.Msg> OnInputMsg;
        /// <summary>
        /// Raised from endClient after the slot is cleared, on the departing peer's reader thread.
        /// </summary>
        public event Action<RouterServer.Peer> OnDisconnect;

        /// <summary>
        /// Reads one framed message. Bytes 0–3 are type, peer_id, src_peer_id and dest_peer_id;
        /// bytes 4–7 are a little-endian body length. Returns false on a short header, on end of
        /// stream during the body, or on any exception.
        /// </summary>
        private static bool read(System.IO.Pipes.PipeStream pipe, ref Router.Msg msg)
        {
            try
            {
                msg.buf = new byte[8];

                // A single Read must return all 8 header bytes; a shorter result ends the
                // connection with false.
                int count = pipe.Read(msg.buf, 0, 8);
                if (count != 8)
                {
                    return false;
                }

                msg.type = msg.buf[0];
                msg.peer_id = msg.buf[1];
                msg.src_peer_id = msg.buf[2];
                msg.dest_peer_id = msg.buf[3];

                // The size is assembled little-endian with the top bit masked off, so it stays
                // non-negative. For example, bytes 10 02 00 00 give 0x0210 = 528.
                int size = (msg.buf[4] & 0xff);
                size |= ((msg.buf[5] << 8) & 0xff00);
                size |= ((msg.buf[6] << 16) & 0xff0000);
                size |= ((msg.buf[7] << 24) & 0x7f000000);

                // With a zero size, msg.buf is replaced by an empty array, so an empty-body
                // message arrives with an empty buf, not the header.
                if (size == 0)
                {
                    msg.buf = new byte[0];
                }
                else
                {
                    msg.buf = new byte[size];

                    int ofs = 0;

                    // Loops because a pipe Read may return fewer bytes than asked for; a count of
                    // 0 means the other end closed mid-body.
                    while (ofs < size)
                    {
                        int wait_count = size - ofs;
                        count = pipe.Read(msg.buf, ofs, wait_count);
                        ofs += count;
                        if (count <= 0)
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                SLog.Error("{0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Writes the counterpart of read: an 8-byte header, then the body as a separate Write. It
        /// returns false after logging if the pipe throws.
        /// </summary>
        private static bool write(System.IO.Pipes.PipeStream pipe, Router.Msg msg)
        {
            try
            {
                int size = 0;
                // A null buf is sent as an empty body, header only.
                if (msg.buf != null)
                {
                    size = msg.buf.Length;
                }

                var header = new byte[8];

                header[0] = (byte)(msg.type & 0xff);
                header[1] = (byte)(msg.peer_id & 0xff);
                header[2] = (byte)(msg.src_peer_id & 0xff);
                header[3] = (byte)(msg.dest_peer_id & 0xff);
                header[4] = (byte)(size & 0xff);
                header[5] = (byte)((size >> 8) & 0xff);
                header[6] = (byte)((size >> 16) & 0xff);
                // The top length bit is masked to match read, which also ignores it.
                header[7] = (byte)((size >> 24) & 0x7f);
                
                pipe.Write(header, 0, header.Length);
                if (size != 0)
                {
                    pipe.Write(msg.buf, 0, size);
                }
                return true;
            }
            catch (Exception e)
            {
                SLog.Error("{0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Dispatches a message read from peer. Route-flagged messages go either to local handlers
        /// (destination 0) or to one peer. Other messages are broadcast or sent to one peer, and
        /// local handlers are always notified as well.
        /// </summary>
        void inputMsg(RouterServer.Peer peer, Router.Msg msg)
        {
            // The sender's slot index overwrites whatever source id the client put in the header,
            // so receivers can trust src_peer_id.
            msg.src_peer_id = peer.ID;

            if ((msg.type & Router.Msg.TYPE_ROUTE_BIT) != 0)
            {
                var id = msg.dest_peer_id;
                // A route message to destination 0 is handled locally only and is not forwarded.
                if (id == 0)
                {
                    if (OnInputMsg != null)
                    {
                        try
                        {
                            OnInputMsg(peer, msg);
                        }
                        catch (Exception e)
                        {
                            SLog.Error("{0}", e.ToString());
                        }
                    }
                }
                else if (id > 0 && id < peers.Length)
                {
                    // A destination slot that is empty or not yet connected drops the message
                    // silently.
                    var dest = peers[id];
                    if (dest != null && dest.connected)
                    {
                        dest._write(msg);
                    }
                }
            }
            else
            {
                // Broadcast starts at index 1, so slot 0 (the in-process master peer) is never a
                // broadcast target. The sender is skipped too. Unconnected peers are filtered by
                // _write's own pipe check.
                if ((msg.type & Router.Msg.TYPE_BROADCAST_BIT) != 0)
                {
                    for (int i = 1; i < peers.Length; i++)
                    {
                        if (i != peer.ID && peers[i] != null)
                        {
                            peers[i]._write(msg);
                        }
                    }
                }
                else
                {
                    // Direct delivery excludes id 0 as well, so only the OnInputMsg call below
                    // reaches local code.
                    var id = msg.dest_peer_id;
                    if (id > 0 && id < peers.Length)
                    {
                        var dest = peers[id];
                        if (dest != null)
                        {
                            if (dest.connected)
                            {
                                dest._write(msg);
                            }
                        }
                    }
                }

                // Non-route messages reach local handlers even after being forwarded, so local
                // code sees all peer-to-peer traffic.
                if (OnInputMsg != null)
                {
                    try
                    {
                        OnInputMsg(peer, msg);
                    }
                    catch (Exception e)
                    {
                        SLog.Error("{0}", e.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Called from a peer's reader thread when it exits. It frees the slot under the server
        /// lock, then notifies OnDisconnect outside it.
        /// </summary>
        void endClient(byte id)
        {
            var peer = peers[id];

            lock (this)
            {
                peers[id] = null;
            }

            if (peer == null)
            {
                return;
            }

            if (OnDisconnect != null)
            {
                try
                {
                    OnDisconnect(peer);
                }
                catch (Exception e)
                {
                    SLog.Error("{0}", e.ToString());
                }
            }

            SLog.Write("Peer disconnected. pipe: {0}, indx: {1}", peer.pipe_id, peer.ID);
        }
        
        /// <summary>
        /// Places a new Peer in the next free slot, searching round-robin from next_peer_id so ids
        /// are not reused at once. If all 256 slots are taken, no peer is created and the handshake
        /// still replies.
        /// </summary>
        void nextClient(int pipe_id)
        {
            lock (this)
            {
                for (int i = 0; i < peers.Length; i++)
                {
                    var id = next_peer_id++;
                    // Example: next_peer_id 300 tries slot 44 first; an occupied slot just
                    // advances the counter and the search continues.
                    var indx = id % peers.Length;
                    
                    var peer = peers[indx];

                    if (peer == null)
                    {
                        peer = new Peer(this, pipe_id, (byte)indx);

                        peers[indx] = peer;

                        peer.start();

                        SLog.Write("Peer connected. pipe: {0}, indx: {1}", pipe_id, indx);

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Indexed by peer ID, so a peer's ID is always its slot index; the table size caps the
        /// number of peers at 256.
        /// </summary>
        public RouterServer.Peer[] peers = new Peer[256];

        /// <summary>
        /// One connected client: a pair of pipes, a reader thread, and a lock that serializes
        /// writes to its out pipe.
        /// </summary>
        public class Peer
        {
            /// <summary>
            /// Only read by AppShareMasterPeer, for delivering messages in process.
            /// </summary>
            public AppServer app;
            public Byte ID;
            /// <summary>
            /// Set once both pipes have a client, cleared by close; write refuses to send while it
            /// is false.
            /// </summary>
            public bool connected;

            RouterServer THIS;

            /// <summary>
            /// pipe_in carries messages from the client, pipe_out carries messages to it. close
            /// nulls them, so readers copy the field before use.
            /// </summary>
            System.IO.Pipes.NamedPipeServerStream pipe_in;
            System.IO.Pipes.NamedPipeServerStream pipe_out;
            public int pipe_id;

            System.Threading.Thread thread;

            /// <summary>
            /// Locks the peer so concurrent senders (other peers' reader threads and local code)
            /// cannot interleave frames on the out pipe.
            /// </summary>
            public virtual bool _write(Router.Msg msg)
            {
                lock (this)
                {
                    var pipe = pipe_out;
                    if (pipe != null && pipe.IsConnected)
                    {
                        return RouterServer.write(pipe_out, msg);
                    }
                    return false;
                }
            }

            /// <summary>
            /// Sends a message from local code; a source id of 0 marks the server as the sender.
            /// </summary>
            public bool write(Router.Msg msg)
            {
                if (!connected)
                {
                    return false;
                }
                msg.src_peer_id = 0;
                return _write(msg);
            }
            
            /// <summary>
            /// The peer's reader thread. It blocks until the client opens both pipes, then reads
            /// and dispatches messages until a read fails or the pipe disconnects.
            /// </summary>
            void run()
            {
                try
                {
                    // Both connections must be made before connected is set; the in pipe is
                    // awaited first.
                    pipe_in.WaitForConnection();
                    pipe_out.WaitForConnection();
                   
                    connected = true;

                    while (true)
                    {
                        var pipe = pipe_in;
                        if (pipe == null || !pipe.IsConnected)
                        {
                            break;
                        }

                        Router.Msg msg = new Router.Msg();

                        if (!read(pipe, ref msg))
                        {
                            break;
                        }
                        
                        // Dispatch happens on this thread, so a slow OnInputMsg handler stalls
                        // reading from this peer.
                        THIS.inputMsg(this, msg);
                    }
                }
                finally
                {
                    // Teardown takes the peer lock so it cannot close the out pipe in the middle
                    // of a _write.
                    bool lock_taken = false;
                    try
                    {
                        System.Threading.Monitor.Enter(this, ref lock_taken);
                        thread = null;
                        close();
                    }
                    finally
                    {
                        if (lock_taken)
                            System.Threading.Monitor.Exit(this);
                    }

                    // Called after the peer lock is released, so the server lock in endClient is
                    // never taken while the peer lock is held.
                    THIS.endClient(ID);
                }
            }
            
            /// <summary>
            /// Creates this peer's two single-instance pipes and starts the reader thread; the
            /// handshake must call it before telling the client the pipe number.
            /// </summary>
            public virtual void start()
            {
                // Unlike the handshake pipe, the per-peer pipes grant read/write only to the host
                // process's own user.
                var ps = new System.IO.Pipes.PipeSecurity();
                var par = new System.IO.Pipes.PipeAccessRule(
                    WindowsIdentity.GetCurrent().User,
                    System.IO.Pipes.PipeAccessRights.ReadWrite,
                    System.Security.AccessControl.AccessControlType.Allow);
                ps.SetAccessRule(par);
                
                // The pipe name is PIPE_NAME + "in" + pipe_id; pipe 7, for example, yields
                // PIPE_NAME + "in7" and PIPE_NAME + "out7".
                pipe_in = new System.IO.Pipes.NamedPipeServerStream(
                    PIPE_NAME + "in" + pipe_id,
                    System.IO.Pipes.PipeDirection.In,
                    1,
                    System.IO.Pipes.PipeTransmissionMode.Byte,
                    System.IO.Pipes.PipeOptions.Asynchronous,
                    102400, 102400,
                    ps);

                pipe_out = new System.IO.Pipes.NamedPipeServerStream(
                    PIPE_NAME + "out" + pipe_id,
                    System.IO.Pipes.PipeDirection.Out,
                    1,
                    System.IO.Pipes.PipeTransmissionMode.Byte,
                    System.IO.Pipes.PipeOptions.Asynchronous,
                    102400, 102400,
                    ps);
                
                thread = new System.Threading.Thread(run);
                thread.IsBackground = true;
                thread.Start();
            }

            /// <summary>
            /// Closes both pipes and swallows close errors. The out pipe is closed first, so
            /// writers stop before the reader's pipe goes.
            /// </summary>
            void close()
            {
                connected = false;

                System.IO.Pipes.NamedPipeServerStream stream;

                stream = pipe_out;
                if (stream != null)
                {
                    // The field is cleared before Close, so _write and run see null instead of a
                    // closing stream.
                    pipe_out = null;
                    try { stream.Close(); } catch { }
                }

                stream = pipe_in;
                if (stream != null)
                {
                    pipe_in = null;
                    try { stream.Close(); } catch { }
                }
            }

            /// <summary>
            /// Closes the pipes under the peer lock. The reader thread then fails its next read or
            /// connection check and runs its own cleanup, including endClient.
            /// </summary>
            public virtual void abort()
            {
                lock (this)
                {
                    thread = null;
                    close();
                }
            }
            /// <summary>
            /// Does not open pipes; start does that.
            /// </summary>
            public Peer(RouterServer THIS, int pipe_id, byte ID)
            {
                this.THIS = THIS;
                this.pipe_id = pipe_id;
                this.ID = ID;
            }
        }


        /// <summary>
        /// Created once and kept across Stop. With one allowed instance, a second creation of the
        /// same pipe name fails, so Start returns false.
        /// </summary>
        System.IO.Pipes.NamedPipeServerStream pipe_singleton;
        /// <summary>
        /// The handshake pipe; Stop closes it to end the accept loop.
        /// </summary>
        System.IO.Pipes.NamedPipeServerStream pipe_next_client;
        System.Threading.Thread thread;
        /// <summary>
        /// Pipe number handed to the next accepted client; it rises only on accepted clients.
        /// </summary>
        int counter;

        bool run;

        /// <summary>
        /// Round-robin start point for nextClient's slot search.
        /// </summary>
        int next_peer_id;

        /// <summary>
        /// Starts a background thread that serves the handshake pipe one client at a time until the
        /// pipe is closed or a non-IO error occurs.
        /// </summary>
        void waitClient()
        {
            // The SID string of the host process user, compared with each client's SID.
            var host_user = WindowsIdentity.GetCurrent().User.Value;

            thread = new System.Threading.Thread(

                () =>
                {
                    System.IO.Pipes.NamedPipeServerStream pipe = null;
                    try
                    {
                        // Any authenticated user may open the handshake pipe; the SID comparison
                        // below does the filtering.
                        var ps = new System.IO.Pipes.PipeSecurity();
                        var par = new System.IO.Pipes.PipeAccessRule(
                            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                            System.IO.Pipes.PipeAccessRights.ReadWrite,
                            System.Security.AccessControl.AccessControlType.Allow);
                        ps.SetAccessRule(par);

                        pipe = pipe_next_client = new System.IO.Pipes.NamedPipeServerStream(PIPE_NAME,
                                System.IO.Pipes.PipeDirection.InOut,
                                System.IO.Pipes.NamedPipeServerStream.MaxAllowedServerInstances,
                                System.IO.Pipes.PipeTransmissionMode.Byte,
                                System.IO.Pipes.PipeOptions.Asynchronous,
                                102400, 102400,
                                ps);

                        while (true)
                        {
                            // Wait for a client to connect

                            pipe.WaitForConnection();

                            try
                            {
                                // The byte's value is discarded; reading it makes RunAsClient
                                // possible.
                                pipe.ReadByte();

                                // Read the request from the client. Once the client has
                                // written to the pipe its security token will be available.

                                string user = null;
                            
                                // Impersonates the client just long enough to read its user SID.
                                pipe.RunAsClient(
                                    delegate ()
                                    {
                                        user = WindowsIdentity.GetCurrent().User.Value;
                                    });
        
                                // Clients under other users, and every client while enable_connect
                                // is false, are disconnected with no reply.
                                if (string.Equals(host_user, user) && enable_connect)
                                {
                                    // The peer's pipes are created before the reply is written, so
                                    // they exist when the client tries to open them.
                                    nextClient(counter);

                                    using (var ms = new MemoryStream())
                                    {
                                        // The reply body is the pipe number as ASCII digits, sent
                                        // with an all-zero header. For counter 12 the body is
                                        // "12", so the size bytes read 2.
                                        var writer = new StreamWriter(ms, Encoding.ASCII);
                                        writer.Write(counter.ToString());
                                        writer.Flush();

                                        var msg = new Msg();
                                        msg.buf = ms.ToArray();
                                        write(pipe, msg);
                                    }

                                    // Waits until the client has read the reply before
                                    // disconnecting, so the reply is not discarded.
                                    pipe.WaitForPipeDrain();
                                    pipe.Disconnect();

                                    counter++;
                                }
                                else
                                {
                                    // No reply is sent on rejection; the loop waits for the next
                                    // client.
                                    pipe.Disconnect();
                                }
                            }
                            catch (IOException e)
                            {
                                // A client that leaves before its byte or before the reply drains
                                // breaks only its own connection: the pipe is disconnected and waits
                                // for the next client.
                                SLog.Error("{0}", e.ToString());
                                try { pipe.Disconnect(); } catch { }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any other failure, such as the pipe being closed by Stop, ends the
                        // accept thread.
                        SLog.Error("{0}", e.ToString());
                    }
                    finally
                    {
                        // After a restart the fields hold the new accept thread and its pipe; they are
                        // left to it.
                        if (thread == System.Threading.Thread.CurrentThread)
                        {
                            thread = null;
                        }

                        // Closes the handshake pipe only if it is still this thread's pipe, so a
                        // pipe created by a later Start is left open.
                        if (pipe_next_client != null && pipe_next_client == pipe)
                        {
                            try {
                                var stream = pipe_next_client;
                                pipe_next_client = null;
                                stream.Close();
                            } catch { }
                        }

                    }
                }
                );

            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// While false, the handshake rejects every client, but already connected peers keep
        /// working.
        /// </summary>
        public bool enable_connect = true;

        /// <summary>
        /// Starts or restarts the router. It makes sure the singleton pipe exists, stops any
        /// previous run, installs the master peer in slot 0 and starts accepting. Returns false
        /// only if the singleton pipe cannot be created.
        /// </summary>
        public bool Start()
        {
            if (pipe_singleton == null)
            {
                try
                {
                    pipe_singleton = new System.IO.Pipes.NamedPipeServerStream(
                       PIPE_NAME + "singleton",
                       System.IO.Pipes.PipeDirection.In,
                       1,
                       System.IO.Pipes.PipeTransmissionMode.Byte,
                       System.IO.Pipes.PipeOptions.None,
                       102400, 102400);
                }
                catch (Exception e)
                {
                    SLog.Error("{0}", e.ToString());
                    return false;
                }
            }

            lock (this)
            {
                // Stop takes the same lock again, which Monitor allows, so the restart is atomic
                // with respect to other Start and Stop calls.
                Stop();
                
                run = true;

                // The master peer has no pipes (pipe id -1) and takes slot 0, so nextClient never
                // gives ID 0 to a client while it is present.
                peers[0] = new AppShareMasterPeer(this, -1, 0);
                peers[0].start();

                waitClient();
            }
            
            return true;
        }

        /// <summary>
        /// Ends accepting and aborts every peer, clearing all slots including slot 0; a call when
        /// not running does nothing.
        /// </summary>
        public void Stop()
        {
            var ll = new List<Peer>();

            lock (this)
            {
                if (!run)
                {
                    return;
                }
                run = false;

                try
                {
                    // The field is cleared first so the accept thread's finally block does not
                    // treat itself as current.
                    thread = null;

                    if (pipe_next_client != null)
                    {
                        try {
                            var stream = pipe_next_client;
                            pipe_next_client = null;
                            stream.Close();
                        } catch { }
                    }
                }
                catch
                {
                }

                // Each peer's reader thread finishes asynchronously after abort and still calls
                // endClient.
                for (int i = 0; i < peers.Length; i++)
                {
                    var peer = peers[i];
                    if (peer != null)
                    {
                        peer.abort();
                    }
                    peers[i] = null;
                    ll.Add(peer);
                }
            }
        }
    }

    /// <summary>
    /// The slot-0 peer that delivers messages within the process instead of over a pipe.
    /// </summary>
    class AppShareMasterPeer : RouterServer.Peer
    {
        public override bool _write(Router.Msg msg)
        {
            // Only messages whose peer_id equals this peer's ID (0) are delivered, and only once
            // app is set; others are dropped but still reported as sent.
            if (this.app != null && msg.peer_id == ID)
            {
                // The source peer is looked up in the router held by ServiceServer.Singleton, and
                // the message is passed to app together with that peer's app. A source with no app
                // drops the message.
                var src = ServiceServer.Singleton.router.peers[msg.src_peer_id];
                if (src != null)
                {
                    var src_app = src.app;
                    if (src_app != null)
                    {
                        base.app.OnInputMsg(src_app, msg);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// No pipes or thread; it is simply marked connected so write accepts messages.
        /// </summary>
        public override void start()
        {
            connected = true;
        }

        public override void abort()
        {
            connected = false;
        }

        public AppShareMasterPeer(RouterServer THIS, int pipe_id, byte ID)
            : base(THIS, pipe_id, ID)
        {
        }
    }


    /// <summary>
    /// Mirrors a viewer application's state (window handle, open project, GUI readiness) from its
    /// messages, replays that state to newly replicated apps, and serves viewer RPCs that launch an
    /// editor, the service GUI or CAD importers.
    /// </summary>
    public class AppViewerMirrorServer : AppMirrorServer
    {
        /// <summary>
        /// Last handle reported by the viewer in an HWND message; it is replayed on replication.
        /// </summary>
        public UInt64 hwnd;

        public ralveto.ProjectReference projectReference;
        public string projectTitle;

        /// <summary>
        /// Set only by rpcOnGuiReady; OnGuiReadyChaged is invoked on every such call, even if the
        /// value is unchanged.
        /// </summary>
        public bool isGuiReady;

        public Action<bool> OnGuiReadyChaged;

        /// <summary>
        /// A null projectRef clears the reference and is used for ProjectClosed. Otherwise the
        /// bucket name and file path are copied into a new reference.
        /// </summary>
        void onProjectOpen(ProjectRef projectRef, string projectTitle)
        {
            if (projectRef != null)
            {
                projectReference = new ralveto.ProjectReference(projectRef.bucketName, projectRef.filePath, null);
            }
            else
            {
                projectReference = null;
            }

            this.projectTitle = projectTitle;
        }

        /// <summary>
        /// Brings a newly replicated app up to date: it always gets the current handle, and a
        /// ProjectOpened message only if a project is open.
        /// </summary>
        public override void OnReplicated(AppServer to)
        {
            base.OnReplicated(to);

            this.Post(
                MsgViewer.SerializeToBytes(
                new MsgViewer()
                {
                    code = MsgViewer.Code.HWND,
                    hwnd = this.hwnd
                }),
                0, to, false);
            
            if (this.projectReference != null)
            {
                this.Post(
                    MsgViewer.SerializeToBytes(
                    new MsgViewer()
                    {
                        code = MsgViewer.Code.ProjectOpened,
                        projectRef = new ProjectRef() { bucketName = projectReference.BucketName, filePath = projectReference.FilePath },
                        projectTitle = projectTitle
                    }),
                    0, to, false);
            }
        }
        
        /// <summary>
        /// The payload is a MsgArg whose bool carries the new readiness.
        /// </summary>
        public void rpcOnGuiReady(AppCommon from, byte[] data)
        {
            this.isGuiReady = MsgArg.Deserialize(data).asBool.val;

            if (OnGuiReadyChaged != null)
            {
                OnGuiReadyChaged(this.isGuiReady);
            }
        }
        
        /// <summary>
        /// Passes every message to the base class, then updates the mirrored state from untyped
        /// viewer messages.
        /// </summary>
        public override void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            base.OnInputMsg(from, msg);

            // Only messages with none of the TYPE_MASK bits set are treated as MsgViewer payloads;
            // unknown codes are ignored and parse errors are logged.
            if ((msg.type & Router.Msg.TYPE_MASK) == 0)
            {
                try
                {
                    var arg = MsgViewer.Deserialize(msg.buf);
                    switch (arg.code)
                    {
                        case MsgViewer.Code.ProjectOpened:
                            onProjectOpen(arg.projectRef, arg.projectTitle);
                            break;
                        case MsgViewer.Code.ProjectClosed:
                            onProjectOpen(null, null);
                            break;
                        case MsgViewer.Code.HWND:
                            hwnd = arg.hwnd;
                            break;
                    }
                }
                catch (Exception e)
                {
                    SLog.Write("{0}", e.ToString());
                }
            }
        }

        /// <summary>
        /// The payload is the path to open. The answer is the editor's PeerID, or -1 if no editor
        /// app was produced.
        /// </summary>
        public void rpcRequestLaunchEditor(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var path = MsgArg.Deserialize(data).asString;
            ServiceServer.Singleton.appShare.LaunchEditor(path, delegate(AppServer appEditor)
                {
                    if (appEditor == null)
                    {
                        answer(MsgArgInt.SerializeToBytes
                            (new MsgArgInt() { val = -1 }));
                        return;
                    }

                    answer(MsgArgInt.SerializeToBytes
                        (new MsgArgInt() { val = appEditor.PeerID }));
                });
        }

        /// <summary>
        /// Packs a result as a MsgArg: the result code cast to int in asInt and the info text in
        /// asString.
        /// </summary>
        byte[] resInfoToMsgArg(amazon.lib.ResultInfo resInfo) { return MsgArg.SerializeToBytes(new MsgArg() { asInt = new MsgArgInt() { val = (int)resInfo.res }, asString = resInfo.info }); } 

        /// <summary>
        /// Forwards a task-edit request to the service GUI and relays its answer. If the GUI cannot
        /// be launched or the RPC fails, the answer is an AccessDenied result.
        /// </summary>
        public void rpcTaskEdit(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            ServiceServer.Singleton.appShare.LaunchServiceGUI(delegate(AppServer appGUI)
            {
                if (appGUI == null)
                {
                    answer(resInfoToMsgArg(new amazon.lib.ResultInfo(amazon.lib.Result.AccessDenied, "BribeRo not launch", null)));
                    return;
                }

                // The payload is parsed only after the GUI is available; its bool is the create
                // flag and its binary is passed through unchanged.
                var arg = MsgArg.Deserialize(data);

                var create = arg.asBool.val;
                var data_exec = arg.asBinary;

                // The caller's PeerID is added so the GUI knows which app asked, and progress
                // reports are passed through to the caller.
                appGUI.rpc.task("rpcTaskEdit",
                    MsgArg.SerializeToBytes(new MsgArg()
                    { asInt = new MsgArgInt() { val = from.PeerID }, asBool = new MsgArgBool() { val = create }, asBinary = data_exec }),
                    delegate (RPC.Result res, byte[] _data) {
                        if (res == RPC.Result.OK)
                        {
                            answer(_data);
                        }
                        else
                        {
                            answer(resInfoToMsgArg(new amazon.lib.ResultInfo(amazon.lib.Result.AccessDenied, "rpc error", null)));
                        }
                    }
                    , progress);
            });
        }

        /// <summary>
        /// Imports a file through a CAD importer chosen by extension. It launches the importer,
        /// waits for it to open a document, then asks the service GUI to export into the viewer's
        /// open project. Each failure step answers with an AccessDenied result.
        /// </summary>
        public void rpcRequestImport(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var importFilePath = MsgArg.Deserialize(data).asString;

            string cad_id = null;

            // Only .fbx and .ifc are accepted, compared case-insensitively; anything else is
            // rejected before any launch.
            if (importFilePath.EndsWith(".fbx", StringComparison.InvariantCultureIgnoreCase))
            {
                cad_id = "ImportFBX";
            }
            else if (importFilePath.EndsWith(".ifc", StringComparison.InvariantCultureIgnoreCase))
            {
                cad_id = "ImportIFC";
            }
            else
            {
                answer(resInfoToMsgArg(new amazon.lib.ResultInfo(amazon.lib.Result.AccessDenied, "Unknown import type", null)));
                return;
            }

            var key = @"Software\Daltalia LLC\Evvirel4\CADs\" + cad_id;
            // The importer's install location is read from the local-machine registry under the
            // importer's key; a missing or empty value rejects the request.
            var location = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, key, "Location");
            if (string.IsNullOrEmpty(location))
            {
                answer(resInfoToMsgArg(new amazon.lib.ResultInfo(amazon.lib.Result.AccessDenied, String.Format("Location {0} not found", cad_id), null)));
                return;
            }

            // Declared first and assigned afterwards so the delegate can schedule itself again
            // through MainThreadActions.
            Action<AppCadMirrorServer> CheckCadLoading = null;

            var countWait = 0;

            CheckCadLoading = delegate (AppCadMirrorServer appCad)
                {
                    if (string.IsNullOrEmpty(appCad.documentActive))
                    {
                        // Polls while the CAD app has no active document. Calls with countWait 0
                        // through 59 reschedule, and the next empty check answers with a loading
                        // error.
                        if (countWait++ < 60)
                        {
                            vim.MainThreadActions.Add(1, delegate()
                                {
                                    CheckCadLoading(appCad);
                                });
                        }
                        else
                        {
                            answer(resInfoToMsgArg(new amazon.lib.ResultInfo(amazon.lib.Result.AccessDenied, String.Format("Error loading {0}", importFilePath), null)));
                        }
                        return;
                    }

                    ServiceServer.Singleton.appShare.LaunchServiceGUI(
                        delegate(AppServer appGUI)
                        {
                            if (appGUI == null)
                            {
                                answer(resInfoToMsgArg(new amazon.lib.ResultInfo(amazon.lib.Result.AccessDenied, "Error launch BribeRo", null)));
                                return;
                            }

                            // Checked after the GUI launch, so a project closed during import
                            // loading is still caught.
                            if (this.projectReference == null)
                            {
                                answer(resInfoToMsgArg(new amazon.lib.ResultInfo(amazon.lib.Result.AccessDenied, "Viewer close project", null)));
                                return;
                            }

                            // The export request carries the importer's PeerID plus the project's
                            // bucket name (empty if null) and file path, in that order.
                            var arg = new MsgArg()
                            {
                                asUInt64 = new MsgArgUInt64() { val = 0 },
                                asBool = new MsgArgBool() { val = false },
                                asInt = new MsgArgInt() { val = appCad.PeerID }
                            };
                            arg.asStrings = new MsgStrings() { list = new System.Collections.Generic.List<string>(2) };
                            arg.asStrings.list.Add(this.projectReference.BucketName ?? "");
                            arg.asStrings.list.Add(this.projectReference.FilePath);

                            appGUI.rpc.request("rpcRequestExport",
                                MsgArg.SerializeToBytes(arg),
                                delegate(RPC.Result res, byte[] _data)
                                {
                                    if (res == RPC.Result.OK)
                                    {
                                        answer(_data);
                                    }
                                    else
                                    {
                                        answer(resInfoToMsgArg(new amazon.lib.ResultInfo(amazon.lib.Result.AccessDenied, "rpc error", null)));
                                    }
                                }
                                );
                        });
                };

            // The importer is launched with the file path; its app must be an AppCadMirrorServer
            // for the loading check.
            ServiceServer.Singleton.appShare.LaunchCad(location, importFilePath, null, false, 
                delegate(AppServer appCad)
                {
                    if (appCad == null)
                    {
                        answer(resInfoToMsgArg(new amazon.lib.ResultInfo(amazon.lib.Result.AccessDenied, String.Format("Error launch importer {0}", cad_id), null)));
                        return;
                    }

                    CheckCadLoading(appCad as AppCadMirrorServer);
                });
        }

        /// <summary>
        /// Launches the service GUI and answers with its PeerID, or -1 if it cannot be launched.
        /// The success answer is deferred through MainThreadActions.
        /// </summary>
        public void rpcRequestUploaderStart(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ServiceServer.Singleton.appShare.LaunchServiceGUI(delegate(AppServer appGUI)
            {
                if (appGUI == null)
                {
                    answer(MsgArg.SerializeToBytes(
                        new MsgArg() { asInt = new MsgArgInt() { val = -1} }
                        ));
                    return;
                }

                vim.MainThreadActions.Add(
                    delegate()
                        {
                           answer(MsgArg.SerializeToBytes(
                            new MsgArg() { asInt = new MsgArgInt() { val = appGUI.PeerID } }
                            ));
                        }
                    );
            });
        }

        /// <summary>
        /// All setup is done by the base constructor; the mirrored state starts empty until the
        /// viewer reports it.
        /// </summary>
        public AppViewerMirrorServer(RouterServer.Peer peer, AppConfig config)
            : base(peer, config)
        {
        }
    }
}
