/*
 * Reads and writes a viewport record in protocol-buffer wire format: two box corners, a rotation,
 * an optional crop box, a view GUID string, a crop-box scale and an Id string. The public factory
 * overloads each create a fresh instance and hand it to one of three readers. The readers share
 * one field switch and differ only in where they stop: at end of stream, after a varint length
 * prefix, or after a caller-given byte count. Serialize writes the same keys back, and
 * SerializeToBytes wraps it in a MemoryStream to return a byte array.
 */
using System;
using System.Text;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class SViewPort
	{
		/// <summary>
		/// Filled by field 3 (key byte 26) and passed by ref so the nested reader can write into it
		/// directly; boxMax works the same way with field 4 (key byte 34).
		/// </summary>
		public Vector3 boxMin;
		public Vector3 boxMax;

        public enum ViewportRotation
        {
            None = 0,
            Clockwise = 1,
            Counterclockwise = 2
        }

        /// <summary>
        /// Travels as a varint in field 5 (key byte 40); the readers cast the raw number, so any
        /// value other than 0, 1 or 2 becomes an unnamed enum value rather than an error.
        /// </summary>
        public ViewportRotation rotation { get; set; }
        /// <summary>
        /// Optional field 6: written only when non-null, and on read a new BoundingBoxXYZ is
        /// created only if none exists yet, otherwise the existing object is filled in.
        /// </summary>
        public BoundingBoxXYZ cropBox { get; set; }
        public string viewGuid { get; set; }
        /// <summary>
        /// Stored as a 32-bit little-endian float under wire type 5 (key byte 69), read with
        /// BinaryReader.ReadSingle rather than as a varint.
        /// </summary>
        public float cropBoxScale { get; set; }
        public string Id { get; set; }

        public SViewPort()
		{
		}
	
		public static SViewPort Deserialize(Stream stream)
		{
			var instance = new SViewPort();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static SViewPort DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SViewPort();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// Reads exactly length bytes of fields with no leading length prefix; the instance
		/// overload checks that the read ends exactly on that limit.
		/// </summary>
		public static SViewPort DeserializeLength(Stream stream, int length)
		{
			var instance = new SViewPort();
			DeserializeLength(stream, length, instance);
			return instance;
		}		
		
		public static SViewPort Deserialize(byte[] buffer)
		{
			var instance = new SViewPort();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Merges into an existing instance, so fields absent from buffer keep the values instance
		/// already had, except rotation, which the reader resets.
		/// </summary>
		public static SViewPort Deserialize(byte[] buffer, SViewPort instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

    /// <summary>
    /// Reads fields until the stream reports end of data, so the stream must hold this message
    /// alone or end right after it.
    /// </summary>
    public static SViewPort Deserialize(Stream stream, SViewPort instance)
    {
      BinaryReader br = new BinaryReader(stream);
      // Reset first so that an absent field 5 means None; the other fields are not reset and keep
      // prior values when an instance is reused.
      instance.rotation = SViewPort.ViewportRotation.None;
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        // Each case is a full single-byte protobuf key, (field << 3) | wire type: 26, 34, 50, 58
        // and 74 are length-delimited fields 3, 4, 6, 7 and 9; 40 is varint field 5; 69 is fixed32
        // field 8.
        switch (keyByte)
        {
          case 26:
            Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMin);
            continue;
          case 34:
            Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMax);
            continue;
          case 40:
            instance.rotation = (SViewPort.ViewportRotation) ProtocolParser.ReadUInt64(stream);
            continue;
          case 50:
            if (instance.cropBox == null)
              instance.cropBox = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
            else
              BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.cropBox);
            continue;
          case 58:
            instance.viewGuid = ProtocolParser.ReadString(stream);
            continue;
          case 69:
            instance.cropBoxScale = br.ReadSingle();
            continue;
          case 74:
            instance.Id = ProtocolParser.ReadString(stream);
            continue;
        }
        // Unrecognized keys are re-read as a full key, which can span more bytes for higher field
        // numbers, and their payload is skipped by wire type so unknown fields do not stop the
        // read.
        Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
        // Field number 0 never occurs in valid protobuf, so it signals misaligned or corrupt
        // input.
        if (key.Field == 0U)
          throw new IOException("Invalid field id: 0, something went wrong in the stream");
        ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static SViewPort DeserializeLengthDelimited(Stream stream, SViewPort instance)
    {
      BinaryReader br = new BinaryReader(stream);
      instance.rotation = SViewPort.ViewportRotation.None;
      // The varint prefix gives the message size, and the loop stops at an absolute position: a
      // prefix of 12 whose read ends at position 5 gives limit 17. The stream's Position must be
      // readable.
      uint length = ProtocolParser.ReadUInt32(stream);
      long limit = stream.Position + (long) length;
      while (stream.Position < limit)
      {
        int keyByte = stream.ReadByte();
        // Running out of data before the limit means the prefix promised more bytes than the
        // stream holds.
        if (keyByte == -1)
          throw new EndOfStreamException();
        switch (keyByte)
        {
          case 26:
            Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMin);
            continue;
          case 34:
            Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMax);
            continue;
          case 40:
            instance.rotation = (SViewPort.ViewportRotation) ProtocolParser.ReadUInt64(stream);
            continue;
          case 50:
            if (instance.cropBox == null)
              instance.cropBox = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
            else
              BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.cropBox);
            continue;
          case 58:
            instance.viewGuid = ProtocolParser.ReadString(stream);
            continue;
          case 69:
            instance.cropBoxScale = br.ReadSingle();
            continue;
          case 74:
            instance.Id = ProtocolParser.ReadString(stream);
            continue;
        }
        Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
        if (key.Field == 0U)
          throw new IOException("Invalid field id: 0, something went wrong in the stream");
        ProtocolParser.SkipKey(stream, key);
      }
      // A nested read or skip can step past limit; ending beyond it rather than exactly on it is
      // treated as a framing error.
      if (stream.Position == limit)
        return instance;
      throw new InvalidOperationException("Read past max limit");
    }

    public static SViewPort DeserializeLength(Stream stream, int length, SViewPort instance)
    {
      BinaryReader br = new BinaryReader(stream);
      instance.rotation = SViewPort.ViewportRotation.None;
      // Same as the length-delimited reader, except that the byte count comes from the caller
      // instead of a varint prefix.
      long limit = stream.Position + (long) length;
      while (stream.Position < limit)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new EndOfStreamException();
        switch (keyByte)
        {
          case 26:
            Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMin);
            continue;
          case 34:
            Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMax);
            continue;
          case 40:
            instance.rotation = (SViewPort.ViewportRotation) ProtocolParser.ReadUInt64(stream);
            continue;
          case 50:
            if (instance.cropBox == null)
              instance.cropBox = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
            else
              BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.cropBox);
            continue;
          case 58:
            instance.viewGuid = ProtocolParser.ReadString(stream);
            continue;
          case 69:
            instance.cropBoxScale = br.ReadSingle();
            continue;
          case 74:
            instance.Id = ProtocolParser.ReadString(stream);
            continue;
        }
        Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
        if (key.Field == 0U)
          throw new IOException("Invalid field id: 0, something went wrong in the stream");
        ProtocolParser.SkipKey(stream, key);
      }
      if (stream.Position == limit)
        return instance;
      throw new InvalidOperationException("Read past max limit");
    }

    public static void Serialize(Stream stream, SViewPort instance)
    {
      BinaryWriter bw = new BinaryWriter(stream);
      // Nested messages are written to a scratch MemoryStream first so their length is known
      // before the varint prefix. Only the first length bytes of GetBuffer are copied because the
      // underlying array can be larger than the data.
      stream.WriteByte((byte) 26);
      MemoryStream memoryStream1 = new MemoryStream();
      try
      {
        Vector3Serializer.Serialize(memoryStream1, instance.boxMin);
        uint length = (uint) memoryStream1.Length;
        ProtocolParser.WriteUInt32(stream, length);
        stream.Write(memoryStream1.GetBuffer(), 0, (int) length);
      }
      finally
      {
        if (memoryStream1 != null)
          memoryStream1.Dispose();
      }
      stream.WriteByte((byte) 34);
      MemoryStream memoryStream2 = new MemoryStream();
      try
      {
        Vector3Serializer.Serialize(memoryStream2, instance.boxMax);
        uint length = (uint) memoryStream2.Length;
        ProtocolParser.WriteUInt32(stream, length);
        stream.Write(memoryStream2.GetBuffer(), 0, (int) length);
      }
      finally
      {
        if (memoryStream2 != null)
          memoryStream2.Dispose();
      }
      // Both box corners, rotation and cropBoxScale are always written, even at default values,
      // while cropBox, viewGuid and Id are left out when null.
      stream.WriteByte((byte) 40);
      ProtocolParser.WriteUInt64(stream, (ulong) instance.rotation);
      if (instance.cropBox != null)
      {
        stream.WriteByte((byte) 50);
        MemoryStream memoryStream3 = new MemoryStream();
        try
        {
          BoundingBoxXYZ.Serialize(memoryStream3, instance.cropBox);
          uint length = (uint) memoryStream3.Length;
          ProtocolParser.WriteUInt32(stream, length);
          stream.Write(memoryStream3.GetBuffer(), 0, (int) length);
        }
        finally
        {
          if (memoryStream3 != null)
            memoryStream3.Dispose();
        }
      }
      if (instance.viewGuid != null)
      {
        stream.WriteByte((byte) 58);
        // WriteBytes puts a varint length before the UTF-8 bytes, which is the framing ReadString
        // consumes on the read side.
        ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.viewGuid));
      }
      stream.WriteByte((byte) 69);
      // BinaryWriter writes the float as 4 little-endian bytes, matching the fixed32 wire type
      // announced by key 69.
      bw.Write(instance.cropBoxScale);
      // Returning here only skips the last optional field; nothing is written after it.
      if (instance.Id == null)
        return;
      stream.WriteByte((byte) 74);
      ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Id));
    }

    /// <summary>
    /// ToArray copies only the bytes written, unlike GetBuffer.
    /// </summary>
    public static byte[] SerializeToBytes(SViewPort instance)
    {
      using (MemoryStream memoryStream = new MemoryStream())
      {
        SViewPort.Serialize(memoryStream, instance);
        return memoryStream.ToArray();
      }
    }
  }
}
