/*
 * Encodes and decodes the notifier's binary frames and their payloads in the protocol-buffers wire
 * format, each class pairing a static reader with a writer. A Msg carries its arguments as opaque
 * bytes, and those bytes are decoded in a second step with ObjItemList, ObjFloats, ObjInts,
 * SheetPort or one of the operation-code classes. Readers of whole byte[] buffers pass a limit of
 * -1, while nested values are read as length-delimited submessages bounded by MsgIO.Limit(stream).
 * The field readers give MsgIO.Read a callback that consumes the field for a recognized key byte
 * and returns false for any other key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using MsgIO = DorviLin.MsgIO;

namespace Notifier.protocol
{
    /// <summary>
    /// One binary frame on the notifier socket: a request (operation) or its answer (operation,
    /// returnCode on failure), or an event (eventCode) from or to the player actorId. args holds
    /// the serialized arguments, mostly an ObjItemList.
    /// </summary>
    public class Msg
    {
        /// <summary>
        /// Each field is a wrapper object rather than a bare int, so an absent field stays null.
        /// Serialize writes only the non-null ones, and a reader can tell a missing operation or
        /// returnCode from one that is present and zero.
        /// </summary>
        public ObjInt operation { get; set; }
        public ObjInt eventCode { get; set; }
        public byte[] args { get; set; }
        public ObjInt actorId { get; set; }
        public ObjInt returnCode { get; set; }

        /// <summary>
        /// Entry point for a whole received frame: MsgIO.FromBytes gives a stream over buffer, and
        /// the reader fills a fresh Msg with limit -1, the value every top-level buffer reader in
        /// this file uses.
        /// </summary>
        public static Msg Deserialize(byte[] buffer) { return MsgIO.FromBytes(buffer, s => Deserialize(s, new Msg(), -1)); }

        public static Msg Deserialize(Stream stream, Msg instance, long limit)
        {
            // instance is filled in place and returned through MsgIO.Read; if the same key arrives
            // twice, the later value overwrites the earlier one.
            return MsgIO.Read(stream, instance, limit, keyByte =>
            {
                // Key bytes are protobuf tags, computed as the field number shifted left by three
                // plus the wire type. 10, 18, 26, 34 and 42 are fields 1 to 5, all of wire type 2
                // (length-delimited); for example 34 = 4 << 3 | 2 is actorId.
                switch (keyByte)
                {
                    case 10:
                        instance.operation = ObjInt.DeserializeLengthDelimited(stream);
                        return true;
                    case 18:
                        instance.eventCode = ObjInt.DeserializeLengthDelimited(stream);
                        return true;
                    case 26:
                        // args stays undecoded here; whoever reads the Msg picks the payload class
                        // and decodes it separately.
                        instance.args = ProtocolParser.ReadBytes(stream);
                        return true;
                    case 34:
                        instance.actorId = ObjInt.DeserializeLengthDelimited(stream);
                        return true;
                    case 42:
                        instance.returnCode = ObjInt.DeserializeLengthDelimited(stream);
                        return true;
                }
                // Returning false leaves any other key to MsgIO.Read.
                return false;
            });
        }

        /// <summary>
        /// Fields go out in field-number order, and a null field is omitted, so it reads back as
        /// null on the other side.
        /// </summary>
        public static void Serialize(Stream stream, Msg instance)
        {
            if (instance.operation != null)
                MsgIO.WriteMessage(stream, 10, s => ObjInt.Serialize(s, instance.operation));
            if (instance.eventCode != null)
                MsgIO.WriteMessage(stream, 18, s => ObjInt.Serialize(s, instance.eventCode));
            if (instance.args != null)
            {
                // args is written by hand as key 26 followed by ProtocolParser.WriteBytes, which
                // writes the length prefix and then the bytes, because it is a byte array and not
                // a nested message.
                stream.WriteByte(26);
                ProtocolParser.WriteBytes(stream, instance.args);
            }
            if (instance.actorId != null)
                MsgIO.WriteMessage(stream, 34, s => ObjInt.Serialize(s, instance.actorId));
            if (instance.returnCode != null)
                MsgIO.WriteMessage(stream, 42, s => ObjInt.Serialize(s, instance.returnCode));
        }

        public static byte[] SerializeToBytes(Msg instance) { return MsgIO.ToBytes(s => Serialize(s, instance)); }
    }

    /// <summary>
    /// Boxes an int as a one-field submessage (field 1, varint, key 8) so it can be optional inside
    /// Msg and Obj.
    /// </summary>
    public class ObjInt
    {
        public Int32 val { get; set; }

        public ObjInt() { }
        public ObjInt(int val) { this.val = val; }

        public static ObjInt DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ObjInt();
            return MsgIO.Read(stream, instance, MsgIO.Limit(stream), keyByte =>
            {
                if (keyByte != 8)
                    return false;
                // The varint is read as 64 bits and truncated to int, which undoes the sign
                // extension done by Serialize. For example, -1 goes out as 0xFFFFFFFFFFFFFFFF (ten
                // varint bytes) and comes back as -1.
                instance.val = (int)ProtocolParser.ReadUInt64(stream);
                return true;
            });
        }

        public static void Serialize(Stream stream, ObjInt instance)
        {
            // Casting a negative int to UInt64 sign-extends it, so a negative value takes ten
            // bytes on the wire, while 300 takes two (0xAC 0x02) after the key byte 8.
            MsgIO.WriteVarint(stream, 8, (UInt64)instance.val);
        }
    }

    /// <summary>
    /// Boxes a float as field 1 with wire type 5 (fixed 32-bit), hence key byte 13 = 1 &lt;&lt; 3 |
    /// 5.
    /// </summary>
    public class ObjFloat
    {
        public float val { get; set; }

        public ObjFloat() { }
        public ObjFloat(float val) { this.val = val; }

        public static ObjFloat DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ObjFloat();
            return MsgIO.Read(stream, instance, MsgIO.Limit(stream), keyByte =>
            {
                if (keyByte != 13)
                    return false;
                // Reads exactly the four bytes that Serialize writes after the key.
                instance.val = new BinaryReader(stream).ReadSingle();
                return true;
            });
        }

        public static void Serialize(Stream stream, ObjFloat instance)
        {
            stream.WriteByte(13);
            // The four raw bytes follow the key with no length prefix, as wire type 5 requires.
            stream.Write(BitConverter.GetBytes(instance.val), 0, 4);
        }
    }

    /// <summary>
    /// Boxes a bool as field 1 varint (key 8), in the same way ObjInt boxes an int.
    /// </summary>
    public class ObjBool
    {
        public bool val { get; set; }

        public ObjBool() { }
        public ObjBool(bool val) { this.val = val; }

        public static ObjBool DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ObjBool();
            return MsgIO.Read(stream, instance, MsgIO.Limit(stream), keyByte =>
            {
                if (keyByte != 8)
                    return false;
                instance.val = ProtocolParser.ReadBool(stream);
                return true;
            });
        }

        public static void Serialize(Stream stream, ObjBool instance)
        {
            MsgIO.WriteBool(stream, 8, instance.val);
        }
    }

    /// <summary>
    /// A value of one of the kinds below (a player property or an argument).
    /// </summary>
    public class Obj
    {
        /// <summary>
        /// Works as a tagged union: each constructor sets exactly one of these fields, and the
        /// reader sets whichever field tags arrive. Serialize writes every one that is set.
        /// </summary>
        public ObjInt asInt { get; set; }
        public String asString { get; set; }
        public byte[] asBytes { get; set; }
        public ObjFloat asFloat { get; set; }
        public ObjBool asBool { get; set; }

        public Obj() { }
        public Obj(int val) { asInt = new ObjInt(val); }
        public Obj(string val) { asString = val; }
        public Obj(byte[] val) { asBytes = val; }
        public Obj(float val) { asFloat = new ObjFloat(val); }
        public Obj(bool val) { asBool = new ObjBool(val); }

        public static Obj DeserializeLengthDelimited(Stream stream)
        {
            var instance = new Obj();
            return MsgIO.Read(stream, instance, MsgIO.Limit(stream), keyByte =>
            {
                // Tags are fields 1 to 5 of wire type 2: 10 is int, 18 string, 26 bytes, 34 float
                // and 42 bool. The numeric kinds are nested ObjInt, ObjFloat and ObjBool
                // submessages, while string and bytes are read directly.
                switch (keyByte)
                {
                    case 10:
                        instance.asInt = ObjInt.DeserializeLengthDelimited(stream);
                        return true;
                    case 18:
                        instance.asString = ProtocolParser.ReadString(stream);
                        return true;
                    case 26:
                        instance.asBytes = ProtocolParser.ReadBytes(stream);
                        return true;
                    case 34:
                        instance.asFloat = ObjFloat.DeserializeLengthDelimited(stream);
                        return true;
                    case 42:
                        instance.asBool = ObjBool.DeserializeLengthDelimited(stream);
                        return true;
                }
                return false;
            });
        }

        public static void Serialize(Stream stream, Obj instance)
        {
            if (instance.asInt != null)
                MsgIO.WriteMessage(stream, 10, s => ObjInt.Serialize(s, instance.asInt));
            // asString alone is passed on without a null test; whether a null string writes
            // anything is decided inside MsgIO.WriteString.
            MsgIO.WriteString(stream, 18, instance.asString);
            if (instance.asBytes != null)
            {
                stream.WriteByte(26);
                ProtocolParser.WriteBytes(stream, instance.asBytes);
            }
            if (instance.asFloat != null)
                MsgIO.WriteMessage(stream, 34, s => ObjFloat.Serialize(s, instance.asFloat));
            if (instance.asBool != null)
                MsgIO.WriteMessage(stream, 42, s => ObjBool.Serialize(s, instance.asBool));
        }
    }

    public class ObjItem
    {
        /// <summary>
        /// key is a plain varint in field 1 (key 8), and val is a nested Obj in field 2 (key 18).
        /// </summary>
        public Int32 key { get; set; }
        public Obj val { get; set; }

        public ObjItem() { }
        public ObjItem(int key, Obj val)
        {
            this.key = key;
            this.val = val;
        }

        public static ObjItem DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ObjItem();
            return MsgIO.Read(stream, instance, MsgIO.Limit(stream), keyByte =>
            {
                switch (keyByte)
                {
                    case 8:
                        instance.key = (int)ProtocolParser.ReadUInt64(stream);
                        return true;
                    case 18:
                        instance.val = Obj.DeserializeLengthDelimited(stream);
                        return true;
                }
                return false;
            });
        }

        public static void Serialize(Stream stream, ObjItem instance)
        {
            // key is written unconditionally, even when it is 0. val is skipped when null, so the
            // reader then gets an item whose val is null.
            MsgIO.WriteVarint(stream, 8, (UInt64)instance.key);
            if (instance.val != null)
                MsgIO.WriteMessage(stream, 18, s => Obj.Serialize(s, instance.val));
        }
    }

    /// <summary>
    /// Holds args as a repeated field 1 of ObjItem submessages (key 10), each item its own
    /// length-delimited entry.
    /// </summary>
    public class ObjItemList
    {
        public List<ObjItem> items { get; set; }

        /// <summary>
        /// Use New() rather than the bare constructor: toDictionary and SerializeToBytes iterate
        /// items, and a plain new ObjItemList() leaves items null.
        /// </summary>
        public static ObjItemList New()
        {
            return new ObjItemList() { items = new List<ObjItem>() };
        }

        public Dictionary<int, Obj> toDictionary()
        {
            var dict = new Dictionary<int, Obj>();
            // Duplicate keys do not throw; the later item wins, so the items (1,a) and (1,b) map 1
            // to b. Items whose val was absent map to null.
            foreach (var item in items)
                dict[item.key] = item.val;
            return dict;
        }

        /// <summary>
        /// Items are appended in wire order, and each key-10 entry becomes one ObjItem, so repeated
        /// entries accumulate instead of overwriting each other.
        /// </summary>
        public static ObjItemList Deserialize(byte[] buffer)
        {
            var instance = New();
            using (var stream = new MemoryStream(buffer))
                return MsgIO.Read(stream, instance, -1, keyByte =>
                {
                    if (keyByte != 10)
                        return false;
                    instance.items.Add(ObjItem.DeserializeLengthDelimited(stream));
                    return true;
                });
        }

        public static byte[] SerializeToBytes(ObjItemList instance)
        {
            return MsgIO.ToBytes(stream =>
            {
                foreach (var item in instance.items)
                    MsgIO.WriteMessage(stream, 10, s => ObjItem.Serialize(s, item));
            });
        }
    }

    /// <summary>
    /// A bare list of floats stored as a repeated, unpacked field 1 of wire type 5. Each value
    /// carries its own key byte 13 plus four bytes, so three floats take 15 bytes.
    /// </summary>
    public class ObjFloats
    {
        public List<float> val { get; set; }

        public static ObjFloats Deserialize(byte[] buffer)
        {
            var instance = new ObjFloats() { val = new List<float>() };
            using (var stream = new MemoryStream(buffer))
                return MsgIO.Read(stream, instance, -1, keyByte =>
                {
                    if (keyByte != 13)
                        return false;
                    // Each key-13 entry adds one float in order; a value never overwrites an
                    // earlier one.
                    instance.val.Add(new BinaryReader(stream).ReadSingle());
                    return true;
                });
        }

        public static byte[] SerializeToBytes(ObjFloats instance)
        {
            return MsgIO.ToBytes(stream =>
            {
                foreach (var v in instance.val)
                {
                    stream.WriteByte(13);
                    stream.Write(BitConverter.GetBytes(v), 0, 4);
                }
            });
        }
    }

    /// <summary>Indices of the objects a player highlights, sent as a player property.</summary>
    public class ObjInts
    {
        public List<int> val { get; set; }

        public static ObjInts Deserialize(byte[] buffer)
        {
            var instance = new ObjInts() { val = new List<int>() };
            using (var stream = new MemoryStream(buffer))
                return MsgIO.Read(stream, instance, -1, keyByte =>
                {
                    // Repeated varints are unpacked, each index with its own key byte 8; for
                    // example, [3, 200] is encoded as 08 03 08 C8 01.
                    if (keyByte != 8)
                        return false;
                    instance.val.Add((int)ProtocolParser.ReadUInt64(stream));
                    return true;
                });
        }

        public static byte[] SerializeToBytes(ObjInts instance)
        {
            return MsgIO.ToBytes(stream =>
            {
                // A negative index would be sign-extended to a ten-byte varint and still read back
                // correctly through the int cast.
                foreach (var v in instance.val)
                    MsgIO.WriteVarint(stream, 8, (UInt64)v);
            });
        }
    }

    /// <summary>The sheet and sheet port the camera-share master looks at, sent as a player property.</summary>
    public class SheetPort
    {
        public string SheetId { get; set; }
        public string PortId { get; set; }

        public static SheetPort Deserialize(byte[] buffer)
        {
            // SheetId comes from field 1 (key 10) and PortId from field 2 (key 18), both
            // length-delimited strings; a field that is not sent stays null.
            var instance = new SheetPort();
            using (var stream = new MemoryStream(buffer))
                return MsgIO.Read(stream, instance, -1, keyByte =>
                {
                    switch (keyByte)
                    {
                        case 10:
                            instance.SheetId = ProtocolParser.ReadString(stream);
                            return true;
                        case 18:
                            instance.PortId = ProtocolParser.ReadString(stream);
                            return true;
                    }
                    return false;
                });
        }

        public static byte[] SerializeToBytes(SheetPort instance)
        {
            return MsgIO.ToBytes(stream =>
            {
                MsgIO.WriteString(stream, 10, instance.SheetId);
                MsgIO.WriteString(stream, 18, instance.PortId);
            });
        }
    }

    /// <summary>
    /// Relayed to the other players of the room (EventEnum.Project_Operation). The names the
    /// senders use and those the receivers switch on stand for the same values.
    /// </summary>
    public class ProjectOperation
    {
        public enum Code
        {
            UPDATE = 1,             // a new revision was committed: update the project
            CHECK_PERMISSION = 2,   // the project changed: check the permissions again
            CHANGE_PERMISSION = 3,  // the team changed: reload team and permissions
            PROJECT_REFRESH = 4,
            ForceClose = 5,

            /// <summary>
            /// The aliases share values with the primary names, so a receiver switching on
            /// UpdateRevision also matches a sender's UPDATE. Because two names share each of these
            /// values, Enum.ToString may print either name.
            /// </summary>
            UpdateRevision = UPDATE,
            ProjectUpdated = CHECK_PERMISSION,
            TeamUpdated = CHANGE_PERMISSION,
        }

        public Code code { get; set; }

        /// <summary>
        /// The code travels as a single varint in field 1 (key 8). The lambda casts the number
        /// MsgIO.ReadCode hands it to Code without a range check, so an unknown number survives as
        /// an unnamed Code value.
        /// </summary>
        public static ProjectOperation Deserialize(byte[] buffer) { return MsgIO.FromBytes(buffer, s => MsgIO.ReadCode(s, new ProjectOperation(), (i, k) => i.code = (Code)k)); }
        /// <summary>
        /// The code is encoded as key 08 followed by its varint; ForceClose, for example, becomes
        /// the bytes 08 05.
        /// </summary>
        public static byte[] SerializeToBytes(ProjectOperation instance) { return MsgIO.ToBytes(s => MsgIO.WriteVarint(s, 8, (UInt64)instance.code)); }
    }

    /// <summary>
    /// Uses the same one-varint encoding as ProjectOperation.
    /// </summary>
    public class MailOperation
    {
        public enum Code
        {
            RENEW = 1,
        }

        public Code code { get; set; }

        public static MailOperation Deserialize(byte[] buffer) { return MsgIO.FromBytes(buffer, s => MsgIO.ReadCode(s, new MailOperation(), (i, k) => i.code = (Code)k)); }
        public static byte[] SerializeToBytes(MailOperation instance) { return MsgIO.ToBytes(s => MsgIO.WriteVarint(s, 8, (UInt64)instance.code)); }
    }

    public class LicenseOperation
    {
        public enum Code
        {
            LICENSE_PERMISSION = 1,     // roles or their features changed: permissions change
            LICENSE_ORG_USER_ADD = 2,
            LicenseUpdated = 3,

            /// <summary>
            /// Both aliases equal LICENSE_PERMISSION, so a role change and a feature change both
            /// arrive as 1 and a receiver cannot tell them apart.
            /// </summary>
            RoleUpdated = LICENSE_PERMISSION,
            LicenseFeaturesChanged = LICENSE_PERMISSION,
        }

        public Code code { get; set; }

        public static LicenseOperation Deserialize(byte[] buffer) { return MsgIO.FromBytes(buffer, s => MsgIO.ReadCode(s, new LicenseOperation(), (i, k) => i.code = (Code)k)); }
        public static byte[] SerializeToBytes(LicenseOperation instance) { return MsgIO.ToBytes(s => MsgIO.WriteVarint(s, 8, (UInt64)instance.code)); }
    }
}
