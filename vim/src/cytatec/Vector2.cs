/*
 * Reads and writes a two-float vector as a Protocol Buffers message with fixed32 fields 1 (x) and
 * 2 (y). The Deserialize overloads that return a value create a zeroed struct and pass it by ref
 * to one of three workers. The workers stop at the end of the stream, after the byte count given
 * by a varint length prefix, or after a given length. Unlike the matrix readers, the workers do
 * not reset the instance first, so fields missing from the message keep whatever the passed
 * instance held.
 */
#pragma warning disable 0162
#pragma warning disable 1591

using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace cytatec
{
    /// <summary>
    /// Value type, so the workers take it by ref in order to fill the caller's own variable.
    /// </summary>
    public struct Vector2
    {
        public float x { get; set; }

        public float y { get; set; }

        /// <summary>
        /// Reads until the stream ends, taking the remainder as one message.
        /// </summary>
        public static Vector2 Deserialize(Stream stream)
        {
            var instance = new Vector2();
            Deserialize(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// The body size comes from a varint prefix that is read first.
        /// </summary>
        public static Vector2 DeserializeLengthDelimited(Stream stream)
        {
            var instance = new Vector2();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Reads exactly length bytes from the current position.
        /// </summary>
        public static Vector2 DeserializeLength(Stream stream, int length)
        {
            var instance = new Vector2();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        /// <summary>
        /// The whole array is one message with no prefix; fields it lacks stay 0.
        /// </summary>
        public static Vector2 Deserialize(byte[] buffer)
        {
            var instance = new Vector2();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Fields absent from buffer keep the values already in instance, so this merges a partial
        /// message into an existing vector.
        /// </summary>
        public static Vector2 Deserialize(byte[] buffer, ref Vector2 instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// No reset happens here. For example, instance (3, 4) and a message carrying only y = 7
        /// give (3, 7).
        /// </summary>
        public static Vector2 Deserialize(Stream stream, ref Vector2 instance)
        {
            var reader =new BinaryReader(stream);
            while (true)
            {
                var b = stream.ReadByte();
                if (b == -1)
                    break;
                var keyByte = (byte)b;
                // Key 13 = (1 << 3) | 5 marks x and 21 = (2 << 3) | 5 marks y; each is followed by
                // a four-byte little-endian float.
                switch (b)
                {
                    case 13:
                    {
                        instance.x = reader.ReadSingle();
                        continue;
                    }
                    case 21:
                    {
                        instance.y = reader.ReadSingle();
                        continue;
                    }
                }
                // Other keys are decoded in full and their values skipped; field 0 is rejected as
                // corrupt input.
                var field =SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey(keyByte, stream);
                if (field.Field == 0)
                    throw new global::System.IO.IOException(@"Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, field);
            }
            return instance;
        }

        public static Vector2 DeserializeLengthDelimited(Stream stream, ref Vector2 instance)
        {
            var reader =new BinaryReader(stream);
            // The limit counts from the byte after the prefix; a full message is 2 × 5 = 10 bytes.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Ending exactly at limit is normal, and going past it throws. Reaching the end of
                // the stream before limit raises EndOfStreamException.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                var b = stream.ReadByte();
                if (b == -1)
                    throw new global::System.IO.EndOfStreamException();
                var keyByte = (byte)b;
                switch (b)
                {
                    case 13:
                    {
                        instance.x = reader.ReadSingle();
                        continue;
                    }
                    case 21:
                    {
                        instance.y = reader.ReadSingle();
                        continue;
                    }
                }
                var field =SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey(keyByte, stream);
                if (field.Field == 0)
                    throw new global::System.IO.IOException(@"Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, field);
            }
            return instance;
        }

        public static Vector2 DeserializeLength(Stream stream, int length, ref Vector2 instance)
        {
            var reader =new BinaryReader(stream);
            // With length 0 the instance is returned unchanged.
            var limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                var b = stream.ReadByte();
                if (b == -1)
                    throw new global::System.IO.EndOfStreamException();
                var keyByte = (byte)b;
                switch (b)
                {
                    case 13:
                    {
                        instance.x = reader.ReadSingle();
                        continue;
                    }
                    case 21:
                    {
                        instance.y = reader.ReadSingle();
                        continue;
                    }
                }
                var field =SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey(keyByte, stream);
                if (field.Field == 0)
                    throw new global::System.IO.IOException(@"Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, field);
            }
            return instance;
        }
        
        /// <summary>
        /// Always writes both fields, 10 bytes, without a length prefix.
        /// </summary>
        public static void Serialize(Stream stream, Vector2 instance)
        {
            var writer =new BinaryWriter(stream);
                stream.WriteByte((byte)13);
                writer.Write(instance.x);
                stream.WriteByte((byte)21);
                writer.Write(instance.y);
        }
        
        /// <summary>
        /// The output reads back with Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(Vector2 instance)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Vector2.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        
    }
    
}
