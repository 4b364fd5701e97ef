/*
 * Provides mutable float value classes for 2, 3 and 4 component vectors, an RGBA color and a 3x3
 * matrix. Equals compares every component with exact float ==, so a component holding NaN makes an
 * object unequal even to itself. GetHashCode XORs the component hashes, shifting some of them, so
 * that swapped components usually hash differently. The zero, black and identity properties build
 * a new object on each call.
 */
using System;

namespace ralveto
{
	/// <summary>
	/// Scene math types of the exported description (ralveto.description, Serializer); reference types (a missing value is null).
	/// </summary>
	public class Vector2
	{
		public float x;
		public float y;

		public Vector2() { }

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}

		/// <summary>
		/// Each call returns a fresh object, so a caller may change it without affecting later
		/// zeros.
		/// </summary>
		public static Vector2 zero { get { return new Vector2(); } }

		public override bool Equals(object obj)
		{
			var v = obj as Vector2;
			return v != null && v.x == x && v.y == y;
		}

		/// <summary>
		/// Shifting y keeps the hashes of (1,2) and (2,1) apart, which plain XOR would make equal.
		/// </summary>
		public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2); }
	}

	public class Vector3
	{
		public float x;
		public float y;
		public float z;

		public Vector3() { }

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 zero { get { return new Vector3(); } }

		public override bool Equals(object obj)
		{
			var v = obj as Vector3;
			return v != null && v.x == x && v.y == y && v.z == z;
		}

		public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2); }
	}

	public class Vector4
	{
		public float x;
		public float y;
		public float z;
		public float w;

		public Vector4() { }

		public Vector4(float x, float y, float z, float w)
		{
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}

		public static Vector4 zero { get { return new Vector4(); } }

		public override bool Equals(object obj)
		{
			var v = obj as Vector4;
			return v != null && v.x == x && v.y == y && v.z == z && v.w == w;
		}

		public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1); }
	}

	public class Color
	{
		public float r;
		public float g;
		public float b;
		/// <summary>
		/// Alpha starts at 1, so new Color() has components (0,0,0,1) and equals Color.black.
		/// </summary>
		public float a = 1f;

		public Color() { }

		public Color(float r, float g, float b, float a = 1f)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}

		public static Color black { get { return new Color(0f, 0f, 0f, 1f); } }

		public override bool Equals(object obj)
		{
			var c = obj as Color;
			return c != null && c.r == r && c.g == g && c.b == b && c.a == a;
		}

		public override int GetHashCode() { return r.GetHashCode() ^ (g.GetHashCode() << 2) ^ (b.GetHashCode() >> 2) ^ (a.GetHashCode() >> 1); }
	}

	/// <summary>
	/// Rotation matrix, _RC is row R, column C (1-based). new Matrix3x3() is the identity.
	/// </summary>
	public class Matrix3x3
	{
		public float _11, _12, _13;
		public float _21, _22, _23;
		public float _31, _32, _33;

		/// <summary>
		/// Sets the diagonal explicitly because float fields would otherwise start at 0, giving the
		/// zero matrix.
		/// </summary>
		public Matrix3x3()
		{
			_11 = 1f; _12 = 0f; _13 = 0f;
			_21 = 0f; _22 = 1f; _23 = 0f;
			_31 = 0f; _32 = 0f; _33 = 1f;
		}

		public static Matrix3x3 identity { get { return new Matrix3x3(); } }

		public override bool Equals(object obj)
		{
			var m = obj as Matrix3x3;
			return m != null && m._11 == _11 && m._12 == _12 && m._13 == _13 && m._21 == _21 && m._22 == _22 && m._23 == _23
				&& m._31 == _31 && m._32 == _32 && m._33 == _33;
		}

		/// <summary>
		/// Only the diagonal feeds the hash. Matrices that are equal still get equal hashes, but
		/// matrices differing only off the diagonal share one.
		/// </summary>
		public override int GetHashCode() { return _11.GetHashCode() ^ (_22.GetHashCode() << 2) ^ (_33.GetHashCode() >> 2); }
	}
}
