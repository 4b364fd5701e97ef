/*
 * Each test opens the demo project in 3D and then works the viewer through its toolbars, clicking
 * with Parts and running frames in between. The first test checks the layer, room and level lists
 * and toggles a layer's visibility. The second checks that asking for one layer's items while
 * another layer is still loading lists only the second layer's objects. The third adds a
 * viewpoint, goes to it, makes it home and deletes a second viewpoint, comparing camera positions
 * within 0.01.
 */
using System.Collections;
using System.Linq;
using application.logic;
using UnityEngine;
using Xunit;

namespace ui.Tests
{
	/// <summary>Layers, rooms, levels on the map, viewpoints.</summary>
	public class LayersRoomsViewpointsTests
	{
		[Fact]
		public void LayersRoomsLevels_AreListed_AndALayerHidesAndShows()
		{
			InViewer.Run(viewer =>
			{
				Demo.OpenIn3d(viewer);
				var menu = viewer.Find<ui.screens.MainMenu>();
				Parts.Click(menu, "objects");
				viewer.Frames(30);
				Assert.Equal(new[] { "layer:Doors", "layer:Walls" }, ObjectsTests.Rows(layers.LayersWindow.Instance));
				LayersTable.LayerState walls = LayersTable.Instance.layersStates.Single(l => l.Title == "Walls");
				Assert.True(walls.Visible);
				// No frames run between these clicks and the asserts, so each visibility click
				// takes effect within the click itself; two clicks bring the layer back to
				// visible.
				walls.View.visibilityButton.FireOnClick();
				Assert.False(walls.Visible);
				walls.View.visibilityButton.FireOnClick();
				Assert.True(walls.Visible);

				Parts.Click(menu, "rooms");
				viewer.Frames(30);
				Assert.Equal(new[] { "Room 101" }, ObjectsTests.Rows(layers.RoomsWindow.Instance));

				Parts.Click(viewer.Find<ui.screens.MainToolbar>(), "mapMode");
				viewer.Frames(30);
				Assert.Equal(ScreensEnum.MAP_SCREEN, FeaturesController.Instance.CurrentState);
				var levels = Parts.Get<IList>(Parts.Get<iGUILevelsList>(viewer.Find<iGUIMinimap>(), "levelsScroll"), "levels");
				// The level names are sorted before comparing, so the order of the list rows does
				// not matter.
				Assert.Equal(new[] { "Level 1", "Level 2" }, levels.Cast<LevelElement>().Select(l => l.level.name).OrderBy(n => n));
				// the windows' loading animations among them, nothing threw but the certificates' absence at start (README)
				string[] thrown = viewer.Exceptions.Where(e => !e.Contains("_intermediate")).ToArray();
				Assert.True(thrown.Length == 0, string.Join("\n\n", thrown));
			});
		}

		[Fact]
		public void LayerItems_ALayerPickedWhileAnotherLoads_ListOnlyItsObjects()
		{
			InViewer.Run(viewer =>
			{
				Demo.OpenIn3d(viewer);
				Parts.Click(viewer.Find<ui.screens.MainMenu>(), "objects");
				viewer.Frames(30);
				// the walls' list still loads when the doors' is asked for
				LayersTable.Instance.layersStates.Single(l => l.Title == "Walls").View.titleButton.FireOnClick();
				LayersTable.Instance.layersStates.Single(l => l.Title == "Doors").View.titleButton.FireOnClick();
				viewer.Frames(30);
				var items = Parts.Get<IList>(layers.LayerItemsWindow.Instance, "layerItems").Cast<CategoryItemWrapper>();
				Assert.Equal(new[] { "Back Door", "Front Door" }, items.Select(i => i.Title).OrderBy(t => t));
			});
		}

		[Fact]
		public void Viewpoint_AddedGoneToMadeHomeAndDeleted()
		{
			InViewer.Run(viewer =>
			{
				Demo.OpenIn3d(viewer);
				var toolbar = viewer.Find<ui.screens.MainToolbar>();
				Transform camera = GameObject.Find("MainCamera").transform;
				Parts.Click(toolbar, "viewPoints");
				viewer.Frames(10);
				var panel = ui.panel.ViewPointsPanel.Instance;
				var viewPoints = Parts.Get<IDictionary>(panel, "viewPoints");

				// The camera position is stored before the viewpoint is added, so it is the
				// position the viewpoint records.
				Vector3 saved = camera.position;
				Parts.Click(panel, "addViewPoint");
				viewer.Frames(10);
				Assert.Equal(1, viewPoints.Count);
				viewer.Press(KeyCode.Return); // the new viewpoint's name, in edit, is taken

				// going to it brings the camera back
				viewer.Press(KeyCode.W, 30);
				Assert.NotEqual(saved, camera.position);
				Parts.Click(panel.FocusedViewPoint.View, "actionButton");
				// FramesUntil allows up to 600 frames for the camera to come back within 0.01 of
				// the stored position.
				Assert.True(viewer.FramesUntil(() => (camera.position - saved).magnitude < 0.01f), "gone to");

				// made home, the toolbar's home goes to it
				Parts.Click(panel, "makeHomeViewPoint");
				Assert.Same(panel.FocusedViewPoint, panel.HomeViewPoint);
				viewer.Press(KeyCode.S, 30);
				Parts.Click(toolbar, "home");
				Assert.True(viewer.FramesUntil(() => (camera.position - saved).magnitude < 0.01f), "home");

				// another one deleted, after the user confirms (the home viewpoint stays)
				Parts.Click(toolbar, "viewPoints");
				viewer.Frames(5);
				Parts.Click(panel, "addViewPoint");
				viewer.Frames(10);
				Assert.Equal(2, viewPoints.Count);
				Parts.Click(panel, "deleteViewPoint");
				var deleting = Parts.Get<ui.panel.ViewPointsDeleteView>(panel, "deleteModeToolbar");
				Parts.Click(deleting, "pickAll");
				Parts.Click(deleting, "delete");
				// Delete does not remove anything yet; it opens the message box state, and only OK
				// removes the picked viewpoints.
				Assert.Equal(ScreensEnum.MEASSAGE_BOX, FeaturesController.Instance.CurrentState);
				Parts.Click(MessageBoxWindow.Instance, "okButton");
				Assert.True(viewer.FramesUntil(() => viewPoints.Count == 1, 120));
				// Pick all chose both viewpoints, yet only the home viewpoint remains.
				Assert.Same(panel.HomeViewPoint, viewPoints.Values.Cast<object>().Single());
			});
		}
	}
}
