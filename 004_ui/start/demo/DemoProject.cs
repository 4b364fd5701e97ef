using System;
using System.IO;
using ralveto;

namespace ViewerStart
{
	/// <summary>
	/// Makes the demo project that Platform.AdoptDefaultProject adopts and the login screen's demo button opens
	/// (StreamingAssets/demo_project): a local folder project made by ralveto.Project, holding an empty viewer scene.
	/// Run by the start program's build; tests use it to make local projects.
	/// </summary>
	public static class DemoProject
	{
		public static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: DemoProject <project folder>");
				return 2;
			}
			Make(args[0]);
			Console.WriteLine("demo project made: " + args[0]);
			return 0;
		}

		/// <summary>Creates a folder project at path with one viewer scene (scene definition "scene" of the current revision).</summary>
		public static void Make(string path)
		{
			using (Project project = Project.OpenOrCreateFolderStorage(path))
			{
				// as the new local project job does (RevisionControl): the first revision, selected
				var revision = project.initProjectV4(Path.GetFileNameWithoutExtension(path));
				project.Prj4_selectRevisonById(revision.id, false);
				project.Prj4_getRevisionParamsLocal();
				string folder = project.Prj4_FolderPath();
				if (!string.IsNullOrEmpty(revision.branch_folder))
					folder = Path.Combine(folder, revision.branch_folder);

				// vim.FolderStorage.Create makes the scene folder and an empty scene definition of the current version.
				string sceneFolder = Path.Combine(folder, vim.Storage.SceneDirName);
				var storage = vim.FolderStorage.Create(sceneFolder);
				using (Stream file = File.Create(Path.Combine(sceneFolder, vim.Storage.SceneFileName)))
					vim.SceneDef.Serialize(file, storage.sceneDef);

				var location = vim.ItemsLocation.CreateEmpty(1);
				location.items[0].file_name = vim.Storage.SceneFileName;
				project.sqliteConnection.Insert(new ralveto.db.Content
				{
					uuid = Guid.NewGuid().ToString("N"),
					content_type = ralveto.db.ContentType.v_scene_definition,
					project_revision_id = revision.id,
					location = vim.ItemsLocation.SerializeToBytes(location),
				});
			}
		}
	}
}
