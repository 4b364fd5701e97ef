/*
 * Converts a project reference paired with a last-access timestamp to and from the protocol
 * buffers wire format. Field 1 holds an embedded SProjectReference message, and field 2 holds a
 * varint with the DateTime tick count. Each Deserialize overload either creates an instance or
 * fills a given one, then hands off to one of three read loops. The loops share the same field
 * switch and differ only in where they stop: at end of stream, at a varint length prefix, or at a
 * length the caller gives. Serialize writes the fields in field-number order, and SerializeToBytes
 * runs it over an in-memory stream.
 */
using System;
namespace vim
{
	public class SProjectLastAccess
	{
		public vim.SProjectReference projectReference { get; set; }
		public DateTime lastAccess { get; set; }
		
		public SProjectLastAccess()
		{
		}
		
		/// <summary>
		/// Reads until the stream ends, so the stream must hold this one message and nothing after
		/// it.
		/// </summary>
		public static vim.SProjectLastAccess Deserialize(System.IO.Stream stream)
		{
			vim.SProjectLastAccess instance = new vim.SProjectLastAccess();
			Deserialize(stream, instance);
			return instance;
		}
		
		/// <summary>
		/// The stream must be positioned on a varint byte count for the message, which is what a
		/// parent message's Serialize writes before each embedded entry.
		/// </summary>
		public static vim.SProjectLastAccess DeserializeLengthDelimited(System.IO.Stream stream)
		{
			vim.SProjectLastAccess instance = new vim.SProjectLastAccess();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static vim.SProjectLastAccess DeserializeLength(System.IO.Stream stream, int length)
		{
			vim.SProjectLastAccess instance = new vim.SProjectLastAccess();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static vim.SProjectLastAccess Deserialize(byte[] buffer)
		{
			vim.SProjectLastAccess instance = new vim.SProjectLastAccess();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Fields absent from the buffer keep the values the instance already had, so the result
		/// merges old and new data.
		/// </summary>
		public static vim.SProjectLastAccess Deserialize(byte[] buffer, vim.SProjectLastAccess instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static vim.SProjectLastAccess Deserialize(System.IO.Stream stream, vim.SProjectLastAccess instance)
		{
			// End of stream is the only normal exit here, so any bytes that follow the message
			// would be parsed as more fields.
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
				// Key 10 is field 1 with wire type 2 (1 << 3 | 2), a length-delimited embedded
				// message. An existing projectReference is filled in place instead of being
				// replaced, so a repeated occurrence merges into it.
				case 10:
					if (instance.projectReference == null)
						instance.projectReference = vim.SProjectReference.DeserializeLengthDelimited(stream);
					else
						vim.SProjectReference.DeserializeLengthDelimited(stream, instance.projectReference);
					continue;
				// Key 16 is field 2 with wire type 0 (2 << 3 | 0), a varint. Only the tick count
				// is stored, so the rebuilt DateTime has Kind Unspecified whatever Kind was
				// written.
				case 16:
					instance.lastAccess = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
					continue;
				// Any other key, including the multi-byte keys of field numbers 16 and up, is
				// decoded in full by ReadKey and its value skipped, so unknown fields are
				// tolerated. Field number 0 is not valid in protobuf and aborts the read.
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
		
		public static vim.SProjectLastAccess DeserializeLengthDelimited(System.IO.Stream stream, vim.SProjectLastAccess instance)
		{
			// ReadUInt32 runs before stream.Position is read, so the limit counts from just past
			// the prefix. For example, a one-byte prefix of 5 read at position 10 gives a limit of
			// 5 + 11 = 16. Reading Position needs a seekable stream.
			long limit = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Inside a length-bounded message, reaching end of stream before the limit means
				// the input is truncated, so this throws instead of breaking.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
				case 10:
					if (instance.projectReference == null)
						instance.projectReference = vim.SProjectReference.DeserializeLengthDelimited(stream);
					else
						vim.SProjectReference.DeserializeLengthDelimited(stream, instance.projectReference);
					continue;
				case 16:
					instance.lastAccess = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
					continue;
				default:
					SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			// A field whose value ran past the limit leaves Position beyond it. This check turns
			// that into an error instead of silently eating bytes from whatever follows.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static vim.SProjectLastAccess DeserializeLength(System.IO.Stream stream, int length, vim.SProjectLastAccess instance)
		{
			// The caller supplies the byte count and no prefix is read: at position 100 with a
			// length of 20, the loop stops at 120.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
				case 10:
					if (instance.projectReference == null)
						instance.projectReference = vim.SProjectReference.DeserializeLengthDelimited(stream);
					else
						vim.SProjectReference.DeserializeLengthDelimited(stream, instance.projectReference);
					continue;
				case 16:
					instance.lastAccess = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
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
		
		public static void Serialize(System.IO.Stream stream, vim.SProjectLastAccess instance)
		{
			// A null reference writes nothing and reads back as null.
			if (instance.projectReference != null)
			{
				stream.WriteByte(10);
				// The embedded message is serialized into a scratch stream first, because its byte
				// length has to be written as a varint ahead of its bytes.
				using (var ms = new System.IO.MemoryStream())
				{
					vim.SProjectReference.Serialize(ms, instance.projectReference);
					uint objSize = (uint)ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objSize);
					// GetBuffer returns the whole backing array, which can be longer than the
					// data, so only objSize bytes are copied.
					stream.Write(ms.GetBuffer(), 0, (int)objSize);
				}
			}
			
			// lastAccess is always written, even at default(DateTime), whose 0 ticks encode as the
			// single byte 0.
			stream.WriteByte(16);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.lastAccess.Ticks);
		}
		
		public static byte[] SerializeToBytes(vim.SProjectLastAccess instance)
		{
			// ToArray returns only the bytes actually written, unlike GetBuffer.
			using (var ms = new System.IO.MemoryStream())
			{
				vim.SProjectLastAccess.Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
