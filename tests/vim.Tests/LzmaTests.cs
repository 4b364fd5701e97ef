/*
 * Tests LZMA's LZMA2 file compression: a synchronous compress followed by an asynchronous
 * uncompress that must give back the same bytes, a cancelled request that is still waiting in the
 * queue, and uncompressing a file that is not LZMA. The asynchronous requests answer through a
 * callback, which the tests turn into a blocking wait with ManualResetEvent and a timeout. Every
 * file lives in a TestDir disposed at the end of each test.
 */
using System.IO;
using System.Text;
using System.Threading;
using ralveto;
using Xunit;

namespace vim.Tests
{
	public class LzmaTests
	{
		[Fact]
		public void CompressedFileUncompressesToTheSameBytes()
		{
			using (var dir = new TestDir())
			{
				var text = new StringBuilder();
				// 2000 short, repetitive lines compress well, which the check of less than a
				// quarter of the size relies on.
				for (int i = 0; i < 2000; i++)
					text.AppendLine("wall " + i + " level " + (i % 7));
				var original = Encoding.UTF8.GetBytes(text.ToString());
				File.WriteAllBytes(dir.File("scene.vim"), original);

				Assert.True(LZMA.Lzma2Compress(dir.File("scene.vim"), dir.File("scene.lzma")).IsOk);
				Assert.True(new FileInfo(dir.File("scene.lzma")).Length < original.Length / 4);

				// Starts as an error so that a callback that never runs cannot pass the IsOk
				// check.
				amazon.lib.ResultInfo result = new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError);
				using (var done = new ManualResetEvent(false))
				{
					LZMA.RequestLzma2Uncompress(dir.File("scene.lzma"), dir.File("back.vim"), r => { result = r; done.Set(); });
					Assert.True(done.WaitOne(10000));
				}
				Assert.True(result.IsOk);
				Assert.Equal(original, File.ReadAllBytes(dir.File("back.vim")));
			}
		}

		[Fact]
		public void CancellingAQueuedCompressionAnswersAtOnceAndWritesNothing()
		{
			using (var dir = new TestDir())
			using (var firstRunning = new ManualResetEvent(false))
			using (var release = new ManualResetEvent(false))
			using (var firstDone = new ManualResetEvent(false))
			using (var secondDone = new ManualResetEvent(false))
			{
				// One MiB of seeded random bytes, so the input is the same on every run.
				var data = new byte[1 << 20];
				new System.Random(1).NextBytes(data);
				File.WriteAllBytes(dir.File("big.vim"), data);
				File.WriteAllText(dir.File("small.vim"), "wall 1 level 0");
				amazon.lib.ResultInfo firstResult = amazon.lib.ResultInfo.Ok, secondResult = amazon.lib.ResultInfo.Ok;

				// The first compression reports progress and holds there, so the second one waits in the queue.
				var first = new ProgressAsync(p => { firstRunning.Set(); release.WaitOne(); }, false);
				// The progress callback blocks on release, holding the first job and keeping the
				// worker busy.
				LZMA.RequestLzma2Compress(dir.File("big.vim"), dir.File("big.lzma"), r => { firstResult = r; firstDone.Set(); }, first);
				Assert.True(firstRunning.WaitOne(10000));
				var second = new ProgressAsync(null, false);
				LZMA.RequestLzma2Compress(dir.File("small.vim"), dir.File("small.lzma"), r => { secondResult = r; secondDone.Set(); }, second);
				// Cancelled while still queued behind the held first job.
				second.CancelRequest();
				// Measured before release, so it proves the cancel is answered without waiting for
				// the queue to move.
				bool secondAnsweredWhileQueued = secondDone.WaitOne(5000);
				release.Set();
				Assert.True(firstDone.WaitOne(20000));
				Assert.True(secondDone.WaitOne(20000));

				Assert.True(secondAnsweredWhileQueued);
				Assert.Equal(amazon.lib.Result.UserCancel, secondResult.res);
				Assert.False(File.Exists(dir.File("small.lzma")));
				Assert.True(firstResult.IsOk);
			}
		}

		[Fact]
		public void UncompressingAFileThatIsNotLzmaFails()
		{
			using (var dir = new TestDir())
			{
				File.WriteAllText(dir.File("plain.txt"), "not compressed");
				// Starts as Ok, so the final assertion can only pass if the callback reports a
				// failure.
				amazon.lib.ResultInfo result = amazon.lib.ResultInfo.Ok;
				using (var done = new ManualResetEvent(false))
				{
					LZMA.RequestLzma2Uncompress(dir.File("plain.txt"), dir.File("out.bin"), r => { result = r; done.Set(); });
					Assert.True(done.WaitOne(10000));
				}
				Assert.False(result.IsOk);
			}
		}
	}
}
