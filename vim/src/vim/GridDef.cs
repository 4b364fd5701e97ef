/*
 * Reads and writes a grid definition in protocol buffer wire format: a start point, a direction, a
 * float length and an optional name. Every Deserialize variant scans one key byte at a time,
 * handles the four known keys and skips any other field. The variants differ only in where they
 * stop: at end of stream, at a varint length prefix, or at a byte count the caller gives.
 * Serialize writes the fields in field-number order, and SerializeToBytes collects that output
 * into an array.
 */
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;
namespace vim
{
	/// <summary>
	/// start and dir are fields rather than properties because the readers pass them by ref, and C#
	/// allows that only for fields and variables.
	/// </summary>
	public class GridDef
	{
		public GridDef()
		{
		}
		#region Properties


		/// <summary>
		/// Location of the start of the grid.
		/// </summary>
		public Vector3 start;


		/// <summary>
		/// Direction 
		/// </summary>
		public Vector3 dir;


		/// <summary>
		/// Length along the direction axis.
		/// Proceeding in a positive direction is done by length multiples of 'dir'.
		/// </summary>
		public float length { get; set; }


		public string name { get; set; }
		#endregion


		/// <summary>
		/// Reads fields until the stream ends, so the stream must hold this message and nothing
		/// after it. On the fresh instance, any field the stream lacks keeps its default value.
		/// </summary>
		public static GridDef Deserialize(Stream stream)
		{
			GridDef instance = new GridDef();
			Deserialize(stream, instance);
			return instance;
		}

		public static GridDef DeserializeLengthDelimited(Stream stream)
		{
			GridDef instance = new GridDef();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// length is the size of the message body in bytes; no prefix is read from the stream.
		/// </summary>
		public static GridDef DeserializeLength(Stream stream, int length)
		{
			GridDef instance = new GridDef();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// The buffer must hold exactly one unprefixed message; the MemoryStream is disposed after
		/// reading.
		/// </summary>
		public static GridDef Deserialize(byte[] buffer)
		{
			GridDef instance = new GridDef();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Merges into an existing instance, so any field absent from the buffer keeps its previous
		/// value.
		/// </summary>
		public static GridDef Deserialize(byte[] buffer, GridDef instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static GridDef Deserialize(Stream stream, GridDef instance)
		{
			// The reader is never disposed, because disposing a BinaryReader closes the caller's
			// stream. It is used only for the little-endian fixed32 read of length.
			var br = new BinaryReader(stream);
			while (true)
			{
				var n = stream.ReadByte();
				if (n == -1)
					break;
				Key key;
				// Each key byte is (field number << 3) | wire type, and keys that fit in one byte
				// are matched directly. For example, 29 = 3 << 3 | 5, which is field 3 as a 32-bit
				// fixed value.
				switch(n)
				{
					default:
						// Any other byte starts a key, possibly a multi-byte varint, that ReadKey
						// decodes. Field 0 never occurs in valid data, so it signals a misaligned
						// read rather than an unknown field to skip.
						key = ProtocolParser.ReadKey((byte)n, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					// 10 and 18 are fields 1 and 2 with wire type 2: a varint length followed by
					// the Vector3 bytes, which are read into the field in place.
					case 10:
						Vector3.DeserializeLengthDelimited(stream, ref instance.start);
						continue;
					case 18:
						Vector3.DeserializeLengthDelimited(stream, ref instance.dir);
						continue;
					case 29:
						instance.length = br.ReadSingle();
						continue;
					// 34 is field 4, a length-prefixed UTF-8 string; a later occurrence overwrites
					// an earlier one.
					case 34:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
				}
			}
			return instance;
		}

		public static GridDef DeserializeLengthDelimited(Stream stream, GridDef instance)
		{
			var br = new BinaryReader(stream);
			// The prefix is a varint byte count, and adding Position after the prefix gives the
			// absolute end. For example, a prefix of 7 that ends at position 3 gives a limit of
			// 10. The stream must report Position.
			long length = (long)ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (stream.Position < length)
			{
				var n = stream.ReadByte();
				// Running out of data before the limit is an error here, whereas the unbounded
				// reader treats end of stream as the end of the message.
				if (n == -1)
					throw new EndOfStreamException();
				Key key;
				switch(n)
				{
				default:
					key = ProtocolParser.ReadKey((byte)n, stream);
					if (key.Field == 0)
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					ProtocolParser.SkipKey(stream, key);
					continue;
				case 10:
					Vector3.DeserializeLengthDelimited(stream, ref instance.start);
					continue;
				case 18:
					Vector3.DeserializeLengthDelimited(stream, ref instance.dir);
					continue;
				case 29:
					instance.length = br.ReadSingle();
					continue;
				case 34:
					instance.name = ProtocolParser.ReadString(stream);
					continue;
				}
			}
			// A field that runs across the limit leaves Position beyond it, and this check rejects
			// it rather than accepting the overrun.
			if(stream.Position != length)
				throw new InvalidOperationException("Read past max limit");

			return instance;
		}

		public static GridDef DeserializeLength(Stream stream, int length, GridDef instance)
		{
			var br = new BinaryReader(stream);
			// A zero length reads nothing. A negative length skips the loop and then fails the
			// Position check.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				var n = stream.ReadByte();
				if (n == -1)
					throw new EndOfStreamException();
				Key key;
				switch(n)
				{
				default:
					key = ProtocolParser.ReadKey((byte)n, stream);
					if (key.Field == 0)
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					ProtocolParser.SkipKey(stream, key);
					continue;
				case 10:
					Vector3.DeserializeLengthDelimited(stream, ref instance.start);
					continue;
				case 18:
					Vector3.DeserializeLengthDelimited(stream, ref instance.dir);
					continue;
				case 29:
					instance.length = br.ReadSingle();
					continue;
				case 34:
					instance.name = ProtocolParser.ReadString(stream);
					continue;
				}
			}
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");

			return instance;
		}

		public static void Serialize(Stream stream, GridDef instance)
		{
			var bw = new BinaryWriter(stream);
			{
				// The nested message is serialized into a scratch MemoryStream first, because its
				// varint length prefix must come before its bytes and is not known until then.
				stream.WriteByte(10);
				using(var msField_start = new MemoryStream())
				{
					Vector3.Serialize(msField_start, instance.start);
					var bytesField_start = msField_start.ToArray();
					uint field_startLength = (uint)msField_start.Length;
					ProtocolParser.WriteUInt32(stream, field_startLength);
				stream.Write(bytesField_start, 0, (int)field_startLength);
				}
			}

			{
				stream.WriteByte(18);
				using(var msField_dir = new MemoryStream())
				{
					Vector3.Serialize(msField_dir, instance.dir);
					var bytesField_dir = msField_dir.ToArray();
					uint field_dirLength = (uint)msField_dir.Length;
					ProtocolParser.WriteUInt32(stream, field_dirLength);
				stream.Write(bytesField_dir, 0, (int)field_dirLength);
				}
			}

			// length is always written, even when zero: tag 29 followed by four little-endian
			// bytes.
			stream.WriteByte(29);
			bw.Write(instance.length);

			// A null name writes nothing, so reading the output into a fresh instance leaves name
			// null.
			if(instance.name != null)
			{
				stream.WriteByte(34);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.name));
			}

		}

		/// <summary>
		/// Returns the whole message without a length prefix, the form Deserialize(byte[]) expects.
		/// </summary>
		public static byte[] SerializeToBytes(GridDef instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
