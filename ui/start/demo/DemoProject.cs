using System;
using System.Collections.Generic;
using System.IO;
using ralveto;

namespace ViewerStart
{
	/// <summary>
	/// Makes the demo project that Platform.AdoptDefaultProject adopts and the login screen's demo button opens
	/// (StreamingAssets/demo_project): a local folder project made by ralveto.Project, holding a viewer scene of a few
	/// objects on two levels, in two layers, and a room, each with its properties.
	/// Run by the start program's build; tests use it to make local projects.
	/// </summary>
	public static class DemoProject
	{
		/// <summary>The scene's layers (semantic types); objects of the family "Rooms" make the rooms layer.</summary>
		public static readonly string[] Layers = { "Walls", "Doors", "Rooms" };

		/// <summary>The scene's levels: name and elevation.</summary>
		public static readonly KeyValuePair<string, float>[] Levels =
		{
			new KeyValuePair<string, float>("Level 1", 0f), new KeyValuePair<string, float>("Level 2", 3.5f),
		};

		/// <summary>The scene's objects: name, family, layer, level, position and one more property.</summary>
		static readonly object[][] objects =
		{
			new object[] { "Wall North", "Basic Wall", 0, 0, new[] { 0f, 1.5f, 0f }, "Width", "0.3 m" },
			new object[] { "Wall South", "Basic Wall", 0, 1, new[] { 0f, 5f, 4f }, "Width", "0.2 m" },
			new object[] { "Front Door", "Single Door", 1, 0, new[] { 2f, 1f, 0f }, "Height", "2.1 m" },
			new object[] { "Back Door", "Single Door", 1, 1, new[] { 2f, 4.5f, 4f }, "Height", "2.0 m" },
			new object[] { "Room 101", "Rooms", 2, 0, new[] { 1f, 1.5f, 2f }, "Area", "16 m2" },
		};

		const string blobName = "blob0";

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

		/// <summary>
		/// Creates a folder project at path with one viewer scene (scene definition "scene" of the current revision, its
		/// blob of collider data and the objects' tree) and the scene's properties database.
		/// </summary>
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
				vim.SceneDef scene = storage.sceneDef;
				scene.semanticTypes = new List<string>(Layers);
				scene.levels = new List<vim.LevelDef>();
				for (int i = 0; i < Levels.Length; i++)
					scene.levels.Add(new vim.LevelDef { id = i, name = Levels[i].Key, elevation = Levels[i].Value });

				// One collider, a unit box, in the scene's one blob: its corners, then its triangles (16-bit indices).
				var blob = new MemoryStream();
				var writer = new BinaryWriter(blob);
				for (int corner = 0; corner < 8; corner++)
				{
					writer.Write((corner & 1) - 0.5f);
					writer.Write((corner >> 1 & 1) - 0.5f);
					writer.Write((corner >> 2 & 1) - 0.5f);
				}
				int[] faces = { 0, 1, 3, 2, 4, 6, 7, 5, 0, 4, 5, 1, 2, 3, 7, 6, 0, 2, 6, 4, 1, 5, 7, 3 };
				for (int face = 0; face < faces.Length; face += 4)
					foreach (int corner in new[] { 0, 1, 2, 0, 2, 3 })
						writer.Write((ushort)faces[face + corner]);
				writer.Flush();
				scene.colliders.Add(new vim.ColliderDef
				{
					storage = new vim.StorageDef { blob_index = 0, offset = 0, lenght = blob.Length },
					format = vim.ColliderDef.Format.UNCOMPRESSED,
					surfaces = new List<vim.SurfaceColliderDef> { new vim.SurfaceColliderDef { indicesCount = faces.Length / 4 * 6 } },
					verticesCount = 8,
				});

				// The properties database, made as an import makes one (Project.Scene), filled through the db classes.
				var props = new Project.Scene(project) { sceneId = "viewer" };
				props.CreatePropsDB(null);
				var strings = new HashSet<uint>();
				Func<string, uint> text = value =>
				{
					uint id = vim.Hash.Int(value);
					if (strings.Add(id))
						props.dbProps.Insert(new ralveto.db.StringsDictionary { Id = id, Value = value });
					return id;
				};

				var identity = new vim.Matrix3x3 { m00 = 1, m11 = 1, m22 = 1 };
				var one = new vim.Vector3 { x = 1, y = 1, z = 1 };
				for (int i = 0; i < objects.Length; i++)
				{
					object[] o = objects[i];
					string name = (string)o[0], family = (string)o[1];
					int layer = (int)o[2], level = (int)o[3];
					float[] p = (float[])o[4];
					var position = new vim.Vector3 { x = p[0], y = p[1], z = p[2] };
					long id = i + 1;
					var type = layer == 0 ? vim.ObjectDef.Type.WALLS : layer == 1 ? vim.ObjectDef.Type.DOORS : vim.ObjectDef.Type.ANOTHER;

					scene.objects.Add(new vim.ObjectDef { objectType = type, mesh_index = -1, semanticType = layer, rotation = identity, position = position, scale = one });
					scene.objectsCollider.Add(new vim.ObjectColliderDef
					{
						objectType = type, collider_index = 0, semanticType = layer, rotation = identity, position = position, scale = one,
						name = name, family_name = family, authoring_tool_id = "demo-" + id, evvirel_id = id,
						descriptor_index = 0, obj_descriptor_index64 = id, parent_group_index = -1, parent_group_index64 = -1,
					});

					props.dbProps.Insert(new ralveto.db.ObjectsInSceneHierarchy { EvvirelId = id, Properties = id, Guid = Guid.NewGuid().ToString(), AuthoringToolId = "demo-" + id });
					var properties = new[]
					{
						new[] { "Identity Data", "Name", name }, new[] { "Identity Data", "Family", family },
						new[] { "Constraints", "Level", Levels[level].Key }, new[] { "Dimensions", (string)o[5], (string)o[6] },
					};
					foreach (string[] property in properties)
						props.dbProps.Insert(new ralveto.db.PropertyKeysValues { Id = id, GroupKeyId = text(property[0]), KeyId = text(property[1]), ValueId = text(property[2]) });
				}
				props.dbProps.Commit();
				props.dbProps.Dispose();

				// The objects' tree (a quantized BVH in the viewer's binary form), one leaf an object in the objects' order, so
				// it serves the objects and the colliders alike: bounds, quantization, node count, the nodes, 16 blank bytes.
				var min = new[] { float.MaxValue, float.MaxValue, float.MaxValue };
				var max = new[] { float.MinValue, float.MinValue, float.MinValue };
				foreach (object[] o in objects)
					for (int axis = 0; axis < 3; axis++)
					{
						min[axis] = Math.Min(min[axis], ((float[])o[4])[axis] - 1);
						max[axis] = Math.Max(max[axis], ((float[])o[4])[axis] + 1);
					}
				var tree = new vim.StorageDef { blob_index = 0, offset = blob.Length, lenght = 40 + objects.Length * 16 + 16 };
				foreach (float value in min)
					writer.Write(value);
				foreach (float value in max)
					writer.Write(value);
				for (int axis = 0; axis < 3; axis++)
					writer.Write(65533f / (max[axis] - min[axis]));
				writer.Write(objects.Length);
				for (int i = 0; i < objects.Length; i++)
				{
					writer.Write(i);
					foreach (float corner in new[] { -0.5f, 0.5f })
						for (int axis = 0; axis < 3; axis++)
							writer.Write((ushort)((((float[])objects[i][4])[axis] + corner - min[axis]) * 65533f / (max[axis] - min[axis])));
				}
				writer.Write(new byte[16]);
				writer.Flush();
				scene.tree_objects = new vim.TreeDef { format = vim.TreeDef.Format.QUANTIZED_BVH, storage = tree };
				scene.tree_colliders = new vim.TreeDef { format = vim.TreeDef.Format.QUANTIZED_BVH, storage = tree };
				File.WriteAllBytes(Path.Combine(sceneFolder, blobName), blob.ToArray());
				scene.blobs.Add(new vim.BlobDef { path = blobName });

				using (Stream file = File.Create(Path.Combine(sceneFolder, vim.Storage.SceneFileName)))
					vim.SceneDef.Serialize(file, scene);

				// the scene definition (its file) and the properties (the scene's database, no user properties)
				var location = vim.ItemsLocation.CreateEmpty(1);
				location.items[0].file_name = vim.Storage.SceneFileName;
				var propsLocation = vim.ItemsLocation.CreateEmpty(2);
				propsLocation.items[0].file_name = props.dbPath;
				foreach (var content in new[] { new { type = ralveto.db.ContentType.v_scene_definition, location }, new { type = ralveto.db.ContentType.v_scene_property, location = propsLocation } })
					project.sqliteConnection.Insert(new ralveto.db.Content
					{
						uuid = Guid.NewGuid().ToString("N"),
						content_type = content.type,
						project_revision_id = revision.id,
						location = vim.ItemsLocation.SerializeToBytes(content.location),
					});
			}
		}
	}
}
