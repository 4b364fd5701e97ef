/*
 * Reads and writes a message that holds only a repeated field 1 of EntryStringString entries, each
 * stored as its own length-prefixed message. The readers make sure the list exists, then add one
 * entry for each key byte 10 and skip any other field. They stop at the end of the stream, at a
 * varint length prefix, or at a length the caller gives. Serialize writes one key and one prefixed
 * body for each list element, in list order.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class ObjectDescripData
	{
		public List<EntryStringString> descriptions{ get; set; }

		#region Deserialization

		public static ObjectDescripData Deserialize(Stream stream)
		{
			ObjectDescripData instance = new ObjectDescripData();
			Deserialize(stream, instance);
			return instance;
		}

		public static ObjectDescripData DeserializeLengthDelimited(Stream stream)
		{
			ObjectDescripData instance = new ObjectDescripData();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// Takes the message length from the caller, for data whose size is known from elsewhere.
		/// </summary>
		public static ObjectDescripData DeserializeLength(Stream stream, int length)
		{
			ObjectDescripData instance = new ObjectDescripData();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ObjectDescripData Deserialize(byte[] buffer)
		{
			ObjectDescripData instance = new ObjectDescripData();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills the caller's instance; decoded entries are appended after any it already holds.
		/// </summary>
		public static ObjectDescripData Deserialize(byte[] buffer, ObjectDescripData instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		public static ObjectDescripData Deserialize(Stream stream, ObjectDescripData instance)
		{
			// Creating the list here means that reading empty data still yields an empty list
			// rather than null.
			if(instance.descriptions == null)
				instance.descriptions = new List<EntryStringString>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 10:
						// Key 10 is field 1 with the length-delimited wire type; each occurrence
						// adds one entry.
						instance.descriptions.Add(EntryStringString.DeserializeLengthDelimited(stream));
						continue;
				}
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		public static ObjectDescripData DeserializeLengthDelimited(Stream stream, ObjectDescripData instance)
		{
			if(instance.descriptions == null)
				instance.descriptions = new List<EntryStringString>();
			// A prefix of 0 makes the limit equal the current position, so the loop ends at once
			// with no entries.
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
				// Running out of data before the declared length is reached is an error here,
				// unlike in the unbounded read.
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.descriptions.Add(EntryStringString.DeserializeLengthDelimited(stream));
						continue;
				}
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		public static ObjectDescripData DeserializeLength(Stream stream, int length, ObjectDescripData instance)
		{
			if(instance.descriptions == null)
				instance.descriptions = new List<EntryStringString>();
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
						instance.descriptions.Add(EntryStringString.DeserializeLengthDelimited(stream));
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

		public static void Serialize(Stream stream, ObjectDescripData instance)
		{
			// A null list and an empty list both produce no bytes, and both read back as an empty
			// list.
			if (instance.descriptions != null)
				foreach (EntryStringString element in instance.descriptions)
				{
					stream.WriteByte(10);
					// Each entry is serialized to a scratch stream first so its length can be
					// written before its bytes.
					using (var ms1 = new MemoryStream())
					{
						EntryStringString.Serialize(ms1, element);
						uint length = (uint)ms1.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms1.GetBuffer(), 0, (int)length);
					}
				}
		}

		public static byte[] SerializeToBytes(ObjectDescripData instance)
		{
			using (var ms = new MemoryStream()) { Serialize(ms, instance); return ms.ToArray(); }
		}

		#endregion

	}

}
