/*
 * Turns the logged-in account into a User that carries temporary AWS session credentials for one
 * project. GetUser takes name and token from the current login ticket. It reuses the single cached
 * user when token, secret and project match and the user was validated recently; otherwise it
 * builds a new one and validates it through UpdateCredentials. UpdateCredentials records the
 * project id, fetches access data through projectGetAccess unless data is given, and builds
 * refreshing credentials from the returned keys. Only users validated against a project are
 * cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LitJson;
using System.Runtime.CompilerServices;
using vim;
using Amazon.Runtime;

namespace amazon.lib
{
    /// <summary>
    /// Levels read from server JSON by readAccessLevel. EDIT and ADMIN share the value 3, so a
    /// stored 3 cannot tell them apart, and ANONIMOUS is another name for VIEW_ONLY (0).
    /// </summary>
    public enum ProjectAccess {
        NONE = -1,
        ANONIMOUS = ProjectAccess.VIEW_ONLY,
        VIEW_ONLY = 0,
        COLLABORATE = 1,
        EDIT = 3,
        ADMIN = 3,
        OWNER = 4,
        /// <summary>Access a licence gives to its projects; it cannot be unsubscribed from. Below VIEW_ONLY, so it opens nothing by itself.</summary>
        INHERITED = -2,
        /// <summary>The user unsubscribed from the project.</summary>
        AccessDenied_Unsubscribed = -3,
    }

    class User  {
        public DateTime Expired { get; private set; }

        public AWSCredentials Credentials { get; private set; }
        public string Name { get; private set; }
		public string Token { get; private set; }
        /// <summary>
        /// The ticket secret, or empty when the ticket has none; it is sent to projectGetAccess and
        /// compared before reuse.
        /// </summary>
        private string secret;

        public bool IsWriteLog { get { return true; } }

        private User(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The one user shared across calls. It is cleared before each new validation, so a failed
        /// attempt leaves nothing to reuse.
        /// </summary>
        private static User _currentUser = null;
        /// <summary>
        /// Set by UpdateCredentials before projectGetAccess, which requires it to be non-null.
        /// </summary>
        private string projectId;

        /// <summary>
        /// Returns null, and publishes the parse error through RevisionControl.ErrorMessage, when
        /// the ticket value cannot be split into a name and a token.
        /// </summary>
        internal static string GetUserName(ITicket ticket)
        {
            string userName, token, errMsg;
			if (!S3Sample.AccountDB.ExtractUserNameAndToken(ticket.Value, out userName, out token, out errMsg)) {
                RevisionControl.ErrorMessage = errMsg;
                return null;
            }
            return userName;
        }

        internal static Result GetUser(ITicket ticket, out User user
            , bool bAllowAnonimous = false, string uniqProjectName = null)
        {
            return GetUser(out user, bAllowAnonimous, uniqProjectName).res;
		}

		internal static ResultInfo GetUser(out User user
			, bool bAllowAnonimous = false, string uniqProjectName = null)
		{
			bAllowAnonimous = false;

            user = null;

            string userName;
            ITicket ticket = null;
            if (ticket == null)
            {
				if (!vim.UserInfo.IsLogin) {
					if (bAllowAnonimous)
						return ResultInfo.Ok;
					return new ResultInfo(Result.LoginRequredShowLoginDialog, "no ticket", null);
                }
				ticket = vim.UserInfo.CurrentTicket;
            }

            string token, errMsg;
			if (!S3Sample.AccountDB.ExtractUserNameAndToken(ticket.Value, out userName, out token, out errMsg)) {
                return new ResultInfo(Result.LoginRequredShowLoginDialog, errMsg, null);
            }

            int expInterval = S3Sample.settings.TokenLifeTimeMinutes;


            if (_currentUser != null && !String.IsNullOrEmpty(uniqProjectName))
            {
                TimeSpan diff = (_currentUser.Expired - DateTime.Now);
                // Expired was set to the creation time plus expInterval, so this reuses only a
                // user validated less than 20 minutes ago. With a 60-minute lifetime, after 15
                // minutes 45 remain and 45 > 40 passes; after 25 minutes 35 remain and a new user
                // is built.
                if ( diff.TotalMinutes > expInterval - 20
                     && _currentUser.Token == token
                     && _currentUser.projectId == uniqProjectName
                        )
                {
                    if (_currentUser.secret == (ticket.Secret ?? String.Empty))
                    {
                        Log.Write("reusing current user");
                        user = _currentUser;
                        return ResultInfo.Ok;
                    }
                }
            }

            user = new User(userName);
			user.Token = token;
            user.secret = ticket.Secret ?? String.Empty;
            // Dropped before validating, so the cache stays empty if UpdateCredentials fails or
            // throws.
            _currentUser = null;
            // Without a project name, the user is returned with a name and token but no
            // credentials, and is not cached.
            if (uniqProjectName != null)
            {
                // update credentials through projectGetAccess
                // here is the place where user is validated on the server
                // for correct acount password or token expiration
                // in case of any error return invalid ticket
                ResultInfo res;
                try
                {
                    res = user.UpdateCredentials(token, uniqProjectName);                    
                    if (!res.IsSucceeded)
                    {
                        user = null;
                        return res;
                    }
                }
                catch (Exception e)
                {
                    // A thrown error is logged and rethrown after a generic message is set; a
                    // failed result is returned instead.
                    Log.Write("user.UpdateCredentials exception : {0}", e.ToString());
                    RevisionControl.ErrorMessage = "Unexpected server error. Try again later (code 2)";
                    user = null;
                    throw;
                }
                // remember last acquired user name\password
                user.Expired = DateTime.Now.AddMinutes(expInterval);
                _currentUser = user;
            }
            return ResultInfo.Ok;
        }

		/// <summary>
		/// A numeric value is cast directly. A string makes the int cast throw InvalidCastException
		/// and is parsed by name, so "ADMIN" gives 3, the same as EDIT. A missing key defaults to
		/// EDIT.
		/// </summary>
		internal static ProjectAccess readAccessLevel(LitJson.JsonData data, string key = "accessLevel") {
			ProjectAccess access;
			try {
				try {
					access = (ProjectAccess)((int)data[key]);
				} catch (InvalidCastException ) {
					access = (ProjectAccess)Enum.Parse(typeof(ProjectAccess), (string)data[key]);
				}
			} catch (KeyNotFoundException ) {
				access = ProjectAccess.EDIT;
			}
			return access;
		}

		/// <summary>
		/// get AccessData from the cloud
		/// </summary>
		internal ResultInfo projectGetAccess(ref LitJson.JsonData  data) {
			// projectId is filled by UpdateCredentials, so this works only when called through it
			// or after it.
			if (projectId == null)
				throw new ArgumentNullException("uniqProjectName");

			LitJson.JsonData jsonDecodeData = null;
			var resultInfo = Web.TryWithHandle500(() => {
				ResultInfo res;
				jsonDecodeData = Web.Request(Web.Methods.projectGetAccess
					, out res
					, Web.PROJECT_ID_TAG, projectId, "secret", secret);
				// On failure the response body is logged; data still receives whatever was
				// decoded, which may be null.
				if (!res.IsSucceeded && jsonDecodeData != null) {
					Log.Write("{0}", jsonDecodeData.ToString());
				}
				return res;
			}, String.Empty);
			data = jsonDecodeData;
			return resultInfo;
		}

		// update credentials through projectGetAccess
		public ResultInfo UpdateCredentials( string token, string uniqProjectName = null, LitJson.JsonData data = null)
        {
            projectId = uniqProjectName;
			if (data == null) {
				ResultInfo res = projectGetAccess(ref data);
				if (!res.IsSucceeded) {
					var str = "Request 'amazon.getAccess' failed" + (String.IsNullOrEmpty(res.info) ? String.Empty : " : " + res.info) ;
					res.info = str;
					RevisionControl.ErrorMessage = str;
					return res;
				}

				bool isLocal;
				// A response flagged isLocal returns success without setting Credentials.
				if (data.TryGetValue("isLocal", out isLocal) && isLocal) {
					return ResultInfo.Ok;
				}
			} else {
				// Caller-supplied data must hold the keys under a credentials member, while a
				// fetched response holds them at the top level.
				data = data["credentials"];
			}

            string AccessKeyId = (string)data["AccessKeyId"];
            string SecretAccessKey = (string)data["SecretAccessKey"];
            string SessionToken = (string)data["SessionToken"];
            
            string region;
            if (data.TryGetValue("Region", out region))
                RevisionControl.ApplyEndpoint_v4(region, data);
            
            DateTime expireTime = DateTime.UtcNow.AddMinutes(S3Sample.settings.TokenLifeTimeMinutes);

            Credentials = new RefreshingSessionAWSCredentials( this, AccessKeyId, SecretAccessKey, SessionToken, expireTime );
            return ResultInfo.Ok;
        }

        /// <summary>
        /// fullname wins. Otherwise firstname and lastname are joined, with a space only after a
        /// non-empty first name: "A" and "B" give "A B", lastname alone gives "B", and neither
        /// gives an empty string.
        /// </summary>
        public static string GetFullName(JsonData userData)
        {
            JsonData fullName;
            if(userData.TryGetValue("fullname", out fullName))
                return (string)fullName;
            string name = string.Empty;
            if (userData.TryGetValue("firstname", out fullName))
                name = (string)fullName;
            if (userData.TryGetValue("lastname", out fullName))
            {
                if( name.Length > 0)
                    name += ' ';
                name += (string)fullName;
            }
            return name;
        }
    }
}
