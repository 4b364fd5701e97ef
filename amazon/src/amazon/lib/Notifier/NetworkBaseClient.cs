/*
 * Keeps a WebSocket session with a notification server and uses it to put the signed-in user into
 * a room named after the open cloud project, where peers share markers, viewpoints, project, mail
 * and license operations and a shared camera. Socket callbacks only queue work: incoming binary
 * messages go into a locked list, and open, close, error and log callbacks are posted to
 * vim.MainThreadActions. The host must call Update regularly. Each call advances a state machine
 * (connect, authenticate, join or leave a room), drains the queued messages, posts the camera
 * position and acts on keep-alive timeouts. A thread-pool worker sends keep-alive messages and
 * flags a timeout when the server stops answering. Every State change goes through OnStateChanged,
 * which raises the room and connection events.
 */
using System.Net;
using System.Threading;
using System.IO;

using WebSocketSharp;
using Notifier.protocol;
using System.Collections.Generic;

using Amazon.Util;
using System.Linq;
namespace amazon.lib.Notifier {
  /// <summary>
  /// Nearly everything in this class runs on the thread that calls Update. The exceptions are the
  /// socket callbacks and the keep-alive worker, which share only socket_input, socket_send_lock,
  /// wakeGuard_event and wakeGuard_is_timeout with it.
  /// </summary>
  public class NetworkBaseClient {

    /// <summary>
    /// Holds the first instance constructed; instances created later do not replace it.
    /// </summary>
    public static NetworkBaseClient Instance { get; private set; }

    public NetworkBaseClient()
    {
      if(NetworkBaseClient.Instance == null)
        NetworkBaseClient.Instance = this;

      // The GUID is made once per instance and sent by opUnique after each successful
      // authentication, so it stays the same across reconnects of this client.
      uniqueGuid = System.Guid.NewGuid().ToString();

      // init must run after the GUID is set; it creates LocalEvvirelPlayer and LocalUser, which
      // login, onOperationResponse and the camera-share code use without null checks.
      init();
    }

    /// <summary>
    /// Raised from OnStateChanged when State enters Joined, and lost when it leaves Joined;
    /// entering Leaving or Joining from Joined already counts as lost.
    /// </summary>
    public event System.Action  OnRoomReadyEstablished; //Room
    public event System.Action  OnRoomReadyLost;        //Room

    /// <summary>
    /// Raised only when isConnected flips, so Joined -&gt; Disconnecting raises nothing here;
    /// OnConnectLost comes later at Disconnecting -&gt; Disconnected.
    /// </summary>
    public event System.Action  OnConnectEstablished;   //Connect
    public event System.Action  OnConnectLost;          //Connect

    /// <summary>
    /// These three are raised through the protected internal On... methods, so other types in the
    /// assembly (the room) can trigger them.
    /// </summary>
    public event System.Action<NetworkUser>               NetworkUser_Joined;
    public event System.Action<NetworkUser>               NetworkUser_Leaved;
    public event System.Action                            NetworkUser_SyncStates;

    public event System.Action<NetworkUser.CameraShareState> CameraShare_LocalUser_State;
    public event System.Action<NetworkUser, NetworkUser>     CameraShare_MasterChanged;

    public event System.Action<NetworkUser>               CameraShare_RequestJoin;
    public event System.Action<NetworkUser>               CameraShare_AnswerJoin_Ok;
    public event System.Action<NetworkUser>               CameraShare_AnswerJoin_Cancel;

    public event System.Action<NetworkUser>               CameraShare_RequestSwap;
    public event System.Action<NetworkUser>               CameraShare_RequestSwap_Cancel;
    public event System.Action<NetworkUser>               CameraShare_AnswerSwap_Ok;
    public event System.Action<NetworkUser>               CameraShare_AnswerSwap_Cancel;

    /// <summary>
    /// Assigning the current value again is a no-op: prev_state is overwritten and OnStateChanged
    /// runs only on a real change, which makes repeated assignments each frame harmless.
    /// </summary>
    public ClientState                  State                 { get { return state; } private set { if(state != value) {  prev_state = state; state = value; OnStateChanged(prev_state, value); } } }
    public ClientState                  PrevState             { get { return prev_state; } }
    /// <summary>
    /// Both conditions are needed because OnStateChanged nulls CurrentEvvirelRoom when Joined is
    /// left, and onOperationResponse creates the room before it sets Joined.
    /// </summary>
    public bool                         IsReady               { get { return (State == ClientState.Joined) && (CurrentEvvirelRoom != null); } }
    public bool                         IsConnected           { get { return isConnected(State); } }

    bool isConnected(ClientState st)
    {
      // Every state other than these three counts as connected, including Disconnecting,
      // Authenticating and Leaving, so OnConnectLost is raised only once Disconnected is reached.
      return st != ClientState.Uninitialized && st != ClientState.Connecting && st != ClientState.Disconnected;
    }
    
    public NetworkUser                  LocalUser             { get; protected internal set; }
    public EvvirelPlayer                LocalEvvirelPlayer    { get; protected internal set; }

    public EvvirelRoom                  CurrentEvvirelRoom    { get; protected internal set; }

    /// <summary>
    /// Minimum gap between connect attempts; see updateState and the initial value of lastConnect.
    /// </summary>
    public const int intervalConnect  = 2000; // ms
    /// <summary>
    /// Keep-alive period and reply timeout of the wake guard worker, both in milliseconds.
    /// </summary>
    public const int intervalWake     = 15000; // ms
    /// <summary>
    /// Minimum gap between OnPostCameraPosition calls made from Update.
    /// </summary>
    public const int intervalMove     = 100; // ms

    /// <summary>
    /// The default is replaced by login with "host:port" from the current user's notification
    /// server settings before every connect attempt.
    /// </summary>
    public string                       ServerAddress         = "ws://localhost:8888";
    /// <summary>
    /// Filters DebugMsg(LogLevel, string) and is copied into the WebSocket's own log level when a
    /// socket is created.
    /// </summary>
    public LogLevel                     logLevel              = LogLevel.Warn;

    /// <summary>
    /// Factory for NetworkUser; subclasses can override it to return a derived type. init uses it
    /// to create LocalUser with empty names.
    /// </summary>
    public virtual NetworkUser CreateUser(string userId, string firstName, string lastName, string avatarUrl, string eMail)
    {
      return new NetworkUser(userId, firstName, lastName, avatarUrl, eMail);
    }


    public string RoomName { get { return CurrentEvvirelRoom != null ? CurrentEvvirelRoom.Name : null; } }

    /// <summary>
    /// When an override returns false, Update still drains the RevisionControl worker queue but
    /// skips all networking, including reconnects and keep-alive timeout checks.
    /// </summary>
    protected virtual bool IsConnectionEnable { get { return true; } }
    #region Log

    /// <summary>
    /// Writes without any level check; socket_Log calls this overload directly, so library log
    /// lines are not filtered by logLevel here.
    /// </summary>
    public virtual void DebugMsg(string msg)
    {
      Log.Write("NetworkClient: {0}", msg);
    }

    public void DebugMsg(LogLevel _logLevel, string msg)
    {
      // Messages at or above logLevel pass; with the default Warn, every Info message in this
      // class is dropped.
      if(_logLevel >= logLevel)
        DebugMsg(msg);
    }

    #endregion

    #region Socket

    //////////////////////////////////////////////////////////

    string      uniqueGuid;
    /// <summary>
    /// Backing field of State; OpProps reads it directly.
    /// </summary>
    ClientState state;
    ClientState prev_state;
    /// <summary>
    /// Address the current socket was built for. socket_init reuses the socket only while
    /// ServerAddress matches it, and opDisconnect clears it after a failed Close to force a new
    /// socket.
    /// </summary>
    string      prevServerAdderss = string.Empty;

    /// <summary>
    /// The room the client should be in. Only ChangeRoom and OnApplicationQuit write it, and
    /// updateState moves the actual room toward it each frame; null or empty means "no room".
    /// </summary>
    string      requestRoomName;
    int         requestLicenseId;

    /// <summary>
    /// Produced by login and sent as the authentication payload in opAuthenticate.
    /// </summary>
    string      secret;

    /// <summary>
    /// Starting one interval in the past lets the first connect attempt happen almost at once:
    /// DeltaTicks then becomes 2000 and must exceed 2000, so it passes one millisecond later.
    /// </summary>
    int         lastConnect       = System.Environment.TickCount - intervalConnect;
    int         lastMove          = System.Environment.TickCount;

    /// <summary>
    /// Created, reused and replaced only by socket_init and socket_delete; it stays null until the
    /// first connect attempt.
    /// </summary>
    WebSocketSharp.WebSocket              socket;

    /// <summary>
    /// Compares Environment.TickCount values after clearing the sign bit, so both lie in
    /// 0..int.MaxValue. Example: prev = int.MaxValue - 10 and cur = 5 after the counter wrapped
    /// gives 5 + 10 = 15 instead of a negative number.
    /// </summary>
    static int DeltaTicks(int cur, int prev)
    {
      cur   &= int.MaxValue;
      prev  &= int.MaxValue;

      if(cur >= prev)
        return cur - prev;

      return cur + (int.MaxValue - prev);
    }

    void socket_OnOpen(object sender, System.EventArgs args)
    {
      // Runs on the WebSocket library's callback thread, so the work is queued on
      // vim.MainThreadActions rather than touching State there.
      vim.MainThreadActions.Add(() =>
      {
        DebugMsg(LogLevel.Info, "socket_OnOpen");
        onSocketOpen();
      });
    }

    private void socket_OnClose(object sender, CloseEventArgs e)
    {
      vim.MainThreadActions.Add(() =>
      {
        DebugMsg(LogLevel.Info, "socket_OnClose");
        onSocketClose();
      });
    }

    private void socket_OnError(object sender, WebSocketSharp.ErrorEventArgs e)
    {
      vim.MainThreadActions.Add(() =>
      {
        DebugMsg(LogLevel.Warn, "socket_OnError: " + e.Message);
        onSocketError();
      });
    }

    /// <summary>
    /// Written by socket_OnMessage on the socket's thread and emptied by socket_Update from Update;
    /// every access locks the list itself.
    /// </summary>
    LinkedList<Msg> socket_input  = new LinkedList<Msg>();

    private void socket_OnMessage(object sender, MessageEventArgs e)
    {
      try
      {
        // Text frames are ignored; only binary frames carry Msg data.
        if (e.IsBinary)
        {
          Msg msg = Msg.Deserialize(e.RawData);

          // A Msg with neither operation nor eventCode is the server's reply to a keep-alive. It
          // wakes the wake guard worker at once instead of waiting for the next Update, so the
          // 15-second reply timeout is not inflated by frame timing.
          if(msg.operation == null && msg.eventCode == null)
            wakeGuard_on_wake_msg();
          else
            lock (socket_input)
              socket_input.AddLast(msg);
        }
      }
      catch (System.Exception e1)
      {
        // The exception text is copied into a local so the queued lambda does not capture the
        // exception object or run DebugMsg on the socket thread.
        string msg = "socket_OnMessage Exception " + e1.ToString();

        vim.MainThreadActions.Add(() => DebugMsg(LogLevel.Warn, msg));
      }
    }

    /// <summary>
    /// Keeps the keep-alive worker's Send apart from Sends made by Update, and keeps socket
    /// teardown in socket_delete from overlapping a Send.
    /// </summary>
    object socket_send_lock = new object();

    void socket_send(Msg msg)
    {
      try
      {
        // Serialization happens outside the lock; only the Send itself is serialized.
        byte[] data = Msg.SerializeToBytes(msg);

        lock(socket_send_lock)
          socket.Send(data);
      }
      catch(System.Exception e)
      {
        // Send failures are logged and dropped; callers get no error and nothing is retried.
        DebugMsg(LogLevel.Error, "socket_send: " + e.Message);
      }
    }

    /// <summary>
    /// Takes one message at a time and holds the lock only while removing it, so the socket thread
    /// can keep appending while a handler runs; the loop also handles messages that arrive during
    /// the drain.
    /// </summary>
    void socket_Update()
    {
      while(true)
      {
        Msg msg = null;

        lock(socket_input)
        {
          if(socket_input.Count > 0)
          {
            msg = socket_input.First.Value;
            socket_input.RemoveFirst();
          }
        }

        if(msg == null)
          break;

        // A failing handler is logged and the rest of the queue is still processed.
        try { onSocketMessage(msg); }
        catch(System.Exception e)
        {
          DebugMsg(LogLevel.Warn, e.ToString());
        }
      }
    }

    /// <summary>
    /// Installed as the library's log output; it forwards only LogData.Message, queued so that
    /// DebugMsg runs on the Update side.
    /// </summary>
    void socket_Log(LogData logData, string message)
    {
      string msg = logData.Message;

      vim.MainThreadActions.Add(() => DebugMsg(msg));
    }

    /// <summary>
    /// Handlers are detached before Close, so a deliberate teardown never queues onSocketClose and
    /// never changes State.
    /// </summary>
    void socket_delete()
    {
      if(socket != null)
      {
        // The teardown holds the send lock. wakeGuard_stop runs inside it and clears
        // wakeGuard_event, so a worker waiting on this lock sees the changed event and stops
        // before it touches the nulled socket.
        lock(socket_send_lock)
        {
          socket.OnMessage    -= socket_OnMessage;
          socket.OnOpen       -= socket_OnOpen;
          socket.OnClose      -= socket_OnClose;
          socket.OnError      -= socket_OnError;
          socket.Log.Output   = null;

          if(socket.ReadyState == WebSocketState.Open || socket.ReadyState == WebSocketState.Connecting)
          {
            try { socket.Close(); }
            catch (System.Exception e) { DebugMsg(LogLevel.Warn, e.ToString()); }
          }

          socket = null;
          wakeGuard_stop();
        }
      }
    }

    void socket_setProxy()
    {
      if(Web.ProxySettings.IsValid && Web.ProxySettings.IsOn)
      {
        try
        {
          string proxy = Web.ProxySettings.host + ":" + Web.ProxySettings.port;

          if(!proxy.StartsWith("http://", System.StringComparison.InvariantCultureIgnoreCase))
            proxy = "http://" + proxy;

          // A proxy setup error is logged, and the connection then goes ahead without this proxy.
          socket.SetProxy(proxy, Web.ProxySettings.UserName, Web.ProxySettings.Password);
          DebugMsg(LogLevel.Info, string.Format("Set Proxy : '{0}'", proxy));
        }
        catch(System.Exception e)
        {
          DebugMsg(LogLevel.Error, e.ToString());
        }
      }
      else
      {
        // Clears any proxy a reused socket may still carry from an earlier attempt.
        socket.SetProxy(null, null, null);
        DebugMsg(LogLevel.Info, string.Format("Set Proxy OFF"));
      }
    }

    void socket_init()
    {
      // With the same address the existing socket is reused; on the first call prevServerAdderss
      // is empty while login has set ServerAddress, so a new socket is created.
      if(string.Equals(ServerAddress, prevServerAdderss))
      {
        bool success = true;

        if(socket.ReadyState == WebSocketState.Open || socket.ReadyState == WebSocketState.Connecting)
        {
          // Close and error handlers are detached around this Close, so closing a live socket to
          // reconnect does not queue onSocketClose and flip State to Disconnected just after
          // opConnect sets Connecting.
          socket.OnClose  -= socket_OnClose;
          socket.OnError  -= socket_OnError;

          try { lock(socket_send_lock) socket.Close(); }
          catch(System.Exception e)
          {
            DebugMsg(LogLevel.Warn, e.ToString());

            success = false;
          }

          socket.OnClose  += socket_OnClose;
          socket.OnError  += socket_OnError;
        }

        // If the Close threw, the socket is not trusted again and the code falls through to delete
        // it and build a new one.
        if(success)
        {
          socket_setProxy();
          // Clears a timeout left by the previous session so checkTimeoutWake does not disconnect
          // the new one.
          wakeGuard_is_timeout  = false;

          return;
        }
      }

      socket_delete();

      socket = new WebSocketSharp.WebSocket(ServerAddress);
      prevServerAdderss = ServerAddress;
      // WaitTime bounds how long the library waits in its blocking steps, such as the close
      // handshake.
      socket.WaitTime = System.TimeSpan.FromSeconds(1);

      socket.OnMessage    += socket_OnMessage;
      socket.OnOpen       += socket_OnOpen;
      socket.OnClose      += socket_OnClose;
      socket.OnError      += socket_OnError;
      socket.Log.Output   = socket_Log;
      socket.Log.Level    = logLevel;

      // Only for wss addresses under the Unity runtime, and only when a process-wide certificate
      // callback is set; that callback is then copied into the socket's own SSL settings.
      if(ServerAddress.StartsWith(@"wss:") && UnityHelper.UnityRuntime && ServicePointManager.ServerCertificateValidationCallback != null)
          socket.SslConfiguration.ServerCertificateValidationCallback = ServicePointManager.ServerCertificateValidationCallback;

      socket_setProxy();
      wakeGuard_is_timeout  = false;
    }

    /// <summary>
    /// Acts as a generation token. Each worker gets the event current at its start and exits as
    /// soon as the field holds a different object or null.
    /// </summary>
    AutoResetEvent            wakeGuard_event     = null;
    /// <summary>
    /// Set by the worker thread when a keep-alive reply does not arrive in time; read and cleared
    /// by checkTimeoutWake on the Update side.
    /// </summary>
    bool                      wakeGuard_is_timeout= false;

    void wakeGuard_run(object  __event)
    {
      AutoResetEvent   _event = __event as AutoResetEvent;

      if(_event == null)
        return;

      // A worker queued before a later wakeGuard_start or wakeGuard_stop finds a different event
      // and exits without sending.
      if(_event != wakeGuard_event)
        return;

      DebugMsg(LogLevel.Info, "WakeGuard: Start");
      while(true)
      {
        try
        {
          // An empty Msg, with no operation and no eventCode, is the keep-alive; the server's
          // reply has the same shape and is caught in socket_OnMessage.
          Msg msg = new Msg();
          byte[] data = Msg.SerializeToBytes(msg);

          lock(socket_send_lock)
          {
            // The generation and ReadyState checks run inside the send lock, so the socket cannot
            // be nulled by socket_delete between the check and Send.
            if(_event != wakeGuard_event)
              break;

            // Stop if socket is not connected
            if(socket.ReadyState != WebSocketState.Open)
              break;

            socket.Send(data);
          }

          DebugMsg(LogLevel.Info, "WakeGuard: Post Wake Message");
        }
        catch(System.Exception e)
        {
          DebugMsg(LogLevel.Info, "WakeGuard: socket_send Exception: " + e.Message);

          string msg = "WakeGuard socket_send Exception: " + e.Message;
          // The error is logged on this worker thread and queued again at Error level. After it
          // the loop ends without setting the timeout flag, so only a socket close or error stops
          // the session.
          vim.MainThreadActions.Add(() => DebugMsg(LogLevel.Error, msg));

          break;
        }

        int startTicks = System.Environment.TickCount;

        // Waits up to intervalWake for the reply signal from wakeGuard_on_wake_msg; wakeGuard_stop
        // also signals, which the generation check then turns into an exit.
        if(_event.WaitOne(intervalWake))
        {
          if(_event != wakeGuard_event)
            return;

          DebugMsg(LogLevel.Info, "WakeGuard: On Wake Message");

          int endTicks = System.Environment.TickCount;
          // Keeps the pace at about one keep-alive per intervalWake. Example: a reply after 300 ms
          // leaves 15000 - 300 = 14700 ms to wait before the next send.
          int deltaTicks = intervalWake - DeltaTicks(endTicks, startTicks);
          if(deltaTicks > 0)
          {
            // The result is ignored, so a second Set (another reply, or a stop) shortens this
            // pause; the check below still catches a stop.
            _event.WaitOne(deltaTicks);

            if(_event != wakeGuard_event)
              return;

            DebugMsg(LogLevel.Info, "WakeGuard: On delta: " + deltaTicks);
          }
        }
        else
        {
          if(_event != wakeGuard_event)
            return;
          
          DebugMsg(LogLevel.Info, "WakeGuard: On TIMEOUT");
          // Only sets the flag; the disconnect itself runs on the Update side in checkTimeoutWake.
          wakeGuard_is_timeout = true;
          break;
        }
      }
    }

    void wakeGuard_start()
    {
      // The flag is reset before the new generation starts so a stale timeout is not acted on.
      wakeGuard_is_timeout = false;
      wakeGuard_event = new AutoResetEvent(false);
      // One pool thread per socket session, started from onSocketOpen; it runs until timeout, send
      // failure, closed socket or stop.
      System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(wakeGuard_run), wakeGuard_event);
    }

    void wakeGuard_stop()
    {
      AutoResetEvent  _event = wakeGuard_event;
      // The field is cleared before Set, so the worker already sees the changed generation when it
      // wakes.
      wakeGuard_event = null;

      if(_event != null)
        _event.Set();
    }

    void wakeGuard_on_wake_msg()
    {
      // Called on the socket thread; it only signals the event, so there is no race with Update.
      if(wakeGuard_event != null)
        wakeGuard_event.Set();

      DebugMsg(LogLevel.Info, "On Wake Message");
    }

    void opConnect()
    {
      // socket_init may reuse, close or rebuild the socket; in every path socket is usable
      // afterwards for ConnectAsync.
      socket_init();

      // State is set before ConnectAsync, and the open callback is queued to the Update side, so
      // Connecting always comes before the Connected set in onSocketOpen.
      State = ClientState.Connecting;
      socket.ConnectAsync();
    }

    void opDisconnect()
    {
      // Does nothing when already closing or closed, which makes the call each frame from
      // updateState harmless when logged out.
      if(State != ClientState.Disconnecting && State != ClientState.Disconnected && State != ClientState.Uninitialized)
      {
        State = ClientState.Disconnecting;
        // On success, Disconnected comes only from the queued close callback. If Close throws, the
        // saved address is cleared so the next socket_init builds a new socket.
        try { socket.Close(); } catch (System.Exception e) { DebugMsg(LogLevel.Warn, e.ToString()); prevServerAdderss = string.Empty; }
      }
    }

    void opAuthenticate()
    {
      State = ClientState.Authenticating;

      Msg                         msg     = new Msg();
      ObjItemList                 list    = ObjItemList.New();

      // Operation 1 carries the secret under item key 2; the response is handled in the
      // Authenticate case of onOperationResponse.
      msg.operation = new ObjInt(1);
      list.items.Add(new ObjItem(2, new Obj(secret)));
      msg.args      = ObjItemList.SerializeToBytes(list);

      socket_send(msg);
    }

    void opUnique()
    {
      Msg                         msg     = new Msg();
      ObjItemList                 list    = ObjItemList.New();

      msg.operation = new ObjInt(5);
      // Operation 5 sends this instance's GUID under item key 6.
      list.items.Add(new ObjItem(6, new Obj(uniqueGuid)));
      msg.args      = ObjItemList.SerializeToBytes(list);

      socket_send(msg);
    }

    void checkTimeoutWake()
    {
      // Runs each Update; a timeout is only acted on while the socket is still open, otherwise the
      // flag stays set until the next socket_init or wakeGuard_start clears it.
      if(socket != null && socket.ReadyState == WebSocketState.Open && wakeGuard_is_timeout)
      {
        // With intervalWake = 15000 the message reads "Timeout 15sec".
        DebugMsg(LogLevel.Info, "Timeout " + NetworkBaseClient.intervalWake / 1000 + "sec -> diconnect");
        opDisconnect();
        wakeGuard_is_timeout = false;
      }
    }

    void opProps(Dictionary<int, Obj> props)
    {
      Msg                         msg     = new Msg();
      ObjItemList                 list    = ObjItemList.New();

      // Properties go out as event 3, not as an operation, so no operation response is expected.
      msg.eventCode = new ObjInt(3);
      // Each dictionary entry becomes one item keyed by its property id; an empty dictionary sends
      // an empty list.
      foreach(int key in props.Keys)
      {
        ObjItem                     item    = new ObjItem(key, props[key]);
        list.items.Add(item);
      }
      msg.args      = ObjItemList.SerializeToBytes(list);

      socket_send(msg);
    }

		protected internal void OpProps(Dictionary<int, Obj> props)
		{
			// Allows sending from Connected and Authenticating as well, unlike the IsReady checks
			// of the public operations.
			if ((state == ClientState.Uninitialized) || (state == ClientState.Connecting) || (state == ClientState.Disconnecting) || (state == ClientState.Disconnected) || (socket == null))
				return;

			opProps(props);
		}

    void opJoinRoom(string roomName, int license_id)
    {
      DebugMsg(LogLevel.Info, string.Format("opJoinRoom: {0}", roomName));
      // Setting Joining while in Joined runs the ready-lost path of OnStateChanged, so the old
      // room is cleared before the new one is requested.
      State = ClientState.Joining;

      Msg                         msg     = new Msg();
      ObjItemList                 list    = ObjItemList.New();

      // Operation 2 with the room name under key 1 and the license id under key 7; the server's
      // reply carries the actual room name under key 1.
      msg.operation = new ObjInt(2);
      list.items.Add(new ObjItem(1, new Obj(roomName)));
      list.items.Add(new ObjItem(7, new Obj(license_id)));
      msg.args      = ObjItemList.SerializeToBytes(list);

      socket_send(msg);
    }

    void opLeaveRoom()
    {
      DebugMsg(LogLevel.Info, "opLeaveRoom");

      // Leaving Joined here clears CurrentEvvirelRoom at once through OnStateChanged, before the
      // server confirms.
      State = ClientState.Leaving;

      Msg   msg   = new Msg();

      msg.operation = new ObjInt(3);

      socket_send(msg);
    }

    /// <summary>
    /// Operation messages expect a response in onOperationResponse; the opEvent overloads below
    /// send events instead.
    /// </summary>
    void opOperation(OperationEnum op, byte[] args)
    {
      Msg                         msg     = new Msg();
      
      msg.operation = new ObjInt((int)op);
      msg.args      = args;

      socket_send(msg);
    }

    void opEvent(EventEnum eventNum, byte[] args)
    {
      Msg                         msg     = new Msg();
      
      msg.eventCode = new ObjInt((int)eventNum);
      msg.args      = args;

      socket_send(msg);
    }

    /// <summary>
    /// actorId is used as the addressee: the same field holds the sender on incoming events, but
    /// here it targets one actor.
    /// </summary>
    void opEvent(EventEnum eventNum, byte[] args, int to)
    {
      Msg                         msg     = new Msg();
      
      msg.eventCode = new ObjInt((int)eventNum);
      msg.args      = args;

      msg.actorId   = new ObjInt(to);

      socket_send(msg);
    }

    void opEvent(EventEnum eventNum, int to)
    {
      Msg                         msg     = new Msg();
      
      msg.eventCode = new ObjInt((int)eventNum);

      msg.actorId   = new ObjInt(to);

      socket_send(msg);
    }

    void onSocketOpen()
    {
      // After Connected comes authentication; the wake guard starts only once the socket is open,
      // so its first keep-alive never meets a closed socket.
      State = ClientState.Connected;

      opAuthenticate();

      wakeGuard_start();
    }

    void onSocketClose()
    {
      // This single transition runs both the ready-lost and the connect-lost paths of
      // OnStateChanged when the client was in a room.
      State = ClientState.Disconnected;
    }

    /// <summary>
    /// Errors change no state; a close callback, if the library raises one, takes the client to
    /// Disconnected.
    /// </summary>
    void onSocketError()
    {
    }

    void onSocketMessage(Msg msg)
    {
      // A message with both fields is treated as an operation response.
      if (msg.operation != null)
        onOperationResponse(msg);
      else if (msg.eventCode != null)
        onEvent(msg);
    }

    /// <summary>
    /// Called on every real State change, never for the same value twice. Leaving Joined drops
    /// every remote player and clears any camera-share link before CurrentEvvirelRoom is nulled.
    /// That way sync handlers still see the room while it is being cleared. Connect events fire
    /// only when the connected flag actually flips.
    /// </summary>
    public virtual void OnStateChanged(ClientState from, ClientState to)
    {
      DebugMsg(LogLevel.Info, string.Format("OnStateChanged: {0}->{1} room: {2}/{3}", from, to, RoomName, requestRoomName));

      if (to == ClientState.Joined)
      {
        DebugMsg(LogLevel.Warn, "OnReadyEstablished");

        if(OnRoomReadyEstablished != null)
        {
          // A throwing subscriber is logged and does not stop the rest of the state change.
          try { OnRoomReadyEstablished(); }catch(System.Exception e) { DebugMsg(LogLevel.Error, e.ToString()); }
        }
      }

      else if (from == ClientState.Joined)
      {
        DebugMsg(LogLevel.Warn, "OnReadyLost");

        if (CurrentEvvirelRoom != null)
        {
          try
          {
            // Remote players are first collected and then removed, because RemovePlayer changes
            // Players while it is being enumerated.
            List<EvvirelPlayer> removeList = new List<EvvirelPlayer>();

            foreach (var p in CurrentEvvirelRoom.Players)
            {
              if (p.Value.IsLocal)
                continue;

              removeList.Add(p.Value);
            }

            foreach (var p in removeList)
              CurrentEvvirelRoom.RemovePlayer(p);

          }
          catch (System.Exception e) { DebugMsg(LogLevel.Error, e.ToString()); }

          // The local player's follow link and slave flag are reset without a server round trip,
          // so the resync below sees the local user as no longer following anyone.
          LocalEvvirelPlayer.MasterCameraActorID = 0; // break camera share
          LocalEvvirelPlayer.Flags &= ~(ActorFlag.IsSlave);
          LocalEvvirelPlayer.CameraShare_slaveJoinRequest = false;
          OnCameraShareSyncStates();
        }

        // Cleared after the resync and before OnRoomReadyLost, so subscribers already see IsReady
        // as false.
        CurrentEvvirelRoom = null;

        if(OnRoomReadyLost != null)
        {
          try { OnRoomReadyLost(); }catch(System.Exception e) { DebugMsg(LogLevel.Error, e.ToString()); }
        }
      }


      // Independent of the room branch above. Example: Connecting -> Connected raises only
      // OnConnectEstablished, and Joined -> Disconnected raises OnRoomReadyLost and then
      // OnConnectLost.
      bool isConnected_from = isConnected(from);
      bool isConnected_to   = isConnected(to);

      if(isConnected_to != isConnected_from)
      {
        if (isConnected_to)
        {
          DebugMsg(LogLevel.Warn, "OnConnectEstablished");

          if(OnConnectEstablished != null)
          {
            try { OnConnectEstablished(); }catch(System.Exception e) { DebugMsg(LogLevel.Error, e.ToString()); }
          }
        }
        else
        {
          DebugMsg(LogLevel.Warn, "OnConnectLost");

          if(OnConnectLost != null)
          {
            try { OnConnectLost(); }catch(System.Exception e) { DebugMsg(LogLevel.Error, e.ToString()); }
          }
        }
      }
    }

    void onOperationResponse(Msg msg)
    {

      DebugMsg(LogLevel.Info, string.Format("onOperationResponse: {0} res:{1} state: {2}",
        (OperationEnum)msg.operation.val,
        msg.returnCode != null ? ((ReturnEnum)msg.returnCode.val).ToString() : "OK",
        State.ToString()));

      // Operation codes not listed here, and CameraShare responses, cause no action.
      switch ((OperationEnum)msg.operation.val)
      {

        case OperationEnum.Authenticate:
        if (msg.returnCode != null)
        {
          DebugMsg(LogLevel.Error, string.Format("onOperationResponse: {0} res:{1} state: {2}",
            (OperationEnum)msg.operation.val,
            ((ReturnEnum)msg.returnCode.val).ToString(),
              State.ToString()));
          // A failed authentication closes the connection; updateState then tries again with a
          // fresh login after the connect interval.
          opDisconnect();
        }
        else
        {
          // The server gives the local actor id in the response's actorId; it must be set before
          // opProps and any room join, because events are matched against LocalEvvirelPlayer.ID.
          LocalEvvirelPlayer.changeLocalID(msg.actorId.val);
          State = ClientState.JoinedLobby;
          opUnique();
          // Publishes the CustomProperties that login filled in, so peers get names and the avatar
          // once this client joins a room.
          opProps(LocalEvvirelPlayer.CustomProperties);
        }
        break;

        case OperationEnum.Join:
				if (msg.returnCode != null)
				{
					DebugMsg(LogLevel.Error, string.Format("onOperationResponse: {0} res:{1} state: {2}",
						(OperationEnum)msg.operation.val,
						((ReturnEnum)msg.returnCode.val).ToString(),
							State.ToString()));

					// A failed join also drops the whole connection, not just the room request.
					opDisconnect();
				}
				else
				{
					Dictionary<int, Obj> dict = ObjItemList.Deserialize(msg.args).toDictionary();

					// The room name comes from the response, not from requestRoomName; if they
					// differ, updateState sends another join next frame.
					CurrentEvvirelRoom = new EvvirelRoom(this, dict[1].asString);
					// The room and the local player are in place before State becomes Joined, so
					// IsReady is true inside OnRoomReadyEstablished.
					CurrentEvvirelRoom.StorePlayer(LocalEvvirelPlayer);

					State = ClientState.Joined;
				}
				break;

        case OperationEnum.Leave:
        if (msg.returnCode != null)
        {

          DebugMsg(LogLevel.Error, string.Format("onOperationResponse: {0} res:{1} state: {2}",
            (OperationEnum)msg.operation.val,
            ((ReturnEnum)msg.returnCode.val).ToString(),
              State.ToString()));

          opDisconnect();
        }
        else
        {
          // The room was already cleared when opLeaveRoom set Leaving, so this only returns to the
          // lobby state.
          State = ClientState.JoinedLobby;
        }
        break;

        case OperationEnum.CameraShare:
        break;

      }
    }

    /// <summary>
    /// Resolves the sender. Events from the local actor map to LocalEvvirelPlayer, while others
    /// are looked up in the current room. The player stays null if there is no room or the actor is
    /// unknown. Most cases below ignore such events.
    /// </summary>
    void onEvent(Msg msg)
    {
      EvvirelPlayer   player  = null;
      int             actorId = 0;

      if(msg.actorId != null)
      {
        actorId = msg.actorId.val;

        // Matching the local id first lets events about the local actor work even when no room
        // exists.
        if(LocalEvvirelPlayer.ID == actorId)
          player = LocalEvvirelPlayer;
        else if(CurrentEvvirelRoom != null)
          player = CurrentEvvirelRoom.GetPlayer(actorId);
      }

      switch ((EventEnum)msg.eventCode.val)
      {
        case EventEnum.Props:
        {
          if(player == null || msg.args == null)
            break;

          // New values are merged into the sender's cached properties; events from unknown actors
          // or without args are dropped.
          player.CacheProperties(ObjItemList.Deserialize(msg.args).toDictionary());
        }
        break;

        case EventEnum.Join:
        {
          if(CurrentEvvirelRoom != null)
          {
            // Join events build a new remote player from the event's actorId and are ignored
            // outside a room.
            player = new EvvirelPlayer(this, msg.actorId.val, false);

	          if(msg.args != null)
              player.CacheProperties(ObjItemList.Deserialize(msg.args).toDictionary());
            
						CurrentEvvirelRoom.StorePlayer(player);
          }
        }
        break;

        case EventEnum.Leave:
        {
          if(CurrentEvvirelRoom != null && player != null)
            CurrentEvvirelRoom.RemovePlayer(player);
        }
        break;

        case EventEnum.CameraPosition:
        {
          // An event with no or zero actorId triggers a full camera-share state resync instead of
          // carrying a position.
          if(actorId == 0)
          {
            OnCameraShareSyncStates();
            break;
          }

          // Positions are applied only when they come from the actor the local player follows.
          if(LocalEvvirelPlayer.MasterCameraActorID != actorId)
            break;

          OnGetCameraPosition(ObjFloats.Deserialize(msg.args).val.ToArray());
        }
        break;

        case EventEnum.CameraRequest_Join:
        {
          if(player != null)
            OnCameraShare_RequestJoin(player);
        }
        break;

        case EventEnum.CameraAnswer_Join_Cancel:
        {
          if(player != null)
            OnCameraShare_AnswerJoin_Cancel(player);
        }
        break;

        case EventEnum.CameraRequest_Swap:
        {
          if(player != null)
            OnCameraShare_RequestSwap(player);
        }
        break;

        case EventEnum.CameraRequest_Swap_Cancel:
        {
          if(player != null)
            OnCameraShare_RequestSwap_Cancel(player);
        }
        break;

        case EventEnum.CameraAnswer_Swap_Cancel:
        {
          if(player != null)
            OnCameraShare_AnswerSwap_Cancel(player);
        }
        break;

        // These five forward the raw args whether or not the sender was resolved.
        case EventEnum.Marker_Operation:
          OnMarker_Operation(msg.args);
          break;
        case EventEnum.Viewpoint_Operation:
          OnViewpoint_Operation(msg.args);
          break;
        case EventEnum.Project_Operation:
          OnProject_Operation(msg.args);
          break;
        case EventEnum.Mail_Operation:
          OnMail_Operation(msg.args);
          break;
        case EventEnum.License_Operation:
          OnLicense_Operation(msg.args);
          break;
      }
    }

    #endregion

    //////////////////////////////////////////////////////////

    void updateState()
    {
      // While nobody is logged in, the client stays disconnected; opDisconnect is a no-op once
      // already disconnected.
      if(!vim.UserInfo.IsLogin)
      {
        opDisconnect();
        return;
      }

      switch(State)
      {
        case ClientState.Disconnected:
        case ClientState.Uninitialized:
        {
          if(!Web.LastConnected)
            break;

          if(isApplicationQuit)
            break;

          // Example: with lastConnect 1500 ms ago, 1500 <= 2000 skips this frame, so attempts come
          // at most about every two seconds.
          if(DeltaTicks(System.Environment.TickCount, lastConnect) <= NetworkBaseClient.intervalConnect)
            break;

          // The timestamp is taken before login, so a failed login is also retried only after the
          // interval.
          lastConnect = System.Environment.TickCount;

          if(!login())
            break;

          DebugMsg(LogLevel.Info, string.Format("Connect to {0}", ServerAddress));

          opConnect();
        }
        break;

        case ClientState.JoinedLobby:
        {
          // Each frame in the lobby with a pending room name sends a join; opJoinRoom moves State
          // to Joining at once, so only one request goes out.
          if(!string.IsNullOrEmpty(requestRoomName))
            opJoinRoom(requestRoomName, requestLicenseId);
        }
        break;

        case ClientState.Joined:
        {
          // An empty request leaves the room; a different name switches rooms directly without
          // visiting the lobby.
          if(string.IsNullOrEmpty(requestRoomName))
            opLeaveRoom();
          else if(!string.Equals(requestRoomName, RoomName))
            opJoinRoom(requestRoomName, requestLicenseId);
        }
        break;

        // Transitional states wait for a socket callback or a server response.
        default:
        break;
      }
    }

    /// <summary>
    /// Order per frame: RevisionControl worker queue, state machine, incoming messages, camera
    /// post, keep-alive timeout. A response handled by socket_Update is acted on by updateState in
    /// the next frame.
    /// </summary>
    public virtual void Update()
    {
      (RevisionControl.workersQueue as RevisionControl.WorkersQueue).update();

      if(!IsConnectionEnable)
        return;

      updateState();
      socket_Update();
      
      if(DeltaTicks(System.Environment.TickCount, lastMove) > NetworkBaseClient.intervalMove)
      {
        lastMove = System.Environment.TickCount;

        // The timer advances every interval, but OnPostCameraPosition is called only while in a
        // room and when the local player is master.
        if(IsReady && LocalEvvirelPlayer.IsMaster)
          OnPostCameraPosition();
      }

      checkTimeoutWake();
    }

    public virtual void LateUpdate()
    {
    }

    bool login()
    {
      // Returns false without changes when the user has no notification server host; updateState
      // then skips this connect attempt.
      if(vim.UserInfo.CurrentUser == null || vim.UserInfo.CurrentUser.ServerNotification == null || string.IsNullOrEmpty(vim.UserInfo.CurrentUser.ServerNotification.host))
      {
        return false;
      }

      ServerAddress = vim.UserInfo.CurrentUser.ServerNotification.host + ":" + vim.UserInfo.CurrentUser.ServerNotification.port;

      string userId     = vim.UserInfo.CurrentUser.UserId;
      string firstName  = vim.UserInfo.CurrentUser.FirstName;
      string lastName   = vim.UserInfo.CurrentUser.LastName;
      string avatarUrl  = vim.UserInfo.CurrentUser.AvatarUrl;
      string eMail      = vim.UserInfo.CurrentUser.EMail;

      LocalEvvirelPlayer.NickName                                         = userId;
      // Writes go into existing CustomProperties entries 1, 12, 13, 20 and 21, which the
      // Dictionary indexer requires to be present. opProps sends these values after
      // authentication.
      LocalEvvirelPlayer.CustomProperties[1].asString                     = userId;

      LocalEvvirelPlayer.FirstName                                        = firstName;
      LocalEvvirelPlayer.CustomProperties[12].asString                    = firstName;

      LocalEvvirelPlayer.LastName                                         = lastName;
      LocalEvvirelPlayer.CustomProperties[13].asString                    = lastName;

      LocalEvvirelPlayer.AvatarUrl                                        = avatarUrl;
      LocalEvvirelPlayer.CustomProperties[20].asString                    = avatarUrl;

      LocalEvvirelPlayer.EMail                                            = eMail;
      LocalEvvirelPlayer.CustomProperties[21].asString                    = eMail;

      LocalUser.UserId          = userId;
      LocalUser.FirstName       = firstName;
      LocalUser.LastName        = lastName;
      LocalUser.AvatarUrl       = avatarUrl;
      LocalUser.EMail           = eMail;

      // Logging is turned off while the secret is produced, so it does not show up in the log.
      using(Log.DisableInScope())
        secret = Web.MakeRequestString(Web.Methods.userGetLimits, true);

      return true;
    }

    bool isApplicationQuit                          = false;

    /// <summary>
    /// The quit flag blocks reconnects in updateState and further ChangeRoom requests.
    /// </summary>
    public virtual void OnApplicationQuit()
    {
      isApplicationQuit     = true;
      requestRoomName       = null;

      opDisconnect();
    }

    void ChangeRoom(string _requestRoomName, int _requestLisenceId)
    {
      // Same-name calls are ignored, so a call that changes only the license id keeps the old one.
      // Nothing is sent here; updateState acts on the new request in a later frame.
      if(!string.Equals(requestRoomName, _requestRoomName) && !isApplicationQuit)
      {
        requestRoomName   = _requestRoomName;
        requestLicenseId  = _requestLisenceId;
        DebugMsg(LogLevel.Info, string.Format("ChangeRoom: {0}", requestRoomName));
      }
    }

    void OnConnectionEstablished()
    {
      vim.Marker.api.OnConnectionEstablished();
    }

    void OnConnectionLost()
    {
      opDisconnect();
    }

    void OnProjectClose()
    {
      // A null request makes updateState leave the room once Joined.
      ChangeRoom(null, 0);
    }

    void OnProjectOpen()
    {
      // Only cloud projects get a room, named after the project's bucket; opening a local project
      // leaves any earlier request in place.
      if(vim.UserInfo.Project.GetProjectReference().IsCloudProject())
        ChangeRoom(vim.UserInfo.Project.GetProjectReference().BucketName, vim.UserInfo.Project.Params.license_id);
    }

    void init()
    {
      // Actor id 0 until authentication assigns the real id through changeLocalID.
      LocalEvvirelPlayer  = new EvvirelPlayer(this, 0, true);
      LocalUser           = CreateUser(string.Empty, string.Empty, string.Empty, null, null);

      vim.Marker.api.SetWebAPI(new MarkerWebAPI());
      vim.MiscFilesAPI.Instance.SetWebAPI(new RevisionControl.MiscFilesWeb());

      // Local marker and misc-file operations are broadcast through these handlers, which send
      // only while IsReady.
      vim.Marker.api.OnMarkerOperation += OpMarker_Operation;
      vim.MiscFilesAPI.Instance.OnMiscFileOperation += OpViewpoint_Operation;

      // Room readiness also counts as a connection event for the marker and misc-file APIs, so
      // they are notified on each room join.
      OnRoomReadyEstablished    += vim.Marker.api.OnConnectionEstablished;
      OnRoomReadyEstablished    += vim.MiscFilesAPI.Instance.OnConnectionEstablished;

      Web.OnConnectionEstablished += OnConnectionEstablished;

      RevisionControl.OnCurrentUserReady += OnConnectionEstablished;

      Web.OnConnectionLost        += OnConnectionLost;

      vim.UserInfo.OnProjectOpen      += OnProjectOpen;
      vim.UserInfo.OnProjectClose     += OnProjectClose;

      
      // Covers the case where the web connection came up before this instance subscribed to
      // Web.OnConnectionEstablished.
      if(Web.LastConnected)
        OnConnectionEstablished();
    }

    #region Marker
    void OpMarker_Operation(vim.SMarkerOperation operaion)
    {
      if(!IsReady)
        return;

      // Only code, in_marker, out_marker and out_comments are copied into the outgoing operation;
      // any other fields of the argument are not sent.
      vim.SMarkerOperation  op  = new vim.SMarkerOperation(){code = operaion.code, in_marker = operaion.in_marker, out_marker = operaion.out_marker, out_comments = operaion.out_comments};

      opEvent(EventEnum.Marker_Operation, vim.SMarkerOperation.SerializeToBytes(op));
    }

    protected virtual void OnMarker_Operation(byte[] buf)
    {
      try
      {
        // A payload that cannot be parsed is logged and not applied.
        vim.SMarkerOperation  operation   = vim.SMarkerOperation.Deserialize(buf);

        vim.Marker.api.RemoteMarkerOperation(operation);
      }
      catch(System.Exception e)
      {
        DebugMsg(LogLevel.Error, "OnMarker_Operation Exception: " + e.ToString());
      }
    }
    #endregion

    #region Views
    void OpViewpoint_Operation(byte[] buf)
    {
      if(!IsReady)
        return;

	    // The misc-file payload is passed through as bytes, already encoded by the caller.
	    opEvent(EventEnum.Viewpoint_Operation, buf);
    }

    protected virtual void OnViewpoint_Operation(byte[] buf)
    {    
	    try
	    {
	      using(Stream st = new MemoryStream(buf))
	      {
		      // The payload holds a length-delimited misc-file operation, optionally followed by a
		      // length-delimited viewpoint. Trailing bytes mean a viewpoint is present and is
		      // attached before the operation is applied.
		      vim.SMiscFileOperation operation = vim.SMiscFileOperation.DeserializeLengthDelimited(st);

		      if (st.Position < st.Length)
		      {
			      operation.viewpoint = new vim.SViewPoint();
			      vim.SViewPoint.DeserializeLengthDelimited(st, operation.viewpoint);
		      }
		      else
		      {
			      Log.Write("No viewpoint received");
		      }

		      vim.MiscFilesAPI.Instance.RemoteOperation(operation);
	      }
	    }
	    catch(System.Exception e)
	    {
	      DebugMsg(LogLevel.Error, "OnViewpoint_Operation Exception: " + e.ToString());
	    }
    }

    #endregion

    #region Project
    public void OpProject_Operation (ProjectOperation op)
    {
      if(!IsReady)
        return;

      opEvent(EventEnum.Project_Operation, ProjectOperation.SerializeToBytes(op));
    }

    public void OpProject_Operation (ProjectOperation op, int to)
    {
      if(!IsReady)
        return;

      // Same as the broadcast overload, but addressed to the single actor id given in to.
      opEvent(EventEnum.Project_Operation, ProjectOperation.SerializeToBytes(op), to);
    }


    protected virtual void OnProject_Operation(ProjectOperation op)
    {
    }

    /// <summary>
    /// Entry point from onEvent: it decodes the bytes and hands the result to the typed virtual
    /// overload, and a decode failure or an exception from the override is logged.
    /// </summary>
    void OnProject_Operation(byte[] buf)
    {
      try
      {
        ProjectOperation operation = ProjectOperation.Deserialize(buf);;
        OnProject_Operation(operation);
        return;
      }
      catch(System.Exception e)
      {
        DebugMsg(LogLevel.Error, "OnProject_Operation Exception: " + e.ToString());
      }
    }
    #endregion

    #region Mail
    public void OpMail_Operation (MailOperation op)
    {
      if(!IsReady)
        return;

      opEvent(EventEnum.Mail_Operation, MailOperation.SerializeToBytes(op));
    }

    protected virtual void OnMail_Operation(MailOperation op)
    {
    }

    /// <summary>
    /// Decodes like the project variant and dispatches to the typed virtual overload.
    /// </summary>
    void OnMail_Operation(byte[] buf)
    {
      try
      {
        MailOperation operation = MailOperation.Deserialize(buf);;
        OnMail_Operation(operation);
        return;
      }
      catch(System.Exception e)
      {
        DebugMsg(LogLevel.Error, "OnMail_Operation Exception: " + e.ToString());
      }
    }
    #endregion

    #region License
    public void OpLicense_Operation (LicenseOperation op)
    {
      if(!IsReady)
        return;

      opEvent(EventEnum.License_Operation, LicenseOperation.SerializeToBytes(op));
    }

    protected virtual void OnLicense_Operation(LicenseOperation op)
    {
    }

    /// <summary>
    /// Decodes like the project variant and dispatches to the typed virtual overload.
    /// </summary>
    void OnLicense_Operation(byte[] buf)
    {
      try
      {
        LicenseOperation operation = LicenseOperation.Deserialize(buf);;
        OnLicense_Operation(operation);
        return;
      }
      catch(System.Exception e)
      {
        DebugMsg(LogLevel.Error, "OnLicense_Operation Exception: " + e.ToString());
      }
    }
    #endregion

    #region CameraShare
    public void OpCameraShare_Request_Join (NetworkUser slave)
    {
      // The loop runs at most once and serves as a breakable block: a break ends in a locally
      // raised join cancel for the target, a return does not.
      while(true)
      {
        if(!IsReady)
          return;

        // A local user who is following someone cannot invite; the target user must be Free.
        if(LocalUser.CameraShare_State == NetworkUser.CameraShareState.Slave)
          break;

        if(slave.CameraShare_State != NetworkUser.CameraShareState.Free)
          break;

        int count = 0;

        foreach(var p in slave.evvirelPlayers)
        {
          EvvirelPlayer rp = p.Value;
          // One request goes to each of the target's players that could follow. Example: players
          // that are editor, master and plain give a count of 1.
          if(rp.IsIgnore || rp.IsMaster || rp.IsSlave || rp.IsEditor || rp.IsDisableCameraShare)
            continue;

          opEvent(EventEnum.CameraRequest_Join, rp.ID);

          count++;
        }

        if(count == 0)
          break;

        // The count of requests sent; each CameraAnswer_Join_Cancel reply lowers it, and
        // OnCameraShareSyncStates resets it when the target starts following or leading.
        slave.CameraShare_JoinRequests = count;

        return;
      }

      OnCameraShare_AnswerJoin_Cancel(slave);
    }

    public void OpCameraShare_Answer_Join_Cancel (NetworkUser master)
    {
      if(!IsReady)
        return;
            
      // The cancel is sent only to players that asked to join, and their request flag is cleared
      // so a later JoinToMaster does not pick them.
      if(master.CameraShare_State == NetworkUser.CameraShareState.Slave)
        return;
	          
      foreach(var p in master.evvirelPlayers)
      {
        EvvirelPlayer rp = p.Value;
        if(rp.IsIgnore || rp.IsSlave || rp.IsEditor || rp.IsDisableCameraShare || !rp.CameraShare_slaveJoinRequest)
          continue;
              
        rp.CameraShare_slaveJoinRequest = false;
                  
        opEvent(EventEnum.CameraAnswer_Join_Cancel, rp.ID);
      }
    }

    public void OpCameraShare_Request_Swap(NetworkUser master)
    {
      while(true)
      {
        if(!IsReady)
          return;

        // Only a slave may ask its current master to swap roles; the request goes to the first
        // master player of that user.
        if(LocalUser.CameraShare_State != NetworkUser.CameraShareState.Slave)
          break;

        if(LocalUser.CameraShare_Master != master)
          break;

        bool find = false;

        foreach(var p in master.evvirelPlayers)
        {
          EvvirelPlayer rp = p.Value;
          if(rp.IsMaster)
          {
            opEvent(EventEnum.CameraRequest_Swap, rp.ID);
            find = true;
            break;
          }
        }

        if(!find)
          break;

        // Remembered so OnCameraShareSyncStates can tell whether the swap went through (local user
        // became Master) or failed.
        LocalUser.CameraShare_SwapRequestLocal = master;

        return;
      }

      // Any failed precondition is reported as a declined swap through the local cancel event.
      OnCameraShare_AnswerSwap_Cancel(master);
    }

    public void OpCameraShare_Request_Swap_Cancel(NetworkUser master)
    {
      while(true)
      {
        if(!IsReady)
          return;

        if(LocalUser.CameraShare_State != NetworkUser.CameraShareState.Slave)
          break;

        if(LocalUser.CameraShare_Master != master)
          break;

        // Without a pending swap request there is nothing to cancel, and no event is raised.
        if(LocalUser.CameraShare_SwapRequestLocal == null)
          break;

        foreach(var p in master.evvirelPlayers)
        {
          EvvirelPlayer rp = p.Value;
          if(rp.IsMaster)
          {
            opEvent(EventEnum.CameraRequest_Swap_Cancel, rp.ID);
            break;
          }
        }

        LocalUser.CameraShare_SwapRequestLocal = null;

        // The cancel event is raised locally at once without waiting for an answer.
        OnCameraShare_AnswerSwap_Cancel(master);

        return;
      }  
    }

    public void OpCameraShare_Answer_Swap_Cancel (NetworkUser slave)
    {
      if(!IsReady)
        return;
            
      // The swap cancel goes to the first slave player of that user; the user's swap flag is then
      // cleared and the pending count recomputed.
      if(slave.CameraShare_State != NetworkUser.CameraShareState.Slave)
        return;
	          
      foreach(var p in slave.evvirelPlayers)
      {
        EvvirelPlayer rp = p.Value;
        if(!rp.IsSlave)
          continue;

        opEvent(EventEnum.CameraAnswer_Swap_Cancel, rp.ID);
        break;
      }

      slave.CameraShare_SwapRequest = false;
      computeCameraShare_SwapRequests();
    }

    public void OpCameraShare_JoinToMaster(NetworkUser masterUser)
    {
      if(!IsReady)
        return;

      // Free or Slave may join, so a slave can move to another master.
      if(LocalUser.CameraShare_State != NetworkUser.CameraShareState.Free && LocalUser.CameraShare_State != NetworkUser.CameraShareState.Slave)
        return;

      EvvirelPlayer masterPlayer  = null;

      // A master player that sent a join request to us is preferred, which answers that
      // invitation; otherwise any player of the user that is master is used.
      foreach(var p in masterUser.evvirelPlayers)
      {
        EvvirelPlayer rp = p.Value;
        if(rp.IsIgnore || rp.IsSlave || rp.IsEditor || rp.IsDisableCameraShare || !rp.CameraShare_slaveJoinRequest)
          continue;

        rp.CameraShare_slaveJoinRequest = false;
        masterPlayer = rp;
        break;
      }

      if(masterPlayer == null)
      {
        foreach(var p in masterUser.evvirelPlayers)
        {
          EvvirelPlayer rp = p.Value;
          if(!rp.IsMaster)
            continue;

          masterPlayer = rp;
          break;
        }
      }

      if(masterPlayer == null)
        return;

      // The server decides the outcome; the result shows up through later state syncs.
      CameraShare_Request(CameraShareCommandEnum.Join, masterPlayer, LocalEvvirelPlayer);
    }

    public void OpCameraShare_BreakFromMaster(NetworkUser masterUser)
    {
      if(!IsReady)
        return;

      if(LocalUser.CameraShare_State != NetworkUser.CameraShareState.Slave)
        return;

      if(LocalUser.CameraShare_Master != masterUser)
        return;

      EvvirelPlayer masterPlayer  = null;

      foreach(var p in masterUser.evvirelPlayers)
      {
        EvvirelPlayer rp = p.Value;
        if(!rp.IsMaster)
          continue;

        masterPlayer = rp;
        break;
      }

      if(masterPlayer == null)
        return;

      // The break is sent only if the local player still follows that master player.
      if(LocalEvvirelPlayer.MasterCameraActorID != masterPlayer.ID)
        return;

      CameraShare_Request(CameraShareCommandEnum.SlaveBreak, masterPlayer, LocalEvvirelPlayer);
      // The follow link is cleared locally right after the request so the UI and camera control
      // switch back at once.
      LocalEvvirelPlayer.MasterCameraActorID = 0; // break camera share

      OnCameraShareSyncStates();
    }

    public void OpCameraShare_BreakSlave(NetworkUser slaveUser)
    {
      if(!IsReady)
        return;

      if(LocalUser.CameraShare_State != NetworkUser.CameraShareState.Master)
        return;

      EvvirelPlayer slavePlayer  = null;

      foreach(var p in slaveUser.evvirelPlayers)
      {
        EvvirelPlayer rp = p.Value;
        if(!rp.IsSlave)
          continue;

        slavePlayer = rp;
        break;
      }

      if(slavePlayer == null)
        return;

      // Only a slave player that follows the local player can be released; its pending swap
      // request is dropped first.
      if(slavePlayer.MasterCameraActorID != LocalEvvirelPlayer.ID)
        return;

      slaveUser.CameraShare_SwapRequest = false;
      computeCameraShare_SwapRequests();

      CameraShare_Request(CameraShareCommandEnum.SlaveBreak, LocalEvvirelPlayer, slavePlayer);
    }

    public void OpCameraShare_BreakMaster()
    {
      if(!IsReady)
        return;

      if(LocalUser.CameraShare_State != NetworkUser.CameraShareState.Master)
        return;

      // Both User and player must be master; the command names the local player as master and as
      // slave.
      if(!LocalEvvirelPlayer.IsMaster)
        return;

      CameraShare_Request(CameraShareCommandEnum.MasterBreak, LocalEvvirelPlayer, LocalEvvirelPlayer);
    }

    public void OpCameraShare_SwapSlave(NetworkUser slaveUser)
    {
      if(!IsReady)
        return;

      if(LocalUser.CameraShare_State != NetworkUser.CameraShareState.Master)
        return;

      EvvirelPlayer slavePlayer  = null;

      foreach(var p in slaveUser.evvirelPlayers)
      {
        EvvirelPlayer rp = p.Value;
        if(!rp.IsSlave)
          continue;

        slavePlayer = rp;
        break;
      }

      if(slavePlayer == null)
        return;

      if(slavePlayer.MasterCameraActorID != LocalEvvirelPlayer.ID)
        return;

      slaveUser.CameraShare_SwapRequest = false;
      computeCameraShare_SwapRequests();

      // A swap with a slave that currently follows the local player; any swap request from that
      // user is cleared first.
      CameraShare_Request(CameraShareCommandEnum.Swap, LocalEvvirelPlayer, slavePlayer);
    }

    protected virtual void OnCameraShare_LocalUser_State(NetworkUser.CameraShareState state)
    {
      if(CameraShare_LocalUser_State != null)
        CameraShare_LocalUser_State(state);
    }

    protected virtual void OnCameraShare_MasterChanged(NetworkUser prev, NetworkUser current)
    {
      if(CameraShare_MasterChanged != null)
        CameraShare_MasterChanged(prev, current);
    }

    protected virtual void OnCameraShare_RequestJoin(NetworkUser master)
    {
      if(CameraShare_RequestJoin != null)
        CameraShare_RequestJoin(master);
    }

    /// <summary>
    /// The user is found by the player's NickName, which login sets to the user id; requests from
    /// players without a known user are dropped.
    /// </summary>
    protected virtual void OnCameraShare_RequestJoin(EvvirelPlayer masterPlayer)
    {
      NetworkUser master = CurrentEvvirelRoom.GetUser(masterPlayer.NickName);
      if(master != null)
      {
        // Marks which player invited us, so OpCameraShare_JoinToMaster and
        // OpCameraShare_Answer_Join_Cancel can find it.
        masterPlayer.CameraShare_slaveJoinRequest = true;
        OnCameraShare_RequestJoin(master);
      }
    }

    protected virtual void OnCameraShare_AnswerJoin_Ok(NetworkUser slave)
    {
      if(CameraShare_AnswerJoin_Ok != null)
        CameraShare_AnswerJoin_Ok(slave);
    }

    protected virtual void OnCameraShare_AnswerJoin_Cancel(NetworkUser slave)
    {
      if(CameraShare_AnswerJoin_Cancel != null)
        CameraShare_AnswerJoin_Cancel(slave);
    }

    protected virtual void OnCameraShare_AnswerJoin_Cancel(EvvirelPlayer slavePlayer)
    {
      NetworkUser slave = CurrentEvvirelRoom.GetUser(slavePlayer.NickName);
      if(slave != null)
      {
        // The count never goes below zero; every cancel answer still raises the event.
        if(slave.CameraShare_JoinRequests > 0)
          slave.CameraShare_JoinRequests--;

        OnCameraShare_AnswerJoin_Cancel(slave);
      }
    }

    protected virtual void OnCameraShare_RequestSwap(NetworkUser slave)
    {
      if(CameraShare_RequestSwap != null)
        CameraShare_RequestSwap(slave);
    }

    protected virtual void OnCameraShare_RequestSwap(EvvirelPlayer slavePlayer)
    {
      NetworkUser slave = CurrentEvvirelRoom.GetUser(slavePlayer.NickName);
      if(slave != null)
      {
        // Incoming swap requests are tracked per user, and the master's total is recomputed.
        slave.CameraShare_SwapRequest = true;
        computeCameraShare_SwapRequests();
        OnCameraShare_RequestSwap(slave);
      }
    }

    protected virtual void OnCameraShare_RequestSwap_Cancel(NetworkUser slave)
    {
      if(CameraShare_RequestSwap_Cancel != null)
        CameraShare_RequestSwap_Cancel(slave);
    }

    protected virtual void OnCameraShare_RequestSwap_Cancel(EvvirelPlayer slavePlayer)
    {
      NetworkUser slave = CurrentEvvirelRoom.GetUser(slavePlayer.NickName);
      // Only a user with a pending request raises the cancel, so a duplicate cancel raises
      // nothing.
      if(slave != null && slave.CameraShare_SwapRequest)
      {
        slave.CameraShare_SwapRequest = false;
        computeCameraShare_SwapRequests();
        OnCameraShare_RequestSwap_Cancel(slave);
      }
    }

    protected virtual void OnCameraShare_AnswerSwap_Ok(NetworkUser master)
    {
      if(CameraShare_AnswerSwap_Ok != null)
        CameraShare_AnswerSwap_Ok(master);
    }

    protected virtual void OnCameraShare_AnswerSwap_Cancel(NetworkUser master)
    {
      if(CameraShare_AnswerSwap_Cancel != null)
        CameraShare_AnswerSwap_Cancel(master);
    }

    protected virtual void OnCameraShare_AnswerSwap_Cancel(EvvirelPlayer masterPlayer) 
    {
      NetworkUser master = CurrentEvvirelRoom.GetUser(masterPlayer.NickName);
      if(master != null)
      {
        // The event is raised with the user stored in CameraShare_SwapRequestLocal, which is null
        // if no swap request was pending, not with the user resolved from the sending player.
        NetworkUser slave = LocalUser.CameraShare_SwapRequestLocal;
        LocalUser.CameraShare_SwapRequestLocal = null;
        OnCameraShare_AnswerSwap_Cancel(slave);
      }
    }

    protected internal virtual void OnNetworkUser_Joined(NetworkUser user)
    {
      if(NetworkUser_Joined != null)
        NetworkUser_Joined(user);
    }

    protected internal virtual void OnNetworkUser_Leaved(NetworkUser user)
    {
      if(NetworkUser_Leaved != null)
        NetworkUser_Leaved(user);
    }

    protected internal virtual void OnNetworkUser_SyncStates()
    {
      if(NetworkUser_SyncStates != null)
        NetworkUser_SyncStates();
    }

    /// <summary>
    /// Called from Update every intervalMove while the local player is master; an override is
    /// expected to call PostCameraPosition.
    /// </summary>
    protected virtual void OnPostCameraPosition()
    {
    }

    protected void PostCameraPosition(float[] pos)
    {
      if(!IsReady)
          return;

        if(!LocalEvvirelPlayer.IsMaster)
          return;

      ObjFloats      p = new ObjFloats();
      p.val = new List<float>(pos);

      // Sent as a broadcast event; receivers accept it only from the actor they follow.
      opEvent(EventEnum.CameraPosition, ObjFloats.SerializeToBytes(p));
    }

    protected virtual void OnGetCameraPosition(float[] pos)
    {
    }

    protected virtual void OnSetCameraControl(bool bRemoteControl)
    {
    }

    protected virtual void OnCameraShareSyncStates()
    {
      // Camera control follows the slave flag even when there is no room, as after the reset in
      // OnStateChanged.
      OnSetCameraControl(LocalEvvirelPlayer.IsSlave);

      if(CurrentEvvirelRoom == null)
        return;

      NetworkUser oldMaster = LocalUser.CameraShare_Master;
      // The previous local state is saved so only a real change raises the local state event
      // below.
      LocalUser.CameraShare_StatePrev = LocalUser.CameraShare_State;

      // Slave counts are rebuilt from scratch on every sync.
      foreach(var pu in CurrentEvvirelRoom.Users)
        pu.Value.CameraShare_Slaves = 0;

      foreach(var pu in CurrentEvvirelRoom.Users)
      {
        int countIgnore = 0;

        foreach(var p in pu.Value.evvirelPlayers)
        {
          EvvirelPlayer rp = p.Value;
          if(!rp.IsIgnore && !rp.IsEditor && !rp.IsDisableCameraShare)
          {
            // Each eligible player overwrites the user's state, so with several eligible players
            // the last one enumerated decides.
            pu.Value.CameraShare_State = rp.IsMaster ? NetworkUser.CameraShareState.Master : NetworkUser.CameraShareState.Free;

            if(rp.IsSlave)
            {
              // A slave whose master player is not in the room does not make the user Slave.
              EvvirelPlayer masterPlayer = CurrentEvvirelRoom.GetPlayer(rp.MasterCameraActorID);

              if(masterPlayer != null)
              {
                pu.Value.CameraShare_State = NetworkUser.CameraShareState.Slave;

                NetworkUser   masterUser = CurrentEvvirelRoom.GetUser(masterPlayer.NickName);

                pu.Value.CameraShare_Master = masterUser;
                // masterUser is null while the master player has no known user yet; the slave
                // count is then skipped.
                if(masterUser != null)
                  masterUser.CameraShare_Slaves++;
              }
            }
            else
              pu.Value.CameraShare_Master = null;
          }
          else
            countIgnore++;
        }

        // The local user's state comes from its eligible players, unless the local player is
        // ignored; remote users with only ineligible players become Ignore.
        if(pu.Value.IsLocal)
        {
          if(LocalEvvirelPlayer.IsIgnore)
          {
            pu.Value.CameraShare_State  = NetworkUser.CameraShareState.Ignore;
            pu.Value.CameraShare_Master = null;
          }
        }
        else if(pu.Value.evvirelPlayers.Count == countIgnore)
          pu.Value.CameraShare_State = NetworkUser.CameraShareState.Ignore;

      }

      if(LocalUser.CameraShare_StatePrev != LocalUser.CameraShare_State)
      {
        if(LocalUser.CameraShare_State == NetworkUser.CameraShareState.Master || LocalUser.CameraShare_State == NetworkUser.CameraShareState.Slave)
        {
          // A session start time is recorded only on a move from Free into Master or Slave, not on
          // a direct Master/Slave swap.
          if(LocalUser.CameraShare_StatePrev == NetworkUser.CameraShareState.Free)
            LocalUser.CameraShare_SessionStartup = System.DateTime.UtcNow;
        }

        OnCameraShare_LocalUser_State(LocalUser.CameraShare_State);

        // A pending swap request ends on any local state change: becoming Master means it was
        // accepted, any other change drops it without an event.
        if(LocalUser.CameraShare_SwapRequestLocal != null)
        {
          NetworkUser   swapUser  = LocalUser.CameraShare_SwapRequestLocal;

          LocalUser.CameraShare_SwapRequestLocal = null;
          if(LocalUser.CameraShare_State == NetworkUser.CameraShareState.Master)
            OnCameraShare_AnswerSwap_Ok(swapUser);
        }

        // Only a master keeps incoming swap requests, so they are all cleared once the local user
        // is no longer master.
        if(LocalUser.CameraShare_State != NetworkUser.CameraShareState.Master)
        {
          foreach(var pu in CurrentEvvirelRoom.Users)
            pu.Value.CameraShare_SwapRequest = false;
        }
      }

      if(LocalUser.CameraShare_SwapRequestLocal != null)
      { 
        // A pending request whose user is no longer our master is reported as declined.
        if(LocalUser.CameraShare_SwapRequestLocal != LocalUser.CameraShare_Master)
        {
          NetworkUser   swapUser  = LocalUser.CameraShare_SwapRequestLocal;

          LocalUser.CameraShare_SwapRequestLocal = null;
          OnCameraShare_AnswerSwap_Cancel(swapUser);
        }
      }

      foreach(var rp in CurrentEvvirelRoom.Players)
      {
        if(rp.Value.IsLocal)
          continue;

        EvvirelPlayer player = rp.Value;
        NetworkUser   user   = CurrentEvvirelRoom.GetUser(player.NickName);

        if (user != null)
        {
          // Pending invitations end once the target follows someone (accepted if it follows us,
          // otherwise cancelled), becomes master, or we become a slave ourselves.
          if(user.CameraShare_JoinRequests > 0)
          {
            if(player.IsSlave)
            {
              user.CameraShare_JoinRequests = 0;
            
              if(player.MasterCameraActorID == LocalEvvirelPlayer.ID)
                OnCameraShare_AnswerJoin_Ok(user);
              else
                OnCameraShare_AnswerJoin_Cancel(user);
            }
            else if(player.IsMaster)
            {
              user.CameraShare_JoinRequests = 0;

              OnCameraShare_AnswerJoin_Cancel(user);
            }

            if(LocalUser.CameraShare_State == NetworkUser.CameraShareState.Slave)
            {
              user.CameraShare_JoinRequests = 0;

              OnCameraShare_AnswerJoin_Cancel(user);
            }
          }

          // A slave player's old invitation flag is cleared so it is not taken for an open
          // invitation.
          if(player.CameraShare_slaveJoinRequest && player.IsSlave)
            player.CameraShare_slaveJoinRequest = false;
        }
      }

      computeCameraShare_SwapRequests();

      // Compares by reference with the master captured before the recomputation.
      if(oldMaster != LocalUser.CameraShare_Master)
        OnCameraShare_MasterChanged(oldMaster, LocalUser.CameraShare_Master);

      OnNetworkUser_SyncStates();
    }

    void computeCameraShare_SwapRequests()
    {
        // Only a master keeps an up-to-date count; otherwise the old value is left as it is.
        if(LocalUser.CameraShare_State == NetworkUser.CameraShareState.Master)
        {
          int   count = 0;
          foreach(var pu in CurrentEvvirelRoom.Users)
          {
            if(pu.Value != LocalUser && pu.Value.CameraShare_SwapRequest)
              count++;
          }

          LocalUser.CameraShare_SwapRequests = count;
        }
    }

    void CameraShare_Request(CameraShareCommandEnum cmd, EvvirelPlayer master, EvvirelPlayer slave)
    {
      if(!IsReady)
        return;

      ObjItemList   list    = ObjItemList.New();
      // Item 3 carries the command and items 4 and 5 the master and slave actor ids; a null player
      // leaves out its item.
      list.items.Add(new ObjItem(3, new Obj((int)cmd)));

      if(master != null)
        list.items.Add(new ObjItem(4, new Obj(master.ID)));

      if(slave != null)
        list.items.Add(new ObjItem(5, new Obj(slave.ID)));


      opOperation(OperationEnum.CameraShare, ObjItemList.SerializeToBytes(list));
    }
    #endregion
    /// <summary>
    /// Empty virtual hooks: the base client does nothing in them, so any behaviour has to come from
    /// a subclass override.
    /// </summary>
    public virtual void OnUpdateSemanticsTable(byte[] bytes) { }
    public virtual void OnUpdateFOV(float fov) { }
    public virtual void OnUpdateVisibilityDistance(float dist) { }
    public virtual void OnUpdateCameraHeight(float height) { }
    public virtual void OnUpdateBacklightObject(int indx) { }
    public virtual void OnUpdateBacklightObjects(byte[] bytes) { }
    public virtual void OnUpdateShowObjectInfo(int state) { }
    public virtual void OnUpdateClipping(byte[] bytes){ }
    public virtual void OnUpdateSheetPort(byte[] bytes){ }
    public virtual void OnUpdateSheetPortPosition(byte[] bytes){ }
    public virtual void OnUpdateIsolate(bool isolate)
		{
		}
	}
}
