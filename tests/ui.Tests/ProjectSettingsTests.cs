using System.Linq;
using Xunit;

namespace ui.Tests
{
	/// <summary>
	/// The top toolbar's project menus are wired; the
	/// standalone build (IsBinaryConsolidated, no signed-in user) offers no project settings, so Apply is followed through
	/// the code (its write of the settings is tested in vim.Tests EditorSettingsTests).
	/// </summary>
	public class ProjectSettingsTests
	{
		[Fact]
		public void ProjectMenus_AreWired_TheStandaloneBuildOffersNoProjectSettings()
		{
			InViewer.Run(viewer =>
			{
				ViewerProject.Open(viewer, ViewerProject.Make());
				var toolbar = viewer.Find<SuperTopToolbar>();
				var editMenu = Parts.Get<EditProjectMenuController>(toolbar, "editProjectMenuController");
				var projectMenu = Parts.Get<ProjectMenuController>(toolbar, "projectMenuController");

				Assert.False(Parts.Get<ui.common.ExpandableComboBox>(editMenu, "editMenuComboBox").ToggleButon.enabled);
				Assert.False(Parts.Get<ui.common.ExpandableComboBox>(projectMenu, "projectMenuComboBox").ToggleButon.enabled);
				Assert.False(Parts.Get<ui.common.Element>(editMenu, "visualsElement").Interactable);
				Assert.False(Parts.Get<ui.common.Element>(editMenu, "projectOptimizationElement").Interactable);

				// Start ran to its end: the menus' entries answer (here the projects list, which the standalone build keeps)
				Parts.Get<ui.common.Element>(projectMenu, "projectsElement").FireOnClick();
				Assert.True(viewer.FramesUntil(() => viewer.Log.Any(l => l.EndsWith("SCENE_SCREEN => PROJECTS_GALLERY_SCREEN"))));
				Assert.DoesNotContain(viewer.Exceptions, e => e.Contains("MenuController") || e.Contains("SuperTopToolbar"));
			});
		}
	}
}
