/*
 * Reads and writes a three-flag permission record in the protocol buffer wire format, with each
 * flag a one-byte bool under key 8, 16 or 24. The value-returning entry points build a zeroed
 * struct and pass it by ref to one of two core readers. Deserialize(stream, ref) reads until end
 * of stream, and DeserializeLength reads a fixed byte count. DeserializeLengthDelimited first
 * reads that count from a varint prefix. Serialize writes all three flags in field order, and
 * SerializeToBytes collects that output into an array.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace vim
{

    /// <summary>
    /// Three access flags as a value type. Deserialize variants take it by ref so that the caller's
    /// copy is filled.
    /// </summary>
    [global::System.Serializable]
    public struct SPermission
    {
        public bool author { get; set; }
        public bool assigned { get; set; }
        public bool user { get; set; }

        /// <summary>
        /// Consumes the stream to its end, so the stream must hold one record and nothing after it.
        /// A zero-length stream yields all three flags false.
        /// </summary>
        public static SPermission Deserialize(global::System.IO.Stream stream)
        {
            var instance = new SPermission();
            // The ref is what lets the reader fill this local. A struct passed by value would be
            // copied, and the fills would be lost.
            SPermission.Deserialize(stream, ref instance);
            return instance;
        }

        public static SPermission DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new SPermission();
            SPermission.DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        public static SPermission DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new SPermission();
            SPermission.DeserializeLength(stream, length, ref instance);
            return instance;
        }

        /// <summary>
        /// The MemoryStream over the whole buffer ends where the array ends. That gives the
        /// end-of-stream stop that Deserialize(stream, ref) relies on.
        /// </summary>
        public static SPermission Deserialize(byte[] buffer)
        {
            var instance = new SPermission();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                SPermission.Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Updates the caller's struct through ref, and the returned value is a separate copy of
        /// it.
        /// </summary>
        public static SPermission Deserialize(byte[] buffer, ref SPermission instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                SPermission.Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Keys 8, 16 and 24 are fields 1, 2 and 3 as varints. Flags missing from the stream keep
        /// their current value (false for a new struct).
        /// </summary>
        public static SPermission Deserialize(global::System.IO.Stream stream, ref SPermission instance)
        {
            while (true)
            {
                // A -1 from ReadByte is the only normal exit. Reaching it between fields is a
                // clean end of the record.
                int rawKey = stream.ReadByte();
                if (rawKey == -1)
                    break;
                byte key = (byte)rawKey;
                switch (key)
                {
                    case 8:
                        instance.author = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 16:
                        instance.assigned = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 24:
                        instance.user = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    default:
                        // Unknown or multi-byte keys are decoded and their payload skipped, so
                        // extra fields from other senders are tolerated.
                        global::SilentOrbit.ProtocolBuffers.Key key1 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)rawKey, stream);
                        // Key byte 0, or any key whose field number decodes to 0, ends parsing
                        // with an IOException instead of being skipped.
                        if (key1.Field == 0U)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key1);
                        continue;
                }
            }
            return instance;
        }

        public static SPermission DeserializeLengthDelimited(global::System.IO.Stream stream, ref SPermission instance)
        {
            // The varint prefix gives the byte count of the record that follows. After it is read,
            // the stream position is just past the prefix, so DeserializeLength measures its limit
            // from the first key.
            long num = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            return SPermission.DeserializeLength(stream, (int)num, ref instance);
        }

        /// <summary>
        /// Needs a seekable stream; reading stops exactly at Position + length, and overrunning it
        /// or hitting end of stream throws.
        /// </summary>
        public static SPermission DeserializeLength(global::System.IO.Stream stream, int length, ref SPermission instance)
        {
            // Example: at Position 10 with length 6, limit is 16. The six bytes 08 01 10 00 18 01
            // end exactly at 16, and the loop breaks. A length of 0 returns the instance
            // untouched.
            long limit = stream.Position + (long)length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    // Position can only pass the limit when a field's bytes straddle it, which
                    // means the length prefix and the contents disagree.
                    if (stream.Position != limit)
                        throw new global::System.InvalidOperationException("Read past max limit");
                    else
                        break;
                }
                int keyByte = stream.ReadByte();
                // End of stream before the limit means the record is shorter than its declared
                // length.
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch ((byte)keyByte)
                {
                    case 8:
                        instance.author = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 16:
                        instance.assigned = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 24:
                        instance.user = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    default:
                        global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0U)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// All three flags are always written, so a serialized permission is always 6 bytes: three
        /// one-byte keys and three one-byte bools.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, SPermission instance)
        {
            // Example: author true, assigned false and user true write 08 01 10 00 18 01.
            stream.WriteByte((byte)8);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.author);
            stream.WriteByte((byte)16);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.assigned);
            stream.WriteByte((byte)24);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.user);
        }

        public static byte[] SerializeToBytes(SPermission instance)
        {
            using (var ms = new global::System.IO.MemoryStream())
            {
                SPermission.Serialize(ms, instance);
                // Unlike GetBuffer, ToArray copies only the written bytes, so the result has
                // exactly the serialized length.
                return ms.ToArray();
            }
        }
    }
}
