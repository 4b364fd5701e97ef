/*
 * Reads and writes an EntryStringString as a protocol buffer message with two UTF-8 string fields:
 * field 1 goes into key and field 2 into value. The allocating and byte-array overloads create an
 * instance or wrap the array in a MemoryStream, then hand off to the three stream readers. Those
 * readers share one field loop and differ only in where they stop: at end of stream, at a varint
 * length prefix, or at a caller-given length. Serialize writes only the non-null strings, and
 * SerializeToBytes collects that output into an array.
 */
using System;
using SilentOrbit.ProtocolBuffers;
using System.IO;
using System.Text;
namespace vim
{
  public static class EntryStringStringSerializer
  {
    public static EntryStringString Deserialize(Stream stream)
    {
      EntryStringString instance = new EntryStringString ();
      Deserialize(stream, instance);
      return instance;
    }

    public static EntryStringString DeserializeLengthDelimited(Stream stream)
    {
      EntryStringString instance = new EntryStringString ();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static EntryStringString DeserializeLength(Stream stream, int length)
    {
      EntryStringString instance = new EntryStringString ();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static EntryStringString Deserialize(byte[] buffer)
    {
      EntryStringString instance = new EntryStringString ();
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static EntryStringString Deserialize(byte[] buffer, EntryStringString instance)
    {
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Reads fields until ReadByte reports end of stream, so the message must fill the rest of the
    /// stream, and a repeated field overwrites the earlier value. Tag 10 is field 1 with wire type
    /// 2 (length-delimited), and tag 18 is field 2 with the same wire type.
    /// </summary>
    public static EntryStringString Deserialize(Stream stream, EntryStringString instance)
    {
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;

        switch (keyByte)
        {
          case 10:
            instance.key = ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.value = ProtocolParser.ReadString(stream);
            continue;
          default:
            // Any other first byte is decoded here and its payload skipped, not stored. That
            // includes a multi-byte key (field number 16 or more) and a known field sent with a
            // different wire type.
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

    public static EntryStringString DeserializeLengthDelimited(Stream stream, EntryStringString instance)
    {
      // The varint prefix gives the body length. Adding the position after the prefix gives the
      // absolute end, which requires a stream that reports Position.
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        // Landing exactly on the limit ends the message; landing past it means a field ran over
        // the declared length.
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        // Unlike the plain reader, hitting end of stream inside a declared length is an error.
        if (keyByte == -1)
          throw new EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            instance.key = ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.value = ProtocolParser.ReadString(stream);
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

    public static EntryStringString DeserializeLength(Stream stream, int length, EntryStringString instance)
    {
      // Same loop as the length-delimited reader, but the length comes from the caller instead of
      // a prefix in the stream.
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
          case 10:
            instance.key = ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.value = ProtocolParser.ReadString(stream);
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

    public static void Serialize(Stream stream, EntryStringString instance)
    {
      // A null string is left out entirely, while an empty string is still written as its tag plus
      // a zero length. For key "a" and value "b" the output is 0A 01 61 12 01 62, six bytes.
      if (instance.key != null)
      {
        //instance.key
        stream.WriteByte(10);
        ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.key));
      }
      if (instance.value != null)
      {
        //instance.value
        stream.WriteByte(18);
        ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.value));
      }
    }

    public static byte[] SerializeToBytes(EntryStringString instance)
    {
      using (var ms = new MemoryStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
}
