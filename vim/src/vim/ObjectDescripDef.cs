/*
 * Reads and writes a message with a single optional field 1 that holds a nested StorageDef. The
 * readers loop over key bytes and skip fields they do not know; they stop at the end of the
 * stream, at a varint length prefix, or at a length the caller gives. Serialize emits the field
 * only when storage is set, so an instance without storage serializes to zero bytes.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class ObjectDescripDef
	{
		/// <summary>
		/// Stays null after reading into a new instance if the data has no field 1.
		/// </summary>
		public StorageDef storage{ get; set; }

		#region Deserialization

		public static ObjectDescripDef Deserialize(Stream stream)
		{
			ObjectDescripDef instance = new ObjectDescripDef();
			Deserialize(stream, instance);
			return instance;
		}

		public static ObjectDescripDef DeserializeLengthDelimited(Stream stream)
		{
			ObjectDescripDef instance = new ObjectDescripDef();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ObjectDescripDef DeserializeLength(Stream stream, int length)
		{
			ObjectDescripDef instance = new ObjectDescripDef();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ObjectDescripDef Deserialize(byte[] buffer)
		{
			ObjectDescripDef instance = new ObjectDescripDef();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ObjectDescripDef Deserialize(byte[] buffer, ObjectDescripDef instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		public static ObjectDescripDef Deserialize(Stream stream, ObjectDescripDef instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 10:
						// A second occurrence of field 1 is read into the StorageDef object
						// already present rather than into a new one.
						if(instance.storage == null)
							instance.storage = StorageDef.DeserializeLengthDelimited(stream);
						else
							StorageDef.DeserializeLengthDelimited(stream, instance.storage);
						continue;
				}
				// Any other key is decoded in full, which may take several bytes for high field
				// numbers, and its payload is skipped according to its wire type.
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		public static ObjectDescripDef DeserializeLengthDelimited(Stream stream, ObjectDescripDef instance)
		{
			// For example, a prefix of 12 that leaves Position at 40 gives a limit of 52. The
			// stream must support Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				// Inside a declared length, reaching the end of the stream is an error rather than
				// a normal stop.
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						if(instance.storage == null)
							instance.storage = StorageDef.DeserializeLengthDelimited(stream);
						else
							StorageDef.DeserializeLengthDelimited(stream, instance.storage);
						continue;
				}
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		public static ObjectDescripDef DeserializeLength(Stream stream, int length, ObjectDescripDef instance)
		{
			// No prefix is read; the caller's length marks where this message ends.
			var limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						if(instance.storage == null)
							instance.storage = StorageDef.DeserializeLengthDelimited(stream);
						else
							StorageDef.DeserializeLengthDelimited(stream, instance.storage);
						continue;
				}
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		#endregion


		#region Serialize

		public static void Serialize(Stream stream, ObjectDescripDef instance)
		{
			if(instance.storage != null)
			{
				// 10 is field 1 with the length-delimited wire type.
				stream.WriteByte(10);
				// The nested bytes go to a scratch stream first because the length prefix has to
				// be written before them.
				using (var ms1 = new MemoryStream())
				{
					StorageDef.Serialize(ms1, instance.storage);
					uint length = (uint)ms1.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms1.GetBuffer(), 0, (int)length);
				}
			}
		}

		public static byte[] SerializeToBytes(ObjectDescripDef instance)
		{
			using (var ms = new MemoryStream()) { Serialize(ms, instance); return ms.ToArray(); }
		}

		#endregion

	}

}
