/*
 * Reads and writes a three-field message: a texture index as a varint (field 1) and two nested
 * Vector2 messages, offset (field 2) and scale (field 3). The overloads lead into three reading
 * loops, which stop at the end of the stream, at a varint length prefix, or at a length the caller
 * gives. Serialize always writes all three fields.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class LightMapDef
	{
		public int texture_index{ get; set; }

		/// <summary>
		/// Offset is a field rather than a property because the readers pass it by ref, which C#
		/// allows only for variables.
		/// </summary>
		public Vector2 offset;

		public Vector2 scale;

		#region Deserialization

		public static LightMapDef Deserialize(Stream stream)
		{
			LightMapDef instance = new LightMapDef();
			Deserialize(stream, instance);
			return instance;
		}

		public static LightMapDef DeserializeLengthDelimited(Stream stream)
		{
			LightMapDef instance = new LightMapDef();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static LightMapDef DeserializeLength(Stream stream, int length)
		{
			LightMapDef instance = new LightMapDef();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Wraps the array in a MemoryStream and reads until its end, so the array must hold
		/// exactly one message.
		/// </summary>
		public static LightMapDef Deserialize(byte[] buffer)
		{
			LightMapDef instance = new LightMapDef();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills the caller's instance and returns that same object; fields absent from the data
		/// keep their earlier values.
		/// </summary>
		public static LightMapDef Deserialize(byte[] buffer, LightMapDef instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		public static LightMapDef Deserialize(Stream stream, LightMapDef instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				// Key 8 is field 1 as a varint, while 18 and 26 are fields 2 and 3
				// length-delimited (field number times eight plus wire type).
				switch (keyByte)
				{
					case 8:
						instance.texture_index = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						// Vector2 reads its own length prefix and receives offset by reference, so
						// the value it reads is stored in this field.
						Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
						continue;
					case 26:
						Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
						continue;
				}
				// Other keys are decoded and their payloads skipped; a field number of 0 cannot
				// occur in valid data and stops the read.
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		public static LightMapDef DeserializeLengthDelimited(Stream stream, LightMapDef instance)
		{
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.texture_index = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
						continue;
					case 26:
						Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
						continue;
				}
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		public static LightMapDef DeserializeLength(Stream stream, int length, LightMapDef instance)
		{
			// The caller gives the byte count and no prefix is read; the loop must end exactly on
			// the limit.
			var limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.texture_index = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
						continue;
					case 26:
						Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
						continue;
				}
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		#endregion


		#region Serialize

		public static void Serialize(Stream stream, LightMapDef instance)
		{
			stream.WriteByte(8);
			// The index is written even when it is zero. A negative index becomes a ten-byte
			// varint, because the int is widened to ulong.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.texture_index);
			stream.WriteByte(18);
			using (var ms1 = new MemoryStream())
			{
				Vector2.Serialize(ms1, instance.offset);
				uint length = (uint)ms1.Length;
				ProtocolParser.WriteUInt32(stream, length);
				// GetBuffer can return an array longer than the data, so only length bytes are
				// copied after the prefix.
				stream.Write(ms1.GetBuffer(), 0, (int)length);
			}
			stream.WriteByte(26);
			using (var ms1 = new MemoryStream())
			{
				Vector2.Serialize(ms1, instance.scale);
				uint length = (uint)ms1.Length;
				ProtocolParser.WriteUInt32(stream, length);
				stream.Write(ms1.GetBuffer(), 0, (int)length);
			}
		}

		public static byte[] SerializeToBytes(LightMapDef instance)
		{
			using (var ms = new MemoryStream()) { Serialize(ms, instance); return ms.ToArray(); }
		}

		#endregion

	}

}
