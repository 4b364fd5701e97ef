using DorviLin;
using Xunit;

namespace DorviLin.Tests
{
	/// <summary>
	/// The service follows what the viewer posts (MsgViewer from ViewerMaster): its window and
	/// the project it has open, which the service uses for imports and replays to later apps.
	/// </summary>
	public class AppViewerMirrorServerTests
	{
		static Router.Msg post(MsgViewer msg)
		{
			return new Router.Msg { type = Router.Msg.TYPE_DEFAULT | Router.Msg.TYPE_BROADCAST_BIT, buf = MsgViewer.SerializeToBytes(msg) };
		}

		[Fact]
		public void ViewerWindowAndOpenProjectAreFollowed()
		{
			var router = new RouterServer();
			var viewer = new AppViewerMirrorServer(new RouterServer.Peer(router, 1, 1), new AppConfig { type = AppType.Viewer });

			viewer.OnInputMsg(viewer, post(new MsgViewer { code = MsgViewer.Code.HWND, hwnd = 0x1234 }));
			Assert.Equal(0x1234UL, viewer.hwnd);

			viewer.OnInputMsg(viewer, post(new MsgViewer
			{
				code = MsgViewer.Code.ProjectOpened,
				projectRef = new ProjectRef { bucketName = "bucket-1", filePath = "/work/House.vimproj" },
				projectTitle = "House"
			}));
			Assert.Equal("bucket-1", viewer.projectReference.BucketName);
			Assert.Equal("/work/House.vimproj", viewer.projectReference.FilePath);
			Assert.Equal("House", viewer.projectTitle);

			// An RPC frame is not read as a viewer message.
			viewer.OnInputMsg(viewer, new Router.Msg { type = Router.Msg.TYPE_RPC, buf = MsgViewer.SerializeToBytes(new MsgViewer { code = MsgViewer.Code.ProjectClosed }) });
			Assert.NotNull(viewer.projectReference);

			viewer.OnInputMsg(viewer, post(new MsgViewer { code = MsgViewer.Code.ProjectClosed }));
			Assert.Null(viewer.projectReference);
		}
	}
}
