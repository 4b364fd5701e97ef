/*
 * Converts an eight-field message to and from the Protocol Buffers wire format using SilentOrbit's
 * ProtocolParser, including a nested ExportParams message and a repeated list of 64-bit values.
 * Three parse loops share one field mapping and differ in where they stop: at end of stream, at
 * the end given by a length prefix read first, or after a caller-given length. The other
 * Deserialize overloads create an instance or wrap a byte array and forward to those loops.
 * Parsing into an existing instance merges: fields present in the input overwrite, the nested
 * message merges and list values append. Serialize writes fields in field-number order.
 */
using System.Collections.Generic;
using System.IO;

namespace vim
{
    public class ImportLocalLocation
    {
        public int cad_host_app_id { get; set; }

        public string cad_id { get; set; }

        public string cad_file_path { get; set; }

        /// <summary>
        /// Nested message carried as field 4; it stays null unless set by the caller or read from
        /// input, and Serialize omits it when null.
        /// </summary>
        public global::vim.ExportParams export_params { get; set; }

        public bool commit { get; set; }

        public long time_of_day { get; set; }

        public int days_of_week { get; set; }

        /// <summary>
        /// Repeated field 8; each value travels under its own key byte, so a list of three values
        /// costs three keys on the wire. The parse loops create the list when null and then append
        /// to it.
        /// </summary>
        public List<long> days_exclude { get; set; }

        /// <summary>
        /// Parses a fresh instance from the current position until the stream ends, so the stream
        /// must hold this message and nothing after it.
        /// </summary>
        public static ImportLocalLocation Deserialize(Stream stream)
        {
            vim.ImportLocalLocation instance = new vim.ImportLocalLocation();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Parses a fresh instance whose bytes are preceded by a length prefix, as this message
        /// appears when nested inside another; reading stops at the end of that length rather than
        /// at end of stream.
        /// </summary>
        public static ImportLocalLocation DeserializeLengthDelimited(Stream stream)
        {
            vim.ImportLocalLocation instance = new vim.ImportLocalLocation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Parses a fresh instance from exactly length bytes, for callers that already know the
        /// size.
        /// </summary>
        public static ImportLocalLocation DeserializeLength(Stream stream, int length)
        {
            vim.ImportLocalLocation instance = new vim.ImportLocalLocation();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps the whole array in a MemoryStream, so every byte of buffer is treated as one
        /// message.
        /// </summary>
        public static ImportLocalLocation Deserialize(byte[] buffer)
        {
            vim.ImportLocalLocation instance = new vim.ImportLocalLocation();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges the array's contents into the supplied instance and returns that same object.
        /// </summary>
        public static ImportLocalLocation Deserialize(byte[] buffer, vim.ImportLocalLocation instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Core loop for a top-level message; reaching end of stream between fields is the normal
        /// way out. Each key byte packs field number and wire type as (field &lt;&lt; 3) | type, so
        /// 8 is field 1 varint, 18, 26 and 34 are fields 2 to 4 length-delimited, and 40 to 64 are
        /// fields 5 to 8 varint.
        /// </summary>
        public static vim.ImportLocalLocation Deserialize(Stream stream, vim.ImportLocalLocation instance)
        {
            // Ensures the list exists before case 64 appends to it; an existing list is kept, so
            // repeated parses into one instance accumulate values.
            if (instance.days_exclude == null)
                instance.days_exclude = new List<long>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 8:
                        // The varint is read as 64 bits and cast to int, keeping the low 32 bits;
                        // a -1 written by Serialize as 0xFFFFFFFFFFFFFFFF comes back as -1.
                        instance.cad_host_app_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        // ReadString consumes its own length prefix and payload, so the next loop
                        // pass starts at the next key.
                        instance.cad_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.cad_file_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        // A second occurrence of field 4 merges into the existing nested object
                        // instead of replacing it, as protocol buffer rules require for embedded
                        // messages.
                        if (instance.export_params == null)
                            instance.export_params = vim.ExportParams.DeserializeLengthDelimited(stream);
                        else
                            vim.ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
                        continue;
                    case 40:
                        instance.commit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 48:
                        instance.time_of_day = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 56:
                        instance.days_of_week = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 64:
                        // Each occurrence of key 64 adds one value; input carrying 3 and 5 under
                        // two keys yields a list of two.
                        instance.days_exclude.Add((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    default:
                        {
                            // Any other key byte, including the first byte of a multi-byte key for
                            // field numbers 16 and above, is decoded in full so the unknown field
                            // can be skipped.
                            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            // Field number 0 is never valid in the format, so it signals
                            // misaligned or corrupt input rather than an unknown field.
                            if (key.Field == 0)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            // SkipKey uses the wire type to discard the field's payload, so input
                            // carrying extra fields still parses.
                            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                        }
                }
            }
            return instance;
        }

        /// <summary>
        /// Same field mapping as the top-level loop, bounded by a length prefix; because the bound
        /// uses stream.Position, the stream must report its position.
        /// </summary>
        public static vim.ImportLocalLocation DeserializeLengthDelimited(Stream stream, vim.ImportLocalLocation instance)
        {
            if (instance.days_exclude == null)
                instance.days_exclude = new List<long>();
            // The prefix counts the payload bytes after itself, so adding the position after
            // reading it gives the absolute end; a prefix of 12 read with the stream then at 40
            // stops at 52.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Landing exactly on the limit ends the message; passing it means a field ran over
                // the declared size, and the input is rejected.
                if (stream.Position >= limit)
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                //Read the next field header
                int keyByte = stream.ReadByte();
                // Running out of data before the limit is an error here, unlike the top-level loop
                // where end of stream ends the message.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                //Switch on the retrieved field header
                switch (keyByte)
                {
                    case 8:
                        instance.cad_host_app_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.cad_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.cad_file_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        if (instance.export_params == null)
                            instance.export_params = vim.ExportParams.DeserializeLengthDelimited(stream);
                        else
                            vim.ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
                        continue;
                    case 40:
                        instance.commit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 48:
                        instance.time_of_day = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 56:
                        instance.days_of_week = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 64:
                        instance.days_exclude.Add((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    default:
                        {
                            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                        }
                }
            }
            return instance;
        }

        /// <summary>
        /// Same as DeserializeLengthDelimited except the byte count comes from length and nothing
        /// is read before the fields.
        /// </summary>
        public static vim.ImportLocalLocation DeserializeLength(Stream stream, int length, vim.ImportLocalLocation instance)
        {
            if (instance.days_exclude == null)
                instance.days_exclude = new List<long>();
            // For example, length 20 at position 100 makes the loop stop when Position reaches
            // 120.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                //Read the next field header
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                //Switch on the retrieved field header
                switch (keyByte)
                {
                    case 8:
                        instance.cad_host_app_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.cad_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.cad_file_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        if (instance.export_params == null)
                            instance.export_params = vim.ExportParams.DeserializeLengthDelimited(stream);
                        else
                            vim.ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
                        continue;
                    case 40:
                        instance.commit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 48:
                        instance.time_of_day = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 56:
                        instance.days_of_week = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 64:
                        instance.days_exclude.Add((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    default:
                        {
                            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                        }
                }
            }
            return instance;
        }

        /// <summary>
        /// Writes each field as its key byte followed by its value; SilentOrbit's writers encode
        /// the varints and length prefixes.
        /// </summary>
        public static void Serialize(Stream stream, vim.ImportLocalLocation instance)
        {
            // Scalar fields 1, 5, 6 and 7 are always written, even when zero or false; only the
            // reference-typed fields are conditional.
            stream.WriteByte(8);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.cad_host_app_id);
            // A null string is omitted entirely, so a reader leaves that property at its prior
            // value, which is null for a new instance.
            if (instance.cad_id != null)
            {
                stream.WriteByte(18);
                // Strings go out as UTF-8 bytes behind a length prefix, the form ReadString
                // decodes.
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.cad_id));
            }
            if (instance.cad_file_path != null)
            {
                stream.WriteByte(26);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.cad_file_path));
            }
            if (instance.export_params != null)
            {
                stream.WriteByte(34);
                // The nested message is serialized into a scratch stream first because its byte
                // count must be written before its bytes.
                using (var msField = new MemoryStream())
                {
                    vim.ExportParams.Serialize(msField, instance.export_params);
                    uint length = (uint)msField.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    // GetBuffer returns the internal array, which can be longer than the data, so
                    // only length bytes are copied out.
                    stream.Write(msField.GetBuffer(), 0, (int)length);
                }
            }
            stream.WriteByte(40);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.commit);
            stream.WriteByte(48);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.time_of_day);
            stream.WriteByte(56);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.days_of_week);
            // A null list writes nothing, the same as an empty one.
            if (instance.days_exclude != null)
            {
                foreach (var day_excludeItem in instance.days_exclude)
                {
                    // One key per element: a list of two values produces key 64, value, key 64,
                    // value.
                    stream.WriteByte(64);
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)day_excludeItem);
                }
            }
        }

        /// <summary>
        /// ToArray copies only the written bytes, so the result is exactly the encoded message.
        /// </summary>
        public static byte[] SerializeToBytes(vim.ImportLocalLocation instance)
        {
            using (var ms = new MemoryStream())
            {
                vim.ImportLocalLocation.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
