/*
 * Reads and writes four double values (EastWest, NorthSouth, Angle, Elevation) as protocol buffer
 * fields 1 to 4, each a fixed 64-bit value. The Deserialize overloads lead either to the unbounded
 * loop, which stops at end of stream, or to DeserializeLength, which stops at a byte limit.
 * DeserializeLengthDelimited reads that limit as a varint prefix first. Serialize writes all four
 * fields unconditionally, so SerializeToBytes always returns 36 bytes: four one-byte keys plus
 * four eight-byte doubles.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class MProjectLocation
	{
		public MProjectLocation(){}
		
		public double EastWest {get; set; }

		public double NorthSouth {get; set; }

		public double Angle {get; set; }

		public double Elevation {get; set; }

		public static vim.MProjectLocation Deserialize(System.IO.Stream stream)
		{
			var instance = new vim.MProjectLocation();
			Deserialize(stream, instance);
			return instance;
		}

		public static vim.MProjectLocation DeserializeLengthDelimited(System.IO.Stream stream)
		{
			vim.MProjectLocation instance = new vim.MProjectLocation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static vim.MProjectLocation DeserializeLength(System.IO.Stream stream, int length)
		{
			vim.MProjectLocation instance = new vim.MProjectLocation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static vim.MProjectLocation Deserialize(byte[] buffer)
		{
			vim.MProjectLocation instance = new vim.MProjectLocation();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vim.MProjectLocation Deserialize(byte[] buffer, vim.MProjectLocation instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Stops only at end of stream. A field missing from the input keeps the value already in
		/// instance, which is 0 for a fresh one.
		/// </summary>
		public static vim.MProjectLocation Deserialize(System.IO.Stream stream, vim.MProjectLocation instance)
		{
			BinaryReader br = new BinaryReader(stream);
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{	//stream.ReadByte returns -1 on EOF
	 				break;
				}
				
				// 9, 17, 25 and 33 are fields 1 to 4 with wire type 1. For example, field 2 gives
				// 2 times 8 plus 1, which is 17. Any other key is decoded and its payload skipped,
				// and a repeated field overwrites the earlier value.
				switch (keyByte)
				{
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					// Field number 0 is never valid in protocol buffers, so a zero here means the
					// reader has lost its place in the stream.
					if (key.Field == 0)
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					ProtocolParser.SkipKey(stream, key);
					continue;
				case 9:
					// ReadDouble takes eight little-endian bytes, the protocol buffer layout for a
					// fixed 64-bit field.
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
	
		public static vim.MProjectLocation DeserializeLengthDelimited(Stream stream, vim.MProjectLocation instance)
		{
			BinaryReader br = new BinaryReader(stream);
			long length = (long)ProtocolParser.ReadUInt32(stream);
			return DeserializeLength(stream, (int)length, instance);
		}

		public static vim.MProjectLocation DeserializeLength(Stream stream, int length, vim.MProjectLocation instance)
		{
			BinaryReader br = new BinaryReader(stream);
			// limit is absolute, so the stream must support Position, and length counts from the
			// byte after any prefix.
			long limit = stream.Position + length;
			while ((stream.Position < limit))
			{
				int keyByte = stream.ReadByte();
				// Reaching end of stream before limit is an error here, whereas the unbounded loop
				// treats it as the normal end.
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

			// Only a payload that runs past limit can leave Position beyond it; that case throws
			// instead of returning.
			if(stream.Position != limit)
				 throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		public static void Serialize(Stream stream, vim.MProjectLocation instance)
		{
			BinaryWriter bw = new BinaryWriter(stream);
			// Each key byte directly precedes its value, and zero values are written like any
			// other.
			stream.WriteByte(9);
			bw.Write(instance.EastWest);
			stream.WriteByte(17);
			bw.Write(instance.NorthSouth);
			stream.WriteByte(25);
			bw.Write(instance.Angle);
			stream.WriteByte(33);
			bw.Write(instance.Elevation);
		}
		
		public static byte[] SerializeToBytes(vim.MProjectLocation instance)
		{
			using(var ms = new MemoryStream())
			{                
				Serialize(ms, instance);   
				return ms.ToArray();
			}
		}

	}
	
}
