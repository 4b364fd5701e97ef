/*
 * Defines the numeric enums used by markers and markups, and the protocol-buffer reading and
 * writing for a clash record nested under SMarker. Clash's three read methods share one field
 * switch and differ only in where they stop: at end of stream, after a varint length prefix read
 * first, or after a length the caller gives. Serialize is their inverse: it writes each string as
 * a length-delimited entry and each item as a nested message. SerializeToBytes wraps Serialize in
 * a memory buffer. The read methods fill an instance supplied by the caller, so its list is
 * appended to and its scalar fields are overwritten.
 */
using System;
using SilentOrbit.ProtocolBuffers;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace vim
{
	/// <summary>
	/// Marker type
	/// </summary>
	public partial class SMarker
	{
		/// <summary>
		/// Every member except None is a distinct power of two, so members can be OR-ed together
		/// and tested bit by bit; for example Title | Status is 24, and 24 &amp; Lines is 0.
		/// </summary>
		public enum Field 
		{

			None = 0,
			Header = 1,
			Reporter = 2,
			Lines = 4,
			Title = 8,
			Status = 16,
			Assigned = 32,
			WatcherS = 64,
			Visibility = 128,
			Tags = 256,
			Deadline = 512,
			Markups = 1024
		}

		public enum MarkupAlignment 
		{
			Left = 0,
			Center = 1,
			Right = 2
		}

		/// <summary>
		/// None is 0, which is also the default value of an uninitialised MarkupType.
		/// </summary>
		public enum MarkupType 
		{
			None = 0,
			Arrow = 1,
			Rect = 2,
			Ellipse = 3,
			Text = 4,
			Callout = 5,
			Polyline = 6,
			Pen = 7
		}

		public enum StatusEnum 
		{
			Open = 0,
			InProgress = 1,
			Solved = 2,
			Closed = 3,
			Deleted = 4
		}

		public enum VisibilityEnum 
		{

			All = 0,
			Watchers = 1
		}

		public partial class Clash
		{
			#region Methods

			/// <summary>
			/// Reads keys until ReadByte reports end of stream, so the whole remaining stream is
			/// taken as one Clash, with no length check. A repeated string key overwrites the
			/// earlier value, while each key 34 appends one more item.
			/// </summary>
			public static Clash Deserialize(System.IO.Stream stream, Clash instance)
			{
				// Items is created only when null, so an instance that already has items keeps
				// them and new ones are appended after them.
				if (instance.items == null)
				{
					instance.items = new List<ClashItem>();
				}
				
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					
					Key key;
					// Each case byte is a one-byte protobuf key, (field number << 3) | wire type:
					// 10, 18, 26, 34, 42 and 50 are fields 1 to 6 with wire type 2
					// (length-delimited), and 56 is field 7 with wire type 0 (varint).
					switch (keyByte)
					{
                        case 10:
                            instance.name = ProtocolParser.ReadString(stream);
                            continue;
                        case 18:
                            instance.test = ProtocolParser.ReadString(stream);
                            continue;
                        case 26:
                            instance.group = ProtocolParser.ReadString(stream);
                            continue;
                        case 34:
                            instance.items.Add(ClashItem.DeserializeLengthDelimited(stream));
                            continue;
                        case 42:
                            instance.guid = ProtocolParser.ReadString(stream);
                            continue;
                        case 50:
                            instance.test_guid = ProtocolParser.ReadString(stream);
                            continue;
                        case 56:
                            // The varint is read as 64 bits and cast down to int; in the default
                            // unchecked context this keeps the low 32 bits, which restores a
                            // negative status that Serialize widened to ulong.
                            instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                    }
                    // Any other byte starts a key this switch doesn't handle; ReadKey decodes it,
                    // possibly reading more key bytes, and SkipKey jumps past its value by wire
                    // type so that later known fields are still read. Field 0 is never valid in
                    // protobuf, so it signals a corrupt stream.
                    key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    if(key.Field == 0)
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    ProtocolParser.SkipKey(stream, key);
				}
				return instance;
			}




			/// <summary>
			/// Reads a varint length prefix first and stops once Position reaches the position
			/// after the prefix plus that length; for example a one-byte prefix of 12 read at
			/// position 3 leaves Position at 4, giving a limit of 16. The stream must support
			/// Position.
			/// </summary>
			public static Clash DeserializeLengthDelimited(Stream stream, Clash instance)
			{
				if (instance.items == null)
					instance.items = new List<ClashItem>();
				
			    long length = (long)ProtocolParser.ReadUInt32(stream);
				long limit = stream.Position + length;
				while(stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					// Running out of bytes before the limit means the prefix promised more than
					// the stream holds.
					if(keyByte == -1)
						throw new EndOfStreamException();

				    Key key;
					switch (keyByte)
					{
                        case 10:
                            instance.name = ProtocolParser.ReadString(stream);
                            continue;
                        case 18:
                            instance.test = ProtocolParser.ReadString(stream);
                            continue;
                        case 26:
                            instance.group = ProtocolParser.ReadString(stream);
                            continue;
                        case 34:
                            instance.items.Add(ClashItem.DeserializeLengthDelimited(stream));
                            continue;
                        case 42:
                            instance.guid = ProtocolParser.ReadString(stream);
                            continue;
                        case 50:
                            instance.test_guid = ProtocolParser.ReadString(stream);
                            continue;
                        case 56:
                            instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                    }
                    key = ProtocolParser.ReadKey((byte)keyByte, stream);
				    if(key.Field == 0)
					    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					ProtocolParser.SkipKey(stream, key);
				}
				// A field whose value ran past the limit leaves Position beyond it, and this is
				// reported instead of being accepted.
				if (stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}



			/// <summary>
			/// Same parsing as DeserializeLengthDelimited, except that the caller supplies the byte
			/// count instead of it being read from the stream.
			/// </summary>
			public static Clash DeserializeLength(Stream stream, int length, Clash instance)
			{
				if (instance.items == null)
					instance.items = new List<ClashItem>();
				
				long limit = stream.Position + length;
				while(stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						throw new EndOfStreamException();
					Key key;
					switch (keyByte)
					{
                        case 10:
                            instance.name = ProtocolParser.ReadString(stream);
                            continue;
                        case 18:
                            instance.test = ProtocolParser.ReadString(stream);
                            continue;
                        case 26:
                            instance.group = ProtocolParser.ReadString(stream);
                            continue;
                        case 34:
                            instance.items.Add(ClashItem.DeserializeLengthDelimited(stream));
                            continue;
                        case 42:
                            instance.guid = ProtocolParser.ReadString(stream);
                            continue;
                        case 50:
                            instance.test_guid = ProtocolParser.ReadString(stream);
                            continue;
                        case 56:
                            instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                    }
                    key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    if(key.Field == 0)
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    ProtocolParser.SkipKey(stream, key);
				}
				if (stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}


			/// <summary>
			/// Write an object of the type to the stream.
			/// </summary>
			public static void Serialize(Stream stream, Clash instance)
			{
				// Null strings are left out entirely, while an empty string is still written as
				// its key followed by a zero length.
				if (instance.name != null)
				{
					stream.WriteByte(10);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.name));
				}
				if (instance.test != null)
				{
					stream.WriteByte(18);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.test));
				}

                if (instance.group != null)
				{
					stream.WriteByte(26);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.group));
				}
                if (instance.items != null)
                {
                    foreach (ClashItem i in instance.items)
                    {
                        stream.WriteByte(34);
                        // Each item is serialized to a scratch MemoryStream first, because its
                        // byte length must be written as the prefix before its content.
                        using (MemoryStream ms = new MemoryStream())
                        {
                            ClashItem.Serialize(ms, i);
                            uint size = (uint)ms.Length;
                            ProtocolParser.WriteUInt32(stream, size);
                            // GetBuffer returns the stream's internal array, which can be longer
                            // than the data written, so only size bytes are copied.
                            stream.Write(ms.GetBuffer(), 0, (int)size);
                        }
                    }
                }

                if (instance.guid != null)
				{
					stream.WriteByte(42);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.guid));
				}
				if (instance.test_guid != null)
				{
					stream.WriteByte(50);
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.test_guid));
				}
				// navisworks_status is written every time, even when 0, as a varint under key 56.
				stream.WriteByte(56);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.navisworks_status);
			}
			#endregion


			#region Convenience methods
			/// <summary>
			/// ToArray copies exactly the bytes written, unlike GetBuffer.
			/// </summary>
			public static byte[] SerializeToBytes(Clash instance)
			{
				using (var ms = new System.IO.MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
			#endregion

		}

        /// <summary>
        /// Plain holder pairing a markup list with a guid string; it has no serialization code of
        /// its own here.
        /// </summary>
        public class MarkupsAndGUID
        {
            public List<SMarker.Markup> markups;
            public string guid;
        }
	}
}
