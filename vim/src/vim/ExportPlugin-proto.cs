/*
 * Reads and writes three message types in the protocol buffer wire format through SilentOrbit's
 * ProtocolParser, plus two nested types that travel as JSON through LitJson instead. Each protobuf
 * type has the same entry points: whole-stream, length-prefixed and explicit-length readers that
 * all run one loop (read a key byte, dispatch on it, skip anything unknown), and a Serialize that
 * writes fields in field-number order, wrapped by SerializeToBytes. Embedded ExportWorkset and
 * ExportParams messages are read and written by those types' own methods. Reading into an existing
 * instance merges rather than resets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;
// ReSharper disable UnusedMember.Global
// ReSharper disable UnusedMember.Local
// ReSharper disable InconsistentNaming
namespace vim
{

    // views and worksets that will exported from the night view
    public class ExportNightViewsAndWorksets
    {
	    /// <summary>
	    /// Field 1, repeated: each key-10 record read appends one element, and Serialize writes one
	    /// record per element.
	    /// </summary>
	    public List<ExportWorkset> views { get; set; }
	    /// <summary>
	    /// Field 2, repeated, handled exactly like views but under key 18.
	    /// </summary>
	    public List<ExportWorkset> worksets { get; set; }
	    /// <summary>
	    /// Field 3, a single embedded message; if it appears twice on the wire the second
	    /// occurrence is merged into the first object rather than replacing it.
	    /// </summary>
	    public ExportWorkset current_view { get; set; }

	    /// <summary>
	    /// Treats everything left in the stream as one message body; reading stops only when
	    /// ReadByte reports the end of the stream.
	    /// </summary>
	    public static ExportNightViewsAndWorksets Deserialize(Stream stream)
	    {
		    var instance = new ExportNightViewsAndWorksets();
		    Deserialize(stream, instance);
		    return instance;
	    }
	    /// <summary>
	    /// Reads a varint byte-count prefix and then exactly that many bytes, so the stream may
	    /// hold more data after this message.
	    /// </summary>
	    public static ExportNightViewsAndWorksets DeserializeLengthDelimited(Stream stream)
	    {
		    var instance = new ExportNightViewsAndWorksets();
		    DeserializeLengthDelimited(stream, instance);
		    return instance;
	    }
	    /// <summary>
	    /// For callers that already know the body length and have consumed any prefix themselves.
	    /// </summary>
	    public static ExportNightViewsAndWorksets DeserializeLength(Stream stream, int length)
	    {
		    var instance = new ExportNightViewsAndWorksets();
		    DeserializeLength(stream, length, instance);
		    return instance;
	    }
	    /// <summary>
	    /// The whole array is one message body with no length prefix, matching what
	    /// SerializeToBytes produces.
	    /// </summary>
	    public static ExportNightViewsAndWorksets Deserialize(byte[] buffer)
	    {
		    var instance = new ExportNightViewsAndWorksets();
		    using (var ms = new MemoryStream(buffer))
			    Deserialize(ms, instance);
		    return instance;
	    }
	    /// <summary>
	    /// Fills the caller's instance and returns that same object; elements already in its lists
	    /// are kept and new ones appended.
	    /// </summary>
	    public static ExportNightViewsAndWorksets Deserialize(byte[] buffer, ExportNightViewsAndWorksets instance)
	    {
		    using (var ms = new MemoryStream(buffer))
			    Deserialize(ms, instance);
		    return instance;
	    }
	    public static ExportNightViewsAndWorksets Deserialize(Stream stream, ExportNightViewsAndWorksets instance)
	    {
		    // Lists are created only when missing, so reading into a reused instance appends to
		    // what it already holds instead of starting empty.
		    if(instance.views == null)
			    instance.views = new List<ExportWorkset>();
		    if(instance.worksets == null)
			    instance.worksets = new List<ExportWorkset>();
		    while (true)
		    {
			    // ReadByte returns -1 at end of stream, the only normal exit here; an empty stream
			    // yields two empty lists and a null current_view.
			    var t = stream.ReadByte();
			    int field = t;
			    if (field == -1)
				    break;
			    // Each case is a complete one-byte key, field number shifted left by three OR wire
			    // type: 10 = (1 << 3) | 2 is field 1 with wire type 2 (length-delimited), and 18
			    // and 26 are fields 2 and 3 the same way.
			    switch (field)
			    {
				    case 10:
					    instance.views.Add(ExportWorkset.DeserializeLengthDelimited(stream));
					    continue;
				    case 18:
					    instance.worksets.Add(ExportWorkset.DeserializeLengthDelimited(stream));
					    continue;
				    case 26:
					    // Protobuf merge rule for embedded messages: a repeated field 3 updates
					    // the object already present.
					    if (instance.current_view == null)
						    instance.current_view = ExportWorkset.DeserializeLengthDelimited(stream);
					    else
						    ExportWorkset.DeserializeLengthDelimited(stream, instance.current_view);
					    continue;
			    }
			    // Any other byte starts a key that may span several varint bytes; ReadKey is given
			    // the byte already consumed so it can finish decoding, and SkipKey then discards
			    // the value according to its wire type, so unknown fields are passed over.
			    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)t, stream);
			    // Field number 0 is not valid in protobuf, so a key decoding to it means the
			    // reader is out of step with the data; a stray byte 2, for instance, decodes as
			    // field 0 with wire type 2.
			    if(key.Field == 0)
				    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
			    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
		    }

		    return instance;
	    }
	    public static ExportNightViewsAndWorksets DeserializeLengthDelimited(Stream stream, ExportNightViewsAndWorksets instance)
	    {
		    if(instance.views == null)
			    instance.views = new List<ExportWorkset>();
		    if(instance.worksets == null)
			    instance.worksets = new List<ExportWorkset>();
		    // The prefix is read first, then the current position is added to turn it into an
		    // absolute end offset: a prefix of 5 read so that Position is 12 afterwards gives a
		    // limit of 17.
		    long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
		    limit += stream.Position;
		    // These bounded readers rely on stream.Position, so they need a stream that supports
		    // it, such as a MemoryStream or a seekable file stream.
		    while (stream.Position < limit)
		    {
			    int field = stream.ReadByte();
			    // Inside a bounded body, running out of data before the limit means the message is
			    // truncated, so it is an error here rather than the normal exit it is in
			    // Deserialize.
			    if(field == -1)
				    throw new global::System.IO.EndOfStreamException();
			    switch (field)
			    {
				    case 10:
					    instance.views.Add(ExportWorkset.DeserializeLengthDelimited(stream));
					    continue;
				    case 18:
					    instance.worksets.Add(ExportWorkset.DeserializeLengthDelimited(stream));
					    continue;
				    case 26:
					    if (instance.current_view == null)
						    instance.current_view = ExportWorkset.DeserializeLengthDelimited(stream);
					    else
						    ExportWorkset.DeserializeLengthDelimited(stream, instance.current_view);
					    continue;
			    }
			    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)field, stream);
			    if(key.Field == 0)
				    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
			    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
		    }
		    // A value that ran past the end offset leaves Position beyond limit; the loop ends,
		    // and the overrun is reported here instead of returning the object.
		    if(stream.Position != limit)
			    throw new global::System.InvalidOperationException("Read past max limit");
		    return instance;
	    }
	    public static ExportNightViewsAndWorksets DeserializeLength(Stream stream, int length, ExportNightViewsAndWorksets instance)
	    {
		    if(instance.views == null)
			    instance.views = new List<ExportWorkset>();
		    if(instance.worksets == null)
			    instance.worksets = new List<ExportWorkset>();
		    // Same bounded loop as DeserializeLengthDelimited, but the end offset comes from the
		    // caller's length instead of a prefix read from the stream.
		    long limit = stream.Position + length;
		    while (stream.Position < limit)
		    {
			    int field = stream.ReadByte();
			    if(field == -1)
				    throw new global::System.IO.EndOfStreamException();
			    switch (field)
			    {
				    case 10:
					    instance.views.Add(ExportWorkset.DeserializeLengthDelimited(stream));
					    continue;
				    case 18:
					    instance.worksets.Add(ExportWorkset.DeserializeLengthDelimited(stream));
					    continue;
				    case 26:
					    if (instance.current_view == null)
						    instance.current_view = ExportWorkset.DeserializeLengthDelimited(stream);
					    else
						    ExportWorkset.DeserializeLengthDelimited(stream, instance.current_view);
					    continue;
			    }
			    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)field, stream);
			    if(key.Field == 0)
				    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
			    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
		    }
		    if(stream.Position != limit)
			    throw new global::System.InvalidOperationException("Read past max limit");
		    return instance;
	    }

	    /// <summary>
	    /// Writes every views element, then every worksets element, then current_view. Null lists
	    /// and a null current_view are left out entirely, so an instance with nothing set writes
	    /// zero bytes.
	    /// </summary>
	    public static void Serialize(Stream stream, ExportNightViewsAndWorksets instance)
	    {
		    if (instance.views != null)
			    foreach (var element in instance.views)
			    {
				    stream.WriteByte(10);
				    // The nested message goes to a scratch MemoryStream first because its length
				    // must precede it on the wire and is not known until it has been written.
				    using (var ms = new MemoryStream())
				    {
					    ExportWorkset.Serialize(ms, element);
					    var msLength = (uint)ms.Length;
					    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
					    // GetBuffer returns the whole internal array, which can be longer than the
					    // data written, so only msLength bytes are copied out.
					    stream.Write(ms.GetBuffer(), 0, (int)msLength);
				    }
			    }
		    if (instance.worksets != null)
			    foreach (var element in instance.worksets)
			    {
				    stream.WriteByte(18);
				    using (var ms = new MemoryStream())
				    {
					    ExportWorkset.Serialize(ms, element);
					    var msLength = (uint)ms.Length;
					    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
					    stream.Write(ms.GetBuffer(), 0, (int)msLength);
				    }
			    }
		    if (instance.current_view != null)
		    {
			    stream.WriteByte(26);
			    using (var ms = new MemoryStream())
			    {
				    ExportWorkset.Serialize(ms, instance.current_view);
				    var msLength = (uint)ms.Length;
				    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
				    stream.Write(ms.GetBuffer(), 0, (int)msLength);
			    }
		    }
	    }
	    /// <summary>
	    /// ToArray copies only the bytes written, so the result is the bare message body with no
	    /// length prefix, the form Deserialize(byte[]) reads.
	    /// </summary>
	    public static byte[] SerializeToBytes(ExportNightViewsAndWorksets instance)
	    {
		    using (var ms = new MemoryStream())
		    {
			    Serialize(ms, instance);
			    return ms.ToArray();
		    }
	    }
    }

    // export arguments DTO 
    public class ExportArgs
    {
	    /// <summary>
	    /// Field 1, an embedded ExportParams message under key 10; when reading into an instance
	    /// that already has one, the new data is merged into it.
	    /// </summary>
	    public ExportParams export_params { get; set; }
	    /// <summary>
	    /// Field 2, a UTF-8 string under key 18; left out of the output when null.
	    /// </summary>
	    public string project_folder_name { get; set; }
	    /// <summary>
	    /// Field 3, a varint. Writing casts the int to ulong with sign extension and reading casts
	    /// back to int, so negatives survive a round trip: -1 goes out as the ten-byte varint of
	    /// 0xFFFFFFFFFFFFFFFF and is read back as -1.
	    /// </summary>
	    public int project_revision_id { get; set; }
	    public int document_cad_id { get; set; }
	    public string bucket_name { get; set; }
	    public bool only_selected { get; set; }
	    /// <summary>
	    /// Field 7, a varint encoded the same way as project_revision_id.
	    /// </summary>
	    public int res { get; set; }
	    /// <summary>
	    /// Field 8, a string under key 66; left out when null.
	    /// </summary>
	    public string error_message { get; set; }
        /// <summary>
        /// Field 9, a varint bool under key 72, written on every call to Serialize.
        /// </summary>
        public bool is_night { get; set; }

	    public static ExportArgs Deserialize(Stream stream)
	    {
		    var instance = new ExportArgs();
		    Deserialize(stream, instance);
		    return instance;
	    }
	    public static ExportArgs DeserializeLengthDelimited(Stream stream)
	    {
		    var instance = new ExportArgs();
		    DeserializeLengthDelimited(stream, instance);
		    return instance;
	    }
	    public static ExportArgs DeserializeLength(Stream stream, int length)
	    {
		    var instance = new ExportArgs();
		    DeserializeLength(stream, length, instance);
		    return instance;
	    }
	    public static ExportArgs Deserialize(byte[] buffer)
	    {
		    var instance = new ExportArgs();
		    using (var ms = new MemoryStream(buffer))
			    Deserialize(ms, instance);
		    return instance;
	    }
	    public static ExportArgs Deserialize(byte[] buffer, ExportArgs instance)
	    {
		    using (var ms = new MemoryStream(buffer))
			    Deserialize(ms, instance);
		    return instance;
	    }
	    public static ExportArgs Deserialize(Stream stream, ExportArgs instance)
	    {
		    // No fields are reset before the loop, so any field missing from the input keeps the
		    // value the instance already had, which is the type default for a fresh instance.
		    while (true)
		    {
			    var t = stream.ReadByte();
			    int field = t;
			    if (field == -1)
				    break;
			    // Keys decode as field << 3 | wire type: 24, 32, 48, 56 and 72 are varints (wire
			    // type 0) in fields 3, 4, 6, 7 and 9, while 18, 42 and 66 are strings in fields 2,
			    // 5 and 8.
			    switch (field)
			    {
				    case 10:
					    if (instance.export_params == null)
						    instance.export_params = ExportParams.DeserializeLengthDelimited(stream);
					    else
						    ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
					    continue;
				    case 18:
					    instance.project_folder_name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					    continue;
				    case 24:
					    // The varint is read as 64 bits and the int cast keeps the low 32 bits,
					    // which restores negative values written by Serialize.
					    instance.project_revision_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					    continue;
				    case 32:
					    instance.document_cad_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					    continue;
				    case 42:
					    instance.bucket_name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					    continue;
				    case 48:
					    instance.only_selected = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					    continue;
				    case 56:
					    instance.res = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					    continue;
				    case 66:
					    instance.error_message = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					    continue;
				    case 72:
					    instance.is_night = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					    continue;
			    }
			    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)t, stream);
			    if(key.Field == 0)
				    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
			    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
		    }

		    return instance;
	    }
	    public static ExportArgs DeserializeLengthDelimited(Stream stream, ExportArgs instance)
	    {
		    // The length prefix becomes an absolute end offset exactly as in
		    // ExportNightViewsAndWorksets.DeserializeLengthDelimited.
		    long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
		    limit += stream.Position;
		    while (stream.Position < limit)
		    {
			    int field = stream.ReadByte();
			    if(field == -1)
				    throw new global::System.IO.EndOfStreamException();
			    switch (field)
			    {
				    case 10:
					    if (instance.export_params == null)
						    instance.export_params = ExportParams.DeserializeLengthDelimited(stream);
					    else
						    ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
					    continue;
				    case 18:
					    instance.project_folder_name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					    continue;
				    case 24:
					    instance.project_revision_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					    continue;
				    case 32:
					    instance.document_cad_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					    continue;
				    case 42:
					    instance.bucket_name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					    continue;
				    case 48:
					    instance.only_selected = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					    continue;
				    case 56:
					    instance.res = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					    continue;
				    case 66:
					    instance.error_message = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					    continue;
				    case 72:
					    instance.is_night = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					    continue;
			    }
			    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)field, stream);
			    if(key.Field == 0)
				    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
			    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
		    }
		    if(stream.Position != limit)
			    throw new global::System.InvalidOperationException("Read past max limit");
		    return instance;
	    }
	    public static ExportArgs DeserializeLength(Stream stream, int length, ExportArgs instance)
	    {
		    // The body length comes from the caller, so no prefix is read from the stream.
		    long limit = stream.Position + length;
		    while (stream.Position < limit)
		    {
			    int field = stream.ReadByte();
			    if(field == -1)
				    throw new global::System.IO.EndOfStreamException();
			    switch (field)
			    {
				    case 10:
					    if (instance.export_params == null)
						    instance.export_params = ExportParams.DeserializeLengthDelimited(stream);
					    else
						    ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
					    continue;
				    case 18:
					    instance.project_folder_name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					    continue;
				    case 24:
					    instance.project_revision_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					    continue;
				    case 32:
					    instance.document_cad_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					    continue;
				    case 42:
					    instance.bucket_name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					    continue;
				    case 48:
					    instance.only_selected = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					    continue;
				    case 56:
					    instance.res = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					    continue;
				    case 66:
					    instance.error_message = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					    continue;
				    case 72:
					    instance.is_night = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					    continue;
			    }
			    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)field, stream);
			    if(key.Field == 0)
				    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
			    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
		    }
		    if(stream.Position != limit)
			    throw new global::System.InvalidOperationException("Read past max limit");
		    return instance;
	    }

	    /// <summary>
	    /// Writes fields 1 to 9 in order. Strings and export_params are skipped when null, but the
	    /// four ints and two bools are written every time, even as zero or false: a fresh
	    /// ExportArgs serialises to 10 bytes, the keys 24, 32, 48, 56 and 72 each followed by a
	    /// one-byte zero.
	    /// </summary>
	    public static void Serialize(Stream stream, ExportArgs instance)
	    {
		    if (instance.export_params != null)
		    {
			    stream.WriteByte(10);
			    using (var ms = new MemoryStream())
			    {
				    ExportParams.Serialize(ms, instance.export_params);
				    var msLength = (uint)ms.Length;
				    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
				    stream.Write(ms.GetBuffer(), 0, (int)msLength);
			    }
		    }
		    if (instance.project_folder_name != null)
		    {
			    stream.WriteByte(18);
			    // The string is encoded to UTF-8 and written through WriteBytes, the counterpart
			    // of ReadString on the reading side; an empty string is still written, and only
			    // null is left out.
			    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.project_folder_name));
		    }
		    stream.WriteByte(24);
		    // A negative int becomes a large ulong here, so it takes the full ten varint bytes on
		    // the wire.
		    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.project_revision_id);
		    stream.WriteByte(32);
		    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.document_cad_id);
		    if (instance.bucket_name != null)
		    {
			    stream.WriteByte(42);
			    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.bucket_name));
		    }
		    stream.WriteByte(48);
		    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.only_selected);
		    stream.WriteByte(56);
		    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.res);
		    if (instance.error_message != null)
		    {
			    stream.WriteByte(66);
			    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.error_message));
		    }

		    stream.WriteByte(72);
		    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.is_night);
        }
	    public static byte[] SerializeToBytes(ExportArgs instance)
	    {
		    using (var ms = new MemoryStream())
		    {
			    Serialize(ms, instance);
			    return ms.ToArray();
		    }
	    }

	    /// <summary>
	    /// The CAD host's answer to rpcExport, as JSON: whether the model reached the converter
	    /// (sendOk), its message otherwise, and the converter's report.
	    /// </summary>
	    public class Response
	    {
		    public bool sendOk { get; set; }
		    public string message { get; set; }
		    public ResultInfo exportResult { get; set; }

		    public static Response Deserialize(byte[] buffer)
		    {
			    // Not protobuf: the bytes are decoded as UTF-8 text and LitJson maps JSON keys
			    // onto properties by name, so the names sendOk, message and exportResult are part
			    // of the expected JSON and renaming one changes what is read.
			    return LitJson.JsonMapper.ToObject<Response>(System.Text.Encoding.UTF8.GetString(buffer));
		    }
	    }

	    /// <summary>
	    /// The converter's report on one export, handed back to the CAD host (rpcExportSend) as JSON.
	    /// </summary>
	    public class ResultInfo
	    {
		    public Msg[] errors { get; set; }
		    public ImportOptions importOptions { get; set; }
		    public string errorMsg { get; set; }

		    /// <summary>A message with its LogLevel as int.</summary>
		    public class Msg
		    {
			    public int level { get; set; }
			    public string msg { get; set; }
		    }
		    public class ImportOptions
		    {
			    /// <summary>
			    /// Inside ResultInfo the name Path resolves to the nested ResultInfo.Path rather
			    /// than System.IO.Path, so file-path helpers used here must be fully qualified.
			    /// </summary>
			    public Path[] file_from_cad { get; set; }
			    public Files export_params { get; set; }
		    }
		    public class Files
		    {
			    public Path[] files { get; set; }
		    }
		    public class Path
		    {
			    public string in_path { get; set; }
			    public string out_path { get; set; }
		    }

		    public static byte[] SerializeToBytes(ResultInfo instance)
		    {
			    // Mirrors Response.Deserialize: LitJson writes the public properties as JSON text,
			    // returned here as UTF-8 bytes.
			    return System.Text.Encoding.UTF8.GetBytes(LitJson.JsonMapper.ToJson(instance));
		    }
	    }
    }

    /// <summary>
    /// Severity of a report message: lower is more severe, so a level at or below Error is an error.
    /// </summary>
    public enum LogLevel
    {
	    /// <summary>
	    /// Explicit values so they match the ints carried in Msg.level.
	    /// </summary>
	    Error = 1,
	    Warning = 2,
    }

    public class ExportSheetsDialog
    {
	    /// <summary>
	    /// Field 1, an embedded ExportParams message under key 10; merged into an existing object
	    /// when reading into a reused instance.
	    /// </summary>
	    public ExportParams export_params { get; set; }
	    /// <summary>
	    /// Field 2, a UTF-8 string under key 18; left out when null.
	    /// </summary>
	    public string avatarUrl { get; set; }
	    /// <summary>
	    /// Fields 3, 4 and 5 (this and the next two flags) are varint bools under keys 24, 32 and
	    /// 40, always written.
	    /// </summary>
	    public bool is_online { get; set; }
	    public bool is_prev { get; set; }
	    public bool is_cancel { get; set; }

	    public static ExportSheetsDialog Deserialize(Stream stream)
	    {
		    var instance = new ExportSheetsDialog();
		    Deserialize(stream, instance);
		    return instance;
	    }
	    public static ExportSheetsDialog DeserializeLengthDelimited(Stream stream)
	    {
		    var instance = new ExportSheetsDialog();
		    DeserializeLengthDelimited(stream, instance);
		    return instance;
	    }
	    public static ExportSheetsDialog DeserializeLength(Stream stream, int length)
	    {
		    var instance = new ExportSheetsDialog();
		    DeserializeLength(stream, length, instance);
		    return instance;
	    }
	    public static ExportSheetsDialog Deserialize(byte[] buffer)
	    {
		    var instance = new ExportSheetsDialog();
		    using (var ms = new MemoryStream(buffer))
			    Deserialize(ms, instance);
		    return instance;
	    }
	    public static ExportSheetsDialog Deserialize(byte[] buffer, ExportSheetsDialog instance)
	    {
		    using (var ms = new MemoryStream(buffer))
			    Deserialize(ms, instance);
		    return instance;
	    }
	    /// <summary>
	    /// Same loop as the other types: 10 is the embedded field 1, 18 the avatarUrl string, and
	    /// 24, 32 and 40 are the bools in fields 3, 4 and 5 with wire type 0; any other key is
	    /// decoded and skipped.
	    /// </summary>
	    public static ExportSheetsDialog Deserialize(Stream stream, ExportSheetsDialog instance)
	    {
		    while (true)
		    {
			    var t = stream.ReadByte();
			    int field = t;
			    if (field == -1)
				    break;
			    switch (field)
			    {
				    case 10:
					    if (instance.export_params == null)
						    instance.export_params = ExportParams.DeserializeLengthDelimited(stream);
					    else
						    ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
					    continue;
				    case 18:
					    instance.avatarUrl = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					    continue;
				    case 24:
					    instance.is_online = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					    continue;
				    case 32:
					    instance.is_prev = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					    continue;
				    case 40:
					    instance.is_cancel = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					    continue;
			    }
			    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)t, stream);
			    if(key.Field == 0)
				    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
			    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
		    }

		    return instance;
	    }
	    public static ExportSheetsDialog DeserializeLengthDelimited(Stream stream, ExportSheetsDialog instance)
	    {
		    // The varint prefix plus the current position gives the absolute offset where this
		    // body ends.
		    long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
		    limit += stream.Position;
		    while (stream.Position < limit)
		    {
			    int field = stream.ReadByte();
			    if(field == -1)
				    throw new global::System.IO.EndOfStreamException();
			    switch (field)
			    {
				    case 10:
					    if (instance.export_params == null)
						    instance.export_params = ExportParams.DeserializeLengthDelimited(stream);
					    else
						    ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
					    continue;
				    case 18:
					    instance.avatarUrl = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					    continue;
				    case 24:
					    instance.is_online = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					    continue;
				    case 32:
					    instance.is_prev = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					    continue;
				    case 40:
					    instance.is_cancel = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					    continue;
			    }
			    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)field, stream);
			    if(key.Field == 0)
				    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
			    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
		    }
		    // Reached when a value ran past the declared body length.
		    if(stream.Position != limit)
			    throw new global::System.InvalidOperationException("Read past max limit");
		    return instance;
	    }
	    public static ExportSheetsDialog DeserializeLength(Stream stream, int length, ExportSheetsDialog instance)
	    {
		    // End offset comes from the caller's length instead of a prefix.
		    long limit = stream.Position + length;
		    while (stream.Position < limit)
		    {
			    int field = stream.ReadByte();
			    if(field == -1)
				    throw new global::System.IO.EndOfStreamException();
			    switch (field)
			    {
				    case 10:
					    if (instance.export_params == null)
						    instance.export_params = ExportParams.DeserializeLengthDelimited(stream);
					    else
						    ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
					    continue;
				    case 18:
					    instance.avatarUrl = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					    continue;
				    case 24:
					    instance.is_online = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					    continue;
				    case 32:
					    instance.is_prev = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					    continue;
				    case 40:
					    instance.is_cancel = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					    continue;
			    }
			    var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)field, stream);
			    if(key.Field == 0)
				    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
			    global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
		    }
		    if(stream.Position != limit)
			    throw new global::System.InvalidOperationException("Read past max limit");
		    return instance;
	    }

	    /// <summary>
	    /// Only export_params and avatarUrl are conditional; the three flags are always written, so
	    /// a fresh instance still yields six bytes, the keys 24, 32 and 40 each followed by a zero.
	    /// </summary>
	    public static void Serialize(Stream stream, ExportSheetsDialog instance)
	    {
		    if (instance.export_params != null)
		    {
			    stream.WriteByte(10);
			    using (var ms = new MemoryStream())
			    {
				    // Written to a scratch stream first so its length can be put before it.
				    ExportParams.Serialize(ms, instance.export_params);
				    var msLength = (uint)ms.Length;
				    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
				    stream.Write(ms.GetBuffer(), 0, (int)msLength);
			    }
		    }
		    if (instance.avatarUrl != null)
		    {
			    stream.WriteByte(18);
			    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.avatarUrl));
		    }
		    stream.WriteByte(24);
		    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.is_online);
		    stream.WriteByte(32);
		    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.is_prev);
		    stream.WriteByte(40);
		    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.is_cancel);
	    }
	    /// <summary>
	    /// Returns the bare body with no length prefix, the form the byte-array Deserialize
	    /// overloads read.
	    /// </summary>
	    public static byte[] SerializeToBytes(ExportSheetsDialog instance)
	    {
		    using (var ms = new MemoryStream())
		    {
			    Serialize(ms, instance);
			    return ms.ToArray();
		    }
	    }
    }
}
