/*
 * Reads and writes a 3x3 matrix of doubles as a Protocol Buffers message with nine fixed64 fields,
 * numbered 1 to 9 in row-major order from m00 to m22, and multiplies such matrices. Unlike the
 * float struct this is a reference type, so the Deserialize workers fill the passed object
 * directly, and the overloads that return a value create a new one. Each worker resets the object
 * to identity, then overwrites the fields found until it reaches the end of the stream, the end
 * given by a varint length prefix, or a given byte count. Serialize writes all nine fields. Copy
 * and the * operator build new instances and never change their inputs.
 */
#pragma warning disable 0162
#pragma warning disable 1591

using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace cytatec
{
    /// <summary>
    /// Reference type: assigning a variable shares the same matrix, so use Copy to get an
    /// independent one.
    /// </summary>
    public class Matrix3x3d
    {
        /// <summary>
        /// Leaves all entries at 0, not identity; call CreateIdentity for the identity.
        /// </summary>
        public Matrix3x3d()
        {
        }

        /// <summary>
        /// Returns a new identity matrix
        /// </summary>
        public static Matrix3x3d CreateIdentity()
        {
            // Each call returns a new object, so callers may change it without affecting other
            // matrices.
            Matrix3x3d ret = new Matrix3x3d();
            ret.m00 = 1.0;
            ret.m01 = 0.0;
            ret.m02 = 0.0;
            ret.m10 = 0.0;
            ret.m11 = 1.0;
            ret.m12 = 0.0;
            ret.m20 = 0.0;
            ret.m21 = 0.0;
            ret.m22 = 1.0;
            return ret;
        }

        /// <summary>
        /// Returns a copy of this matrix
        /// </summary>
        public Matrix3x3d Copy()
        {
            // Copies each of the nine doubles into a new object. Since the entries are values,
            // changes to the copy never reach this matrix.
            Matrix3x3d ret = new Matrix3x3d();
            ret.m00 = this.m00;
            ret.m01 = this.m01;
            ret.m02 = this.m02;
            ret.m10 = this.m10;
            ret.m11 = this.m11;
            ret.m12 = this.m12;
            ret.m20 = this.m20;
            ret.m21 = this.m21;
            ret.m22 = this.m22;
            return ret;
        }

        /// <summary>
        /// m00 (1, 1)
        /// </summary>
        public double m00 { get; set; }

        /// <summary>
        /// m01 (1, 2)
        /// </summary>
        public double m01 { get; set; }

        /// <summary>
        /// m02 (1, 3)
        /// </summary>
        public double m02 { get; set; }

        /// <summary>
        /// m10 (2, 1)
        /// </summary>
        public double m10 { get; set; }

        /// <summary>
        /// m11 (2, 2)
        /// </summary>
        public double m11 { get; set; }

        /// <summary>
        /// m12 (2, 3)
        /// </summary>
        public double m12 { get; set; }

        /// <summary>
        /// m20 (3, 1)
        /// </summary>
        public double m20 { get; set; }

        /// <summary>
        /// m21 (3, 2)
        /// </summary>
        public double m21 { get; set; }

        /// <summary>
        /// (3, 3) entry; stored as field 9 with key byte 73.
        /// </summary>
        public double m22 { get; set; }

        /// <summary>
        /// Reads to the end of the stream, so the message must fill the rest of it.
        /// </summary>
        public static Matrix3x3d Deserialize(Stream stream)
        {
            var instance = new Matrix3x3d();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint length prefix before the body and stops where the body ends.
        /// </summary>
        public static Matrix3x3d DeserializeLengthDelimited(Stream stream)
        {
            var instance = new Matrix3x3d();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads exactly length bytes starting at the current position.
        /// </summary>
        public static Matrix3x3d DeserializeLength(Stream stream, int length)
        {
            var instance = new Matrix3x3d();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Treats the entire array as a single message with no prefix.
        /// </summary>
        public static Matrix3x3d Deserialize(byte[] buffer)
        {
            var instance = new Matrix3x3d();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills instance in place and returns the same object. The caller's earlier entries are
        /// replaced by identity before reading.
        /// </summary>
        public static Matrix3x3d Deserialize(byte[] buffer, Matrix3x3d instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static Matrix3x3d Deserialize(Stream stream, Matrix3x3d instance)
        {
            var reader =new BinaryReader(stream);
            // Defaults to identity, so a message that carries only m01, for example, decodes to
            // the identity with that one entry changed.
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
                // Reaching the end of the stream at a key boundary finishes the message in this
                // overload.
                var b = stream.ReadByte();
                if (b == -1)
                    break;
                var keyByte = (byte)b;
                // Keys are (field << 3) | 1, the fixed64 wire type: 9 for field 1 (m00) up to 73
                // for field 9 (m22). ReadDouble then takes the eight little-endian bytes that
                // follow.
                switch (b)
                {
                    case 9:
                    {
                        instance.m00 = reader.ReadDouble();
                        continue;
                    }
                    case 17:
                    {
                        instance.m01 = reader.ReadDouble();
                        continue;
                    }
                    case 25:
                    {
                        instance.m02 = reader.ReadDouble();
                        continue;
                    }
                    case 33:
                    {
                        instance.m10 = reader.ReadDouble();
                        continue;
                    }
                    case 41:
                    {
                        instance.m11 = reader.ReadDouble();
                        continue;
                    }
                    case 49:
                    {
                        instance.m12 = reader.ReadDouble();
                        continue;
                    }
                    case 57:
                    {
                        instance.m20 = reader.ReadDouble();
                        continue;
                    }
                    case 65:
                    {
                        instance.m21 = reader.ReadDouble();
                        continue;
                    }
                    case 73:
                    {
                        instance.m22 = reader.ReadDouble();
                        continue;
                    }
                }
                // An unrecognised byte starts an unknown key; the key is decoded and its value
                // skipped, so the loop resumes at the next key.
                var field =SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey(keyByte, stream);
                // Field 0 is invalid in the format and means the stream is corrupt or misread.
                if (field.Field == 0)
                    throw new global::System.IO.IOException(@"Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, field);
            }
            return instance;
        }

        /// <summary>
        /// Bounded variant: the first varint gives the size of the body.
        /// </summary>
        public static Matrix3x3d DeserializeLengthDelimited(Stream stream, Matrix3x3d instance)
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
            // For example, a prefix of 81 that ends at position 4 gives limit 85; a full message
            // is 9 × (1 + 8) = 81 bytes.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Reading stops only at exactly limit. Overshooting means a value straddled the
                // boundary and raises InvalidOperationException.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                var b = stream.ReadByte();
                // Running out of bytes before limit means truncation, so it throws rather than
                // returning a partly filled matrix.
                if (b == -1)
                    throw new global::System.IO.EndOfStreamException();
                var keyByte = (byte)b;
                switch (b)
                {
                    case 9:
                    {
                        instance.m00 = reader.ReadDouble();
                        continue;
                    }
                    case 17:
                    {
                        instance.m01 = reader.ReadDouble();
                        continue;
                    }
                    case 25:
                    {
                        instance.m02 = reader.ReadDouble();
                        continue;
                    }
                    case 33:
                    {
                        instance.m10 = reader.ReadDouble();
                        continue;
                    }
                    case 41:
                    {
                        instance.m11 = reader.ReadDouble();
                        continue;
                    }
                    case 49:
                    {
                        instance.m12 = reader.ReadDouble();
                        continue;
                    }
                    case 57:
                    {
                        instance.m20 = reader.ReadDouble();
                        continue;
                    }
                    case 65:
                    {
                        instance.m21 = reader.ReadDouble();
                        continue;
                    }
                    case 73:
                    {
                        instance.m22 = reader.ReadDouble();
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
        /// Same as the length-delimited reader, but the size is passed in.
        /// </summary>
        public static Matrix3x3d DeserializeLength(Stream stream, int length, Matrix3x3d instance)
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
            // With length 0 nothing is read and the identity is returned.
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
                    case 9:
                    {
                        instance.m00 = reader.ReadDouble();
                        continue;
                    }
                    case 17:
                    {
                        instance.m01 = reader.ReadDouble();
                        continue;
                    }
                    case 25:
                    {
                        instance.m02 = reader.ReadDouble();
                        continue;
                    }
                    case 33:
                    {
                        instance.m10 = reader.ReadDouble();
                        continue;
                    }
                    case 41:
                    {
                        instance.m11 = reader.ReadDouble();
                        continue;
                    }
                    case 49:
                    {
                        instance.m12 = reader.ReadDouble();
                        continue;
                    }
                    case 57:
                    {
                        instance.m20 = reader.ReadDouble();
                        continue;
                    }
                    case 65:
                    {
                        instance.m21 = reader.ReadDouble();
                        continue;
                    }
                    case 73:
                    {
                        instance.m22 = reader.ReadDouble();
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
        /// Always writes all nine fields, 81 bytes in total, with no length prefix. The key bytes
        /// must stay in step with the readers' switch cases.
        /// </summary>
        public static void Serialize(Stream stream, Matrix3x3d instance)
        {
            var writer =new BinaryWriter(stream);
                stream.WriteByte((byte)9);
                writer.Write(instance.m00);
                stream.WriteByte((byte)17);
                writer.Write(instance.m01);
                stream.WriteByte((byte)25);
                writer.Write(instance.m02);
                stream.WriteByte((byte)33);
                writer.Write(instance.m10);
                stream.WriteByte((byte)41);
                writer.Write(instance.m11);
                stream.WriteByte((byte)49);
                writer.Write(instance.m12);
                stream.WriteByte((byte)57);
                writer.Write(instance.m20);
                stream.WriteByte((byte)65);
                writer.Write(instance.m21);
                stream.WriteByte((byte)73);
                writer.Write(instance.m22);
        }
        
        /// <summary>
        /// The returned bytes read back with Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(Matrix3x3d instance)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Matrix3x3d.Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        //Returns a new matrix that is the result of multiplying a*b
        public static Matrix3x3d operator *(Matrix3x3d a, Matrix3x3d b)
        {
            // A null operand acts like identity: the result is a copy of the other operand, and
            // two nulls give null. Because of the copy, the result is never one of the inputs.
            if ((object)a == null)
                return (object)b == null ? null : b.Copy();
            if ((object)b == null)
                return (object)a == null ? null : a.Copy();

            // Standard product, where ret[i][j] is row i of a dotted with column j of b, so a*b
            // generally differs from b*a. The result goes into a new object and a and b are only
            // read, so m = m * m works without the inputs being overwritten mid-calculation.
            Matrix3x3d ret = new Matrix3x3d();

            // Computed one result column at a time. For example, with a = identity, ret.m00 =
            // 1*b.m00 + 0*b.m10 + 0*b.m20 = b.m00, so identity times b equals b.
            ret.m00 = a.m00 * b.m00 + a.m01 * b.m10 + a.m02 * b.m20;
            ret.m10 = a.m10 * b.m00 + a.m11 * b.m10 + a.m12 * b.m20;
            ret.m20 = a.m20 * b.m00 + a.m21 * b.m10 + a.m22 * b.m20;

            ret.m01 = a.m00 * b.m01 + a.m01 * b.m11 + a.m02 * b.m21;
            ret.m11 = a.m10 * b.m01 + a.m11 * b.m11 + a.m12 * b.m21;
            ret.m21 = a.m20 * b.m01 + a.m21 * b.m11 + a.m22 * b.m21;

            ret.m02 = a.m00 * b.m02 + a.m01 * b.m12 + a.m02 * b.m22;
            ret.m12 = a.m10 * b.m02 + a.m11 * b.m12 + a.m12 * b.m22;
            ret.m22 = a.m20 * b.m02 + a.m21 * b.m12 + a.m22 * b.m22;

            return ret;
        }
    }
}
