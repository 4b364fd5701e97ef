/*
 * Reads and writes an ObjectDescripData whose only handled field is a repeated nested message
 * (field 1). EntryStringStringSerializer decodes each one into the descriptions list. The stream
 * readers create the list when it is null and then append, so reading into an instance that
 * already has entries merges rather than replaces. Each entry carries its own varint length
 * prefix, and Serialize gets that size by first encoding each entry into a temporary MemoryStream.
 * Byte-array overloads and SerializeToBytes wrap the stream forms in a MemoryStream.
 */
using System;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
using System.IO;
namespace vim
{
  public static class ObjectDescripDataSerializer
  {
    public static ObjectDescripData Deserialize(Stream stream)
    {
      ObjectDescripData instance = new ObjectDescripData ();
      Deserialize(stream, instance);
      return instance;
    }

    public static ObjectDescripData DeserializeLengthDelimited(Stream stream)
    {
      ObjectDescripData instance = new ObjectDescripData ();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static ObjectDescripData DeserializeLength(Stream stream, int length)
    {
      ObjectDescripData instance = new ObjectDescripData ();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static ObjectDescripData Deserialize(byte[] buffer)
    {
      ObjectDescripData instance = new ObjectDescripData ();
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static ObjectDescripData Deserialize(byte[] buffer, ObjectDescripData instance)
    {
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static ObjectDescripData Deserialize(Stream stream, ObjectDescripData instance)
    {
      // Created here so the Add calls below never meet a null list; existing items are kept.
      if (instance.descriptions == null)
        instance.descriptions = new List<EntryStringString>();
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;

        switch (keyByte)
        {
          case 10:
            // Tag 10 is field 1 with wire type 2, and each occurrence adds one more entry in
            // stream order. The nested reader consumes its own length prefix and stops at its end.
            instance.descriptions.Add(EntryStringStringSerializer.DeserializeLengthDelimited(stream));
            continue;
          default:
            // Unknown fields, multi-byte keys and field 1 with any other wire type are skipped.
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

    public static ObjectDescripData DeserializeLengthDelimited(Stream stream, ObjectDescripData instance)
    {
      if (instance.descriptions == null)
        instance.descriptions = new List<EntryStringString>();
      // The outer length covers all nested entries, including their own tags and prefixes, so each
      // inner read must end inside it or the limit check throws.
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
          case 10:
            instance.descriptions.Add(EntryStringStringSerializer.DeserializeLengthDelimited(stream));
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

    public static ObjectDescripData DeserializeLength(Stream stream, int length, ObjectDescripData instance)
    {
      if (instance.descriptions == null)
        instance.descriptions = new List<EntryStringString>();
      // Same as the length-delimited reader, with the body length supplied by the caller.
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
            instance.descriptions.Add(EntryStringStringSerializer.DeserializeLengthDelimited(stream));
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

    public static void Serialize(Stream stream, ObjectDescripData instance)
    {
      if (instance.descriptions != null)
      {
        foreach (EntryStringString instanceItem in instance.descriptions)
        {
          // Each entry gets its own tag and prefix, and an empty or null list writes nothing. For
          // one entry with key "a" and value "b", the bytes are 0A 06 followed by the six entry
          // bytes, eight in all.
          stream.WriteByte(10);
          using (var ms = new MemoryStream())
          {
            EntryStringStringSerializer.Serialize(ms, instanceItem);
            uint Size35 = (uint)ms.Length;
            ProtocolParser.WriteUInt32(stream, Size35);
            // GetBuffer returns the MemoryStream's backing array, which can be longer than the
            // data written, so only Size35 bytes are copied.
            stream.Write(ms.GetBuffer(), 0, (int)Size35);
          }
        }
      }
    }

    public static byte[] SerializeToBytes(ObjectDescripData instance)
    {
      using (var ms = new MemoryStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
}
