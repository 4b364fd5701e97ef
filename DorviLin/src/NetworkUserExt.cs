/*
 * Builds change-only JSON updates for a network user by comparing the current base-class
 * properties against a cache of last-sent values held in the underscore fields. Each update call
 * walks the fields in a fixed order, copies every changed value into the cache and writes it into
 * the JSON under its key. Values are recorded as sent inside update itself, so whatever data a
 * call returns is the only record of that change. Nothing is sent until the base UserId is
 * non-empty.
 */
using System.IO.Pipes;
using System.Security.Principal;
using amazon.lib;
using ralveto;
using vim;

namespace DorviLin
{
    /// <summary>
    /// Keeps the last values sent for each field, so update can emit only what changed since the
    /// previous call.
    /// </summary>
    class NetworkUserExt : amazon.lib.Notifier.NetworkUser
    {
        /// <summary>
        /// JSON key names for the update payload; only userId and cameraShare_State are public.
        /// </summary>
        public const string userId = "userId";
        private const string isLocal = "isLocal";
        private const string firstName = "firstName";
        private const string lastName = "lastName";
        private const string cameraShare_StatePrev = "cameraShare_StatePrev";
        public const string cameraShare_State = "cameraShare_State";
        private const string cameraShare_Master = "cameraShare_Master";
        private const string cameraShare_JoinRequests = "cameraShare_JoinRequests";
        private const string cameraShare_Slaves = "cameraShare_Slaves";
        private const string cameraShare_SwapRequest = "cameraShare_SwapRequest";

        /// <summary>
        /// Last-sent cache, starting at type defaults (null, false, 0, the default enum value);
        /// writing to these from outside changes what the next update treats as changed.
        /// </summary>
        public string _UserId;
        public bool _IsLocal;
        public string _FirstName;
        public string _LastName;
        public amazon.lib.Notifier.NetworkUser.CameraShareState _CameraShare_StatePrev;
        public amazon.lib.Notifier.NetworkUser.CameraShareState _CameraShare_State;
        public amazon.lib.Notifier.NetworkUser _CameraShare_Master;
        public int _CameraShare_JoinRequests;
        public int _CameraShare_Slaves;
        public bool _CameraShare_SwapRequest;

        /// <summary>
        /// Fills data with only the changed fields and records them as sent. Returns true if
        /// anything changed. A user with an empty UserId is skipped entirely and reports no change.
        /// </summary>
        public bool update(out LitJson.JsonData data)
        {
            var isDirty = false;
            // Data is created before the empty-UserId check, so even a skipped call hands back a
            // non-null, empty object.
            data = new LitJson.JsonData();
            
            if (string.IsNullOrEmpty(this.UserId))
            {
                // The cache is left untouched here, so the first call after UserId is set still
                // sends every field that differs from its default.
                return false;
            }

            // String comparison here is by value, and null equals null, so a null FirstName or
            // LastName on the first call is never sent.
            if (_UserId != this.UserId)
            {
                _UserId = this.UserId;
                data[userId] = this.UserId;
                isDirty = true;
            }

            if (_IsLocal != this.IsLocal)
            {
                _IsLocal = this.IsLocal;
                data[isLocal] = this.IsLocal;
                isDirty = true;
            }

            if (_FirstName != this.FirstName)
            {
                _FirstName = this.FirstName;
                data[firstName] = this.FirstName;
                isDirty = true;
            }

            if (_LastName != this.LastName)
            {
                _LastName = this.LastName;
                data[lastName] = this.LastName;
                isDirty = true;
            }

            // For example, if only the previous state moves from one value to another, the payload
            // holds this single key and true is returned.
            if (_CameraShare_StatePrev != this.CameraShare_StatePrev)
            {
                _CameraShare_StatePrev = this.CameraShare_StatePrev;
                // Enums are sent as their integer values.
                data[cameraShare_StatePrev] = (int)this.CameraShare_StatePrev;
                isDirty = true;
            }

            if (_CameraShare_State != this.CameraShare_State)
            {
                _CameraShare_State = this.CameraShare_State;
                data[cameraShare_State] = (int)this.CameraShare_State;
                isDirty = true;
            }

            // The master is compared by reference, so a different object for the same user still
            // counts as a change. A null master is sent as an empty string.
            if (_CameraShare_Master != this.CameraShare_Master)
            {
                _CameraShare_Master = this.CameraShare_Master;
                data[cameraShare_Master] = this.CameraShare_Master != null ? this.CameraShare_Master.UserId : "";
                isDirty = true;
            }

            // Counts start cached at 0, so a zero count is not sent until it has first become
            // non-zero.
            if (_CameraShare_JoinRequests != this.CameraShare_JoinRequests)
            {
                _CameraShare_JoinRequests = this.CameraShare_JoinRequests;
                data[cameraShare_JoinRequests] = this.CameraShare_JoinRequests;
                isDirty = true;
            }

            if (_CameraShare_Slaves != this.CameraShare_Slaves)
            {
                _CameraShare_Slaves = this.CameraShare_Slaves;
                data[cameraShare_Slaves] = this.CameraShare_Slaves;
                isDirty = true;
            }

            // A swap request that stays false from construction is never written to the payload.
            if (_CameraShare_SwapRequest != this.CameraShare_SwapRequest)
            {
                _CameraShare_SwapRequest = this.CameraShare_SwapRequest;
                data[cameraShare_SwapRequest] = this.CameraShare_SwapRequest;
                isDirty = true;
            }

            // True when at least one key was written to data.
            return isDirty;
        }

        /// <summary>
        /// Only forwards to the base constructor; the cache keeps its defaults, so the first update
        /// with a non-empty UserId reports every non-default field.
        /// </summary>
        public NetworkUserExt(string userId, string firstName, string lastName, string avatarUrl, string eMail) :
            base(userId, firstName, lastName, avatarUrl, eMail)
        {
        }

    }
}
