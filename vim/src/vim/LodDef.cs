/*
 * Encodes and decodes LodDef records in the protocol-buffers wire format through the SilentOrbit
 * ProtocolParser helpers. The three decoders that take an instance share one loop: read a tag
 * byte, dispatch on it, and skip any tag they do not know. They differ only in where they stop: at
 * end of stream, at a varint length prefix, or at a length the caller passes. The other overloads
 * only allocate a LodDef, or wrap a byte array in a MemoryStream, and delegate to them. Nested
 * StorageDef and SurfaceDef messages go through their own classes as length-prefixed blocks, and
 * Serialize writes the same six tags the decoders recognise.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{

public class LodDef
{
	/// <summary>
	/// Several names share one underlying value: zlib and F32 equal UNCOMPRESSED (0), and
	/// compressed and VX16 equal MD3 (1), so a comparison or cast cannot tell the aliases apart.
	/// </summary>
	public enum Format
	{
		UNCOMPRESSED = 0,
		MD3 = 1,
		zlib = UNCOMPRESSED,
		compressed = MD3,
		F32 = UNCOMPRESSED,
		VX16 = MD3,
	}

	/// <summary>
	/// Field 1, written as a length-prefixed StorageDef; left null when absent, and Serialize then
	/// writes nothing for it.
	/// </summary>
	public StorageDef storage
	{ get; set; }

	public LodDef.Format format
	{ get; set; }

	/// <summary>
	/// Field 3, repeated: each occurrence in the input appends one SurfaceDef, and Serialize writes
	/// one length-prefixed block per element in list order.
	/// </summary>
	public List<SurfaceDef> surfaces
	{ get; set; }

	public Single square
	{ get; set; }

	public int verticesCount
	{ get; set; }

	/// <summary>
	/// Bit set whose masks match the Exist values; the exist_* properties read and change single
	/// bits of it, and it is sent as field 6.
	/// </summary>
	public int exist
	{ get; set; }
	public enum Exist
	{
		COLORS = 1,
		UV1 = 2,
		UV2 = 4,
		NORMALS = 8,
		TANGENTS = 16,
		LIGHTS = 32,
	}
	

	/// <summary>
	/// Each property tests or sets one bit without touching the others; for example exist = 9 (8 |
	/// 1) makes exist_colors and exist_normals true and the rest false, and setting exist_colors to
	/// false then leaves 8.
	/// </summary>
	public bool exist_colors
	{
		get { return (this.exist & 1) != 0; }
		set { if (value) this.exist |= 1; else this.exist &= ~1; }
	}
	public bool exist_uv1
	{
		get { return (this.exist & 2) != 0; }
		set { if (value) this.exist |= 2; else this.exist &= ~2; }
	}
	public bool exist_uv2
	{
		get { return (this.exist & 4) != 0; }
		set { if (value) this.exist |= 4; else this.exist &= ~4; }
	}
	public bool exist_normals
	{
		get { return (this.exist & 8) != 0; }
		set { if (value) this.exist |= 8; else this.exist &= ~8; }
	}
	public bool exist_tangents
	{
		get { return (this.exist & 16) != 0; }
		set { if (value) this.exist |= 16; else this.exist &= ~16; }
	}
	public bool exist_lights
	{
		get { return (this.exist & 32) != 0; }
		set { if (value) this.exist |= 32; else this.exist &= ~32; }
	}

	/// <summary>
	/// Reads to the end of the stream, so it suits a buffer holding exactly one LodDef; inside
	/// another message use the length-delimited form.
	/// </summary>
	public static LodDef Deserialize(Stream stream)
	{
		LodDef instance = new LodDef();
		LodDef.Deserialize(stream, instance);
		return instance;
	}

	public static LodDef DeserializeLengthDelimited(Stream stream)
	{
		LodDef instance = new LodDef();
		LodDef.DeserializeLengthDelimited(stream, instance);
		return instance;
	}

	public static LodDef DeserializeLength(Stream stream, int length)
	{
		LodDef instance = new LodDef();
		LodDef.DeserializeLength(stream, length, instance);
		return instance;
	}

	public static LodDef Deserialize(byte[] buffer)
	{
		LodDef instance = new LodDef();
		using (var ms = new MemoryStream(buffer))
			LodDef.Deserialize(ms, instance);
		return instance;
	}

	public static LodDef Deserialize(byte[] buffer, LodDef instance)
	{
		using (var ms = new MemoryStream(buffer))
			LodDef.Deserialize(ms, instance);
		return instance;
	}

	/// <summary>
	/// Only format is reset here and surfaces is created only when null, so decoding into a reused
	/// instance appends to its old surfaces and keeps square, verticesCount and exist from before
	/// when the input omits them.
	/// </summary>
	public static LodDef Deserialize(Stream stream, LodDef instance)
	{
		BinaryReader binaryReader = new BinaryReader(stream);
		instance.format = LodDef.Format.UNCOMPRESSED;
		if (instance.surfaces == null)
			instance.surfaces = new List<SurfaceDef>();
		while (true)
		{
			// Running out of bytes between fields is the normal end of a message in this unbounded
			// form, not an error.
			int keyByte = stream.ReadByte();
			if (keyByte == -1)
				break;
			
			// Each case is a one-byte tag, field number × 8 + wire type: 10 is field 1
			// length-prefixed, 16 field 2 varint, 26 field 3 length-prefixed, 37 field 4 fixed
			// 32-bit, 40 field 5 varint, 48 field 6 varint.
			switch (keyByte)
			{
				// A repeated field 1 merges into the StorageDef already held instead of replacing
				// it.
				case 10:
					if (instance.storage == null)
						instance.storage = StorageDef.DeserializeLengthDelimited(stream);
					else
						StorageDef.DeserializeLengthDelimited(stream, instance.storage);
					continue;
				case 16:
					instance.format = (LodDef.Format)ProtocolParser.ReadUInt64(stream);
					continue;
				case 26:
					instance.surfaces.Add(SurfaceDef.DeserializeLengthDelimited(stream));
					continue;
				// Wire type 5 is four little-endian bytes, which BinaryReader.ReadSingle reads
				// directly from the same stream.
				case 37:
					instance.square = binaryReader.ReadSingle();
					continue;
				case 40:
					instance.verticesCount = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 48:
					instance.exist = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				// Any other tag, including ones longer than one byte, is parsed as a full key so
				// SkipKey can step over its value by wire type; field number 0 cannot be valid and
				// stops decoding with an IOException.
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 0:
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					}
					ProtocolParser.SkipKey(stream, key);
					continue;
			}
		}
		return instance;
	}

	/// <summary>
	/// The message starts with a varint byte count; limit is the absolute position where it ends.
	/// For example, a prefix of 12 read with Position then at 100 gives limit 112.
	/// </summary>
	public static LodDef DeserializeLengthDelimited(Stream stream, LodDef instance)
	{
		BinaryReader binaryReader = new BinaryReader(stream);
		instance.format = LodDef.Format.UNCOMPRESSED;
		if (instance.surfaces == null)
			instance.surfaces = new List<SurfaceDef>();
		long limit = ProtocolParser.ReadUInt32(stream);
		limit += stream.Position;
		while (true)
		{
			// Stops exactly at the limit; landing past it means a field ran over the declared
			// length, which raises InvalidOperationException.
			if (stream.Position >= limit)
			{
				if (stream.Position == limit)
					break;
				else
					throw new InvalidOperationException("Read past max limit");
			}
			// Inside a bounded message a missing byte means the input is truncated, so this is an
			// error here, unlike in the unbounded form.
			int keyByte = stream.ReadByte();
			if (keyByte == -1)
				throw new EndOfStreamException();
			
			switch (keyByte)
			{
				case 10:
					if (instance.storage == null)
						instance.storage = StorageDef.DeserializeLengthDelimited(stream);
					else
						StorageDef.DeserializeLengthDelimited(stream, instance.storage);
					continue;
				case 16:
					instance.format = (LodDef.Format)ProtocolParser.ReadUInt64(stream);
					continue;
				case 26:
					instance.surfaces.Add(SurfaceDef.DeserializeLengthDelimited(stream));
					continue;
				case 37:
					instance.square = binaryReader.ReadSingle();
					continue;
				case 40:
					instance.verticesCount = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 48:
					instance.exist = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 0:
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					}
					ProtocolParser.SkipKey(stream, key);
					continue;
			}
		}
		return instance;
	}

	/// <summary>
	/// Same as the length-delimited form except the byte count comes from the caller rather than
	/// from a prefix; the stream must support Position.
	/// </summary>
	public static LodDef DeserializeLength(Stream stream, int length, LodDef instance)
	{
		BinaryReader binaryReader = new BinaryReader(stream);
		instance.format = LodDef.Format.UNCOMPRESSED;
		if (instance.surfaces == null)
			instance.surfaces = new List<SurfaceDef>();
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
				case 10:
					if (instance.storage == null)
						instance.storage = StorageDef.DeserializeLengthDelimited(stream);
					else
						StorageDef.DeserializeLengthDelimited(stream, instance.storage);
					continue;
				case 16:
					instance.format = (LodDef.Format)ProtocolParser.ReadUInt64(stream);
					continue;
				case 26:
					instance.surfaces.Add(SurfaceDef.DeserializeLengthDelimited(stream));
					continue;
				case 37:
					instance.square = binaryReader.ReadSingle();
					continue;
				case 40:
					instance.verticesCount = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 48:
					instance.exist = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 0:
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					}
					ProtocolParser.SkipKey(stream, key);
					continue;
			}
		}
		return instance;
	}

	/// <summary>
	/// Nested messages are first serialized to a scratch MemoryStream because their varint length
	/// prefix has to be written before their bytes.
	/// </summary>
	public static void Serialize(Stream stream, LodDef instance)
	{
		BinaryWriter binaryWriter = new BinaryWriter(stream);
		if (instance.storage != null)
		{
			stream.WriteByte(10);
			using (var ms = new MemoryStream())
			{
				StorageDef.Serialize(ms, instance.storage);
				uint itemLength1 = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, itemLength1);
				// GetBuffer can return an array larger than the data, so only the first
				// itemLength1 bytes are copied.
				stream.Write(ms.GetBuffer(), 0, (int)itemLength1);
			}
		}
		// format is left out when it is 0, which matches the value every decoder resets it to, so
		// the omission reads back as UNCOMPRESSED.
		if (instance.format != LodDef.Format.UNCOMPRESSED)
		{
			stream.WriteByte(16);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
		}
		if (instance.surfaces != null)
		{
			foreach (SurfaceDef item1 in instance.surfaces)
			{
				stream.WriteByte(26);
				using (var ms = new MemoryStream())
				{
					SurfaceDef.Serialize(ms, item1);
					uint itemLength2 = (uint)ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, itemLength2);
					stream.Write(ms.GetBuffer(), 0, (int)itemLength2);
				}
			}
		}
		// Fields 4 to 6 are written even when zero, so they always appear in the output.
		stream.WriteByte(37);
		binaryWriter.Write(instance.square);
		stream.WriteByte(40);
		SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.verticesCount);
		stream.WriteByte(48);
		SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.exist);
	}

	/// <summary>
	/// Copies out just the written bytes with ToArray, which gives the exact length.
	/// </summary>
	public static byte[] SerializeToBytes(LodDef instance)
	{
		using (var ms = new MemoryStream())
		{
			Serialize(ms, instance);
			return ms.ToArray();
		}
	}

}

}
