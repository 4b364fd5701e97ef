/*
 * Reads and writes four message types in the protocol buffers wire format, using SilentOrbit's
 * ProtocolParser for varints, strings, keys and skipping of unknown fields. Each type has three
 * stream readers that differ only in where a message ends: at end of stream, at a varint length
 * prefix, or at a length the caller passes. The other read overloads create an instance or wrap a
 * byte array and delegate to those readers. Writers emit fields in field-number order and buffer
 * each nested message to learn its length before writing it. LinkLocation holds one VimedTreeNode,
 * whose children are VimedTreeNodes, so reading and writing a tree recurse once per level.
 */
#pragma warning disable 0169, 0612

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
  /// <summary>
  /// Message with a string in field 1 (url), a fixed 64-bit value in field 2 (hash) and a varint in
  /// field 3 (size). Each key byte in the readers is field number shifted left by three, OR'd with
  /// the wire type.
  /// </summary>
  public class SrcLocation
  {
    
    public string url { get; set; }
    
    /// <summary>
    /// Carried as eight raw little-endian bytes on both sides (BinaryReader.ReadUInt64 and
    /// BinaryWriter.Write), not as a varint, so every value costs exactly 8 bytes.
    /// </summary>
    public ulong hash { get; set; }
    
    /// <summary>
    /// Signed, but stored as an unsigned varint: -1 becomes 0xFFFFFFFFFFFFFFFF, a 10-byte varint,
    /// and the cast back to long on reading restores -1.
    /// </summary>
    public long size { get; set; }
    
    /// <summary>
    /// Reads until the stream reports end, so the stream must contain this message and nothing
    /// after it.
    /// </summary>
    public static vim.SrcLocation Deserialize(System.IO.Stream stream)
    {
      var instance = new vim.SrcLocation();
      Deserialize(stream, instance);
      return instance;
    }
    
    /// <summary>
    /// Expects a varint byte count in front of the message and stops after exactly that many bytes.
    /// </summary>
    public static vim.SrcLocation DeserializeLengthDelimited(System.IO.Stream stream)
    {
      var instance = new vim.SrcLocation();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }
    
    /// <summary>
    /// The caller supplies the byte count; no prefix is read from the stream.
    /// </summary>
    public static vim.SrcLocation DeserializeLength(System.IO.Stream stream, int length)
    {
      var instance = new vim.SrcLocation();
      DeserializeLength(stream, length, instance);
      return instance;
    }
    
    /// <summary>
    /// The whole array is treated as one message with no length prefix.
    /// </summary>
    public static vim.SrcLocation Deserialize(byte[] buffer)
    {
      var instance = new vim.SrcLocation();
      using(var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Decodes into the caller's instance, so fields absent from the buffer keep whatever that
    /// instance held, apart from the two numbers reset by the stream reader.
    /// </summary>
    public static vim.SrcLocation Deserialize(byte[] buffer, vim.SrcLocation instance)
    {
      using(var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
    
    /// <summary>
    /// Loops over key bytes until the stream runs out; a message with no bytes leaves url untouched
    /// and hash and size at zero.
    /// </summary>
    public static vim.SrcLocation Deserialize(Stream stream, vim.SrcLocation instance)
    {
      var reader = new BinaryReader(stream);
      // Numeric fields are reset so one missing from the input reads as 0 rather than a value left
      // in a reused instance; url is not reset and keeps its old value when field 1 is absent.
      instance.hash = default(ulong);
      instance.size = default(long);
      while (true)
      {
        // End of stream is the only normal exit for this overload, so a short read can't be told
        // apart from the end of the message here.
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        switch (keyByte)
        {
          // 10 = field 1 with wire type 2 (length-delimited): a varint byte count followed by
          // UTF-8 text.
          case 10:
            instance.url = ProtocolParser.ReadString(stream);
            continue;
          // 17 = field 2 with wire type 1 (fixed 64-bit), read as eight bytes through the
          // BinaryReader.
          case 17:
            instance.hash = reader.ReadUInt64();
            continue;
          // 24 = field 3 with wire type 0 (varint).
          case 24:
            instance.size = (long)ProtocolParser.ReadUInt64(stream);
            continue;
          // Any other byte is either an unknown field or the first byte of a multi-byte key, so
          // ReadKey decodes the full key from this byte onward. Field number 0 can't occur in a
          // well-formed message and is rejected; anything else is skipped by wire type, which lets
          // data carrying extra fields still decode.
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
              case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }
    
    public static vim.SrcLocation DeserializeLengthDelimited(Stream stream, vim.SrcLocation instance)
    {
      var reader = new BinaryReader(stream);
      instance.hash = default(ulong);
      instance.size = default(long);
      // The prefix is a varint count of the bytes that follow it, so the end position is that
      // count plus the position after the prefix: a prefix of 12 ending at position 6 gives limit
      // 18. This needs a stream that reports Position.
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        // The message must end exactly on the limit; landing past it means a field ran over the
        // declared length, which is an error rather than a normal stop.
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        // Running out of input before the limit means the message was cut short, unlike the
        // unbounded reader, where end of stream ends the message.
        if (keyByte == -1)
          throw new System.IO.EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            instance.url = ProtocolParser.ReadString(stream);
            continue;
          case 17:
            instance.hash = reader.ReadUInt64();
            continue;
          case 24:
            instance.size = (long)ProtocolParser.ReadUInt64(stream);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
              case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }
    
    public static vim.SrcLocation DeserializeLength(Stream stream, int length, vim.SrcLocation instance)
    {
      var reader = new BinaryReader(stream);
      instance.hash = default(ulong);
      instance.size = default(long);
      // Same bounds as the prefixed reader, but the count comes from the caller, so reading starts
      // at the current position with no prefix consumed.
      long limit = stream.Position + length;
      while (true)
      {
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new System.IO.EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            instance.url = ProtocolParser.ReadString(stream);
            continue;
          case 17:
            instance.hash = reader.ReadUInt64();
            continue;
          case 24:
            instance.size = (long)ProtocolParser.ReadUInt64(stream);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
              case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }
    
    
    /// <summary>
    /// url is written only when non-null, while hash and size are always written, even when zero,
    /// so a default instance still produces 17 followed by eight zero bytes and then 24 followed by
    /// a zero byte.
    /// </summary>
    public static void Serialize(Stream stream, vim.SrcLocation instance)
    {
      var writer = new BinaryWriter(stream);
      if (instance.url != null)
      {
        stream.WriteByte(10);
        ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.url));
      }
      // The BinaryWriter writes the eight bytes in little-endian order, the layout the readers
      // expect under key 17.
      stream.WriteByte(17);
      writer.Write(instance.hash);
      stream.WriteByte(24);
      // Negative sizes go through the unsigned cast and take the full 10 varint bytes.
      ProtocolParser.WriteUInt64(stream, (ulong)instance.size);
    }
    
    /// <summary>
    /// ToArray copies only the written bytes, so the result has exactly the serialized length.
    /// </summary>
    public static byte[] SerializeToBytes(vim.SrcLocation instance)
    {
      using (var ms = new MemoryStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
  
  /// <summary>
  /// Message with two repeated string fields, items (field 1) and tags (field 2), and one nested
  /// message, desc (field 3), which the ObjectDescripDataSerializer reads and writes.
  /// </summary>
  public class PathLocation
  {
    
    public List<string> items { get; set; }

    
    public List<string> tags { get; set; }

    
    public ObjectDescripData desc { get; set; }
    
    public static vim.PathLocation Deserialize(System.IO.Stream stream)
    {
      var instance = new vim.PathLocation();
      Deserialize(stream, instance);
      return instance;
    }
    
    public static vim.PathLocation DeserializeLengthDelimited(System.IO.Stream stream)
    {
      var instance = new vim.PathLocation();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }
    
    public static vim.PathLocation DeserializeLength(System.IO.Stream stream, int length)
    {
      var instance = new vim.PathLocation();
      DeserializeLength(stream, length, instance);
      return instance;
    }
    
    public static vim.PathLocation Deserialize(byte[] buffer)
    {
      var instance = new vim.PathLocation();
      using(var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static vim.PathLocation Deserialize(byte[] buffer, vim.PathLocation instance)
    {
      using(var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
    
    /// <summary>
    /// The lists are created only when null, so decoding into a reused instance appends to what it
    /// already held instead of replacing it.
    /// </summary>
    public static vim.PathLocation Deserialize(Stream stream, vim.PathLocation instance)
    {
      if(instance.items == null)
        instance.items = new List<string>();
      if(instance.tags == null)
        instance.tags = new List<string>();
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        switch (keyByte)
        {
          // Each occurrence of key 10 adds one string, so the list keeps the order the strings
          // appear in the input, duplicates included.
          case 10:
            instance.items.Add(ProtocolParser.ReadString(stream));
            continue;
          case 18:
            instance.tags.Add(ProtocolParser.ReadString(stream));
            continue;
          // 26 = field 3, length-delimited; the nested reader consumes its own length prefix. An
          // existing desc is merged into rather than replaced, so a second field 3 in the input
          // updates the first.
          case 26:
            if(instance.desc == null)
              instance.desc = ObjectDescripDataSerializer.DeserializeLengthDelimited(stream);
            else
              ObjectDescripDataSerializer.DeserializeLengthDelimited(stream, instance.desc);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
              case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }
    
    public static vim.PathLocation DeserializeLengthDelimited(Stream stream, vim.PathLocation instance)
    {
      if(instance.items == null)
        instance.items = new List<string>();
      if(instance.tags == null)
        instance.tags = new List<string>();
      // limit is the prefix value plus the position just after the prefix, as in the other
      // prefixed readers.
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new System.IO.EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            instance.items.Add(ProtocolParser.ReadString(stream));
            continue;
          case 18:
            instance.tags.Add(ProtocolParser.ReadString(stream));
            continue;
          case 26:
            if(instance.desc == null)
              instance.desc = ObjectDescripDataSerializer.DeserializeLengthDelimited(stream);
            else
              ObjectDescripDataSerializer.DeserializeLengthDelimited(stream, instance.desc);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
              case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }
    
    public static vim.PathLocation DeserializeLength(Stream stream, int length, vim.PathLocation instance)
    {
      if(instance.items == null)
        instance.items = new List<string>();
      if(instance.tags == null)
        instance.tags = new List<string>();
      // The caller's length sets the end; no prefix is read.
      long limit = stream.Position + length;
      while (true)
      {
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new System.IO.EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            instance.items.Add(ProtocolParser.ReadString(stream));
            continue;
          case 18:
            instance.tags.Add(ProtocolParser.ReadString(stream));
            continue;
          case 26:
            if(instance.desc == null)
              instance.desc = ObjectDescripDataSerializer.DeserializeLengthDelimited(stream);
            else
              ObjectDescripDataSerializer.DeserializeLengthDelimited(stream, instance.desc);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
              case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }
    
    
    /// <summary>
    /// Every list element is written as its own key and string, so an empty or null list writes
    /// nothing and reads back as an empty list. Elements must be non-null, since
    /// Encoding.UTF8.GetBytes throws on a null string.
    /// </summary>
    public static void Serialize(Stream stream, vim.PathLocation instance)
    {
      if(instance.items != null)
      {
        foreach(var element in instance.items)
        {
          stream.WriteByte(10);
          ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(element));
        }
      }
      if(instance.tags != null)
      {
        foreach(var element in instance.tags)
        {
          stream.WriteByte(18);
          ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(element));
        }
      }
      if(instance.desc != null)
      {
        // The nested message is first written to a scratch stream because its byte count has to be
        // written before its bytes. GetBuffer can return an array longer than the data, so only
        // preSize bytes are copied out.
        stream.WriteByte(26);
        using (var ms = new MemoryStream())
        {
          ObjectDescripDataSerializer.Serialize(ms, instance.desc);
          uint preSize = (uint)ms.Length;
          ProtocolParser.WriteUInt32(stream, preSize);
          stream.Write(ms.GetBuffer(), 0, (int)preSize);
        }
      }
    }
    
    public static byte[] SerializeToBytes(vim.PathLocation instance)
    {
      using (var ms = new MemoryStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }

  /// <summary>
  /// Tree node message using fields 1 to 6, 8 and 9. Field 7 has no case of its own, so a field 7
  /// in the input goes to the default branch and is skipped. childs holds nested nodes of the same
  /// type.
  /// </summary>
  public class VimedTreeNode
  {
    
    /// <summary>
    /// Written as a varint of the sign-extended value: -1 becomes a 10-byte varint, and the cast to
    /// int on reading keeps the low 32 bits, giving -1 again.
    /// </summary>
    public int index { get; set; }

    
    public Transform_d transform { get; set; }

    
    public List<VimedTreeNode> childs { get; set; }

    
    public string vimed_id { get; set; }

    
    public string source_id { get; set; }

    
    public string source_name { get; set; }

    
    public BoundingBoxXYZ aabb { get; set; }

    
    public string ref_scene_id { get; set; }
    
    public static vim.VimedTreeNode Deserialize(System.IO.Stream stream)
    {
      var instance = new vim.VimedTreeNode();
      Deserialize(stream, instance);
      return instance;
    }
    
    public static vim.VimedTreeNode DeserializeLengthDelimited(System.IO.Stream stream)
    {
      var instance = new vim.VimedTreeNode();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }
    
    public static vim.VimedTreeNode DeserializeLength(System.IO.Stream stream, int length)
    {
      var instance = new vim.VimedTreeNode();
      DeserializeLength(stream, length, instance);
      return instance;
    }
    
    public static vim.VimedTreeNode Deserialize(byte[] buffer)
    {
      var instance = new vim.VimedTreeNode();
      using(var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static vim.VimedTreeNode Deserialize(byte[] buffer, vim.VimedTreeNode instance)
    {
      using(var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
    
    /// <summary>
    /// Builds childs if null; like the other list readers, a reused instance keeps its existing
    /// children and new ones are appended.
    /// </summary>
    public static vim.VimedTreeNode Deserialize(Stream stream, vim.VimedTreeNode instance)
    {
      if(instance.childs == null)
        instance.childs = new List<VimedTreeNode>();
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        switch (keyByte)
        {
          // 8 = field 1, varint. Values wider than 32 bits are truncated by the int cast.
          case 8:
            instance.index = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 18:
            if(instance.transform == null)
              instance.transform = Transform_d.DeserializeLengthDelimited(stream);
            else
              Transform_d.DeserializeLengthDelimited(stream, instance.transform);
            continue;
          // Each child is decoded into a fresh node and appended, never merged, so recursion goes
          // one call deeper for each tree level.
          case 26:
            instance.childs.Add(VimedTreeNode.DeserializeLengthDelimited(stream));
            continue;
          case 34:
            instance.vimed_id = ProtocolParser.ReadString(stream);
            continue;
          case 42:
            instance.source_id = ProtocolParser.ReadString(stream);
            continue;
          case 50:
            instance.source_name = ProtocolParser.ReadString(stream);
            continue;
          // 66 = field 8, length-delimited; an existing aabb is updated in place.
          case 66:
            if(instance.aabb == null)
              instance.aabb = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
            else
              BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.aabb);
            continue;
          // 74 = field 9, length-delimited UTF-8 text.
          case 74:
            instance.ref_scene_id = ProtocolParser.ReadString(stream);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
              case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }
    
    public static vim.VimedTreeNode DeserializeLengthDelimited(Stream stream, vim.VimedTreeNode instance)
    {
      if(instance.childs == null)
        instance.childs = new List<VimedTreeNode>();
      // End of this node's bytes. A child's own prefix and limit are nested inside this range, so
      // a child that overruns is caught by the child's own limit check.
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new System.IO.EndOfStreamException();
        switch (keyByte)
        {
          case 8:
            instance.index = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 18:
            if(instance.transform == null)
              instance.transform = Transform_d.DeserializeLengthDelimited(stream);
            else
              Transform_d.DeserializeLengthDelimited(stream, instance.transform);
            continue;
          case 26:
            instance.childs.Add(VimedTreeNode.DeserializeLengthDelimited(stream));
            continue;
          case 34:
            instance.vimed_id = ProtocolParser.ReadString(stream);
            continue;
          case 42:
            instance.source_id = ProtocolParser.ReadString(stream);
            continue;
          case 50:
            instance.source_name = ProtocolParser.ReadString(stream);
            continue;
          case 66:
            if(instance.aabb == null)
              instance.aabb = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
            else
              BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.aabb);
            continue;
          case 74:
            instance.ref_scene_id = ProtocolParser.ReadString(stream);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
              case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }
    
    public static vim.VimedTreeNode DeserializeLength(Stream stream, int length, vim.VimedTreeNode instance)
    {
      if(instance.childs == null)
        instance.childs = new List<VimedTreeNode>();
      // The caller's length bounds the node; children are still read with their own prefixes.
      long limit = stream.Position + length;
      while (true)
      {
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new System.IO.EndOfStreamException();
        switch (keyByte)
        {
          case 8:
            instance.index = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 18:
            if(instance.transform == null)
              instance.transform = Transform_d.DeserializeLengthDelimited(stream);
            else
              Transform_d.DeserializeLengthDelimited(stream, instance.transform);
            continue;
          case 26:
            instance.childs.Add(VimedTreeNode.DeserializeLengthDelimited(stream));
            continue;
          case 34:
            instance.vimed_id = ProtocolParser.ReadString(stream);
            continue;
          case 42:
            instance.source_id = ProtocolParser.ReadString(stream);
            continue;
          case 50:
            instance.source_name = ProtocolParser.ReadString(stream);
            continue;
          case 66:
            if(instance.aabb == null)
              instance.aabb = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
            else
              BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.aabb);
            continue;
          case 74:
            instance.ref_scene_id = ProtocolParser.ReadString(stream);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
              case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }
    
    
    /// <summary>
    /// index is always written, even when 0, while every other field is written only when non-null;
    /// fields go out in ascending number order.
    /// </summary>
    public static void Serialize(Stream stream, vim.VimedTreeNode instance)
    {
      stream.WriteByte(8);
      ProtocolParser.WriteUInt64(stream, (ulong)instance.index);
      if (instance.transform != null)
      {
        stream.WriteByte(18);
        using (var ms = new MemoryStream())
        {
          Transform_d.Serialize(ms, instance.transform);
          uint preSize = (uint)ms.Length;
          ProtocolParser.WriteUInt32(stream, preSize);
          stream.Write(ms.GetBuffer(), 0, (int)preSize);
        }
      }
      // Each child is serialized in full into its own buffer before its length can be written. A
      // node's bytes are therefore copied once for each ancestor level above it, so deep trees
      // cost more.
      if(instance.childs != null)
      {
        foreach(var element in instance.childs)
        {
          stream.WriteByte(26);
          using (var ms = new MemoryStream())
          {
            VimedTreeNode.Serialize(ms, element);
            uint preSize = (uint)ms.Length;
            ProtocolParser.WriteUInt32(stream, preSize);
            stream.Write(ms.GetBuffer(), 0, (int)preSize);
          }
        }
      }
      if(instance.vimed_id != null)
      {
        stream.WriteByte(34);
        ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.vimed_id));
      }
      if(instance.source_id != null)
      {
        stream.WriteByte(42);
        ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.source_id));
      }
      if(instance.source_name != null)
      {
        stream.WriteByte(50);
        ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.source_name));
      }
      // Written under field 8 with the same buffer-then-prefix steps as transform.
      if (instance.aabb != null)
      {
        stream.WriteByte(66);
        using (var ms = new MemoryStream())
        {
          BoundingBoxXYZ.Serialize(ms, instance.aabb);
          uint preSize = (uint)ms.Length;
          ProtocolParser.WriteUInt32(stream, preSize);
          stream.Write(ms.GetBuffer(), 0, (int)preSize);
        }
      }
      if(instance.ref_scene_id != null)
      {
        stream.WriteByte(74);
        ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.ref_scene_id));
      }
    }
    
    /// <summary>
    /// Serializes the node and all its descendants; the copy holds exactly the written bytes.
    /// </summary>
    public static byte[] SerializeToBytes(vim.VimedTreeNode instance)
    {
      using (var ms = new MemoryStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
  
  /// <summary>
  /// Message with one nested node, root, in field 1, through which a whole tree of nodes is read
  /// and written.
  /// </summary>
  public class LinkLocation
  {
    
    public VimedTreeNode root { get; set; }
    
    public static vim.LinkLocation Deserialize(System.IO.Stream stream)
    {
      var instance = new vim.LinkLocation();
      Deserialize(stream, instance);
      return instance;
    }
    
    public static vim.LinkLocation DeserializeLengthDelimited(System.IO.Stream stream)
    {
      var instance = new vim.LinkLocation();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }
    
    public static vim.LinkLocation DeserializeLength(System.IO.Stream stream, int length)
    {
      var instance = new vim.LinkLocation();
      DeserializeLength(stream, length, instance);
      return instance;
    }
    
    public static vim.LinkLocation Deserialize(byte[] buffer)
    {
      var instance = new vim.LinkLocation();
      using(var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static vim.LinkLocation Deserialize(byte[] buffer, vim.LinkLocation instance)
    {
      using(var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
    
    /// <summary>
    /// Reading to end of stream; an empty input leaves root null.
    /// </summary>
    public static vim.LinkLocation Deserialize(Stream stream, vim.LinkLocation instance)
    {
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        switch (keyByte)
        {
          // 10 = field 1, length-delimited; a second field 1 merges into the existing root rather
          // than replacing it.
          case 10:
            if(instance.root == null)
              instance.root = VimedTreeNode.DeserializeLengthDelimited(stream);
            else
              VimedTreeNode.DeserializeLengthDelimited(stream, instance.root);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
              case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }
    
    public static vim.LinkLocation DeserializeLengthDelimited(Stream stream, vim.LinkLocation instance)
    {
      // limit is the prefix value plus the position just after the prefix.
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new System.IO.EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            if(instance.root == null)
              instance.root = VimedTreeNode.DeserializeLengthDelimited(stream);
            else
              VimedTreeNode.DeserializeLengthDelimited(stream, instance.root);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
              case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }
    
    public static vim.LinkLocation DeserializeLength(Stream stream, int length, vim.LinkLocation instance)
    {
      // The caller's length sets the end; no prefix is read.
      long limit = stream.Position + length;
      while (true)
      {
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new System.InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new System.IO.EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            if(instance.root == null)
              instance.root = VimedTreeNode.DeserializeLengthDelimited(stream);
            else
              VimedTreeNode.DeserializeLengthDelimited(stream, instance.root);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch (key.Field)
            {
              case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }
    
    
    /// <summary>
    /// A null root writes nothing, giving a zero-byte message that reads back with root still null.
    /// </summary>
    public static void Serialize(Stream stream, vim.LinkLocation instance)
    {
      if (instance.root != null)
      {
        stream.WriteByte(10);
        using (var ms = new MemoryStream())
        {
          VimedTreeNode.Serialize(ms, instance.root);
          uint preSize = (uint)ms.Length;
          ProtocolParser.WriteUInt32(stream, preSize);
          stream.Write(ms.GetBuffer(), 0, (int)preSize);
        }
      }
    }
    
    /// <summary>
    /// Returns a copy trimmed to the written length.
    /// </summary>
    public static byte[] SerializeToBytes(vim.LinkLocation instance)
    {
      using (var ms = new MemoryStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
}
#pragma warning restore 0169, 0612
