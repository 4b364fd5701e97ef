/*
 * Reads and writes a plane, a Vector3 normal plus a float distance, in protocol buffer wire format
 * through the SilentOrbit ProtocolBuffers parser. Every entry point leads to one of three loops.
 * The loops differ only in where the message ends: at end of stream, after a varint length prefix,
 * or after a byte count the caller passes in. Each loop switches on the key byte: field 1 (key 10,
 * length-delimited) fills normal and field 2 (key 21, fixed 32-bit) fills dist. Serialize writes
 * the same two keys in that order.
 */
namespace vim
{
  using ProtoBuf = global::SilentOrbit.ProtocolBuffers;

  public class SPlane
  {
    public SPlane() { }
  
    public float dist {get; set; }
    /// <summary>
    /// This is a field rather than a property because the deserializers pass it by ref to
    /// Vector3Serializer, and C# does not allow properties to be passed by ref.
    /// </summary>
    public Vector3 normal;
  
    public static SPlane Deserialize(System.IO.Stream stream)
    {
      var instance = new SPlane();
      Deserialize(stream, instance);
      return instance;
    }

    public static SPlane DeserializeLengthDelimited(System.IO.Stream stream)
    {
      var instance = new SPlane();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static SPlane DeserializeLength(System.IO.Stream stream, int length)
    {
      var instance = new SPlane();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static SPlane Deserialize(byte[] buffer)
    {
      var instance = new SPlane();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static SPlane Deserialize(byte []buffer, SPlane instance)
    {
      using(var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Reads to the end of the stream, and end of stream is the normal exit. Fields missing from
    /// the input keep whatever the passed instance already held, and a field that appears twice
    /// takes its later value.
    /// </summary>
    public static SPlane Deserialize(System.IO.Stream stream, SPlane instance)
    {
      System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
      while(true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
            break;
        switch(keyByte)
        {
          default:
            // An unknown key is decoded in full (field number and wire type) and skipped, so input
            // with extra fields can still be read. Field number 0 is never valid in the format, so
            // it means the stream is misaligned.
            ProtoBuf.Key key = ProtoBuf.ProtocolParser.ReadKey((byte)keyByte, stream);
            if(key.Field == 0)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

            ProtoBuf.ProtocolParser.SkipKey(stream, key);
            continue;
          case 10:
            Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.normal);
            continue;
          // Key 21 is field 2 with wire type 5, so exactly four little-endian bytes follow, which
          // is what BinaryReader.ReadSingle consumes.
          case 21:
            instance.dist = br.ReadSingle();
            continue;
        }
      }

      return instance;
    }

    public static SPlane DeserializeLengthDelimited(System.IO.Stream stream, SPlane instance)
    {
      System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
      // The prefix counts the bytes after itself, so it is turned into an absolute end position.
      // For example, a prefix of 5 that leaves Position at 101 gives an end of 106.
      long length = (long)ProtoBuf.ProtocolParser.ReadUInt32(stream);
      length += stream.Position;
      while(stream.Position < length)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new System.IO.EndOfStreamException();
        switch(keyByte)
        {
          default:
            ProtoBuf.Key key = ProtoBuf.ProtocolParser.ReadKey((byte)keyByte, stream);
            if(key.Field == 0)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

            ProtoBuf.ProtocolParser.SkipKey(stream, key);
            continue;
          case 10:
            Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.normal);
            continue;
          case 21:
            instance.dist = br.ReadSingle();
            continue;
        }
      }
      // The loop stops once Position reaches or passes the end, so any inequality here means the
      // last field ran past the declared length.
      if(stream.Position != length)
        throw new System.InvalidOperationException("Read past max limit");

      return instance;
    }

    public static SPlane DeserializeLength(System.IO.Stream stream, int length, SPlane instance)
    {
      System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
      long limit = stream.Position + length;
      while(stream.Position < limit)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new System.IO.EndOfStreamException();
        switch(keyByte)
        {
          default:
            ProtoBuf.Key key = ProtoBuf.ProtocolParser.ReadKey((byte)keyByte, stream);
            if(key.Field == 0)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

            ProtoBuf.ProtocolParser.SkipKey(stream, key);
            continue;
          case 10:
            Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.normal);
            continue;
          case 21:
            instance.dist = br.ReadSingle();
            continue;
        }
      }
      if(stream.Position != limit)
        throw new System.InvalidOperationException("Read past max limit");

      return instance;
    }
    
    public static void Serialize(System.IO.Stream stream, SPlane instance)
    {
      System.IO.BinaryWriter bw = new System.IO.BinaryWriter(stream);
      stream.WriteByte(10);
      // The normal is written to a scratch buffer first because its length prefix has to come
      // before its bytes. GetBuffer can return a larger backing array, so only length bytes are
      // copied.
      using (var msSpaceHold_normal = new System.IO.MemoryStream()) { Vector3Serializer.Serialize(msSpaceHold_normal, instance.normal);
      uint length = (uint)msSpaceHold_normal.Length;ProtoBuf.ProtocolParser.WriteUInt32(stream, length); stream.Write(msSpaceHold_normal.GetBuffer(), 0, (int)length);}
      stream.WriteByte(21);
      // Both fields are always written, even when normal holds its default or dist is 0.
      bw.Write((float)instance.dist);
    }

    public static byte[] SerializeToBytes(SPlane instance)
    {
      using (var ms = new System.IO.MemoryStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
  
}
