/*
 * Reads and writes a protocol-buffer message with three fields: an id decoded through Guid's own
 * length-delimited reader, a UTF-8 file_name, and a nested StorageDef. The decoding loops, bounded
 * by end of stream, a varint prefix or a given length, dispatch on the key byte. Key bytes 10, 18
 * and 26 are fields 1 to 3 with wire type 2. Unknown fields are skipped, and field 0 is rejected
 * as corrupt input. Encoding writes each nested message to a scratch stream so that its length can
 * be written before its bytes.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace cytatec
{
	public class TextureDesc
	{
		/// <summary>
		/// This is a public field rather than a property because the decoders pass it by ref, and
		/// C# cannot pass a property by ref.
		/// </summary>
		public Guid id;
		
		public TextureDesc()
		{
		}
		public string file_name { get; set; }
		
		public StorageDef storage { get; set; }
		
		public static TextureDesc Deserialize(Stream stream)
		{
			TextureDesc instance = new TextureDesc();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static TextureDesc DeserializeLengthDelimited(Stream stream)
		{
			TextureDesc instance = new TextureDesc();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static TextureDesc DeserializeLength(Stream stream, int length)
		{
			TextureDesc instance = new TextureDesc();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static TextureDesc Deserialize(byte[] buffer)
		{
			TextureDesc instance = new TextureDesc();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static TextureDesc Deserialize(byte[] buffer, TextureDesc instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static TextureDesc Deserialize(Stream stream, TextureDesc instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch(keyByte)
				{
					case 10:
						Guid.DeserializeLengthDelimited(stream, ref instance.id);
						continue;
					case 18:
						instance.file_name = ProtocolParser.ReadString(stream);
						continue;
					// A repeated or already-set storage is decoded into the existing object. That
					// merge keeps earlier blob_index, offset and lenght values the new bytes omit,
					// while format is reset to UNCOMPRESSED.
					case 26:
						if(instance.storage == null)
							instance.storage = StorageDef.DeserializeLengthDelimited(stream);
						else
							StorageDef.DeserializeLengthDelimited(stream, instance.storage);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		
		public static TextureDesc DeserializeLengthDelimited(Stream stream, TextureDesc instance)
		{
			// For example, a prefix of 30 read when Position is 10 gives a limit of 40. Nested
			// StorageDef and id reads must end at or before 40.
			long length = ProtocolParser.ReadUInt32(stream);
			long limit = stream.Position + length;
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
					throw new System.IO.EndOfStreamException();
				
				switch(keyByte)
				{
					case 10:
						Guid.DeserializeLengthDelimited(stream, ref instance.id);
						continue;
					case 18:
						instance.file_name = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						if(instance.storage == null)
							instance.storage = StorageDef.DeserializeLengthDelimited(stream);
						else
							StorageDef.DeserializeLengthDelimited(stream, instance.storage);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		
		public static TextureDesc DeserializeLength(Stream stream, int length, TextureDesc instance)
		{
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
				// Hitting the end of the stream inside the declared length means the input was
				// truncated, so this throws instead of returning a partial object.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch(keyByte)
				{
					case 10:
						Guid.DeserializeLengthDelimited(stream, ref instance.id);
						continue;
					case 18:
						instance.file_name = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						if(instance.storage == null)
							instance.storage = StorageDef.DeserializeLengthDelimited(stream);
						else
							StorageDef.DeserializeLengthDelimited(stream, instance.storage);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
	
		public static void Serialize(Stream stream, TextureDesc instance)
		{
			// The id is written every time, with its own length prefix, so even a default id
			// produces a field-1 entry.
			stream.WriteByte(10);
			using (var ms = new MemoryStream())
			{
				Guid.Serialize(ms, instance.id);
				var un2 = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, un2);
				stream.Write(ms.GetBuffer(), 0, (int)un2);
			}
			// A null file_name is left out, and decoding then leaves the property as it was. An
			// empty string is still written, as a zero-length field.
			if(instance.file_name != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.file_name));
			}
			if(instance.storage != null)
			{
				stream.WriteByte(26);
				// GetBuffer avoids a copy but can be longer than the data, so un4 limits the write
				// to the bytes StorageDef produced.
				using (var ms = new MemoryStream())
				{
					StorageDef.Serialize(ms, instance.storage);
					var un4 = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, un4);
					stream.Write(ms.GetBuffer(), 0, (int)un4);
				}
			}
		}
		
		public static byte[] SerializeToBytes(TextureDesc instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		
	}
	
}
