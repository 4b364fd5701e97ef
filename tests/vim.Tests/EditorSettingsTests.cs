/*
 * Checks that editor scene settings stored under the lm_settings key survive a write and a read on
 * a new folder-storage project. It initialises the project, writes sketch mode on and watermark
 * off, and reads sketch mode back.
 */
using LitJson;
using ralveto;
using Xunit;

namespace vim.Tests
{
	/// <summary>The visual settings that the viewer's project settings write (VisualTabModelImpl.ApplyChanges).</summary>
	public class EditorSettingsTests
	{
		[Fact]
		public void SettingsWithoutWatermark_AreSavedAndReadBack()
		{
			using (var dir = new TestDir())
			using (var prj = Project.OpenOrCreateFolderStorage(dir.File("house.vimproj")))
			{
				Assert.NotNull(prj.initProjectV4("House"));
				var settings = new JsonData();
				settings["bSketchMode"] = true;
				settings["watermarkEnabled"] = false;
				var data = new JsonData();
				data["lm_settings"] = settings;

				// The update reports success as true. Only bSketchMode is checked on the way back,
				// so watermarkEnabled is written but never asserted.
				Assert.True(prj.Prj4_UpdateEditorSceneSettingsJson(data));

				JsonData back = prj.Prj4_EditorSceneSettingsJson();
				Assert.True((bool)back["lm_settings"]["bSketchMode"]);
			}
		}
	}
}
