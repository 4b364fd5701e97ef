/*
 * Runs the router that links DorviLin with other app processes, keeps the list of connected apps,
 * and stops the service once it stays idle. Begin wires the router events, starts the router and
 * binds appShare to peer 0. router_OnInputMsg turns a connect message into an app mirror and
 * exchanges connect info between the new peer and every known app; it forwards any other message
 * from app to app. router_OnDisconnect removes the app and broadcasts its departure. Every handler
 * locks the Singleton instance, the same lock App's network timer takes. Each connect or
 * disconnect re-evaluates the idle stop through checkStopService.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using amazon.lib;

namespace DorviLin
{
    public class ServiceServer
    {
        /// <summary>
        /// The delay handed to MainThreadActions.Add before stopService runs. A connect that raises
        /// the count within this window cancels the stop.
        /// </summary>
        const Double TIEMOUT_ACTIVE_SERVICE = 120.0d;   // таймаут закрытия сервера с момента выхода последнего приложения

        public RouterServer                 router = new RouterServer();
        public AppShareMasterServer         appShare;
        /// <summary>
        /// Holds every connected app including appShare. It is read and changed under the Singleton
        /// lock.
        /// </summary>
        public List<AppServer>              apps = new List<AppServer>();

        //static member
        static ServiceServer singleton = new ServiceServer();
        public static ServiceServer Singleton
        {
            get { return singleton; }
        }
        // number of applications
        int appsActive()
        {
            // Monitor locks are reentrant, so handlers already holding this lock can call this
            // without blocking. Each AppCadMirrorServer is skipped, so CAD host connections never
            // raise the count.
            lock (Singleton)
            {
                var n = 0;
                foreach (AppServer app in apps)
                {
                    if (app is AppCadMirrorServer) continue;
                    n++;
                }
                return n;
            }
        }

        // Таймер для закрытия сервера по истечении срока хранения
        Action actionStopService = null;

        // Выполняет закрытие сервера
        void stopService()
        {
            // The count is checked again when the delayed action fires. Shutdown is posted to the
            // WPF dispatcher so OnServerExit runs on the UI thread with exit code 0.
            if (appsActive() == 1)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    (Application.Current as App).OnServerExit(0);
                }));
            }
        }

        // Подготовить закрытие сервера. Таймаут устанавливается при закрытии последнего приложения
        public void checkStopService()
        {
            // A count of exactly 1 schedules a single delayed stop. The stored delegate prevents
            // scheduling twice and is the handle Rem needs to cancel it. Any other count cancels a
            // pending stop.
            if (appsActive() == 1)
            {
                if (actionStopService == null)
                {
                    actionStopService = stopService;
                    vim.MainThreadActions.Add(TIEMOUT_ACTIVE_SERVICE, actionStopService);
                }
            }
            else // Сбросить таймаут закрытия сервера, при входе нового приложения
            {
                if (actionStopService != null)
                {
                    vim.MainThreadActions.Rem(actionStopService);
                    actionStopService = null;
                }
            }
        }

        /// <summary>
        /// Сконфигурировать и запустить роутер
        /// </summary>
        public bool Begin()
        {
            // Handlers are attached before Start, so events raised once the router runs reach
            // them.
            router.OnInputMsg += router_OnInputMsg;
            router.OnDisconnect += router_OnDisconnect;
            if (router.Start() == false)
            {
                SLog.Error("DorviLin not started");
                return false;
            }

            lock (Singleton)
            {
                // Создать приложение - помещает камеру мастера в базовое положение
                appShare = new AppShareMasterServer(router.peers[0]);
                router.peers[0].app = appShare;
                apps.Add(appShare);
            }
            // Starts or cancels the idle stop according to the count once appShare is in apps.
            checkStopService();
            return true;
        }

        /// <summary>
        /// Завершить работу роутера
        /// </summary>
        public void End()
        {
            // router is null after this, so Begin and the router handlers must not run again.
            router.Stop();
            router = null;
        }

        // event from router
        void router_OnDisconnect(RouterServer.Peer peer)
        {
            lock (Singleton)
            {
                // A peer that never completed a connect has no app, and its disconnect is ignored.
                if (peer.app != null)
                {
                    // The app is removed before the broadcast, so only the remaining mirrors and
                    // the master get the MsgConnect with connect set to false.
                    apps.Remove(peer.app);

                    // broadcast state disconnect apps
                    MsgConnect mc = new MsgConnect() { config = peer.app.config, router_id = peer.ID, connect = false, master = false };
                    Router.Msg mcMsg = new Router.Msg() { buf = MsgConnect.SerializeToBytes(mc), peer_id = peer.ID, dest_peer_id = peer.ID, type = MsgConnect.type };

                    // отправляем мастеру и зеркалам
                    foreach (AppServer app in apps)
                    {
                        if (app is AppMirrorServer)
                            (app as AppMirrorServer).peer.write(mcMsg);
                        else if (app is AppShareMasterServer)
                            (app as AppShareMasterServer).peer.write(mcMsg);
                    }

                    // закрываем соединения с другими приложениями
                    peer.app.OnDisconnected(peer.app);
                    foreach (AppServer app in apps)
                        app.OnDisconnected(peer.app);

                    // завершение приложения или зеркала
                    try
                    {
                        (peer.app as AppMirrorServer).OnEnd();
                    }
                    catch (Exception e)
                    {
                        // An exception from OnEnd is only logged, so the disconnect still finishes
                        // with the log entry and checkStopService.
                        SLog.Error("{0}", e.ToString());
                    }

                    SLog.Write("App {0} disconnected", peer.app.config.type.ToString());
                    // With the app removed, the count may fall to 1 and schedule the idle stop.
                    checkStopService();
                }
            }
        }

        /// <summary>
        /// Создать и вернуть внутреннее представление приложения
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        AppMirrorServer newAppMirror(RouterServer.Peer peer, MsgConnect msgConnect)
        {
            // A connect without config yields null, and the caller then ignores the message.
            if (msgConnect.config != null)
            {
                switch (msgConnect.config.type)
                {
                    // AppType.None produces no app. The listed CAD types and any unlisted type all
                    // become AppCadMirrorServer, which appsActive does not count.
                    case AppType.None: return null;
                    case AppType.AppShareGUIMirror: return new AppShareGUIMirrorServer(peer, msgConnect.config);
                    case AppType.AppConsoleMirror: return new AppConsoleMirrorServer(peer, msgConnect.config);
                    case AppType.AppViewerMirror: return new AppViewerMirrorServer(peer, msgConnect.config);
                    case AppType.AppEditorMirror: return new AppEditorMirrorServer(peer, msgConnect.config);
                    case AppType.AppCadMirror: 
                    case AppType.AppSketchupMirror:
                    case AppType.AppAutoCadMirror:
                    case AppType.AppBimTrackingMirror:
                    case AppType.AppBimTrackingWithOfflineSupportMirror:
                    case AppType.AppBluBeamMirror:
                    case AppType.AppNavisWorksMirror:
                    case AppType.AppPdsMirror:
                    case AppType.AppSevenMirror:
                            return new AppCadMirrorServer(peer, msgConnect.config);
                    // Every other type is a CAD host or an importer (AppType: the types after the viewer).
                    default: return new AppCadMirrorServer(peer, msgConnect.config);
                }
            }
            return null;
        }

        void router_OnInputMsg(RouterServer.Peer peer, Router.Msg msg)
        {
            lock (Singleton)
            {
                if (msg.type == MsgConnect.type)
                {
                    // пришли данные о соединения с приложением
                    MsgConnect msgConnect = MsgConnect.Deserialize(msg.buf);

                    // all apps = { master: True, connect: True }
                    // add new app mirror
                    if (msgConnect.master && msgConnect.connect && peer.app == null)
                    {
                        // Only the first connect from a peer creates an app. A repeat from a peer
                        // that already has an app, or a message with master or connect false, is
                        // dropped.
                        AppMirrorServer newApp = newAppMirror(peer, msgConnect);
                        if (newApp != null)
                        {
                            peer.app = newApp;

                            // new application info
                            MsgConnect mc = new MsgConnect() { config = msgConnect.config, router_id = peer.ID, connect = true, master = true };
                            // This reply keeps master true and confirms creation to the new peer.
                            // The broadcast copy below reuses mc with master set to false and no
                            // dest_peer_id.
                            Router.Msg mcMsg = new Router.Msg() { buf = MsgConnect.SerializeToBytes(mc), peer_id = peer.ID, dest_peer_id = peer.ID, type = MsgConnect.type };

                            // answer to MSG CONNECT new app (confirm creation)
                            peer.write(mcMsg);

                            // broadcast apps info
                            mc.master = false;
                            mcMsg = new Router.Msg() { buf = MsgConnect.SerializeToBytes(mc), type = MsgConnect.type, peer_id = peer.ID };

                            // отправляем приложение другим приложениям
                            foreach (AppServer app in apps)
                            {
                                // For each known app two messages flow: the new app's info goes to
                                // that app, and that app's own info goes back to the new peer.
                                // Both sides thus learn of each other, and OnReplicated then hands
                                // the newcomer to the existing app.
                                RouterServer.Peer PeerToWrite = null;
                                AppMirrorServer bufAppMirrorServer = app as AppMirrorServer;
                                AppShareMasterServer bufAppShareMasterServer = app as AppShareMasterServer;

                                if (bufAppMirrorServer != null)
                                {
                                    PeerToWrite = bufAppMirrorServer.peer;
                                }
                                else if (bufAppShareMasterServer != null)
                                {
                                    PeerToWrite = bufAppShareMasterServer.peer;
                                }

                                // приложению info о новом приложении
                                PeerToWrite.write(mcMsg);

                                // новому приложению инфо о старых приложениях
                                MsgConnect mc2 = new MsgConnect() { config = PeerToWrite.app.config, router_id = PeerToWrite.ID, connect = true, master = false };
                                Router.Msg mcMsg2 = new Router.Msg() { buf = MsgConnect.SerializeToBytes(mc2), peer_id = PeerToWrite.ID, type = MsgConnect.type };
                                peer.write(mcMsg2);

                                if (bufAppMirrorServer != null)
                                {
                                    bufAppMirrorServer.OnReplicated(peer.app);
                                }
                                else if (bufAppShareMasterServer != null)
                                {
                                    bufAppShareMasterServer.OnReplicated(peer.app);
                                }
                            }

                            // добавить новое приложение в очередь
                            apps.Add(newApp);

                            // oнициализация
                            try
                            {
                                // newApp joins apps only after the loop, so it never receives its
                                // own connect info. A failing OnStart is logged, and the
                                // connection stands.
                                newApp.OnStart();
                            }
                            catch (Exception e)
                            {
                                SLog.Error("{0}", e.ToString());
                            }

                            // информация
                            SLog.Write("App {0} connected", newApp.config.type.ToString());

                            // обработчик нового приложения
                            appShare.OnConnected(newApp, msgConnect.environment);

                            // A counted newcomer cancels a pending idle stop. A new CAD mirror
                            // leaves the count unchanged.
                            checkStopService();
                        }
                    }
                }
                else
                {
                    // Any other message is routed by index: peer_id selects the receiving peer and
                    // src_peer_id the sender. The packet is delivered only when both peers have an
                    // app and is dropped otherwise.
                    var to = router.peers[msg.peer_id];
                    var from = router.peers[msg.src_peer_id];
                    // передать пакет в приложение
                    if (to != null && to.app != null && from != null && from.app != null)
                        to.app.OnInputMsg(from.app, msg);
                }
            }
        }
    }
}
