/*
 * Checks Project storage: folder and ZIP projects, revision branches (main, editor, viewer,
 * import) and the content they carry, such as tracks, views, sheets and scene properties. Most
 * tests create a project in a TestDir and call initProjectV4. Several then write rows straight
 * into sqliteConnection to set up the state a sync would leave, and check the outcome through the
 * Prj4_ methods. ViewerProjectTests switches the static HostApp.runtime through reflection and
 * restores it afterwards, in a collection that never runs in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ralveto;
using ralveto.db;
using vim;
using Xunit;

namespace vim.Tests
{
	public class ProjectTests
	{
		/// <summary>
		/// Two frames, f1 at time 0 and f2 at 1500; the exact text is compared after reading it
		/// back.
		/// </summary>
		const string TrackJson = "{\"frames\":[{\"uuid\":\"f1\",\"time\":0},{\"uuid\":\"f2\",\"time\":1500}]}";

		/// <summary>
		/// Returns a fresh stream on each call, so every AddTrack gets its own stream positioned at
		/// the start.
		/// </summary>
		static MemoryStream Bytes(string s)
		{
			return new MemoryStream(Encoding.UTF8.GetBytes(s));
		}

		[Fact]
		public void FolderProjectKeepsRevisionContentAfterReopen()
		{
			using (var dir = new TestDir())
			{
				var path = dir.File("house.vimproj");
				// The first project is disposed before the second using reopens the same path.
				using (var prj = Project.OpenOrCreateFolderStorage(path))
				{
					Assert.True(prj.IsOpened);
					Assert.NotNull(prj.initProjectV4("House"));
					Assert.True(prj.Prj4_AddTrack("walk", Bytes(TrackJson), Bytes("preview"), null));
				}
				using (var prj = Project.OpenFolderStorage(path))
				{
					Assert.True(prj.IsOpened);
					Assert.Equal("House", prj.Params.title);
					var tracks = prj.Prj4_GetTracks();
					Assert.Single(tracks);
					// The track name "walk" comes back as a one-element path.
					Assert.Equal(new[] { "walk" }, tracks[0].path.ToArray());
					// The body holds several streams; TrackItemsOrder.Track selects the track
					// JSON.
					using (var reader = new StreamReader(tracks[0].Body.GetStreamByIndex((int)amazon.lib.TrackItemsOrder.Track)))
						Assert.Equal(TrackJson, reader.ReadToEnd());
				}
			}
		}

		[Fact]
		public void MainRevisionRefusesContent()
		{
			using (var dir = new TestDir())
			using (var prj = Project.OpenOrCreateFolderStorage(dir.File("p.vimproj")))
			{
				prj.initProjectV4("P");
				Assert.True(prj.Prj4_createRevisionBranch(ProjectBranchType.main));
				Assert.True(prj.Prj4_currentProjectRevIsMain());
				// Once a main revision is current, adding content is refused.
				Assert.False(prj.Prj4_AddTrack("walk", Bytes(TrackJson), Bytes("preview"), null));
			}
		}

		[Fact]
		public void OpeningAnotherUsersMainRevisionKeepsItsAuthor()
		{
			using (var dir = new TestDir())
			using (var prj = Project.OpenOrCreateFolderStorage(dir.File("p.vimproj")))
			{
				prj.initProjectV4("P");
				var main = new ProjectRev { uuid = "r1", branch_type = ProjectBranchType.main, number = 1, author = "architect@example.com", project_version = "v4.00" };
				// Later lines use main.id as the key of the inserted row.
				prj.sqliteConnection.Insert(main);
				// as the viewer opens the last main revision (ProjectOpener.selectRevison)
				Assert.Equal(1, prj.Prj4_selectRevisonById(main.id, true));
				Assert.Equal("architect@example.com", prj.sqliteConnection.Get<ProjectRev>(main.id).author);
			}
		}

		/// <summary>A project of the cloud (as the cloud library's project is).</summary>
		sealed class CloudProject : Project
		{
			/// <summary>
			/// Opens folder storage itself after the base constructor, with null as its argument.
			/// </summary>
			public CloudProject(string path) : base(path)
			{
				openOrCreateFolderStorage(null);
			}

			/// <summary>
			/// The only change from a plain Project: it reports itself as not local.
			/// </summary>
			public override bool IsLocal { get { return false; } }
		}

		[Fact]
		public void CadBodiesAloneDoNotChangeABranchOfAProjectWithoutSyncedCad()
		{
			using (var dir = new TestDir())
			using (var prj = new CloudProject(dir.File("p.vimproj")))
			{
				// The second argument of initProjectV4 is false here, unlike in the other tests.
				prj.initProjectV4("P", false);
				prj.Prj4_selectViewerRevision();
				Assert.True(prj.Prj4_createRevisionBranch(ProjectBranchType.editor));
				var dbc = prj.sqliteConnection;
				var cad = new ralveto.db.Document { uuid = "cad", external_uuid = "cad", type = DocumentType.cad, created_project_revision_id = prj.currentProjectRev.id };
				dbc.Insert(cad);
				dbc.Insert(new DocumentContent { uuid = "body", document_id = cad.id, type = DocumentContentType.body, project_revision_id = prj.currentProjectRev.id, location = new byte[] { 1 } });
				// A cad document holding only a body row in the editor revision does not count as
				// a change to that branch.
				Assert.False(prj.prj4_is_viewer_branch_changed());
			}
		}

		[Fact]
		public void FingerprintTableWithoutRowsFailsTheSchemaCheck()
		{
			using (var dir = new TestDir())
			{
				var path = dir.File("p.vimproj");
				using (var prj = Project.OpenOrCreateFolderStorage(path))
				{
					prj.initProjectV4("P");
					// Adds the fingerprint table with no rows; the reopen below then fails.
					prj.sqliteConnection.CreateTable<CloudFileFingerprint>();
				}
				using (var prj = Project.OpenFolderStorage(path))
					Assert.False(prj.IsOpened);
			}
		}

		[Fact]
		public void FolderProjectWithoutDatabaseDoesNotOpen()
		{
			using (var dir = new TestDir())
			using (var prj = Project.OpenFolderStorage(dir.File("missing.vimproj")))
				Assert.False(prj.IsOpened);
		}

		[Fact]
		public void ZipProjectKeepsEntriesAfterReopen()
		{
			using (var dir = new TestDir())
			{
				var path = dir.File("plan.vimproj");
				using (var prj = Project.CreateZIP(path))
				{
					// The same entry is replaced and saved twice; the reopened ZIP must hold the
					// second text.
					Assert.True(prj.ReplaceFileInZIP("notes/a.txt", Bytes("first")));
					prj.FlushAndSave();
					Assert.True(prj.ReplaceFileInZIP("notes/a.txt", Bytes("second")));
					prj.FlushAndSave();
				}
				using (var prj = Project.Open(path))
				{
					DateTime date;
					// The entry's date is returned through out but not checked.
					using (var s = prj.ExtractFileToStream("notes/a.txt", out date))
					using (var reader = new StreamReader(s))
						Assert.Equal("second", reader.ReadToEnd());
				}
			}
		}

		[Fact]
		public void DeletedBranchTakesItsContentAlong()
		{
			using (var dir = new TestDir())
			using (var prj = Project.OpenOrCreateFolderStorage(dir.File("p.vimproj")))
			{
				prj.initProjectV4("P");
				prj.Prj4_selectViewerRevision();
				Assert.True(prj.Prj4_AddTrack("viewer track", Bytes(TrackJson), Bytes("preview"), null));
				Assert.True(prj.Prj4_createRevisionBranch(ProjectBranchType.editor));
				var editor = prj.currentProjectRev;
				Assert.Equal(ProjectBranchType.editor, editor.branch_type);
				Assert.True(prj.Prj4_AddTrack("editor track", Bytes(TrackJson), Bytes("preview"), null));
				// The editor branch sees the viewer's track plus its own, so two tracks in all.
				Assert.Equal(2, prj.Prj4_GetTracks().Count);

				Assert.True(prj.Prj4_deleteBranch(editor));
				// Deleting the branch leaves no DocumentContent rows for its revision id.
				Assert.Equal(0, prj.sqliteConnection.Table<DocumentContent>().Where(c => c.project_revision_id == editor.id).Count());
				prj.Prj4_selectViewerRevision();
				Assert.True(prj.Prj4_createRevisionBranch(ProjectBranchType.editor));
				// A new editor branch gets a new revision and shows only the viewer's track.
				Assert.NotEqual(editor.id, prj.currentProjectRev.id);
				var tracks = prj.Prj4_GetTracks();
				Assert.Equal("viewer track", Assert.Single(tracks).path[0]);
			}
		}

		[Fact]
		public void ImportRevisionMovesIntoTheViewer()
		{
			using (var dir = new TestDir())
			using (var prj = Project.OpenOrCreateFolderStorage(dir.File("p.vimproj")))
			{
				prj.initProjectV4("P");
				prj.Prj4_selectViewerRevision();
				var viewer = prj.currentProjectRev;
				Assert.True(prj.Prj4_createRevisionBranch(ProjectBranchType.import));
				var import = prj.currentProjectRev;
				// Passing the viewer's own id as the import revision fails.
				Assert.False(prj.Prj4_moveImportToViewer(new MoveImportToViewerArgs { import_revision_id = viewer.id }).IsOk);
				Assert.True(prj.Prj4_AddTrack("imported", Bytes(TrackJson), Bytes("preview"), null));

				// A successful move makes the viewer current, carries the track over byte for byte
				// and removes the import branch's folder.
				Assert.True(prj.Prj4_moveImportToViewer(new MoveImportToViewerArgs { import_revision_id = import.id }).IsOk);
				Assert.Equal(ProjectBranchType.viewer, prj.currentProjectRev.branch_type);
				var track = Assert.Single(prj.Prj4_GetTracks());
				using (var reader = new StreamReader(track.Body.GetStreamByIndex((int)amazon.lib.TrackItemsOrder.Track)))
					Assert.Equal(TrackJson, reader.ReadToEnd());
				Assert.False(Directory.Exists(Path.Combine(prj.Prj4_FolderPath(), import.branch_folder)));

				// The same import cannot be moved twice.
				Assert.False(prj.Prj4_moveImportToViewer(new MoveImportToViewerArgs { import_revision_id = import.id }).IsOk);
			}
		}

		[Fact]
		public void RestoredEditorRevisionShowsItsSceneInTheViewer()
		{
			using (var dir = new TestDir())
			using (var prj = Project.OpenOrCreateFolderStorage(dir.File("p.vimproj")))
			{
				prj.initProjectV4("P");
				var dbc = prj.sqliteConnection;
				// as a sync leaves it: main revision 1 is the last one, an editor revision 1 holds a scene and a thumbnail
				var main = new ProjectRev { uuid = "m1", branch_type = ProjectBranchType.main, number = 1, project_version = "v4.00" };
				dbc.Insert(main);
				// The last_revision_id property points at main revision 1.
				dbc.Update(new ProjectProp { id = ProjectPropType.last_revision_id, asInt = main.id });
				var editor = new ProjectRev { uuid = "e1", branch_type = ProjectBranchType.editor, number = 1, project_version = "v4.00" };
				dbc.Insert(editor);
				// A one-item location whose file name is the scene file the viewer should show
				// after the restore.
				var scene = ItemsLocation.CreateEmpty(1);
				scene.items[0].file_name = "scene.vim";
				dbc.Insert(new Content { uuid = "s", content_type = ContentType.v_scene_definition, project_revision_id = editor.id, location = ItemsLocation.SerializeToBytes(scene) });
				dbc.Insert(new Content { uuid = "t", content_type = ContentType.thumb, project_revision_id = editor.id, location = ItemsLocation.SerializeToBytes(ItemsLocation.CreateEmpty(1)) });
				prj.Prj4_selectViewerRevision();
				// Before the restore the viewer has no scene.
				Assert.False(prj.Prj4_IsExistViewerScene());

				// Restoring revision number 1 brings the editor's scene file name and exactly one
				// thumbnail into the viewer revision.
				Assert.True(prj.prj4_restore_revision(1).IsOk);
				Assert.Equal("scene.vim", prj.Prj4_ViewerScene_DefinitionLocalFileName());
				var viewer = prj.currentProjectRev.id;
				Assert.Equal(1, dbc.Table<Content>().Where(c => c.project_revision_id == viewer && c.content_type == ContentType.thumb).Count());
			}
		}

		[Fact]
		public void RelativesOfAnObjectHoldAllItsChildren()
		{
			using (var dir = new TestDir())
			using (var prj = Project.OpenOrCreateFolderStorage(dir.File("p.vimproj")))
			{
				var revision = prj.initProjectV4("P");
				prj.Prj4_selectRevisonById(revision.id, false);
				// the viewer scene's properties database: a group of twelve objects
				var props = new Project.Scene(prj) { sceneId = "viewer" };
				props.CreatePropsDB(null);
				for (long id = 1; id <= 13; id++)
					props.dbProps.Insert(new ObjectsInSceneHierarchy { EvvirelId = id, Properties = id, ParentObject = id == 1 ? 0 : 1, AuthoringToolId = "a-" + id });
				props.dbProps.Commit();
				// Committed and disposed before Prj4_ViewerSceneOpenProps opens the same file.
				props.dbProps.Dispose();
				// A two-item location; only the first item is given the props database path.
				var location = ItemsLocation.CreateEmpty(2);
				location.items[0].file_name = props.dbPath;
				prj.sqliteConnection.Insert(new Content { uuid = Guid.NewGuid().ToString("N"), content_type = ContentType.v_scene_property, project_revision_id = revision.id, location = ItemsLocation.SerializeToBytes(location) });

				using (var sceneProps = prj.Prj4_ViewerSceneOpenProps())
					Assert.Equal(13, sceneProps.GetRelatives("a-1").Count);
			}
		}
	}

	/// <summary>
	/// DisableParallelization keeps this collection from running alongside any other, since the
	/// test changes the static HostApp.runtime.
	/// </summary>
	[CollectionDefinition("viewer runtime", DisableParallelization = true)]
	public class ViewerRuntime { }

	/// <summary>Jobs of the viewer's documents cache, which works only under the engine's runtime (set here for the test).</summary>
	[Collection("viewer runtime")]
	public class ViewerProjectTests
	{
		static SViewPoint View(string guid, string name)
		{
			return new SViewPoint { guid = guid, name = name };
		}

		[Fact]
		public void ViewerTakesTheViewsOfANewerMainRevision()
		{
			// The property is static, so SetValue gets a null target; the old value is saved in
			// was and put back in finally.
			var runtime = typeof(HostApp).GetProperty("runtime");
			var was = HostApp.runtime;
			runtime.SetValue(null, HostApp.Runtime.Unity);
			try
			{
				using (var dir = new TestDir())
				using (var prj = Project.OpenOrCreateFolderStorage(dir.File("p.vimproj")))
				{
					var first = prj.initProjectV4("P");
					prj.Prj4_selectViewerRevision();
					Assert.NotNull(prj.Prj4_AddUserViewPoint(new List<string> { "v" }, View("v", "old")));
					// The first revision is relabelled in the database as main revision 1 before a
					// new viewer branch is taken from it.
					first.branch_type = ProjectBranchType.main; // committed as main revision 1
					first.number = 1;
					var dbc = prj.sqliteConnection;
					dbc.Update(first);
					Assert.True(prj.Prj4_createRevisionBranch(ProjectBranchType.viewer));
					Assert.Equal("old", prj.Prj4_GetViewPoint("v").sViewPoint.name);

					// main revision 2 comes in: it changes view v and adds view w
					var second = new ProjectRev { uuid = "r2", branch_type = ProjectBranchType.main, number = 2, project_version = "v4.00" };
					dbc.Insert(second);
					// Finds the document created for view "v" by its external uuid.
					var v = dbc.Table<ralveto.db.Document>().Where(d => d.external_uuid == "v").First();
					// Revision 2 gives view v a new body named "new".
					dbc.Insert(new DocumentContent { uuid = "c1", document_id = v.id, type = DocumentContentType.body, project_revision_id = second.id, location = SViewPoint.SerializeToBytes(View("v", "new")) });
					var w = new ralveto.db.Document { uuid = "w", external_uuid = "w", type = DocumentType.view, created_project_revision_id = second.id };
					dbc.Insert(w);
					// View w gets both a path row and a body row in revision 2.
					dbc.Insert(new DocumentContent { uuid = "c2", document_id = w.id, type = DocumentContentType.path, project_revision_id = second.id, location = PathLocation.SerializeToBytes(new PathLocation { items = new List<string> { "w" } }) });
					dbc.Insert(new DocumentContent { uuid = "c3", document_id = w.id, type = DocumentContentType.body, project_revision_id = second.id, location = SViewPoint.SerializeToBytes(View("w", "added")) });

					// as the viewer does after a sync (RevisionControl): its revision moves on, then the cache takes the revisions from 2 on
					Assert.True(prj.Prj4_updateViewerRevizionBranch(false));
					Assert.Equal(2, prj.currentProjectRev.number);
					// 2 is the first revision number to apply, together with the current
					// revision's uuid.
					prj.Prj4_documentsCacheApplyChangesAfterUpdate(2, prj.currentProjectRev.uuid);
					// Sorted names: "added" for w and "new" for v; the old body of v is gone.
					Assert.Equal(new[] { "added", "new" }, prj.Prj4_GetViewPoints().Select(p => p.sViewPoint.name).OrderBy(n => n).ToArray());
				}
			}
			finally
			{
				runtime.SetValue(null, was);
			}
		}
	}

	public class ProjectSheetTests
	{
		[Fact]
		public void UpdatedSheetShowsItsNewPage()
		{
			using (var dir = new TestDir())
			using (var prj = Project.OpenOrCreateFolderStorage(dir.File("p.vimproj")))
			{
				// A one-byte thumbnail and a minimal PDF text are enough for these calls.
				string thumb = dir.File("thumb.png"), pdf = dir.File("plan.pdf");
				File.WriteAllBytes(thumb, new byte[] { 1 });
				File.WriteAllText(pdf, "%PDF-1.4\n%%EOF\n");
				prj.initProjectV4("P");
				prj.Prj4_selectViewerRevision();
				// Added under the path Plans/Roof with page 0.
				string uuid = prj.Prj4_AddSheet(new List<string> { "Plans", "Roof" }, thumb, pdf, 0, "", 0).UUID;
				// The page is updated to 3 in the viewer revision, then to 5 after switching to an
				// editor branch; each update must show at once.
				Assert.True(prj.Prj4_GetSheet(uuid).Update(thumb, pdf, 3, "", 0));
				Assert.Equal(3, prj.Prj4_GetSheet(uuid).PageNumber);
				Assert.True(prj.Prj4_createRevisionBranch(ProjectBranchType.editor));
				Assert.True(prj.Prj4_GetSheet(uuid).Update(thumb, pdf, 5, "", 0));
				Assert.Equal(5, prj.Prj4_GetSheet(uuid).PageNumber);
			}
		}
	}
}
