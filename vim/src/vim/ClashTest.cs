/*
 * Reads and writes a three-field record (a name string, a float tolerance and a guid string) in
 * the protocol buffer wire format. Each Deserialize overload either creates an instance or takes
 * one, then hands it to one of two loops. Deserialize(Stream, instance) reads until end of stream.
 * DeserializeLength reads exactly a given byte count, and DeserializeLengthDelimited first reads
 * that count as a varint prefix. Serialize writes the fields in field-number order, and
 * SerializeToBytes runs it over a MemoryStream.
 */
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class ClashTest
	{
		public ClashTest(){}
		
		public string name {get; set; }

		public float tolerance {get; set; }
		
		public string guid {get; set; }

		/// <summary>
		/// Consumes the whole stream, so a record followed by other data must be read with the
		/// length-delimited form instead.
		/// </summary>
		public static vim.ClashTest Deserialize(System.IO.Stream stream)
		{
			var instance = new vim.ClashTest();
			Deserialize(stream, instance);
			return instance;
		}

		public static vim.ClashTest DeserializeLengthDelimited(System.IO.Stream stream)
		{
			vim.ClashTest instance = new vim.ClashTest();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static vim.ClashTest DeserializeLength(System.IO.Stream stream, int length)
		{
			vim.ClashTest instance = new vim.ClashTest();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static vim.ClashTest Deserialize(byte[] buffer)
		{
			vim.ClashTest instance = new vim.ClashTest();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fields absent from the buffer keep whatever values the passed instance already had.
		/// </summary>
		public static vim.ClashTest Deserialize(byte[] buffer, vim.ClashTest instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vim.ClashTest Deserialize(System.IO.Stream stream, vim.ClashTest instance)
		{
			BinaryReader br = new BinaryReader(stream);
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{	//stream.ReadByte returns -1 on EOF
	 				break;
				}
				
				// A key byte is the field number times eight plus the wire type. 10 is field 1
				// length-delimited, 21 is field 2 fixed 32-bit, and 26 is field 3
				// length-delimited. Any other byte goes to the default branch, which decodes the
				// full key and skips its payload. A repeated field simply overwrites, so the last
				// one wins.
				switch (keyByte)
				{
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					ProtocolParser.SkipKey(stream, key);
					continue;
				case 10:
					instance.name = ProtocolParser.ReadString(stream);
					continue;
				case 21:
					// A fixed 32-bit field is four little-endian bytes, the layout ReadSingle
					// expects.
					instance.tolerance = br.ReadSingle();
					continue;
				case 26:
					instance.guid = ProtocolParser.ReadString(stream);
					continue;
				}
			}
		
			return instance;
		}
	
		public static vim.ClashTest DeserializeLengthDelimited(Stream stream, vim.ClashTest instance)
		{
			BinaryReader br = new BinaryReader(stream);
			long length = (long)ProtocolParser.ReadUInt32(stream);
			return DeserializeLength(stream, (int)length, instance);
		}

		public static vim.ClashTest DeserializeLength(Stream stream, int length, vim.ClashTest instance)
		{
			BinaryReader br = new BinaryReader(stream);
			// limit is an absolute position, so the stream must support Position.
			long limit = stream.Position + length;
			while ((stream.Position < limit))
			{
				int keyByte = stream.ReadByte();
				// Unlike the unbounded loop, running out of data before limit is an error here.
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
				instance.name = ProtocolParser.ReadString(stream);
				continue;
			case 21:
				instance.tolerance = br.ReadSingle();
				continue;
			case 26:
				instance.guid = ProtocolParser.ReadString(stream);
				continue;
			}

			}

			// A payload that crosses limit leaves Position past it, and this reports that rather
			// than returning a partial record.
			if(stream.Position != limit)
				 throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		public static void Serialize(Stream stream, vim.ClashTest instance)
		{
			BinaryWriter bw = new BinaryWriter(stream);
			// A null name is not written and comes back as null; an empty string is still written
			// as key 10 and length 0.
			if(instance.name != null)
			{
				stream.WriteByte(10);
				byte[] bytesname = System.Text.Encoding.UTF8.GetBytes(instance.name);
				ProtocolParser.WriteBytes(stream, bytesname);
			}
			// Tolerance is always written, even when zero: one key byte plus four float bytes.
			stream.WriteByte(21);
			bw.Write(instance.tolerance);
			if(instance.guid != null)
			{
				stream.WriteByte(26);
				byte[] bytesguid = System.Text.Encoding.UTF8.GetBytes(instance.guid);
				ProtocolParser.WriteBytes(stream, bytesguid);
			}
		}
		
		public static byte[] SerializeToBytes(vim.ClashTest instance)
		{
			using(var ms = new MemoryStream())
			{                
				Serialize(ms, instance);   
				return ms.ToArray();
			}
		}

	}
	
}
