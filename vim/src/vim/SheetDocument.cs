/*
 * Reads and writes a sheet document record, an id string plus a nested Transform_d, in the
 * protocol buffers wire format through SilentOrbit's ProtocolParser. The same field loop appears
 * three times: Deserialize stops at end of stream, DeserializeLengthDelimited first reads a varint
 * byte count, and DeserializeLength bounds the read with a count from the caller. The remaining
 * overloads create an instance or wrap a byte array and forward to these. Reading merges into the
 * given instance and resets nothing, so a field absent from the input keeps its prior value.
 * Serialize omits any null field.
 */
namespace vim {
    using System;

    public class SheetDocument {

        /// <summary>
        /// Field 1, a UTF-8 string under key 10 = 1 &lt;&lt; 3 | 2.
        /// </summary>
        public string id { get; set; }

        /// <summary>
        /// Field 2, a nested message under key 18 = 2 &lt;&lt; 3 | 2.
        /// </summary>
        public Transform_d transform { get; set; }

        /// <summary>
        /// Consumes the stream to its end as one message.
        /// </summary>
        static public SheetDocument Deserialize(System.IO.Stream stream) {
            var instance = new SheetDocument();
            SheetDocument.Deserialize(stream, instance);
            return instance;
        }
        /// <summary>
        /// Expects a varint byte count ahead of the fields, the form Serialize produces for nested
        /// messages.
        /// </summary>
        static public SheetDocument DeserializeLengthDelimited(System.IO.Stream stream) {
            SheetDocument instance = new SheetDocument();
            SheetDocument.DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        /// <summary>
        /// Reads exactly length bytes from the current position.
        /// </summary>
        static public SheetDocument DeserializeLength(System.IO.Stream stream, int length) {
            SheetDocument instance = new SheetDocument();
            SheetDocument.DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps the array in a MemoryStream that is disposed after reading.
        /// </summary>
        static public SheetDocument Deserialize(byte[] buffer) {
            SheetDocument instance = new SheetDocument();
            using (var ms = new System.IO.MemoryStream(buffer))
                SheetDocument.Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills an existing instance from the array and returns that same object.
        /// </summary>
        static public SheetDocument Deserialize(byte[] buffer, SheetDocument instance) {
            using (var ms = new System.IO.MemoryStream(buffer))
                SheetDocument.Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reads keys until ReadByte reports end of stream, which counts as a normal end. Unlike
        /// SViewPoint's readers, no field is reset first.
        /// </summary>
        static public SheetDocument Deserialize(System.IO.Stream stream, SheetDocument instance) {
            while (true) {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte) {
                    case 10: {
                        // single field element      1 : @field.Name
                        instance.id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

                        continue;
                    }
                    // A transform already on the instance is filled in place, so existing
                    // references to it stay valid.
                    case 18: {
                        // single field element      2 : @field.Name
                        if (instance.transform == null)
                            instance.transform = Transform_d.DeserializeLengthDelimited(stream);
                        else
                            Transform_d.DeserializeLengthDelimited(stream, instance.transform);

                        continue;
                    }
                }

                // Any other byte is parsed as a full key. Field 0 means the stream is misaligned
                // and throws, and every other field is skipped by its wire type.
                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field) {
                    default:
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }

            return instance;
        }

        static public SheetDocument DeserializeLengthDelimited(System.IO.Stream stream, SheetDocument instance) {
            long limit = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            // Example: a prefix of 30 read when Position is then 4 sets the limit to 34.
            limit = limit + stream.Position;
            while (true) {

                // Stopping exactly on the limit ends the message, and overshooting it throws. A
                // prefix of 0 leaves the instance unchanged.
                if (stream.Position >= limit) {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                // End of stream before the limit means the message was truncated.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte) {
                    case 10: {
                        // single field element      1 : @field.Name
                        instance.id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

                        continue;
                    }
                    case 18: {
                        // single field element      2 : @field.Name
                        if (instance.transform == null)
                            instance.transform = Transform_d.DeserializeLengthDelimited(stream);
                        else
                            Transform_d.DeserializeLengthDelimited(stream, instance.transform);

                        continue;
                    }
                }

                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field) {
                    default:
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }

            return instance;
        }

        /// <summary>
        /// The caller gives the byte count directly, so no prefix is read. A length of 0 returns
        /// the instance untouched.
        /// </summary>
        static public SheetDocument DeserializeLength(System.IO.Stream stream, int length, SheetDocument instance) {
            long limit = stream.Position + length;
            while (true) {

                if (stream.Position >= limit) {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte) {
                    case 10: {
                        // single field element      1 : @field.Name
                        instance.id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

                        continue;
                    }
                    case 18: {
                        // single field element      2 : @field.Name
                        if (instance.transform == null)
                            instance.transform = Transform_d.DeserializeLengthDelimited(stream);
                        else
                            Transform_d.DeserializeLengthDelimited(stream, instance.transform);

                        continue;
                    }
                }

                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field) {
                    default:
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }

            return instance;
        }

        /// <summary>
        /// A document with both fields null produces zero bytes, which every reader above accepts
        /// as an empty message.
        /// </summary>
        static public void Serialize(System.IO.Stream stream, SheetDocument instance) {
            if (instance.id != null) {
                stream.WriteByte(10);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.id));
            }

            if (instance.transform != null) {
                stream.WriteByte(18);
                // Buffered first so the nested length can be written before the transform's bytes.
                using (var data = new System.IO.MemoryStream()) {
                    Transform_d.Serialize(data, instance.transform);
                    uint pbHelperSize = (uint)data.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, pbHelperSize);
                    // Only pbHelperSize bytes are copied, because GetBuffer can return a longer
                    // backing array.
                    stream.Write(data.GetBuffer(), 0, (int)pbHelperSize);
                }
            }
        }

        /// <summary>
        /// Returns the bare message with no length prefix. Read it back with Deserialize(byte[]),
        /// not the length-delimited reader.
        /// </summary>
        static public byte[] SerializeToBytes(SheetDocument instance) {
            byte[] pbHelperResult;
            using (var stream = new System.IO.MemoryStream()) {
                SheetDocument.Serialize(stream, instance);
                pbHelperResult = stream.ToArray();
            }
            return pbHelperResult;
        }

    } // SheetDocument

} // Vim
/*
SheetDocument
id
transform
*/
