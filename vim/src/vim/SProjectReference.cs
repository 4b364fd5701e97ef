/*
 * Defines a protocol-buffer message with two optional strings: bucketName as field 1 and filePath
 * as field 2. Its Deserialize entry points lead to three readers that match key bytes 10 and 18
 * directly, skip every other field, and differ only in how they find the message end. Serialize
 * writes only the strings that are non-null.
 */
using System;
using System.Text;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class SProjectReference
	{
		public SProjectReference()
		{
		}
		
		public String bucketName { get; set; }
		
		public String filePath { get; set; }

		public static SProjectReference Deserialize(Stream stream)
		{
			var instance = new SProjectReference();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static SProjectReference DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SProjectReference();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static SProjectReference DeserializeLength(Stream stream, int length)
		{
			var instance = new SProjectReference();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static SProjectReference Deserialize(byte[] buffer)
		{
			var instance = new SProjectReference();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static SProjectReference Deserialize(byte[] buffer, SProjectReference instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads until the stream ends. Nothing is reset first, so a string missing from the input
		/// keeps the value the instance already had.
		/// </summary>
		public static SProjectReference Deserialize(Stream stream, SProjectReference instance)
		{
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
				// 10 = (1 << 3) | 2, field 1 length-delimited. If the field appears more than
				// once, the last value wins.
				case 10:
					instance.bucketName = ProtocolParser.ReadString(stream);
					continue;
				case 18:
					instance.filePath = ProtocolParser.ReadString(stream);
					continue;
				// Any other key is decoded in full and its value skipped. Field 0 is rejected
				// because protocol buffers never use it.
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					if(key.Field == 0)
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			
			return instance;
		}
		
		public static SProjectReference DeserializeLengthDelimited(Stream stream, SProjectReference instance)
		{
			// The varint length prefix plus the current Position gives the absolute end offset.
			// The reader must stop exactly there or it throws.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true)
			{
				if(stream.Position >= limit)
					if(stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				// Running out of data before the limit means the message was cut short.
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
				case 10:
					instance.bucketName = ProtocolParser.ReadString(stream);
					continue;
				case 18:
					instance.filePath = ProtocolParser.ReadString(stream);
					continue;
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					if(key.Field == 0)
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			
			return instance;
		}
		
		public static SProjectReference DeserializeLength(Stream stream, int length, SProjectReference instance)
		{
			// The end offset comes from the caller's length, so no prefix is read from the stream.
			long limit = stream.Position + length;
			while(true)
			{
				if(stream.Position >= limit)
					if(stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
				case 10:
					instance.bucketName = ProtocolParser.ReadString(stream);
					continue;
				case 18:
					instance.filePath = ProtocolParser.ReadString(stream);
					continue;
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					if(key.Field == 0)
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			
			return instance;
		}
		
		/// <summary>
		/// A null string is left out entirely, so reading the output back leaves that property
		/// null.
		/// </summary>
		public static void Serialize(Stream stream, SProjectReference instance)
		{
			if(instance.bucketName != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.bucketName));
			}
			if(instance.filePath != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.filePath));
			}
		}
		
		/// <summary>
		/// Returns only the bytes written for this message, with no length prefix in front of them.
		/// </summary>
		public static byte[] SerializeToBytes(SProjectReference instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		
	}
	
}
