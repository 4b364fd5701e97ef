/*
 * Runs the master app's RPC endpoints. Named lock queues are kept per lower-cased folder, one set
 * for projects and one for databases, and each change of holder is pushed to the other apps.
 * Online state, proxy, login and logout requests share a single in-progress flag, and the online
 * state is broadcast on connection and user events once OnlineStart has run. Child programs are
 * launched with a numbered EVVIREL_CLIENT environment variable, and the app that connects with
 * that number is handed back to the caller. A single import-scheduler GUI app is also started and
 * driven from here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using amazon.lib;
using LitJson;
using ralveto;
using vim;

namespace DorviLin
{
	/// <summary>
	/// OnConnected and OnReplicated are the hooks that feed connection events into the launch
	/// matching, lock replication and online parts below.
	/// </summary>
	public class AppShareMasterServer : AppServer
	{

		/// <summary>
		/// Performs login and logout and restores the saved login in OnlineStart.
		/// </summary>
		Usr online_usr = new Usr();
		/// <summary>
		/// A single lock queue, separate from the per-folder ones; while it is held, the delegate
		/// set in OnlineStart makes Web skip its periodic connection check.
		/// </summary>
		RPC.LockHost lockHostConnection = new RPC.LockHost();
		/// <summary>
		/// Keyed by lower-cased folder; each map locks on itself, and in the shown code entries are
		/// added but never removed.
		/// </summary>
		Dictionary<string, LockHostServer> mapLockHostProject = new Dictionary<string, LockHostServer>();
		Dictionary<string, LockHostServer> mapLockHostDB = new Dictionary<string, LockHostServer>();

		/// <summary>
		/// Lower-cases the folder so that "C:\Proj" and "c:\proj" share one queue, and creates the
		/// host on first use. The answer goes back with a null payload through the callback passed
		/// to requestLock, so the caller waits in the queue until its turn.
		/// </summary>
		void lockHostServer(Dictionary<string, LockHostServer> mapLockHost, string id, AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
		{
			var projectFolder = MsgArg.Deserialize(data).asString.ToLowerInvariant();
			lock (mapLockHost)
			{
				LockHostServer lockHost = null;
				mapLockHost.TryGetValue(projectFolder, out lockHost);
				if (lockHost == null)
				{
					lockHost = new LockHostServer(id, projectFolder);
					mapLockHost.Add(projectFolder, lockHost);
				}
				lockHost.requestLock(from, () => answer(null), progress);
			}
		}

		public void rpcLockHostProject(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
		{
			lockHostServer(mapLockHostProject, "LockHostProject", from, data, answer, progress);
		}

		public void rpcLockHostDB(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
		{
			lockHostServer(mapLockHostDB, "LockHostDB", from, data, answer, progress);
		}

		/// <summary>
		/// onlyActive is true, so an app that has just joined hears only about locks that currently
		/// have a holder.
		/// </summary>
		void lockHostOnReplicated(AppCommon app)
		{
			lock (mapLockHostProject)
				foreach (var kv in mapLockHostProject)
					kv.Value.replicate(app, true);

			lock (mapLockHostDB)
				foreach (var kv in mapLockHostDB)
					kv.Value.replicate(app, true);
		}

		/// <summary>
		/// Filled only for launches with keepProcessPointer set, and read and emptied by
		/// CloseAppProcess.
		/// </summary>
		Dictionary<AppServer, Process> appProcesses = new Dictionary<AppServer, Process>();

		/// <summary>
		/// Set as the last step of OnlineStart, and gates both the online-state reply path and the
		/// push to newly replicated apps.
		/// </summary>
		bool online_started;

		byte[] onlineGetMsg(bool doesErrorHappen = false)
		{	
			var msg = Web.ShareOnlineGetMsg(doesErrorHappen);
			return MsgOnline.SerializeToBytes(msg);
		}

		public void rpcRequestOnlineState(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			// Before OnlineStart has finished, the reply is queued through MainThreadActions
			// rather than built at once.
			if (!online_started)
			{
				MainThreadActions.Add(() =>
				{
					answer(onlineGetMsg());
				});
				return;
			}

			answer(onlineGetMsg());
		}

		public void rpcActionOnlineForceUpdate(AppCommon from, byte[] data)
		{
			Web.CheckConnectForceUpdate();
		}

		/// <summary>
		/// Shared by the proxy, login and logout requests, so only one runs at a time; a second
		/// caller gets the current state with res set to InProgress. It is cleared under a lock on
		/// ServiceServer.Singleton.
		/// </summary>
		bool online_requesting = false;
		public void rpcRequestOnlineProxy(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			if (online_requesting)
			{
				var msg = Web.ShareOnlineGetMsg();
				msg.res = (int)Result.InProgress;
				answer(MsgOnline.SerializeToBytes(msg));
				return;
			}
			online_requesting = true;

			// The periodic connection check is stopped before the new proxy settings are applied.
			Web.CheckConnectUpdateStop();

			ThreadPool.QueueUserWorkItem(new WaitCallback((_state) =>
			{
				try
				{
					var msg = MsgOnline.Deserialize(data);
					var msg_proxy = msg.proxy_setting;
					var proxySettings = new ralveto.Utils.ProxySetting
					{
						IsOn = msg_proxy.IsOn,
						host = msg_proxy.host,
						port = msg_proxy.port,
						BypassOnLocal = msg_proxy.BypassOnLocal,
						Password = msg_proxy.Password,
						UserName = msg_proxy.UserName
					};

					Web.ProxySettings = proxySettings;
					// Either branch answers from its callback with the fresh online state and the
					// result code of the change.
					if (proxySettings.IsOn)
					{
						Web.ApplyChangesAndCheck((res) =>
						{
							var m = Web.ShareOnlineGetMsg();
							m.res = (int)res;
							answer(MsgOnline.SerializeToBytes(m));
						});
					}
					else
					{
						Web.TurnProxyOff((res) =>
						{
							var m = Web.ShareOnlineGetMsg();
							m.res = (int)res;
							answer(MsgOnline.SerializeToBytes(m));
						});
					}
				}
				catch(Exception e)
				{
					SLog.Write(e.ToString());
				}
				// Reached after both success and a logged exception, so the flag does not stay set
				// when deserializing or applying the settings throws.
				lock (ServiceServer.Singleton)
					online_requesting = false;
			}));
		}

		public void rpcRequestOnlineLogin(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			if (online_requesting)
			{
				var msg = Web.ShareOnlineGetMsg();
				msg.res = (int)Result.InProgress;
				answer(MsgOnline.SerializeToBytes(msg));
				return;
			}

			// Rejected with Forbidden before the flag is set, so nothing has to be cleared on this
			// path.
			if(Web.IsConnected != true)
			{
				var res = Web.ShareOnlineGetMsg();
				res.res = (int)Result.Forbidden;
				answer(MsgOnline.SerializeToBytes(res));
				return;
			}

			online_requesting = true;

			ThreadPool.QueueUserWorkItem(new WaitCallback((_state) =>
			{
				var msg = MsgOnline.Deserialize(data);

				// The region is optional JSON for a ServerNode; without it, null goes to
				// RequestLogin.
				ServerNode region = null;
				if(msg.region != null)
					region = JsonMapper.ToObject<ServerNode>(msg.region);

				online_usr.RequestLogin(msg.email, msg.pwd, region, msg.remember_me, (region_val, res) =>
				{
					// The flag is cleared before the answer is sent, so the next request is
					// accepted as soon as the client has the result.
					lock (ServiceServer.Singleton)
						online_requesting = false;

					var m = Web.ShareOnlineGetMsg();

					if (region_val != null)
						m.region = JsonMapper.ToJson(region_val);

					m.res = (int)res.res;
					m.res_info = res.info;

					answer(MsgOnline.SerializeToBytes(m));
				});
			}));
		}

		public void rpcRequestOnlineLogout(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			if (online_requesting)
			{
				var msg = Web.ShareOnlineGetMsg();
				msg.res = (int)Result.InProgress;
				answer(MsgOnline.SerializeToBytes(msg));
				return;
			}

			online_requesting = true;

			ThreadPool.QueueUserWorkItem(new WaitCallback((_state) =>
			{
				online_usr.RequestLogout((res) =>
				{
					lock (ServiceServer.Singleton)
						online_requesting = false;

					var m = Web.ShareOnlineGetMsg();
					m.res = (int)res.res;
					m.res_info = res.info;
					answer(MsgOnline.SerializeToBytes(m));
				});
			}));
		}

		void onlineBroadcast()
		{
			rpc.actionBroadcast("rpcActionOnline", onlineGetMsg());
		}

		/// <summary>
		/// Same broadcast as onlineBroadcast, with the logout event's error flag passed on to the
		/// state message.
		/// </summary>
		void onlineLogoutBroadcast(bool doesErrorHappen)
		{
			rpc.actionBroadcast("rpcActionOnline", onlineGetMsg(doesErrorHappen));
		}

		void onlineOnConnectionChanged(bool connected)
		{
			onlineBroadcast();
		}

		/// <summary>
		/// Apps that replicate before OnlineStart get nothing here; they receive the state from the
		/// broadcast in OnlineStart instead.
		/// </summary>
		void onlineOnReplicated(AppServer to)
		{
			if (online_started)
			{
				rpc.action("rpcActionOnline", onlineGetMsg(), to, false);
			}
		}

		public void rpcLockHostConnection(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
		{
			lockHostConnection.requestLock(from, () => answer(null), progress);
		}

		/// <summary>
		/// Handlers are subscribed before the connection check starts, so early changes are already
		/// broadcast. If restoring the saved ticket leaves the user logged out, the logged-out
		/// state is broadcast explicitly. online_started is set last.
		/// </summary>
		public void OnlineStart()
		{
			Web.OnConnectionChanged += onlineOnConnectionChanged;
			RevisionControl.OnCurrentUserLogin += onlineBroadcast;
			RevisionControl.OnCurrentUserLogout += onlineLogoutBroadcast;
			RevisionControl.OnCurrentUserAvatar += onlineBroadcast;
			RevisionControl.OnCurrentUserReady += onlineBroadcast;

			Web.checkConnectUpdateDelegate = () => !lockHostConnection.IsLocked;
			Web.CheckConnectStart(false);
			bool restore = online_usr.Restore();
			SLog.Write("Restore ticket: {0}", restore);

			if (!UserInfo.IsLogin)
				onlineBroadcast();

			online_started = true;
		}

		/// <summary>
		/// Each of these three reads a program path from HKEY_LOCAL_MACHINE.
		/// </summary>
		string getViewerLocation()
		{
			return ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, "Software\\Daltalia LLC\\Evvirel4\\Viewer", "Location");
		}

		string getEditorLocation()
		{
			return ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, "Software\\Daltalia LLC\\Evvirel4\\Editor", "Location");
		}

		string getServiceGUILocation()
		{
			return ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, "Software\\Daltalia LLC\\Evvirel4\\Service", "LocationGUI");
		}

		/// <summary>
		/// Each launch takes the next counter value, for example "2" for the third launch, and
		/// places it in EVVIREL_CLIENT on this process before the start. When an app connects,
		/// OnConnected raises eventOnConnected; only the handler whose number matches removes
		/// itself, stores the Process if asked, and calls result. If the start throws, the handler
		/// is removed and result gets null.
		/// </summary>
		void launch(string location, string args, string envVariable, bool keepProcessPointer, Action<AppServer> result)
		{
			int counter = environment_counter++;
			string environment = counter.ToString();

			Process processPtr = null;

			Action<AppServer, string> launched = null;
			launched = (app, env) =>
			{
				if (string.Equals(env, environment))
				{
					eventOnConnected -= launched;
					if (app != null)
					{
						if (keepProcessPointer)
							appProcesses.Add(app, processPtr);
					}
					result(app);
				}
			};
			eventOnConnected += launched;

			try
			{
				Environment.SetEnvironmentVariable("EVVIREL_CLIENT", environment, EnvironmentVariableTarget.Process);

				// Clears the variable used by an earlier launch, so that its arguments are not
				// seen by a child launched without one.
				if (string.IsNullOrEmpty(envVariable) && !string.IsNullOrEmpty(lastEnvVariable))
				{
					Environment.SetEnvironmentVariable(lastEnvVariable, string.Empty, EnvironmentVariableTarget.Process);
					lastEnvVariable = null;
				}

				if (string.IsNullOrEmpty(args))
				{
					processPtr = Process.Start(location);
				}
				else
				{
					// With envVariable set, the arguments go through that variable and the command
					// line stays empty.
					if (!string.IsNullOrEmpty(envVariable))
					{
						Environment.SetEnvironmentVariable(envVariable, args, EnvironmentVariableTarget.Process);
						lastEnvVariable = envVariable;
						processPtr = Process.Start(location);
					}
					else
						processPtr = Process.Start(location, args);
				}
			}
			catch (Exception e)
			{
				eventOnConnected -= launched;
				SLog.Error("location = {1}: {0}", e.ToString(), location);
				result(null);
			}
		}

		/// <summary>
		/// These are static, so every instance shares the launch numbering and the pending
		/// handlers.
		/// </summary>
		string lastEnvVariable;
		static int environment_counter = 0;
		static Action<AppServer, string> eventOnConnected;

		public void LaunchServiceGUI(Action<AppServer> result)
		{
			launch(getServiceGUILocation(), null, null, false, result);
		}


		/// <param name="arg">path to file</param>
		public void LaunchEditor(string arg, Action<AppServer> result)
		{
			// Quoted so that a path containing spaces reaches the editor as one argument.
			if (!string.IsNullOrEmpty(arg))
				arg = "\"" + arg + "\"";
			launch(getEditorLocation(), arg, null, false, result);
		}
		
		public void LaunchViewer(ProjectReference projectReference, string viewer_arg, Action<AppServer> result)
		{
			if (projectReference == null)
			{
				launch(getViewerLocation(), null, null, false, result);
				return;
			}
			
			// arguments required for viewer to find db entry.
			string args = "";
			if (!string.IsNullOrEmpty(projectReference.BucketName))
			{
				args = "bucketName=" + projectReference.BucketName;
				if (!string.IsNullOrEmpty(projectReference.FilePath))
				{
					args += " fileToOpenUrl=\"file://" + projectReference.FilePath + "\"";
				}
			}
			else if (!string.IsNullOrEmpty(projectReference.FilePath))
			{
				args = "fileToOpenUrl=\"file://" + projectReference.FilePath + "\"";
			}

			// With neither a bucket nor a path, args becomes " v" for viewer_arg "v", leading
			// space included.
			if (!string.IsNullOrEmpty(viewer_arg))
				args += " " + viewer_arg;

			launch(getViewerLocation(), args, null, false, result);
		}

		public void LaunchCad(string location, string arg, string envVariable, bool keepProcessPointer, Action<AppServer> result)
		{
			// Without a variable, the argument is quoted on the command line; with one, it is
			// stored unquoted in that variable.
			if (string.IsNullOrEmpty(envVariable))
				launch(location, "\"" + arg + "\"", null, keepProcessPointer, result);
			else
				launch(location, arg, envVariable, keepProcessPointer, result);
		}

		public void CloseAppProcess(AppServer app)
		{
			// The entry is removed before the close is tried, so a failed close is only logged.
			// Kill runs when CloseMainWindow returns false.
			if (appProcesses.ContainsKey(app))
			{
				Process ptr = appProcesses[app];
				appProcesses.Remove(app);
				try
				{
					if (!ptr.HasExited)
					{
						if (!ptr.CloseMainWindow())
						{
							ptr.Kill();
						}
					}
				}
				catch (Exception e)
				{
					SLog.Write("CloseAppProcess exception: {0}", e.ToString());
				}
			}
		}

		public void rpcRequestValidateUNC(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			string path = MsgArg.Deserialize(data).asString;

			ralveto.Utils.RequestGetUNCPath(path, (res) =>
			{
				answer(MsgArg.SerializeToBytes(new MsgArg { asString = res }));
			}, false);
		}

		/// <summary>
		/// Converts a project of version 2 (asStrings: bucket, path) to version 4 in place, on a pool
		/// thread; asBool converts the viewer's scene too. Answers MsgArg (result, info).
		/// </summary>
		public void rpcTaskConvert2to4(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
		{
			var arg = MsgArg.Deserialize(data);
			// Expects at least two strings; an empty bucket is passed to Open as null.
			string bucket = arg.asStrings.list[0], path = arg.asStrings.list[1];
			ThreadPool.QueueUserWorkItem((_state) =>
			{
				ResultInfo res;
				try
				{
					// The project is disposed after conversion; a null project answers NotFound
					// with the path, and any exception answers Exception with its message.
					using (var project = ralveto.Project.Open(path, string.IsNullOrEmpty(bucket) ? null : bucket))
						res = project == null ? new ResultInfo(Result.NotFound, path) : amazon.lib.Utils.convertProject2to4(project, true, arg.asBool.val);
				}
				catch (Exception e)
				{
					res = new ResultInfo(Result.Exception, e.Message);
				}
				answer(MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = (int)res.res }, asString = res.info }));
			});
		}

		public void rpcOnEnableConnect(AppCommon from, byte[] data)
		{
			bool enable = MsgArg.Deserialize(data).asBool.val;
			ServiceServer.Singleton.router.enable_connect = enable;
		}

		/// <summary>
		/// The viewer launch is started and its result ignored, and the service then exits with
		/// code -1, both on the main-thread queue.
		/// </summary>
		public void rpcOnExitServiceAndStartViewer(AppCommon from, byte[] data)
		{
			MainThreadActions.Add(() =>
			{
				LaunchViewer(null, null, (app) =>
				{
				});

				(Application.Current as App).OnServerExit(-1);
			});
		}

		/// <summary>
		/// The running scheduler app; it is reset to null when its rpcRequestImportShedule request
		/// completes, so the next activation launches a new one.
		/// </summary>
		AppShareGUIMirrorServer importSheduler;
		bool importShedulerLaunching;
		bool importShedulerActivateGUI;


		public void launchImportSheduler(bool activateGUI)
		{
			if (importSheduler != null)
				return;
			// While a launch is pending, a later call only ORs its activateGUI into
			// importShedulerActivateGUI and does not start a second process.
			if (importShedulerLaunching)
			{
				importShedulerActivateGUI = importShedulerActivateGUI || activateGUI;
				return;
			}

			importShedulerActivateGUI = activateGUI;
			importShedulerLaunching = true;
			LaunchServiceGUI((app) =>
			{
				importShedulerLaunching = false;
				importSheduler = app as AppShareGUIMirrorServer;
				if (importSheduler != null)
				{
					importSheduler.rpc.request("rpcRequestImportShedule", MsgArg.SerializeToBytes(new MsgArg { asBool = new MsgArgBool { val = activateGUI } }),
						(res, _data) =>
					{
						// Any non-OK result is logged; the reference is cleared whatever the
						// result.
						if (res != RPC.Result.OK)
							SLog.Write("ImportSheduler rpc.error: {0}", res);
						importSheduler = null;
					});
				}
				else
				{
					SLog.Write("Error launching ImportSheduler");
				}
			});
		}

		public void rpcActionActivateImportSheduler(AppCommon from, byte[] data)
		{
			// With no scheduler running this starts one; otherwise the action is forwarded to the
			// running app.
			if (importSheduler == null)
				launchImportSheduler(false);
			else
				importSheduler.rpc.action("rpcActionActivateImportSheduler", null, importSheduler, false);
		}

		public void rpcActionActivateImportShedulerGUI(AppCommon from, byte[] data)
		{
			if (importSheduler == null)
				launchImportSheduler(true);
			else
				importSheduler.rpc.action("rpcActionActivateImportShedulerGUI", null, importSheduler, false);
		}


		/// <summary>
		/// Registers as AppType.SHARE_MASTER with version 0.1.
		/// </summary>
		public AppShareMasterServer(RouterServer.Peer peer) : base(peer, new AppConfig {type = AppType.SHARE_MASTER, major_version = 0, minor_version = 1})
		{

		}


		/// <summary>
		/// Each pending launch handler receives every connection and acts only on its own
		/// environment number.
		/// </summary>
		public void OnConnected(AppServer app, string environment)
		{
            if (eventOnConnected != null)
                eventOnConnected(app, environment);
		}


		public override void OnDisconnected(AppServer app)
		{
			base.OnDisconnected(app);
		}

		/// <summary>
		/// Sends the online state first and then every held lock to the app that has just joined.
		/// </summary>
		public void OnReplicated(AppServer to)
		{
			onlineOnReplicated(to);
			lockHostOnReplicated(to);
		}

		/// <summary>
		/// The head of the base queue is the current holder. replicate sends its PeerID, or -1 when
		/// there is none, together with ID and ProjectFolder, to one app or, with a null target, to
		/// all apps.
		/// </summary>
		private class LockHostServer : RPC.LockHost
		{
			public string ID { get; private set; }
			public string ProjectFolder { get; private set; }
			
			public void replicate(AppCommon to, bool onlyActive = false)
			{
				// Only the head is read under the lock; the message is built and sent after the
				// lock is released.
				RPC.LockHost.Item first = null;
				lock (this)
				{
					if (queue.Count > 0)
						first = queue.First.Value;
				}

				int PeerID = -1;
				if (first != null)
					PeerID = first.app.PeerID;
				else if (onlyActive)
					return;

				var msg = new MsgArg()
				{
					asInt = new MsgArgInt { val = PeerID },
					asStrings = new MsgStrings { list = new List<string> { ID, ProjectFolder } },
				};
				var bytes = MsgArg.SerializeToBytes(msg);


				if (to != null)
					ServiceServer.Singleton.appShare.rpc.action("rpcActionLockHost", bytes, to, false);
				else
					ServiceServer.Singleton.appShare.rpc.actionBroadcast("rpcActionLockHost", bytes);
			}
			/// <summary>
			/// For example "LockHostDB+c:\data", which joins the kind of lock with the folder.
			/// </summary>
			public override string id { get { return ID + "+" + ProjectFolder; } }
			/// <summary>
			/// Both hooks broadcast the new holder to every app before logging.
			/// </summary>
			protected override void locked(AppCommon app)
			{
				replicate(null);
				SLog.Write("{0} locket by {1}:{2}", id, app.PeerID, app.config.type);
			}
			protected override void unlocked(AppCommon app)
			{
				replicate(null);
				SLog.Write("{0} unlocket by {1}:{2}", id, app.PeerID, app.config.type);
			}
			public LockHostServer(string id, string projectFolder)
			{
				ID = id;
				ProjectFolder = projectFolder;
			}
		}


		public override void OnInputMsg(AppCommon from, Router.Msg msg)
		{
			base.OnInputMsg(from, msg);
		}


		/// <summary>
		/// Log file collection is passed on to LogHelper.
		/// </summary>
		public override void RequestLogFiles(Action<List<string>> answer)
		{
			ralveto.Utils.LogHelper.RequestLogFiles(answer);
		}
	}
}
