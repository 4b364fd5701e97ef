/*
 * Encodes and decodes a one-field protocol buffer message whose only field is an int carried as
 * varint field 1 (key byte 8). Each parse loop first sets no_sync_vimed to -1, so -1 marks input
 * that lacked the field, while Serialize always writes it. The three loops differ only in where
 * they stop: at end of stream, at the end implied by a length prefix, or after a caller-given
 * length. The remaining overloads create an instance or wrap a byte array and forward to those
 * loops.
 */
using System.IO;

namespace vim
{
    public class ProjectSettingsLocation
    {
        /// <summary>
        /// Stays 0 on a new object until a parse runs, which sets it to -1 before reading.
        /// </summary>
        public int no_sync_vimed { get; set; }

        /// <summary>
        /// Parses a new instance, reading to the end of the stream.
        /// </summary>
        public static ProjectSettingsLocation Deserialize(Stream stream)
        {
            vim.ProjectSettingsLocation instance = new vim.ProjectSettingsLocation();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Parses a new instance from a length-prefixed block.
        /// </summary>
        public static ProjectSettingsLocation DeserializeLengthDelimited(Stream stream)
        {
            vim.ProjectSettingsLocation instance = new vim.ProjectSettingsLocation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static ProjectSettingsLocation DeserializeLength(Stream stream, int length)
        {
            vim.ProjectSettingsLocation instance = new vim.ProjectSettingsLocation();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ProjectSettingsLocation Deserialize(byte[] buffer)
        {
            vim.ProjectSettingsLocation instance = new vim.ProjectSettingsLocation();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges into the given instance and returns that same object.
        /// </summary>
        public static ProjectSettingsLocation Deserialize(byte[] buffer, vim.ProjectSettingsLocation instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static vim.ProjectSettingsLocation Deserialize(Stream stream, vim.ProjectSettingsLocation instance)
        {
            // The reset runs on every parse, even into an existing instance, so a prior value is
            // lost when the input lacks field 1; an empty stream leaves -1.
            instance.no_sync_vimed = (int)-1;
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 8:
                        // The cast keeps the low 32 bits of the 64-bit varint, so the ten-byte
                        // encoding of -1 reads back as -1.
                        instance.no_sync_vimed = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        {
                            // Unknown keys are decoded, field 0 is rejected as corrupt, and other
                            // fields are skipped by wire type.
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

        public static vim.ProjectSettingsLocation DeserializeLengthDelimited(Stream stream, vim.ProjectSettingsLocation instance)
        {
            // The reset happens before the length prefix is read, so it applies even when the
            // prefix is 0 and no field follows.
            instance.no_sync_vimed = (int)-1;
            // The prefix counts the bytes after itself; adding the current Position gives the
            // absolute end, so a prefix of 2 read at position 10 ends at 12.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Stopping exactly on the limit ends the message; going past it means a field
                // crossed the boundary, and that is rejected.
                if (stream.Position >= limit)
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                //Read the next field header
                int keyByte = stream.ReadByte();
                // End of data before the limit is treated as truncated input.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                //Switch on the retrieved field header
                switch (keyByte)
                {
                    case 8:
                        instance.no_sync_vimed = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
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

        public static vim.ProjectSettingsLocation DeserializeLength(Stream stream, int length, vim.ProjectSettingsLocation instance)
        {
            instance.no_sync_vimed = (int)-1;
            // With a caller-supplied length of 0 the loop returns at once, leaving no_sync_vimed
            // at -1.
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
                        instance.no_sync_vimed = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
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

        public static void Serialize(Stream stream, vim.ProjectSettingsLocation instance)
        {
            // Always written: -1 is cast to ulong 0xFFFFFFFFFFFFFFFF and encoded as a ten-byte
            // varint, eleven bytes with the key, while 0 costs two bytes.
            stream.WriteByte(8);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.no_sync_vimed);
        }

        /// <summary>
        /// Returns just the encoded bytes; for the -1 value set by parsing, that is 11 bytes.
        /// </summary>
        public static byte[] SerializeToBytes(vim.ProjectSettingsLocation instance)
        {
            using (var ms = new MemoryStream())
            {
                vim.ProjectSettingsLocation.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
