/*
 * Checks scene files both ways. A scene built in code is written by Serializer.Write and read back
 * by the description Parser, whose handler callbacks collect each element. A DWF package built on
 * disk is parsed into a property database, and its rows are checked through the strings
 * dictionary. Data without the expected signature is rejected with an error. S is the scene model
 * and D the parsed description.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ralveto;
using Xunit;
using D = ralveto.description;
using S = ralveto.scene;

namespace vim.Tests
{
	using Color = ralveto.Color;
	using Matrix3x3 = ralveto.Matrix3x3;
	using Vector3 = ralveto.Vector3;

	public class SceneDescriptionTests
	{
		/// <summary>
		/// One material, one mesh with a single three-vertex lod and two surfaces, one wall object
		/// at (4, 5, 6) and one light pointing down.
		/// </summary>
		static S.Scene OneWall()
		{
			var scene = new S.Scene();
			scene.Environment.CameraPos = new Vector3(0, -10, 2);
			scene.Environment.CameraForward = new Vector3(0, 1, 0);
			scene.Environment.CameraUp = new Vector3(0, 0, 1);
			var material = new S.Material { Id = 1, Name = "Concrete", Diffuse = new Vector3(0.5f, 0.5f, 0.5f), Specular = new Vector3(0, 0, 0) };
			scene.Materials.Add(material);
			var lod = new S.Lod();
			lod.Vertices = new List<Vector3> { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0) };
			lod.Normals = new List<Vector3> { new Vector3(0, 0, 1), new Vector3(0, 0, 1), new Vector3(0, 0, 1) };
			lod.Surfaces.Add(new S.Surface { Material = material, Indices = new List<int> { 0, 1, 2 } });
			// The second surface has no material and reversed index order; the parser reports its
			// materialId as -1.
			lod.Surfaces.Add(new S.Surface { Indices = new List<int> { 0, 2, 1 } });
			var mesh = new S.Mesh { Id = 1 };
			mesh.Lods.Add(lod);
			scene.Meshes.Add(mesh);
			scene.Objects.Add(new S.Object { Id = 5, Mesh = mesh, ObjectType = S.Object.Type.WALLS, Rotation = new Matrix3x3(), Position = new Vector3(4, 5, 6), Scale = new Vector3(1, 1, 1) });
			scene.Lights.Add(new S.Light { Position = new Vector3(0, 0, 3), Direction = new Vector3(0, 0, -1), Color = new Color(1, 1, 1) });
			return scene;
		}

		[Fact]
		public void WrittenSceneIsReadBackByTheParser()
		{
			var stream = new MemoryStream();
			Assert.True(Serializer.Write(OneWall(), stream, true));

			var materials = new List<D.Material>();
			var meshes = new List<D.Mesh>();
			var lods = new List<D.Lod>();
			var objects = new List<D.Object>();
			var lights = new List<D.Light>();
			var surfaces = new List<D.Surface>();
			// Each handler appends to its list, so the counts and values can be checked
			// afterwards.
			var parser = new D.Parser {
				materialHandler = materials.Add,
				meshHandler = meshes.Add,
				lodHandler = lods.Add,
				objectHandler = objects.Add,
				lightHandler = lights.Add,
				surfaceHandler = surfaces.Add,
			};
			// ToList runs the whole enumeration, so every handler has been called before the
			// asserts.
			var steps = parser.Parse(stream.ToArray()).ToList();

			// On success Error is the empty string, not null.
			Assert.Equal(string.Empty, parser.Error);
			Assert.Equal("Concrete", Assert.Single(materials).name);
			Assert.Single(meshes);
			Assert.Equal(3, Assert.Single(lods).vertices.Length);
			// Concrete's id 1 for the first surface, -1 for the surface without a material.
			Assert.Equal(new[] { 1, -1 }, surfaces.Select(s => s.materialId));
			var obj = Assert.Single(objects);
			Assert.Equal(6f, obj.position.z);
			Assert.Equal(-1f, Assert.Single(lights).direction.z);
		}

		[Fact]
		public void DesignFileObjectsGetTheirSharedPropertySets()
		{
			using (var dir = new TestDir())
			{
				const string manifest = "<Manifest xmlns=\"DWF-Manifest:6.0\" version=\"6.0\"><Contents><Content href=\"content.xml\" mime=\"text/xml\"/></Contents></Manifest>";
				// doorType gives Family and Type, doorSize gives Width; door1 uses both, door2
				// only doorType, and door3 adds its own Name.
				const string content = "<Content version=\"6.0\"><SharedProperties>"
					+ "<Properties id=\"doorType\"><Property category=\"Identity\" name=\"Family\" value=\"Door\"/><Property category=\"Identity\" name=\"Type\" value=\"D1\"/></Properties>"
					+ "<Properties id=\"doorSize\"><Property category=\"Dimensions\" name=\"Width\" value=\"900\"/></Properties>"
					+ "</SharedProperties><Objects>"
					+ "<Object id=\"door1\" refs=\"doorType doorSize\"/>"
					+ "<Object id=\"door2\" refs=\"doorType\"/>"
					+ "<Object id=\"door3\" refs=\"doorType\"><Property category=\"Identity\" name=\"Name\" value=\"Door 3\"/></Object>"
					+ "</Objects></Content>";
				using (var file = File.Create(dir.File("doors.dwf")))
				{
					// The text header is written to the file before the zip data.
					var header = System.Text.Encoding.ASCII.GetBytes("(DWF V06.00)");
					file.Write(header, 0, header.Length);
					using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(file))
					{
						foreach (var entry in new[] { new[] { "manifest.xml", manifest }, new[] { "content.xml", content } })
						{
							// Entries are stored without compression.
							zip.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry(entry[0]) { CompressionMethod = ICSharpCode.SharpZipLib.Zip.CompressionMethod.Stored });
							var bytes = System.Text.Encoding.UTF8.GetBytes(entry[1]);
							zip.Write(bytes, 0, bytes.Length);
						}
					}
				}

				var writer = new dwf.ObjectDBWriter(dir.File("props.db"));
				Assert.True(writer.IsValid);
				new dwf.DWFPackage(dir.File("doors.dwf")).ParseAllObjectDefinitions(writer);
				// The constructor throws for a file that does not exist.
				Assert.Throws<FileNotFoundException>(() => new dwf.DWFPackage(dir.File("missing.dwf")));

				using (var db = new SQLite.SQLiteConnection(dir.File("props.db"), true))
				{
					// Loads the table with ToList before filtering, so the Hash.Int comparison
					// runs in memory; each KeyId is turned into its name and the names are sorted.
					System.Func<string, string[]> namesOf = id => db.Table<ralveto.db.PropertyKeysValues>().ToList().Where(r => r.Id == Hash.Int(id))
						.Select(r => db.Find<ralveto.db.StringsDictionary>(r.KeyId).Value).OrderBy(n => n).ToArray();
					// door1 gets the properties of both shared sets.
					Assert.Equal(new[] { "Family", "Type", "Width" }, namesOf("door1"));
					Assert.Equal(new[] { "Family", "Type" }, namesOf("door2"));
					// door3's own property joins the shared ones.
					Assert.Equal(new[] { "Family", "Name", "Type" }, namesOf("door3"));
				}
			}
		}

		[Fact]
		public void ParserRejectsDataWithoutTheSignature()
		{
			var parser = new D.Parser();
			// Bytes that do not begin with the signature the parser expects.
			var steps = parser.Parse(new byte[] { (byte)'X', (byte)'Y', (byte)'Z', 0, 13, 0, 0, 0 }).ToList();
			// No steps are produced, and Error holds the message.
			Assert.Empty(steps);
			Assert.Equal("Invalid file!", parser.Error);
		}
	}
}
