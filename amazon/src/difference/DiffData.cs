using System;
using amazon.lib;

namespace difference
{
	/// <summary>Data on one input file being compared.  
	/// </summary>
	internal class DiffData
	{
		/// <summary>Number of elements (lines).</summary>
		internal int Length;

		/// <summary>Buffer of numbers that will be compared.</summary>
		internal int[] data;

		/// <summary>
		/// Array of booleans that flag for modified data.
		/// This is the result of the diff.
		/// This means deletedA in the first Data or inserted in the second Data.
		/// </summary>
		internal bool[] modified;

		/// <summary>
		/// Initialize the Diff-Data buffer.
		/// </summary>
		/// <param name="initData">reference to the buffer</param>
		internal DiffData(int[] initData)
		{
			// The array is kept by reference, not copied.
			data = initData;
			// Length is fixed here, so later growth of the buffer is ignored.
			Length = initData.Length;
			// Initialize the array of modification flags, leave an extra
			// unused element at either end of the array.  This is userful
			// when shifting changes up or down to find the "best" unified
			// diff.
			modified = new bool[Length + 2];
		}
	} // end class DiffData
}
