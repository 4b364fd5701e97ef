using System;
using Xunit;

namespace ui.Tests
{
	/// <summary>The first scene as the viewer's start builds it, run in the test process.</summary>
	public class FirstSceneTests
	{
		[Fact]
		public void PlainStart_RunsFramesWithoutException()
		{
			InViewer.Run(viewer =>
			{
				viewer.Frames(300);

				Assert.Contains(viewer.Log, l => l.Contains("INITIALIZATiON => PROJECTS_GALLERY_SCREEN"));
				Assert.True(viewer.Exceptions.Count == 0, string.Join("\n\n", viewer.Exceptions));
			});
		}
	}
}
