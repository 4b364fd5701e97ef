using System.Text;
using Xunit;

namespace vim.Tests
{
	public class HashTests
	{
		[Fact]
		public void IncrementalHashOfPiecesMatchesWholeHash()
		{
			Assert.Equal(Hash.Long("building model"), Hash.incLong(Hash.Long("building "), "model"));
			Assert.NotEqual(Hash.Long("a"), Hash.Long("b"));
			Assert.Equal(Hash.Long(Encoding.UTF8.GetBytes("abc")), Hash.Long(Encoding.UTF8.GetBytes("abc")));
		}
	}
}
