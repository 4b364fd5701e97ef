/*
 * Holds a list of SPlane planes and a single integer selector, and converts them to and from
 * protocol buffer bytes. Field 1 (key 10) is repeated: each occurrence is a length-prefixed SPlane
 * message, decoded by SPlane.DeserializeLengthDelimited and appended to planes. Field 2 (key 16)
 * is a varint stored in singleSectionToUse. The three deserialize loops share the same field
 * switch and differ only in how they find the end of the message. Serialize writes every plane
 * first and then the selector.
 */
namespace vim
{
  using ProtoBuf = global::SilentOrbit.ProtocolBuffers;
  using System.Collections.Generic;
  
  public class SSections
  {
    public SSections() { }
  
    public List<SPlane> planes {get; set; }
    public int singleSectionToUse {get; set; }
  
    public static SSections Deserialize(System.IO.Stream stream)
    {
      var instance = new SSections();
      Deserialize(stream, instance);
      return instance;
    }

    public static SSections DeserializeLengthDelimited(System.IO.Stream stream)
    {
      var instance = new SSections();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static SSections DeserializeLength(System.IO.Stream stream, int length)
    {
      var instance = new SSections();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static SSections Deserialize(byte[] buffer)
    {
      var instance = new SSections();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static SSections Deserialize(byte []buffer, SSections instance)
    {
      using(var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// The planes list is created only when it is null and is never cleared. Deserializing into an
    /// instance that already has planes therefore appends the decoded ones after them. Input with
    /// no planes still leaves an empty list rather than null.
    /// </summary>
    public static SSections Deserialize(System.IO.Stream stream, SSections instance)
    {
      if(instance.planes == null)
        instance.planes = new List<SPlane>();
      while(true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
            break;
        switch(keyByte)
        {
          default:
            ProtoBuf.Key key = ProtoBuf.ProtocolParser.ReadKey((byte)keyByte, stream);
            if(key.Field == 0)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

            ProtoBuf.ProtocolParser.SkipKey(stream, key);
            continue;
          case 10:
            // Each plane carries its own length prefix, so SPlane reads exactly its own bytes and
            // leaves the stream at this message's next key.
            instance.planes.Add(SPlane.DeserializeLengthDelimited(stream));
            continue;
          case 16:
            // The varint is read as 64 bits and cast unchecked to int, which undoes the sign
            // extension done by Serialize. For example, -1 becomes the ulong 18446744073709551615,
            // is written as a ten-byte varint, and truncates back to -1 here.
            instance.singleSectionToUse = (int)ProtoBuf.ProtocolParser.ReadUInt64(stream);
            continue;
        }
      }

      return instance;
    }

    public static SSections DeserializeLengthDelimited(System.IO.Stream stream, SSections instance)
    {
      if(instance.planes == null)
        instance.planes = new List<SPlane>();
      // Turns the length prefix into an absolute end position so the loop can compare it with
      // Position directly.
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
            instance.planes.Add(SPlane.DeserializeLengthDelimited(stream));
            continue;
          case 16:
            instance.singleSectionToUse = (int)ProtoBuf.ProtocolParser.ReadUInt64(stream);
            continue;
        }
      }
      // Catches a nested plane or skipped field that ran past the declared end, which the loop
      // condition alone would only stop at without reporting.
      if(stream.Position != length)
        throw new System.InvalidOperationException("Read past max limit");

      return instance;
    }

    public static SSections DeserializeLength(System.IO.Stream stream, int length, SSections instance)
    {
      if(instance.planes == null)
        instance.planes = new List<SPlane>();
      // Works like the length-delimited form, except that the caller supplies the byte count
      // instead of a prefix read from the stream. For example, Position 40 and length 12 give a
      // limit of 52.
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
            instance.planes.Add(SPlane.DeserializeLengthDelimited(stream));
            continue;
          case 16:
            instance.singleSectionToUse = (int)ProtoBuf.ProtocolParser.ReadUInt64(stream);
            continue;
        }
      }
      if(stream.Position != limit)
        throw new System.InvalidOperationException("Read past max limit");

      return instance;
    }
    
    public static void Serialize(System.IO.Stream stream, SSections instance)
    {
      // A null list writes no plane entries, and it reads back as an empty list rather than null.
      if(instance.planes != null)
      {
        foreach(var planes in instance.planes)
        {
        stream.WriteByte(10);
        // Each plane is serialized into its own buffer to learn its size before the length prefix
        // is written. Only Length bytes of that buffer's backing array are copied out.
        using (var msSpaceHold_planes = new System.IO.MemoryStream()) { SPlane.Serialize(msSpaceHold_planes, planes);
        uint length = (uint)msSpaceHold_planes.Length;ProtoBuf.ProtocolParser.WriteUInt32(stream, length); stream.Write(msSpaceHold_planes.GetBuffer(), 0, (int)length);}
        }
      }
      stream.WriteByte(16);
      // The selector is always written, including 0. A negative value is sign-extended to 64 bits
      // and so takes ten varint bytes.
      ProtoBuf.ProtocolParser.WriteUInt64(stream, (ulong)instance.singleSectionToUse);
    }

    public static byte[] SerializeToBytes(SSections instance)
    {
      using (var ms = new System.IO.MemoryStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
  
}
