/*
 * Reads and writes a protocol-buffer message with four fields: a nested StorageDef (field 1), a
 * Format value (field 2), repeated SurfaceColliderDef entries (field 3) and a vertex count (field
 * 4). Several overloads create an instance or accept one, and wrap byte arrays in a MemoryStream.
 * They all lead into one of three reading loops, which stop at the end of the stream, at a varint
 * length prefix, or at a length the caller gives. Serialize writes the fields back, first
 * measuring each nested message in a scratch stream so its length prefix can go before it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class ColliderDef
	{
		/// <summary>
		/// Zlib and compressed are aliases for the values 0 and 1, so once written as numbers they
		/// cannot be told apart from UNCOMPRESSED and MD3.
		/// </summary>
		public enum Format
		{
			UNCOMPRESSED = 0,
			MD3 = 1,
			zlib = UNCOMPRESSED,
			compressed = MD3,
		}
		public StorageDef storage{ get; set; }

		public Format format{ get; set; }

		public List<SurfaceColliderDef> surfaces{ get; set; }

		public int verticesCount{ get; set; }

		#region Deserialization

		public static ColliderDef Deserialize(Stream stream)
		{
			ColliderDef instance = new ColliderDef();
			Deserialize(stream, instance);
			return instance;
		}

		public static ColliderDef DeserializeLengthDelimited(Stream stream)
		{
			ColliderDef instance = new ColliderDef();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ColliderDef DeserializeLength(Stream stream, int length)
		{
			ColliderDef instance = new ColliderDef();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ColliderDef Deserialize(byte[] buffer)
		{
			ColliderDef instance = new ColliderDef();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ColliderDef Deserialize(byte[] buffer, ColliderDef instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		public static ColliderDef Deserialize(Stream stream, ColliderDef instance)
		{
			// Serialize leaves out field 2 when it equals UNCOMPRESSED, so the field is reset here
			// first. Without this, a reused instance would keep a format from an earlier read when
			// the data omits the field.
			instance.format = Format.UNCOMPRESSED;
			// Surfaces that are read are appended to any list already present; they do not replace
			// it.
			if(instance.surfaces == null)
				instance.surfaces = new List<SurfaceColliderDef>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				// Each key byte is the field number shifted left three bits plus the wire type. So
				// 10 is field 1 length-delimited, 16 is field 2 varint, 26 is field 3
				// length-delimited and 32 is field 4 varint.
				switch (keyByte)
				{
					case 10:
						// A repeated storage field is read into the existing StorageDef object
						// rather than a new one.
						if(instance.storage == null)
							instance.storage = StorageDef.DeserializeLengthDelimited(stream);
						else
							StorageDef.DeserializeLengthDelimited(stream, instance.storage);
						continue;
					case 16:
						// Any number is accepted, including ones that match no Format member; the
						// ulong is narrowed to int before the enum cast.
						instance.format = (Format)(int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						instance.surfaces.Add(SurfaceColliderDef.DeserializeLengthDelimited(stream));
						continue;
					case 32:
						instance.verticesCount = (int)ProtocolParser.ReadUInt64(stream);
						continue;
				}
				// Any key byte not matched above, including the first byte of a multi-byte key for
				// a higher field number, is decoded in full and its payload skipped, so unknown
				// fields do not stop the read.
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		public static ColliderDef DeserializeLengthDelimited(Stream stream, ColliderDef instance)
		{
			instance.format = Format.UNCOMPRESSED;
			if(instance.surfaces == null)
				instance.surfaces = new List<SurfaceColliderDef>();
			// The limit is the prefix value plus the position after the prefix. For example, a
			// prefix of 5 that leaves Position at 10 gives a limit of 15. The stream must report
			// Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
				{
					// Landing exactly on the limit is the normal end; overshooting means a nested
					// field ran past this message's bounds.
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
						if(instance.storage == null)
							instance.storage = StorageDef.DeserializeLengthDelimited(stream);
						else
							StorageDef.DeserializeLengthDelimited(stream, instance.storage);
						continue;
					case 16:
						instance.format = (Format)(int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						instance.surfaces.Add(SurfaceColliderDef.DeserializeLengthDelimited(stream));
						continue;
					case 32:
						instance.verticesCount = (int)ProtocolParser.ReadUInt64(stream);
						continue;
				}
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		public static ColliderDef DeserializeLength(Stream stream, int length, ColliderDef instance)
		{
			instance.format = Format.UNCOMPRESSED;
			if(instance.surfaces == null)
				instance.surfaces = new List<SurfaceColliderDef>();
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
					case 10:
						if(instance.storage == null)
							instance.storage = StorageDef.DeserializeLengthDelimited(stream);
						else
							StorageDef.DeserializeLengthDelimited(stream, instance.storage);
						continue;
					case 16:
						instance.format = (Format)(int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						instance.surfaces.Add(SurfaceColliderDef.DeserializeLengthDelimited(stream));
						continue;
					case 32:
						instance.verticesCount = (int)ProtocolParser.ReadUInt64(stream);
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

		public static void Serialize(Stream stream, ColliderDef instance)
		{
			if(instance.storage != null)
			{
				stream.WriteByte(10);
				// The nested message is written to a scratch stream first because its byte length
				// must be written before its contents.
				using (var ms1 = new MemoryStream())
				{
					StorageDef.Serialize(ms1, instance.storage);
					uint length = (uint)ms1.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms1.GetBuffer(), 0, (int)length);
				}
			}
			if(instance.format != Format.UNCOMPRESSED)
			{
				stream.WriteByte(16);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
			}
			if (instance.surfaces != null)
				foreach (SurfaceColliderDef element in instance.surfaces)
				{
					stream.WriteByte(26);
					using (var ms1 = new MemoryStream())
					{
						SurfaceColliderDef.Serialize(ms1, element);
						uint length = (uint)ms1.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms1.GetBuffer(), 0, (int)length);
					}
				}
			// The vertex count is written even when it is zero. For example, 300 becomes the
			// varint bytes 0xAC 0x02 after key byte 32.
			stream.WriteByte(32);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.verticesCount);
		}

		public static byte[] SerializeToBytes(ColliderDef instance)
		{
			using (var ms = new MemoryStream()) { Serialize(ms, instance); return ms.ToArray(); }
		}

		#endregion

	}

}
