/*
 * Reads and writes one team member record in the protocol buffers wire format, with three integer
 * fields, four strings and two flags, numbered 1 to 9. The entry points work as in SProjectTeam:
 * byte arrays are wrapped in a MemoryStream, Deserialize reads until end of stream, and
 * DeserializeLengthDelimited reads a varint size and passes it to DeserializeLength, which is how
 * SProjectTeam reads each embedded user. Serialize always writes the integer and flag fields but
 * leaves out null strings, so a missing name, email or avatar comes back as null rather than
 * empty.
 */
namespace vim {

  public class SProjectTeamUser {
    public SProjectTeamUser() {
    }

    public int id {
      get;
      set;
    }

    public string firstname {
      get;
      set;
    }

    public string lastname {
      get;
      set;
    }

    public string email {
      get;
      set;
    }

    public bool invited {
      get;
      set;
    }

    public int accesslevel {
      get;
      set;
    }

    public string avatar {
      get;
      set;
    }

    public int member_id {
      get;
      set;
    }

    public bool suspended {
      get;
      set;
    }

    public static SProjectTeamUser Deserialize(global::System.IO.Stream stream) {
      var instance = new SProjectTeamUser();
      Deserialize(stream, instance);
      return instance;
    }

    public static SProjectTeamUser DeserializeLengthDelimited(global::System.IO.Stream stream) {
      var instance = new SProjectTeamUser();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static SProjectTeamUser DeserializeLength(global::System.IO.Stream stream, int length) {
      var instance = new SProjectTeamUser();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static SProjectTeamUser Deserialize(byte[] buffer) {
      var instance = new SProjectTeamUser();
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static SProjectTeamUser Deserialize(byte[] buffer, SProjectTeamUser instance) {
      using (var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// A field is overwritten only when its key appears, so any field missing from the stream keeps
    /// the value already in the passed instance; if a key repeats, the last value wins.
    /// </summary>
    public static SProjectTeamUser Deserialize(global::System.IO.Stream stream, SProjectTeamUser instance) {
      while (true) {
        var rawKey = stream.ReadByte();
        if (rawKey == -1)
          break;
        var key = (byte)rawKey;
        switch (key) {
          // Each case byte is (field << 3) | wire type: 8, 40, 48, 64 and 72 are fields 1, 5, 6, 8
          // and 9 as varints (type 0), while 18, 26, 34 and 58 are fields 2, 3, 4 and 7 as
          // length-delimited strings (type 2).
          case 8:
            // The varint is read as 64 bits and truncated to int, which reverses the
            // sign-extending cast in Serialize: an id of -1 is written as 2^64-1 and reads back as
            // -1.
            instance.id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 18:
            instance.firstname = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 26:
            instance.lastname = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 34:
            instance.email = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 40:
            instance.invited = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
            continue;
          case 48:
            instance.accesslevel = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 58:
            instance.avatar = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 64:
            instance.member_id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 72:
            instance.suspended = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
            continue;
          default:
            // Unrecognized keys, including multi-byte ones, are decoded in full and skipped
            // according to their wire type; a field number of 0 does not occur in valid data, so
            // it aborts the read.
            var key1 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)rawKey, stream);
            if (key1.Field == 0)
              throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key1);
            continue;
        }
      }
      return instance;
    }

    public static SProjectTeamUser DeserializeLengthDelimited(global::System.IO.Stream stream, SProjectTeamUser instance) {
      // The prefix is read as an unsigned 32-bit varint and cast to int; it gives the number of
      // bytes that belong to this user inside the enclosing message.
      long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      return DeserializeLength(stream, (int)limit, instance);
    }

    public static SProjectTeamUser DeserializeLength(global::System.IO.Stream stream, int length, SProjectTeamUser instance) {
      // Parsing stops exactly at this absolute position; ending past it throws, and reaching end
      // of stream first throws EndOfStreamException, so a prefix that does not match the data is
      // reported as an error.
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
          case 8:
            instance.id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 18:
            instance.firstname = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 26:
            instance.lastname = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 34:
            instance.email = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 40:
            instance.invited = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
            continue;
          case 48:
            instance.accesslevel = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 58:
            instance.avatar = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 64:
            instance.member_id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 72:
            instance.suspended = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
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

    public static void Serialize(global::System.IO.Stream stream, SProjectTeamUser instance) {
      // Fields are written in ascending field-number order; id, invited, accesslevel, member_id
      // and suspended are written even when they are zero or false.
      stream.WriteByte(8);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.id);
      // A null string is left out entirely; an empty string is still written, as its key followed
      // by a length of 0.
      if (instance.firstname != null) {
        stream.WriteByte(18);
        // Strings are written as UTF-8 bytes behind a varint length, the form that ReadString
        // decodes.
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.firstname));
      }
      if (instance.lastname != null) {
        stream.WriteByte(26);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.lastname));
      }
      if (instance.email != null) {
        stream.WriteByte(34);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.email));
      }
      stream.WriteByte(40);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.invited);
      stream.WriteByte(48);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.accesslevel);
      if (instance.avatar != null) {
        stream.WriteByte(58);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.avatar));
      }
      stream.WriteByte(64);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.member_id);
      stream.WriteByte(72);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.suspended);
    }

    /// <summary>
    /// ToArray returns only the written bytes, with no outer length prefix, so the result is read
    /// back with Deserialize(byte[]) rather than with the length-delimited reader.
    /// </summary>
    public static byte[] SerializeToBytes(SProjectTeamUser instance) {
      using (var ms = new global::System.IO.MemoryStream()) {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
} // namespace vim
