// Stand-in for the SilentOrbit ProtocolBuffers runtime (ProtocolParser, Key) that the generated classes call; Wire stays in vim/src/SilentOrbit/ProtocolBuffers/Wire.cs.
using System;
using System.IO;
using System.Text;

namespace SilentOrbit.ProtocolBuffers
{
	/// <summary>
	/// A field key: the field number and the wire type of the value that follows.
	/// </summary>
	public class Key
	{
		public uint Field { get; set; }
		public Wire WireType { get; set; }

		public Key(uint field, Wire wireType)
		{
			Field = field;
			WireType = wireType;
		}

		public override string ToString()
		{
			return string.Format("[Key: {0}, {1}]", Field, WireType);
		}
	}

	/// <summary>
	/// Reads and writes the protocol buffer wire format: varints, fixed 32/64 bit values and
	/// length-delimited bytes.
	/// </summary>
	public static class ProtocolParser
	{
		/// <summary>
		/// Reads a key whose first byte the caller has already read.
		/// </summary>
		public static Key ReadKey(byte firstByte, Stream stream)
		{
			if (firstByte < 0x80)
				return new Key((uint)firstByte >> 3, (Wire)(firstByte & 7));
			uint rest = ReadUInt32(stream);
			uint field = (((uint)firstByte & 0x7F) >> 3) | (rest << 4);
			return new Key(field, (Wire)(firstByte & 7));
		}

		/// <summary>
		/// Skips the value that follows the key.
		/// </summary>
		public static void SkipKey(Stream stream, Key key)
		{
			switch (key.WireType)
			{
				case Wire.Varint:
					ReadUInt64(stream);
					return;
				case Wire.Fixed64:
					Skip(stream, 8);
					return;
				case Wire.Fixed32:
					Skip(stream, 4);
					return;
				case Wire.LengthDelimited:
					Skip(stream, ReadUInt32(stream));
					return;
				default:
					throw new InvalidDataException("Unknown wire type: " + key.WireType);
			}
		}

		static void Skip(Stream stream, long count)
		{
			if (stream.CanSeek)
			{
				if (stream.Position + count > stream.Length)
					throw new EndOfStreamException();
				stream.Seek(count, SeekOrigin.Current);
				return;
			}
			byte[] buffer = new byte[Math.Min(count, 4096)];
			while (count > 0)
			{
				int read = stream.Read(buffer, 0, (int)Math.Min(count, buffer.Length));
				if (read <= 0)
					throw new EndOfStreamException();
				count -= read;
			}
		}

		/// <summary>
		/// Reads a varint; of a longer one (a negative int32 takes ten bytes) the low 32 bits.
		/// </summary>
		public static uint ReadUInt32(Stream stream)
		{
			return (uint)ReadUInt64(stream);
		}

		public static ulong ReadUInt64(Stream stream)
		{
			ulong value = 0;
			for (int shift = 0; shift < 70; shift += 7)
			{
				int b = stream.ReadByte();
				if (b < 0)
					throw new EndOfStreamException();
				value |= (ulong)(b & 0x7F) << shift;
				if ((b & 0x80) == 0)
					return value;
			}
			throw new InvalidDataException("Varint longer than 10 bytes");
		}

		public static void WriteUInt32(Stream stream, uint value)
		{
			WriteUInt64(stream, value);
		}

		public static void WriteUInt64(Stream stream, ulong value)
		{
			byte[] buffer = new byte[10];
			int count = 0;
			while (value >= 0x80)
			{
				buffer[count++] = (byte)(value | 0x80);
				value >>= 7;
			}
			buffer[count++] = (byte)value;
			stream.Write(buffer, 0, count);
		}

		public static bool ReadBool(Stream stream)
		{
			return ReadUInt64(stream) != 0;
		}

		public static void WriteBool(Stream stream, bool value)
		{
			stream.WriteByte(value ? (byte)1 : (byte)0);
		}

		/// <summary>
		/// Reads a varint length and that many bytes.
		/// </summary>
		public static byte[] ReadBytes(Stream stream)
		{
			uint length = ReadUInt32(stream);
			if (stream.CanSeek && length > stream.Length - stream.Position)
				throw new EndOfStreamException();
			byte[] buffer = new byte[length];
			int offset = 0;
			while (offset < buffer.Length)
			{
				int read = stream.Read(buffer, offset, buffer.Length - offset);
				if (read <= 0)
					throw new EndOfStreamException();
				offset += read;
			}
			return buffer;
		}

		/// <summary>
		/// Writes a varint length and the bytes.
		/// </summary>
		public static void WriteBytes(Stream stream, byte[] value)
		{
			WriteUInt32(stream, (uint)value.Length);
			stream.Write(value, 0, value.Length);
		}

		public static string ReadString(Stream stream)
		{
			return Encoding.UTF8.GetString(ReadBytes(stream));
		}

		public static void WriteString(Stream stream, string value)
		{
			WriteBytes(stream, Encoding.UTF8.GetBytes(value));
		}
	}
}
