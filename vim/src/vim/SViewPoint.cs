/*
 * Converts a view point record (camera, identifiers, view type, visibility tree, sections, sheet
 * placement and discipline) to and from the protocol buffers wire format, using SilentOrbit's
 * ProtocolParser helpers. Three readers share one field loop. Deserialize reads until the stream
 * ends, DeserializeLengthDelimited first reads a varint byte count, and DeserializeLength takes
 * the count from the caller. The other overloads create an instance or wrap a byte array and
 * forward to these. Each reader resets viewType and discipline, then merges what it reads into the
 * given instance, so other fields absent from the input keep their earlier values. Serialize
 * writes fields in ascending field order, buffering nested messages so their length can precede
 * them.
 */
namespace vim {
    using System;

    public class SViewPoint {

        /// <summary>
        /// Field 1, a nested length-delimited message. When the instance already holds a camera,
        /// reading fills that object in place instead of replacing it.
        /// </summary>
        public CameraTransform camera { get; set; }

        /// <summary>
        /// Field 4, written as UTF-8 under key 34 and omitted from the output when null.
        /// </summary>
        public string guid { get; set; }

        public string name { get; set; }

        /// <summary>
        /// Field 6, a varint. It is reset to Undefined at the start of every read and is always
        /// written, so a round trip keeps Undefined as 0.
        /// </summary>
        public ViewType viewType { get; set; }

        /// <summary>
        /// Field 8, a nested message that is merged into an existing object the same way as camera.
        /// </summary>
        public VisGroup visibilityRoot { get; set; }

        /// <summary>
        /// Field 9, a varint. Serialize casts the int to ulong, so -1 becomes 0xFFFFFFFFFFFFFFFF, a
        /// ten-byte varint. The (int) cast on read truncates it back to -1.
        /// </summary>
        public int itemPosition { get; set; }

        /// <summary>
        /// Field 10, a nested message. It is skipped on write when null and merged into an existing
        /// object on read.
        /// </summary>
        public SSections sections { get; set; }

        /// <summary>
        /// Field 11, a varint bool that is written even when false.
        /// </summary>
        public bool changedByUser { get; set; }

        public bool walkMode { get; set; }

        /// <summary>
        /// Field 13 under key 109 = 13 &lt;&lt; 3 | 5, a fixed 32-bit value. It goes through
        /// BinaryWriter and BinaryReader as four bytes, not as a varint.
        /// </summary>
        public float cameraHeight { get; set; }

        /// <summary>
        /// Field 16. This is a plain field rather than a property because the reader passes it by
        /// ref to Vector3Serializer, and C# does not allow a property to be passed by ref.
        /// Serialize writes it unconditionally.
        /// </summary>
        public Vector3 sheetPosition;

        /// <summary>
        /// Field 14, a UTF-8 string under key 114 = 14 &lt;&lt; 3 | 2. This is the last field whose
        /// key fits in one byte.
        /// </summary>
        public string sheetGuid { get; set; }

        /// <summary>
        /// Field 17, a string whose key needs two bytes on the wire.
        /// </summary>
        public string sheetViewPortId { get; set; }

        /// <summary>
        /// Field 18, a string with a two-byte key. It is omitted on write when null.
        /// </summary>
        public string owningSourceId { get; set; }

        /// <summary>
        /// Field 19, a varint under a two-byte key. It is reset to Architectural before each read
        /// and always written.
        /// </summary>
        public ViewDiscipline discipline { get; set; }

        /// <summary>
        /// The named values 1, 2, 4, 8 and 16 are distinct single bits. Coordination, 4095, has all
        /// of the twelve lowest bits set, which includes every one of those bits.
        /// </summary>
        public enum ViewDiscipline : int {
            Architectural = 1,
            Structural = 2,
            Mechanical = 4,
            Electrical = 8,
            Plumbing = 16,
            Coordination = 4095
        }

        /// <summary>
        /// Stored on the wire as the bare number. The cast on read does not check membership, so an
        /// unlisted number such as 9 survives as an unnamed ViewType value and is written back
        /// unchanged.
        /// </summary>
        public enum ViewType : int {
            Undefined = 0,
            FloorPlan = 1,
            CeilingPlan = 2,
            Elevation = 3,
            ThreeD = 4,
            Schedule = 5,
            DrawingSheet = 6,
            ProjectBrowser = 7,
            Report = 8,
            DraftingView = 10,
            Legend = 11,
            SystemBrowser = 12,
            EngineeringPlan = 115,
            AreaPlan = 116,
            Section = 117,
            Detail = 118,
            CostReport = 119,
            LoadsReport = 120,
            PresureLossReport = 121,
            ColumnSchedule = 122,
            PanelSchedule = 123,
            Walkthrough = 124,
            Rendering = 125,
            Internal = 214
        }

        /// <summary>
        /// Treats everything up to the end of the stream as one message. Use the length-delimited
        /// form when other data follows in the same stream.
        /// </summary>
        static public SViewPoint Deserialize(System.IO.Stream stream) {
            var instance = new SViewPoint();
            SViewPoint.Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count before the fields, which is the form Serialize uses for
        /// nested messages.
        /// </summary>
        static public SViewPoint DeserializeLengthDelimited(System.IO.Stream stream) {
            SViewPoint instance = new SViewPoint();
            SViewPoint.DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads exactly length bytes from the current position, with no prefix read from the
        /// stream.
        /// </summary>
        static public SViewPoint DeserializeLength(System.IO.Stream stream, int length) {
            SViewPoint instance = new SViewPoint();
            SViewPoint.DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps the whole array as a single message. The MemoryStream is disposed once reading
        /// ends.
        /// </summary>
        static public SViewPoint Deserialize(byte[] buffer) {
            SViewPoint instance = new SViewPoint();
            using(var ms = new System.IO.MemoryStream(buffer))
                SViewPoint.Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges the array's fields into an existing instance and returns that same object.
        /// </summary>
        static public SViewPoint Deserialize(byte[] buffer, SViewPoint instance) {
            using(var ms = new System.IO.MemoryStream(buffer))
                SViewPoint.Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// The unbounded reader loops one key at a time until ReadByte returns -1. Reaching end of
        /// stream between fields therefore ends the message normally instead of throwing.
        /// </summary>
        static public SViewPoint Deserialize(System.IO.Stream stream, SViewPoint instance) {
            // The BinaryReader is used only for the fixed 32-bit cameraHeight. Every other field
            // is read directly from the stream.
            System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
            // These two are reset before the loop, so a message without field 6 or field 19 yields
            // Undefined and Architectural. Every other field keeps whatever the instance already
            // held.
            instance.viewType = ViewType.Undefined;
            instance.discipline = ViewDiscipline.Architectural;
            while (true) {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                // Fast path: each known field below 16 has a one-byte key equal to field << 3 |
                // wire type, for example 48 = 6 << 3 | 0 for viewType. A known field arriving with
                // another wire type produces a different byte, misses these cases and reaches the
                // general path below.
                switch (keyByte) {
                    // 10 = 1 << 3 | 2, so a length-prefixed camera message follows.
                    case 10: {
                            // single field element      1 : @field.Name
                            if (instance.camera == null)
                                instance.camera = CameraTransform.DeserializeLengthDelimited(stream);
                            else
                                CameraTransform.DeserializeLengthDelimited(stream, instance.camera);

                            continue;
                        }
                    case 34: {
                            // single field element      4 : @field.Name
                            instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

                            continue;
                        }
                    case 42: {
                            // single field element      5 : @field.Name
                            instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

                            continue;
                        }
                    // The varint is cast to the enum with no range check.
                    case 48: {
                            // single field element      6 : @field.Name
                            instance.viewType = (SViewPoint.ViewType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);

                            continue;
                        }
                    case 66: {
                            // single field element      8 : @field.Name
                            if (instance.visibilityRoot == null)
                                instance.visibilityRoot = VisGroup.DeserializeLengthDelimited(stream);
                            else
                                VisGroup.DeserializeLengthDelimited(stream, instance.visibilityRoot);

                            continue;
                        }
                    // The varint is truncated to int, which undoes the sign extension done by
                    // Serialize.
                    case 72: {
                            // single field element      9 : @field.Name
                            instance.itemPosition = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);

                            continue;
                        }
                    case 82: {
                            // single field element      10 : @field.Name
                            if (instance.sections == null)
                                instance.sections = SSections.DeserializeLengthDelimited(stream);
                            else
                                SSections.DeserializeLengthDelimited(stream, instance.sections);

                            continue;
                        }
                    case 88: {
                            // single field element      11 : @field.Name
                            instance.changedByUser = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);

                            continue;
                        }
                    case 96: {
                            // single field element      12 : @field.Name
                            instance.walkMode = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);

                            continue;
                        }
                    // 109 = 13 << 3 | 5, so four bytes follow and ReadSingle reads them
                    // little-endian.
                    case 109: {
                            // single field element      13 : @field.Name
                            instance.cameraHeight = br.ReadSingle();
                            continue;
                        }
                    case 114: {
                            // single field element      14 : @field.Name
                            instance.sheetGuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

                            continue;
                        }
                }

                // Any byte not handled above is decoded as a full key, possibly spanning more
                // bytes. Fields 16 to 19 always arrive here, because field << 3 exceeds 127 for
                // them.
                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field) {
                    default:
                        // Field 0 is not a valid protobuf field number, so seeing it means the
                        // stream is misaligned or corrupt. Any other unknown field is skipped
                        // according to its wire type, so data with extra fields still parses.
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                    // Field 16, sheetPosition, is accepted only as a length-delimited value.
                    case 16:
                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            continue;
                        // single field element      16 : @field.Name
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.sheetPosition);

                        break;
                    case 17:
                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            continue;
                        // single field element      17 : @field.Name
                        instance.sheetViewPortId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

                        break;
                    case 18:
                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            continue;
                        // single field element      18 : @field.Name
                        instance.owningSourceId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

                        break;
                    // Field 19 is accepted only as a varint, and the number is cast to
                    // ViewDiscipline without a check.
                    case 19:
                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                            continue;
                        // single field element      19 : @field.Name
                        instance.discipline = (SViewPoint.ViewDiscipline)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);

                        break;
                }
            }

            return instance;
        }

        /// <summary>
        /// Reads a varint byte count, turns it into an absolute end position, and stops exactly
        /// there. The stream must support Position.
        /// </summary>
        static public SViewPoint DeserializeLengthDelimited(System.IO.Stream stream, SViewPoint instance) {
            System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
            instance.viewType = ViewType.Undefined;
            instance.discipline = ViewDiscipline.Architectural;
            // Example: a prefix of 40 read when the stream then sits at 12 gives a limit of 52,
            // and fields are read until Position reaches 52.
            long limit = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit = limit + stream.Position;
            while (true) {
                // Landing exactly on the limit ends the message. Overshooting means a field
                // claimed more bytes than the prefix allowed, so it throws. A prefix of 0 ends at
                // once with only the two defaults applied.
                if (stream.Position>=limit) {
                    if (stream.Position==limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                // Within a bounded message, running out of stream before the limit means the
                // message is truncated, so it throws instead of returning.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte) {
                    // Same one-byte key table as the unbounded reader. Nested messages consume
                    // their own length prefixes, so Position moves past each whole value.
                    case 10: {
                            // single field element      1 : @field.Name
                            if (instance.camera == null)
                                instance.camera = CameraTransform.DeserializeLengthDelimited(stream);
                            else
                                CameraTransform.DeserializeLengthDelimited(stream, instance.camera);

                            continue;
                        }
                    case 34: {
                            // single field element      4 : @field.Name
                            instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

                            continue;
                        }
                    case 42: {
                            // single field element      5 : @field.Name
                            instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

                            continue;
                        }
                    case 48: {
                            // single field element      6 : @field.Name
                            instance.viewType = (SViewPoint.ViewType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);

                            continue;
                        }
                    case 66: {
                            // single field element      8 : @field.Name
                            if (instance.visibilityRoot == null)
                                instance.visibilityRoot = VisGroup.DeserializeLengthDelimited(stream);
                            else
                                VisGroup.DeserializeLengthDelimited(stream, instance.visibilityRoot);

                            continue;
                        }
                    case 72: {
                            // single field element      9 : @field.Name
                            instance.itemPosition = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);

                            continue;
                        }
                    case 82: {
                            // single field element      10 : @field.Name
                            if (instance.sections == null)
                                instance.sections = SSections.DeserializeLengthDelimited(stream);
                            else
                                SSections.DeserializeLengthDelimited(stream, instance.sections);

                            continue;
                        }
                    case 88: {
                            // single field element      11 : @field.Name
                            instance.changedByUser = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);

                            continue;
                        }
                    case 96: {
                            // single field element      12 : @field.Name
                            instance.walkMode = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);

                            continue;
                        }
                    case 109: {
                            // single field element      13 : @field.Name
                            instance.cameraHeight = br.ReadSingle();

                            continue;
                        }
                    case 114: {
                            // single field element      14 : @field.Name
                            instance.sheetGuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

                            continue;
                        }
                }

                // Multi-byte keys and unknown fields are handled exactly as in the unbounded
                // reader, and skipping still counts toward the limit.
                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field) {
                    default:
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                    case 16:
                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            continue;
                        // single field element      16 : @field.Name
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.sheetPosition);

                        break;
                    case 17:
                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            continue;
                        // single field element      17 : @field.Name
                        instance.sheetViewPortId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

                        break;
                    case 18:
                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            continue;
                        // single field element      18 : @field.Name
                        instance.owningSourceId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

                        break;
                    case 19:
                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                            continue;
                        // single field element      19 : @field.Name
                        instance.discipline = (SViewPoint.ViewDiscipline)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);

                        break;
                }
            }

            return instance;
        }

        /// <summary>
        /// Same loop as the length-delimited reader, but the caller supplies the byte count, for
        /// example when the count was already read elsewhere.
        /// </summary>
        static public SViewPoint DeserializeLength(System.IO.Stream stream, int length, SViewPoint instance) {
            System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
            instance.viewType = ViewType.Undefined;
            instance.discipline = ViewDiscipline.Architectural;
            // Example: a length of 20 at position 100 gives a limit of 120. A length of 0 returns
            // at once with only viewType and discipline reset.
            long limit = stream.Position + length;
            while (true) {
                if (stream.Position>=limit) {
                    if (stream.Position==limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                // End of stream before the computed limit throws, just as in the prefixed form.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte) {
                    case 10: {
                            // single field element      1 : @field.Name
                            if (instance.camera == null)
                                instance.camera = CameraTransform.DeserializeLengthDelimited(stream);
                            else
                                CameraTransform.DeserializeLengthDelimited(stream, instance.camera);

                            continue;
                        }
                    case 34: {
                            // single field element      4 : @field.Name
                            instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

                            continue;
                        }
                    case 42: {
                            // single field element      5 : @field.Name
                            instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

                            continue;
                        }
                    case 48: {
                            // single field element      6 : @field.Name
                            instance.viewType = (SViewPoint.ViewType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);

                            continue;
                        }
                    case 66: {
                            // single field element      8 : @field.Name
                            if (instance.visibilityRoot == null)
                                instance.visibilityRoot = VisGroup.DeserializeLengthDelimited(stream);
                            else
                                VisGroup.DeserializeLengthDelimited(stream, instance.visibilityRoot);

                            continue;
                        }
                    case 72: {
                            // single field element      9 : @field.Name
                            instance.itemPosition = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);

                            continue;
                        }
                    case 82: {
                            // single field element      10 : @field.Name
                            if (instance.sections == null)
                                instance.sections = SSections.DeserializeLengthDelimited(stream);
                            else
                                SSections.DeserializeLengthDelimited(stream, instance.sections);

                            continue;
                        }
                    case 88: {
                            // single field element      11 : @field.Name
                            instance.changedByUser = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);

                            continue;
                        }
                    case 96: {
                            // single field element      12 : @field.Name
                            instance.walkMode = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);

                            continue;
                        }
                    case 109: {
                            // single field element      13 : @field.Name
                            instance.cameraHeight = br.ReadSingle();

                            continue;
                        }
                    case 114: {
                            // single field element      14 : @field.Name
                            instance.sheetGuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

                            continue;
                        }
                }

                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field) {
                    default:
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                    case 16:
                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            continue;
                        // single field element      16 : @field.Name
                        Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.sheetPosition);

                        break;
                    case 17:
                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            continue;
                        // single field element      17 : @field.Name
                        instance.sheetViewPortId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

                        break;
                    case 18:
                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                            continue;
                        // single field element      18 : @field.Name
                        instance.owningSourceId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);

                        break;
                    case 19:
                        if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                            continue;
                        // single field element      19 : @field.Name
                        instance.discipline = (SViewPoint.ViewDiscipline)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);

                        break;
                }
            }

            return instance;
        }

        /// <summary>
        /// Fields go out in ascending field order. camera, guid, name, visibilityRoot, sections,
        /// sheetGuid, sheetViewPortId and owningSourceId are skipped when null. viewType,
        /// itemPosition, both flags, cameraHeight, sheetPosition and discipline are always written.
        /// </summary>
        static public void Serialize(System.IO.Stream stream, SViewPoint instance) {
            // The BinaryWriter is needed only for the four-byte cameraHeight.
            System.IO.BinaryWriter bw = new System.IO.BinaryWriter(stream);
            if (instance.camera != null) {
                stream.WriteByte(10);
                // The nested message is serialized into a scratch stream first, because its byte
                // length must be written as a varint ahead of its content.
                using(var data = new System.IO.MemoryStream()) {
                    CameraTransform.Serialize(data, instance.camera);
                    uint pbHelperSize = (uint)data.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, pbHelperSize);
                    // GetBuffer returns the scratch stream's backing array, which can be longer
                    // than the data, so only pbHelperSize bytes are copied.
                    stream.Write(data.GetBuffer(), 0, (int)pbHelperSize);
                }
            }
            if (instance.guid != null) {
                stream.WriteByte(34);
                // Key 34 = 4 << 3 | 2, followed by the UTF-8 bytes as a length-delimited value.
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.guid));
            }
            if (instance.name != null) {
                stream.WriteByte(42);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.name));
            }
            // There is no presence check here, so the enum number is always emitted, including
            // Undefined as 0.
            stream.WriteByte(48);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.viewType);
            if (instance.visibilityRoot != null) {
                stream.WriteByte(66);
                using(var data = new System.IO.MemoryStream()) {
                    VisGroup.Serialize(data, instance.visibilityRoot);
                    uint pbHelperSize = (uint)data.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, pbHelperSize);
                    stream.Write(data.GetBuffer(), 0, (int)pbHelperSize);
                }
            }
            stream.WriteByte(72);
            // Casting a negative int to ulong sign-extends it, so such positions take ten varint
            // bytes.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.itemPosition);
            if (instance.sections != null) {
                stream.WriteByte(82);
                using(var data = new System.IO.MemoryStream()) {
                    SSections.Serialize(data, instance.sections);
                    uint pbHelperSize = (uint)data.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, pbHelperSize);
                    stream.Write(data.GetBuffer(), 0, (int)pbHelperSize);
                }
            }
            stream.WriteByte(88);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.changedByUser);
            stream.WriteByte(96);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.walkMode);
            // Key 109 marks field 13 as fixed 32-bit. BinaryWriter emits the float as four
            // little-endian bytes, which matches ReadSingle on the reading side.
            stream.WriteByte(109);
            bw.Write(instance.cameraHeight);

            if (instance.sheetGuid != null) {
                stream.WriteByte(114);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.sheetGuid));
            }
            // keys 130 and greater wrap around, requiring 2 bytes
            // 130 / 8 == 16.25, and 130 % 8 = 2 (LengthDelimited)
            // 138 / 8 == 17.25, and 138 % 8 = 2 (LengthDelimited)
            // 146 / 8 == 18.25, and 146 % 8 = 2 (LengthDelimited)
            // 152 / 8 == 19.00, and 152 % 8 = 0 (VariantInt)
            stream.Write(new byte[] { 130, 1 }, 0, 2);

            // The two bytes just written are the varint for 130. The low seven bits, 2, go out
            // with the continuation bit set (2 + 128 = 130), then 130 >> 7 = 1 follows.
            // sheetPosition is always emitted, even when never assigned.
            using(var data = new System.IO.MemoryStream()) {
                Vector3Serializer.Serialize(data, instance.sheetPosition);
                uint pbHelperSize = (uint)data.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, pbHelperSize);
                stream.Write(data.GetBuffer(), 0, (int)pbHelperSize);

            }

            if (instance.sheetViewPortId != null) {
                // 138 = 17 << 3 | 2, encoded the same way as 10 + 128 followed by 1.
                stream.Write(new byte[] { 138, 1 }, 0, 2);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.sheetViewPortId));
            }
            if (instance.owningSourceId != null) {
                stream.Write(new byte[] { 146, 1 }, 0, 2);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.owningSourceId));
            }
            // 152 = 19 << 3 | 0, encoded as 24 + 128 followed by 1. The discipline number is
            // written even when it is Architectural.
            stream.Write(new byte[] { 152, 1 }, 0, 2);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline);
        }

        /// <summary>
        /// ToArray copies only the bytes written, unlike GetBuffer. The result is the bare message
        /// with no length prefix, which Deserialize(byte[]) reads back.
        /// </summary>
        static public byte[] SerializeToBytes(SViewPoint instance) {
            byte[] pbHelperResult;
            using(var stream = new System.IO.MemoryStream()) {
                SViewPoint.Serialize(stream, instance);
                pbHelperResult = stream.ToArray();
            }
            return pbHelperResult;
        }

    } // SViewPoint

} // Vim
/*
SViewPoint
*/
