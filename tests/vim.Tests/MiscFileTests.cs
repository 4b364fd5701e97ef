/*
 * Tests how MiscFilesAPI handles saved views in a ZIP project. A view that is added and flushed is
 * found again after the archive is reopened from disk, and a second view whose guid is already
 * loaded is refused. Each test first points the cache folder into its own temp directory.
 */
using System.Collections.Generic;
using amazon.lib;
using ralveto;
using Xunit;

namespace vim.Tests
{
	public class MiscFileTests
	{
		[Fact]
		public void AddedViewIsKeptInTheProjectArchive()
		{
			using (var dir = new TestDir())
			{
				// MiscFilesAPI.Instance and its cache folder are static, shared state, so the
				// folder is redirected before the API is used.
				MiscFilesAPI.Cache.FolderStorage.folder_path = dir.File("cache");
				var path = dir.File("office.vimproj");
				var api = MiscFilesAPI.Instance;
				using (var prj = Project.CreateZIP(path))
				{
					api.OpenProject(prj.GetProjectReference(), prj);
					api.AddView(new SViewPoint { name = "Entrance" });
					Assert.Single(api.GetAllLoaded(Project.FileType.Views));
					// FlushCache writes the loaded views into the project and FlushAndSave writes
					// the archive. Reopening the file in the second block proves the view was
					// saved.
					Assert.True(api.FlushCache(prj, true));
					prj.FlushAndSave();
					api.CloseProject();
				}
				using (var prj = Project.Open(path))
				{
					api.OpenProject(prj.GetProjectReference(), prj);
					var views = api.GetAllLoaded(Project.FileType.Views);
					// The loaded entry's title carries the view name, and GetView resolves that
					// entry back to the full SViewPoint.
					Assert.Equal("Entrance", Assert.Single(views).title);
					Assert.Equal("Entrance", api.GetView(views[0]).name);
					api.CloseProject();
				}
			}
		}

		[Fact]
		public void ViewWithAGuidAlreadyLoadedIsRefused()
		{
			using (var dir = new TestDir())
			{
				MiscFilesAPI.Cache.FolderStorage.folder_path = dir.File("cache");
				var api = MiscFilesAPI.Instance;
				using (var prj = Project.CreateZIP(dir.File("office.vimproj")))
				{
					api.OpenProject(prj.GetProjectReference(), prj);
					api.AddView(new SViewPoint { name = "A", guid = "g1" });
					Result second = Result.Ok;
					// The callback receives the result. Because second starts as Ok, the assertion
					// shows that the callback really reported UnexpectedError.
					api.AddView(new SViewPoint { name = "B", guid = "g1" }, (r, item) => second = r);
					Assert.Equal(Result.UnexpectedError, second);
					Assert.Single(api.GetAllLoaded(Project.FileType.Views));
					api.CloseProject();
				}
			}
		}
	}
}
