/*
 * Writes an SMarker record, and reads and writes its small nested value types, in the protocol
 * buffers wire format. SMarker.Serialize goes through the fields in ascending tag order. For each
 * field it writes a key, then a varint, a UTF-8 string or a length-prefixed nested message. Each
 * nested message is first serialized into its own MemoryStream, so its byte count is known before
 * its bytes are copied out. Vector2, Vector3 and Plane each have three readers: one reads until
 * the stream ends, and two stop at a byte limit taken from a varint prefix or from the caller. Any
 * field a reader does not match by key is skipped, so extra fields do not break reading.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::SilentOrbit.ProtocolBuffers;
using sc = global::System.Collections.Generic;
namespace vim
{
  public partial class SMarker
  {
    /// <summary>
    /// Writes every field of the instance straight to the stream, in tag order 1 to 38, and buffers
    /// nothing except nested messages. Scalar and timestamp fields are written even when they are
    /// zero. Strings and messages are left out only when null. An empty string still produces a key
    /// and a zero length, so a reader can tell it apart from null.
    /// </summary>
    public static void Serialize(global::System.IO.Stream stream, SMarker instance)
    {
      // The hook runs before any field is read. Whatever it sets on the instance is what the
      // following writes emit.
      instance.BeforeSerialize();
      // Key byte 8 is field 1 with wire type 0 (varint), since keys are (field << 3) | wiretype.
      // The id has no presence check, so it is written on every call.
      stream.WriteByte(8);
      pb::ProtocolParser.WriteUInt64(stream, ((ulong)instance.id));
      if(instance.author != null)
      {
        // 18 is field 2 with wire type 2 (length-delimited). The string's UTF-8 bytes follow a
        // length prefix, so a multi-byte character counts by its byte length, not by its char
        // count.
        stream.WriteByte(18);
        pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.author));
      }
      if(instance.guid != null)
      {
        stream.WriteByte(26);
        pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.guid));
      }
      // Timestamps are stored as DateTime ticks, which are non-negative, so the ulong cast keeps
      // the value. For example, DateTime.MinValue has 0 ticks and encodes as the single byte 0,
      // while a present-day date needs about nine varint bytes.
      stream.WriteByte(32);
      pb::ProtocolParser.WriteUInt64(stream, ((ulong)instance.created.Ticks));
      if(instance.camera != null)
      {
        // A nested message cannot be length-prefixed until its size is known. So the camera is
        // serialized into a temporary MemoryStream, and then its length and bytes are copied into
        // the outer stream. Every message-typed field below uses the same pattern.
        stream.WriteByte(42);
        using (var msCamera = new global::System.IO.MemoryStream())
        {
          vim.SMarker.CameraTransform.Serialize(msCamera, instance.camera);
          var data = msCamera.ToArray();
          pb::ProtocolParser.WriteUInt32(stream, (uint)data.Length);
          stream.Write(data, 0, data.Length);
        }
      }
      if(instance.snapshot != null)
      {
        stream.WriteByte(50);
        using (var msSnapshot = new global::System.IO.MemoryStream())
        {
          vim.SMarker.Snapshot.Serialize(msSnapshot, instance.snapshot);
          var data = msSnapshot.ToArray();
          pb::ProtocolParser.WriteUInt32(stream, (uint)data.Length);
          stream.Write(data, 0, data.Length);
        }
      }
      stream.WriteByte(56);
      // A bool is a varint of 0 or 1, so it always takes one byte after its key.
      pb::ProtocolParser.WriteBool(stream, instance.unread);
      stream.WriteByte(64);
      pb::ProtocolParser.WriteUInt64(stream, ((ulong)instance.unread_comments));
      if(instance.reporter != null)
      {
        stream.WriteByte(74);
        pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.reporter));
      }
      stream.WriteByte(80);
      pb::ProtocolParser.WriteUInt64(stream, ((ulong)instance.t_reporter.Ticks));
      if(instance.lines != null)
      {
        // A repeated field has no container on the wire: each line gets its own key 90 (field 11,
        // length-delimited) and its own length prefix. Readers collect the elements in order. A
        // null list and an empty list both write nothing, so a reader cannot tell them apart.
        foreach(var i601 in instance.lines)
        {
          stream.WriteByte(90);
          using (var msLine = new global::System.IO.MemoryStream())
          {
            vim.SMarker.Line.Serialize(msLine, i601);
            var data = msLine.ToArray();
            pb::ProtocolParser.WriteUInt32(stream, (uint)data.Length);
            stream.Write(data, 0, data.Length);
          }
        }
      }
      stream.WriteByte(96);
      pb::ProtocolParser.WriteUInt64(stream, ((ulong)instance.t_lines.Ticks));
      if(instance.title != null)
      {
        stream.WriteByte(106);
        pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.title));
      }
      stream.WriteByte(112);
      pb::ProtocolParser.WriteUInt64(stream, ((ulong)instance.t_title.Ticks));
      // Status is written only when it differs from Open. A reader that finds no field 15 has to
      // treat the status as Open, and changing the default on one side alone would change what an
      // absent field means.
      if(instance.status != vim.SMarker.StatusEnum.Open)
      {
        stream.WriteByte(120);
        pb::ProtocolParser.WriteUInt64(stream, ((ulong)instance.status));
      }
      // Tags from 16 upward need a two-byte varint key. Here 128,1 decodes to 128, which is field
      // 16 with wire type 0. The low seven bits come first, with the high bit set as a
      // continuation flag.
      stream.WriteByte(128);
      stream.WriteByte(1);
      pb::ProtocolParser.WriteUInt64(stream, ((ulong)instance.t_status.Ticks));
      if(instance.assigned != null)
      {
        // 138,1 decodes to 138 = (17 << 3) | 2, so the assigned name is a length-delimited string
        // in field 17.
        stream.WriteByte(138);
        stream.WriteByte(1);
        pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.assigned));
      }
      stream.WriteByte(144);
      stream.WriteByte(1);
      pb::ProtocolParser.WriteUInt64(stream, ((ulong)instance.t_assigned.Ticks));
      if(instance.watchers != null)
      {
        // Each watcher string is written under its own key, (19 << 3) | 2. Order in the list is
        // kept, and duplicates are written as many times as they occur.
        foreach(var i602 in instance.watchers)
        {
          stream.WriteByte(154);
          stream.WriteByte(1);
          pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(i602));
        }
      }
      stream.WriteByte(160);
      stream.WriteByte(1);
      pb::ProtocolParser.WriteUInt64(stream, ((ulong)instance.t_watchers.Ticks));
      // Visibility follows the same rule as status. It is left out when it is All, so a reader
      // must take a missing field 21 to mean All.
      if(instance.visibility != vim.SMarker.VisibilityEnum.All)
      {
        stream.WriteByte(168);
        stream.WriteByte(1);
        pb::ProtocolParser.WriteUInt64(stream, ((ulong)instance.visibility));
      }
      stream.WriteByte(176);
      stream.WriteByte(1);
      pb::ProtocolParser.WriteUInt64(stream, ((ulong)instance.t_visibility.Ticks));
      if(instance.tags != null)
      {
        // Tags follow the same repeated-string layout as watchers, in field 23.
        foreach(var i603 in instance.tags)
        {
          stream.WriteByte(186);
          stream.WriteByte(1);
          pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(i603));
        }
      }
      stream.WriteByte(192);
      stream.WriteByte(1);
      pb::ProtocolParser.WriteUInt64(stream, ((ulong)instance.t_tags.Ticks));
      stream.WriteByte(200);
      stream.WriteByte(1);
      // The deadline is written even when it is default(DateTime), which encodes as zero ticks. A
      // reader cannot tell an unset deadline from one set to DateTime.MinValue.
      pb::ProtocolParser.WriteUInt64(stream, ((ulong)instance.deadline.Ticks));
      stream.WriteByte(208);
      stream.WriteByte(1);
      pb::ProtocolParser.WriteUInt64(stream, ((ulong)instance.t_deadline.Ticks));
      if(instance.comments != null)
      {
        foreach(var i604 in instance.comments)
        {
          // 218,1 is (27 << 3) | 2. Each comment is a separate length-delimited message built in
          // its own MemoryStream.
          stream.WriteByte(218);
          stream.WriteByte(1);
          using (var msComment = new global::System.IO.MemoryStream())
          {
            vim.SMarker.Comment.Serialize(msComment, i604);
            var data = msComment.ToArray();
            pb::ProtocolParser.WriteUInt32(stream, (uint)data.Length);
            stream.Write(data, 0, data.Length);
          }
        }
      }
      stream.WriteByte(224);
      stream.WriteByte(1);
      pb::ProtocolParser.WriteUInt64(stream, ((ulong)instance.last_changes.Ticks));
      stream.WriteByte(232);
      stream.WriteByte(1);
      // Both order counters are plain varints in fields 29 and 30. They have no presence check, so
      // zero is written as the single byte 0.
      pb::ProtocolParser.WriteUInt64(stream, ((ulong)instance.last_order_comments));
      stream.WriteByte(240);
      stream.WriteByte(1);
      pb::ProtocolParser.WriteUInt64(stream, ((ulong)instance.last_request_order_comments));
      if(instance.selections != null)
      {
        foreach(var i605 in instance.selections)
        {
          // 250,1 is field 31, the last tag that fits a two-byte key whose second byte is 1. From
          // field 32 the second key byte becomes 2.
          stream.WriteByte(250);
          stream.WriteByte(1);
          using (var msSelection = new global::System.IO.MemoryStream())
          {
            vim.SMarker.Selection.Serialize(msSelection, i605);
            var data = msSelection.ToArray();
            pb::ProtocolParser.WriteUInt32(stream, (uint)data.Length);
            stream.Write(data, 0, data.Length);
          }
        }
      }
      if(instance.sectioncuts != null)
      {
        foreach(var i606 in instance.sectioncuts)
        {
          // 130,2 decodes to 2 + (2 << 7) = 258 = (32 << 3) | 2. Because Plane is a struct, each
          // section cut is always serialized, with normal and dist written in full even when zero.
          stream.WriteByte(130);
          stream.WriteByte(2);
          using (var msPlane = new global::System.IO.MemoryStream())
          {
            vim.SMarker.Plane.Serialize(msPlane, i606);
            var data = msPlane.ToArray();
            pb::ProtocolParser.WriteUInt32(stream, (uint)data.Length);
            stream.Write(data, 0, data.Length);
          }
        }
      }
      if(instance.sheet != null)
      {
        // 138,2 is 266 = (33 << 3) | 2. The sheet message is written only when non-null.
        stream.WriteByte(138);
        stream.WriteByte(2);
        using (var msSheet = new global::System.IO.MemoryStream())
        {
          vim.SMarker.Sheet.Serialize(msSheet, instance.sheet);
          var data = msSheet.ToArray();
          pb::ProtocolParser.WriteUInt32(stream, (uint)data.Length);
          stream.Write(data, 0, data.Length);
        }
      }
      if(instance.clash != null)
      {
        // 146,2 is 274, which is field 34, length-delimited.
        stream.WriteByte(146);
        stream.WriteByte(2);
        using (var msClash = new global::System.IO.MemoryStream())
        {
          vim.SMarker.Clash.Serialize(msClash, instance.clash);
          var data = msClash.ToArray();
          pb::ProtocolParser.WriteUInt32(stream, (uint)data.Length);
          stream.Write(data, 0, data.Length);
        }
      }
      stream.WriteByte(152);
      // 152,2 is 280 = (35 << 3) | 0, so the version is a varint that is always present.
      stream.WriteByte(2);
      pb::ProtocolParser.WriteUInt64(stream, ((ulong)instance.version));
      if(instance.markups != null)
      {
        foreach(var i607 in instance.markups)
        {
          stream.WriteByte(162);
          stream.WriteByte(2);
          using (var msMarkup = new global::System.IO.MemoryStream())
          {
            vim.SMarker.Markup.Serialize(msMarkup, i607);
            var data = msMarkup.ToArray();
            pb::ProtocolParser.WriteUInt32(stream, (uint)data.Length);
            stream.Write(data, 0, data.Length);
          }
        }
      }
      // 168,2 is field 37, a varint. It is written even when the markups list is null.
      stream.WriteByte(168);
      stream.WriteByte(2);
      pb::ProtocolParser.WriteUInt64(stream, ((ulong)instance.t_markups.Ticks));
      if(instance.markups_comment_guid != null)
      {
        // The final field, 178,2 = (38 << 3) | 2, is a string. It is the only place where a null
        // value leaves the message ending right after field 37.
        stream.WriteByte(178);
        stream.WriteByte(2);
        pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.markups_comment_guid));
      }
    }
    
    /// <summary>
    /// Buffers the whole message in memory and returns it as an array without a length prefix. A
    /// reader must know where it ends, for example by reading to the end of the array.
    /// </summary>
    public static byte[] SerializeToBytes(SMarker instance)
    {
      using (var ms = new global::System.IO.MemoryStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
    
    /// <summary>
    /// Holds a pair of floats encoded as two fixed32 fields: key 13 is (1 &lt;&lt; 3) | 5 and key
    /// 21 is (2 &lt;&lt; 3) | 5. Each value is four IEEE-754 bytes, written and read with
    /// BinaryWriter and BinaryReader.
    /// </summary>
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential, Size = 1)]
    public struct Vector2
    {
      public float x { get; set; }
      public float y { get; set; }
      /// <summary>
      /// Each static wrapper starts from default values (0, 0) and fills them through the matching
      /// ref overload. Any field missing from the input stays zero.
      /// </summary>
      public static Vector2 Deserialize(global::System.IO.Stream stream)
      {
        var instance = new Vector2();
        Deserialize(stream, ref instance);
        return instance;
      }
      
      public static Vector2 DeserializeLengthDelimited(global::System.IO.Stream stream)
      {
        var instance = new Vector2();
        DeserializeLengthDelimited(stream, ref instance);
        return instance;
      }
      
      public static Vector2 DeserializeLength(global::System.IO.Stream stream, int length)
      {
        var instance = new Vector2();
        DeserializeLength(stream, length, ref instance);
        return instance;
      }
      
      /// <summary>
      /// Wraps the buffer in a MemoryStream and reads until it ends, so the whole array must be
      /// exactly one message.
      /// </summary>
      public static Vector2 Deserialize(byte[] buffer)
      {
        var instance = new Vector2();
        using(var ms = new global::System.IO.MemoryStream(buffer))
          Deserialize(ms, ref instance);
        return instance;
      }
      
      
      
      /// <summary>
      /// Reads into an existing value, so fields the buffer does not contain keep their current
      /// values. Because the parameter is ref, the caller's variable is updated as well as the
      /// return value.
      /// </summary>
      public static Vector2 Deserialize(byte[] buffer, ref Vector2 instance)
      {
        using(var ms = new global::System.IO.MemoryStream(buffer))
          Deserialize(ms, ref instance);
        return instance;
      }
      
      
      /// <summary>
      /// Reads keys until ReadByte returns -1. This variant suits only a stream holding one message
      /// and nothing after it. Inside a larger stream it would run on into the following data.
      /// </summary>
      public static Vector2 Deserialize(global::System.IO.Stream stream, ref Vector2 instance)
      {
        // The BinaryReader is not disposed, because disposing a BinaryReader also closes the
        // stream it wraps, and the caller still owns that stream.
        var br = new global::System.IO.BinaryReader(stream);
        while(true)
        {
          var keyByte = stream.ReadByte();
          if(keyByte == -1)
            break;
          // Known single-byte keys are matched directly, and the four-byte float is read right
          // after them. Any other first byte goes to the default case, which parses a full key.
          switch(keyByte)
          {
            case 13:
              instance.x = br.ReadSingle();
              continue;
            case 21:
              instance.y = br.ReadSingle();
              continue;
            default:
              // ReadKey rebuilds a multi-byte key from this first byte plus any continuation
              // bytes. SkipKey then skips that field's payload according to its wire type, so
              // unknown fields are passed over rather than stopping the read.
              var key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
              // A decoded field number of 0 never occurs in valid protobuf data, so it means the
              // position is out of step with the message.
              if(key.Field == 0)
                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              pb::ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }
        return instance;
      }
      
      public static Vector2 DeserializeLengthDelimited(global::System.IO.Stream stream, ref Vector2 instance)
      {
        // Reads the varint length prefix, then converts it into an absolute end position. The
        // stream must support Position, so a non-seekable network stream will not work here.
        var br = new global::System.IO.BinaryReader(stream);      var length = (long)pb::ProtocolParser.ReadUInt32(stream);
        // For example, a prefix of 10 read when Position becomes 40 gives an end of 50. The loop
        // stops exactly at 50, and the bytes after that belong to the enclosing message.
        length += stream.Position;
        while(true)
        {
          // Landing exactly on the limit ends the message. Overshooting it means a field ran
          // across the boundary, for example a float whose four bytes cross the prefixed length,
          // so reading stops with an exception instead of consuming the next message.
          if(stream.Position >= length)
            if(stream.Position == length)
              break;
            else
              throw new global::System.InvalidOperationException("Read past max limit");
          var keyByte = stream.ReadByte();
          // Inside a bounded message the stream must not end before the limit. A -1 here means the
          // data is truncated, not that the message finished.
          if(keyByte == -1)
            throw new global::System.IO.EndOfStreamException();
          switch(keyByte)
          {
            case 13:
              instance.x = br.ReadSingle();
              continue;
            case 21:
              instance.y = br.ReadSingle();
              continue;
            default:
              var key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
              if(key.Field == 0)
                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              pb::ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }
        return instance;
      }
      
      public static Vector2 DeserializeLength(global::System.IO.Stream stream, int length, ref Vector2 instance)
      {
        // Behaves like the length-delimited reader, but the caller supplies the byte count, so no
        // prefix is read from the stream.
        var br = new global::System.IO.BinaryReader(stream);      var limit = stream.Position + length;
        while(true)
        {
          if(stream.Position >= limit)
            if(stream.Position == limit)
              break;
            else
              throw new global::System.InvalidOperationException("Read past max limit");
          var keyByte = stream.ReadByte();
          if(keyByte == -1)
            throw new global::System.IO.EndOfStreamException();
          switch(keyByte)
          {
            case 13:
              instance.x = br.ReadSingle();
              continue;
            case 21:
              instance.y = br.ReadSingle();
              continue;
            default:
              var key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
              if(key.Field == 0)
                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              pb::ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }
        return instance;
      }
      
      /// <summary>
      /// Always writes both fields, even when they are zero, so the output is exactly 10 bytes: two
      /// keys plus two four-byte floats.
      /// </summary>
      public static void Serialize(global::System.IO.Stream stream, Vector2 instance)
      {
        // The writer is left undisposed for the same reason as the reader: disposing it would
        // close the caller's stream.
        var bw = new global::System.IO.BinaryWriter(stream);
        stream.WriteByte(13);
        bw.Write(instance.x);
        stream.WriteByte(21);
        bw.Write(instance.y);
      }
      
      public static byte[] SerializeToBytes(Vector2 instance)
      {
        using (var ms = new global::System.IO.MemoryStream())
        {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }
      
    }
    
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential, Size = 1)]
    public struct Vector3
    {
      public float x { get; set; }
      public float y { get; set; }
      public float z { get; set; }
      
      /// <summary>
      /// Divides each component by the Euclidean length and returns the updated copy. For example,
      /// (3, 0, 4) has length 5 and becomes (0.6, 0, 0.8). A zero vector has length 0, so each
      /// component becomes 0/0, which is NaN.
      /// </summary>
      public Vector3 Normalise()
      {
        float i = (float)global::System.Math.Sqrt(x*x + y*y + z*z);
        x /= i;
        y /= i;
        z /= i;
        // Because this is a struct, the method changes the variable it is called on and also
        // returns a copy. Callers can therefore either use the return value or rely on the
        // in-place change.
        return this;
      }
      
      
      public static Vector3 Deserialize(global::System.IO.Stream stream)
      {
        var instance = new Vector3();
        Deserialize(stream, ref instance);
        return instance;
      }
      
      public static Vector3 DeserializeLengthDelimited(global::System.IO.Stream stream)
      {
        var instance = new Vector3();
        DeserializeLengthDelimited(stream, ref instance);
        return instance;
      }
      
      public static Vector3 DeserializeLength(global::System.IO.Stream stream, int length)
      {
        var instance = new Vector3();
        DeserializeLength(stream, length, ref instance);
        return instance;
      }
      
      public static Vector3 Deserialize(byte[] buffer)
      {
        var instance = new Vector3();
        using(var ms = new global::System.IO.MemoryStream(buffer))
          Deserialize(ms, ref instance);
        return instance;
      }
      
      
      
      public static Vector3 Deserialize(byte[] buffer, ref Vector3 instance)
      {
        using(var ms = new global::System.IO.MemoryStream(buffer))
          Deserialize(ms, ref instance);
        return instance;
      }
      
      
      public static Vector3 Deserialize(global::System.IO.Stream stream, ref Vector3 instance)
      {
        var br = new global::System.IO.BinaryReader(stream);
        while(true)
        {
          var keyByte = stream.ReadByte();
          if(keyByte == -1)
            break;
          switch(keyByte)
          {
            case 13:
              instance.x = br.ReadSingle();
              continue;
            case 21:
              instance.y = br.ReadSingle();
              continue;
            // Key 29 is (3 << 3) | 5, the fixed32 z component. It is the only key Vector3 reads
            // that Vector2 does not.
            case 29:
              instance.z = br.ReadSingle();
              continue;
            default:
              var key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
              if(key.Field == 0)
                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              pb::ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }
        return instance;
      }
      
      public static Vector3 DeserializeLengthDelimited(global::System.IO.Stream stream, ref Vector3 instance)
      {
        var br = new global::System.IO.BinaryReader(stream);      var length = (long)pb::ProtocolParser.ReadUInt32(stream);
        length += stream.Position;
        while(true)
        {
          if(stream.Position >= length)
            if(stream.Position == length)
              break;
            else
              throw new global::System.InvalidOperationException("Read past max limit");
          var keyByte = stream.ReadByte();
          if(keyByte == -1)
            throw new global::System.IO.EndOfStreamException();
          switch(keyByte)
          {
            case 13:
              instance.x = br.ReadSingle();
              continue;
            case 21:
              instance.y = br.ReadSingle();
              continue;
            case 29:
              instance.z = br.ReadSingle();
              continue;
            default:
              var key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
              if(key.Field == 0)
                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              pb::ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }
        return instance;
      }
      
      public static Vector3 DeserializeLength(global::System.IO.Stream stream, int length, ref Vector3 instance)
      {
        var br = new global::System.IO.BinaryReader(stream);      var limit = stream.Position + length;
        while(true)
        {
          if(stream.Position >= limit)
            if(stream.Position == limit)
              break;
            else
              throw new global::System.InvalidOperationException("Read past max limit");
          var keyByte = stream.ReadByte();
          if(keyByte == -1)
            throw new global::System.IO.EndOfStreamException();
          switch(keyByte)
          {
            case 13:
              instance.x = br.ReadSingle();
              continue;
            case 21:
              instance.y = br.ReadSingle();
              continue;
            case 29:
              instance.z = br.ReadSingle();
              continue;
            default:
              var key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
              if(key.Field == 0)
                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              pb::ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }
        return instance;
      }
      
      /// <summary>
      /// The output is always 15 bytes: three one-byte keys, each followed by a four-byte float.
      /// Plane's serializer writes this 15 as the varint length prefix of its normal.
      /// </summary>
      public static void Serialize(global::System.IO.Stream stream, Vector3 instance)
      {
        var bw = new global::System.IO.BinaryWriter(stream);
        stream.WriteByte(13);
        bw.Write(instance.x);
        stream.WriteByte(21);
        bw.Write(instance.y);
        stream.WriteByte(29);
        bw.Write(instance.z);
      }
      
      public static byte[] SerializeToBytes(Vector3 instance)
      {
        using (var ms = new global::System.IO.MemoryStream())
        {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }
      
    }
    
    /// <summary>
    /// Holds a normal vector in field 1 as a nested length-delimited message, and a distance in
    /// field 2 as fixed32. Unlike Vector2 and Vector3, the normal is a message inside a message, so
    /// reading it needs the bounded reader.
    /// </summary>
    public struct Plane
    {
      /// <summary>
      /// The normal is a field rather than a property, so it can be passed by ref to the Vector3
      /// reader. That reader then fills it in place without a temporary copy.
      /// </summary>
      public Vector3 normal;
      public float dist { get; set; }
      
      /// <summary>
      /// Only the normal is rescaled, and dist is left unchanged. For example, a normal of (0, 2,
      /// 0) with dist 4 becomes (0, 1, 0) with dist 4.
      /// </summary>
      public Plane Normalise()
      {
        normal = normal.Normalise();
        return this;
      }
      
      public static Plane Deserialize(global::System.IO.Stream stream)
      {
        var instance = new Plane();
        Deserialize(stream, ref instance);
        return instance;
      }
      
      public static Plane DeserializeLengthDelimited(global::System.IO.Stream stream)
      {
        var instance = new Plane();
        DeserializeLengthDelimited(stream, ref instance);
        return instance;
      }
      
      public static Plane DeserializeLength(global::System.IO.Stream stream, int length)
      {
        var instance = new Plane();
        DeserializeLength(stream, length, ref instance);
        return instance;
      }
      
      public static Plane Deserialize(byte[] buffer)
      {
        var instance = new Plane();
        using(var ms = new global::System.IO.MemoryStream(buffer))
          Deserialize(ms, ref instance);
        return instance;
      }
      
      
      
      public static Plane Deserialize(byte[] buffer, ref Plane instance)
      {
        using(var ms = new global::System.IO.MemoryStream(buffer))
          Deserialize(ms, ref instance);
        return instance;
      }
      
      
      public static Plane Deserialize(global::System.IO.Stream stream, ref Plane instance)
      {
        var br = new global::System.IO.BinaryReader(stream);
        while(true)
        {
          var keyByte = stream.ReadByte();
          if(keyByte == -1)
            break;
          switch(keyByte)
          {
            case 10:
              // Key 10 is (1 << 3) | 2. The nested Vector3 stops at its own length prefix, so the
              // following dist field is not consumed. Components missing from the nested message
              // keep whatever the normal already held.
              vim.SMarker.Vector3.DeserializeLengthDelimited(stream, ref instance.normal);
              continue;
            case 21:
              instance.dist = br.ReadSingle();
              continue;
            default:
              var key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
              if(key.Field == 0)
                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              pb::ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }
        return instance;
      }
      
      public static Plane DeserializeLengthDelimited(global::System.IO.Stream stream, ref Plane instance)
      {
        var br = new global::System.IO.BinaryReader(stream);      var length = (long)pb::ProtocolParser.ReadUInt32(stream);
        length += stream.Position;
        while(true)
        {
          if(stream.Position >= length)
            if(stream.Position == length)
              break;
            else
              throw new global::System.InvalidOperationException("Read past max limit");
          var keyByte = stream.ReadByte();
          if(keyByte == -1)
            throw new global::System.IO.EndOfStreamException();
          switch(keyByte)
          {
            case 10:
              vim.SMarker.Vector3.DeserializeLengthDelimited(stream, ref instance.normal);
              continue;
            case 21:
              instance.dist = br.ReadSingle();
              continue;
            default:
              var key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
              if(key.Field == 0)
                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              pb::ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }
        return instance;
      }
      
      public static Plane DeserializeLength(global::System.IO.Stream stream, int length, ref Plane instance)
      {
        var br = new global::System.IO.BinaryReader(stream);      var limit = stream.Position + length;
        while(true)
        {
          if(stream.Position >= limit)
            if(stream.Position == limit)
              break;
            else
              throw new global::System.InvalidOperationException("Read past max limit");
          var keyByte = stream.ReadByte();
          if(keyByte == -1)
            throw new global::System.IO.EndOfStreamException();
          switch(keyByte)
          {
            case 10:
              vim.SMarker.Vector3.DeserializeLengthDelimited(stream, ref instance.normal);
              continue;
            case 21:
              instance.dist = br.ReadSingle();
              continue;
            default:
              var key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
              if(key.Field == 0)
                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              pb::ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }
        return instance;
      }
      
      /// <summary>
      /// Normal and dist are always written. For a Plane the total is 22 bytes: key 10, a one-byte
      /// length 15, the 15-byte vector, key 21 and four float bytes.
      /// </summary>
      public static void Serialize(global::System.IO.Stream stream, Plane instance)
      {
        var bw = new global::System.IO.BinaryWriter(stream);
        stream.WriteByte(10);
        using (var msInstanceNormal = new global::System.IO.MemoryStream())
        {
          SMarker.Vector3.Serialize(msInstanceNormal, instance.normal);
          var data = msInstanceNormal.ToArray();
          pb::ProtocolParser.WriteUInt32(stream, (uint)data.Length);
          stream.Write(data, 0, data.Length);
        }
        stream.WriteByte(21);
        bw.Write(instance.dist);
      }
      
      public static byte[] SerializeToBytes(Plane instance)
      {
        using (var ms = new global::System.IO.MemoryStream())
        {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }
      
    }
    
    public partial class CameraTransform
    {
      /// <summary>
      /// Position, forward and up are public fields rather than properties, so the read code can
      /// pass them by ref into the Vector3 readers.
      /// </summary>
      public Vector3 position;
      public Vector3 forward;
      public Vector3 up;
      public float fov { get; set; }
      public float viewToWorldScale { get; set; }
      public CameraType type { get; set; }
      /// <summary>
      /// Like the struct wrappers, each factory creates a new CameraTransform and passes it to the
      /// matching reader, so fields absent from the input keep their constructor defaults.
      /// </summary>
      public static CameraTransform Deserialize(global::System.IO.Stream stream)
      {
        var instance = new CameraTransform();
        Deserialize(stream, instance);
        return instance;
      }
      
      public static CameraTransform DeserializeLengthDelimited(global::System.IO.Stream stream)
      {
        var instance = new CameraTransform();
        DeserializeLengthDelimited(stream, instance);
        return instance;
      }
      
      public static CameraTransform DeserializeLength(global::System.IO.Stream stream, int length)
      {
        var instance = new CameraTransform();
        DeserializeLength(stream, length, instance);
        return instance;
      }
    }
  }
}

#endregion
