/*
 * Reads and writes an SProjectLocation as a protocol buffer message of four doubles: EastWest,
 * NorthSouth, Angle and Elevation as fields 1 to 4. Each value uses the fixed 64-bit wire type, so
 * it moves as eight raw bytes through a BinaryReader or BinaryWriter on the same stream. Tags are
 * handled with single-byte calls on the stream itself. The allocating and byte-array overloads
 * hand off to three stream readers that differ only in their end condition, and Serialize always
 * emits all four fields.
 */
using System;
using SilentOrbit.ProtocolBuffers;
using System.IO;
namespace vim
{
  public static class SProjectLocationSerializer
  {
    public static SProjectLocation Deserialize(Stream stream)
    {
      SProjectLocation instance = new SProjectLocation ();
      Deserialize(stream, instance);
      return instance;
    }

    public static SProjectLocation DeserializeLengthDelimited(Stream stream)
    {
      SProjectLocation instance = new SProjectLocation ();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static SProjectLocation DeserializeLength(Stream stream, int length)
    {
      SProjectLocation instance = new SProjectLocation ();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static SProjectLocation Deserialize(byte[] buffer)
    {
      SProjectLocation instance = new SProjectLocation ();
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static SProjectLocation Deserialize(byte[] buffer, SProjectLocation instance)
    {
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static SProjectLocation Deserialize(Stream stream, SProjectLocation instance)
    {
      // ReadDouble decodes the next eight bytes as a little-endian double, the layout protocol
      // buffers use for fixed 64-bit values. The reader is not disposed, which leaves the caller's
      // stream open.
      BinaryReader br = new BinaryReader(stream);
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;

        switch (keyByte)
        {
          // Tags 9, 17, 25 and 33 are fields 1 to 4 with wire type 1 (64-bit). Fields absent from
          // the stream keep whatever the instance already held.
          case 9:
            instance.EastWest = br.ReadDouble();
            continue;
          case 17:
            instance.NorthSouth = br.ReadDouble();
            continue;
          case 25:
            instance.Angle = br.ReadDouble();
            continue;
          case 33:
            instance.Elevation = br.ReadDouble();
            continue;
          default:
            // A field with an unexpected number or wire type lands here, and its payload is
            // skipped according to its wire type so the stream stays aligned.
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

    public static SProjectLocation DeserializeLengthDelimited(Stream stream, SProjectLocation instance)
    {
      BinaryReader br = new BinaryReader(stream);
      // The limit is the absolute end of the body. A full message is 36 bytes, so a one-byte
      // prefix of 36 read at position 0 gives a limit of 1 + 36 = 37.
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        if (stream.Position >= limit)
        {
          // Equal means every field ended on the boundary; a double that crosses it is only
          // detected here, after it has been read.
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
            instance.EastWest = br.ReadDouble();
            continue;
          case 17:
            instance.NorthSouth = br.ReadDouble();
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

    public static SProjectLocation DeserializeLength(Stream stream, int length, SProjectLocation instance)
    {
      BinaryReader br = new BinaryReader(stream);
      // Same end rule, with a caller-given length in place of a prefix.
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
            instance.EastWest = br.ReadDouble();
            continue;
          case 17:
            instance.NorthSouth = br.ReadDouble();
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

    public static void Serialize(Stream stream, SProjectLocation instance)
    {
      // Fields are written unconditionally, zeros included, so the output is always 4 × (1 tag
      // byte + 8 value bytes) = 36 bytes. The writer is not disposed, which leaves the stream
      // open.
      BinaryWriter bw = new BinaryWriter(stream);
      //instance.EastWest
      stream.WriteByte(9);
      bw.Write(instance.EastWest);

      //instance.NorthSouth
      stream.WriteByte(17);
      bw.Write(instance.NorthSouth);

      //instance.Angle
      stream.WriteByte(25);
      bw.Write(instance.Angle);

      //instance.Elevation
      stream.WriteByte(33);
      bw.Write(instance.Elevation);
    }

    public static byte[] SerializeToBytes(SProjectLocation instance)
    {
      using (var ms = new MemoryStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
}
