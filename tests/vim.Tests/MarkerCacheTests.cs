/*
 * Checks the marker API's cache against a temporary folder. Each test points the static
 * folder_path at a fresh TestDir, opens a project through the shared Marker.api, works on markers
 * and closes the project again. Persisted state is checked by flushing, closing and reopening, so
 * the values come back from storage rather than from memory. The last test instead sets a project
 * location on the same shared api and restores it in a finally block.
 */
using System.Collections.Generic;
using ralveto;
using Xunit;

namespace vim.Tests
{
	/// <summary>
	/// Tests in one named collection run one after another, which matters because they share
	/// Marker.api and the static folder_path.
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

				// The last argument is false here; the read-only test passes true and then gets no
				// marker loaded.
				Assert.True(api.OpenProject(reference, null, false, true, false).IsOk);
				var m = new Marker("ann@example.com", null, null);
				m.Title = "Missing railing";
				api.Add(m);
				api.AddComments(m, new List<Marker.Comment> { new Marker.TextComment("ann@example.com", "stairs, level 2") });
				api.AddTags(new List<string> { "safety" });
				m.Title = "Missing handrail";
				// After the reopen, the second comment is a DiffComment holding both titles,
				// "Missing railing" before and "Missing handrail" after, which this call records.
				api.Change(m, true);
				Assert.True(api.getCache().Changed);
				// Flush before close; once closed, GetLoaded returns null, so the checks after
				// reopening read stored data.
				api.FlushCache(null, true);
				api.CloseProject();
				Assert.Null(api.GetLoaded(m.GUID));

				Assert.True(api.OpenProject(reference, null, false, true, false).IsOk);
				var back = api.GetLoaded(m.GUID);
				Assert.NotNull(back);
				Assert.Equal("Missing handrail", back.Title);
				// Two comments: the text comment added above, then the diff from Change.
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
				// The last argument is true here; Add then leaves the marker unloaded.
				Assert.True(api.OpenProject(new ProjectReference(null, dir.File("ro.vimproj")), null, false, true, true).IsOk);
				var m = new Marker("ann@example.com", null, null);
				api.Add(m);
				Assert.Null(api.GetLoaded(m.GUID));
				api.CloseProject();
			}
		}

		[Fact]
		public void RemoteChangeFetchesAnUnloadedIssueOnlyWhenItTurnsPublic()
		{
			using (var dir = new TestDir())
			{
				MarkerAPI.Cache.FolderStorage.folder_path = dir.Path;
				var reference = new ProjectReference(null, dir.File("site.vimproj"));
				var api = Marker.api;
				Assert.True(api.OpenProject(reference, null, false, true, false).IsOk);
				// Builds an issue whose author, reporter, assignee and only watcher are the same
				// user, visible to watchers only; update_guid runs after the fields are set.
				System.Func<Marker> annsPrivateIssue = () => {
					var s = new SMarker { GUID = System.Guid.NewGuid(), author = "ann@example.com", reporter = "ann@example.com", assigned = "ann@example.com",
						watchers = new List<string> { "ann@example.com" }, visibility = SMarker.VisibilityEnum.Watchers, t_visibility = System.DateTime.UtcNow };
					s.update_guid();
					return new Marker(s, false, true, true);
				};
				var turnsPublic = annsPrivateIssue();
				var staysPrivate = annsPrivateIssue();
				api.Add(turnsPublic);
				api.Add(staysPrivate);
				api.FlushCache(null, true);
				api.CloseProject();

				// Private issues of another user are not loaded; a remote change of their visibility decides whether to fetch them.
				Assert.True(api.OpenProject(reference, null, false, true, false).IsOk);
				Assert.Null(api.GetLoaded(turnsPublic.GUID));
				Assert.Null(api.GetLoaded(staysPrivate.GUID));
				// One issue turns visible to all, the other stays watchers-only; both changes
				// carry a t_visibility one minute later than the stored one.
				foreach (var change in new[] { new { m = turnsPublic, v = SMarker.VisibilityEnum.All }, new { m = staysPrivate, v = SMarker.VisibilityEnum.Watchers } })
				{
					var sm = new SMarker { GUID = change.m.GUID, visibility = change.v, t_visibility = System.DateTime.UtcNow.AddMinutes(1) };
					sm.update_guid();
					api.RemoteMarkerOperation(new SMarkerOperation { code = SMarkerOperation.Code.Change, in_marker = sm });
				}
				var fetched = new List<System.Guid>();
				// Get operations in the change log are the fetches the cache asked for.
				foreach (var op in api.getCache().getLogChanges())
					if (op.code == SMarkerOperation.Code.Get)
						fetched.Add(op.in_marker.GUID);
				// Exactly one fetch, and only for the issue that turned public.
				Assert.Equal(new List<System.Guid> { turnsPublic.GUID }, fetched);
				api.CloseProject();
			}
		}

		[Fact]
		public void ProjectLocationMovesPointsBetweenWorldAndLocal()
		{
			var api = Marker.api;
			// The expected values below fit subtracting (100, 50, 10) and then turning a quarter
			// turn: world (100,51,12) becomes (0,1,2), then local (1,0,2).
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

				// The horizontal plane at height 12 lies at 2 once the elevation of 10 is taken
				// off.
				var plane = api.PlaneToLocal(new SMarker.Plane { normal = new SMarker.Vector3 { x = 0, y = 0, z = 1 }, dist = 12 });
				Assert.Equal(2f, plane.dist, 4);
			}
			finally
			{
				// Clears the location so later tests on the shared api see no offset.
				api.SetProjectLocation(null);
			}
		}
	}
}
