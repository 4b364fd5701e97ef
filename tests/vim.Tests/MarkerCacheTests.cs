using System.Collections.Generic;
using ralveto;
using Xunit;

namespace vim.Tests
{
	/// <summary>
	/// This collection shares Marker.api state with BcfTests, so the two never run in parallel.
	/// </summary>
	[Collection("Marker.api")]
	public class MarkerCacheTests
	{
		[Fact]
		public void MarkersAndCommentsSurviveReopeningTheCache()
		{
			using (var dir = new TestDir())
			{
				MarkerAPI.Cache.FolderStorage.folder_path = dir.Path;
				var reference = new ProjectReference(null, dir.File("site.vimproj"));
				var api = Marker.api;

				Assert.True(api.OpenProject(reference, null, false, true, false).IsOk);
				var m = new Marker("ann@example.com", null, null);
				m.Title = "Missing railing";
				api.Add(m);
				api.AddComments(m, new List<Marker.Comment> { new Marker.TextComment("ann@example.com", "stairs, level 2") });
				api.AddTags(new List<string> { "safety" });
				m.Title = "Missing handrail";
				// Changing the title adds a diff comment holding the old and new titles. It is
				// read back as the second comment.
				api.Change(m, true);
				Assert.True(api.getCache().Changed);
				// The cache is written before closing, so the reopened project reads it from disk.
				api.FlushCache(null, true);
				api.CloseProject();
				// Closing unloads every marker.
				Assert.Null(api.GetLoaded(m.GUID));

				Assert.True(api.OpenProject(reference, null, false, true, false).IsOk);
				var back = api.GetLoaded(m.GUID);
				Assert.NotNull(back);
				Assert.Equal("Missing handrail", back.Title);
				Assert.Equal(2, back.Comments.Count);
				Assert.Equal("stairs, level 2", ((Marker.TextComment)back.Comments[0]).Text);
				var diff = (Marker.DiffComment)back.Comments[1];
				Assert.Equal("Missing railing", diff.Prev.Title);
				Assert.Equal("Missing handrail", diff.New.Title);
				List<string> tags;
				api.GetTags(out tags);
				Assert.Contains("safety", tags);
				api.CloseProject();
			}
		}

		[Fact]
		public void ReadOnlyProjectTakesNoMarkers()
		{
			using (var dir = new TestDir())
			{
				MarkerAPI.Cache.FolderStorage.folder_path = dir.Path;
				var api = Marker.api;
				// The last argument opens the project read-only: Add is then ignored, and the
				// marker is never loaded.
				Assert.True(api.OpenProject(new ProjectReference(null, dir.File("ro.vimproj")), null, false, true, true).IsOk);
				var m = new Marker("ann@example.com", null, null);
				api.Add(m);
				Assert.Null(api.GetLoaded(m.GUID));
				api.CloseProject();
			}
		}

		[Fact]
		public void ProjectLocationMovesPointsBetweenWorldAndLocal()
		{
			var api = Marker.api;
			// Here (100, 51, 12) minus the offsets is (0, 1, 2). The quarter-turn then gives the
			// local (1, 0, 2).
			api.SetProjectLocation(new MProjectLocation { EastWest = 100, NorthSouth = 50, Angle = System.Math.PI / 2, Elevation = 10 });
			try
			{
				var world = new SMarker.Vector3 { x = 100, y = 51, z = 12 };
				var local = api.PointToLocal(world);
				Assert.Equal(1f, local.x, 4);
				Assert.Equal(0f, local.y, 4);
				Assert.Equal(2f, local.z, 4);
				var back = api.PointToWorld(local);
				Assert.Equal(world.x, back.x, 3);
				Assert.Equal(world.y, back.y, 3);

				var plane = api.PlaneToLocal(new SMarker.Plane { normal = new SMarker.Vector3 { x = 0, y = 0, z = 1 }, dist = 12 });
				// A horizontal plane at 12 lies 12 − 10 = 2 above the local origin.
				Assert.Equal(2f, plane.dist, 4);
			}
			finally
			{
				// The location is shared API state, so it is cleared even if an assertion fails.
				api.SetProjectLocation(null);
			}
		}
	}
}
