/*
 * Reads and writes a list of tag strings in the protocol buffer wire format. Each tag is a key
 * byte 10 followed by a varint length and UTF-8 bytes. The value-returning entry points create an
 * instance and pass it to a core reader, and every core reader creates the list when it is null
 * and then appends to it. DeserializeLengthDelimited reads a varint byte count and hands it to
 * DeserializeLength, while Deserialize(stream, instance) reads until end of stream. Serialize
 * writes tags in list order, so a round trip keeps order and count.
 */
namespace vim {

  /// <summary>
  /// List of project tag strings, each stored as repeated field 1.
  /// </summary>
  public class SProjectTag {
    public SProjectTag() {
    }

    public global::System.Collections.Generic.List<string> tags {
      get;
      set;
    }

    public static SProjectTag Deserialize(global::System.IO.Stream stream) {
      var instance = new SProjectTag();
      Deserialize(stream, instance);
      return instance;
    }

    public static SProjectTag DeserializeLengthDelimited(global::System.IO.Stream stream) {
      var instance = new SProjectTag();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static SProjectTag DeserializeLength(global::System.IO.Stream stream, int length) {
      var instance = new SProjectTag();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static SProjectTag Deserialize(byte[] buffer) {
      var instance = new SProjectTag();
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Tags read from the buffer are added after any already in instance.tags. Clear the list first
    /// to replace it rather than extend it.
    /// </summary>
    public static SProjectTag Deserialize(byte[] buffer, SProjectTag instance) {
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Always leaves tags non-null; tags are appended in wire order, and duplicates are kept.
    /// </summary>
    public static SProjectTag Deserialize(global::System.IO.Stream stream, SProjectTag instance) {
      if (instance.tags == null)
        instance.tags = new global::System.Collections.Generic.List<string>();
      while (true) {
        var rawKey = stream.ReadByte();
        // End of stream between tags is the only normal exit, so the stream must end where the tag
        // list ends. Trailing bytes would be read as further fields.
        if (rawKey == -1)
          break;
        var key = (byte)rawKey;
        switch (key) {
          case 10:
            // Key 10 = field 1 << 3 | 2; each string is a length-prefixed UTF-8 value.
            instance.tags.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
            continue;
          default:
            var key1 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)rawKey, stream);
            // A key that decodes to field 0 stops parsing with an IOException. Other unknown
            // fields, including multi-byte keys, are skipped by their wire type.
            if (key1.Field == 0)
              throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key1);
            continue;
        }
      }
      return instance;
    }

    public static SProjectTag DeserializeLengthDelimited(global::System.IO.Stream stream, SProjectTag instance) {
      if (instance.tags == null)
        instance.tags = new global::System.Collections.Generic.List<string>();
      // The prefix counts the bytes of all tag records together, not the number of tags. Example:
      // tags "ab" and "c" make 0A 02 61 62 0A 01 63, a prefix of 7.
      long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      return DeserializeLength(stream, (int)limit, instance);
    }

    /// <summary>
    /// Needs a seekable stream; a tag that runs past Position + length throws instead of stopping
    /// silently.
    /// </summary>
    public static SProjectTag DeserializeLength(global::System.IO.Stream stream, int length, SProjectTag instance) {
      if (instance.tags == null)
        instance.tags = new global::System.Collections.Generic.List<string>();
      // Position must be just past the length prefix here, so the limit marks the end of this
      // message in the surrounding stream.
      long limit = stream.Position + length;
      while (true) {
        if (stream.Position >= limit)
          if (stream.Position == limit)
            break;
          else
            throw new global::System.InvalidOperationException("Read past max limit");
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new global::System.IO.EndOfStreamException();
        var key = (byte)keyByte;
        switch (key) {
          case 10:
            instance.tags.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
            continue;
          default:
            var key1 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key1.Field == 0)
              throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key1);
            continue;
        }
      }
      return instance;
    }

    /// <summary>
    /// Each element must be non-null, because UTF8.GetBytes throws on null. A null or empty list
    /// writes nothing.
    /// </summary>
    public static void Serialize(global::System.IO.Stream stream, SProjectTag instance) {
      if (instance.tags != null)
        foreach (var element in instance.tags) {
          stream.WriteByte(10);
          // WriteBytes puts a varint byte count before the UTF-8 bytes, so "ab" becomes 0A 02 61
          // 62. An empty string becomes 0A 00, which reads back as "".
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(element));
        }
    }

    public static byte[] SerializeToBytes(SProjectTag instance) {
      using (var ms = new global::System.IO.MemoryStream()) {
        Serialize(ms, instance);
        // ToArray returns only the written bytes, so a null or empty list gives an empty array.
        return ms.ToArray();
      }
    }
  }
} // namespace vim
