/*
 * Reads and writes two Protocol Buffers messages by hand through the SilentOrbit ProtocolParser
 * helpers. ExportWorkset holds a workset's name, uuid, open flag, owner and kind. ExportParams is
 * a set of export options that embeds a repeated list of ExportWorkset. For each type, every
 * Deserialize entry point calls SetDefaults first and then feeds key bytes to a private ReadField,
 * while Serialize writes the same keys back in field order. Nested worksets travel as
 * length-prefixed sub-messages, so ExportParams writes them through ExportWorkset.Serialize into a
 * scratch stream and reads them back with ExportWorkset.DeserializeLengthDelimited.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
namespace vim {
  
/// <summary>
/// When read into a new instance, only kind gets a value if the stream lacks a field, so a missing
/// name, uuid or owner stays null and Serialize then leaves it out.
/// </summary>
public class ExportWorkset
{
  public ExportWorkset() {}
  
  private string _name;
  public string name
  {
    get { return _name; }
    set { _name = value; }
  }
  private string _uuid;
  public string uuid
  {
    get { return _uuid; }
    set { _uuid = value; }
  }
  private bool _open;
  public bool open
  {
    get { return _open; }
    set { _open = value; }
  }
  private string _owner;
  public string owner
  {
    get { return _owner; }
    set { _owner = value; }
  }
  /// <summary>
  /// This is the zero-valued member, and SetDefaults restores it before every read.
  /// </summary>
  private Kind _kind = Kind.OtherWorkset;
  public Kind kind
  {
    get { return _kind; }
    set { _kind = value; }
  }

  public static ExportWorkset Deserialize(Stream stream)
  {
    return Deserialize(stream, new ExportWorkset());
  }

  public static ExportWorkset DeserializeLengthDelimited(Stream stream)
  {
    return DeserializeLengthDelimited(stream, new ExportWorkset());
  }

  public static ExportWorkset DeserializeLength(Stream stream, int length)
  {
    return DeserializeLength(stream, length, new ExportWorkset());
  }

  public static ExportWorkset Deserialize(byte[] buffer)
  {
    return Deserialize(buffer, new ExportWorkset());
  }

  /// <summary>
  /// Wraps the buffer in a MemoryStream and reads until its end, filling the given instance in
  /// place and returning it. The stream is disposed once reading stops.
  /// </summary>
  public static ExportWorkset Deserialize(byte[] buffer, ExportWorkset instance)
  {
    using (var memory = new MemoryStream(buffer))
    {
      Deserialize((Stream)memory, instance);
    }
    return instance;
  }

  /// <summary>
  /// Reads key bytes until ReadByte returns -1, so the message must fill the rest of the stream. An
  /// empty stream yields an instance holding only the defaults.
  /// </summary>
  public static ExportWorkset Deserialize(Stream stream, ExportWorkset instance)
  {
    SetDefaults(instance);
    while (true)
    {
      int keyByte = stream.ReadByte();
      if (keyByte == -1)
        break;
      ReadField(stream, keyByte, instance);
    }
    return instance;
  }

  public static ExportWorkset DeserializeLengthDelimited(Stream stream, ExportWorkset instance)
  {
    SetDefaults(instance);
    // ReadUInt32 runs before Position is read, so the limit counts from just after the varint
    // length prefix. For example, a prefix of 5 read at position 0 leaves Position at 1 and sets
    // the limit to 6.
    long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
    ReadUntil(stream, limit, instance);
    return instance;
  }

  public static ExportWorkset DeserializeLength(Stream stream, int length, ExportWorkset instance)
  {
    SetDefaults(instance);
    // The caller supplies the length, so no prefix is read here. The stream must support Position.
    long limit = stream.Position + length;
    ReadUntil(stream, limit, instance);
    return instance;
  }

  /// <summary>
  /// Only kind is reset. When a reused instance is passed in, name, uuid, open and owner keep their
  /// earlier values unless the stream sets them.
  /// </summary>
  private static void SetDefaults(ExportWorkset instance)
  {
    instance.kind = Kind.OtherWorkset;
  }

  /// <summary>
  /// Stops exactly at limit. If a field read carries Position beyond the limit,
  /// InvalidOperationException is thrown. If the stream ends before the limit is reached,
  /// EndOfStreamException is thrown.
  /// </summary>
  private static void ReadUntil(Stream stream, long limit, ExportWorkset instance)
  {
    while (true)
    {
      if (stream.Position >= limit)
      {
        if (stream.Position == limit)
          break;
        throw new InvalidOperationException("Read past max limit");
      }
      int keyByte = stream.ReadByte();
      if (keyByte == -1)
        throw new EndOfStreamException();
      ReadField(stream, keyByte, instance);
    }
  }

  /// <summary>
  /// Each case value is a whole protobuf key, (field number &lt;&lt; 3) | wire type, which fits in
  /// one byte for fields 1 to 15. For example, 10 is field 1 length-delimited, 24 is field 3 varint
  /// and 40 is field 5 varint.
  /// </summary>
  private static void ReadField(Stream stream, int keyByte, ExportWorkset instance)
  {
    switch (keyByte)
    {
      case 10:
        instance.name = ProtocolParser.ReadString(stream);
        return;
      case 18:
        instance.uuid = ProtocolParser.ReadString(stream);
        return;
      case 24:
        instance.open = ProtocolParser.ReadBool(stream);
        return;
      case 34:
        instance.owner = ProtocolParser.ReadString(stream);
        return;
      case 40:
        // The number read is cast straight to Kind, so a value outside 0 to 4 gives an unnamed
        // Kind value rather than an error.
        instance.kind = (Kind)(int)ProtocolParser.ReadUInt64(stream);
        return;
    }
    // Any other key is decoded in full, which may read further varint bytes, and then its payload
    // is skipped, so fields this type does not know are passed over. Field 0 never occurs in a
    // valid key and raises IOException.
    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
    if (key.Field == 0)
      throw new IOException("Invalid field id: 0, something went wrong in the stream");
    ProtocolParser.SkipKey(stream, key);
  }

  /// <summary>
  /// Null strings are left out entirely, while open and kind are written on every call, even when
  /// false or OtherWorkset.
  /// </summary>
  public static void Serialize(Stream stream, ExportWorkset instance)
  {
    if (instance.name != null)
    {
      stream.WriteByte(10);
      ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.name));
    }
    if (instance.uuid != null)
    {
      stream.WriteByte(18);
      ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.uuid));
    }
    stream.WriteByte(24);
    ProtocolParser.WriteBool(stream, instance.open);
    if (instance.owner != null)
    {
      stream.WriteByte(34);
      ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.owner));
    }
    stream.WriteByte(40);
    ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.kind);
  }

  /// <summary>
  /// ToArray copies only the bytes actually written.
  /// </summary>
  public static byte[] SerializeToBytes(ExportWorkset instance)
  {
    using (var memory = new MemoryStream())
    {
      Serialize(memory, instance);
      return memory.ToArray();
    }
  }

  public enum Kind
  {
    OtherWorkset = 0,
    FamilyWorkset = 1,
    ViewWorkset = 2,
    StandardWorkset = 3,
    UserWorkset = 4
  }

}

public class ExportParams
{
  public ExportParams() {}
  
  private bool _model3d;
  public bool model3d
  {
    get { return _model3d; }
    set { _model3d = value; }
  }
  private bool _sheets;
  public bool sheets
  {
    get { return _sheets; }
    set { _sheets = value; }
  }
  private bool _clashes;
  public bool clashes
  {
    get { return _clashes; }
    set { _clashes = value; }
  }
  private bool _views;
  public bool views
  {
    get { return _views; }
    set { _views = value; }
  }
  private bool _render_appearance;
  public bool render_appearance
  {
    get { return _render_appearance; }
    set { _render_appearance = value; }
  }
  private global::System.Collections.Generic.List<int> _int_sheets;
  public global::System.Collections.Generic.List<int> int_sheets
  {
    get { return _int_sheets; }
    set { _int_sheets = value; }
  }
  
  private global::System.Collections.Generic.List<string> _string_sheets;
  public global::System.Collections.Generic.List<string> string_sheets
  {
    get { return _string_sheets; }
    set { _string_sheets = value; }
  }
  

  private bool _all_sheets;
  public bool all_sheets
  {
    get { return _all_sheets; }
    set { _all_sheets = value; }
  }
  private string _view;
  public string view
  {
    get { return _view; }
    set { _view = value; }
  }
  /// <summary>
  /// The initializer leaves this false on a plain new ExportParams(), but SetDefaults sets rooms,
  /// grids and levels to true before any read. So a deserialized instance and a constructed one
  /// start from different values.
  /// </summary>
  private bool _rooms = default(bool);
  public bool rooms
  {
    get { return _rooms; }
    set { _rooms = value; }
  }
  private bool _grids = default(bool);
  public bool grids
  {
    get { return _grids; }
    set { _grids = value; }
  }
  private bool _levels = default(bool);
  public bool levels
  {
    get { return _levels; }
    set { _levels = value; }
  }
  private string _view_uuid;
  public string view_uuid
  {
    get { return _view_uuid; }
    set { _view_uuid = value; }
  }
  /// <summary>
  /// Each entry is stored on the wire as its own length-prefixed ExportWorkset sub-message under
  /// key 114.
  /// </summary>
  private global::System.Collections.Generic.List<ExportWorkset> _night_worksets;
  public global::System.Collections.Generic.List<ExportWorkset> night_worksets
  {
    get { return _night_worksets; }
    set { _night_worksets = value; }
  }
  

  private SheetFormat _sheet_format = SheetFormat.DEFAULT;
  public SheetFormat sheet_format
  {
    get { return _sheet_format; }
    set { _sheet_format = value; }
  }
  private bool _night_sync_with_central;
  public bool night_sync_with_central
  {
    get { return _night_sync_with_central; }
    set { _night_sync_with_central = value; }
  }
  private bool _night_sync_with_central_relinquish;
  public bool night_sync_with_central_relinquish
  {
    get { return _night_sync_with_central_relinquish; }
    set { _night_sync_with_central_relinquish = value; }
  }
  private bool _overwrite_materials;
  public bool overwrite_materials
  {
    get { return _overwrite_materials; }
    set { _overwrite_materials = value; }
  }

  public static ExportParams Deserialize(Stream stream)
  {
    return Deserialize(stream, new ExportParams());
  }

  public static ExportParams DeserializeLengthDelimited(Stream stream)
  {
    return DeserializeLengthDelimited(stream, new ExportParams());
  }

  public static ExportParams DeserializeLength(Stream stream, int length)
  {
    return DeserializeLength(stream, length, new ExportParams());
  }

  public static ExportParams Deserialize(byte[] buffer)
  {
    return Deserialize(buffer, new ExportParams());
  }

  public static ExportParams Deserialize(byte[] buffer, ExportParams instance)
  {
    using (var memory = new MemoryStream(buffer))
    {
      Deserialize((Stream)memory, instance);
    }
    return instance;
  }

  public static ExportParams Deserialize(Stream stream, ExportParams instance)
  {
    SetDefaults(instance);
    while (true)
    {
      int keyByte = stream.ReadByte();
      if (keyByte == -1)
        break;
      ReadField(stream, keyByte, instance);
    }
    return instance;
  }

  public static ExportParams DeserializeLengthDelimited(Stream stream, ExportParams instance)
  {
    SetDefaults(instance);
    long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
    ReadUntil(stream, limit, instance);
    return instance;
  }

  public static ExportParams DeserializeLength(Stream stream, int length, ExportParams instance)
  {
    SetDefaults(instance);
    long limit = stream.Position + length;
    ReadUntil(stream, limit, instance);
    return instance;
  }

  /// <summary>
  /// Lists are created only when null, so a reused instance keeps its existing entries and new
  /// repeated values are appended to them. Because rooms, grids and levels become true here, a
  /// stream that omits fields 10, 11 or 12 reads them as true.
  /// </summary>
  private static void SetDefaults(ExportParams instance)
  {
    if (instance.int_sheets == null)
      instance.int_sheets = new global::System.Collections.Generic.List<int>();
    if (instance.string_sheets == null)
      instance.string_sheets = new global::System.Collections.Generic.List<string>();
    instance.rooms = true;
    instance.grids = true;
    instance.levels = true;
    if (instance.night_worksets == null)
      instance.night_worksets = new global::System.Collections.Generic.List<ExportWorkset>();
    instance.sheet_format = SheetFormat.DEFAULT;
  }

  private static void ReadUntil(Stream stream, long limit, ExportParams instance)
  {
    while (true)
    {
      if (stream.Position >= limit)
      {
        if (stream.Position == limit)
          break;
        throw new InvalidOperationException("Read past max limit");
      }
      int keyByte = stream.ReadByte();
      if (keyByte == -1)
        throw new EndOfStreamException();
      ReadField(stream, keyByte, instance);
    }
  }

  /// <summary>
  /// Keys for fields 1 to 15 fit in one byte and are matched directly. For example, 48 is field 6
  /// varint, 58 is field 7 length-delimited, 114 is field 14 length-delimited and 120 is field 15
  /// varint.
  /// </summary>
  private static void ReadField(Stream stream, int keyByte, ExportParams instance)
  {
    switch (keyByte)
    {
      case 8:
        instance.model3d = ProtocolParser.ReadBool(stream);
        return;
      case 16:
        instance.sheets = ProtocolParser.ReadBool(stream);
        return;
      case 24:
        instance.clashes = ProtocolParser.ReadBool(stream);
        return;
      case 32:
        instance.views = ProtocolParser.ReadBool(stream);
        return;
      case 40:
        instance.render_appearance = ProtocolParser.ReadBool(stream);
        return;
      case 48:
        // Each occurrence of key 48 appends one entry. This matches Serialize, which writes one
        // key per element rather than a packed block.
        instance.int_sheets.Add((int)ProtocolParser.ReadUInt64(stream));
        return;
      case 58:
        instance.string_sheets.Add(ProtocolParser.ReadString(stream));
        return;
      case 64:
        instance.all_sheets = ProtocolParser.ReadBool(stream);
        return;
      case 74:
        instance.view = ProtocolParser.ReadString(stream);
        return;
      case 80:
        instance.rooms = ProtocolParser.ReadBool(stream);
        return;
      case 88:
        instance.grids = ProtocolParser.ReadBool(stream);
        return;
      case 96:
        instance.levels = ProtocolParser.ReadBool(stream);
        return;
      case 106:
        instance.view_uuid = ProtocolParser.ReadString(stream);
        return;
      case 114:
        // The sub-reader consumes the length prefix and then exactly that many bytes, leaving the
        // stream at the next key of this message.
        instance.night_worksets.Add(ExportWorkset.DeserializeLengthDelimited(stream));
        return;
      case 120:
        instance.sheet_format = (SheetFormat)(int)ProtocolParser.ReadUInt64(stream);
        return;
    }
    // Fields 16 and above need a two-byte key, so the first byte alone cannot match them, and
    // ReadKey reads the rest. Fields 16, 17 and 18 are read as bools only when their wire type is
    // varint. Every other nonzero field number goes to SkipKey.
    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
    switch (key.Field)
    {
      case 0:
        throw new IOException("Invalid field id: 0, something went wrong in the stream");
      case 16:
        if (key.WireType != Wire.Varint)
          break;
        instance.night_sync_with_central = ProtocolParser.ReadBool(stream);
        break;
      case 17:
        if (key.WireType != Wire.Varint)
          break;
        instance.night_sync_with_central_relinquish = ProtocolParser.ReadBool(stream);
        break;
      case 18:
        if (key.WireType != Wire.Varint)
          break;
        instance.overwrite_materials = ProtocolParser.ReadBool(stream);
        break;
      default:
        ProtocolParser.SkipKey(stream, key);
        break;
    }
  }

  /// <summary>
  /// Every bool and sheet_format is written on each call whatever its value, while null strings and
  /// null lists are left out.
  /// </summary>
  public static void Serialize(Stream stream, ExportParams instance)
  {
    stream.WriteByte(8);
    ProtocolParser.WriteBool(stream, instance.model3d);
    stream.WriteByte(16);
    ProtocolParser.WriteBool(stream, instance.sheets);
    stream.WriteByte(24);
    ProtocolParser.WriteBool(stream, instance.clashes);
    stream.WriteByte(32);
    ProtocolParser.WriteBool(stream, instance.views);
    stream.WriteByte(40);
    ProtocolParser.WriteBool(stream, instance.render_appearance);
    if (instance.int_sheets != null)
    {
      foreach (int sheet in instance.int_sheets)
      {
        stream.WriteByte(48);
        ProtocolParser.WriteUInt64(stream, (ulong)sheet);
      }
    }
    if (instance.string_sheets != null)
    {
      foreach (string sheet in instance.string_sheets)
      {
        stream.WriteByte(58);
        ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(sheet));
      }
    }
    stream.WriteByte(64);
    ProtocolParser.WriteBool(stream, instance.all_sheets);
    if (instance.view != null)
    {
      stream.WriteByte(74);
      ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.view));
    }
    stream.WriteByte(80);
    ProtocolParser.WriteBool(stream, instance.rooms);
    stream.WriteByte(88);
    ProtocolParser.WriteBool(stream, instance.grids);
    stream.WriteByte(96);
    ProtocolParser.WriteBool(stream, instance.levels);
    if (instance.view_uuid != null)
    {
      stream.WriteByte(106);
      ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.view_uuid));
    }
    if (instance.night_worksets != null)
    {
      foreach (ExportWorkset workset in instance.night_worksets)
      {
        stream.WriteByte(114);
        // The workset is first written to a scratch stream so its byte count is known for the
        // varint length prefix.
        using (var memory = new MemoryStream())
        {
          ExportWorkset.Serialize(memory, workset);
          uint length = (uint)memory.Length;
          ProtocolParser.WriteUInt32(stream, length);
          // GetBuffer returns the stream's internal array, which can be longer than the data, so
          // only the first length bytes are copied.
          stream.Write(memory.GetBuffer(), 0, (int)length);
        }
      }
    }
    stream.WriteByte(120);
    ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.sheet_format);
    // This is the two-byte varint key for field 16 with wire type varint. 16 << 3 is 128, which
    // encodes as low bits 0 with the continuation flag (128), followed by 1. Fields 17 and 18 are
    // encoded the same way as 136,1 and 144,1.
    stream.Write(new byte[] { 128, 1 }, 0, 2);
    ProtocolParser.WriteBool(stream, instance.night_sync_with_central);
    stream.Write(new byte[] { 136, 1 }, 0, 2);
    ProtocolParser.WriteBool(stream, instance.night_sync_with_central_relinquish);
    stream.Write(new byte[] { 144, 1 }, 0, 2);
    ProtocolParser.WriteBool(stream, instance.overwrite_materials);
  }

  public static byte[] SerializeToBytes(ExportParams instance)
  {
    using (var memory = new MemoryStream())
    {
      Serialize(memory, instance);
      return memory.ToArray();
    }
  }

    /// <summary>
    /// Derived only from model3d and views. It has no field number, so it is never written or read.
    /// </summary>
    public bool views_within_model => model3d && views;
  /// <summary>
  /// Written as its integer value under key 120. Reads accept any integer, including ones with no
  /// named member.
  /// </summary>
  public enum SheetFormat
  {
    DEFAULT = 0,
    DWF = 1
  }

}
}
