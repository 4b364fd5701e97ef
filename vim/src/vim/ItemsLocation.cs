/*
 * Keeps an ordered list of ItemLocation entries and converts it to and from the protocol buffer
 * wire format. Each entry is a repeated field 1 that carries a length-prefixed nested message. All
 * Deserialize overloads end in one of three readers that share the same field switch and differ
 * only in where they stop: at end of stream, after a varint length read first, or after a length
 * passed in. Serialize writes the same layout back, and IsLocalEquals compares two instances entry
 * by entry.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using ralveto;
using System.Collections.Generic;

namespace vim
{
	public class ItemsLocation
	{
        /// <summary>Order of the items of a picture location (a thumbnail holds one item).</summary>
        public enum LocationOrder { Thumbnail = 0 }

        /// <summary>
        /// Leaves items null; the readers create the list when they start, and CreateEmpty fills
        /// it.
        /// </summary>
        public ItemsLocation()
        {
        }

        /// <summary>
        /// Builds count default ItemLocation entries, so count 3 gives three fresh objects. Count 0
        /// gives an empty, non-null list, and a negative count makes the List constructor throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        static public ItemsLocation CreateEmpty(int count)
        {
            ItemsLocation itemsLocation = new ItemsLocation();
            itemsLocation.items = new List<ItemLocation>(count);
            for (int i = 0; i < count; i++)
            {
                itemsLocation.items.Add(new ItemLocation());
            }
            return itemsLocation;
        }


        /// <summary>
        /// Two null instances, or two instances with null items, are equal, but null items never
        /// equal an empty list. Otherwise the lists need the same length and must match position by
        /// position through ItemLocation.IsLocalEquals, so [a, b] against [b, a] fails unless a
        /// matches b.
        /// </summary>
        static public bool IsLocalEquals(ItemsLocation items0, ItemsLocation items1)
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
            if (items0.items == null && items1.items == null)
            {
                return true;
            }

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

        public List<vim.ItemLocation> items { get; set; }

		#endregion


		public static ItemsLocation Deserialize(Stream stream)
		{
			var instance = new ItemsLocation();
			Deserialize(stream, instance);
			return instance;
		}

		public static ItemsLocation DeserializeLengthDelimited(Stream stream)
		{
			ItemsLocation instance = new ItemsLocation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ItemsLocation DeserializeLength(Stream stream, int length)
		{
			ItemsLocation instance = new ItemsLocation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ItemsLocation Deserialize(byte[] buffer)
		{
			ItemsLocation instance = new ItemsLocation();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ItemsLocation Deserialize(byte[] buffer, ItemsLocation instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads until ReadByte returns -1, so any bytes after the message are parsed as further
		/// fields. Entries are appended to the instance's existing items rather than replacing
		/// them.
		/// </summary>
		public static ItemsLocation Deserialize(Stream stream, ItemsLocation instance)
		{
			if (instance.items == null)
				instance.items = new List<ItemLocation>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				// 10 is field 1 with wire type 2 (1 << 3 | 2), the only key this type knows. Other
				// bytes go to ReadKey, which may read more key bytes; after that, field 0 is
				// rejected and any other field is skipped.
				switch (keyByte)
				{
					case 10:
						instance.items.Add(vim.ItemLocation.DeserializeLengthDelimited(stream));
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

		public static ItemsLocation DeserializeLengthDelimited(Stream stream, ItemsLocation instance)
		{
			if (instance.items == null)
				instance.items = new List<ItemLocation>();
			// The varint prefix plus the position after it marks the end. A prefix of 12 read when
			// Position is 40 gives 52: reaching 52 exactly ends the loop, and overshooting throws.
			// The stream must support Position.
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
						instance.items.Add(vim.ItemLocation.DeserializeLengthDelimited(stream));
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

		public static ItemsLocation DeserializeLength(Stream stream, int length, ItemsLocation instance)
		{
			if (instance.items == null)
				instance.items = new List<ItemLocation>();
			// Same loop with the end set by the caller's length; a length of 0 reads nothing.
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
						instance.items.Add(vim.ItemLocation.DeserializeLengthDelimited(stream));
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

		public static void Serialize(Stream stream, ItemsLocation instance)
		{
			// Null items write nothing, the same bytes as an empty list, so both read back as an
			// empty list.
			if (instance.items != null)
			{
				foreach (var item in instance.items)
				{
					stream.WriteByte(10);
					// Each entry is encoded into a scratch stream first because its length has to
					// precede its body. GetBuffer can be longer than the data, hence the explicit
					// count.
					using (var ms = new MemoryStream())
					{
						vim.ItemLocation.Serialize(ms, item);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}
		}

		public static byte[] SerializeToBytes(ItemsLocation instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
