/*
 * Reads and writes five markup shape messages (rectangle, arrow, stroke, fill and text) in the
 * protocol buffers wire format, using the SilentOrbit ProtocolParser helpers for varints, strings
 * and skipping. Each class has a Serialize that writes its fields in field-number order, each
 * behind a fixed one-byte key, and parsing loops that differ only in where they stop: at end of
 * stream, at a varint length prefix, or at a caller-given length. Those loops match the expected
 * one-byte keys directly and pass any other key to ProtocolParser to decode and skip, so
 * unrecognised fields do not stop a read. Nested Vector2 values are written through a scratch
 * MemoryStream so that their length can be written first. The byte[] and parameterless overloads
 * only create the stream or instance and delegate to the loops.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;


namespace vim
{
	public partial class SMarker
	{
		public partial class MarkupRect
		{
			/// <summary>
			/// Parses fields into the given instance until the stream has moved exactly length
			/// bytes past its current position. Fields absent from the input keep whatever value
			/// the instance already had, and a field that appears twice ends up with its last
			/// value.
			/// </summary>
			public static vim.SMarker.MarkupRect DeserializeLength(Stream stream, int length, vim.SMarker.MarkupRect instance)
			{
				BinaryReader reader = new BinaryReader(stream);
				// The bound is absolute, so nested reads that advance the same stream count
				// against it too.
				long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				// Each case is a whole protobuf key, (field << 3) | wire type: 10 is field 1 with
				// wire type 2 (length-delimited), 18 is field 2 length-delimited, and 29 is field
				// 3 with wire type 5 (fixed 32 bits, read as a little-endian float).
				switch(keyByte)
				{
					case 10:
						vim.SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.center);
						continue;
					case 18:
						vim.SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.size);
						continue;
					case 29:
						instance.rotation = reader.ReadSingle();
						continue;
				}
				
				// Any other byte is decoded here as a full varint key and its value skipped by
				// wire type. This includes the first byte of a multi-byte key for field numbers
				// above 15, and a known field number arriving with an unexpected wire type, such
				// as key 8 for field 1 as a varint.
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				switch(key.Field) {
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
				// The loop exits once Position reaches or passes limit. Ending beyond it means the
				// last field crossed the boundary: for example, a 4-byte float starting 2 bytes
				// before limit leaves Position 2 bytes past it.
				if(stream.Position != limit)
				    throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}
			/// <summary>
			/// Writes all three fields every time, so even a zero rotation costs 5 bytes (the key
			/// plus 4 float bytes).
			/// </summary>
			public static void Serialize(Stream stream, vim.SMarker.MarkupRect instance)
			{
				BinaryWriter writer = new BinaryWriter(stream);
				stream.WriteByte(10);
				// The Vector2 is serialized into a scratch stream first because its length prefix
				// must come before its bytes. GetBuffer can return an array longer than the data
				// written, so only the first Length bytes are copied.
				using (MemoryStream ms = new MemoryStream())
				{
					vim.SMarker.Vector2.Serialize(ms, instance.center);
					uint size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
				stream.WriteByte(18);
				using (MemoryStream ms = new MemoryStream())
				{
					vim.SMarker.Vector2.Serialize(ms, instance.size);
					uint size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
				stream.WriteByte(29);
				writer.Write(instance.rotation);
			}
			/// <summary>
			/// ToArray returns a copy trimmed to the bytes actually written, unlike the GetBuffer
			/// use above.
			/// </summary>
			public static byte[] SerializeToBytes(vim.SMarker.MarkupRect instance)
			{
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}
		
		/// <summary>
		/// Arrow message: field 1 start and field 2 end (nested Vector2), field 3 size (float), and
		/// fields 4 and 5 startType and endType (varints).
		/// </summary>
		public class MarkupArrow
		{
			/// <summary>
			/// start and end are fields, not properties, because the parsers pass them by ref to
			/// Vector2.DeserializeLengthDelimited, and C# does not allow a property to be passed by
			/// ref.
			/// </summary>
			public SMarker.Vector2 start;
			public SMarker.Vector2 end;
			public float size { get; set; }
			public int startType { get; set; }
			public int endType { get; set; }
			public static vim.SMarker.MarkupArrow DeserializeLength(Stream stream, int length, vim.SMarker.MarkupArrow instance)
			{
				BinaryReader reader = new BinaryReader(stream);
				long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					case 10:
						vim.SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.start);
						continue;
					case 18:
						vim.SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.end);
						continue;
					case 29:
						instance.size = reader.ReadSingle();
						continue;
					// 32 and 40 are fields 4 and 5 with wire type 0 (varint). The value is read as
					// 64 bits and truncated to int, so a negative number written sign-extended
					// comes back intact: -1 arrives as 0xFFFFFFFFFFFFFFFF, and its low 32 bits are
					// -1 again.
					case 32:
						instance.startType = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.endType = (int)ProtocolParser.ReadUInt64(stream);
						continue;
				}
				
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				switch(key.Field) {
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
				if(stream.Position != limit)
				    throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}
			public static void Serialize(Stream stream, vim.SMarker.MarkupArrow instance)
			{
				BinaryWriter writer = new BinaryWriter(stream);
				stream.WriteByte(10);
				using (MemoryStream ms = new MemoryStream())
				{
					vim.SMarker.Vector2.Serialize(ms, instance.start);
					uint size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
				stream.WriteByte(18);
				using (MemoryStream ms = new MemoryStream())
				{
					vim.SMarker.Vector2.Serialize(ms, instance.end);
					uint size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
				stream.WriteByte(29);
				writer.Write(instance.size);
				stream.WriteByte(32);
				// Casting a negative int to ulong sign-extends it, so -1 becomes a ten-byte
				// varint, while 0 to 127 take one byte.
				ProtocolParser.WriteUInt64(stream, (ulong)instance.startType);
				stream.WriteByte(40);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.endType);
			}
			public static byte[] SerializeToBytes(vim.SMarker.MarkupArrow instance)
			{
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
			/// <summary>
			/// Consumes everything up to the end of the stream as one message.
			/// </summary>
			public static MarkupArrow Deserialize(Stream stream)
			{
				MarkupArrow instance = new MarkupArrow();
				Deserialize(stream, instance);
				return instance;
			}

			public static MarkupArrow DeserializeLengthDelimited(Stream stream)
			{
				MarkupArrow instance = new MarkupArrow();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static MarkupArrow DeserializeLength(Stream stream, int length)
			{
				MarkupArrow instance = new MarkupArrow();
				DeserializeLength(stream, length, instance);
				return instance;
			}
			/// <summary>
			/// The whole array is treated as a single message with no length prefix.
			/// </summary>
			public static MarkupArrow Deserialize(byte[] buffer)
			{
				MarkupArrow instance = new MarkupArrow();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Reuses the caller's instance, so fields missing from the buffer keep their previous
			/// values rather than being reset.
			/// </summary>
			public static MarkupArrow Deserialize(byte[] buffer, MarkupArrow instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			/// <summary>
			/// Reads until ReadByte reports end of stream, so the message must be the last thing in
			/// the stream. Unlike the length-bounded variants, there is no final position check.
			/// </summary>
			public static vim.SMarker.MarkupArrow Deserialize(Stream stream, vim.SMarker.MarkupArrow instance)
			{
				BinaryReader reader = new BinaryReader(stream);
			while(true)
			{
				int keyByte = stream.ReadByte();
				// Running out of bytes between fields is the normal way this loop ends. A field
				// cut short fails inside the reader call instead.
				if (keyByte == -1)
					break;
				switch(keyByte)
				{
					case 10:
						vim.SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.start);
						continue;
					case 18:
						vim.SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.end);
						continue;
					case 29:
						instance.size = reader.ReadSingle();
						continue;
					case 32:
						instance.startType = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.endType = (int)ProtocolParser.ReadUInt64(stream);
						continue;
				}
				
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				switch(key.Field) {
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
				return instance;
			}
			public static vim.SMarker.MarkupArrow DeserializeLengthDelimited(Stream stream, vim.SMarker.MarkupArrow instance)
			{
				BinaryReader reader = new BinaryReader(stream);
				// The prefix is a varint counting the bytes that follow it, so adding Position
				// after reading it gives the end offset. For example, prefix 12 with Position 101
				// after the prefix gives an end of 113.
				long len = (long)ProtocolParser.ReadUInt32(stream);
				len += stream.Position;
			while(stream.Position < len)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					case 10:
						vim.SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.start);
						continue;
					case 18:
						vim.SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.end);
						continue;
					case 29:
						instance.size = reader.ReadSingle();
						continue;
					case 32:
						instance.startType = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.endType = (int)ProtocolParser.ReadUInt64(stream);
						continue;
				}
				
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				switch(key.Field) {
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
				// Reached only after the loop passes len, which happens when the last field's
				// value ran over the prefixed length.
				if(stream.Position != len)
				    throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}
		}

		/// <summary>
		/// Stroke message: field 1 color (varint), field 2 thickness (float), field 3 type
		/// (varint).
		/// </summary>
		public class MarkupStroke
		{
			public int color { get; set; }
			public float thickness { get; set; }
			public int type { get; set; }
			public static vim.SMarker.MarkupStroke DeserializeLength(Stream stream, int length, vim.SMarker.MarkupStroke instance)
			{
				BinaryReader reader = new BinaryReader(stream);
				long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					// 8 is field 1 as a varint, 21 is field 2 as fixed 32 bits, and 24 is field 3
					// as a varint.
					case 8:
						instance.color = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 21:
						instance.thickness = reader.ReadSingle();
						continue;
					case 24:
						instance.type = (int)ProtocolParser.ReadUInt64(stream);
						continue;
				}
				
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				switch(key.Field) {
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
				if(stream.Position != limit)
				    throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}
			/// <summary>
			/// With color and type both 0, the output is 9 bytes: 2 for color, 5 for thickness and
			/// 2 for type. A negative color widens the color field to 11 bytes.
			/// </summary>
			public static void Serialize(Stream stream, vim.SMarker.MarkupStroke instance)
			{
				BinaryWriter writer = new BinaryWriter(stream);
				stream.WriteByte(8);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.color);
				stream.WriteByte(21);
				writer.Write(instance.thickness);
				stream.WriteByte(24);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
			}
			public static byte[] SerializeToBytes(vim.SMarker.MarkupStroke instance)
			{
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
			/// <summary>
			/// Parses to end of stream, so the stream must hold only this message from its current
			/// position on.
			/// </summary>
			public static MarkupStroke Deserialize(Stream stream)
			{
				MarkupStroke instance = new MarkupStroke();
				Deserialize(stream, instance);
				return instance;
			}

			public static MarkupStroke DeserializeLengthDelimited(Stream stream)
			{
				MarkupStroke instance = new MarkupStroke();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static MarkupStroke DeserializeLength(Stream stream, int length)
			{
				MarkupStroke instance = new MarkupStroke();
				DeserializeLength(stream, length, instance);
				return instance;
			}
			public static MarkupStroke Deserialize(byte[] buffer)
			{
				MarkupStroke instance = new MarkupStroke();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Fields absent from the buffer keep the values already in the given instance.
			/// </summary>
			public static MarkupStroke Deserialize(byte[] buffer, MarkupStroke instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			/// <summary>
			/// End-of-stream variant: only a -1 from ReadByte between fields stops it.
			/// </summary>
			public static vim.SMarker.MarkupStroke Deserialize(Stream stream, vim.SMarker.MarkupStroke instance)
			{
				BinaryReader reader = new BinaryReader(stream);
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch(keyByte)
				{
					case 8:
						instance.color = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 21:
						instance.thickness = reader.ReadSingle();
						continue;
					case 24:
						instance.type = (int)ProtocolParser.ReadUInt64(stream);
						continue;
				}
				
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				switch(key.Field) {
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
				return instance;
			}
			public static vim.SMarker.MarkupStroke DeserializeLengthDelimited(Stream stream, vim.SMarker.MarkupStroke instance)
			{
				BinaryReader reader = new BinaryReader(stream);
				// The end offset is the prefix value plus the position just after the prefix.
				long len = (long)ProtocolParser.ReadUInt32(stream);
				len += stream.Position;
			while(stream.Position < len)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					case 8:
						instance.color = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 21:
						instance.thickness = reader.ReadSingle();
						continue;
					case 24:
						instance.type = (int)ProtocolParser.ReadUInt64(stream);
						continue;
				}
				
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				switch(key.Field) {
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
				if(stream.Position != len)
				    throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}
		}
		
		/// <summary>
		/// Fill message: field 1 color (varint) and field 2 opacity (float).
		/// </summary>
		public class MarkupFill
		{
			public int color { get; set; }
			public float opacity { get; set; }
			public static vim.SMarker.MarkupFill DeserializeLength(Stream stream, int length, vim.SMarker.MarkupFill instance)
			{
				BinaryReader reader = new BinaryReader(stream);
				long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					// 8 is field 1 as a varint and 21 is field 2 as fixed 32 bits.
					case 8:
						instance.color = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 21:
						instance.opacity = reader.ReadSingle();
						continue;
				}
				
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				switch(key.Field) {
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
				if(stream.Position != limit)
				    throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}
			/// <summary>
			/// Both fields are always written, so the smallest output is 7 bytes: key and one-byte
			/// varint for color, then key and 4 float bytes for opacity.
			/// </summary>
			public static void Serialize(Stream stream, vim.SMarker.MarkupFill instance)
			{
				BinaryWriter writer = new BinaryWriter(stream);
				stream.WriteByte(8);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.color);
				stream.WriteByte(21);
				writer.Write(instance.opacity);
			}
			public static byte[] SerializeToBytes(vim.SMarker.MarkupFill instance)
			{
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
			public static MarkupFill Deserialize(Stream stream)
			{
				MarkupFill instance = new MarkupFill();
				Deserialize(stream, instance);
				return instance;
			}

			public static MarkupFill DeserializeLengthDelimited(Stream stream)
			{
				MarkupFill instance = new MarkupFill();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static MarkupFill DeserializeLength(Stream stream, int length)
			{
				MarkupFill instance = new MarkupFill();
				DeserializeLength(stream, length, instance);
				return instance;
			}
			public static MarkupFill Deserialize(byte[] buffer)
			{
				MarkupFill instance = new MarkupFill();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// The instance is filled in place, and any field the buffer lacks stays as it was.
			/// </summary>
			public static MarkupFill Deserialize(byte[] buffer, MarkupFill instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			/// <summary>
			/// Stops at end of stream with no length bound and no final position check.
			/// </summary>
			public static vim.SMarker.MarkupFill Deserialize(Stream stream, vim.SMarker.MarkupFill instance)
			{
				BinaryReader reader = new BinaryReader(stream);
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch(keyByte)
				{
					case 8:
						instance.color = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 21:
						instance.opacity = reader.ReadSingle();
						continue;
				}
				
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				switch(key.Field) {
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
				return instance;
			}
			public static vim.SMarker.MarkupFill DeserializeLengthDelimited(Stream stream, vim.SMarker.MarkupFill instance)
			{
				BinaryReader reader = new BinaryReader(stream);
				// The prefix counts only the bytes after itself, so Position is added once it has
				// been read.
				long len = (long)ProtocolParser.ReadUInt32(stream);
				len += stream.Position;
			while(stream.Position < len)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					case 8:
						instance.color = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 21:
						instance.opacity = reader.ReadSingle();
						continue;
				}
				
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				switch(key.Field) {
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
				if(stream.Position != len)
				    throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}
		}
		
		/// <summary>
		/// Text message: field 1 text (string), field 2 color (varint), field 3 size (float), field
		/// 4 alignment (enum as varint).
		/// </summary>
		public class MarkupText
		{
			public string text { get; set; }
			public int color { get; set; }
			public float size { get; set; }
			public SMarker.MarkupAlignment alignment { get; set; }
			public static vim.SMarker.MarkupText DeserializeLength(Stream stream, int length, vim.SMarker.MarkupText instance)
			{
				BinaryReader reader = new BinaryReader(stream);
				// alignment is reset to Left before parsing, so when field 4 is absent the result
				// is Left even if a reused instance held another value. text, color and size are
				// not reset and keep prior values.
				instance.alignment = SMarker.MarkupAlignment.Left;
				long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					// 10 is field 1 length-delimited (the string), 16 is field 2 as a varint, 29
					// is field 3 as fixed 32 bits, and 32 is field 4 as a varint.
					case 10:
						instance.text = ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.color = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 29:
						instance.size = reader.ReadSingle();
						continue;
					case 32:
						// The varint is cast straight to the enum, so a number with no named
						// member is kept as that raw value.
						instance.alignment = (SMarker.MarkupAlignment)ProtocolParser.ReadUInt64(stream);
						continue;
				}
				
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				switch(key.Field) {
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
				if(stream.Position != limit)
				    throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}
			public static void Serialize(Stream stream, vim.SMarker.MarkupText instance)
			{
				BinaryWriter writer = new BinaryWriter(stream);
				// A null text is left out entirely, and a fresh instance read back keeps text
				// null. An empty string is still written, as the key plus a zero length.
				if(instance.text != null)
				{
					stream.WriteByte(10);
					var bytes = Encoding.UTF8.GetBytes(instance.text);
					ProtocolParser.WriteBytes(stream, bytes);
				}
				// color, size and alignment are written even when zero, unlike text.
				stream.WriteByte(16);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.color);
				stream.WriteByte(29);
				writer.Write(instance.size);
				stream.WriteByte(32);
				// The enum goes through ulong, so its underlying numeric value is what is stored.
				ProtocolParser.WriteUInt64(stream, (ulong)instance.alignment);
			}
			public static byte[] SerializeToBytes(vim.SMarker.MarkupText instance)
			{
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
			public static MarkupText Deserialize(Stream stream)
			{
				MarkupText instance = new MarkupText();
				Deserialize(stream, instance);
				return instance;
			}

			public static MarkupText DeserializeLengthDelimited(Stream stream)
			{
				MarkupText instance = new MarkupText();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static MarkupText DeserializeLength(Stream stream, int length)
			{
				MarkupText instance = new MarkupText();
				DeserializeLength(stream, length, instance);
				return instance;
			}
			public static MarkupText Deserialize(byte[] buffer)
			{
				MarkupText instance = new MarkupText();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Fills the given instance in place, resetting alignment to Left first but leaving
			/// other absent fields untouched.
			/// </summary>
			public static MarkupText Deserialize(byte[] buffer, MarkupText instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			public static vim.SMarker.MarkupText Deserialize(Stream stream, vim.SMarker.MarkupText instance)
			{
				BinaryReader reader = new BinaryReader(stream);
				// The same Left default as the length-bounded parser, applied before the loop so
				// that a later field 4 can override it.
				instance.alignment = SMarker.MarkupAlignment.Left;
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch(keyByte)
				{
					case 10:
						instance.text = ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.color = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 29:
						instance.size = reader.ReadSingle();
						continue;
					case 32:
						instance.alignment = (SMarker.MarkupAlignment)ProtocolParser.ReadUInt64(stream);
						continue;
				}
				
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				switch(key.Field) {
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
				return instance;
			}
			public static vim.SMarker.MarkupText DeserializeLengthDelimited(Stream stream, vim.SMarker.MarkupText instance)
			{
				BinaryReader reader = new BinaryReader(stream);
				// Reset before reading the prefix, so it applies even when the prefix is 0 and no
				// fields follow.
				instance.alignment = SMarker.MarkupAlignment.Left;
				long len = (long)ProtocolParser.ReadUInt32(stream);
				len += stream.Position;
			while(stream.Position < len)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					case 10:
						instance.text = ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.color = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 29:
						instance.size = reader.ReadSingle();
						continue;
					case 32:
						instance.alignment = (SMarker.MarkupAlignment)ProtocolParser.ReadUInt64(stream);
						continue;
				}
				
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				switch(key.Field) {
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
				// Fails when the last field read ran past the prefixed end, such as a string whose
				// own length reaches beyond len.
				if(stream.Position != len)
				    throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}
		}

		public partial class Markup
		{
			public List<SMarker.Vector2> points;
		}
	}
}
