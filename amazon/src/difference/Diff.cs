using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace difference
{
	/// <summary>
	/// Line difference of two texts: the shortest list of deleted and inserted lines that turns
	/// the first text into the second (longest common subsequence, found by the middle snake
	/// search of the O(ND) difference algorithm in linear space).
	/// </summary>
	public class Diff
	{
		/// <summary>One change: deletedA lines of A at StartA replaced by insertedB lines of B at StartB.</summary>
		public struct Item
		{
			/// <summary>Start line number in Data A.</summary>
			public int StartA;
			/// <summary>Start line number in Data B.</summary>
			public int StartB;
			/// <summary>Number of changes in Data A.</summary>
			public int deletedA;
			/// <summary>Number of changes in Data B.</summary>
			public int insertedB;
		}

		/// <summary>
		/// Compares two texts line by line (lines as StringReader.ReadLine splits them). Lines are
		/// compared after trimming (trimSpace), collapsing runs of white space (ignoreSpace) and
		/// lower-casing (ignoreCase). The items come in text order.
		/// </summary>
		public static Item[] DiffText(string TextA, string TextB, bool trimSpace, bool ignoreSpace, bool ignoreCase)
		{
			var codes = new Dictionary<string, int>();
			var A = new DiffData(diffCodes(TextA, codes, trimSpace, ignoreSpace, ignoreCase));
			var B = new DiffData(diffCodes(TextB, codes, trimSpace, ignoreSpace, ignoreCase));

			int max = (A.Length + B.Length + 1) / 2 + 2;
			var down = new int[2 * max + 3];
			var up = new int[2 * max + 3];
			lcs(A, 0, A.Length, B, 0, B.Length, down, up);
			return createDiffs(A, B);
		}

		static int[] diffCodes(string text, Dictionary<string, int> codes, bool trimSpace, bool ignoreSpace, bool ignoreCase)
		{
			var lines = new List<int>();
			using (var reader = new StringReader(text ?? string.Empty))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					if (trimSpace)
						line = line.Trim();
					if (ignoreSpace)
						line = Regex.Replace(line, "\\s+", " ");
					if (ignoreCase)
						line = line.ToLowerInvariant();
					int code;
					if (!codes.TryGetValue(line, out code))
					{
						code = codes.Count;
						codes.Add(line, code);
					}
					lines.Add(code);
				}
			}
			return lines.ToArray();
		}

		// marks in A and B the lines of [lowerA, upperA) and [lowerB, upperB) that are not in their longest common subsequence
		static void lcs(DiffData A, int lowerA, int upperA, DiffData B, int lowerB, int upperB, int[] down, int[] up)
		{
			while (lowerA < upperA && lowerB < upperB && A.data[lowerA] == B.data[lowerB])
			{
				lowerA++;
				lowerB++;
			}
			while (lowerA < upperA && lowerB < upperB && A.data[upperA - 1] == B.data[upperB - 1])
			{
				upperA--;
				upperB--;
			}

			if (lowerA == upperA)
			{
				while (lowerB < upperB)
					B.modified[lowerB++] = true;
			}
			else if (lowerB == upperB)
			{
				while (lowerA < upperA)
					A.modified[lowerA++] = true;
			}
			else
			{
				int startX, startY, endX, endY;
				middleSnake(A, lowerA, upperA, B, lowerB, upperB, down, up, out startX, out startY, out endX, out endY);
				lcs(A, lowerA, startX, B, lowerB, startY, down, up);
				lcs(A, endX, upperA, B, endY, upperB, down, up);
			}
		}

		// the middle snake of an optimal edit path: its lines match, and the parts before and after it can be solved apart
		static void middleSnake(DiffData A, int lowerA, int upperA, DiffData B, int lowerB, int upperB, int[] down, int[] up,
		                        out int startX, out int startY, out int endX, out int endY)
		{
			int N = upperA - lowerA, M = upperB - lowerB;
			int delta = N - M;
			bool odd = (delta & 1) != 0;
			int offset = down.Length / 2;
			int maxD = (N + M + 1) / 2;

			// down[k]: furthest x on diagonal k = x - y from the start; up[k]: furthest distance back from the end on diagonal k of the reversed texts
			down[offset + 1] = 0;
			up[offset + 1] = 0;
			for (int d = 0; d <= maxD; d++)
			{
				for (int k = -d; k <= d; k += 2)
				{
					int x = (k == -d || (k != d && down[offset + k - 1] < down[offset + k + 1]))
						? down[offset + k + 1] : down[offset + k - 1] + 1;
					int y = x - k;
					int sx = x, sy = y;
					while (x < N && y < M && A.data[lowerA + x] == B.data[lowerB + y])
					{
						x++;
						y++;
					}
					down[offset + k] = x;
					if (odd && Math.Abs(delta - k) <= d - 1 && x + up[offset + delta - k] >= N)
					{
						startX = lowerA + sx; startY = lowerB + sy;
						endX = lowerA + x; endY = lowerB + y;
						return;
					}
				}
				for (int k = -d; k <= d; k += 2)
				{
					int x = (k == -d || (k != d && up[offset + k - 1] < up[offset + k + 1]))
						? up[offset + k + 1] : up[offset + k - 1] + 1;
					int y = x - k;
					int sx = x, sy = y;
					while (x < N && y < M && A.data[upperA - 1 - x] == B.data[upperB - 1 - y])
					{
						x++;
						y++;
					}
					up[offset + k] = x;
					if (!odd && Math.Abs(delta - k) <= d && x + down[offset + delta - k] >= N)
					{
						startX = upperA - x; startY = upperB - y;
						endX = upperA - sx; endY = upperB - sy;
						return;
					}
				}
			}
			throw new InvalidOperationException("Diff: no middle snake");
		}

		static Item[] createDiffs(DiffData A, DiffData B)
		{
			var items = new List<Item>();
			int lineA = 0, lineB = 0;
			while (lineA < A.Length || lineB < B.Length)
			{
				if (lineA < A.Length && !A.modified[lineA] && lineB < B.Length && !B.modified[lineB])
				{
					lineA++;
					lineB++;
					continue;
				}
				int startA = lineA, startB = lineB;
				while (lineA < A.Length && (lineB >= B.Length || A.modified[lineA]))
					lineA++;
				while (lineB < B.Length && (lineA >= A.Length || B.modified[lineB]))
					lineB++;
				if (startA < lineA || startB < lineB)
					items.Add(new Item { StartA = startA, StartB = startB, deletedA = lineA - startA, insertedB = lineB - startB });
			}
			return items.ToArray();
		}
	}
}
