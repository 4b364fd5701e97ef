using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using ralveto;
using Xunit;

namespace vim.Tests
{
	/// <summary>
	/// Marker.api and the cache folder path are shared static state. The shared collection keeps
	/// these tests from running in parallel with MarkerCacheTests.
	/// </summary>
	[Collection("Marker.api")]
	public class BcfTests
	{
		static Marker AddMarker(MarkerAPI api, string title)
		{
			var camera = new Marker.CameraTransform(new Marker.Vector3 { x = 10, y = 0, z = 5 }, new Marker.Vector3 { x = 1, y = 0, z = 0 }, new Marker.Vector3 { x = 0, y = 0, z = 1 }, 45f);
			// A four-byte snapshot body. The export test checks that snapshot.png has exactly this
			// size.
			var png = new MemoryStream(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' });
			var m = new Marker("ann@example.com", camera, new Marker.Snapshot("shot.png", png, null));
			m.Title = title;
			api.Add(m);
			api.AddComments(m, new List<Marker.Comment> { new Marker.TextComment("ann@example.com", "check the beam") });
			return m;
		}

		static XDocument Entry(ZipFile zip, string name)
		{
			var e = zip.GetEntry(name);
			Assert.NotNull(e);
			using (var s = zip.GetInputStream(e))
				return XDocument.Load(s);
		}

		[Fact]
		public void ExportedMarkerIsABcfTopicInTheZip()
		{
			using (var dir = new TestDir())
			{
				MarkerAPI.Cache.FolderStorage.folder_path = dir.Path;
				var api = Marker.api;
				api.OpenProject(new ProjectReference(null, dir.File("a.vimproj")), null, false, true, false);
				var m = AddMarker(api, "Beam clash");
				m.Status = Marker.StatusEnum.InProgress;
				var file = dir.File("issues.bcfzip");
				amazon.lib.ResultInfo result = new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError);
				// result starts as an error, so a callback that never runs fails the IsOk check.
				// The check is made only after the project closes.
				new MarkerAPI.ExportFile(new List<Marker> { m }, true, file, null, r => result = r);
				api.CloseProject();

				Assert.True(result.IsOk);
				using (var zip = new ZipFile(file))
				{
					// Each topic sits in a folder named after the marker's GUID string, which is
					// also the topic's Guid attribute.
					string folder = m.GUID.ToString();
					var markup = Entry(zip, folder + "/markup.bcf");
					Assert.Equal("Beam clash", markup.Root.Element("Topic").Element("Title").Value);
					Assert.Equal(folder, markup.Root.Element("Topic").Attribute("Guid").Value);
					Assert.Equal("check the beam", markup.Root.Element("Comment").Element("Comment").Value);
					Assert.Equal("InProgress", markup.Root.Element("Comment").Element("VerbalStatus").Value);
					var view = Entry(zip, folder + "/viewpoint.bcfv");
					var x = (double)view.Root.Element("PerspectiveCamera").Element("CameraViewPoint").Element("X");
					// The position is written converted from feet to metres: 10 × 0.3048 = 3.048,
					// compared to 4 decimals.
					Assert.Equal(10 * 0.3048, x, 4);
					// Size is the entry's uncompressed length, the four bytes given in AddMarker.
					Assert.Equal(4, zip.GetEntry(folder + "/snapshot.png").Size);
				}
			}
		}

		[Fact]
		public void ImportedBcfTopicBecomesAMarker()
		{
			using (var dir = new TestDir())
			{
				MarkerAPI.Cache.FolderStorage.folder_path = dir.Path;
				var api = Marker.api;
				api.OpenProject(new ProjectReference(null, dir.File("a.vimproj")), null, false, true, false);
				var m = AddMarker(api, "Beam clash");
				m.Status = Marker.StatusEnum.Solved;
				m.Lines = new List<Marker.Line> { new Marker.Line(0, new Marker.Vector3 { x = 1 }, new Marker.Vector3 { x = 2, z = 3 }) };
				m.setSectioncuts(1, new List<SMarker.Plane> { new SMarker.Plane { normal = new SMarker.Vector3 { z = 1 }, dist = 4 } });
				var file = dir.File("issues.bcfzip");
				new MarkerAPI.ExportFile(new List<Marker> { m }, true, file, null, r => { });
				api.CloseProject();

				// Importing into a second project shows the marker comes from the file, not from
				// the first project's cache.
				api.OpenProject(new ProjectReference(null, dir.File("b.vimproj")), null, false, true, false);
				Assert.True(api.ImportFromBCF(file, false));
				List<Marker> all;
				api.GetAllLoaded(out all);
				Assert.Single(all);
				Assert.Equal("Beam clash", all[0].Title);
				// The import converts back: 3.048 m reads as 10 again.
				Assert.Equal(10f, all[0].Camera.Position.x, 3);
				Assert.Equal("check the beam", ((Marker.TextComment)all[0].Comments[0]).Text);
				Assert.Equal(Marker.StatusEnum.Solved, all[0].Status);
				var line = Assert.Single(all[0].Lines);
				Assert.Equal(2f, line.End.x, 3);
				Assert.Equal(3f, line.End.z, 3);
				var plane = Assert.Single(all[0].Sectioncuts);
				Assert.Equal(1f, plane.normal.z, 3);
				Assert.Equal(4f, plane.dist, 3);
				// A missing file makes the import return false.
				Assert.False(api.ImportFromBCF(dir.File("none.bcfzip"), false));
				api.CloseProject();
			}
		}
	}
}
