/*
 * Reads and writes an SMiscFileOperation as a protocol buffer message that declares no fields.
 * Each reader only walks the stream, decoding every key and skipping its payload, and never
 * changes the instance. Serialize writes nothing, so SerializeToBytes returns an empty array. The
 * allocating and byte-array overloads hand off to three stream readers that differ only in how the
 * end is found: end of stream, a varint length prefix, or a caller-given length.
 */
using System;
using SilentOrbit.ProtocolBuffers;
using System.IO;
namespace vim
{
  public static class SMiscFileOperationSerializer
  {
    public static SMiscFileOperation Deserialize(Stream stream)
    {
      SMiscFileOperation instance = new SMiscFileOperation ();
      Deserialize(stream, instance);
      return instance;
    }

    public static SMiscFileOperation DeserializeLengthDelimited(Stream stream)
    {
      SMiscFileOperation instance = new SMiscFileOperation ();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static SMiscFileOperation DeserializeLength(Stream stream, int length)
    {
      SMiscFileOperation instance = new SMiscFileOperation ();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static SMiscFileOperation Deserialize(byte[] buffer)
    {
      SMiscFileOperation instance = new SMiscFileOperation ();
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static SMiscFileOperation Deserialize(byte[] buffer, SMiscFileOperation instance)
    {
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Every incoming field is discarded, so data written with more fields is not kept on the
    /// instance.
    /// </summary>
    public static SMiscFileOperation Deserialize(Stream stream, SMiscFileOperation instance)
    {
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;

        switch (keyByte)
        {
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
              // Field number 0 is not valid in the protocol buffer encoding, so a key that decodes
              // to it means the stream is corrupt or misaligned.
              case 0: throw new IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static SMiscFileOperation DeserializeLengthDelimited(Stream stream, SMiscFileOperation instance)
    {
      // Reads the varint body length and turns it into an absolute end position. With a prefix of
      // 0 the loop stops at once and only the prefix byte is consumed.
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        // Overshooting means a skipped payload ran past the declared length.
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

    public static SMiscFileOperation DeserializeLength(Stream stream, int length, SMiscFileOperation instance)
    {
      // The caller-supplied length takes the place of the prefix, and a length of 0 reads nothing.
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

    /// <summary>
    /// The body is empty and no fields are written, so the serialized form is zero bytes and a
    /// length-delimited wrapper would carry a prefix of 0.
    /// </summary>
    public static void Serialize(Stream stream, SMiscFileOperation instance)
    {
    }

    public static byte[] SerializeToBytes(SMiscFileOperation instance)
    {
      using (var ms = new MemoryStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
}
