/*
 * Carries a file name, a list of ItemLocation entries, an optional nested SSheet, a page number,
 * OCR text and a rotation, and converts them to and from protocol buffer fields 1 to 6. The
 * Deserialize overloads funnel into three readers with one shared field switch. They stop at end
 * of stream, after a varint length prefix, or after a caller-given length. Serialize writes the
 * fields back in number order, and IsLocalEquals compares every field, the sheet through its
 * encoded bytes.
 */
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;
using ralveto;
using System.Collections.Generic;

namespace vim
{
	public class SheetLocation
	{
        /// <summary>
        /// Leaves strings, items and sheet null, and page_num and rotation at 0.
        /// </summary>
        public SheetLocation()
        {
        }

        /// <summary>
        /// Nulls are settled first as whole-object rules. Unlike the list-only compares, two null
        /// items lists do not end the check here, so the remaining fields are still compared.
        /// </summary>
        static public bool IsLocalEquals(SheetLocation items0, SheetLocation items1)
        {
            if (items0 == null && items1 != null)
            {
                return false;
            }
            if (items0 != null && items1 == null)
            {
                return false;
            }
            if (items0 == null && items1 == null)
            {
                return true;
            }

            if (items0.items == null && items1.items != null)
            {
                return false;
            }
            if (items0.items != null && items1.items == null)
            {
                return false;
            }

            // Items must match in length and position by position through
            // ItemLocation.IsLocalEquals.
            if (items0.items != null)
            {
                if (items0.items.Count != items1.items.Count)
                {
                    return false;
                }

                int count = items0.items.Count;
                for (int i = 0; i < count; i++)
                {
                    if (!ItemLocation.IsLocalEquals(items0.items[i], items1.items[i]))
                    {
                        return false;
                    }
                }
            }

            // string.Equals is an ordinal, case-sensitive comparison in which null equals only
            // null.
            if (!string.Equals(items0.file_name, items1.file_name))
            {
                return false;
            }
            if (items0.page_num != items1.page_num)
            {
                return false;
            }
            if (!string.Equals(items0.page_ocr, items1.page_ocr))
            {
                return false;
            }
            if (items0.rotation != items1.rotation)
            {
                return false;
            }

            // Sheets are compared by serializing each with SSheet.SerializeToBytes and comparing
            // the arrays through ralveto.Utils.IsEquals, so equality follows the encoded form
            // rather than object identity. A missing sheet passes null.
            byte[] rawSheet0 = null;
            if (items0.sheet != null)
            {
                rawSheet0 = vim.SSheet.SerializeToBytes(items0.sheet);
            }
            byte[] rawSheet1 = null;
            if (items1.sheet != null)
            {
                rawSheet1 = vim.SSheet.SerializeToBytes(items1.sheet);
            }

            return ralveto.Utils.IsEquals(rawSheet0, rawSheet1);
        }

        #region Properties

        public string file_name { get; set; }

        public List<vim.ItemLocation> items { get; set; }
        
        public vim.SSheet sheet { get; set; }

        public int page_num { get; set; }
        
        public string page_ocr { get; set; }

        public int rotation { get; set; }

		#endregion


		public static SheetLocation Deserialize(Stream stream)
		{
			var instance = new SheetLocation();
			Deserialize(stream, instance);
			return instance;
		}

		public static SheetLocation DeserializeLengthDelimited(Stream stream)
		{
			SheetLocation instance = new SheetLocation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SheetLocation DeserializeLength(Stream stream, int length)
		{
			SheetLocation instance = new SheetLocation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SheetLocation Deserialize(byte[] buffer)
		{
			SheetLocation instance = new SheetLocation();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SheetLocation Deserialize(byte[] buffer, SheetLocation instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reading into an existing instance merges: strings and ints take the last value read,
		/// items are appended, and a present sheet is merged into rather than replaced.
		/// </summary>
		public static SheetLocation Deserialize(Stream stream, SheetLocation instance)
		{
			if (instance.items == null)
				instance.items = new List<ItemLocation>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				// Key bytes are field << 3 | wire type. 10, 18, 26 and 42 are fields 1, 2, 3 and 5
				// with length-delimited type 2, and 32 and 48 are fields 4 and 6 as varints (4 <<
				// 3 | 0 = 32).
				switch (keyByte)
				{
					case 10:
						instance.file_name = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.items.Add(vim.ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					case 26:
						if (instance.sheet == null)
							instance.sheet = vim.SSheet.DeserializeLengthDelimited(stream);
						else
							vim.SSheet.DeserializeLengthDelimited(stream, instance.sheet);
						continue;
					// The varint is read as 64 bits and cast to int, keeping the low 32 bits, so
					// -1 written as 0xFFFFFFFFFFFFFFFF reads back as -1.
					case 32:
						instance.page_num = (int) ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						instance.page_ocr = ProtocolParser.ReadString(stream);
						continue;
					case 48:
						instance.rotation = (int) ProtocolParser.ReadUInt64(stream);
						continue;
					// Other keys are decoded fully by ReadKey. Field 0 throws and unknown fields
					// are skipped, so data with extra fields still loads.
					default:
					{
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
						}
					}
						continue;
				}
			}

			return instance;
		}

		public static SheetLocation DeserializeLengthDelimited(Stream stream, SheetLocation instance)
		{
			if (instance.items == null)
				instance.items = new List<ItemLocation>();
			// The varint prefix plus the current position gives the end. Landing on it exactly
			// ends the loop, passing it throws InvalidOperationException, and hitting end of
			// stream first throws EndOfStreamException.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
					throw new InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.file_name = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.items.Add(vim.ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					case 26:
						if (instance.sheet == null)
							instance.sheet = vim.SSheet.DeserializeLengthDelimited(stream);
						else
							vim.SSheet.DeserializeLengthDelimited(stream, instance.sheet);
						continue;
					case 32:
						instance.page_num = (int) ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						instance.page_ocr = ProtocolParser.ReadString(stream);
						continue;
					case 48:
						instance.rotation = (int) ProtocolParser.ReadUInt64(stream);
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
						}
					}
						continue;
				}
			}

			return instance;
		}

		public static SheetLocation DeserializeLength(Stream stream, int length, SheetLocation instance)
		{
			if (instance.items == null)
				instance.items = new List<ItemLocation>();
			// Same loop with the end fixed by the caller's length instead of a prefix read from
			// the stream.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
					throw new InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.file_name = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.items.Add(vim.ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					case 26:
						if (instance.sheet == null)
							instance.sheet = vim.SSheet.DeserializeLengthDelimited(stream);
						else
							vim.SSheet.DeserializeLengthDelimited(stream, instance.sheet);
						continue;
					case 32:
						instance.page_num = (int) ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						instance.page_ocr = ProtocolParser.ReadString(stream);
						continue;
					case 48:
						instance.rotation = (int) ProtocolParser.ReadUInt64(stream);
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
						}
					}
						continue;
				}
			}

			return instance;
		}

		/// <summary>
		/// Null file_name, items, sheet and page_ocr are omitted, while page_num and rotation are
		/// written even when 0. A round trip therefore keeps those two values but turns null items
		/// into an empty list.
		/// </summary>
		public static void Serialize(Stream stream, SheetLocation instance)
		{
			if (instance.file_name != null)
			{
				stream.WriteByte(10);
				// WriteBytes writes the UTF-8 bytes prefixed by their varint length.
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.file_name));
			}

			if (instance.items != null)
			{
				foreach (var item in instance.items)
				{
					stream.WriteByte(18);
					using (var ms = new MemoryStream())
					{
						vim.ItemLocation.Serialize(ms, item);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}

			if (instance.sheet != null)
			{
				stream.WriteByte(26);
				// The sheet goes through a scratch stream so its byte length can be written ahead
				// of it; only the first length bytes of GetBuffer are valid.
				using (var ms = new MemoryStream())
				{
					vim.SSheet.Serialize(ms, instance.sheet);
                    uint length = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}

			// A negative page_num cast to ulong becomes a ten-byte varint, which the readers' int
			// cast turns back into the same value.
			stream.WriteByte(32);
			ProtocolParser.WriteUInt64(stream, (ulong) instance.page_num);

			if (instance.page_ocr != null)
			{
				stream.WriteByte(42);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.page_ocr));
			}

			stream.WriteByte(48);
			ProtocolParser.WriteUInt64(stream, (ulong) instance.rotation);
		}

		public static byte[] SerializeToBytes(SheetLocation instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
