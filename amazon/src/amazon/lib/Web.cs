/*
 * Builds, signs and sends the client's HTTP calls to its API server, to analytics endpoints and to
 * plain download URLs, and tracks whether the network can be reached. A Methods value is looked up
 * in methodDict. MakeRequestString or MakeRequestStringPOST turns it into a signed URL, and
 * MakeContentString into a form body. SendRequestInvoke queues the request by priority,
 * SendRequestAsync sends it without blocking, and ParseServerRespond reads the reply; RequestTry
 * and SendRequestTry wrap that path with retries. Shared static state includes the lazily built
 * domain strings, the cookie collection guarded by requestLock, the send queue with its connection
 * counter, and the three-state IsConnected flag. The periodic ping started by CheckConnectStart
 * sets that flag, and RequestAsync reads it before sending.
 */
using System;
using System.Text;
using System.Threading;
using System.Net;
using System.IO;
using System.Linq;
using System.Collections;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.Remoting.Messaging;

using MindTouch.IO;
using MethodDictionary = System.Collections.Generic.Dictionary<amazon.lib.Web.Methods, string[]>;

using ralvetoUtils = ralveto.Utils;

using LitJson;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

using ralveto;
using static ralveto.ProjectParams;
using amazon.lib.v2;
using vim;

using v1Result = amazon.lib.Result;
using System.Diagnostics;
using amazon.lib.SNTP;
using amazon.lib.Notifier;

namespace amazon.lib
{
    public partial class Web
    {
        #region Obsolette
        public const string Domain = "evvirel.com";
        #endregion

        #region Intros
        /// <summary>
        /// Page names for GetProjectPage, whose text becomes the last URL segment; Reports is an
        /// alias with the same value as reporting.
        /// </summary>
        public enum ProjectPage { share, edit, reporting, Reports = reporting };
        #endregion

        /// <summary>
        /// Header of one multipart part: {0} is the boundary, {1} the form field name, {2} the file
        /// name and {3} the content type; the empty line at the end separates the header from the
        /// part's bytes, which WriteMultipartFormData writes next.
        /// </summary>
        public const string HeaderTemplate = "--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: {3}\r\n\r\n";
        #region Api and Domain

        /// <summary>
        /// Host of the API server without scheme or trailing slash (host and port in enterprise
        /// mode), set by init or setEnterprise and returned by ApiKey.
        /// </summary>
        static string evvirelDomain1 = null;
        /// <summary>
        /// Null until init has got past its consolidated-binary check once; the domain getters call
        /// init while it is null, and init subscribes to server URL changes only while it is still
        /// null.
        /// </summary>
        static bool? new_api = null;

        /// <summary>
        /// Full API base URL, scheme + host + '/', to which method paths are appended; init
        /// rebuilds it as its last step.
        /// </summary>
        private static string evvirelDomain = null;

        /// <summary>
        /// Site URLs over HTTP and HTTPS; in hosted mode init sets both, while in enterprise mode
        /// setEnterprise sets only the HTTP one from the configured server URL.
        /// </summary>
        static string evvirelDomainHttp = null;
        static string evvirelDomainHttps = null;

        /// <summary>
        /// Region API host applied by the last init that received a region; a later init for the
        /// same host returns without changing anything.
        /// </summary>
        static string currentDomain;

        /// <summary>
        /// Address of the region list that GetServersList fetches; NodesSite picks the host from
        /// the stage and test settings.
        /// </summary>
        public static string NodesUrl
        {
            get { return "https://" + NodesSite; }
        }

        public static string NodesSite
        {
            // Stage wins over test: with useStage on, the stage host is returned whatever UseTest
            // says.
            get
            {
                if (S3Sample.settings.useStage)
                    return "regions.frankfurt.evvirel-stage.com";

                return S3Sample.settings.UseTest ? "regions.sandbox.evvirel.com" : "regions.evvirel.com";
            }
        }

        /// <summary>
        /// Ping address used by checkConnectDo; setProxySettings also resolves the proxy for this
        /// URI so that proxy changes can be logged.
        /// </summary>
        public static string EvvirelDomainPing
        {
            get { return "https://" + NodesSite + "/pong/"; }
        }

        public static string EvvirelDomain
        {
            // Runs init on first access, so code that builds request URLs doesn't have to call
            // init first.
            get
            {
                if (new_api == null)
                    init();
                return evvirelDomain;
            }
        }

        public static string EvvirelDomainHttp
        {
            get
            {
                if (new_api == null)
                    init();
                return evvirelDomainHttp;
            }
        }

        public static string EvvirelDomainHttps
        {
            get
            {
                if (new_api == null)
                    init();
                return evvirelDomainHttps;
            }
        }

        /// <summary>
        /// Fallback reader for runtimes that don't keep proxy settings in the desktop config file;
        /// it returns a new ProxySetting with default values.
        /// </summary>
        public static ralvetoUtils.ProxySetting GetDefaultProxySetting()
        {
            return new ralvetoUtils.ProxySetting();
        }

        static Func<ralvetoUtils.ProxySetting> readProxySettingFunc = null; 
        public static Func<ralvetoUtils.ProxySetting> ReadProxySettingFunc
        {
            // Falls back to GetDefaultProxySetting when no reader was injected, so
            // readProxySettings has a function to call on every runtime.
            get { return readProxySettingFunc == null ? GetDefaultProxySetting : readProxySettingFunc; }
            set { readProxySettingFunc = value; }
        }

        static Action<ralvetoUtils.ProxySetting> writeProxySettingFunc = null;
        /// <summary>
        /// No-op writer that WriteProxySettingFunc returns until a host assigns one, so
        /// saveProxySettings can call the writer without a null check.
        /// </summary>
        private static void writeProxySettingPlaceHolder(ralvetoUtils.ProxySetting id)
        {

        }
            
        public static Action<ralvetoUtils.ProxySetting> WriteProxySettingFunc
        {
            get { return writeProxySettingFunc == null ? writeProxySettingPlaceHolder : writeProxySettingFunc; }
            set { writeProxySettingFunc = value; }
        }

        static string setEnterprise()
        {
            evvirelDomain1 = HostApp.ServerUrl;

            string strScheme = "http://"; // default if not include
            try
            {
                UriBuilder ub = processUrl(ref evvirelDomain1);
                evvirelDomain1 = ub.Uri.Authority; // host and port ("IP:PORT")
                strScheme = ub.Uri.GetLeftPart(UriPartial.Scheme); // has different format than 'scheme' property
            }
            catch (Exception ex)
            {
                Log.Write("ERROR at setEnterprise : {0}", ex.Message);
            }

            evvirelDomainHttp = strScheme + evvirelDomain1;

            return strScheme;
        }

        /// <summary>
        /// Returns true only when the SSL policy check reported no errors, so a certificate with a
        /// chain, name or availability error is rejected; the outcome matches default certificate
        /// validation.
        /// </summary>
        public static bool AcceptAllCertifications(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certification, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

		/// <summary>
		/// Rebuilds the API base URL, the two connection limits and the method prefix. With a
		/// region, its API host replaces the built-in host, and a repeat call for the same host
		/// logs and returns without changing anything. Without a region, the built-in host for the
		/// test and stage settings is used, even if a region was applied earlier, or the configured
		/// server in enterprise mode.
		/// </summary>
		public static void init(ServerNode region = null)
		{
		    // Returns before any state is touched and leaves new_api null, so every later domain
		    // getter calls init again and returns here again.
		    if (ralvetoUtils.GlobalConfig.IsBinaryConsolidated)
		        return;

            if (new_api == null)
            {
                // Subscribed only on the first call. The handler passes no region, so a server URL
                // change sets the host back to the built-in or enterprise one.
                HostApp.OnChangeServerUrl += () => init();
            }

            var newCurrentDomain = region==null ? null : region.apiUrl.host;

            if (newCurrentDomain != null)
            {
                if(currentDomain == newCurrentDomain)
                {
                    Log.Write("Web.init : no changes '{0}'", newCurrentDomain);
                    return;
                }

                currentDomain = newCurrentDomain;
            }

            string regionName = region == null ? null : region.id;
            Log.Write("Web.init : region: '{0}', url: '{1}'", regionName, newCurrentDomain);

            // Example: a configured limit of 10 gives ServicePointManager 10 connections and the
            // request queue 5. A limit of 0 or 1 gives 1 to both, because both values are raised
            // to at least 1.
            int connectLimit = ralvetoUtils.GlobalConfig.GetConnectionLimit();
            if (connectLimit<1)
                connectLimit = 1;
            ServicePointManager.DefaultConnectionLimit = connectLimit;
            // DefaultConnectionLimit + Limit, because 
            // the connection may not close immediately 
            // after completion of the request, because the default to 
            // allow multiple requests for a single of pipelined connection.
            connectLimit = connectLimit/2;
            if (connectLimit<1)
                connectLimit = 1;
            // SendRequestInvoke starts at most this many queued requests at once; the property
            // setter takes the queue lock.
            SendRequestConnectionLimit = connectLimit;

            // Marks init as done for the domain getters; after this they return the stored strings
            // without calling init again.
            new_api = true;
            string scheme;
            if (HostApp.IsEnterprise)
            {
                // Enterprise mode takes host and scheme from the configured server URL and leaves
                // evvirelDomainHttps unchanged.
                scheme = setEnterprise();
            }
            else
            {
                // Hosted mode uses HTTPS for the API. UseTest selects the development host,
                // useStage with UseTest selects the stage host, and a region host overrides
                // either.
                scheme = "https://";

                if (S3Sample.settings.UseTest)
                {
                    if(!S3Sample.settings.useStage)
                        evvirelDomain1 = newCurrentDomain ?? "api.devel.evvirel.com";
                    else
                        evvirelDomain1 = newCurrentDomain ?? "api.frankfurt.evvirel-stage.com";
                }
                else
                {
                    if (S3Sample.settings.UseSSL)
                    {
                        scheme = "https://";
                    }

                    evvirelDomain1 = newCurrentDomain ?? "api.evvirel.com";
                }

                // The site URLs start as the production site; test builds then replace only the
                // HTTP one, and evvirelDomainHttps keeps the production value.
                evvirelDomainHttp = "http://evvirel.com" + '/';
                evvirelDomainHttps = "https://evvirel.com" + '/';

                if(S3Sample.settings.UseTest)
                    evvirelDomainHttp = S3Sample.settings.useStage ? "http://frankfurt.evvirel-stage.com/" : "http://devel.evvirel.com/";
            }

            // Copied from API_VerStr ("v4/"); MakeMethodString puts it in front of every method
            // path when withPrefix is true.
            methodPrefix = API_VerStr;
            
            Log.Write("Initialized Web... server = '{0}'", ApiKey);
            evvirelDomain = scheme + evvirelDomain1 + '/';
        }
        #endregion

        #region Methods
        /// <summary>
        /// Server API operations. Each needs an entry in methodDict, or GetMethodRequestType and
        /// MakeMethodString throw for it; the numbers in trailing comments equal the first column
        /// of that entry.
        /// </summary>
        public enum Methods {
            userAuth,               //109
            userAuthByTicket,       //110
            userAuthAndRedirect,    //111
            userGet,                //157
            userLogout,             //112
            userCheckEMail,
            userData,
            userEdit,
            userRegister,
            editPassword,
            avatarUpload,
            userInvites,
            userInviteAccept,
            userInviteReject,

            userRegion,

            projectCreate,          //113
            projectGet,             //114
            projectEdit,
            projectCommit,          //116
            projectRemove,          //117
            projectArchive,         //117
            projectGetAccess,       //118
            projectLock,            //119
            projectUnlock,          //120
            projectGetList,         //121
            projectGetListPublic,   //121
            projectSwitchToRevision,
            projectMessageAdd,
            projectMessageList,
            projectUnsubscribe,
            projectTeam,
            projectFullTeam,
            projectPermissions,
            projectTeamInvite,
            projectTeamInvite2,
            projectShare,
            projectTeamEditAccess,
            projectTeamEditAccess2,
            projectTeamPendingRemove,
            projectTeamRoleDelete,
            projectTeamRoleEdit,
            projectTeamRoleInvite,

            projectReportSend,
            projectReportMembersGet,
            projectReportMembersEdit,
            projectReportMembersDelete,
            projectReportHistorySend,

            projectAddMarker,       //144
            projectEditMarker,      //155
            projectListMarkers,     //143
            projectRemoveMarker,    //150
            projectAddMarkerComment,//148
            projectGetMarkerComments,//149
            projectGetMarkerAttachments,
            projectMarkMarkerRead,  //152
            projectMarkerGetUnreadComment,//153

            userGetLimits,          //132

            // project files
            projectListFiles,       //134
            projectDeleteTracks,    //137
            projectChangeHomeViewpoint,

            //screenshots
            screenShotList,
            screenShotUpload,
            screenShotUploadPreview,
            screenShotDelete,
            screenShotSelectPreview,

            // tracks methods
            trackAdd,
            trackGet,
            trackEdit,
            trackRemove,
            trackRemoveByName,
            trackList,

            // viewpoint methods
            viewpointAdd,
            viewpointGet,
            viewpointEdit,
            viewpointRemove,
            viewpointList,
            viewpointAddBatch,
            viewpointRemoveBatch,

            // statistics
            statistics,             //133
            statisticsRegister,
            statisticsEvent,
            statisticsSessionStart,
            statisticsSessionSend,
            statisticsDeviceConfig,
            statisticsCrashFeedbackBatch,
            statisticsSyncProject,

            errorReport,            //146
            checkNewAPI,            //156

            // markers v2 methods
            projectAddMarkerTags,   
            markerAdd,
            markerDelete,
            markerSync,
            markerList,
            markerGet,
            markerCommentAdd,
            markerCommentList,
            markerRead,
            markerReadComments,

            // licenses
            userLicenses,
            licenseGet,
            licenseTeam,
            licenseGetTeam,

            licenseRoleList,
            licenseRole,
            licenseRoleCreate,
            licenseRoleEdit,
            licenseRoleDelete,

            // batch methods for v3
            viewpointEditBatch,
            // inverse state management methods
            projectAddRevision,
            projectAddContents,

            projectAddDocuments,
            projectAddDocumentContents,
            projectAddDocumentParts,
            projectAddDocumentPartContents,

            projectCommitRevision,
            projectGetRevisions,
            projectGetContents,

            projectGetDocuments,
            projectGetDocumentContents,
            projectGetDocumentParts,
            projectGetDocumentPartContents,

            // regions api
            regionServices,

            // scene chunks of a category kept as text by the server (BelbevikProject.GetLoadedFilterDB)
            chunksLoad,
                    }
        #endregion

        #region API Versions

        /// <summary>
        /// API_Ver always reports v4, whose integer value 3 is the column index from which
        /// MakeMethodString starts when it picks a path out of methodDict.
        /// </summary>
        public enum APIVer { v1, v2, v3, v4 };
        /// <summary>
        /// Set once by the static constructor to the version name followed by a slash, "v4/".
        /// </summary>
        public static readonly string API_VerStr;
        public static string methodPrefix;

        public static APIVer API_Ver
        {
            get { return APIVer.v4; }
        }
        #endregion

        #region Server results
        /// <summary>
        /// Status codes the server returns, converted to client Result values by convertResult.
        /// Negative values are errors; 1 (not found) and 30 (data array) are the non-error codes
        /// besides 0.
        /// </summary>
        private enum WebAPIResult
        {
            OK = 0,
            INVALID_PARAMS = -1,
            INVALID_DATA = -2,
            OBJECT_NOT_EXISTS = -10,
            USER_NOT_EXISTS = -11,
            PROJECT_NOT_EXISTS = -12,
            MARKER_NOT_EXISTS = -13,
            SCRN_NOT_EXISTS = -14,
            REVISION_NOT_EXISTS = -15,
            AMAZON_ERROR = -3,
            DATABASE_ERROR = -4,
            PROJECT_LOCKED = -7,
            PROJECT_BROKEN = -8,
            SECURITY_ERROR = -20,
            INVALID_TICKET = -21,
            EXPIRED_TICKET = -22,
            SIGNATURE_REQUIRED = -30,
            WRONG_SIGNATURE = -31,
            WRONG_VERSION = -40,
            LICENCE_OVERFLOW = -50,
            LICENCE_EXPIRED = -51,
            LICENSE_ACCESS_ROLE_COMMON_ERROR = -1100,
            LICENSE_ACCESS_ROLE_SAME_NAME_EXIST = -1101,
            NOT_FOUND = 1,
            DATA_ARRAY = 30,
        }

        /// <summary>
        /// Overload for callers that don't need to know whether an auth failure came from a bad
        /// signature.
        /// </summary>
        public static Result convertResult(int apiRes)
        {
            bool wrongSignature;
            return convertResult(apiRes, out wrongSignature);
        }

        /// <summary>
        /// Maps a raw server status to Result, and several codes collapse into one value: -11, -21
        /// and -22 all become AuthError. Only -31 sets wrongSignature, which lets a caller tell a
        /// signature mismatch from other auth failures. A number not listed here, such as -99,
        /// becomes OtherError.
        /// </summary>
        private static Result convertResult(int apiRes, out bool wrongSignature)
        {
            wrongSignature = false;
            switch ((WebAPIResult)apiRes)
            {
                case WebAPIResult.OK:
                    return Result.OK;
                case WebAPIResult.INVALID_PARAMS:
                    return Result.UserParamsIncorrect;
                case WebAPIResult.INVALID_DATA:
                    return Result.UserParamsIncorrect;
                case WebAPIResult.OBJECT_NOT_EXISTS:
                    return Result.NotFound;
                case WebAPIResult.USER_NOT_EXISTS:
                    return Result.AuthError;
                case WebAPIResult.PROJECT_NOT_EXISTS:
                    return Result.ProjectNotFound;
                case WebAPIResult.MARKER_NOT_EXISTS:
                    return Result.MarkerNotFound;
                case WebAPIResult.SCRN_NOT_EXISTS:
                    return Result.NotFound;
                case WebAPIResult.REVISION_NOT_EXISTS:
                    return Result.NotFound;
                case WebAPIResult.AMAZON_ERROR:
                    return Result.AmazonError;
                case WebAPIResult.DATABASE_ERROR:
                    return Result.UnknownError;
                case WebAPIResult.PROJECT_LOCKED:
                    return Result.ProjectLocked;
                case WebAPIResult.PROJECT_BROKEN:
                    return Result.OtherError;
                case WebAPIResult.SECURITY_ERROR:
                    return Result.SecurityError;
                case WebAPIResult.INVALID_TICKET:
                    return Result.AuthError;
                case WebAPIResult.EXPIRED_TICKET:
                    return Result.AuthError;
                case WebAPIResult.SIGNATURE_REQUIRED:
                    return Result.UserParamsIncorrect;
                case WebAPIResult.WRONG_SIGNATURE:
                    wrongSignature = true;
                    return Result.AuthError;
                case WebAPIResult.WRONG_VERSION:
                    return Result.WrongVersion;
                case WebAPIResult.LICENCE_OVERFLOW:
                    return Result.LicenseOverflow;
                case WebAPIResult.LICENCE_EXPIRED:
                    return Result.LicenseExpired;
                case WebAPIResult.LICENSE_ACCESS_ROLE_COMMON_ERROR:
                    return Result.LicenseRoleError;
                case WebAPIResult.LICENSE_ACCESS_ROLE_SAME_NAME_EXIST:
                    return Result.LicenseRoleNameExists;
                case WebAPIResult.NOT_FOUND:
                    return Result.NotFound;
                // Status 30 counts as success, the same as 0.
                case WebAPIResult.DATA_ARRAY:
                    return Result.OK;
                default:
                    return Result.OtherError;
            }
        }
        #endregion

        #region Methods dictionary

        /// <summary>
        /// Each entry holds, in order: a legacy numeric id or null, one or two path templates, and
        /// the HTTP verb as the last element. MakeMethodString takes the path column from API_Ver,
        /// limited to the last path; GetMethodRequestType reads the verb. Placeholders such as
        /// &lt;pid&gt;, &lt;mid&gt; or &lt;lid&gt; are replaced by convertParams with the value of
        /// the parameter of the same name. A null path makes MakeMethodString throw
        /// NotSupportedException for that method.
        /// </summary>
        static MethodDictionary methodDict = new MethodDictionary {
            // string id, string method, string name2
            // string format, 0, 1, ...
            {Web.Methods.userAuth, new[]{"109", "user/login/<platform>", "auth/issue", "POST"}},
            {Web.Methods.userAuthByTicket, new[]{"110", "user/login/<ticket>", "POST"}},
            {Web.Methods.userAuthAndRedirect, new[]{"111", "redirect/<ticket>", "user/forward", "POST"}},
            {Web.Methods.userGet, new[]{"157", "user/", "GET"}},
            {Web.Methods.userLogout, new[]{"112", "user/logout", "auth/withdraw", "POST"}},

            {Web.Methods.userCheckEMail, new[]{null, "user/check", "GET"}},
            {Web.Methods.userData, new[]{null, "user/data", "GET"}},
            {Web.Methods.userEdit, new[]{null, "user/edit", "POST"}},
            {Web.Methods.userRegister, new[]{null, "user/register", "POST"}},
            {Web.Methods.editPassword, new[]{null, "edit/password", "POST"}},

            {Web.Methods.avatarUpload, new[]{null, "user/upload/avatar", "POST"}},
            {Web.Methods.userInvites, new[]{null, "user/invites", "GET"}},
            {Web.Methods.userInviteAccept, new[]{null, "invite/accept/<pid>", "POST"}},
            {Web.Methods.userInviteReject, new[]{null, "invite/reject/<pid>", "POST"}},
            {Web.Methods.userRegion, new[]{null, "user/region", "POST"}},

            {Web.Methods.projectCreate, new[]{"113", "project/create", "POST"}},
            {Web.Methods.projectGet, new[]{"114", "project/<pid>", "GET"}},
            {Web.Methods.projectEdit, new[]{null, "project/<pid>/edit", "POST"}},
            {Web.Methods.projectCommit, new[]{"116", "project/<pid>/commit", "POST"}},
            {Web.Methods.projectRemove, new[]{"117", "project/<pid>/remove", "POST"}},
            {Web.Methods.projectArchive, new[]{"117", "project/<pid>/archive", "POST"}},

            {Web.Methods.projectGetAccess, new[]{"118", "project/<pid>/getAccess", "project/<pid>/access", "GET"}},

            {Web.Methods.projectLock, new[]{"119", "project/<pid>/lock", "POST"}},
            {Web.Methods.projectUnlock, new[]{"120", "project/<pid>/unlock", "POST"}},
            {Web.Methods.projectGetList, new[]{"121", "project/list/paged", "GET"}},
            {Web.Methods.projectGetListPublic, new[]{"121", "project/list/public", "GET"}},
            {Web.Methods.projectSwitchToRevision, new[]{null, "project/<pid>/checkout", "POST"}},
            {Web.Methods.projectMessageAdd, new[]{null, "project/<pid>/message/add", "POST"}},
            {Web.Methods.projectMessageList, new[]{null, "project/<pid>/message/list", "GET"}},
            {Web.Methods.projectUnsubscribe, new[]{null, "project/<pid>/unsubscribe", "POST"}},
            {Web.Methods.projectTeam, new[]{null, "project/<pid>/team", "GET"}},
            {Web.Methods.projectFullTeam, new[]{null, "project/<pid>/team/full", "GET"}},
            {Web.Methods.projectPermissions, new[]{null, "project/<pid>/team/permissions", "GET"}},
            {Web.Methods.projectTeamInvite, new[]{null, "invite/issue", "GET"}},
            {Web.Methods.projectTeamInvite2, new[]{null, "project/<pid>/invite", "POST"}},
            {Web.Methods.projectShare, new[]{null, "project/<pid>/share", "POST"}},
            {Web.Methods.projectTeamEditAccess, new[]{null, "project/<pid>/edit/rights", "POST"}},
            {Web.Methods.projectTeamEditAccess2, new[]{null, "project/<pid>/access/edit", "POST"}},
            {Web.Methods.projectTeamPendingRemove, new[]{null, "invite/<pid>/<uid>/withdraw", "GET"}},
            {Web.Methods.projectTeamRoleDelete, new[]{null, "project/<pid>/role/delete", "POST"}},
            {Web.Methods.projectTeamRoleEdit, new[]{null, "project/<pid>/role/edit", "POST"}},
            {Web.Methods.projectTeamRoleInvite, new[]{null, "project/<pid>/role/invite", "POST"}},

            {Web.Methods.projectReportSend, new[]{null, "project/<pid>/report/send", "GET"}},
            {Web.Methods.projectReportMembersGet, new[]{null, "project/<pid>/report/members", "GET"}},
            {Web.Methods.projectReportMembersEdit, new[]{null, "project/<pid>/report/members/edit", "GET"}},
            {Web.Methods.projectReportMembersDelete, new[]{null, "project/<pid>/report/members/delete", "GET"}},
            {Web.Methods.projectReportHistorySend, new[]{null, "project/<pid>/history/send", "GET"}},

            {Web.Methods.projectAddMarker, new[]{"144", "marker/add/<pid>", "POST"}},
            {Web.Methods.projectEditMarker, new[]{"155", "marker/edit/<mid>", "POST"}},
            {Web.Methods.projectListMarkers, new[]{"143", "marker/list/<pid>", "GET"}},
            {Web.Methods.projectRemoveMarker, new[]{"150", "marker/<mid>/remove", "GET"}},
            {Web.Methods.projectAddMarkerComment, new[]{"148", "marker/<mid>/comment/add", "POST"}},
            {Web.Methods.projectGetMarkerComments, new[]{"149", "marker/<mid>/comment/list", "GET"}},
            {Web.Methods.projectGetMarkerAttachments, new[]{null, "marker/<mid>/attachments/list", "GET"}},
            {Web.Methods.projectMarkMarkerRead, new[]{"152", "marker/<mid>/read", "GET"}},
            {Web.Methods.projectMarkerGetUnreadComment, new[]{"153", null, "GET"}},


            // statistics
            {Web.Methods.userGetLimits, new[]{"132", "user/stats", "GET"}},
            {Web.Methods.statistics, new[]{"133", "stats/add", "POST"}},
            {Web.Methods.statisticsRegister, new[]{null, "stats/app/register", "POST"}},
            {Web.Methods.statisticsEvent, new[]{null, "stats/event/project", "GET"}},
            {Web.Methods.statisticsSessionStart, new[]{null, "stats/session/start", "POST"}},
            {Web.Methods.statisticsSessionSend, new[]{null, "stats/session/events", "POST"}},
            {Web.Methods.statisticsDeviceConfig, new[]{null, "stats/device/configuration", "POST"}},
            {Web.Methods.statisticsCrashFeedbackBatch, new[]{null, "stats/session/crash/batch", "GET"}},
            {Web.Methods.statisticsSyncProject, new[]{null, "stats/load/project", "POST"}},


            // project files
            {Web.Methods.projectListFiles, new[]{"134", "project/<pid>/listFiles", "project/<pid>/files", "GET"}},
            {Web.Methods.projectDeleteTracks, new[]{"137", "project/<pid>/remove/tracks", "POST"}},
            {Web.Methods.projectChangeHomeViewpoint, new[]{null, "project/<pid>/edit/home_viewpoint", "POST"}},


            // screenshot
            {Web.Methods.screenShotList, new[]{null, "screenshot/get/<pid>", "GET"}},
            {Web.Methods.screenShotUpload, new[]{null, "screenshot/upload/<pid>", "POST"}},
            {Web.Methods.screenShotUploadPreview, new[]{null, "screenshot/upload/<pid>/preview", "POST"}},
            {Web.Methods.screenShotDelete, new[]{null, "screenshot/<sid>/delete", "GET"}},
            {Web.Methods.screenShotSelectPreview, new[]{null, "screenshot/select/<pid>", "GET"}},


            // tracks
            {Web.Methods.trackAdd, new[]{null, "track/add", "POST"}},
            {Web.Methods.trackGet, new[]{null, "track/get", "GET"}},
            {Web.Methods.trackEdit, new[]{null, "track/edit", "GET"}},
            {Web.Methods.trackRemove, new[]{null, "track/remove", "GET"}},
            {Web.Methods.trackRemoveByName, new[]{null, "track/remove_by_name", "POST"}},
            {Web.Methods.trackList, new[]{null, "track/list", "GET"}},

            // viewpoints
            {Web.Methods.viewpointAdd, new[]{null, "viewpoint/add", "POST"}},
            {Web.Methods.viewpointGet, new[]{null, "viewpoint/<vpid>", "GET"}},
            {Web.Methods.viewpointEdit, new[]{null, "viewpoint/<vpid>/edit", "POST"}},
            {Web.Methods.viewpointRemove, new[]{null, "viewpoint/<vpid>/remove", "POST"}},
            {Web.Methods.viewpointList, new[]{null, "viewpoint/list", "GET"}},
            {Web.Methods.viewpointAddBatch, new[]{null, "viewpoint/add/batch", "POST"}},
            {Web.Methods.viewpointRemoveBatch, new[]{null, "viewpoint/remove/batch", "POST"}},
            {Web.Methods.viewpointEditBatch, new[]{null, "viewpoint/edit/batch", "POST"}},


            {Web.Methods.errorReport, new[]{"146", Web.API_Ver == Web.APIVer.v1 ? "exception/submit" : "stats/session/crash", "POST"}},
            {Web.Methods.checkNewAPI, new[]{"156", null, "GET"}},
            //markers v2 methods
            {Web.Methods.projectAddMarkerTags, new[]{null, "project/<pid>/tags", "POST"}},
            {Web.Methods.markerAdd, new[]{null, "issue/add", "POST"}},
            {Web.Methods.markerDelete, new[]{null, "issue/<mid>/delete", "POST"}},
            {Web.Methods.markerSync, new[]{null, "issue/<mid>/sync", "POST"}},
            {Web.Methods.markerList, new[]{null, "project/<pid>/issues", "GET"}},
            {Web.Methods.markerGet, new[]{null, "issue/<mid>/", "GET"}},
            {Web.Methods.markerCommentAdd, new[]{null, "comment/add", "POST"}},
            {Web.Methods.markerCommentList, new[]{null, "issue/<mid>/comments", "GET"}},
            {Web.Methods.markerRead, new[]{null, "issue/<mid>/read", "POST"}},
            {Web.Methods.markerReadComments, new[]{null, "issue/<mid>/comments/read", "POST"}},

            {Web.Methods.userLicenses, new[]{null, "user/licenses", "GET"}},
            {Web.Methods.licenseGet, new[]{null, "license/<lid>", "GET"}},
            {Web.Methods.licenseTeam, new[]{null, "issue/<lid>/team", "POST"}},
            {Web.Methods.licenseGetTeam, new[]{null, "license/<lid>/team", "GET"}},

            {Web.Methods.licenseRoleList, new[]{null, "license/<lid>/role/list", "GET"}},
            {Web.Methods.licenseRole, new[]{null, "license/<lid>/role", "GET"}},
            {Web.Methods.licenseRoleCreate, new[]{null, "license/<lid>/role/create", "POST"}},
            {Web.Methods.licenseRoleEdit, new[]{null, "license/<lid>/role/edit", "POST"}},
            {Web.Methods.licenseRoleDelete, new[]{null, "license/<lid>/role/delete", "POST"}},


            // inverse state management methods
            {Web.Methods.projectAddRevision, new[]{null, "project/<pid>/revision/add", "POST"}},
            {Web.Methods.projectAddContents, new[]{null, "project/data/add", "POST"}},

            {Web.Methods.projectAddDocuments, new[]{null, "project/documents/add", "POST"}},
            {Web.Methods.projectAddDocumentContents, new[]{null, "project/documents/data/add", "POST"}},
            {Web.Methods.projectAddDocumentParts, new[]{null, "project/documents/parts/add", "POST"}},
            {Web.Methods.projectAddDocumentPartContents, new[]{null, "project/documents/parts/data/add", "POST"}},

            {Web.Methods.projectCommitRevision, new[]{null, "project/revision/<pid>/commit", "POST"}},
            {Web.Methods.projectGetRevisions, new[]{null, "project/<pid>/revisions", "GET"}},
            {Web.Methods.projectGetContents, new[]{null, "project/<pid>/content", "GET"}},

            {Web.Methods.projectGetDocuments, new[]{null, "project/<pid>/documents", "GET"}},
            {Web.Methods.projectGetDocumentContents, new[]{null, "project/<pid>/documents/data", "GET"}},
            {Web.Methods.projectGetDocumentParts, new[]{null, "project/<pid>/documents/parts", "GET"}},
            {Web.Methods.projectGetDocumentPartContents, new[]{null, "project/<pid>/documents/parts/data", "GET"}},

            {Web.Methods.regionServices, new[]{null, "region/services", "GET"}},
            {Web.Methods.chunksLoad, new[]{null, "chunks/load", "GET"}},
        };
        #endregion

        #region Events from connect to web
        /// <summary>
        /// Runs before Web is first used and builds API_VerStr, which init later copies into
        /// methodPrefix.
        /// </summary>
        static Web()
        {
            API_VerStr = API_Ver.ToString() + '/';
        }

        /// <summary>
        /// Raised by connectionLost and connectionEstablished when IsConnected changes;
        /// OnConnectionChanged carries the new state, and exceptions thrown by handlers are caught
        /// and logged.
        /// </summary>
        public static event Action OnConnectionLost;
        public static event Action OnConnectionEstablished;
        public static event Action<bool> OnConnectionChanged;
        #endregion

        #region Send request for async mode
        /// <summary>
        /// Entry of the send queue: the closure that starts the request, and its absolute priority,
        /// which is the sort key.
        /// </summary>
        private struct SendRequestQueueItem
        {
            public Action request;
            public int priority;
        }
        /// <summary>
        /// Kept sorted by ascending priority. The worker takes from the end, so the highest
        /// priority runs first, and the list object is also the lock for the worker flag and the
        /// connection limit and count.
        /// </summary>
        private static LinkedList<SendRequestQueueItem> sendRequestInvokeQueue = new LinkedList<SendRequestQueueItem>();
        /// <summary>
        /// True while a thread-pool worker is draining the queue; it keeps SendRequestInvoke from
        /// starting a second worker.
        /// </summary>
        private static bool sendRequestInvokeWorker = false;
        private static int sendRequestConnectionLimit = 10;
        /// <summary>
        /// Requests taken from the queue and not yet answered; incremented when one is dequeued and
        /// decremented in its completion callback.
        /// </summary>
        private static int sendRequestConnectionCount = 0;

        /// <summary>
        /// One file part of a multipart body. content has to be seekable, because
        /// WriteMultipartFormData sets its Position to 0 and reads its Length.
        /// </summary>
        protected internal class MultipartFormDataItem
        {
            public string name;
            public string filename;
            public string content_type;
            public Stream content;
        }

		/// <summary>
		/// Options for one asynchronous send. The bool constructor argument is never read: calling
		/// that constructor is what sets priority -100, numAttemps -1 and both checks to true,
		/// while default(SendRequestAsyncArgs) leaves them at 0 and false.
		/// </summary>
		internal struct SendRequestAsyncArgs {
			/// <summary>
			/// make SendRequestAsyncArgs with default values
			/// </summary>
			public SendRequestAsyncArgs(bool def) {
				requestString = null;
				contentString = null;
				contentData = null;
				outStream = null;
				timeout = 0;
				metadata = null;
				progress = null;
				setRequest = null;
				priority = -100;
				numAttemps = -1;
				checkSignature = true;
				checkConnect = true;
			}
            /// <summary>
            /// request url
            /// </summary>
            public string requestString;
            /// <summary>
            /// request data by field=value&field=value format (x-www-form-urlencoded)
            /// </summary>
            public string contentString;
            /// <summary>
            /// request data by multipart/form-data format with mime-type
            /// </summary>
            public List<MultipartFormDataItem> contentData;
            /// <summary>
            /// response data stream
            /// </summary>
            public Stream outStream;
            /// <summary>
            /// network operation timeout in ms.
            /// </summary>
            public int timeout;
            /// <summary>
            /// response headers
            /// </summary>
            public NameValueCollection metadata;
            /// <summary>
            /// progress indication API
            /// </summary>
            public ProgressAsyncInterface progress;
            /// <summary>
            /// HttpWebRequest cusomization function
            /// </summary>
            public Action<HttpWebRequest> setRequest;
            /// <summary>
            /// priority of current request, default is -100.
            /// Requests with a greater absolute value run first; a negative value queues after requests of the same absolute value.
            /// </summary>
            public int priority;
            /// <summary>
            /// how many attempts to run request, with attempS*tiemoutS total timeout.
            /// default is -1, that means use S3Sample.settings.numAttemps value.
            /// To use 60nS total timeout value, need to set attempS=n, timeoutS=60 for Web method.
            /// </summary>
            public int numAttemps;
            /// <summary>
            /// RequestAsync passes this to ParseServerRespond to decide whether the response
            /// signature is verified.
            /// </summary>
            public bool checkSignature;
            /// <summary>
            /// When true, RequestAsync answers NoInternet at once while LastConnected is false,
            /// including before the first ping has finished, and sends nothing.
            /// </summary>
            public bool checkConnect;
        }

        private static void SendRequestAsync(SendRequestAsyncArgs args, Action<Exception, string, bool> answer = null) {
            // Created only for network requests; postAnswer disposes it, which can schedule the
            // background tasks once the last active request has ended.
            BackgoundGuard backgroundGuard = null;
            HttpWebRequest req = null;
            // Encoded in dorequest before BeginGetRequestStream, so ContentLength is known, and
            // written later by endGetRequestStreamCallback.
            byte[] _requestBody = null;

            // Single exit for every outcome: it releases the background guard and then calls
            // answer, logging anything answer throws so the exception doesn't escape into the
            // callback thread.
            Action<Exception, string, bool> postAnswer = (Exception e, string response, bool CompletedSynchronously) =>
                {
                    if (backgroundGuard != null)
                        backgroundGuard.Dispose();
                    if (answer != null) {
                        try {
                            answer(e, response, CompletedSynchronously);
                        } catch (Exception ex) {
                            Log.Write("{0}", ex.ToString());
                        }
                    }
                };

			Func<Stream, Stream, long, Exception> copyFrom = (Stream from, Stream to, long contentLength) => {
                byte[] buffer = new byte[65536];
                try {
					if (args.progress != null)
					{
						args.progress.set(0.01f);
						if (args.progress.isCancelRequest())
							return new RevisionControl.UserCancelException();
					}
                    while (true) {
                        int read = from.Read(buffer, 0, buffer.Length);
                        if (read == 0)
                            break;
                        to.Write(buffer, 0, read);
                        if (args.progress != null && contentLength > 0) {
                            long currentPos;
							long currentMax;
							// GetOperation returns the current operation type and position; the
							// position is advanced by this chunk and stored back with the total
							// length.
							int type = args.progress.GetOperation(out currentPos, out currentMax);
                            currentPos += read;
							args.progress.setOperation (type, currentPos, contentLength);
							args.progress.inc(0.99f * read / contentLength);
							if (args.progress.isCancelRequest())
								return new RevisionControl.UserCancelException();
                        }
                    }
					if (args.progress != null)
					{
						args.progress.setOperation (0, contentLength, contentLength);
						args.progress.set(1f);
					}
                    return null;
                } catch (Exception ex) {
                    return ex;
                }
            };

			// Non-blocking version of the copy: each BeginRead callback writes its chunk and
			// issues the next BeginRead, so the chain continues on I/O threads until a read
			// returns 0. res receives null at the end of the stream, or the exception or
			// cancellation that stopped the copy.
			Action<Stream, Stream, long, Action<Exception>> copyFromAsync = (Stream from, Stream to, long contentLength, Action<Exception> res) => {
                byte[] buffer = new byte[65536];

                // Declared as null first so that the readComplete lambda can call the variable
                // that is assigned to nextChunk afterwards.
                Action nextChunk = null;
				if (args.progress != null)
				{
					args.progress.set(0.01f);
					if (args.progress.isCancelRequest())
					{
						res(new RevisionControl.UserCancelException());	//completedSynchronously = false
						return;
					}
				}
                AsyncCallback readComplete = (IAsyncResult ar) => {
                    try {
                        int read = from.EndRead(ar);
                        if (read == 0) {
							if (args.progress != null)
							{
								args.progress.setOperation (0, contentLength, contentLength);
								args.progress.set(1f);
							}
                            res(null);	//completedSynchronously = false
                            return;
                        }
                        // Progress and cancellation are handled before the chunk is written, so a
                        // copy cancelled at this point leaves the chunk unwritten.
                        if (args.progress != null && contentLength > 0) {
                            long currentPos;
                            long currentMax;
                            int type = args.progress.GetOperation(out currentPos, out currentMax);
                            currentPos += read;
                            args.progress.setOperation (type, currentPos, contentLength);
                            args.progress.inc(0.99f * read / contentLength);
							if (args.progress.isCancelRequest())
							{
								res(new RevisionControl.UserCancelException());
								return;
							}
                        }
                        to.Write(buffer, 0, read);
                        nextChunk();
                    } catch (Exception ex) {
                        res(ex);
                    }
                };

                nextChunk = () => from.BeginRead(buffer, 0, buffer.Length, readComplete, null);

                nextChunk();
            };

            // Registered on the wait handle of a pending response. timedOut is true only when the
            // handle wasn't signalled within the timeout; the Abort then makes the pending
            // EndGetResponse fail with a WebException.
            Action <object, bool> getResponseTimeoutCallback = (object state, bool timedOut) =>
            {
                if (timedOut)
                {
                    HttpWebRequest request = state as HttpWebRequest;
                    if (request != null)
                    {
                        request.Abort();
                    }
                }
            };

			// Same timeout rule for the request-stream stage of a POST; it aborts the captured req
			// instead of reading the state object.
			Action<object, bool> EndGetRequestStreamTimeoutCallback = (object state, bool timedOut) =>
			{
				if (timedOut)
				{
					req.Abort();
				}
			};

            //Second: create content data if use content to request
            AsyncCallback endGetRequestStreamCallback = null;
            AsyncCallback beginGetResponseCallback = null;
            // The request-stream callback exists only for requests with a body; GET requests go
            // straight to BeginGetResponse.
            if (args.contentString != null || args.contentData != null) {
                // Writes the body once the request stream is ready: the pre-encoded form bytes, or
                // with contentData the multipart body from FillUploadStream, whose returned
                // content type carries the boundary. The stream is closed before BeginGetResponse
                // is called.
                endGetRequestStreamCallback = (IAsyncResult asyncResult) => {
                    Stream requestStream = null;
                    try {
                        requestStream = req.EndGetRequestStream(asyncResult);
                        if (args.contentData == null) {
                            requestStream.Write(_requestBody, 0, _requestBody.Length);
                        } else {
							req.ContentType = FillUploadStream(args.contentData, args.contentString, requestStream, null);
                        }
                        requestStream.Close();
                        requestStream = null;

                        //Second: send content request, get first response
                        IAsyncResult ar = req.BeginGetResponse(beginGetResponseCallback, null);
                        // The default wait is 100000 ms (100 s) unless args.timeout is positive;
                        // executeOnlyOnce true makes the abort callback fire at most once.
                        int operationTimeout = 100000;
                        if (args.timeout > 0)
                            operationTimeout = args.timeout;
                        ThreadPool.RegisterWaitForSingleObject(ar.AsyncWaitHandle, new WaitOrTimerCallback(getResponseTimeoutCallback), req, operationTimeout, true);

                    } catch (Exception exception) {
                        // Errors while writing the body are answered here, and the finally block
                        // closes the request stream if writing stopped partway.
                        postAnswer(exception, string.Empty, asyncResult.CompletedSynchronously);
                    } finally {
                        if (requestStream != null)
                            requestStream.Close();
                    }
                };
            }

            //THird response handler, convert response to answer
            beginGetResponseCallback = (IAsyncResult asyncResult) => {
                // Response handler for both GET and POST. It copies only headers starting with
                // x-amz-meta- into args.metadata, merges returned cookies into the shared
                // collection under requestLock, then streams the body through copyFromAsync. The
                // response's content type is read before it is closed, because the answer needs it
                // afterwards.
                HttpWebResponse response = null;
                Stream responseStream = null;
                try {
					
                    response = req.EndGetResponse(asyncResult) as HttpWebResponse;
                    responseStream = response.GetResponseStream();
                    if (args.metadata != null) {
                        // headers transformed to lower case
                        foreach (string key in response.Headers.Keys) {
                            if (key.StartsWith("x-amz-meta-")) {
                                args.metadata.Add(key, response.Headers.Get(key));
                            }
                        }
                    }
                    // The shared collection gets the cookies of every response, so a session
                    // cookie set by one call is sent with the calls that follow.
                    if (cooks != null && response.Cookies != null && response.Cookies.Count > 0) {
                        lock (requestLock) {
                            cooks.Add(response.Cookies);
                        }
                    }

                    // Without a caller stream the body goes into a MemoryStream and is decoded as
                    // text; with one, the body stays in the caller's stream and the "response"
                    // field is empty.
                    var resStream = args.outStream;
                    if(resStream == null)
                        resStream = new MemoryStream();
                    copyFromAsync(responseStream, resStream, response.ContentLength, (Exception exception) => {
                        responseStream.Close();
                        responseStream = null;
                        string response_ContentType = response.ContentType;
                        response.Close();
                        response = null;

                        if (exception != null) {
                            postAnswer(exception, string.Empty, false);
                        } else {
                            string responseString = string.Empty;
                            if (args.outStream==null)
                            {
                                // The copy left the position at the end, so the stream is rewound
                                // before it is read as text.
                                resStream.Position = 0;
                                using (var readerRes = new StreamReader(resStream))
                                    responseString = readerRes.ReadToEnd();
                            }
	                        // Example answer: {"response":"<server
	                        // text>","contentType":"application/json"}; ParseServerRespond and
	                        // GetServersList read the inner "response" string out of this wrapper.
	                        JsonData waitCompleteData = new JsonData();
                        
                            waitCompleteData["response"] = responseString;
                            waitCompleteData["contentType"] = response_ContentType;

							postAnswer(null, JsonMapper.ToJson(waitCompleteData), false);
                        }
                    });
                } catch (Exception ex) {
                    // On failure the stream and response are closed here because the copy's
                    // completion handler, which normally closes them, never ran.
                    if (responseStream != null)
                        responseStream.Close();
                    if (response != null)
                    	response.Close();
                    postAnswer(ex, string.Empty, asyncResult.CompletedSynchronously);
                }
            };

			// Send first request to get context for content
			Action dorequest = () =>
			{
                // Starts the request; an exception while setting it up is answered through
                // postAnswer with completedSynchronously true.
                try
                {
    				// Resets progress to 0, forcing a redraw when it is already 0, and honours a
    				// cancel made before the request starts.
    				if (args.progress != null) {
    					if (args.progress.Get()==0f)
    						args.progress.forceUpdate();
    					else
    						args.progress.set(0f);
    					if (args.progress.isCancelRequest())
    					{
    						postAnswer(new RevisionControl.UserCancelException(), string.Empty, true);
    						return;
    					}
    				}

                    if (args.requestString.StartsWith("file://", StringComparison.InvariantCultureIgnoreCase))
                    {
                        string filename = args.requestString.Substring("file://".Length);
                        Exception ex = null;
                        try
                        {
                            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                ex = copyFrom (fs, args.outStream, fs.Length);
                            }
                        }
                        catch (Exception e)
                        {
                            ex = e;
                        }

    					if (ex != null) 
    					{
    						postAnswer (ex, string.Empty, true);
    					} 
    					else 
    					{
    						postAnswer(null, string.Empty, true);
    					}
                    }
                    else
                    {
                        // The guard counts this request as active until postAnswer disposes it,
                        // which keeps background tasks from running meanwhile.
                        backgroundGuard = new BackgoundGuard();
        				req = WebRequest.Create (args.requestString) as HttpWebRequest;
                        FixMonoProxyBug(req);
        				req.UserAgent = ralvetoUtils.UserAgent;
        
        				// The caller's hook runs before the cookie container and the method are
        				// set, so those two values are overwritten after it.
        				if (args.setRequest != null)
        					args.setRequest (req);
        
        				//attach shared cookies for sessions
        				req.CookieContainer = new CookieContainer();
        				// Each request gets its own container filled from the shared collection;
        				// the copy is made under requestLock so response handlers can't change the
        				// collection during it.
        				if(cooks!=null)
        				{
        					lock(requestLock)
        					{
        						req.CookieContainer.Add(cooks);
        					}
        				}
        
        				if (args.contentString == null && args.contentData == null)
        				{
        					req.Method = "GET";
        
        					//Second: send content request, get first response
                            System.IAsyncResult asyncResult = req.BeginGetResponse(beginGetResponseCallback, null);
        					int operationTimeout = 100000;
        					if (args.timeout > 0)
        						operationTimeout = args.timeout;
                            // This timer watches only the BeginGetResponse handle; once the
                            // headers arrive it no longer covers the body copy.
                            ThreadPool.RegisterWaitForSingleObject(asyncResult.AsyncWaitHandle, new WaitOrTimerCallback(getResponseTimeoutCallback), req, operationTimeout, true);
        				}
        				else
        				{
        					// A form body is encoded now so its ContentLength is set before the
        					// stream is requested; a multipart body gets no length and is written
        					// in the callback.
        					req.Method = "POST";
        					if (args.contentData == null)
        					{
        						req.ContentType = "application/x-www-form-urlencoded";
        						_requestBody = Encoding.UTF8.GetBytes(args.contentString);
        						req.ContentLength = _requestBody.Length;
        					}
        
        					IAsyncResult asyncResult = req.BeginGetRequestStream(endGetRequestStreamCallback, null);
        						
        					int operationTimeout = 100000;
        					if (args.timeout > 0)
        						operationTimeout = args.timeout;
        					// For a POST the timer covers the wait for the request stream; the
        					// callback then registers a second timer for the response.
        					ThreadPool.RegisterWaitForSingleObject(asyncResult.AsyncWaitHandle, new WaitOrTimerCallback(EndGetRequestStreamTimeoutCallback), req, operationTimeout, true);
        				}
                    }
                }
                catch (Exception requestException)
                {
                    postAnswer(requestException, string.Empty, true);
                }
			};
				
			// dorequest runs on the caller's thread; only the network waits and their callbacks
			// run elsewhere.
			dorequest();
        }
		/// <summary>
		/// max number of simulteneous requests
		/// </summary>
		public static int SendRequestConnectionLimit
		{
			get {
				return sendRequestConnectionLimit;
			}
			set {
                lock (sendRequestInvokeQueue)
                {
				    sendRequestConnectionLimit = value;
                }
			}
		}

		/// <summary>
		/// Starts queued requests from the highest-priority end while fewer than
		/// SendRequestConnectionLimit are running. The lock is held only to pick an item and count
		/// it, and the request starts outside the lock. It is called by the worker and again from
		/// each completion, so a request that finishes frees its slot and starts the next one.
		/// </summary>
		private static void sendRequestInvoke() {
            while (true)
            {
                Action request = null;
                lock (sendRequestInvokeQueue)
                {
                    // Stops when the queue is empty or every slot is taken; a completion that
                    // frees a slot calls this again.
                    if (sendRequestInvokeQueue.Count == 0 || sendRequestConnectionCount >= sendRequestConnectionLimit)
                        return;
                    request = sendRequestInvokeQueue.Last.Value.request;
                    sendRequestInvokeQueue.RemoveLast();
                    ++sendRequestConnectionCount;
                }
                request();
            }
		}
		/// <summary>
		/// Queues a request by priority and makes sure a worker drains the queue. The list is
		/// ordered by absolute priority, ascending, and the highest is at the end where
		/// sendRequestInvoke takes from. A negative priority is inserted before equal ones and runs
		/// after them (first in, first out); a positive one goes after them and runs first (last
		/// in, first out). Example: queue [1, 100]; adding -100 gives [1, new 100, old 100], so the
		/// old 100 runs first and the priority-1 download last.
		/// </summary>
		private static void SendRequestInvoke(SendRequestAsyncArgs args, Action<Exception, string, bool> answer = null) {
		    int requestPriority = args.priority;
		    bool requestPriorityFlag = args.priority < 0;
		    requestPriority = Math.Abs(requestPriority);
            // add to queue by priority
            SendRequestQueueItem item = new SendRequestQueueItem();
            item.priority = requestPriority;
            item.request = () =>
		    {
		        // The wrapped answer frees the connection slot before calling the caller, and
		        // passes completedSynchronously as false whatever SendRequestAsync reported.
		        SendRequestAsync(args, (Exception resInfo, string response, bool CompletedSynchronously) =>
                {
                    lock (sendRequestInvokeQueue)
                    {
                        --sendRequestConnectionCount;
                    }
                    if (answer != null) {
						try {
                            answer(resInfo, response, false);
                        } catch (Exception ex) {
                            Log.Write("{0}", ex.ToString());
                        }
                    }
                    // Pulls the next queued request onto this completion thread, alongside any
                    // running worker.
                    sendRequestInvoke();
                });
            };
            lock (sendRequestInvokeQueue)
            {
                if (sendRequestInvokeQueue.Count == 0)
                    sendRequestInvokeQueue.AddFirst(item);
                else
                {
                    var cur = sendRequestInvokeQueue.First;
                    while (true)
                    {
                        if (requestPriority < cur.Value.priority || (requestPriority == cur.Value.priority && requestPriorityFlag))
                        {
                            sendRequestInvokeQueue.AddBefore(cur, item);
                            break;
                        }
                        var next = cur.Next;
                        if (next == null)
                        {
                            sendRequestInvokeQueue.AddAfter(cur, item);
                            break;
                        }
                        cur = next;
                    }
                }
                // run worker for Invoke
                if (!sendRequestInvokeWorker)
                {
                    // The flag is set under the queue lock and cleared by the worker in finally,
                    // so at most one thread-pool worker runs; requests queued while it drains are
                    // picked up by its loop.
                    sendRequestInvokeWorker = true;
                    ThreadPool.QueueUserWorkItem((_state) =>
                    {
                        try {
                            sendRequestInvoke();
                        } finally {
                            lock (sendRequestInvokeQueue)
                            {
                                sendRequestInvokeWorker = false;
                            }
                        }
                    });
                }
            }
		}

        private static string clampForShowRequest(string request)
        {
            if (string.IsNullOrEmpty(request))
                return request;
            // remove amz request string for more unique for debug console
            int amzPos = request.IndexOf("?X-Amz-");
            if (amzPos > 0)
                return request.Substring(0, amzPos);
            amzPos = request.IndexOf("?Expires=");
            if (amzPos > 0)
                return request.Substring(0, amzPos);
            return request;
        }

        /// <summary>
        /// Runs SendRequestInvoke with retries for raw downloads. A failed attempt is retried when
        /// CanRetryDownloadException allows it and the output can be rewound, and outStream is
        /// reset to its starting position so a retry overwrites the partial body. The delay passed
        /// as reconnectMs to MainThreadActions.Add before retrying after attempt n is 1 &lt;&lt;
        /// (n-1): 1, 2, 4 for n = 1, 2, 3. A final error becomes a ResultInfo through
        /// ProcessAsyncExceptonInfo.
        /// </summary>
        private static void SendRequestTry(SendRequestAsyncArgs args, Action<ResultInfo, string, bool> answer = null)
		{
            int nAttemps = args.numAttemps;
            // The default -1 means the global S3Sample.settings.numAttemps is used.
            if (nAttemps < 0)
                nAttemps = S3Sample.settings.numAttemps;
            int attemp = 0;
            long outStreamStartPos = 0;
            // Remembered so that each retry can move a seekable output stream back to where the
            // first attempt began writing.
            if (args.outStream != null && args.outStream.CanSeek)
                outStreamStartPos = args.outStream.Position;
            
            Action<ResultInfo, string, bool> postAnswer = (ResultInfo resInfo, string response, bool CompletedSynchronously) =>
            {
                if (answer != null)
                {
                    try {
                        answer(resInfo, response, CompletedSynchronously);
                    } catch (Exception ex) {
                        Log.Write("{0}", ex.ToString());
                    }
                }
            };

            Stopwatch sw; 
            Action sendRequest = null;
            sendRequest = () => 
            {
                attemp++;
                // A new stopwatch per attempt, so the logged time covers only the last attempt,
                // not the retries before it.
                sw = Stopwatch.StartNew();
                
                SendRequestInvoke(args, (Exception exception, string response, bool CompletedSynchronously) => 
                {
                    var ms = sw.ElapsedMilliseconds;
                    if (exception == null)
                    {
                        Log.Write("Request : {0} done {1}ms", clampForShowRequest(args.requestString), ms);
                        postAnswer(new ResultInfo(), response, CompletedSynchronously);
                    }
                    else
                    {
                        Log.Write("Request : {0} Exception: {1}", clampForShowRequest(args.requestString), exception.Message);
                        var canRetry = CanRetryDownloadException(exception, attemp, nAttemps);
                        // A stream that can't seek would keep the bytes of the failed attempt, so
                        // such a request isn't retried.
                        bool streamSeekable = args.outStream == null || args.outStream.CanSeek;
                        if (canRetry && streamSeekable)
                        {
                            if (args.outStream != null)
                                args.outStream.Position = outStreamStartPos;
                            var reconnectMs = 1<<(attemp-1);
                            MainThreadActions.Add(reconnectMs, () => 
                            {
                                Log.Write("Request : {0} NoConnections, attempt {1}", clampForShowRequest(args.requestString), attemp);
                                sendRequest();
                            });
                        }
                        else
                        {
                            // Errors that aren't retried, or that ran out of attempts, are
                            // converted to a ResultInfo and logged with the attempt's elapsed
                            // time.
                            var resultInfo = RevisionControl.ProcessAsyncExceptonInfo(exception);
                            Log.Write("Request : {0} Error: {1} {2}ms", clampForShowRequest(args.requestString), 
                                string.IsNullOrEmpty(resultInfo.info) ? resultInfo.res.ToString() : resultInfo.info, ms);
                            postAnswer(resultInfo, response, CompletedSynchronously);
                        }
                    }
                });
            };
            
            sendRequest();
        }
        #endregion

        #region RequestAsync

        /// <summary>
        /// Convenience overloads that build default args with priority -100 (absolute 100), above
        /// the download default of 1, so API calls leave the queue before queued downloads.
        /// </summary>
        internal static void RequestAsync(Methods method, Action<ResultInfo, JsonData, bool> answer, params string[] prms)
		{
			RequestAsync(method, new SendRequestAsyncArgs(true){priority=-100}, answer, prms);
		}

		internal static void RequestAsync(Methods method, int timeout, Action<ResultInfo, JsonData, bool> answer, params string[] prms)
		{
			RequestAsync(method, new SendRequestAsyncArgs(true){timeout=timeout,priority=-100}, answer, prms);
		}
		
        internal static void RequestAsync(Methods method, List<MultipartFormDataItem> contentData, Action<ResultInfo, JsonData, bool> answer, params string[] prms)
		{
			RequestAsync(method, new SendRequestAsyncArgs(true){contentData=contentData,priority=-100}, answer, prms);
		}

		/// <summary>
		/// Sends one API method once: it builds the URL and, for POST, the body, queues the request
		/// through SendRequestInvoke and turns the reply into a ResultInfo with parsed JSON. Setup
		/// errors are caught and answered with completedSynchronously true.
		/// </summary>
		internal static void RequestAsync(Methods method, SendRequestAsyncArgs args, Action<ResultInfo, JsonData, bool> answer, params string[] prms)
		{

            Action<ResultInfo, JsonData, bool> postAnswer = (ResultInfo resInfo, JsonData response, bool CompletedSynchronously) =>
                {
                    if (answer != null)
                    {
                        try {
                            answer(resInfo, response, CompletedSynchronously);
                        } catch (Exception ex) {
                            Log.Write("{0}", ex.ToString());
                        }
                    }
                };

			try {
                if (MethodFiltered(method)) {
                    // Methods filtered in enterprise mode succeed at once with empty JSON and no
                    // network call.
                    postAnswer(new ResultInfo(), new JsonData(), true);
                    return;
				}
				if (args.checkConnect && !LastConnected)
				{
					postAnswer(new ResultInfo(Result.NoInternet, "Unable to connect to the Internet.\nCheck the network connection and try again."), null, true);
					return;
				}
				// Request the data depending on method
				string requestType = GetMethodRequestType(method);
                // Anything other than POST carries all parameters in the masked query string. A
                // POST gets a URL with only signature, nonce and device_id, and its parameters go
                // in a form body from MakeContentString. args.requestString is overwritten here,
                // so any value the caller set is ignored.
                if (requestType == null || !requestType.Equals("POST"))
                {
        			// Request the data as string async post request
        			args.requestString = MakeRequestString(method, true, prms);
        		} 
                else 
                {
        			// Form request string for none chars mask and reset of RequestPost func
        			args.requestString = MakeRequestStringPOST(method, false, prms);
					args.contentString = MakeContentString(method, prms);
        		}

				SendRequestInvoke(args, (Exception exception, string response, bool CompletedSynchronously) => {
					if (exception != null) {
						// A failure of the error report itself becomes a generic OtherError with
						// the exception attached instead of going through the usual exception
						// mapping.
						if (method == Methods.errorReport)
						{
							postAnswer(new ResultInfo(Result.OtherError, "Error in bug report", exception), null, CompletedSynchronously);
						}
						else
						{
							ResultInfo exInfo = RevisionControl.ProcessAsyncExceptonInfo(exception);
							postAnswer(exInfo, null, CompletedSynchronously);
						}
					} else {
                        // Statistics events are answered with success and no data, without parsing
                        // the response body.
                        if (method == Methods.statisticsEvent)
                        {
                            postAnswer(new ResultInfo(), null, CompletedSynchronously);
                            return;
                        }
                        ResultInfo resInfo = new ResultInfo();
      			        // The reply wrapper is parsed and the server status turned into resInfo;
      			        // the response signature is checked only when args.checkSignature is set.
      			        JsonData data = ParseServerRespond(args.requestString, null, response, out resInfo, args.checkSignature);

						// For login, a parameter error is reported as WrongLogin, so callers can
						// tell rejected credentials from other parameter errors.
						if (resInfo.res == Result.UserParamsIncorrect && method == Methods.userAuth)
						{
							resInfo.res = Result.WrongLogin;
						}
						postAnswer(resInfo, data, CompletedSynchronously);
					}
				});
			} catch (Exception exception) {
				ResultInfo exInfo = RevisionControl.ProcessAsyncExceptonInfo(exception);
				postAnswer(exInfo, null, true);
			}
		}
        #endregion

        #region Base Requests

		/// <summary>
		/// Same defaults as the RequestAsync overloads (priority -100, numAttemps -1), but each
		/// call goes through the retry wrapper below.
		/// </summary>
		internal static void RequestTry(Methods method, Action<ResultInfo, JsonData, bool> answer, params string[] prms)
		{
			SendRequestAsyncArgs args = new SendRequestAsyncArgs(true);
			RequestTry(method, args, answer, prms);
		}

		internal static void RequestTry(Methods method, int timeout, Action<ResultInfo, JsonData, bool> answer, params string[] prms)
		{
			SendRequestAsyncArgs args = new SendRequestAsyncArgs(true);
			args.timeout = timeout;
			RequestTry(method, args, answer, prms);
		}

		internal static void RequestTry(Methods method, List<MultipartFormDataItem> contentData, Action<ResultInfo, JsonData, bool> answer, params string[] prms)
		{
			SendRequestAsyncArgs args = new SendRequestAsyncArgs(true);
			args.contentData = contentData;
			RequestTry(method, args, answer, prms);
		}

		/// <summary>
		/// RequestAsync with retries. Only a NoConnections result is retried, while attemp &lt;
		/// nAttemps, after a delay of 1 &lt;&lt; (attemp-1) passed to MainThreadActions.Add. With
		/// nAttemps 3, attempts 1 and 2 can be retried after delays of 1 and 2, and the third
		/// result is final. Every other result, success or error, is logged with its elapsed time
		/// and passed on.
		/// </summary>
		internal static void RequestTry(Methods method, SendRequestAsyncArgs args, Action<ResultInfo, JsonData, bool> answer = null, params string[] prms)
        {
            int nAttemps = args.numAttemps;
            if (nAttemps < 0)
                nAttemps = S3Sample.settings.numAttemps;
            int attemp = 0;
			
            Action<ResultInfo, JsonData, bool> postAnswer = (ResultInfo resInfo, JsonData response, bool CompletedSynchronously) =>
            {
                if (answer != null)
                {
                    try {
                        answer(resInfo, response, CompletedSynchronously);
                    } catch (Exception ex) {
                        Log.Write("{0}", ex.ToString());
                    }
                }
            };

            // Restarted for every attempt, so the logged duration is that of the last attempt.
            Stopwatch sw; 
            Action sendRequest = null;
            sendRequest = () => 
            {
                attemp++;
                sw = Stopwatch.StartNew();
                
                RequestAsync(method, args, (ResultInfo resInfo, JsonData response, bool CompletedSynchronously) => 
                {
                    var ms = sw.ElapsedMilliseconds;
                    if (resInfo.res == Result.OK)
                    {
                        Log.Write("Request : {0} done {1}ms", method.ToString(), ms);
                        postAnswer(resInfo, response, CompletedSynchronously);
                    }
                    else if (attemp<nAttemps && resInfo.res == Result.NoConnections)
                    {
                        var reconnectMs = 1<<(attemp-1);
                        MainThreadActions.Add(reconnectMs, () => 
                        {
                            Log.Write("Request : {0} NoConnections, attempt {1}", method.ToString(), attemp);
                            sendRequest();
                        });
                    }
                    else
                    {
                        Log.Write("Request : {0} Error: {1} {2}ms", method.ToString(), 
                            string.IsNullOrEmpty(resInfo.info) ? resInfo.res.ToString() : resInfo.info, ms);
                        postAnswer(resInfo, response, CompletedSynchronously);
                    }
                }, prms);
            };
            sendRequest();
        }
        #endregion

        #region Base requests with stream as respond
		/// <summary>
		/// Downloads a URL into a ChunkedMemoryStream with retries and passes it on together with
		/// the x-amz-meta- headers. On failure the stream is closed and null is passed. The default
		/// priority 1 places downloads behind API calls queued at 100.
		/// </summary>
		public static void DownloadStreamTry(string requestString, Action<ResultInfo, Stream, NameValueCollection, bool> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
		{
			SendRequestAsyncArgs args = new SendRequestAsyncArgs(true){
				requestString = requestString,
				progress = progress,
				numAttemps = numAttemps,
				priority = priority,
                outStream = new ChunkedMemoryStream(),
				metadata = new NameValueCollection()
			};
			SendRequestTry(args, (ResultInfo resInfo, string response, bool CompletedSynchronously) => 
			{
				// The caller never receives a failed stream; it gets null together with the error
				// result.
				if (resInfo.res != Result.OK) {
					args.outStream.Close();
					args.outStream = null;
				}
				if (answer != null) {
					answer(resInfo, args.outStream, args.metadata, CompletedSynchronously);
				}
			});
		}
        #endregion

		#region DownloadFileTry
        /// <summary>
        /// True while a DownloadFileTry for this path is running; the path is lower-cased first,
        /// the same key DownloadFileTry uses.
        /// </summary>
        public static bool DownloadFileIsTry(string filename)
        {
            string lowerFilename = filename.ToLowerInvariant();
            lock (downloadFileRequests)
            {
                return downloadFileRequests.ContainsKey(lowerFilename);
            }
        }

		/// <summary>
		/// Running downloads keyed by lower-cased target path; each list holds the first caller's
		/// answer and that of each later caller for the same path, and they are all called when the
		/// single download ends.
		/// </summary>
		private static Dictionary<string, List<Action<ResultInfo, NameValueCollection, bool>>> downloadFileRequests =
			new Dictionary<string, List<Action<ResultInfo, NameValueCollection, bool>>>();

        public delegate void DownloadFileTryDelegate(string url, string filename, int timeout, Action<ResultInfo, NameValueCollection, bool> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1);
        /// <summary>
        /// When set, DownloadFileTry passes each call to this delegate and does nothing itself.
        /// </summary>
        public static DownloadFileTryDelegate ExternalDownloadFileTry;
        /// <summary>
		/// Requests from server via async mode. Operation will be repeated while no successful answer,
		/// delay between attemps increments in x2 times.
		/// </summary>
		/// <param name="url">Request string</param>
		/// <param name="answer">Action where pass result, request response and CompletedSynchronously flag that sign for workers queue</param>
		public static void DownloadFileTry(string url, string filename, Action<ResultInfo, NameValueCollection, bool> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
		{
		    DownloadFileTry(url, filename, 0, answer, progress, numAttemps, priority);
		}
		/// <summary>
		/// Downloads url to filename and merges concurrent requests for the same path into one
		/// transfer. The first caller deletes any existing file and picks the buffer: a temp file
		/// normally, or a ChunkedMemoryStream when more than 50 downloads are already running. On
		/// success the temp file is moved into place, or the memory buffer copied there; on failure
		/// partial files are removed. All waiting answers then receive the same result.
		/// </summary>
		public static void DownloadFileTry(string url, string filename, int timeout, Action<ResultInfo, NameValueCollection, bool> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
		{
		    if (ExternalDownloadFileTry != null)
		    {
		        ExternalDownloadFileTry(url, filename, timeout, answer, progress, numAttemps, priority);
		        return;
		    }
			SendRequestAsyncArgs args = new SendRequestAsyncArgs(true){
				requestString = url,
				timeout = timeout,
				progress = progress,
				numAttemps = numAttemps,
				priority = priority,
				metadata = new NameValueCollection()
			};
			try {
				// The target folder is created before the download, so the move or copy at the end
				// has somewhere to write.
				string fileDir = Path.GetDirectoryName(filename);
				if (!Directory.Exists(fileDir))
					Directory.CreateDirectory(fileDir);

				//Map answer for each file
                string lowerFilename = filename.ToLowerInvariant();
                lock (downloadFileRequests)
                {
				    // A second request for a path that is already downloading only adds its answer
				    // and returns; it receives the first request's result, including the effect of
				    // the first request's timeout and progress settings.
				    if (downloadFileRequests.ContainsKey(lowerFilename)) {
					    downloadFileRequests[lowerFilename].Add(answer);
					    return;
                    }
					if (File.Exists(filename))
						File.Delete(filename);
					if (downloadFileRequests.Count>50) {
						args.outStream = new ChunkedMemoryStream();
					} else {
						// A temp file from the zip library's helper, written during the download
						// and moved to the target name only after success.
						string tempFileName = ZipConstants.GetTempFileName();
						args.outStream = new FileStream(tempFileName, FileMode.Create, FileAccess.Write);
					}
					List<Action<ResultInfo, NameValueCollection, bool>> queueFn = new List<Action<ResultInfo, NameValueCollection, bool>>();
					queueFn.Add(answer);
					downloadFileRequests.Add(lowerFilename, queueFn);
				}
			} catch (Exception ex) {
				// Setup failures (folder creation, file deletion, temp file) answer at once with
				// completedSynchronously true, and no entry stays registered for the path.
				ResultInfo result = RevisionControl.ProcessAsyncExceptonInfo(ex);
				if (answer != null) {
					answer(result, args.metadata, true);
				}
				return ;
			}

			SendRequestTry(args, (ResultInfo resInfo, string response, bool CompletedSynchronously) => {
				if (resInfo.res == Result.OK) {
					// The memory buffer is written to the target only if no file appeared there
					// meanwhile, then closed.
					if (args.outStream is ChunkedMemoryStream) {
						try {
                            // Just for sure, it should not be so, in the constructor for the download request it is checked 
                            // that the file does not exist. For simultaneous requests check downloadFileRequests.
						    if(!File.Exists(filename))
						    {
    							args.outStream.Position = 0;
    							using (var fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write))
    								StreamUtils.Copy(args.outStream, fileStream, new byte[65536]);
						    }
							args.outStream.Close();
						} catch (Exception ex) {
							resInfo = RevisionControl.ProcessAsyncExceptonInfo(ex);
							// Try cleanup any files
							try {
								File.Delete(filename);
							} catch {
							}
						}
					} else {
						try {
							// Closes the temp file before moving it, since it is still open for
							// writing.
							string tempFileName = ((FileStream)args.outStream).Name;
							args.outStream.Close();
							if (File.Exists(filename)) { //this file could be downloaded earlier simultaneous request. Just removed the copy of its.
								File.Delete(tempFileName);
							} else {
								File.Move(tempFileName, filename);
							}
						} catch (Exception ex) {
							resInfo = RevisionControl.ProcessAsyncExceptonInfo(ex);
							// Try cleanup any files
							try {
								string tempFileName = ((FileStream)args.outStream).Name;
								File.Delete(tempFileName);
								File.Delete(filename);
							} catch {
							}
						}
					}
				} else {
					// On failure the buffer is closed; for a temp file both it and any target file
					// are deleted.
					args.outStream.Close();
					if (!(args.outStream is ChunkedMemoryStream)) {
						// Try cleanup any files
						try {
							string tempFileName = ((FileStream)args.outStream).Name;
							File.Delete(tempFileName);
							File.Delete(filename);
						} catch {
						}
					}
				}
                // The entry is removed under the lock before the callbacks run, so a callback that
                // downloads the same path again starts a new transfer instead of joining this
                // finished one.
                string lowerFilename = filename.ToLowerInvariant();
                List<Action<ResultInfo, NameValueCollection, bool>> actions = null;
                lock (downloadFileRequests)
                {
					if (downloadFileRequests.ContainsKey(lowerFilename)) {
						actions = downloadFileRequests[lowerFilename];
						downloadFileRequests.Remove(lowerFilename);
					}
				}
				if (actions != null) {
					foreach (Action<ResultInfo, NameValueCollection, bool> action in actions) {
						if (action != null) {
							try {
								action(resInfo, args.metadata, CompletedSynchronously);
							} catch (Exception ex) {
								Log.Write("{0}", ex.ToString());
							}
						}
					}
				}
			});
		}
		#endregion

		#region Background processing during async operations

        /// <summary>
        /// background_step_timeout is true while a background_step is scheduled but hasn't run yet;
        /// request_counter counts requests that hold a BackgoundGuard. Both change only under
        /// request_counter_lock.
        /// </summary>
        private static bool background_step_timeout = false;
        private static object request_counter_lock = new object();
        private static volatile int request_counter = 0;
        /// <summary>
        /// Marks one network request as active. When the last active request disposes its guard and
        /// no step is pending, one background_step is scheduled on the workers queue. Dispose
        /// returns at once on a second call, so one guard decrements the counter only once.
        /// </summary>
        private class BackgoundGuard : IDisposable
        {
            bool disposed;

            public BackgoundGuard()
            {
                disposed = false;

                lock (request_counter_lock)
                {
                    request_counter++;
                }
            }

            public void Dispose()
            {
                if (disposed) return;
                disposed = true;

                bool enqueue = false;
                lock (request_counter_lock)
                {
                    request_counter--;
                    // Only the transition to zero with no step pending schedules a step; further
                    // disposals before it runs add nothing.
                    if (request_counter == 0 && !background_step_timeout)
                    {
                        enqueue = true;
                        background_step_timeout = true;
                    }
                }
                if (enqueue)
                {
                    // Queued with a timeout of 1 on the workers queue, so the step runs later on
                    // that queue and not inside Dispose.
                    RevisionControl.workersQueue.AddTimeout(1, () => background_step());
                }
            }
        }

        static List<Func<bool>> background_tasks = new List<Func<bool>>();
        static int background_task_current = 0;
        /// <summary>
        /// Runs one pass of background tasks while no request is active. The counter is checked
        /// again because a request may have started after the step was scheduled. Tasks are tried
        /// round-robin starting after the last one used, and the pass stops at the first that
        /// returns true; with 3 tasks and background_task_current 0 it tries 1, 2, then 0.
        /// </summary>
        static void background_step()
        {
            lock (request_counter_lock)
            {
                background_step_timeout = false;

                //Prevent background tasks from interfering
                if (request_counter != 0)
                    return;
            }

            int count = background_tasks.Count;
            if (count == 0)
                return;

            for (int i = 0; i < count; i++)
            {
                background_task_current = (background_task_current + 1) % count;
                if (background_tasks[background_task_current]())
                    break;

            }
        }

        /// <summary>
        /// A listener returns true when it did work, which ends the current pass; returning false
        /// hands the turn to the next listener.
        /// </summary>
        public static void AddBackgroundListener(Func<bool> listener)
        {
            background_tasks.Add(listener);
        }

        /// <summary>
        /// Outside the Windows standalone runtime, keep-alive is switched off while a proxy is on,
        /// so each such request closes its connection when it is done.
        /// </summary>
        public static void FixMonoProxyBug(HttpWebRequest request)
        {
            if (vim.HostApp.runtime == vim.HostApp.Runtime.WindowsStandalone)
                return;

            if (!proxySettings.IsOn)
                return;

            // Memory gate for keep alive request when mono does not close the connection
            request.KeepAlive = false;
        }
        #endregion

        #region Proxy sharing
        /// <summary>
        /// In mirror mode, proxy changes go to this delegate instead of being tested here.
        /// </summary>
        public delegate void SharedOnlineProxyDelegate(Action<Result> answer);
        public static SharedOnlineProxyDelegate sharedOnlineProxyDelegate = null;

        /// <summary>
        /// Set once by CheckConnectStart. When true, this side doesn't ping or read proxy settings
        /// itself, and takes connection, proxy and login state from OnSharedOnlineState messages.
        /// </summary>
        public static bool? ShareOnlineMirror { get; private set; }
        public static bool SharedOnlineStateUpdated { get; private set; }

        /// <summary>
        /// Applies a state message received in mirror mode and ignores it otherwise. connected is
        /// encoded 0 = unknown, 1 = offline, 2 = online, the same encoding ShareOnlineGetMsg
        /// writes. The proxy is copied and applied; an empty ticket logs the current user out, a
        /// new ticket creates a login, and a changed avatar or a capability set is applied to the
        /// current user.
        /// </summary>
        public static void OnSharedOnlineState(DorviLin.MsgOnline msgOnline)
        {
            if (ShareOnlineMirror != true)
                return;

            bool? connected = null;
            if (msgOnline.connected == 1)
                connected = false;
            else if (msgOnline.connected == 2)
                connected = true;
            // Assigning IsConnected can raise the connection events, before the proxy and login
            // state below are applied.
            IsConnected = connected;

            var ps = msgOnline.proxy_setting;
            ralvetoUtils.ProxySetting proxyConnectSetting = new ralvetoUtils.ProxySetting
            {
                IsOn = ps.IsOn,
                host = ps.host,
                port = ps.port,
                BypassOnLocal = ps.BypassOnLocal,
                Password = ps.Password,
                UserName = ps.UserName
            };
            // The received proxy is stored and installed as the default proxy, but not saved to
            // local settings.
            ProxySettings = proxyConnectSetting;
            setProxySettings();

            // An empty ticket means logged out: if a ticket is still held here, the logout is
            // raised and the session cookies are cleared.
            if (string.IsNullOrEmpty(msgOnline.ticket))
            {
                if (UserInfo.CurrentTicket!=null)
                {
                    // Invoke func for desktop when and only where the user has logged out (if not, SecurityError will be shown every method call).
                    RevisionControl.InvokeOnCurrentUserLogout(msgOnline.doesErrorHappenLogout);

                    clearCookies();
					UserInfo.CurrentUser = null;
                }
            }
            else
            {
                try
                {
                    // A ticket is created only when it differs from the current one, so repeated
                    // messages don't log in again.
                    if (UserInfo.CurrentTicket == null || UserInfo.CurrentTicket.Value != msgOnline.ticket)
                    {
                        RevisionControl.CreateTicket(msgOnline.ticket, msgOnline.email, JsonMapper.ToObject<ServerNode>(msgOnline.region));
                    }
                    if (UserInfo.IsLogin)
                    {
                        if (UserInfo.CurrentUser.AvatarUrl != msgOnline.avatar)
                        {
                            UserInfo.CurrentUser.UpdateAvatar(msgOnline.avatar);
                            RevisionControl.InvokeOnCurrentUserAvatar();
                        }
                        // Capabilities are applied only while the user is still in the Created
                        // state, which moves it on to ready.
                        if (!string.IsNullOrEmpty(msgOnline.caps)
                            && UserInfo.CurrentUser.State == UserInfo.UserState.Created)
                        {
                            UserInfo.CurrentUser.UpdateCaps_v4(JsonMapper.ToObject(msgOnline.caps));
                            RevisionControl.InvokeOnCurrentUserReady();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                }
            }
            SharedOnlineStateUpdated = true;
        }
		/// <summary>
		/// Builds the state message read by OnSharedOnlineState: the connection code, a copy of the
		/// proxy settings and, for a logged-in user, ticket, e-mail, region JSON and avatar, plus
		/// capabilities once the user is Ready. Without a user it carries doesErrorHappenLogout
		/// instead.
		/// </summary>
		public static DorviLin.MsgOnline ShareOnlineGetMsg(bool doesErrorHappen = false)
		{
            var msg = new DorviLin.MsgOnline();
            // null → 0, false → 1, true → 2.
            msg.connected = IsConnected == null ? 0 : (IsConnected == false ? 1 : 2);

		    ralvetoUtils.ProxySetting proxyConnectSetting = ProxySettings;

            var ps = msg.proxy_setting = new DorviLin.MsgProxySetting
            {
                IsOn = proxyConnectSetting.IsOn,
                host = proxyConnectSetting.host,
                port = proxyConnectSetting.port,
                BypassOnLocal = proxyConnectSetting.BypassOnLocal,
                Password = proxyConnectSetting.Password,
                UserName = proxyConnectSetting.UserName
            };

			if (UserInfo.CurrentUser != null)
			{
				msg.ticket = UserInfo.CurrentTicket.Value;
				msg.email = UserInfo.CurrentUserEMail;
				msg.region = JsonMapper.ToJson(UserInfo.CurrentUser.ServerRegion);
				msg.avatar = UserInfo.CurrentUser.AvatarUrl;
                if(UserInfo.CurrentUser.State== UserInfo.UserState.Ready)
                    msg.caps = UserInfo.CurrentUser.GetCaps_v4();
			}
			else
			{
				// For desktop send error
				msg.doesErrorHappenLogout = doesErrorHappen;
			}
			return msg;
		}
        #endregion

        #region Proxy settings
        /// <summary>
        /// Current proxy configuration: readProxySettings fills it, setProxySettings installs it
        /// and saveProxySettings stores it.
        /// </summary>
        private static ralvetoUtils.ProxySetting proxySettings;
        /// <summary>
        /// Proxy URI last resolved for the ping address, or null without a proxy; used only to log
        /// changes.
        /// </summary>
        private static Uri proxy;
        /// <summary>
        /// null until the first ping result is known, then true or false.
        /// </summary>
        private static bool? _IsConnected;

        public static ralvetoUtils.ProxySetting ProxySettings
        {
            get { return proxySettings; }
            set { proxySettings = value; }
        }

        /// <summary>
        /// Switches the proxy off while keeping host, port, credentials and bypass in the stored
        /// setting. In mirror mode the delegate handles the change; otherwise a connection check
        /// runs, the setting is saved whether or not it succeeds, and answer gets OK when connected
        /// and NoInternet otherwise.
        /// </summary>
        public static void TurnProxyOff(Action<Result> answer)
        {
            var proxyConnectSetting = ProxySettings;

            ProxySettings = new ralvetoUtils.ProxySetting
                {
                    host = proxyConnectSetting.host,
                    port = proxyConnectSetting.port,
                    UserName = proxyConnectSetting.UserName,
                    Password = proxyConnectSetting.Password,
                    BypassOnLocal = proxyConnectSetting.BypassOnLocal,
                    IsOn = false
                };

            if (ShareOnlineMirror == true && sharedOnlineProxyDelegate != null)
            {
                sharedOnlineProxyDelegate(answer);
            }
            else
            {
                checkConnectReset(() =>
                {
                    saveProxySettings();

                    if (answer != null)
                        answer(LastConnected ? Result.OK : Result.NoInternet);
                });
            }
        }

        /// <summary>
        /// Checks and applies the current proxy settings. A proxy that is on is probed by
        /// constructing a WebProxy from host and port; if that throws, answer gets
        /// UserParamsIncorrect on the workers queue and nothing is applied. Otherwise a connection
        /// check runs with the settings, and they are saved only if it reports a connection.
        /// </summary>
        public static void ApplyChangesAndCheck(Action<Result> answer)
        {
            var proxyConnectSetting = ProxySettings;
            if (proxyConnectSetting.IsValid)
            {
                if (proxyConnectSetting.IsOn)
                {
                    try
                    {
                        // Constructed only to see whether host and port are accepted; the object
                        // is discarded.
                        new WebProxy(proxyConnectSetting.host, proxyConnectSetting.port);
                    }
                    catch (Exception ex)
                    {
                        Log.Write("ERROR at ApplyChangesAndCheck : {0}", ex.Message);

                        var res = Result.UserParamsIncorrect;
                        if (answer != null)
                        {
                            RevisionControl.workersQueue.AddAnswer(() =>
                            {
                                try
                                {
                                    answer(res);
                                }
                                catch (Exception rex)
                                {
                                    Log.Write("ERROR at ApplyChangesAndCheck.answer : {0}", rex.Message);
                                }
                            });
                        }
                        return;
                    }
                }
            }
            // In mirror mode the process that owns the connection applies the settings, so no
            // local check runs.
            if(ShareOnlineMirror==true && sharedOnlineProxyDelegate!=null)
            {
                sharedOnlineProxyDelegate(answer);
                return;
            }
            checkConnectReset(()=>
            {
                if (LastConnected)
                    saveProxySettings();

                if (answer != null)
                    answer(LastConnected ? Result.OK : Result.NoInternet);
            });
        }
        /// <summary>
        /// Standalone Windows and OSX builds store the settings in the global config file; other
        /// runtimes hand them to WriteProxySettingFunc, which does nothing unless a host injected a
        /// writer. Failures are only logged.
        /// </summary>
        private static void saveProxySettings()
        {
            try
            {
                if (Amazon.Util.UnityHelper.Runtime == Amazon.Util.Runtime.WindowsStandalone
                    || Amazon.Util.UnityHelper.Runtime == Amazon.Util.Runtime.OsxStandalone)
                {
                    ralvetoUtils.GlobalConfig.SaveProxySettings(proxySettings);
                }
                else
                {
                    WriteProxySettingFunc(proxySettings);
                }
            }
            catch (Exception ex)
            {
                Log.Write("ERROR at ApplyChangesAndCheck.SaveProxySettings : {0}", ex.Message);
            }
        }
        /// <summary>
        /// Reads from the same place saveProxySettings writes to, chosen by the same runtime check.
        /// </summary>
        private static void readProxySettings()
        {
            if (Amazon.Util.UnityHelper.Runtime == Amazon.Util.Runtime.WindowsStandalone
                    || Amazon.Util.UnityHelper.Runtime == Amazon.Util.Runtime.OsxStandalone)
            {
                ProxySettings = ralvetoUtils.GlobalConfig.GetProxySettings();
            }
            else
            {
                ProxySettings = ReadProxySettingFunc();
            }
        }

        /// <summary>
        /// Installs the default proxy for new WebRequests: a WebProxy with credentials when the
        /// setting is valid and on, otherwise an empty WebProxy, meaning direct connections. If
        /// building the proxy throws, the method returns early and logs no change. A change of the
        /// resolved proxy is logged.
        /// </summary>
        private static void setProxySettings()
        {
            var lastProxy = proxy;
            var proxyConnectSetting = ProxySettings;
            if (proxyConnectSetting.IsValid && proxyConnectSetting.IsOn)
            {
                try
                {
                    var uri = new Uri(EvvirelDomainPing);
                    WebRequest.DefaultWebProxy = new WebProxy(proxyConnectSetting.host, proxyConnectSetting.port);
                    WebRequest.DefaultWebProxy.Credentials = new NetworkCredential(proxyConnectSetting.UserName, proxyConnectSetting.Password);
                    proxy = WebRequest.DefaultWebProxy.GetProxy(uri);
                }
                catch (Exception ex)
                {
                    Log.Write("{0}", ex.ToString());
                    return;
                }
            }
            else
            {
                WebRequest.DefaultWebProxy = new WebProxy();
                proxy = null;
            }
            // Logs only when the resolved proxy differs from the previous one, so repeated checks
            // with unchanged settings stay quiet.
            if (proxy != lastProxy)
            {
                if (proxy != null)
                    Log.Write("Web.proxy : {0}", proxy);
                else
                    Log.Write("Web.no proxy");
            }
        }

        /// <summary>
        /// Turns the three-state flag into a bool: unknown (null) counts as not connected.
        /// </summary>
        public static bool LastConnected
        {
            get { return IsConnected == true; }
        }
		
        /// <summary>
        /// Raises events only on a real change. A change from unknown to false is silent, so a
        /// failing first check doesn't announce losing a connection that was never reported. A
        /// change to true raises the established event; any other change, including back to null,
        /// raises the lost event.
        /// </summary>
        public static bool? IsConnected
        {
            get { return _IsConnected; }
            set
            {
                if (_IsConnected != value)
                {
                    bool needEvent = true;
                    if (!value.GetValueOrDefault() && value.HasValue)
                        if (!_IsConnected.HasValue)
                            needEvent = false;

                    _IsConnected = value;
					if (needEvent) {
						if (_IsConnected == true)
	                        connectionEstablished ();
						else
							connectionLost ();
	                }
                }
            }
        }

        #endregion

		/// <summary>
		/// Clears the project info cache and notifies the time client; unless mirroring it also
		/// re-checks the login ticket, and then the public events fire.
		/// </summary>
		private static void connectionEstablished()
        {
            Log.Write("Web.OnConnectionEstablished");
            BelbevikProject.ClearProjectInfoCache();
            SNTPClient.OnConnectionEstablished();
            if (ShareOnlineMirror != true)
                RevisionControl.RequestCheckTicket();

            try {
                if (OnConnectionEstablished != null)
                    OnConnectionEstablished();
                if (OnConnectionChanged != null)
                    OnConnectionChanged(true);
            } catch (Exception ex) {
                Log.Write("{0}",ex);
            }            
        }

        /// <summary>
        /// Only raises the public events; handler exceptions are logged and not rethrown.
        /// </summary>
        private static void connectionLost()
        {
            Log.Write("Web.OnConnectionLost");
            try
            {
                if (OnConnectionLost != null)
	                OnConnectionLost ();
	            if (OnConnectionChanged != null)
	                OnConnectionChanged (false);
            }
            catch (Exception ex)
            {
                Log.Write("{0}", ex);
            }
        }

        #region CheckConnect
        /// <summary>
        /// timeout between connection checks. Increments multiple by 2 from 15 up to 120 seconds
        /// </summary>
        static DateTime checkConnectLastCheck = DateTime.MinValue;
        static double checkConnectTimeout = 15;
        /// <summary>
        /// Token of the check that is running, or null when none is. A result is applied only while
        /// its token is still current, so a newer check or CheckConnectUpdateStop makes older
        /// results be dropped; while it is non-null the ticker starts no checks.
        /// </summary>
        static object checkConnectState = null;

        public delegate bool CheckConnectUpdateDelegate();
		/// <summary>
		/// Optional host test of local network availability; when it returns false the ticker skips
		/// pinging.
		/// </summary>
		public static CheckConnectUpdateDelegate checkConnectUpdateDelegate = null;
        /// <summary>
        /// Installs a token that no check owns: the ticker stops starting checks and any running
        /// check is ignored, until checkConnectDo (through checkConnectReset) installs a new token.
        /// </summary>
        public static void CheckConnectUpdateStop()
        {
            checkConnectState = new object();
        }

        static object checkConnectForceLock = new object();
        private static int checkConnectForceTick;
        public delegate void SharedOnlineForceUpdateDelegate();
        public static SharedOnlineForceUpdateDelegate sharedOnlineForceUpdateDelegate = null;

        /// <summary>
        /// Asks for an early ping. Calls that read the same Environment.TickCount value are merged
        /// into the first. The reset runs through MainThreadActions, like the ticker, and sets the
        /// last-check time to MinValue and the interval back to 15 s so the next tick pings. In
        /// mirror mode it calls sharedOnlineForceUpdateDelegate instead.
        /// </summary>
        public static void CheckConnectForceUpdate()
        {
            // no started - no need to update
            if (!checkConnectStarted)
                return;
            lock (checkConnectForceLock)
            {
                // check since forces can made at one tick
                int tick = Environment.TickCount;
                if (checkConnectForceTick != tick)
                    checkConnectForceTick = tick;
                else
                    return;
            }
            MainThreadActions.Add(() =>
            {
                if (ShareOnlineMirror == true)
                {
                    if (sharedOnlineForceUpdateDelegate != null)
                        sharedOnlineForceUpdateDelegate();
                    return;
                }
                checkConnectLastCheck = DateTime.MinValue;
                checkConnectTimeout = 15;
            });
        }

        /// <summary>
        /// Ticker body, which does nothing while a check is running. If the host reports no local
        /// network, or NetworkBaseClient already holds a live connection, it skips the ping and
        /// clears the last-check time, so a ping starts on the first tick after that changes.
        /// Otherwise it pings once more than checkConnectTimeout seconds have passed since the last
        /// result.
        /// </summary>
        private static void checkConnectUpdate() {
            if (checkConnectState!=null)
                return;
            bool connectLocal = true; // workaround for WiFi / LAN
            if(checkConnectUpdateDelegate!=null)
                connectLocal = checkConnectUpdateDelegate();
            if (!connectLocal || (NetworkBaseClient.Instance!=null && NetworkBaseClient.Instance.IsConnected))
            {
                checkConnectLastCheck = DateTime.MinValue;
                return;
            }
            DateTime now = DateTime.Now;
            if ((now - checkConnectLastCheck).TotalSeconds > checkConnectTimeout)
                checkConnectDo();
        }

        /// <summary>
        /// Forces an immediate check with the current proxy settings. A known state is first set to
        /// false, which raises the lost event if it was true; the interval returns to 15 s and the
        /// proxy is reinstalled. ended runs through MainThreadActions after the result is stored.
        /// </summary>
        private static void checkConnectReset(Action ended = null) {
           if(IsConnected.HasValue)
                IsConnected = false;
            checkConnectTimeout = 15;
            setProxySettings();
		    
            checkConnectDo(ended);
		}

        /// <summary>
        /// Pings the server on a thread-pool thread and stores the result through
        /// MainThreadActions. The timeout is 10 s once the state is known and 20 s for the first
        /// check, and keep-alive is off so each ping opens a new connection. Success doubles the
        /// interval up to 120 s (15, 30, 60, 120, 120), and failure sets it back to 15 s; the first
        /// result, while the state is still unknown, leaves the interval alone.
        /// </summary>
        private static void checkConnectDo(Action ended = null) {
            checkConnectState = new object();
		    Action<object, bool> end = (object _state, bool isConnected) => {
                MainThreadActions.Add(() => {
                    // check is called another check (with other settings)
                    if (_state!=checkConnectState)
                        return;
                    checkConnectState = null;
                    checkConnectLastCheck = DateTime.Now;
                    if (IsConnected.HasValue)
                    {
                        if (isConnected)
                        {
                            checkConnectTimeout *= 2;
                            if (checkConnectTimeout > 120)
                                checkConnectTimeout = 120;
                        }
                        else
                            checkConnectTimeout = 15;
                    }
                    IsConnected = isConnected;
                    if (ended != null)
                        ended ();
                });
			};
            
            // The current token is passed as the work item's state, so the result can be matched
            // to the check that started it.
            ThreadPool.QueueUserWorkItem(_state =>
            {
                try {
                    string url = EvvirelDomainPing;
                    HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
                    req.Method = "GET";
                    if(IsConnected.HasValue)
                        req.Timeout = 10000;
                    else
                        req.Timeout = 20000;
                    req.KeepAlive = false;

                    req.UserAgent = ralvetoUtils.UserAgent;

                    // Only whether a response arrives matters: the body isn't read, and an HTTP
                    // error status throws from GetResponse and counts as offline.
                    using (var resp = req.GetResponse() as HttpWebResponse)
                    {
                        using (var stream = resp.GetResponseStream())
                        {
                        }
                    }
                    end (_state, true);
                } catch (Exception ex) {
                    Log.Write(ex.ToString());
                    end(_state, false);
                }
            }, checkConnectState);
		}

        private static bool checkConnectStarted = false;
        /// <summary>
        /// Start check connection. Before start need add port.
        /// </summary>
        public static void CheckConnectStart(bool? shareOnlineMirror = null) {
            // Runs only once, and the mirror flag from the first call is kept. Outside mirror mode
            // it registers the ticker, loads the stored proxy settings and starts the first check
            // at once.
            if (checkConnectStarted)
                return; // last check is prevented here from consecutive starts
            checkConnectStarted = true;
            ShareOnlineMirror = shareOnlineMirror;
            // restart of test is not necessary - webBrowser must manage his own connections...
            if (ShareOnlineMirror!=true)
            {
                MainThreadActions.AddTicker(new Action(checkConnectUpdate));

                readProxySettings();
                checkConnectReset();
            }
		}
        #endregion

        #region Obsolete methods
        /// <summary>
        /// Matches iSendRequest's signature so that it can run through BeginInvoke and EndInvoke.
        /// </summary>
        private delegate string iSendRequestDelegate(string requestString, string contentString, object contentData, Stream outStream, int timeout, NameValueCollection metadata, BelbevikProgressArgs progress);

        private static UriBuilder processUrl(ref string url)
        {
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "http://" + url;
            }

            var ub = new UriBuilder(url);
            url = ub.Uri.AbsoluteUri; 
            return ub;
        }

        /// <summary>
        /// Tests whether url answers like an API server. The URL is normalised by processUrl,
        /// refused at once if it is the production API host in enterprise mode, then fetched with
        /// GET and accepted only if ParseServerRespond yields OK with the signature checked. With
        /// async true the fetch runs through BeginInvoke, the answer is queued on the workers
        /// queue, and the IAsyncResult of that call is returned; the blocking path answers directly
        /// and returns null.
        /// </summary>
        public static IAsyncResult CheckServerUrl(string url, Action<bool, string> answer, int timeout = 10000, bool async = false)
        {
            Action<bool, string> postCheckServerUrl = (bool success, string urlcheck) => 
                {
                    if (answer != null)
                    {
                        try {
                            answer(success, urlcheck);
                        } catch (Exception ex) {
                            Log.Write("ERROR at CheckServerUrl.answer : {0}", ex.Message);
                        }
                    }
                };
            
            try
            {
                var ub = processUrl(ref url);
                // Enterprise mode refuses the production API host before any request is sent.
                if (ub.Host == "api.evvirel.com" && HostApp.IsEnterprise)
                {
                    Log.Write("Can't use production server for enterprise mode");
                    postCheckServerUrl(false, url);
                    return null;
                }
	        }
	        catch (Exception ex)
	        {
	            Log.Write("ERROR at CheckServerUrl : {0}", ex.Message);
            
                postCheckServerUrl(false, url);
	            return null;
	        }

            //First check sever with original url
            var sendRequest = new iSendRequestDelegate(iSendRequest);
            if (async) 
			{
                return sendRequest.BeginInvoke(url, null, null, null, timeout, null, null, (IAsyncResult ar) => 
				{
                    var ar2 = (AsyncResult)ar;
					var sendRequest2 = (iSendRequestDelegate)ar2.AsyncDelegate;

                    Result res = Result.OtherError; //res will not set if will be Exception
                	try {
    					var responce = sendRequest2.EndInvoke(ar);
                        var data = ParseServerRespond(url, null, responce, out res, true);
                	} catch
                    {
                	}
    
    				if (answer != null) 
    				{
						RevisionControl.workersQueue.AddAnswer(() =>
	                    {
		                    try {
    	                        answer(res == Result.OK, url);
                            } catch (Exception ex) {
                                Log.Write("ERROR at CheckServerUrl.answer : {0}", ex.Message);
                            }
						});
    				}
    			}, null);
	        }
	        else 
	        {
	            Result res = Result.OtherError; //res will not set if will be Exception
	            try {
	                // Runs the same fetch on the caller's thread and blocks until it ends or the
	                // timeout passes.
	                var responce = sendRequest(url, null, null, null, timeout, null, null);
	                var data = ParseServerRespond(url, null, responce, out res, true);
	            } catch (Exception ex) {
                    Log.Write("ERROR at CheckServerUrl.sendRequest : {0}", ex.Message);
	            }
	            
                postCheckServerUrl(res == Result.OK, url);
            }
            return null;
        }

        #endregion

        #region Multipart form-data uitility
        /// <summary>
        /// Writes one multipart part: the header from HeaderTemplate with boundary, field name,
        /// file name and MIME type, then the whole source stream from its current position in 1 KB
        /// chunks, then a CRLF. No closing boundary is written, so the caller adds the final
        /// --boundary--.
        /// </summary>
        public static void WriteMultipartFormData(Stream image, string name, Stream stream, string mimeBoundary, string mimeType, string formKey)
        {
            if (image == null)
                throw new ArgumentNullException("file");
            if (stream == null)
                throw new ArgumentNullException("stream");

            if (mimeBoundary == null)
                throw new ArgumentNullException("mimeBoundary");
            if (mimeBoundary.Length == 0)
                throw new ArgumentException("MIME boundary may not be empty.", "mimeBoundary");

            if (mimeType == null)
                throw new ArgumentNullException("mimeType");
            if (mimeType.Length == 0)
                throw new ArgumentException("MIME type may not be empty.", "mimeType");

            if (formKey == null)
                throw new ArgumentNullException("formKey");
            if (formKey.Length == 0)
                throw new ArgumentException("Form key may not be empty.", "formKey");

            string header = string.Format(Web.HeaderTemplate, mimeBoundary, formKey, name, mimeType);

            byte[] headerbytes = Encoding.UTF8.GetBytes(header);
            stream.Write(headerbytes, 0, headerbytes.Length);

            byte[] buffer = new byte[1024];
            int bytesRead = 0;
            while ((bytesRead = image.Read(buffer, 0, buffer.Length)) != 0)
            {
                stream.Write(buffer, 0, bytesRead);
            }

            byte[] ending = Encoding.UTF8.GetBytes("\r\n");
            stream.Write(ending, 0, ending.Length);
        }

        /// <summary>
        /// Writes each item as a part, separated by CRLF, and ends with a CRLF; FillUploadStream
        /// adds the final --boundary--. Each item's stream is rewound to 0 and its Length passed to
        /// the copy for progress, so items must be seekable. Progress is updated at a 200 ms
        /// interval with PercentComplete scaled to 0–1.
        /// </summary>
        protected internal static void WriteMultipartFormData(List<MultipartFormDataItem> list, string boundary, Stream outStream, BelbevikProgressArgs progress = null)
        {
            bool separate = false;
            byte[] buffer = new byte[16*1024];
            foreach (var item in list)
            {
                if (separate)
                {
                    // The CRLF goes before every part except the first, so it ends the previous
                    // part's data.
                    outStream.Write (Encoding.UTF8.GetBytes("\r\n"), 0, Encoding.UTF8.GetByteCount("\r\n"));
                }
                string content = string.Format (
                                     "--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\";\r\nContent-Type: {3}\r\n\r\n", 
                                     boundary, item.name, item.filename, item.content_type);
                separate = true;
                outStream.Write(Encoding.UTF8.GetBytes(content), 0, Encoding.UTF8.GetByteCount(content));
                item.content.Position = 0;
                StreamUtils.Copy(item.content, outStream, buffer, (sender, e) => 
                {
                    if (progress != null)
                        progress.SetValue(0.01f * e.PercentComplete);
                }, new TimeSpan(0, 0, 0, 0, 200), null, string.Empty, item.content.Length);
            }
            byte[] ending = Encoding.UTF8.GetBytes("\r\n");
            outStream.Write(ending, 0, ending.Length);
        }
        #endregion
    
        #region Utitilies
        private static HashSet<Methods> filtered;

        private static bool MethodFiltered(Methods method)
        {
            if (filtered == null && HostApp.IsEnterprise)
            {
                filtered = new HashSet<Methods>
                {
                    Methods.statistics,
                    Methods.statisticsRegister,
                    Methods.statisticsEvent,
                    Methods.statisticsSessionStart,
                    Methods.statisticsSessionSend,
                    Methods.statisticsDeviceConfig,
                    Methods.statisticsCrashFeedbackBatch,
                    Methods.statisticsSyncProject,
                    Methods.errorReport,
                    Methods.userAuthAndRedirect
                };
            }
            // In enterprise mode, statistics, error reports and the redirect login are suppressed,
            // and RequestAsync answers them with success and empty data. The set is built on the
            // first enterprise call; outside enterprise mode it stays null and nothing is
            // filtered.
            return filtered != null && filtered.Contains(method);
        }

        /// <summary>
        /// The verb is the last element of the methodDict entry; an unknown method throws
        /// ArgumentException.
        /// </summary>
        private static string GetMethodRequestType(Methods method)
        {
            if (!methodDict.ContainsKey(method))
                throw new ArgumentException(string.Format("invalid method: {0}", method));
            var methodParams = methodDict[method];
            return methodParams[methodParams.Length - 1];
        }

        /// <summary>
        /// Picks the path for API_Ver from the methodDict entry. The index starts at (int)API_Ver =
        /// 3 and is capped at Length - 2, the last path before the verb. A 3-element entry such as
        /// {"114", "project/&lt;pid&gt;", "GET"} gives index 1, and a 4-element entry such as
        /// {"109", "user/login/&lt;platform&gt;", "auth/issue", "POST"} gives index 2,
        /// "auth/issue", or "v4/auth/issue" with the prefix. A null path throws
        /// NotSupportedException.
        /// </summary>
        private static string MakeMethodString(Methods method, bool withPrefix = true)
        {
            if (!methodDict.ContainsKey(method))
                throw new NotImplementedException(string.Format("Invalid method: '{0}'", method));
            var userApiVer = (int) API_Ver;

            if (userApiVer >= methodDict[method].Length - 1)
                userApiVer = methodDict[method].Length - 2;

            var methodPart = methodDict[method][userApiVer];
            if (string.IsNullOrEmpty(methodPart))
                throw new NotSupportedException(string.Format("Invalid method: '{0}' not supported for current API ({1})", method, userApiVer));

            return withPrefix ? methodPrefix + methodPart : methodPart;
        }
        #endregion

        #region request handling
        /// <summary>
        /// Calls func and retries after a timeout or an HTTP 500. The counter is tested before it
        /// is incremented, and the sleep grows by 500 ms per retry. With numAttemps 3, failures
        /// sleep 500, 1000, 1500 and 2000 ms and the fifth failure ends the loop, so func runs at
        /// most numAttemps + 2 times. When the retries run out the result is UnknownError, and any
        /// other WebException is rethrown.
        /// </summary>
        internal static ResultInfo TryWithHandle500(Func<ResultInfo> func, string name = "")
        {
            ResultInfo resultInfo = new ResultInfo(amazon.lib.Result.UnknownError);
            if (string.IsNullOrEmpty(name))
                name = func.Method.Name;
            var attemps = 0;
            while(true)
            {
                try
                {
                    resultInfo = func();
                    break;
                }
                catch (WebException wex)
                {
                    var wexResponse = wex.Response as HttpWebResponse;
                    // Only a timeout or a response with status 500 is retried; a WebException
                    // without a response and with another status is rethrown.
                    if (wex.Status == WebExceptionStatus.Timeout ||
                        (wexResponse != null && wexResponse.StatusCode == HttpStatusCode.InternalServerError))
                    {
                        Log.Write("{2} exception : {0}, attemp {1}", wex.ToString(), attemps, name);
                        if (attemps++ > S3Sample.settings.numAttemps)
                            break;
                        Thread.Sleep(500 * attemps);
                        continue;
                    }
                    throw;
                }
            }
            return resultInfo;
        }

        /// <summary>
        /// Runs the default browser with the specified URL and returns immediately.
        /// </summary>
        /// <param name="url">The URL of any web page or HTML file, accessed locally or over the network.</param>
        /// <returns>Returns true if the default browser is launched, otherwise false.</returns>
        private static bool LaunchDefaultBrowser(string url)
        {
            try
            {
                // get the default browser path
                string key = @"Software\Clients\StartMenuInternet";
                // The default value of the StartMenuInternet key names the default browser, and
                // its shell\open\command value gives the executable path, which is started with
                // the URL as its argument. Any failure, including a missing key, returns false.
                using (Microsoft.Win32.RegistryKey regkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key))
                {
                    if (regkey == null) throw new ArgumentException("OpenSubKey : "+key);
                    object idurl = regkey.GetValue(string.Empty);
                    key = key + @"\" + idurl + @"\shell\open\command";
                    using (Microsoft.Win32.RegistryKey regkey2 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key))
                    {
                        if (regkey2 == null) throw new ArgumentException("OpenSubKey : "+key);
                        string browserpath = regkey2.GetValue(string.Empty).ToString();

                        // launch the browser with the url, return if it launches
                        Process.Start(browserpath, url);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("LaunchDefaultBrowser : {0}",ex.Message);
                // retrun if it failed
                return false;
            }
            return true;
        }

        /// <summary>
        /// Opens url in a browser through the userAuthAndRedirect request URL. It requires a login;
        /// if the shell can't open the URL (Win32Exception), the registry lookup in
        /// LaunchDefaultBrowser is tried. An ArgumentException while building or starting the URL
        /// is treated as success.
        /// </summary>
        public static Result RedirectTo(string url)
        {
            try
            {
                if (!UserInfo.IsLogin)
                    return Result.AuthError;

                string uriString = MakeRequestString(Methods.userAuthAndRedirect, true, "url", url);
                try
                {
                    System.Diagnostics.Process.Start(uriString);
                } catch (System.ComponentModel.Win32Exception)
                {
                    return LaunchDefaultBrowser(uriString) ? Result.OK : Result.OtherError;
                }
            }
            // if not started because of empty path
            catch (ArgumentException)
            {
                return Result.OK;
            }

            return Result.OK;
        }

        /// <summary>
        /// Example: id 42 and page edit give "&lt;site&gt;/project/42/edit", where &lt;site&gt; is
        /// the development site when UseTest is on and the production site otherwise.
        /// </summary>
        public static string GetProjectPage(string id, ProjectPage page)
        {
            string domain = S3Sample.settings.UseTest ? "http://ws.devel.evvirel.com" : "http://ws.evvirel.com";
            return string.Format("{2}/project/{0}/{1}", id, page.ToString(), domain);
        }

        /// <summary>
        /// Wraps the page URL in the userAuthAndRedirect request URL, built with maskChars false so
        /// characters such as &amp; and = in the page URL are not percent-encoded.
        /// </summary>
        public static string GetProjectPageUrl(string id, ProjectPage page)
        {
            var url = GetProjectPage(id, page);
            return MakeRequestString(Methods.userAuthAndRedirect, false, "ticket", "{0}", "url", url);
        }

        /// <summary>
        /// iOS, Android and Linux map to their own names. Any other runtime is "desktop" for API
        /// calls, while for statistics it is "macos" only for the OSX editor runtime and "windows"
        /// otherwise.
        /// </summary>
        public static string GetPlatformString(bool forStats = false)
        {
            Log.Write("runtime : {0}", Amazon.Util.UnityHelper.Runtime);
            string ret;
            switch(Amazon.Util.UnityHelper.Runtime)
            {
                case Amazon.Util.Runtime.iOS: ret = "ios"; break;
                case Amazon.Util.Runtime.Android: ret = "android"; break;
                case Amazon.Util.Runtime.Linux: ret = "linux"; break;
                default:
                    if(forStats)
                    {
                        if (Amazon.Util.UnityHelper.Runtime == Amazon.Util.Runtime.OsxEditor)
                            ret = "macos";
                        else
                            ret = "windows";
                    }
                    else
                        ret = "desktop";
                    break;
            }
            Log.Write("platform : {0}", ret);
            return ret;
        }

        /// <summary>
        /// Reduces the ResultInfo of the main overload to its Result code.
        /// </summary>
        internal static ITicket GetAuthTicket(string userName, char[] password, ref ServerNode region, out Result res, out string avatar, string secret = null)
        {
            ResultInfo resInfo;
            var tik = GetAuthTicket(userName, password, ref region, out resInfo, out avatar, secret);
            res = resInfo.res;
            return tik;
        }

        public string FormAvatarUrl(string avatarOrig, bool small = true)
        {
            if (string.IsNullOrEmpty(avatarOrig)) 
            {
                return avatarOrig;
            }
            Uri uri;
            if (Uri.TryCreate(avatarOrig, UriKind.Absolute, out uri) && uri.Segments.Length > 1) 
            {
                // The last segment is the file name, and its extension is replaced by _60x60.jpg
                // or _125x125.jpg.
                string avatarSmallName = uri.Segments[uri.Segments.Length-1];
                avatarSmallName = Path.GetFileNameWithoutExtension(avatarSmallName);
                avatarSmallName += small ? "_60x60" : "_125x125";
                avatarSmallName += ".jpg";
                var segments = uri.Segments;
                segments[segments.Length-1] = avatarSmallName;
                return new Uri(uri, string.Concat(segments) + uri.Query).AbsoluteUri;
            }
            return avatarOrig;
        }

        /// <summary>
        /// Creates the project on the server for the current user and prepares local state for it.
        /// The create call is retried through TryWithHandle500; the returned id becomes the bucket
        /// name, the cloud storage parameter is stamped with the current API host, and a Region in
        /// the reply is applied as the endpoint. Credentials are fetched explicitly only when there
        /// is no local storage path.
        /// </summary>
        internal static ResultInfo CreateUserForNewProject(out User user, BelbevikProject project, string licenseId)
		{
            var resInfo = new ResultInfo(Result.OtherError);
            user = null;
            resInfo = User.GetUser(out user);
			if(!resInfo.IsOk)
                return resInfo;

			string localStorage = project.Params.GetLocalStoragePath();
			JsonData data = null;
			resInfo = TryWithHandle500(() => {
				ResultInfo requestResInfo;
			    // Parameters go as name, value pairs; is_local is "true" exactly when a local
			    // storage path exists.
			    data = Request(Methods.projectCreate, out requestResInfo,
					"title", project.Title,
					"madeby", project.Params.MadeBy().ToString(),
					"local_path", localStorage,
					"is_local", string.IsNullOrEmpty(localStorage) ? "false" : "true",
			       	"license_id", licenseId);
				return requestResInfo;
            });
            if (resInfo.IsOk) {
				var pid = data["id"].ToString();
				UpdateCloudStorageParam(ref project.Params.cloudStorage);
				string region;
				if (data.TryGetValue("Region", out region)) {
					RevisionControl.ApplyEndpoint_v4(region);
				}
				// in local mode credentials not requested, do it manually
                if (string.IsNullOrEmpty(localStorage))
                    resInfo = user.UpdateCredentials(user.Token, pid, data);
                if (resInfo.IsOk) {
                    // SetCurrentBucket(null) caused ApplyForProject crash without null reference exception and Unity color crash test was broken
                    S3Sample.SetCurrentBucket(pid, false);
                    project.Params.bucketName = pid;
                }
            } else {
				resInfo.user_info = "project.create failed";
			}

            return resInfo;
        }

		/// <summary>
		/// Defaults of 512000 KB and 10000 objects stay when the request fails. The byte limit is
		/// divided by 1024: 1073741824 bytes become 1048576 KB. UnknownError and any exception are
		/// reported as OK, so callers go on with the defaults.
		/// </summary>
		internal static ResultInfo GetLimits(User user, out int availableSizeKB, out int maxSceneObjects)
		{
            var resInfo = new ResultInfo(Result.OtherError);
			availableSizeKB = 512 * 1000;
			maxSceneObjects = 10000;
			try {
				JsonData response = Request(Methods.userGetLimits, out resInfo);
                if (resInfo.res == Result.OK) 
				{
					JsonData capacity = response["capacity"];
					long capacityBytes = (long)capacity["limit"];
					availableSizeKB = (int)(capacityBytes / 1024);
					JsonData objects = response["objects"];
					maxSceneObjects = (int)objects;
				}
                if (resInfo.res == Result.UnknownError)
                    resInfo.res = Result.OK;
			} catch (Exception) {
			    // mock for old server, without stats method (current dev environment is obsolete)
				resInfo.res = Result.OK;
			}
            return resInfo;
		}

        /// <summary>
        /// Fetches the region list with a blocking request. iSendRequest wraps the body as
        /// {"response": text, ...}, so the text is taken out of the wrapper and parsed a second
        /// time into data.
        /// </summary>
        public static ResultInfo GetServersList(out JsonData data) {
            data = null;
            try
            {
                string responseFromServer = iSendRequest(NodesUrl);
                if (responseFromServer == null)
                {
                    Log.Write("GetServersList: No response from server.");
                    return new ResultInfo(Result.OtherError, "No response from server.");
                }

                JsonData responseData = JsonMapper.ToObject(responseFromServer);
                responseFromServer = (string)responseData["response"];
                data = JsonMapper.ToObject(responseFromServer);
                return ResultInfo.Ok;
            } catch (Exception ex) {
                Log.Write(ex.ToString());
                return RevisionControl.processUnknownExceptionInfo(ex, "GetServersList");
            }
        }

        /// <summary>
        /// Converts the list into ServerNode objects by a JSON round trip; a parse failure returns
        /// OtherError with the raw text.
        /// </summary>
        public static ResultInfo GetServersList(out ServerNodes nodes)
        {
            nodes = null;
            JsonData data;
            ResultInfo resInfo = GetServersList(out data);
            if (!resInfo.IsSucceeded)
                return resInfo;

            string responseString = JsonMapper.ToJson(data );
            try
            {
                nodes = new ServerNodes { all_nodes = JsonMapper.ToObject<List<ServerNode>>(responseString)};
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                return new ResultInfo(Result.OtherError, "GetServersList : error parsing responce : "+responseString, ex);
            }

            return ResultInfo.Ok;
        }

        /// <summary>
        /// A region must carry both urls and apiUrl. A null region is allowed and makes init fall
        /// back to the built-in host.
        /// </summary>
        public static ResultInfo ChangeRegion(ServerNode region)
        {
            if (region != null)
            {
                if (region.urls == null || region.apiUrl == null)
                    return new ResultInfo(Result.AuthError, "Invalid region data");
            }
            init(region);
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Asks a given server, before any login, which region a user belongs to. The URL is built
        /// directly as scheme + url + "v4/user/region", with the scheme from UseSSL and a slash
        /// added when missing, and does not go through methodDict. Login, password and device id
        /// are sent as a masked form body. The parsed data is returned as text, or null on failure.
        /// </summary>
        public static string GetDefaultUserRegion(string url, string userName, char[] password, out ResultInfo resInfo)
        {
            string resultString = string.Empty;
            var prms = new List<string> { "login", userName, "password", new string(password), "device_id", UserDeviceId };

            Methods method = Methods.userRegion;
            var staticHttps = S3Sample.settings.UseSSL;
            if (!url.EndsWith("/"))
                url = url + "/"; 
            var staticUrl = (staticHttps ? "https://" : "http://")+url+API_VerStr+"user/region";

            var sbStatic = new StringBuilder();
            var webPrms = prms.ToArray();
            AppendParams(sbStatic, method, true, null, null, webPrms);
            var webContentString = sbStatic.ToString();

            var staticResult = iSendRequest(staticUrl, webContentString);
            // signature check is off because ticket is not present
            JsonData response = ParseServerRespond(webContentString, null, staticResult, out resInfo, false);

            if (!resInfo.IsSucceeded)
                return null;

            resultString = response.ToString();

            return resultString;
        }

        /// <summary>
        /// Returns the API host without scheme, running init first if needed; CheckSameCloudStorage
        /// and UpdateCloudStorageParam compare and store it.
        /// </summary>
        internal static string ApiKey
        {
            get
            {
                if (new_api == null)
                    init();
                return evvirelDomain1;
            }
        }

        /// <summary>
        /// Only test builds compare hosts: a null storage or one stamped with the current host
        /// matches, while in production every storage matches.
        /// </summary>
        internal static bool CheckSameCloudStorage(CloudStorage storage)
        {
            if (!S3Sample.settings.UseTest)
                return true;

            return storage == null || storage.api == ApiKey;
        }

        internal static void UpdateCloudStorageParam(ref CloudStorage cloudStorage)
        {
            if (cloudStorage == null)
                cloudStorage = new CloudStorage();
            cloudStorage.api = ApiKey;
        }

        /// <summary>
        /// WebException statuses that SendRequestTry retries; any other status ends the request.
        /// </summary>
        private static ICollection<WebExceptionStatus> WebExceptionStatusesToRetryOn = new HashSet<WebExceptionStatus>
        {
            WebExceptionStatus.ConnectFailure,
            WebExceptionStatus.ConnectionClosed,
            WebExceptionStatus.KeepAliveFailure,
            WebExceptionStatus.NameResolutionFailure
        };

        /// <summary>
        /// Decides whether SendRequestTry may try again. An IOException is retried while retries
        /// &lt; maxRetries unless some inner exception is a ThreadAbortException. A WebException is
        /// retried only for connect failure, closed connection, keep-alive failure or name
        /// resolution failure, again while retries &lt; maxRetries. Anything else, e.g. a
        /// WebException with status ProtocolError for a 404, is not retried.
        /// </summary>
        private static bool CanRetryDownloadException(Exception exception, int retries, int maxRetries)
        {
            bool doRetry = true;

            // If this is an IO error, test if it was caused by a ThreadAbortException, we should not retry
            // a thread abort, because transfer terminates will call thread abort.
            if (exception is System.IO.IOException)
            {
                for (; exception.InnerException != null; exception = exception.InnerException)
                {
                    if (exception.InnerException is System.Threading.ThreadAbortException)
                    {
                        Log.Write("Encountered a IOException caused by a ThreadAbortException. {0}", exception);
                        return false;
                    }
                }

                // Retry IOExceptions
                if (retries < maxRetries)
                {
                    Log.Write("Encountered an IOException. Retrying, retry {0} of {1}.", retries, maxRetries);
                    return true;
                }

                doRetry = false;
            }

            // Retry specific web exceptions
            var webException = exception as WebException;
            if (webException != null)
            {
                Log.Write("Encountered a WebException {0}, ({1}) {2}.", exception.GetType().Name, webException.Status, exception);
                if (WebExceptionStatusesToRetryOn.Contains(webException.Status)
                    && retries < maxRetries)
                {
                    Log.Write("Encountered a WebException ({0}). Retrying, retry {1} of {2}.", webException.Status, retries, maxRetries);
                    return true;
                }

                doRetry = false;
            }

            if (!doRetry)
            {
                Log.Write("Encountered a {0}. Reached maximum retries {0}, {1} of {2}.{3}", 
                    exception.GetType().Name, retries, maxRetries, exception);
                return false;
            }


            Log.Write("Encountered a non retryable {0}, rethrowing exception.[{1}]", exception.GetType().Name, exception);
            return false;
        }

        /// <summary>
        /// Read on first use and read again on each access while it is still empty, so a failed
        /// read is retried later.
        /// </summary>
        private static string DeviceId
        {
            get { 
                if (string.IsNullOrEmpty(deviceId))
                {
                    ralvetoUtils.SystemInfo sysInfo;
                    deviceId = v2.RevisionControl.TryReadDeviceId(out sysInfo);
                }
                return deviceId; }
        }

        private static string deviceId = null;

        public static string UserDeviceId
        {
            get { return DeviceId; }
        }

        /// <summary>
        /// Percent-encodes only the five characters in reserverChars: "a+b=c&amp;d" becomes
        /// "a%2Bb%3Dc%26d". Null or empty input is returned as is.
        /// </summary>
        private static string GetMaskedString(string str)
        {
            // fix for uri. mask chars of fields
            int pos = 0;

            if(string.IsNullOrEmpty(str))
                return str;

            while ((pos = str.IndexOfAny(reserverChars, pos)) >= 0)
            {
                var ch = str[pos];
                var replacementIndex = Array.IndexOf(reserverChars, ch);
                str = str.Remove(pos, 1);
                str = str.Insert(pos, reserverStr[replacementIndex]);
                // Skipping past the inserted text keeps the % of "%25" from being encoded again.
                pos += reserverStr[replacementIndex].Length;
            }
            return str;
        }

        private static string getSignature(string str, string domain, out string nonce)
        {
            nonce = string.Empty;
            string token = string.Empty;
            if (UserInfo.CurrentTicket != null)
            {
                string _1, _2;
                S3Sample.AccountDB.ExtractUserNameAndToken(UserInfo.CurrentTicket.Value, out _1, out token, out _2);
            }

            // remove schema
            string postfix = str.Substring(domain.Length - 1);

            // Random string of latin letter and digits.
            var bytes = new byte[64];
            using (var rng = RandomNumberGenerator.Create())
            {
                // Bytes of 128 or more and characters that aren't letters or digits are skipped,
                // and another 64 random bytes are drawn until 16 characters are collected.
                for(;nonce.Length<16;)
                {
                    rng.GetBytes(bytes);
                    for (int i=0; i<bytes.Length;++i)
                    {
                        char ch = (char)bytes[i];
                        if (ch < 128 && (Char.IsLetter(ch) || Char.IsNumber(ch)))
                        {
                            nonce += ch;
                            if (nonce.Length == 16)
                                break;
                        }
                    }
                }
            }

			string token_part = nonce + token + postfix + UserDeviceId;
            
            // enc via sha1
            string hash;
            // SHA-1 in hex of nonce + token + postfix + device id, then SHA-1 in hex of that text
            // with the nonce appended, cut to the first 32 of its 40 characters.
            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                StringBuilder sb = new StringBuilder();
                var raw = sha1.ComputeHash(ralvetoUtils.EncodingUTF8.GetBytes(token_part));
                for (int i = 0; i < raw.Length; i++)
                    sb.Append(raw[i].ToString("x2"));

                // add nonce then calculate sha1 again
                sb.Append(nonce);
                raw = sha1.ComputeHash(ralvetoUtils.EncodingUTF8.GetBytes(sb.ToString()));
                RalvetoExtensions.Clear(sb);
                for (int i = 0; i < raw.Length; i++)
                    sb.Append(raw[i].ToString("x2"));

                // cut of some chars.
                hash = sb.ToString().Substring(0,32);
            }

            return hash;
        }

        /// <summary>
        /// Writes name=value pairs from the flat prms array, joined with '&amp;', as a query or
        /// form string. A "ticket" pair is dropped unless the method is one of the two ticket
        /// logins. Values are masked by GetMaskedString when bMaskChars is true, names are not;
        /// {"a","1","b","x&amp;y"} gives "a=1&amp;b=x%26y". prms must hold whole pairs, or the last
        /// name's value index runs past the array.
        /// </summary>
        static void AppendParams(StringBuilder sb, Methods method, bool bMaskChars = true, 
		                         string signature = null, string nonce = null, params string[] prms)
        {
            bool skipUserCred = method != Methods.userAuthByTicket && 
                method != Methods.userAuthAndRedirect;

            bool first = true;
            for (int i = 0; i < prms.Length; i += 2)
            {
                if (skipUserCred && prms[i] == "ticket")
                    continue;

                sb.AppendFormat("{2}{0}={1}", prms[i], bMaskChars ? GetMaskedString(prms[i + 1]) : prms[i + 1], first ? string.Empty : "&");
                first = false;
            }
        }

		/// <summary>
		/// Convert simple values of some params (id, pid)  into urlencoded values like URI/<id> (for v4 api).
		/// And return only query sring parameters.
		/// </summary>
        private static string[] convertParams(StringBuilder sb, string suffix, string[] prms)
        {
            // Example: for suffix "v4/project/<pid>/edit" and prms {"pid","57","title","A"}, <pid>
            // in the builder becomes 57 and {"title","A"} is returned for the query. An id whose
            // placeholder isn't in the path stays a query parameter, and a "ticket" pair is
            // removed in every case, filling <ticket> when the path has one. A null prms returns
            // null.
            if (prms != null)
            {
                List<string> new_prms = new List<string>(prms.Length);

                bool isPid1 = suffix.Contains("<pid>");
                bool isMid1 = suffix.Contains("<mid>");
                bool isSid1 = suffix.Contains("<sid>");
                bool isUid1 = suffix.Contains("<uid>");
                bool isVpid1 = suffix.Contains("<vpid>");
		        bool isLid1 = suffix.Contains("<lid>");
				var isApiPl = suffix.Contains("<platform>");
				var isApiScret = suffix.Contains("<secret>");

                // convert some params from query string with readable uri path like
                // method/<skipped_method_version>/project/57198265d1e950071a0a6888/edit
                for (int i = 0; i < prms.Length; i += 2)
                {
                    if (prms[i] == Web.PROJECT_ID_TAG && isPid1)
                    {
                        sb.Replace("<pid>", prms[i + 1]);
                    }
                    else if (prms[i] == Web.MARKER_ID_TAG && isMid1)
                    {
                        sb.Replace("<mid>", prms[i + 1]);
                    }
                    else if (prms[i] == Web.SCREENSHOT_ID_TAG && isSid1)
                    {
                        sb.Replace("<sid>", prms[i + 1]);
                    }
                    else if (prms[i] == Web.USER_ID_TAG && isUid1)
                    {
                        sb.Replace("<uid>", prms[i + 1]);
                    }
                    else if (prms[i] == Web.VIEWPOINT_ID_TAG && isVpid1)
                    {
                        sb.Replace("<vpid>", prms[i + 1]);
                    }
                    else if (prms[i] == Web.LICENSE_ID_TAG && isLid1)
                    {
                        sb.Replace("<lid>", prms[i + 1]);
                    }
					else if (prms[i] == "platform" && isApiPl)
						sb.Replace ("<platform>", prms[i + 1]);
					else if (prms[i] == "ticket")
						sb.Replace ("<ticket>", prms[i + 1]);
					else if (prms[i] == "secret" && isApiScret)
						sb.Replace ("<secret>", prms[i + 1]);
					else
					{
                        new_prms.Add(prms[i]);
                        new_prms.Add(prms[i + 1]);
                    }
                }
				return new_prms.ToArray ();
			}
			return null;
        }

		/// <summary>
		/// Appends extra pairs to a possibly null array and returns a new array.
		/// </summary>
		private static string[] addIdParams(string[] prms, params string[] id_prms) {
			List<string> tlist = prms == null ? new List<string>() : new List<string>(prms);
			tlist.AddRange(id_prms);
			return tlist.ToArray();
		}

        /// <summary>
        /// Builds a full GET URL: base URL plus method path with placeholders filled, then a query
        /// of the remaining parameters followed by signature, nonce and device_id. Login and
        /// redirect methods log only base URL and path; other URLs are logged through
        /// trimSignature.
        /// </summary>
        internal static string MakeRequestString(Methods method, bool maskChars, params string[] prms)
        {
            string methodStr = MakeMethodString(method);

			string domain = EvvirelDomain;

            StringBuilder sb = new StringBuilder(domain + methodStr);

            string signature = null;
            // Placeholders are filled before the signature, so the signature covers the final
            // path.
            prms = convertParams(sb, methodStr, prms);

            string nonce;
            // The signature covers the path before '?', so query values are not part of it.
            signature = getSignature(sb.ToString(), domain, out nonce);
            sb.Append('?');

			// signature, nonce and device_id are appended after the caller's parameters and masked
			// like them.
			prms = addIdParams(prms, SIGNATURE_TAG, signature, "nonce", nonce, 
				"device_id", DeviceId);
            AppendParams(sb, method, maskChars, null, null, prms);

            // clamp url params from log url
            string methodShortStr;
            if (method == Methods.userAuth || method == Methods.userAuthByTicket || method == Methods.userAuthAndRedirect)
                methodShortStr = EvvirelDomain + methodStr;
            else
                methodShortStr = sb.ToString();
            Log.Write("Request url: {0}", trimSignature(methodShortStr));

            return sb.ToString();
        }

        /// <summary>
        /// Builds the URL for a POST: placeholders are filled in the path, and the query carries
        /// only signature, nonce when not empty and device_id when known; every other parameter
        /// goes in the body through MakeContentString. The signature covers the same path text as
        /// in MakeRequestString.
        /// </summary>
        internal static string MakeRequestStringPOST(Methods method, bool maskChars, params string[] prms)
        {
            string fullDomain = EvvirelDomain + MakeMethodString(method);
            string metStr = MakeMethodString(method);

            StringBuilder sb = new StringBuilder(fullDomain);

            string domain = sb.ToString();

            prms = convertParams(sb, metStr, prms);

            string token = string.Empty;
            if (UserInfo.CurrentTicket != null)
            {
                string _1, _2;
                S3Sample.AccountDB.ExtractUserNameAndToken(UserInfo.CurrentTicket.Value, out _1, out token, out _2);
            }

            string nonce;
            var signature = getSignature(sb.ToString(), EvvirelDomain, out nonce);
            sb.AppendFormat("?signature={0}", signature);
            if (!string.IsNullOrEmpty(nonce))
                sb.AppendFormat("&nonce={0}", nonce);
            if (!string.IsNullOrEmpty(DeviceId))
                sb.AppendFormat("&device_id={0}", DeviceId);

            fullDomain = sb.ToString();
            Log.Write("Request url: {0}", trimSignature(fullDomain));

            return fullDomain;
        }

        /// <summary>
        /// Form body for POST methods: pid, mid and lid pairs are dropped, platform too except for
        /// statisticsDeviceConfig, and the rest is masked through AppendParams. Example:
        /// {"pid","7","title","A&amp;B"} gives "title=A%26B".
        /// </summary>
        internal static string MakeContentString(Methods method, params string[] prms)
        {   // Try add any data from params to requestString
            StringBuilder sb = new StringBuilder ();
			if (prms != null)
			{
				List<string> prmsnew = new List<string>(prms.Length);
				for (int i = 0; i < prms.Length; i += 2)
				{
					if(prms[i] == Web.PROJECT_ID_TAG || prms[i]==Web.MARKER_ID_TAG ||
						prms[i]==Web.LICENSE_ID_TAG)
						// api v4
						continue;
					else if (method != Methods.statisticsDeviceConfig && prms[i] == "platform")
						continue;
					else
					{
						prmsnew.Add(prms[i]);
						prmsnew.Add(prms[i + 1]);
					}
				}
				AppendParams(sb, method, true, null, null, prmsnew.ToArray());
			}
			else
				AppendParams(sb, method, true, null, null, prms);
            return sb.ToString();
		}

        /// <summary>
        /// Replaces the shared collection with an empty one under requestLock, so requests built
        /// afterwards send no session cookies.
        /// </summary>
        internal static void clearCookies()
        {
            lock (requestLock)
            {
                cooks = new CookieCollection();
            }
        }
		/// <summary>
		/// Fetches a URL with a blocking request and returns the body Base64-encoded, which keeps
		/// binary content intact in a string; when offline the result is NoInternet and the return
		/// value null.
		/// </summary>
		public static string downloadUrl(string requestString, out Result res)
		{
			string responseFromServer = null;
			res = RevisionControl.Try (()=> {
			    if (!LastConnected)
					return Result.NoInternet;
			    var resultStream = new MemoryStream();
				iSendRequest (requestString, null, null, resultStream);
                // GetBuffer returns the whole internal buffer, so only the first Length bytes are
                // encoded.
                responseFromServer = Convert.ToBase64String(resultStream.GetBuffer(), 0 , (int)resultStream.Length);
			    return Result.OK;
			}, "downloadUrl");
			return responseFromServer;
		}

        /// <summary>
        /// Like downloadUrl, but cached under a name made from Hash.Long(requestString): a cached
        /// file is read instead of downloading, and a new download is saved there. With
        /// responseAsPath the cache path is returned and a cached file isn't read at all. Only a
        /// cache miss needs a connection.
        /// </summary>
        public static string cachedDownloadUrl(string requestString, out Result res, bool responseAsPath = false)
        {
            string responseFromServer = null;
            res = RevisionControl.Try(()=>
            {
                ulong hashString = Hash.Long(requestString);
                var cachePath = Path.Combine(cachedDownloadPath, hashString.ToString());
                var resultStream = new MemoryStream();
                if (File.Exists(cachePath))
                {
                    Log.Write("cachedDownloadUrl : take '{0}' from cache", requestString);
                    if(!responseAsPath)
                    {
                        using (var cacheStream = File.OpenRead(cachePath))
                            StreamUtils.Copy(cacheStream, resultStream, new byte[16*1024]);
                    }
                } else {
                    if (!LastConnected)
                        return Result.NoInternet;
                    iSendRequest (requestString, null, null, resultStream);
                    saveStreamToFile(resultStream, cachePath);
                }

                if (responseAsPath)
                    responseFromServer = cachePath;
                else
                    responseFromServer = Convert.ToBase64String(resultStream.GetBuffer(), 0 , (int)resultStream.Length);
                return Result.OK;
            }, "cachedDownloadUrl");
            return responseFromServer;
        }

        /// <summary>
        /// Uses &lt;folder&gt;/.cache and creates it if needed; if that fails the global working
        /// folder is used. The cache methods combine their paths with this value, so it has to be
        /// set before them.
        /// </summary>
        public static void SetCachedDownloadFolder(string folder)
        {
            cachedDownloadPath = Path.Combine (folder, ".cache");
            if(!Directory.Exists(cachedDownloadPath))
                try {
                    Directory.CreateDirectory (cachedDownloadPath);
                } catch {
                    cachedDownloadPath = ralvetoUtils.GlobalConfig.GetWorkingFolder();
                }
        }

        /// <summary>
        /// Returns the cache path for url if the file exists, else null. With addExt the extension
        /// of the URL is added, e.g. .png for a URL ending in image.png, the same as
        /// RequestCachedDowloadUrl does.
        /// </summary>
        public static string CacheDowloadedUrl(string url, bool addExt = false)
        {
            if(string.IsNullOrEmpty(url))
                return null;
            ulong hashString = Hash.Long(url);
            var cachePath = Path.Combine(cachedDownloadPath, hashString.ToString());
            if(addExt)
                cachePath = ralveto.Utils.ChangeExtension(cachePath, Path.GetExtension(url));
			if (File.Exists(cachePath))
                return cachePath;
			return null;
		}

        /// <summary>
        /// Answers at once with the cached path when the file exists and isn't being written by
        /// DownloadFileTry. Otherwise it downloads into the cache path through DownloadFileTry,
        /// which merges concurrent requests for the same URL. The answer after a download runs
        /// through MainThreadActions, while immediate answers run on the caller's thread; an empty
        /// url or a null answer returns with no answer at all.
        /// </summary>
        public static void RequestCachedDowloadUrl(string url, Action<Result, string> answer, bool addExt = false, ProgressAsyncInterface progress = null)
        {
            if(string.IsNullOrEmpty(url) || answer == null)
                return;
            ulong hashString = Hash.Long(url);
            var cachePath = Path.Combine(cachedDownloadPath, hashString.ToString());
            if(addExt)
                cachePath = ralveto.Utils.ChangeExtension(cachePath, Path.GetExtension(url));
            // A cached file that is still being written doesn't count as a hit; the call joins the
            // running download instead.
            if (File.Exists(cachePath) && !DownloadFileIsTry(cachePath))
            {
                answer(Result.OK, cachePath);
                return;
            }
            if (!LastConnected)
            {
                answer(Result.NoInternet, null);
                return;
            }
            DownloadFileTry(url, cachePath, (ResultInfo resInfo, NameValueCollection metadata, bool CompletedSynchronously) => 
            {
                // Answers from cache methods are invoked from the main thread, like answers of async server methods.
                MainThreadActions.Add(()=>
                {
                    try{
                        answer(resInfo.res, resInfo.res == Result.OK ? cachePath : null);
                    }
                    catch (Exception ex) {
                        Log.Write("RequestCachedDowloadUrl : answer {0}", ex.ToString());
                    }
                });
            }, progress, -1, 1);
        }

        /// <summary>
        /// Blocking download into the caller's stream, with optional x-amz-meta- headers and
        /// progress. The size text for the log is stored in RevisionControl.funcResInfo, and a
        /// stream without a Length is skipped there.
        /// </summary>
        public static Result downloadStream(string requestString, Stream stream, NameValueCollection metadata = null,
            BelbevikProgressArgs progress = null)
        {
            return RevisionControl.Try(() =>
            {
                if (!LastConnected)
                    return Result.NoInternet;

                iSendRequest(requestString, null, null, stream, 0, metadata, progress);
                StringBuilder sb = new StringBuilder();
                try
                {
                    RevisionControl.funcResInfo = Log.appendSizeString(sb, stream.Length);
                }
                catch
                {
                }
                return Result.OK;
            }, "downloadStream");
        }

        /// <summary>
        /// Downloads into a new MemoryStream in the background and answers from the completion
        /// thread. The first attempt is the BeginInvoke call, whose error EndInvoke raises. Each
        /// NoConnections failure sleeps (1 &lt;&lt; (attemp-1)) × 1000 ms, i.e. 1, 2, 4 s, on that
        /// thread and then retries with a blocking call, up to numAttemps attempts; any other error
        /// leaves the loop through RevisionControl.Try.
        /// </summary>
        public static void RequestDownloadStream(string requestString, Action<Result, Stream, NameValueCollection> answer,
            BelbevikProgressArgs progress = null)
        {
            Result res = Result.OK;
            var metadata = new NameValueCollection();
            if (!LastConnected)
            {
                if (answer != null)
                    answer(Result.NoInternet, null, null);
                return;
            }
            var func = new iSendRequestDelegate(iSendRequest);
            var stream = new MemoryStream();
            int attemp = 0;
            var ar = new AsyncCallback((ar2) =>
                {
                    res = RevisionControl.Try(() => 
                        {
						    while(attemp++<S3Sample.settings.numAttemps)
							{
								try {
                                    if(attemp==1)
                                    {
                                        var asyncResult = (AsyncResult)ar2;
                                        var func2 = (iSendRequestDelegate)asyncResult.AsyncDelegate;
                                        var responseFromWebAPI = func2.EndInvoke(ar2);
                                    }
                                    else 
                                    {
								        iSendRequest(requestString, null, null, stream, 0, metadata, null);
                                    }
									break;
								} catch (WebException wex) {
									res = RevisionControl.processWebException(wex);
									if (res == Result.NoConnections)
									{
										int reconnectMs = (1<<(attemp-1))*1000;
										System.Threading.Thread.Sleep(reconnectMs);
										Log.Write("NoConnections : attempt {0}", attemp);
										continue;
									}
									throw;
								}
							}
						    // attemp ends one past numAttemps only when the loop ran out, e.g. 4
						    // with numAttemps 3, and that case reports NoConnections.
						    return attemp > S3Sample.settings.numAttemps ? Result.NoConnections : Result.OK;
						}, "RequestDownloadStream");
                    if (answer != null)
                        answer(res, stream, metadata);
                });
            func.BeginInvoke(requestString, null, null, stream, 0, metadata, progress, ar, null);
        }
        /// <summary>
        /// Rewinds the stream when it can and writes all of it to path; a null or empty path does
        /// nothing and returns false, and write errors are logged and return false.
        /// </summary>
        private static bool saveStreamToFile(Stream stream, string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                try
                {
                    using (var fileStream = File.Create(path))
                    {
                        if (stream.CanSeek)
                            stream.Seek(0, SeekOrigin.Begin);
                        StreamUtils.Copy(stream, fileStream, new byte[16*1024]);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Write("Error creating cache {0}", ex.Message);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// With useCache and a cached copy, the file is copied into memory, answered on the
        /// caller's thread and null is returned. Otherwise it checks the connection, starts
        /// iSendRequest through BeginInvoke and, on success, saves the result to the cache path;
        /// without useCache the path is null and nothing is saved.
        /// </summary>
        public static IAsyncResult RequestDownloadStream(string requestString, Action<Result, Stream> answer,
            bool useCache = false, BelbevikProgressArgs progress = null)
        {
            Result res = Result.OK;

            string cachePath = null;
            if (useCache)
            {
                ulong hashString = Hash.Long(requestString);
                cachePath = Path.Combine(cachedDownloadPath, hashString.ToString());
                var cacheStream = new MemoryStream();
                if (File.Exists(cachePath))
                {
                    using (var fileStream = File.OpenRead(cachePath))
                    {
                        StreamUtils.Copy(fileStream, cacheStream, new byte[16*1024]);
                    }
                    try
                    {
                        if (answer != null)
                        {
                            cacheStream.Position = 0;
                            answer(res, cacheStream);
                        }
                    }
                    catch
                    {
                    }
                    return null;
                }
            }

            if (!LastConnected)
            {
                if (answer != null)
                    answer(Result.NoInternet, null);
                return null;
            }
            var func = new iSendRequestDelegate(iSendRequest);

            var stream = new MemoryStream();
            var metadata = new NameValueCollection();
            IAsyncResult ret = func.BeginInvoke(requestString, null, null, stream, 0, metadata, progress,
                (IAsyncResult ar) =>
                {
                    res = RevisionControl.Try(() => 
                        {
                            var responseFromServer = func.EndInvoke(ar);
                            return Result.OK;
                        }, "RequestDownloadStream", 1);

                    if (res == Result.OK)
                        saveStreamToFile(stream, cachePath);

                    if (answer != null)
                        answer(res, stream);
                }, null);

            return ret;
        }

        /// <summary>
        /// Writes a complete multipart body to requestStream and returns the Content-Type with its
        /// boundary, which is the current tick count in hex. A contentString of "a=1&amp;b=x%26y"
        /// is split on '=' and '&amp;' into the pairs a → 1 and b → x&amp;y (unescaped) and written
        /// first as plain fields; the file parts and then "--boundary--" follow.
        /// </summary>
        private static string FillUploadStream(List<MultipartFormDataItem> list, string contentString, Stream requestStream, 
                                               BelbevikProgressArgs progress = null)
        {
            string boundary = DateTime.Now.Ticks.ToString("x");
            string responseContentType = "multipart/form-data; boundary=" + boundary;
            string[] div = contentString.Split('=', '&');
            if (div.Length>1)
            {
                var dict = new Dictionary<string, string>();
                for (int i=0; i<div.Length; i+=2)
                {
                    dict.Add(div[i], Uri.UnescapeDataString(div[i+1]));
                }
                dict.WriteMultipartFormData(requestStream, boundary);
            }
            WriteMultipartFormData(list, boundary, requestStream, progress);
            byte[] endRequestContentBytes = Encoding.UTF8.GetBytes("--" + boundary + "--");
            requestStream.Write(endRequestContentBytes, 0, endRequestContentBytes.Length);
            return responseContentType;
        }

		/// <summary>
		/// Blocking counterpart of SendRequestAsync. It holds a BackgoundGuard while it runs, sends
		/// the shared cookies, uses GET without a body and POST with a form or multipart body, and
		/// returns the same {"response", "contentType"} JSON wrapper; with outStream the body is
		/// copied there and "response" is empty. A positive timeout sets Timeout and, for POST,
		/// ReadWriteTimeout; 0 keeps the defaults.
		/// </summary>
		private static string iSendRequest(string requestString, string contentString = null, object contentData = null, Stream outStream = null, int timeout = 0, NameValueCollection metadata = null, BelbevikProgressArgs progress = null)
        {
		    using (new BackgoundGuard())
		    {
    			HttpWebRequest request = WebRequest.Create(requestString) as HttpWebRequest;
                FixMonoProxyBug(request);
    			request.UserAgent = ralvetoUtils.UserAgent;
                
                request.CookieContainer = new CookieContainer();
    			if(cooks!=null)
    			{
        			lock(requestLock)
        			{
        				request.CookieContainer.Add(cooks);
        			}
    			}

    			if (timeout > 0)
    				request.Timeout = timeout;

                if (contentString == null && contentData == null)
    			{
    				request.Method = "GET";
    			}
    			else
    			{
    				if (timeout>0)
    					request.ReadWriteTimeout = timeout;

    				request.Method = "POST";
    				if (contentData == null)
    				{
    					request.ContentType = "application/x-www-form-urlencoded";
    					byte[] requestContentBytes = Encoding.UTF8.GetBytes(contentString);
    					request.ContentLength = requestContentBytes.Length;
    					
    					Stream requestStream = request.GetRequestStream();
    					requestStream.Write(requestContentBytes, 0, requestContentBytes.Length);
    					requestStream.Close();
    				}
    				else if (contentData is List<MultipartFormDataItem>)
    				{
    					var multipartFormData = contentData as List<MultipartFormDataItem>;
    					Stream requestStream = request.GetRequestStream();
    					request.ContentType = FillUploadStream(multipartFormData, contentString, requestStream);
    					requestStream.Close();
    				}
    			}

                JsonData waitCompleteData = new JsonData();
                string responseFromServer;
                // GetResponse throws a WebException for HTTP error statuses, so error bodies never
                // reach the wrapper; TryWithHandle500 and the callers' exception handling rely on
                // that.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                try {
                    Stream webResponseStream = response.GetResponseStream();
    				if (progress != null)
    					progress.Increment(0.1f);

                	if (metadata != null) 
    				{
                	    // headers transformed to lower case
                	    foreach (string key in response.Headers.Keys) {
                	        if (key.StartsWith("x-amz-meta-")) {
                	            metadata.Add(key, response.Headers.Get(key));
                	        }
                	    }
                	}
                	
                	if (outStream != null) 
    				{
    					// Progress is 0.1 once the response arrives, then 0.1 + 0.9 × the copy's
    					// percentage.
    					StreamUtils.Copy(webResponseStream, outStream, new byte[16*1024], (sender, e) => 
    					{
    						if (progress != null)
    							progress.SetValue(0.1f + 0.01f * e.PercentComplete * 0.9f);
    					}, new TimeSpan(0, 0, 0, 0, 100), null, string.Empty, response.ContentLength);
    					responseFromServer = string.Empty;
                	} else {
                        var readerService = new StreamReader(webResponseStream);
                        responseFromServer = readerService.ReadToEnd();
                    }
                    waitCompleteData["response"] = (JsonData)responseFromServer;
                    waitCompleteData["contentType"] = (JsonData)response.ContentType;
    			    if (progress != null)
    				    progress.SetValue(1f);
                    // Cookies from the response are merged into the shared collection, as in the
                    // async handler.
                    if(cooks != null && response.Cookies != null && response.Cookies.Count>0)
                    {
                        lock (requestLock)
                        {
                            cooks.Add(response.Cookies);
                        }
                    }
                } finally {
                    response.Close();
                }
                return JsonMapper.ToJson(waitCompleteData);
            }
        }
		#endregion

		#region Methods Requests Implementation
		#region upload
        /// <summary>
        /// Blocking multipart upload without a progress reporter.
        /// </summary>
        internal static JsonData Upload(Methods method, object contentData, out Result res, params string[] prms)
        {
            return Upload(method, contentData, out res, null, prms);
        }

        /// <summary>
        /// Only used for upload purposes
        /// </summary>
        internal static JsonData Upload(Methods method, object contentData, out Result res, BelbevikProgressArgs progress, params string[] prms)
        {
            // Blocking multipart upload: the URL carries only the signature data, form parameters
            // become plain multipart fields ahead of the file parts, and the wrapped response is
            // parsed with the signature checked.
            string requestString = MakeRequestStringPOST(method, false, prms);
            string requestContentString = MakeContentString(method, prms);
            string responseFromWebAPI = iSendRequest(requestString, requestContentString, contentData, null, 0, null, progress);
            return ParseServerRespond(requestString, null, responseFromWebAPI, out res, true);
        }
		#endregion
        
        /// <summary>
        /// Reduces the ResultInfo of the main overload to its Result code.
        /// </summary>
        internal static JsonData ParseServerRespond(string requestString, string contentType, string responseFromServer, out Result res, bool checkSignature)
        {
            ResultInfo resInfo;
        	var data = ParseServerRespond(requestString, contentType, responseFromServer, out resInfo, checkSignature);
            res = resInfo.res;
			return data;
        }

        /// <summary>
        /// Example: ".../v4/project/7?title=A&amp;signature=ab…" is logged as
        /// ".../v4/project/7?title=A&amp;"; any URL containing "login" is logged just as "login".
        /// </summary>
        private static string trimSignature(string requestString)
        {
            // clamp url params from log url
            var methodShortStr = requestString;
            var sigIndex = requestString.IndexOf(SIGNATURE_TAG);
            if (sigIndex > 0)
                methodShortStr = requestString.Substring(0, sigIndex);
            sigIndex = methodShortStr.IndexOf("login");
            if (sigIndex >= 0)
                methodShortStr = "login";
            return methodShortStr;
        }

        /// <summary>
        /// These overloads default timeout to 0 and checkSignature to true and differ only in
        /// returning Result or ResultInfo; the private five-argument overload does the work.
        /// </summary>
        internal static JsonData Request(Methods method, out Result res, params string[] prms)
        {
            ResultInfo resInfo;
            var data = Request(method, 0, true, out resInfo, prms);
            res = resInfo.res;
            return data;
        }

        internal static JsonData Request(Methods method, int timeout, out Result res, params string[] prms)
        {
            ResultInfo resInfo;
            var data = Request(method, timeout, true, out resInfo, prms);
            res = resInfo.res;
            return data;
        }

        internal static JsonData Request(Methods method, out ResultInfo resInfo, params string[] prms)
        {
            return Request(method, 0, true, out resInfo, prms);
        }

        internal static JsonData Request(Methods method, int timeout, out ResultInfo resInfo, params string[] prms)
        {
            return Request(method, timeout, true, out resInfo, prms);
        }

        private static JsonData Request(Methods method, int timeout, bool checkSignature, out Result res, params string[] prms)
        {
            ResultInfo resInfo;
            var data = Request(method, timeout, checkSignature, out resInfo, prms);
            res = resInfo.res;
            return data;
        }

        #endregion

        #region Local functions
        /// <summary>
        /// Returns the exp_sessionid cookie's value from the shared collection, or null when there
        /// is no such cookie.
        /// </summary>
        internal static string GetSessionId()
        {
            if (cooks.Count == 0)
                return null;

            Cookie cook = cooks["exp_sessionid"];
            return cook == null ? null : cook.Value;
        }

        /// <summary>
        /// Only parses the ticket locally, without asking the server: OK when it splits into its
        /// parts and has a non-empty token, AuthError otherwise.
        /// </summary>
        public static Result CheckTicket(string ticketString)
        {
            string email;
            string token;
            string url;
		    string authozrization;
			string login;
			string session;
			string secret;
            if (!UserInfo.ExtractUserNameAndToken(ticketString, out email, out token, out url, out authozrization, out login, out session, out secret))
                return Result.AuthError;
            if(string.IsNullOrEmpty(token))
                return Result.AuthError;
            
            return Result.OK;
        }
        #endregion

        #region Avatar URL to load
        /// <summary>
        /// Reads the avatar URL of the current user, or of userId when given, through userGet. On
        /// failure InvalidUser becomes OtherError with "No such user", and the server's data text,
        /// when present, replaces the message; WebExceptions are mapped by processWebExceptionInfo.
        /// </summary>
        public static ResultInfo GetAvatar(out string avatar, string userId = null)
        {
            avatar = null;
            ResultInfo resInfo;

            try {
                JsonData data;
                if(string.IsNullOrEmpty(userId))
                {
                    data = Request(Methods.userGet, out resInfo);
                    
                }
                else
                {
                    data = Request(Methods.userGet, out resInfo, "id", userId);
                }
                if(resInfo.IsOk)
                {
                    avatar = (string)data["avatar"];
                } else {
                    if(resInfo.res == Result.InvalidUser)
                    {
                        resInfo.res = Result.OtherError;
                        resInfo.info = "No such user";
                        RevisionControl.ErrorMessage = "No such user";
                    }
                    if(data != null)
                    {
                        var serverInfo = data.ToString();
                        resInfo.info = serverInfo;
                        RevisionControl.ErrorMessage = serverInfo;
                    }
                }
            } catch (Exception ex) {
                if (ex is WebException)
                    resInfo = RevisionControl.processWebExceptionInfo(ex as WebException);
                else
                    resInfo = new ResultInfo(Result.OtherError, ex.Message);
            }
            return resInfo;
        }
        #endregion

        #region Vars
        /// <summary>
        /// Parallel arrays: GetMaskedString replaces reserverChars[i] with reserverStr[i], its
        /// percent-encoding.
        /// </summary>
        private static readonly char[] reserverChars = { '%', '&', '?', '+', '=' };
        private static readonly string[] reserverStr = { "%25", "%26", "%3F", "%2B", "%3D" };

        /// <summary>
        /// Parameter names whose values convertParams moves into the path placeholder of the same
        /// name, e.g. "pid" fills &lt;pid&gt;.
        /// </summary>
        public static readonly string MARKER_ID_TAG = "mid";
        public static readonly string PROJECT_ID_TAG = "pid";
        public static readonly string SCREENSHOT_ID_TAG = "sid";
        public static readonly string USER_ID_TAG = "uid";
        public static readonly string VIEWPOINT_ID_TAG = "vpid";
        public static readonly string LICENSE_ID_TAG = "lid";
        /// <summary>
        /// Name of the signature query parameter; trimSignature cuts logged URLs where it starts.
        /// </summary>
        private static readonly string SIGNATURE_TAG = "signature";
        /// <summary>
        /// 8388608 bytes = 8 × 1024 × 1024, i.e. 8 MiB.
        /// </summary>
        public static readonly int MAX_UPLOAD_SIZE = 8388608;

        /// <summary>
        /// Cookies shared by all requests: copied into each request's container and merged back
        /// from each response, both under requestLock.
        /// </summary>
        private static CookieCollection cooks = new CookieCollection();
        private static string cachedDownloadPath;
        private static object requestLock = new object();

        /// <summary>
        /// Collects parameters as the flat name, value, name, value … array the request methods
        /// take. Add(key, val) appends one pair, and collection-initializer syntax works because
        /// the class implements IEnumerable and has Add.
        /// </summary>
        public class RequestParams : IEnumerable
        {
            private List<string> prms = new List<string>();

            public void Add(params string[] parms)
            {
                prms.AddRange(parms);
            }
            public void Add(string key, string val)
            {
                prms.Add(key);
                prms.Add(val);
            }
            public string[] Get() { return prms.ToArray(); }
            public IEnumerator GetEnumerator() { return prms.GetEnumerator(); }
            public static explicit operator string[] (RequestParams data)
            {
                return data.Get();
            }
        }
		#endregion

		#region Analytics API

		/// <summary>
		/// Sends analytics events to external HTTP endpoints; TrackEvent routes them through Amp.
		/// </summary>
		public static class Stats
		{
            internal const string StartSessionId = "Start Session";
            public const string EventPropsId = "event_properties";
            #region Stats API Overall
            public static ResultInfo TrackEvent(JsonData jEvents)
            {
                return Stats.Amp.TrackEvent(jEvents);
            }
			#endregion

			#region Mixpanel Analytics API
			/// <summary>
			/// Converts events into this endpoint's format and posts them in packs of 50.
			/// </summary>
			private class MixPanel
			{
				static string url = "http://api.mixpanel.com/track/";
				/// <summary>
				/// Posts the pack as Base64-encoded JSON in a "data" form field, with ip=1, and
				/// verbose=1 when the Logmix log flag is set. Success is a "response" text of "1",
				/// and only then is the pack cleared, so a failed pack stays in jDatas. An empty or
				/// non-array pack counts as success.
				/// </summary>
				static bool FlushEvents(JsonData jDatas)
				{
                    if(!jDatas.IsArray || jDatas.Count == 0)
						return true;

					var jsonString = JsonMapper.ToJson(jDatas);
					var dataBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonString));
					var postParams = "data="+dataBase64+"&ip=1";
					if (ralvetoUtils.GlobalConfig.HasLogFlags (ralvetoUtils.GlobalConfig.LogFlag.Logmix))
						postParams += "&verbose=1";

					var response = iSendRequest(url, postParams);
					JsonData jResult = JsonMapper.ToObject(response);
					string state;
					if (!jResult.TryGetValue("response", out state)) {
						Log.Write ("FlushEvents : bad response [{0}]", response);
						return false;
					}
					if(state != "1") {
						Log.Write ("FlushEvents : return is not success [{0}]", state);
						return false;
					}

					jDatas.Clear();
                    return true;
				}

				/// <summary>
				/// Adds session, user, device, app version, platform and product to an event. The
				/// version is the text after the last dot of revisionN: "1.4.2051" gives "2051",
				/// and a value without dots is kept whole.
				/// </summary>
				private static void addCommonProps(JsonData jdata)
				{
				    if (!string.IsNullOrEmpty(v2.RevisionControl.SessionId))
				        jdata["session_id"] = v2.RevisionControl.SessionId;
					jdata["user_id"] = UserInfo.CurrentUserEMail;
					jdata["device_id"] = Web.DeviceId;
					var version = global::Revision.revisionN;
					var lastVerIndex = global::Revision.revisionN.LastIndexOf('.');
					if (lastVerIndex < version.Length - 1)
						version = version.Substring(lastVerIndex+1);
					jdata["app_version"] = version;
					jdata["platform"] = Web.GetPlatformString(true);
					jdata["product"] = HostApp.id.ToString();
					jdata["ip"] = "$remote";                        
				}

				/// <summary>
				/// Each event needs an "id", and events without one are logged and skipped; an
				/// optional "offset" in seconds from StatStartTime and a "duration" are used too.
				/// The event time is StatStartTime + offset as a Unix timestamp, so offset "90"
				/// puts it 90 s after the session start; a non-integer offset is ignored. Full
				/// packs of 50 are flushed inside the loop, a failed flush stops with OtherError,
				/// and the rest is flushed at the end.
				/// </summary>
				public static ResultInfo TrackEvent(JsonData jEvents)
				{
					if(jEvents == null || !jEvents.IsArray || jEvents.Count == 0)
						return new ResultInfo(Result.EmptyRequest, "No events data");
					var jMix = new JsonData();
					var deviceId = Web.DeviceId;
					var token = "MIXPANEL_TOKEN_PLACEHOLDER";
					int flushPackCount = 50;

					var baseStart = amazon.lib.v2.RevisionControl.StatStartTime;

				    foreach (JsonData jcur in jEvents)
					{
						var jPack = new JsonData();


                        string eventName;
					    if (!jcur.TryGetValue("id", out eventName))
					    {
					        Log.Write("TrackEvent : no 'id' field at event '{0}'", JsonMapper.ToJson(jcur));
                            continue;
					    }
						jPack["event"] = jcur["id"];
						var jProps = new JsonData();

                        DateTime cur = baseStart;
					    string offsetStr;
                        if (jcur.TryGetValue("offset", out offsetStr))
                        {
                            int offset;
                            if (int.TryParse(offsetStr, out offset))
                            {
                                cur = cur.AddSeconds(offset);
                            }
                        }
						double epoc = RevisionControl.ConvertToUnixTimestamp(cur);


						jProps["time"] = epoc.ToString();
					    string strDuration;
                        if (jcur.TryGetValue("duration", out strDuration))
						    jProps["duration"] = strDuration;
						jProps["distinct_id"] = deviceId;
						jProps["token"] = token;
						addCommonProps(jProps);
						jPack["properties"] = jProps;

						jMix.Add(jPack);

						if (jMix.Count == flushPackCount && !FlushEvents(jMix))
							return new ResultInfo(Result.OtherError);
					}
					var eventsFlushed = FlushEvents(jMix);
					return eventsFlushed ? ResultInfo.Ok : new ResultInfo(Result.OtherError);
				}
			}
			#endregion

			#region AmplitudeAnalytics
			/// <summary>
			/// Converts events into this endpoint's format and posts them in packs of 20 with a 2 s
			/// request timeout.
			/// </summary>
			private class Amp
			{
	            internal const string AmpStartSessionId = "[Amplitude] Start Session";
			    static string url = "https://api.amplitude.com/httpapi";

				//Public Methods
				static bool FlushEvents(JsonData jDatas, bool identification = false)
                {
                    // Posts the pack as the form fields api_key and event (the JSON array).
                    // Success is a "response" text of "success", after which the pack is cleared;
                    // an empty pack succeeds without a request.
                    if(!jDatas.IsArray || jDatas.Count == 0)
                        return true;

					// V1 http params
					var token = "AMPLITUDE_API_KEY_PLACEHOLDER";
					var toppath = "api_key="+token;

					var jsonString = JsonMapper.ToJson(jDatas);
					toppath += identification ? "&identification=" : "&event=" + jsonString;
					// A positive timeout of 2000 ms sets both the request timeout and, since this
					// is a POST, the read/write timeout.
					var response = iSendRequest(url, toppath, timeout:2000);
					JsonData jResult = JsonMapper.ToObject(response);
					string state;
					if (!jResult.TryGetValue("response", out state)) {
						Log.Write ("FlushEvents : bad response [{0}]", response);
						return false;
					}
					if(state != "success") {
						Log.Write ("FlushEvents : return is not success [{0}]", state);
						return false;
					}
					jDatas.Clear();
					return true;
				}

				/// <summary>
				/// Session, user and device ids go on every event; version, platform and product
				/// only when sendInfo is true, which TrackEvent passes for start-session events.
				/// </summary>
				private static void addCommonProps(JsonData jdata, bool sendInfo)
				{
                    if (!string.IsNullOrEmpty(v2.RevisionControl.SessionId))
						jdata["session_id"] = v2.RevisionControl.SessionId;
					jdata["user_id"] = UserInfo.CurrentUserEMail;
					jdata["device_id"] = Web.DeviceId;
					if(sendInfo)
					{
						var version = global::Revision.revisionN;
						var lastVerIndex = global::Revision.revisionN.LastIndexOf('.');
						if (lastVerIndex < version.Length - 1)
							version = version.Substring(lastVerIndex+1);
						jdata["app_version"] = version;
						jdata["platform"] = Web.GetPlatformString(true);
						jdata["product"] = HostApp.id.ToString();
					}
					jdata["ip"] = "$remote";                        
				}
				private static void Identify()
				{
					JsonData jProps = new JsonData();
				}

				/// <summary>
				/// Same flow as the other sender, with three differences: the name goes into
				/// event_type, and the start-session id is replaced by AmpStartSessionId.
				/// Properties come from the event's own event_properties object, get duration
				/// added, and are attached only if they form a JSON object. Start-session events
				/// also carry product inside their properties.
				/// </summary>
				internal static ResultInfo TrackEvent(JsonData jEvents)
				{
					if(jEvents == null || !jEvents.IsArray || jEvents.Count == 0)
						return new ResultInfo(Result.EmptyRequest, "No events data");
					var jAmp = new JsonData();
					var deviceId = Web.DeviceId;
					int flushPackCount = 20;

					var baseStart = amazon.lib.v2.RevisionControl.StatStartTime;

				    foreach (JsonData jcur in jEvents)
					{
						var jPack = new JsonData();

					    string eventName;
                        if (!jcur.TryGetValue("id", out eventName))
                        {
                            Log.Write("TrackEvent : no 'id' field at event '{0}'", JsonMapper.ToJson(jcur));
                            continue;
                        }

                        // The comparison uses the name before the rename, and the flag also
                        // decides whether common app info is added below.
                        bool isStartSession = eventName == StartSessionId;
					    if (isStartSession)
                        {
                            // Amplitude made easy way to compare pause/resume, they want get exactly original ID
                            eventName = AmpStartSessionId;
                        }
					    jPack["event_type"] = eventName;

                        DateTime cur = baseStart;
                        string offsetStr;
                        if (jcur.TryGetValue("offset", out offsetStr))
                        {
                            int offset;
                            if (int.TryParse(offsetStr, out offset))
                            {
                                cur = cur.AddSeconds(offset);
                            }
                        }
					    double epoc = RevisionControl.ConvertToUnixTimestamp(cur);

						jPack["time"] = epoc.ToString();
						addCommonProps(jPack, isStartSession);

						JsonData jProps;
						if (!jcur.TryGetValue(EventPropsId, out jProps))
						    jProps = new JsonData();
						if(isStartSession)
							jProps["product"] = HostApp.id.ToString();

					    string strDuration;
                        if (jcur.TryGetValue("duration", out strDuration))
						    jProps["duration"] = strDuration;

						// A new JsonData with no key set isn't an object yet, so an event without
						// properties or duration is sent without event_properties.
						if(jProps.IsObject)
							jPack[EventPropsId] = jProps;

						jAmp.Add(jPack);

						// Full packs are flushed inside the loop; a failed flush ends the whole
						// call with OtherError, and events not yet packed are not sent.
						if (jAmp.Count == flushPackCount && !FlushEvents(jAmp))
							return new ResultInfo(Result.OtherError);
					}
					var eventsFlushed = FlushEvents(jAmp);
					return eventsFlushed ? ResultInfo.Ok : new ResultInfo(Result.OtherError);
				}
			}
			#endregion
		}
		#endregion
	}
}
