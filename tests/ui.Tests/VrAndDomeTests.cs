using System.IO;
using System.Linq;
using System.Net.Sockets;
using Xunit;

namespace ui.Tests
{
	/// <summary>
	/// VR and the dome, switched on by the command line (read from
	/// Environment.GetCommandLineArgs), so the viewer runs as its own program.
	/// </summary>
	public class VrAndDomeTests
	{
		[Fact]
		public void WithoutHeadset_VrViewerStaysUsable_DomeTakesOscMessages()
		{
			string project = Path.Combine(Viewer.NewFolder(), "project");
			ViewerStart.DemoProject.Make(project);
			var expected = new[] { "Scene loaded", "IglooCameraControl - Igloo Camera FOV set to: Wide", "/unity/sleep 1" };

			var run = Viewer.Run(project, new[] { "-force-htcvive", "-igloo", "afterLoadingSceneMode=Mode3d" }, expected, step =>
			{
				using (var osc = new UdpClient())
				{
					if (step == 0)
					{
						// a malformed packet is dropped, the messages after it still work
						byte[] cut = new OscMessage("/camera/wideFOV", 1f).ToBytes();
						osc.Send(cut, cut.Length - 2, "127.0.0.1", 9007);
						byte[] wide = new OscMessage("/camera/wideFOV", 1f).ToBytes();
						osc.Send(wide, wide.Length, "127.0.0.1", 9007);
					}
					else
					{
						byte[] sleep = new OscMessage("/unity/sleep", 1f).ToBytes();
						osc.Send(sleep, sleep.Length, "127.0.0.1", 9007);
					}
				}
			}, "ShowNavigationModeOn3D");

			Assert.Contains(run.Lines, l => l.Contains("TryRestoreVR")); // no headset: the VR device is asked for and not there
			Assert.Contains(run.Lines, l => l.Contains("iglooModeIsActive"));
			Assert.Contains(run.Lines, l => l.Contains("OscIn dropped a malformed packet"));
			Assert.Contains(run.Lines, l => l.Contains(expected.Last()));
			Assert.DoesNotContain(run.Lines, l => l.TrimStart().StartsWith("at ") && new[] { "VR", "Vive", "Igloo", "Osc" }.Any(l.Contains));
			Assert.True(run.StillRunning);
		}
	}
}
