/*
 * Reads and writes SMarker messages in the protocol buffer wire format: camera transforms,
 * coloured lines, snapshots with their download links and image buffers, and sheet views. Each
 * type offers three stream readers: one runs to the end of the stream, one reads a varint length
 * prefix first, and one takes a length from the caller. The byte[] and instance-less overloads
 * wrap these readers. The readers switch on a single key byte, hand nested Vector3 and LinksStruct
 * values to their own length-delimited readers, and skip unknown fields. The writers emit fields
 * in field-number order and buffer each nested message in a MemoryStream to learn its length
 * prefix.
 */
#pragma warning disable 0162
#pragma warning disable 1591
#region Code
using global::System;
using global::System.Collections.Generic;
using global::System.Text;
using global::System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SMarker
	{
		public partial class CameraTransform
		{
			/// <summary>
			/// Stored in field 6 as a varint; Perspective (0) is the value Serialize leaves out and
			/// the readers assume when the field is absent.
			/// </summary>
			public enum CameraType
			{
				Perspective = 0,
				Orthogonal = 1
			}

			/// <summary>
			/// Creates a new CameraTransform and reads the whole buffer into it; the MemoryStream
			/// ends where the buffer ends, so the unbounded reader stops there.
			/// </summary>
			public static CameraTransform Deserialize(byte[] buffer)
			{
				var instance = new CameraTransform();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Fills the caller's instance rather than a new one and returns that same object;
			/// fields missing from the buffer keep their current values, except type, which the
			/// stream reader resets.
			/// </summary>
			public static CameraTransform Deserialize(byte[] buffer, CameraTransform instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Reads key/value pairs until ReadByte returns -1, so the stream must hold exactly one
			/// message with nothing after it.
			/// </summary>
			public static CameraTransform Deserialize(Stream stream, CameraTransform instance)
			{
				var br = new BinaryReader(stream);
				// Serialize omits field 6 for Perspective, so without this reset a reused instance
				// that was Orthogonal would stay Orthogonal after reading a Perspective message.
				instance.type = CameraType.Perspective;
				while(true)
				{
					// Every known key here has a field number below 16 and fits in one byte, so
					// the byte is compared directly; a key is field << 3 | wire type, e.g. 37 = 4
					// << 3 | 5, field 4 as a four-byte fixed32.
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;

					switch (keyByte)
					{
						// 10, 18 and 26 are fields 1, 2 and 3 with wire type 2 (length-delimited);
						// each nested vector reads its own length prefix and is updated in place
						// through ref.
						case 10:
							global::vim.SMarker.Vector3.DeserializeLengthDelimited(stream, ref instance.position);
							continue;
						case 18:
							global::vim.SMarker.Vector3.DeserializeLengthDelimited(stream, ref instance.forward);
							continue;
						case 26:
							global::vim.SMarker.Vector3.DeserializeLengthDelimited(stream, ref instance.up);
							continue;
						// ReadSingle reads four little-endian bytes, which matches the fixed32
						// layout of a protobuf float.
						case 37:
							instance.fov = br.ReadSingle();
							continue;
						case 45:
							instance.viewToWorldScale = br.ReadSingle();
							continue;
						// 48 is field 6 with wire type 0, a varint; the value is cast straight to
						// the enum, so a number other than 0 or 1 is kept as an unnamed enum value
						// without an error.
						case 48:
							instance.type = (global::vim.SMarker.CameraTransform.CameraType)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
					// Any other byte starts an unrecognised key. ReadKey decodes the full key
					// starting from the byte already read. Field 0 cannot occur in valid data.
					// SkipKey then consumes the value according to its wire type, so reading
					// resumes at the next key.
					default:
						Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
				return instance;
			}
			/// <summary>
			/// Reads a varint byte count first and stops exactly at that count, leaving any later
			/// data in the stream unread; the stream's Position must be readable.
			/// </summary>
			public static CameraTransform DeserializeLengthDelimited(Stream stream, CameraTransform instance)
			{
				var br = new BinaryReader(stream);
				instance.type = CameraType.Perspective;
				long length = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				// Example: a prefix of 30 that leaves Position at 101 gives limit 131; the loop
				// exits when Position equals 131 and throws if a field carried it past, say to
				// 133.
				long limit = stream.Position + length;
				while(true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new global::System.InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					// Inside a bounded message, reaching the end of the stream before the limit
					// means the data is truncated, so this throws instead of returning a partial
					// instance.
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();

					switch (keyByte)
					{
						case 10:
							global::vim.SMarker.Vector3.DeserializeLengthDelimited(stream, ref instance.position);
							continue;
						case 18:
							global::vim.SMarker.Vector3.DeserializeLengthDelimited(stream, ref instance.forward);
							continue;
						case 26:
							global::vim.SMarker.Vector3.DeserializeLengthDelimited(stream, ref instance.up);
							continue;
						case 37:
							instance.fov = br.ReadSingle();
							continue;
						case 45:
							instance.viewToWorldScale = br.ReadSingle();
							continue;
						case 48:
							instance.type = (global::vim.SMarker.CameraTransform.CameraType)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
					default:
						Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
				return instance;
			}
			/// <summary>
			/// Runs the same bounded loop as DeserializeLengthDelimited, but the caller supplies
			/// the byte count instead of it being read from the stream; a length of 0 returns at
			/// once with only type reset.
			/// </summary>
			public static CameraTransform DeserializeLength(Stream stream, int length, CameraTransform instance)
			{
				var br = new BinaryReader(stream);
				instance.type = CameraType.Perspective;
				long limit = stream.Position + length;
				while(true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new global::System.InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();

					switch (keyByte)
					{
						case 10:
							global::vim.SMarker.Vector3.DeserializeLengthDelimited(stream, ref instance.position);
							continue;
						case 18:
							global::vim.SMarker.Vector3.DeserializeLengthDelimited(stream, ref instance.forward);
							continue;
						case 26:
							global::vim.SMarker.Vector3.DeserializeLengthDelimited(stream, ref instance.up);
							continue;
						case 37:
							instance.fov = br.ReadSingle();
							continue;
						case 45:
							instance.viewToWorldScale = br.ReadSingle();
							continue;
						case 48:
							instance.type = (global::vim.SMarker.CameraTransform.CameraType)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
					default:
						Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
				return instance;
			}
			/// <summary>
			/// Writes fields in number order. The three vectors are always written, and so are fov
			/// and viewToWorldScale, five bytes each (key plus four), even when zero.
			/// </summary>
			public static void Serialize(Stream stream, CameraTransform instance)
			{
				var bw = new BinaryWriter(stream);
				stream.WriteByte(10);
				// The vector goes into a scratch MemoryStream first because its length prefix must
				// come before its bytes and is unknown until it has been written.
				using (var ms = new MemoryStream())
				{
					global::vim.SMarker.Vector3.Serialize(ms, instance.position);
					uint size = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
					// GetBuffer returns the internal array, which can be longer than the data, so
					// only size bytes are copied out.
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
				stream.WriteByte(18);
				using (var ms = new MemoryStream())
				{
					global::vim.SMarker.Vector3.Serialize(ms, instance.forward);
					uint size = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
				stream.WriteByte(26);
				using (var ms = new MemoryStream())
				{
					global::vim.SMarker.Vector3.Serialize(ms, instance.up);
					uint size = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
				stream.WriteByte(37);
				bw.Write((float)instance.fov);
				stream.WriteByte(45);
				bw.Write((float)instance.viewToWorldScale);
				// Perspective is left out; the readers restore it by resetting type before
				// parsing.
				if (instance.type != global::vim.SMarker.CameraTransform.CameraType.Perspective)
				{
					stream.WriteByte(48);
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
				}
			}

			/// <summary>
			/// The result has no outer length prefix, so it pairs with Deserialize(byte[]) and not
			/// with DeserializeLengthDelimited; ToArray trims it to the bytes actually written.
			/// </summary>
			public static byte[] SerializeToBytes(CameraTransform instance)
			{
				byte[] protobuf;
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					protobuf = ms.ToArray();
				}
				return protobuf;
			}
		}

		/// <summary>
		/// On the wire, color is field 1 (varint) and start and end are fields 2 and 3, each a
		/// length-delimited Vector3.
		/// </summary>
		public class Line
		{
			public Vector3 start;
			public Vector3 end;
			public Line ()
			{
			}
			public int color
			{
				get;
				set;
			}

			/// <summary>
			/// The instance-less overloads create a fresh Line and delegate to the instance
			/// versions below; this one reads until the stream ends.
			/// </summary>
			public static Line Deserialize(Stream stream)
			{
				var instance = new Line();
				Deserialize(stream, instance);
				return instance;
			}

			public static Line DeserializeLengthDelimited(Stream stream)
			{
				var instance = new Line();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			/// <summary>
			/// The caller's length bounds the read, so the stream may continue with other data
			/// after this Line.
			/// </summary>
			public static Line DeserializeLength(Stream stream, int length)
			{
				var instance = new Line();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static Line Deserialize(byte[] buffer)
			{
				var instance = new Line();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static Line Deserialize(byte[] buffer, Line instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Unlike CameraTransform, no field is reset first, so a reused instance keeps its old
			/// color, start or end when the data lacks them.
			/// </summary>
			public static Line Deserialize(Stream stream, Line instance)
			{
				while(true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;

					switch (keyByte)
					{
						// Read as a 64-bit varint and narrowed with (int); a negative color
						// survives because the cast keeps the low 32 bits, e.g. -1 is written as
						// 0xFFFFFFFFFFFFFFFF and reads back as -1.
						case 8:
							instance.color = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 18:
							global::vim.SMarker.Vector3.DeserializeLengthDelimited(stream, ref instance.start);
							continue;
						case 26:
							global::vim.SMarker.Vector3.DeserializeLengthDelimited(stream, ref instance.end);
							continue;
					default:
						Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
				return instance;
			}
			/// <summary>
			/// Reads a varint length, then fields until Position reaches the start plus that
			/// length; overshooting throws InvalidOperationException and an early end of stream
			/// throws EndOfStreamException.
			/// </summary>
			public static Line DeserializeLengthDelimited(Stream stream, Line instance)
			{
				long length = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				long limit = stream.Position + length;
				while(true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new global::System.InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();

					switch (keyByte)
					{
						case 8:
							instance.color = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 18:
							global::vim.SMarker.Vector3.DeserializeLengthDelimited(stream, ref instance.start);
							continue;
						case 26:
							global::vim.SMarker.Vector3.DeserializeLengthDelimited(stream, ref instance.end);
							continue;
					default:
						Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
				return instance;
			}
			/// <summary>
			/// Same bounded parse, with the length given by the caller rather than read from a
			/// prefix.
			/// </summary>
			public static Line DeserializeLength(Stream stream, int length, Line instance)
			{
				long limit = stream.Position + length;
				while(true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new global::System.InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();

					switch (keyByte)
					{
						case 8:
							instance.color = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 18:
							global::vim.SMarker.Vector3.DeserializeLengthDelimited(stream, ref instance.start);
							continue;
						case 26:
							global::vim.SMarker.Vector3.DeserializeLengthDelimited(stream, ref instance.end);
							continue;
					default:
						Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
				return instance;
			}
			/// <summary>
			/// Color is always written, even when 0 (bytes 8, 0); a negative color is sign-extended
			/// by the (ulong) cast and takes ten varint bytes.
			/// </summary>
			public static void Serialize(Stream stream, Line instance)
			{
				stream.WriteByte(8);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.color);
				stream.WriteByte(18);
				// The endpoint is buffered in memory to learn its size, which the wire format
				// needs before the vector's bytes.
				using (var ms = new MemoryStream())
				{
					global::vim.SMarker.Vector3.Serialize(ms, instance.start);
					uint size = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
				stream.WriteByte(26);
				using (var ms = new MemoryStream())
				{
					global::vim.SMarker.Vector3.Serialize(ms, instance.end);
					uint size = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
			}

			/// <summary>
			/// Returns the bare message bytes without a length prefix, suited to
			/// Deserialize(byte[]).
			/// </summary>
			public static byte[] SerializeToBytes(Line instance)
			{
				byte[] protobuf;
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					protobuf = ms.ToArray();
				}
				return protobuf;
			}
		}

		/// <summary>
		/// On the wire, links is field 1, filename field 2, buffer_original field 3 and
		/// buffer_small field 4. The two streams and the two request lists are neither read nor
		/// written by any method here, so they do not survive a serialize and deserialize round
		/// trip.
		/// </summary>
		public class Snapshot
		{
			public SMarker.Snapshot.LinksStruct links;
			public Stream data_original;
			public Stream data_small;
			public List<Action<global::amazon.lib.ResultInfo, string>> requestsOriginal;
			public List<Action<global::amazon.lib.ResultInfo, string>> requestsSmall;
			/// <summary>
			/// Snapshot filename
			/// </summary>
			public string filename
			{
				get;
				set;
			}
			/// <summary>
			/// Snapshot buffer full-scale
			/// </summary>
			public byte[] buffer_original
			{
				get;
				set;
			}
			/// <summary>
			/// Snapshot buffer thumbnail
			/// </summary>
			public byte[] buffer_small
			{
				get;
				set;
			}

			/// <summary>
			/// A value type, so every reader that fills an existing instance takes it by ref;
			/// without ref the parsed strings would land in a copy and the caller would see
			/// nothing.
			/// </summary>
			[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 1)]
			public struct LinksStruct
			{
				/// <summary>
				/// Download link to the original size of the snapshot, only if available (uploaded)
				/// </summary>
				public string original
				{
					get;
					set;
				}
				/// <summary>
				/// Download link to the thumbnail snapshot, only if available (uploaded)
				/// </summary>
				public string small
				{
					get;
					set;
				}

				/// <summary>
				/// Starts from a default struct, with both links null, and fills it from the
				/// stream.
				/// </summary>
				public static LinksStruct Deserialize(Stream stream)
				{
					LinksStruct instance = new LinksStruct();
					Deserialize(stream, ref instance);
					return instance;
				}

				public static LinksStruct DeserializeLengthDelimited(Stream stream)
				{
					LinksStruct instance = new LinksStruct();
					DeserializeLengthDelimited(stream, ref instance);
					return instance;
				}

				public static LinksStruct DeserializeLength(Stream stream, int length)
				{
					LinksStruct instance = new LinksStruct();
					DeserializeLength(stream, length, ref instance);
					return instance;
				}

				public static LinksStruct Deserialize(byte[] buffer)
				{
					LinksStruct instance = new LinksStruct ();
					using (var ms = new MemoryStream(buffer))
						Deserialize (ms, ref instance);
					return instance;
				}

				/// <summary>
				/// Updates the caller's variable through ref and also returns a copy of the filled
				/// struct.
				/// </summary>
				public static LinksStruct Deserialize(byte[] buffer, ref LinksStruct instance)
				{
					using (var ms = new MemoryStream(buffer))
						Deserialize (ms, ref instance);
					return instance;
				}
				/// <summary>
				/// Fields 1 and 2 are length-delimited UTF-8 strings decoded by ReadString; a
				/// repeated field overwrites the earlier value, and unknown keys are skipped.
				/// </summary>
				public static LinksStruct Deserialize(Stream stream, ref LinksStruct instance)
				{
					while(true)
					{
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							break;

						switch (keyByte)
						{
							case 10:
								instance.original = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								continue;
							case 18:
								instance.small = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								continue;
						default:
							Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
					return instance;
				}
				/// <summary>
				/// This is the reader that Snapshot uses for its links field: the varint prefix
				/// marks where the nested message ends, so the outer reader can continue after it.
				/// </summary>
				public static LinksStruct DeserializeLengthDelimited(Stream stream, ref LinksStruct instance)
				{
					long length = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
					long limit = stream.Position + length;
					while(true)
					{
						if (stream.Position >= limit)
						{
							if (stream.Position == limit)
								break;
							else
								throw new global::System.InvalidOperationException("Read past max limit");
						}
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							throw new System.IO.EndOfStreamException();

						switch (keyByte)
						{
							case 10:
								instance.original = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								continue;
							case 18:
								instance.small = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								continue;
						default:
							Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
					return instance;
				}
				/// <summary>
				/// The caller gives the byte count; the limit check and the exceptions match the
				/// length-delimited variant.
				/// </summary>
				public static LinksStruct DeserializeLength(Stream stream, int length, ref LinksStruct instance)
				{
					long limit = stream.Position + length;
					while(true)
					{
						if (stream.Position >= limit)
						{
							if (stream.Position == limit)
								break;
							else
								throw new global::System.InvalidOperationException("Read past max limit");
						}
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							throw new System.IO.EndOfStreamException();

						switch (keyByte)
						{
							case 10:
								instance.original = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								continue;
							case 18:
								instance.small = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								continue;
						default:
							Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
					return instance;
				}
				/// <summary>
				/// A null link writes nothing and so reads back as null; any non-null string is
				/// written as UTF-8 bytes behind a varint byte-count prefix.
				/// </summary>
				public static void Serialize(Stream stream, LinksStruct instance)
				{
					if (instance.original != null)
					{
						stream.WriteByte(10);
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.original));
					}
					if (instance.small != null)
					{
						stream.WriteByte(18);
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.small));
					}
				}

				/// <summary>
				/// Returns only the struct's own fields, without the length prefix that
				/// Snapshot.Serialize adds when it nests these bytes.
				/// </summary>
				public static byte[] SerializeToBytes(LinksStruct instance)
				{
					byte[] protobuf;
					using (var ms = new MemoryStream())
					{
						Serialize(ms, instance);
						protobuf = ms.ToArray();
					}
					return protobuf;
				}
			}

			/// <summary>
			/// Creates a new Snapshot and reads it to the end of the stream; the other
			/// instance-less overloads follow the same pattern.
			/// </summary>
			public static Snapshot Deserialize(Stream stream)
			{
				var instance = new Snapshot();
				Deserialize(stream, instance);
				return instance;
			}

			public static Snapshot DeserializeLengthDelimited(Stream stream)
			{
				var instance = new Snapshot();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static Snapshot DeserializeLength(Stream stream, int length)
			{
				var instance = new Snapshot();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static Snapshot Deserialize(byte[] buffer)
			{
				var instance = new Snapshot();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static Snapshot Deserialize(byte[] buffer, Snapshot instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Byte arrays in fields 3 and 4 replace the whole existing array rather than merging;
			/// fields absent from the data keep their prior values.
			/// </summary>
			public static Snapshot Deserialize(Stream stream, Snapshot instance)
			{
				while(true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;

					switch (keyByte)
					{
						case 10:
							// Passing instance.links by ref lets the nested reader fill the
							// Snapshot's own struct field; its length prefix stops it at the end
							// of the links message, and the outer loop then resumes.
							global::vim.SMarker.Snapshot.LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
							continue;
						case 18:
							instance.filename = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.buffer_original = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
							continue;
						case 34:
							instance.buffer_small = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
							continue;
					default:
						Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
				return instance;
			}
			/// <summary>
			/// Bounded by a varint prefix; on return, Position sits exactly at the end of this
			/// Snapshot's bytes.
			/// </summary>
			public static Snapshot DeserializeLengthDelimited(Stream stream, Snapshot instance)
			{
				long length = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				long limit = stream.Position + length;
				while(true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new global::System.InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();

					switch (keyByte)
					{
						case 10:
							global::vim.SMarker.Snapshot.LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
							continue;
						case 18:
							instance.filename = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.buffer_original = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
							continue;
						case 34:
							instance.buffer_small = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
							continue;
					default:
						Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
				return instance;
			}
			/// <summary>
			/// Same bounded parse with a caller-supplied length; a length that cuts a field short
			/// ends in InvalidOperationException or EndOfStreamException.
			/// </summary>
			public static Snapshot DeserializeLength(Stream stream, int length, Snapshot instance)
			{
				long limit = stream.Position + length;
				while(true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new global::System.InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();

					switch (keyByte)
					{
						case 10:
							global::vim.SMarker.Snapshot.LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
							continue;
						case 18:
							instance.filename = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.buffer_original = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
							continue;
						case 34:
							instance.buffer_small = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
							continue;
					default:
						Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
				return instance;
			}
			/// <summary>
			/// Links are always written. When both strings are null, the output is key 10 followed
			/// by length 0. Filename and the two buffers are written only when they are non-null.
			/// </summary>
			public static void Serialize(Stream stream, Snapshot instance)
			{
				stream.WriteByte(10);
				using (var ms = new MemoryStream())
				{
					global::vim.SMarker.Snapshot.LinksStruct.Serialize(ms, instance.links);
					uint size = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
				if (instance.filename != null)
				{
					stream.WriteByte(18);
					// WriteBytes prefixes the byte count, not the character count; e.g. a
					// three-character name containing one two-byte UTF-8 character gets length 4.
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.filename));
				}
				if (instance.buffer_original != null)
				{
					stream.WriteByte(26);
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.buffer_original);
				}
				if (instance.buffer_small != null)
				{
					stream.WriteByte(34);
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.buffer_small);
				}
			}

			/// <summary>
			/// Produces the unprefixed message, so the image buffers sit inline as length-delimited
			/// fields 3 and 4.
			/// </summary>
			public static byte[] SerializeToBytes(Snapshot instance)
			{
				byte[] protobuf;
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					protobuf = ms.ToArray();
				}
				return protobuf;
			}
		}

		public partial class Sheet
		{
			/// <summary>
			/// Viewport of the view
			/// </summary>
			public Vector2 viewCenter;
			/// <summary>
			/// Position of the symbol on paper
			/// </summary>
			public Vector2 viewMarker;
			public Vector3 position3d;
			/// <summary>
			/// View name
			/// </summary>
			public string name
			{
				get;
				set;
			}
			/// <summary>
			/// View number
			/// </summary>
			public string number
			{
				get;
				set;
			}
			/// <summary>
			/// For sheet builder
			/// </summary>
			public int id
			{
				get;
				set;
			}
			/// <summary>
			/// For sheet builder
			/// </summary>
			public string guid
			{
				get;
				set;
			}
			/// <summary>
			/// For sheet builder
			/// </summary>
			public float viewScale
			{
				get;
				set;
			}
			/// <summary>
			/// For sheet builder
			/// </summary>
			public string portId
			{
				get;
				set;
			}
			/// <summary>
			/// For sheet builder
			/// </summary>
			public bool is3d
			{
				get;
				set;
			}
			/// <summary>
			/// For sheet builder
			/// </summary>
			public float aspect
			{
				get;
				set;
			}
			public string uuid
			{
				get;
				set;
			}

			/// <summary>
			/// Creates a new Sheet and fills it through the matching instance overload; this one
			/// reads until the stream ends.
			/// </summary>
			public static Sheet Deserialize(Stream stream)
			{
				var instance = new Sheet();
				Deserialize(stream, instance);
				return instance;
			}

			public static Sheet DeserializeLengthDelimited(Stream stream)
			{
				var instance = new Sheet();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static Sheet DeserializeLength(Stream stream, int length)
			{
				var instance = new Sheet();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			/// <summary>
			/// The whole buffer is treated as one Sheet message, because the MemoryStream ends
			/// exactly at the buffer's end.
			/// </summary>
			public static Sheet Deserialize(byte[] buffer)
			{
				var instance = new Sheet();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Fills and returns the caller's Sheet instead of allocating a new one.
			/// </summary>
			public static Sheet Deserialize(byte[] buffer, Sheet instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
		}
	}
}
#endregion
