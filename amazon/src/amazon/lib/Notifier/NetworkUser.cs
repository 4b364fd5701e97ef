/*
 * Holds one participant's profile fields and camera-share bookkeeping. Its setters are protected
 * internal, so only the assembly or subclasses change them, while EvvirelRoom fills and empties
 * its player map. The constructor stamps the camera-share session start in UTC.
 */
using System;
using System.Collections.Generic;

namespace amazon.lib.Notifier {
    /// <summary>
    /// One participant identity, keyed by user id in the room, that can own several connections;
    /// each connection appears in evvirelPlayers under its actor id.
    /// </summary>
    public class NetworkUser {
        /// <summary>
        /// Public and mutable: EvvirelRoom writes into it directly, and once it becomes empty the
        /// room removes this user and reports it as left.
        /// </summary>
        public Dictionary<int, EvvirelPlayer> evvirelPlayers = new Dictionary<int, EvvirelPlayer>();
        public NetworkUser(string userId, string firstName, string lastName, string avatarUrl, string eMail) {
            this.UserId = userId;
            this.FirstName = firstName;
            this.LastName = lastName;
            this.AvatarUrl = avatarUrl;
            this.EMail = eMail;
            // UTC is used, so the stamp does not depend on the machine's local time zone.
            this.CameraShare_SessionStartup = DateTime.UtcNow;
        }
        public string UserId { get; protected internal set; }
        public bool IsLocal { get; protected internal set; }
        public string FirstName { get; protected internal set; }
        public string LastName { get; protected internal set; }
        public string AvatarUrl { get; protected internal set; }
        public string EMail { get; protected internal set; }
        // camera share
        public enum CameraShareState : byte { Free, Slave, Master, Ignore }
        /// <summary>
        /// Holds a state value separate from CameraShare_State.
        /// </summary>
        public CameraShareState CameraShare_StatePrev { get; protected internal set; }
        public CameraShareState CameraShare_State { get; protected internal set; }
        /// <summary>
        /// Refers to another NetworkUser object, not to a user id string.
        /// </summary>
        public NetworkUser CameraShare_Master { get; protected internal set; }
        public int CameraShare_JoinRequests { get; protected internal set; }
        public int CameraShare_Slaves { get; protected internal set; }
        public bool CameraShare_SwapRequest { get; protected internal set; }
        public int CameraShare_SwapRequests { get; protected internal set; }
        public NetworkUser CameraShare_SwapRequestLocal { get; protected internal set; }
        public DateTime CameraShare_SessionStartup { get; protected internal set; }
    }
}
