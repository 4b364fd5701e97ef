/*
 * Defines a protocol-buffer message made of an operation code and optional payloads (markers,
 * comments, team, location, window position, clash tests), and converts it to and from bytes with
 * the SilentOrbit ProtocolParser helpers. Every Deserialize entry point leads to one of three
 * readers. They share the same field table and differ only in how they find the message end: end
 * of stream, a varint length prefix, or a length the caller gives. Keys for fields 1 to 15 fit in
 * one byte and are matched directly, while fields 16 to 19 need a two-byte key and pass through
 * ReadKey. Serialize writes fields in field-number order, and writes each nested message to a
 * scratch stream first so that its length prefix can be emitted before it.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class SMarkerApi
	{
		public SMarkerApi()
		{
		}
		/// <summary>
		/// Carried as field 1, a varint. Readers cast the wire value to Code without a range check,
		/// so an unlisted number such as 99 becomes an unnamed Code value instead of an error.
		/// </summary>
		public enum Code
		{
			GetLoaded = 0,
			GetAllLoaded = 1,
			SyncList = 2,
			SyncComments = 3,
			Add = 4,
			Change = 5,
			Delete = 6,
			Readed = 7,
			AddComments = 8,
			ReadedComments = 9,
			OnMarkerAdded = 10,
			OnMarkerChanged = 11,
			OnMarkerDeleted = 12,
			OnMarkerAddedComments = 13,
			RequestAttachment = 14,
			RequestSnapshot = 15,
			ExportToBCF = 16,
			ImportFromBCF = 17,
			Export = 18,
			Import = 19,
			ProjectTeam = 20,
			OnCacheChanged = 21,
			SelectMarker = 22,
			OnMarkerView = 23,
			OpNewMarker = 24,
			ShowMarkerDialog = 25,
			HideMarkerDialog = 26,
			OnFilterChanged = 27,
			OnNewMarker = 28,
			SetProjectLocation = 29,
			OnWindowClosed = 30,
			GetWindowPos = 31,
			OnMarkersUnreadedComments = 32,
			CloseMarkersLocal = 33,
			OnViewActivated = 34,
			OnDocumentOpened = 35,
			OnDocumentClosed = 36,
			OnDocumentRenamed = 37,
			ShowAccountDialog = 38,
			ShowSharingDialog = 39,
			HideSharingDialog = 40,
			UpdateViewSheetPortMarker = 41,
			IssueTrackerState = 42,
			ClashesGetPreview = 43,
			ClashesGet = 44,
			HostExtensions = 45,
			ClashesUpdate = 46
		}
		
		public Code code { get; set; }
		
		/// <summary>
		/// Field 2, a single nested message. If it appears again in the input, the new data is
		/// merged into the existing object rather than replacing it.
		/// </summary>
		public SMarker marker { get; set; }
		
		/// <summary>
		/// Field 3, repeated. Each occurrence on the wire adds one element.
		/// </summary>
		public List<SMarker> markers { get; set; }
		
		/// <summary>
		/// Field 4. It is sent as a varint through a UInt64 cast, so negative values survive a
		/// round trip.
		/// </summary>
		public Int32 result { get; set; }
		
		public Int32 progress { get; set; }
		
		public List<SMarker.Comment> comments { get; set; }
		
		public SMarker.Comment comment { get; set; }
		
		public bool small { get; set; }
		
		public String file_name { get; set; }
		
		public SProjectTeam team { get; set; }
		
		public Int32 changed_fields { get; set; }
		
		public bool cache_changed { get; set; }
		
		/// <summary>
		/// Field 13, written and read as a raw 64-bit varint with no conversion.
		/// </summary>
		public UInt64 h_wnd { get; set; }
		
		public MProjectLocation project_location { get; set; }
		
		public SWindowPos window_pos { get; set; }
		
		public String file_name_prev { get; set; }
		
		public bool is_cloud_project { get; set; }
		
		/// <summary>
		/// Field 18. It needs a two-byte key, so readers handle it in the ReadKey branch.
		/// </summary>
		public List<ClashTest> clash_tests { get; set; }
		
		public bool hide_scene { get; set; }

		/// <summary>
		/// Reads fields until the stream reports end of data, so the stream must hold exactly one
		/// message with nothing after it.
		/// </summary>
		public static SMarkerApi Deserialize(Stream stream)
		{
			var instance = new SMarkerApi();
			Deserialize(stream, instance);
			return instance;
		}
		
		/// <summary>
		/// Reads a varint byte count first and stops exactly there, so several messages can follow
		/// one another in one stream.
		/// </summary>
		public static SMarkerApi DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SMarkerApi();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		/// <summary>
		/// Like DeserializeLengthDelimited, but the byte count comes from the caller instead of a
		/// prefix in the stream.
		/// </summary>
		public static SMarkerApi DeserializeLength(Stream stream, int length)
		{
			var instance = new SMarkerApi();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static SMarkerApi Deserialize(byte[] buffer)
		{
			var instance = new SMarkerApi();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Fills the given instance, so lists already in it are appended to and nested messages are
		/// merged.
		/// </summary>
		public static SMarkerApi Deserialize(byte[] buffer, SMarkerApi instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SMarkerApi Deserialize(Stream stream, SMarkerApi instance)
		{
			// Only code is reset, to 0 (GetLoaded), so that input without field 1 reads as
			// GetLoaded. Other scalar properties keep whatever value the instance already had.
			instance.code = Code.GetLoaded;
			// Lists are created only when null. A reused instance keeps its old elements, and new
			// ones are added after them.
			if(instance.markers == null)
				instance.markers = new List<SMarker>();
			if(instance.comments == null)
				instance.comments = new List<SMarker.Comment>();
			if(instance.clash_tests == null)
				instance.clash_tests = new List<ClashTest>();
			while(true)
			{
				// Here a result of -1 (end of stream) is the normal way the message ends, not an
				// error.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
				// A key byte is (field << 3) | wire type, so 8 means field 1 as a varint.
				case 8:
					instance.code = (Code)ProtocolParser.ReadUInt64(stream);
					continue;
				// 18 = (2 << 3) | 2: field 2, length-delimited.
				case 18:
					if(instance.marker == null)
						instance.marker = SMarker.DeserializeLengthDelimited(stream);
					else
						SMarker.DeserializeLengthDelimited(stream, instance.marker);
					continue;
				case 26:
					instance.markers.Add(SMarker.DeserializeLengthDelimited(stream));
					continue;
				// 32 is field 4. Casting the UInt64 down to int undoes the sign extension done in
				// Serialize, so -1 sent as 0xFFFFFFFFFFFFFFFF reads back as -1.
				case 32:
					instance.result = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 40:
					instance.progress = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 50:
					instance.comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
					continue;
				case 58:
					if(instance.comment == null)
						instance.comment = SMarker.Comment.DeserializeLengthDelimited(stream);
					else
						SMarker.Comment.DeserializeLengthDelimited(stream, instance.comment);
					continue;
				case 64:
					instance.small = ProtocolParser.ReadBool(stream);
					continue;
				// 74 = (9 << 3) | 2: a length-prefixed string.
				case 74:
					instance.file_name = ProtocolParser.ReadString(stream);
					continue;
				case 82:
					if(instance.team == null)
						instance.team = SProjectTeam.DeserializeLengthDelimited(stream);
					else
						SProjectTeam.DeserializeLengthDelimited(stream, instance.team);
					continue;
				case 88:
					instance.changed_fields = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 96:
					instance.cache_changed = ProtocolParser.ReadBool(stream);
					continue;
				case 104:
					instance.h_wnd = ProtocolParser.ReadUInt64(stream);
					continue;
				case 114:
					if(instance.project_location == null)
						instance.project_location = MProjectLocation.DeserializeLengthDelimited(stream);
					else
						MProjectLocation.DeserializeLengthDelimited(stream, instance.project_location);
					continue;
				case 122:
					if(instance.window_pos == null)
						instance.window_pos = SWindowPos.DeserializeLengthDelimited(stream);
					else
						SWindowPos.DeserializeLengthDelimited(stream, instance.window_pos);
					continue;
				// Any key byte not listed above ends up here. This covers the first byte of a
				// multi-byte key (fields 16 and up) and known fields sent with an unexpected wire
				// type. ReadKey continues the varint from this byte.
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
					// Protocol buffers do not allow field number 0, so finding it means the reader
					// has lost its place in the data.
					case 0:
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					// The bytes 130, 1 decode to (16 << 3) | 2. The value is taken only when the
					// wire type matches the expected one.
					case 16:
						if(key.WireType == Wire.LengthDelimited)
							instance.file_name_prev = ProtocolParser.ReadString(stream);
						break;
					case 17:
						if(key.WireType == Wire.Varint)
							instance.is_cloud_project = ProtocolParser.ReadBool(stream);
						break;
					case 18:
						if(key.WireType == Wire.LengthDelimited)
							instance.clash_tests.Add(ClashTest.DeserializeLengthDelimited(stream));
						break;
					case 19:
						if(key.WireType == Wire.Varint)
							instance.hide_scene = ProtocolParser.ReadBool(stream);
						break;
					// Fields not known here are skipped, so messages that contain them still
					// parse.
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
					}
					continue;
				}
			}
			
			return instance;
		}
		
		public static SMarkerApi DeserializeLengthDelimited(Stream stream, SMarkerApi instance)
		{
			instance.code = Code.GetLoaded;
			if(instance.markers == null)
				instance.markers = new List<SMarker>();
			if(instance.comments == null)
				instance.comments = new List<SMarker.Comment>();
			if(instance.clash_tests == null)
				instance.clash_tests = new List<ClashTest>();
			// The prefix is a varint byte count. Adding the current Position turns it into the
			// absolute offset where the message ends, which means the stream must support
			// Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true)
			{
				// Landing exactly on the limit ends the message. Going past it means a field ran
				// across the message boundary, so the reader throws instead of reading into the
				// next data.
				if(stream.Position >= limit)
					if(stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				// Unlike the unbounded reader, running out of data before the limit is an error
				// here.
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
				case 8:
					instance.code = (Code)ProtocolParser.ReadUInt64(stream);
					continue;
				case 18:
					if(instance.marker == null)
						instance.marker = SMarker.DeserializeLengthDelimited(stream);
					else
						SMarker.DeserializeLengthDelimited(stream, instance.marker);
					continue;
				case 26:
					instance.markers.Add(SMarker.DeserializeLengthDelimited(stream));
					continue;
				case 32:
					instance.result = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 40:
					instance.progress = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 50:
					instance.comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
					continue;
				case 58:
					if(instance.comment == null)
						instance.comment = SMarker.Comment.DeserializeLengthDelimited(stream);
					else
						SMarker.Comment.DeserializeLengthDelimited(stream, instance.comment);
					continue;
				case 64:
					instance.small = ProtocolParser.ReadBool(stream);
					continue;
				case 74:
					instance.file_name = ProtocolParser.ReadString(stream);
					continue;
				case 82:
					if(instance.team == null)
						instance.team = SProjectTeam.DeserializeLengthDelimited(stream);
					else
						SProjectTeam.DeserializeLengthDelimited(stream, instance.team);
					continue;
				case 88:
					instance.changed_fields = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 96:
					instance.cache_changed = ProtocolParser.ReadBool(stream);
					continue;
				case 104:
					instance.h_wnd = ProtocolParser.ReadUInt64(stream);
					continue;
				case 114:
					if(instance.project_location == null)
						instance.project_location = MProjectLocation.DeserializeLengthDelimited(stream);
					else
						MProjectLocation.DeserializeLengthDelimited(stream, instance.project_location);
					continue;
				case 122:
					if(instance.window_pos == null)
						instance.window_pos = SWindowPos.DeserializeLengthDelimited(stream);
					else
						SWindowPos.DeserializeLengthDelimited(stream, instance.window_pos);
					continue;
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
					case 0:
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					case 16:
						if(key.WireType == Wire.LengthDelimited)
							instance.file_name_prev = ProtocolParser.ReadString(stream);
						break;
					case 17:
						if(key.WireType == Wire.Varint)
							instance.is_cloud_project = ProtocolParser.ReadBool(stream);
						break;
					case 18:
						if(key.WireType == Wire.LengthDelimited)
							instance.clash_tests.Add(ClashTest.DeserializeLengthDelimited(stream));
						break;
					case 19:
						if(key.WireType == Wire.Varint)
							instance.hide_scene = ProtocolParser.ReadBool(stream);
						break;
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
					}
					continue;
				}
			}
			
			return instance;
		}
		
		public static SMarkerApi DeserializeLength(Stream stream, int length, SMarkerApi instance)
		{
			instance.code = Code.GetLoaded;
			if(instance.markers == null)
				instance.markers = new List<SMarker>();
			if(instance.comments == null)
				instance.comments = new List<SMarker.Comment>();
			if(instance.clash_tests == null)
				instance.clash_tests = new List<ClashTest>();
			// No prefix is read. For example, with Position 100 and length 20, reading must stop
			// at offset 120.
			long limit = stream.Position + length;
			while(true)
			{
				if(stream.Position >= limit)
					if(stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
				case 8:
					instance.code = (Code)ProtocolParser.ReadUInt64(stream);
					continue;
				case 18:
					if(instance.marker == null)
						instance.marker = SMarker.DeserializeLengthDelimited(stream);
					else
						SMarker.DeserializeLengthDelimited(stream, instance.marker);
					continue;
				case 26:
					instance.markers.Add(SMarker.DeserializeLengthDelimited(stream));
					continue;
				case 32:
					instance.result = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 40:
					instance.progress = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 50:
					instance.comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
					continue;
				case 58:
					if(instance.comment == null)
						instance.comment = SMarker.Comment.DeserializeLengthDelimited(stream);
					else
						SMarker.Comment.DeserializeLengthDelimited(stream, instance.comment);
					continue;
				case 64:
					instance.small = ProtocolParser.ReadBool(stream);
					continue;
				case 74:
					instance.file_name = ProtocolParser.ReadString(stream);
					continue;
				case 82:
					if(instance.team == null)
						instance.team = SProjectTeam.DeserializeLengthDelimited(stream);
					else
						SProjectTeam.DeserializeLengthDelimited(stream, instance.team);
					continue;
				case 88:
					instance.changed_fields = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 96:
					instance.cache_changed = ProtocolParser.ReadBool(stream);
					continue;
				case 104:
					instance.h_wnd = ProtocolParser.ReadUInt64(stream);
					continue;
				case 114:
					if(instance.project_location == null)
						instance.project_location = MProjectLocation.DeserializeLengthDelimited(stream);
					else
						MProjectLocation.DeserializeLengthDelimited(stream, instance.project_location);
					continue;
				case 122:
					if(instance.window_pos == null)
						instance.window_pos = SWindowPos.DeserializeLengthDelimited(stream);
					else
						SWindowPos.DeserializeLengthDelimited(stream, instance.window_pos);
					continue;
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
					case 0:
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					case 16:
						if(key.WireType == Wire.LengthDelimited)
							instance.file_name_prev = ProtocolParser.ReadString(stream);
						break;
					case 17:
						if(key.WireType == Wire.Varint)
							instance.is_cloud_project = ProtocolParser.ReadBool(stream);
						break;
					case 18:
						if(key.WireType == Wire.LengthDelimited)
							instance.clash_tests.Add(ClashTest.DeserializeLengthDelimited(stream));
						break;
					case 19:
						if(key.WireType == Wire.Varint)
							instance.hide_scene = ProtocolParser.ReadBool(stream);
						break;
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
					}
					continue;
				}
			}
			
			return instance;
		}
		
		/// <summary>
		/// Value fields (code, result, progress, small, changed_fields, cache_changed, h_wnd,
		/// is_cloud_project, hide_scene) are written every time, even when they hold their default.
		/// Reference fields are written only when non-null.
		/// </summary>
		public static void Serialize(Stream stream, SMarkerApi instance)
		{
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (UInt64)instance.code);
			if(instance.marker != null)
			{
				stream.WriteByte(18);
				// The nested message goes to a scratch stream first, because the length prefix has
				// to be written before the message bytes.
				using (var ms = new MemoryStream())
				{
					SMarker.Serialize(ms, instance.marker);
					uint Marker_size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, Marker_size);
					// GetBuffer can return a backing array larger than the written data, so the
					// count is limited to the measured size.
					stream.Write(ms.GetBuffer(), 0, (int)Marker_size);
				}
			}
			if(instance.markers != null)
			{
				// Each element gets its own key and length prefix, in the same order as the list.
				foreach(var instanceMarkers in instance.markers)
				{
					stream.WriteByte(26);
					using (var ms = new MemoryStream())
					{
						SMarker.Serialize(ms, instanceMarkers);
						uint Markers_size = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, Markers_size);
						stream.Write(ms.GetBuffer(), 0, (int)Markers_size);
					}
				}
			}
			stream.WriteByte(32);
			// A negative int is sign-extended to 64 bits, so -1 becomes a ten-byte varint. The
			// reader casts it back to int.
			ProtocolParser.WriteUInt64(stream, (UInt64)instance.result);
			stream.WriteByte(40);
			ProtocolParser.WriteUInt64(stream, (UInt64)instance.progress);
			if(instance.comments != null)
			{
				foreach(var instanceComments in instance.comments)
				{
					stream.WriteByte(50);
					using (var ms = new MemoryStream())
					{
						SMarker.Comment.Serialize(ms, instanceComments);
						uint Comments_size = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, Comments_size);
						stream.Write(ms.GetBuffer(), 0, (int)Comments_size);
					}
				}
			}
			if(instance.comment != null)
			{
				stream.WriteByte(58);
				using (var ms = new MemoryStream())
				{
					SMarker.Comment.Serialize(ms, instance.comment);
					uint Comment_size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, Comment_size);
					stream.Write(ms.GetBuffer(), 0, (int)Comment_size);
				}
			}
			stream.WriteByte(64);
			ProtocolParser.WriteBool(stream, instance.small);
			if(instance.file_name != null)
			{
				stream.WriteByte(74);
				// Written as UTF-8 bytes with a length prefix, which the reader decodes with
				// ReadString.
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.file_name));
			}
			if(instance.team != null)
			{
				stream.WriteByte(82);
				using (var ms = new MemoryStream())
				{
					SProjectTeam.Serialize(ms, instance.team);
					uint team_size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, team_size);
					stream.Write(ms.GetBuffer(), 0, (int)team_size);
				}
			}
			stream.WriteByte(88);
			ProtocolParser.WriteUInt64(stream, (UInt64)instance.changed_fields);
			stream.WriteByte(96);
			ProtocolParser.WriteBool(stream, instance.cache_changed);
			stream.WriteByte(104);
			ProtocolParser.WriteUInt64(stream, instance.h_wnd);
			if(instance.project_location != null)
			{
				stream.WriteByte(114);
				using (var ms = new MemoryStream())
				{
					MProjectLocation.Serialize(ms, instance.project_location);
					uint project_location_size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, project_location_size);
					stream.Write(ms.GetBuffer(), 0, (int)project_location_size);
				}
			}
			if(instance.window_pos != null)
			{
				stream.WriteByte(122);
				using (var ms = new MemoryStream())
				{
					SWindowPos.Serialize(ms, instance.window_pos);
					uint window_pos_size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, window_pos_size);
					stream.Write(ms.GetBuffer(), 0, (int)window_pos_size);
				}
			}
			if(instance.file_name_prev != null)
			{
				// The key for field 16 is (16 << 3) | 2 = 130. As a varint that is 0x82 with the
				// continuation bit set, followed by 0x01, which gives the bytes 130, 1.
				stream.Write(new byte[]{130, 1}, 0, 2);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.file_name_prev));
			}
			// (17 << 3) | 0 = 136, encoded as 136, 1. This field is written even when false.
			stream.Write(new byte[]{136, 1}, 0, 2);
			ProtocolParser.WriteBool(stream, instance.is_cloud_project);
			if(instance.clash_tests != null)
			{
				foreach(var instanceClash_tests in instance.clash_tests)
				{
					// (18 << 3) | 2 = 146, encoded as 146, 1, written once for each clash test.
					stream.Write(new byte[]{146, 1}, 0, 2);
					using (var ms = new MemoryStream())
					{
						ClashTest.Serialize(ms, instanceClash_tests);
						uint Clash_tests_size = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, Clash_tests_size);
						stream.Write(ms.GetBuffer(), 0, (int)Clash_tests_size);
					}
				}
			}
			// (19 << 3) | 0 = 152, encoded as 152, 1. This is the last field, so hide_scene always
			// ends the output.
			stream.Write(new byte[]{152, 1}, 0, 2);
			ProtocolParser.WriteBool(stream, instance.hide_scene);
		}
		
		/// <summary>
		/// ToArray copies only the bytes that were written, unlike the GetBuffer calls used in
		/// Serialize.
		/// </summary>
		public static byte[] SerializeToBytes(SMarkerApi instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		
	}
	
}
