/*
 * Encodes and decodes MaterialDef records in the protocol-buffers wire format with SilentOrbit
 * ProtocolParser helpers. Each decoder first resets materialType to UNKNOWN and both map indices
 * to -1, then reads tag bytes until the end of the stream, a varint length prefix, or a length the
 * caller passes, and skips tags it does not recognise. Color and Vector2 values are nested
 * length-prefixed messages filled in place through ref, and floats are raw little-endian 32-bit
 * values. Serialize writes every field except materialType when it is UNKNOWN, so a decoded
 * default and an omitted field agree.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{	
	public class MaterialDef
	{
		public enum NormalMapType
		{
			Unknown = 0,
			Heightmap = 1,
			Normalmap = 2,
		}
		/// <summary>
		/// Opaque is 0, meaning no bits set, and the other values are separate single bits.
		/// </summary>
		public enum MaterialFlags
		{
			Opaque = 0,
			AlphaTest = 1,
			AlphaBlend = 2,
			Additive = 4
		}
		/// <summary>
		/// Values run 0 to 21 with no gaps; UNKNOWN (14) rather than 0 is the value decoders start
		/// from and Serialize omits.
		/// </summary>
		public enum MaterialType
		{
			GENERIC = 0,
			CERAMIC = 1,
			CONCRETE = 2,
			DECAL = 3,
			GLAZING = 4,
			HARDWOOD = 5,
			MASONRYCMU = 6,
			METAL = 7,
			MIRROR = 8,
			PLASTICVINYL = 9,
			SOLIDGLASS = 10,
			STONE = 11,
			WALLPAINT = 12,
			WATER = 13,
			UNKNOWN = 14,
			GRASS_LOW = 15,
			GRASS_MID = 16,
			GRASS_HIGH = 17,
			VERT_SPRITE = 18,
			VERT_SPRITE16 = 19,
			MotionGIF3D = 20,
			MotionVIDEO3D = 21,
		}
		public MaterialDef.MaterialType materialType
		{ get; set; }
		
		/// <summary>
		/// Field 2, sent as a varint; the int is widened to ulong on write and cast back on read.
		/// </summary>
		public Int32 flags
		{ get; set; }
		
		/// <summary>
		/// diffuse, specular, offset and scale are plain fields rather than properties because the
		/// decoders pass them by ref, which C# does not allow for properties.
		/// </summary>
		public Color diffuse;
		
		public Color specular;
		
		public Single glossness
		{ get; set; }
		
		public Single transparency
		{ get; set; }
		
		public Single alphaTestValue
		{ get; set; }
		
		public Single bumpAmount
		{ get; set; }
		
		/// <summary>
		/// -1 is the value every decoder starts from, so a record without field 9 or 10 decodes to
		/// -1.
		/// </summary>
		public Int32 diffuseMap_index
		{ get; set; }
		
		public Int32 normalMap_index
		{ get; set; }
		
		public Single angle
		{ get; set; }
		
		public Vector2 offset;
		
		public Vector2 scale;
		
		public Single emission
		{ get; set; }
		
	
		/// <summary>
		/// These overloads allocate a MaterialDef, or wrap a byte array in a MemoryStream, and hand
		/// off to the instance-taking decoder of the same kind.
		/// </summary>
		public static MaterialDef Deserialize(Stream stream)
		{
			MaterialDef instance = new MaterialDef();
			MaterialDef.Deserialize(stream, instance);
			return instance;
		}
		
		public static MaterialDef DeserializeLengthDelimited(Stream stream)
		{
			MaterialDef instance = new MaterialDef();
			MaterialDef.DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static MaterialDef DeserializeLength(Stream stream, int length)
		{
			MaterialDef instance = new MaterialDef();
			MaterialDef.DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static MaterialDef Deserialize(byte[] buffer)
		{
			MaterialDef instance = new MaterialDef();
			using (var ms = new MemoryStream(buffer))
				MaterialDef.Deserialize(ms, instance);
			return instance;
		}
		
		public static MaterialDef Deserialize(byte[] buffer, MaterialDef instance)
		{
			using (var ms = new MemoryStream(buffer))
				MaterialDef.Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Reads until the stream ends; fields the input omits, other than the three reset here,
		/// keep whatever the instance held before.
		/// </summary>
		public static MaterialDef Deserialize(Stream stream, MaterialDef instance)
		{
			BinaryReader br = new BinaryReader(stream);
			instance.materialType = MaterialDef.MaterialType.UNKNOWN;
			instance.diffuseMap_index = -1;
			instance.normalMap_index = -1;
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				// Tag bytes are field number × 8 + wire type: 8, 16, 72 and 80 are varints (fields
				// 1, 2, 9, 10); 26, 34, 98 and 106 are length-prefixed (fields 3, 4, 12, 13); 45,
				// 53, 61, 69, 93 and 117 are fixed 32-bit floats (fields 5 to 8, 11, 14).
				switch (keyByte)
				{
					case 8:
						// An enum cast does not check range, so an unlisted number such as 40 is
						// stored as-is.
						instance.materialType = (MaterialDef.MaterialType)(int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.flags = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						// The nested decoder reads its own length prefix and writes straight into
						// the field, so a repeated tag 26 overwrites the same Color.
						Color.DeserializeLengthDelimited(stream, ref instance.diffuse);
						continue;
					case 34:
						Color.DeserializeLengthDelimited(stream, ref instance.specular);
						continue;
					case 45:
						instance.glossness = br.ReadSingle();
						continue;
					case 53:
						instance.transparency = br.ReadSingle();
						continue;
					case 61:
						instance.alphaTestValue = br.ReadSingle();
						continue;
					case 69:
						instance.bumpAmount = br.ReadSingle();
						continue;
					case 72:
						// A negative index survives the ulong round trip: -1 is written as the
						// varint of 2^64-1, ten bytes, and the unchecked cast back to int yields
						// -1 again.
						instance.diffuseMap_index = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 80:
						instance.normalMap_index = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 93:
						instance.angle = br.ReadSingle();
						continue;
					case 98:
						Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
						continue;
					case 106:
						Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
						continue;
					case 117:
						instance.emission = br.ReadSingle();
						continue;
					// Unknown tags are parsed as a full key and skipped by wire type; field number
					// 0 is rejected with an IOException.
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		
		/// <summary>
		/// Bounded by a varint byte count read first; for example, a prefix of 40 read with
		/// Position ending at 8 sets limit to 48.
		/// </summary>
		public static MaterialDef DeserializeLengthDelimited(Stream stream, MaterialDef instance)
		{
			BinaryReader br = new BinaryReader(stream);
			instance.materialType = MaterialDef.MaterialType.UNKNOWN;
			instance.diffuseMap_index = -1;
			instance.normalMap_index = -1;
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// The loop ends only when Position equals limit; overshooting raises
				// InvalidOperationException, and running out of bytes before it raises
				// EndOfStreamException.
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
					case 8:
						instance.materialType = (MaterialDef.MaterialType)(int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.flags = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						Color.DeserializeLengthDelimited(stream, ref instance.diffuse);
						continue;
					case 34:
						Color.DeserializeLengthDelimited(stream, ref instance.specular);
						continue;
					case 45:
						instance.glossness = br.ReadSingle();
						continue;
					case 53:
						instance.transparency = br.ReadSingle();
						continue;
					case 61:
						instance.alphaTestValue = br.ReadSingle();
						continue;
					case 69:
						instance.bumpAmount = br.ReadSingle();
						continue;
					case 72:
						instance.diffuseMap_index = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 80:
						instance.normalMap_index = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 93:
						instance.angle = br.ReadSingle();
						continue;
					case 98:
						Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
						continue;
					case 106:
						Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
						continue;
					case 117:
						instance.emission = br.ReadSingle();
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		
		/// <summary>
		/// Same loop as the length-delimited form, with the byte count supplied by the caller;
		/// requires a stream that reports Position.
		/// </summary>
		public static MaterialDef DeserializeLength(Stream stream, int length, MaterialDef instance)
		{
			BinaryReader br = new BinaryReader(stream);
			instance.materialType = MaterialDef.MaterialType.UNKNOWN;
			instance.diffuseMap_index = -1;
			instance.normalMap_index = -1;
			long limit = stream.Position + length;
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
					case 8:
						instance.materialType = (MaterialDef.MaterialType)(int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.flags = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						Color.DeserializeLengthDelimited(stream, ref instance.diffuse);
						continue;
					case 34:
						Color.DeserializeLengthDelimited(stream, ref instance.specular);
						continue;
					case 45:
						instance.glossness = br.ReadSingle();
						continue;
					case 53:
						instance.transparency = br.ReadSingle();
						continue;
					case 61:
						instance.alphaTestValue = br.ReadSingle();
						continue;
					case 69:
						instance.bumpAmount = br.ReadSingle();
						continue;
					case 72:
						instance.diffuseMap_index = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 80:
						instance.normalMap_index = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 93:
						instance.angle = br.ReadSingle();
						continue;
					case 98:
						Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
						continue;
					case 106:
						Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
						continue;
					case 117:
						instance.emission = br.ReadSingle();
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		/// <summary>
		/// Fields go out in ascending tag order; each nested value is serialized to a scratch
		/// MemoryStream first so its varint length can precede it.
		/// </summary>
		public static void Serialize(Stream stream, MaterialDef instance)
		{
			BinaryWriter bw = new BinaryWriter(stream);
			// Skipped when UNKNOWN, matching the decoders' reset value, so the field reads back
			// unchanged either way.
			if (instance.materialType != MaterialDef.MaterialType.UNKNOWN)
			{
				stream.WriteByte(8);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.materialType);
			}
			// Every field after this one is written unconditionally, even when zero, default or
			// -1.
			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.flags);
			stream.WriteByte(26);
			using (var msInstance_diffuse = new MemoryStream())
			{
				Color.Serialize(msInstance_diffuse, instance.diffuse);
				uint diffuseLength = (uint)msInstance_diffuse.Length;
				ProtocolParser.WriteUInt32(stream, diffuseLength);
				// Only the first diffuseLength bytes of the backing buffer hold data; GetBuffer
				// may return extra capacity.
				stream.Write(msInstance_diffuse.GetBuffer(), 0, (int)diffuseLength);
			}
			stream.WriteByte(34);
			using (var msInstance_specular = new MemoryStream())
			{
				Color.Serialize(msInstance_specular, instance.specular);
				uint specularLength = (uint)msInstance_specular.Length;
				ProtocolParser.WriteUInt32(stream, specularLength);
				stream.Write(msInstance_specular.GetBuffer(), 0, (int)specularLength);
			}
			stream.WriteByte(45);
			bw.Write(instance.glossness);
			stream.WriteByte(53);
			bw.Write(instance.transparency);
			stream.WriteByte(61);
			bw.Write(instance.alphaTestValue);
			stream.WriteByte(69);
			bw.Write(instance.bumpAmount);
			stream.WriteByte(72);
			// -1 indices are written as ten-byte varints because the signed value is widened to
			// ulong.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.diffuseMap_index);
			stream.WriteByte(80);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.normalMap_index);
			stream.WriteByte(93);
			bw.Write(instance.angle);
			stream.WriteByte(98);
			using (var msInstance_offset = new MemoryStream())
			{
				Vector2.Serialize(msInstance_offset, instance.offset);
				uint offsetLength = (uint)msInstance_offset.Length;
				ProtocolParser.WriteUInt32(stream, offsetLength);
				stream.Write(msInstance_offset.GetBuffer(), 0, (int)offsetLength);
			}
			stream.WriteByte(106);
			using (var msInstance_scale = new MemoryStream())
			{
				Vector2.Serialize(msInstance_scale, instance.scale);
				uint scaleLength = (uint)msInstance_scale.Length;
				ProtocolParser.WriteUInt32(stream, scaleLength);
				stream.Write(msInstance_scale.GetBuffer(), 0, (int)scaleLength);
			}
			stream.WriteByte(117);
			bw.Write(instance.emission);
		}
		/// <summary>
		/// Returns a trimmed copy of the written bytes via ToArray.
		/// </summary>
		public static byte[] SerializeToBytes(MaterialDef instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	
}
