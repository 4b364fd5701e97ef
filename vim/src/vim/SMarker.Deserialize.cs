/*
 * Reads one SMarker from a stream in the protocol buffer wire format and fills the caller's
 * instance with it. Three entry points share the same field handling and differ only in where
 * reading stops: at the end of the stream, at a length read from a varint prefix, or at a length
 * the caller passes in. Each one first sets defaults and creates any missing lists, then loops
 * over field keys. It assigns scalars, appends repeated entries, merges nested messages into
 * existing objects and calls AfterDeserialize just before it returns. The three bodies are copies
 * of each other, so a field change must be made in all three.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace vim
{
	/// <summary>
	/// Markup, an optionally shared item containing a text plus snapshot (image) and camera position
	/// </summary>
	public partial class SMarker
	{

		/// <summary>
		/// Reads fields until ReadByte reports the end of the stream, so the stream must hold
		/// exactly this one message; any bytes after it would be read as more fields of the same
		/// marker. The instance must not be null, because its lists are touched before anything is
		/// read.
		/// </summary>
		public static SMarker Deserialize(Stream stream, SMarker instance)
		{
			// Lists are only created when null and never cleared. If an instance is reused,
			// entries that are already there stay, and repeated fields in the stream are appended
			// after them.
			if(instance.lines == null)
				instance.lines = new List<SMarker.Line>();
			// Status is set before the loop so that a stream without field 15 leaves it Open.
			// Because it is set unconditionally, any status already on a reused instance is
			// overwritten.
			instance.status = StatusEnum.Open;
			if(instance.watchers == null)
				instance.watchers = new List<string>();
			// Visibility gets the same treatment: All unless field 21 appears in the stream.
			instance.visibility = VisibilityEnum.All;
			if(instance.tags == null)
				instance.tags = new List<string>();
			if(instance.comments == null)
				instance.comments = new List<SMarker.Comment>();
			if(instance.selections == null)
				instance.selections = new List<SMarker.Selection>();
			if(instance.sectioncuts == null)
				instance.sectioncuts = new List<SMarker.Plane>();
			if(instance.markups == null)
				instance.markups = new List<SMarker.Markup>();
			while (true)
			{
				// A return value of -1 at a key boundary is the only way this loop ends normally.
				// A stream with zero bytes yields a marker that has only the defaults set above.
				var k = stream.ReadByte();
				if (k == -1)
					break;
				// Keys for fields 1 to 15 fit in one byte, computed as (field << 3) | wire type.
				// For example, 8 is field 1 as a varint (1<<3|0), 42 is field 5 length-delimited
				// (5<<3|2) and 120 is field 15 as a varint (15<<3|0).
				switch(k)
				{
					case 8:
						// The varint is read as a 64-bit number and cast to int. A value above
						// int.MaxValue comes out wrapped, with only the low 32 bits kept, unless
						// checked arithmetic is enabled.
						instance.id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.author = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 32:
						// Timestamps travel as DateTime tick counts, where one tick is 100 ns. A
						// value of 0 gives DateTime.MinValue, and a count above
						// DateTime.MaxValue.Ticks, or one that turns negative in the cast to long,
						// makes the DateTime constructor throw ArgumentOutOfRangeException.
						instance.created = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 42:
						// A second field 5 in the same stream is merged into the CameraTransform
						// already read rather than replacing it. This follows protobuf merge rules
						// for embedded messages.
						if(instance.camera == null)
							instance.camera = SMarker.CameraTransform.DeserializeLengthDelimited(stream);
						else
							SMarker.CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
						continue;
					case 50:
						// Snapshot follows the same rule: create it on first sight, merge into it
						// on every later occurrence.
						if(instance.snapshot == null)
							instance.snapshot = SMarker.Snapshot.DeserializeLengthDelimited(stream);
						else
							SMarker.Snapshot.DeserializeLengthDelimited(stream, instance.snapshot);
						continue;
					case 56:
						// ReadBool reads a varint for field 7.
						instance.unread = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 64:
						instance.unread_comments = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 74:
						instance.reporter = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 80:
						instance.t_reporter = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 90:
						// Each field 11 adds one Line, which reads its own length prefix and stops
						// at it. Order in the list follows order in the stream.
						instance.lines.Add(SMarker.Line.DeserializeLengthDelimited(stream));
						continue;
					case 96:
						instance.t_lines = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 106:
						instance.title = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 112:
						instance.t_title = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 120:
						// The cast accepts any number, including ones that name no StatusEnum
						// member, and no range check is made here.
						instance.status = (StatusEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						// Every key byte not listed above lands here. Two kinds of key do: fields
						// 16 and up, whose keys take two or more bytes, and fields 1 to 15 sent
						// with an unexpected wire type. For example, field 16 as a varint has key
						// 16<<3 = 128, encoded 0x80 0x01. Its first byte is 128, and ReadKey joins
						// it with the next byte to decode field 16, wire type Varint. A field such
						// as 1 arriving as a length-delimited value (byte 10) decodes to field 1,
						// which the inner switch does not list, so it is skipped.
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)k, stream);
						switch (key.Field)
						{
							case 0:
								// Key bytes 0 to 7 decode to field 0, which protobuf never
								// assigns. Reading stops with an exception and leaves the instance
								// partly filled.
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							case 16:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								// Field 16 pairs with status (field 15) as its tick-count
								// timestamp, read the same way as the other t_ fields.
								instance.t_status = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 17:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								instance.assigned = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								continue;
							case 18:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_assigned = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 19:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								// Each field 19 appends one string. Duplicate names are kept as
								// separate entries.
								instance.watchers.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
								continue;
							case 20:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_watchers = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 21:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.visibility = (VisibilityEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 22:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_visibility = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 23:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								// Tags repeat like watchers, with one string per field 23
								// occurrence.
								instance.tags.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
								continue;
							case 24:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_tags = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 25:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.deadline = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 26:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_deadline = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 27:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								// Each Comment is a length-delimited sub-message, so its own
								// reader bounds how far it consumes.
								instance.comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
								continue;
							case 28:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.last_changes = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 29:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								// The same int cast as for id applies here and to
								// last_request_order_comments below.
								instance.last_order_comments = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 30:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.last_request_order_comments = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 31:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								instance.selections.Add(SMarker.Selection.DeserializeLengthDelimited(stream));
								continue;
							case 32:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								instance.sectioncuts.Add(SMarker.Plane.DeserializeLengthDelimited(stream));
								continue;
							case 33:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								// Sheet, and Clash below, are singular sub-messages merged on
								// repeat, like camera and snapshot.
								if (instance.sheet == null)
									instance.sheet = SMarker.Sheet.DeserializeLengthDelimited(stream);
								else
									SMarker.Sheet.DeserializeLengthDelimited(stream, instance.sheet);
								continue;
							case 34:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								if (instance.clash == null)
									instance.clash = SMarker.Clash.DeserializeLengthDelimited(stream);
								else
									SMarker.Clash.DeserializeLengthDelimited(stream, instance.clash);
								continue;
							case 35:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 36:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								// Each field 36 appends one Markup to the list created at the top.
								instance.markups.Add(SMarker.Markup.DeserializeLengthDelimited(stream));
								continue;
							case 37:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_markups = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 38:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								instance.markups_comment_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								continue;
							default:
								// Field numbers not listed, such as 39 and up, have their value
								// consumed by SkipKey according to the key's wire type, so reading
								// resumes at the next key.
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								break;
						}
						// This break leaves only the outer switch, not the while loop, so the loop
						// goes on to read the next key.
						break;
				}
			}
		// AfterDeserialize runs only after every field has been read. If an exception is thrown
		// earlier, it is never called.
		instance.AfterDeserialize();
		// The returned object is the same instance the caller passed in, not a copy.
		return instance;
		}

		/// <summary>
		/// Reads a varint length prefix and then parses exactly that many bytes, so a marker can
		/// sit inside a larger stream next to other data. It uses stream.Position, so the stream
		/// must support that property.
		/// </summary>
		public static SMarker DeserializeLengthDelimited(Stream stream, SMarker instance)
		{
			// This setup matches Deserialize line for line, so defaults and list creation behave
			// the same whichever entry point is used.
			if(instance.lines == null)
				instance.lines = new List<SMarker.Line>();
			instance.status = StatusEnum.Open;
			if(instance.watchers == null)
				instance.watchers = new List<string>();
			instance.visibility = VisibilityEnum.All;
			if(instance.tags == null)
				instance.tags = new List<string>();
			if(instance.comments == null)
				instance.comments = new List<SMarker.Comment>();
			if(instance.selections == null)
				instance.selections = new List<SMarker.Selection>();
			if(instance.sectioncuts == null)
				instance.sectioncuts = new List<SMarker.Plane>();
			if(instance.markups == null)
				instance.markups = new List<SMarker.Markup>();
			// The prefix is read as an unsigned 32-bit varint. Adding the position after the
			// prefix turns it into an absolute end offset. For example, a prefix byte 0x0A read at
			// position 0 leaves Position at 1 and gives a limit of 11.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// The bound is checked before each key, not inside field reads. Landing exactly on
				// the limit ends the message. Overshooting means a field or sub-message claimed
				// more bytes than the prefix allowed, and reading stops with
				// InvalidOperationException. With a prefix of 0, the loop exits at once with only
				// the defaults set.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				var k = stream.ReadByte();
				// Unlike Deserialize, running out of bytes before the limit counts as truncated
				// input and throws EndOfStreamException.
				if (k == -1)
					throw new System.IO.EndOfStreamException();
				// The key table is the same as in Deserialize, so a new field number needs a case
				// here too.
				switch (k)
				{
					case 8:
						instance.id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.author = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 32:
						instance.created = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 42:
						// Camera merges into an existing object, just as it does in Deserialize.
						if(instance.camera == null)
							instance.camera = SMarker.CameraTransform.DeserializeLengthDelimited(stream);
						else
							SMarker.CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
						continue;
					case 50:
						if(instance.snapshot == null)
							instance.snapshot = SMarker.Snapshot.DeserializeLengthDelimited(stream);
						else
							SMarker.Snapshot.DeserializeLengthDelimited(stream, instance.snapshot);
						continue;
					case 56:
						instance.unread = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 64:
						instance.unread_comments = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 74:
						instance.reporter = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 80:
						instance.t_reporter = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 90:
						// Lines accumulate across calls on a reused instance, because the list is
						// never cleared.
						instance.lines.Add(SMarker.Line.DeserializeLengthDelimited(stream));
						continue;
					case 96:
						instance.t_lines = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 106:
						instance.title = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 112:
						instance.t_title = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 120:
						instance.status = (StatusEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						// Multi-byte keys and fields 1 to 15 with an unexpected wire type are
						// decoded here, using the same 0x80 0x01 layout shown for field 16.
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)k, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							case 16:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_status = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 17:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								instance.assigned = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								continue;
							case 18:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_assigned = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 19:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								// Watchers append one string per occurrence.
								instance.watchers.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
								continue;
							case 20:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_watchers = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 21:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.visibility = (VisibilityEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 22:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_visibility = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 23:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								instance.tags.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
								continue;
							case 24:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_tags = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 25:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.deadline = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 26:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_deadline = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 27:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								// Nested comments are each bounded by their own prefix, inside
								// this message's limit.
								instance.comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
								continue;
							case 28:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.last_changes = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 29:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.last_order_comments = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 30:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.last_request_order_comments = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 31:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								instance.selections.Add(SMarker.Selection.DeserializeLengthDelimited(stream));
								continue;
							case 32:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								instance.sectioncuts.Add(SMarker.Plane.DeserializeLengthDelimited(stream));
								continue;
							case 33:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								// Sheet merges on repeat.
								if (instance.sheet == null)
									instance.sheet = SMarker.Sheet.DeserializeLengthDelimited(stream);
								else
									SMarker.Sheet.DeserializeLengthDelimited(stream, instance.sheet);
								continue;
							case 34:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								if (instance.clash == null)
									instance.clash = SMarker.Clash.DeserializeLengthDelimited(stream);
								else
									SMarker.Clash.DeserializeLengthDelimited(stream, instance.clash);
								continue;
							case 35:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 36:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								instance.markups.Add(SMarker.Markup.DeserializeLengthDelimited(stream));
								continue;
							case 37:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_markups = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 38:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								instance.markups_comment_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								continue;
							default:
								// Skipped fields still count toward the limit check, because
								// SkipKey advances the position.
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								break;
						}
						// Leaves the switch only, so the bound is checked again before the next
						// key.
						break;
				}
			}
		// AfterDeserialize is reached only when the position equals the limit exactly.
		instance.AfterDeserialize();
		return instance;
		}

		/// <summary>
		/// Same parsing as DeserializeLengthDelimited, except that the caller supplies the byte
		/// count instead of it being read from a prefix. No prefix is consumed, so the stream must
		/// already be at the first key.
		/// </summary>
		public static SMarker DeserializeLength(Stream stream, int length, SMarker instance)
		{
			// List creation and the two defaults again mirror the other entry points.
			if(instance.lines == null)
				instance.lines = new List<SMarker.Line>();
			instance.status = StatusEnum.Open;
			if(instance.watchers == null)
				instance.watchers = new List<string>();
			instance.visibility = VisibilityEnum.All;
			if(instance.tags == null)
				instance.tags = new List<string>();
			if(instance.comments == null)
				instance.comments = new List<SMarker.Comment>();
			if(instance.selections == null)
				instance.selections = new List<SMarker.Selection>();
			if(instance.sectioncuts == null)
				instance.sectioncuts = new List<SMarker.Plane>();
			if(instance.markups == null)
				instance.markups = new List<SMarker.Markup>();
			// The bound is computed from the current position. For example, Position 100 and
			// length 40 give a limit of 140. A length of 0 returns the defaults, and a negative
			// length makes the limit fall behind Position, so the first check throws.
			long limit = stream.Position + length;
			while (true)
			{
				// Stopping on equality and throwing when past the limit works as in
				// DeserializeLengthDelimited.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				var k = stream.ReadByte();
				// The stream ending before the given length is treated as truncated input.
				if (k == -1)
					throw new System.IO.EndOfStreamException();
				// Single-byte keys cover fields 1 to 15. Any change to this table must match the
				// other two methods.
				switch (k)
				{
					case 8:
						instance.id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.author = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 32:
						instance.created = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 42:
						// The camera merge rule is the same here.
						if(instance.camera == null)
							instance.camera = SMarker.CameraTransform.DeserializeLengthDelimited(stream);
						else
							SMarker.CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
						continue;
					case 50:
						if(instance.snapshot == null)
							instance.snapshot = SMarker.Snapshot.DeserializeLengthDelimited(stream);
						else
							SMarker.Snapshot.DeserializeLengthDelimited(stream, instance.snapshot);
						continue;
					case 56:
						instance.unread = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 64:
						instance.unread_comments = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 74:
						instance.reporter = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 80:
						instance.t_reporter = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 90:
						// Lines are appended in stream order.
						instance.lines.Add(SMarker.Line.DeserializeLengthDelimited(stream));
						continue;
					case 96:
						instance.t_lines = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 106:
						instance.title = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 112:
						instance.t_title = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 120:
						instance.status = (StatusEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						// Two-byte keys for fields 16 to 38 are decoded here.
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)k, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							case 16:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_status = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 17:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								instance.assigned = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								continue;
							case 18:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_assigned = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 19:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								// Each watcher entry is one field 19 string.
								instance.watchers.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
								continue;
							case 20:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_watchers = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 21:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.visibility = (VisibilityEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 22:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_visibility = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 23:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								instance.tags.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
								continue;
							case 24:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_tags = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 25:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.deadline = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 26:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_deadline = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 27:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								// Comments each carry their own length prefix.
								instance.comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
								continue;
							case 28:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.last_changes = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 29:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.last_order_comments = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 30:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.last_request_order_comments = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 31:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								instance.selections.Add(SMarker.Selection.DeserializeLengthDelimited(stream));
								continue;
							case 32:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								instance.sectioncuts.Add(SMarker.Plane.DeserializeLengthDelimited(stream));
								continue;
							case 33:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								// Sheet merges into an existing object on repeat.
								if (instance.sheet == null)
									instance.sheet = SMarker.Sheet.DeserializeLengthDelimited(stream);
								else
									SMarker.Sheet.DeserializeLengthDelimited(stream, instance.sheet);
								continue;
							case 34:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								if (instance.clash == null)
									instance.clash = SMarker.Clash.DeserializeLengthDelimited(stream);
								else
									SMarker.Clash.DeserializeLengthDelimited(stream, instance.clash);
								continue;
							case 35:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 36:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								instance.markups.Add(SMarker.Markup.DeserializeLengthDelimited(stream));
								continue;
							case 37:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_markups = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 38:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								instance.markups_comment_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								continue;
							default:
								// Unknown fields are consumed, and their bytes still count toward
								// the caller's length.
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								break;
						}
						// Control returns to the limit check at the top of the loop.
						break;
				}
			}
		// AfterDeserialize is called only after all length bytes are consumed without error.
		instance.AfterDeserialize();
		// The caller's instance is returned, now filled.
		return instance;
		}
	
	}

}
