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
				// The repetitive text lets the compressed file come in under a quarter of the
				// original's size.
				for (int i = 0; i < 2000; i++)
					text.AppendLine("wall " + i + " level " + (i % 7));
				var original = Encoding.UTF8.GetBytes(text.ToString());
				File.WriteAllBytes(dir.File("scene.vim"), original);

				Assert.True(LZMA.Lzma2Compress(dir.File("scene.vim"), dir.File("scene.lzma")).IsOk);
				Assert.True(new FileInfo(dir.File("scene.lzma")).Length < original.Length / 4);

				amazon.lib.ResultInfo result = new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError);
				using (var done = new ManualResetEvent(false))
				{
					LZMA.RequestLzma2Uncompress(dir.File("scene.lzma"), dir.File("back.vim"), r => { result = r; done.Set(); });
					// Uncompressing reports through a callback. The 10 s cap makes a callback that
					// never comes fail instead of hang.
					Assert.True(done.WaitOne(10000));
				}
				Assert.True(result.IsOk);
				Assert.Equal(original, File.ReadAllBytes(dir.File("back.vim")));
			}
		}

		[Fact]
		public void UncompressingAFileThatIsNotLzmaFails()
		{
			using (var dir = new TestDir())
			{
				File.WriteAllText(dir.File("plain.txt"), "not compressed");
				// result starts as Ok, so only a reported failure passes.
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
