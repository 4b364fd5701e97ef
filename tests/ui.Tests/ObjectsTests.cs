using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

namespace ui.Tests
{
	/// <summary>An object found in the layers list by its name is highlighted and its properties show.</summary>
	public class ObjectsTests
	{
		/// <summary>The rows the layers window lists: "layer:" and a layer's title, or an object's name.</summary>
		internal static List<string> Rows(object window)
		{
			// GetFilteredItems is non-public, so it is reached by reflection. A rename breaks this
			// helper at run time, not at compile time.
			var rows = (IEnumerable<object>)window.GetType().GetMethod("GetFilteredItems", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, null);
			// Any row that isn't a CategoryItemWrapper is cast to CategoryLayerWrapper, so an
			// unexpected row type throws here.
			return rows.Select(r => r is CategoryItemWrapper ? ((CategoryItemWrapper)r).Title : "layer:" + ((CategoryLayerWrapper)r).Title).ToList();
		}

		[Fact]
		public void SearchedInTheLayersList_AnObjectIsHighlightedAndItsPropertiesShow()
		{
			InViewer.Run(viewer =>
			{
				Demo.OpenIn3d(viewer);
				Parts.Click(viewer.Find<ui.screens.MainMenu>(), "objects");
				viewer.Frames(30);
				var window = layers.LayersWindow.Instance;
				Assert.Equal(new[] { "layer:Doors", "layer:Walls" }, Rows(window));

				var search = Parts.Get<SimpleFilterViewImpl>(window, "objectsFilterView").TextField;
				search.focus();
				viewer.Type("Door");
				// A search lists each matching object under its layer's row. Walls, with no match,
				// drops out.
				Assert.Equal(new[] { "layer:Doors", "Back Door", "Front Door" }, Rows(window));
				viewer.Type("z");
				// "Doorz" matches nothing, so the layer rows go too.
				Assert.Empty(Rows(window));
				viewer.Press(UnityEngine.KeyCode.Backspace);
				// Backspace brings the text back to "Door", and with it the same three rows.
				Assert.Equal(3, Rows(window).Count);

				var rows = (IEnumerable<object>)window.GetType().GetMethod("GetFilteredItems", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, null);
				var frontDoor = rows.OfType<CategoryItemWrapper>().Single(r => r.Title == "Front Door");
				Parts.Click(frontDoor.GetItem(), "infoButton");
				viewer.Frames(5);

				var tip = ToolTip.Instance;
				Assert.True(tip.IsActive);
				Assert.Same(frontDoor.ObjectLink, tip.SceneObject);
				Assert.True(tip.Properties.EntriesCount() > 0);
				Assert.Equal("Single Door", ObjectDescriptionHelper.GetDescriptionKeyValue(frontDoor.ObjectLink, "Family"));
				// Exactly one non-multiselect object is highlighted, matched to the clicked row by
				// collider definition.
				Assert.Same(frontDoor.ObjectLink.GetColliderDef(), ObjectHighlighter.Instance.GetCurrentHightedNonMultiselectObjects().Single().obj.GetColliderDef());
			});
		}
	}
}
