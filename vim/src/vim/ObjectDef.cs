/*
 * ObjectDef holds one scene object's rotation, position, scale, type, mesh index, ambient colors,
 * light maps and semantic type, and converts it to and from protocol buffer wire format. Each
 * Deserialize variant creates or takes an instance, sets its defaults, then reads tagged fields
 * until its stop point. That stop point is the end of the stream, a varint length prefix read
 * first, or a length the caller gives. Serialize writes the fields in tag order, putting each
 * sub-message behind its byte length, and SerializeToBytes wraps it in a memory stream. Two static
 * helpers map the Type enum to a display name and to a layer number.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::SilentOrbit.ProtocolBuffers;

namespace vim {

    public class ObjectDef {
        /// <summary>
        /// Rotation, position and scale are plain fields rather than properties, which lets the
        /// deserializers pass them by ref to the nested readers.
        /// </summary>
        public Matrix3x3 rotation;
    
        public Vector3 position;
    
        public Vector3 scale;
    
        /// <summary>
        /// Stays null until a deserializer runs. Each deserializer creates the list only when it is
        /// null, so reading into a reused instance adds to the colors already there. Serialize
        /// skips a null list.
        /// </summary>
        public System.Collections.Generic.List<Color> ambientCube = null;

        public ObjectDef.Type objectType {
            get; set;
        }

        public int mesh_index {
            get; set;
        }

        /// <summary>
        /// Follows the same rule as ambientCube: a deserializer creates it when null and adds to it
        /// otherwise, and Serialize skips it when null.
        /// </summary>
        public System.Collections.Generic.List<LightMapDef> lightMaps {
            get; set;
        }

        /// <summary>
        /// Every deserializer sets this to -1 before reading, so -1 after a read means field 8 was
        /// absent from the input.
        /// </summary>
        public int semanticType {
            get; set;
        }

        /// <summary>
        /// Returns a display name for each Type member. A value outside the enum can come from the
        /// unchecked cast of a wire number; it falls through to "Unknown", so wire value 20 gives
        /// "Unknown".
        /// </summary>
        public static string type2string(ObjectDef.Type value) {
            switch (value) {
                case ObjectDef.Type.TOPOGRAPHY: return "Topography";
                case ObjectDef.Type.WALLS: return "Walls";
                case ObjectDef.Type.FLOORS: return "Floors";
                case ObjectDef.Type.CEILINGS: return "Ceilings";
                case ObjectDef.Type.ROOFS: return "Roofs";
                case ObjectDef.Type.PADS: return "Pads";
                case ObjectDef.Type.STAIRS: return "Stairs";
                case ObjectDef.Type.COLUMNS: return "Columns";
                case ObjectDef.Type.RAILINGS: return "Railings";
                case ObjectDef.Type.DOORS: return "Doors";
                case ObjectDef.Type.eWINDOWS: return "Windows";
                case ObjectDef.Type.FURNITURE: return "Furniture";
                case ObjectDef.Type.PLANTING: return "Planting";
                case ObjectDef.Type.ENTOURAGE: return "Entourage";
                case ObjectDef.Type.ACCESSORIES: return "Accessories";
                case ObjectDef.Type.ANOTHER: return "Another";
                case ObjectDef.Type.LIGHTS: return "Lights";
            }
            return "Unknown";
        }

        /// <summary>
        /// Members TOPOGRAPHY through RAILINGS (0 to 8) map to layer 9. DOORS through LIGHTS, and
        /// any value outside the enum, map to 8.
        /// </summary>
        public static int type2ObjectLayer(ObjectDef.Type value) {
            switch (value) {
                case ObjectDef.Type.TOPOGRAPHY: return 9;
                case ObjectDef.Type.WALLS: return 9;
                case ObjectDef.Type.FLOORS: return 9;
                case ObjectDef.Type.CEILINGS: return 9;
                case ObjectDef.Type.ROOFS: return 9;
                case ObjectDef.Type.PADS: return 9;
                case ObjectDef.Type.STAIRS: return 9;
                case ObjectDef.Type.COLUMNS: return 9;
                case ObjectDef.Type.RAILINGS: return 9;
                case ObjectDef.Type.DOORS: return 8;
                case ObjectDef.Type.eWINDOWS: return 8;
                case ObjectDef.Type.FURNITURE: return 8;
                case ObjectDef.Type.PLANTING: return 8;
                case ObjectDef.Type.ENTOURAGE: return 8;
                case ObjectDef.Type.ACCESSORIES: return 8;
                case ObjectDef.Type.ANOTHER: return 8;
                case ObjectDef.Type.LIGHTS: return 8;
            }
            return 8;
        }

        /// <summary>
        /// These numbers are the values written for field 1 on the wire, so changing them changes
        /// how stored data decodes.
        /// </summary>
        public enum Type {
            TOPOGRAPHY = 0,
            WALLS = 1,
            FLOORS = 2,
            CEILINGS = 3,
            ROOFS = 4,
            PADS = 5,
            STAIRS = 6,
            COLUMNS = 7,
            RAILINGS = 8,
            DOORS = 9,
            eWINDOWS = 10,
            FURNITURE = 11,
            PLANTING = 12,
            ENTOURAGE = 13,
            ACCESSORIES = 14,
            ANOTHER = 15,
            LIGHTS = 16,
        }

        /// <summary>
        /// Reads fields into a fresh instance until the stream ends.
        /// </summary>
        public static ObjectDef Deserialize(System.IO.Stream stream)
        {
            var instance = new ObjectDef();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a varint byte length first, then exactly that many bytes of fields.
        /// </summary>
        public static ObjectDef DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new ObjectDef();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Works like DeserializeLengthDelimited, except the caller supplies the length instead of
        /// it being read from the stream.
        /// </summary>
        public static ObjectDef DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new ObjectDef();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Treats the whole buffer as one message with no length prefix.
        /// </summary>
        public static ObjectDef Deserialize(byte[] buffer)
        {
            var instance = new ObjectDef();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reuses the given instance, so its lists keep their existing entries and gain the decoded
        /// ones.
        /// </summary>
        public static ObjectDef Deserialize(byte[] buffer, ObjectDef instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Defaults come first. objectType ANOTHER matches what Serialize leaves out, and
        /// semanticType starts at -1. mesh_index, rotation, position and scale are not reset, so
        /// they keep the instance's earlier values when their fields are absent.
        /// </summary>
        public static ObjectDef Deserialize(System.IO.Stream stream, ObjectDef instance)
        {
            instance.objectType = ObjectDef.Type.ANOTHER;
            if(instance.ambientCube == null)
                instance.ambientCube = new System.Collections.Generic.List<Color>();
            if(instance.lightMaps == null)
                instance.lightMaps = new System.Collections.Generic.List<LightMapDef>();
            instance.semanticType = -1;
            while (true)
            {
                // End of stream is the only normal stop for this variant, so the stream must hold
                // nothing after the message.
                int key_byte = stream.ReadByte();
                if (key_byte == -1)
                    break;
                
                // Each single key byte is (field number << 3) | wire type. 8, 16 and 64 are fields
                // 1, 2 and 8 as varints. 26, 34, 42, 50 and 58 are fields 3 to 7 as
                // length-delimited sub-messages.
                switch (key_byte)
                {
                    default:
                    {
                        // Any other key, including a multi-byte key for a larger field number, is
                        // decoded in full and its value skipped, so unknown fields are tolerated.
                        // Field 0 is never valid and is rejected.
                        var key = pb::ProtocolParser.ReadKey((byte)key_byte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        pb::ProtocolParser.SkipKey(stream, key);
                        continue;
                    }
                    case 8:
                    {
                        // The varint is cast straight to the enum with no range check.
                        instance.objectType = (ObjectDef.Type)pb::ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                    case 16:
                    {
                        // The cast to int truncates the 64-bit varint. A negative value written by
                        // Serialize as a sign-extended ulong comes back unchanged: -1 is read as
                        // 18446744073709551615 and casts back to -1.
                        instance.mesh_index = (int)pb::ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                    case 26:
                    {
                        // Decodes into the existing field by ref rather than assigning a new
                        // value.
                        Matrix3x3.DeserializeLengthDelimited(stream, ref instance.rotation);
                        break;
                    }
                    case 34:
                    {
                        Vector3.DeserializeLengthDelimited(stream, ref instance.position);
                        break;
                    }
                    case 42:
                    {
                        Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
                        break;
                    }
                    case 50:
                        // This is a repeated field: each occurrence of tag 50 adds one Color, in
                        // stream order.
                        instance.ambientCube.Add(Color.DeserializeLengthDelimited(stream));
                        break;
                    case 58:
                        // This is a repeated field: each occurrence of tag 58 adds one
                        // LightMapDef, in stream order.
                        instance.lightMaps.Add(LightMapDef.DeserializeLengthDelimited(stream));
                        break;
                    case 64:
                    {
                        instance.semanticType = (int)pb::ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                }
            }

            return instance;
        }
        
        /// <summary>
        /// Handles fields the same way as the stream-to-end variant, but stops at the length
        /// prefix, so it can read a message embedded in a larger stream. The stream must report
        /// Position.
        /// </summary>
        public static ObjectDef DeserializeLengthDelimited(System.IO.Stream stream, ObjectDef instance)
        {
            instance.objectType = ObjectDef.Type.ANOTHER;
            if(instance.ambientCube == null)
                instance.ambientCube = new System.Collections.Generic.List<Color>();
            if(instance.lightMaps == null)
                instance.lightMaps = new System.Collections.Generic.List<LightMapDef>();
            instance.semanticType = -1;
            // The length becomes an absolute position. A prefix of 10, read when Position is then
            // 100, gives a limit of 110.
            long limit = pb::ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Landing exactly on the limit ends the message. Being past it means a field ran
                // over the declared length, and that is an error.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    
                    throw new System.InvalidOperationException("Read past max limit");
                }
                // Running out of input before the limit is an error here, unlike in the
                // stream-to-end variant.
                int key_byte = stream.ReadByte();
                if (key_byte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (key_byte)
                {
                    default:
                    {
                        var key = pb::ProtocolParser.ReadKey((byte)key_byte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        pb::ProtocolParser.SkipKey(stream, key);
                        continue;
                    }
                    case 8:
                    {
                        instance.objectType = (ObjectDef.Type)pb::ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                    case 16:
                    {
                        instance.mesh_index = (int)pb::ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                    case 26:
                    {
                        Matrix3x3.DeserializeLengthDelimited(stream, ref instance.rotation);
                        break;
                    }
                    case 34:
                    {
                        Vector3.DeserializeLengthDelimited(stream, ref instance.position);
                        break;
                    }
                    case 42:
                    {
                        Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
                        break;
                    }
                    case 50:
                        instance.ambientCube.Add(Color.DeserializeLengthDelimited(stream));
                        break;
                    case 58:
                        instance.lightMaps.Add(LightMapDef.DeserializeLengthDelimited(stream));
                        break;
                    case 64:
                    {
                        instance.semanticType = (int)pb::ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                }
            }

            return instance;
        }
    
        /// <summary>
        /// Bounded like DeserializeLengthDelimited, but the byte count is passed in, for callers
        /// that have already read the length.
        /// </summary>
        public static ObjectDef DeserializeLength(System.IO.Stream stream, int length, ObjectDef instance)
        {
            instance.objectType = ObjectDef.Type.ANOTHER;
            if(instance.ambientCube == null)
                instance.ambientCube = new System.Collections.Generic.List<Color>();
            if(instance.lightMaps == null)
                instance.lightMaps = new System.Collections.Generic.List<LightMapDef>();
            instance.semanticType = -1;
            // A length of 12 at Position 40 stops reading at 52.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int key_byte = stream.ReadByte();
                if (key_byte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (key_byte)
                {
                    default:
                    {
                        var key = pb::ProtocolParser.ReadKey((byte)key_byte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        pb::ProtocolParser.SkipKey(stream, key);
                        continue;
                    }
                    case 8:
                    {
                        instance.objectType = (ObjectDef.Type)pb::ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                    case 16:
                    {
                        instance.mesh_index = (int)pb::ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                    case 26:
                    {
                        Matrix3x3.DeserializeLengthDelimited(stream, ref instance.rotation);
                        break;
                    }
                    case 34:
                    {
                        Vector3.DeserializeLengthDelimited(stream, ref instance.position);
                        break;
                    }
                    case 42:
                    {
                        Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
                        break;
                    }
                    case 50:
                        instance.ambientCube.Add(Color.DeserializeLengthDelimited(stream));
                        break;
                    case 58:
                        instance.lightMaps.Add(LightMapDef.DeserializeLengthDelimited(stream));
                        break;
                    case 64:
                    {
                        instance.semanticType = (int)pb::ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                }
            }

            return instance;
        }

        /// <summary>
        /// Writes fields in tag order. Only objectType is conditional: it is left out when it
        /// equals ANOTHER, the deserializers' default, so it still reads back as ANOTHER.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, ObjectDef instance)
        {
            if(instance.objectType != ObjectDef.Type.ANOTHER)
            {
                stream.WriteByte(8);
                pb::ProtocolParser.WriteUInt64(stream, (ulong)instance.objectType);
            }
            stream.WriteByte(16);
            // A negative int is cast to ulong with sign extension and takes ten varint bytes.
            pb::ProtocolParser.WriteUInt64(stream, (ulong)instance.mesh_index);
            stream.WriteByte(26);
            // Each sub-message is written to a temporary stream first, because its byte length
            // must come before it as a varint.
            using (var ms = new System.IO.MemoryStream())
            {
                Matrix3x3.Serialize(ms, instance.rotation);
                uint size = (uint)ms.Length;
                pb::ProtocolParser.WriteUInt32(stream, size);
                // GetBuffer can return a buffer longer than the data, so only size bytes are
                // copied.
                stream.Write(ms.GetBuffer(), 0, (int)size);
            }
            stream.WriteByte(34);
            using (var ms = new System.IO.MemoryStream())
            {
                Vector3.Serialize(ms, instance.position);
                uint size = (uint)ms.Length;
                pb::ProtocolParser.WriteUInt32(stream, size);
                stream.Write(ms.GetBuffer(), 0, (int)size);
            }
            stream.WriteByte(42);
            using (var ms = new System.IO.MemoryStream())
            {
                Vector3.Serialize(ms, instance.scale);
                uint size = (uint)ms.Length;
                pb::ProtocolParser.WriteUInt32(stream, size);
                stream.Write(ms.GetBuffer(), 0, (int)size);
            }
            // Each element gets one key byte plus a length-prefixed Color. An empty list writes
            // nothing.
            if (instance.ambientCube != null)
            {
                foreach (var i in instance.ambientCube)
                {
                    stream.WriteByte(50);
                    using (var ms = new System.IO.MemoryStream())
                    {
                        Color.Serialize(ms, i);
                        uint size = (uint)ms.Length;
                        pb::ProtocolParser.WriteUInt32(stream, size);
                        stream.Write(ms.GetBuffer(), 0, (int)size);
                    }
                }
            }
            if (instance.lightMaps != null)
            {
                foreach (var i in instance.lightMaps)
                {
                    stream.WriteByte(58);
                    using (var ms = new System.IO.MemoryStream())
                    {
                        LightMapDef.Serialize(ms, i);
                        uint size = (uint)ms.Length;
                        pb::ProtocolParser.WriteUInt32(stream, size);
                        stream.Write(ms.GetBuffer(), 0, (int)size);
                    }
                }
            }
            // semanticType is always written, including the -1 default. That goes out as a
            // ten-byte varint and reads back as -1.
            stream.WriteByte(64);
            pb::ProtocolParser.WriteUInt64(stream, (ulong)instance.semanticType);
        }
        
        /// <summary>
        /// ToArray returns only the written bytes, which suits Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(ObjectDef instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
    
}

#endregion

#pragma warning restore 1591, 0612, 3021, 8981
