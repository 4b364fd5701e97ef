/*
 * Reads and writes SMiscFileOperation as a protocol buffer message with seven fields: an operation
 * code, two optional marker items, a remote flag, a file type and two repeated item lists. Every
 * entry point leads to one of three readers, which differ only in where they stop: at the end of
 * the stream, at a varint length prefix read first, or at a byte count the caller gives. Each
 * reader resets code and type, then matches single-byte tags in a loop and skips fields it does
 * not know. Serialize writes the same tags and buffers each nested item so it can write the item's
 * length first.
 */
#pragma warning disable CS1591, CS0612, CS3021

using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{

  public partial class SMiscFileOperation
  {
    public SMiscFileOperation() { }

    public SMiscFileOperation.Code code { get; set; }

    public SMiscFileItem in_marker { get; set; }

    public SMiscFileItem out_marker { get; set; }

    public bool remote { get; set; }

    public SMiscFileOperation.FileType type { get; set; }

    public List<SMiscFileItem> in_items { get; set; }

    public List<SMiscFileItem> out_items { get; set; }

    /// <summary>
    /// Reads fields until the stream ends, so the stream must hold this message and nothing after
    /// it.
    /// </summary>
    public static SMiscFileOperation Deserialize(Stream stream)
    {
      var instance = new SMiscFileOperation();
      Deserialize(stream, instance);
      return instance;
    }

    /// <summary>
    /// Expects a varint byte count in front of the message, in the same form Serialize writes
    /// before nested items.
    /// </summary>
    public static SMiscFileOperation DeserializeLengthDelimited(Stream stream)
    {
      var instance = new SMiscFileOperation();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static SMiscFileOperation DeserializeLength(Stream stream, int length)
    {
      var instance = new SMiscFileOperation();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static SMiscFileOperation Deserialize(byte[] buffer)
    {
      var instance = new SMiscFileOperation();
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Fills the given instance instead of a new one; the stream overload below shows which fields
    /// it keeps.
    /// </summary>
    public static SMiscFileOperation Deserialize(byte[] buffer, SMiscFileOperation instance)
    {
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Only code and type are reset. Remote and the markers keep earlier values unless the data
    /// holds them, and both lists are appended to, so reusing an instance without clearing them
    /// gathers items.
    /// </summary>
    public static SMiscFileOperation Deserialize(Stream stream, SMiscFileOperation instance)
    {
      instance.code = Code.Add;
      instance.type = FileType.Unknown;
      if (instance.in_items == null)
        instance.in_items = new List<SMiscFileItem>();
      if (instance.out_items == null)
        instance.out_items = new List<SMiscFileItem>();

      while (true)
      {
        // Each tag is (field number << 3) | wire type, so field numbers up to 15 fit in one byte
        // and are matched here directly; for example 40 is (5 << 3) | 0, field 5 as a varint.
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;

        switch (keyByte)
        {
          case 8:
            // The varint is truncated to int and cast, so a number with no named Code member is
            // stored as that bare number.
            instance.code = (Code)(int)ProtocolParser.ReadUInt64(stream);
            continue;
          // 18 is (2 << 3) | 2, field 2 as a length-prefixed nested message. A repeated marker is
          // merged into the existing object instead of replacing it.
          case 18:
            if (instance.in_marker == null)
              instance.in_marker = SMiscFileItem.DeserializeLengthDelimited(stream);
            else
              SMiscFileItem.DeserializeLengthDelimited(stream, instance.in_marker);
            continue;
          case 26:
            if (instance.out_marker == null)
              instance.out_marker = SMiscFileItem.DeserializeLengthDelimited(stream);
            else
              SMiscFileItem.DeserializeLengthDelimited(stream, instance.out_marker);
            continue;
          case 32:
            instance.remote = ProtocolParser.ReadBool(stream);
            continue;
          case 40:
            // Uses the same cast as code, so an unlisted number is kept as it is.
            instance.type = (FileType)(int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 50:
            instance.in_items.Add(SMiscFileItem.DeserializeLengthDelimited(stream));
            continue;
          case 58:
            instance.out_items.Add(SMiscFileItem.DeserializeLengthDelimited(stream));
            continue;
        }

        // Any other tag, including the multi-byte tags of fields above 15, is decoded in full here
        // and its value is skipped, so unknown fields are ignored; field 0 cannot occur in valid
        // data.
        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new IOException("Invalid field id: 0, something went wrong in the stream");
        ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static SMiscFileOperation DeserializeLengthDelimited(Stream stream, SMiscFileOperation instance)
    {
      instance.code = Code.Add;
      instance.type = FileType.Unknown;
      if (instance.in_items == null)
        instance.in_items = new List<SMiscFileItem>();
      if (instance.out_items == null)
        instance.out_items = new List<SMiscFileItem>();

      // The prefix counts the bytes that follow it, so adding Position gives the absolute end
      // offset, and the stream must support Position. For example, a prefix of 5 read when
      // Position is 10 gives a limit of 15.
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        // Stopping exactly on the limit is the normal end. Being past it means a nested read took
        // bytes that belong to whatever follows, and that is treated as corrupt data.
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          throw new System.InvalidOperationException("Read past max limit");
        }

        int keyByte = stream.ReadByte();
        // Running out before the limit means the data is truncated. In the unbounded reader, by
        // contrast, the end of the stream is how a message ends.
        if (keyByte == -1)
          throw new EndOfStreamException();

        switch (keyByte)
        {
          case 8:
            instance.code = (Code)(int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 18:
            if (instance.in_marker == null)
              instance.in_marker = SMiscFileItem.DeserializeLengthDelimited(stream);
            else
              SMiscFileItem.DeserializeLengthDelimited(stream, instance.in_marker);
            continue;
          case 26:
            if (instance.out_marker == null)
              instance.out_marker = SMiscFileItem.DeserializeLengthDelimited(stream);
            else
              SMiscFileItem.DeserializeLengthDelimited(stream, instance.out_marker);
            continue;
          case 32:
            instance.remote = ProtocolParser.ReadBool(stream);
            continue;
          case 40:
            instance.type = (FileType)(int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 50:
            instance.in_items.Add(SMiscFileItem.DeserializeLengthDelimited(stream));
            continue;
          case 58:
            instance.out_items.Add(SMiscFileItem.DeserializeLengthDelimited(stream));
            continue;
        }

        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new IOException("Invalid field id: 0, something went wrong in the stream");
        ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static SMiscFileOperation DeserializeLength(Stream stream, int length, SMiscFileOperation instance)
    {
      instance.code = Code.Add;
      instance.type = FileType.Unknown;
      if (instance.in_items == null)
        instance.in_items = new List<SMiscFileItem>();
      if (instance.out_items == null)
        instance.out_items = new List<SMiscFileItem>();

      // Works like the length-delimited reader, but the byte count comes from the caller instead
      // of a prefix in the stream.
      long limit = stream.Position + length;
      while (true)
      {
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          throw new System.InvalidOperationException("Read past max limit");
        }

        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new EndOfStreamException();

        switch (keyByte)
        {
          case 8:
            instance.code = (Code)(int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 18:
            if (instance.in_marker == null)
              instance.in_marker = SMiscFileItem.DeserializeLengthDelimited(stream);
            else
              SMiscFileItem.DeserializeLengthDelimited(stream, instance.in_marker);
            continue;
          case 26:
            if (instance.out_marker == null)
              instance.out_marker = SMiscFileItem.DeserializeLengthDelimited(stream);
            else
              SMiscFileItem.DeserializeLengthDelimited(stream, instance.out_marker);
            continue;
          case 32:
            instance.remote = ProtocolParser.ReadBool(stream);
            continue;
          case 40:
            instance.type = (FileType)(int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 50:
            instance.in_items.Add(SMiscFileItem.DeserializeLengthDelimited(stream));
            continue;
          case 58:
            instance.out_items.Add(SMiscFileItem.DeserializeLengthDelimited(stream));
            continue;
        }

        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new IOException("Invalid field id: 0, something went wrong in the stream");
        ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static void Serialize(Stream stream, SMiscFileOperation instance)
    {
      // Code, remote and type are written even at their default values, so every message carries
      // at least these three fields.
      stream.WriteByte(8);
      ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.code);

      if (instance.in_marker != null)
      {
        stream.WriteByte(18);
        // The nested item is written to a scratch buffer first because its byte length has to come
        // before it.
        using (var ms = new MemoryStream())
        {
          SMiscFileItem.Serialize(ms, instance.in_marker);
          uint length = (uint)ms.Length;
          ProtocolParser.WriteUInt32(stream, length);
          // GetBuffer returns the backing array, which can be longer than the data, so only length
          // bytes are copied.
          stream.Write(ms.GetBuffer(), 0, (int)length);
        }
      }

      if (instance.out_marker != null)
      {
        stream.WriteByte(26);
        using (var ms = new MemoryStream())
        {
          SMiscFileItem.Serialize(ms, instance.out_marker);
          uint length = (uint)ms.Length;
          ProtocolParser.WriteUInt32(stream, length);
          stream.Write(ms.GetBuffer(), 0, (int)length);
        }
      }

      stream.WriteByte(32);
      ProtocolParser.WriteBool(stream, instance.remote);

      stream.WriteByte(40);
      ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.type);

      // Each list element gets its own tag and length prefix. A null or empty list writes nothing
      // and reads back as an empty list.
      if (instance.in_items != null)
      {
        foreach (SMiscFileItem item in instance.in_items)
        {
          stream.WriteByte(50);
          using (var ms = new MemoryStream())
          {
            SMiscFileItem.Serialize(ms, item);
            uint length = (uint)ms.Length;
            ProtocolParser.WriteUInt32(stream, length);
            stream.Write(ms.GetBuffer(), 0, (int)length);
          }
        }
      }

      if (instance.out_items != null)
      {
        foreach (SMiscFileItem item in instance.out_items)
        {
          stream.WriteByte(58);
          using (var ms = new MemoryStream())
          {
            SMiscFileItem.Serialize(ms, item);
            uint length = (uint)ms.Length;
            ProtocolParser.WriteUInt32(stream, length);
            stream.Write(ms.GetBuffer(), 0, (int)length);
          }
        }
      }
    }

    /// <summary>
    /// Returns a new array that holds exactly the serialized bytes.
    /// </summary>
    public static byte[] SerializeToBytes(SMiscFileOperation instance)
    {
      using (var ms = new MemoryStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  
    /// <summary>
    /// The numbers are what goes on the wire. The lowercase members are aliases with the same
    /// values, so converting a value to text may give either spelling.
    /// </summary>
    public enum Code
    {
      Add = 0,
      Delete = 1,
      GetChanges = 2,
      GetInfo = 3,
      Change = 4,
      SetHomeViewpoint = 5,
      AddBatch = 6,
      DeleteBatch = 7,
      HideBatch = 8,
      ChangeBatch = 9,
      Deleting = 10,
      ForceDeletingMarker = 11,
      // names the cloud library (amazon) uses
      add = Add,
      delete = Delete,
      list = GetChanges,
      load = GetInfo,
      change = Change,
      setHomeViewpoint = SetHomeViewpoint,
      addBatch = AddBatch,
      deleteBatch = DeleteBatch,
      deleteAll = HideBatch, // sheets go with the whole sheet table
      changeBatch = ChangeBatch
    }
  
    /// <summary>
    /// Reads back as Unknown when field 5 is absent, because the readers reset type before parsing.
    /// </summary>
    public enum FileType
    {
      Unknown = 0,
      VimTable = 1,
      Screenshot = 2,
      Marker = 3,
      Track = 4,
      Sound = 5,
      Sheets = 6,
      Views = 7
    }
  
  }
  
}

#pragma warning restore CS1591, CS0612, CS3021
