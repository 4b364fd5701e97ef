using System.Collections;
using System.Linq;
using application.logic;
using UnityEngine;
using Xunit;

namespace ui.Tests
{
	/// <summary>The ruler and its modes, the section plane and the section box.</summary>
	public class MeasuringAndSectionsTests
	{
		[Fact]
		public void Ruler_FromTheMainToolbar_SwitchesItsModes()
		{
			InViewer.Run(viewer =>
			{
				Demo.OpenIn3d(viewer);
				Parts.Click(viewer.Find<ui.screens.MainToolbar>(), "rullerMode");
				viewer.Frames(5);
				Assert.Equal(ScreensEnum.RULER_SCREEN, FeaturesController.Instance.CurrentState);

				var ruler = viewer.Find<Ruler>();
				var modes = new object[] { "snapButton", Ruler.Mode.FREE, "ortogonalButton", Ruler.Mode.NORMALS, "twoObjButton", Ruler.Mode.TWO_OBJ, "snapButton", Ruler.Mode.FREE };
				for (int i = 0; i < modes.Length; i += 2)
				{
					Parts.Click(ruler, (string)modes[i]);
					viewer.Frames(5);
					Assert.Equal((Ruler.Mode)modes[i + 1], ruler.currentMode);
				}
				// the free mode places its two endpoints in front of the camera
				var data = Parts.Get<RulerSharedData>(ruler, "data");
				Assert.NotNull(data.point1);
				Assert.NotNull(data.point2);
				Assert.Empty(viewer.Exceptions.Where(e => e.Contains("Ruler")));
			});
		}

		[Fact]
		public void SectionCut_OpensFromTheMainToolbar_AndASectionBoxHasSixFaces()
		{
			InViewer.Run(viewer =>
			{
				Demo.OpenIn3d(viewer);
				Parts.Click(viewer.Find<ui.screens.MainToolbar>(), "sectionCut");
				viewer.Frames(5);
				var cut = viewer.Find<SectionCut>();
				Assert.True(cut.IsActive());

				// the plane is placed ahead of the camera; after the camera moves, New places it again
				var plane = Parts.Get<Transform>(cut, "cutTransform");
				Vector3 before = plane.position;
				viewer.Press(KeyCode.W, 30);
				Parts.Click(cut, "newButton");
				viewer.Frames(5);
				Assert.NotEqual(before, plane.position);

				// a box of 6 x 3 x 4 (as a viewpoint or an issue gives it)
				var box = viewer.Find<SectionCube>();
				box.SetSectionCube(Vector3.forward, 2, 2, Vector3.up, 1.5f, 1.5f, Vector3.right, 3, 3);
				viewer.Frames(5);
				Assert.Equal(6, Parts.Get<IList>(box, "cubePlanes").Count);
				Assert.Equal(new Vector3(6, 3, 4), Parts.Get<Transform>(box, "cubeTransform").localScale);
				Assert.True(SceneBuilder2.Instance.IsClippingCube);

				FeaturesController.Instance.RevertState();
				viewer.Frames(5);
				Assert.False(cut.IsActive());
			});
		}
	}
}
