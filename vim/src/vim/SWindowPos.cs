/*
 * Reads and writes four integers (Left, Top, Width, Height) as protocol buffer varint fields 1 to
 * 4, with key bytes 8, 16, 24 and 32. The deserialize overloads all reach either the unbounded
 * loop, which ends at end of stream, or DeserializeLength. DeserializeLength ends at a byte limit
 * that is passed in directly or read from a varint prefix. Serialize always writes all four
 * fields, so a zero value still costs two bytes.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class SWindowPos
	{
		public SWindowPos(){}
		
		public int Left {get; set; }

		public int Top {get; set; }

		public int Width {get; set; }

		public int Height {get; set; }

		public static vim.SWindowPos Deserialize(System.IO.Stream stream)
		{
			var instance = new vim.SWindowPos();
			Deserialize(stream, instance);
			return instance;
		}

		public static vim.SWindowPos DeserializeLengthDelimited(System.IO.Stream stream)
		{
			vim.SWindowPos instance = new vim.SWindowPos();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static vim.SWindowPos DeserializeLength(System.IO.Stream stream, int length)
		{
			vim.SWindowPos instance = new vim.SWindowPos();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static vim.SWindowPos Deserialize(byte[] buffer)
		{
			vim.SWindowPos instance = new vim.SWindowPos();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vim.SWindowPos Deserialize(byte[] buffer, vim.SWindowPos instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fields missing from the input keep their current values in instance, 0 for a fresh one.
		/// </summary>
		public static vim.SWindowPos Deserialize(System.IO.Stream stream, vim.SWindowPos instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{	//stream.ReadByte returns -1 on EOF
	 				break;
				}
				
				// Each recognised key byte is the field number times eight with wire type 0, for
				// example 24 is field 3. Other keys are decoded and their payloads skipped.
				switch (keyByte)
				{
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					ProtocolParser.SkipKey(stream, key);
					continue;
				case 8:
					// The 64-bit varint is cast to int unchecked, so its high 32 bits are dropped.
					// A value written from -1 reads back as -1 because its low 32 bits are all
					// ones.
					instance.Left = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 16:
					instance.Top = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 24:
					instance.Width = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 32:
					instance.Height = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				}
			}
		
			return instance;
		}
	
		public static vim.SWindowPos DeserializeLengthDelimited(Stream stream, vim.SWindowPos instance)
		{
			long length = (long)ProtocolParser.ReadUInt32(stream);
			return DeserializeLength(stream, (int)length, instance);
		}

		public static vim.SWindowPos DeserializeLength(Stream stream, int length, vim.SWindowPos instance)
		{
			// limit is an absolute position, so the stream must support Position.
			long limit = stream.Position + length;
			while ((stream.Position < limit))
			{
				int keyByte = stream.ReadByte();
				// End of stream before limit throws here, whereas the unbounded loop stops
				// normally.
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
			case 8:
				instance.Left = (int)ProtocolParser.ReadUInt64(stream);
				continue;
			case 16:
				instance.Top = (int)ProtocolParser.ReadUInt64(stream);
				continue;
			case 24:
				instance.Width = (int)ProtocolParser.ReadUInt64(stream);
				continue;
			case 32:
				instance.Height = (int)ProtocolParser.ReadUInt64(stream);
				continue;
			}

			}

			// A varint that runs past limit leaves Position beyond it, which is rejected here.
			if(stream.Position != limit)
				 throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		public static void Serialize(Stream stream, vim.SWindowPos instance)
		{
			stream.WriteByte(8);
			// Casting an int to ulong sign-extends negatives, so -1 becomes a ten-byte varint.
			// 300, by contrast, becomes the two bytes 0xAC 0x02.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Left);
			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Top);
			stream.WriteByte(24);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Width);
			stream.WriteByte(32);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Height);
		}
		
		public static byte[] SerializeToBytes(vim.SWindowPos instance)
		{
			using(var ms = new MemoryStream())
			{                
				Serialize(ms, instance);   
				return ms.ToArray();
			}
		}

	}
	
}
