/*
 * SurfaceDef describes one surface by its format, material index, index count and light map index,
 * and converts it to and from protocol buffer wire format. All four fields are varints. The
 * deserializers reset format and material_index to defaults, then read tagged fields until the end
 * of the stream, a length prefix read first, or a length the caller gives. Serialize writes the
 * fields in tag order, and SerializeToBytes returns the result as a byte array.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::SilentOrbit.ProtocolBuffers;

namespace vim {

    public class SurfaceDef {
        /// <summary>
        /// UNCOMPRESSED16 is both the only member and the default, so any other value can only
        /// arise from an unchecked cast of a wire number.
        /// </summary>
        public enum Format {
            UNCOMPRESSED16 = 0,
        }

        public SurfaceDef.Format format {
            get; set;
        }

        /// <summary>
        /// Every deserializer sets this to -1 before reading, so -1 after a read means field 2 was
        /// absent.
        /// </summary>
        public int material_index {
            get; set;
        }

        /// <summary>
        /// The deserializers do not reset this. If field 3 is absent it keeps the instance's
        /// earlier value, which is 0 on a new instance. lightmap_index follows the same rule.
        /// </summary>
        public int indicesCount {
            get; set;
        }

        public int lightmap_index {
            get; set;
        }

        public static SurfaceDef Deserialize(System.IO.Stream stream)
        {
            var instance = new SurfaceDef();
            Deserialize(stream, instance);
            return instance;
        }

        public static SurfaceDef DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new SurfaceDef();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SurfaceDef DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new SurfaceDef();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Treats the whole buffer as one message with no length prefix.
        /// </summary>
        public static SurfaceDef Deserialize(byte[] buffer)
        {
            var instance = new SurfaceDef();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Decodes into the given instance. Fields missing from the buffer keep their earlier
        /// values, except format and material_index, which are reset.
        /// </summary>
        public static SurfaceDef Deserialize(byte[] buffer, SurfaceDef instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reads fields until the stream ends. End of stream is the only normal stop, so nothing
        /// may follow the message.
        /// </summary>
        public static SurfaceDef Deserialize(System.IO.Stream stream, SurfaceDef instance)
        {
            instance.format = SurfaceDef.Format.UNCOMPRESSED16;
            instance.material_index = -1;
            while (true)
            {
                int key_byte = stream.ReadByte();
                if (key_byte == -1)
                    break;
                
                // Key bytes 8, 16, 24 and 32 are fields 1 to 4 with the varint wire type, since
                // each is (field << 3) | 0.
                switch (key_byte)
                {
                    default:
                    {
                        // Any other key, including a multi-byte one, is decoded in full and its
                        // value skipped, so unknown fields are tolerated. Field 0 is never valid
                        // and is rejected.
                        var key = pb::ProtocolParser.ReadKey((byte)key_byte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        pb::ProtocolParser.SkipKey(stream, key);
                        continue;
                    }
                    case 8:
                    {
                        // There is no range check, so an unknown wire number is stored as an
                        // undefined Format value.
                        instance.format = (SurfaceDef.Format)pb::ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                    case 16:
                    {
                        // The cast to int truncates the 64-bit varint. This lets a sign-extended
                        // negative written by Serialize, such as -1, read back unchanged.
                        instance.material_index = (int)pb::ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                    case 24:
                    {
                        instance.indicesCount = (int)pb::ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                    case 32:
                    {
                        instance.lightmap_index = (int)pb::ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                }
            }

            return instance;
        }
        
        /// <summary>
        /// Handles fields the same way, but stops at a varint length prefix read first. The stream
        /// must report Position.
        /// </summary>
        public static SurfaceDef DeserializeLengthDelimited(System.IO.Stream stream, SurfaceDef instance)
        {
            instance.format = SurfaceDef.Format.UNCOMPRESSED16;
            instance.material_index = -1;
            long limit = pb::ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Stopping exactly on the limit ends the message. Passing it means a field ran
                // over the declared length.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    
                    throw new System.InvalidOperationException("Read past max limit");
                }
                // Input that ends before the limit is an error here.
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
                        instance.format = (SurfaceDef.Format)pb::ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                    case 16:
                    {
                        instance.material_index = (int)pb::ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                    case 24:
                    {
                        instance.indicesCount = (int)pb::ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                    case 32:
                    {
                        instance.lightmap_index = (int)pb::ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                }
            }

            return instance;
        }
    
        /// <summary>
        /// Stops at a length the caller passes in: a length of 8 at Position 20 stops at 28.
        /// </summary>
        public static SurfaceDef DeserializeLength(System.IO.Stream stream, int length, SurfaceDef instance)
        {
            instance.format = SurfaceDef.Format.UNCOMPRESSED16;
            instance.material_index = -1;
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
                        instance.format = (SurfaceDef.Format)pb::ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                    case 16:
                    {
                        instance.material_index = (int)pb::ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                    case 24:
                    {
                        instance.indicesCount = (int)pb::ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                    case 32:
                    {
                        instance.lightmap_index = (int)pb::ProtocolParser.ReadUInt64(stream);
                        break;
                    }
                }
            }

            return instance;
        }

        public static void Serialize(System.IO.Stream stream, SurfaceDef instance)
        {
            // Format is left out when it equals the default. With the only defined member it is
            // never written, and readers restore it as UNCOMPRESSED16.
            if(instance.format != SurfaceDef.Format.UNCOMPRESSED16)
            {
                stream.WriteByte(8);
                pb::ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
            }
            stream.WriteByte(16);
            // The other three fields are always written. A material_index of -1 is sign-extended
            // to ulong and takes ten varint bytes.
            pb::ProtocolParser.WriteUInt64(stream, (ulong)instance.material_index);
            stream.WriteByte(24);
            pb::ProtocolParser.WriteUInt64(stream, (ulong)instance.indicesCount);
            stream.WriteByte(32);
            pb::ProtocolParser.WriteUInt64(stream, (ulong)instance.lightmap_index);
        }
        
        /// <summary>
        /// ToArray returns only the written bytes, which suits Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(SurfaceDef instance)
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
