/*
 * Reads and writes the comment, selection and clash records nested in SMarker using the
 * protocol-buffers wire format, with the ProtocolParser helpers handling varints, strings and
 * skipping unknown keys. Each serializer shown writes a key, which is one byte for field numbers
 * up to 15 and two bytes from 16 up, and then the value. A nested message is first serialized into
 * a scratch MemoryStream so that its byte length can be written before it as a varint.
 * LinksStruct, Selection and ClashItem each have three readers: one consumes fields until the
 * stream ends, one first reads its own varint length prefix, and one is told the length; the two
 * bounded readers must stop exactly at the limit and need a stream whose Position can be read.
 * Known keys are matched as raw bytes, and any other key is decoded and its value skipped, so
 * fields a reader does not know do not break it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SMarker
	{
		/// <summary>
		/// Allows a user to record comments about the markup in the session they are currently viewing.
		/// </summary>
		public partial class Comment
		{
			/// <summary>
			/// Wire values of the comment's type field. Text is 0, and Serialize leaves the field
			/// out for Text, so a reader that never sees field 1 keeps the zero default, which is
			/// Text.
			/// </summary>
			public enum CommentType
			{
				Text = 0,
				Attachment = 1,
				Differences = 2,
				Markups = 3,
			}

			/// <summary>
			/// Writes the Comment's fields with no length prefix of their own, so a caller nesting
			/// a Comment must add the prefix, as done below for links. Fields are written in
			/// field-number order from 1 to 17. Null strings, byte arrays and Diff references are
			/// skipped, while created, links, size, differences and id are always written.
			/// </summary>
			public static void Serialize(Stream stream, Comment instance)
			{
				// Called before any byte is written, so any change it makes to the instance
				// appears in the output.
				instance.BeforeSerialize();

				//Enum type = 1
				if(instance.type != Comment.CommentType.Text)
				{
					// Key 8 is field 1 with wire type 0 (1 << 3 | 0). The enum is widened to ulong
					// and written as a varint, so Markups becomes the single byte 3.
					stream.WriteByte(8);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
				}

				//Normal string
				if (instance.reporter != null)
				{
					// Key 18 is field 2 with wire type 2 (length-delimited). WriteBytes writes the
					// UTF-8 byte count as a varint and then the bytes, so an empty string still
					// writes the key and a zero length, while a null string writes nothing.
					stream.WriteByte(18);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.reporter));
				}

				//Normal string
				if (instance.guid != null)
				{
					stream.WriteByte(26);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.guid));
				}

				//Normal DateTime
				stream.WriteByte(32);
				// Key 32 is field 4 as a varint. Only DateTime.Ticks is stored, so the
				// DateTimeKind is not carried, and the field is written even for
				// default(DateTime), whose ticks are 0.
				ProtocolParser.WriteUInt64(stream, (ulong)instance.created.Ticks);

				//Normal string
				if (instance.author != null)
				{
					// Keys 42, 50 and 58 are fields 5, 6 and 7, which are UTF-8 strings written
					// only when not null.
					stream.WriteByte(42);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.author));
				}

				//Normal string
				if (instance.text != null)
				{
					stream.WriteByte(50);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.text));
				}

				//Normal string
				if (instance.mime_type != null)
				{
					stream.WriteByte(58);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.mime_type));
				}

				//Normal value type
				stream.WriteByte(66);
				// Key 66, field 8 with wire type 2, has already been written. The links struct is
				// serialized into a scratch stream first because its byte length must come before
				// it. With both links null the body is empty, so the output is 66 followed by a
				// zero length byte.
				using (MemoryStream ms = new MemoryStream())
				{


					Comment.LinksStruct.Serialize(ms, instance.links);
					uint varintLength = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, varintLength);
					// GetBuffer returns the stream's internal array, which can be longer than the
					// data, so only the first ms.Length bytes are copied.
					stream.Write(ms.GetBuffer(), 0, (int)varintLength);
				}

				//Normal long
				stream.WriteByte(72);
				// Key 72 is field 9. Size is always written, and a negative value cast to ulong
				// becomes a ten-byte varint.
				ProtocolParser.WriteUInt64(stream, (ulong)instance.size);
				if (instance.filename != null)
				{
					// Key 82 is field 10, the filename string. Fields 11 and 12 that follow are
					// raw byte arrays passed to WriteBytes without any text encoding.
					stream.WriteByte(82);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.filename));
				}

				if (instance.buffer_original != null)
				{
					stream.WriteByte(90);
					ProtocolParser.WriteBytes(stream, instance.buffer_original);
				}

				if (instance.buffer_small != null)
				{
					stream.WriteByte(98);
					ProtocolParser.WriteBytes(stream, instance.buffer_small);
				}

				//Normal enum
				stream.WriteByte(104);
				// Key 104 is field 13 and is written even when differences is zero.
				ProtocolParser.WriteUInt64(stream, (ulong)instance.differences);
				// Keys 114 and 122 are fields 14 and 15, each a Diff message. Each is
				// length-prefixed through its own scratch stream and left out entirely when the
				// reference is null.
				if (instance.prev_marker != null)
				{
					stream.WriteByte(114);
					using (MemoryStream ms = new MemoryStream())
					{


						Diff.Serialize(ms, instance.prev_marker);
						uint varintLength = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, varintLength);
						stream.Write(ms.GetBuffer(), 0, (int)varintLength);
					}

				}

				if (instance.new_marker != null)
				{
					stream.WriteByte(122);
					using (MemoryStream ms = new MemoryStream())
					{


						Diff.Serialize(ms, instance.new_marker);
						uint varintLength = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, varintLength);
						stream.Write(ms.GetBuffer(), 0, (int)varintLength);
					}

				}

				//Normal int32
				stream.Write(new byte[] { 128, 1 }, 0, 2);
				// Field numbers from 16 up do not fit a one-byte key. Field 16 as a varint gives
				// 16 << 3 | 0 = 128, which is written as the varint bytes 128, 1, and id then
				// follows as a varint that is always written.
				ProtocolParser.WriteUInt64(stream, (ulong)instance.id);
				// Markups is repeated field 17. Each element gets its own two-byte key (17 << 3 |
				// 2 = 138, written as varint bytes 138, 1) and its own length prefix, so three
				// markups give three separate entries, and a null or empty list writes nothing.
				if (instance.markups != null)
				{
					foreach (Markup k in instance.markups)
					{
						stream.Write(new byte[] { 138, 1 }, 0, 2);
						using (MemoryStream ms = new MemoryStream())
						{
							Markup.Serialize(ms, k);
							uint varintLength = (uint)ms.Length;
							ProtocolParser.WriteUInt32(stream, varintLength);
							stream.Write(ms.GetBuffer(), 0, (int)varintLength);
						}
					}
				}
			}

			/// <summary>
			/// Serializes into a new MemoryStream and returns ToArray, which copies only the
			/// written bytes and not the larger internal buffer.
			/// </summary>
			public static byte[] SerializeToBytes(Comment instance)
			{
				using (MemoryStream ms = new MemoryStream())
				{
					Comment.Serialize(ms, instance);
					return ms.ToArray();
				}
			}

			/// <summary>
			/// A value type holding two link strings. Because struct values are copied, each reader
			/// below takes the target by ref and also returns it, so a caller can keep the returned
			/// copy or fill a struct it already owns.
			/// </summary>
			[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 1)]
			public struct LinksStruct
			{
				public string original
				{
					get;
					set;
				}

				public string small
				{
					get;
					set;
				}


				/// <summary>
				/// Starts from an empty struct and reads until the stream ends. The wrappers that
				/// follow do the same for the length-delimited, explicit-length and byte-array
				/// readers.
				/// </summary>
				public static Comment.LinksStruct Deserialize(Stream stream)
				{
					Comment.LinksStruct instance = new Comment.LinksStruct();
					Comment.LinksStruct.Deserialize(stream, ref instance);
					return instance;
				}

				public static Comment.LinksStruct DeserializeLengthDelimited(Stream stream)
				{
					Comment.LinksStruct instance = new Comment.LinksStruct();
					Comment.LinksStruct.DeserializeLengthDelimited(stream, ref instance);
					return instance;
				}

				public static Comment.LinksStruct DeserializeLength(Stream stream, int length)
				{
					Comment.LinksStruct instance = new Comment.LinksStruct();
					Comment.LinksStruct.DeserializeLength(stream, length, ref instance);
					return instance;
				}

				public static Comment.LinksStruct Deserialize(byte[] buffer)
				{
					Comment.LinksStruct instance = new Comment.LinksStruct();
					using (MemoryStream ms = new MemoryStream(buffer))
					{
						Comment.LinksStruct.Deserialize(ms, ref instance);
					}

					return instance;
				}

				/// <summary>
				/// Fills the caller's struct from a whole buffer, so any field missing from the
				/// buffer keeps the value the struct already held.
				/// </summary>
				public static Comment.LinksStruct Deserialize(byte[] buffer, ref Comment.LinksStruct instance)
				{
					using (MemoryStream ms = new MemoryStream(buffer))
					{
						Comment.LinksStruct.Deserialize(ms, ref instance);
					}

					return instance;
				}

				/// <summary>
				/// Reads fields until ReadByte returns -1, so it consumes the rest of the stream
				/// and fits only a message that is not nested. Keys 10 and 18 are fields 1 and 2 as
				/// length-delimited strings, and if a field appears twice the later value wins.
				/// </summary>
				public static Comment.LinksStruct Deserialize(Stream stream, ref Comment.LinksStruct instance)
				{
					while(true)
					{
						int keyByte = stream.ReadByte();
						if(keyByte == -1)
						{
							break;
						}

						SilentOrbit.ProtocolBuffers.Key key;
						switch(keyByte)
						{
							case 10:
							{
								instance.original = ProtocolParser.ReadString(stream);
								continue;
							}
							case 18:
							{
								instance.small = ProtocolParser.ReadString(stream);
								continue;
							}
							default:
							{
								// Any other byte starts a key that may be several varint bytes
								// long. ReadKey finishes decoding it so SkipKey can discard the
								// value by its wire type. Field number 0 never occurs in valid
								// protocol-buffers data, so it is reported as a corrupt stream.
								key = ProtocolParser.ReadKey((byte)keyByte, stream);
								uint field = key.Field;
								if(field == 0u)
								{
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
								ProtocolParser.SkipKey(stream, key);
								continue;
							}
						}
					}

					return instance;
				}

				/// <summary>
				/// Reads a varint length first and treats the message as ending that many bytes
				/// after the prefix. For example, a prefix of 5 that leaves Position at 11 gives a
				/// limit of 16. The loop stops exactly at 16, throws if a field read carries it
				/// past 16, and throws EndOfStreamException if the data ends early.
				/// </summary>
				public static Comment.LinksStruct DeserializeLengthDelimited(Stream stream, ref Comment.LinksStruct instance)
				{
					// Position is added only after the prefix is consumed, because the length
					// counts only the body bytes.
					long position = (long)ProtocolParser.ReadUInt32(stream);
					position += stream.Position;

					while(true)
					{
						if(stream.Position >= position)
						{
							if(stream.Position == position)
							{
								break;
							}
							// Landing past the limit means a field value crossed the boundary the
							// length declared, so the data does not match its length.
							throw new InvalidOperationException("Read past max limit");
						}
						int keyByte = stream.ReadByte();
						if(keyByte == -1)
						{
							throw new EndOfStreamException();
						}

						SilentOrbit.ProtocolBuffers.Key key;
						switch(keyByte)
						{
							case 10:
							{
								instance.original = ProtocolParser.ReadString(stream);
								continue;
							}
							case 18:
							{
								instance.small = ProtocolParser.ReadString(stream);
								continue;
							}
							default:
							{
								key = ProtocolParser.ReadKey((byte)keyByte, stream);
								uint field = key.Field;
								if(field == 0u)
								{
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
								ProtocolParser.SkipKey(stream, key);
								continue;
							}
						}
					}

					return instance;
				}

				/// <summary>
				/// Uses the same bounded loop as the length-delimited reader, but the caller
				/// supplies the body length and no prefix is read, so a length of 0 returns the
				/// instance unchanged.
				/// </summary>
				public static Comment.LinksStruct DeserializeLength(Stream stream, int length, ref Comment.LinksStruct instance)
				{
					long position = stream.Position + length;

					while(true)
					{
						if(stream.Position >= position)
						{
							if(stream.Position == position)
							{
								break;
							}
							throw new InvalidOperationException("Read past max limit");
						}
						int keyByte = stream.ReadByte();
						if(keyByte == -1)
						{
							throw new EndOfStreamException();
						}

						SilentOrbit.ProtocolBuffers.Key key;
						switch(keyByte)
						{
							case 10:
							{
								instance.original = ProtocolParser.ReadString(stream);
								continue;
							}
							case 18:
							{
								instance.small = ProtocolParser.ReadString(stream);
								continue;
							}
							default:
							{
								key = ProtocolParser.ReadKey((byte)keyByte, stream);
								uint field = key.Field;
								if(field == 0u)
								{
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
								ProtocolParser.SkipKey(stream, key);
								continue;
							}
						}
					}

					return instance;
				}

				/// <summary>
				/// Writes only fields 1 and 2 and leaves out null ones. The enclosing message adds
				/// the length prefix, as Comment.Serialize does.
				/// </summary>
				public static void Serialize(Stream stream, Comment.LinksStruct instance)
				{
					if(instance.original != null)
					{
						stream.WriteByte(10);
						ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.original));
					}

					if(instance.small != null)
					{
						stream.WriteByte(18);
						ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.small));
					}
				}

				public static byte[] SerializeToBytes(Comment.LinksStruct instance)
				{
					using (MemoryStream ms = new MemoryStream())
					{
						Comment.LinksStruct.Serialize(ms, instance);
						return ms.ToArray();
					}
				}
			}
		}

		/// <summary>
		/// Holds one optional string. Its readers and writer follow the same pattern as
		/// LinksStruct, but because it is a class the instance is filled in place without ref.
		/// </summary>
		public class Selection
		{
			/// <summary>
			/// Gets and sets AuthoringToolId
			/// </summary>
			public string authoring_tool_id
			{
				get;
				set;
			}

			public static Selection Deserialize(Stream stream)
			{
				Selection instance = new Selection();
				Selection.Deserialize(stream, instance);
				return instance;
			}

			public static Selection DeserializeLengthDelimited(Stream stream)
			{
				Selection instance = new Selection();
				Selection.DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static Selection DeserializeLength(Stream stream, int length)
			{
				Selection instance = new Selection();
				Selection.DeserializeLength(stream, length, instance);
				return instance;
			}

			public static Selection Deserialize(byte[] buffer)
			{
				Selection instance = new Selection();
				using (MemoryStream ms = new MemoryStream(buffer))
				{
					Selection.Deserialize(ms, instance);
				}

				return instance;
			}

			public static Selection Deserialize(byte[] buffer, Selection instance)
			{
				using (MemoryStream ms = new MemoryStream(buffer))
				{
					Selection.Deserialize(ms, instance);
				}

				return instance;
			}

			/// <summary>
			/// Reads to the end of the stream. Key 10 is field 1 as a string, and every other key
			/// is decoded and skipped.
			/// </summary>
			public static Selection Deserialize(Stream stream, Selection instance)
			{
				while(true)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
					{
						break;
					}

					SilentOrbit.ProtocolBuffers.Key key;
					switch(keyByte)
					{
						case 10:
						{
							instance.authoring_tool_id = ProtocolParser.ReadString(stream);
							continue;
						}
						default:
						{
							key = ProtocolParser.ReadKey((byte)keyByte, stream);
							uint field = key.Field;
							if(field == 0u)
							{
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}

				return instance;
			}

			/// <summary>
			/// Length-prefixed variant: the limit is the prefix value plus the position just after
			/// the prefix, and reading must land exactly on it.
			/// </summary>
			public static Selection DeserializeLengthDelimited(Stream stream, Selection instance)
			{
				long position = (long)ProtocolParser.ReadUInt32(stream);
				position += stream.Position;

				while(true)
				{
					if(stream.Position >= position)
					{
						if(stream.Position == position)
						{
							break;
						}
						throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
					{
						throw new EndOfStreamException();
					}

					SilentOrbit.ProtocolBuffers.Key key;
					switch(keyByte)
					{
						case 10:
						{
							instance.authoring_tool_id = ProtocolParser.ReadString(stream);
							continue;
						}
						default:
						{
							key = ProtocolParser.ReadKey((byte)keyByte, stream);
							uint field = key.Field;
							if(field == 0u)
							{
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}

				return instance;
			}

			/// <summary>
			/// Bounded by the length the caller gives, with no prefix read from the stream.
			/// </summary>
			public static Selection DeserializeLength(Stream stream, int length, Selection instance)
			{
				long position = stream.Position + length;

				while(true)
				{
					if(stream.Position >= position)
					{
						if(stream.Position == position)
						{
							break;
						}
						throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
					{
						throw new EndOfStreamException();
					}

					SilentOrbit.ProtocolBuffers.Key key;
					switch(keyByte)
					{
						case 10:
						{
							instance.authoring_tool_id = ProtocolParser.ReadString(stream);
							continue;
						}
						default:
						{
							key = ProtocolParser.ReadKey((byte)keyByte, stream);
							uint field = key.Field;
							if(field == 0u)
							{
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}

				return instance;
			}

			/// <summary>
			/// A Selection whose authoring_tool_id is null serializes to zero bytes, and each
			/// reader turns that back into a Selection with a null id.
			/// </summary>
			public static void Serialize(Stream stream, Selection instance)
			{
				if(instance.authoring_tool_id != null)
				{
					stream.WriteByte(10);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.authoring_tool_id));
				}
			}

			public static byte[] SerializeToBytes(Selection instance)
			{
				using (MemoryStream ms = new MemoryStream())
				{
					Selection.Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}

		/// <summary>
		/// One clash between two sources. Center is a public field rather than a property so that
		/// Vector3's reader can fill it in place through ref instance.center.
		/// </summary>
		public struct ClashItem
		{
			/// <summary>
			/// Gets and Sets Center
			/// </summary>
			public Vector3 center;

			/// <summary>
			/// Gets and Sets Distance
			/// </summary>
			public float distance
			{
				get;
				set;
			}

			/// <summary>
			/// Gets and sets Src0
			/// </summary>
			public string src0
			{
				get;
				set;
			}

			/// <summary>
			/// Gets and sets Src1
			/// </summary>
			public string src1
			{
				get;
				set;
			}

			/// <summary>
			/// Gets and sets Category0
			/// </summary>
			public string category0
			{
				get;
				set;
			}

			/// <summary>
			/// Gets and sets Category1
			/// </summary>
			public string category1
			{
				get;
				set;
			}

			/// <summary>
			/// Gets and sets Discipline0, defaults to 0
			/// </summary>
			public int discipline0
			{
				get;
				set;
			}

			/// <summary>
			/// Gets and sets Discipline1, defaults to 0
			/// </summary>
			public int discipline1
			{
				get;
				set;
			}

				/// <summary>
				/// Gets and sets Level
				/// </summary>
				public string level
				{
					get;
					set;
				}

			/// <summary>
			/// Gets and sets Grid1
			/// </summary>
			public string grid1
			{
				get;
				set;
			}

			/// <summary>
			/// Gets and sets Grid2
			/// </summary>
			public string grid2
			{
				get;
				set;
			}

			public static ClashItem Deserialize(Stream stream)
			{
				ClashItem instance = new ClashItem();
				ClashItem.Deserialize(stream, ref instance);
				return instance;
			}

			public static ClashItem DeserializeLengthDelimited(Stream stream)
			{
				ClashItem instance = new ClashItem();
				ClashItem.DeserializeLengthDelimited(stream, ref instance);
				return instance;
			}

			public static ClashItem DeserializeLength(Stream stream, int length)
			{
				ClashItem instance = new ClashItem();
				ClashItem.DeserializeLength(stream, length, ref instance);
				return instance;
			}

			public static ClashItem Deserialize(byte[] buffer)
			{
				ClashItem instance = new ClashItem();
				using (MemoryStream ms = new MemoryStream(buffer))
				{
					ClashItem.Deserialize(ms, ref instance);
				}

				return instance;
			}

			public static ClashItem Deserialize(byte[] buffer, ref ClashItem instance)
			{
				using (MemoryStream ms = new MemoryStream(buffer))
				{
					ClashItem.Deserialize(ms, ref instance);
				}

				return instance;
			}

			/// <summary>
			/// Reads to the end of the stream. Key 21 is field 2 with wire type 5 (2 &lt;&lt; 3 |
			/// 5), a fixed 32-bit value. BinaryReader reads it as a little-endian float, which is
			/// the byte order protocol buffers uses for fixed32.
			/// </summary>
			public static ClashItem Deserialize(Stream stream, ref ClashItem instance)
			{
				// Used only for the fixed32 distance field; it reads straight from the same stream
				// as the other calls.
				BinaryReader reader = new BinaryReader(stream);
				while(true)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
					{
						break;
					}

					SilentOrbit.ProtocolBuffers.Key key;
					switch(keyByte)
					{
						case 10:
						{
							// Vector3's length-delimited reader consumes the varint length that
							// follows key 10 and writes the values straight into the struct's
							// center field.
							Vector3.DeserializeLengthDelimited(stream, ref instance.center);
							continue;
						}
						case 21:
						{
							instance.distance = reader.ReadSingle();
							continue;
						}
						case 26:
						{
							instance.src0 = ProtocolParser.ReadString(stream);
							continue;
						}
						case 34:
						{
							instance.src1 = ProtocolParser.ReadString(stream);
							continue;
						}
						case 42:
						{
							instance.category0 = ProtocolParser.ReadString(stream);
							continue;
						}
						case 50:
						{
							instance.category1 = ProtocolParser.ReadString(stream);
							continue;
						}
						case 56:
						{
							// Keys 56 and 64 are varints cast back to int. A negative value
							// written as a ten-byte varint truncates back to its original int: -1
							// is written as ulong.MaxValue and cast back to -1.
							instance.discipline0 = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						}
						case 64:
						{
							instance.discipline1 = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						}
						case 74:
						{
							instance.level = ProtocolParser.ReadString(stream);
							continue;
						}
						case 82:
						{
							instance.grid1 = ProtocolParser.ReadString(stream);
							continue;
						}
						case 90:
						{
							instance.grid2 = ProtocolParser.ReadString(stream);
							continue;
						}
						default:
						{
							key = ProtocolParser.ReadKey((byte)keyByte, stream);
							uint field = key.Field;
							if(field == 0u)
							{
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}

				return instance;
			}

			/// <summary>
			/// Bounded by a length prefix read from the stream, as in LinksStruct, with the same
			/// field switch inside the limit.
			/// </summary>
			public static ClashItem DeserializeLengthDelimited(Stream stream, ref ClashItem instance)
			{
				BinaryReader reader = new BinaryReader(stream);
				long position = (long)ProtocolParser.ReadUInt32(stream);
				position += stream.Position;

				while(true)
				{
					if(stream.Position >= position)
					{
						if(stream.Position == position)
						{
							break;
						}
						throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
					{
						throw new EndOfStreamException();
					}

					SilentOrbit.ProtocolBuffers.Key key;
					switch(keyByte)
					{
						case 10:
						{
							Vector3.DeserializeLengthDelimited(stream, ref instance.center);
							continue;
						}
						case 21:
						{
							instance.distance = reader.ReadSingle();
							continue;
						}
						case 26:
						{
							instance.src0 = ProtocolParser.ReadString(stream);
							continue;
						}
						case 34:
						{
							instance.src1 = ProtocolParser.ReadString(stream);
							continue;
						}
						case 42:
						{
							instance.category0 = ProtocolParser.ReadString(stream);
							continue;
						}
						case 50:
						{
							instance.category1 = ProtocolParser.ReadString(stream);
							continue;
						}
						case 56:
						{
							instance.discipline0 = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						}
						case 64:
						{
							instance.discipline1 = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						}
						case 74:
						{
							instance.level = ProtocolParser.ReadString(stream);
							continue;
						}
						case 82:
						{
							instance.grid1 = ProtocolParser.ReadString(stream);
							continue;
						}
						case 90:
						{
							instance.grid2 = ProtocolParser.ReadString(stream);
							continue;
						}
						default:
						{
							key = ProtocolParser.ReadKey((byte)keyByte, stream);
							uint field = key.Field;
							if(field == 0u)
							{
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}

				return instance;
			}

			/// <summary>
			/// Bounded by the length the caller gives, with no prefix read.
			/// </summary>
			public static ClashItem DeserializeLength(Stream stream, int length, ref ClashItem instance)
			{
				BinaryReader reader = new BinaryReader(stream);
				long position = stream.Position + length;

				while(true)
				{
					if(stream.Position >= position)
					{
						if(stream.Position == position)
						{
							break;
						}
						throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
					{
						throw new EndOfStreamException();
					}

					SilentOrbit.ProtocolBuffers.Key key;
					switch(keyByte)
					{
						case 10:
						{
							Vector3.DeserializeLengthDelimited(stream, ref instance.center);
							continue;
						}
						case 21:
						{
							instance.distance = reader.ReadSingle();
							continue;
						}
						case 26:
						{
							instance.src0 = ProtocolParser.ReadString(stream);
							continue;
						}
						case 34:
						{
							instance.src1 = ProtocolParser.ReadString(stream);
							continue;
						}
						case 42:
						{
							instance.category0 = ProtocolParser.ReadString(stream);
							continue;
						}
						case 50:
						{
							instance.category1 = ProtocolParser.ReadString(stream);
							continue;
						}
						case 56:
						{
							instance.discipline0 = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						}
						case 64:
						{
							instance.discipline1 = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						}
						case 74:
						{
							instance.level = ProtocolParser.ReadString(stream);
							continue;
						}
						case 82:
						{
							instance.grid1 = ProtocolParser.ReadString(stream);
							continue;
						}
						case 90:
						{
							instance.grid2 = ProtocolParser.ReadString(stream);
							continue;
						}
						default:
						{
							key = ProtocolParser.ReadKey((byte)keyByte, stream);
							uint field = key.Field;
							if(field == 0u)
							{
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}

				return instance;
			}

			/// <summary>
			/// Writes fields 1 to 11 in order. Center, distance and both disciplines are always
			/// written, and strings only when not null. The center Vector3 gets a length prefix
			/// through a scratch stream, like the Comment's links.
			/// </summary>
			public static void Serialize(Stream stream, ClashItem instance)
			{
				BinaryWriter writer = new BinaryWriter(stream);

				//Message field
				stream.WriteByte(10);
				using (MemoryStream ms = new MemoryStream())
				{
					Vector3.Serialize(ms, instance.center);
					uint varintLength = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, varintLength);
					stream.Write(ms.GetBuffer(), 0, (int)varintLength);
				}

				//fixed
				stream.WriteByte(21);
				// BinaryWriter.Write(float) writes four little-endian bytes, the fixed32 payload
				// that key 21 announces.
				writer.Write(instance.distance);
				if(instance.src0 != null)
				{
					stream.WriteByte(26);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.src0));
				}

				if(instance.src1 != null)
				{
					stream.WriteByte(34);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.src1));
				}

				if(instance.category0 != null)
				{
					stream.WriteByte(42);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.category0));
				}

				if(instance.category1 != null)
				{
					stream.WriteByte(50);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.category1));
				}

				//Normal uint32
				stream.WriteByte(56);
				// Key 56 is field 7 and key 64 is field 8. Each int is widened to ulong, so a
				// negative value becomes a ten-byte varint.
				ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline0);

				//Normal uint32
				stream.WriteByte(64);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline1);
				if(instance.level != null)
				{
					stream.WriteByte(74);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.level));
				}

				if(instance.grid1 != null)
				{
					stream.WriteByte(82);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.grid1));
				}

				if(instance.grid2 != null)
				{
					stream.WriteByte(90);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.grid2));
				}
			}

			/// <summary>
			/// Returns only the written bytes by copying them out of a new MemoryStream.
			/// </summary>
			public static byte[] SerializeToBytes(ClashItem instance)
			{
				using (MemoryStream ms = new MemoryStream())
				{
					ClashItem.Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}

		/// <summary>
		/// Stores a single clash in two or more files. Groups clashes by the test that grouped them in NavisWorks. If the
		/// grouping ever gets resorted these clashes will need to be remembered as a unique group.
		/// </summary>
		public partial class Clash
		{
			/// <summary>
			/// ClashItem is a struct, so the list holds copies. To change an element, read it out,
			/// modify it and assign it back.
			/// </summary>
			public List<ClashItem> items;

			/// <summary>
			/// Gets and sets Name
			/// </summary>
			public string name
			{
				get;
				set;
			}

			/// <summary>
			/// Gets and sets Test
			/// </summary>
			public string test
			{
				get;
				set;
			}

			/// <summary>
			/// Gets and sets Group
			/// </summary>
			public string group
			{
				get;
				set;
			}

			/// <summary>
			/// Gets and sets Guid
			/// </summary>
			public string guid
			{
				get;
				set;
			}

			/// <summary>
			/// Gets and sets TestGuid
			/// </summary>
			public string test_guid
			{
				get;
				set;
			}

				/// <summary>
				/// Gets and sets NavisworksStatus, defaults to 0
				/// </summary>
				public int navisworks_status
				{
					get;
					set;
				}

			/// <summary>
			/// Each wrapper creates a new Clash and passes it to the matching reader that fills an
			/// existing instance. The byte-array forms wrap the buffer in a MemoryStream that is
			/// disposed after reading.
			/// </summary>
			public static Clash Deserialize(Stream stream)
			{
				Clash instance = new Clash();
				Clash.Deserialize(stream, instance);
				return instance;
			}

			public static Clash DeserializeLengthDelimited(Stream stream)
			{
				Clash instance = new Clash();
				Clash.DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static Clash DeserializeLength(Stream stream, int length)
			{
				Clash instance = new Clash();
				Clash.DeserializeLength(stream, length, instance);
				return instance;
			}

			public static Clash Deserialize(byte[] buffer)
			{
				Clash instance = new Clash();
				using (MemoryStream ms = new MemoryStream(buffer))
				{
					Clash.Deserialize(ms, instance);
				}

				return instance;
			}

			public static Clash Deserialize(byte[] buffer, Clash instance)
			{
				using (MemoryStream ms = new MemoryStream(buffer))
				{
					Clash.Deserialize(ms, instance);
				}

				return instance;
			}
		}
	}
}
