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
	}
}
