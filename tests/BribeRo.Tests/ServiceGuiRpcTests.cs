using System;
using System.IO;
using System.Reflection;
using amazon.lib;
using DorviLin;
using vim;
using Xunit;
using LocalPrograms = DorviLin.Tests.LocalPrograms;
using Program = DorviLin.Tests.LocalPrograms.Program;

namespace BribeRo.Tests
{
	/// <summary>
	/// The service GUI's requests to the service and the service's to it, each program in its own
	/// domain (LocalPrograms) with only the pipes swapped.
	/// </summary>
	public class ServiceGuiRpcTests
	{
		// what App.OnStartup does, its windows aside
		static void startGui()
		{
			HostApp.set(HostApp.Runtime.PC, HostApp.Id.BribeRo, false);
			Web.CheckConnectStart(true);
			var gui = new AppShareGUIMaster(new AppConfig { type = AppType.ShareGUI, major_version = 0, minor_version = 1 });
			ServiceClient.Singleton.Init(gui, AppShareGUIMaster.NewAppMirror);
			ServiceClient.Singleton.Begin(30, false);
		}

		static AppShareGUIMaster gui()
		{
			return (AppShareGUIMaster)ServiceClient.Singleton.appMaster;
		}

		// what the viewer's Platform does when it runs beside the service
		static void startViewer()
		{
			HostApp.set(HostApp.Runtime.Windows, HostApp.Id.EVVIREL_CLOUD_VIEWER_APP, false);
			Web.CheckConnectStart(true);
			ViewerMaster.OnAwake();
		}

		static string newMarker(string title)
		{
			var m = new Marker("user@example.com", null, null);
			m.Title = title;
			Marker.api.Add(m);
			return m.GUID.ToString();
		}

		static bool hasMarker(string key)
		{
			return Marker.api.getCache().Get(new Guid((string)Program.Noted(key))) != null;
		}

		// the steps of the clashes request (rpcRequestExportClashes) after its windows
		static void step(string name, params object[] args)
		{
			typeof(AppShareGUIMaster).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(gui(), args);
		}

		[Fact]
		public void GuiFollowsTheServiceSessionAndProxy()
		{
			using (var programs = new LocalPrograms())
			{
				programs.Service.Run(LocalPrograms.RestoredSession);
				var gui = programs.Start(startGui);
				Assert.True(gui.Until(() => UserInfo.IsLogin));
				Assert.Equal("user@example.com", gui.Get(() => UserInfo.CurrentUserEMail));
				Assert.Equal("proxy.example.com", gui.Get(() => Web.ProxySettings.host));
			}
		}

		[Fact]
		public void LogInIsMadeByTheService()
		{
			using (var programs = new LocalPrograms())
			{
				var gui = programs.Start(startGui);
				// the service is offline, so it refuses at once
				gui.Run(() => ServiceGuiRpcTests.gui().usr.RequestLogin("user@example.com", "secret", null, true, (region, res) => Program.Note("login", res.res.ToString())));
				Assert.True(gui.Until(() => Program.Noted("login") != null));
				Assert.Equal(Result.Forbidden.ToString(), gui.Get(() => Program.Noted("login")));
			}
		}
	
		[Fact]
		public void ClashesGoThroughTheViewerThatHoldsTheProject()
		{
			using (var programs = new LocalPrograms())
			{
				var viewer = programs.Start(startViewer);
				var gui = programs.Start(startGui);
				// the viewer has the project open and holds it, with an issue it has not written yet
				viewer.Run(() =>
				{
					var dir = Path.Combine(Path.GetTempPath(), "BribeRo.Tests." + Guid.NewGuid().ToString("N"));
					Directory.CreateDirectory(dir);
					Program.Note("dir", dir);
					MarkerAPI.Cache.FolderStorage.folder_path = dir;
					var project = ralveto.Project.OpenOrCreateFolderStorage(Path.Combine(dir, "House.vimproj"));
					project.initProjectV4("House");
					ViewerMaster.instance.DoMarkersApi_OpenProject(project.GetProjectReference(), project, true, true, false);
					Program.Note("viewer issue", newMarker("Viewer's issue"));
					Program.Note("locked", ViewerMaster.instance.LoadedProjectLock(project, false));
				});
				Assert.True((bool)viewer.Get(() => Program.Noted("locked")));
				gui.Put("dir", viewer.Get(() => Program.Noted("dir")));
				gui.Put("viewer issue", viewer.Get(() => Program.Noted("viewer issue")));
				try
				{
					// the GUI loads the issues from the viewer, which writes them first
					gui.Run(() =>
					{
						// the programs share the working folder
						MarkerAPI.Cache.FolderStorage.folder_path = (string)Program.Noted("dir");
						var project = ralveto.Project.Open(Path.Combine((string)Program.Noted("dir"), "House.vimproj"));
						Program.Note("project", project);
						step("loadMarkers", project, (Action<RPC.Result, ResultInfo, ralveto.ProgressAsyncInterface>)((res, info, prs) => Program.Note("loaded", res + " " + info)));
					});
					Assert.True(gui.Until(() => Program.Noted("loaded") != null));
					Assert.Equal(RPC.Result.OK + " " + ResultInfo.Ok, gui.Get(() => Program.Noted("loaded")));
					Assert.True((bool)gui.Get(() => hasMarker("viewer issue")));

					// then the GUI's new issue goes to the viewer
					gui.Run(() =>
					{
						Program.Note("clash", newMarker("Clash 1"));
						step("saveMarkers", null, Program.Noted("project"), null, (Action<RPC.Result, ResultInfo, int>)((res, info, peer) => Program.Note("saved", res + " " + info)));
					});
					Assert.True(gui.Until(() => Program.Noted("saved") != null));
					Assert.Equal(RPC.Result.OK + " " + ResultInfo.Ok, gui.Get(() => Program.Noted("saved")));
					viewer.Put("clash", gui.Get(() => Program.Noted("clash")));
					Assert.True(viewer.Until(() => hasMarker("clash")));
				}
				finally
				{
					gui.Run(() => ((ralveto.Project)Program.Noted("project")).Dispose());
					viewer.Run(() => { Marker.api.CloseProject(); ViewerMaster.instance.LoadedProjectUnLock(); });
				}
			}
		}
	}
}
