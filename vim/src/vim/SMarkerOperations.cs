/*
 * Wraps a list of SMarkerOperation values as a protobuf message whose only field, number 1,
 * repeats once per operation. Each read path hands every key-10 entry to
 * SMarkerOperation.DeserializeLengthDelimited, which consumes that entry's own length prefix.
 * Serialize writes the matching prefix before each operation's bytes, so the two sides agree entry
 * by entry.
 */
using System;
using SilentOrbit.ProtocolBuffers;
using System.Collections.Generic;
using System.IO;

namespace vim
{
	/// <summary>
	/// Markers
	/// </summary>
	public class SMarkerOperations
	{
        /// <summary>
        /// Created by the read methods only when null, so reading into an existing instance appends
        /// to it.
        /// </summary>
        public List<SMarkerOperation> operations { get; set; }

		#region Methods


		/// <summary>
		/// Read an object of the type from the stream.
		/// </summary>
		public static SMarkerOperations Deserialize(System.IO.Stream stream)
		{
			var instance = new SMarkerOperations();
			Deserialize(stream, instance);
			return instance;
		}


		public static SMarkerOperations DeserializeLengthDelimited(Stream stream)
		{
			SMarkerOperations instance = new SMarkerOperations();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SMarkerOperations DeserializeLength(Stream stream, int length)
		{
			SMarkerOperations instance = new SMarkerOperations();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SMarkerOperations Deserialize(byte[] buffer)
		{
			var instance = new SMarkerOperations();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SMarkerOperations Deserialize(byte[] buffer, SMarkerOperations instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads to end of stream; each byte 10 (field 1, length-delimited) adds one operation, and
		/// any other key is decoded and skipped.
		/// </summary>
		public static SMarkerOperations Deserialize(System.IO.Stream stream, SMarkerOperations instance)
		{
			if (instance.operations == null)
				instance.operations = new List<SMarkerOperation>();
			
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				Key key;
				switch (keyByte)
				{
                    case 10:
                        // Operations are appended in the order they appear on the wire.
                        instance.operations.Add(SMarkerOperation.DeserializeLengthDelimited(stream));
                        continue;
				}
                key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if(key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}




		/// <summary>
		/// Reads a varint length, then only that many bytes; for example a prefix of 0 sets the
		/// limit to the current Position, so the loop never runs and an empty list is returned.
		/// </summary>
		public static SMarkerOperations DeserializeLengthDelimited(Stream stream, SMarkerOperations instance)
		{
			if (instance.operations == null)
				instance.operations = new List<SMarkerOperation>();
			
		    long length = (long)ProtocolParser.ReadUInt32(stream);
			long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					throw new EndOfStreamException();

			    Key key;
				switch (keyByte)
				{
                    case 10:
                        instance.operations.Add(SMarkerOperation.DeserializeLengthDelimited(stream));
                        continue;
				}
                // Skipped unknown keys still count toward the limit, so the final position check
                // stays valid.
                key = ProtocolParser.ReadKey((byte)keyByte, stream);
			    if(key.Field == 0)
				    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			// A position beyond the limit means a nested operation claimed more bytes than the
			// outer length allowed.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}



		/// <summary>
		/// Same as the reader above, with the byte count supplied by the caller instead of read
		/// from a prefix.
		/// </summary>
		public static SMarkerOperations DeserializeLength(Stream stream, int length, SMarkerOperations instance)
		{
			if (instance.operations == null)
				instance.operations = new List<SMarkerOperation>();
			
			long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					throw new EndOfStreamException();
				Key key;
				switch (keyByte)
				{
                    case 10:
                        instance.operations.Add(SMarkerOperation.DeserializeLengthDelimited(stream));
                        continue;
				}
                key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if(key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}


		/// <summary>
		/// Write an object of the type to the stream.
		/// </summary>
		public static void Serialize(Stream stream, SMarkerOperations instance)
		{
			// A null list and an empty list both write nothing, so both read back as an empty
			// list.
			if (instance.operations != null)
			{
                foreach (SMarkerOperation i in instance.operations)
                {
                    stream.WriteByte(10);
                    // Each operation is serialized to a scratch stream to learn its length for the
                    // prefix; only size bytes of the internal buffer are copied.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        SMarkerOperation.Serialize(ms, i);
                        uint size = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, size);
                        stream.Write(ms.GetBuffer(), 0, (int)size);
                    }
                }
			}
		}
		#endregion


		#region Convenience methods
		/// <summary>
		/// Copies exactly the written bytes via ToArray.
		/// </summary>
		public static byte[] SerializeToBytes(SMarkerOperations instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		#endregion

	}
}
