/*
 * Helpers that turn a chunk's data into text for line diffs and for logging.
 */
using ralveto.scene;
using System;
using ChunkID = System.UInt64;
using IntPair = System.Collections.Generic.KeyValuePair<int, int>;
using System.Collections.Generic;
using ralveto.difference;

namespace amazon.lib.difference
{
	public static class Utils
	{
		/// <summary>
		/// For string data, commas become line breaks and braces become spaces, so each field lands
		/// on its own line. A null chunk or null data gives an empty string.
		/// </summary>
		public static string chunk2string(Chunk value)
		{
			if ( value == null || value.Data == null)
				return string.Empty;
			return value.Data is string ? (value.Data as string).Replace(',', '\n').Replace('{', ' ').Replace('}', ' ') : value.Data.ToString();
		}

		/// <summary>
		/// Null gives a single empty element, and non-string data gives one element from its
		/// ToString.
		/// </summary>
		public static string[] Split(this Chunk value)
		{
			if (value == null || value.Data == null)
				return new string[] { string.Empty };
			return value.Data is string ? (value.Data as string).Split(new char[] { ',' }) : new string[] { value.Data.ToString() };
		}

		private static void printArray(string name, List<string> lst)
		{
			if (lst != null)
			{
				Log.PushIndent(2);
				Log.Write(name);
				foreach (string value in lst)
				{
					Log.Write("{0}", value);
				}
				Log.PopIndent();
			}
		}

		public static void PrintCatDiffs(string key, Changes lst)
		{
			if (!string.IsNullOrEmpty(key))
				Log.Write(key);
			if (lst != null)
			{
				if (lst.inserted != null && lst.inserted.Count > 0)
				{
				}
				if (lst.deleted != null && lst.deleted.Count > 0)
				{
				}
			}
		}
	}
}
