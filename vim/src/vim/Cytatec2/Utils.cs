/*
 * Binary helpers shared by the savers, built on BinaryWriter. Strings are stored as an int byte
 * count followed by UTF-8 bytes with no byte-order mark, and lists as an int count followed by the
 * elements. An optional component reference is a flag byte plus a 16-byte Guid. The is_equal
 * helpers compare arrays element by element within a tolerance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace vim.Cytatec2
{
    internal static class Utils
    {
        /// <summary>
        /// Passing false means no byte-order mark is emitted, so the lengths from GetStringLengt
        /// match the bytes WriteString writes.
        /// </summary>
        static readonly UTF8Encoding EncodingUTF8 = new UTF8Encoding(false);

        public static void WriteGuide(Guid guid, System.IO.BinaryWriter writer)
        {
            byte[] arr = guid.ToByteArray();
            writer.Write(arr);
        }
        /// <summary>
        /// Writes only the first count elements and no count prefix.
        /// </summary>
        public static void WriteFloatArray(float[] arr, int count, System.IO.BinaryWriter writer)
        {
            for (int i = 0; i < count; i++)
                writer.Write(arr[i]);
        }

        public static void WriteDoubleArray(double[] arr, int count, System.IO.BinaryWriter writer)
        {
            for (int i = 0; i < count; i++)
                writer.Write(arr[i]);
        }


        /// <summary>
        /// Counts bytes, not characters: "é" gives 2. Null gives 0, which matches what WriteString
        /// writes for null.
        /// </summary>
        public static int GetStringLengt(string str)
        {
            return str == null ? 0 : EncodingUTF8.GetBytes(str).Length;
        }

        public static void WriteString(string str, System.IO.BinaryWriter writer)
        {
            // Null is written as an empty string, so it appears as a zero length with no bytes
            // following.
            if (str == null) str = string.Empty;
            byte[] arr = EncodingUTF8.GetBytes(str);
            writer.Write(arr.Length);
            writer.Write(arr);
        }

        public static void WriteListUint(IList<uint> array, BinaryWriter writer)
    {
        writer.Write((int)array.Count);			// ElementsCount
	    for(int i=0; i<array.Count; ++i)
	    {
		    writer.Write(array[i]);	// Element
	    }							
    }
        public static void WriteListDoubleToFloat(IList<double> array, BinaryWriter writer)
        {
            writer.Write((int)array.Count);			// ElementsCount
            for (int i = 0; i < array.Count; ++i)
            {
                writer.Write((float)array[(i)]);	// Element
            }
        }
        /// <summary>
        /// Writes a single 0 byte for null, otherwise 1 followed by the component's 16 Guid bytes.
        /// Reading Id may compute the id for components that derive it lazily.
        /// </summary>
        internal static void WriteComponentGuide(IComponent c, BinaryWriter writer)
        {
            if(c == null)
                writer.Write((byte)0);
            else
            {
                writer.Write((byte)1);
                WriteGuide(c.Id, writer);
            }
        }

        /// <summary>
        /// Writes count, then the sequence 0, 1, ..., count-1 as uint; count 3 writes 3, 0, 1, 2. A
        /// count of zero or less writes only the count.
        /// </summary>
        public static void WriteIndexArray(int count, BinaryWriter writer)
        {
            writer.Write(count);
            for (uint i = 0; i < count; i++)
                writer.Write(i);
        }

        /// <summary>
        /// Null writes a zero count, the same bytes as an empty dictionary. Entries follow in the
        /// dictionary's enumeration order.
        /// </summary>
        public static void WriteDescriptor(Dictionary<uint, string> props, BinaryWriter writer)
        {
            if (props == null)
            {
                writer.Write(0);
                return;
            }
            writer.Write(props.Count);
            foreach (KeyValuePair<uint, string> p in props)
            {
                writer.Write(p.Key);
                Utils.WriteString(p.Value, writer);
            }
        }
        /// <summary>
        /// The same reference, including both null, is equal, while one null or a length mismatch
        /// is not. Otherwise each pair must differ by at most eps: {1f} and {1.0000005f} differ by
        /// 5e-7 and compare equal.
        /// </summary>
        public static bool is_equalF(float[] a1, float[] a2, float eps = 1e-6f)
        {
            if (a1 == a2) return true;
            if (a1 == null || a2 == null || a1.Length != a2.Length)
                return false;
            for (int i = 0; i < a1.Length; ++i)
                if (Math.Abs(a1[i] - a2[i]) > eps) return false;
            return true;
        }
        /// <summary>
        /// The default eps is the float 1e-6 widened to double, so it is close to 1e-6 but not
        /// exactly 1e-6.
        /// </summary>
        public static bool is_equalD(double[] a1, double[] a2, double eps = (double)1e-6f)
        {
            if (a1 == a2) return true;
            if (a1 == null || a2 == null || a1.Length != a2.Length)
                return false;
            for (int i = 0; i < a1.Length; ++i)
                if (Math.Abs(a1[i] - a2[i]) > eps) return false;
            return true;
        }
    }
}
