/*
 * Reads and writes two protocol buffer messages through SilentOrbit.ProtocolBuffers: a list of
 * file operations, and a misc file item with id, title, type, links, a numeric id, creation time,
 * duration and first frame. Each message has three readers: one reads to the end of the stream,
 * one reads after a varint length prefix, and one reads a length the caller gives; the last two
 * need a stream with a usable Position. The list writes each operation as a length-prefixed nested
 * message, and SMiscFileOperation.DeserializeLengthDelimited reads it back. SMiscFileItem also
 * merges another copy into itself through from, which reports changes as ChangedFlags, and decides
 * whether an item counts as a cloud item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace vim
{
    public class SMiscFileOperations
    {
        public bool changed;

        public SMiscFileOperations()
        {
        }

        /// <summary>
        /// Null until a reader or the caller sets it; Serialize writes nothing for null or for an
        /// empty list, and reading an empty message gives an empty list.
        /// </summary>
        public List<SMiscFileOperation> operations
        {
            get;
            set;
        }

        /// <summary>
        /// Reads fields until the stream ends, so the stream must hold only this message.
        /// </summary>
        public static SMiscFileOperations Deserialize(Stream stream)
        {
            SMiscFileOperations instance = new SMiscFileOperations();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count before the message body, the form Serialize uses for each
        /// nested operation.
        /// </summary>
        public static SMiscFileOperations DeserializeLengthDelimited(Stream stream)
        {
            SMiscFileOperations instance = new SMiscFileOperations();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SMiscFileOperations DeserializeLength(Stream stream, int length)
        {
            SMiscFileOperations instance = new SMiscFileOperations();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps the buffer in a MemoryStream and reads to its end as one message.
        /// </summary>
        public static SMiscFileOperations Deserialize(byte[] buffer)
        {
            SMiscFileOperations instance = new SMiscFileOperations();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reads into the given instance, so operations it already holds stay in front of the new
        /// ones.
        /// </summary>
        public static SMiscFileOperations Deserialize(byte[] buffer, SMiscFileOperations instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// An existing operations list is kept, so reading into a reused instance appends to it
        /// instead of replacing it.
        /// </summary>
        public static SMiscFileOperations Deserialize(Stream stream, SMiscFileOperations instance)
        {
            if (instance.operations == null)
                instance.operations = new List<SMiscFileOperation>();
            while (true)
            {
                // Here, end of stream is the normal end of an unbounded message.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                SilentOrbit.ProtocolBuffers.Key key;
                switch (keyByte)
                {
                    // Key byte 10 is (1 << 3) | 2: field 1 with wire type 2, a length-delimited
                    // nested operation.
                    case 10:
                        // The nested reader consumes its own length prefix and stops at its end,
                        // so the next byte read here is again a key.
                        instance.operations.Add(SMiscFileOperation.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        // Any other key, including one longer than a byte, is decoded in full and
                        // its value skipped, so unknown fields are tolerated; field 0 never occurs
                        // in valid input and aborts the read.
                        key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static SMiscFileOperations DeserializeLengthDelimited(Stream stream, SMiscFileOperations instance)
        {
            if (instance.operations == null)
                instance.operations = new List<SMiscFileOperation>();
            // The prefix counts the bytes after itself, so the end is measured from the Position
            // reached after reading it: a prefix of 5 that leaves Position at 11 sets limit to 16.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Stopping exactly at limit means success; being past it means a nested value
                // overran this message's length.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // Inside a length-bounded message, the stream must not end before the limit.
                if (keyByte == -1)
                    throw new EndOfStreamException();
                SilentOrbit.ProtocolBuffers.Key key;
                switch (keyByte)
                {
                    case 10:
                        instance.operations.Add(SMiscFileOperation.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static SMiscFileOperations DeserializeLength(Stream stream, int length, SMiscFileOperations instance)
        {
            if (instance.operations == null)
                instance.operations = new List<SMiscFileOperation>();
            // Same bounded loop as DeserializeLengthDelimited, but the caller gives the length,
            // counted from the current Position, and no prefix is read.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                SilentOrbit.ProtocolBuffers.Key key;
                switch (keyByte)
                {
                    case 10:
                        instance.operations.Add(SMiscFileOperation.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Each operation is written as key 10, then its byte length as a varint, then its bytes;
        /// the length must be known first, so each operation is serialized into a scratch stream
        /// before being copied.
        /// </summary>
        public static void Serialize(Stream stream, SMiscFileOperations instance)
        {
            if (instance.operations != null)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    foreach (var item in instance.operations)
                    {
                        stream.WriteByte(10);
                        // Clear the scratch stream so the previous operation's bytes are neither
                        // counted nor copied again.
                        ms.SetLength(0);
                        ms.Position = 0;
                        SMiscFileOperation.Serialize(ms, item);
                        uint size3 = (uint)ms.Length;
                        // size3 is the nested message's length; for example, 12 bytes gives a
                        // one-byte prefix holding 12 ahead of the data.
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size3);
                        // GetBuffer can be larger than the data written, so only size3 bytes are
                        // copied.
                        stream.Write(ms.GetBuffer(), 0, (int)size3);
                    }
                }
            }
        }

        /// <summary>
        /// Returns only the bytes written; an instance with null operations gives an empty array.
        /// </summary>
        public static byte[] SerializeToBytes(SMiscFileOperations instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    public class SMiscFileItem
    {
        /// <summary>
        /// Bits returned by from, one for each field it reports as changed; they combine, so Title
        /// with created is 2 | 64 = 66.
        /// </summary>
        [Flags]
        public enum ChangedFlags
        {
            None = 0,
            Id = 1,
            Title = 2,
            BelbevikId = 4,
            previewImageLink = 8,
            fullImageLink = 16,
            soundLink = 32,
            created = 64,
            viewpoint = 128,
            durationSec = 256,
            firstFrame = 512
        }

        /// <summary>
        /// The lowercase names and ViewPoint are aliases that share values with Track, Sheet and
        /// Viewpoint, so either spelling parses to the same number.
        /// </summary>
        public enum TypeEnum
        {
            Screenshot=0,
            Track=1,
            Unknown=2,
            Sheet=3,
            Viewpoint=4,
            track=Track,
            sheet=Sheet,
            ViewPoint=Viewpoint
        }

        /// <summary>
        /// Creates six request slots, each of which starts as null; no list is created here.
        /// </summary>
        public SMiscFileItem()
        {
            requests = new List<Action<amazon.lib.Result, string, ralveto.Project.MiscFileItem>>[6];
        }

        public List<Action<amazon.lib.Result, string, ralveto.Project.MiscFileItem>>[] requests;
        public bool changed;

        /// <summary>
        /// Lookup key: viewpoints use Id, and every other type uses Title.
        /// </summary>
        public string Key => type != TypeEnum.Viewpoint ? Title : Id;

        /// <summary>
        /// Merges sm into this item and returns flags for the fields it reports as changed; it also
        /// sets changed, which this method never clears. Example: if only Title differs, A against
        /// B, Title becomes B and the result is ChangedFlags.Title.
        /// </summary>
        public ChangedFlags from(SMiscFileItem sm)
        {
            ChangedFlags changes = ChangedFlags.None;

            // A sheet that is not older than sm keeps its own data, takes only sm's fullImageLink
            // and reports no change; this test uses this item's type before it is copied from sm.
            if (this.type == TypeEnum.Sheet && this.created >= sm.created)
            {
                if (this.fullImageLink != sm.fullImageLink)
                    this.fullImageLink = sm.fullImageLink;
                
                return changes;
            }

            // An Id is adopted only when this item has none, so a set Id is never overwritten, and
            // a null Id from sm never clears it.
            if (sm.Id != null && string.IsNullOrEmpty(Id))
            {
                Id = sm.Id;
                changed = true;
                changes |= ChangedFlags.Id;
            }
            // Title follows any non-null Title from sm; a null Title in sm leaves the current one.
            if (sm.Title != null && Title != sm.Title)
            {
                Title = sm.Title;
                changed = true;
                changes |= ChangedFlags.Title;
            }

            // The type is copied without a flag, so later checks, such as the one on created, see
            // sm's type.
            this.type = sm.type;

            if (this.belbevik_id != sm.belbevik_id)
            {
                this.belbevik_id = sm.belbevik_id;
                changed = true;
                changes |= ChangedFlags.BelbevikId;
            }
            // Links are strings compared by value; a null link in sm clears the link here and is
            // flagged.
            if (this.previewImageLink != sm.previewImageLink)
            {
                this.previewImageLink = sm.previewImageLink;
                changed = true;
                changes |= ChangedFlags.previewImageLink;
            }
            if (this.fullImageLink != sm.fullImageLink)
            {
                this.fullImageLink = sm.fullImageLink;
                changed = true;
                changes |= ChangedFlags.fullImageLink;
            }
            if (this.soundLink != sm.soundLink)
            {
                this.soundLink = sm.soundLink;
                changed = true;
                changes |= ChangedFlags.soundLink;
            }
            // The new time is always stored, but for viewpoints it is not reported as a change.
            if (this.created != sm.created)
            {
                this.created = sm.created;
                if (this.type != TypeEnum.Viewpoint)
                {
                    changed = true;
                    changes |= ChangedFlags.created;
                }
            }

            // ViewpointsEqual decides equality. A viewpoint arriving where none existed is stored
            // without a flag; replacing an existing one is reported.
            if (!ralveto.Project.MiscFileItem.ViewpointsEqual(this.viewpoint, sm.viewpoint))
            {
                if (viewpoint != null)
                {
                    changed = true;
                    changes |= ChangedFlags.viewpoint;
                }
                this.viewpoint = sm.viewpoint;
            }

            // Duration and first frame are copied and flagged on any difference, including a zero
            // or null value from sm.
            if (this.durationSec != sm.durationSec)
            {
                this.durationSec = sm.durationSec;
                changed = true;
                changes |= ChangedFlags.durationSec;
            }

            if (this.firstFrame != sm.firstFrame)
            {
                this.firstFrame = sm.firstFrame;
                changed = true;
                changes |= ChangedFlags.firstFrame;
            }

            // None means nothing reportable changed; the type, a viewpoint's created time or a
            // first viewpoint may still have been updated silently.
            return changes;
        }

        /// <summary>
        /// Screenshots and viewpoints are cloud items once they have a belbevik_id; tracks and
        /// sheets are checked against the project instead.
        /// </summary>
        public bool IsCloudItem(ralveto.Project project)
        {
            if (this.type == TypeEnum.Screenshot || this.type == TypeEnum.Viewpoint)
            {
                // A belbevik_id of -1, the deserializer's default, marks an item not yet in the
                // cloud; 0 already counts as cloud.
                return this.belbevik_id >= 0;
            }


            if (this.type == TypeEnum.Track
                || this.type == TypeEnum.Sheet)
            {
                // A track or sheet is a cloud item if its preview link counts as a cloud link for
                // the project and file type, or else if the project lists this Id among its misc
                // files.
                ralveto.Project.FileType fileType = ralveto.Project.getFileType(this.type);

                if (ralveto.Project.MiscFileItem.IsCloudPreviewLink(previewImageLink, project, fileType))
                {
                    return true;
                }

                return project.ContainsInMiscFiles(fileType, Id);
            }

            // Items of Unknown type, or of any unnamed type number, are never cloud items.
            return false;
        }

        /// <summary>
        /// Only absolute URIs pass: a relative path like img/a.png, or an empty string, gives
        /// false.
        /// </summary>
        public static bool IsValidPreviewUrl(string previewImageLink)
        {
            if (string.IsNullOrEmpty(previewImageLink))
            {
                return false;
            }

            Uri uriResult;
            return Uri.TryCreate(previewImageLink, UriKind.Absolute, out uriResult);
        }

        /// <summary>
        /// Joins the subtype's text and Id with no separator; a null Id leaves only the subtype's
        /// text.
        /// </summary>
        public string getName(MiscFilesAPI.ItemSubtype subtype)
        {
            return subtype.ToString() + this.Id;
        }

        public string Id { get; set; }
        public string Title { get; set; }

        public TypeEnum type { get; set; }
        public string previewImageLink { get; set; }
        public string fullImageLink { get; set; }
        /// <summary>
        /// Holds -1 after reading a message without field 6; IsCloudItem treats 0 and above as
        /// cloud for screenshots and viewpoints.
        /// </summary>
        public int belbevik_id { get; set; }
        /// <summary>
        /// In from, this decides whether an existing sheet accepts sm's data.
        /// </summary>
        public DateTime created { get; set; }
        public int durationSec { get; set; }
        public string firstFrame { get; set; }
        public string soundLink { get; set; }
        public bool hasSound = false; // Never serialized, only used on client

        /// <summary>
        /// Not among the wire fields read or written below; it changes only through from or by
        /// direct assignment.
        /// </summary>
        public SViewPoint viewpoint;

        public override string ToString()
        {
            return string.Format("{0} [{1}]", type, Title);
        }

        /// <summary>
        /// Reads until the stream ends; a nested item needs DeserializeLengthDelimited instead.
        /// </summary>
        public static SMiscFileItem Deserialize(Stream stream)
        {
            SMiscFileItem instance = new SMiscFileItem();
            Deserialize(stream, instance);
            return instance;
        }

        public static SMiscFileItem DeserializeLengthDelimited(Stream stream)
        {
            SMiscFileItem instance = new SMiscFileItem();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SMiscFileItem DeserializeLength(Stream stream, int length)
        {
            SMiscFileItem instance = new SMiscFileItem();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Reads the whole buffer as one item.
        /// </summary>
        public static SMiscFileItem Deserialize(byte[] buffer)
        {
            SMiscFileItem instance = new SMiscFileItem();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SMiscFileItem Deserialize(byte[] buffer, SMiscFileItem instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Type and belbevik_id are reset first because absent fields keep these defaults:
        /// Screenshot and -1.
        /// </summary>
        public static SMiscFileItem Deserialize(Stream stream, SMiscFileItem instance)
        {
            instance.type = TypeEnum.Screenshot;
            instance.belbevik_id = -1;
            // Fields other than type and belbevik_id keep whatever the instance held, so only a
            // fresh instance reflects exactly what the message contains.
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                SilentOrbit.ProtocolBuffers.Key key;
                switch (keyByte)
                {
                    // Each key byte is (field << 3) | wire type: 10 is field 1 as a
                    // length-delimited string, and 24 is field 3 as a varint.
                    case 10:
                        instance.Id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.Title = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        // The cast accepts any number, so an unknown type code gives an unnamed
                        // TypeEnum value rather than an error.
                        instance.type = (TypeEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 34:
                        instance.previewImageLink = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 42:
                        instance.fullImageLink = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 48:
                        // Serialize writes -1 as the ulong 18446744073709551615 in ten varint
                        // bytes; the int cast keeps the low 32 bits, which gives -1 again.
                        instance.belbevik_id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 56:
                        // The varint holds DateTime ticks; no Kind is stored, so the result has
                        // Kind Unspecified.
                        instance.created = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 64:
                        instance.durationSec = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 74:
                        instance.firstFrame = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 82:
                        instance.soundLink = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    // Unknown fields are skipped according to their wire type.
                    default:
                        key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static SMiscFileItem DeserializeLengthDelimited(Stream stream, SMiscFileItem instance)
        {
            // Same resets as Deserialize; the loop below is bounded by the varint length prefix
            // read next.
            instance.type = TypeEnum.Screenshot;
            instance.belbevik_id = -1;
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                SilentOrbit.ProtocolBuffers.Key key;
                switch (keyByte)
                {
                    case 10:
                        instance.Id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.Title = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.type = (TypeEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 34:
                        instance.previewImageLink = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 42:
                        instance.fullImageLink = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 48:
                        instance.belbevik_id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 56:
                        instance.created = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 64:
                        instance.durationSec = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 74:
                        instance.firstFrame = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 82:
                        instance.soundLink = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        public static SMiscFileItem DeserializeLength(Stream stream, int length, SMiscFileItem instance)
        {
            // Same field table and resets as the other readers, bounded by the caller's length
            // counted from the current Position.
            instance.type = TypeEnum.Screenshot;
            instance.belbevik_id = -1;
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                SilentOrbit.ProtocolBuffers.Key key;
                switch (keyByte)
                {
                    case 10:
                        instance.Id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.Title = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.type = (TypeEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 34:
                        instance.previewImageLink = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 42:
                        instance.fullImageLink = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 48:
                        instance.belbevik_id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 56:
                        instance.created = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 64:
                        instance.durationSec = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 74:
                        instance.firstFrame = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 82:
                        instance.soundLink = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Strings are written only when non-null; type, belbevik_id, created and durationSec are
        /// always written.
        /// </summary>
        public static void Serialize(Stream stream, SMiscFileItem instance)
        {
            // A null string is omitted and reads back as null; strings are written as UTF-8 bytes
            // after a varint byte count.
            if (instance.Id != null)
            {
                stream.WriteByte(10);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Id));
            }
            if (instance.Title != null)
            {
                stream.WriteByte(18);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Title));
            }
            // Fields are written in field-number order, matching the readers' table, though the
            // readers accept them in any order.
            stream.WriteByte(24);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
            if (instance.previewImageLink != null)
            {
                stream.WriteByte(34);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.previewImageLink));
            }
            if (instance.fullImageLink != null)
            {
                stream.WriteByte(42);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.fullImageLink));
            }
            // Negative values, such as the -1 default, are cast to ulong and take ten varint
            // bytes.
            stream.WriteByte(48);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.belbevik_id);
            stream.WriteByte(56);
            // Only Ticks are written, so DateTime.Kind does not survive a round trip.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.created.Ticks);
            stream.WriteByte(64);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.durationSec);
            if (instance.firstFrame != null)
            {
                stream.WriteByte(74);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.firstFrame));
            }
            if (instance.soundLink != null)
            {
                stream.WriteByte(82);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.soundLink));
            }
        }

        /// <summary>
        /// Returns exactly the bytes written, which Deserialize(byte[]) reads back as one item.
        /// </summary>
        public static byte[] SerializeToBytes(SMiscFileItem instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
