/*
 * Reads and writes a tree description in protocol buffer wire format: a format code and nested
 * storage. Format has one member, QUANTIZED_BVH, with value 0. Serialize therefore omits field 1
 * for it, and each Deserialize variant resets format to it before reading. Storage is written
 * through a scratch stream so its varint length can come first. On reading, storage is created
 * when null and merged into the existing object otherwise. The reading variants stop at end of
 * stream, at a length prefix, or at a given byte count.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
namespace vim
{
	public class TreeDef
	{
		/// <summary>
		/// Values read from the wire are cast without a range check, so an unknown number becomes
		/// an unnamed Format value rather than an error.
		/// </summary>
		public enum Format
		{

			/// <summary>
			/// References a storage location that contains a 'vim'/ binary encoding of a quantized bvh.
			/// </summary>
			QUANTIZED_BVH = 0,
		}

		public TreeDef()
		{
		}
		#region Properties

		public TreeDef.Format format { get; set; }


		/// <summary>
		/// Required; but in the future maybe not required.
		/// Potentially there will be alternative storage.
		/// </summary>
		public StorageDef storage { get; set; }
		#endregion


		public static TreeDef Deserialize(Stream stream)
		{
			TreeDef instance = new TreeDef();
			Deserialize(stream, instance);
			return instance;
		}

		public static TreeDef DeserializeLengthDelimited(Stream stream)
		{
			TreeDef instance = new TreeDef();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static TreeDef DeserializeLength(Stream stream, int length)
		{
			TreeDef instance = new TreeDef();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static TreeDef Deserialize(byte[] buffer)
		{
			TreeDef instance = new TreeDef();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static TreeDef Deserialize(byte[] buffer, TreeDef instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Merges into the given instance, except that format is reset first.
		/// </summary>
		public static TreeDef Deserialize(Stream stream, TreeDef instance)
		{
			// This reset makes an omitted format field read back as QUANTIZED_BVH, even on a
			// reused instance.
			instance.format = Format.QUANTIZED_BVH;
			while (true)
			{
				var n = stream.ReadByte();
				if (n == -1)
					break;
				Key key;
				// 8 is field 1 as a varint, and 18 is field 2, length-delimited.
				switch(n)
				{
					default:
						key = ProtocolParser.ReadKey((byte)n, stream);
						// A decoded field number of 0 means the read is misaligned, so it throws
						// instead of skipping.
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					case 8:
						instance.format = (Format)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						// Repeated storage fields merge into one object rather than the last one
						// replacing the others.
						if (instance.storage == null)
							instance.storage = StorageDef.DeserializeLengthDelimited(stream);
						else
							StorageDef.DeserializeLengthDelimited(stream, instance.storage);
						continue;
				}
			}
			return instance;
		}

		public static TreeDef DeserializeLengthDelimited(Stream stream, TreeDef instance)
		{
			instance.format = Format.QUANTIZED_BVH;
			// The end offset is the prefix value added to the position just after the prefix.
			long length = (long)ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (stream.Position < length)
			{
				var n = stream.ReadByte();
				if (n == -1)
					throw new EndOfStreamException();
				Key key;
				switch(n)
				{
				default:
					key = ProtocolParser.ReadKey((byte)n, stream);
					if (key.Field == 0)
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					ProtocolParser.SkipKey(stream, key);
					continue;
				case 8:
					instance.format = (Format)ProtocolParser.ReadUInt64(stream);
					continue;
				case 18:
					if (instance.storage == null)
						instance.storage = StorageDef.DeserializeLengthDelimited(stream);
					else
						StorageDef.DeserializeLengthDelimited(stream, instance.storage);
					continue;
				}
			}
			// Throws when the last field overran the prefixed length.
			if(stream.Position != length)
				throw new InvalidOperationException("Read past max limit");

			return instance;
		}

		public static TreeDef DeserializeLength(Stream stream, int length, TreeDef instance)
		{
			instance.format = Format.QUANTIZED_BVH;
			// The limit comes from the caller, and no prefix is read. A negative length fails the
			// check after the loop.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				var n = stream.ReadByte();
				if (n == -1)
					throw new EndOfStreamException();
				Key key;
				switch(n)
				{
				default:
					key = ProtocolParser.ReadKey((byte)n, stream);
					if (key.Field == 0)
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					ProtocolParser.SkipKey(stream, key);
					continue;
				case 8:
					instance.format = (Format)ProtocolParser.ReadUInt64(stream);
					continue;
				case 18:
					if (instance.storage == null)
						instance.storage = StorageDef.DeserializeLengthDelimited(stream);
					else
						StorageDef.DeserializeLengthDelimited(stream, instance.storage);
					continue;
				}
			}
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");

			return instance;
		}

		public static void Serialize(Stream stream, TreeDef instance)
		{
			// Only a nonzero format is written, and QUANTIZED_BVH is implied by absence. A tree
			// with that format and null storage therefore serializes to zero bytes.
			if(instance.format != 0)
			{
				stream.WriteByte(8);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
			}

			// Null storage is omitted, and reading into a fresh instance leaves it null.
			if(instance.storage != null)
			{
				stream.WriteByte(18);
				using(var msField_storage = new MemoryStream())
				{
					StorageDef.Serialize(msField_storage, instance.storage);
					var bytesField_storage = msField_storage.ToArray();
					uint field_storageLength = (uint)msField_storage.Length;
					ProtocolParser.WriteUInt32(stream, field_storageLength);
				stream.Write(bytesField_storage, 0, (int)field_storageLength);
				}
			}

		}

		public static byte[] SerializeToBytes(TreeDef instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
