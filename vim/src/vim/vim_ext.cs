/*
 * Reads and writes three message types in the Protocol Buffers wire format, using SilentOrbit's
 * ProtocolParser for varints, keys and strings. CadVimedScene holds a SceneSrcLocation, a
 * Transform_d and a VimedSceneDesc, and a VimedSceneDesc in turn holds a Transform_d, a
 * BoundingBoxXYZ and a list of further VimedSceneDesc entries. Each type has three decoders that
 * differ only in where they stop: at end of stream, at a length prefix read from the stream, or at
 * a length given by the caller. Nested messages are always written with a length prefix and read
 * back through DeserializeLengthDelimited, so the decoders call each other recursively. Serialize
 * writes fields in ascending field number, and SerializeToBytes wraps it for byte arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using System.Linq;
using System.Text;

namespace vim
{
    /// <summary>
    /// Scene description message with fields 1 to 12 and 14 to 16; field 13 has no case, so on read
    /// it falls through to the skip path. Strings and nested messages left null are simply omitted
    /// on write, while node_index and ref_index are written every time.
    /// </summary>
    public class VimedSceneDesc
    {
        public VimedSceneDesc()
        {
        }
        public string file_name
        {
          get;
          set;
        }
        public string import_guid
        {
          get;
          set;
        }
        public string source_id
        {
          get;
          set;
        }
        public global::vim.Transform_d transform
        {
          get;
          set;
        }
        public string scene_id
        {
          get;
          set;
        }
        /// <summary>
        /// Repeated field 6; each element is a whole nested VimedSceneDesc, so a tree of scenes is
        /// decoded recursively. Every decoder replaces a null list with an empty one, so after any
        /// Deserialize call this is never null, and decoding into a reused instance appends to the
        /// entries already there.
        /// </summary>
        public List<global::vim.VimedSceneDesc> linked_scenes
        {
          get;
          set;
        }
        public string props_file_name
        {
          get;
          set;
        }
        public string user_props_file_name
        {
          get;
          set;
        }
        /// <summary>
        /// Written as a varint even when zero, so a decoded value of 0 cannot be told apart from
        /// one that was never sent.
        /// </summary>
        public int node_index
        {
          get;
          set;
        }
        public string full_path
        {
          get;
          set;
        }
        public string props_full_path
        {
          get;
          set;
        }
        public string user_props_full_path
        {
          get;
          set;
        }
        public global::vim.BoundingBoxXYZ aabb
        {
          get;
          set;
        }
        /// <summary>
        /// Every decoder sets this to -1 before reading, so -1 marks an absent field 15, even when
        /// merging into an instance that held another value.
        /// </summary>
        public int ref_index
        {
          get;
          set;
        }
        /// <summary>
        /// Field 16 is the first field whose key needs two varint bytes, so it is handled outside
        /// the one-byte tag switch on both read and write.
        /// </summary>
        public string ref_scene_id
        {
          get;
          set;
        }
        /// <summary>
        /// Reads fields until the stream ends, so the stream must hold this one message and nothing
        /// after it; to read one message out of a longer stream, use DeserializeLengthDelimited
        /// instead.
        /// </summary>
        public static global::vim.VimedSceneDesc Deserialize(Stream stream)
        {
          global::vim.VimedSceneDesc instance = new global::vim.VimedSceneDesc();
          global::vim.VimedSceneDesc.Deserialize(stream, instance);
          return instance;
        }
        /// <summary>
        /// Expects a varint byte count before the fields, which is the form Serialize uses for
        /// every nested message.
        /// </summary>
        public static global::vim.VimedSceneDesc DeserializeLengthDelimited(Stream stream)
        {
          global::vim.VimedSceneDesc instance = new global::vim.VimedSceneDesc();
          global::vim.VimedSceneDesc.DeserializeLengthDelimited(stream, instance);
          return instance;
        }
        /// <summary>
        /// Same as the length-delimited form, except that the byte count comes from the caller and
        /// not from the stream.
        /// </summary>
        public static global::vim.VimedSceneDesc DeserializeLength(Stream stream, int length)
        {
          global::vim.VimedSceneDesc instance = new global::vim.VimedSceneDesc();
          global::vim.VimedSceneDesc.DeserializeLength(stream, length, instance);
          return instance;
        }
        /// <summary>
        /// Wraps the buffer in a MemoryStream and decodes it to the end, so the whole array must be
        /// one message.
        /// </summary>
        public static global::vim.VimedSceneDesc Deserialize(byte[] buffer)
        {
          global::vim.VimedSceneDesc instance = new global::vim.VimedSceneDesc();
          using (MemoryStream ms = new MemoryStream(buffer))
            global::vim.VimedSceneDesc.Deserialize(ms, instance);
          return instance;
        }
        /// <summary>
        /// Decodes into an existing instance: strings that appear overwrite, nested messages merge
        /// into the objects already present, and linked_scenes gains new entries.
        /// </summary>
        public static global::vim.VimedSceneDesc Deserialize(byte[] buffer, global::vim.VimedSceneDesc instance)
        {
          using (MemoryStream ms = new MemoryStream(buffer))
            return global::vim.VimedSceneDesc.Deserialize(ms, instance);
        }
        /// <summary>
        /// Core decoder for a message that ends with the stream. The instance must not be null,
        /// because its list is touched before any byte is read.
        /// </summary>
        public static global::vim.VimedSceneDesc Deserialize(Stream stream, global::vim.VimedSceneDesc instance)
        {
          if (instance.linked_scenes == null)
            instance.linked_scenes = new List<global::vim.VimedSceneDesc>();
          instance.ref_index = -1;

          while (true)
          {
            // A return of -1 is the only exit from the loop; a clean end of stream between fields
            // ends the message.
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
              break;
            // For field numbers 1 to 15 the whole key, (field << 3) | wire type, fits in one byte,
            // so the raw byte can be matched directly without decoding a varint.
            int tag = keyByte;
            switch (tag)
            {
              // 10 is (1 << 3) | 2: field 1 with wire type 2, a length-prefixed UTF-8 string.
              case 10:
                instance.file_name = ProtocolParser.ReadString(stream);
                continue;
              case 18:
                instance.import_guid = ProtocolParser.ReadString(stream);
                continue;
              case 26:
                instance.source_id = ProtocolParser.ReadString(stream);
                continue;
              // 34 is field 4, length-delimited. If a transform already exists the new bytes are
              // merged into it rather than replacing it, which is the protobuf rule for a repeated
              // occurrence of a message field.
              case 34:
                if (instance.transform == null)
                {
                    instance.transform = global::vim.Transform_d.DeserializeLengthDelimited(stream);
                    continue;
                }
                global::vim.Transform_d.DeserializeLengthDelimited(stream, instance.transform);
                continue;
              case 42:
                instance.scene_id = ProtocolParser.ReadString(stream);
                continue;
              // 50 is field 6. Each occurrence adds one new child, decoded up to its own length
              // prefix, so a child can never read past its own bytes into the parent's fields.
              case 50:
                instance.linked_scenes.Add(global::vim.VimedSceneDesc.DeserializeLengthDelimited(stream));
                continue;
              case 58:
                instance.props_file_name = ProtocolParser.ReadString(stream);
                continue;
              case 66:
                instance.user_props_file_name = ProtocolParser.ReadString(stream);
                continue;
              // 72 is (9 << 3) | 0, a varint. The 64-bit value is cast to int, keeping only its
              // low 32 bits.
              case 72:
                instance.node_index = (int) ProtocolParser.ReadUInt64(stream);
                continue;
              case 82:
                instance.full_path = ProtocolParser.ReadString(stream);
                continue;
              case 90:
                instance.props_full_path = ProtocolParser.ReadString(stream);
                continue;
              case 98:
                instance.user_props_full_path = ProtocolParser.ReadString(stream);
                continue;
              // 114 is field 14, the bounding box, merged into an existing object in the same way
              // as the transform.
              case 114:
                if (instance.aabb == null)
                {
                    instance.aabb = global::vim.BoundingBoxXYZ.DeserializeLengthDelimited(stream);
                    continue;
                }
                global::vim.BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.aabb);
                continue;
              // 120 is field 15, a varint. A stored -1 comes back as 2^64-1, and the cast to int
              // keeps the low 32 bits, 0xFFFFFFFF, which is -1 again.
              case 120:
                instance.ref_index = (int) ProtocolParser.ReadUInt64(stream);
                continue;
              // Keys that did not match a one-byte tag are decoded here in full; ReadKey takes the
              // byte already consumed and reads any further varint bytes of the key.
              default:
                Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                switch (key.Field)
                {
                  // Field number 0 never occurs in valid protobuf data, so it signals a misaligned
                  // or corrupt stream.
                  case 0:
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                  // Field 16 is only read as a string when it carries wire type 2.
                  case 16:
                    if (key.WireType == Wire.LengthDelimited)
                    {
                        instance.ref_scene_id = ProtocolParser.ReadString(stream);
                    }
                    continue;
                  // Unknown fields, including field 13 and numbers above 16, are skipped by their
                  // wire type, so data from a newer layout can still be read.
                  default:
                    ProtocolParser.SkipKey(stream, key);
                    continue;
                }
            }
          }
          return instance;
        }
        /// <summary>
        /// Decoder for a message prefixed with a varint byte count. It relies on stream.Position,
        /// so the stream must support reading its position.
        /// </summary>
        public static global::vim.VimedSceneDesc DeserializeLengthDelimited(Stream stream, global::vim.VimedSceneDesc instance)
        {
          if (instance.linked_scenes == null)
            instance.linked_scenes = new List<global::vim.VimedSceneDesc>();
          instance.ref_index = -1;
          // The limit is measured from the position after the prefix: a prefix byte 0x05 read at
          // position 10 leaves the position at 11, so the limit is 16.
          long limit = (long) ProtocolParser.ReadUInt32(stream);
          limit += stream.Position;
          // Stops once the declared bytes are used up, leaving the stream at the start of whatever
          // follows, such as the parent's next field.
          while (stream.Position < limit)
          {
            int keyByte = stream.ReadByte();
            // Running out of data inside the declared length means the message is truncated,
            // unlike the end-of-stream decoder, where it ends the message normally.
            if (keyByte == -1)
              throw new EndOfStreamException();
            int tag = keyByte;
            switch (tag)
            {
              case 10:
                instance.file_name = ProtocolParser.ReadString(stream);
                continue;
              case 18:
                instance.import_guid = ProtocolParser.ReadString(stream);
                continue;
              case 26:
                instance.source_id = ProtocolParser.ReadString(stream);
                continue;
              case 34:
                if (instance.transform == null)
                {
                    instance.transform = global::vim.Transform_d.DeserializeLengthDelimited(stream);
                    continue;
                }
                global::vim.Transform_d.DeserializeLengthDelimited(stream, instance.transform);
                continue;
              case 42:
                instance.scene_id = ProtocolParser.ReadString(stream);
                continue;
              case 50:
                instance.linked_scenes.Add(global::vim.VimedSceneDesc.DeserializeLengthDelimited(stream));
                continue;
              case 58:
                instance.props_file_name = ProtocolParser.ReadString(stream);
                continue;
              case 66:
                instance.user_props_file_name = ProtocolParser.ReadString(stream);
                continue;
              case 72:
                instance.node_index = (int) ProtocolParser.ReadUInt64(stream);
                continue;
              case 82:
                instance.full_path = ProtocolParser.ReadString(stream);
                continue;
              case 90:
                instance.props_full_path = ProtocolParser.ReadString(stream);
                continue;
              case 98:
                instance.user_props_full_path = ProtocolParser.ReadString(stream);
                continue;
              case 114:
                if (instance.aabb == null)
                {
                    instance.aabb = global::vim.BoundingBoxXYZ.DeserializeLengthDelimited(stream);
                    continue;
                }
                global::vim.BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.aabb);
                continue;
              case 120:
                instance.ref_index = (int) ProtocolParser.ReadUInt64(stream);
                continue;
              default:
                Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                switch (key.Field)
                {
                  case 0:
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                  case 16:
                    if (key.WireType == Wire.LengthDelimited)
                    {
                        instance.ref_scene_id = ProtocolParser.ReadString(stream);
                    }
                    continue;
                  default:
                    ProtocolParser.SkipKey(stream, key);
                    continue;
                }
            }
          }
          // A field that ran past the declared end leaves Position beyond the limit; this raises
          // an exception rather than returning a value built from bytes that belong to the next
          // message.
          if (stream.Position != limit)
            throw new InvalidOperationException("Read past max limit");
          return instance;
        }
        /// <summary>
        /// Same field handling as the length-delimited decoder, but the caller has already read or
        /// knows the byte count.
        /// </summary>
        public static global::vim.VimedSceneDesc DeserializeLength(Stream stream, int length, global::vim.VimedSceneDesc instance)
        {
          if (instance.linked_scenes == null)
            instance.linked_scenes = new List<global::vim.VimedSceneDesc>();
          instance.ref_index = -1;
          // The limit is taken from the current position, so the stream must already sit at the
          // first key byte.
          long limit = stream.Position + (long) length;
          while (stream.Position < limit)
          {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
              throw new EndOfStreamException();
            int tag = keyByte;
            switch (tag)
            {
              case 10:
                instance.file_name = ProtocolParser.ReadString(stream);
                continue;
              case 18:
                instance.import_guid = ProtocolParser.ReadString(stream);
                continue;
              case 26:
                instance.source_id = ProtocolParser.ReadString(stream);
                continue;
              case 34:
                if (instance.transform == null)
                {
                    instance.transform = global::vim.Transform_d.DeserializeLengthDelimited(stream);
                    continue;
                }
                global::vim.Transform_d.DeserializeLengthDelimited(stream, instance.transform);
                continue;
              case 42:
                instance.scene_id = ProtocolParser.ReadString(stream);
                continue;
              case 50:
                instance.linked_scenes.Add(global::vim.VimedSceneDesc.DeserializeLengthDelimited(stream));
                continue;
              case 58:
                instance.props_file_name = ProtocolParser.ReadString(stream);
                continue;
              case 66:
                instance.user_props_file_name = ProtocolParser.ReadString(stream);
                continue;
              case 72:
                instance.node_index = (int) ProtocolParser.ReadUInt64(stream);
                continue;
              case 82:
                instance.full_path = ProtocolParser.ReadString(stream);
                continue;
              case 90:
                instance.props_full_path = ProtocolParser.ReadString(stream);
                continue;
              case 98:
                instance.user_props_full_path = ProtocolParser.ReadString(stream);
                continue;
              case 114:
                if (instance.aabb == null)
                {
                    instance.aabb = global::vim.BoundingBoxXYZ.DeserializeLengthDelimited(stream);
                    continue;
                }
                global::vim.BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.aabb);
                continue;
              case 120:
                instance.ref_index = (int) ProtocolParser.ReadUInt64(stream);
                continue;
              default:
                Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                switch (key.Field)
                {
                  case 0:
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                  case 16:
                    if (key.WireType == Wire.LengthDelimited)
                    {
                        instance.ref_scene_id = ProtocolParser.ReadString(stream);
                    }
                    continue;
                  default:
                    ProtocolParser.SkipKey(stream, key);
                    continue;
                }
            }
          }
          if (stream.Position != limit)
            throw new InvalidOperationException("Read past max limit");
          return instance;
        }
        /// <summary>
        /// Encodes the fields in ascending field number. No length prefix is written for the
        /// message itself; callers that nest it add one.
        /// </summary>
        public static void Serialize(Stream stream, global::vim.VimedSceneDesc instance)
        {
          // A null string writes nothing, so on read the property stays null; an empty string is
          // written as a key and a zero length.
          if (instance.file_name != null)
          {
            stream.WriteByte((byte) 10);
            ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.file_name));
          }
          if (instance.import_guid != null)
          {
            stream.WriteByte((byte) 18);
            ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.import_guid));
          }
          if (instance.source_id != null)
          {
            stream.WriteByte((byte) 26);
            ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.source_id));
          }
          if (instance.transform != null)
          {
            stream.WriteByte((byte) 34);
            // The nested message is encoded into a scratch stream first, because its byte count
            // must come before its bytes.
            using (MemoryStream memoryStream = new MemoryStream())
            {
                global::vim.Transform_d.Serialize(memoryStream, instance.transform);
                uint length = (uint) memoryStream.Length;
                ProtocolParser.WriteUInt32(stream, length);
                // GetBuffer returns the scratch stream's whole internal array, which can be longer
                // than the data, so only length bytes are copied.
                stream.Write(memoryStream.GetBuffer(), 0, (int) length);
            }
          }
          if (instance.scene_id != null)
          {
            stream.WriteByte((byte) 42);
            ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.scene_id));
          }
          if (instance.linked_scenes != null)
          {
            // Each child gets its own field 6 key and length prefix, which is what the decoders'
            // case 50 expects, one child per occurrence.
            foreach (VimedSceneDesc sceneDesc in instance.linked_scenes)
            {
                stream.WriteByte((byte) 50);
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    global::vim.VimedSceneDesc.Serialize(memoryStream, sceneDesc);
                    uint length = (uint) memoryStream.Length;
                    ProtocolParser.WriteUInt32(stream, length);
                    stream.Write(memoryStream.GetBuffer(), 0, (int) length);
                }
            }
          }
          if (instance.props_file_name != null)
          {
            stream.WriteByte((byte) 58);
            ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.props_file_name));
          }
          if (instance.user_props_file_name != null)
          {
            stream.WriteByte((byte) 66);
            ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.user_props_file_name));
          }
          // Written even when zero. A negative index is cast to ulong and so takes the full
          // ten-byte varint.
          stream.WriteByte((byte) 72);
          ProtocolParser.WriteUInt64(stream, (ulong) instance.node_index);
          if (instance.full_path != null)
          {
            stream.WriteByte((byte) 82);
            ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.full_path));
          }
          if (instance.props_full_path != null)
          {
            stream.WriteByte((byte) 90);
            ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.props_full_path));
          }
          if (instance.user_props_full_path != null)
          {
            stream.WriteByte((byte) 98);
            ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.user_props_full_path));
          }
          if (instance.aabb != null)
          {
            stream.WriteByte((byte) 114);
            using (MemoryStream memoryStream = new MemoryStream())
            {
                global::vim.BoundingBoxXYZ.Serialize(memoryStream, instance.aabb);
                uint length = (uint) memoryStream.Length;
                ProtocolParser.WriteUInt32(stream, length);
                stream.Write(memoryStream.GetBuffer(), 0, (int) length);
            }
          }
          // Always written; the default -1 becomes 2^64-1 as a ulong, which needs ten varint
          // bytes, and decodes back to -1.
          stream.WriteByte((byte) 120);
          ProtocolParser.WriteUInt64(stream, (ulong) instance.ref_index);
          if (instance.ref_scene_id == null)
            return;
          // The key for field 16 with wire type 2 is (16 << 3) | 2 = 130, which as a varint is
          // 0x82 0x01, the two bytes written here.
          stream.Write(new byte[2]{ (byte) 130, (byte) 1 }, 0, 2);
          ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.ref_scene_id));
        }
        /// <summary>
        /// Encodes into a fresh MemoryStream; ToArray copies just the written bytes, without the
        /// spare capacity GetBuffer would include.
        /// </summary>
        public static byte[] SerializeToBytes(vim.VimedSceneDesc instance)
        {
          using (MemoryStream ms = new MemoryStream())
          {
            global::vim.VimedSceneDesc.Serialize((Stream) ms, instance);
            return ms.ToArray();
          }
        }
    }
    /// <summary>
    /// Message with two optional strings, fields 1 and 2, used as the source field of
    /// CadVimedScene.
    /// </summary>
    public class SceneSrcLocation
    {
        public SceneSrcLocation()
        {
        }
        public string source_name
        {
          get;
          set;
        }
        public string cad_guid
        {
          get;
          set;
        }
        public static vim.SceneSrcLocation Deserialize(Stream stream)
        {
          vim.SceneSrcLocation instance = new vim.SceneSrcLocation();
          vim.SceneSrcLocation.Deserialize(stream, instance);
          return instance;
        }
        public static vim.SceneSrcLocation DeserializeLengthDelimited(Stream stream)
        {
          vim.SceneSrcLocation instance = new vim.SceneSrcLocation();
          vim.SceneSrcLocation.DeserializeLengthDelimited(stream, instance);
          return instance;
        }
        public static vim.SceneSrcLocation DeserializeLength(Stream stream, int length)
        {
          vim.SceneSrcLocation instance = new vim.SceneSrcLocation();
          vim.SceneSrcLocation.DeserializeLength(stream, length, instance);
          return instance;
        }
        public static vim.SceneSrcLocation Deserialize(byte[] buffer)
        {
          vim.SceneSrcLocation instance = new vim.SceneSrcLocation();
          using (MemoryStream ms = new MemoryStream(buffer))
            vim.SceneSrcLocation.Deserialize(ms, instance);
          return instance;
        }
        public static vim.SceneSrcLocation Deserialize(byte[] buffer, vim.SceneSrcLocation instance)
        {
          using (MemoryStream ms = new MemoryStream(buffer))
            return vim.SceneSrcLocation.Deserialize(ms, instance);
        }
        /// <summary>
        /// Reads fields until the stream ends. Field 1 goes to source_name and field 2 to cad_guid;
        /// a later occurrence of either overwrites the earlier one.
        /// </summary>
        public static vim.SceneSrcLocation Deserialize(Stream stream, vim.SceneSrcLocation instance)
        {
          while (true)
          {
            int keyByte = stream.ReadByte();
            if (keyByte != -1)
            {
              // Both known fields are length-delimited with one-byte keys: 10 is (1 << 3) | 2 and
              // 18 is (2 << 3) | 2.
              int tag = keyByte;
              switch (tag)
              {
                case 10:
                  instance.source_name = ProtocolParser.ReadString(stream);
                  continue;
                case 18:
                  instance.cad_guid = ProtocolParser.ReadString(stream);
                  continue;
                default:
                  // Any other key is decoded in full; field 0 is rejected and anything else is
                  // skipped by wire type.
                  Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                  switch (key.Field)
                  {
                    case 0:
                      throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    default:
                      ProtocolParser.SkipKey(stream, key);
                      continue;
                  }
              }
            }
            else
              break;
          }
          return instance;
        }
        /// <summary>
        /// Used when this message is nested inside CadVimedScene: it reads the varint length prefix
        /// and stops at that boundary.
        /// </summary>
        public static vim.SceneSrcLocation DeserializeLengthDelimited(Stream stream, vim.SceneSrcLocation instance)
        {
          long limit = (long) ProtocolParser.ReadUInt32(stream);
          limit += stream.Position;
          while (stream.Position < limit)
          {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
              throw new EndOfStreamException();
            int tag = keyByte;
            switch (tag)
            {
              case 10:
                instance.source_name = ProtocolParser.ReadString(stream);
                continue;
              case 18:
                instance.cad_guid = ProtocolParser.ReadString(stream);
                continue;
              default:
                Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                switch (key.Field)
                {
                  case 0:
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                  default:
                    ProtocolParser.SkipKey(stream, key);
                    continue;
                }
            }
          }
          // Catches a final field whose data ran past the declared length.
          if (stream.Position != limit)
            throw new InvalidOperationException("Read past max limit");
          return instance;
        }
        /// <summary>
        /// Caller-supplied length; the loop stops when Position reaches start plus length.
        /// </summary>
        public static vim.SceneSrcLocation DeserializeLength(Stream stream, int length, vim.SceneSrcLocation instance)
        {
          long limit = stream.Position + (long) length;
          while (stream.Position < limit)
          {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
              throw new EndOfStreamException();
            int tag = keyByte;
            switch (tag)
            {
              case 10:
                instance.source_name = ProtocolParser.ReadString(stream);
                continue;
              case 18:
                instance.cad_guid = ProtocolParser.ReadString(stream);
                continue;
              default:
                Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                switch (key.Field)
                {
                  case 0:
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                  default:
                    ProtocolParser.SkipKey(stream, key);
                    continue;
                }
            }
          }
          if (stream.Position != limit)
            throw new InvalidOperationException("Read past max limit");
          return instance;
        }
        /// <summary>
        /// Null strings are skipped; the early return leaves out field 2 when cad_guid is null.
        /// </summary>
        public static void Serialize(Stream stream, vim.SceneSrcLocation instance)
        {
          if (instance.source_name != null)
          {
            stream.WriteByte((byte) 10);
            ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.source_name));
          }
          if (instance.cad_guid == null)
            return;
          stream.WriteByte((byte) 18);
          ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.cad_guid));
        }
        /// <summary>
        /// Returns the bare message without a length prefix, the form that Deserialize(byte[])
        /// reads.
        /// </summary>
        public static byte[] SerializeToBytes(vim.SceneSrcLocation instance)
        {
          using (MemoryStream ms = new MemoryStream())
          {
            vim.SceneSrcLocation.Serialize((Stream) ms, instance);
            return ms.ToArray();
          }
        }
    }
    /// <summary>
    /// Top-level message tying a source location, a transform and a scene description together; all
    /// three are nested, length-prefixed messages.
    /// </summary>
    public class CadVimedScene
    {
        public CadVimedScene()
        {
        }
        public global::vim.SceneSrcLocation source
        {
          get;
          set;
        }
        public global::vim.Transform_d transform
        {
          get;
          set;
        }
        public global::vim.VimedSceneDesc scene
        {
          get;
          set;
        }
        public static global::vim.CadVimedScene Deserialize(Stream stream)
        {
          global::vim.CadVimedScene instance = new global::vim.CadVimedScene();
          global::vim.CadVimedScene.Deserialize(stream, instance);
          return instance;
        }
        public static global::vim.CadVimedScene DeserializeLengthDelimited(Stream stream)
        {
          global::vim.CadVimedScene instance = new global::vim.CadVimedScene();
          global::vim.CadVimedScene.DeserializeLengthDelimited(stream, instance);
          return instance;
        }
        public static global::vim.CadVimedScene DeserializeLength(Stream stream, int length)
        {
          global::vim.CadVimedScene instance = new global::vim.CadVimedScene();
          global::vim.CadVimedScene.DeserializeLength(stream, length, instance);
          return instance;
        }
        public static global::vim.CadVimedScene Deserialize(byte[] buffer)
        {
          global::vim.CadVimedScene instance = new global::vim.CadVimedScene();
          using (MemoryStream ms = new MemoryStream(buffer))
            global::vim.CadVimedScene.Deserialize(ms, instance);
          return instance;
        }
        public static global::vim.CadVimedScene Deserialize(byte[] buffer, global::vim.CadVimedScene instance)
        {
          using (MemoryStream ms = new MemoryStream(buffer))
            return global::vim.CadVimedScene.Deserialize(ms, instance);
        }
        /// <summary>
        /// Reads to end of stream. Each known field is handed to the nested type's length-delimited
        /// decoder, which reads that field's own length prefix.
        /// </summary>
        public static global::vim.CadVimedScene Deserialize(Stream stream, global::vim.CadVimedScene instance)
        {
          while (true)
          {
            int keyByte = stream.ReadByte();
            if (keyByte != -1)
            {
              int tag = keyByte;
              switch (tag)
              {
                // 10 is field 1, length-delimited. A second occurrence merges into the existing
                // source, so later strings overwrite earlier ones field by field.
                case 10:
                  if (instance.source == null)
                  {
                      instance.source = global::vim.SceneSrcLocation.DeserializeLengthDelimited(stream);
                      continue;
                  }
                  global::vim.SceneSrcLocation.DeserializeLengthDelimited(stream, instance.source);
                  continue;
                case 18:
                  if (instance.transform == null)
                  {
                      instance.transform = global::vim.Transform_d.DeserializeLengthDelimited(stream);
                      continue;
                  }
                  global::vim.Transform_d.DeserializeLengthDelimited(stream, instance.transform);
                  continue;
                // 26 is field 3. The nested VimedSceneDesc decoder sets its ref_index to -1 and
                // fills its list, even when merging into an existing scene.
                case 26:
                  if (instance.scene == null)
                  {
                      instance.scene = global::vim.VimedSceneDesc.DeserializeLengthDelimited(stream);
                      continue;
                  }
                  global::vim.VimedSceneDesc.DeserializeLengthDelimited(stream, instance.scene);
                  continue;
                default:
                  // Keys of fields above 15, or with an unexpected wire type, land here; field 0
                  // is rejected and the rest are skipped.
                  Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                  switch (key.Field)
                  {
                    case 0:
                      throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    default:
                      ProtocolParser.SkipKey(stream, key);
                      continue;
                  }
              }
            }
            else
              break;
          }
          return instance;
        }
        /// <summary>
        /// Nested-message form: the byte count comes first, and decoding stops at the position it
        /// marks.
        /// </summary>
        public static global::vim.CadVimedScene DeserializeLengthDelimited(Stream stream, global::vim.CadVimedScene instance)
        {
          // Read as a 32-bit varint and added to the position after it, giving an absolute end
          // offset within the stream.
          long limit = (long) ProtocolParser.ReadUInt32(stream);
          limit += stream.Position;
          while (stream.Position < limit)
          {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
              throw new EndOfStreamException();
            int tag = keyByte;
            switch (tag)
            {
              case 10:
                if (instance.source == null)
                {
                    instance.source = global::vim.SceneSrcLocation.DeserializeLengthDelimited(stream);
                    continue;
                }
                global::vim.SceneSrcLocation.DeserializeLengthDelimited(stream, instance.source);
                continue;
              case 18:
                if (instance.transform == null)
                {
                    instance.transform = global::vim.Transform_d.DeserializeLengthDelimited(stream);
                    continue;
                }
                global::vim.Transform_d.DeserializeLengthDelimited(stream, instance.transform);
                continue;
              case 26:
                if (instance.scene == null)
                {
                    instance.scene = global::vim.VimedSceneDesc.DeserializeLengthDelimited(stream);
                    continue;
                }
                global::vim.VimedSceneDesc.DeserializeLengthDelimited(stream, instance.scene);
                continue;
              default:
                Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                switch (key.Field)
                {
                  case 0:
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                  default:
                    ProtocolParser.SkipKey(stream, key);
                    continue;
                }
            }
          }
          // Position beyond the limit means a nested field overran this message's declared length.
          if (stream.Position != limit)
            throw new InvalidOperationException("Read past max limit");
          return instance;
        }
        /// <summary>
        /// Decodes exactly length bytes from the current position into the given instance.
        /// </summary>
        public static global::vim.CadVimedScene DeserializeLength(Stream stream, int length, global::vim.CadVimedScene instance)
        {
          long limit = stream.Position + (long) length;
          while (stream.Position < limit)
          {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
              throw new EndOfStreamException();
            int tag = keyByte;
            switch (tag)
            {
              case 10:
                if (instance.source == null)
                {
                    instance.source = global::vim.SceneSrcLocation.DeserializeLengthDelimited(stream);
                    continue;
                }
                global::vim.SceneSrcLocation.DeserializeLengthDelimited(stream, instance.source);
                continue;
              case 18:
                if (instance.transform == null)
                {
                    instance.transform = global::vim.Transform_d.DeserializeLengthDelimited(stream);
                    continue;
                }
                global::vim.Transform_d.DeserializeLengthDelimited(stream, instance.transform);
                continue;
              case 26:
                if (instance.scene == null)
                {
                    instance.scene = global::vim.VimedSceneDesc.DeserializeLengthDelimited(stream);
                    continue;
                }
                global::vim.VimedSceneDesc.DeserializeLengthDelimited(stream, instance.scene);
                continue;
              default:
                Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                switch (key.Field)
                {
                  case 0:
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                  default:
                    ProtocolParser.SkipKey(stream, key);
                    continue;
                }
            }
          }
          if (stream.Position != limit)
            throw new InvalidOperationException("Read past max limit");
          return instance;
        }
        /// <summary>
        /// Each present part is encoded to a scratch stream and written as key, varint length, then
        /// bytes; null parts are omitted entirely.
        /// </summary>
        public static void Serialize(Stream stream, global::vim.CadVimedScene instance)
        {
          if (instance.source != null)
          {
            stream.WriteByte((byte) 10);
            using (MemoryStream memoryStream = new MemoryStream())
            {
                global::vim.SceneSrcLocation.Serialize(memoryStream, instance.source);
                uint length = (uint) memoryStream.Length;
                ProtocolParser.WriteUInt32(stream, length);
                stream.Write(memoryStream.GetBuffer(), 0, (int) length);
            }
          }
          if (instance.transform != null)
          {
            stream.WriteByte((byte) 18);
            using (MemoryStream memoryStream = new MemoryStream())
            {
                global::vim.Transform_d.Serialize(memoryStream, instance.transform);
                uint length = (uint) memoryStream.Length;
                ProtocolParser.WriteUInt32(stream, length);
                stream.Write(memoryStream.GetBuffer(), 0, (int) length);
            }
          }
          // A null scene ends the output here, since field 3 is the last one.
          if (instance.scene == null)
            return;
          stream.WriteByte((byte) 26);
          // The scene's own Serialize writes its nested transform, bounding box and linked scenes
          // recursively into this scratch stream before its total length is known.
          using (MemoryStream memoryStream = new MemoryStream())
          {
            global::vim.VimedSceneDesc.Serialize(memoryStream, instance.scene);
            uint length = (uint) memoryStream.Length;
            ProtocolParser.WriteUInt32(stream, length);
            stream.Write(memoryStream.GetBuffer(), 0, (int) length);
          }
        }
        /// <summary>
        /// Produces the top-level encoding without an outer length prefix, which matches
        /// Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(vim.CadVimedScene instance)
        {
          using (MemoryStream ms = new MemoryStream())
          {
            global::vim.CadVimedScene.Serialize((Stream) ms, instance);
            return ms.ToArray();
          }
        }
    }
}
