/*
 * Carries operation results and server, user and host-application settings between the network
 * layer and the rest of the program. ResultInfo is a status code with messages and hand-written
 * protobuf reading and writing through SilentOrbit's ProtocolParser. ServerNodes picks region
 * nodes from a list whose first entry is the auto-detect node. UserInfo holds the signed-in user,
 * parsed from an '&'-separated ticket or JSON, plus the server, licence and capability data filled
 * in later from JSON. UserInfo.ProjectOpen and ProjectClose manage one shared current project, and
 * HostApp holds process-wide runtime, id and server URL state that must be set once, through
 * HostApp.set, before IsEnterprise or AppName is read.
 */
namespace amazon.lib
{
	/// <summary>
	/// Value type, so copies are independent; Merge can reassign this and only affects the variable
	/// it is called on.
	/// </summary>
	public struct ResultInfo
	{
		#region properties
		// fields
		public amazon.lib.Result res {get;set;}
		public string info {get;set;}
		public string user_info {get;set;}
		
		// Accessors
		public bool IsOk {
			get { return (res == amazon.lib.Result.Ok); }
		}
		public bool IsSucceeded {
			// Any non-negative code counts as success, so codes other than Ok can succeed while
			// every negative code is a failure.
			get { return ((int)res >= 0); }
		}
		
		/// <summary>
		/// Unlike the constructor, leaves info and user_info null, so Serialize writes neither
		/// string field for it.
		/// </summary>
		public static readonly ResultInfo Ok = new ResultInfo(){ res = amazon.lib.Result.Ok, info=null, user_info=null };

		/// <summary>Keeps the first failure: a succeeded result takes other when other failed.</summary>
		public void Merge(ResultInfo other)
		{
			if (IsSucceeded && !other.IsSucceeded)
				this = other;
		}
		public System.Exception ex;
		
		/// <summary>
		/// Falls back to info when user_info is null or empty; the constructor copies info into
		/// user_info, so both start equal.
		/// </summary>
		public string UserInfo {
			get { 
				return !string.IsNullOrEmpty(user_info) ? user_info : info;
			}
		}
		#endregion
		#region constructors
		/// <summary>
		/// A null info becomes an empty string; the chained this() zeroes the fields before they
		/// are assigned.
		/// </summary>
		public ResultInfo( amazon.lib.Result _res, string info = null, System.Exception ex = null ) : this()
		{
			this.res = _res;
			this.info = info ?? string.Empty;
			this.user_info = this.info;
			this.ex = ex;
		}
		#endregion
		
		#region ToString
		/// <summary>
		/// For example a result Ok with info "timeout" prints res=Ok , msg='timeout'; an empty info
		/// prints just res=Ok.
		/// </summary>
		public override string ToString() {
			return string.Format("res={0}{1}", res, !string.IsNullOrEmpty(info) ? " , msg='"+info+"'" : string.Empty );
		}
		#endregion

		#region serialization
		/// <summary>
		/// Reads fields until the end of the stream, so the stream must hold only this message; use
		/// the length-delimited or length overloads for embedded data.
		/// </summary>
		public static ResultInfo Deserialize(System.IO.Stream stream)
		{
			var instance = default(ResultInfo);
			Deserialize(stream, ref instance);
			return instance;
		}
		public static ResultInfo DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = default(ResultInfo);
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}
		public static ResultInfo DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = default(ResultInfo);
			DeserializeLength(stream, length, ref instance);
			return instance;
		}
		public static ResultInfo Deserialize(byte[] buffer)
		{
			var instance = default(ResultInfo);
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		/// <summary>
		/// Reads into an existing instance: res is reset to Ok, while info and user_info keep their
		/// old values when the data lacks those fields.
		/// </summary>
		public static ResultInfo Deserialize(byte[] buffer, ref ResultInfo instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		public static ResultInfo Deserialize(System.IO.Stream stream, ref ResultInfo instance)
		{
			instance.res = amazon.lib.Result.Ok;
			while (true) {
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				// Key bytes follow the protobuf rule (field << 3) | wire type: 8 is field 1 as a
				// varint, 18 and 26 are fields 2 and 3 as length-prefixed strings.
				switch (keyByte) {
					case 8:
						instance.res = (amazon.lib.Result)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.info = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.user_info = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
				}
				// Any other key is decoded in full, since a key varint can run past the first
				// byte, and its value is skipped by wire type so unknown fields are tolerated.
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}
		public static ResultInfo DeserializeLengthDelimited(System.IO.Stream stream, ref ResultInfo instance)
		{
			instance.res = amazon.lib.Result.Ok;
			// The varint length prefix is turned into an absolute end position, so the stream must
			// support Position; a prefix of 5 read at position 10 gives a limit of 15.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true) {
				// Stopping exactly at the limit ends the message; a field that ran past it throws,
				// and end of stream before the limit throws EndOfStreamException.
				if (stream.Position >= limit) {
					if (stream.Position == limit)
						break;
					throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte) {
					case 8:
						instance.res = (amazon.lib.Result)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.info = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.user_info = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
				}
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}
		public static ResultInfo DeserializeLength(System.IO.Stream stream, int length, ref ResultInfo instance)
		{
			instance.res = amazon.lib.Result.Ok;
			// Same loop as the length-delimited form, but the caller supplies the length instead
			// of a prefix in the stream.
			long limit = stream.Position + length;
			while (true) {
				if (stream.Position >= limit) {
					if (stream.Position == limit)
						break;
					throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte) {
					case 8:
						instance.res = (amazon.lib.Result)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.info = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.user_info = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
				}
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}
		/// <summary>
		/// Writes no length prefix and omits res when it is 0 and strings when null; an empty
		/// string is still written as a zero-length field.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, ResultInfo instance)
		{
			if ((int)instance.res != 0) {
				stream.WriteByte(8);
				// Negative codes are sign-extended through (ulong)(int), so -1 becomes a ten-byte
				// varint, and the (int) cast on reading turns it back into -1.
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.res);
			}
			if (instance.info != null) {
				stream.WriteByte(18);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.info));
			}
			if (instance.user_info != null) {
				stream.WriteByte(26);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.user_info));
			}
		}
		/// <summary>
		/// Output has no length prefix, so it pairs with Deserialize(byte[]) rather than
		/// DeserializeLengthDelimited.
		/// </summary>
		public static byte[] SerializeToBytes(ResultInfo instance)
		{
			using (var ms = new System.IO.MemoryStream()) {
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		#endregion
	}
}

namespace vim
{
	/// <summary>
	/// Endpoints of one server node, one ServerInfo per service.
	/// </summary>
	[System.Serializable]
	public class Urls
	{
		public UserInfo.ServerInfo api;
		public UserInfo.ServerInfo notifier;
		public UserInfo.ServerInfo ntp;
		public UserInfo.ServerInfo storage;
	}

	[System.Serializable]
	public class ServerNode
	{
		public string id;
		public string name;
		public Urls services;
		
		/// <summary>
		/// Both accessors return data of services; apiUrl dereferences it, so services must be set
		/// before apiUrl is read.
		/// </summary>
		public Urls urls { get { return services; } }
		public UserInfo.ServerInfo apiUrl { get { return services.api; } }
	}

	/// <summary>
	/// The first entry of all_nodes is treated as the auto-detect node and the rest as selectable
	/// regions.
	/// </summary>
	[System.Serializable]
	public class ServerNodes
	{
		public readonly string autoDetect = "Auto-detect";
		
		public System.Collections.Generic.List<ServerNode> all_nodes;
		
		public ServerNode auto {
			get {
				if (all_nodes == null || all_nodes.Count == 0)
					return null;
				return all_nodes[0];
			}
		}
		public System.Collections.Generic.List<ServerNode> nodes {
			get {
				if (all_nodes == null || all_nodes.Count == 0)
					return null;
				// Builds a fresh list on each read, so callers can change it freely; with three
				// nodes it holds entries 1 and 2, and with one node it is empty rather than null.
				return new System.Collections.Generic.List<ServerNode>(all_nodes.GetRange(1, all_nodes.Count-1));
			}
		}
		
		/// <summary>
		/// Region chosen from the settings mode: Stage gives eu-central-1, every other mode
		/// us-east-1.
		/// </summary>
		public static string IdV3 {
			get {
				switch( ralveto.Utils.GlobalConfig.GetSettingsMode() ) {
					case ralveto.Utils.GlobalConfig.Mode.Stage: return "eu-central-1";
					default: return "us-east-1";
				}
			}
		}
		#region public methods
		/// <summary>
		/// The auto entry is listed under the fixed autoDetect label instead of its own name, ahead
		/// of the region names in list order.
		/// </summary>
		public System.Collections.Generic.List<string> GetServerNames()
		{
			var rv = new System.Collections.Generic.List<string>();
			if (auto != null)
				rv.Add(autoDetect);
			if (nodes != null) {
				foreach(var serverInfo in nodes) {
					rv.Add(serverInfo.name);
				}
			}
			return rv;
		}
		public string GetAutoUrl()
		{
			if (auto == null)
				return null;
			return auto.urls!=null? auto.apiUrl.host : null;
		}
		/// <summary>
		/// An empty id selects the auto node; other ids are matched only among the non-auto nodes,
		/// by exact comparison.
		/// </summary>
		public ServerNode GetServerInfoById(string id)
		{
			if (string.IsNullOrEmpty(id)) {
				if (auto == null)
					return null;
				// Returns a new node with no id, but its services refer to the same Urls object as
				// the stored auto node.
				return new ServerNode{
					name = autoDetect,
					services = auto.urls,
				};
			}
			if (nodes == null)
				return null;
			foreach(var node in nodes) {
				if (node.id==id)
					return new ServerNode{
						id = node.id,
						name = node.name,
						services = node.urls,
					};
			}
			return null;
		}
		/// <summary>
		/// The autoDetect label maps to the auto node; other names are compared exactly, and the
		/// first match is copied into a new node.
		/// </summary>
		public ServerNode GetServerInfoByName(string name)
		{
			if (name == autoDetect)
				return new ServerNode{
					name = autoDetect,
					services = auto.urls,
				};
			if (nodes == null)
				return null;
			foreach( var node in nodes ) {
				if (node.name==name)
					return new ServerNode{
						id = node.id,
						name = node.name,
						services = node.urls,
					};
			}
			return null;
 		}
		#endregion
	}
}

namespace vim
{
	/// <summary>
	/// Describes one user; the static members track the signed-in user and the open project for the
	/// whole process.
	/// </summary>
	public class UserInfo 
	{
		#region properties
		/// <summary> First name </summary>
		public string FirstName {get;private set;}
		/// <summary> Last name </summary>
		public string LastName {get;private set;}
		/// <summary> User ID </summary>
		public string UserId {get;private set;}
		/// <summary> E-Mail </summary>
		public string EMail {get;private set;}
		/// <summary> Avatar url </summary>
		public string AvatarUrl {get;private set;}

		public string FullName {
			get { return FirstName+" "+LastName; }
		}

		/// <summary> User access token </summary>
		public string Token {get;private set;}

		/// <summary> User server region </summary>
		public ServerNode ServerRegion {get;private set;}

		/// <summary> User capabilities </summary>
		private Capabilities caps;
		/// <summary>
		/// Returns a copy of the struct, so callers cannot change capabilities; the class writes
		/// the caps field directly.
		/// </summary>
		public Capabilities Caps {
			get { return caps; }
		}
		/// <summary> Data storage server </summary>
		private ServerInfo serverStorage;
		public ServerInfo ServerStorage {
			get { return serverStorage; }
		}
		/// <summary> Notifications server </summary>
		private ServerInfo serverNotification;
		public ServerInfo ServerNotification {
			get { return serverNotification; }
		}
		/// <summary> Time server </summary>
		private ServerInfo serverNtp;
		public ServerInfo ServerNtp {
			get { return serverNtp; }
		}

		private bool _pending = false;
		public bool pending {
			get { return _pending;}
			set{ _pending = value;}
		}

		private UserState state = UserState.Creating;
		public UserState State {
			get { return state; }
		}

		/// <summary> Current opened project </summary>
		private static ralveto.Project project;
		/// <summary>
		/// A disposed project is dropped on read without raising OnProjectClose.
		/// </summary>
		public static ralveto.Project Project {
			get {
				// skip disposed project
				if (project!=null && project.IsDisposed)
					project = null;
				return project;
			}
		}
		
		public static event System.Action OnChange;
		public static event System.Action OnProjectOpen;
		public static event System.Action OnProjectClose;

		/// <summary> Authorization ticket </summary>
		public amazon.lib.ITicket Ticket {get;private set;}

		/// <summary> Current user e-mail, or empty string </summary>
		public static string CurrentUserEMail {
			get { return CurrentUser==null ? string.Empty : CurrentUser.EMail; }
		}

		public static amazon.lib.ITicket CurrentTicket {
			get { return CurrentUser != null ? CurrentUser.Ticket : null; }
		}

		public static bool IsLogin {
			get { return CurrentUser != null; }
		}
		/// <summary>
		/// IsLogin, CurrentTicket and CurrentUserEMail are all derived from this value; setting it
		/// raises no event.
		/// </summary>
		public static UserInfo CurrentUser {get; set;}
		#endregion

		#region contructors
		/// <param name="ticket">ticket with supported format "userName&token&avatar&userId"</param>
		/// <param name="email">user's email</param>
		public UserInfo(amazon.lib.ITicket ticket, string email, ServerNode region)
			: this(ticket.Value, email, region) {
			// Set after the chained constructor has parsed ticket.Value, so the parsed fields and
			// the ticket object come from the same source.
			Ticket = ticket;
		}

		/// <param name="ticketString">ticket with supported format "userName&token&avatar&userId"</param>
		/// <param name="email">user's email</param>
		public UserInfo(string ticketString, string email, ServerNode region) {
			string userName, token, userId, avatar, expires, expiration, errMsg;
			// On a ticket with fewer than two parts the token, last name, id and avatar become
			// empty and the first name "Unknown", but email and region are still set.
			if (!ExtractUserNameAndToken(ticketString, out userName, out token, out avatar, out userId, out expires, out expiration, out errMsg)) {
				this.Token
				    = this.LastName
				    = this.UserId
				    = this.AvatarUrl
				    = string.Empty;
				this.FirstName = "Unknown";
			}
			else {
				AvatarUrl = avatar;
				// Split() with no arguments splits on whitespace: "Ann Lee" gives Ann and Lee, a
				// third word is dropped, and a double space yields an empty LastName.
				var tokens = userName.Split();
				FirstName = "Unknown";
				LastName = string.Empty;
				if (tokens.Length > 0) {
					FirstName = tokens[0];
					if (tokens.Length > 1) {
						LastName = tokens[1];
					}
				}
				UserId = userId;
				Token = token;
			}

			// Both capabilities are switched on for every user created here; UpdateCaps_v4 sets
			// the same values again.
			caps.Issues = true;
			caps.ScreenSharing = true;

			// Emails are kept in lower case by every constructor and by Change, so comparisons can
			// be exact.
			this.EMail = email != null ? email.ToLowerInvariant() : null;
			ServerRegion = region;
		}

		/// <summary> Create user info from JSON data </summary>
		/// <param name="data">JSON data</param>
		public UserInfo(LitJson.JsonData data) {
			this.AvatarUrl = (string)data["avatar"];
			this.FirstName = (string)data["firstname"];
			this.LastName = (string)data["lastname"];
			// ToString accepts an id stored as a JSON number or a string.
			this.UserId = data["id"].ToString();
			// Only a missing email key is tolerated, leaving EMail null; a missing avatar,
			// firstname, lastname or id is not caught here.
			try {
				this.EMail = (string)data["email"];
				this.EMail = this.EMail != null ? this.EMail.ToLowerInvariant() : null;
			}
			catch(System.Collections.Generic.KeyNotFoundException) {}
		}

		/// <summary>
		/// No token, ticket or server data is set, so State stays Creating until UpdateCaps_v4
		/// runs.
		/// </summary>
		public UserInfo(string UserId, string FirstName, string LastName, string AvatarUrl, string EMail) {
			this.UserId = UserId;
			this.FirstName = FirstName;
			this.LastName = LastName;
			this.AvatarUrl = AvatarUrl;
			this.EMail = EMail != null ? EMail.ToLowerInvariant() : null;
		}
		#endregion

		#region static methods
		public static bool ExtractUserNameAndToken(string ticketString, out string userName, out string token, out string avatar, out string userId, out string expires, out string expiration, out string errMsg)
		{
			// For "Ann Lee&abc&pic&42" the parts are name, token, avatar and user id, while
			// expires and expiration stay null because only four parts exist.
			var tokens = ticketString.Split('&');

			userName = token = avatar = userId = expires = expiration = null;
			errMsg = string.Empty;

			if (tokens.Length < 2) {
				errMsg = "invalid ticket format";
				return false;
			}

			userName = tokens[0];
			token = tokens[1];
			if (tokens.Length > 2)
				avatar = tokens[2];
			if (tokens.Length > 3)
				userId = tokens[3];
			if (tokens.Length > 4)
				expires = tokens[4];
			if (tokens.Length > 5)
				expiration = tokens[5];
			return true;
		}
		#endregion
		#region public methods
		/// <summary>
		/// Null or empty arguments keep the current value; OnChange is raised on every call, even
		/// when nothing changed.
		/// </summary>
		public void Change(string first_name, string last_name, string email, string avatar)
		{
			if (!string.IsNullOrEmpty(first_name)) FirstName = first_name;
			if (!string.IsNullOrEmpty(last_name)) LastName = last_name;
			if (!string.IsNullOrEmpty(email)) EMail = email.ToLowerInvariant();
			if (!string.IsNullOrEmpty(avatar)) AvatarUrl = avatar;
			if (OnChange!=null) OnChange();
		}

		/// <summary>
		/// A key missing from data keeps the previous server for that service; the state becomes
		/// Created either way.
		/// </summary>
		public void UpdateCaps_v4(LitJson.JsonData data)
		{
			caps.Issues = true;
			caps.ScreenSharing = true;
			tryGetServer(data, "notifier", ref this.serverNotification);
			tryGetServer(data, "ntp", ref this.serverNtp);
			tryGetServer(data, "storage", ref this.serverStorage);
			this.state = UserState.Created;
		}

		/// <summary>
		/// Emits the same three keys UpdateCaps_v4 reads, and returns null until a storage server
		/// is known.
		/// </summary>
		public string GetCaps_v4() {
			if (ServerStorage != null){
				var dic = new System.Collections.Generic.Dictionary<string, ServerInfo>(3);
				dic["notifier"] = this.ServerNotification;
				dic["ntp"] = this.ServerNtp;
				dic["storage"] = this.ServerStorage;
				return LitJson.JsonMapper.ToJson(dic);
			}
			return null;
		}

		/// <summary> License information </summary>
		public struct License {
			/// <summary> Known user roles</summary>
			public UserRole role;

			/// <summary> The role names the licence list uses</summary>
			public static class Role { public const UserRole viewer = UserRole.GUEST; }

			public string name;
			public int id;
			public bool frozen;
			public string region;
		}
		/// <summary> Known user roles</summary>
		public enum UserRole {
			NONE = 0,
			GUEST = 1,
			COLLABORATOR,
			CREATOR,
			ADMIN,
			SUPER_ADMIN,
			/// <summary>
			/// Aliases share numbers, so COLLABORATOR is 2, CREATOR 3, ADMIN 4 and SUPER_ADMIN 5,
			/// and ToString on a shared value may give any of its names.
			/// </summary>
			img_painter = SUPER_ADMIN,
			nans = NONE,
			ADMINISTRATOR = ADMIN,
			OWNER = SUPER_ADMIN,
		}

		/// <summary> The role names the project settings use</summary>
		public static class PermissionLevel { public const UserRole ADMIN = UserRole.ADMIN; }

		/// <summary>
		/// Info and Ready are aliases of Created, so checking State == Ready is the same as
		/// checking Created.
		/// </summary>
		public enum UserState {
			Creating = 0,
			Created = 1,
			Info = Created,
			Ready = Created
		}

		/// <summary> User licenses - should be thread safe </summary>
		private System.Collections.Generic.List<License> Licenses = new System.Collections.Generic.List<License>();
		/// <summary> Get user licenses</summary>
		public System.Collections.Generic.List<License> GetLicenses() {
			// Returns a copy made under the lock, so callers can enumerate it while SetLicenses
			// runs.
			lock(Licenses) return new System.Collections.Generic.List<License>(Licenses);
		}
		/// <summary> Set user licenses from JSON data</summary>
		public void SetLicenses(LitJson.JsonData data) {
			lock(Licenses) {
				// The list is cleared before parsing, so data without "entities" leaves no
				// licences; if a required key throws, only the licences added so far remain.
				Licenses.Clear();
				LitJson.JsonData jLicenses;
				if (data.TryGetValue("entities",out jLicenses)) {
					foreach(LitJson.JsonData jLicense in jLicenses) {
						string region;
						jLicense.TryGetValue("region",out region);
						bool frozen ;
						jLicense.TryGetValue("frozen",out frozen);
						// id, name and role are read through the indexer and an int cast, so role
						// values outside UserRole are stored without error; region and frozen go
						// through TryGetValue.
						Licenses.Add(new License{
							id = (int)jLicense["id"],
							name = (string)jLicense["name"],
							role = (UserRole)(int)jLicense["role"],
							region = region,
							frozen = frozen
						});
					}
				}
			}
		}

		/// <summary>
		/// Mapped from JSON by LitJson in tryGetServer, so its public field names must match the
		/// JSON keys.
		/// </summary>
		[System.Serializable]
		public class ServerInfo
		{
			public string host;
			public int port;
			public string id;
			public string protocol;
			[System.Serializable]
			public class Bucket {
				public string id;
				public string name;
				public string Name { get { return name; } }
			}
			public System.Collections.Generic.List<Bucket> buckets;
			/// <summary>
			/// Only a non-empty host counts; port and protocol are not checked.
			/// </summary>
			public bool Ready { get { return !string.IsNullOrEmpty(host); } }

			public string GetBucketName(string id)
			{
				if (buckets == null)
					return null;
				foreach(var bucket in buckets) {
					// Ids are compared ignoring case and the first matching bucket wins.
					if (string.Compare(bucket.id, id, true)==0)
						return bucket.Name;
				}
				return null;
			}
		}; // class ServerInfo
		/// <summary>
		/// Being a struct, copies share the endpoint list only if it already existed when the copy
		/// was made, since AddEndpoint creates the list on first use.
		/// </summary>
		public struct ServerStorageInfo
		{
			public int port;
			public bool isMultiUpload;

			private System.Collections.Generic.List<EndPoint> endpoints;

			public void AddEndpoint(EndPoint ep)
			{
				if (endpoints == null)
					endpoints = new System.Collections.Generic.List<EndPoint>();
				endpoints.Add(ep);
			}
			public bool RegionsListReady()
			{
				return endpoints != null && endpoints.Count > 0;
			}
			/// <summary>
			/// With no name us-east-1 is used; an unmatched name falls back to the first endpoint,
			/// so with endpoints eu-central-1 and us-east-1 any other region gets eu-central-1.
			/// </summary>
			public EndPoint GetEndpoint(string name)
			{
				if (endpoints == null || endpoints.Count == 0)
					throw new System.ApplicationException("No endpoints provided");
				if(string.IsNullOrEmpty(name))
					name = "us-east-1";
				foreach(var ep in endpoints) {
					if (ep.region == name)
						return ep;
				}
				return endpoints[0];
			}

			public struct EndPoint {
				public string host;
				public string project_bucket;
				public string region;
			}
			
		}
		/// <summary> User capabilities</summary>
		public struct Capabilities {
			public bool ScreenSharing;
			public bool Issues;
		}
		#endregion

		/// <summary> Set new current project </summary>
		/// <param name="p">Opened project</param>
		public static void ProjectOpen(ralveto.Project p)
		{
			// Opening the same project again does nothing; a different one closes the old first,
			// so OnProjectClose fires before OnProjectOpen.
			if (!object.ReferenceEquals(project, p)) {
				// close old project
				if (project!=null)
					ProjectClose();
				project = p;
				if (OnProjectOpen!=null) OnProjectOpen();
			}
		}

		/// <summary> Close current project </summary>
		public static void ProjectClose()
		{
			// Reads the field rather than Project, so a disposed but not yet cleared project still
			// raises OnProjectClose.
			if (project!=null) {
				project = null;
				if (OnProjectClose!=null) OnProjectClose();
			}
		}

		/// <summary> Load server info from JSON structure</summary>
		public static void tryGetServer(LitJson.JsonData jServers, string name, ref ServerInfo info)
		{
			LitJson.JsonData jItem;
			if (jServers.TryGetValue(name, out jItem)) {
				// Round-trips the item through JSON text so JsonMapper can build a new ServerInfo;
				// a missing key leaves the caller's value as it was.
				info = LitJson.JsonMapper.ToObject<ServerInfo>(LitJson.JsonMapper.ToJson(jItem));
			}
		}
		/// <summary> Load storage server info from JSON structure</summary>
		void tryGetServerStorage(LitJson.JsonData jServers, string name, ref ServerStorageInfo info) {
			LitJson.JsonData jItem;
			// Reads a single endpoint with no region; port comes from the item itself, and the
			// bucket defaults to "projects" only when there is no options object.
			if (jServers.TryGetValue(name, out jItem)) {
				ServerStorageInfo.EndPoint ep = new ServerStorageInfo.EndPoint();
				jItem.TryGetValue("host", out ep.host);
				jItem.TryGetValue("port", out info.port);
				// Multi-upload defaults to on and is only changed by an options entry.
				info.isMultiUpload = true;
				LitJson.JsonData opts;
				if (jItem.TryGetValue("options", out opts)) {
					opts.TryGetValue("multi_upload_enabled", out info.isMultiUpload);
					opts.TryGetValue("project_bucket", out ep.project_bucket);
				}
				else {
					ep.project_bucket = "projects";
				}
				info.AddEndpoint(ep);
			}
		}
		/// <summary>
		/// Expects an object under "servers" keyed by region name; each entry adds an endpoint, so
		/// calling twice with the same data doubles the list.
		/// </summary>
		public static bool tryGetServerStorages(LitJson.JsonData jServers, string name, ref ServerStorageInfo info) {
			LitJson.JsonData jItem;
			if (jServers.TryGetValue(name, out jItem)) {
				LitJson.JsonData servers;
				// Returns false before touching info when either the named key or its servers
				// object is absent, logging which one.
				if (!jItem.TryGetValue("servers", out servers)) {
					amazon.lib.Log.Write("tryGetServerStorages : 'servers' key not found");
					return false;
				}
				foreach(System.Collections.Generic.KeyValuePair<string,LitJson.JsonData> kvp in servers) {
					ServerStorageInfo.EndPoint ep = new ServerStorageInfo.EndPoint();
					ep.region = kvp.Key;
					kvp.Value.TryGetValue("host", out ep.host);
					kvp.Value.TryGetValue("project_bucket", out ep.project_bucket);
					info.AddEndpoint(ep);
				}
				// Unlike tryGetServerStorage, port is read from options here, not from the item
				// itself.
				info.isMultiUpload = true;
				LitJson.JsonData opts;
				if (jItem.TryGetValue("options", out opts)) {
					opts.TryGetValue("multi_upload_enabled", out info.isMultiUpload);
					opts.TryGetValue("port", out info.port);
				}
				return true;
			}
			amazon.lib.Log.Write("tryGetServerStorages : {0} key not found", name);
			return false;
		}
		public void UpdateAvatar(string avatar)
		{
			// A null avatar is stored locally as empty, while the ticket receives the value as
			// given.
			AvatarUrl = avatar ?? string.Empty;
			if (Ticket!=null)
				Ticket.UpdateAvatar(avatar);
		}
	}
}

namespace amazon.lib
{
	public class PhotonServerAddress {
		public string ip;
		public string tcp;
		public string udp;
	}
}

namespace vim
{
	using System;
	/// <summary>
	/// Process-wide application settings, all static.
	/// </summary>
	public class HostApp
	{
		#region properties
		public static event System.Action OnChangeServerUrl;
		public static Runtime runtime {get; private set;}
		public static Id id {get; private set;}
		/// <summary> Is enterprise server </summary>
		public static bool IsEnterprise {
			// Throws until set or the ServerUrl setter has decided the mode, so read it only after
			// startup.
			get {
				if (isEnterprise==null)
					throw new System.ApplicationException("Uninitialized enterprise mode");
				return isEnterprise.Value;
			}
		}
		#endregion

		#region public methods
		/// <summary>
		/// Ids without a case fall back to the enum name, so Id.Tutova gives "Tutova"; aliases such
		/// as EIdRevit share their target's case.
		/// </summary>
		public static string IdToString(Id id)
		{
			switch(id) {
				case Id.Unknown: return "Unknown application";
				case Id.Viewer: return "Evvirel Viewer";
				case Id.Editor: return "Evvirel Editor";
				case Id.Belbevik: return "Belbevik";
				case Id.EvvirelMarkers: return "Evvirel Issue Tracker";
				case Id.Revit: return "Evvirel Plugin for Revit";
				case Id.Autocad: return "Evvirel Plugin for AutoCAD";
				case Id.Navisworks: return "Evvirel Plugin for Navisworks";
				case Id.Archicad: return "Evvirel Plugin for Archicad";
				case Id.DorviLin: return "Evvirel Service";
				case Id.BribeRo: return "Evvirel Service GUI";
				default: return id.ToString();
			}
		}
		/// <summary>
		/// The feature checks below each return true only for the listed ids; aliases match through
		/// their shared values.
		/// </summary>
		public static bool IdIsPlugin(Id id)
		{
			switch(id) {
				case Id.Revit:
				case Id.Autocad:
				case Id.Navisworks:
				case Id.NavisworksClashes:
				case Id.Archicad:
				case Id.Sketchup:
				case Id.ImportFBX:
				case Id.ImportIFC:
				case Id.Rhino:
					return true;
				default: return false;
			}
		}
		public static bool IsPluginSupportSheets(Id id)
		{
			switch(id) {
				case Id.Revit:
				case Id.Autocad:
				case Id.Navisworks:
				case Id.NavisworksClashes:
				case Id.Archicad:
					return true;
				default: return false;
			}
		}
		public static bool IsPluginSupportSheetsDwf(Id id)
		{
			switch(id) {
				case Id.Revit:
					return true;
				default: return false;
			}
		}
		public static bool IsPluginSupportViewpoints(Id id)
		{
			switch(id) {
				case Id.Revit:
				case Id.Navisworks:
				case Id.NavisworksClashes:
				case Id.Archicad:
					return true;
				case Id.Autocad:
				default: return false;
			}
		}
		public static bool IsPluginSupportRooms(Id id) {
			switch(id) {
				case Id.Revit:
				case Id.Archicad:
					return true;
				default:
				    return false;
			}
		}
		public static bool IsPluginSupportGrids(Id id) {
			switch(id) {
				case Id.Revit:
					return true;
				default:
				    return false;
			}
		}
		public static bool IsPluginSupportLevels(Id id) {
			switch(id) {
				case Id.Revit:
				case Id.Navisworks:
				case Id.NavisworksClashes:
				case Id.Archicad:
					return true;
				case Id.Autocad:
				default: return false;
			}
		}
		public static bool IsPluginSupportRenderAppearence(Id id) {
			switch(id) {
				case Id.Revit:
				case Id.Navisworks:
				case Id.NavisworksClashes:
					return true;
				case Id.Autocad:
				default: return false;
			}
		}
		/// <summary>
		/// Unity is bit 0x01 and every platform variant from Web to Linux includes it, e.g. Web is
		/// 0x03, so (runtime &amp; Unity) != 0 holds for them; the 0x40 and 0x80 members lack it.
		/// </summary>
		[Flags]
		public enum Runtime {PC = 0x00, DontKnown = PC, Native = PC, Windows = PC, Windows64 = PC, Unity = 0x01, Web = 0x02|0x01, Mac = 0x04|0x01, IPad = 0x08|0x01, Android = 0x10|0x01, Linux = 0x20|0x01,
			WindowsStandalone = PC, Standalone = PC, App = Unity, Player = Unity, Blender = 0x40, Rotor4 = 0x80 };

		/// <summary>
		/// Members without explicit values are numbered from 0 in order, so inserting one shifts
		/// the number of every later member.
		/// </summary>
		public enum Id {
			Unknown = 0,
			Viewer,
			Editor,
			Belbevik,
			DorviLin,
			BribeRo,
			EvvirelMarkers,
			Revit,
			Autocad,
			Navisworks,
			NavisworksClashes,
			Archicad,
			Sketchup,
			ImportFBX,
			ImportIFC,
			Rhino,
			Tutova,
			LUMION,
			tekla,
			autodesk_inventor,
			microstation_bentley,
			autocad_civil_3d,
			solidworks,
			advance_steel,
			form_itwo,
			archline_xp,
			planner_import,
			// names the viewer (ui) and BribeRo use
			unknown = Unknown,
			EVVIREL_CLOUD_VIEWER_APP = Viewer,
			EIdRevit = Revit,
			EIdAutocad = Autocad,
			EIdNavis = Navisworks,
			EIdNavisWorks = NavisworksClashes,
			EIdArchiCAD = Archicad,
			EIdSketchUp = Sketchup,
			EIdFBX = ImportFBX,
			EIdIFC = ImportIFC,
			TEKLA = tekla
		};
		/// <summary>
		/// Must run once: a second call, or any ServerUrl assignment before it, has already set
		/// isEnterprise and makes this throw.
		/// </summary>
		public static void set(Runtime _runtime, Id _id, bool EP = false)
		{
			if (isEnterprise!=null)
				throw new ApplicationException("Reinitialize enterprise mode");
			runtime = _runtime;
			id = _id;
			
			string potential_ep_host, potential_ep_port;
			// Enterprise mode is fixed to true before ServerUrl is assigned, so the setter keeps
			// it even when the configured host is missing and becomes empty.
			if (EP) {
				serverUrl = string.Empty;
				isEnterprise = true;
				ralveto.Utils.GetServerConfigData(out potential_ep_host, out potential_ep_port);
				ServerUrl = potential_ep_host ?? string.Empty;
			} else {
				// Assigning null makes the setter record non-enterprise mode and raise
				// OnChangeServerUrl.
				ServerUrl = null;
			}
			
			amazon.lib.Log.Write("Runtime:{0}, Id:{1}, ServerUrl:'{2}' Enterprise:{3}", runtime, id, ServerUrl, IsEnterprise);
		}
		#endregion
		
		#region static members
		private static string serverUrl;
		
		public static string ServerUrl { 
			get { return serverUrl; }
			// Each assignment raises OnChangeServerUrl even when the value is unchanged; only the
			// first decides enterprise mode, from whether the value is non-null.
			protected internal set {
				serverUrl = value;
				if (isEnterprise==null)
					isEnterprise = value != null;
				if (OnChangeServerUrl != null)
					OnChangeServerUrl();
			}
		}
		

		// true, if user login to enterprise server (ServerUrl storage) contains string in format IP:PORT
		static bool? isEnterprise = null;
		/// <summary>
		/// Reads IsEnterprise, so it throws before the mode is initialised.
		/// </summary>
		public static string AppName { get {return IsEnterprise ? "EvvirelEP" : "Daltalia"; } }
		#endregion
	}
}
