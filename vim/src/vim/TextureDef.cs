/*
 * Reads and writes a texture description in protocol buffer wire format: optional nested storage,
 * width, height, an image format code and a color. The three Deserialize loops differ only in
 * where they stop: at end of stream, at a varint length prefix, or at a given byte count. Each
 * loop first resets format to UNKNOWN, because Serialize omits that value and an absent field must
 * read back as the default. Nested storage and color are written through a scratch stream so their
 * length prefix can be written first. When storage is read onto an instance that already has one,
 * it merges into the existing object.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
namespace vim
{
	public class TextureDef
	{
		/// <summary>
		/// Values are the wire integers of field 4. Casting a number with no named member still
		/// produces an ImageFormat value rather than an error.
		/// </summary>
		public enum ImageFormat
		{
			UNKNOWN = 0,
			PNG = 1,
			JPEG = 2,
			DXT1 = 3,
			DXT5 = 4,
			PVRTC_RGB2 = 5,
			PVRTC_RGBA2 = 6,
			PVRTC_RGB4 = 7,
			PVRTC_RGBA4 = 8,
		}

		public TextureDef()
		{
		}
		#region Properties

		/// <summary>
		/// Optional; If not given; all values are entirely of the color.
		/// </summary>
		public StorageDef storage { get; set; }

		public int width { get; set; }

		public int height { get; set; }

		public ImageFormat format { get; set; }

		/// <summary>
		/// A field rather than a property so the readers can pass it by ref. It is always
		/// serialized, even if it was never set.
		/// </summary>
		public Color color;
		#endregion


		public static TextureDef Deserialize(Stream stream)
		{
			TextureDef instance = new TextureDef();
			Deserialize(stream, instance);
			return instance;
		}

		public static TextureDef DeserializeLengthDelimited(Stream stream)
		{
			TextureDef instance = new TextureDef();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static TextureDef DeserializeLength(Stream stream, int length)
		{
			TextureDef instance = new TextureDef();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static TextureDef Deserialize(byte[] buffer)
		{
			TextureDef instance = new TextureDef();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Merges into the given instance: width, height, storage and color keep their values when
		/// absent from the buffer, but format is always reset to UNKNOWN.
		/// </summary>
		public static TextureDef Deserialize(byte[] buffer, TextureDef instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static TextureDef Deserialize(Stream stream, TextureDef instance)
		{
			// Without this reset, a reused instance read from data that omits field 4 would keep
			// its old format.
			instance.format = ImageFormat.UNKNOWN;
			while (true)
			{
				var n = stream.ReadByte();
				if (n == -1)
					break;
				Key key;
				// 10 is field 1, length-delimited; 16, 24 and 32 are fields 2 to 4 as varints; 42
				// is field 5, length-delimited.
				switch(n)
				{
					default:
						key = ProtocolParser.ReadKey((byte)n, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					case 10:
						// A repeated storage field, or a read into an instance that already has
						// storage, updates the existing object rather than replacing it.
						if (instance.storage == null)
							instance.storage = StorageDef.DeserializeLengthDelimited(stream);
						else
							StorageDef.DeserializeLengthDelimited(stream, instance.storage);
						continue;
					case 16:
						// The varint is read as 64 bits and truncated to int unchecked, so a
						// negative width round-trips. For example, -1 is written as
						// 0xFFFFFFFFFFFFFFFF and reads back as -1.
						instance.width = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.height = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.format = (ImageFormat)ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						Color.DeserializeLengthDelimited(stream, ref instance.color);
						continue;
				}
			}
			return instance;
		}

		public static TextureDef DeserializeLengthDelimited(Stream stream, TextureDef instance)
		{
			instance.format = ImageFormat.UNKNOWN;
			// The prefix gives the body size. Adding Position after the prefix yields the absolute
			// offset where this message ends.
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
				case 10:
					if (instance.storage == null)
						instance.storage = StorageDef.DeserializeLengthDelimited(stream);
					else
						StorageDef.DeserializeLengthDelimited(stream, instance.storage);
					continue;
				case 16:
					instance.width = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 24:
					instance.height = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 32:
					instance.format = (ImageFormat)ProtocolParser.ReadUInt64(stream);
					continue;
				case 42:
					Color.DeserializeLengthDelimited(stream, ref instance.color);
					continue;
				}
			}
			// Rejects a field that ran past the end computed from the prefix.
			if(stream.Position != length)
				throw new InvalidOperationException("Read past max limit");

			return instance;
		}

		public static TextureDef DeserializeLength(Stream stream, int length, TextureDef instance)
		{
			instance.format = ImageFormat.UNKNOWN;
			// The limit is relative to the current position. A zero length changes only format,
			// which the reset above has already set to UNKNOWN.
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
				case 10:
					if (instance.storage == null)
						instance.storage = StorageDef.DeserializeLengthDelimited(stream);
					else
						StorageDef.DeserializeLengthDelimited(stream, instance.storage);
					continue;
				case 16:
					instance.width = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 24:
					instance.height = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 32:
					instance.format = (ImageFormat)ProtocolParser.ReadUInt64(stream);
					continue;
				case 42:
					Color.DeserializeLengthDelimited(stream, ref instance.color);
					continue;
				}
			}
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");

			return instance;
		}

		public static void Serialize(Stream stream, TextureDef instance)
		{
			// Null storage writes nothing. The reader then leaves storage as it was, which is null
			// on a fresh instance.
			if(instance.storage != null)
			{
				stream.WriteByte(10);
				using(var msField_storage = new MemoryStream())
				{
					StorageDef.Serialize(msField_storage, instance.storage);
					var bytesField_storage = msField_storage.ToArray();
					uint field_storageLength = (uint)msField_storage.Length;
					ProtocolParser.WriteUInt32(stream, field_storageLength);
				stream.Write(bytesField_storage, 0, (int)field_storageLength);
				}
			}

			// width and height are always written, even when zero. Casting a negative int to ulong
			// sign-extends it, producing a ten-byte varint.
			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.width);

			stream.WriteByte(24);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.height);

			// Comparing with 0 skips UNKNOWN, which matches the reset in the readers.
			if(instance.format != 0)
			{
				stream.WriteByte(32);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
			}

			{
				// color is always written, length-prefixed in the same way as storage.
				stream.WriteByte(42);
				using(var msField_color = new MemoryStream())
				{
					Color.Serialize(msField_color, instance.color);
					var bytesField_color = msField_color.ToArray();
					uint field_colorLength = (uint)msField_color.Length;
					ProtocolParser.WriteUInt32(stream, field_colorLength);
				stream.Write(bytesField_color, 0, (int)field_colorLength);
				}
			}

		}

		/// <summary>
		/// Output has no outer length prefix, so it reads back with Deserialize(byte[]) rather than
		/// a length-delimited reader.
		/// </summary>
		public static byte[] SerializeToBytes(TextureDef instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
