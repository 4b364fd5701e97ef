/*
 * Tests the project storage code against S3Sample.LocalClient, an S3 client that keeps objects as
 * files under a folder. Each test instance gets its own temporary folder, which Dispose removes.
 * Objects are written through the client first. Steps that need the storage connection then run
 * inside S3Sample.Process with ConnectS3 over that same folder, so the project code reads what the
 * client wrote. The tests cover object put, list, get and delete, scene folders, scene tables
 * rebuilt from stored diffs, item downloads and a failed upload.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Amazon.S3;
using Amazon.S3.Model;
using amazon.lib;
using Xunit;

namespace amazon.Tests
{
	public class StorageTests : IDisposable
	{
		const string Bucket = "projects";
		/// <summary>
		/// xUnit makes a new class instance for each test, so every test gets a fresh, unique
		/// folder.
		/// </summary>
		readonly string folder = Path.Combine(Path.GetTempPath(), "amazon_tests_" + Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		/// <summary>
		/// The hash is optional; when given it is stored as the "Hash" metadata entry that the get
		/// at the test's read step checks.
		/// </summary>
		static void put(IAmazonS3 client, string key, string text, string hash = null)
		{
			var request = new PutObjectRequest { BucketName = Bucket, Key = key, InputStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) };
			if (hash != null)
				request.Metadata.Add("Hash", hash);
			client.PutObject(request);
		}

		[Fact]
		public void LocalStorageStoresListsReadsAndDeletesAProjectsObjects()
		{
			using (IAmazonS3 client = new S3Sample.LocalClient(folder))
			{
				put(client, "p1/vims/1", "scene one", "11");
				put(client, "p1/vims/2", "scene two");
				put(client, "p1/settings", "{}");
				put(client, "p2/vims/1", "other project");

				// the objects sit in the project's folder of the local storage path
				Assert.True(File.Exists(Path.Combine(folder, "p1", "vims", "1")));

				// The prefix keeps p1/settings and everything under p2 out of the listing, so only
				// the two scene objects come back, in key order.
				var listed = client.ListObjects(new ListObjectsRequest { BucketName = Bucket, Prefix = "p1/vims/" });
				Assert.Equal(new[] { "p1/vims/1", "p1/vims/2" }, listed.S3Objects.Select(o => o.Key).ToArray());
				// "scene one" is 9 UTF-8 bytes, so the listed size is 9.
				Assert.Equal(9, listed.S3Objects[0].Size);

				using (var got = client.GetObject(new GetObjectRequest { BucketName = Bucket, Key = "p1/vims/1" }))
				{
					Assert.Equal("scene one", new StreamReader(got.ResponseStream).ReadToEnd());
					Assert.Equal("11", got.Metadata["Hash"]);
				}

				var deleted = client.DeleteObjects(new DeleteObjectsRequest
				{
					BucketName = Bucket,
					Objects = { new KeyVersion { Key = "p1/vims/1" }, new KeyVersion { Key = "p1/vims/2" } },
				});
				// Both keys were deleted, which empties p1/vims/ while the p2 object stays.
				Assert.Equal(2, deleted.DeletedObjects.Count);
				Assert.Empty(client.ListObjects(new ListObjectsRequest { BucketName = Bucket, Prefix = "p1/vims/" }).S3Objects);
				Assert.Single(client.ListObjects(new ListObjectsRequest { BucketName = Bucket, Prefix = "p2/" }).S3Objects);

				// Reading a deleted key throws rather than returning an empty response, with
				// NotFound as its status.
				var missing = Assert.Throws<AmazonS3Exception>(() => client.GetObject(new GetObjectRequest { BucketName = Bucket, Key = "p1/vims/1" }));
				Assert.Equal(System.Net.HttpStatusCode.NotFound, missing.StatusCode);

				// a link to an object of the local storage is a file URL
				var url = client.GetPreSignedURL(new GetPreSignedUrlRequest { BucketName = Bucket, Key = "p1/settings", Expires = DateTime.UtcNow.AddMinutes(5) });
				Assert.Equal("{}", File.ReadAllText(new Uri(url).LocalPath));
			}
		}

		[Fact]
		public void CreatedSceneFolderTakesTheSceneThatOpenReads()
		{
			// as the demo project does: the storage is created on the project's scene folder
			var created = vim.FolderStorage.Create(Path.Combine(folder, vim.Storage.SceneDirName));
			using (var stream = created.CreateEntry(vim.Storage.SceneFileName))
				vim.SceneDef.Serialize(stream, created.sceneDef);
			// The storage was created on the SceneDirName subfolder, yet Open is given the parent
			// folder and still finds the scene written there.
			Assert.Equal(1, vim.FolderStorage.Open(folder).sceneDef.major_version);
		}

		// a revision of a scene's table: compressed, a line diff to the one before when storediff is set
		static void putTable(IAmazonS3 client, int revision, byte[] data, bool storediff)
		{
			// Each revision is its own object, the table name followed by the number, e.g.
			// "s/vimTable3"; the "storediff" metadata set to "1" marks a diff body.
			var request = new PutObjectRequest { BucketName = S3Sample.ProjectsBucket, Key = "s/vimTable" + revision, InputStream = amazon.lib.Utils.Compress(data) };
			if (storediff)
				request.Metadata.Add("storediff", "1");
			client.PutObject(request);
		}

		[Fact]
		public void SceneTableIsRebuiltFromTheNewestFullCopyAboveTheLocalOne()
		{
			// revision 2 is a full copy; revision 3 changes its last value from 3 to 4
			var diff = new MemoryStream();
			using (var w = new BinaryWriter(diff, Encoding.UTF8, true))
			{
				// Traced: the lines of revision 2 are "[", "1,", "5,", "3", "]"; StartA 3 picks
				// "3", which the inserted "4" replaces, giving the expected "[\n1,\n5,\n4\n]".
				foreach (int n in new[] { 1, 1, 1, 3, 3 }) // one item: deletedA, insertedB, StartA, StartB
					w.Write(n);
				w.Write("4");
			}
			string local = "[\n1,\n2,\n3\n]", rebuilt = null;
			using (IAmazonS3 client = new S3Sample.LocalClient(folder))
			{
				putTable(client, 2, Encoding.UTF8.GetBytes("[\n1,\n5,\n3\n]"), false);
				putTable(client, 3, diff.ToArray(), true);
			}
			S3Sample.Process(null, () =>
			{
				// Target revision 3, local revision 1: the rebuild starts from full copy 2 and
				// applies diff 3 on top of it.
				rebuilt = BelbevikProject.getRemoteVimTable("s/vimTable", 3, 1, ref local, new BelbevikProgressArgs("test"));
				return ResultInfo.Ok;
			}, folder, S3Sample.ProcessFlags.ConnectS3, "test");

			Assert.Equal("[\n1,\n5,\n4\n]", rebuilt);
			// the local text (revision 1) stays the caller's, for its comparison with the rebuilt one
			Assert.Equal("[\n1,\n2,\n3\n]", local);

			// revision 4 replaces the first line by one that lacks a comma: no line break lies before
			// the error to mend, so the rebuild fails instead of trying again for ever
			diff = new MemoryStream();
			using (var w = new BinaryWriter(diff, Encoding.UTF8, true))
			{
				// StartA and StartB 0 replace the opening "[" with the malformed "[0 7,".
				foreach (int n in new[] { 1, 1, 1, 0, 0 })
					w.Write(n);
				w.Write("[0 7,");
			}
			using (IAmazonS3 client = new S3Sample.LocalClient(folder))
				putTable(client, 4, diff.ToArray(), true);
			Exception failed = null;
			// The rebuild runs on a background thread with a 10 second join, so a rebuild that
			// never ends fails the test instead of hanging it.
			var rebuild = new System.Threading.Thread(() => S3Sample.Process(null, () =>
			{
				string none = null;
				try { BelbevikProject.getRemoteVimTable("s/vimTable", 4, 1, ref none, new BelbevikProgressArgs("test")); }
				catch (Exception e) { failed = e; }
				// The lambda returns Ok even on failure; the error is seen only through 'failed'.
				return ResultInfo.Ok;
			}, folder, S3Sample.ProcessFlags.ConnectS3, "test")) { IsBackground = true };
			rebuild.Start();
			Assert.True(rebuild.Join(10000), "the rebuild of revision 4 ended");
			Assert.IsType<LitJson.JsonException>(failed);
		}

		[Fact]
		public void DownloadedItemsAreReadableWhereALocalCopyIsKept()
		{
			var storage = Path.Combine(folder, "storage");
			using (IAmazonS3 client = new S3Sample.LocalClient(storage))
			{
				put(client, "notes.txt", "notes");
				put(client, "plan.txt", "plan");
			}
			// The local project holds notes.txt but not plan.txt, so one item comes from the local
			// copy and one from storage; both must come back in the requested order.
			using (var project = BelbevikProject.Create(Path.Combine(folder, "house.vzp"), "p9"))
			{
				project.SaveItem("notes.txt", new MemoryStream(Encoding.UTF8.GetBytes("notes")));
				project.FlushAndSave();
				MemoryStream[] items = null;
				// Starting from ERROR_ABORT means the Ok assertion shows DownloadItems set the
				// result itself.
				Result res = Result.ERROR_ABORT;
				S3Sample.Process(null, () =>
				{
					items = project.DownloadItems(new[] { "notes.txt", "plan.txt" }, out res);
					return ResultInfo.Ok;
				}, storage, S3Sample.ProcessFlags.ConnectS3, "test");
				Assert.Equal(Result.Ok, res);
				Assert.Equal(new[] { "notes", "plan" }, items.Select(s => new StreamReader(s).ReadToEnd()).ToArray());
			}
		}

		[Fact]
		public void FailedWatermarkUploadIsReported()
		{
			Directory.CreateDirectory(folder);
			using (var project = BelbevikProject.Create(Path.Combine(folder, "house.vzp"), "p9"))
			{
				project.SaveItem("watermark", new MemoryStream(Encoding.UTF8.GetBytes("mark")));
				project.FlushAndSave();
				// no storage is connected, so the upload fails
				var changes = new BelbevikProject.Changes { flags = BelbevikProject.SceneChangedFlags.Watermark };
				// No S3Sample.Process wraps this call, so PutScene runs without a connection and
				// reports NoConnections.
				Assert.Equal(Result.NoConnections, project.PutScene(ref changes, DateTime.Now, 1, null, new BelbevikProgressArgs("test")));
			}
		}
	}
}
