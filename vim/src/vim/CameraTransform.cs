/*
 * Holds a camera's position, forward and up vectors, field of view, view-to-world scale and
 * projection type, and converts it to and from the protocol buffers wire format. The public
 * Deserialize overloads either create an instance or take one, and then pass it to one of three
 * stream readers. The readers differ only in where they stop: at the end of the stream, at a
 * varint length prefix, or at a length the caller gives. Serialize writes the fields in
 * field-number order and embeds each vector as a length-prefixed nested message. SerializeToBytes
 * runs Serialize into memory and returns the bytes.
 */
namespace vim
{
	using System;
	using System.IO;
	using SilentOrbit.ProtocolBuffers;
	
	public class CameraTransform
	{
		public float fov { get; set; }
		public float viewToWorldScale { get; set; }

        public Vector3 position;
        public Vector3 forward;
        public Vector3 up;

        public CameraType type { get; set; }
        
        /// <summary>
        /// On the wire this is a varint of the underlying value: Perspective is 0 and Orthogonal is
        /// 1. Any other number still casts to the enum without error.
        /// </summary>
        public enum CameraType { Perspective=0, Orthogonal=1 };

		#region Serializer
		public CameraTransform()
		{
		}

		// Deserialize the instance from a stream
		public static CameraTransform Deserialize(Stream stream)
		{
			var instance = new CameraTransform();
			Deserialize(stream, instance);
			return instance;
		}
		
		// Deserialize the instance from a stream (with length preceding)
		public static CameraTransform DeserializeLengthDelimited(Stream stream)
		{
			var instance = new CameraTransform();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		// Deserialize the instance from a stream (with given length)
		public static CameraTransform DeserializeLength(Stream stream, int length)
		{
			var instance = new CameraTransform();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		// Read CameraTransform from the serialized form into the given instance
        public static CameraTransform Deserialize(byte[] buffer)
        {
            var instance = new CameraTransform();
            // The byte-array overloads treat the whole buffer as one message, so reading ends at
            // the end of the buffer and not at a length prefix.
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        // Read CameraTransform from the serialized form into the given instance
        public static CameraTransform Deserialize(byte[] buffer, CameraTransform instance)
        {
            // Merges into the given instance: fields missing from the buffer keep their current
            // values, except type, which the stream reader resets to Perspective.
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        // Read CameraTransform from the serialized form into the given instance
		public static CameraTransform Deserialize(Stream stream, CameraTransform instance)
		{
			// Disposing this reader would close the underlying stream, so it is not disposed. Its
			// ReadSingle calls share the stream position with the direct ReadByte calls below.
			BinaryReader br = new BinaryReader(stream);
			// Serialize leaves type out when it is Perspective, so it is reset here so that a
			// missing field reads back as Perspective.
			instance.type = CameraType.Perspective;
			while (true)
			{ 
				// Each key byte is (field number << 3) | wire type. Every known field here is
				// below 16, so its key fits in one byte and can be matched directly.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Field 1, wire type 2 (length-delimited): a nested vector message, read
					// straight into the field by ref. Fields 2 and 3 work the same way.
					case 10:
						{
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.position);
							continue;
						}
					case 18:
						{
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forward);
							continue;
						}
					case 26:
						{
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.up);
							continue;
						}
					// Field 4, wire type 5: a 4-byte little-endian float, which is the layout
					// BinaryReader.ReadSingle reads.
					case 37:
						instance.fov = br.ReadSingle();
						continue;
					case 45:
                        instance.viewToWorldScale = br.ReadSingle();
						continue;
					// Field 6, wire type 0: a varint cast directly to CameraType.
					case 48:
						instance.type = (CameraType)ProtocolParser.ReadUInt64(stream);
						continue;
					// Unknown keys, including multi-byte ones, are decoded in full starting from
					// the byte already read, then skipped by wire type, so data with extra fields
					// still loads. Field 0 cannot occur in valid data and signals that the reader
					// has lost alignment.
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		
		// Read CameraTransform from stream with a preceding length (base 128 encoding)
		public static CameraTransform DeserializeLengthDelimited(Stream stream, CameraTransform instance)
		{
			BinaryReader br = new BinaryReader(stream);
			instance.type = CameraType.Perspective;
			// The limit is the absolute position where this message ends. For example, a prefix of
			// 40 that leaves Position at 105 gives a limit of 145. The stream must report
			// Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Landing exactly on the limit ends the message. Overshooting it means a nested
				// read disagreed with the length prefix.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				// Inside a bounded message, running out of data before the limit is an error,
				// unlike in the unbounded reader above.
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						{
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.position);
							continue;
						}
					case 18:
						{
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forward);
							continue;
						}
					case 26:
						{
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.up);
							continue;
						}
					case 37:
						instance.fov = br.ReadSingle();
						continue;
					case 45:
                        instance.viewToWorldScale = br.ReadSingle();
                        continue;
                    case 48:
						instance.type = (CameraType)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			return instance;
		}
		
		// Read CameraTransform from stream with given length
		public static CameraTransform DeserializeLength(Stream stream, int length, CameraTransform instance)
		{
			BinaryReader br = new BinaryReader(stream);
			instance.type = CameraType.Perspective;
			// Behaves like the length-prefixed reader, but the caller supplies the byte count, so
			// no prefix is read.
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
						{
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.position);
							continue;
						}
					case 18:
						{
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forward);
							continue;
						}
					case 26:
						{
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.up);
							continue;
						}
					case 37:
						instance.fov = br.ReadSingle();
						continue;
					case 45:
                        instance.viewToWorldScale = br.ReadSingle();
                        continue;
                    case 48:
						instance.type = (CameraType)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			return instance;
		}

		public static void Serialize(Stream stream, CameraTransform instance)
		{
			BinaryWriter bw = new BinaryWriter(stream);
			// Writes key 10, then a varint length, then the vector's bytes. The vector goes into a
			// scratch MemoryStream first because its size must be known before the prefix can be
			// written.
			stream.WriteByte(10);
			using (var ms = new MemoryStream())
			{
				Vector3Serializer.Serialize(ms, instance.position);
				// GetBuffer returns the internal array, which can be longer than the data, so only
				// ms.Length bytes are copied.
				var data = ms.GetBuffer();
				var length = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, length);
				stream.Write(data, 0, (int)length);
			}
			stream.WriteByte(18);
			using (var ms = new MemoryStream())
			{
				Vector3Serializer.Serialize(ms, instance.forward);
				var data = ms.GetBuffer();
				var length = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, length);
				stream.Write(data, 0, (int)length);
			}
			stream.WriteByte(26);
			using (var ms = new MemoryStream())
			{
				Vector3Serializer.Serialize(ms, instance.up);
				var data = ms.GetBuffer();
				var length = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, length);
				stream.Write(data, 0, (int)length);
			}
			// fov and viewToWorldScale are written as 4-byte floats every time, even when they are
			// zero.
			stream.WriteByte(37);
			bw.Write(instance.fov);
			stream.WriteByte(45);
			bw.Write(instance.viewToWorldScale);
			// Perspective is left out, and the readers supply it as the default when the field is
			// missing.
			if (instance.type != CameraType.Perspective)
			{
				stream.WriteByte(48);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
			}
		}

		public static byte[] SerializeToBytes(CameraTransform instance)
		{
			using (var ms = new MemoryStream())
			{
				CameraTransform.Serialize(ms, instance);
				// ToArray copies only the written bytes, unlike GetBuffer.
				return ms.ToArray();
			}
		}
		#endregion
	}
}
