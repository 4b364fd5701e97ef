/*
 * Holds a list of SProjectLastAccess records as a protocol buffers message whose only field, field
 * 1, repeats once for each record. Every read path allocates the list when it is null and then
 * appends each key-10 record decoded by SProjectLastAccess.DeserializeLengthDelimited, so list is
 * never null after reading. Serialize encodes each record separately, writing its key, a varint
 * byte count and the record bytes in list order. The three read loops differ only in their stop
 * condition: end of stream, a leading length prefix, or a length passed by the caller.
 */
using System;
using System.Collections.Generic;
namespace vim
{
	public class SProjectsLastAccess
	{
		public List<vim.SProjectLastAccess> list { get; set; }
		
		public SProjectsLastAccess()
		{
		}
		
		/// <summary>
		/// Treats end of stream as the end of the message, so nothing else may follow it in the
		/// stream.
		/// </summary>
		public static vim.SProjectsLastAccess Deserialize(System.IO.Stream stream)
		{
			vim.SProjectsLastAccess instance = new vim.SProjectsLastAccess();
			Deserialize(stream, instance);
			return instance;
		}
		
		/// <summary>
		/// Expects a varint length in front of the message, as a parent message writes for an
		/// embedded field.
		/// </summary>
		public static vim.SProjectsLastAccess DeserializeLengthDelimited(System.IO.Stream stream)
		{
			vim.SProjectsLastAccess instance = new vim.SProjectsLastAccess();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static vim.SProjectsLastAccess DeserializeLength(System.IO.Stream stream, int length)
		{
			vim.SProjectsLastAccess instance = new vim.SProjectsLastAccess();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static vim.SProjectsLastAccess Deserialize(byte[] buffer)
		{
			vim.SProjectsLastAccess instance = new vim.SProjectsLastAccess();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Decoded records are added after any records the instance already holds.
		/// </summary>
		public static vim.SProjectsLastAccess Deserialize(byte[] buffer, vim.SProjectsLastAccess instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static vim.SProjectsLastAccess Deserialize(System.IO.Stream stream, vim.SProjectsLastAccess instance)
		{
			// Reading an input with no records still yields an empty list instead of null.
			if (instance.list == null)
				instance.list = new List<vim.SProjectLastAccess>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
				// Key 10 is field 1 with wire type 2. Each occurrence adds one record, in stream
				// order, and duplicates are kept.
				case 10:
					instance.list.Add(vim.SProjectLastAccess.DeserializeLengthDelimited(stream));
					continue;
				// Keys for other fields are read in full and their values skipped; a field number
				// of 0 means the bytes are not valid protobuf.
				default:
					SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			
			return instance;
		}
		
		public static vim.SProjectsLastAccess DeserializeLengthDelimited(System.IO.Stream stream, vim.SProjectsLastAccess instance)
		{
			if (instance.list == null)
				instance.list = new List<vim.SProjectLastAccess>();
			// The limit is the prefix value plus the position after the prefix. For example, a
			// prefix of 12 ending at position 4 gives a limit of 16.
			long limit = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Bytes ran out before the declared length was reached.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
				case 10:
					instance.list.Add(vim.SProjectLastAccess.DeserializeLengthDelimited(stream));
					continue;
				default:
					SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			// Reports a record that ended beyond the declared length.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static vim.SProjectsLastAccess DeserializeLength(System.IO.Stream stream, int length, vim.SProjectsLastAccess instance)
		{
			if (instance.list == null)
				instance.list = new List<vim.SProjectLastAccess>();
			// The length is supplied by the caller, so no prefix is expected at the current
			// position.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
				case 10:
					instance.list.Add(vim.SProjectLastAccess.DeserializeLengthDelimited(stream));
					continue;
				default:
					SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static void Serialize(System.IO.Stream stream, vim.SProjectsLastAccess instance)
		{
			// Nothing is written for a null or empty list; both decode to an empty list.
			if (instance.list != null)
			{
				foreach (vim.SProjectLastAccess instanceItem in instance.list)
				{
					stream.WriteByte(10);
					// Each record is encoded to a scratch stream to learn its size, and then only
					// the first objSize bytes of the backing array are written.
					using (var ms = new System.IO.MemoryStream())
					{
						vim.SProjectLastAccess.Serialize(ms, instanceItem);
						uint objSize = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objSize);
						stream.Write(ms.GetBuffer(), 0, (int)objSize);
					}
				}
			}
		}
		
		public static byte[] SerializeToBytes(vim.SProjectsLastAccess instance)
		{
			// Returns exactly the encoded bytes.
			using (var ms = new System.IO.MemoryStream())
			{
				vim.SProjectsLastAccess.Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
