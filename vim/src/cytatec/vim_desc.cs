/*
 * Reads and writes four message types in the Protocol Buffers wire format by hand: a three-float
 * vector, a four-double location, a scene description, and a chunk record made of a type tag and
 * an offset. The scene description nests a location, three vectors and an id. Every type offers
 * the same entry points. Its readers either run to the end of the stream, stop at a length prefix
 * read from the stream, or stop at a byte count the caller gives, and they fill a new or a
 * supplied instance. Each type also has a writer and a to-bytes helper. The readers match the
 * usual one-byte field keys directly and pass any other key to ProtocolParser, which decodes and
 * skips it, so unknown fields are tolerated. SceneDesc calls the nested types' length-delimited
 * readers and writers for its embedded messages.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace cytatec
{
	/// <summary>
	/// A value type holding fields 1 to 3 as fixed32 floats. Because it is a struct, the readers
	/// that fill an existing instance take it by ref so the caller's copy is changed.
	/// </summary>
	public struct Vector3
	{
	  public float x{ get; set; }

	  public float y{ get; set; }

	  public float z{ get; set; }

	  /// <summary>
	  /// Starts from default, so any field absent from the input stays 0.
	  /// </summary>
	  public static Vector3 Deserialize(Stream stream)
	  {
	    var instance = default(Vector3);
	    Deserialize(stream, ref instance);
	    return instance;
	  }

	  /// <summary>
	  /// Expects a varint length prefix before the message bytes.
	  /// </summary>
	  public static Vector3 DeserializeLengthDelimited(Stream stream)
	  {
	    var instance = default(Vector3);
	    DeserializeLengthDelimited(stream, ref instance);
	    return instance;
	  }

	  /// <summary>
	  /// The caller supplies the byte count, and no prefix is read.
	  /// </summary>
	  public static Vector3 DeserializeLength(Stream stream, int length)
	  {
	    var instance = default(Vector3);
	    DeserializeLength(stream, length, ref instance);
	    return instance;
	  }

	  public static Vector3 Deserialize(byte[] buffer)
	  {
	    var instance = default(Vector3);
	    using(var ms = new MemoryStream(buffer))
	      Deserialize(ms, ref instance);
	    return instance;
	  }

	  /// <summary>
	  /// The ref instance is filled in place, and its final value is also returned as a copy.
	  /// </summary>
	  public static Vector3 Deserialize(byte[] buffer, ref Vector3 instance)
	  {
	    using(var ms = new MemoryStream(buffer))
	      Deserialize(ms, ref instance);
	    return instance;
	  }

	  /// <summary>
	  /// Reads until ReadByte returns -1, so the stream must contain this message and nothing after
	  /// it, or the following bytes are read as more fields. Keys 13, 21 and 29 are (field &lt;&lt;
	  /// 3) | 5, which means fields 1, 2 and 3 with the fixed32 wire type. Each is followed by four
	  /// little-endian bytes that BinaryReader.ReadSingle decodes. A field that repeats overwrites
	  /// the earlier value.
	  /// </summary>
	  public static Vector3 Deserialize(Stream stream, ref Vector3 instance)
	  {
	    var reader = new System.IO.BinaryReader(stream);
	    while(true)
	    {
	      // End of stream is the normal way out of this reader, unlike the bounded readers below.
	      int b = stream.ReadByte();
	      if (b == -1) break;
	      switch (b)
	      {
	        case 13:
	          instance.x = reader.ReadSingle();
	          continue;
	        case 21:
	          instance.y = reader.ReadSingle();
	          continue;
	        case 29:
	          instance.z = reader.ReadSingle();
	          continue;
	        // Any other byte is the first byte of a key. ReadKey completes the varint key if it
	        // spans more bytes, and SkipKey consumes the value according to its wire type. Field
	        // number 0 is not valid in the format, so it is treated as corrupt input.
	        default:
	          Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) b, stream);
	          if (key.Field == 0)
	            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

	          global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
	          continue;
	      }
	    }
	    return instance;
	  }

	  /// <summary>
	  /// Reads a varint length and turns it into an absolute end position. For example, if the
	  /// prefix byte 15 sits at position 40, Position is 41 after reading it, so the end is 56.
	  /// Three 5-byte fields bring Position to exactly 56 and the loop stops. The stream must
	  /// report Position.
	  /// </summary>
	  public static Vector3 DeserializeLengthDelimited(Stream stream, ref Vector3 instance)
	  {
	    BinaryReader reader = new BinaryReader(stream);
      long length = (long) ProtocolParser.ReadUInt32(stream);
	    length += stream.Position;
	    while(true)
	    {
	      // Landing exactly on the end means success. A value that runs past the end means the
	      // prefix and the content disagree, so the reader throws instead of returning a partly
	      // read message.
	      if (stream.Position >= length)
	      {
	        if (stream.Position == length)
	          break;
	        throw new System.InvalidOperationException("Read past max limit");
	      }
	      int key1 = stream.ReadByte();
	      // Input that ends before the bound is reached is an error here, not a normal exit.
	      if (key1 == -1) throw new System.IO.EndOfStreamException();
	      switch (key1)
	      {
	        case 13:
	          instance.x = reader.ReadSingle();
	          continue;
	        case 21:
	          instance.y = reader.ReadSingle();
	          continue;
	        case 29:
	          instance.z = reader.ReadSingle();
	          continue;
	        default:
	          Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) key1, stream);
	          if (key.Field == 0)
	            throw new IOException("Invalid field id: 0, something went wrong in the stream");

	          global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
	          continue;
	      }
	    }
	    return instance;
	  }

	  /// <summary>
	  /// Works like the length-delimited reader, but the bound is the current position plus the
	  /// length the caller passes, and no prefix is consumed.
	  /// </summary>
	  public static Vector3 DeserializeLength(Stream stream, int length, ref Vector3 instance)
	  {
	    BinaryReader reader = new BinaryReader(stream);
	    long limit = stream.Position + length;
	    while(true)
	    {
	      if (stream.Position >= limit)
	      {
	        if (stream.Position == limit)
	          break;
	        throw new System.InvalidOperationException("Read past max limit");
	      }
	      int key1 = stream.ReadByte();
	      if (key1 == -1) throw new System.IO.EndOfStreamException();
	      switch (key1)
	      {
	        case 13:
	          instance.x = reader.ReadSingle();
	          continue;
	        case 21:
	          instance.y = reader.ReadSingle();
	          continue;
	        case 29:
	          instance.z = reader.ReadSingle();
	          continue;
	        default:
	          Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) key1, stream);
	          if (key.Field == 0)
	            throw new IOException("Invalid field id: 0, something went wrong in the stream");

	          global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
	          continue;
	      }
	    }
	    return instance;
	  }

	  /// <summary>
	  /// Writes all three fields every time, zeros included, in field order. The output is always
	  /// 15 bytes: three times one key byte plus four float bytes.
	  /// </summary>
	  public static void Serialize(Stream stream, Vector3 instance)
	  {
	    var writer = new System.IO.BinaryWriter(stream);
	    stream.WriteByte(13);
	    writer.Write(instance.x);
	    stream.WriteByte(21);
	    writer.Write(instance.y);
	    stream.WriteByte(29);
	    writer.Write(instance.z);
	  }

	  /// <summary>
	  /// ToArray returns only the bytes written, not the stream's spare capacity.
	  /// </summary>
	  public static byte[] SerializeToBytes(Vector3 instance)
	  {
	    using (var ms = new MemoryStream())
	    {
	      Serialize(ms, instance);
	      return ms.ToArray();
	    }
	  }
	}

	/// <summary>
	/// A reference type holding fields 1 to 4 as fixed64 doubles. Readers fill the passed instance
	/// directly without ref, and SceneDesc checks it for null before use.
	/// </summary>
	public class ProjectLocation {

	  public double EastWest { get; set; }

	  public double NorthSouth { get; set; }

	  public double Angle { get; set; }

	  public double Elevation { get; set; }

	  public static ProjectLocation Deserialize(Stream stream)
	  {
	    var instance = new ProjectLocation();
	    Deserialize(stream, instance);
	    return instance;
	  }

	  public static ProjectLocation DeserializeLengthDelimited(Stream stream)
	  {
	    var instance = new ProjectLocation();
	    DeserializeLengthDelimited(stream, instance);
	    return instance;
	  }

	  public static ProjectLocation DeserializeLength(Stream stream, int length)
	  {
	    var instance = new ProjectLocation();
	    DeserializeLength(stream, length, instance);
	    return instance;
	  }

	  public static ProjectLocation Deserialize(byte[] buffer)
	  {
	    var instance = new ProjectLocation();
	    using(var ms = new MemoryStream(buffer))
	      Deserialize(ms, instance);
	    return instance;
	  }

	  public static ProjectLocation Deserialize(byte[] buffer, ProjectLocation instance)
	  {
	    using(var ms = new MemoryStream(buffer))
	      Deserialize(ms, instance);
	    return instance;
	  }

	  /// <summary>
	  /// Keys 9, 17, 25 and 33 are fields 1 to 4 with wire type 1 (fixed64), each followed by eight
	  /// bytes that ReadDouble decodes. Nothing is reset first, so reusing an instance keeps old
	  /// values for fields the input leaves out.
	  /// </summary>
	  public static ProjectLocation Deserialize(Stream stream, ProjectLocation instance)
	  {
	    var reader = new System.IO.BinaryReader(stream);
	    while(true)
	    {
	      int b = stream.ReadByte();
	      if (b == -1) break;
	      switch (b)
	      {
	        case 9:
	          instance.EastWest = reader.ReadDouble();
	          continue;
	        case 17:
	          instance.NorthSouth = reader.ReadDouble();
	          continue;
	        case 25:
	          instance.Angle = reader.ReadDouble();
	          continue;
	        case 33:
	          instance.Elevation = reader.ReadDouble();
	          continue;
	        default:
	          Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) b, stream);
	          if (key.Field == 0)
	            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

	          global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
	          continue;
	      }
	    }
	    return instance;
	  }

	  /// <summary>
	  /// Uses the same prefix-to-end-position logic as Vector3's length-delimited reader, with the
	  /// double fields.
	  /// </summary>
	  public static ProjectLocation DeserializeLengthDelimited(Stream stream, ProjectLocation instance)
	  {
	    BinaryReader reader = new BinaryReader(stream);
      long length = (long) ProtocolParser.ReadUInt32(stream);
	    length += stream.Position;
	    while(true)
	    {
	      if (stream.Position >= length)
	      {
	        if (stream.Position == length)
	          break;
	        throw new System.InvalidOperationException("Read past max limit");
	      }
	      int key1 = stream.ReadByte();
	      if (key1 == -1) throw new System.IO.EndOfStreamException();
	      switch (key1)
	      {
	        case 9:
	          instance.EastWest = reader.ReadDouble();
	          continue;
	        case 17:
	          instance.NorthSouth = reader.ReadDouble();
	          continue;
	        case 25:
	          instance.Angle = reader.ReadDouble();
	          continue;
	        case 33:
	          instance.Elevation = reader.ReadDouble();
	          continue;
	        default:
	          Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) key1, stream);
	          if (key.Field == 0)
	            throw new IOException("Invalid field id: 0, something went wrong in the stream");

	          global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
	          continue;
	      }
	    }
	    return instance;
	  }

	  /// <summary>
	  /// Bounded by the caller's length rather than a prefix.
	  /// </summary>
	  public static ProjectLocation DeserializeLength(Stream stream, int length, ProjectLocation instance)
	  {
	    BinaryReader reader = new BinaryReader(stream);
	    long limit = stream.Position + length;
	    while(true)
	    {
	      if (stream.Position >= limit)
	      {
	        if (stream.Position == limit)
	          break;
	        throw new System.InvalidOperationException("Read past max limit");
	      }
	      int key1 = stream.ReadByte();
	      if (key1 == -1) throw new System.IO.EndOfStreamException();
	      switch (key1)
	      {
	        case 9:
	          instance.EastWest = reader.ReadDouble();
	          continue;
	        case 17:
	          instance.NorthSouth = reader.ReadDouble();
	          continue;
	        case 25:
	          instance.Angle = reader.ReadDouble();
	          continue;
	        case 33:
	          instance.Elevation = reader.ReadDouble();
	          continue;
	        default:
	          Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) key1, stream);
	          if (key.Field == 0)
	            throw new IOException("Invalid field id: 0, something went wrong in the stream");

	          global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
	          continue;
	      }
	    }
	    return instance;
	  }

	  /// <summary>
	  /// Always writes all four fields, giving 4 × (1 + 8) = 36 bytes, so SceneDesc's prefix for a
	  /// location is 36.
	  /// </summary>
	  public static void Serialize(Stream stream, ProjectLocation instance)
	  {
	    var writer = new System.IO.BinaryWriter(stream);
	    stream.WriteByte(9);
	    writer.Write(instance.EastWest);
	    stream.WriteByte(17);
	    writer.Write(instance.NorthSouth);
	    stream.WriteByte(25);
	    writer.Write(instance.Angle);
	    stream.WriteByte(33);
	    writer.Write(instance.Elevation);
	  }

	  public static byte[] SerializeToBytes(ProjectLocation instance)
	  {
	    using (var ms = new MemoryStream())
	    {
	      Serialize(ms, instance);
	      return ms.ToArray();
	    }
	  }
	}

	/// <summary>
	/// Fields 1 to 14. The id and the three camera vectors are public fields rather than properties
	/// because C# cannot pass a property by ref, and the nested readers fill them through ref.
	/// </summary>
	public class SceneDesc {

	  public Guid id;

	  public int month { get; set; }

	  public int day { get; set; }

	  public int hour { get; set; }

	  public int minutes { get; set; }

	  public cytatec.Units units { get; set; }

	  public cytatec.ProjectLocation location { get; set; }

	  public Vector3 cam_pos;

	  public Vector3 cam_dir;

	  public Vector3 cam_up;

	  public int obsolete_latitude { get; set; }

	  public int obsolete_rotation { get; set; }

	  public int year { get; set; }

	  public bool fixFarScene { get; set; }

	  public static SceneDesc Deserialize(Stream stream)
	  {
	    var instance = new SceneDesc();
	    Deserialize(stream, instance);
	    return instance;
	  }

	  public static SceneDesc DeserializeLengthDelimited(Stream stream)
	  {
	    var instance = new SceneDesc();
	    DeserializeLengthDelimited(stream, instance);
	    return instance;
	  }

	  public static SceneDesc DeserializeLength(Stream stream, int length)
	  {
	    var instance = new SceneDesc();
	    DeserializeLength(stream, length, instance);
	    return instance;
	  }

	  public static SceneDesc Deserialize(byte[] buffer)
	  {
	    var instance = new SceneDesc();
	    using(var ms = new MemoryStream(buffer))
	      Deserialize(ms, instance);
	    return instance;
	  }

	  public static SceneDesc Deserialize(byte[] buffer, SceneDesc instance)
	  {
	    using(var ms = new MemoryStream(buffer))
	      Deserialize(ms, instance);
	    return instance;
	  }

	  /// <summary>
	  /// Units is set to FEET before reading, so a message without field 6 yields FEET, which
	  /// matches Serialize leaving units out when it is FEET. No other field is reset, so a reused
	  /// instance keeps old values for fields the input lacks.
	  /// </summary>
	  public static SceneDesc Deserialize(Stream stream, SceneDesc instance)
	  {
	    instance.units = Units.FEET;
	    while(true)
	    {
	      int i = stream.ReadByte();
	      if(i == -1) break;
	      switch(i)
	      {
	        // Key 10 is field 1 with wire type 2 (length-delimited). Guid's reader consumes its
	        // own length prefix and writes into the id field through ref.
	        case 10:
	          Guid.DeserializeLengthDelimited(stream, ref instance.id);
	          continue;
	        // Keys 16, 24, 32 and 40 are fields 2 to 5 as varints. Each is read as 64 bits and
	        // cast to int. A -1 written as (ulong) all-ones becomes a ten-byte varint, and in the
	        // default unchecked context the cast back gives -1 again.
	        case 16:
	          instance.month = (int)ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 24:
	          instance.day = (int)ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 32:
	          instance.hour = (int)ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 40:
	          instance.minutes = (int)ProtocolParser.ReadUInt64(stream);
	          continue;
	        // Casting to Units does not validate, so a number with no named member is kept as is.
	        case 48:
	          instance.units = (cytatec.Units) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
	          continue;
	        // Key 58 is field 7, length-delimited. The location is created the first time it
	        // appears. Later occurrences merge into the existing object, field by field.
	        case 58:
	          if(instance.location == null)
	            instance.location = cytatec.ProjectLocation.DeserializeLengthDelimited(stream);
	          else
	            cytatec.ProjectLocation.DeserializeLengthDelimited(stream, instance.location);
	          continue;
	        // Keys 66, 74 and 82 are fields 8 to 10, each an embedded Vector3. Through ref the
	        // values land straight in the struct fields, and fields absent from the nested message
	        // keep their current values.
	        case 66:
	          Vector3.DeserializeLengthDelimited(stream, ref instance.cam_pos);
	          continue;
	        case 74:
	          Vector3.DeserializeLengthDelimited(stream, ref instance.cam_dir);
	          continue;
	        case 82:
	          Vector3.DeserializeLengthDelimited(stream, ref instance.cam_up);
	          continue;
	        // Keys 88, 96 and 104 are fields 11 to 13 as varints. Key 112 is field 14, a bool
	        // carried as a varint.
	        case 88:
	          instance.obsolete_latitude = (int)ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 96:
	          instance.obsolete_rotation = (int)ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 104:
	          instance.year = (int)ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 112:
	          instance.fixFarScene = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
	          continue;
	        default:
	          Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)i, stream);
	          if(key.Field == 0)
	            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
	          global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
	          continue;
	      }
	    }
	    return instance;
	  }

	  /// <summary>
	  /// Has the same field switch as the whole-stream reader, bounded by a leading length prefix.
	  /// Units is still reset to FEET before the prefix is read.
	  /// </summary>
	  public static SceneDesc DeserializeLengthDelimited(Stream stream, SceneDesc instance)
	  {
	    instance.units = Units.FEET;
	    long length = (long) ProtocolParser.ReadUInt32(stream);
	    length += stream.Position;
	    while(true)
	    {
	      if (stream.Position >= length)
	      {
	        if (stream.Position == length)
	          break;
	        throw new InvalidOperationException("Read past max limit");
	      }
	      int key1 = stream.ReadByte();
	      if (key1 == -1) throw new System.IO.EndOfStreamException();
	      switch (key1)
	      {
	        case 10:
	          Guid.DeserializeLengthDelimited(stream, ref instance.id);
	          continue;
	        case 16:
	          instance.month = (int)ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 24:
	          instance.day = (int)ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 32:
	          instance.hour = (int)ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 40:
	          instance.minutes = (int)ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 48:
	          instance.units = (cytatec.Units)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 58:
	          if (instance.location == null)
	            instance.location = cytatec.ProjectLocation.DeserializeLengthDelimited(stream);
	          else
	            cytatec.ProjectLocation.DeserializeLengthDelimited(stream, instance.location);
	          continue;
	        case 66:
	          Vector3.DeserializeLengthDelimited(stream, ref instance.cam_pos);
	          continue;
	        case 74:
	          Vector3.DeserializeLengthDelimited(stream, ref instance.cam_dir);
	          continue;
	        case 82:
	          Vector3.DeserializeLengthDelimited(stream, ref instance.cam_up);
	          continue;
	        case 88:
	          instance.obsolete_latitude = (int)ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 96:
	          instance.obsolete_rotation = (int)ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 104:
	          instance.year = (int)ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 112:
	          instance.fixFarScene = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
	          continue;
	        default:
	          Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) key1, stream);
	          if (key.Field == 0)
	            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

	          global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
	          continue;
	      }
	    }
	    return instance;
	  }

	  /// <summary>
	  /// Has the same field switch, bounded by the caller's length starting from the current
	  /// position.
	  /// </summary>
	  public static SceneDesc DeserializeLength(Stream stream, int length, SceneDesc instance)
	  {
	    instance.units = Units.FEET;
	    long limit = stream.Position + length;
	    while(true)
	    {
	      if (stream.Position >= limit)
	      {
	        if (stream.Position == limit)
	          break;
	        throw new InvalidOperationException("Read past max limit");
	      }
	      int key1 = stream.ReadByte();
	      if (key1 == -1) throw new System.IO.EndOfStreamException();
	      switch (key1)
	      {
	        case 10:
	          Guid.DeserializeLengthDelimited(stream, ref instance.id);
	          continue;
	        case 16:
	          instance.month = (int)ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 24:
	          instance.day = (int)ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 32:
	          instance.hour = (int)ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 40:
	          instance.minutes = (int)ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 48:
	          instance.units = (cytatec.Units)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 58:
	          if (instance.location == null)
	            instance.location = cytatec.ProjectLocation.DeserializeLengthDelimited(stream);
	          else
	            cytatec.ProjectLocation.DeserializeLengthDelimited(stream, instance.location);
	          continue;
	        case 66:
	          Vector3.DeserializeLengthDelimited(stream, ref instance.cam_pos);
	          continue;
	        case 74:
	          Vector3.DeserializeLengthDelimited(stream, ref instance.cam_dir);
	          continue;
	        case 82:
	          Vector3.DeserializeLengthDelimited(stream, ref instance.cam_up);
	          continue;
	        case 88:
	          instance.obsolete_latitude = (int)ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 96:
	          instance.obsolete_rotation = (int)ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 104:
	          instance.year = (int)ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 112:
	          instance.fixFarScene = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
	          continue;
	        default:
	          Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) key1, stream);
	          if (key.Field == 0)
	            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

	          global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
	          continue;
	      }
	    }
	    return instance;
	  }

	  /// <summary>
	  /// Writes fields in ascending number order. Each embedded message is first written to a
	  /// scratch MemoryStream so its length is known before the prefix goes out. GetBuffer returns
	  /// the internal array, which can be larger than the content, so only uid bytes are copied.
	  /// </summary>
	  public static void Serialize(Stream stream, SceneDesc instance)
	  {
	    stream.WriteByte(10);
	    using (var ms = new MemoryStream())
	    {
	      Guid.Serialize(ms, instance.id);
	      // For a camera vector the scratch stream holds 15 bytes. The prefix is then the single
	      // byte 15, and each camera field takes 1 + 1 + 15 = 17 bytes.
	      var uid = (uint) ms.Length;
	      ProtocolParser.WriteUInt32(stream, uid);
	      stream.Write(ms.GetBuffer(), 0, (int) uid);
	    }
	    stream.WriteByte(16);
	    // Negative ints cast to ulong produce ten-byte varints, which the readers turn back into
	    // the same int.
	    ProtocolParser.WriteUInt64(stream, (ulong) instance.month);
	    stream.WriteByte(24);
	    ProtocolParser.WriteUInt64(stream, (ulong) instance.day);
	    stream.WriteByte(32);
	    ProtocolParser.WriteUInt64(stream, (ulong) instance.hour);
	    stream.WriteByte(40);
	    ProtocolParser.WriteUInt64(stream, (ulong) instance.minutes);

	    // FEET is left out, and every reader restores FEET when field 6 is missing.
	    if(instance.units != Units.FEET)
	    {
	      stream.WriteByte(48);
	      ProtocolParser.WriteUInt64(stream, (ulong) instance.units);
	    }
	    // A null location leaves field 7 out entirely. On a fresh instance the reader then leaves
	    // location null.
	    if (instance.location != null)
	    {
	      stream.WriteByte(58);
	      using (var ms = new MemoryStream())
	      {
		      cytatec.ProjectLocation.Serialize(ms, instance.location);
		      var uid = (uint) ms.Length;
		      ProtocolParser.WriteUInt32(stream, uid);
		      stream.Write(ms.GetBuffer(), 0, (int) uid);
	      }
	    }
	    // The three camera vectors are always written, even when they are all zeros.
	    stream.WriteByte(66);
	    using (var ms = new MemoryStream())
	    {
	      Vector3.Serialize(ms, instance.cam_pos);
	      var uid = (uint) ms.Length;
	      ProtocolParser.WriteUInt32(stream, uid);
	      stream.Write(ms.GetBuffer(), 0, (int) uid);
	    }
	    stream.WriteByte(74);
	    using (var ms = new MemoryStream())
	    {
	      Vector3.Serialize(ms, instance.cam_dir);
	      var uid = (uint) ms.Length;
	      ProtocolParser.WriteUInt32(stream, uid);
	      stream.Write(ms.GetBuffer(), 0, (int) uid);
	    }
	    stream.WriteByte(82);
	    using (var ms = new MemoryStream())
	    {
	      Vector3.Serialize(ms, instance.cam_up);
	      var uid = (uint) ms.Length;
	      ProtocolParser.WriteUInt32(stream, uid);
	      stream.Write(ms.GetBuffer(), 0, (int) uid);
	    }
	    stream.WriteByte(88);
	    ProtocolParser.WriteUInt64(stream, (ulong) instance.obsolete_latitude);
	    stream.WriteByte(96);
	    ProtocolParser.WriteUInt64(stream, (ulong) instance.obsolete_rotation);
	    stream.WriteByte(104);
	    ProtocolParser.WriteUInt64(stream, (ulong) instance.year);
	    stream.WriteByte(112);
	    // The bool is written as a one-byte varint, 0 or 1.
	    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.fixFarScene);
	  }

	  public static byte[] SerializeToBytes(SceneDesc instance)
	  {
	    using (var ms = new MemoryStream())
	    {
	      Serialize(ms, instance);
	      return ms.ToArray();
	    }
	  }
	}

	/// <summary>
	/// A record of a type tag (field 1) and a long offset (field 2), both carried as varints.
	/// </summary>
	public class Chunk
	{
		/// <summary>
		/// Values 0 to 14 travel as varints, and any single value fits in one byte.
		/// </summary>
		public enum ChunkType
		{
			HEADER = 0,

			SCENE_DESCRIPTOR = 1,

			TEXTURE = 2,

			MATERIAL = 3,

			MESH = 4,

			LEVEL = 5,

			OBJECT_DESCRIPTOR = 6,

			MESH_OBJECT = 7,

			GRID = 8,

			POS_COMPONENT = 9,

			PROP_COMPONENT = 10,

			STRING_DICTIONARY = 11,

			LIGHT_COMPONENT = 12,

			MATERIALS_COMPONENT = 13,

			PHASES = 14
		}

	  public Chunk.ChunkType type { get; set; }

	  public long offset { get; set; }

	  public static Chunk Deserialize(Stream stream)
	  {
	    var instance = new Chunk();
	    Deserialize(stream, instance);
	    return instance;
	  }

	  public static Chunk DeserializeLengthDelimited(Stream stream)
	  {
	    var instance = new Chunk();
	    DeserializeLengthDelimited(stream, instance);
	    return instance;
	  }

	  public static Chunk DeserializeLength(Stream stream, int length)
	  {
	    var instance = new Chunk();
	    DeserializeLength(stream, length, instance);
	    return instance;
	  }

	  public static Chunk Deserialize(byte[] buffer)
	  {
	    var instance = new Chunk();
	    using(var ms = new MemoryStream(buffer))
	      Deserialize(ms, instance);
	    return instance;
	  }

	  public static Chunk Deserialize(byte[] buffer, Chunk instance)
	  {
	    using(var ms = new MemoryStream(buffer))
	      Deserialize(ms, instance);
	    return instance;
	  }

	  /// <summary>
	  /// Type is reset to HEADER (0), so a message without field 1 yields HEADER, while offset is
	  /// not reset. Keys 8 and 16 are fields 1 and 2 with the varint wire type.
	  /// </summary>
	  public static Chunk Deserialize(Stream stream, Chunk instance)
	  {
	    instance.type = Chunk.ChunkType.HEADER;
	    while(true)
	    {
	      int i = stream.ReadByte();
	      if(i == -1) break;
	      switch(i)
	      {
	        case 8:
	          instance.type = (Chunk.ChunkType) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 16:
	          // The ulong is cast to long, so values above long.MaxValue come back negative.
	          instance.offset = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
	          continue;
	        default:
	          Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)i, stream);
	          if(key.Field == 0) throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
	          global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
	          continue;
	      }
	    }
	    return instance;
	  }

	  /// <summary>
	  /// Type is reset to HEADER, then the fields are read up to the end position taken from the
	  /// leading prefix.
	  /// </summary>
	  public static Chunk DeserializeLengthDelimited(Stream stream, Chunk instance)
	  {
	    instance.type = Chunk.ChunkType.HEADER;
	    long length = (long) ProtocolParser.ReadUInt32(stream);
	    length += stream.Position;
	    while(true)
	    {
	      if (stream.Position >= length)
	      {
	        if (stream.Position == length)
	          break;
	        throw new InvalidOperationException("Read past max limit");
	      }
	      int key1 = stream.ReadByte();
	      if (key1 == -1) throw new System.IO.EndOfStreamException();
	      switch (key1)
	      {
	        case 8:
	          instance.type = (Chunk.ChunkType)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 16:
	          instance.offset = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
	          continue;
	        default:
	          Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) key1, stream);
	          if (key.Field == 0)
	            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

	          global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
	          continue;
	      }
	    }
	    return instance;
	  }

	  /// <summary>
	  /// Type is reset to HEADER, then the fields are read up to the caller's length.
	  /// </summary>
	  public static Chunk DeserializeLength(Stream stream, int length, Chunk instance)
	  {
	    instance.type = Chunk.ChunkType.HEADER;
	    long limit = stream.Position + length;
	    while(true)
	    {
	      if (stream.Position >= limit)
	      {
	        if (stream.Position == limit)
	          break;
	        throw new InvalidOperationException("Read past max limit");
	      }
	      int key1 = stream.ReadByte();
	      if (key1 == -1) throw new System.IO.EndOfStreamException();
	      switch (key1)
	      {
	        case 8:
	          instance.type = (Chunk.ChunkType)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
	          continue;
	        case 16:
	          instance.offset = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
	          continue;
	        default:
	          Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) key1, stream);
	          if (key.Field == 0)
	            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

	          global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
	          continue;
	      }
	    }
	    return instance;
	  }

	  /// <summary>
	  /// Writes both fields every time, HEADER and 0 included. For example, MESH (4) with offset
	  /// 300 gives bytes 8, 4, 16, 0xAC, 0x02. The low seven bits of 300 are 0x2C with the
	  /// continuation bit set, and the remaining 2 follows.
	  /// </summary>
	  public static void Serialize(Stream stream, Chunk instance)
	  {
	    stream.WriteByte(8);
	    ProtocolParser.WriteUInt64(stream, (ulong) instance.type);
	    stream.WriteByte(16);
	    ProtocolParser.WriteUInt64(stream, (ulong) instance.offset);
	  }

	  /// <summary>
	  /// Returns just the written bytes, at least four for any chunk whose type and offset are
	  /// non-negative.
	  /// </summary>
	  public static byte[] SerializeToBytes(Chunk instance)
	  {
	    using (var ms = new MemoryStream())
	    {
	      Serialize(ms, instance);
	      return ms.ToArray();
	    }
	  }
	}
}
