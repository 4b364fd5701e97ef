using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DorviLin;
using amazon.lib;
using vim;

// Themes/Generic.xaml of this assembly holds the styles of SignButton, ImageButton and BitmapButton.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace BribeRo
{
	/// <summary>
	/// The service GUI. The service launches it and talks to it through AppShareGUIMaster; it has no
	/// window of its own until a request opens one.
	/// </summary>
	public partial class App : Application
	{
		public static App THIS;
		public static AppShareGUIMaster ShareGUI;

		public MarkersWindow markersWindow;
		public NightWindow nightWindow;
		public ProjectsWindow projectsWindow;
		public ClashesWindow clashesWindow;

		/// <summary>
		/// The signed-in user's e-mail, handed to a CAD host with an export result.
		/// </summary>
		public string user { get { return UserInfo.CurrentUserEMail; } }

		DispatcherTimer timerTick;
		/// <summary>
		/// TimeSpan ticks are 100 ns, so 1,000,000 × 100 ns = 100 ms.
		/// </summary>
		public const int TICK_PERIOD = 1000000;

		/// <summary>
		/// Takes the lock that ServiceClient holds while it dispatches router messages, so a network
		/// update never interleaves with an RPC handler.
		/// </summary>
		void Timer_Tick(object sender, EventArgs e)
		{
			lock (ServiceClient.Singleton)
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

		void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			amazon.lib.Log.Write("Dispatcher_UnhandledException: {0}", e.Exception.ToString());
			amazon.lib.Log.Flush();
			e.Handled = true;
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			THIS = this;
			AppDomain.CurrentDomain.AssemblyResolve += Evvirel.ResolveEmbeddedLocAssembly.GetEventHandler("BribeRo");
			Evvirel.LocaleUtils.InitLocale();

			HostApp.set(HostApp.Runtime.PC, HostApp.Id.BribeRo, false);
			Dispatcher.CurrentDispatcher.UnhandledException += Dispatcher_UnhandledException;

			RevisionControl.cloudProjectsPath = ralveto.Utils.GlobalConfig.GetWorkingFolder();
			MarkerAPI.Cache.FolderStorage.SetWorkingFolder(RevisionControl.cloudProjectsPath);
			MiscFilesAPI.Cache.FolderStorage.SetWorkingFolder(RevisionControl.cloudProjectsPath);
			Web.SetCachedDownloadFolder(RevisionControl.cloudProjectsPath);
			ralveto.Utils.LogHelper.InitializeLog("servicegui");

			new NetworkClient();
			new ralveto.ProjectParams();

			timerTick = new DispatcherTimer(DispatcherPriority.Normal);
			timerTick.Tick += Timer_Tick;
			timerTick.Interval = new TimeSpan(TICK_PERIOD);
			timerTick.Start();

			// The online state (connection, proxy, login) follows the service's (rpcActionOnline, and
			// the state asked for once the service connects). The service answers the connect and
			// then sends its requests (rpcRequestExport, rpcRequestImportShedule, ...).
			Web.CheckConnectStart(true);
			ShareGUI = new AppShareGUIMaster(new AppConfig { type = AppType.ShareGUI, major_version = 0, minor_version = 1 });
			ServiceClient.Singleton.Init(ShareGUI, AppShareGUIMaster.NewAppMirror);
			ServiceClient.Singleton.Begin(30, false, (connected) =>
			{
				if (!connected)
				{
					SLog.Write("BribeRo: service not connected");
					MainThreadActions.Add(() => OpAppExit(-1));
				}
			});
		}

		protected override void OnExit(ExitEventArgs e)
		{
			ServiceClient.Singleton.End();
			if (NetworkClient.Client != null)
				NetworkClient.Client.OnApplicationQuit();
			RevisionControl.Terminate();
			ralveto.Utils.LogHelper.CloseLog();
			Dispatcher.CurrentDispatcher.UnhandledException -= Dispatcher_UnhandledException;
			THIS = null;
		}

		/// <summary>
		/// Ends the program from any thread; the shutdown runs on the application thread.
		/// </summary>
		public static void OpAppExit(int exitCode)
		{
			Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => Current.Shutdown(exitCode)));
		}

		public static void SetWindowIco(Window window)
		{
			window.Icon = BitmapFrame.Create(new Uri("pack://application:,,,/BribeRo;component/pictures/icon.png"));
		}

		/// <summary>
		/// The picture is read at once, so the file is not kept open. A missing or broken file gives
		/// null.
		/// </summary>
		public static BitmapImage BitmapImageFromFile(string path)
		{
			try
			{
				using (var stream = File.OpenRead(path))
					return BitmapImageFromStream(stream);
			}
			catch (Exception e)
			{
				SLog.Write("BitmapImageFromFile {0}: {1}", path, e.Message);
				return null;
			}
		}

		public static BitmapImage BitmapImageFromByteArray(byte[] bytes)
		{
			try
			{
				using (var stream = new MemoryStream(bytes))
					return BitmapImageFromStream(stream);
			}
			catch (Exception e)
			{
				SLog.Write("BitmapImageFromByteArray: {0}", e.Message);
				return null;
			}
		}

		static BitmapImage BitmapImageFromStream(Stream stream)
		{
			var image = new BitmapImage();
			image.BeginInit();
			image.CacheOption = BitmapCacheOption.OnLoad;
			image.StreamSource = stream;
			image.EndInit();
			image.Freeze();
			return image;
		}
	}
}
