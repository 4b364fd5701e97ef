using System.Collections.Generic;
using Xunit;

namespace amazon.Tests
{
	public class DiffTests
	{
		[Fact]
		public void DiffOfTwoScenesGivesTheChangedLines()
		{
			var a = "{\n\"Objects\":[\n1,\n2,\n3,\n4\n],\n\"Lights\":[\n7\n]\n}";
			var b = "{\n\"Objects\":[\n1,\n3,\n4,\n5\n],\n\"Lights\":[\n  7\n]\n}";
			var items = difference.Diff.DiffText(a, b, true, true, true);
			// "2," went; "4" became "4," and "5"
			var linesA = a.Split('\n');
			var linesB = b.Split('\n');
			var rebuilt = new List<string>();
			int lineA = 0;
			foreach (var item in items)
			{
				while (lineA < item.StartA)
					rebuilt.Add(linesA[lineA++]);
				lineA += item.deletedA;
				for (int i = 0; i < item.insertedB; i++)
					rebuilt.Add(linesB[item.StartB + i]);
			}
			while (lineA < linesA.Length)
				rebuilt.Add(linesA[lineA++]);
			Assert.Equal(2, items.Length);
			Assert.Equal(3, items[0].StartA);
			Assert.Equal(1, items[0].deletedA);
			Assert.Equal(0, items[0].insertedB);
			Assert.Equal(1, items[1].deletedA);
			Assert.Equal(2, items[1].insertedB);
			// the indented "  7" equals "7" when spaces are trimmed
			Assert.Equal(new[] { "{", "\"Objects\":[", "1,", "3,", "4,", "5", "],", "\"Lights\":[", "7", "]", "}" }, rebuilt.ToArray());
		}
	}
}
