/*
 * Reads and writes a protocol-buffer message whose only known field, number 1, is a repeated
 * embedded Chunk message kept in the chunks list. The convenience overloads create or wrap an
 * instance and pass it to one of three decoding loops: one reads until the stream ends, one first
 * reads a varint length prefix, and one is given an explicit length. Unknown fields are skipped.
 * Encoding writes each chunk as a key byte, a varint length and the chunk bytes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace cytatec
{
	public class SceneDesc2
	{
		
		public SceneDesc2()
		{
		}
		/// <summary>
		/// Decoding appends to this list rather than replacing it, so an instance that already
		/// holds chunks keeps them and gets the decoded ones after them.
		/// </summary>
		public List<Chunk> chunks { get; set; }
		
		public static SceneDesc2 Deserialize(Stream stream)
		{
			SceneDesc2 instance = new SceneDesc2();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static SceneDesc2 DeserializeLengthDelimited(Stream stream)
		{
			SceneDesc2 instance = new SceneDesc2();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static SceneDesc2 DeserializeLength(Stream stream, int length)
		{
			SceneDesc2 instance = new SceneDesc2();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static SceneDesc2 Deserialize(byte[] buffer)
		{
			SceneDesc2 instance = new SceneDesc2();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static SceneDesc2 Deserialize(byte[] buffer, SceneDesc2 instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// The rest of the stream is one message, so a -1 from ReadByte is the normal end here, not
		/// an error. Key byte 10 is (1 &lt;&lt; 3) | 2: field 1, length-delimited.
		/// </summary>
		public static SceneDesc2 Deserialize(Stream stream, SceneDesc2 instance)
		{
			if(instance.chunks == null)
				instance.chunks = new List<Chunk>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch(keyByte)
				{
					case 10:
						instance.chunks.Add(Chunk.DeserializeLengthDelimited(stream));
						continue;
					default:
						// The byte already read is handed to ReadKey rather than reread. Field
						// number 0 is invalid in protocol buffers, so it means a corrupt or
						// misaligned stream; other unknown fields are skipped.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		
		public static SceneDesc2 DeserializeLengthDelimited(Stream stream, SceneDesc2 instance)
		{
			if(instance.chunks == null)
				instance.chunks = new List<Chunk>();
			long length = ProtocolParser.ReadUInt32(stream);
			// The limit is an absolute position: with Position 100 and a prefix of 20, the loop
			// stops at exactly 120 and throws if a nested read ends past it.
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
				// Inside a bounded message, reaching the end of the stream before the limit means
				// truncated input.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch(keyByte)
				{
					case 10:
						instance.chunks.Add(Chunk.DeserializeLengthDelimited(stream));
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
		
		public static SceneDesc2 DeserializeLength(Stream stream, int length, SceneDesc2 instance)
		{
			if(instance.chunks == null)
				instance.chunks = new List<Chunk>();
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
					case 10:
						instance.chunks.Add(Chunk.DeserializeLengthDelimited(stream));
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
		/// Each Chunk goes to a scratch MemoryStream first, because its length must be written
		/// before its bytes. GetBuffer can return a larger backing array, so only ms.Length bytes
		/// are copied. A null list writes nothing.
		/// </summary>
		public static void Serialize(Stream stream, SceneDesc2 instance)
		{
			if(instance.chunks != null)
			{
				foreach(var element in instance.chunks)
				{
					stream.WriteByte(10);
					using (var ms = new MemoryStream())
					{
						Chunk.Serialize(ms, element);
						var un4 = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, un4);
						stream.Write(ms.GetBuffer(), 0, (int)un4);
					}
				}
			}
		}
		
		public static byte[] SerializeToBytes(SceneDesc2 instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		
	}
	
}
