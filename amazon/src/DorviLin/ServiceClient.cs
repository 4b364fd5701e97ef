/*
 * Keeps one process-wide connection to the local router and tracks the apps reachable through it.
 * Init registers the master app, the mirror factory and the router handlers. Begin loads the
 * service and sends the master connect message, and router_OnInputMsg turns router connect and
 * disconnect reports into mirror apps and routes other messages to their destination app. The
 * flags, the apps list and appMap are shared between the caller's thread and router callbacks, and
 * are changed under lock(this). Init has to run before Begin, because Begin's callback and the
 * input handler use appMaster and newAppMirror.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;


namespace DorviLin
{
    public class ServiceClient
	{
        /// <summary>
        /// Init subscribes to this router's input and disconnect events; Begin starts it through
        /// LoadServiceAndConnect and End stops it.
        /// </summary>
        public RouterClient router = new RouterClient();
        /// <summary>
        /// Set by Init. IsConnected also needs its appShare to be non-null, and its peer_id is
        /// filled in from the router's reply to the master connect.
        /// </summary>
        public AppMasterClient appMaster;
        //all connected apps
        public List<AppClient> apps = new List<AppClient>();
        

        /// <summary>
        /// Set true only when the router echoes the master connect, and cleared by End and by
        /// router disconnect. While it is false, mirror connects and disconnects and ordinary
        /// messages are dropped.
        /// </summary>
        bool connected;
        /// <summary>
        /// True from Begin until one of these happens: the master connect reply arrives, the
        /// service fails to load, End runs or the router disconnects. WaitConnect keeps polling
        /// while it is set.
        /// </summary>
        bool wait_connect;
        /// <summary>
        /// Begin resets it to false. The load callback then sets it to the inverse of the load
        /// result, but a failed load only sets it when tryStartService was requested.
        /// </summary>
        bool error_connect;

        /// <summary>
        /// Mirror apps keyed by router peer id, used to resolve the source and destination of
        /// messages. It holds the same mirrors that were appended to apps, but never the master.
        /// </summary>
        private Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();
        /// <summary>
        /// Factory chosen by Init. A null return from it makes the mirror connect be ignored.
        /// </summary>
        Func<MsgConnect, AppMirrorClient> newAppMirror;



        //singleton
        private static ServiceClient singleton;
        /// <summary>
        /// The instance is created by the static constructor, so Singleton is already set when the
        /// type is first used.
        /// </summary>
        static ServiceClient() { singleton = new ServiceClient(); }
        public static ServiceClient Singleton { get { return singleton; } }

        public bool IsConnected
        {
            get 
            {
                lock (this)
                    return connected && appMaster != null && appMaster.appShare != null;
            }
        }

        public bool IsErrorConnect { get { return error_connect; } }

        /// <summary>
        /// Polls every 10 ms and then reports IsConnected. With timeoutSec = 30 it allows 30 *
        /// (1000 / 10) = 3000 attempts, about 30 s. A zero or negative timeout gives a single check
        /// and at most one sleep.
        /// </summary>
        public bool WaitConnect(int timeoutSec = 30)
        {
            int ms = 10;
            int attempt = 1;
            if (timeoutSec > 0)
                attempt = timeoutSec * (1000 / ms);

            while (attempt-- > 0)
            {
                // Stops early when no connect is pending and either the client is disconnected, so
                // no change is coming, or it is connected and the master has its share app.
                // Connected without appShare keeps waiting until the attempts run out.
                lock (this)
                    if (!wait_connect)
                        if (connected)
                        {
                            if (appMaster != null && appMaster.appShare != null)
                                break;
                        }
                        else
                            break;
                Thread.Sleep(ms);
            }
			return IsConnected;
        }

        /// <summary>
        /// Only mirrors are in appMap, so an unknown id or the master's own id gives null.
        /// </summary>
        public AppMirrorClient GetApp(int peer_id)
        {
            AppMirrorClient app = null;
            appMap.TryGetValue(peer_id, out app);
            return app;
        }

        /// <summary>
        /// Default mirror factory, which picks the mirror class from the config's AppType. A
        /// connect message without config gives null, so router_OnInputMsg registers nothing.
        /// </summary>
        public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
        {
            if (msgConnect.config != null)
                switch (msgConnect.config.type)
                {
                    case AppType.Share:
                        return new AppShareMirrorClient(msgConnect.router_id, msgConnect.config);
                    case AppType.Console:
                        return new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config);
                    case AppType.Viewer:
                        return new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config);
                    case AppType.Editor:
                        return new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config);
                    case AppType.Revit:
                    case AppType.Autocad:
                    case AppType.Navisworks:
                    case AppType.NavisworksClashes:
                    case AppType.Archicad:
                    case AppType.Sketchup:
                    case AppType.ImportFBX:
                    case AppType.ImportIFC:
                    case AppType.Rhino:
                        return new AppCadMirrorClient(msgConnect.router_id, msgConnect.config);
                    default:
                        // the types after the viewer are CAD hosts and importers
                        if (msgConnect.config.type > AppType.Viewer)
                            return new AppCadMirrorClient(msgConnect.router_id, msgConnect.config);
                        // Unlisted types ordered at or before Viewer get the generic mirror class.
                        return new AppMirrorClient(msgConnect.router_id, msgConnect.config);
                }
            return null;
        }

		//если newAppMirror  равно null, то вместо null будет использовано ServiceClient.NewAppMirror
		public void Init(AppMasterClient appMaster, 
                         Func<MsgConnect, AppMirrorClient> newAppMirror = null)
        {
            this.appMaster = appMaster;
            if (newAppMirror == null)
				this.newAppMirror = NewAppMirror;
			else
				this.newAppMirror = newAppMirror;
            // Router events may arrive on another thread, so both handlers take lock(this) before
            // touching the flags or tables.
            router.OnInputMsg += router_OnInputMsg;
            router.OnDisconnect += router_OnDisconnect;

            // The master goes into apps first, so it too receives OnDisconnected on router
            // disconnect. router_OnDisconnect clears apps, and in this class only Init and a
            // mirror connect add entries back.
            apps.Add(appMaster);
        }

        /// <summary>
        /// If WaitConnect succeeds it reports true at once. Otherwise it marks a connect as pending
        /// and asks the router to load the service; the load callback then sends the master
        /// connect. result(true) is deferred until the master reports a connected Share app, while
        /// result(false) is called as soon as loading fails. When nothing is pending and the client
        /// is disconnected, WaitConnect returns immediately.
        /// </summary>
        public void Begin(int timeoutSec, bool tryStartService = true, Action<bool> result = null)
        {
            //if already connected then don't reconnect
            if (WaitConnect(timeoutSec))
            {
                if (result != null)
                    result(true);
                return;
            }

            Action<AppClient> connectOn = null;
            // One-shot handler: it unsubscribes itself the first time a Share-type app connects,
            // so result(true) fires once. It is attached only when result is non-null.
            connectOn = (AppClient app) =>
            {
                if (app.config.type == AppType.Share)
                {
                    appMaster.ActionOnConnected -= connectOn;
                    result(true);
                }

            };

            //call result after lock
            Action<bool> router_loaded = (bool res) =>
                {
                    // State changes and the connect message happen inside lock(this). Calling
                    // result and subscribing connectOn happen after the lock is released.
                    try
                    {
                        lock (this)
                        {
                            if (res)
                            {
                                SLog.Write("ServiceClient: Connecting...");

                                // master = true marks this as the local master's connect, and the
                                // router's echo of it is what router_OnInputMsg treats as this
                                // client becoming connected. environment carries the
                                // EVVIREL_CLIENT process variable, which is null when unset.
                                var msgConnect = new MsgConnect()
                                {
                                    config = appMaster.config,
                                    connect = true,
                                    master = true,
                                    environment = Environment.GetEnvironmentVariable("EVVIREL_CLIENT", EnvironmentVariableTarget.Process)
        
                                };
                                router.write(new Router.Msg() { buf = MsgConnect.SerializeToBytes(msgConnect), type = (byte)Router.Msg.Types.Connect });
                            }
                            else
                            {
                                // Loading failed, so the pending flag is cleared and WaitConnect
                                // stops polling.
                                wait_connect = false;
                                SLog.Write("ServiceClient: Not Connected");
                            }

                            // Example: a load fails with tryStartService false, so error_connect
                            // keeps the false set at the start of Begin; with tryStartService true
                            // it becomes true. A successful load always clears it.
                            if (res || tryStartService) //if set - override 'error_connect' immediately
                                error_connect = !res;
                        }

                        if (result != null)
                        {
                            if (res)
                                appMaster.ActionOnConnected += connectOn;
                            else
                                result(res);
                        }
                    }
                    catch (Exception e)
                    {
                        // Exceptions from this callback, including those from result, are only
                        // traced and not passed back to the router.
                        Trace.TraceError(string.Format("Service Begin: {0}, stack: {1}", e.Message, e.StackTrace));
                    }
                };

            SLog.Write("ServiceClient: Start Connecting..., tryStartService = {0}", tryStartService);
            // The flags are reset before the router starts, so a WaitConnect on another thread
            // keeps waiting from this point.
            lock (this)
            {
                wait_connect = true;
                error_connect = false;
            }
            this.router.LoadServiceAndConnect(timeoutSec, tryStartService, router_loaded);
        }

        /// <summary>
        /// Clears the flags and stops the router but leaves apps and appMap as they are. Only
        /// router_OnDisconnect empties them, if the router raises that event.
        /// </summary>
        public void End()
        {
            lock (this)
            {
                //note: apps & appranks must be unchanged for allow message sender via send back (expect success send message or unreffered).
                connected = false;
                wait_connect = false;
            }

            router.Stop();
        }

        /// <summary>
        /// Snapshots and empties apps and appMap under the lock, then notifies outside it, so the
        /// loop is not affected by handlers that change apps. Each app in the snapshot gets
        /// OnDisconnected once for each app in the snapshot, itself included. With the master and
        /// two mirrors that is 3 × 3 = 9 calls.
        /// </summary>
        void router_OnDisconnect()
        {
            List<AppClient> lastApps = null;
            lock (this)
            {
                connected = false;
                wait_connect = false;

                lastApps = new List<AppClient>(apps);
                apps.Clear();
                appMap.Clear();
            }

            foreach (var lapp in lastApps)
            {
                foreach (var app in lastApps)
                    lapp.OnDisconnected(app);
            }
        }

        /// <summary>
        /// Every handler here runs while lock(this) is held: OnConnected, mirror OnStart and OnEnd,
        /// and OnInputMsg delivery. Other callers of this client wait until the handler returns.
        /// </summary>
        void router_OnInputMsg(Router.Msg msg)
		{
            lock (this)
			{
                if (msg.type == (byte)Router.Msg.Types.Connect) //report about client connected or destroyed
                {
                    MsgConnect connect = MsgConnect.Deserialize(msg.buf);
                    // The master flag marks the echo of this client's own connect. It sets
                    // connected, clears the pending flag, records the router-assigned peer id and
                    // tells the master about itself. A repeated master connect while already
                    // connected is ignored.
                    if (connect.master)
                    {
                        if (!connected && connect.connect)
                        {
                            SLog.Write("ServiceClient: Connected");

                            //connected by master (this) app
                            connected = true;
                            wait_connect = false;
                            appMaster.peer_id = connect.router_id;
                            appMaster.OnConnected(appMaster);
                        }
                    }
                    //Suppose, that two messages will be deliver in this order, and only in this order.
                    //Never two connects in a row. Nether two destroyes in a row. Never delivery second message of this two.
					else if (connected) //and not master
					{
						if (connect.connect) //mirror app connected
						{
							// A connect for an id already in appMap is ignored, so a duplicate
							// report does not create a second mirror.
							if (!appMap.ContainsKey(connect.router_id))
							{
								var appMirror = newAppMirror(connect);
								if (appMirror != null)
								{
									// The mirror is added to apps and appMap before OnConnected
									// and OnStart, so those handlers already find it. If OnStart
									// throws, the error is logged and the mirror stays registered.
									apps.Add(appMirror);
									appMap.Add(appMirror.peer_id, appMirror);

                                    appMaster.OnConnected(appMirror);

									//call handler 
									try
									{
										appMirror.OnStart();
									}
									catch (Exception e)
                                    {
										SLog.Error("{0}", e.ToString());
									}
								}
							}
						}
						else
						{
							AppMirrorClient appMirror;
                            if (appMap.TryGetValue(connect.router_id, out appMirror))
                            {
                                // The mirror is removed from both tables before any handler runs.
                                // It is therefore left out of the loop below and no longer
                                // receives routed messages.
                                appMirror.isConnected = false; 

                                apps.Remove(appMirror);
                                appMap.Remove(appMirror.peer_id);
                                appMirror.OnDisconnected(appMirror);
                                //important 2nd order: first disconnect notify, then end event
                                //because end событие очищает структуры, необходимые для отмены звдач.
                                //OnDisconnected by local app or reflected from remote app.
                                foreach (var lapp in apps)
                                    lapp.OnDisconnected(appMirror); 

                                try
                                {
                                    appMirror.OnEnd();
                                }
                                catch (Exception e) //it not transfer data to remote - on_end always called by self app
                                {
                                    SLog.Error("{0}", e.ToString());
                                }

                                
                            }
						}
					}
                }
                else if (connected) //other messages allowed only if connected
                {
                    // A message reaches the master or a known mirror, otherwise it is dropped. The
                    // source must also be in appMap, so a message whose src_peer_id is unknown or
                    // is the master's own id is dropped as well.
                    AppCommon dest_app;
                    if (msg.peer_id == appMaster.peer_id)
                        dest_app = appMaster; //fast skip because frequently call
                    else
                    {
                        AppMirrorClient app; //detect dest app only if message for mirror
                        if (!appMap.TryGetValue(msg.peer_id, out app))
                            return;
                        dest_app = app;
                    }
                    AppMirrorClient src_app; //detect source app
                    if (appMap.TryGetValue(msg.src_peer_id, out src_app))
                        dest_app.OnInputMsg(src_app, msg);
                }
            }
		}

    }


}
