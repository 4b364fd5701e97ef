/*
 * Converts scene values to and from the space-separated text they are stored in, and formats sets,
 * dictionaries, byte sizes and chunk hashes. Vectors, matrices, colors and floats are written in
 * invariant culture with nine significant digits, and the toVector and toMatrix3x3 parsers read
 * that same form back. String dictionaries and ulong sets are joined with a soft-hyphen delimiter,
 * which tryParse for HashSet splits again. ToSizeString and writeChunk reuse static StringBuilders
 * instead of allocating one per call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;
using LitJson;
using ralveto;
using ralveto.scene;

namespace amazon.lib {
	public static class Extensions {
		/// <summary>
		/// Soft hyphen placed after every key, value or set entry, so joined output always ends
		/// with one.
		/// </summary>
		internal const char dictDelimeter = '\u00AD';
		private static StringBuilder sb1 = new StringBuilder();
		internal static object tmpBufLock = new object();
		internal static byte[] tmpReadBuf = new byte[65536];
		/// <summary>
		/// Captures as group id a run of digits that has whitespace, a double quote or a literal
		/// '|' on each side; inside brackets '|' is a plain character, not alternation.
		/// </summary>
		private static System.Text.RegularExpressions.Regex chunkIdRegex = new System.Text.RegularExpressions.Regex(
			"[\\s|\"](?<id>\\d+)[\"|\\s]",
			System.Text.RegularExpressions.RegexOptions.CultureInvariant);
		/// <summary>
		/// Stripped from both ends before ulong parsing, so a token cut from JSON text such as
		/// "42", reads as 42.
		/// </summary>
		private static char[] trimChars = new char[] { '"', ',', ' ', '\t' };
		private static StringBuilder sb = new StringBuilder();
		private static StringBuilder sb2 = new StringBuilder();

		/// <summary>
		/// Returns false with id 0 for empty, negative, non-numeric or out-of-range text.
		/// </summary>
		public static bool tryParse(this string input, out ulong id) {
			id = 0;
			input = input.Trim(trimChars);
			if (!ulong.TryParse(input, out id)) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Expects exactly two space-separated numbers; any other count returns (0,0), and a
		/// component that fails to parse stays 0.
		/// </summary>
		public static Vector2 toVector2(this string value) {
			var parts = value.Split(new char[] { ' ' },
						StringSplitOptions.RemoveEmptyEntries);
			var v = new Vector2();
			if (parts.Length == 2) {
				float.TryParse(parts[0], NumberStyles.Any,
					CultureInfo.InvariantCulture.NumberFormat, out v.x);
				float.TryParse(parts[1], NumberStyles.Any,
					CultureInfo.InvariantCulture.NumberFormat, out v.y);
			}
			return v;
		}

		/// <summary>
		/// Same rules as toVector2 with three components, so "1 2" gives (0,0,0).
		/// </summary>
		public static Vector3 toVector3(this string value) {
			var parts = value.Split(new char[] { ' ' },
						StringSplitOptions.RemoveEmptyEntries);
			var v = new Vector3();
			if (parts.Length == 3) {
				float.TryParse(parts[0], NumberStyles.Any,
					CultureInfo.InvariantCulture.NumberFormat, out v.x);
				float.TryParse(parts[1], NumberStyles.Any,
					CultureInfo.InvariantCulture.NumberFormat, out v.y);
				float.TryParse(parts[2], NumberStyles.Any,
					CultureInfo.InvariantCulture.NumberFormat, out v.z);
			}
			return v;
		}

		/// <summary>
		/// Reads nine numbers in row order _11, _12, _13, _21 and so on; any other count sets the
		/// diagonal to 1 instead.
		/// </summary>
		public static Matrix3x3 toMatrix3x3(this string value) {
			var parts = value.Split(new char[] { ' ' },
						StringSplitOptions.RemoveEmptyEntries);
			var v = new Matrix3x3();
			if (parts.Length == 9) {
				float.TryParse(parts[0], NumberStyles.Any,
					CultureInfo.InvariantCulture.NumberFormat, out v._11);
				float.TryParse(parts[1], NumberStyles.Any,
					CultureInfo.InvariantCulture.NumberFormat, out v._12);
				float.TryParse(parts[2], NumberStyles.Any,
					CultureInfo.InvariantCulture.NumberFormat, out v._13);
				float.TryParse(parts[3], NumberStyles.Any,
					CultureInfo.InvariantCulture.NumberFormat, out v._21);
				float.TryParse(parts[4], NumberStyles.Any,
					CultureInfo.InvariantCulture.NumberFormat, out v._22);
				float.TryParse(parts[5], NumberStyles.Any,
					CultureInfo.InvariantCulture.NumberFormat, out v._23);
				float.TryParse(parts[6], NumberStyles.Any,
					CultureInfo.InvariantCulture.NumberFormat, out v._31);
				float.TryParse(parts[7], NumberStyles.Any,
					CultureInfo.InvariantCulture.NumberFormat, out v._32);
				float.TryParse(parts[8], NumberStyles.Any,
					CultureInfo.InvariantCulture.NumberFormat, out v._33);
			} else {
				v._11 = v._22 = v._33 = 1;
			}
			return v;
		}

		/// <summary>
		/// Pairs entries as key, value, key, value: ["a","1","b","2"] gives a=1 and b=2.
		/// </summary>
		public static NameValueCollection toNameValueCollection(
				this string[] value) {
			var args = new NameValueCollection(value.Length / 2);
			for (int i = 0; i < value.Length; i += 2) {
				args.Add(value[i], value[i + 1]);
			}
			return args;
		}

		public static string toString(this Vector2 v) {
			var str = new StringBuilder(64);
			str.Append(v.x.toString());
			str.Append(" ");
			str.Append(v.y.toString());
			return str.ToString();
		}

		public static string toString(this Vector3 v) {
			var str = new StringBuilder(64);
			str.Append(v.x.toString());
			str.Append(" ");
			str.Append(v.y.toString());
			str.Append(" ");
			str.Append(v.z.toString());
			return str.ToString();
		}

		/// <summary>
		/// A supplied builder is appended to, not cleared, and the returned string includes
		/// whatever it already held.
		/// </summary>
		public static string toString(this Vector4 v, StringBuilder str = null) {
			if (str == null) {
				str = new StringBuilder(64);
			}
			str.Append(v.x.toString());
			str.Append(" ");
			str.Append(v.y.toString());
			str.Append(" ");
			str.Append(v.z.toString());
			str.Append(" ");
			str.Append(v.w.toString());
			return str.ToString();
		}

		/// <summary>
		/// Nine significant digits are enough to round-trip any float, and invariant culture keeps
		/// '.' as the decimal separator so the parsers above can read the text back.
		/// </summary>
		public static string toString(this float v) {
			return v.ToString("g9", CultureInfo.InvariantCulture.NumberFormat);
		}

		/// <summary>
		/// Joins values with single spaces; an empty array gives an empty string.
		/// </summary>
		public static string toString(this ulong[] arr) {
			if (arr.Length == 0) {
				return string.Empty;
			}
			var str = new StringBuilder(arr.Length * 2);
			str.Append(arr[0]);
			for (int i = 1; i < arr.Length; i++) {
				str.Append(" ");
				str.Append(arr[i]);
			}
			return str.ToString();
		}

		public static string toString(this int[] arr) {
			if (arr.Length == 0) {
				return string.Empty;
			}
			var str = new StringBuilder(arr.Length * 2);
			str.Append(arr[0]);
			for (int i = 1; i < arr.Length; i++) {
				str.Append(" ");
				str.Append(arr[i]);
			}
			return str.ToString();
		}

		public static string toString(this Color value) {
			var builder = new StringBuilder(64);
			builder.Append(value.r.toString());
			builder.Append(" ");
			builder.Append(value.g.toString());
			builder.Append(" ");
			builder.Append(value.b.toString());
			builder.Append(" ");
			builder.Append(value.a.toString());
			return builder.ToString();
		}

		/// <summary>
		/// Each color expands to four numbers, so two colors give eight space-separated values with
		/// no marker between colors.
		/// </summary>
		public static string toString(this Color[] arr) {
			if (arr.Length == 0) {
				return string.Empty;
			}
			var str = new StringBuilder(arr.Length * 2);
			str.Append(arr[0].toString());
			for (int i = 1; i < arr.Length; i++) {
				str.Append(" ");
				str.Append(arr[i].toString());
			}
			return str.ToString();
		}

		public static string toString(this Matrix3x3 v) {
			var str = new StringBuilder(128);
			str.Append(v._11.toString());
			str.Append(" ");
			str.Append(v._12.toString());
			str.Append(" ");
			str.Append(v._13.toString());
			str.Append(" ");
			str.Append(v._21.toString());
			str.Append(" ");
			str.Append(v._22.toString());
			str.Append(" ");
			str.Append(v._23.toString());
			str.Append(" ");
			str.Append(v._31.toString());
			str.Append(" ");
			str.Append(v._32.toString());
			str.Append(" ");
			str.Append(v._33.toString());
			return str.ToString();
		}

		/// <summary>
		/// Every key and every value is followed by the delimiter, so {a:1} gives a, delimiter, 1,
		/// delimiter.
		/// </summary>
		public static string toString(this IDictionary<string, string> v) {
			var str = new StringBuilder(v.Count * 32);
			foreach (var o in v) {
				str.Append(o.Key);
				str.Append(dictDelimeter);
				str.Append(o.Value);
				str.Append(dictDelimeter);
			}
			return str.ToString();
		}

		/// <summary>
		/// Each id is followed by the delimiter; tryParse for HashSet reverses this.
		/// </summary>
		public static string toString(this HashSet<ulong> v) {
			var str = new StringBuilder(v.Count * 20);
			foreach (ulong i in v) {
				str.Append(i.ToString(CultureInfo.InvariantCulture));
				str.Append(dictDelimeter);
			}
			return str.ToString();
		}

		/// <summary>
		/// Empty and non-numeric pieces are skipped and the result is always true, so an empty
		/// string yields an empty set.
		/// </summary>
		public static bool tryParse(this string s, out HashSet<ulong> v) {
			v = new HashSet<ulong>(vim.UInt64Comparer.Instance);
			var s2 = s.Split(new char[] { dictDelimeter },
						StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < s2.Length; i++) {
				ulong val;
				if (ulong.TryParse(s2[i], out val)) {
					v.Add(val);
				}
			}
			return true;
		}

		/// <summary>
		/// Strings are hashed as text; any other object is passed on as a byte array, which the as
		/// cast makes null for non-array types.
		/// </summary>
		internal static ulong getHash(object data) {
			string ss = data as string;
			if (ss != null) {
				return Hash.Long(ss);
			} else {
				return Hash.Long(data as byte[]);
			}
		}

		/// <summary>
		/// Picks the unit by size: 5000 gives 4.88 KB (three significant digits, current culture),
		/// 500000 gives 488 KB, 50000000 gives 48 828 KB, and 209715200 gives 200 MB.
		/// </summary>
		public static string ToSizeString(this long n) {
			lock (sb2) {
				sb2.Length = 0;
				if (n < 10 * 1024) {
					sb2.Append((1f * n / 1024).ToString("g3",
						CultureInfo.CurrentCulture));
					sb2.Append(" KB");
				} else if (n < 1024 * 1024) {
					sb2.Append(n / 1024);
					sb2.Append(" KB");
				} else if (n < 100 * 1024 * 1024) {
					sb2.Append(n / 1024);
					// Values here are at least 1 MB, so n / 1024 has four or more digits and the
					// space always lands before the last three.
					sb2.Insert(sb2.Length - 3, ' ');
					sb2.Append(" KB");
				} else {
					sb2.Append(n / (1024 * 1024));
					sb2.Append(" MB");
				}
			}
			return sb2.ToString();
		}

		/// <summary>
		/// A zero hash counts as not yet computed: it is calculated from the chunk data, stored
		/// back on the chunk, then written as a decimal JSON string.
		/// </summary>
		public static void writeChunk(this JsonWriter writer, Chunk chunk) {
			sb1.Length = 0;
			if (chunk.Hash == 0) {
				chunk.Hash = getHash(chunk.Data);
			}
			sb1.Append(chunk.Hash);
			writer.Write(sb1.ToString());
		}

		/// <summary>
		/// Writes each pair as a multipart form field, ahead of the file parts; the closing boundary
		/// is left to the caller.
		/// </summary>
		internal static void WriteMultipartFormData(this Dictionary<string, string> fields, System.IO.Stream stream, string boundary) {
			foreach (var pair in fields) {
				// Each field becomes a boundary line, a Content-Disposition header with the key as
				// name, a blank line and the value, all encoded as UTF-8.
				var part = Encoding.UTF8.GetBytes(string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n", boundary, pair.Key, pair.Value));
				stream.Write(part, 0, part.Length);
			}
		}

		/// <summary>A storage path part with '/' separators and no leading '/'.</summary>
		internal static string PathCleanUp(this string path) {
			// Backslashes become '/' before trimming, so leading backslashes are removed too:
			// "\dir\f.txt" gives "dir/f.txt".
			return path.Replace('\\', '/').TrimStart('/');
		}
	}
}
