/*
 * Encodes and decodes, by hand in the protocol buffer wire format, the small messages that the
 * local router and the rpc layer pass between apps. MsgIO holds the shared read loop. Each type's
 * Deserialize hands that loop a callback that matches a one-byte key, reads the field's value from
 * the stream and returns true; ProtocolParser decodes and skips any key the callback does not
 * match. FromBytes reads top-level buffers to their end (limit -1). An embedded message is read up
 * to an absolute end position that Limit derives from its length prefix, and it is written through
 * WriteMessage, which buffers it first to learn that length. MsgArg, MsgConnect, MsgViewer and
 * MsgOnline nest the smaller types this way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
    /// <summary>
    /// Reading and writing of the local messages below, as protocol buffer fields like
    /// vim.SMarkerApi. All their fields are numbered 1 to 15, so each key is a single byte.
    /// </summary>
    static class MsgIO
    {
        //reads the fields to the end of the stream (limit < 0) or to 'limit'; 'field' takes the known key bytes, the rest are skipped
        public static T Read<T>(Stream stream, T instance, long limit, Func<int, bool> field)
        {
            // Each pass reads one field: a key byte, then either the callback consumes the value
            // or the key is decoded and its value skipped. Fields may therefore come in any order,
            // and a scalar field that appears twice keeps its last value.
            while (true)
            {
                // An embedded message must end exactly at its limit. Landing beyond it means a
                // value ran past the length its prefix gave, for example a 3-byte message whose
                // string claims 5 bytes, and that stops the read instead of continuing out of
                // step.
                if (limit >= 0 && stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                // ReadByte returns -1 at the end of the stream instead of throwing, so the end is
                // tested here before any key is parsed.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    // Only a top-level read may stop at the end of the stream. An embedded one
                    // that runs out before its limit was cut short.
                    if (limit < 0)
                        break;
                    throw new EndOfStreamException();
                }
                // The callback sees the raw key byte, which is (field << 3) | wire type. For
                // example, 8 is field 1 varint, 10 is field 1 length-delimited, 13 is field 1
                // fixed32, 18 is field 2 length-delimited and 40 is field 5 varint.
                if (field(keyByte))
                    continue;
                // An unknown key is decoded in full, which can read further bytes for field
                // numbers above 15. Its wire type then tells SkipKey how many bytes to pass over,
                // so a newer sender's extra fields are ignored.
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                // A zero byte, such as zero padding or a read that lost its place, decodes to
                // field 0, which no message here uses.
                if (key.Field == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        //a message whose only field is a varint code (field 1)
        public static T ReadCode<T>(Stream stream, T instance, Action<T, int> set)
        {
            // Runs the same loop as the types below but takes the setter as a parameter, for
            // messages that hold nothing but a code in field 1. Any other key is skipped.
            return Read(stream, instance, -1, keyByte =>
            {
                if (keyByte != 8)
                    return false;
                set(instance, (int)ProtocolParser.ReadUInt64(stream));
                return true;
            });
        }

        //end of a length-delimited message that starts here
        public static long Limit(Stream stream)
        {
            // The length prefix counts the bytes after itself, so it is turned into an absolute
            // stream position. A prefix of 3 read at position 5 leaves the stream at 6, which
            // gives a limit of 9.
            long limit = ProtocolParser.ReadUInt32(stream);
            return limit + stream.Position;
        }

        public static void WriteString(Stream stream, int keyByte, string value)
        {
            // A null string writes nothing, so the field is absent and reads back as null. An
            // empty string writes the key and a zero length instead, so null and empty stay
            // distinct on the wire.
            if (value == null)
                return;
            stream.WriteByte((byte)keyByte);
            ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// The key and value are written even when the value is zero, so every caller of this
        /// helper always emits its field.
        /// </summary>
        public static void WriteVarint(Stream stream, int keyByte, ulong value)
        {
            stream.WriteByte((byte)keyByte);
            ProtocolParser.WriteUInt64(stream, value);
        }

        public static void WriteBool(Stream stream, int keyByte, bool value)
        {
            stream.WriteByte((byte)keyByte);
            ProtocolParser.WriteBool(stream, value);
        }

        //an embedded message, buffered first because its length goes before it
        public static void WriteMessage(Stream stream, int keyByte, Action<Stream> serialize)
        {
            // The key must come first and the length must precede the body, so the body is
            // serialized into a separate buffer to measure it.
            stream.WriteByte((byte)keyByte);
            using (var ms = new MemoryStream())
            {
                serialize(ms);
                // GetBuffer exposes the whole backing array, which can be longer than what was
                // written, so exactly size bytes are copied. For example, MsgArgInt with val 5
                // yields inner bytes 08 05, and MsgArg's field 1 then comes out as 0A 02 08 05.
                uint size = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, size);
                stream.Write(ms.GetBuffer(), 0, (int)size);
            }
        }

        public static byte[] ToBytes(Action<Stream> serialize)
        {
            using (var ms = new MemoryStream())
            {
                serialize(ms);
                // ToArray copies only the written bytes, so the returned buffer has the exact
                // message length.
                return ms.ToArray();
            }
        }

        public static T FromBytes<T>(byte[] buffer, Func<Stream, T> deserialize)
        {
            // Every caller passes limit -1, so the whole buffer is read as one message up to its
            // end.
            using (var ms = new MemoryStream(buffer))
                return deserialize(ms);
        }
    }

    /// <summary>
    /// What an app tells the router about itself when it connects (sent inside MsgConnect).
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// Written as field 1 varint, and MsgConnect reads it back through an int cast, so a number
        /// outside AppType still loads as that number.
        /// </summary>
        public AppType type { get; set; }
        public int major_version { get; set; }
        public int minor_version { get; set; }
        public string custom_id { get; set; }
    }

    public class MsgArgInt
    {
        public Int32 val { get; set; }

        /// <summary>
        /// For a buffer that holds only this message, such as the rpc answer data that the CAD
        /// launch callback reads.
        /// </summary>
        public static MsgArgInt Deserialize(byte[] buffer) { return MsgIO.FromBytes(buffer, s => Deserialize(s, new MsgArgInt(), -1)); }
        /// <summary>
        /// For the copy embedded in MsgArg's field 1, where a length prefix comes first and fixes
        /// where the inner fields end.
        /// </summary>
        public static MsgArgInt DeserializeLengthDelimited(Stream stream) { return Deserialize(stream, new MsgArgInt(), MsgIO.Limit(stream)); }

        public static MsgArgInt Deserialize(Stream stream, MsgArgInt instance, long limit)
        {
            return MsgIO.Read(stream, instance, limit, keyByte =>
            {
                if (keyByte != 8)
                    return false;
                // The 64-bit varint is cast down to 32 bits, which undoes the sign extension
                // applied when it was written.
                instance.val = (int)ProtocolParser.ReadUInt64(stream);
                return true;
            });
        }

        public static void Serialize(Stream stream, MsgArgInt instance)
        {
            // The int widens to 64 bits keeping its sign, so any negative value takes the full ten
            // varint bytes. For example, -1 goes out as ten bytes of all ones and the reader's int
            // cast turns it back into -1.
            MsgIO.WriteVarint(stream, 8, (UInt64)instance.val);
        }

        public static byte[] SerializeToBytes(MsgArgInt instance) { return MsgIO.ToBytes(s => Serialize(s, instance)); }
    }

    public class MsgArgBool
    {
        public bool val { get; set; }

        public static MsgArgBool Deserialize(byte[] buffer) { return MsgIO.FromBytes(buffer, s => Deserialize(s, new MsgArgBool(), -1)); }
        public static MsgArgBool DeserializeLengthDelimited(Stream stream) { return Deserialize(stream, new MsgArgBool(), MsgIO.Limit(stream)); }

        public static MsgArgBool Deserialize(Stream stream, MsgArgBool instance, long limit)
        {
            return MsgIO.Read(stream, instance, limit, keyByte =>
            {
                if (keyByte != 8)
                    return false;
                instance.val = ProtocolParser.ReadBool(stream);
                return true;
            });
        }

        public static void Serialize(Stream stream, MsgArgBool instance)
        {
            // False is written too, so an instance that exists always carries field 1. MsgArg
            // leaves asBool out only when the reference itself is null.
            MsgIO.WriteBool(stream, 8, instance.val);
        }

        public static byte[] SerializeToBytes(MsgArgBool instance) { return MsgIO.ToBytes(s => Serialize(s, instance)); }
    }

    public class MsgArgUInt64
    {
        public UInt64 val { get; set; }

        public static MsgArgUInt64 Deserialize(byte[] buffer) { return MsgIO.FromBytes(buffer, s => Deserialize(s, new MsgArgUInt64(), -1)); }
        public static MsgArgUInt64 DeserializeLengthDelimited(Stream stream) { return Deserialize(stream, new MsgArgUInt64(), MsgIO.Limit(stream)); }

        public static MsgArgUInt64 Deserialize(Stream stream, MsgArgUInt64 instance, long limit)
        {
            return MsgIO.Read(stream, instance, limit, keyByte =>
            {
                if (keyByte != 8)
                    return false;
                // Kept as the full unsigned 64 bits with no cast, so values above Int64.MaxValue
                // come through unchanged.
                instance.val = ProtocolParser.ReadUInt64(stream);
                return true;
            });
        }

        public static void Serialize(Stream stream, MsgArgUInt64 instance)
        {
            MsgIO.WriteVarint(stream, 8, instance.val);
        }

        public static byte[] SerializeToBytes(MsgArgUInt64 instance) { return MsgIO.ToBytes(s => Serialize(s, instance)); }
    }

    public class MsgStrings
    {
        public List<String> list { get; set; }

        public static MsgStrings Deserialize(byte[] buffer) { return MsgIO.FromBytes(buffer, s => Deserialize(s, new MsgStrings(), -1)); }
        public static MsgStrings DeserializeLengthDelimited(Stream stream) { return Deserialize(stream, new MsgStrings(), MsgIO.Limit(stream)); }

        public static MsgStrings Deserialize(Stream stream, MsgStrings instance, long limit)
        {
            // The list is created before reading, so a message with no items reads back as an
            // empty list rather than null.
            if (instance.list == null)
                instance.list = new List<string>();
            return MsgIO.Read(stream, instance, limit, keyByte =>
            {
                // Field 1 length-delimited, repeated: each occurrence appends one string, in wire
                // order.
                if (keyByte != 10)
                    return false;
                instance.list.Add(ProtocolParser.ReadString(stream));
                return true;
            });
        }

        public static void Serialize(Stream stream, MsgStrings instance)
        {
            // A null list writes nothing. A null item is sent as an empty string, because skipping
            // it would shift later items, and readers such as rpcActionLockHost take arguments by
            // position.
            if (instance.list != null)
                foreach (var item in instance.list)
                    MsgIO.WriteString(stream, 10, item ?? string.Empty);
        }

        public static byte[] SerializeToBytes(MsgStrings instance) { return MsgIO.ToBytes(s => Serialize(s, instance)); }
    }

    /// <summary>
    /// The argument of most rpc calls: each member that is set is one argument.
    /// </summary>
    public class MsgArg
    {
        public MsgArgInt asInt { get; set; }
        public MsgArgBool asBool { get; set; }
        public String asString { get; set; }
        public MsgStrings asStrings { get; set; }
        public MsgArgUInt64 asUInt64 { get; set; }
        public byte[] asBinary { get; set; }

        public static MsgArg Deserialize(byte[] buffer) { return MsgIO.FromBytes(buffer, s => Deserialize(s, new MsgArg(), -1)); }
        public static MsgArg DeserializeLengthDelimited(Stream stream) { return Deserialize(stream, new MsgArg(), MsgIO.Limit(stream)); }

        public static MsgArg Deserialize(Stream stream, MsgArg instance, long limit)
        {
            // Six optional members with field numbers 1 to 6. Absent ones stay null, and a field
            // sent twice replaces the earlier value.
            return MsgIO.Read(stream, instance, limit, keyByte =>
            {
                switch (keyByte)
                {
                    case 10:
                        // The int and bool sit in embedded messages rather than as bare varints,
                        // so their presence shows as a non-null reference. An asInt of 0 still
                        // arrives as a MsgArgInt object.
                        instance.asInt = MsgArgInt.DeserializeLengthDelimited(stream);
                        return true;
                    case 18:
                        instance.asBool = MsgArgBool.DeserializeLengthDelimited(stream);
                        return true;
                    case 26:
                        // A bare length-delimited string with no wrapper, so a null asString
                        // simply leaves field 3 out.
                        instance.asString = ProtocolParser.ReadString(stream);
                        return true;
                    case 34:
                        instance.asStrings = MsgStrings.DeserializeLengthDelimited(stream);
                        return true;
                    case 42:
                        instance.asUInt64 = MsgArgUInt64.DeserializeLengthDelimited(stream);
                        return true;
                    case 50:
                        // Raw bytes with no wrapper, used to carry a message that was already
                        // serialized, as ExportSend does with its result info.
                        instance.asBinary = ProtocolParser.ReadBytes(stream);
                        return true;
                }
                return false;
            });
        }

        public static void Serialize(Stream stream, MsgArg instance)
        {
            // Each member is written only when it is set, with the key its reader matches, in
            // field-number order.
            if (instance.asInt != null)
                MsgIO.WriteMessage(stream, 10, s => MsgArgInt.Serialize(s, instance.asInt));
            if (instance.asBool != null)
                MsgIO.WriteMessage(stream, 18, s => MsgArgBool.Serialize(s, instance.asBool));
            MsgIO.WriteString(stream, 26, instance.asString);
            if (instance.asStrings != null)
                MsgIO.WriteMessage(stream, 34, s => MsgStrings.Serialize(s, instance.asStrings));
            if (instance.asUInt64 != null)
                MsgIO.WriteMessage(stream, 42, s => MsgArgUInt64.Serialize(s, instance.asUInt64));
            if (instance.asBinary != null)
            {
                // Key 50 is field 6 length-delimited, and WriteBytes puts the length prefix before
                // the bytes.
                stream.WriteByte(50);
                ProtocolParser.WriteBytes(stream, instance.asBinary);
            }
        }

        public static byte[] SerializeToBytes(MsgArg instance) { return MsgIO.ToBytes(s => Serialize(s, instance)); }
    }

    /// <summary>
    /// One step of an rpc exchange (see RPC): marker pairs a request or task with its answer.
    /// </summary>
    public class MsgRPC
    {
        public enum Code
        {
            /// <summary>
            /// action is 0, the enum's default, so a MsgRPC whose code was never set reads as an
            /// action.
            /// </summary>
            action = 0,
            request = 1,
            answer = 2,
            task_request = 3,
            task_cancel = 4,
            task_answer = 5,
            task_progress = 6,
        }

        public Code code { get; set; }
        public Int32 marker { get; set; }
        public String method { get; set; }
        public byte[] data { get; set; }
        public Int32 result { get; set; }

        /// <summary>
        /// There is no length-delimited reader: a MsgRPC fills the whole buffer of a router
        /// message, as AppCommon.OnInputMsg passes msg.buf straight in.
        /// </summary>
        public static MsgRPC Deserialize(byte[] buffer) { return MsgIO.FromBytes(buffer, s => Deserialize(s, new MsgRPC(), -1)); }

        public static MsgRPC Deserialize(Stream stream, MsgRPC instance, long limit)
        {
            return MsgIO.Read(stream, instance, limit, keyByte =>
            {
                switch (keyByte)
                {
                    // Field 1 varint, cast straight to Code, so a number outside the enum is kept
                    // as that number.
                    case 8:
                        instance.code = (Code)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 16:
                        instance.marker = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 26:
                        instance.method = ProtocolParser.ReadString(stream);
                        return true;
                    case 34:
                        instance.data = ProtocolParser.ReadBytes(stream);
                        return true;
                    case 40:
                        instance.result = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                }
                return false;
            });
        }

        public static void Serialize(Stream stream, MsgRPC instance)
        {
            // code, marker and result are written even when zero. An action with marker 0 and
            // result 0 still spends six bytes on them: a key byte and a one-byte varint each.
            MsgIO.WriteVarint(stream, 8, (UInt64)instance.code);
            MsgIO.WriteVarint(stream, 16, (UInt64)instance.marker);
            MsgIO.WriteString(stream, 26, instance.method);
            // A null data leaves field 4 out and reads back as null.
            if (instance.data != null)
            {
                stream.WriteByte(34);
                ProtocolParser.WriteBytes(stream, instance.data);
            }
            // A negative result widens with its sign and takes ten bytes, then returns unchanged
            // through the reader's int cast.
            MsgIO.WriteVarint(stream, 40, (UInt64)instance.result);
        }

        public static byte[] SerializeToBytes(MsgRPC instance) { return MsgIO.ToBytes(s => Serialize(s, instance)); }
    }

    /// <summary>
    /// Progress of an rpc task, sent from the app that runs it to the one that asked.
    /// </summary>
    public class MsgProgress
    {
        public float progress { get; set; }
        public String info { get; set; }
        public Int32 operation { get; set; }
        public Int64 complete { get; set; }
        public Int64 total { get; set; }

        public static MsgProgress Deserialize(byte[] buffer) { return MsgIO.FromBytes(buffer, s => Deserialize(s, new MsgProgress(), -1)); }

        public static MsgProgress Deserialize(Stream stream, MsgProgress instance, long limit)
        {
            return MsgIO.Read(stream, instance, limit, keyByte =>
            {
                switch (keyByte)
                {
                    case 13: // field 1 as fixed32
                        // A fixed32 value has no length prefix: the float's four bytes follow the
                        // key directly, and ReadSingle takes them as little-endian.
                        instance.progress = new BinaryReader(stream).ReadSingle();
                        return true;
                    case 18:
                        instance.info = ProtocolParser.ReadString(stream);
                        return true;
                    case 24:
                        instance.operation = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 32:
                        instance.complete = (long)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 40:
                        instance.total = (long)ProtocolParser.ReadUInt64(stream);
                        return true;
                }
                return false;
            });
        }

        public static void Serialize(Stream stream, MsgProgress instance)
        {
            // Written by hand because MsgIO has no fixed32 helper. progress always goes out, even
            // at 0.
            stream.WriteByte(13);
            stream.Write(BitConverter.GetBytes(instance.progress), 0, 4);
            MsgIO.WriteString(stream, 18, instance.info);
            MsgIO.WriteVarint(stream, 24, (UInt64)instance.operation);
            MsgIO.WriteVarint(stream, 32, (UInt64)instance.complete);
            MsgIO.WriteVarint(stream, 40, (UInt64)instance.total);
        }

        public static byte[] SerializeToBytes(MsgProgress instance) { return MsgIO.ToBytes(s => Serialize(s, instance)); }
    }

    /// <summary>
    /// Sent by an app to the router to connect, and by the router to tell the apps who connected
    /// (connect) or left (!connect); master marks the copy meant for the app itself.
    /// </summary>
    public class MsgConnect
    {
        /// <summary>
        /// Ties this message to the router's connect type, the type a Router.Msg carrying a
        /// MsgConnect uses.
        /// </summary>
        public const byte type = Router.Msg.TYPE_CONNECT;

        public AppConfig config { get; set; }
        public Int32 router_id { get; set; }
        public bool connect { get; set; }
        public bool master { get; set; }
        public String environment { get; set; }

        public static MsgConnect Deserialize(byte[] buffer) { return MsgIO.FromBytes(buffer, s => Deserialize(s, new MsgConnect(), -1)); }

        public static MsgConnect Deserialize(Stream stream, MsgConnect instance, long limit)
        {
            return MsgIO.Read(stream, instance, limit, keyByte =>
            {
                switch (keyByte)
                {
                    case 10:
                        // The config is an embedded message read in place with its own limit, so
                        // an unknown config field is skipped within it without disturbing the
                        // outer fields.
                        instance.config = DeserializeConfig(stream, new AppConfig(), MsgIO.Limit(stream));
                        return true;
                    case 16:
                        instance.router_id = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 24:
                        instance.connect = ProtocolParser.ReadBool(stream);
                        return true;
                    case 32:
                        instance.master = ProtocolParser.ReadBool(stream);
                        return true;
                    case 42:
                        instance.environment = ProtocolParser.ReadString(stream);
                        return true;
                }
                return false;
            });
        }

        /// <summary>
        /// AppConfig has no reader or writer of its own; it is only read and written as field 1 of
        /// MsgConnect.
        /// </summary>
        static AppConfig DeserializeConfig(Stream stream, AppConfig instance, long limit)
        {
            return MsgIO.Read(stream, instance, limit, keyByte =>
            {
                switch (keyByte)
                {
                    case 8:
                        instance.type = (AppType)(int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 16:
                        instance.major_version = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 24:
                        instance.minor_version = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 34:
                        instance.custom_id = ProtocolParser.ReadString(stream);
                        return true;
                }
                return false;
            });
        }

        static void SerializeConfig(Stream stream, AppConfig instance)
        {
            // The enum goes out through int, so the reader's int cast restores it, negative values
            // included.
            MsgIO.WriteVarint(stream, 8, (UInt64)(int)instance.type);
            MsgIO.WriteVarint(stream, 16, (UInt64)instance.major_version);
            MsgIO.WriteVarint(stream, 24, (UInt64)instance.minor_version);
            MsgIO.WriteString(stream, 34, instance.custom_id);
        }

        public static void Serialize(Stream stream, MsgConnect instance)
        {
            // A null config leaves field 1 out, and the reader then leaves config null.
            if (instance.config != null)
                MsgIO.WriteMessage(stream, 10, s => SerializeConfig(s, instance.config));
            // router_id, connect and master go out even when zero or false, so a !connect notice
            // still carries both flags explicitly.
            MsgIO.WriteVarint(stream, 16, (UInt64)instance.router_id);
            MsgIO.WriteBool(stream, 24, instance.connect);
            MsgIO.WriteBool(stream, 32, instance.master);
            MsgIO.WriteString(stream, 42, instance.environment);
        }

        public static byte[] SerializeToBytes(MsgConnect instance) { return MsgIO.ToBytes(s => Serialize(s, instance)); }
    }

    public class ProjectRef
    {
        public String bucketName { get; set; }
        public String filePath { get; set; }

        /// <summary>
        /// ProjectRef is only read as field 3 of MsgViewer, so it has only the length-delimited
        /// reader.
        /// </summary>
        public static ProjectRef DeserializeLengthDelimited(Stream stream) { return Deserialize(stream, new ProjectRef(), MsgIO.Limit(stream)); }

        public static ProjectRef Deserialize(Stream stream, ProjectRef instance, long limit)
        {
            return MsgIO.Read(stream, instance, limit, keyByte =>
            {
                switch (keyByte)
                {
                    case 10:
                        instance.bucketName = ProtocolParser.ReadString(stream);
                        return true;
                    case 18:
                        instance.filePath = ProtocolParser.ReadString(stream);
                        return true;
                }
                return false;
            });
        }

        public static void Serialize(Stream stream, ProjectRef instance)
        {
            // Either string may be null and is then left out, reading back as null.
            MsgIO.WriteString(stream, 10, instance.bucketName);
            MsgIO.WriteString(stream, 18, instance.filePath);
        }
    }

    /// <summary>
    /// What the viewer tells the service about itself: its window, and the project it opened or
    /// closed.
    /// </summary>
    public class MsgViewer
    {
        public enum Code
        {
            HWND = 0,
            ProjectOpened = 1,
            ProjectClosed = 2,
        }

        public Code code { get; set; }
        /// <summary>
        /// The window handle is a 64-bit varint and is written even when 0, as are the code and the
        /// other varint fields here.
        /// </summary>
        public UInt64 hwnd { get; set; }
        public ProjectRef projectRef { get; set; }
        public String projectTitle { get; set; }

        public static MsgViewer Deserialize(byte[] buffer) { return MsgIO.FromBytes(buffer, s => Deserialize(s, new MsgViewer(), -1)); }

        public static MsgViewer Deserialize(Stream stream, MsgViewer instance, long limit)
        {
            return MsgIO.Read(stream, instance, limit, keyByte =>
            {
                switch (keyByte)
                {
                    case 8:
                        instance.code = (Code)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 16:
                        instance.hwnd = ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 26:
                        instance.projectRef = ProjectRef.DeserializeLengthDelimited(stream);
                        return true;
                    case 34:
                        instance.projectTitle = ProtocolParser.ReadString(stream);
                        return true;
                }
                return false;
            });
        }

        public static void Serialize(Stream stream, MsgViewer instance)
        {
            MsgIO.WriteVarint(stream, 8, (UInt64)instance.code);
            MsgIO.WriteVarint(stream, 16, instance.hwnd);
            // projectRef is optional: a null one is omitted and reads back as null.
            if (instance.projectRef != null)
                MsgIO.WriteMessage(stream, 26, s => ProjectRef.Serialize(s, instance.projectRef));
            MsgIO.WriteString(stream, 34, instance.projectTitle);
        }

        public static byte[] SerializeToBytes(MsgViewer instance) { return MsgIO.ToBytes(s => Serialize(s, instance)); }
    }

    public class MsgProxySetting
    {
        public bool IsOn { get; set; }
        public String host { get; set; }
        public Int32 port { get; set; }
        public bool BypassOnLocal { get; set; }
        public String UserName { get; set; }
        public String Password { get; set; }

        public static MsgProxySetting DeserializeLengthDelimited(Stream stream) { return Deserialize(stream, new MsgProxySetting(), MsgIO.Limit(stream)); }

        /// <summary>
        /// Read only as field 2 of MsgOnline, hence the length-delimited entry point.
        /// </summary>
        public static MsgProxySetting Deserialize(Stream stream, MsgProxySetting instance, long limit)
        {
            return MsgIO.Read(stream, instance, limit, keyByte =>
            {
                switch (keyByte)
                {
                    case 8:
                        instance.IsOn = ProtocolParser.ReadBool(stream);
                        return true;
                    case 18:
                        instance.host = ProtocolParser.ReadString(stream);
                        return true;
                    case 24:
                        instance.port = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 32:
                        instance.BypassOnLocal = ProtocolParser.ReadBool(stream);
                        return true;
                    case 42:
                        instance.UserName = ProtocolParser.ReadString(stream);
                        return true;
                    case 50:
                        instance.Password = ProtocolParser.ReadString(stream);
                        return true;
                }
                return false;
            });
        }

        public static void Serialize(Stream stream, MsgProxySetting instance)
        {
            // IsOn, port and BypassOnLocal always go out; host, UserName and Password only when
            // not null.
            MsgIO.WriteBool(stream, 8, instance.IsOn);
            MsgIO.WriteString(stream, 18, instance.host);
            MsgIO.WriteVarint(stream, 24, (UInt64)instance.port);
            MsgIO.WriteBool(stream, 32, instance.BypassOnLocal);
            MsgIO.WriteString(stream, 42, instance.UserName);
            MsgIO.WriteString(stream, 50, instance.Password);
        }
    }

    /// <summary>
    /// The online state the service shares with its apps (see Web.ShareOnlineGetMsg and
    /// Web.OnSharedOnlineState); also a login request (email, pwd, region, remember_me) and its
    /// answer (res, res_info).
    /// </summary>
    public class MsgOnline
    {
        public Int32 connected { get; set; }
        public MsgProxySetting proxy_setting { get; set; }
        public String ticket { get; set; }
        public String email { get; set; }
        public String region { get; set; }
        public String avatar { get; set; }
        public String caps { get; set; }
        public bool doesErrorHappenLogout { get; set; }
        public Int32 res { get; set; }
        public String res_info { get; set; }
        public String pwd { get; set; }
        public bool remember_me { get; set; }

        public static MsgOnline Deserialize(byte[] buffer) { return MsgIO.FromBytes(buffer, s => Deserialize(s, new MsgOnline(), -1)); }

        /// <summary>
        /// Twelve fields, numbered 1 to 12, all within the one-byte key range. For example, the key
        /// of field 12 as varint is 96, which is 12 &lt;&lt; 3.
        /// </summary>
        public static MsgOnline Deserialize(Stream stream, MsgOnline instance, long limit)
        {
            return MsgIO.Read(stream, instance, limit, keyByte =>
            {
                switch (keyByte)
                {
                    case 8:
                        instance.connected = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 18:
                        instance.proxy_setting = MsgProxySetting.DeserializeLengthDelimited(stream);
                        return true;
                    case 26:
                        instance.ticket = ProtocolParser.ReadString(stream);
                        return true;
                    case 34:
                        instance.email = ProtocolParser.ReadString(stream);
                        return true;
                    case 42:
                        // region holds JSON text: the login delegate in AppCommon.Online writes a
                        // serialized server node here and reads one back with JsonMapper.
                        instance.region = ProtocolParser.ReadString(stream);
                        return true;
                    case 50:
                        instance.avatar = ProtocolParser.ReadString(stream);
                        return true;
                    case 58:
                        instance.caps = ProtocolParser.ReadString(stream);
                        return true;
                    case 64:
                        instance.doesErrorHappenLogout = ProtocolParser.ReadBool(stream);
                        return true;
                    case 72:
                        instance.res = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 82:
                        instance.res_info = ProtocolParser.ReadString(stream);
                        return true;
                    case 90:
                        instance.pwd = ProtocolParser.ReadString(stream);
                        return true;
                    case 96:
                        instance.remember_me = ProtocolParser.ReadBool(stream);
                        return true;
                }
                return false;
            });
        }

        public static void Serialize(Stream stream, MsgOnline instance)
        {
            // connected, doesErrorHappenLogout, res and remember_me always go out. proxy_setting
            // and the strings go out only when set, so a message whose pwd is null carries no
            // password field.
            MsgIO.WriteVarint(stream, 8, (UInt64)instance.connected);
            if (instance.proxy_setting != null)
                MsgIO.WriteMessage(stream, 18, s => MsgProxySetting.Serialize(s, instance.proxy_setting));
            MsgIO.WriteString(stream, 26, instance.ticket);
            MsgIO.WriteString(stream, 34, instance.email);
            MsgIO.WriteString(stream, 42, instance.region);
            MsgIO.WriteString(stream, 50, instance.avatar);
            MsgIO.WriteString(stream, 58, instance.caps);
            MsgIO.WriteBool(stream, 64, instance.doesErrorHappenLogout);
            // A negative res widens with its sign to ten bytes and comes back unchanged through
            // the int cast in the reader.
            MsgIO.WriteVarint(stream, 72, (UInt64)instance.res);
            MsgIO.WriteString(stream, 82, instance.res_info);
            MsgIO.WriteString(stream, 90, instance.pwd);
            MsgIO.WriteBool(stream, 96, instance.remember_me);
        }

        public static byte[] SerializeToBytes(MsgOnline instance) { return MsgIO.ToBytes(s => Serialize(s, instance)); }
    }
}
