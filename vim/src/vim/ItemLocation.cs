/*
 * Records where one item's data lives locally and in the cloud, and converts it to and from the
 * Protocol Buffers wire format by hand. The three Deserialize families read the same six fields
 * and differ only in where they stop: at end of stream, after a length prefix read with
 * ReadUInt32, or after a given byte count. Each zeroes the numeric fields first but keeps
 * file_name when the input lacks it. Serialize writes the fields in ascending tag order, skipping
 * only a null file_name.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;

namespace vim
{
	public class ItemLocation
	{
		public ItemLocation()
		{
		}

		/// <summary>Bit of cloud_flags: the item is a copy kept for mobile devices.</summary>
		public const int FLAG_MOBILE_COPY = 8;

		/// <summary>
		/// With mobileCopy true, cloud_flags starts with only FLAG_MOBILE_COPY set; otherwise no
		/// flags are set.
		/// </summary>
		public ItemLocation(bool mobileCopy)
		{
			if (mobileCopy)
				cloud_flags |= FLAG_MOBILE_COPY;
		}

		/// <summary>
		/// Returns count fresh default items rather than an empty list; a negative count throws
		/// from the List capacity.
		/// </summary>
		public static List<ItemLocation> CreateEmptyList(int count) {
			List<ItemLocation> itemLocations = new List<ItemLocation>(count);
			for (int i = 0; i < count; i++) {
				itemLocations.Add(new ItemLocation());
			}
			return itemLocations;
		}

		/// <summary>
		/// Whole kilobytes, truncated: a size of 1536 gives 1, and anything under 1024 gives 0.
		/// </summary>
		public long sizeKB{get{ return size/1024; }}

		/// <summary>
		/// Two nulls match and one null does not; otherwise only file_name is compared, ordinally,
		/// and hashes, sizes and flags are ignored.
		/// </summary>
		public static bool IsLocalEquals(ItemLocation item0, ItemLocation item1) {
			if (item0 == null && item1 != null)
				return false;
			if (item0 != null && item1 == null)
				return false;
			if (item0==null && item1==null)
				return true;
			return string.Equals(item0.file_name, item1.file_name); 
		}
		

		/// <summary>
		/// Gets or sets the file_name
		/// </summary>
		public string file_name { get; set; }

		/// <summary>
		/// Gets or sets the hash
		/// </summary>
		public ulong hash { get; set; }

		/// <summary>
		/// Gets or sets the size
		/// </summary>
		public long size { get; set; }

		/// <summary>
		/// Gets or sets the cloud_flags
		/// </summary>
		public int cloud_flags { get; set; }

		/// <summary>
		/// Values for cloud_flags. COMPRESS_MASK is 13 (bits 1, 4 and 8), which keeps DEFLATE (1)
		/// and LZMA2 (5 = 4 + 1) but drops CLOUD_EXIST (2). The later names are aliases sharing
		/// those values.
		/// </summary>
		public enum Flags : int {
			NONE = 0,
			DEFLATE = 1,
			CLOUD_EXIST = 2,
			LZMA2 = 5,
			COMPRESS_MASK = 13,
			Cloud_Uploaded = CLOUD_EXIST,
			CompressionMethod_Deflate = DEFLATE,
			CompressionMethod_LZMA = LZMA2,
			FLG_PACKED_ZIP = LZMA2,
			FLG_PACKED_ZIP_XF = DEFLATE, // packing for file copy or legacy rendering
		}
		/// <summary>
		/// Gets or sets the cloud_hash
		/// </summary>
		public ulong cloud_hash { get; set; }

		/// <summary>
		/// Gets or sets the cloud_size
		/// </summary>
		public long cloud_size { get; set; }

		/// <summary>
		/// Parse ItemLocation from stream
		/// </summary>
		public static ItemLocation Deserialize(Stream stream)
		{
			var instance = new ItemLocation();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Parse ItemLocation from stream, using a 32bit size header
		/// </summary>
		public static ItemLocation DeserializeLengthDelimited(Stream stream)
		{
			var instance = new ItemLocation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// Parse ItemLocation from stream of length
		/// </summary>
		public static ItemLocation DeserializeLength(Stream stream, int length)
		{
			var instance = new ItemLocation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Parse ItemLocation from byte array
		/// </summary>
		public static ItemLocation Deserialize(byte[] buffer)
		{
			var instance = new ItemLocation();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Parse ItemLocation from byte array
		/// </summary>
		public static ItemLocation Deserialize(byte[] buffer, ItemLocation instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Parse ItemLocation from stream
		/// </summary>
		public static ItemLocation Deserialize(Stream stream, ItemLocation instance)
		{
			var br = new BinaryReader(stream);
			instance.hash = 0;
			instance.size = 0;
			instance.cloud_flags = 0;
			instance.cloud_hash = 0;
			instance.cloud_size = 0;
			while(true)
			{
				// Each key byte is a protobuf tag: the field number shifted left three bits plus
				// the wire type. So 10 is field 1 length-delimited, 17 is field 2 fixed64, 24 is
				// field 3 varint, 32 is field 4 varint, 41 is field 5 fixed64 and 48 is field 6
				// varint. Here, end of stream is the normal end of the message.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
					case 10:
						instance.file_name = ProtocolParser.ReadString(stream);
						continue;
					case 17:
            			// fixed64 is eight little-endian bytes, which is what
            			// BinaryReader.ReadUInt64 reads.
            			instance.hash = br.ReadUInt64();
						continue;
					case 24:
						instance.size = (global::System.Int64)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						// The cast keeps only the low 32 bits of the varint.
						instance.cloud_flags = (global::System.Int32)ProtocolParser.ReadUInt64(stream);
						continue;
					case 41:
            			instance.cloud_hash = br.ReadUInt64();
						continue;
					case 48:
						instance.cloud_size = (global::System.Int64)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						// For unknown fields, the first byte is handed back to ReadKey so
						// multi-byte keys are completed, and then the field is skipped. A field
						// number of 0 means the stream is out of step.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            			uint fieldId = key.Field;
  						if (fieldId == 0)
						throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		/// <summary>
		/// Parse ItemLocation from stream, using a 32bit size header
		/// </summary>
		public static ItemLocation DeserializeLengthDelimited(Stream stream, ItemLocation instance)
		{
			var br = new BinaryReader(stream);
			instance.hash = 0;
			instance.size = 0;
			instance.cloud_flags = 0;
			instance.cloud_hash = 0;
			instance.cloud_size = 0;
			// The limit is the prefix value added to the position after the prefix; for example, a
			// one-byte prefix of 20 read at position 0 gives limit 21. This requires a stream with
			// a usable Position.
			var length = (long)ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while(stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				// Inside a bounded message, an early end of stream is an error, unlike in
				// Deserialize.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.file_name = ProtocolParser.ReadString(stream);
						continue;
					case 17:
            			instance.hash = br.ReadUInt64();
						continue;
					case 24:
						instance.size = (global::System.Int64)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.cloud_flags = (global::System.Int32)ProtocolParser.ReadUInt64(stream);
						continue;
					case 41:
            			instance.cloud_hash = br.ReadUInt64();
						continue;
					case 48:
						instance.cloud_size = (global::System.Int64)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            			uint fieldId = key.Field;
  						if (fieldId == 0)
						throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			// A field whose data runs over the limit leaves the position beyond it, and that
			// overrun is reported here.
			if (stream.Position != length)
				throw new System.InvalidOperationException("Read past max limit");

			return instance;
		}

		/// <summary>
		/// Parse ItemLocation from stream
		/// </summary>
		public static ItemLocation DeserializeLength(Stream stream, int length, ItemLocation instance)
		{
			var br = new BinaryReader(stream);
			instance.hash = 0;
			instance.size = 0;
			instance.cloud_flags = 0;
			instance.cloud_hash = 0;
			instance.cloud_size = 0;
			// Same bounds check as DeserializeLengthDelimited, but the caller supplies the byte
			// count and no prefix is read.
			var limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.file_name = ProtocolParser.ReadString(stream);
						continue;
					case 17:
            			instance.hash = br.ReadUInt64();
						continue;
					case 24:
						instance.size = (global::System.Int64)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.cloud_flags = (global::System.Int32)ProtocolParser.ReadUInt64(stream);
						continue;
					case 41:
            			instance.cloud_hash = br.ReadUInt64();
						continue;
					case 48:
						instance.cloud_size = (global::System.Int64)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            			uint fieldId = key.Field;
  						if (fieldId == 0)
						throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");

			return instance;
		}

		/// <summary>
		/// Serialize ItemLocation to stream
		/// </summary>
		public static void Serialize(Stream stream, ItemLocation instance)
		{
			// Numeric fields are written even when zero. file_name goes out as UTF-8 bytes behind
			// a length prefix.
			var bw = new BinaryWriter(stream);
            if(instance.file_name != null)
			{
				stream.WriteByte(10);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.file_name));
			}
			stream.WriteByte(17);
            bw.Write(instance.hash);
			stream.WriteByte(24);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.size);
			stream.WriteByte(32);
            // A negative cloud_flags becomes a large ulong and so a long varint; the int cast in
            // Deserialize restores the original value.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.cloud_flags);
			stream.WriteByte(41);
            bw.Write(instance.cloud_hash);
			stream.WriteByte(48);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.cloud_size);
		}

		/// <summary>
		/// Helper: Serialize to byte array
		/// </summary>
		public static byte[] SerializeToBytes(ItemLocation instance)
		{
			// ToArray copies the bytes out, so the array outlives the disposed stream.
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
