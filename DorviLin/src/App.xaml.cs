/*
 * Starts the DorviLin service process and keeps it running until it is told to exit. Startup locks
 * the working folder so only one instance runs, starts the ServiceServer router, and sets the
 * culture, host identity and capability registry hooks. It then points the caches and log at the
 * cloud working folder and creates the network client, which a dispatcher timer updates under the
 * same lock the router handlers use. Unhandled dispatcher exceptions are logged and reported
 * rather than ending the process. OnExit tears the pieces down in reverse.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.IO;
using amazon.lib;
using vim;
using System.Globalization;

namespace DorviLin
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary> 
    public partial class App : Application
    {
        DispatcherTimer timerTick;
        /// <summary>
        /// TimeSpan counts this in 100 ns ticks, so 1,000,000 ticks makes an interval of 0.1 s.
        /// </summary>
        public const int TICK_PERIOD = 1000000;

        public void Timer_Tick(object sender, EventArgs e)
        {
            // Takes the same ServiceServer lock the router handlers hold, so a network update
            // never overlaps message or disconnect handling. An exception is only logged, so the
            // timer keeps firing.
            lock (ServiceServer.Singleton)
            {
                try
                {
                    amazon.lib.Notifier.NetworkBaseClient.Instance.Update();
                }
                catch (Exception ex)
                {
                    SLog.Write("{0}", ex.ToString());
                }
            }
        }

        // обработка выхода за пределы памяти 
        private void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Сервер за собой все приложения сам не убъет,  информацию об ошибке надо будет скопировать перед закрытием приложения 
            string msg = e.Exception.ToString();
            // The error is logged and flushed at once. The report with the full log is queued
            // through MainThreadActions and sent later.
            amazon.lib.Log.Write("Dispatcher_UnhandledException: {0}", msg);
            amazon.lib.Log.Flush();

            MainThreadActions.Add(() =>
            {
                msg += amazon.lib.Log.FullLog();
                string deviceId = ralveto.Utils.GlobalConfig.DeviceId;
                ralveto.ExceptionSubmit.Send("DorviLin UnhandledException", msg, "editor", RevisionControl.BuildNumber, deviceId, false); 
            });

            // Помечаем эксепшен как обработанный, что бы врапер приложения не закрыл все приложения
            e.Handled = true;
        }

        /// <summary>
        /// It uses to look to global memory to read/write funcs about 
        /// cross project issue creation/screen sharing
        /// </summary>
        static private void initUserCapsReadWriteCallbacks()
        {
            string ViewerRegKey = @"Software\Daltalia\Evvirel";

            string IssuesKey = "cloud.issues_h3295540016";
            string screenSharingKey = "cloud.screenSharing_h4156002526";

            // Leaves caps unchanged and still returns true when the key is missing. Each value is
            // read as an int, and nonzero means enabled.
            bool read(ref vim.UserInfo.Capabilities caps)
            {
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ViewerRegKey))
                    {
                        if (key != null)
                        {
                            // Already aligned with admin config
                            caps.Issues = ((int)key.GetValue(IssuesKey, 0)) == 0 ? false : true;
                            caps.ScreenSharing = ((int)key.GetValue(screenSharingKey, 0)) == 0 ? false : true;
                        }
                    }

                return true;
            }

            // Writes each flag as 1 or 0. The key is opened writable but not created, so nothing
            // is stored when it does not exist.
            void write(vim.UserInfo.Capabilities caps)
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ViewerRegKey, true))
                {
                    if (key != null)
                    {
                        key.SetValue(IssuesKey, caps.Issues ? 1 : 0);
                        key.SetValue(screenSharingKey, caps.ScreenSharing ? 1 : 0);
                    }
                }
            }

            // Installs the hooks so ralveto.Utils can read and persist the Issues and
            // ScreenSharing capabilities without knowing the registry path.
            ralveto.Utils.ReadUserCapsFunc = read;
            ralveto.Utils.WriteUserCapsFunc = write;
        }

        FileStream lockStream;
        Boolean lockWorkingFolder()
        {
            // Получить рабочий каталог сервера
            try
            {
                string lockPath = Path.Combine(Utils.WindowsWorkingFolder(), ".lock");
                // The stream stays open in lockStream for the life of the process with
                // FileShare.Read. A second instance opening the file for read-write therefore
                // fails. Any exception, including a missing working folder, counts as failure.
                lockStream = new FileStream(lockPath,
                                FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            }
            catch
            {
                return false;
            }
            return true;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Only one instance of DorviLin can be launched
            if (lockWorkingFolder() == false)
            {
                // The lock is checked before the router starts, so a second instance exits with
                // code -1 without touching the running service.
                OnServerExit(-1);
                return;   // Это закончиться выход из приложения
            }

            if (ServiceServer.Singleton.Begin() == false)
            {
                OnServerExit(-1);
                return;
            }

            // With explicit shutdown the process stays alive without windows until OnServerExit
            // calls Shutdown.
            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Language needed to translate message strings
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

            HostApp.set(HostApp.Runtime.PC,
                        HostApp.Id.DorviLin,
                        false);
            
            initUserCapsReadWriteCallbacks();

            Dispatcher.CurrentDispatcher.UnhandledException += Dispatcher_UnhandledException;

            // The cloud working folder must be resolved before the marker, misc file and download
            // caches are pointed at it.
            RevisionControl.cloudProjectsPath = ralveto.Utils.GlobalConfig.GetWorkingFolder();
            MarkerAPI.Cache.FolderStorage .SetWorkingFolder(RevisionControl.cloudProjectsPath);
            MiscFilesAPI.Cache.FolderStorage.SetWorkingFolder(RevisionControl.cloudProjectsPath);
            Web.SetCachedDownloadFolder(RevisionControl.cloudProjectsPath);

            ralveto.Utils.LogHelper.InitializeLog("service");

            // Neither object is kept here. Timer_Tick reaches the client through
            // NetworkBaseClient.Instance.
            new NetworkClient();
            new ralveto.ProjectParams();

            // запускаем сетевой таймер с перодом 100мс, для синхронизации между сетевыми клиентами
            // в том числе потоки не из GUI работают с NetworkClient
            timerTick = new DispatcherTimer(DispatcherPriority.Normal);
            timerTick.Tick += Timer_Tick;
            timerTick.Interval = new TimeSpan(TICK_PERIOD);
            timerTick.Start();
            
            ServiceServer.Singleton.appShare.OnlineStart();

            vim.MainThreadActions.Add(() =>
	    {
	        ServiceServer.Singleton.appShare.launchImportSheduler(false);
	    });
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The router stops first, so no message reaches an app while the network client and
            // revision control are torn down.
            ServiceServer.Singleton.End();

            if (NetworkClient.Client != null)
            {
                NetworkClient.Client.OnApplicationQuit();
            }
            RevisionControl.Terminate();
            ralveto.Utils.LogHelper.CloseLog();
            Dispatcher.CurrentDispatcher.UnhandledException -= Dispatcher_UnhandledException;
        }

        /// <summary>
        /// Both startup failures and ServiceServer's idle stop end the process here. Shutdown is
        /// required because ShutdownMode is OnExplicitShutdown.
        /// </summary>
        public void OnServerExit(int exitCode)
        {
            this.Shutdown(exitCode);
        }
    }
}
