using System.Collections.Generic;

namespace vim
{
	/// <summary>
	/// Comparer for unsigned and possible signed integer 32-bit values
	/// </summary>
	public class IntComparer : IEqualityComparer<int>
	{
		public IntComparer()
		{
		}

		private static IntComparer instance = new IntComparer();

		public bool Equals(int x, int y)
		{
			return x == y;
		}

		/// <summary>
		/// The hash is the value itself, so equal ints always hash equally and no mixing is done.
		/// </summary>
		public int GetHashCode(int obj)
		{
			return (int)obj;
		}

		public static IntComparer Instance
		{
			get
			{
				return instance;
			}
		}
	}

	/// <summary>
	/// Comparer for unsigned 64-bit values
	/// </summary>
	public class UInt64Comparer : IEqualityComparer<ulong>
	{
		public UInt64Comparer()
		{
		}

		private static UInt64Comparer instance = new UInt64Comparer();

		public bool Equals(ulong x, ulong y)
		{
			return x == y;
		}

		public int GetHashCode(ulong obj)
		{
			// Only the low 32 bits are kept, so keys that differ only in their high half all
			// collide into one bucket.
			return (int)obj;
		}

		public static UInt64Comparer Instance
		{
			get
			{
				return instance;
			}
		}
	}
}
