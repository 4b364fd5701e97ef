/*
 * Reads and writes a two-field message: a Format value (field 1) and an index count (field 2),
 * both varints. Before looping, the readers reset format to its single declared member, because
 * Serialize leaves that field out when it holds that value. The index count is always written. The
 * three loops stop at the end of the stream, at a varint length prefix, or at a length the caller
 * gives.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class SurfaceColliderDef
	{
		/// <summary>
		/// UNCOMPRESSED16 is the only member, with value 0, but the readers still accept and store
		/// other numbers.
		/// </summary>
		public enum Format
		{
			UNCOMPRESSED16 = 0,
		}
		public Format format{ get; set; }

		public int indicesCount{ get; set; }

		#region Deserialization

		public static SurfaceColliderDef Deserialize(Stream stream)
		{
			SurfaceColliderDef instance = new SurfaceColliderDef();
			Deserialize(stream, instance);
			return instance;
		}

		public static SurfaceColliderDef DeserializeLengthDelimited(Stream stream)
		{
			SurfaceColliderDef instance = new SurfaceColliderDef();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SurfaceColliderDef DeserializeLength(Stream stream, int length)
		{
			SurfaceColliderDef instance = new SurfaceColliderDef();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SurfaceColliderDef Deserialize(byte[] buffer)
		{
			SurfaceColliderDef instance = new SurfaceColliderDef();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SurfaceColliderDef Deserialize(byte[] buffer, SurfaceColliderDef instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		public static SurfaceColliderDef Deserialize(Stream stream, SurfaceColliderDef instance)
		{
			// Reset first so that data without field 1, which is how Serialize writes the default,
			// reads back as UNCOMPRESSED16 even into a reused instance.
			instance.format = Format.UNCOMPRESSED16;
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				// 8 is field 1 and 16 is field 2, both with the varint wire type.
				switch (keyByte)
				{
					case 8:
						instance.format = (Format)(int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						// The 64-bit varint is narrowed to int.
						instance.indicesCount = (int)ProtocolParser.ReadUInt64(stream);
						continue;
				}
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		public static SurfaceColliderDef DeserializeLengthDelimited(Stream stream, SurfaceColliderDef instance)
		{
			instance.format = Format.UNCOMPRESSED16;
			// The limit is the prefix value plus the position after the prefix. For example, a
			// prefix of 4 that leaves Position at 20 gives a limit of 24, and the loop must stop
			// exactly there.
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
					case 8:
						instance.format = (Format)(int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.indicesCount = (int)ProtocolParser.ReadUInt64(stream);
						continue;
				}
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		public static SurfaceColliderDef DeserializeLength(Stream stream, int length, SurfaceColliderDef instance)
		{
			instance.format = Format.UNCOMPRESSED16;
			// The caller gives the length; no prefix is read.
			var limit = stream.Position + length;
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
					case 8:
						instance.format = (Format)(int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.indicesCount = (int)ProtocolParser.ReadUInt64(stream);
						continue;
				}
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		#endregion


		#region Serialize

		public static void Serialize(Stream stream, SurfaceColliderDef instance)
		{
			// Leaving out the default reduces the message to the count field alone: an
			// indicesCount of 6 encodes as the two bytes 16, 6.
			if(instance.format != Format.UNCOMPRESSED16)
			{
				stream.WriteByte(8);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
			}
			stream.WriteByte(16);
			// Written even when zero, so the encoded message is never empty.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.indicesCount);
		}

		public static byte[] SerializeToBytes(SurfaceColliderDef instance)
		{
			using (var ms = new MemoryStream()) { Serialize(ms, instance); return ms.ToArray(); }
		}

		#endregion

	}

}
