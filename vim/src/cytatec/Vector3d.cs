/*
 * Holds a three-double vector and reads and writes it as a Protocol Buffers message with fixed64
 * fields 1 to 3 for x, y and z. The Deserialize overloads that return a value create a zeroed
 * struct and hand it by ref to one of three workers. The workers stop at the end of the stream, at
 * the end given by a varint length prefix, or after a given byte count. They do not clear the
 * instance, so fields the message omits keep their previous values. Serialize writes all three
 * fields, while set and ToString assign and display the coordinates.
 */
#pragma warning disable 0162
#pragma warning disable 1591

using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace cytatec
{
    /// <summary>
    /// Value type: copies are independent, so the workers need ref to fill the caller's variable.
    /// </summary>
    public struct Vector3d
    {
        /// <summary>
        /// Assigns all three coordinates at once. On a struct, calling it through a copy, such as
        /// one returned by a property, changes only that copy.
        /// </summary>
        public void set(double _x, double _y, double _z)
        {
            x = _x;
            y = _y;
            z = _z;
        }

        /// <summary>
        /// Each coordinate is rounded to two decimals using the current culture's separator. For
        /// example, (1.5, -2, 0.25) gives "(x=1.50; y=-2.00; z=0.25)", so the text loses precision.
        /// </summary>
        public override string ToString()
        {
            return System.String.Format("(x={0}; y={1}; z={2})", x.ToString("f2"), y.ToString("f2"), z.ToString("f2"));
        }

        public double x { get; set; }

        public double y { get; set; }

        public double z { get; set; }

        /// <summary>
        /// Consumes the rest of the stream as one message.
        /// </summary>
        public static Vector3d Deserialize(Stream stream)
        {
            var instance = new Vector3d();
            Deserialize(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Reads a varint size prefix, then exactly that many bytes.
        /// </summary>
        public static Vector3d DeserializeLengthDelimited(Stream stream)
        {
            var instance = new Vector3d();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Reads exactly length bytes from the current position.
        /// </summary>
        public static Vector3d DeserializeLength(Stream stream, int length)
        {
            var instance = new Vector3d();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        /// <summary>
        /// The entire array is one message with no prefix; absent fields stay 0.
        /// </summary>
        public static Vector3d Deserialize(byte[] buffer)
        {
            var instance = new Vector3d();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Merges the message into instance: fields the buffer lacks keep the values already in
        /// instance.
        /// </summary>
        public static Vector3d Deserialize(byte[] buffer, ref Vector3d instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// For example, starting from (1, 2, 3), a message with only z = 9 yields (1, 2, 9).
        /// </summary>
        public static Vector3d Deserialize(Stream stream, ref Vector3d instance)
        {
            var reader =new BinaryReader(stream);
            while (true)
            {
                var b = stream.ReadByte();
                if (b == -1)
                    break;
                var keyByte = (byte)b;
                // Keys are (field << 3) | 1: 9 for x, 17 for y and 25 for z. Each is followed by
                // eight little-endian bytes for ReadDouble.
                switch (b)
                {
                    case 9:
                    {
                        instance.x = reader.ReadDouble();
                        continue;
                    }
                    case 17:
                    {
                        instance.y = reader.ReadDouble();
                        continue;
                    }
                    case 25:
                    {
                        instance.z = reader.ReadDouble();
                        continue;
                    }
                }
                // Unknown keys are decoded fully and their values skipped; field 0 is rejected as
                // corrupt.
                var field =SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey(keyByte, stream);
                if (field.Field == 0)
                    throw new global::System.IO.IOException(@"Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, field);
            }
            return instance;
        }

        public static Vector3d DeserializeLengthDelimited(Stream stream, ref Vector3d instance)
        {
            var reader =new BinaryReader(stream);
            // The limit counts from after the prefix; a full message is 3 × 9 = 27 bytes.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Reaching limit exactly ends normally. Overshooting throws, so a value that
                // crosses into the next message is caught.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                var b = stream.ReadByte();
                // Reaching the end of the stream before limit means the message was truncated.
                if (b == -1)
                    throw new global::System.IO.EndOfStreamException();
                var keyByte = (byte)b;
                switch (b)
                {
                    case 9:
                    {
                        instance.x = reader.ReadDouble();
                        continue;
                    }
                    case 17:
                    {
                        instance.y = reader.ReadDouble();
                        continue;
                    }
                    case 25:
                    {
                        instance.z = reader.ReadDouble();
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

        public static Vector3d DeserializeLength(Stream stream, int length, ref Vector3d instance)
        {
            var reader =new BinaryReader(stream);
            // With length 0 nothing is read and instance is returned unchanged.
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
                        instance.x = reader.ReadDouble();
                        continue;
                    }
                    case 17:
                    {
                        instance.y = reader.ReadDouble();
                        continue;
                    }
                    case 25:
                    {
                        instance.z = reader.ReadDouble();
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
        /// Always writes x, y and z, 27 bytes in total, with no length prefix, even when a value is
        /// 0.
        /// </summary>
        public static void Serialize(Stream stream, Vector3d instance)
        {
            var writer =new BinaryWriter(stream);
                stream.WriteByte((byte)9);
                writer.Write(instance.x);
                stream.WriteByte((byte)17);
                writer.Write(instance.y);
                stream.WriteByte((byte)25);
                writer.Write(instance.z);
        }
        
        /// <summary>
        /// The bytes read back with Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(Vector3d instance)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Vector3d.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        
    }
    
}
