/*
 * Holds a three-component float vector and supports addition, subtraction and squared length. It
 * converts from ralveto.Vector3 either directly or with x negated, and from a Vector3d through an
 * axis remap. Its wire format matches the other vim structs: fields 1 to 3 are fixed32 floats
 * under key bytes 13, 21 and 29. They are read until stream end, a length prefix or a given
 * length, and always written in full as 15 bytes.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// vector and normals
	/// </summary>
	public struct Vector3
	{
		public float x { get; set; }

		public float y { get; set; }

		public float z { get; set; }

		public Vector3 set(ralveto.Vector3 value)
		{
			this.x = value.x;
			this.y = value.y;
			this.z = value.z;
			return this;
		}

		/// <summary>
		/// Negates only x, the same mirror that Matrix3x3.setChangeSign applies to matrices. For
		/// example, (1, 2, 3) becomes (-1, 2, 3).
		/// </summary>
		public Vector3 setChangeSign(ralveto.Vector3 value)
		{
			this.x = -value.x;
			this.y = value.y;
			this.z = value.z;
			return this;
		}

		/// <summary>
		/// Skips the square root: (1, 2, 2) gives 9, whose root 3 would be the length.
		/// </summary>
		public float LengthSquared() {
			return x*x + y*y + z*z;
		}

		public static Vector3 Deserialize(Stream stream)
		{
			var instance = new Vector3();
			Deserialize(stream, ref instance);
			return instance;
		}

		public static Vector3 DeserializeLengthDelimited(Stream stream)
		{
			var instance = new Vector3();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static Vector3 DeserializeLength(Stream stream, int length)
		{
			var instance = new Vector3();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		public static Vector3 Deserialize(byte[] buffer)
		{
			var instance = new Vector3();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Merges buffer into instance, so components not present keep their earlier values.
		/// </summary>
		public static Vector3 Deserialize(byte[] buffer, ref Vector3 instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Reads until end of stream, and a component repeated in the data takes its last value.
		/// </summary>
		public static Vector3 Deserialize(Stream stream, ref Vector3 instance)
		{
			var br = new BinaryReader(stream);
			while (true)
			{
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 13:
						instance.x = br.ReadSingle();
						continue;
					case 21:
						instance.y = br.ReadSingle();
						continue;
					case 29:
						instance.z = br.ReadSingle();
						continue;
					default:
						// Other keys are parsed from this byte onward and skipped. A field number
						// of zero means the data is corrupt.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static Vector3 DeserializeLengthDelimited(Stream stream, ref Vector3 instance)
		{
			var br = new BinaryReader(stream);
			// Reads a varint body length and turns it into an absolute end offset using Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 13:
						instance.x = br.ReadSingle();
						continue;
					case 21:
						instance.y = br.ReadSingle();
						continue;
					case 29:
						instance.z = br.ReadSingle();
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static Vector3 DeserializeLength(Stream stream, int length, ref Vector3 instance)
		{
			var br = new BinaryReader(stream);
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				// Reaching end of data inside the given length is treated as truncation, not as a
				// normal end.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 13:
						instance.x = br.ReadSingle();
						continue;
					case 21:
						instance.y = br.ReadSingle();
						continue;
					case 29:
						instance.z = br.ReadSingle();
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static void Serialize(Stream stream, Vector3 instance)
		{
			var bw = new BinaryWriter(stream);
			// x, y and z are always written in field order, each as a key byte followed by a
			// four-byte float.
			stream.WriteByte((byte)13);
			bw.Write((Single)instance.x);
			stream.WriteByte((byte)21);
			bw.Write((Single)instance.y);
			stream.WriteByte((byte)29);
			bw.Write((Single)instance.z);
		}

		public static byte[] SerializeToBytes(Vector3 instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Maps (x, y, z) to (-x, z, -y), casting each component to float. For example, (1, 2, 3)
		/// becomes (-1, 3, -2).
		/// </summary>
		public static Vector3 ConvertToViewer(Vector3d v){
			return new Vector3() {
				x = (float)-v.x,
				y = (float)v.z,
				z = (float)-v.y,
			};
		}

		/// <summary>
		/// Adds component by component and returns a new vector, leaving both operands unmodified.
		/// </summary>
		public static Vector3 operator +(Vector3 left, Vector3 right){
			return new Vector3() {
				x = left.x + right.x,
				y = left.y + right.y,
				z = left.z + right.z,
			};
		}

		public static Vector3 operator -(Vector3 left, Vector3 right){
			return new Vector3() {
				x = left.x - right.x,
				y = left.y - right.y,
				z = left.z - right.z,
			};
		}
	}
}
