/*
 * Carries a Revit path name string, an embedded SProjectReference and a last-update timestamp
 * through the protocol buffers wire format as fields 1, 2 and 3. Three read loops share the same
 * field switch and differ only in how they stop: at end of stream, at a leading varint length, or
 * at a length the caller supplies. The overloads without an instance allocate a new object and
 * delegate. Serialize writes the fields in ascending field order and leaves out null references,
 * but always writes the timestamp. SProjectLinks reads and writes each of its entries through this
 * class's length-prefixed pair of methods.
 */
using System;
using System.Text;
namespace vim
{
	public class SProjectLink
	{
		public string revitPathName { get; set; }
		public vim.SProjectReference projectReference { get; set; }
		public DateTime lastUpdate { get; set; }
		
		public SProjectLink()
		{
		}
		
		/// <summary>
		/// Consumes everything up to end of stream, so use it only on a stream or buffer that holds
		/// exactly one message.
		/// </summary>
		public static vim.SProjectLink Deserialize(System.IO.Stream stream)
		{
			vim.SProjectLink instance = new vim.SProjectLink();
			Deserialize(stream, instance);
			return instance;
		}
		
		/// <summary>
		/// SProjectLinks calls this for each repeated entry; the stream must be positioned on that
		/// entry's varint length.
		/// </summary>
		public static vim.SProjectLink DeserializeLengthDelimited(System.IO.Stream stream)
		{
			vim.SProjectLink instance = new vim.SProjectLink();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static vim.SProjectLink DeserializeLength(System.IO.Stream stream, int length)
		{
			vim.SProjectLink instance = new vim.SProjectLink();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static vim.SProjectLink Deserialize(byte[] buffer)
		{
			vim.SProjectLink instance = new vim.SProjectLink();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Fields missing from the buffer leave the instance's existing values as they were.
		/// </summary>
		public static vim.SProjectLink Deserialize(byte[] buffer, vim.SProjectLink instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static vim.SProjectLink Deserialize(System.IO.Stream stream, vim.SProjectLink instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
				// Key 10 is field 1 with wire type 2: a varint byte count followed by the string
				// bytes, which ReadString turns into a string. A second occurrence overwrites the
				// first.
				case 10:
					instance.revitPathName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					continue;
				// Key 18 is field 2 with wire type 2. A projectReference that is already present
				// is merged into instead of being replaced.
				case 18:
					if (instance.projectReference == null)
						instance.projectReference = vim.SProjectReference.DeserializeLengthDelimited(stream);
					else
						vim.SProjectReference.DeserializeLengthDelimited(stream, instance.projectReference);
					continue;
				// Key 24 is field 3 with wire type 0. The varint is the Ticks value, and the
				// rebuilt DateTime has Kind Unspecified.
				case 24:
					instance.lastUpdate = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
					continue;
				// ReadKey decodes an unrecognised key, possibly over several bytes, and its value
				// is skipped by wire type. Field 0 is rejected as corrupt data.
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
		
		public static vim.SProjectLink DeserializeLengthDelimited(System.IO.Stream stream, vim.SProjectLink instance)
		{
			// The prefix is read first, so the limit is measured from just after it. For example,
			// a one-byte prefix of 30 read at position 0 gives a limit of 31.
			long limit = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Running out of bytes before the declared length is reached means the message is
				// truncated.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
				case 10:
					instance.revitPathName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					continue;
				case 18:
					if (instance.projectReference == null)
						instance.projectReference = vim.SProjectReference.DeserializeLengthDelimited(stream);
					else
						vim.SProjectReference.DeserializeLengthDelimited(stream, instance.projectReference);
					continue;
				case 24:
					instance.lastUpdate = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
					continue;
				default:
					SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			// Catches a final field whose value overran the declared length.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static vim.SProjectLink DeserializeLength(System.IO.Stream stream, int length, vim.SProjectLink instance)
		{
			// The length comes from the caller; unlike the length-delimited form, no prefix is
			// read here.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
				case 10:
					instance.revitPathName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					continue;
				case 18:
					if (instance.projectReference == null)
						instance.projectReference = vim.SProjectReference.DeserializeLengthDelimited(stream);
					else
						vim.SProjectReference.DeserializeLengthDelimited(stream, instance.projectReference);
					continue;
				case 24:
					instance.lastUpdate = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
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
		
		public static void Serialize(System.IO.Stream stream, vim.SProjectLink instance)
		{
			// A null path is left out and reads back as null. An empty string is written as the
			// key plus a zero length, so it round-trips as empty.
			if (instance.revitPathName != null)
			{
				stream.WriteByte(10);
				// The string is stored as UTF-8, so the length prefix counts bytes, not
				// characters; "é", for example, takes 2.
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.revitPathName));
			}
			
			if (instance.projectReference != null)
			{
				stream.WriteByte(18);
				// Serializing into a scratch stream gives the byte count that the length prefix
				// needs before the nested bytes are copied.
				using (var ms = new System.IO.MemoryStream())
				{
					vim.SProjectReference.Serialize(ms, instance.projectReference);
					uint objSize = (uint)ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objSize);
					// Only the first objSize bytes of the backing array hold data.
					stream.Write(ms.GetBuffer(), 0, (int)objSize);
				}
			}
			
			// Written even for default(DateTime), which costs two bytes: the key 24 and a zero
			// varint.
			stream.WriteByte(24);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.lastUpdate.Ticks);
		}
		
		public static byte[] SerializeToBytes(vim.SProjectLink instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				vim.SProjectLink.Serialize(ms, instance);
				// ToArray trims the result to the written length.
				return ms.ToArray();
			}
		}
	}

}
