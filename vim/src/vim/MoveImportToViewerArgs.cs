/*
 * Encodes and decodes a three-field protocol buffer message: two integer ids as varint fields 1
 * and 2, and an ImportLocalLocation embedded as length-delimited field 3. Parsing uses three loops
 * that end at end of stream, at the end given by a length prefix, or after a caller-given length,
 * and the convenience overloads forward to them. Field 3 is handed to
 * ImportLocalLocation.DeserializeLengthDelimited, which reads the nested prefix and stops at its
 * end. Serialize mirrors this by buffering the nested message to learn its length before writing
 * it.
 */
using System.IO;

namespace vim
{
    public class MoveImportToViewerArgs
    {
        public int import_revision_id { get; set; }

        public int imported_cad_id { get; set; }

        /// <summary>
        /// Nested message; it is null until set or read, and it is left out of the output when
        /// null.
        /// </summary>
        public global::vim.ImportLocalLocation import_local { get; set; }

        /// <summary>
        /// Parses a new instance, reading to the end of the stream.
        /// </summary>
        public static MoveImportToViewerArgs Deserialize(Stream stream)
        {
            vim.MoveImportToViewerArgs instance = new vim.MoveImportToViewerArgs();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Parses a new instance from a length-prefixed block.
        /// </summary>
        public static MoveImportToViewerArgs DeserializeLengthDelimited(Stream stream)
        {
            vim.MoveImportToViewerArgs instance = new vim.MoveImportToViewerArgs();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Parses a new instance from exactly length bytes.
        /// </summary>
        public static MoveImportToViewerArgs DeserializeLength(Stream stream, int length)
        {
            vim.MoveImportToViewerArgs instance = new vim.MoveImportToViewerArgs();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Treats the whole array as one message.
        /// </summary>
        public static MoveImportToViewerArgs Deserialize(byte[] buffer)
        {
            vim.MoveImportToViewerArgs instance = new vim.MoveImportToViewerArgs();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges into the given instance and returns that same object.
        /// </summary>
        public static MoveImportToViewerArgs Deserialize(byte[] buffer, vim.MoveImportToViewerArgs instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static vim.MoveImportToViewerArgs Deserialize(Stream stream, vim.MoveImportToViewerArgs instance)
        {

            // No field gets a preset here, so fields missing from the input keep whatever the
            // instance already held, zero and null for a fresh one. Key 8 is field 1 varint, 16 is
            // field 2 varint and 26 is field 3 length-delimited.
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 8:
                        // Casting the 64-bit varint to int keeps its low 32 bits, so ids written
                        // from negative ints round-trip.
                        instance.import_revision_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.imported_cad_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        // A repeated field 3 merges into the existing nested object; the nested
                        // call consumes its own length prefix and bytes, leaving the stream at the
                        // next key.
                        if (instance.import_local == null)
                            instance.import_local = vim.ImportLocalLocation.DeserializeLengthDelimited(stream);
                        else
                            vim.ImportLocalLocation.DeserializeLengthDelimited(stream, instance.import_local);
                        continue;
                    default:
                        {
                            // Unknown keys are decoded in full, rejected if they name field 0, and
                            // otherwise skipped by wire type.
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
        /// Bounded variant: reads a length prefix and stops once Position equals the end it
        /// implies, so the stream must report Position.
        /// </summary>
        public static vim.MoveImportToViewerArgs DeserializeLengthDelimited(Stream stream, vim.MoveImportToViewerArgs instance)
        {
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Overshooting the end means a field crossed the declared boundary, and that is
                // rejected instead of reading on into whatever follows.
                if (stream.Position >= limit)
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                //Read the next field header
                int keyByte = stream.ReadByte();
                // End of data before the boundary means the input was cut short.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                //Switch on the retrieved field header
                switch (keyByte)
                {
                    case 8:
                        instance.import_revision_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.imported_cad_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        if (instance.import_local == null)
                            instance.import_local = vim.ImportLocalLocation.DeserializeLengthDelimited(stream);
                        else
                            vim.ImportLocalLocation.DeserializeLengthDelimited(stream, instance.import_local);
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
        /// Like the length-delimited variant, but the end is Position plus the caller's length,
        /// with no prefix read.
        /// </summary>
        public static vim.MoveImportToViewerArgs DeserializeLength(Stream stream, int length, vim.MoveImportToViewerArgs instance)
        {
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
                        instance.import_revision_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.imported_cad_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        if (instance.import_local == null)
                            instance.import_local = vim.ImportLocalLocation.DeserializeLengthDelimited(stream);
                        else
                            vim.ImportLocalLocation.DeserializeLengthDelimited(stream, instance.import_local);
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
        /// Both ids are always written, even when zero, so every output starts with keys 8 and 16.
        /// </summary>
        public static void Serialize(Stream stream, vim.MoveImportToViewerArgs instance)
        {
            stream.WriteByte(8);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.import_revision_id);
            stream.WriteByte(16);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.imported_cad_id);
            // Skipped when null, leaving field 3 absent from the output.
            if (instance.import_local != null)
            {
                stream.WriteByte(26);
                // The nested message is written to a scratch stream first so its length prefix can
                // precede it.
                using (var msField = new MemoryStream())
                {
                    vim.ImportLocalLocation.Serialize(msField, instance.import_local);
                    uint length = (uint)msField.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    // Only length bytes are copied, since GetBuffer can return spare capacity past
                    // the data.
                    stream.Write(msField.GetBuffer(), 0, (int)length);
                }
            }
        }

        /// <summary>
        /// Returns a right-sized copy of the encoded bytes.
        /// </summary>
        public static byte[] SerializeToBytes(vim.MoveImportToViewerArgs instance)
        {
            using (var ms = new MemoryStream())
            {
                vim.MoveImportToViewerArgs.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
