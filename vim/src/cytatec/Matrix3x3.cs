/*
 * Reads and writes a 3x3 matrix of single-precision floats as a Protocol Buffers message with nine
 * fixed32 fields, numbered 1 to 9 in row-major order from m00 to m22. The Deserialize overloads
 * that return a value create an instance and pass it by ref to one of three worker overloads. Each
 * worker resets the instance to identity and then overwrites every field the stream supplies. The
 * workers differ only in where reading stops: at the end of the stream, at the end given by a
 * varint length prefix, or after a byte count the caller passes. Serialize writes every field in
 * order, and SerializeToBytes runs it into a memory stream.
 */
#pragma warning disable 0162
#pragma warning disable 1591

using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace cytatec
{
    /// <summary>
    /// Value type, so the Deserialize workers take it by ref to fill the caller's own copy. A
    /// default instance has all nine entries at zero, not identity.
    /// </summary>
    public struct Matrix3x3
    {
        /// <summary>
        /// Builds the identity matrix, the same values the Deserialize workers use as defaults for
        /// fields the stream leaves out.
        /// </summary>
        public static Matrix3x3 CreateIdentity()
        {
            return new Matrix3x3
            {
                m00 = 1.0f,
                m01 = 0.0f,
                m02 = 0.0f,
                m10 = 0.0f,
                m11 = 1.0f,
                m12 = 0.0f,
                m20 = 0.0f,
                m21 = 0.0f,
                m22 = 1.0f
            };
        }
        /// <summary>
        /// m00 (1, 1)
        /// </summary>
        public float m00 { get; set; }

        /// <summary>
        /// m01 (1, 2)
        /// </summary>
        public float m01 { get; set; }

        /// <summary>
        /// m02 (1, 3)
        /// </summary>
        public float m02 { get; set; }

        /// <summary>
        /// m10 (2, 1)
        /// </summary>
        public float m10 { get; set; }

        /// <summary>
        /// m11 (2, 2)
        /// </summary>
        public float m11 { get; set; }

        /// <summary>
        /// m12 (2, 3)
        /// </summary>
        public float m12 { get; set; }

        /// <summary>
        /// m20 (3, 1)
        /// </summary>
        public float m20 { get; set; }

        /// <summary>
        /// m21 (3, 2)
        /// </summary>
        public float m21 { get; set; }

        /// <summary>
        /// (3, 3) entry, the last diagonal element; stored as field 9 with key byte 77.
        /// </summary>
        public float m22 { get; set; }

        /// <summary>
        /// Reads until the stream ends, so the message must be the whole rest of the stream. For a
        /// message embedded among other data, use the length-delimited or length overloads.
        /// </summary>
        public static Matrix3x3 Deserialize(Stream stream)
        {
            var instance = new Matrix3x3();
            Deserialize(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count before the message body and stops exactly at the end of the
        /// body, leaving the stream on whatever follows.
        /// </summary>
        public static Matrix3x3 DeserializeLengthDelimited(Stream stream)
        {
            var instance = new Matrix3x3();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Reads exactly length bytes from the current position; the caller supplies the size
        /// instead of a prefix.
        /// </summary>
        public static Matrix3x3 DeserializeLength(Stream stream, int length)
        {
            var instance = new Matrix3x3();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        /// <summary>
        /// Wraps the buffer in a MemoryStream, so the whole array is taken as one message with no
        /// prefix.
        /// </summary>
        public static Matrix3x3 Deserialize(byte[] buffer)
        {
            var instance = new Matrix3x3();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Fills the caller's instance and also returns it. Because the worker first resets to
        /// identity, the earlier contents of instance do not survive.
        /// </summary>
        public static Matrix3x3 Deserialize(byte[] buffer, ref Matrix3x3 instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        public static Matrix3x3 Deserialize(Stream stream, ref Matrix3x3 instance)
        {
            // The reader wraps the same stream that ReadByte reads key bytes from, so key bytes
            // and float payloads advance one shared position in step.
            var reader =new BinaryReader(stream);
            // Reset to identity before reading, so any entry the message omits ends up 1 on the
            // diagonal and 0 elsewhere rather than keeping an earlier value.
            instance.m00 = 1;
            instance.m01 = 0;
            instance.m02 = 0;
            instance.m10 = 0;
            instance.m11 = 1;
            instance.m12 = 0;
            instance.m20 = 0;
            instance.m21 = 0;
            instance.m22 = 1;
            while (true)
            {
                // In this overload, a -1 at a key boundary is the normal end of the message.
                var b = stream.ReadByte();
                if (b == -1)
                    break;
                var keyByte = (byte)b;
                // Each key byte is (field number << 3) | 5, the fixed32 wire type; for example 13
                // = (1 << 3) | 5 for m00 and 77 = (9 << 3) | 5 for m22. A matching key is followed
                // by four little-endian bytes, which ReadSingle consumes. A repeated field
                // overwrites the earlier value.
                switch (b)
                {
                    case 13:
                    {
                        instance.m00 = reader.ReadSingle();
                        continue;
                    }
                    case 21:
                    {
                        instance.m01 = reader.ReadSingle();
                        continue;
                    }
                    case 29:
                    {
                        instance.m02 = reader.ReadSingle();
                        continue;
                    }
                    case 37:
                    {
                        instance.m10 = reader.ReadSingle();
                        continue;
                    }
                    case 45:
                    {
                        instance.m11 = reader.ReadSingle();
                        continue;
                    }
                    case 53:
                    {
                        instance.m12 = reader.ReadSingle();
                        continue;
                    }
                    case 61:
                    {
                        instance.m20 = reader.ReadSingle();
                        continue;
                    }
                    case 69:
                    {
                        instance.m21 = reader.ReadSingle();
                        continue;
                    }
                    case 77:
                    {
                        instance.m22 = reader.ReadSingle();
                        continue;
                    }
                }
                // Any other byte is the first byte of an unknown key. ReadKey finishes decoding it
                // as a varint, and SkipKey discards its value according to its wire type, so extra
                // fields do not stop parsing.
                var field =SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey(keyByte, stream);
                // Field number 0 never occurs in a valid message, so it signals corrupt or
                // misaligned input.
                if (field.Field == 0)
                    throw new global::System.IO.IOException(@"Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, field);
            }
            return instance;
        }

        /// <summary>
        /// Same field handling as the stream overload; the only difference is that the read is
        /// bounded by a prefix.
        /// </summary>
        public static Matrix3x3 DeserializeLengthDelimited(Stream stream, ref Matrix3x3 instance)
        {
            var reader =new BinaryReader(stream);
            instance.m00 = 1;
            instance.m01 = 0;
            instance.m02 = 0;
            instance.m10 = 0;
            instance.m11 = 1;
            instance.m12 = 0;
            instance.m20 = 0;
            instance.m21 = 0;
            instance.m22 = 1;
            // The prefix is a varint counted from the byte after it. For example, a prefix of 45
            // that ends at position 10 gives limit 55, and a full nine-field message (9 × 5 = 45
            // bytes) ends exactly there. Reading Position requires a stream that supports it.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Reaching limit exactly ends the message. Being past it means the last value
                // crossed the boundary, and this is raised as an error instead of silently
                // consuming the next message.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                var b = stream.ReadByte();
                // Unlike the unbounded overload, reaching the end of the stream before limit means
                // the message was cut short.
                if (b == -1)
                    throw new global::System.IO.EndOfStreamException();
                var keyByte = (byte)b;
                switch (b)
                {
                    case 13:
                    {
                        instance.m00 = reader.ReadSingle();
                        continue;
                    }
                    case 21:
                    {
                        instance.m01 = reader.ReadSingle();
                        continue;
                    }
                    case 29:
                    {
                        instance.m02 = reader.ReadSingle();
                        continue;
                    }
                    case 37:
                    {
                        instance.m10 = reader.ReadSingle();
                        continue;
                    }
                    case 45:
                    {
                        instance.m11 = reader.ReadSingle();
                        continue;
                    }
                    case 53:
                    {
                        instance.m12 = reader.ReadSingle();
                        continue;
                    }
                    case 61:
                    {
                        instance.m20 = reader.ReadSingle();
                        continue;
                    }
                    case 69:
                    {
                        instance.m21 = reader.ReadSingle();
                        continue;
                    }
                    case 77:
                    {
                        instance.m22 = reader.ReadSingle();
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
        /// Same loop as DeserializeLengthDelimited, with limit taken from the length argument
        /// instead of a prefix.
        /// </summary>
        public static Matrix3x3 DeserializeLength(Stream stream, int length, ref Matrix3x3 instance)
        {
            var reader =new BinaryReader(stream);
            instance.m00 = 1;
            instance.m01 = 0;
            instance.m02 = 0;
            instance.m10 = 0;
            instance.m11 = 1;
            instance.m12 = 0;
            instance.m20 = 0;
            instance.m21 = 0;
            instance.m22 = 1;
            // With length 0 the loop ends at once and the instance stays identity.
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
                        instance.m00 = reader.ReadSingle();
                        continue;
                    }
                    case 21:
                    {
                        instance.m01 = reader.ReadSingle();
                        continue;
                    }
                    case 29:
                    {
                        instance.m02 = reader.ReadSingle();
                        continue;
                    }
                    case 37:
                    {
                        instance.m10 = reader.ReadSingle();
                        continue;
                    }
                    case 45:
                    {
                        instance.m11 = reader.ReadSingle();
                        continue;
                    }
                    case 53:
                    {
                        instance.m12 = reader.ReadSingle();
                        continue;
                    }
                    case 61:
                    {
                        instance.m20 = reader.ReadSingle();
                        continue;
                    }
                    case 69:
                    {
                        instance.m21 = reader.ReadSingle();
                        continue;
                    }
                    case 77:
                    {
                        instance.m22 = reader.ReadSingle();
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
        /// Writes all nine fields unconditionally, each as a key byte plus a four-byte float, so
        /// the output is always 45 bytes. No length prefix is written, although the
        /// length-delimited readers expect one.
        /// </summary>
        public static void Serialize(Stream stream, Matrix3x3 instance)
        {
            var writer =new BinaryWriter(stream);
                // These key bytes match the switch cases in the readers, so the two sides must
                // change together.
                stream.WriteByte((byte)13);
                writer.Write(instance.m00);
                stream.WriteByte((byte)21);
                writer.Write(instance.m01);
                stream.WriteByte((byte)29);
                writer.Write(instance.m02);
                stream.WriteByte((byte)37);
                writer.Write(instance.m10);
                stream.WriteByte((byte)45);
                writer.Write(instance.m11);
                stream.WriteByte((byte)53);
                writer.Write(instance.m12);
                stream.WriteByte((byte)61);
                writer.Write(instance.m20);
                stream.WriteByte((byte)69);
                writer.Write(instance.m21);
                stream.WriteByte((byte)77);
                writer.Write(instance.m22);
        }
        
        /// <summary>
        /// The returned bytes read back with Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(Matrix3x3 instance)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Matrix3x3.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        
    }
    
}
