using System;
using System.Linq;
using Xunit;

namespace ui.Tests
{
	/// <summary>The first scene as the viewer's start builds it, run in the test process.</summary>
	public class FirstSceneTests
	{
		/// <summary>
		/// What a blank scene can't give (README): the cloud's intermediate certificates are not shipped.
		/// </summary>
		static readonly string[] knownGaps = { "_intermediate" };

		[Fact]
		public void PlainStart_RunsFramesWithoutException()
		{
			InViewer.Run(viewer =>
			{
				viewer.Frames(300);

				Assert.Contains(viewer.Log, l => l.Contains("INITIALIZATiON => PROJECTS_GALLERY_SCREEN"));
				Assert.False(aux.Singleton<IssueTrackerScreen>.Instance.Visible); // until a project's scene screen opens it
				string[] thrown = viewer.Exceptions.Where(e => !knownGaps.Any(e.Contains)).ToArray();
				Assert.True(thrown.Length == 0, string.Join("\n\n", thrown));
			});
		}
	}
}
