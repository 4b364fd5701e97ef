/*
 * Converts marker data types to and from the protocol buffer binary wire format, using the
 * ProtocolParser helpers from SilentOrbit.ProtocolBuffers. Each type has a set of decoders: a
 * plain one reads until the stream ends, a length-delimited one reads a varint byte count first,
 * and a length one takes the byte count from the caller. All three dispatch on single key bytes in
 * the same way. Serializers write fields in ascending field order and buffer each nested message
 * in a MemoryStream so its length can be written before its bytes. Diff.create copies a Marker
 * into a Diff, which is then encoded the same way.
 */
#pragma warning disable 612, 618
#pragma warning disable 1591
using SilentOrbit.ProtocolBuffers;

namespace vim {

public partial class SMarker {
	
	
	public partial class Sheet
	{
		#region Implementation of ICodec
		/// <summary>
		/// Fills the given instance field by field until the stream ends, so any field missing from
		/// the input keeps its earlier value. Each key byte is (field number &lt;&lt; 3) | wire
		/// type; for example 10 is field 1 with wire type 2 (length-delimited), and 24 is field 3
		/// with wire type 0 (varint).
		/// </summary>
		public static SMarker.Sheet Deserialize(System.IO.Stream stream, SMarker.Sheet instance)
		{
			// Reads the wire-type-5 fields, which are 4-byte little-endian floats, directly from
			// the same stream that ReadByte advances.
			System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			while (true)
			{
				int keyByte = stream.ReadByte();

				// Running out of input here is the normal end of a top-level message, not an
				// error.
				if (keyByte == -1)
					break;
				
				// Only keys that fit in one byte are matched, which covers field numbers 1 to 15;
				// any other byte falls through to the generic key decoder below.
				switch (keyByte)
				{
					case 10:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.number = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						// A negative id is written as its 64-bit two's complement, so -1 becomes
						// 0xFFFFFFFFFFFFFFFF. Casting back to int keeps the low 32 bits, which
						// gives -1 again in an unchecked context.
						instance.id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
					case 42:
						// The field is passed by ref so the nested decoder can fill or replace the
						// stored value in place.
						SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.viewCenter);
						continue;
					// Key 53 is field 6 with wire type 5, so exactly four bytes follow for the
					// float.
					case 53:
						instance.viewScale = br.ReadSingle();
						continue;
					case 58:
						SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.viewMarker);
						continue;
					case 66:
						instance.portId = ProtocolParser.ReadString(stream);
						continue;
					case 74:
						SMarker.Vector3.DeserializeLengthDelimited(stream, ref instance.position3d);
						continue;
					case 80:
						instance.is3d = ProtocolParser.ReadBool(stream);
						continue;
					case 93:
						instance.aspect = br.ReadSingle();
						continue;
					case 98:
						instance.uuid = ProtocolParser.ReadString(stream);
						continue;
				}
				
				// An unrecognised byte is re-read as a full key, which may pull more varint bytes,
				// and its value is then skipped. Unknown or multi-byte-key fields are therefore
				// passed over rather than breaking the parse.
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}

			return instance;
		}
	
		/// <summary>
		/// Reads a varint byte count, then decodes fields until exactly that many bytes have been
		/// used; nested messages are read this way.
		/// </summary>
		public static SMarker.Sheet DeserializeLengthDelimited(System.IO.Stream stream, SMarker.Sheet instance)
		{
			System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			long limit = ProtocolParser.ReadUInt32(stream);
			// The limit is absolute. If the prefix 5 ends at position 101, then limit is 106 and
			// the loop stops once Position reaches 106.
			limit += stream.Position;
			while(true)
			{
				// Landing beyond the limit means a field ran past the declared length, so the
				// message bytes are inconsistent.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				// Unlike the plain decoder, the stream ending before the limit counts as an error
				// here, because the prefix promised more bytes.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch (keyByte)
				{
					case 10:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.number = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						instance.id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
					case 42:
						SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.viewCenter);
						continue;
					case 53:
						instance.viewScale = br.ReadSingle();
						continue;
					case 58:
						SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.viewMarker);
						continue;
					case 66:
						instance.portId = ProtocolParser.ReadString(stream);
						continue;
					case 74:
						SMarker.Vector3.DeserializeLengthDelimited(stream, ref instance.position3d);
						continue;
					case 80:
						instance.is3d = ProtocolParser.ReadBool(stream);
						continue;
					case 93:
						instance.aspect = br.ReadSingle();
						continue;
					case 98:
						instance.uuid = ProtocolParser.ReadString(stream);
						continue;
				}
				
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			
			return instance;
		}
		/// <summary>
		/// Same bounded loop, but the caller supplies the byte count and no prefix is read;
		/// Position must be usable on the stream.
		/// </summary>
		public static SMarker.Sheet DeserializeLength(System.IO.Stream stream, int length, SMarker.Sheet instance)
		{
			System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			long limit = stream.Position + length;
			while(true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch (keyByte)
				{
					case 10:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.number = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						instance.id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
					case 42:
						SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.viewCenter);
						continue;
					case 53:
						instance.viewScale = br.ReadSingle();
						continue;
					case 58:
						SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.viewMarker);
						continue;
					case 66:
						instance.portId = ProtocolParser.ReadString(stream);
						continue;
					case 74:
						SMarker.Vector3.DeserializeLengthDelimited(stream, ref instance.position3d);
						continue;
					case 80:
						instance.is3d = ProtocolParser.ReadBool(stream);
						continue;
					case 93:
						instance.aspect = br.ReadSingle();
						continue;
					case 98:
						instance.uuid = ProtocolParser.ReadString(stream);
						continue;
				}
				
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
		
			return instance;
		}

		/// <summary>
		/// Fields are written in ascending field number. Strings are skipped when null, while id,
		/// the floats, is3d and the nested vectors are always written, even when they hold default
		/// values.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, SMarker.Sheet instance)
		{
			System.IO.BinaryWriter bw = new System.IO.BinaryWriter(stream);
			if(instance.name != null)
			{
				stream.WriteByte(0x0a);
				// Key 0x0a is field 1, length-delimited, and the string is encoded as UTF-8 bytes.
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.name));
			}
			if(instance.number != null)
			{
				stream.WriteByte(0x12);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.number));
			}
			stream.WriteByte(0x18);
			// Written as a varint, so a negative id takes the full 10-byte form.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.id);

			if(instance.guid != null)
			{
				stream.WriteByte(0x22);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.guid));
			}
			stream.WriteByte(0x2a);
			// The nested vector is encoded into a temporary stream first, because its byte length
			// must be written before its bytes.
			using (var msInstanceviewCenterLengthDelimited = new System.IO.MemoryStream())
			{
				SMarker.Vector2.Serialize(msInstanceviewCenterLengthDelimited, instance.viewCenter);
				var lengthInstanceviewCenterLengthDelimited = (uint)msInstanceviewCenterLengthDelimited.Length;
				ProtocolParser.WriteUInt32(stream, lengthInstanceviewCenterLengthDelimited);
				// GetBuffer can return an array longer than the data written, so only the first
				// length bytes are copied.
				stream.Write(msInstanceviewCenterLengthDelimited.GetBuffer(), 0, (int)lengthInstanceviewCenterLengthDelimited);
			}
			stream.WriteByte(0x35);
			// Key 0x35 is field 6, fixed 32-bit; BinaryWriter writes the float as 4 little-endian
			// bytes.
			bw.Write(instance.viewScale);
			stream.WriteByte(0x3a);
			using (var msInstanceviewMarkerLengthDelimited = new System.IO.MemoryStream())
			{
				SMarker.Vector2.Serialize(msInstanceviewMarkerLengthDelimited, instance.viewMarker);
				var lengthInstanceviewMarkerLengthDelimited = (uint)msInstanceviewMarkerLengthDelimited.Length;
				ProtocolParser.WriteUInt32(stream, lengthInstanceviewMarkerLengthDelimited);
				stream.Write(msInstanceviewMarkerLengthDelimited.GetBuffer(), 0, (int)lengthInstanceviewMarkerLengthDelimited);
			}
			if(instance.portId != null)
			{
				stream.WriteByte(0x42);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.portId));
			}
			stream.WriteByte(0x4a);
			using (var msInstanceposition3dLengthDelimited = new System.IO.MemoryStream())
			{
				SMarker.Vector3.Serialize(msInstanceposition3dLengthDelimited, instance.position3d);
				var lengthInstanceposition3dLengthDelimited = (uint)msInstanceposition3dLengthDelimited.Length;
				ProtocolParser.WriteUInt32(stream, lengthInstanceposition3dLengthDelimited);
				stream.Write(msInstanceposition3dLengthDelimited.GetBuffer(), 0, (int)lengthInstanceposition3dLengthDelimited);
			}
			stream.WriteByte(0x50);
			ProtocolParser.WriteBool(stream, instance.is3d);
			stream.WriteByte(0x5d);
			bw.Write(instance.aspect);
			if(instance.uuid != null)
			{
				stream.WriteByte(0x62);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.uuid));
			}

		}

		//Helper methods
		public static byte[] SerializeToBytes(SMarker.Sheet instance)
		{
			// ToArray returns only the written bytes, not the spare capacity of the buffer.
			using (var ms = new System.IO.MemoryStream())
			{
				SMarker.Sheet.Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		#endregion
	}
/// <summary>
/// Holds its data in auto-properties; lists may be null until set by create or by a decoder.
/// </summary>
public class Diff
{
public Diff() {}
public string reporter { get; set;  }
public System.Collections.Generic.List<SMarker.Line> lines { get; set;  }
public string title { get; set;  }
public SMarker.StatusEnum status { get; set;  }
public string assigned { get; set;  }
public System.Collections.Generic.List<string> watchers { get; set;  }
public SMarker.VisibilityEnum visibility { get; set;  }
public System.Collections.Generic.List<string> tags { get; set;  }
public System.DateTime deadline { get; set;  }
public System.Collections.Generic.List<SMarker.Markup> markups { get; set;  }

#region Implementation of ICodec
/// <summary>
/// Copies each Marker member into a new Diff. Lines and markups are converted element by element
/// through their create calls, while watchers and tags are copied into new lists.
/// </summary>
public static SMarker.Diff create(Marker m)
{
	var ret = new SMarker.Diff();
	ret.reporter = m.Reporter;
	// A null source list leaves the matching Diff list null rather than empty.
	if (m.Lines != null) {
		ret.lines = new System.Collections.Generic.List<SMarker.Line>(m.Lines.Count);
		foreach (var l in m.Lines)
		{
			ret.lines.Add(l.create());
		}
	}
	ret.title = m.Title;
	// The cast keeps the numeric value, so both enums must assign the same numbers to the same
	// states.
	ret.status = (SMarker.StatusEnum)m.Status;
	ret.assigned = m.Assigned;
	if (m.Watchers != null) {
		ret.watchers = new System.Collections.Generic.List<string>(m.Watchers.Count);
		foreach (var l in m.Watchers)
		{
			ret.watchers.Add(l);
		}
	}
	ret.visibility = (SMarker.VisibilityEnum)m.Visibility;
	if (m.Tags != null) {
		ret.tags = new System.Collections.Generic.List<string>(m.Tags.Count);
		foreach (var l in m.Tags)
		{
			ret.tags.Add(l);
		}
	}
	ret.deadline = m.Deadline;
	if (m.Markups != null) {
		ret.markups = new System.Collections.Generic.List<SMarker.Markup>(m.Markups.Count);
		foreach (var l in m.Markups)
		{
			ret.markups.Add(l.create());
		}
	}
	return ret;
}

 /// <summary>
 /// These overloads allocate a fresh instance and delegate to the instance-filling decoders below.
 /// </summary>
 public static SMarker.Diff Deserialize(System.IO.Stream stream)
{
	var instance = new SMarker.Diff();
	Deserialize(stream, instance);
	return instance;
}

public static SMarker.Diff DeserializeLengthDelimited(System.IO.Stream stream)
{
	var instance = new SMarker.Diff();
	DeserializeLengthDelimited(stream, instance);
	return instance;
}

public static SMarker.Diff DeserializeLength(System.IO.Stream stream, int length)
{
	var instance = new SMarker.Diff();
	DeserializeLength(stream, length, instance);
	return instance;
}

/// <summary>
/// Wraps the array in a MemoryStream, which is disposed once decoding ends.
/// </summary>
public static SMarker.Diff Deserialize(byte[] buffer)
{
	var instance = new SMarker.Diff();
	using (var ms = new System.IO.MemoryStream(buffer))
		Deserialize(ms, instance);
	return instance;
}

public static SMarker.Diff Deserialize(byte[] buffer, SMarker.Diff instance)
{
	using (var ms = new System.IO.MemoryStream(buffer))
		Deserialize(ms, instance);
	return instance;
}

/// <summary>
/// Before reading, status is reset to Open and visibility to All, and missing lists are created.
/// Existing lists are kept, so decoding into a reused instance appends to them. Reporter, title,
/// assigned and deadline keep their old values when the input lacks them.
/// </summary>
public static SMarker.Diff Deserialize(System.IO.Stream stream, SMarker.Diff instance)
{
	if (instance.lines == null)
		instance.lines = new System.Collections.Generic.List<SMarker.Line>();
	// These resets give absent enum fields a defined default, since they would otherwise keep
	// whatever value the reused instance had.
	instance.status = SMarker.StatusEnum.Open;
	if (instance.watchers == null)
		instance.watchers = new System.Collections.Generic.List<string>();
	instance.visibility = SMarker.VisibilityEnum.All;
	if (instance.tags == null)
		instance.tags = new System.Collections.Generic.List<string>();
	if (instance.markups == null)
		instance.markups = new System.Collections.Generic.List<SMarker.Markup>();
	while (true)
	{
		int keyByte = stream.ReadByte();
		if (keyByte == -1)
			break;
		
		switch (keyByte)
		{
			case 10:
				instance.reporter = ProtocolParser.ReadString(stream);
				continue;
			case 18:
				// Field 2 is repeated, so each occurrence adds one Line, decoded from its own
				// length prefix.
				instance.lines.Add(SMarker.Line.DeserializeLengthDelimited(stream));
				continue;
			case 26:
				instance.title = ProtocolParser.ReadString(stream);
				continue;
			case 32:
				// The enum arrives as a varint; its low 32 bits become the enum value, with no
				// check that it matches a named member.
				instance.status = (SMarker.StatusEnum)(int)ProtocolParser.ReadUInt64(stream);
				continue;
			case 42:
				instance.assigned = ProtocolParser.ReadString(stream);
				continue;
			case 50:
				instance.watchers.Add(ProtocolParser.ReadString(stream));
				continue;
			case 56:
				instance.visibility = (SMarker.VisibilityEnum)(int)ProtocolParser.ReadUInt64(stream);
				continue;
			case 66:
				instance.tags.Add(ProtocolParser.ReadString(stream));
				continue;
			case 72:
				// The varint holds DateTime ticks. The DateTime(long) constructor yields Kind
				// Unspecified, so no time-zone kind survives the round trip.
				instance.deadline = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
				continue;
			case 82:
				instance.markups.Add(SMarker.Markup.DeserializeLengthDelimited(stream));
			continue;
		}
		
		// Same fallback as in Sheet: decode the full key and skip its value.
		var key = ProtocolParser.ReadKey((byte)keyByte, stream);
		if (key.Field == 0)
			throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
		ProtocolParser.SkipKey(stream, key);
	}
	
	return instance;
}

/// <summary>
/// Same defaults and appending as the plain decoder, but reading stops at a varint length prefix
/// instead of the end of the stream.
/// </summary>
public static SMarker.Diff DeserializeLengthDelimited(System.IO.Stream stream, SMarker.Diff instance)
{
	if (instance.lines == null)
		instance.lines = new System.Collections.Generic.List<SMarker.Line>();
	instance.status = SMarker.StatusEnum.Open;
	if (instance.watchers == null)
		instance.watchers = new System.Collections.Generic.List<string>();
	instance.visibility = SMarker.VisibilityEnum.All;
	if (instance.tags == null)
		instance.tags = new System.Collections.Generic.List<string>();
	if (instance.markups == null)
		instance.markups = new System.Collections.Generic.List<SMarker.Markup>();
	// The limit is the position after the prefix plus the prefix value; stopping anywhere other
	// than exactly at it is an error.
	long limit = ProtocolParser.ReadUInt32(stream);
	limit += stream.Position;
	while(true)
	{
		if (stream.Position >= limit)
		{
			if (stream.Position == limit)
				break;
			else
				throw new System.InvalidOperationException("Read past max limit");
		}
		int keyByte = stream.ReadByte();
		if (keyByte == -1)
			throw new System.IO.EndOfStreamException();
		
		switch (keyByte)
		{
			case 10:
				instance.reporter = ProtocolParser.ReadString(stream);
				continue;
			case 18:
				instance.lines.Add(SMarker.Line.DeserializeLengthDelimited(stream));
				continue;
			case 26:
				instance.title = ProtocolParser.ReadString(stream);
				continue;
			case 32:
				instance.status = (SMarker.StatusEnum)(int)ProtocolParser.ReadUInt64(stream);
				continue;
			case 42:
				instance.assigned = ProtocolParser.ReadString(stream);
				continue;
			case 50:
				instance.watchers.Add(ProtocolParser.ReadString(stream));
				continue;
			case 56:
				instance.visibility = (SMarker.VisibilityEnum)(int)ProtocolParser.ReadUInt64(stream);
				continue;
			case 66:
				instance.tags.Add(ProtocolParser.ReadString(stream));
				continue;
			case 72:
				instance.deadline = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
				continue;
			case 82:
				instance.markups.Add(SMarker.Markup.DeserializeLengthDelimited(stream));
			continue;
		}
		
		var key = ProtocolParser.ReadKey((byte)keyByte, stream);
		if (key.Field == 0)
			throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
		ProtocolParser.SkipKey(stream, key);
	}
	
	return instance;
}
/// <summary>
/// Uses the caller's byte count in place of a prefix, with the same defaults and appending rules.
/// </summary>
public static SMarker.Diff DeserializeLength(System.IO.Stream stream, int length, SMarker.Diff instance)
{
	if (instance.lines == null)
		instance.lines = new System.Collections.Generic.List<SMarker.Line>();
	instance.status = SMarker.StatusEnum.Open;
	if (instance.watchers == null)
		instance.watchers = new System.Collections.Generic.List<string>();
	instance.visibility = SMarker.VisibilityEnum.All;
	if (instance.tags == null)
		instance.tags = new System.Collections.Generic.List<string>();
	if (instance.markups == null)
		instance.markups = new System.Collections.Generic.List<SMarker.Markup>();
	long limit = stream.Position + length;
	while(true)
	{
		if (stream.Position >= limit)
		{
			if (stream.Position == limit)
				break;
			else
				throw new System.InvalidOperationException("Read past max limit");
		}
		int keyByte = stream.ReadByte();
		if (keyByte == -1)
			throw new System.IO.EndOfStreamException();
		
		switch (keyByte)
		{
			case 10:
				instance.reporter = ProtocolParser.ReadString(stream);
				continue;
			case 18:
				instance.lines.Add(SMarker.Line.DeserializeLengthDelimited(stream));
				continue;
			case 26:
				instance.title = ProtocolParser.ReadString(stream);
				continue;
			case 32:
				instance.status = (SMarker.StatusEnum)(int)ProtocolParser.ReadUInt64(stream);
				continue;
			case 42:
				instance.assigned = ProtocolParser.ReadString(stream);
				continue;
			case 50:
				instance.watchers.Add(ProtocolParser.ReadString(stream));
				continue;
			case 56:
				instance.visibility = (SMarker.VisibilityEnum)(int)ProtocolParser.ReadUInt64(stream);
				continue;
			case 66:
				instance.tags.Add(ProtocolParser.ReadString(stream));
				continue;
			case 72:
				instance.deadline = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
				continue;
			case 82:
				instance.markups.Add(SMarker.Markup.DeserializeLengthDelimited(stream));
			continue;
		}
		
		var key = ProtocolParser.ReadKey((byte)keyByte, stream);
		if (key.Field == 0)
			throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
		ProtocolParser.SkipKey(stream, key);
	}
	
	return instance;
}
/// <summary>
/// Null strings and null lists are omitted. Status, visibility and deadline are always written, so
/// a decoded copy gets them back even when they hold zero values.
/// </summary>
public static void Serialize(System.IO.Stream stream, SMarker.Diff instance)
{
	if(instance.reporter != null)
	{
		stream.WriteByte(0x0a);
		ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.reporter));
	}
	if (instance.lines != null)
	{
		// A repeated field is written as one key plus one length-prefixed message per element, so
		// an empty list writes nothing at all.
		foreach(var i in instance.lines)
		{
			stream.WriteByte(0x12);
			using (var msInstancelinesEntryLengthDelimited = new System.IO.MemoryStream())
			{
				SMarker.Line.Serialize(msInstancelinesEntryLengthDelimited, i);
				var lengthInstancelinesEntryLengthDelimited = (uint)msInstancelinesEntryLengthDelimited.Length;
				ProtocolParser.WriteUInt32(stream, lengthInstancelinesEntryLengthDelimited);
				stream.Write(msInstancelinesEntryLengthDelimited.GetBuffer(), 0, (int)lengthInstancelinesEntryLengthDelimited);
			}
		}
	}
	if(instance.title != null)
	{
		stream.WriteByte(0x1a);
		ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.title));
	}
	stream.WriteByte(0x20);
	// The enum's numeric value is written as a varint under key 0x20, which is field 4.
	ProtocolParser.WriteUInt64(stream, (ulong)instance.status);
	if(instance.assigned != null)
	{
		stream.WriteByte(0x2a);
		ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.assigned));
	}
	if (instance.watchers != null)
	{
		foreach(var i in instance.watchers)
		{
			stream.WriteByte(0x32);
			ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(i));
		}
	}
	stream.WriteByte(0x38);
	ProtocolParser.WriteUInt64(stream, (ulong)instance.visibility);
	if (instance.tags != null)
	{
		foreach(var i in instance.tags)
		{
			stream.WriteByte(0x42);
			ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(i));
		}
	}
	stream.WriteByte(0x48);
	// Only the tick count is written, under key 0x48 (field 9), so DateTime.Kind is not stored.
	ProtocolParser.WriteUInt64(stream, (ulong)instance.deadline.Ticks);

	if (instance.markups != null)
	{
		foreach(var i in instance.markups)
		{
			stream.WriteByte(0x52);
			// Each markup is buffered separately so its exact length can be written as the prefix
			// before its bytes.
			using (var ms = new System.IO.MemoryStream())
			{
				SMarker.Markup.Serialize(ms, i);
				var length = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, length);
				stream.Write(ms.GetBuffer(), 0, (int)length);
			}
		}
	}
}

//Helper methods
public static byte[] SerializeToBytes(SMarker.Diff instance)
{
	// Serializes into memory and returns a right-sized copy of the bytes.
	using (var ms = new System.IO.MemoryStream())
	{
		SMarker.Diff.Serialize(ms, instance);
		return ms.ToArray();
	}
}
#endregion
}
public partial class MarkupRect
{
/// <summary>
/// Unlike rotation, center and size are plain fields rather than properties.
/// </summary>
public MarkupRect() {}
public float rotation { get; set;  }
/// <summary>
/// They must be fields because the decoders pass them by ref to Vector2.DeserializeLengthDelimited,
/// and C# cannot pass properties by ref.
/// </summary>
public SMarker.Vector2 center;
public SMarker.Vector2 size;

#region Implementation of ICodec
 public static SMarker.MarkupRect Deserialize(System.IO.Stream stream)
{
	var instance = new SMarker.MarkupRect();
	Deserialize(stream, instance);
	return instance;
}

public static SMarker.MarkupRect DeserializeLengthDelimited(System.IO.Stream stream)
{
	var instance = new SMarker.MarkupRect();
	DeserializeLengthDelimited(stream, instance);
	return instance;
}

public static SMarker.MarkupRect DeserializeLength(System.IO.Stream stream, int length)
{
	var instance = new SMarker.MarkupRect();
	DeserializeLength(stream, length, instance);
	return instance;
}

public static SMarker.MarkupRect Deserialize(byte[] buffer)
{
	var instance = new SMarker.MarkupRect();
	using (var ms = new System.IO.MemoryStream(buffer))
		Deserialize(ms, instance);
	return instance;
}

public static SMarker.MarkupRect Deserialize(byte[] buffer, SMarker.MarkupRect instance)
{
	using (var ms = new System.IO.MemoryStream(buffer))
		Deserialize(ms, instance);
	return instance;
}

/// <summary>
/// Reads until the stream ends; keys 10 and 18 are length-delimited vectors, and any unmatched key
/// is skipped.
/// </summary>
public static SMarker.MarkupRect Deserialize(System.IO.Stream stream, SMarker.MarkupRect instance)
{
	System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
	while (true)
	{
		int keyByte = stream.ReadByte();
		if (keyByte == -1)
			break;
		
		switch (keyByte)
		{
			case 10:
				SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.center);
				continue;
			case 18:
				SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.size);
				continue;
			// Key 29 is field 3, wire type 5, holding a 4-byte float for rotation.
			case 29:
				instance.rotation = br.ReadSingle();
			continue;
		}
		
		var key = ProtocolParser.ReadKey((byte)keyByte, stream);
		if (key.Field == 0)
			throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
		ProtocolParser.SkipKey(stream, key);
	}
	
	return instance;
}

/// <summary>
/// Bounded by a varint length prefix, the same as the other length-delimited decoders; a read
/// ending past the limit throws.
/// </summary>
public static SMarker.MarkupRect DeserializeLengthDelimited(System.IO.Stream stream, SMarker.MarkupRect instance)
{
	System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
	long limit = ProtocolParser.ReadUInt32(stream);
	limit += stream.Position;
	while(true)
	{
		if (stream.Position >= limit)
		{
			if (stream.Position == limit)
				break;
			else
				throw new System.InvalidOperationException("Read past max limit");
		}
		int keyByte = stream.ReadByte();
		if (keyByte == -1)
			throw new System.IO.EndOfStreamException();
		
		switch (keyByte)
		{
			case 10:
				SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.center);
				continue;
			case 18:
				SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.size);
				continue;
			case 29:
				instance.rotation = br.ReadSingle();
			continue;
		}
		
		var key = ProtocolParser.ReadKey((byte)keyByte, stream);
		if (key.Field == 0)
			throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
		ProtocolParser.SkipKey(stream, key);
	}
	
	return instance;
}
#endregion
}
}
}
