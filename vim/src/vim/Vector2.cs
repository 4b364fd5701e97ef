/*
 * Holds a two-component float vector and moves it between ralveto.Vector2 and protocol buffer
 * bytes. Every Deserialize variant funnels into one of three readers that dispatch on key bytes 13
 * (x) and 21 (y) and skip anything else. The readers differ only in their end condition: end of
 * stream, a varint length prefix, or an explicit length. Serialize writes both components
 * unconditionally, producing 10 bytes that Deserialize(byte[]) reads back.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// Actually floats.
	/// </summary>
	public struct Vector2
	{
		public float x { get; set; }

		public float y { get; set; }

		/// <summary>
		/// Copies both components into this struct and returns the updated value. If it is called
		/// on a copy, the change is lost along with that copy.
		/// </summary>
		public Vector2 set(ralveto.Vector2 value)
		{
			this.x = value.x;
			this.y = value.y;
			return this;
		}

		public static Vector2 Deserialize(Stream stream)
		{
			var instance = new Vector2();
			Deserialize(stream, ref instance);
			return instance;
		}

		public static Vector2 DeserializeLengthDelimited(Stream stream)
		{
			var instance = new Vector2();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static Vector2 DeserializeLength(Stream stream, int length)
		{
			var instance = new Vector2();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		public static Vector2 Deserialize(byte[] buffer)
		{
			var instance = new Vector2();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Any component missing from buffer keeps its previous value in instance. For example, a
		/// buffer holding only y leaves x as it was.
		/// </summary>
		public static Vector2 Deserialize(byte[] buffer, ref Vector2 instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		public static Vector2 Deserialize(Stream stream, ref Vector2 instance)
		{
			// The reader is never disposed, so the caller's stream is still open when this
			// returns.
			var br = new BinaryReader(stream);
			while (true)
			{
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// 13 and 21 are protobuf keys for fields 1 and 2 with the fixed32 wire type
					// (field × 8 + 5). The value that follows each key is a four-byte
					// little-endian float.
					case 13:
						instance.x = br.ReadSingle();
						continue;
					case 21:
						instance.y = br.ReadSingle();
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

		public static Vector2 DeserializeLengthDelimited(Stream stream, ref Vector2 instance)
		{
			var br = new BinaryReader(stream);
			// The limit is measured from the position just after the prefix. An empty message
			// (prefix 0) ends immediately and leaves instance untouched.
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
				// End of stream before the limit means the message is truncated, so it throws.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 13:
						instance.x = br.ReadSingle();
						continue;
					case 21:
						instance.y = br.ReadSingle();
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

		public static Vector2 DeserializeLength(Stream stream, int length, ref Vector2 instance)
		{
			var br = new BinaryReader(stream);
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
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 13:
						instance.x = br.ReadSingle();
						continue;
					case 21:
						instance.y = br.ReadSingle();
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

		public static void Serialize(Stream stream, Vector2 instance)
		{
			var bw = new BinaryWriter(stream);
			stream.WriteByte((byte)13);
			bw.Write((Single)instance.x);
			stream.WriteByte((byte)21);
			bw.Write((Single)instance.y);
		}

		public static byte[] SerializeToBytes(Vector2 instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
