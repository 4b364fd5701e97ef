using aux;
using Xunit;

namespace ui.Tests
{
	/// <summary>
	/// The notification view with a notification that
	/// the code builds (NotificationBuilder; the cloud notifier, which sends them, is not here).
	/// </summary>
	public class NotificationsTests
	{
		[Fact]
		public void ViewpointNotification_IsShown_AndItsLinkOpensTheViewpoints()
		{
			InViewer.Run(viewer =>
			{
				ViewerProject.Open(viewer, ViewerProject.Make());
				var shown = Singleton<notifications.NotificationViewer>.Instance;

				NotificationModel notice = Singleton<NotificationBuilder>.Instance.BuildNewViewPointNotification("Lobby");
				shown.AddNotification(notice);
				viewer.Frames(5);
				Assert.Equal(1, shown.ItemCount);
				Assert.Equal(string.Format(UserText.ViewPointSaved, "Lobby"), Parts.Get<ui.text.TextControl>(notice.Source, "textLabel").Value);

				Parts.Get<ui.common.Element>(notice.Source, "goToViewpoint").FireOnClick();
				viewer.Frames(5);
				Assert.Equal(0, shown.ItemCount);
				Assert.Same(Singleton<ui.panel.ViewPointsPanel>.Instance, Singleton<ui.screens.RightPanel>.Instance.Child);
				Assert.True(viewer.Exceptions.Count == 0, string.Join("\n\n", viewer.Exceptions));
			});
		}
	}
}
