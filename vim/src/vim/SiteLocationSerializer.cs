/*
 * Reads and writes a SiteLocation as a protocol buffer message of four doubles: Latitude,
 * Longitude, Angle and Elevation as fields 1 to 4, each in the fixed 64-bit wire type. Tags go
 * through single-byte stream calls and values through a BinaryReader or BinaryWriter on the same
 * stream, so both share one position. Allocating and byte-array overloads feed three stream
 * readers that end at end of stream, at a varint length prefix, or at a caller-given length.
 * Serialize always writes all four fields, so SerializeToBytes returns 36 bytes.
 */
using System;
using SilentOrbit.ProtocolBuffers;
using System.IO;
namespace vim
{
  public static class SiteLocationSerializer
  {
    public static SiteLocation Deserialize(Stream stream)
    {
      SiteLocation instance = new SiteLocation ();
      Deserialize(stream, instance);
      return instance;
    }

    public static SiteLocation DeserializeLengthDelimited(Stream stream)
    {
      SiteLocation instance = new SiteLocation ();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static SiteLocation DeserializeLength(Stream stream, int length)
    {
      SiteLocation instance = new SiteLocation ();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static SiteLocation Deserialize(byte[] buffer)
    {
      SiteLocation instance = new SiteLocation ();
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static SiteLocation Deserialize(byte[] buffer, SiteLocation instance)
    {
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static SiteLocation Deserialize(Stream stream, SiteLocation instance)
    {
      // ReadDouble decodes eight little-endian bytes, the layout protocol buffers use for doubles.
      // Not disposing the reader leaves the caller's stream open.
      BinaryReader br = new BinaryReader(stream);
      while (true)
      {
        // End of stream between fields ends the message, while end of stream inside a double makes
        // ReadDouble throw.
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;

        switch (keyByte)
        {
          // Each tag is (field << 3) | 1; for example, 25 = (3 << 3) | 1 is Angle. A repeated
          // field keeps its last value.
          case 9:
            instance.Latitude = br.ReadDouble();
            continue;
          case 17:
            instance.Longitude = br.ReadDouble();
            continue;
          case 25:
            instance.Angle = br.ReadDouble();
            continue;
          case 33:
            instance.Elevation = br.ReadDouble();
            continue;
          default:
            // Other tags, such as a field 5 or a known field with a different wire type, are
            // decoded and skipped.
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

    public static SiteLocation DeserializeLengthDelimited(Stream stream, SiteLocation instance)
    {
      BinaryReader br = new BinaryReader(stream);
      // With a one-byte prefix of 36 read at position 10, the limit is 11 + 36 = 47, exactly the
      // end of one full message.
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
          case 9:
            instance.Latitude = br.ReadDouble();
            continue;
          case 17:
            instance.Longitude = br.ReadDouble();
            continue;
          case 25:
            instance.Angle = br.ReadDouble();
            continue;
          case 33:
            instance.Elevation = br.ReadDouble();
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

    public static SiteLocation DeserializeLength(Stream stream, int length, SiteLocation instance)
    {
      BinaryReader br = new BinaryReader(stream);
      // The limit is counted from the current position, so the caller must already have consumed
      // any tag and length for this message.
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
          case 9:
            instance.Latitude = br.ReadDouble();
            continue;
          case 17:
            instance.Longitude = br.ReadDouble();
            continue;
          case 25:
            instance.Angle = br.ReadDouble();
            continue;
          case 33:
            instance.Elevation = br.ReadDouble();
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

    public static void Serialize(Stream stream, SiteLocation instance)
    {
      // Zero values are still written, so a default instance serializes to the same 36 bytes as
      // any other.
      BinaryWriter bw = new BinaryWriter(stream);
      //instance.Latitude
      stream.WriteByte(9);
      bw.Write(instance.Latitude);

      //instance.Longitude
      stream.WriteByte(17);
      bw.Write(instance.Longitude);

      //instance.Angle
      stream.WriteByte(25);
      bw.Write(instance.Angle);

      //instance.Elevation
      stream.WriteByte(33);
      bw.Write(instance.Elevation);
    }

    public static byte[] SerializeToBytes(SiteLocation instance)
    {
      using (var ms = new MemoryStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
}
