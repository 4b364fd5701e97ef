/*
 * Reads and writes a small protocol-buffer message of four varint fields: blob_index, offset,
 * lenght and format. The three decoding loops differ only in how the end is found: the end of the
 * stream, a varint length prefix, or an explicit length. Each loop first sets format to
 * UNCOMPRESSED, because encoding omits format when it has that value, so an absent field 4 must
 * decode as UNCOMPRESSED. The other three fields are not reset, so decoding into a reused instance
 * keeps their old values when the input lacks them.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace cytatec
{
	public class StorageDef
	{
		
		public StorageDef()
		{
		}
		public int blob_index { get; set; }
		
		public long offset { get; set; }
		
		public long lenght { get; set; }
		
		public StorageDef.Format format { get; set; }
		
		public static StorageDef Deserialize(Stream stream)
		{
			StorageDef instance = new StorageDef();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static StorageDef DeserializeLengthDelimited(Stream stream)
		{
			StorageDef instance = new StorageDef();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static StorageDef DeserializeLength(Stream stream, int length)
		{
			StorageDef instance = new StorageDef();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static StorageDef Deserialize(byte[] buffer)
		{
			StorageDef instance = new StorageDef();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static StorageDef Deserialize(byte[] buffer, StorageDef instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static StorageDef Deserialize(Stream stream, StorageDef instance)
		{
			// Resetting here, before any field is read, lets a later field-4 key override the
			// default. Without it, a reused instance would keep a stale format.
			instance.format = StorageDef.Format.UNCOMPRESSED;
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch(keyByte)
				{
					// Key bytes follow (field << 3) | 0 for varints: 8, 16, 24 and 32 are fields 1
					// to 4.
					case 8:
						// The cast keeps the low 32 bits. This round-trips Serialize's
						// sign-extended value: a blob_index of -1 is written as 0xFFFFFFFFFFFFFFFF
						// and reads back as -1.
						instance.blob_index = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.offset = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.lenght = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						// Any integer is cast to the enum without checking, so values other than 0
						// are stored as they are.
						instance.format = (StorageDef.Format)(int)ProtocolParser.ReadUInt64(stream);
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
		
		public static StorageDef DeserializeLengthDelimited(Stream stream, StorageDef instance)
		{
			instance.format = StorageDef.Format.UNCOMPRESSED;
			// The prefix is read as a 32-bit varint, and the limit is computed from the current
			// Position.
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
					case 8:
						instance.blob_index = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.offset = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.lenght = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.format = (StorageDef.Format)(int)ProtocolParser.ReadUInt64(stream);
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
		
		public static StorageDef DeserializeLength(Stream stream, int length, StorageDef instance)
		{
			instance.format = StorageDef.Format.UNCOMPRESSED;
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
					throw new System.IO.EndOfStreamException();
				
				switch(keyByte)
				{
					case 8:
						instance.blob_index = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.offset = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.lenght = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.format = (StorageDef.Format)(int)ProtocolParser.ReadUInt64(stream);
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
	
		/// <summary>
		/// Fields 1 to 3 are always written, even when zero. A negative long becomes a ten-byte
		/// varint through the ulong cast, and the (long) cast on reading restores it. Format is
		/// written only when it differs from the default.
		/// </summary>
		public static void Serialize(Stream stream, StorageDef instance)
		{
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.blob_index);
			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.offset);
			stream.WriteByte(24);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.lenght);
			if(instance.format != StorageDef.Format.UNCOMPRESSED)
			{
				stream.WriteByte(32);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
			}
		}
		
		/// <summary>
		/// ToArray copies only the written bytes, unlike GetBuffer.
		/// </summary>
		public static byte[] SerializeToBytes(StorageDef instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		
		public enum Format 
		{
			
			/// <summary>
			/// This is the value Serialize leaves out and the decoders assume when field 4 is
			/// absent.
			/// </summary>
			UNCOMPRESSED = 0,
		}
		
	}
	
}
