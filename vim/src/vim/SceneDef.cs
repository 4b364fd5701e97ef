/*
 * Converts a whole scene, with its versions, trees, objects, meshes, materials, textures, levels
 * and grids, between an in-memory SceneDef and protocol-buffer bytes, handing each nested item to
 * that item's own Serialize and DeserializeLengthDelimited. The small factory overloads create or
 * wrap their input and pass it to one of three readers, which differ only in where they stop: at
 * the end of the stream, at a varint length prefix, or at a length the caller supplies. Each
 * reader resets the version to 1.0, makes every list non-null and then dispatches on key bytes,
 * appending repeated fields and merging singular sub-messages into the instance it was given.
 * Serialize writes the same field numbers back in ascending order, and SerializeToBytes collects
 * that output into an array for the byte-array readers. Version acceptance is a separate check,
 * IsSupportedVersion, which no reader applies by itself.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
using System.Text;

namespace vim
{
    /// <summary>
    /// In-memory form of one stored scene, read from and written to the protocol-buffer wire
    /// layout. Single-byte keys cover fields 1 to 15, and fields 16 to 20 use two-byte keys. Keep
    /// every field number identical in the reader methods and in Serialize, or saved scenes will no
    /// longer load.
    /// </summary>
    public class SceneDef
    {
        /// <summary>
        /// The constructor leaves every list and sub-message null and both versions at 0. A scene
        /// built here and saved before its versions are set is written as 0.0, which
        /// IsSupportedVersion rejects because 0 differs from current_major_version. Its lists must
        /// also be assigned before items are added, since only the readers create them.
        /// </summary>
        public SceneDef() { }

        /// <summary>
        /// Must be current_major_version
        /// </summary>
        public int major_version { get; set; }
        /// <summary>
        /// Must be current_minor_version or smaller
        /// </summary>
        public int minor_version { get; set; }
        /// <summary>
        /// Readers compare the stored major and minor versions against these two constants through
        /// IsSupportedVersion.
        /// </summary>
        public const int current_major_version = 1;
        /// <summary>
        /// Raising this value lets IsSupportedVersion accept files with a higher minor version.
        /// Raising current_major_version instead makes every file written under the old major fail
        /// the check.
        /// </summary>
        public const int current_minor_version = 1;
        /// <summary>
        /// A scene is accepted only if its major version matches exactly and its minor version is
        /// not newer. With current 1.1, scene 1.0 and 1.1 pass, while 1.2 and 2.0 fail.
        /// </summary>
        public static bool IsSupportedVersion(int major_version, int minor_version)
        {
            // None of the readers in this class calls this test, so a scene with an unsupported
            // version still loads in full and is rejected only where this method is applied to its
            // stored versions.
            if (major_version != SceneDef.current_major_version)
                return false;
            // Only an upper bound is checked on the minor version, so any lower value passes,
            // including a negative one such as -1.
            if (minor_version > SceneDef.current_minor_version)
                return false;
            return true;
        }
        /// <summary>
        /// Field 3. It stays null unless the field appears on the wire, and Serialize leaves it out
        /// while it is null, so absence round-trips as null rather than as an empty environment.
        /// </summary>
        public EnvironmentDef environment { get; set; }
        /// <summary>
        /// Field 4. It is null when absent, and like environment it is never created by a reader
        /// unless its key is present.
        /// </summary>
        public TreeDef tree_objects { get; set; }
        public TreeDef tree_colliders { get; set; }
        /// <summary>
        /// Fields 6 to 12 map to these seven lists in declaration order: blobs 6, objectsCollider
        /// 7, objectsDescrip 8, colliders 9, objects 10, meshes 11 and materials 12. Their keys run
        /// from 50 through 98 in steps of 8.
        /// </summary>
        public List<BlobDef> blobs { get; set; }
        public List<ObjectColliderDef> objectsCollider { get; set; }
        public List<ObjectDescripDef> objectsDescrip { get; set; }
        public List<ColliderDef> colliders { get; set; }
        public List<ObjectDef> objects { get; set; }
        public List<MeshDef> meshes { get; set; }
        public List<MaterialDef> materials { get; set; }
        /// <summary>
        /// All four texture lists hold TextureDef. Moving an entry from one list to another
        /// therefore changes only which key Serialize writes for it: 106, 114, 122 or the pair 130,
        /// 1.
        /// </summary>
        public List<TextureDef> textures { get; set; }
        public List<TextureDef> lightMaps { get; set; }

        public List<TextureDef> textures_dxt { get; set; }
        public List<TextureDef> textures_pvrtc { get; set; }
        /// <summary>
        /// Field 17 holds plain strings rather than sub-messages. Serialize turns each element into
        /// UTF-8 with Encoding.UTF8.GetBytes, which throws on a null string, so the list must hold
        /// no null elements when it is saved.
        /// </summary>
        public List<string> semanticTypes { get; set; }

        /// <summary>
        /// Field 18. Like fields 16, 17, 19 and 20, its key takes two bytes, so the readers reach
        /// it only through the ReadKey path in the default branch.
        /// </summary>
        public List<LevelDef> levels { get; set; }

        /// <summary>
        /// Singular message at field 19. A second occurrence on the wire is merged into the
        /// existing object instead of replacing it.
        /// </summary>
        public SProjectLocation project_location { get; set; }
        /// <summary>
        /// Field 20 is the highest number in this layout and the last one Serialize writes.
        /// </summary>
        public List<GridDef> grids { get; set; }

        /// <summary>
        /// Reads fields until the stream ends, so the stream must hold exactly one scene and
        /// nothing after it.
        /// </summary>
        public static SceneDef Deserialize(Stream stream)
        {
            // A fresh instance means nothing is merged. All reading is done by the unframed
            // overload below.
            SceneDef instance = new SceneDef();
            SceneDef.Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count before the message body, in the form Serialize output takes
        /// when it is nested or framed.
        /// </summary>
        public static SceneDef DeserializeLengthDelimited(Stream stream)
        {
            // The prefix itself is read by the two-argument overload, which also needs
            // stream.Position to turn that prefix into a stop point.
            SceneDef instance = new SceneDef();
            SceneDef.DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// The caller supplies the body length instead of reading it from the stream.
        /// </summary>
        public static SceneDef DeserializeLength(Stream stream, int length)
        {
            // The length counts body bytes only and is measured from the stream's position at the
            // time of the call.
            SceneDef instance = new SceneDef();
            SceneDef.DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The MemoryStream ends where the array ends, which gives the unframed reader its
        /// terminator. Bytes from SerializeToBytes read back through this overload.
        /// </summary>
        public static SceneDef Deserialize(byte[] buffer)
        {
            SceneDef instance = new SceneDef();
            using (var ms = new MemoryStream(buffer))
              SceneDef.Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges into the given instance. Repeated fields are appended to its existing lists, and
        /// singular sub-messages are merged into existing objects.
        /// </summary>
        public static SceneDef Deserialize(byte[] buffer, SceneDef instance)
        {
            // Because the whole array is read to its end, the buffer must hold exactly one scene
            // body, with no prefix and no trailing bytes.
            using (var ms = new MemoryStream(buffer))
              SceneDef.Deserialize(ms, instance);
            // The given instance is returned, so the call can be used in an expression after a
            // merge.
            return instance;
        }

        /// <summary>
        /// Version fields are reset to 1.0 first, so a stream that carries neither version reads as
        /// 1.0. A non-null instance being merged into also loses its previous version values.
        /// </summary>
        public static SceneDef Deserialize(Stream stream, SceneDef instance)
        {
            // With these defaults, an empty stream yields a scene at 1.0 with all lists empty and
            // all singular fields null, and IsSupportedVersion accepts 1.0 under the current 1.1.
            // Fields 1 and 2, if present, overwrite the defaults as they are read.
            instance.major_version = 1;
            instance.minor_version = 0;
            // Every list is made non-null before reading. Callers can therefore iterate a freshly
            // read scene without null checks, even if a list had no entries on the wire.
            if(instance.blobs == null)
                instance.blobs = new List<BlobDef>();
            if(instance.objectsCollider == null)
                instance.objectsCollider = new List<ObjectColliderDef>();
            if(instance.objectsDescrip == null)
                instance.objectsDescrip = new List<ObjectDescripDef>();
            if(instance.colliders == null)
                instance.colliders = new List<ColliderDef>();
            if(instance.objects == null)
                instance.objects = new List<ObjectDef>();
            if(instance.meshes == null)
                instance.meshes = new List<MeshDef>();
            if(instance.materials == null)
                instance.materials = new List<MaterialDef>();
            if(instance.textures == null)
                instance.textures = new List<TextureDef>();
            if(instance.lightMaps == null)
                instance.lightMaps = new List<TextureDef>();
            if (instance.textures_dxt == null)
                instance.textures_dxt = new List<TextureDef>();
            if (instance.textures_pvrtc == null)
                instance.textures_pvrtc = new List<TextureDef>();
            if (instance.semanticTypes == null)
                instance.semanticTypes = new List<string>();
            if(instance.levels == null)
                instance.levels = new List<LevelDef>();
            if(instance.grids == null)
                instance.grids = new List<GridDef>();
            // An unframed read has no length to stop at, so the end of the stream is the only
            // terminator.
            while (true)
            {
                // The end of the stream is checked only here, at a key boundary. Once a key byte
                // is read, the matching field reader is entered.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                // Fast path for one-byte keys. A byte is (field << 3) | wire type. For example, 8
                // = field 1 varint, 26 = field 3 length-delimited, and 122 = field 15
                // length-delimited. A known field with an unexpected wire type produces a
                // different byte and falls through to the default branch.
                switch (keyByte)
                {
                    // Wire type 0 means the value follows as a bare varint with no length in
                    // front, so it is read directly off the stream.
                    case 8:
                    {
                        // The varint is read as 64 bits and then cast to int. Values outside the
                        // int range wrap instead of failing.
                        instance.major_version = (int)ProtocolParser.ReadUInt64(stream);
                        // continue goes straight back to the while loop for the next key and skips
                        // the break at the end of the default block.
                        continue;
                    }

                    // Field 2, varint: (2 << 3) | 0 = 16. Scalar fields are plain assignments, so
                    // if the same field appears twice, the last value on the wire wins.
                    case 16:
                    {
                        // The 64-bit read takes the whole varint even when the value does not fit
                        // an int, so the next key still starts at the right byte.
                        instance.minor_version = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    }

                    // Key 26 is field 3 with wire type 2: (3 << 3) | 2 = 26.
                    case 26:
                    {
                        // Field 3 is singular. Repeated occurrences merge into one EnvironmentDef
                        // rather than keeping only the last one.
                        if(instance.environment == null)
                            instance.environment = EnvironmentDef.DeserializeLengthDelimited(stream);
                        else
                            EnvironmentDef.DeserializeLengthDelimited(stream, instance.environment);
                        continue;
                    }

                    // Key 34 is field 4: (4 << 3) | 2 = 34.
                    case 34:
                    {
                        // Fields 4 and 5 both use TreeDef but are kept apart only by their field
                        // numbers: 4 holds objects and 5 holds colliders.
                        if(instance.tree_objects == null)
                            instance.tree_objects = TreeDef.DeserializeLengthDelimited(stream);
                        else
                            TreeDef.DeserializeLengthDelimited(stream, instance.tree_objects);
                        continue;
                    }

                    // Key 42 is field 5: (5 << 3) | 2 = 42. Repeats merge the same way as for
                    // field 4, but into its own separate tree.
                    case 42:
                    {
                        if(instance.tree_colliders == null)
                            instance.tree_colliders = TreeDef.DeserializeLengthDelimited(stream);
                        else
                            TreeDef.DeserializeLengthDelimited(stream, instance.tree_colliders);
                        continue;
                    }

                    // Key 50 is field 6: (6 << 3) | 2 = 50.
                    case 50:
                    {
                        // Repeated fields append in wire order, so list indexes follow the order
                        // in which Serialize wrote them.
                        instance.blobs.Add(BlobDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    // Keys 58 to 98 below follow the same append rule as key 50. Each entry is a
                    // separately framed sub-message read by its type's own length-delimited
                    // reader.
                    case 58:
                    {
                        instance.objectsCollider.Add(ObjectColliderDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    case 66:
                    {
                        instance.objectsDescrip.Add(ObjectDescripDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    case 74:
                    {
                        instance.colliders.Add(ColliderDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    case 82:
                    {
                        instance.objects.Add(ObjectDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    case 90:
                    {
                        instance.meshes.Add(MeshDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    case 98:
                    {
                        instance.materials.Add(MaterialDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    // Key 106 is field 13: (13 << 3) | 2 = 106.
                    case 106:
                    {
                        instance.textures.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    // Key 114 is field 14: (14 << 3) | 2 = 114.
                    case 114:
                    {
                        // Fields 13, 14, 15 and 16 all carry TextureDef. Only the field number
                        // decides whether an entry goes to textures, lightMaps, textures_dxt or
                        // textures_pvrtc.
                        instance.lightMaps.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    // Field 15 is the last field whose key fits in one byte. A varint byte carries
                    // seven bits, and (15 << 3) | 7 = 127 is the largest such key, while (16 << 3)
                    // | 2 = 130 already needs a second byte.
                    case 122:
                    {
                        instance.textures_dxt.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    // Every byte not matched above lands here, including any byte with the high
                    // bit set, which is the first byte of a longer key.
                    default:
                    {
                        // Field numbers 16 and above need a multi-byte varint key. For example,
                        // field 16 length-delimited is 130,1. ReadKey decodes the remaining bytes,
                        // using keyByte as the first byte.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        // Keys for fields 1 to 15 with an unexpected wire type also arrive here.
                        // For example, byte 10 is field 1 with wire type 2: key.Field is 1, no
                        // case below matches it, and the inner default skips it.
                        switch (key.Field)
                        {
                            case 0:
                                // A zero field number is never valid in this layout, so the read
                                // stops instead of guessing where the next field starts.
                                throw new IOException ("Invalid field id: 0, something went wrong in the stream");
                            // Fields 16 to 20 each test the wire type before reading, because the
                            // field number alone does not say how the value is framed on the wire.
                            case 16:
                            if(key.WireType == Wire.LengthDelimited)
                                {
                                    instance.textures_pvrtc.Add(TextureDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;
                            // Field 17 is read with ReadString rather than a sub-message reader,
                            // because Serialize writes each entry as raw UTF-8 bytes behind a
                            // length.
                            case 17:
                            if(key.WireType == Wire.LengthDelimited)
                                {
                                    // Each semantic type is a separate field-17 entry. Order and
                                    // duplicates are kept as read.
                                    instance.semanticTypes.Add(ProtocolParser.ReadString(stream));
                                    continue;
                                }
                                break;
                            case 18:
                            if(key.WireType == Wire.LengthDelimited)
                                {
                                    // Levels use the same length-delimited sub-message pattern as
                                    // fields 6 to 12. Only the two-byte key differs.
                                    instance.levels.Add(LevelDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;
                            // Field 19 is the only singular field whose key takes two bytes.
                            case 19:
                            if(key.WireType == Wire.LengthDelimited)
                                {
                                    if(instance.project_location == null)
                                        instance.project_location = SProjectLocation.DeserializeLengthDelimited(stream);
                                    else
                                        SProjectLocation.DeserializeLengthDelimited(stream, instance.project_location);
                                    continue;
                                }
                                break;
                            // Field 20 is the last known number. Any higher field number falls to
                            // the inner default and is skipped.
                            case 20:
                            if(key.WireType == Wire.LengthDelimited)
                                {
                                    instance.grids.Add(GridDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;
                            default:
                                // Unknown fields are skipped according to their wire type. Data
                                // written by a newer minor version still loads, but those fields
                                // are dropped.
                                ProtocolParser.SkipKey(stream, key);
                                break;
                        }
                        // This break leaves only the outer switch, and the while loop goes on with
                        // the next key.
                        break;
                    }
                }
            }
            // The loop exits only through the end-of-stream break or an exception, so reaching
            // this point means the stream was read to its end.
            return instance;
        }

        /// <summary>
        /// Same field handling as Deserialize(Stream, SceneDef), bounded by a varint length prefix
        /// so that the scene can sit inside a larger stream.
        /// </summary>
        public static SceneDef DeserializeLengthDelimited(Stream stream, SceneDef instance)
        {
            // Reset and list setup match the unframed reader. Any change to the field list has to
            // be made in all three readers and in Serialize, or scenes read through one entry
            // point will differ from those read through another.
            instance.major_version = 1;
            instance.minor_version = 0;
            if(instance.blobs == null)
                instance.blobs = new List<BlobDef>();
            if(instance.objectsCollider == null)
                instance.objectsCollider = new List<ObjectColliderDef>();
            if(instance.objectsDescrip == null)
                instance.objectsDescrip = new List<ObjectDescripDef>();
            if(instance.colliders == null)
                instance.colliders = new List<ColliderDef>();
            if(instance.objects == null)
                instance.objects = new List<ObjectDef>();
            if(instance.meshes == null)
                instance.meshes = new List<MeshDef>();
            if(instance.materials == null)
                instance.materials = new List<MaterialDef>();
            if(instance.textures == null)
                instance.textures = new List<TextureDef>();
            if(instance.lightMaps == null)
                instance.lightMaps = new List<TextureDef>();
            if (instance.textures_dxt == null)
                instance.textures_dxt = new List<TextureDef>();
            if (instance.textures_pvrtc == null)
                instance.textures_pvrtc = new List<TextureDef>();
            if (instance.semanticTypes == null)
                instance.semanticTypes = new List<string>();
            if(instance.levels == null)
                instance.levels = new List<LevelDef>();
            if(instance.grids == null)
                instance.grids = new List<GridDef>();
            // The limit is absolute, so the stream must support Position. For example, a prefix of
            // 100 read when Position is then 5 gives a limit of 105.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            // The limit check sits at the top of the loop, so a zero-length body reads nothing. A
            // prefix of 0 gives a limit equal to Position, the loop breaks at once, and the result
            // is a scene at 1.0 with empty lists.
            while (true)
            {
                // Reaching the limit exactly ends the message. Going past it means a nested field
                // ran over the declared length, which is reported as an error instead of reading
                // into the next message.
                if(stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // Inside a framed message, the stream ending before the limit means the data is
                // truncated.
                if (keyByte == -1)
                    throw new EndOfStreamException();

                // From here on the field dispatch is the same as in the unframed reader. Only the
                // stop conditions at the top of the loop differ.
                switch (keyByte)
                {
                    case 8:
                    {
                        instance.major_version = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    }

                    case 16:
                    {
                        instance.minor_version = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    }

                    // If reading a sub-message leaves Position beyond limit, the check at the top
                    // of the loop reports it on the next pass with InvalidOperationException.
                    case 26:
                    {
                        if(instance.environment == null)
                            instance.environment = EnvironmentDef.DeserializeLengthDelimited(stream);
                        else
                            EnvironmentDef.DeserializeLengthDelimited(stream, instance.environment);
                        continue;
                    }

                    case 34:
                    {
                        if(instance.tree_objects == null)
                            instance.tree_objects = TreeDef.DeserializeLengthDelimited(stream);
                        else
                            TreeDef.DeserializeLengthDelimited(stream, instance.tree_objects);
                        continue;
                    }

                    case 42:
                    {
                        if(instance.tree_colliders == null)
                            instance.tree_colliders = TreeDef.DeserializeLengthDelimited(stream);
                        else
                            TreeDef.DeserializeLengthDelimited(stream, instance.tree_colliders);
                        continue;
                    }

                    case 50:
                    {
                        instance.blobs.Add(BlobDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    case 58:
                    {
                        instance.objectsCollider.Add(ObjectColliderDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    case 66:
                    {
                        instance.objectsDescrip.Add(ObjectDescripDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    case 74:
                    {
                        instance.colliders.Add(ColliderDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    case 82:
                    {
                        instance.objects.Add(ObjectDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    case 90:
                    {
                        instance.meshes.Add(MeshDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    case 98:
                    {
                        instance.materials.Add(MaterialDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    case 106:
                    {
                        instance.textures.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    case 114:
                    {
                        instance.lightMaps.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    case 122:
                    {
                        instance.textures_dxt.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    default:
                    {
                        // Bytes read by ReadKey count against limit like any others. A key or
                        // value that runs past the limit is caught by the next loop check, which
                        // throws.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new IOException ("Invalid field id: 0, something went wrong in the stream");
                            case 16:
                            if(key.WireType == Wire.LengthDelimited)
                                {
                                    instance.textures_pvrtc.Add(TextureDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;
                            case 17:
                            if(key.WireType == Wire.LengthDelimited)
                                {
                                    instance.semanticTypes.Add(ProtocolParser.ReadString(stream));
                                    continue;
                                }
                                break;
                            case 18:
                            if(key.WireType == Wire.LengthDelimited)
                                {
                                    instance.levels.Add(LevelDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;
                            case 19:
                            if(key.WireType == Wire.LengthDelimited)
                                {
                                    if(instance.project_location == null)
                                        instance.project_location = SProjectLocation.DeserializeLengthDelimited(stream);
                                    else
                                        SProjectLocation.DeserializeLengthDelimited(stream, instance.project_location);
                                    continue;
                                }
                                break;
                            case 20:
                            if(key.WireType == Wire.LengthDelimited)
                                {
                                    instance.grids.Add(GridDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;
                            default:
                                // Skipped bytes advance Position just as read ones do, so when the
                                // data is well formed, unknown fields inside the frame still end
                                // exactly at limit.
                                ProtocolParser.SkipKey(stream, key);
                                break;
                        }
                        break;
                    }
                }
            }
            // A successful read leaves Position exactly at limit, so whatever follows the scene in
            // the same stream can be read next.
            return instance;
        }

        /// <summary>
        /// Same as the length-prefixed reader, except that the body length comes from the caller.
        /// The stream must support Position.
        /// </summary>
        public static SceneDef DeserializeLength(Stream stream, int length, SceneDef instance)
        {
            // Setup repeats that of the other two readers, so merging into an existing instance
            // appends to its lists here as well.
            instance.major_version = 1;
            instance.minor_version = 0;
            if(instance.blobs == null)
                instance.blobs = new List<BlobDef>();
            if(instance.objectsCollider == null)
                instance.objectsCollider = new List<ObjectColliderDef>();
            if(instance.objectsDescrip == null)
                instance.objectsDescrip = new List<ObjectDescripDef>();
            if(instance.colliders == null)
                instance.colliders = new List<ColliderDef>();
            if(instance.objects == null)
                instance.objects = new List<ObjectDef>();
            if(instance.meshes == null)
                instance.meshes = new List<MeshDef>();
            if(instance.materials == null)
                instance.materials = new List<MaterialDef>();
            if(instance.textures == null)
                instance.textures = new List<TextureDef>();
            if(instance.lightMaps == null)
                instance.lightMaps = new List<TextureDef>();
            if (instance.textures_dxt == null)
                instance.textures_dxt = new List<TextureDef>();
            if (instance.textures_pvrtc == null)
                instance.textures_pvrtc = new List<TextureDef>();
            if (instance.semanticTypes == null)
                instance.semanticTypes = new List<string>();
            if(instance.levels == null)
                instance.levels = new List<LevelDef>();
            if(instance.grids == null)
                instance.grids = new List<GridDef>();
            // For example, Position 40 with length 60 stops reading at 100.
            long limit = stream.Position + length;
            // A length of 0 makes limit equal to Position and ends the loop before any byte is
            // read. A negative length puts limit behind Position: with Position 40 and length -5,
            // the limit is 35 and the first check throws InvalidOperationException.
            while (true)
            {
                if(stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }
                // As in the prefixed reader, running out of stream before the caller's length is
                // reached is treated as truncated data.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 8:
                    {
                        instance.major_version = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    }

                    case 16:
                    {
                        instance.minor_version = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    }

                    case 26:
                    {
                        if(instance.environment == null)
                            instance.environment = EnvironmentDef.DeserializeLengthDelimited(stream);
                        else
                            EnvironmentDef.DeserializeLengthDelimited(stream, instance.environment);
                        continue;
                    }

                    case 34:
                    {
                        if(instance.tree_objects == null)
                            instance.tree_objects = TreeDef.DeserializeLengthDelimited(stream);
                        else
                            TreeDef.DeserializeLengthDelimited(stream, instance.tree_objects);
                        continue;
                    }

                    case 42:
                    {
                        if(instance.tree_colliders == null)
                            instance.tree_colliders = TreeDef.DeserializeLengthDelimited(stream);
                        else
                            TreeDef.DeserializeLengthDelimited(stream, instance.tree_colliders);
                        continue;
                    }

                    case 50:
                    {
                        instance.blobs.Add(BlobDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    case 58:
                    {
                        instance.objectsCollider.Add(ObjectColliderDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    case 66:
                    {
                        instance.objectsDescrip.Add(ObjectDescripDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    case 74:
                    {
                        instance.colliders.Add(ColliderDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    case 82:
                    {
                        instance.objects.Add(ObjectDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    case 90:
                    {
                        instance.meshes.Add(MeshDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    case 98:
                    {
                        instance.materials.Add(MaterialDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    case 106:
                    {
                        instance.textures.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    case 114:
                    {
                        instance.lightMaps.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    case 122:
                    {
                        instance.textures_dxt.Add(TextureDef.DeserializeLengthDelimited(stream));
                        continue;
                    }

                    default:
                    {
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new IOException ("Invalid field id: 0, something went wrong in the stream");
                            case 16:
                            if(key.WireType == Wire.LengthDelimited)
                                {
                                    instance.textures_pvrtc.Add(TextureDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;
                            case 17:
                            if(key.WireType == Wire.LengthDelimited)
                                {
                                    instance.semanticTypes.Add(ProtocolParser.ReadString(stream));
                                    continue;
                                }
                                break;
                            case 18:
                            if(key.WireType == Wire.LengthDelimited)
                                {
                                    instance.levels.Add(LevelDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;
                            case 19:
                            if(key.WireType == Wire.LengthDelimited)
                                {
                                    if(instance.project_location == null)
                                        instance.project_location = SProjectLocation.DeserializeLengthDelimited(stream);
                                    else
                                        SProjectLocation.DeserializeLengthDelimited(stream, instance.project_location);
                                    continue;
                                }
                                break;
                            case 20:
                            if(key.WireType == Wire.LengthDelimited)
                                {
                                    instance.grids.Add(GridDef.DeserializeLengthDelimited(stream));
                                    continue;
                                }
                                break;
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                break;
                        }
                        break;
                    }
                }
            }
            // Like the prefixed reader, a successful read leaves Position at limit, ready for the
            // caller's next item.
            return instance;
        }

        /// <summary>
        /// Writes versions first and then fields in ascending number order. Null singular fields
        /// and null lists are left out. An empty list writes nothing and reads back as an empty
        /// list, not null.
        /// </summary>
        public static void Serialize(Stream stream, SceneDef instance)
        {
            // Versions are always written, even at their default values, so a reader never has to
            // rely on the 1.0 default.
            stream.WriteByte(8);
            // A negative int cast to ulong is written as a ten-byte varint and reads back as the
            // same int after the cast.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.major_version);
            // Field 2 uses key 16 in the same varint form. A scene at the current 1.1 therefore
            // begins with the four bytes 8, 1, 16, 1.
            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.minor_version);
            // Field 3. A null environment writes nothing, so a reader leaves its own environment
            // property as it was.
            if(instance.environment != null)
            {
                stream.WriteByte(26);
                // Each sub-message is written to a scratch buffer first, because its byte length
                // must precede it on the wire.
                using (var ms = new MemoryStream())
                {
                    EnvironmentDef.Serialize(ms, instance.environment);
                    // The byte count is cast to uint for the prefix and to int for Write, so a
                    // single sub-message has to stay below 2 GiB to be written whole.
                    uint varIntLength = (uint)ms.Length;
                    // WriteUInt32 writes the count as a varint. A 300-byte body gives the two
                    // bytes 172, 2: the low seven bits, 44, with the continuation bit set, then
                    // 300 >> 7 = 2.
                    ProtocolParser.WriteUInt32(stream, varIntLength);
                    // GetBuffer returns the internal array without copying. That array can be
                    // longer than the data, so only Length bytes are written.
                    stream.Write(ms.GetBuffer(), 0, (int)varIntLength);
                }
            }
            // The two trees are told apart only by keys 34 and 42. Swapping those key bytes here
            // would swap tree_objects and tree_colliders on reload.
            if(instance.tree_objects != null)
            {
                stream.WriteByte(34);
                using (var ms = new MemoryStream())
                {
                    TreeDef.Serialize(ms, instance.tree_objects);
                    uint varIntLength = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, varIntLength);
                    stream.Write(ms.GetBuffer(), 0, (int)varIntLength);
                }
            }
            if(instance.tree_colliders != null)
            {
                stream.WriteByte(42);
                using (var ms = new MemoryStream())
                {
                    TreeDef.Serialize(ms, instance.tree_colliders);
                    uint varIntLength = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, varIntLength);
                    stream.Write(ms.GetBuffer(), 0, (int)varIntLength);
                }
            }
            // Each list element gets its own key and length prefix. A list of three blobs writes
            // key 50 three times, each followed by that blob's length and bytes.
            if(instance.blobs != null)
            {
                foreach(BlobDef element in instance.blobs)
                {
                    stream.WriteByte(50);
                    // A new MemoryStream per element keeps each prefix equal to the size of that
                    // one element.
                    using (var ms = new MemoryStream())
                    {
                        BlobDef.Serialize(ms, element);
                        uint varIntLength = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, varIntLength);
                        stream.Write(ms.GetBuffer(), 0, (int)varIntLength);
                    }
                }
            }
            if(instance.objectsCollider != null)
            {
                foreach(ObjectColliderDef element in instance.objectsCollider)
                {
                    stream.WriteByte(58);
                    using (var ms = new MemoryStream())
                    {
                        ObjectColliderDef.Serialize(ms, element);
                        uint varIntLength = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, varIntLength);
                        stream.Write(ms.GetBuffer(), 0, (int)varIntLength);
                    }
                }
            }
            if(instance.objectsDescrip != null)
            {
                foreach(ObjectDescripDef element in instance.objectsDescrip)
                {
                    stream.WriteByte(66);
                    using (var ms = new MemoryStream())
                    {
                        ObjectDescripDef.Serialize(ms, element);
                        uint varIntLength = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, varIntLength);
                        stream.Write(ms.GetBuffer(), 0, (int)varIntLength);
                    }
                }
            }
            if(instance.colliders != null)
            {
                foreach(ColliderDef element in instance.colliders)
                {
                    stream.WriteByte(74);
                    using (var ms = new MemoryStream())
                    {
                        ColliderDef.Serialize(ms, element);
                        uint varIntLength = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, varIntLength);
                        stream.Write(ms.GetBuffer(), 0, (int)varIntLength);
                    }
                }
            }
            if(instance.objects != null)
            {
                foreach(ObjectDef element in instance.objects)
                {
                    stream.WriteByte(82);
                    using (var ms = new MemoryStream())
                    {
                        ObjectDef.Serialize(ms, element);
                        uint varIntLength = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, varIntLength);
                        stream.Write(ms.GetBuffer(), 0, (int)varIntLength);
                    }
                }
            }
            if(instance.meshes != null)
            {
                foreach(MeshDef element in instance.meshes)
                {
                    stream.WriteByte(90);
                    using (var ms = new MemoryStream())
                    {
                        MeshDef.Serialize(ms, element);
                        uint varIntLength = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, varIntLength);
                        stream.Write(ms.GetBuffer(), 0, (int)varIntLength);
                    }
                }
            }
            if(instance.materials != null)
            {
                foreach(MaterialDef element in instance.materials)
                {
                    stream.WriteByte(98);
                    using (var ms = new MemoryStream())
                    {
                        MaterialDef.Serialize(ms, element);
                        uint varIntLength = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, varIntLength);
                        stream.Write(ms.GetBuffer(), 0, (int)varIntLength);
                    }
                }
            }
            if(instance.textures != null)
            {
                foreach(TextureDef element in instance.textures)
                {
                    stream.WriteByte(106);
                    using (var ms = new MemoryStream())
                    {
                        TextureDef.Serialize(ms, element);
                        uint varIntLength = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, varIntLength);
                        stream.Write(ms.GetBuffer(), 0, (int)varIntLength);
                    }
                }
            }
            // Light maps go under key 114, the field-14 key. The case 114 in each reader must stay
            // paired with this list.
            if(instance.lightMaps != null)
            {
                foreach(TextureDef element in instance.lightMaps)
                {
                    stream.WriteByte(114);
                    using (var ms = new MemoryStream())
                    {
                        TextureDef.Serialize(ms, element);
                        uint varIntLength = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, varIntLength);
                        stream.Write(ms.GetBuffer(), 0, (int)varIntLength);
                    }
                }
            }
            // Key 122 is the last one-byte key. The pvrtc list that follows is field 16 and so
            // needs the two-byte form.
            if (instance.textures_dxt != null)
            {
                foreach(var element in instance.textures_dxt)
                {
                    stream.WriteByte(122);
                    using (var ms = new MemoryStream())
                    {
                        TextureDef.Serialize(ms, element);
                        uint varIntLength = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, varIntLength);
                        stream.Write(ms.GetBuffer(), 0, (int)varIntLength);
                    }
                }
            }
            if (instance.textures_pvrtc != null)
            {
                foreach(var element in instance.textures_pvrtc)
                {
                    // Field 16 no longer fits a one-byte key. (16 << 3) | 2 = 130, which as a
                    // varint is 130 then 1.
                    stream.Write (new byte[] { 130,  1 }, 0, 2);
                    using (var ms = new MemoryStream())
                    {
                        TextureDef.Serialize(ms, element);
                        uint varIntLength = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, varIntLength);
                        stream.Write(ms.GetBuffer(), 0, (int)varIntLength);
                    }
                }
            }
            if (instance.semanticTypes != null)
            {
                foreach(var element in instance.semanticTypes)
                {
                    // This is the field-17 key: (17 << 3) | 2 = 138, written as 138, 1. WriteBytes
                    // adds the length prefix before the UTF-8 bytes.
                    stream.Write (new byte[] { 138, 1 }, 0, 2);
                    // WriteBytes is given the UTF-8 byte array, so the prefix counts bytes, not
                    // characters. For example, "aé" is two characters but three bytes, giving a
                    // prefix of 3.
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(element));
                }
            }
            if(instance.levels != null)
            {
                foreach(LevelDef element in instance.levels)
                {
                    // This is the field-18 key: (18 << 3) | 2 = 146, written as 146, 1.
                    stream.Write (new byte[] { 146,  1 }, 0, 2);
                    using (var ms = new MemoryStream())
                    {
                        LevelDef.Serialize(ms, element);
                        uint varIntLength = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, varIntLength);
                        stream.Write(ms.GetBuffer(), 0, (int)varIntLength);
                    }
                }
            }
            // project_location is written at most once, since it is a single object rather than a
            // list.
            if(instance.project_location != null)
            {
                // This is the field-19 key: (19 << 3) | 2 = 154, written as 154, 1.
                stream.Write (new byte[] { 154,  1 }, 0, 2);
                using (var ms = new MemoryStream())
                {
                    SProjectLocation.Serialize(ms, instance.project_location);
                    uint varIntLength = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, varIntLength);
                    stream.Write(ms.GetBuffer(), 0, (int)varIntLength);
                }
            }
            // Readers route entries purely by field number. A new field therefore needs a new
            // number above 20, with matching cases in all three readers, because reusing a number
            // would send old data into the new field.
            if(instance.grids != null)
            {
                foreach(GridDef element in instance.grids)
                {
                    // This is the field-20 key: (20 << 3) | 2 = 162, written as 162, 1.
                    stream.Write (new byte[] { 162,  1 }, 0, 2);
                    using (var ms = new MemoryStream())
                    {
                        GridDef.Serialize(ms, element);
                        uint varIntLength = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, varIntLength);
                        stream.Write(ms.GetBuffer(), 0, (int)varIntLength);
                    }
                }
            }
        }

        /// <summary>
        /// The result has no length prefix. Read it with Deserialize(byte[]), not
        /// DeserializeLengthDelimited.
        /// </summary>
        public static byte[] SerializeToBytes(SceneDef instance)
        {
            // ToArray returns a copy trimmed to the written length, unlike the GetBuffer calls in
            // Serialize, whose arrays may carry unused capacity.
            using (var ms = new MemoryStream())
            {
                SceneDef.Serialize(ms, instance);
                // Returning inside the using block still disposes the stream after the array has
                // been made.
                return ms.ToArray();
            }
        }

    }
}
