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
		/// Minimal scene for the round trip: one material, one mesh with a single-triangle LOD, one
		/// wall at (4, 5, 6) and one light pointing down. The asserts below check these values.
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
			// Write returns false on failure, so the test stops here before parsing.
			Assert.True(Serializer.Write(OneWall(), stream, true));

			var materials = new List<D.Material>();
			var meshes = new List<D.Mesh>();
			var lods = new List<D.Lod>();
			var objects = new List<D.Object>();
			var lights = new List<D.Light>();
			var parser = new D.Parser {
				materialHandler = materials.Add,
				meshHandler = meshes.Add,
				lodHandler = lods.Add,
				objectHandler = objects.Add,
				lightHandler = lights.Add,
			};
			// ToList runs the whole sequence, so every handler has been called before the asserts.
			var steps = parser.Parse(stream.ToArray()).ToList();

			// An empty Error means the parse succeeded.
			Assert.Equal(string.Empty, parser.Error);
			Assert.Equal("Concrete", Assert.Single(materials).name);
			Assert.Single(meshes);
			Assert.Equal(3, Assert.Single(lods).vertices.Length);
			var obj = Assert.Single(objects);
			// 6 is the z of the wall's Position set in OneWall.
			Assert.Equal(6f, obj.position.z);
			Assert.Equal(-1f, Assert.Single(lights).direction.z);
		}

		[Fact]
		public void ParserRejectsDataWithoutTheSignature()
		{
			var parser = new D.Parser();
			// The data starts with "XYZ" instead of the expected signature. The parser must yield
			// no steps and set Error.
			var steps = parser.Parse(new byte[] { (byte)'X', (byte)'Y', (byte)'Z', 0, 13, 0, 0, 0 }).ToList();
			Assert.Empty(steps);
			Assert.Equal("Invalid file!", parser.Error);
		}
	}
}
