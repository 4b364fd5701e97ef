using System.IO;
using System.Text;
using Xunit;

namespace vim.Tests
{
	public class HashTests
	{
		[Fact]
		public void IncrementalHashOfPiecesMatchesWholeHash()
		{
			// incLong continues a hash: hashing "building " and then "model" equals hashing
			// "building model" at once.
			Assert.Equal(Hash.Long("building model"), Hash.incLong(Hash.Long("building "), "model"));
			Assert.NotEqual(Hash.Long("a"), Hash.Long("b"));
			Assert.Equal(Hash.Long(Encoding.UTF8.GetBytes("abc")), Hash.Long(Encoding.UTF8.GetBytes("abc")));
		}

		[Fact]
		public void FileHashIsZeroForAMissingFileAndCoversOnlyTheFilesBytes()
		{
			using (var dir = new TestDir())
			{
				// A missing file hashes to 0 rather than throwing.
				Assert.Equal(0UL, Hash.file(0, dir.File("missing.png")));
				File.WriteAllText(dir.File("a.txt"), "abc");
				// With 0 and 100 passed, the 3-byte file's hash equals the plain hash of its
				// bytes.
				Assert.Equal(Hash.Long(Encoding.UTF8.GetBytes("abc")), Hash.file(0, dir.File("a.txt"), 100));
			}
		}
	}
}
