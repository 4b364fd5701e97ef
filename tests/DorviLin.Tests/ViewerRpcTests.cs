using System.IO;
using amazon.lib;
using Xunit;
using Program = DorviLin.Tests.LocalPrograms.Program;

namespace DorviLin.Tests
{
	/// <summary>
	/// The viewer's requests to the service and the service's answers, each program in its own domain
	/// (LocalPrograms) with only the pipes swapped.
	/// </summary>
	public class ViewerRpcTests
	{
		// what the viewer's Platform does when it runs beside the service
		static void startViewer()
		{
			vim.HostApp.set(vim.HostApp.Runtime.Windows, vim.HostApp.Id.EVVIREL_CLOUD_VIEWER_APP, false);
			Web.CheckConnectStart(true);
			ViewerMaster.OnAwake();
		}

		// a CAD host's add-in (outside code) connects with the library's own client
		static void startTekla()
		{
			ServiceClient.Singleton.Init(new AppMasterClient(new AppConfig { type = AppType.Tekla, custom_id = "Tekla" }));
			ServiceClient.Singleton.Begin(30, false);
		}

		[Fact]
		public void CadHostsOfEveryTypeReachTheCadRequests()
		{
			using (var programs = new LocalPrograms())
			{
				var viewer = programs.Start(startViewer);
				var tekla = programs.Start(startTekla);
				tekla.Run(() =>
				{
					var master = ServiceClient.Singleton.appMaster;
					var arg = new MsgArg { asUInt64 = new MsgArgUInt64 { val = 0 }, asBool = new MsgArgBool { val = false } };
					master.rpc.request(master.appShare, "rpcRequestExport", MsgArg.SerializeToBytes(arg), (res, data) => Program.Note("export", res.ToString()));
				});
				Assert.True(tekla.Until(() => Program.Noted("export") != null));
				// the service's CAD request answers (with no GUI to launch here, with nothing)
				Assert.Equal(RPC.Result.OK.ToString(), tekla.Get(() => Program.Noted("export")));
				// and the viewer sends its issues to it as to a CAD host
				Assert.True(viewer.Until(() => ServiceClient.Singleton.apps.Exists(app => app is AppCadMirror)));
			}
		}

		/// <summary>The service GUI's side of the edit request: it reads the project as AppShareGUIMaster.rpcTaskEdit (BribeRo) does.</summary>
		public class GuiEdit : AppMasterClient
		{
			public GuiEdit() : base(new AppConfig { type = AppType.ShareGUI }) { }

			public void rpcTaskEdit(AppCommon from, byte[] data, System.Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
			{
				var list = MsgStrings.Deserialize(MsgArg.Deserialize(data).asBinary).list;
				answer(MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = (int)Result.OK }, asString = list[0] + "|" + list[1] }));
			}
		}

		[Fact]
		public void EditRequestReachesTheGuiAsTheOpenProject()
		{
			using (var programs = new LocalPrograms())
			{
				programs.Service.Install("Service", "LocationGUI");
				var viewer = programs.Start(startViewer);
				viewer.Run(() =>
				{
					var dir = Path.Combine(Path.GetTempPath(), "DorviLin.Tests." + System.Guid.NewGuid().ToString("N"));
					Program.Note("dir", dir);
					vim.MarkerAPI.Cache.FolderStorage.folder_path = dir;
					var reference = new ralveto.ProjectReference("bucket-1", Path.Combine(dir, "House.vimproj"));
					Program.Note("project", reference.BucketName + "|" + reference.FilePath);
					ViewerMaster.instance.DoMarkersApi_OpenProject(reference, null, false, true, false);
					ViewerMaster.instance.LaunchEditorForApplyChanges(res => Program.Note("edit", res.ToString()), new RPC.ProgressAsync());
				});
				// the service launches the GUI for it
				programs.Launched(() =>
				{
					ServiceClient.Singleton.Init(new GuiEdit());
					ServiceClient.Singleton.Begin(30, false);
				});
				try
				{
					Assert.True(viewer.Until(() => Program.Noted("edit") != null));
					Assert.Equal(new ResultInfo(Result.OK, (string)viewer.Get(() => Program.Noted("project"))).ToString(), viewer.Get(() => Program.Noted("edit")));
				}
				finally
				{
					viewer.Run(() => vim.Marker.api.CloseProject());
					Directory.Delete((string)viewer.Get(() => Program.Noted("dir")), true);
				}
			}
		}

		/// <summary>The service GUI's side of an import's export: the user cancels it.</summary>
		public class GuiExport : AppMasterClient
		{
			public GuiExport() : base(new AppConfig { type = AppType.ShareGUI }) { }

			public void rpcRequestExport(AppCommon from, byte[] data, System.Action<byte[]> answer)
			{
				answer(MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = (int)Result.Cancel } }));
			}
		}

		[Fact]
		public void ImportIsAnsweredWithTheGuiExportResult()
		{
			using (var programs = new LocalPrograms())
			{
				programs.Service.Install(@"CADs\ImportFBX", "Location");
				programs.Service.Install("Service", "LocationGUI");
				var viewer = programs.Start(startViewer);
				viewer.Run(() =>
				{
					var master = ServiceClient.Singleton.appMaster;
					master.PostBroadcast(MsgViewer.SerializeToBytes(new MsgViewer { code = MsgViewer.Code.ProjectOpened, projectRef = new ProjectRef { bucketName = "bucket-1", filePath = "/work/House.vimproj" } }), 0);
					master.rpc.request(master.appShare, "rpcRequestImport", MsgArg.SerializeToBytes(new MsgArg { asString = "House.fbx" }), (res, data) => Program.Note("import", MsgArg.Deserialize(data).asInt.val));
				});
				// the importer opens the file, then the service hands the export to the GUI
				programs.Launched(() =>
				{
					ServiceClient.Singleton.Init(new AppMasterClient(new AppConfig { type = AppType.ImportFBX }));
					ServiceClient.Singleton.Begin(30, false);
				}).Run(() => ServiceClient.Singleton.appMaster.PostBroadcast(vim.SMarkerApi.SerializeToBytes(new vim.SMarkerApi { code = vim.SMarkerApi.Code.OnDocumentOpened, file_name = "House.fbx" }), 0));
				programs.Launched(() =>
				{
					ServiceClient.Singleton.Init(new GuiExport());
					ServiceClient.Singleton.Begin(30, false);
				});
				// the viewer learns that the export was cancelled
				Assert.True(viewer.Until(() => Program.Noted("import") != null));
				Assert.Equal((int)Result.Cancel, viewer.Get(() => Program.Noted("import")));
			}
		}

		[Fact]
		public void SharedLocationPathIsCheckedByTheService()
		{
			using (var programs = new LocalPrograms())
			{
				var viewer = programs.Start(startViewer);
				viewer.Run(() => ViewerMaster.instance.ValidateUNC("shared/../projects", unc => Program.Note("unc", unc)));
				Assert.True(viewer.Until(() => Program.Noted("unc") != null));
				Assert.Equal(Path.GetFullPath("projects"), viewer.Get(() => Program.Noted("unc")));
			}
		}

		[Fact]
		public void ServiceConvertsAVersion2ProjectInPlace()
		{
			using (var programs = new LocalPrograms())
			{
				programs.Service.Run(LocalPrograms.RestoredSession);
				var viewer = programs.Start(startViewer);
				viewer.Run(() =>
				{
					var dir = Path.Combine(Path.GetTempPath(), "DorviLin.Tests." + System.Guid.NewGuid().ToString("N"));
					Directory.CreateDirectory(dir);
					Program.Note("dir", dir);
					var path = Path.Combine(dir, "House.vimproj");
					using (var zip = ralveto.Project.CreateZIP(path))
					{
						zip.ReplaceFileInZIP("notes/a.txt", new MemoryStream(new byte[] { 1 }));
						zip.FlushAndSave();
					}
					var project = ralveto.Project.Open(path);
					Program.Note("project", project);
					RevisionControl.RequestConvertProject2to4(project, true, false, res => Program.Note("converted", res.ToString()), null, false);
				});
				Assert.True(viewer.Until(() => Program.Noted("converted") != null));
				try
				{
					Assert.Equal(ResultInfo.Ok.ToString(), viewer.Get(() => Program.Noted("converted")));
					// the viewer's project reopens as the version 4 folder the service made
					Assert.Equal("v4.00", viewer.Get(() => ((ralveto.Project)Program.Noted("project")).Params.version));
				}
				finally
				{
					Directory.Delete((string)viewer.Get(() => Program.Noted("dir")), true);
				}
			}
		}
	}
}
