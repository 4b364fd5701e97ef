/*
 * Carries a file name, a list of ItemLocation entries, a duration and a firstFrame string, and
 * converts them to and from protocol buffer fields 1 to 4. The Deserialize overloads reach three
 * readers sharing one field switch. They stop at end of stream, after a varint length prefix, or
 * after a caller-given length. Serialize writes fields in number order, and IsLocalEquals checks
 * the scalar fields before the list.
 */
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;
using ralveto;
using System.Collections.Generic;

namespace vim
{
	public class TrackLocation
	{
        /// <summary>
        /// Leaves both strings and items null and durationMS at 0.
        /// </summary>
        public TrackLocation()
        {
        }
        

        static public bool IsLocalEquals(TrackLocation items0, TrackLocation items1)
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

            // string.Equals compares ordinally, and null equals only null.
            if (!string.Equals(items0.file_name, items1.file_name))
            {
                return false;
            }
            if (items0.durationMS != items1.durationMS)
            {
                return false;
            }
            if (!string.Equals(items0.firstFrame, items1.firstFrame))
            {
                return false;
            }

            // The scalars are checked first, so when both items lists are null the instances are
            // already known to match and true is returned. A null list never equals an empty one.
            if (items0.items == null && items1.items != null)
            {
                return false;
            }
            if (items0.items != null && items1.items == null)
            {
                return false;
            }
            if (items0.items == null && items1.items == null)
            {
                return true;
            }

            // Lists must have equal length and match position by position through
            // ItemLocation.IsLocalEquals, so order matters.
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

            return true;
        }

		#region Properties

		public string file_name { get; set; }

        public List<vim.ItemLocation> items { get; set; }

        public int durationMS { get; set; }

        public string firstFrame { get; set; }

		#endregion


		public static TrackLocation Deserialize(Stream stream)
		{
			var instance = new TrackLocation();
			Deserialize(stream, instance);
			return instance;
		}

		public static TrackLocation DeserializeLengthDelimited(Stream stream)
		{
			TrackLocation instance = new TrackLocation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static TrackLocation DeserializeLength(Stream stream, int length)
		{
			TrackLocation instance = new TrackLocation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static TrackLocation Deserialize(byte[] buffer)
		{
			TrackLocation instance = new TrackLocation();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static TrackLocation Deserialize(byte[] buffer, TrackLocation instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads until ReadByte returns -1. Reading into an existing instance, strings and duration
		/// take the last value read and items are appended.
		/// </summary>
		public static TrackLocation Deserialize(Stream stream, TrackLocation instance)
		{
			if (instance.items == null)
				instance.items = new List<ItemLocation>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				// Key bytes are field << 3 | wire type. 10 and 34 are string fields 1 and 4 (4 <<
				// 3 | 2 = 34), 18 is the nested item field 2, and 24 is field 3 as a varint (3 <<
				// 3 | 0).
				switch (keyByte)
				{
					case 10:
						instance.file_name = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.items.Add(vim.ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					// The 64-bit varint is truncated to int, so a negative duration written as a
					// ten-byte varint comes back unchanged.
					case 24:
						instance.durationMS = (int) ProtocolParser.ReadUInt64(stream);
						continue;
                    case 34:
						instance.firstFrame = ProtocolParser.ReadString(stream);
						continue;
					// Any other first byte is decoded by ReadKey; field 0 throws and unknown
					// fields are skipped.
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

		public static TrackLocation DeserializeLengthDelimited(Stream stream, TrackLocation instance)
		{
			if (instance.items == null)
				instance.items = new List<ItemLocation>();
			// The end position is the varint prefix plus the position after it, so a prefix of 20
			// read when Position is 8 gives 28. Reaching 28 exactly stops the loop, overshooting
			// throws InvalidOperationException, and an early end of stream throws
			// EndOfStreamException.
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
					case 24:
						instance.durationMS = (int) ProtocolParser.ReadUInt64(stream);
						continue;
                    case 34:
                        instance.firstFrame = ProtocolParser.ReadString(stream);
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

		public static TrackLocation DeserializeLength(Stream stream, int length, TrackLocation instance)
		{
			if (instance.items == null)
				instance.items = new List<ItemLocation>();
			// The caller gives the body length, so no prefix is read; a length of 0 reads nothing.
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
					case 24:
						instance.durationMS = (int) ProtocolParser.ReadUInt64(stream);
						continue;
                    case 34:
                        instance.firstFrame = ProtocolParser.ReadString(stream);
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
		/// Null file_name and firstFrame are omitted, null items write no entries, and durationMS
		/// is always written, even as 0.
		/// </summary>
		public static void Serialize(Stream stream, TrackLocation instance)
		{
			if (instance.file_name != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.file_name));
			}

			if (instance.items != null)
			{
				foreach (var item in instance.items)
				{
					stream.WriteByte(18);
					// Each item is encoded separately to learn its length before writing it; only
					// the first length bytes of GetBuffer belong to the item.
					using (var ms = new MemoryStream())
					{
						vim.ItemLocation.Serialize(ms, item);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}

			
			stream.WriteByte(24);
			ProtocolParser.WriteUInt64(stream, (ulong) instance.durationMS);

            if (instance.firstFrame != null)
            {
                stream.WriteByte(34);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.firstFrame));
            }
		}

		/// <summary>
		/// ToArray copies just the written bytes into a new array.
		/// </summary>
		public static byte[] SerializeToBytes(TrackLocation instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
