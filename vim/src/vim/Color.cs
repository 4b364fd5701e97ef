/*
 * Holds an RGBA color as four floats and converts it to and from protocol buffer wire format. set
 * copies the channels from ralveto.Color. Each convenience overload creates a default instance or
 * takes one by ref, then hands off to one of three readers. The three readers share the same field
 * dispatch and differ only in where reading stops: at the end of the stream, at a varint length
 * prefix, or at a length the caller gives. Serialize writes every channel as a tagged fixed32
 * value, so SerializeToBytes always returns 20 bytes, which Deserialize reads back.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// Colors
	/// </summary>
	public struct Color
	{
		public float r { get; set; }

		public float g { get; set; }

		public float b { get; set; }

		public float a { get; set; }

		/// <summary>
		/// Overwrites all four channels of this struct and returns a copy of it. Because Color is a
		/// struct, the change persists only when set is called on a variable, not on a temporary
		/// copy.
		/// </summary>
		public Color set(ralveto.Color value)
		{
			this.r = value.r;
			this.g = value.g;
			this.b = value.b;
			this.a = value.a;
			return this;
		}

		public static Color Deserialize(Stream stream)
		{
			var instance = new Color();
			Deserialize(stream, ref instance);
			return instance;
		}

		public static Color DeserializeLengthDelimited(Stream stream)
		{
			var instance = new Color();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static Color DeserializeLength(Stream stream, int length)
		{
			var instance = new Color();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		public static Color Deserialize(byte[] buffer)
		{
			var instance = new Color();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Fields missing from the buffer keep the values that instance already had, so this merges
		/// data into an existing color.
		/// </summary>
		public static Color Deserialize(byte[] buffer, ref Color instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Reads until ReadByte reports end of stream, so the stream must hold this message alone.
		/// A field that appears twice takes its later value. The reader is never disposed, so the
		/// caller's stream is still open afterwards.
		/// </summary>
		public static Color Deserialize(Stream stream, ref Color instance)
		{
			var br = new BinaryReader(stream);
			while (true)
			{
				// Each case value is a protobuf key byte, (field number << 3) | wire type 5
				// (fixed32). So 13 is field 1, 21 is field 2, 29 is field 3 and 37 is field 4.
				// Each key is followed by a four-byte little-endian float that ReadSingle reads.
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 13:
						instance.r = br.ReadSingle();
						continue;
					case 21:
						instance.g = br.ReadSingle();
						continue;
					case 29:
						instance.b = br.ReadSingle();
						continue;
					case 37:
						instance.a = br.ReadSingle();
						continue;
					default:
						// Any other key, which may span several varint bytes, is parsed starting
						// from this first byte and its value is skipped, so unknown fields are
						// tolerated. Field number 0 is never valid in protobuf and signals corrupt
						// data.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static Color DeserializeLengthDelimited(Stream stream, ref Color instance)
		{
			var br = new BinaryReader(stream);
			// The varint length prefix counts bytes from just after itself. Adding Position turns
			// it into an absolute end offset, which requires a stream that supports Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Stopping exactly on the limit ends the message. Being past it means a value
				// straddled the declared boundary, which throws.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				// Running out of data before the declared end is an error here, unlike in the
				// unbounded Deserialize.
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 13:
						instance.r = br.ReadSingle();
						continue;
					case 21:
						instance.g = br.ReadSingle();
						continue;
					case 29:
						instance.b = br.ReadSingle();
						continue;
					case 37:
						instance.a = br.ReadSingle();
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

		public static Color DeserializeLength(Stream stream, int length, ref Color instance)
		{
			var br = new BinaryReader(stream);
			// Uses the same bounded loop as DeserializeLengthDelimited, but the caller supplies
			// the length and no prefix is read.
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
						instance.r = br.ReadSingle();
						continue;
					case 21:
						instance.g = br.ReadSingle();
						continue;
					case 29:
						instance.b = br.ReadSingle();
						continue;
					case 37:
						instance.a = br.ReadSingle();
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

		public static void Serialize(Stream stream, Color instance)
		{
			var bw = new BinaryWriter(stream);
			// Every channel is written in field order, zeros included. For example, r = 1 produces
			// byte 13 followed by the four bytes of 1.0f.
			stream.WriteByte((byte)13);
			bw.Write((Single)instance.r);
			stream.WriteByte((byte)21);
			bw.Write((Single)instance.g);
			stream.WriteByte((byte)29);
			bw.Write((Single)instance.b);
			stream.WriteByte((byte)37);
			bw.Write((Single)instance.a);
		}

		public static byte[] SerializeToBytes(Color instance)
		{
			// ToArray copies only the bytes written, so the result is exactly 20 bytes.
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
