/*
 * Reads and writes two protocol buffer messages by hand: a Markup shape (type, rect, fill, stroke,
 * text, arrow and a repeated list of points) and a Comment carrying text, attachment metadata and
 * bytes, a before/after Diff pair and a list of Markups. Each type has three readers sharing one
 * field switch: one reads to the end of the stream, one reads a varint length prefix first, and
 * one takes the length from the caller. The other overloads only create an instance or wrap a byte
 * array in a MemoryStream, then delegate. Comment keeps a Guid and its string form in step: every
 * reader parses the string into GUID at the end, and update_guid copies it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using amazon.lib;

namespace vim {
    public partial class SMarker {
        public partial class Markup {
            /// <summary>
            /// Field 1 on the wire as a varint; the readers reset it to None before reading and
            /// Serialize writes it even when it is None.
            /// </summary>
            public MarkupType type { get; set; }
            /// <summary>
            /// Fields 2 to 6 are nested messages; each is written only when non-null, and on
            /// reading an existing object is filled in place rather than replaced.
            /// </summary>
            public MarkupRect rect { get; set; }
            public MarkupFill fill { get; set; }
            public MarkupStroke stroke { get; set; }
            public MarkupText text_data { get; set; }
            public MarkupArrow arrow { get; set; }

            /// <summary>
            /// Reads fields from the current position until ReadByte reports end of stream, so any
            /// bytes after the message would also be taken as Markup fields.
            /// </summary>
            public static Markup Deserialize(Stream stream) {
                Markup instance = new Markup();
                Deserialize(stream, instance);
                return instance;
            }

            /// <summary>
            /// Expects a varint byte count before the fields and stops exactly at that count, so
            /// several Markups can sit one after another in one stream.
            /// </summary>
            public static Markup DeserializeLengthDelimited(Stream stream) {
                Markup instance = new Markup();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            /// <summary>
            /// Takes the byte count from the caller instead of a prefix; reading stops when
            /// Position reaches the start position plus length.
            /// </summary>
            public static Markup DeserializeLength(Stream stream, int length) {
                Markup instance = new Markup();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            /// <summary>
            /// The whole array is treated as one message, read to its end.
            /// </summary>
            public static Markup Deserialize(byte[] buffer) {
                Markup instance = new Markup();
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Merges the array's fields into an existing instance and returns that same instance.
            /// </summary>
            public static Markup Deserialize(byte[] buffer, Markup instance) {
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Only type is reset to None before reading; rect, fill, stroke, text_data and arrow
            /// keep their old objects and are filled in place, and points is appended to, not
            /// cleared, so reading into a used instance merges new data over the old.
            /// </summary>
            public static Markup Deserialize(Stream stream, Markup instance) {
                instance.type = MarkupType.None;
                if (instance.points == null)
                    instance.points = new List<Vector2>();
                while (true) {
                    // Here -1 is the normal way out of the loop; the two length-based readers
                    // treat the same case as an error.
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    // Each case is a one-byte protobuf key, field number times 8 plus wire type: 8
                    // is field 1 as varint, and 18, 26, 34, 42, 50 and 58 are fields 2 to 7 as
                    // length-delimited, for example 34 = 4*8+2.
                    switch (keyByte) {
                        case 8:
                            // The varint is cast straight to the enum, and C# enum casts do no
                            // range check, so a number with no named member is stored as it is.
                            instance.type = (MarkupType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            // If the stream holds a second rect entry, it is merged into the
                            // object the first entry created rather than replacing it.
                            if (instance.rect == null)
                                instance.rect = MarkupRect.DeserializeLengthDelimited(stream);
                            else
                                MarkupRect.DeserializeLengthDelimited(stream, instance.rect);
                            continue;
                        case 26:
                            if (instance.fill == null)
                                instance.fill = MarkupFill.DeserializeLengthDelimited(stream);
                            else
                                MarkupFill.DeserializeLengthDelimited(stream, instance.fill);
                            continue;
                        case 34:
                            if (instance.stroke == null)
                                instance.stroke = MarkupStroke.DeserializeLengthDelimited(stream);
                            else
                                MarkupStroke.DeserializeLengthDelimited(stream, instance.stroke);
                            continue;
                        case 42:
                            if (instance.text_data == null)
                                instance.text_data = MarkupText.DeserializeLengthDelimited(stream);
                            else
                                MarkupText.DeserializeLengthDelimited(stream, instance.text_data);
                            continue;
                        case 50:
                            if (instance.arrow == null)
                                instance.arrow = MarkupArrow.DeserializeLengthDelimited(stream);
                            else
                                MarkupArrow.DeserializeLengthDelimited(stream, instance.arrow);
                            continue;
                        case 58:
                            // Each field 7 entry adds one point, so the list keeps the stream's
                            // order; the list was created above if it was null.
                            instance.points.Add(Vector2.DeserializeLengthDelimited(stream));
                            continue;
                        default:
                            // Any other key byte is handed to ReadKey, which decodes the full key
                            // (several bytes if needed) so its wire type is known and SkipKey can
                            // step over the value of a field this reader does not handle.
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint num = key.Field;
                            // Field number 0 is not a legal protobuf field, so seeing it means the
                            // reader has lost its place in the data.
                            if ((int)num != 0) {
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                            }
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    }
                }
                return instance;
            }

            /// <summary>
            /// Same field handling and merge rules as the stream reader, but bounded by a varint
            /// byte count read first from the stream.
            /// </summary>
            public static Markup DeserializeLengthDelimited(Stream stream, Markup instance) {
                instance.type = MarkupType.None;
                if (instance.points == null)
                    instance.points = new List<Vector2>();
                // The prefix is read before Position is sampled, so the limit is counted from the
                // first field byte: a prefix of 12 with Position then at 40 gives a limit of 52.
                long limit = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                // Relies on Stream.Position, which non-seekable streams do not support.
                limit += stream.Position;
                while (true) {
                    // Landing past the limit means a nested value ran beyond the declared size;
                    // this throws instead of quietly consuming bytes of whatever follows.
                    if (stream.Position >= limit) {
                        if (stream.Position == limit)
                            break;
                        throw new InvalidOperationException("Read past max limit");
                    }
                    int keyByte = stream.ReadByte();
                    // Running out of data before the limit is an error here, unlike in the
                    // unbounded reader.
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte) {
                        case 8:
                            instance.type = (MarkupType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            if (instance.rect == null)
                                instance.rect = MarkupRect.DeserializeLengthDelimited(stream);
                            else
                                MarkupRect.DeserializeLengthDelimited(stream, instance.rect);
                            continue;
                        case 26:
                            if (instance.fill == null)
                                instance.fill = MarkupFill.DeserializeLengthDelimited(stream);
                            else
                                MarkupFill.DeserializeLengthDelimited(stream, instance.fill);
                            continue;
                        case 34:
                            if (instance.stroke == null)
                                instance.stroke = MarkupStroke.DeserializeLengthDelimited(stream);
                            else
                                MarkupStroke.DeserializeLengthDelimited(stream, instance.stroke);
                            continue;
                        case 42:
                            if (instance.text_data == null)
                                instance.text_data = MarkupText.DeserializeLengthDelimited(stream);
                            else
                                MarkupText.DeserializeLengthDelimited(stream, instance.text_data);
                            continue;
                        case 50:
                            if (instance.arrow == null)
                                instance.arrow = MarkupArrow.DeserializeLengthDelimited(stream);
                            else
                                MarkupArrow.DeserializeLengthDelimited(stream, instance.arrow);
                            continue;
                        case 58:
                            instance.points.Add(Vector2.DeserializeLengthDelimited(stream));
                            continue;
                        default:
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint num = key.Field;
                            if ((int)num != 0) {
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                            }
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    }
                }
                return instance;
            }

            /// <summary>
            /// Same as the length-delimited reader, but no prefix is consumed because the caller
            /// supplies the length; a length of 0 returns at once with only type reset and points
            /// ensured.
            /// </summary>
            public static Markup DeserializeLength(Stream stream, int length, Markup instance) {
                instance.type = MarkupType.None;
                if (instance.points == null)
                    instance.points = new List<Vector2>();
                // For example, Position 100 with length 20 gives a limit of 120.
                long limit = stream.Position + (long)length;
                while (true) {
                    if (stream.Position >= limit) {
                        if (stream.Position == limit)
                            break;
                        throw new InvalidOperationException("Read past max limit");
                    }
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte) {
                        case 8:
                            instance.type = (MarkupType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            if (instance.rect == null)
                                instance.rect = MarkupRect.DeserializeLengthDelimited(stream);
                            else
                                MarkupRect.DeserializeLengthDelimited(stream, instance.rect);
                            continue;
                        case 26:
                            if (instance.fill == null)
                                instance.fill = MarkupFill.DeserializeLengthDelimited(stream);
                            else
                                MarkupFill.DeserializeLengthDelimited(stream, instance.fill);
                            continue;
                        case 34:
                            if (instance.stroke == null)
                                instance.stroke = MarkupStroke.DeserializeLengthDelimited(stream);
                            else
                                MarkupStroke.DeserializeLengthDelimited(stream, instance.stroke);
                            continue;
                        case 42:
                            if (instance.text_data == null)
                                instance.text_data = MarkupText.DeserializeLengthDelimited(stream);
                            else
                                MarkupText.DeserializeLengthDelimited(stream, instance.text_data);
                            continue;
                        case 50:
                            if (instance.arrow == null)
                                instance.arrow = MarkupArrow.DeserializeLengthDelimited(stream);
                            else
                                MarkupArrow.DeserializeLengthDelimited(stream, instance.arrow);
                            continue;
                        case 58:
                            instance.points.Add(Vector2.DeserializeLengthDelimited(stream));
                            continue;
                        default:
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint num = key.Field;
                            if ((int)num != 0) {
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                            }
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    }
                }
                return instance;
            }

            /// <summary>
            /// Writes type first and always, then each non-null nested member as key byte, varint
            /// length and body. Null members are left out, so they read back as null, or keep their
            /// old values when read into an existing instance.
            /// </summary>
            public static void Serialize(Stream stream, Markup instance) {
                // Key 8 is field 1 with varint wire type, matching the first case in the readers.
                stream.WriteByte(8);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
                if (instance.rect != null) {
                    stream.WriteByte(18);
                    // The body goes into a scratch MemoryStream first because its length must be
                    // written before its bytes.
                    using (var ms = new MemoryStream()) {
                        MarkupRect.Serialize(ms, instance.rect);
                        uint num = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num);
                        // GetBuffer returns the stream's internal array, which can be longer than
                        // the data, so only the first Length bytes are copied out.
                        stream.Write(ms.GetBuffer(), 0, (int)num);
                    }
                }
                if (instance.fill != null) {
                    stream.WriteByte(26);
                    using (var ms = new MemoryStream()) {
                        MarkupFill.Serialize(ms, instance.fill);
                        uint num = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num);
                        stream.Write(ms.GetBuffer(), 0, (int)num);
                    }
                }
                if (instance.stroke != null) {
                    stream.WriteByte(34);
                    using (var ms = new MemoryStream()) {
                        MarkupStroke.Serialize(ms, instance.stroke);
                        uint num = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num);
                        stream.Write(ms.GetBuffer(), 0, (int)num);
                    }
                }
                if (instance.text_data != null) {
                    stream.WriteByte(42);
                    using (var ms = new MemoryStream()) {
                        MarkupText.Serialize(ms, instance.text_data);
                        uint num = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num);
                        stream.Write(ms.GetBuffer(), 0, (int)num);
                    }
                }
                if (instance.arrow != null) {
                    stream.WriteByte(50);
                    using (var ms = new MemoryStream()) {
                        MarkupArrow.Serialize(ms, instance.arrow);
                        uint num = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num);
                        stream.Write(ms.GetBuffer(), 0, (int)num);
                    }
                }
                // A null list writes nothing; otherwise each point gets its own key 58 and length
                // prefix, which matches the readers adding one point per entry.
                if (instance.points != null) {
                    foreach (Vector2 x in instance.points) {
                        stream.WriteByte(58);
                        using (var ms = new MemoryStream()) {
                            Vector2.Serialize(ms, x);
                            uint num = (uint)ms.Length;
                            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num);
                            stream.Write(ms.GetBuffer(), 0, (int)num);
                        }
                    }
                }
            }

            /// <summary>
            /// ToArray copies exactly Length bytes, so unlike GetBuffer the result carries no spare
            /// capacity.
            /// </summary>
            public static byte[] SerializeToBytes(Markup instance) {
                byte[] result;
                using (var ms = new MemoryStream()) {
                    Serialize(ms, instance);
                    result = ms.ToArray();
                }
                return result;
            }
        }

        public partial class Comment {
            public CommentType type { get; set; }
            public string reporter { get; set; }
            /// <summary>
            /// Parsed form of guid. update_GUID and update_guid copy between the two, and
            /// Guid.Empty stands for a missing or unreadable id.
            /// </summary>
            public Guid GUID;
            /// <summary>
            /// The string form is what the readers fill, from field 3.
            /// </summary>
            public string guid { get; set; }
            /// <summary>
            /// Stored on the wire as a raw tick count in field 4, so DateTimeKind does not survive
            /// a round trip.
            /// </summary>
            public DateTime created { get; set; }
            public string author { get; set; }
            public string text { get; set; }
            /// <summary>
            /// A field rather than a property so the readers can pass it by ref to
            /// LinksStruct.DeserializeLengthDelimited.
            /// </summary>
            public LinksStruct links;
            public string mime_type { get; set; }
            public long size { get; set; }
            public string filename { get; set; }
            /// <summary>
            /// Not filled by the readers in this class; from shares these Stream references with
            /// its source instead of copying their data.
            /// </summary>
            public Stream data_original;
            public Stream data_small;
            /// <summary>
            /// Read from fields 11 and 12 as raw byte arrays.
            /// </summary>
            public byte[] buffer_original { get; set; }
            public byte[] buffer_small { get; set; }
            /// <summary>
            /// Read from field 13; the readers reset it to Field.None before reading.
            /// </summary>
            public Field differences { get; set; }
            /// <summary>
            /// Read from fields 14 and 15; when a Diff already exists it is filled in place.
            /// </summary>
            public Diff prev_marker { get; set; }
            public Diff new_marker { get; set; }
            /// <summary>
            /// Field 16, which needs a two-byte key, so the readers pick it up in their default
            /// branch.
            /// </summary>
            public int id { get; set; }
            /// <summary>
            /// Field 17; the readers create the list if it is null but never clear it, so reading
            /// into a used instance appends.
            /// </summary>
            public List<Markup> markups { get; set; }

            public List<Action<ResultInfo, string>> requestsOriginal;
            public List<Action<ResultInfo, string>> requestsSmall;

            /// <summary>
            /// Copies GUID into the string only when GUID is set; with Guid.Empty the string keeps
            /// its old value, so an empty GUID never erases a stored id.
            /// </summary>
            public void update_guid() {
                if (GUID != Guid.Empty) {
                    guid = GUID.ToString();
                }
            }
            /// <summary>
            /// A null, empty or unparsable string yields Guid.Empty rather than an exception, so a
            /// bad id in the data cannot make a read fail.
            /// </summary>
            public void update_GUID() {
                if (string.IsNullOrEmpty(guid)) {
                    GUID = Guid.Empty;
                } else {
                    // new Guid(string) throws on badly formed text; the bare catch turns that, and
                    // any other exception, into Guid.Empty.
                    try {
                        GUID = new Guid(guid);
                    } catch {
                        GUID = Guid.Empty;
                    }
                }
            }

            /// <summary>
            /// Syncs the string from GUID so the guid string, the form the readers take from field
            /// 3, holds the current id.
            /// </summary>
            public void BeforeSerialize() {
                update_guid();
            }

            /// <summary>
            /// All three Comment readers call this after their loop, once every field is in, so
            /// GUID reflects the last guid value read.
            /// </summary>
            public void AfterDeserialize() {
                update_GUID();
            }

            /// <summary>
            /// True only when mime_type equals entry 1 or entry 2 of
            /// Marker.BaseAttachmentComment.Mime. The table entry is the receiver of Equals, so a
            /// null mime_type does not itself throw.
            /// </summary>
            public bool ExistSmall() {
                return Marker.BaseAttachmentComment.Mime[1].Equals(mime_type) ||
                    Marker.BaseAttachmentComment.Mime[2].Equals(mime_type);
            }

            /// <summary>
            /// Shallow copy of the identity, text and attachment metadata from s. buffer_original,
            /// buffer_small, differences, prev_marker, new_marker, markups and the request lists
            /// are left as they were, and the two Streams end up shared with s.
            /// </summary>
            public void from(Comment s) {
                type = s.type;
                reporter = s.reporter;
                GUID = s.GUID;
                guid = s.guid;
                id = s.id;
                created = s.created;
                author = s.author;
                text = s.text;
                links = s.links;
                mime_type = s.mime_type;
                size = s.size;
                filename = s.filename;
                data_original = s.data_original;
                data_small = s.data_small;
            }

            /// <summary>
            /// Turns this Comment into a fresh Differences entry and returns it for chaining. It
            /// sets an empty Field mask, two new Diff objects for the before and after values, a
            /// new random GUID, and a creation time in UTC shifted by
            /// ralveto.Utils.LocalClockOffset seconds.
            /// </summary>
            public Comment initDifferences(string reporter) {
                type = CommentType.Differences;
                differences = Field.None;
                prev_marker = new Diff();
                new_marker = new Diff();
                this.GUID = Guid.NewGuid();
                created = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
                this.reporter = reporter;
                // Needed because GUID was just set directly; without this call the guid string
                // would still hold any earlier value.
                update_guid();
                return this;
            }

            /// <summary>
            /// Reads to the end of the stream into a new Comment.
            /// </summary>
            public static Comment Deserialize(Stream stream) {
                Comment instance = new Comment();
                Deserialize(stream, instance);
                return instance;
            }

            /// <summary>
            /// Reads a varint length prefix, then exactly that many bytes, into a new Comment.
            /// </summary>
            public static Comment DeserializeLengthDelimited(Stream stream) {
                Comment instance = new Comment();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            /// <summary>
            /// Reads a caller-given number of bytes into a new Comment.
            /// </summary>
            public static Comment DeserializeLength(Stream stream, int length) {
                Comment instance = new Comment();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            /// <summary>
            /// The whole array is treated as one Comment message.
            /// </summary>
            public static Comment Deserialize(byte[] buffer) {
                Comment instance = new Comment();
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Merges the array's fields into the given instance and returns it.
            /// </summary>
            public static Comment Deserialize(byte[] buffer, Comment instance) {
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// The defaults type Text and differences None are set before reading, so a message
            /// that omits those fields still gets them. Every other member keeps whatever the
            /// instance already had, so nested Diffs merge and markups append.
            /// </summary>
            public static Comment Deserialize(Stream stream, Comment instance) {
                instance.type = CommentType.Text;
                instance.differences = Field.None;
                if (instance.markups == null)
                    instance.markups = new List<Markup>();
                while (true) {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    // One-byte keys cover fields 1 to 15: 8, 32, 72 and 104 are varints (fields 1,
                    // 4, 9 and 13), and the rest are length-delimited, for example 114 = 14*8+2.
                    switch (keyByte) {
                        case 8:
                            instance.type = (CommentType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            instance.reporter = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 26:
                            instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 32:
                            // The varint is taken as DateTime ticks; a value outside DateTime's
                            // tick range makes the constructor throw ArgumentOutOfRangeException.
                            instance.created = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                            continue;
                        case 42:
                            instance.author = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 50:
                            instance.text = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 58:
                            instance.mime_type = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 66:
                            // Passed by ref so the links value is filled where it lives in this
                            // instance.
                            LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
                            continue;
                        case 72:
                            instance.size = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 82:
                            instance.filename = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 90:
                            instance.buffer_original = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                            continue;
                        case 98:
                            instance.buffer_small = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                            continue;
                        case 104:
                            // Cast through int, so only the low 32 bits of the varint reach the
                            // Field value.
                            instance.differences = (Field)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 114:
                            if (instance.prev_marker == null)
                                instance.prev_marker = Diff.DeserializeLengthDelimited(stream);
                            else
                                Diff.DeserializeLengthDelimited(stream, instance.prev_marker);
                            continue;
                        case 122:
                            if (instance.new_marker == null)
                                instance.new_marker = Diff.DeserializeLengthDelimited(stream);
                            else
                                Diff.DeserializeLengthDelimited(stream, instance.new_marker);
                            continue;
                        default:
                            // Fields 16 and up have keys of two or more bytes (16*8 = 128 does not
                            // fit in one 7-bit varint byte), so they are matched here by field
                            // number after ReadKey.
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint num = key.Field;
                            switch (num) {
                                case 16:
                                    // id is taken only when the key's wire type is varint; the
                                    // cast to int keeps the low 32 bits.
                                    if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                                        instance.id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                    break;
                                case 17:
                                    // Each field 17 entry holds one Markup, read through its
                                    // length-delimited reader and appended in stream order.
                                    if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        instance.markups.Add(Markup.DeserializeLengthDelimited(stream));
                                    break;
                                default:
                                    // Field 0 means the reader has lost its place; any other
                                    // unhandled field is skipped using its wire type.
                                    if ((int)key.Field == 0)
                                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                    else
                                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    break;
                            }
                            continue;
                    }
                }
                // Runs after the loop so GUID is parsed from the final guid value, or becomes
                // Guid.Empty if none was read.
                instance.AfterDeserialize();
                return instance;
            }

            /// <summary>
            /// Same fields, defaults and merge rules as the stream reader, bounded by a varint
            /// length prefix read first.
            /// </summary>
            public static Comment DeserializeLengthDelimited(Stream stream, Comment instance) {
                instance.type = CommentType.Text;
                instance.differences = Field.None;
                if (instance.markups == null)
                    instance.markups = new List<Markup>();
                // The prefix is added to Position after it has been read, so the limit marks the
                // end of this Comment's own bytes.
                long limit = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                while (true) {
                    // Stopping exactly on the limit is the normal exit; passing it means a nested
                    // value overran the declared size.
                    if (stream.Position >= limit) {
                        if (stream.Position == limit)
                            break;
                        throw new InvalidOperationException("Read past max limit");
                    }
                    int keyByte = stream.ReadByte();
                    // Running out of data before the limit throws, unlike in the unbounded reader.
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte) {
                        case 8:
                            instance.type = (CommentType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            instance.reporter = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 26:
                            instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 32:
                            instance.created = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                            continue;
                        case 42:
                            instance.author = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 50:
                            instance.text = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 58:
                            instance.mime_type = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 66:
                            LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
                            continue;
                        case 72:
                            instance.size = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 82:
                            instance.filename = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 90:
                            instance.buffer_original = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                            continue;
                        case 98:
                            instance.buffer_small = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                            continue;
                        case 104:
                            instance.differences = (Field)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 114:
                            if (instance.prev_marker == null)
                                instance.prev_marker = Diff.DeserializeLengthDelimited(stream);
                            else
                                Diff.DeserializeLengthDelimited(stream, instance.prev_marker);
                            continue;
                        case 122:
                            if (instance.new_marker == null)
                                instance.new_marker = Diff.DeserializeLengthDelimited(stream);
                            else
                                Diff.DeserializeLengthDelimited(stream, instance.new_marker);
                            continue;
                        default:
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint num = key.Field;
                            switch (num) {
                                case 16:
                                    if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                                        instance.id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                    break;
                                case 17:
                                    if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        instance.markups.Add(Markup.DeserializeLengthDelimited(stream));
                                    break;
                                default:
                                    if ((int)key.Field == 0)
                                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                    else
                                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    break;
                            }
                            continue;
                    }
                }
                // Parses GUID once the bounded read has finished.
                instance.AfterDeserialize();
                return instance;
            }

            /// <summary>
            /// Same fields, defaults and merge rules as the other readers, with the byte count
            /// supplied by the caller and no prefix consumed.
            /// </summary>
            public static Comment DeserializeLength(Stream stream, int length, Comment instance) {
                instance.type = CommentType.Text;
                instance.differences = Field.None;
                if (instance.markups == null)
                    instance.markups = new List<Markup>();
                // For example, Position 200 with length 50 gives a limit of 250; a length of 0
                // ends the loop at once, leaving only the defaults and the GUID sync.
                long limit = stream.Position + (long)length;
                while (true) {
                    if (stream.Position >= limit) {
                        if (stream.Position == limit)
                            break;
                        throw new InvalidOperationException("Read past max limit");
                    }
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte) {
                        case 8:
                            instance.type = (CommentType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            instance.reporter = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 26:
                            instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 32:
                            instance.created = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                            continue;
                        case 42:
                            instance.author = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 50:
                            instance.text = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 58:
                            instance.mime_type = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 66:
                            LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
                            continue;
                        case 72:
                            instance.size = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 82:
                            instance.filename = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 90:
                            instance.buffer_original = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                            continue;
                        case 98:
                            instance.buffer_small = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                            continue;
                        case 104:
                            instance.differences = (Field)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 114:
                            if (instance.prev_marker == null)
                                instance.prev_marker = Diff.DeserializeLengthDelimited(stream);
                            else
                                Diff.DeserializeLengthDelimited(stream, instance.prev_marker);
                            continue;
                        case 122:
                            if (instance.new_marker == null)
                                instance.new_marker = Diff.DeserializeLengthDelimited(stream);
                            else
                                Diff.DeserializeLengthDelimited(stream, instance.new_marker);
                            continue;
                        default:
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint num = key.Field;
                            switch (num) {
                                case 16:
                                    if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
                                        instance.id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                    break;
                                case 17:
                                    if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        instance.markups.Add(Markup.DeserializeLengthDelimited(stream));
                                    break;
                                default:
                                    if ((int)key.Field == 0)
                                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                    else
                                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    break;
                            }
                            continue;
                    }
                }
                // Parses GUID once the bounded read has finished.
                instance.AfterDeserialize();
                return instance;
            }
        }
    }
}
