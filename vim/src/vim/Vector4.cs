/*
 * Holds four float components and exchanges them with ralveto.Vector4 and with protocol buffer
 * bytes. The convenience overloads create a zeroed instance or reuse a passed one, then forward to
 * one of three readers. These readers decode fields 1 to 4 (key bytes 13, 21, 29 and 37) as
 * fixed32 floats and skip unknown fields. They stop at stream end, at a varint length prefix, or
 * at a caller-given length. Serialize always emits all four tagged values, 20 bytes in total.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// Quaternions
	/// </summary>
	public struct Vector4
	{
		public float x { get; set; }

		public float y { get; set; }

		public float z { get; set; }

		public float w { get; set; }

		/// <summary>
		/// Copies all four components in place and returns the result. If the struct is held in a
		/// copy, the assignment affects only that copy.
		/// </summary>
		public Vector4 set(ralveto.Vector4 value)
		{
			this.x = value.x;
			this.y = value.y;
			this.z = value.z;
			this.w = value.w;
			return this;
		}

		public static Vector4 Deserialize(Stream stream)
		{
			var instance = new Vector4();
			Deserialize(stream, ref instance);
			return instance;
		}

		public static Vector4 DeserializeLengthDelimited(Stream stream)
		{
			var instance = new Vector4();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static Vector4 DeserializeLength(Stream stream, int length)
		{
			var instance = new Vector4();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		public static Vector4 Deserialize(byte[] buffer)
		{
			var instance = new Vector4();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Unlike Deserialize(byte[]), components absent from buffer are kept from instance rather
		/// than reset to zero.
		/// </summary>
		public static Vector4 Deserialize(byte[] buffer, ref Vector4 instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// This reader is unbounded and consumes the rest of the stream, so any message that
		/// follows is merged into this one.
		/// </summary>
		public static Vector4 Deserialize(Stream stream, ref Vector4 instance)
		{
			var br = new BinaryReader(stream);
			while (true)
			{
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Key byte 37 is field 4 with wire type 5 (4 × 8 + 5). Each value is read as a
					// four-byte little-endian float.
					case 13:
						instance.x = br.ReadSingle();
						continue;
					case 21:
						instance.y = br.ReadSingle();
						continue;
					case 29:
						instance.z = br.ReadSingle();
						continue;
					case 37:
						instance.w = br.ReadSingle();
						continue;
					default:
						// Unknown fields are skipped after their full key is decoded, so data with
						// extra fields still loads. Field 0 aborts the read.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static Vector4 DeserializeLengthDelimited(Stream stream, ref Vector4 instance)
		{
			var br = new BinaryReader(stream);
			// A prefix of 0 gives a limit equal to the current position, so the loop exits at once
			// and returns instance unchanged.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Overshooting the limit means the last value crossed the message boundary, which
				// throws.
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
					case 29:
						instance.z = br.ReadSingle();
						continue;
					case 37:
						instance.w = br.ReadSingle();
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

		public static Vector4 DeserializeLength(Stream stream, int length, ref Vector4 instance)
		{
			var br = new BinaryReader(stream);
			// The caller's length replaces the varint prefix, and the end checks are the same as
			// in DeserializeLengthDelimited.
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
					case 29:
						instance.z = br.ReadSingle();
						continue;
					case 37:
						instance.w = br.ReadSingle();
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

		public static void Serialize(Stream stream, Vector4 instance)
		{
			var bw = new BinaryWriter(stream);
			// Components are written in field order, zeros included, so (0, 0, 0, 1) still
			// produces 20 bytes.
			stream.WriteByte((byte)13);
			bw.Write((Single)instance.x);
			stream.WriteByte((byte)21);
			bw.Write((Single)instance.y);
			stream.WriteByte((byte)29);
			bw.Write((Single)instance.z);
			stream.WriteByte((byte)37);
			bw.Write((Single)instance.w);
		}

		public static byte[] SerializeToBytes(Vector4 instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
