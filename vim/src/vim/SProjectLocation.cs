/*
 * Reads and writes a project location as four doubles in protocol buffer wire format: the
 * east-west and north-south offsets, the angle and the elevation. Each double is a fixed 64-bit
 * field, so Serialize always writes exactly 36 bytes: a one-byte key plus eight bytes for each of
 * the four values. The Deserialize variants share one loop that matches the four keys and skips
 * unknown fields. They stop at end of stream, at a varint length prefix, or at a byte count the
 * caller supplies.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
namespace vim
{
	public class SProjectLocation
	{
		public SProjectLocation()
		{
		}
		#region Properties


		/// <summary>
		/// How far east the project origin is from the Autodesk platform origin (pointing west).
		/// </summary>
		public double EastWest { get; set; }


		/// <summary>
		/// How far north the project origin is from the Autodesk platform origin (pointing south).
		/// </summary>
		public double NorthSouth { get; set; }


		/// <summary>
		/// The angle between project north and platform north (clockwise).
		/// </summary>
		public double Angle { get; set; }


		/// <summary>
		/// The elevation of the project origin again the Autodesk platform origin.
		/// </summary>
		public double Elevation { get; set; }
		#endregion


		/// <summary>
		/// On the fresh instance, any field missing from the stream stays at 0.0.
		/// </summary>
		public static SProjectLocation Deserialize(Stream stream)
		{
			SProjectLocation instance = new SProjectLocation();
			Deserialize(stream, instance);
			return instance;
		}

		public static SProjectLocation DeserializeLengthDelimited(Stream stream)
		{
			SProjectLocation instance = new SProjectLocation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SProjectLocation DeserializeLength(Stream stream, int length)
		{
			SProjectLocation instance = new SProjectLocation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SProjectLocation Deserialize(byte[] buffer)
		{
			SProjectLocation instance = new SProjectLocation();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Merges into the given instance, so any double absent from the buffer keeps its previous
		/// value.
		/// </summary>
		public static SProjectLocation Deserialize(byte[] buffer, SProjectLocation instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SProjectLocation Deserialize(Stream stream, SProjectLocation instance)
		{
			// BinaryReader reads doubles little-endian, which matches the protocol buffer fixed64
			// encoding. It is left undisposed so the caller's stream stays open.
			var br = new BinaryReader(stream);
			while (true)
			{
				var n = stream.ReadByte();
				if (n == -1)
					break;
				Key key;
				// Keys 9, 17, 25 and 33 are fields 1 to 4 with wire type 1 (64-bit). For example,
				// 17 = 2 << 3 | 1.
				switch(n)
				{
					default:
						// Fields with any other number or wire type are skipped rather than
						// rejected, unless the decoded field number is 0.
						key = ProtocolParser.ReadKey((byte)n, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					case 9:
						instance.EastWest = br.ReadDouble();
						continue;
					case 17:
						instance.NorthSouth = br.ReadDouble();
						continue;
					case 25:
						instance.Angle = br.ReadDouble();
						continue;
					case 33:
						instance.Elevation = br.ReadDouble();
						continue;
				}
			}
			return instance;
		}

		public static SProjectLocation DeserializeLengthDelimited(Stream stream, SProjectLocation instance)
		{
			var br = new BinaryReader(stream);
			// The varint prefix gives the body size. Counting from the position just after the
			// prefix gives the end, so the stream must report Position.
			long length = (long)ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (stream.Position < length)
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
				case 9:
					instance.EastWest = br.ReadDouble();
					continue;
				case 17:
					instance.NorthSouth = br.ReadDouble();
					continue;
				case 25:
					instance.Angle = br.ReadDouble();
					continue;
				case 33:
					instance.Elevation = br.ReadDouble();
					continue;
				}
			}
			// Throws when a field straddles the limit. For example, with a limit of 20, a key at
			// 15 followed by its eight bytes ends at 24.
			if(stream.Position != length)
				throw new InvalidOperationException("Read past max limit");

			return instance;
		}

		public static SProjectLocation DeserializeLength(Stream stream, int length, SProjectLocation instance)
		{
			var br = new BinaryReader(stream);
			// The caller supplies the body length, and no prefix is consumed. A negative value
			// skips the loop and then fails the check below.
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
				case 9:
					instance.EastWest = br.ReadDouble();
					continue;
				case 17:
					instance.NorthSouth = br.ReadDouble();
					continue;
				case 25:
					instance.Angle = br.ReadDouble();
					continue;
				case 33:
					instance.Elevation = br.ReadDouble();
					continue;
				}
			}
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");

			return instance;
		}

		public static void Serialize(Stream stream, SProjectLocation instance)
		{
			// All four values are written unconditionally, including zeros, so the output always
			// has every field. The writer is not disposed, because disposing it would close the
			// caller's stream.
			var bw = new BinaryWriter(stream);

			stream.WriteByte(9);
			bw.Write(instance.EastWest);

			stream.WriteByte(17);
			bw.Write(instance.NorthSouth);

			stream.WriteByte(25);
			bw.Write(instance.Angle);

			stream.WriteByte(33);
			bw.Write(instance.Elevation);

		}

		/// <summary>
		/// Always returns a 36-byte array: four keys of one byte each plus four eight-byte doubles.
		/// </summary>
		public static byte[] SerializeToBytes(SProjectLocation instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
