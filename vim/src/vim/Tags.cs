/*
 * Reads and writes a list of strings in the protocol buffer wire format, using the SilentOrbit
 * ProtocolParser helpers for keys, varints and strings. Each Deserialize overload creates or takes
 * an instance and passes a stream to one of three loops, which differ only in where they stop: at
 * end of stream, after a varint length prefix, or after a caller-given byte count. Every loop
 * appends each field-1 string to data and skips any other field. Serialize writes one field-1
 * entry per element, and SerializeToBytes wraps it over a MemoryStream.
 */
using System;
namespace vim
{
	public class Tags
	{
		/// <summary>
		/// Holds the strings in stream order; a deserialize call appends to it, so an instance that
		/// already holds items keeps them.
		/// </summary>
		public System.Collections.Generic.List<string> data { get; set; }
	
		public static Tags Deserialize(System.IO.Stream stream)
		{
			var instance = new Tags();
			Deserialize(stream, instance);
			return instance;
		}

		public static Tags DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new Tags();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static Tags DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new Tags();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static Tags Deserialize(byte[] buffer)
		{
			var instance = new Tags();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static Tags Deserialize(byte[] buffer, Tags instance)
		{
			using(var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static Tags Deserialize(System.IO.Stream stream, Tags instance)
		{
			// Creating the list only when null lets a caller pass an instance whose list already
			// has items; the new items are added after them.
			if (instance.data == null)
				instance.data = new System.Collections.Generic.List<string>();
			while (true)
			{
				// Reading until ReadByte returns -1 means this overload treats the whole rest of
				// the stream as one message, so it cannot be used for a message followed by other
				// data.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					default:
						// Any key other than 10 is decoded in full, so a multi-byte key works, and
						// its value is skipped; field 0 is never valid in the wire format, so it
						// signals a corrupt stream.
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
					// 10 is field 1 with wire type 2, the length-delimited type, (1 << 3) | 2, so
					// each occurrence adds one string.
					case 10:
					
						instance.data.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
				}
			}

			return instance;
		}

		public static Tags DeserializeLengthDelimited(System.IO.Stream stream, Tags instance)
		{
			if (instance.data == null)
				instance.data = new System.Collections.Generic.List<string>();
			// The varint prefix is the message length in bytes, made absolute by adding the
			// current Position, which requires a stream that reports Position.
			long len = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			len += stream.Position;
			while (true)
			{
				// Landing exactly on the end stops the loop; a string or skipped field that runs
				// past it means the prefix and the contents disagree.
				if (stream.Position >= len)
				{
					if (stream.Position == len)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
					case 10:
					
						instance.data.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
				}
			}

			return instance;
		}

		public static Tags DeserializeLength(System.IO.Stream stream, int length, Tags instance)
		{
			if (instance.data == null)
				instance.data = new System.Collections.Generic.List<string>();
			// For example, Position 5 and length 7 give an end of 12; a field ending at 13 throws
			// instead of stopping.
			long endPosition = stream.Position + length;
			while (true)
			{
				if (stream.Position >= endPosition)
				{
					if (stream.Position == endPosition)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
					case 10:
					
						instance.data.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
				}
			}

			return instance;
		}

		public static void Serialize(System.IO.Stream stream, Tags instance)
		{
			if (instance.data != null)
			{
				foreach (var element in instance.data)
				{
					// For ["a", "bc"] the output is 10, 1, 'a', 10, 2, 'b', 'c', seven bytes; a
					// null or empty list writes nothing.
					stream.WriteByte(10);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream,
					System.Text.Encoding.UTF8.GetBytes(element));
				}
			}
		}

		/// <summary>
		/// No length prefix is written, so these bytes match Deserialize(byte[]), not
		/// DeserializeLengthDelimited.
		/// </summary>
		public static byte[] SerializeToBytes(global::vim.Tags instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}

}
