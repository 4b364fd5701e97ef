/*
 * Tracks who is in one room in two maps: players keyed by actor id and network users keyed by
 * nickname. StorePlayer and RemovePlayer keep both maps in step. The user map is only updated
 * while the client is joining or joined, and RemovePlayer also accepts a previous state of joined.
 * Several players sharing a nickname are grouped under a single NetworkUser. The client's joined
 * and leaved callbacks fire only when a nickname gains its first player or loses its last one.
 */
using System;
using System.Collections.Generic;

namespace amazon.lib.Notifier {
    public class EvvirelRoom {
        private Dictionary<int, EvvirelPlayer> players = new Dictionary<int, EvvirelPlayer>();
        private Dictionary<string, NetworkUser> users = new Dictionary<string, NetworkUser>();
        private NetworkBaseClient Client { get; set; }
        public string Name { get; private set; }
        public Dictionary<int, EvvirelPlayer> Players {
            get { return this.players != null ? this.players : null; }
            private set { players = value; }
        }
        public Dictionary<string, NetworkUser> Users {
            get { return this.users != null ? this.users : null; }
            private set { users = value; }
        }
        public int UserCount {
            get { return Users != null ? Users.Count : 0; }
        }
        /// <summary>
        /// Returns null when no user has this id, rather than throwing.
        /// </summary>
        public NetworkUser GetUser(string userId) {
            NetworkUser user = null;
            Users.TryGetValue(userId, out user);
            return user;
        }
        public EvvirelPlayer GetPlayer(int id) {
            EvvirelPlayer player = null;
            Players.TryGetValue(id, out player);
            return player;
        }
        protected internal EvvirelRoom(NetworkBaseClient Client, string roomName) {
            this.Client = Client;
            Name = roomName;
        }
        public void StorePlayer(EvvirelPlayer evvirelPlayer) {
            // Indexer assignment overwrites an existing player with the same ID instead of
            // throwing as Add would.
            Players[evvirelPlayer.ID] = evvirelPlayer;
            if (Client != null) {
                if (Client.State == ClientState.Joined || Client.State == ClientState.Joining) {
                    // Users are looked up by nickname, so a second player with the same nickname
                    // attaches to the existing user, and no new user or joined event is produced.
                    NetworkUser user = GetUser(evvirelPlayer.NickName);
                    Boolean newNetworkUser = false;
                    if (user == null) {
                        newNetworkUser = true;
                        if (evvirelPlayer.IsLocal) {
                            // The local player reuses the client's own LocalUser object instead of
                            // creating a new one.
                            user = Client.LocalUser;
                        } else {
                            user = Client.CreateUser(evvirelPlayer.NickName, evvirelPlayer.FirstName, evvirelPlayer.LastName, evvirelPlayer.AvatarUrl, evvirelPlayer.EMail);
                        }
                        // Add cannot hit a duplicate key here, because this branch runs only after
                        // GetUser found no entry for this nickname.
                        Users.Add(evvirelPlayer.NickName, user);
                        user.IsLocal = evvirelPlayer.IsLocal;
                        if (evvirelPlayer.IsLocal) {
                            // The reused local user may still hold players from before, so its map
                            // is emptied before this player is added.
                            user.evvirelPlayers.Clear();
                        }
                    }
                    // Storing the same player twice replaces the entry listed for this actor id.
                    user.evvirelPlayers[evvirelPlayer.ID] = evvirelPlayer;
                    // Raised only when this call created the user's entry, so the client hears
                    // once per nickname, not once per player.
                    if (newNetworkUser) {
                        Client.OnNetworkUser_Joined(user);
                    }
                }
            }
        }
        protected internal void RemovePlayer(EvvirelPlayer evvirelPlayer) {
            Players.Remove(evvirelPlayer.ID);
            if (Client != null) {
                // Accepting a previous state of joined lets removals still update users and raise
                // leave events after the client has moved on from joined.
                if (Client.State == ClientState.Joined || Client.State == ClientState.Joining || Client.PrevState == ClientState.Joined) {
                    NetworkUser user = GetUser(evvirelPlayer.NickName);
                    if (user != null) {
                        user.evvirelPlayers.Remove(evvirelPlayer.ID);
                        // The user entry is dropped only when its last player is gone. For
                        // example, with players 3 and 5, removing 3 leaves the user in place, and
                        // removing 5 then removes it and raises the leaved callback.
                        if (user.evvirelPlayers.Count == 0) {
                            Users.Remove(evvirelPlayer.NickName);
                            Client.OnNetworkUser_Leaved(user);
                        }
                    }
                }
            }
        }

    }
}
