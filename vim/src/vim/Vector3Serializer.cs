/*
 * Reads and writes a Vector3 as a protocol buffer message of three floats, x, y and z as fields 1
 * to 3, in the fixed 32-bit wire type. Every reader takes the instance by ref, so field
 * assignments land in the caller's variable, and the allocating overloads return that same value.
 * Byte-array overloads and SerializeToBytes wrap the stream forms in a MemoryStream. The three
 * stream readers share one field loop and differ only in how the end of the message is found.
 */
using System;
using SilentOrbit.ProtocolBuffers;
using System.IO;
namespace vim
{
  public static class Vector3Serializer
  {
    public static Vector3 Deserialize(Stream stream)
    {
      Vector3 instance = new Vector3 ();
      Deserialize(stream, ref instance);
      return instance;
    }

    public static Vector3 DeserializeLengthDelimited(Stream stream)
    {
      Vector3 instance = new Vector3 ();
      DeserializeLengthDelimited(stream, ref instance);
      return instance;
    }

    public static Vector3 DeserializeLength(Stream stream, int length)
    {
      Vector3 instance = new Vector3 ();
      DeserializeLength(stream, length, ref instance);
      return instance;
    }

    public static Vector3 Deserialize(byte[] buffer)
    {
      Vector3 instance = new Vector3 ();
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, ref instance);
      return instance;
    }

    /// <summary>
    /// The ref parameter is both updated and returned, so callers can use either.
    /// </summary>
    public static Vector3 Deserialize(byte[] buffer, ref Vector3 instance)
    {
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, ref instance);
      return instance;
    }

    public static Vector3 Deserialize(Stream stream, ref Vector3 instance)
    {
      // ReadSingle takes four little-endian bytes, matching the protocol buffer 32-bit float
      // layout.
      BinaryReader br = new BinaryReader(stream);
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;

        switch (keyByte)
        {
          // Tags 13, 21 and 29 are fields 1 to 3 with wire type 5 (32-bit); for example, 21 = (2
          // << 3) | 5. Fields absent from the stream keep their previous value.
          case 13:
            instance.x = br.ReadSingle();
            continue;
          case 21:
            instance.y = br.ReadSingle();
            continue;
          case 29:
            instance.z = br.ReadSingle();
            continue;
          default:
            // Other tags are skipped, so an x written with the 64-bit wire type (tag 9) is ignored
            // rather than misread.
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
              case 0: throw new IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static Vector3 DeserializeLengthDelimited(Stream stream, ref Vector3 instance)
    {
      BinaryReader br = new BinaryReader(stream);
      // For a body written by Serialize the prefix is 15, so read as one byte at position 0 it
      // gives a limit of 1 + 15 = 16.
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
        if (keyByte == -1)
          throw new EndOfStreamException();
        switch (keyByte)
        {
          case 13:
            instance.x = br.ReadSingle();
            continue;
          case 21:
            instance.y = br.ReadSingle();
            continue;
          case 29:
            instance.z = br.ReadSingle();
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
              case 0: throw new IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static Vector3 DeserializeLength(Stream stream, int length, ref Vector3 instance)
    {
      BinaryReader br = new BinaryReader(stream);
      // The caller-given length is measured from the current position, which must sit just after
      // any tag and prefix.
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
          case 13:
            instance.x = br.ReadSingle();
            continue;
          case 21:
            instance.y = br.ReadSingle();
            continue;
          case 29:
            instance.z = br.ReadSingle();
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
              case 0: throw new IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static void Serialize(Stream stream, Vector3 instance)
    {
      // Always writes three pairs of a tag byte and a four-byte value, 3 × (1 + 4) = 15 bytes,
      // even for a zero vector.
      BinaryWriter bw = new BinaryWriter(stream);
      //instance.x
      stream.WriteByte(13);
      bw.Write(instance.x);

      //instance.y
      stream.WriteByte(21);
      bw.Write(instance.y);

      //instance.z
      stream.WriteByte(29);
      bw.Write(instance.z);
    }

    public static byte[] SerializeToBytes(Vector3 instance)
    {
      using (var ms = new MemoryStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
}
