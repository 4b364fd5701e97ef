/*
 * Represents a named node in a tree of groups; each node has visibility flags, a kind from
 * GroupType and any number of child groups. It converts the whole tree to and from protocol buffer
 * bytes. Children are nested messages in field 3: they are read by recursive calls to
 * DeserializeLengthDelimited and written by recursive calls to Serialize, so a tree of any depth
 * round-trips through one buffer. Visible and Root act as defaults. The readers set them before
 * parsing, and Serialize leaves out flags and type when they hold those values, so a missing field
 * brings the default back on read.
 */
namespace vim
{
  using ProtoBuf = global::SilentOrbit.ProtocolBuffers;
  using System.Collections.Generic;
  
  public class VisGroup
  {
    public VisGroup() { }
  
    public string name {get; set; }
    public VisGroup.Flags flags {get; set; }
    /// <summary>
    /// Never null after any deserialize call. Serialize also accepts null here and then writes no
    /// children.
    /// </summary>
    public List<VisGroup> childs {get; set; }
    public VisGroup.GroupType type {get; set; }
    
    /// <summary>
    /// Flags are written and read as plain varints, and the cast from ulong accepts any number. A
    /// combination such as 3 (Visible plus Transparent) or a small unlisted value therefore passes
    /// through as it is.
    /// </summary>
    public enum Flags
    {
      None = 0,
      Visible = 1,
      Transparent = 2,
    }
    
    public enum GroupType
    {
      Undefined = 0,
      Root = 1,
      Scene = 2,
      Category = 3,
      Family = 4,
      Object = 5,
    }
  
    public static VisGroup Deserialize(System.IO.Stream stream)
    {
      var instance = new VisGroup();
      Deserialize(stream, instance);
      return instance;
    }

    public static VisGroup DeserializeLengthDelimited(System.IO.Stream stream)
    {
      var instance = new VisGroup();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static VisGroup DeserializeLength(System.IO.Stream stream, int length)
    {
      var instance = new VisGroup();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static VisGroup Deserialize(byte[] buffer)
    {
      var instance = new VisGroup();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static VisGroup Deserialize(byte []buffer, VisGroup instance)
    {
      using(var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// flags and type are reset to their defaults on every call, but name is not. A reused instance
    /// therefore keeps its old name when the input has no field 1, and its existing children stay
    /// ahead of the new ones.
    /// </summary>
    public static VisGroup Deserialize(System.IO.Stream stream, VisGroup instance)
    {
      instance.flags = VisGroup.Flags.Visible;
      if(instance.childs == null)
        instance.childs = new List<VisGroup>();
      instance.type = VisGroup.GroupType.Root;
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
            // Key 10 is field 1 with wire type 2, a length prefix followed by the UTF-8 bytes that
            // Serialize writes.
            instance.name = ProtoBuf.ProtocolParser.ReadString(stream);
            continue;
          case 16:
            instance.flags = (VisGroup.Flags)ProtoBuf.ProtocolParser.ReadUInt64(stream);
            continue;
          case 26:
            // Each child is its own length-prefixed message. The recursive call reads exactly
            // those bytes and starts from fresh defaults, whatever this node holds.
            instance.childs.Add(VisGroup.DeserializeLengthDelimited(stream));
            continue;
          case 32:
            instance.type = (VisGroup.GroupType)ProtoBuf.ProtocolParser.ReadUInt64(stream);
            continue;
        }
      }

      return instance;
    }

    public static VisGroup DeserializeLengthDelimited(System.IO.Stream stream, VisGroup instance)
    {
      instance.flags = VisGroup.Flags.Visible;
      if(instance.childs == null)
        instance.childs = new List<VisGroup>();
      instance.type = VisGroup.GroupType.Root;
      // The prefix counts the bytes after itself. For example, a prefix of 20 that leaves Position
      // at 8 means this node ends at 28.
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
            instance.name = ProtoBuf.ProtocolParser.ReadString(stream);
            continue;
          case 16:
            instance.flags = (VisGroup.Flags)ProtoBuf.ProtocolParser.ReadUInt64(stream);
            continue;
          case 26:
            instance.childs.Add(VisGroup.DeserializeLengthDelimited(stream));
            continue;
          case 32:
            instance.type = (VisGroup.GroupType)ProtoBuf.ProtocolParser.ReadUInt64(stream);
            continue;
        }
      }
      // The loop exits at or beyond the end, so any difference means the last field read past this
      // node's declared length.
      if(stream.Position != length)
        throw new System.InvalidOperationException("Read past max limit");

      return instance;
    }

    public static VisGroup DeserializeLength(System.IO.Stream stream, int length, VisGroup instance)
    {
      instance.flags = VisGroup.Flags.Visible;
      if(instance.childs == null)
        instance.childs = new List<VisGroup>();
      instance.type = VisGroup.GroupType.Root;
      // The caller supplies the byte count, so no prefix is read, and the node takes up exactly
      // length bytes from the current position.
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
            instance.name = ProtoBuf.ProtocolParser.ReadString(stream);
            continue;
          case 16:
            instance.flags = (VisGroup.Flags)ProtoBuf.ProtocolParser.ReadUInt64(stream);
            continue;
          case 26:
            instance.childs.Add(VisGroup.DeserializeLengthDelimited(stream));
            continue;
          case 32:
            instance.type = (VisGroup.GroupType)ProtoBuf.ProtocolParser.ReadUInt64(stream);
            continue;
        }
      }
      if(stream.Position != limit)
        throw new System.InvalidOperationException("Read past max limit");

      return instance;
    }
    
    public static void Serialize(System.IO.Stream stream, VisGroup instance)
    {
      // A null name is left out entirely, while an empty string is still written, with a zero
      // length.
      if(instance.name != null)
      {
        stream.WriteByte(10);
        ProtoBuf.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.name));
      }
      // Left out when the value is Visible, because every reader sets Visible before parsing and
      // so restores it without it being sent.
      if(instance.flags != VisGroup.Flags.Visible)
      {
        stream.WriteByte(16);
        ProtoBuf.ProtocolParser.WriteUInt64(stream, (ulong)instance.flags);
      }
      if(instance.childs != null)
      {
        foreach(var i in instance.childs)
        {
        stream.WriteByte(26);
        // Each child subtree is serialized into its own buffer to learn its size for the length
        // prefix. In a deep tree, every node's bytes are therefore copied once for each ancestor
        // level.
        using (var msSpaceHold_i = new System.IO.MemoryStream()) { VisGroup.Serialize(msSpaceHold_i, i);
        uint length = (uint)msSpaceHold_i.Length;ProtoBuf.ProtocolParser.WriteUInt32(stream, length); stream.Write(msSpaceHold_i.GetBuffer(), 0, (int)length);}
        }
      }
      // The same default rule as flags applies: the readers restore Root, so type is written only
      // when it differs from Root.
      if(instance.type != VisGroup.GroupType.Root)
      {
        stream.WriteByte(32);
        ProtoBuf.ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
      }
    }

    public static byte[] SerializeToBytes(VisGroup instance)
    {
      using (var ms = new System.IO.MemoryStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
  
}
