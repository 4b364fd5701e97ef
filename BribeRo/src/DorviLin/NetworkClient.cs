/*
 * Keeps a per-user snapshot of network user fields and turns changes into JSON deltas, and routes
 * incoming operation messages to camera-sharing handlers. NetworkClient overrides CreateUser so
 * that every user the base client builds is a NetworkUserExt, and the join, leave, sync and
 * local-state hooks rely on that cast before calling update. update compares the live properties
 * with cached copies, writes only the changed fields into a JsonData, and returns whether anything
 * changed. _OpEvent decodes an operation code and an optional user id, resolves the user in the
 * current room, and dispatches to the matching operation.
 */
using System;
using amazon.lib.Notifier;
using LitJson;
using DorviLin;
using Notifier.protocol;

namespace DorviLin
{
    /// <summary>
    /// Adds cached copies of the NetworkUser properties so that repeated update calls can report
    /// only what changed since the last call.
    /// </summary>
    class NetworkUserExt : NetworkUser
    {
        /// <summary>
        /// Key names used in the delta JSON; userId is public because _OpEvent reads the same key
        /// from incoming messages.
        /// </summary>
        public const string userId = "userId";
        const string isLocal = "isLocal";
        const string firstName = "firstName";
        const string lastName = "lastName";
        const string cameraShare_StatePrev = "cameraShare_StatePrev";
        public const string cameraShare_State = "cameraShare_State";
        const string cameraShare_Master = "cameraShare_Master";
        const string cameraShare_JoinRequests = "cameraShare_JoinRequests";
        const string cameraShare_Slaves = "cameraShare_Slaves";
        const string cameraShare_SwapRequest = "cameraShare_SwapRequest";

        /// <summary>
        /// Values last seen by update; they start at their type defaults, so on the first update
        /// every non-default property shows up as changed.
        /// </summary>
        public string _UserId;
        public bool _IsLocal;
        public string _FirstName;
        public string _LastName;
        public CameraShareState _CameraShare_StatePrev;
        public CameraShareState _CameraShare_State;
        public NetworkUser _CameraShare_Master;
        public int _CameraShare_JoinRequests;
        public int _CameraShare_Slaves;
        public bool _CameraShare_SwapRequest;

        /// <summary>
        /// Each property is compared with its cached copy, and on a difference the cache is updated
        /// and the new value is put into data under its key. For example, FirstName going from
        /// "Ann" to "Bo" yields {firstName:"Bo"} and returns true, and an immediate second call
        /// returns false with empty data.
        /// </summary>
        public bool update(out JsonData data)
        {
            var isDirty = false;
            data = new JsonData();

            // A user without an id is not tracked: data stays empty, the caches are left
            // untouched, and the result is false.
            if (string.IsNullOrEmpty(UserId))
            {
                return false;
            }

            if (_UserId != UserId)
            {
                _UserId = UserId;
                data[userId] = UserId;
                isDirty = true;
            }

            if (_IsLocal != IsLocal)
            {
                _IsLocal = IsLocal;
                data[isLocal] = IsLocal;
                isDirty = true;
            }

            if (_FirstName != FirstName)
            {
                _FirstName = FirstName;
                data[firstName] = FirstName;
                isDirty = true;
            }

            if (_LastName != LastName)
            {
                _LastName = LastName;
                data[lastName] = LastName;
                isDirty = true;
            }

            // Enum states are sent as their integer values.
            if (_CameraShare_StatePrev != CameraShare_StatePrev)
            {
                _CameraShare_StatePrev = CameraShare_StatePrev;
                data[cameraShare_StatePrev] = (int)CameraShare_StatePrev;
                isDirty = true;
            }

            if (_CameraShare_State != CameraShare_State)
            {
                _CameraShare_State = CameraShare_State;
                data[cameraShare_State] = (int)CameraShare_State;
                isDirty = true;
            }

            // The master is compared by reference but sent by its UserId, or as an empty string
            // when there is no master.
            if (_CameraShare_Master != CameraShare_Master)
            {
                _CameraShare_Master = CameraShare_Master;
                data[cameraShare_Master] = CameraShare_Master != null ? CameraShare_Master.UserId : "";
                isDirty = true;
            }

            if (_CameraShare_JoinRequests != CameraShare_JoinRequests)
            {
                _CameraShare_JoinRequests = CameraShare_JoinRequests;
                data[cameraShare_JoinRequests] = CameraShare_JoinRequests;
                isDirty = true;
            }

            if (_CameraShare_Slaves != CameraShare_Slaves)
            {
                _CameraShare_Slaves = CameraShare_Slaves;
                data[cameraShare_Slaves] = CameraShare_Slaves;
                isDirty = true;
            }

            if (_CameraShare_SwapRequest != CameraShare_SwapRequest)
            {
                _CameraShare_SwapRequest = CameraShare_SwapRequest;
                data[cameraShare_SwapRequest] = CameraShare_SwapRequest;
                isDirty = true;
            }

            return isDirty;
        }

        public NetworkUserExt(string userId, string firstName, string lastName, string avatarUrl, string eMail)
            : base(userId, firstName, lastName, avatarUrl, eMail)
        {

        }
    }

    /// <summary>
    /// Network client whose users are NetworkUserExt instances; the state hooks call update on
    /// those users to keep their cached snapshots in step.
    /// </summary>
    class NetworkClient : NetworkBaseClient
    {
        /// <summary>
        /// Yields null when the shared base Instance is not a NetworkClient.
        /// </summary>
        public static NetworkClient Client { get { return Instance as NetworkClient; } }

        public enum _OnCmd
        {
            OnNetworkUser_SyncStates = 0,

            OnNetworkUser_Joined,
            OnNetworkUser_Leaved,
            OnNetworkUser_Sync,
            
            OnCameraShare_LocalUser_State,
            OnCameraShare_RequestJoin,
            OnCameraShare_AnswerJoin_Ok,
            OnCameraShare_AnswerJoin_Cancel,
            OnCameraShare_RequestSwap,
            OnCameraShare_AnswerSwap_Ok,
            OnCameraShare_AnswerSwap_Cancel,

            OnSetCameraControl,
            OnGetCameraPosition
        };

        public enum _OpCmd
        {
            OpCameraShare_Request_Join = 0,
            OpCameraShare_Answer_Join_Cancel,
            OpCameraShare_Request_Swap,
            OpCameraShare_Answer_Swap_Cancel,
            OpCameraShare_JoinToMaster,
            OpCameraShare_BreakFromMaster,
            OpCameraShare_BreakSlave,
            OpCameraShare_BreakMaster,
            OpCameraShare_SwapSlave,

            OpCameraPosition,
        };

        const string onCmd = "onCmd";
        const string opCmd = "opCmd";

        const string remoteControl = "remote";
        const string cameraPosition = "campos";

        float[] cameraPos = null;

        /// <summary>
        /// Factory used by the base client; the `as NetworkUserExt` casts in this class depend on
        /// every user being created here.
        /// </summary>
        public override NetworkUser CreateUser(string userId, string firstName, string lastName, string avatarUrl, string eMail)
        {
            return new NetworkUserExt(userId, firstName, lastName, avatarUrl, eMail);
        }

        /// <summary>
        /// Calls update only to refresh the user's cached snapshot; the resulting delta is not used
        /// here.
        /// </summary>
        protected override void OnNetworkUser_Joined(NetworkUser user)
        {
            NetworkUserExt u = user as NetworkUserExt;

            if (!string.IsNullOrEmpty(u.UserId))
            {
                JsonData json;
                u.update(out json);
            }
        }

        protected override void OnNetworkUser_Leaved(NetworkUser user)
        {
            NetworkUserExt u = user as NetworkUserExt;

            if (!string.IsNullOrEmpty(u.UserId))
            {
                JsonData json;
                u.update(out json);
            }
        }

        /// <summary>
        /// Refreshes the snapshot of every user in the current room, and does nothing when there is
        /// no room.
        /// </summary>
        protected override void OnNetworkUser_SyncStates()
        {
            if (CurrentEvvirelRoom != null)
            {
                foreach (var _user in CurrentEvvirelRoom.Users.Values)
                {
                    NetworkUserExt user = _user as NetworkUserExt;

                    JsonData json;
                    user.update(out json);
                }
            }
        }

        /// <summary>
        /// The message must carry an integer under opCmd. The userId key is optional: user stays
        /// null when it is absent, when there is no room, or when the id is not in the room's user
        /// table.
        /// </summary>
        internal protected void _OpEvent(JsonData data)
        {
            _OpCmd cmd = (_OpCmd)data[opCmd].GetInt();

            string userId = null;
            NetworkUser user = null;

            if (data.TryGetValue(NetworkUserExt.userId, out userId) && CurrentEvvirelRoom != null)
            {
                CurrentEvvirelRoom.Users.TryGetValue(userId, out user);
            }

            switch (cmd)
            {
                // After a join or swap request, every user's snapshot is resynced because the
                // request may change states on several users.
                case _OpCmd.OpCameraShare_Request_Join:
                    OpCameraShare_Request_Join(user);
                    OnNetworkUser_SyncStates();
                    break;

                case _OpCmd.OpCameraShare_Answer_Join_Cancel:
                    OpCameraShare_Answer_Join_Cancel(user);
                    break;

                case _OpCmd.OpCameraShare_Request_Swap:
                    OpCameraShare_Request_Swap(user);
                    OnNetworkUser_SyncStates();
                    break;

                case _OpCmd.OpCameraShare_Answer_Swap_Cancel:
                    OpCameraShare_Answer_Swap_Cancel(user);
                    break;

                case _OpCmd.OpCameraShare_JoinToMaster:
                    OpCameraShare_JoinToMaster(user);
                    break;

                case _OpCmd.OpCameraShare_BreakFromMaster:
                    OpCameraShare_BreakFromMaster(user);
                    break;

                case _OpCmd.OpCameraShare_BreakSlave:
                    OpCameraShare_BreakSlave(user);
                    break;

                // Breaking the master needs no target user.
                case _OpCmd.OpCameraShare_BreakMaster:
                    OpCameraShare_BreakMaster();
                    break;

                case _OpCmd.OpCameraShare_SwapSlave:
                    OpCameraShare_SwapSlave(user);
                    break;

                // The position operation receives the whole message instead of a resolved user.
                case _OpCmd.OpCameraPosition:
                    OpCameraPosition(data);
                    break;

                // Unknown operation codes are ignored.
                default:
                    break;
            }
        }

        /// <summary>
        /// Syncs only the local user's snapshot when its camera-share state changes; the state
        /// argument is not read.
        /// </summary>
        protected override void OnCameraShare_LocalUser_State(NetworkUser.CameraShareState state)
        {
            NetworkUserExt u = LocalUser as NetworkUserExt;

            JsonData json;
            u.update(out json);
        }

        protected override void OnCameraShare_RequestJoin(NetworkUser master)
        {
        }

        protected override void OnCameraShare_AnswerJoin_Ok(NetworkUser slave)
        {

        }

        protected override void OnCameraShare_AnswerJoin_Cancel(NetworkUser slave)
        {

        }

        protected override void OnCameraShare_RequestSwap(NetworkUser slave)
        {

        }

        protected override void OnCameraShare_AnswerSwap_Ok(NetworkUser master)
        {

        }

        protected override void OnCameraShare_AnswerSwap_Cancel(NetworkUser master)
        {

        }

        protected override void OnSetCameraControl(bool bRemoteControl)
        {
        }

        protected override void OnGetCameraPosition(float[] raw)
        {
        }

        void OpCameraPosition(JsonData args)
        {

        }

        protected override void OnPostCameraPosition()
        {
            if (cameraPos == null)
                return;

            PostCameraPosition(cameraPos);
        }

        protected override bool IsConnectionEnable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the local player's window id and editor flag, then adds the remote-modifier mask,
        /// the turn, zoom and roll speeds, the index and the step sum as custom properties with
        /// their starting values.
        /// </summary>
        public NetworkClient()
        {
            LocalEvvirelPlayer.CustomProperties[(int)amazon.lib.EPropertyKey.METACAM_WINDOW_ID].asInt.val = 1;
            LocalEvvirelPlayer.Flags = ActorFlag.Editor;

            var maskRemote_CheckPos_Turn_Zoom = new Byte[] { 255, 255, 255, 255, 255, 255, 255, 255 };
            LocalEvvirelPlayer.CustomProperties.Add((int)amazon.lib.EPropertyKey.METACAM_MASK_REMOTE_MODIFIER, new Notifier.protocol.Obj(maskRemote_CheckPos_Turn_Zoom));
            LocalEvvirelPlayer.CustomProperties.Add((int)amazon.lib.EPropertyKey.METACAM_SPEED_TURN, new Notifier.protocol.Obj(60.0f));
            LocalEvvirelPlayer.CustomProperties.Add((int)amazon.lib.EPropertyKey.METACAM_SPEED_ZOOM, new Notifier.protocol.Obj(1000.0f));
            LocalEvvirelPlayer.CustomProperties.Add((int)amazon.lib.EPropertyKey.METACAM_SPEED_ROLL, new Notifier.protocol.Obj(5.5f));
            LocalEvvirelPlayer.CustomProperties.Add((int)amazon.lib.EPropertyKey.METACAM_INDEX, new Notifier.protocol.Obj(-1));
            LocalEvvirelPlayer.CustomProperties.Add((int)amazon.lib.EPropertyKey.METACAM_SUM_STEPS, new Notifier.protocol.Obj(0));
        }
    }
}
