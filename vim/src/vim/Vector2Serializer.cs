/*
 * Encodes and decodes a vim.Vector2 as a two-field protocol buffer message whose x and y are
 * 32-bit floats in fixed32 form (key bytes 13 and 21). The methods sit in a separate static class
 * and take the target by ref, so parsed values are written back to the caller's variable. Parsing
 * uses the same three stopping rules as the message classes here: end of stream, a length prefix,
 * or a caller-given length. BinaryReader and BinaryWriter handle the four-byte little-endian
 * floats.
 */
using System.IO;

namespace vim
{
    public static class Vector2Serializer
    {
        /// <summary>
        /// Starts from a default Vector2 and reads to the end of the stream.
        /// </summary>
        public static vim.Vector2 Deserialize(Stream stream)
        {
            vim.Vector2 instance = new vim.Vector2();
            Deserialize(stream, ref instance);
            return instance;
        }

        public static vim.Vector2 DeserializeLengthDelimited(Stream stream)
        {
            vim.Vector2 instance = new vim.Vector2();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        public static vim.Vector2 DeserializeLength(Stream stream, int length)
        {
            vim.Vector2 instance = new vim.Vector2();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        public static vim.Vector2 Deserialize(byte[] buffer)
        {
            vim.Vector2 instance = new vim.Vector2();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Fills the caller's instance through ref and also returns it.
        /// </summary>
        public static vim.Vector2 Deserialize(byte[] buffer, ref vim.Vector2 instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// The reader wraps the stream and is not disposed; disposing a BinaryReader would by
        /// default close the stream. Key 13 is field 1 and key 21 is field 2, both with wire type
        /// 5.
        /// </summary>
        public static vim.Vector2 Deserialize(Stream stream, ref vim.Vector2 instance)
        {
            System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 13:
                        // ReadSingle consumes exactly four bytes in little-endian order, matching
                        // the fixed32 payload, so the next pass starts at the next key.
                        instance.x = br.ReadSingle();
                        continue;
                    case 21:
                        instance.y = br.ReadSingle();
                        continue;
                    default:
                        {
                            // Other keys are decoded in full, field 0 is rejected, and the rest
                            // are skipped by wire type.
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

        public static vim.Vector2 DeserializeLengthDelimited(Stream stream, ref vim.Vector2 instance)
        {
            System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
            // The prefix counts payload bytes; a full vector with both fields is 10 bytes, so a
            // prefix of 10 read when the stream is then at position 1 sets the limit to 11.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Ending exactly at the limit finishes the message; overshooting means a float ran
                // past the declared size.
                if (stream.Position >= limit)
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                //Read the next field header
                int keyByte = stream.ReadByte();
                // Data ending before the limit is treated as truncation.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                //Switch on the retrieved field header
                switch (keyByte)
                {
                    case 13:
                        instance.x = br.ReadSingle();
                        continue;
                    case 21:
                        instance.y = br.ReadSingle();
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

        public static vim.Vector2 DeserializeLength(Stream stream, int length, ref vim.Vector2 instance)
        {
            System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
            // The end comes from the caller: length 10 at position 50 stops at 60.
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
                    case 13:
                        instance.x = br.ReadSingle();
                        continue;
                    case 21:
                        instance.y = br.ReadSingle();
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
        /// Both fields are always written, giving a fixed 10 bytes: key 13, four bytes of x, key
        /// 21, four bytes of y.
        /// </summary>
        public static void Serialize(Stream stream, vim.Vector2 instance)
        {
            // The writer is also left undisposed, since disposing it would close the caller's
            // stream.
            System.IO.BinaryWriter bw = new System.IO.BinaryWriter(stream);
            stream.WriteByte(13);
            bw.Write(instance.x);
            stream.WriteByte(21);
            bw.Write(instance.y);
        }

        /// <summary>
        /// Returns the 10-byte encoding as a new array.
        /// </summary>
        public static byte[] SerializeToBytes(vim.Vector2 instance)
        {
            using (var ms = new MemoryStream())
            {
                vim.Vector2Serializer.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
