using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using aux;
using ralveto;
using UnityEngine;
using Xunit;

namespace ui.Tests
{
	/// <summary>The main menu's screenshot, a video track's playback and export.</summary>
	public class ScreenshotsAndTracksTests
	{
		[Fact]
		public void Screenshot_TrackPlaysAlongItsPath_ExportReportsTheEncoderError()
		{
			var setup = new InViewer.Setup { Config = new[] { "AfterLoadingSceneMode=Mode3d" }, SettingsOff = new[] { "ShowNavigationModeOn3D" } };
			InViewer.Run(setup, viewer =>
			{
				string path = ViewerProject.Make();
				// a track as the recorder writes it: the camera at x 0 and, two seconds later, at x 10
				string frames = "{\"cameraStream\":[" + Frame(0, 0) + "," + Frame(2, 10) + "],\"soundFile\":\"walk.aac\"}";
				byte[] sound = { 1, 2, 3, 4 };
				using (Project project = Project.OpenOrCreateFolderStorage(path))
					Assert.True(project.Prj4_AddTrack("Walk", new MemoryStream(Encoding.UTF8.GetBytes(frames)), new MemoryStream(new Texture2D(8, 8).EncodeToPNG()), new MemoryStream(sound)));
				string cachedSound = Path.Combine(Singleton<Platform>.Instance.CachePath, "walk.aac");
				File.WriteAllBytes(cachedSound, new byte[] { 9, 9, 9, 9, 9, 9, 9, 9 }); // an older track's longer sound
				ViewerProject.Open(viewer, path);
				Assert.True(viewer.FramesUntil(() => viewer.Log.Any(l => l.StartsWith("Scene loaded"))));

				var menu = viewer.Find<ui.screens.MainMenu>();
				var screenshot = Parts.Get<ui.common.Area>(menu, "screenShot");
				ViewerProject.Click(screenshot);
				viewer.Frames(10);
				Assert.False(screenshot.Interactable); // until the shot and its flash are done
				viewer.Frames(70);
				Assert.True(screenshot.Interactable);

				ViewerProject.Click(Parts.Get<ui.common.Area>(menu, "videotracks"));
				viewer.Frames(30);
				var tracks = new List<ui.screens.gallery.mvc.GalleryElementModel>();
				Singleton<ui.screens.gallery.mvc.VideoTracksScreen>.Instance.Controller.ForEach(tracks.Add);
				Assert.Equal("Walk", tracks.Single().Title);
				// select mode on and off leaves the tile in normal mode, and on again it is selectable again
				var gallery = Singleton<ui.screens.gallery.mvc.VideoTracksScreen>.Instance;
				var mode = ui.screens.gallery.mvc.GalleryElementModel.VisualStateEnum.InSelecionMode;
				var selectable = ui.screens.gallery.mvc.GalleryElementModel.VisualStateEnum.Selectable;
				Parts.Click(gallery, "selectButton");
				Parts.Click(gallery, "selectButton");
				Assert.Equal(selectable, tracks[0].VisualState & (mode | selectable));
				Parts.Click(gallery, "selectButton");
				Assert.Equal(mode | selectable, tracks[0].VisualState & (mode | selectable));
				Parts.Click(gallery, "selectButton");
				tracks[0].Action(); // what a double click on its tile does
				viewer.Frames(30);
				Assert.Equal(application.logic.ScreensEnum.TRACK_FULLVIEW_SCREEN, Singleton<application.logic.FeaturesController>.Instance.CurrentState);

				Transform camera = UnityHelpers.Camera3d.transform;
				var player = Singleton<ui.screens.gallery.mvc.VideoTrackFullViewScreen>.Instance;
				ViewerProject.Click(Parts.Get<ui.common.Element>(player, "bigPlayButton"));
				viewer.Frames(60);
				Assert.InRange(camera.position.x, 3f, 7f); // half way after one second
				Assert.Equal(sound, File.ReadAllBytes(cachedSound)); // the track's sound replaces the whole cached file
				viewer.Frames(90);
				Assert.Equal(10f, camera.position.x, 3);

				Environment.SetEnvironmentVariable("EVVIREL_DIALOG_PATH", Path.Combine(Application.temporaryCachePath, "walk.mov"));
				try
				{
					ViewerProject.Click(Parts.Get<ui.common.Element>(player, "exportButton"));
					viewer.Frames(120);
				}
				finally
				{
					Environment.SetEnvironmentVariable("EVVIREL_DIALOG_PATH", null);
				}
				Assert.Contains(viewer.Log, l => l.EndsWith("TRACK_FULLVIEW_SCREEN => PROGRESS_SCREEN"));
				Assert.Contains("Initiation AVI error: -1", viewer.Log); // the encoder stand-in refuses
				Assert.Equal(application.logic.ScreensEnum.TRACK_FULLVIEW_SCREEN, Singleton<application.logic.FeaturesController>.Instance.CurrentState);
				Assert.True(viewer.Exceptions.Count == 0, string.Join("\n\n", viewer.Exceptions));
			});
		}

		static string Frame(double time, double x)
		{
			return "{\"timer\":" + time.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ",\"camX\":" + x + ",\"camY\":2,\"camZ\":0,\"upX\":0,\"upY\":1,\"upZ\":0,\"forwardX\":1,\"forwardY\":0,\"forwardZ\":0,\"fov\":60}";
		}
	}
}
