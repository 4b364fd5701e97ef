/*
 * Encodes and decodes MeshDef records, a repeated list of LodDef messages plus a varint count, in
 * the protocol-buffers wire format. The decoders share one tag loop and differ only in whether
 * they stop at the end of the stream, at a varint length prefix, or at a caller-given length. Each
 * LodDef is read and written as a length-prefixed block through LodDef's own methods.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{

public class MeshDef
{
	/// <summary>
	/// Field 1, repeated; decoders create the list only when null, so decoding into a reused
	/// instance appends to what it already holds.
	/// </summary>
	public List<LodDef> lods
	{ get; set; }

	public Int32 lightmapsCount
	{ get; set; }


	public static MeshDef Deserialize(Stream stream)
	{
		MeshDef instance = new MeshDef();
		Deserialize(stream, instance);
		return instance;
	}

	public static MeshDef DeserializeLengthDelimited(Stream stream)
	{
		MeshDef instance = new MeshDef();
		DeserializeLengthDelimited(stream, instance);
		return instance;
	}

	public static MeshDef DeserializeLength(Stream stream, int length)
	{
		MeshDef instance = new MeshDef();
		DeserializeLength(stream, length, instance);
		return instance;
	}

	public static MeshDef Deserialize(byte[] buffer)
	{
		MeshDef instance = new MeshDef();
		using (var ms = new MemoryStream(buffer))
			Deserialize(ms, instance);
		return instance;
	}

	public static MeshDef Deserialize(byte[] buffer, MeshDef instance)
	{
		using (var ms = new MemoryStream(buffer))
			Deserialize(ms, instance);
		return instance;
	}

	/// <summary>
	/// Tag 10 is field 1 length-prefixed and 16 is field 2 varint; reading ends cleanly when the
	/// stream runs out between fields.
	/// </summary>
	public static MeshDef Deserialize(Stream stream, MeshDef instance)
	{
		if (instance.lods == null)
			instance.lods = new List<LodDef>();
		while (true)
		{
			int keyByte = stream.ReadByte();
			if (keyByte == -1)
				break;
			
			switch (keyByte)
			{
				case 10:
					// Each tag 10 decodes a fresh LodDef bounded by its own length prefix, so the
					// LodDef's reader cannot run into the next entry.
					instance.lods.Add(LodDef.DeserializeLengthDelimited(stream));
					continue;
				case 16:
					instance.lightmapsCount = (int)ProtocolParser.ReadUInt64(stream);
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

	public static MeshDef DeserializeLengthDelimited(Stream stream, MeshDef instance)
	{
		if (instance.lods == null)
			instance.lods = new List<LodDef>();
		// Limit is the absolute end position: the varint byte count plus the Position just after
		// that prefix.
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
				case 10:
					instance.lods.Add(LodDef.DeserializeLengthDelimited(stream));
					continue;
				case 16:
					instance.lightmapsCount = (int)ProtocolParser.ReadUInt64(stream);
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
	/// Identical to the length-delimited form, except the byte count is passed in; overshooting the
	/// limit throws InvalidOperationException.
	/// </summary>
	public static MeshDef DeserializeLength(Stream stream, int length, MeshDef instance)
	{
		if (instance.lods == null)
			instance.lods = new List<LodDef>();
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
					instance.lods.Add(LodDef.DeserializeLengthDelimited(stream));
					continue;
				case 16:
					instance.lightmapsCount = (int)ProtocolParser.ReadUInt64(stream);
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
	/// Each LodDef is serialized to a scratch MemoryStream so its length can be written before its
	/// bytes; a null list writes no field 1.
	/// </summary>
	public static void Serialize(Stream stream, MeshDef instance)
	{
		if (instance.lods != null)
		{
			foreach (LodDef item1 in instance.lods)
			{
				stream.WriteByte(10);
				using (var ms = new MemoryStream())
				{
					LodDef.Serialize(ms, item1);
					uint itemLength1 = (uint)ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, itemLength1);
					stream.Write(ms.GetBuffer(), 0, (int)itemLength1);
				}
			}
		}
		// lightmapsCount is always written, even when 0.
		stream.WriteByte(16);
		SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.lightmapsCount);
	}

	public static byte[] SerializeToBytes(MeshDef instance)
	{
		using (var ms = new MemoryStream())
		{
			Serialize(ms, instance);
			return ms.ToArray();
		}
	}

}

}
