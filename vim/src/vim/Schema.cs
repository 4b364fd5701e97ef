/*
 * Reads and writes three message types, LevelDef, EnvironmentDef and BlobDef, in the Protocol
 * Buffers wire format, using ProtocolParser for varints, strings, keys and skipping. Each type has
 * a set of static Deserialize overloads that either create a new instance or fill one passed in.
 * These overloads lead into three loops: one reads keys until the stream ends, one first reads a
 * varint length prefix, and one stops at a length the caller gives. Each loop matches a one-byte
 * key to a known field and otherwise decodes the full key and skips that field. Serialize writes
 * fields as key then value, building each nested message in a scratch MemoryStream first so its
 * byte length can be written ahead of its bytes.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
namespace vim{
	/// <summary>
	/// Holds a level's id, name, elevation and two corner points, read and written as protobuf
	/// fields 1 to 5.
	/// </summary>
	public class LevelDef
	{
		/// <summary>
		/// These two are plain fields rather than properties because the readers pass them by ref
		/// to Vector3.DeserializeLengthDelimited, and C# cannot pass a property by ref.
		/// </summary>
		public Vector3 aabbMin;
		public Vector3 aabbMax;
		public int id { get; set; }
		public string name { get; set; }
		public float elevation { get; set; }

		/// <summary>
		/// Reads keys until ReadByte returns -1, so the message must run to the end of the stream
		/// and nothing may follow it.
		/// </summary>
		public static global::vim.LevelDef Deserialize(global::System.IO.Stream stream)
		{
			global::vim.LevelDef instance = new global::vim.LevelDef();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Expects a varint byte count first, so several messages can sit one after another in a
		/// single stream.
		/// </summary>
		public static global::vim.LevelDef DeserializeLengthDelimited(System.IO.Stream stream)
		{
			global::vim.LevelDef instance = new global::vim.LevelDef();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// Reads exactly length bytes from the current position; the caller supplies the size
		/// instead of a prefix.
		/// </summary>
		public static global::vim.LevelDef DeserializeLength(System.IO.Stream stream, int length)
		{
			global::vim.LevelDef instance = new global::vim.LevelDef();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// The MemoryStream gives the reader the seekable Position it needs, and it is disposed
		/// once reading ends.
		/// </summary>
		public static global::vim.LevelDef Deserialize(byte[] buffer)
		{
			global::vim.LevelDef instance = new global::vim.LevelDef();
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills the given instance in place; fields absent from the buffer keep whatever values
		/// the instance already had, because this reader resets nothing first.
		/// </summary>
		public static global::vim.LevelDef Deserialize(byte[] buffer, global::vim.LevelDef instance)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// A key byte of -1 (end of stream) is the normal way out of this loop, so an empty stream
		/// returns the instance unchanged.
		/// </summary>
		public static global::vim.LevelDef Deserialize(System.IO.Stream stream, global::vim.LevelDef instance)
		{
			var br = new BinaryReader(stream);
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch(keyByte)
				{
					
#region Field id

// A protobuf key is (field number << 3) | wire type, so 8 is field 1 with wire type 0 (varint).
// Casting the 64-bit varint to int keeps its low 32 bits, so a negative id written as a
// sign-extended varint comes back unchanged.
case 8:
{
	

#region Standard value
instance.id = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
// 18 = (2 << 3) | 2: field 2, length-delimited, read as a UTF-8 string.
case 18:
{
	

#region Standard value
instance.name = ProtocolParser.ReadString(stream);
#endregion

	continue;
}
// 29 = (3 << 3) | 5: field 3, wire type 5 (fixed 32-bit), so BinaryReader reads four little-endian
// bytes as a float.
case 29:
{
	

#region Standard value
instance.elevation = br.ReadSingle();
#endregion

	continue;
}
// 34 = (4 << 3) | 2: field 4, a nested message with its own length prefix, decoded straight into
// the field.
case 34:
{
	
#region MessageObject
Vector3.DeserializeLengthDelimited(stream, ref instance.aabbMin);
#endregion

	continue;
}
// 42 = (5 << 3) | 2: field 5, decoded the same way into the second corner point.
case 42:
{
	
#region MessageObject
Vector3.DeserializeLengthDelimited(stream, ref instance.aabbMax);
#endregion

	continue;
}
#endregion
				}

				// Reached only when the first byte matched no case: an unknown field, or a key
				// longer than one byte. For example, field 16 as a varint has key 128, encoded
				// 0x80 0x01. ReadKey decodes the rest of such a key from the byte already taken.
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				// Field number 0 is not valid in protobuf, so a zero key means the reader has lost
				// its place in the data.
				if (key.Field == 0)
					throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				// Skips the unknown field's value by its wire type, so fields added later are
				// ignored rather than breaking the read.
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}
		
		public static global::vim.LevelDef DeserializeLengthDelimited(System.IO.Stream stream, global::vim.LevelDef instance)
		{
			var br = new BinaryReader(stream);
			// The limit is an absolute stream position. For example, a prefix of 12 read ending at
			// position 101 gives limit 113. Stream.Position must be readable, so non-seekable
			// streams throw NotSupportedException here.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Inside a length-bounded message, reaching the end of the stream before the limit
				// means the data is cut short, so it throws instead of returning.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					
#region Field id

case 8:
{
	

#region Standard value
instance.id = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 18:
{
	

#region Standard value
instance.name = ProtocolParser.ReadString(stream);
#endregion

	continue;
}
case 29:
{
	

#region Standard value
instance.elevation = br.ReadSingle();
#endregion

	continue;
}
case 34:
{
	
#region MessageObject
Vector3.DeserializeLengthDelimited(stream, ref instance.aabbMin);
#endregion

	continue;
}
case 42:
{
	
#region MessageObject
Vector3.DeserializeLengthDelimited(stream, ref instance.aabbMax);
#endregion

	continue;
}
#endregion
				}

				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			// The loop stops once Position reaches or passes the limit; landing beyond it means
			// the last field ran over the declared length, for example ending at 115 against a
			// limit of 113.
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static global::vim.LevelDef DeserializeLength(System.IO.Stream stream, int length, global::vim.LevelDef instance)
		{
			var br = new BinaryReader(stream);
			// The limit is counted from wherever the stream already stands, so the caller must not
			// consume any of the message before calling.
			long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					
#region Field id

case 8:
{
	

#region Standard value
instance.id = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 18:
{
	

#region Standard value
instance.name = ProtocolParser.ReadString(stream);
#endregion

	continue;
}
case 29:
{
	

#region Standard value
instance.elevation = br.ReadSingle();
#endregion

	continue;
}
case 34:
{
	
#region MessageObject
Vector3.DeserializeLengthDelimited(stream, ref instance.aabbMin);
#endregion

	continue;
}
case 42:
{
	
#region MessageObject
Vector3.DeserializeLengthDelimited(stream, ref instance.aabbMax);
#endregion

	continue;
}
#endregion
				}

				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		/// <summary>
		/// Writes id and elevation even when they are zero, name only when set, and both corner
		/// points always, in field order 1 to 5.
		/// </summary>
		public static void Serialize(global::System.IO.Stream stream, global::vim.LevelDef instance)
		{
			var bw = new BinaryWriter(stream);


#region Standard value
stream.WriteByte(8);
// A negative id casts to a 64-bit value with all high bits set, so -1 is written as a 10-byte
// varint; the readers' int cast turns it back into -1.
ProtocolParser.WriteUInt64(stream, (ulong)instance.id);
#endregion

// A null name writes nothing, so a reader leaves name unset; an empty string is still written with
// a zero length.
if(instance.name != default(string))
{
	

#region Standard value
stream.WriteByte(18);
ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.name));
#endregion

}


#region Standard value
stream.WriteByte(29);
// BinaryWriter writes the float as four little-endian bytes, matching wire type 5 under key 29.
bw.Write(instance.elevation);
#endregion


#region Field id

stream.WriteByte(34);
// The nested message is written to a scratch stream first because its length prefix must come
// before its bytes and is not known until it is serialized.
using (var msField_aabbMin = new global::System.IO.MemoryStream())
{
	Vector3.Serialize(msField_aabbMin, instance.aabbMin);
	// GetBuffer returns the internal array, which may be longer than the data, so only Length
	// bytes are copied out.
	var data = msField_aabbMin.GetBuffer();
	var len = (uint)msField_aabbMin.Length;
	ProtocolParser.WriteUInt32(stream, len);
	stream.Write(data, 0, (int)len);
}
#endregion


#region Field id

stream.WriteByte(42);
using (var msField_aabbMax = new global::System.IO.MemoryStream())
{
	Vector3.Serialize(msField_aabbMax, instance.aabbMax);
	var data = msField_aabbMax.GetBuffer();
	var len = (uint)msField_aabbMax.Length;
	ProtocolParser.WriteUInt32(stream, len);
	stream.Write(data, 0, (int)len);
}
#endregion

		}
		
		/// <summary>
		/// ToArray copies only the bytes written, so the result is exactly one message with no
		/// length prefix, suitable for Deserialize(byte[]).
		/// </summary>
		public static byte[] SerializeToBytes(global::vim.LevelDef instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

	/// <summary>
	/// Holds lighting type, date and time, latitude, longitude, rotation, sky box and watermark
	/// indexes, sketch settings and an optional site location, as protobuf fields 1 to 14.
	/// </summary>
	public class EnvironmentDef
	{
		/// <summary>
		/// A plain field so the readers can pass it by ref to Color.DeserializeLengthDelimited.
		/// </summary>
		public Color sketchBackColor;
		public global::vim.EnvironmentDef.LightingType type { get; set; }
		public int month { get; set; }
		public int day { get; set; }
		public int hour { get; set; }
		public int minutes { get; set; }
		public int latitude { get; set; }
		public int longitude { get; set; }
		public int rotation { get; set; }
		/// <summary>
		/// Repeated field 9; each entry is its own key and value on the wire rather than one packed
		/// block.
		/// </summary>
		public List<int> skyBoxTextures_index { get; set; }
		public bool sketchMode { get; set; }
		public bool sketchThickLine { get; set; }
		/// <summary>
		/// The readers set this to -1 before reading, so -1 stands for a message that did not carry
		/// field 13.
		/// </summary>
		public int watermarkTexture_index { get; set; }
		/// <summary>
		/// Optional nested message; null means field 14 is neither written nor read.
		/// </summary>
		public global::vim.SiteLocation siteLocation { get; set; }

		public static global::vim.EnvironmentDef Deserialize(global::System.IO.Stream stream)
		{
			global::vim.EnvironmentDef instance = new global::vim.EnvironmentDef();
			Deserialize(stream, instance);
			return instance;
		}

		public static global::vim.EnvironmentDef DeserializeLengthDelimited(System.IO.Stream stream)
		{
			global::vim.EnvironmentDef instance = new global::vim.EnvironmentDef();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static global::vim.EnvironmentDef DeserializeLength(System.IO.Stream stream, int length)
		{
			global::vim.EnvironmentDef instance = new global::vim.EnvironmentDef();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static global::vim.EnvironmentDef Deserialize(byte[] buffer)
		{
			global::vim.EnvironmentDef instance = new global::vim.EnvironmentDef();
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static global::vim.EnvironmentDef Deserialize(byte[] buffer, global::vim.EnvironmentDef instance)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static global::vim.EnvironmentDef Deserialize(System.IO.Stream stream, global::vim.EnvironmentDef instance)
		{
			// Only type and watermarkTexture_index are reset before reading; other fields on a
			// reused instance keep their earlier values unless the stream sets them.
			instance.type = global::vim.EnvironmentDef.LightingType.NONE;
			// An existing list is kept, so reading into a reused instance appends to its old
			// entries rather than replacing them.
			if(instance.skyBoxTextures_index == null)
				instance.skyBoxTextures_index = new List<int>();
			instance.watermarkTexture_index = -1;
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch(keyByte)
				{
					
#region Field id

case 8:
{
	

#region Standard value
// The varint is cast straight to LightingType with no range check, so a number other than 0, 1 or
// 2 is kept as an unnamed enum value.
instance.type = ((global::vim.EnvironmentDef.LightingType) ProtocolParser.ReadUInt64(stream));
#endregion

	continue;
}
case 16:
{
	

#region Standard value
instance.month = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 24:
{
	

#region Standard value
instance.day = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 32:
{
	

#region Standard value
instance.hour = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 40:
{
	

#region Standard value
instance.minutes = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 48:
{
	

#region Standard value
instance.latitude = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 56:
{
	

#region Standard value
instance.longitude = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 64:
{
	

#region Standard value
instance.rotation = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 72:
{
	

#region Standard value
// Each key 72 (field 9, varint) adds one entry, so entries keep the order they had in the stream.
instance.skyBoxTextures_index.Add((int)ProtocolParser.ReadUInt64(stream));
#endregion

	continue;
}
case 80:
{
	

#region Standard value
// Key 80 is field 10 as a varint, read as a bool.
instance.sketchMode = ProtocolParser.ReadBool(stream);
#endregion

	continue;
}
case 90:
{
	
#region MessageObject
// 90 = (11 << 3) | 2: the colour is a length-prefixed nested message read into the field by ref.
Color.DeserializeLengthDelimited(stream, ref instance.sketchBackColor);
#endregion

	continue;
}
case 96:
{
	

#region Standard value
instance.sketchThickLine = ProtocolParser.ReadBool(stream);
#endregion

	continue;
}
case 104:
{
	

#region Standard value
// Field 13 overrides the -1 default; a written -1 returns as -1 through the same 64-bit-to-int
// cast used for LevelDef.id.
instance.watermarkTexture_index = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 114:
{
	
#region MessageObject
// An existing SiteLocation is filled in place; otherwise a new one is created from the
// length-prefixed bytes.
if(instance.siteLocation == null)
	instance.siteLocation = global::vim.SiteLocation.DeserializeLengthDelimited(stream);
else
	global::vim.SiteLocation.DeserializeLengthDelimited(stream, instance.siteLocation);
#endregion

	continue;
}
#endregion
				}

				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}
		
		public static global::vim.EnvironmentDef DeserializeLengthDelimited(System.IO.Stream stream, global::vim.EnvironmentDef instance)
		{
			// Defaults are set before the length prefix is read, so a zero-length message still
			// leaves type NONE and watermark index -1.
			instance.type = global::vim.EnvironmentDef.LightingType.NONE;
			if(instance.skyBoxTextures_index == null)
				instance.skyBoxTextures_index = new List<int>();
			instance.watermarkTexture_index = -1;
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					
#region Field id

case 8:
{
	

#region Standard value
instance.type = ((global::vim.EnvironmentDef.LightingType) ProtocolParser.ReadUInt64(stream));
#endregion

	continue;
}
case 16:
{
	

#region Standard value
instance.month = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 24:
{
	

#region Standard value
instance.day = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 32:
{
	

#region Standard value
instance.hour = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 40:
{
	

#region Standard value
instance.minutes = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 48:
{
	

#region Standard value
instance.latitude = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 56:
{
	

#region Standard value
instance.longitude = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 64:
{
	

#region Standard value
instance.rotation = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 72:
{
	

#region Standard value
instance.skyBoxTextures_index.Add((int)ProtocolParser.ReadUInt64(stream));
#endregion

	continue;
}
case 80:
{
	

#region Standard value
instance.sketchMode = ProtocolParser.ReadBool(stream);
#endregion

	continue;
}
case 90:
{
	
#region MessageObject
Color.DeserializeLengthDelimited(stream, ref instance.sketchBackColor);
#endregion

	continue;
}
case 96:
{
	

#region Standard value
instance.sketchThickLine = ProtocolParser.ReadBool(stream);
#endregion

	continue;
}
case 104:
{
	

#region Standard value
instance.watermarkTexture_index = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 114:
{
	
#region MessageObject
if(instance.siteLocation == null)
	instance.siteLocation = global::vim.SiteLocation.DeserializeLengthDelimited(stream);
else
	global::vim.SiteLocation.DeserializeLengthDelimited(stream, instance.siteLocation);
#endregion

	continue;
}
#endregion
				}

				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static global::vim.EnvironmentDef DeserializeLength(System.IO.Stream stream, int length, global::vim.EnvironmentDef instance)
		{
			instance.type = global::vim.EnvironmentDef.LightingType.NONE;
			if(instance.skyBoxTextures_index == null)
				instance.skyBoxTextures_index = new List<int>();
			instance.watermarkTexture_index = -1;
			// Counted from the current position, as in LevelDef.DeserializeLength.
			long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					
#region Field id

case 8:
{
	

#region Standard value
instance.type = ((global::vim.EnvironmentDef.LightingType) ProtocolParser.ReadUInt64(stream));
#endregion

	continue;
}
case 16:
{
	

#region Standard value
instance.month = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 24:
{
	

#region Standard value
instance.day = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 32:
{
	

#region Standard value
instance.hour = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 40:
{
	

#region Standard value
instance.minutes = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 48:
{
	

#region Standard value
instance.latitude = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 56:
{
	

#region Standard value
instance.longitude = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 64:
{
	

#region Standard value
instance.rotation = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 72:
{
	

#region Standard value
instance.skyBoxTextures_index.Add((int)ProtocolParser.ReadUInt64(stream));
#endregion

	continue;
}
case 80:
{
	

#region Standard value
instance.sketchMode = ProtocolParser.ReadBool(stream);
#endregion

	continue;
}
case 90:
{
	
#region MessageObject
Color.DeserializeLengthDelimited(stream, ref instance.sketchBackColor);
#endregion

	continue;
}
case 96:
{
	

#region Standard value
instance.sketchThickLine = ProtocolParser.ReadBool(stream);
#endregion

	continue;
}
case 104:
{
	

#region Standard value
instance.watermarkTexture_index = (int)ProtocolParser.ReadUInt64(stream);
#endregion

	continue;
}
case 114:
{
	
#region MessageObject
if(instance.siteLocation == null)
	instance.siteLocation = global::vim.SiteLocation.DeserializeLengthDelimited(stream);
else
	global::vim.SiteLocation.DeserializeLengthDelimited(stream, instance.siteLocation);
#endregion

	continue;
}
#endregion
				}

				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		/// <summary>
		/// Writes every scalar field, the colour and the watermark index even when they hold
		/// defaults; only the list and siteLocation can be left out.
		/// </summary>
		public static void Serialize(global::System.IO.Stream stream, global::vim.EnvironmentDef instance)
		{
			
#region Field id

stream.WriteByte(8);
// The enum's numeric value is written as a varint under key 8.
ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
#endregion

			
#region Field id

stream.WriteByte(16);
ProtocolParser.WriteUInt64(stream, (ulong)instance.month);
#endregion

			
#region Field id

stream.WriteByte(24);
ProtocolParser.WriteUInt64(stream, (ulong)instance.day);
#endregion

			
#region Field id

stream.WriteByte(32);
ProtocolParser.WriteUInt64(stream, (ulong)instance.hour);
#endregion

			
#region Field id

stream.WriteByte(40);
ProtocolParser.WriteUInt64(stream, (ulong)instance.minutes);
#endregion

			
#region Field id

stream.WriteByte(48);
ProtocolParser.WriteUInt64(stream, (ulong)instance.latitude);
#endregion

			
#region Field id

stream.WriteByte(56);
ProtocolParser.WriteUInt64(stream, (ulong)instance.longitude);
#endregion

			
#region Field id

stream.WriteByte(64);
ProtocolParser.WriteUInt64(stream, (ulong)instance.rotation);
#endregion

			// A null or empty list writes no field 9 keys at all, and the readers then leave an
			// empty list.
			if (instance.skyBoxTextures_index != null)
			{
				foreach(var entry in instance.skyBoxTextures_index)
				{
					
#region Field id

stream.WriteByte(72);
ProtocolParser.WriteUInt64(stream, (ulong)entry);
#endregion
				}
			}
			
#region Field id

stream.WriteByte(80);
ProtocolParser.WriteBool(stream, instance.sketchMode);
#endregion

			
#region Field id

stream.WriteByte(90);
// Colour goes through the same scratch-stream and length-prefix steps as LevelDef's corner points.
using (var msField_sketchBackColor = new global::System.IO.MemoryStream())
{
	Color.Serialize(msField_sketchBackColor, instance.sketchBackColor);
	var data = msField_sketchBackColor.GetBuffer();
	var len = (uint)msField_sketchBackColor.Length;
	ProtocolParser.WriteUInt32(stream, len);
	stream.Write(data, 0, (int)len);
}
#endregion

			
#region Field id

stream.WriteByte(96);
ProtocolParser.WriteBool(stream, instance.sketchThickLine);
#endregion

			
#region Field id

stream.WriteByte(104);
// The default -1 is sign-extended to 64 bits and takes 10 bytes on the wire.
ProtocolParser.WriteUInt64(stream, (ulong)instance.watermarkTexture_index);
#endregion

			// Field 14 is written only when a site location is present, matching the null check in
			// the readers.
			if (instance.siteLocation != null)
			{
				
#region Field id

stream.WriteByte(114);
using (var msField_siteLocation = new global::System.IO.MemoryStream())
{
	global::vim.SiteLocation.Serialize(msField_siteLocation, instance.siteLocation);
	var data = msField_siteLocation.GetBuffer();
	var len = (uint)msField_siteLocation.Length;
	ProtocolParser.WriteUInt32(stream, len);
	stream.Write(data, 0, (int)len);
}
#endregion

			}
		}
		
		/// <summary>
		/// Returns one unprefixed message; use DeserializeLengthDelimited only for data that starts
		/// with a byte count.
		/// </summary>
		public static byte[] SerializeToBytes(global::vim.EnvironmentDef instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		
		
		

		/// <summary>
		/// Written and read as its numeric value under field 1; NONE (0) is what the readers set
		/// before reading.
		/// </summary>
		public enum LightingType
		{
			NONE = 0,
			AMBIENT_MAP = 1,
			LIGHT_MAP = 2,
		}

	}

	/// <summary>
	/// Describes a blob by path, format and 64-bit hash, as protobuf fields 1 to 3.
	/// </summary>
	public class BlobDef
	{
		public string path { get; set; }
		public global::vim.BlobDef.Format format { get; set; }
		/// <summary>
		/// Sent as wire type 1: eight raw little-endian bytes, not a varint.
		/// </summary>
		public ulong hash { get; set; }
		public float CompressedRatio { get; set; }

		public static global::vim.BlobDef Deserialize(global::System.IO.Stream stream)
		{
			global::vim.BlobDef instance = new global::vim.BlobDef();
			Deserialize(stream, instance);
			return instance;
		}

		public static global::vim.BlobDef DeserializeLengthDelimited(System.IO.Stream stream)
		{
			global::vim.BlobDef instance = new global::vim.BlobDef();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static global::vim.BlobDef DeserializeLength(System.IO.Stream stream, int length)
		{
			global::vim.BlobDef instance = new global::vim.BlobDef();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static global::vim.BlobDef Deserialize(byte[] buffer)
		{
			global::vim.BlobDef instance = new global::vim.BlobDef();
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static global::vim.BlobDef Deserialize(byte[] buffer, global::vim.BlobDef instance)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static global::vim.BlobDef Deserialize(System.IO.Stream stream, global::vim.BlobDef instance)
		{
			var br = new BinaryReader(stream);
			// format and hash are reset before reading so absent fields read as UNCOMPRESSED and
			// 0; path is not reset and keeps any earlier value.
			instance.format = global::vim.BlobDef.Format.UNCOMPRESSED;
			instance.hash = (ulong)0;
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch(keyByte)
				{
					
#region Field id

// 10 = (1 << 3) | 2: field 1, a length-delimited UTF-8 string.
case 10:
{
	

#region Standard value
instance.path = ProtocolParser.ReadString(stream);
#endregion

	continue;
}
// 16 = (2 << 3) | 0: field 2 as a varint, cast to Format without a range check.
case 16:
{
	

#region Standard value
instance.format = ((global::vim.BlobDef.Format) ProtocolParser.ReadUInt64(stream));
#endregion

	continue;
}
// 25 = (3 << 3) | 1: field 3 with wire type 1, a fixed 64-bit value.
case 25:
{
	

#region Standard value
// BinaryReader reads eight little-endian bytes, matching what BinaryWriter.Write(ulong) emits in
// Serialize.
instance.hash = br.ReadUInt64();
#endregion

	continue;
}
#endregion
				}

				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}
		
		public static global::vim.BlobDef DeserializeLengthDelimited(System.IO.Stream stream, global::vim.BlobDef instance)
		{
			var br = new BinaryReader(stream);
			instance.format = global::vim.BlobDef.Format.UNCOMPRESSED;
			instance.hash = (ulong)0;
			// Same length-prefix bounds as LevelDef; format and hash defaults are set before the
			// prefix is read.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					
#region Field id

case 10:
{
	

#region Standard value
instance.path = ProtocolParser.ReadString(stream);
#endregion

	continue;
}
case 16:
{
	

#region Standard value
instance.format = ((global::vim.BlobDef.Format) ProtocolParser.ReadUInt64(stream));
#endregion

	continue;
}
case 25:
{
	

#region Standard value
instance.hash = br.ReadUInt64();
#endregion

	continue;
}
#endregion
				}

				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static global::vim.BlobDef DeserializeLength(System.IO.Stream stream, int length, global::vim.BlobDef instance)
		{
			var br = new BinaryReader(stream);
			instance.format = global::vim.BlobDef.Format.UNCOMPRESSED;
			instance.hash = (ulong)0;
			// Counted from the current stream position.
			long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					
#region Field id

case 10:
{
	

#region Standard value
instance.path = ProtocolParser.ReadString(stream);
#endregion

	continue;
}
case 16:
{
	

#region Standard value
instance.format = ((global::vim.BlobDef.Format) ProtocolParser.ReadUInt64(stream));
#endregion

	continue;
}
case 25:
{
	

#region Standard value
instance.hash = br.ReadUInt64();
#endregion

	continue;
}
#endregion
				}

				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		/// <summary>
		/// Writes path only when non-null, format only when not UNCOMPRESSED, and hash always.
		/// </summary>
		public static void Serialize(global::System.IO.Stream stream, global::vim.BlobDef instance)
		{
			var bw = new BinaryWriter(stream);
			if (instance.path != null)
			{
				
#region Field id

stream.WriteByte(10);
ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.path));
#endregion

			}
			// Leaving out the default keeps the output short; the readers set UNCOMPRESSED first,
			// so the value survives the round trip. File and zlib share value 0 and are left out
			// too.
			if(instance.format != global::vim.BlobDef.Format.UNCOMPRESSED)
			{
				
#region Field id

stream.WriteByte(16);
ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
#endregion

			}
			
#region Field id

stream.WriteByte(25);
// Always eight bytes, even when the hash is 0.
bw.Write(instance.hash);
#endregion

		}
		
		/// <summary>
		/// ToArray returns just the written bytes, with no length prefix.
		/// </summary>
		public static byte[] SerializeToBytes(global::vim.BlobDef instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		
		
		

		/// <summary>
		/// File and zlib share value 0 with UNCOMPRESSED, and Package and zlibLossy share value 1
		/// with CLOUD_COMPRESS. The wire carries only the number, so a value read back cannot tell
		/// these names apart.
		/// </summary>
		public enum Format
		{
			UNCOMPRESSED = 0,
			CLOUD_COMPRESS = 1,
			File = UNCOMPRESSED,
			zlib = UNCOMPRESSED,
			Package = CLOUD_COMPRESS,
			zlibLossy = CLOUD_COMPRESS,
		}

	}

}
