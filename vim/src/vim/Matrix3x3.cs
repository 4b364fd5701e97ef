/*
 * Stores a 3x3 float matrix in nine properties named mRC by row and column, and exchanges it with
 * ralveto.Matrix3x3 and with protocol buffer bytes. set copies a ralveto matrix element by
 * element, and mul overwrites the receiver with a product. setChangeSign combines the two to
 * mirror a ralveto matrix across the x axis. The Deserialize family reads tagged fixed32 fields 1
 * to 9 in row-major order (m00, m01, … m22) and stops at stream end, at a varint length prefix, or
 * at a caller-given length. Serialize writes all nine fields, 45 bytes in total.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// 3x3 matrix
	/// </summary>
	public struct Matrix3x3
	{
		/// <summary>
		/// Row 1 col 1
		/// </summary>
		public float m00 { get; set; }

		public float m01 { get; set; }

		public float m02 { get; set; }

		public float m10 { get; set; }

		public float m11 { get; set; }

		public float m12 { get; set; }

		public float m20 { get; set; }

		public float m21 { get; set; }

		/// <summary>
		/// Row 3 col 3
		/// </summary>
		public float m22 { get; set; }

		/// <summary>
		/// Maps ralveto's one-based _RC elements onto the zero-based mRC properties, so for example
		/// _23 lands in m12.
		/// </summary>
		public Matrix3x3 set(ralveto.Matrix3x3 value)
		{
			this.m00 = value._11;
			this.m01 = value._12;
			this.m02 = value._13;
			this.m10 = value._21;
			this.m11 = value._22;
			this.m12 = value._23;
			this.m20 = value._31;
			this.m21 = value._32;
			this.m22 = value._33;
			return this;
		}

		/// <summary>
		/// Sets this to the product a × b, where each element is the dot product of a row of a with
		/// a column of b. For example, m01 = a.m00*b.m01 + a.m01*b.m11 + a.m02*b.m21. Because a and
		/// b arrive as copies, passing this as an argument still reads its old values while this is
		/// overwritten. The previous contents of this are otherwise ignored.
		/// </summary>
		public Matrix3x3 mul(Matrix3x3 a, Matrix3x3 b){
			m00 = a.m00*b.m00 + a.m01*b.m10 + a.m02*b.m20;
			m10 = a.m10*b.m00 + a.m11*b.m10 + a.m12*b.m20;
			m20 = a.m20*b.m00 + a.m21*b.m10 + a.m22*b.m20;

			m01 = a.m00*b.m01 + a.m01*b.m11 + a.m02*b.m21;
			m11 = a.m10*b.m01 + a.m11*b.m11 + a.m12*b.m21;
			m21 = a.m20*b.m01 + a.m21*b.m11 + a.m22*b.m21;

			m02 = a.m00*b.m02 + a.m01*b.m12 + a.m02*b.m22;
			m12 = a.m10*b.m02 + a.m11*b.m12 + a.m12*b.m22;
			m22 = a.m20*b.m02 + a.m21*b.m12 + a.m22*b.m22;
			return this;
		}

		/// <summary>
		/// Computes S × M × S, where S = diag(-1, 1, 1) and M is the converted value. This negates
		/// the four elements that share exactly one index with the x row or column (m01, m02, m10
		/// and m20) and leaves the rest unchanged. m00 keeps its sign because it is multiplied by
		/// -1 twice. For example, m00 = 3 and m01 = 2 become m00 = 3 and m01 = -2.
		/// Vector3.setChangeSign negates the same axis.
		/// </summary>
		public Matrix3x3 setChangeSign(ralveto.Matrix3x3 value) {
			Matrix3x3 A1 = new Matrix3x3(); A1.set(value);
			Matrix3x3 A2 = new Matrix3x3() {
				m00 = -1,	m01 = 0, 	m02 = 0, 
				m10 = 0, 	m11 = 1, 	m12 = 0, 
				m20 = 0, 	m21 = 0, 	m22 = 1,
			};
			// S is its own transpose and its own inverse, so the same matrix serves on both sides
			// of the product.
			Matrix3x3 A3 = A2;

			// The inner mul writes the intermediate S × M into this. The outer call then receives
			// that value as a copy and replaces this with the final product, so earlier contents
			// of this never reach the result.
			this = this.mul(this.mul(A3, A1), A2);
			return this;
		}

		public static Matrix3x3 Deserialize(Stream stream)
		{
			var instance = new Matrix3x3();
			Deserialize(stream, ref instance);
			return instance;
		}

		public static Matrix3x3 DeserializeLengthDelimited(Stream stream)
		{
			var instance = new Matrix3x3();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static Matrix3x3 DeserializeLength(Stream stream, int length)
		{
			var instance = new Matrix3x3();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		public static Matrix3x3 Deserialize(byte[] buffer)
		{
			var instance = new Matrix3x3();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Only elements present in the buffer are replaced. Absent ones keep the values that
		/// instance already had.
		/// </summary>
		public static Matrix3x3 Deserialize(byte[] buffer, ref Matrix3x3 instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		public static Matrix3x3 Deserialize(Stream stream, ref Matrix3x3 instance)
		{
			var br = new BinaryReader(stream);
			while (true)
			{
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Key bytes step by 8 because the field number sits above the 3-bit wire type
					// 5. So 13 is field 1 (m00), 45 is field 5 (m11) and 77 is field 9 (m22).
					case 13:
						instance.m00 = br.ReadSingle();
						continue;
					case 21:
						instance.m01 = br.ReadSingle();
						continue;
					case 29:
						instance.m02 = br.ReadSingle();
						continue;
					case 37:
						instance.m10 = br.ReadSingle();
						continue;
					case 45:
						instance.m11 = br.ReadSingle();
						continue;
					case 53:
						instance.m12 = br.ReadSingle();
						continue;
					case 61:
						instance.m20 = br.ReadSingle();
						continue;
					case 69:
						instance.m21 = br.ReadSingle();
						continue;
					case 77:
						instance.m22 = br.ReadSingle();
						continue;
					default:
						// Unrecognised keys are decoded in full starting from this first byte, and
						// their values are skipped. A field number of 0 can only come from corrupt
						// data.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static Matrix3x3 DeserializeLengthDelimited(Stream stream, ref Matrix3x3 instance)
		{
			var br = new BinaryReader(stream);
			// The prefix gives the byte count of the message body. Adding the current Position
			// gives an absolute end, so the stream must support Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// A body that ends partway through a value overshoots the limit and is rejected
				// rather than accepted.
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
						instance.m00 = br.ReadSingle();
						continue;
					case 21:
						instance.m01 = br.ReadSingle();
						continue;
					case 29:
						instance.m02 = br.ReadSingle();
						continue;
					case 37:
						instance.m10 = br.ReadSingle();
						continue;
					case 45:
						instance.m11 = br.ReadSingle();
						continue;
					case 53:
						instance.m12 = br.ReadSingle();
						continue;
					case 61:
						instance.m20 = br.ReadSingle();
						continue;
					case 69:
						instance.m21 = br.ReadSingle();
						continue;
					case 77:
						instance.m22 = br.ReadSingle();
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

		public static Matrix3x3 DeserializeLength(Stream stream, int length, ref Matrix3x3 instance)
		{
			var br = new BinaryReader(stream);
			// Bounded like DeserializeLengthDelimited, but the caller gives the length. A length
			// of 0 returns instance unchanged without reading anything.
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
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 13:
						instance.m00 = br.ReadSingle();
						continue;
					case 21:
						instance.m01 = br.ReadSingle();
						continue;
					case 29:
						instance.m02 = br.ReadSingle();
						continue;
					case 37:
						instance.m10 = br.ReadSingle();
						continue;
					case 45:
						instance.m11 = br.ReadSingle();
						continue;
					case 53:
						instance.m12 = br.ReadSingle();
						continue;
					case 61:
						instance.m20 = br.ReadSingle();
						continue;
					case 69:
						instance.m21 = br.ReadSingle();
						continue;
					case 77:
						instance.m22 = br.ReadSingle();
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

		public static void Serialize(Stream stream, Matrix3x3 instance)
		{
			var bw = new BinaryWriter(stream);
			// All nine elements are written in field order, zeros included, each as a key byte
			// followed by a four-byte little-endian float. The output is therefore always 45
			// bytes.
			stream.WriteByte((byte)13);
			bw.Write((Single)instance.m00);
			stream.WriteByte((byte)21);
			bw.Write((Single)instance.m01);
			stream.WriteByte((byte)29);
			bw.Write((Single)instance.m02);
			stream.WriteByte((byte)37);
			bw.Write((Single)instance.m10);
			stream.WriteByte((byte)45);
			bw.Write((Single)instance.m11);
			stream.WriteByte((byte)53);
			bw.Write((Single)instance.m12);
			stream.WriteByte((byte)61);
			bw.Write((Single)instance.m20);
			stream.WriteByte((byte)69);
			bw.Write((Single)instance.m21);
			stream.WriteByte((byte)77);
			bw.Write((Single)instance.m22);
		}

		public static byte[] SerializeToBytes(Matrix3x3 instance)
		{
			// The memory stream is disposed only after ToArray has copied its contents.
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}
}
