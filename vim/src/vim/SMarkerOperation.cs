/*
 * Describes one marker request or response: an operation code, optional input and output markers,
 * comment lists and tags, converted to and from protobuf bytes. The convenience Deserialize
 * overloads create an instance, or wrap a byte array in a MemoryStream, and pass it to one of
 * three readers. These readers share the same field switch and differ only in where reading stops.
 * Serialize writes the code, the read count and the import flag every time and the other fields
 * only when present, delegating nested markers and comments to SMarker and SMarker.Comment.
 * Several public fields are neither read nor written by these methods.
 */
using System;
using SilentOrbit.ProtocolBuffers;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace vim
{
	/// <summary>
	/// Marker operation
	/// </summary>
	public class SMarkerOperation
	{
		/// <summary>
		/// The numeric value is the wire value that Serialize writes as a varint, so renumbering
		/// members changes the meaning of stored or sent bytes. AddMarker is an alias of Add, and
		/// both are 0.
		/// </summary>
		public enum Code
		{
			Add = 0,
			Get = 1,
			Change = 2,
			Delete = 3,
			AddComments = 4,
			Readed = 5,
			ReadedComments = 6,
			GetChanges = 7,
			GetComments = 8,
            AddTags = 9,
            AddMarker = Add
		}

        /// <summary>
        /// Clash is an alias of ClashImport, and both are 4, so a comparison with either matches
        /// the same value.
        /// </summary>
        public enum Src
		{
			RegularOffline = 0,

			Regular = 1,

			Remote = 2,

			Import = 3,

			ClashImport = 4,

            Convert = 5,

            Clash = ClashImport
		}

        public Code code { get; set; }

        public SMarker in_marker { get; set; }

        public List<SMarker.Comment> in_comments { get; set; }

        public SMarker out_marker { get; set; }

        public List<SMarker.Comment> out_comments { get; set; }
        /// <summary>
        /// src, execute, delete_not_available, projectReference, comments,
        /// from_last_order_comments, out_markers, synchronized and sync_full are not among the
        /// protobuf fields handled below: reading leaves them as they were and Serialize skips
        /// them.
        /// </summary>
        public SMarkerOperation.Src src;

        public int comments_readed { get; set; }
        public List<string> tags { get; set; }
        public bool execute;
        public bool delete_not_available;
        public bool import { get; set; }
        public ralveto.ProjectReference projectReference;
        /// <summary>
        /// Holds Marker.Comment items, a different type from the SMarker.Comment lists above.
        /// </summary>
        public List<Marker.Comment> comments;
        public int from_last_order_comments;

        public List<SMarker> out_markers;
        public string synchronized;
        public bool sync_full;
        
        /// <summary>
        /// True for Regular (1) and ClashImport (4), which also covers the Clash alias;
        /// RegularOffline, Remote, Import and Convert give false. src is never read from the
        /// stream, so a freshly deserialized operation has src RegularOffline and isOnline false.
        /// </summary>
        public bool isOnline
		{
			get{ return src == Src.Regular || src == Src.ClashImport; }
		}

		#region Methods

		/// <summary>
		/// Read an object of the type from the stream.
		/// </summary>
		public static SMarkerOperation Deserialize(System.IO.Stream stream)
		{
			// Builds a new instance and reads the rest of the stream into it.
			var instance = new SMarkerOperation();
			Deserialize(stream, instance);
			return instance;
		}


		public static SMarkerOperation DeserializeLengthDelimited(Stream stream)
		{
			SMarkerOperation instance = new SMarkerOperation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SMarkerOperation DeserializeLength(Stream stream, int length)
		{
			SMarkerOperation instance = new SMarkerOperation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// The whole array is read as one message, without a length prefix.
		/// </summary>
		public static SMarkerOperation Deserialize(byte[] buffer)
		{
			var instance = new SMarkerOperation();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills an existing instance, so its lists are appended to rather than replaced.
		/// </summary>
		public static SMarkerOperation Deserialize(byte[] buffer, SMarkerOperation instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads until end of stream, taking every remaining byte as part of this operation.
		/// </summary>
		public static SMarkerOperation Deserialize(System.IO.Stream stream, SMarkerOperation instance)
		{
			// code is reset to Add (0) before reading, so an instance reused from an earlier read
			// ends with Add, not its old code, when key 8 is missing. comments_readed, import and
			// the markers are not reset.
			instance.code = SMarkerOperation.Code.Add;
			// Lists are created only when null; existing entries stay and newly read ones are
			// appended after them.
			if (instance.in_comments == null)
				instance.in_comments = new List<SMarker.Comment>();
			if (instance.out_comments == null)
				instance.out_comments = new List<SMarker.Comment>();
			if (instance.tags == null)
				instance.tags = new List<string>();


			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				Key key;
				// Keys: 8 is field 1 varint (code); 18 and 34 are fields 2 and 4, length-delimited
				// (input and output markers); 26 and 42 are fields 3 and 5 (one comment each); 48
				// is field 6 varint (comments_readed); 58 is field 7, length-delimited (one tag);
				// 64 is field 8 varint (import).
				switch (keyByte)
				{
                    case 8:
                        // The varint is cast straight to Code with no range check, so a number
                        // such as 12 becomes an unnamed Code value.
                        instance.code = (vim.SMarkerOperation.Code)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        // When a marker already exists, the new bytes are merged into it instead
                        // of replacing it, so a marker split over two key-18 entries ends as one
                        // object; key 34 and out_marker work the same way.
                        if (instance.in_marker == null)
                            instance.in_marker = SMarker.DeserializeLengthDelimited(stream);
                        else
                            SMarker.DeserializeLengthDelimited(stream, instance.in_marker);
                        continue;
                    case 26:
                        instance.in_comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
                        continue;
                    case 34:
                        if (instance.out_marker == null)
                            instance.out_marker = SMarker.DeserializeLengthDelimited(stream);
                        else
                            SMarker.DeserializeLengthDelimited(stream, instance.out_marker);
                        continue;
                    case 42:
                        instance.out_comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
                        continue;
                    case 48:
                        instance.comments_readed = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 58:
                        instance.tags.Add(ProtocolParser.ReadString(stream));
                        continue;
                    case 64:
                        instance.import = ProtocolParser.ReadBool(stream);
                        continue;
				}
                // Keys not handled above are decoded and skipped by wire type, so unknown fields
                // don't stop the read; field 0 can't occur in valid protobuf and is treated as a
                // corrupt stream.
                key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if(key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}




		/// <summary>
		/// Reads a varint byte count first and parses only up to Position plus that count, so
		/// several operations can follow one another in one stream; SMarkerOperations reads each
		/// entry this way. The stream must support Position.
		/// </summary>
		public static SMarkerOperation DeserializeLengthDelimited(Stream stream, SMarkerOperation instance)
		{
			instance.code = SMarkerOperation.Code.Add;
			if (instance.in_comments == null)
				instance.in_comments = new List<SMarker.Comment>();
			if (instance.out_comments == null)
				instance.out_comments = new List<SMarker.Comment>();
			if (instance.tags == null)
				instance.tags = new List<string>();
			
		    long length = (long)ProtocolParser.ReadUInt32(stream);
			long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// End of stream inside the declared length means the data is truncated.
				if(keyByte == -1)
					throw new EndOfStreamException();

			    Key key;
				switch (keyByte)
				{
                    case 8:
                        instance.code = (vim.SMarkerOperation.Code)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        if (instance.in_marker == null)
                            instance.in_marker = SMarker.DeserializeLengthDelimited(stream);
                        else
                            SMarker.DeserializeLengthDelimited(stream, instance.in_marker);
                        continue;
                    case 26:
                        instance.in_comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
                        continue;
                    case 34:
                        if (instance.out_marker == null)
                            instance.out_marker = SMarker.DeserializeLengthDelimited(stream);
                        else
                            SMarker.DeserializeLengthDelimited(stream, instance.out_marker);
                        continue;
                    case 42:
                        instance.out_comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
                        continue;
                    case 48:
                        instance.comments_readed = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 58:
                        instance.tags.Add(ProtocolParser.ReadString(stream));
                        continue;
                    case 64:
                        instance.import = ProtocolParser.ReadBool(stream);
                        continue;
				}
                key = ProtocolParser.ReadKey((byte)keyByte, stream);
			    if(key.Field == 0)
				    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			// Position past the limit means the last field overran the declared length.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}



		/// <summary>
		/// Same parsing as DeserializeLengthDelimited, but with the length passed in by a caller
		/// that already knows it.
		/// </summary>
		public static SMarkerOperation DeserializeLength(Stream stream, int length, SMarkerOperation instance)
		{
			instance.code = SMarkerOperation.Code.Add;
			if (instance.in_comments == null)
				instance.in_comments = new List<SMarker.Comment>();
			if (instance.out_comments == null)
				instance.out_comments = new List<SMarker.Comment>();
			if (instance.tags == null)
				instance.tags = new List<string>();
			
			long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					throw new EndOfStreamException();
				Key key;
				switch (keyByte)
				{
                    case 8:
                        instance.code = (vim.SMarkerOperation.Code)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        if (instance.in_marker == null)
                            instance.in_marker = SMarker.DeserializeLengthDelimited(stream);
                        else
                            SMarker.DeserializeLengthDelimited(stream, instance.in_marker);
                        continue;
                    case 26:
                        instance.in_comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
                        continue;
                    case 34:
                        if (instance.out_marker == null)
                            instance.out_marker = SMarker.DeserializeLengthDelimited(stream);
                        else
                            SMarker.DeserializeLengthDelimited(stream, instance.out_marker);
                        continue;
                    case 42:
                        instance.out_comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
                        continue;
                    case 48:
                        instance.comments_readed = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 58:
                        instance.tags.Add(ProtocolParser.ReadString(stream));
                        continue;
                    case 64:
                        instance.import = ProtocolParser.ReadBool(stream);
                        continue;
				}
                key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if(key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}


		/// <summary>
		/// Write an object of the type to the stream.
		/// </summary>
		public static void Serialize(Stream stream, SMarkerOperation instance)
		{
			// code, comments_readed and import are written even when they hold default values, so
			// each serialized operation has at least these three fields; for example Add with 0
			// read comments and import false gives the bytes 8, 0, 48, 0, 64, 0.
			stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
			if (instance.in_marker != null)
			{
				stream.WriteByte(18);
				// The marker is serialized into a scratch stream so that its length is known for
				// the varint prefix; only size bytes of GetBuffer are written, because the
				// internal buffer can be larger.
				using (var msg_ms = new System.IO.MemoryStream())
				{
					SMarker.Serialize(msg_ms, instance.in_marker);
					uint size = (uint)msg_ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					stream.Write(msg_ms.GetBuffer(), 0, (int)size);
				}
			}
			// Each comment becomes its own key-26 entry, matching the reader, which adds one
			// comment per key.
			if (instance.in_comments != null)
			{
				foreach (var item in instance.in_comments)
				{
					stream.WriteByte(26);
					using (var msg_ms = new System.IO.MemoryStream())
					{
						SMarker.Comment.Serialize(msg_ms, item);
						uint size = (uint)msg_ms.Length;
						ProtocolParser.WriteUInt32(stream, size);
						stream.Write(msg_ms.GetBuffer(), 0, (int)size);
					}
				}
			}
			// Same scratch-stream pattern as the input marker, under key 34 so that the reader
			// fills out_marker.
			if (instance.out_marker != null)
			{
				stream.WriteByte(34);
				using (var msg_ms = new System.IO.MemoryStream())
				{
					SMarker.Serialize(msg_ms, instance.out_marker);
					uint size = (uint)msg_ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					stream.Write(msg_ms.GetBuffer(), 0, (int)size);
				}
			}
			if (instance.out_comments != null)
			{
				foreach (var item in instance.out_comments)
				{
					stream.WriteByte(42);
					using (var msg_ms = new System.IO.MemoryStream())
					{
						SMarker.Comment.Serialize(msg_ms, item);
						uint size = (uint)msg_ms.Length;
						ProtocolParser.WriteUInt32(stream, size);
						stream.Write(msg_ms.GetBuffer(), 0, (int)size);
					}
				}
			}
			// comments_readed is cast to ulong; a negative count becomes a ten-byte varint that
			// the reader's int cast turns back into the same number.
			stream.WriteByte(48);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.comments_readed);
			if (instance.tags != null)
			{
				foreach (string item in instance.tags)
				{
					stream.WriteByte(58);
                    // Each tag is its own key-58 entry, written as length-prefixed UTF-8; GetBytes
                    // throws ArgumentNullException for a null tag.
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(item));
				}
			}
			stream.WriteByte(64);
            ProtocolParser.WriteBool(stream, instance.import);
		}
		#endregion


		#region Convenience methods
		/// <summary>
		/// Returns an exact-length copy of the serialized bytes via ToArray.
		/// </summary>
		public static byte[] SerializeToBytes(SMarkerOperation instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		#endregion

	}
}
