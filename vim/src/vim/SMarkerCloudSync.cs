/*
 * Reads and writes one optional string, synchronized, as protocol buffer field 1: key byte 10,
 * wire type 2, a varint length and then the UTF-8 bytes. Deserialize(Stream) reads to end of
 * stream, DeserializeLength reads exactly length bytes, and DeserializeLengthDelimited reads that
 * length as a varint first. The other overloads create an instance or wrap a byte array and
 * delegate to these. Serialize writes nothing for a null string, so a null value serializes to
 * zero bytes and reads back as null.
 */
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class SMarkerCloudSync
	{
		public SMarkerCloudSync(){}
		
		public System.String synchronized {get; set; }
	
		public static vim.SMarkerCloudSync Deserialize(System.IO.Stream stream)
		{
			var instance = new vim.SMarkerCloudSync();
			Deserialize(stream, instance);
			return instance;
		}

		public static vim.SMarkerCloudSync DeserializeLengthDelimited(System.IO.Stream stream)
		{
			vim.SMarkerCloudSync instance = new vim.SMarkerCloudSync();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static vim.SMarkerCloudSync DeserializeLength(System.IO.Stream stream, int length)
		{
			vim.SMarkerCloudSync instance = new vim.SMarkerCloudSync();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static vim.SMarkerCloudSync Deserialize(byte[] buffer)
		{
			vim.SMarkerCloudSync instance = new vim.SMarkerCloudSync();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reuses instance: if the buffer has no field 1, synchronized keeps its prior value.
		/// </summary>
		public static vim.SMarkerCloudSync Deserialize(byte[] buffer, vim.SMarkerCloudSync instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vim.SMarkerCloudSync Deserialize(System.IO.Stream stream, vim.SMarkerCloudSync instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{	//stream.ReadByte returns -1 on EOF
	 				break;
				}
				
				// Only key byte 10 is recognised; any other key is decoded in full and its payload
				// skipped. A repeated field 1 replaces the earlier value.
				switch (keyByte)
				{
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					// Field number 0 is invalid in protocol buffers, so this signals the reader is
					// misaligned.
					if (key.Field == 0)
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					ProtocolParser.SkipKey(stream, key);
					continue;
				case 10:
					instance.synchronized = ProtocolParser.ReadString(stream);
					continue;
				}
			}
		
			return instance;
		}
	
		public static vim.SMarkerCloudSync DeserializeLengthDelimited(Stream stream, vim.SMarkerCloudSync instance)
		{
			long length = (long)ProtocolParser.ReadUInt32(stream);
			return DeserializeLength(stream, (int)length, instance);
		}

		public static vim.SMarkerCloudSync DeserializeLength(Stream stream, int length, vim.SMarkerCloudSync instance)
		{
			// The bound is an absolute position, so the stream must support Position.
			long limit = stream.Position + length;
			while ((stream.Position < limit))
			{
				int keyByte = stream.ReadByte();
				// End of stream inside the bound is an error here, unlike in the unbounded loop.
				if (keyByte == -1)
					throw new EndOfStreamException();
			switch (keyByte)
			{
			default:
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
				continue;
			case 10:
				instance.synchronized = ProtocolParser.ReadString(stream);
				continue;
			}

			}

			// A string whose length runs past limit leaves Position beyond it and is rejected
			// here.
			if(stream.Position != limit)
				 throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		public static void Serialize(Stream stream, vim.SMarkerCloudSync instance)
		{
			if(instance.synchronized != null)
			{
				stream.WriteByte(10);
				// Example: "ab" is written as byte 10, the varint length 2, then the two UTF-8
				// bytes, four bytes in all.
				byte[] bytessynchronized = System.Text.Encoding.UTF8.GetBytes(instance.synchronized);
				ProtocolParser.WriteBytes(stream, bytessynchronized);
			}
		}
		
		public static byte[] SerializeToBytes(vim.SMarkerCloudSync instance)
		{
			using(var ms = new MemoryStream())
			{                
				Serialize(ms, instance);   
				return ms.ToArray();
			}
		}

	}
	
}
