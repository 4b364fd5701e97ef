/*
 * Holds one actor's properties in two forms: a dictionary of Obj values keyed by integers, and
 * typed fields copied from the well-known keys. The constructor seeds default entries and then
 * merges any received properties through CacheProperties. SetCustomProperties writes to the local
 * dictionary first and then sends the batch through Client.OpProps. The flag views and IsSlave are
 * derived from Flags and MasterCameraActorID. When this actor holds the Master flag and is the
 * local player's camera master, CacheProperties also passes view settings on to the Client's
 * update callbacks.
 */
using Notifier.protocol;
using System;
using System.Collections.Generic;
using WebSocketSharp;

namespace amazon.lib.Notifier {
    public class EvvirelPlayer {
        #region Properties
        /// <summary>
        /// Backing field for ID. Only changeLocalID changes it after construction.
        /// </summary>
        private int actorID;
        public int ID {
            get { return actorID; }
        }
        /// <summary>
        /// May be null. Both catch blocks check it before logging, and CacheProperties dereferences
        /// it only inside the try.
        /// </summary>
        protected internal NetworkBaseClient Client { get; set; }
        public Dictionary<int, Obj> CustomProperties { get; private set; }
        public string NickName { get; protected internal set; }
        /// <summary>
        /// The public setter does not write to CustomProperties[2], so setting Flags directly
        /// leaves the cached key 2 as it was. Only CacheProperties copies key 2 into Flags.
        /// </summary>
        public ActorFlag Flags { get; set; }
        public int MasterCameraActorID { get; protected internal set; }
        public string FirstName { get; protected internal set; }
        public string LastName { get; protected internal set; }
        public string AvatarUrl { get; protected internal set; }
        public string EMail { get; protected internal set; }
        /// <summary>
        /// Fixed at construction. changeLocalID checks it, and EvvirelRoom uses it to choose
        /// Client.LocalUser instead of creating a new user.
        /// </summary>
        public readonly bool IsLocal;
        public bool IsEditor {
            // Each of these checks tests a single bit, so they combine freely. For example, Flags
            // set to Master | Editor makes both IsMaster and IsEditor true.
            get { return (Flags & ActorFlag.Editor) != 0; }
        }
        public bool IsDublicate {
            get { return (Flags & ActorFlag.Dublicate) != 0; }
        }
        public bool IsIgnore {
            get { return (Flags & ActorFlag.Ignore) != 0; }
        }
        public bool IsMaster {
            get { return (Flags & ActorFlag.Master) != 0; }
        }
        public bool IsDisableCameraShare {
            get { return (Flags & ActorFlag.DisableCameraShare) != 0; }
        }
        public bool IsSlave {
            // Zero means this player follows no one, so actor id 0 cannot serve as a camera
            // master.
            get { return MasterCameraActorID != 0; }
        }
        public bool CameraShare_slaveJoinRequest;
        #endregion Properties
        /// <summary>
        /// Passes null properties, so the player keeps only the default entries and the empty
        /// names.
        /// </summary>
        protected internal EvvirelPlayer(NetworkBaseClient client, int actorID, bool isLocal) : this(client, actorID, isLocal, null) {}
        protected internal EvvirelPlayer(NetworkBaseClient client, int actorID, bool isLocal, Dictionary<int, Obj> playerProperties) {
            this.Client = client;
            this.actorID = actorID;
            this.IsLocal = isLocal;
            this.CustomProperties = new Dictionary<int, Obj>();
            // The names start as empty strings, so keys 1, 12 and 13 hold empty strings. AvatarUrl
            // and EMail stay null, matching the null values under keys 20 and 21.
            this.NickName = string.Empty;
            this.FirstName = string.Empty;
            this.LastName = string.Empty;
            // Keys follow the same numbering CacheProperties reads: 1 nickname, 2 flags, 3 master
            // camera actor, 12 and 13 names, 20 avatar, 21 e-mail.
            this.CustomProperties.Add(1, new Obj(this.NickName));
            // Flags 0 means no bit is set. A master camera id of 0 makes IsSlave false.
            this.CustomProperties.Add(2, new Obj(0));
            this.CustomProperties.Add(3, new Obj(0));
            this.CustomProperties.Add(12, new Obj(this.FirstName));
            this.CustomProperties.Add(13, new Obj(this.LastName));
            this.CustomProperties.Add(20, new Obj((string)null));
            this.CustomProperties.Add(21, new Obj((string)null));
            // This key has no typed field, so it lives only in the dictionary.
            this.CustomProperties.Add((int)EPropertyKey.METACAM_WINDOW_ID, new Obj(0));
            // Defaults are added first so every standard key exists even when playerProperties is
            // null; incoming values then overwrite them.
            this.CacheProperties(playerProperties);
        }
        /// <summary>
        /// Updates the local cache before sending, so readers see the new values even if OpProps
        /// throws; any exception is logged and swallowed.
        /// </summary>
        public void SetCustomProperties(Dictionary<int, Obj> properties) {
            // A null properties argument throws inside the try. The exception is logged and
            // nothing is cached or sent.
            try {
                foreach (int key in properties.Keys) {
                    // The indexer adds new keys and overwrites existing ones, but the typed fields
                    // are not refreshed here. For example, sending {1: "Ann"} changes
                    // CustomProperties[1] while NickName keeps its old value.
                    this.CustomProperties[key] = properties[key];
                }
                // This runs after the cache loop. If Client is null, the resulting exception is
                // logged through Log.Write and the cached values stay.
                Client.OpProps(properties);
            } catch (Exception e) {
                if (Client != null) {
                    Client.DebugMsg(LogLevel.Error, $"{e.ToString()}");
                } else {
                    Log.Write("EvvirelPlayer.Client == null: {0}", e.ToString());
                }
            }
        }
        /// <summary>
        /// Copies every received key into CustomProperties, then refreshes the typed fields from
        /// the known keys; keys that are absent leave those fields unchanged. Null input is
        /// ignored.
        /// </summary>
        protected internal void CacheProperties(Dictionary<int, Obj> properties) {
            // Returning early on null lets the three-argument constructor accept a missing
            // dictionary.
            if (properties == null) { return; }
            try {
                foreach (int key in properties.Keys) {
                    this.CustomProperties[key] = properties[key];
                }
                // Nickname
                if (properties.ContainsKey(1)) {
                    this.NickName = properties[1].asString;
                }
                // Flags
                if (properties.ContainsKey(2)) {
                    // The integer is cast bit for bit, so unknown bits are kept in Flags.
                    this.Flags = (ActorFlag)properties[2].asInt.val;
                }
                // MasterCameraActorID
                if (properties.ContainsKey(3)) {
                    // Receiving 0 here turns IsSlave off.
                    this.MasterCameraActorID = properties[3].asInt.val;
                }
                // FirstName
                if (properties.ContainsKey(12)) {
                    this.FirstName = properties[12].asString;
                }
                // LastName
                if (properties.ContainsKey(13)) {
                    this.LastName = properties[13].asString;
                }
                // AvatarUrl
                if (properties.ContainsKey(20)) {
                    this.AvatarUrl = properties[20].asString;
                }
                // EMail
                if (properties.ContainsKey(21)) {
                    this.EMail = properties[21].asString;
                }
                // Master?
                if (this.IsMaster && Client.LocalEvvirelPlayer.MasterCameraActorID == ID) {
                    // Semantics
                    if (properties.ContainsKey(11)) {
                        // This block runs only when IsMaster is true and the local player's
                        // MasterCameraActorID equals this ID. Flags were already updated above
                        // from the same batch, so one batch can set the Master flag and the view
                        // keys together. If Client is null, the exception is caught after the
                        // cache updates have been done.
                        byte[] EncodedTable = properties[11].asBytes;
                        Client.OnUpdateSemanticsTable(EncodedTable);
                    }
                    // FOV
                    if (properties.ContainsKey(14)) {
                        // Each callback fires only if its key is present. If one throws, the
                        // callbacks after it are skipped, but all keys are already cached.
                        float FOV = properties[14].asFloat.val;
                        Client.OnUpdateFOV(FOV);
                    }
                    // VisibilityDistance
                    if (properties.ContainsKey(15)) {
                        float d = properties[15].asFloat.val;
                        Client.OnUpdateVisibilityDistance(d);
                    }
                    // CameraHeight
                    if (properties.ContainsKey(16)) {
                        float h = properties[16].asFloat.val;
                        Client.OnUpdateCameraHeight(h);
                    }
                    // BacklightObject
                    if (properties.ContainsKey(17)) {
                        int BacklightObject = properties[17].asInt.val;
                        Client.OnUpdateBacklightObject(BacklightObject);
                    }
                    // BackLightObjects
                    if (properties.ContainsKey(24)) {
                        // Key 24 is handled before 18, so the callbacks fire in the order written
                        // here, not in key order.
                        byte[] EncodedOds = properties[24].asBytes;
                        Client.OnUpdateBacklightObjects(EncodedOds);
                    }
                    // ShowObjectInfo
                    if (properties.ContainsKey(18)) {
                        int ObjectInfo = properties[18].asInt.val;
                        Client.OnUpdateShowObjectInfo(ObjectInfo);
                    }
                    // Clipping
                    if (properties.ContainsKey(19)) {
                        byte[] EncodedPlanes = properties[19].asBytes;
                        Client.OnUpdateClipping(EncodedPlanes);
                    }
                    // SheetPort
                    if (properties.ContainsKey(22)) {
                        byte[] EncodedSheets = properties[22].asBytes;
                        Client.OnUpdateSheetPort(EncodedSheets);
                    }
                    // SheetPortPosition
                    if (properties.ContainsKey(23)) {
                        byte[] EncodedPositions = properties[23].asBytes;
                        Client.OnUpdateSheetPortPosition(EncodedPositions);
                    }
                    // IsolatedObject
                    if (properties.ContainsKey(25)) {
                        // Read through asBool.val, unlike the integer and float keys.
                        bool Isolate = properties[25].asBool.val;
                        Client.OnUpdateIsolate(Isolate);
                    }
                }
            } catch (Exception e) {
                if (Client != null) {
                    // The exception text goes to the client's error log and the method returns
                    // normally.
                    Client.DebugMsg(LogLevel.Error, $"{e.ToString()}");
                } else {
                    Log.Write("EvvirelPlayer.Client == null: {0}", e.ToString());
                }
            }
        }
        /// <summary>
        /// Only the local player's id can change; calls on remote players do nothing. The room
        /// dictionaries are keyed by the old id and are not updated here.
        /// </summary>
        protected internal void changeLocalID(int newID) {
            if (this.IsLocal) {
                // Only the field changes. CustomProperties has no id entry to update.
                this.actorID = newID;
            }
        }
    }
}
