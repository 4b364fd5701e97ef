/*
 * Reads and writes a team record in the protocol buffers wire format; its only field is a repeated
 * list of user records, stored under field 1 as length-delimited entries. The byte-array and
 * single-argument entry points create an instance and pass it to the readers that take an
 * instance. Deserialize consumes bytes until the stream ends. DeserializeLengthDelimited reads a
 * varint length and hands it to DeserializeLength, which stops at that byte count. Each user is
 * read by SProjectTeamUser's length-delimited reader and written through
 * SProjectTeamUser.Serialize behind a length prefix, so both classes rely on that framing.
 */
namespace vim {

  public class SProjectTeam {
    public SProjectTeam() {
    }

    public global::System.Collections.Generic.List<SProjectTeamUser> users {
      get;
      set;
    }

    public static SProjectTeam Deserialize(global::System.IO.Stream stream) {
      var instance = new SProjectTeam();
      Deserialize(stream, instance);
      return instance;
    }

    public static SProjectTeam DeserializeLengthDelimited(global::System.IO.Stream stream) {
      var instance = new SProjectTeam();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static SProjectTeam DeserializeLength(global::System.IO.Stream stream, int length) {
      var instance = new SProjectTeam();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static SProjectTeam Deserialize(byte[] buffer) {
      var instance = new SProjectTeam();
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static SProjectTeam Deserialize(byte[] buffer, SProjectTeam instance) {
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Reads keys until ReadByte reports end of stream, so everything left in the stream is taken
    /// as one team; users already in a passed-in instance are kept and new ones are appended.
    /// </summary>
    public static SProjectTeam Deserialize(global::System.IO.Stream stream, SProjectTeam instance) {
      if (instance.users == null)
        instance.users = new global::System.Collections.Generic.List<SProjectTeamUser>();
      while (true) {
        var rawKey = stream.ReadByte();
        if (rawKey == -1)
          break;
        var key = (byte)rawKey;
        switch (key) {
          // Key byte 10 is field 1 with wire type 2 ((1 << 3) | 2), the length-delimited users
          // entry; each occurrence adds one user.
          case 10:
            instance.users.Add(SProjectTeamUser.DeserializeLengthDelimited(stream));
            continue;
          default:
            // Any other byte is re-read by ReadKey as the start of a possibly multi-byte varint
            // key, and the field is skipped according to its wire type, so unknown fields are
            // passed over instead of failing the read.
            var key1 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)rawKey, stream);
            if (key1.Field == 0)
              throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key1);
            continue;
        }
      }
      return instance;
    }

    public static SProjectTeam DeserializeLengthDelimited(global::System.IO.Stream stream, SProjectTeam instance) {
      if (instance.users == null)
        instance.users = new global::System.Collections.Generic.List<SProjectTeamUser>();
      long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      return DeserializeLength(stream, (int)limit, instance);
    }

    public static SProjectTeam DeserializeLength(global::System.IO.Stream stream, int length, SProjectTeam instance) {
      if (instance.users == null)
        instance.users = new global::System.Collections.Generic.List<SProjectTeamUser>();
      // The end is an absolute position, so the stream must support Position; for example, at
      // position 40 with length 12, reading stops exactly at 52, and a read that ends past 52
      // throws.
      long limit = stream.Position + length;
      while (true) {
        if (stream.Position >= limit)
          if (stream.Position == limit)
            break;
          else
            throw new global::System.InvalidOperationException("Read past max limit");
        int keyByte = stream.ReadByte();
        // Running out of bytes before the limit means the length prefix claimed more bytes than
        // the stream holds.
        if (keyByte == -1)
          throw new global::System.IO.EndOfStreamException();
        var key = (byte)keyByte;
        switch (key) {
          case 10:
            instance.users.Add(SProjectTeamUser.DeserializeLengthDelimited(stream));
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

    public static void Serialize(global::System.IO.Stream stream, SProjectTeam instance) {
      if (instance.users != null)
        foreach (var element in instance.users) {
          stream.WriteByte(10);
          // Each user is first written to a scratch stream because its byte length must be written
          // before it as a varint.
          using (var ms = new global::System.IO.MemoryStream()) {
            SProjectTeamUser.Serialize(ms, element);
            uint arrLength = (uint)ms.Length;
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, arrLength);
            // GetBuffer can return an array longer than the written data, so only arrLength bytes
            // are copied.
            stream.Write(ms.GetBuffer(), 0, (int)arrLength);
          }
        }
    }

    public static byte[] SerializeToBytes(SProjectTeam instance) {
      using (var ms = new global::System.IO.MemoryStream()) {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
} // namespace vim
