/*
 * Builds two version 4 projects in a temporary working folder and lists them through
 * RevisionControl. It checks the added and deleted callbacks on a fresh listing and again after
 * one project's folder is removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using Xunit;

namespace amazon.Tests
{
	/// <summary>
	/// xUnit runs the tests of one collection one after another, never in parallel.
	/// </summary>
	[Collection("workers queue")]
	public class ProjectsListTests : IDisposable
	{
		readonly string folder = Path.Combine(Path.GetTempPath(), "amazon_projects_" + Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			// The callbacks are static, so they are cleared here to keep this test's lambdas from
			// firing in later tests.
			RevisionControl.OnProjectsListAdded = null;
			RevisionControl.OnProjectsListDeleted = null;
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		static void createProject(string path, string title)
		{
			using (var prj = ralveto.Project.OpenOrCreateFolderStorage(path))
				Assert.NotNull(prj.initProjectV4(title));
		}

		// the list job runs on the workers queue, which the program's update loop turns
		static void listProjects()
		{
			RevisionControl.Request_GetProjectsList(null);
			// The callbacks fire during these twenty turns of the queue, once the request has been
			// picked up and answered.
			for (int i = 0; i < 20; i++)
				((RevisionControl.WorkersQueue)RevisionControl.workersQueue).update();
		}

		[Fact]
		public void WorkingFolderProjectsMakeTheListAndAGoneOneLeavesIt()
		{
			Directory.CreateDirectory(folder);
			createProject(Path.Combine(folder, "house.vimproj"), "House");
			createProject(Path.Combine(folder, "barn.vimproj"), "Barn");
			RevisionControl.cloudProjectsPath = folder;
			var added = new List<RevisionControl.ProjectItem>();
			var deleted = new List<RevisionControl.ProjectItem>();
			RevisionControl.OnProjectsListAdded = list => added.AddRange(list);
			RevisionControl.OnProjectsListDeleted = list => deleted.AddRange(list);

			listProjects();
			// Titles are sorted so the check does not depend on the order in which the listing
			// reports them.
			Assert.Equal(new[] { "Barn", "House" }, added.Select(p => p.Title).OrderBy(t => t).ToArray());
			Assert.Empty(deleted);

			// the next listing starts from the known list and drops what is no longer on disk
			Directory.Delete(Path.Combine(folder, "barn"), true);
			added.Clear();
			listProjects();
			// After the clear, the second listing still reports both known projects as added, and
			// only Barn reaches the deleted callback.
			Assert.Equal(new[] { "Barn", "House" }, added.Select(p => p.Title).OrderBy(t => t).ToArray());
			Assert.Equal(new[] { "Barn" }, deleted.Select(p => p.Title).ToArray());
		}
	}
}
