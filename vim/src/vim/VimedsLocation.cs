/*
 * Keeps an ordered list of ItemLocation entries in list and converts it to and from the protocol
 * buffer wire format. Each entry is a repeated field 1 holding a length-prefixed nested message.
 * The Deserialize overloads reach three readers with the same field switch, stopping at end of
 * stream, after a varint length prefix, or after a caller-given length. Serialize writes the
 * entries back in list order, and IsLocalEquals compares them pairwise.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using ralveto;
using System.Collections.Generic;

namespace vim
{
	public class VimedsLocation
	{
        /// <summary>
        /// Leaves list null until a reader creates it or a caller assigns one.
        /// </summary>
        public VimedsLocation()
        {
        }


        /// <summary>
        /// Two null instances or two null lists are equal, but null and an empty list are not.
        /// Otherwise the lists must match in length and position by position through
        /// ItemLocation.IsLocalEquals, so [a, b] against [b, a] fails unless a matches b.
        /// </summary>
        static public bool IsLocalEquals(VimedsLocation items0, VimedsLocation items1)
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

            if (items0.list == null && items1.list != null)
            {
                return false;
            }
            if (items0.list != null && items1.list == null)
            {
                return false;
            }
            if (items0.list == null && items1.list == null)
            {
                return true;
            }

            if (items0.list.Count != items1.list.Count)
            {
                return false;
            }
            
            int count = items0.list.Count;
            for (int i = 0; i < count; i++)
            {
                if (!ItemLocation.IsLocalEquals(items0.list[i], items1.list[i]))
                {
                    return false;
                }
            }

            return true;
        }



		#region Properties

        public List<vim.ItemLocation> list { get; set; }

		#endregion


		public static VimedsLocation Deserialize(Stream stream)
		{
			var instance = new VimedsLocation();
			Deserialize(stream, instance);
			return instance;
		}

		public static VimedsLocation DeserializeLengthDelimited(Stream stream)
		{
			VimedsLocation instance = new VimedsLocation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static VimedsLocation DeserializeLength(Stream stream, int length)
		{
			VimedsLocation instance = new VimedsLocation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static VimedsLocation Deserialize(byte[] buffer)
		{
			VimedsLocation instance = new VimedsLocation();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static VimedsLocation Deserialize(byte[] buffer, VimedsLocation instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads to the end of the stream, appending to whatever list the instance already holds,
		/// so bytes after the message are parsed as more fields.
		/// </summary>
		public static VimedsLocation Deserialize(Stream stream, VimedsLocation instance)
		{
			if (instance.list == null)
				instance.list = new List<ItemLocation>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				// 10 means field 1 with wire type 2 (1 << 3 | 2). Other first bytes go to ReadKey;
				// field 0 throws and unknown fields are skipped.
				switch (keyByte)
				{
					case 10:
						instance.list.Add(vim.ItemLocation.DeserializeLengthDelimited(stream));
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

		public static VimedsLocation DeserializeLengthDelimited(Stream stream, VimedsLocation instance)
		{
			if (instance.list == null)
				instance.list = new List<ItemLocation>();
			// The varint prefix plus the current position marks the end. Stopping exactly on it
			// ends the loop, and going past it or running out of bytes first throws. The stream
			// must support Position.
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
						instance.list.Add(vim.ItemLocation.DeserializeLengthDelimited(stream));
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

		public static VimedsLocation DeserializeLength(Stream stream, int length, VimedsLocation instance)
		{
			if (instance.list == null)
				instance.list = new List<ItemLocation>();
			// Same loop with the end taken from the caller's length, so no prefix is read and a
			// length of 0 reads nothing.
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
						instance.list.Add(vim.ItemLocation.DeserializeLengthDelimited(stream));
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

		public static void Serialize(Stream stream, VimedsLocation instance)
		{
			// A null list writes nothing, identical to an empty one, so both read back as an empty
			// list.
			if (instance.list != null)
			{
				foreach (var item in instance.list)
				{
					stream.WriteByte(10);
					// The scratch stream yields the entry's length so it can be written before the
					// body; GetBuffer is read only up to that length.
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

		/// <summary>
		/// Returns a new array holding exactly the serialized bytes.
		/// </summary>
		public static byte[] SerializeToBytes(VimedsLocation instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
