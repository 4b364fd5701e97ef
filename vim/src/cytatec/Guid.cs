/*
 * A 128-bit identifier kept as two 64-bit halves, lo and hi, that converts both ways with
 * System.Guid and reads and writes itself as a protocol-buffer message of two fixed 64-bit fields.
 * The Deserialize wrappers create or take an instance and pass it to one of three copies of the
 * same tag loop. The copies differ only in where they stop: at the end of the stream, at a length
 * read from the stream, or at a length the caller gives. Serialize always writes both fields, 18
 * bytes in all.
 */
#pragma warning disable 1591

namespace cytatec
{
	/// <summary>
	/// Globally unique identifier
	/// </summary>
	public struct Guid
	{
		public override string ToString()
		{
			return ToGuid().ToString();
		}
		/// <summary>
		/// True only when both halves are zero, as in default(Guid).
		/// </summary>
		public bool IsEmpty() { return lo == 0 && hi == 0; }
		/// <summary>
		/// Puts lo in bytes 0-7 and hi in bytes 8-15 in machine byte order. The implicit conversion
		/// from System.Guid reads the same offsets, so a round trip through System.Guid keeps lo
		/// and hi unchanged.
		/// </summary>
		public System.Guid ToGuid()
		{
			byte[] bytes = new byte[16];
			byte[] bytes_lo = System.BitConverter.GetBytes(lo);
			byte[] bytes_hi = System.BitConverter.GetBytes(hi);
			System.Array.Copy(bytes_lo, bytes, 8);
			System.Array.Copy(bytes_hi, 0, bytes, 8, 8);
			return new System.Guid(bytes);
		}

		public ulong lo { get; set; }
		public ulong hi { get; set; }

		#region Generated Serialization Code
		public static Guid Deserialize(System.IO.Stream stream)
		{
			var instance = default(Guid);
			Deserialize(stream, ref instance);
			return instance;
		}

		public static Guid DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = default(Guid);
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static Guid DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = default(Guid);
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		public static Guid Deserialize(byte[] buffer)
		{
			var instance = default(Guid);
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Fields absent from the buffer keep the values the instance already holds, so this merges
		/// into it rather than resetting it.
		/// </summary>
		public static Guid Deserialize(byte[] buffer, ref Guid instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		public static Guid Deserialize(System.IO.Stream stream, ref Guid instance)
		{
			var binaryReader = new System.IO.BinaryReader(stream);
			while (true)
			{
				var b = stream.ReadByte();
				if (b == -1)
					break;

				int typeId;
				switch (typeId = (int)b)
				{
					// 9 is the protocol-buffer key for field 1 with the fixed 64-bit wire type, (1
					// << 3) | 1; 17 is field 2, (2 << 3) | 1.
					case 9:
						instance.lo = binaryReader.ReadUInt64();
						break;
					case 17:
						instance.hi = binaryReader.ReadUInt64();
						break;
					default:
						{
							// Any other key is parsed by ReadKey and its value passed over by
							// SkipKey, so unknown fields are ignored. Field number 0 is not valid
							// in the format and aborts the read.
							var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)b, stream);
							if (key.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

							global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
						}
				}
			}

			return instance;
		}

		public static Guid DeserializeLengthDelimited(System.IO.Stream stream, ref Guid instance)
		{
			var binaryReader = new System.IO.BinaryReader(stream);
			// The byte count comes first in the stream. A message written by Serialize has 18: two
			// one-byte tags and two 8-byte values.
			long length = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			var endPosition = stream.Position + length;
			while (true)
			{
				// Landing exactly on the end is the normal exit. Overshooting means a field ran
				// past the declared length, and the read throws.
				if (stream.Position >= endPosition)
				{
					if (stream.Position == endPosition)
						break;
					else
						throw new global::System.InvalidOperationException("Read past max limit");
				}

				var b = stream.ReadByte();
				if (b == -1)
					throw new global::System.IO.EndOfStreamException();

				int typeId;
				switch (typeId = (int)b)
				{
					case 9:
						instance.lo = binaryReader.ReadUInt64();
						break;
					case 17:
						instance.hi = binaryReader.ReadUInt64();
						break;
					default:
						{
							var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)b, stream);
							if (key.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

							global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
						}
				}
			}

			return instance;
		}

		public static Guid DeserializeLength(System.IO.Stream stream, int length, ref Guid instance)
		{
			var binaryReader = new System.IO.BinaryReader(stream);
			var endPosition = stream.Position + length;
			while (true)
			{
				if (stream.Position >= endPosition)
				{
					if (stream.Position == endPosition)
						break;
					else
						throw new global::System.InvalidOperationException("Read past max limit");
				}

				var b = stream.ReadByte();
				if (b == -1)
					throw new global::System.IO.EndOfStreamException();

				int typeId;
				switch (typeId = (int)b)
				{
					case 9:
						instance.lo = binaryReader.ReadUInt64();
						break;
					case 17:
						instance.hi = binaryReader.ReadUInt64();
						break;
					default:
						{
							var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)b, stream);
							if (key.Field == 0)
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

							global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
						}
				}
			}

			return instance;
		}

		/// <summary>
		/// Values are written little-endian, as BinaryWriter always does, which matches what the
		/// readers take back with BinaryReader.ReadUInt64.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, Guid instance)
		{
			var binaryWriter = new System.IO.BinaryWriter(stream);
			stream.WriteByte(9);
			binaryWriter.Write(instance.lo);
			stream.WriteByte(17);
			binaryWriter.Write(instance.hi);
		}

		/// <summary>
		/// The bytes have no length prefix, so they pair with Deserialize(byte[]) rather than
		/// DeserializeLengthDelimited.
		/// </summary>
		public static byte[] SerializeToBytes(Guid instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		#endregion
		public static implicit operator Guid(System.Guid data)
		{
			var b = data.ToByteArray();
			return new Guid() { hi = System.BitConverter.ToUInt64(b, 8), lo = System.BitConverter.ToUInt64(b, 0) };
		}
		public static bool operator ==(Guid a, System.Guid b) { return a == (Guid)b; }
		public static bool operator !=(Guid a, System.Guid b) { return a != (Guid)b; }

		public static bool operator ==(Guid a, Guid b)
		{
			return a.lo == b.lo && a.hi == b.hi;
		}
		public static bool operator !=(Guid a, Guid b)
		{
			return a.lo != b.lo || a.hi != b.hi;
		}
	}
}


#pragma warning restore 1591
