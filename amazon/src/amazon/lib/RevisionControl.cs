/*
 * Static partial class state and helpers that turn failed cloud calls into Result codes, send
 * crash reports, retry on lost connection and commit a local project to the cloud. Try runs a
 * delegate up to a set number of times and routes each exception type to a handler, and
 * ProcessAsyncExceptonInfo applies the same mapping to exceptions caught elsewhere. The handlers
 * share the static ErrorMessage, funcResInfo and crashInfo fields. Commit picks the first-upload
 * or later-upload path, checks rights and limits, runs the upload through S3Sample, and then
 * refreshes permissions from the project header.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using System.Diagnostics;

using Amazon.Runtime;
using Amazon.Util;
using Amazon.Auth.AccessControlPolicy;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Model.Internal.MarshallTransformations;
using Amazon.Runtime.Internal.Auth;

using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.GZip;

using ralveto;
using vim;

namespace amazon.lib
{
	public static partial class RevisionControl
	{

		#region ===== Member variables =====

		/// <summary>
		/// Shared crash-report state: lastReportSendTime limits reports to one per 30 seconds, and
		/// lastSendedEditorPos records how far the editor log has been sent, so the next report
		/// appends only newer text.
		/// </summary>
		public static CrashInfo crashInfo = new CrashInfo();

		/// <summary>
		/// Last error text. Try and Commit reset it to empty before their work, and the exception
		/// handlers below overwrite it with the message they build.
		/// </summary>
		public static string ErrorMessage = string.Empty;
		private static string stackTrace = string.Empty;

		/// <summary>
		/// Optional detail that the called delegate may set. Try appends it to the stopwatch info
		/// after each attempt and then resets it to null, so it never carries over to the next
		/// call.
		/// </summary>
		public static string funcResInfo;

		public static MessageBoxRequest unprocessedSceneRequest;

		public static SharedOnlineLoginDelegate sharedOnlineLoginDelegate = null;
		public static SharedOnlineLogoutDelegate sharedOnlineLogoutDelegate = null;

		private static RequestCheckState requestUpdateUserCapsInfoState;
		private static readonly object requestUpdateUserCapsInfoLock = new object();

		private static RequestCheckState requestCheckTicketState;
		private static readonly object requestCheckTicketLock = new object();

		public static MessageBoxRequest3 projectWasChangedRequest = null;

		public static bool loadAllItems = false;

		public static Action<Project.FileType, List<Project.MiscFileItem> /*added*/> OnMiscFilesListAdded;
		public static Action<Project.FileType, List<Project.MiscFileItem> /*deleted*/> OnMiscFilesListDeleted;
		public static Action OnSheetsUpdated;
		public static Action<Result> OnMiscFilesBelbeVikror;
		public static Action<Project.MiscFileItem> OnMiscFileItemChanged;
		public static Action<vim.SViewPoint> OnViewpointChanged;
		public static Action<vim.SViewPoint> OnHomeViewpointIdChanged;
		private static readonly string[] userEditFields = {"firstname", "lastname", "email", "password", "receiveemails"};

		static readonly object dirCreateLock = new object();
		public static Action<List<ProjectItem>> OnProjectsListAdded;
		public static Action<List<ProjectItem>> OnProjectsListChanged;
		public static Action<List<ProjectItem>> OnProjectsListDeleted;
		public static Action<ResultInfo> OnProjectsListBelbeVikror;
		public static string cloudProjectsPath;

		public static GetLocalizedTextFunc getLocalizedText;
		public static Action<List<UserInvite>> OnUserInviteAdded;
		public static Action<List<UserInvite>> OnUserInviteDeleted;

		#endregion

		#region ===== Callback events =====

		/// <summary>
		/// Raised by RaiseProgress with a null sender.
		/// </summary>
		public static event EventHandler<BelbevikProgressArgs> progressCallback;

		public static event Action OnCurrentUserLogin;
		public static event Action OnCurrentUserAvatar;
		public static event Action OnCurrentUserReady;
		public static event Action<bool> OnCurrentUserLogout;

		#endregion

		#region ===== Miscellaneous =====

		static readonly Worker[] MiscFilesList_workers = new Worker[8];

		private static List<Project.MiscFileItem> screenshots = new List<Project.MiscFileItem>();
		private static List<Project.MiscFileItem> tracks = new List<Project.MiscFileItem>();
		private static List<Project.MiscFileItem> sheets = new List<Project.MiscFileItem>();
		private static List<Project.MiscFileItem> views = new List<Project.MiscFileItem>();

		public static WorkersManager workersQueue = new WorkersQueue();

		/// <summary>
		/// Maps each ulong key to a list of stream callbacks, so more than one callback can be kept
		/// per key.
		/// </summary>
		static readonly Dictionary<ulong, List<Action<Stream>>> requestsTile = new Dictionary<ulong, List<Action<Stream>>>();

		private static List<ProjectItem> projectsList = new List<ProjectItem>();
		private static Worker projectsList_worker = null;

		private static List<UserInvite> userInvites = new List<UserInvite>();

		#endregion


		// private
		private static RevisionDesc getParamsFromDesc(string revisionStr, out string author, ref DateTime date)
		{
			// Builds revision parameters from the remote header without reading a project table.
			// The current revision is used when its number matches; otherwise the revisions list
			// is searched. For example, "7" with current revision 9 scans the list for number 7
			// and throws if none is found. int.Parse throws on a non-numeric string.
			int rnumber = int.Parse(revisionStr);
			ProjectRevision revision = S3Sample.RemoteHeader.revision;
			if (rnumber != revision.number)
			{
				// A number mismatch with no revisions list cannot be resolved, so the method
				// throws instead of falling back.
				if (S3Sample.RemoteHeader.revisions == null)
					throw new NotImplementedException("revision != rev.number");
				revision = null;
				foreach (var rev in S3Sample.RemoteHeader.revisions)
				{
					if (rnumber == rev.number)
					{
						revision = rev;
						break;
					}
				}
				if (revision == null)
					throw new ApplicationException("Revision not found : " + revisionStr);
			}
			// Author and date come from the matched revision, so they describe that revision
			// rather than the current one.
			author = revision.author.fullName;
			date = revision.date;
			// A desc without a project version is treated as a damaged project and rejected.
			if (revision.desc.projectVersion == null)
				throw new ApplicationException("Project is corrupted");
			return revision.desc;
		}

        

		private static List<ProjectFile> readRemoteProjectTable(
			string revisionStr,
			out string author,
			out RevisionDesc revDesc,
			out string lastScene,
            ref DateTime date,
            bool bOnlyParams = false)
		{
			var description = S3Sample.RemoteHeader.revision.description;
			// The table object key is "vims" plus the revision number, for example "vims7". If the
			// key can't be read, the parameters come from the remote header and the file list is
			// null, so callers must accept null.
			string prjKey = "vims" + revisionStr;
			if (!S3Sample.CheckReadObject(prjKey, true, false, "project"))
			{
				revDesc = getParamsFromDesc(revisionStr, out author, ref date);
				lastScene = null;
				return null;
			}
            
			revDesc = new RevisionDesc();
			List<ProjectFile> projectFiles = null;
			NameValueCollection metadata;
			// In params-only mode, only the metadata and its time are read. If that read fails,
			// defaults are filled in (author "unknown", empty description, version "v1.01") and
			// null is returned.
			if (bOnlyParams)
			{
				DateTime dt;
				if (!S3Sample.ReadingMetadata(".project/vims" + revisionStr, out metadata, out dt, false))
				{
					author = "unknown";
					revDesc.description = string.Empty;
					lastScene = null;
					revDesc.projectVersion = "v1.01";
					return null;
				}
				// The date is overwritten with the metadata time only when the read succeeds.
				date = dt;
			}
			else
			{
				metadata = new NameValueCollection();
				projectFiles = new List<ProjectFile>();
				// Otherwise the whole table is read into memory, decompressed and decoded as
				// UTF-8, and each text line becomes one ProjectFile. An empty table gives an empty
				// list, not null.
				using (var ms = new MemoryStream())
				{
					S3Sample.ReadingAnObject(
						prjKey, ms, "project", metadata, false);
					// The date is the last-modified time recorded by the read call just before it.
					date = S3Sample.ReadingObjectLastModified;
					var buffer = Utils.Decompress(ms);
					using (var reader = new StringReader(Encoding.UTF8.GetString(buffer)))
					{
						string line = reader.ReadLine();
						while (line != null)
						{
							projectFiles.Add(new ProjectFile(line));
							line = reader.ReadLine();
						}
					}
				}
			}
            // read invariant items
            author = S3Sample.GetMetadataValue(metadata, "author", true, "unknown");
            // Missing keys get the same defaults as the failed-metadata branch, except lastScene,
            // which stays null.
            revDesc.description = S3Sample.GetMetadataValue(metadata, "comments", true, string.Empty);
            lastScene = S3Sample.GetMetadataValue(metadata, "lastScene", true, null);
            revDesc.projectVersion = S3Sample.GetMetadataValue(metadata, "projectVersion", false, "v1.01");
			return projectFiles;
		}

		/// <summary>
		/// Read when a crash report is built with crashInfo.SendEditorLog set. A null, empty or
		/// nonexistent path skips the editor log.
		/// </summary>
		public static string EditorLogPath
		{
			get;
			set;
		}

		internal static void ReportConvertFailed(Result res, string projectId)
		{
			string message = string.Format("Unable to convert project {0} : [{1}] from ", projectId, res);
			// Reading the user name is wrapped, so a failure there still sends the report, with
			// the message ending after "from ".
			try
			{
				message += Environment.UserName;
			}
			catch (Exception)
			{
			}
			CrashInfo.ErrorReport(message, string.Empty);
		}

		private static Result processUnknownException(Exception e)
		{
			// Runs the full reporting path and keeps only the Result code.
			return processUnknownExceptionInfo(e).res;
		}

		internal static ResultInfo processUnknownExceptionInfo(Exception e, string msg)
		{
			// An inner WebException is classified as a network or protocol failure rather than an
			// internal error.
			if (e.InnerException != null && e.InnerException is WebException)
				return processWebExceptionInfo(e.InnerException as WebException);

			// Socket errors, whether direct or inner, force a connection re-check before the
			// generic internal error is returned.
			if (e is SocketException || (e.InnerException != null && e.InnerException is SocketException))
			{
				Web.CheckConnectForceUpdate();
			}
			return new ResultInfo(Result.ERR_INTERNAL_ERROR, msg, e);
		}

		private static ResultInfo processUnknownExceptionInfo(Exception e)
		{
			// Full handling for unexpected exceptions. It records the message, builds a crash
			// report at most once per 30 seconds and logs the exception, then classifies it with
			// the two-argument overload. The report and log steps run only when stackTrace is
			// non-empty.
			string msg = string.Format("{0}", e.Message);

			ErrorMessage = msg;
			StackTrace = e.StackTrace;
			if (!string.IsNullOrEmpty(stackTrace))
			{
				var journalSB = new StringBuilder();

				// The null check covers the first report. After that, a report is built only when
				// more than 30 seconds have passed; for example, an exception 12 seconds after the
				// last report is only logged locally.
				if (crashInfo.lastReportSendTime == null || (DateTime.Now - crashInfo.lastReportSendTime).Value.TotalSeconds > 30)
				{
					crashInfo.lastReportSendTime = DateTime.Now;

					// add log
					const int maxLogLength = 65536;
					var logSB = new StringBuilder();
					Log.FullLog(logSB, Log.LineMarker);
					journalSB.AppendFormat("Build No: {0}\n\nException : {1}\nLog : \n", global::Revision.revisionN, e.ToString());
					// The log text from Log.LineMarker onward is trimmed to the 65536 maxLogLength
					// before it enters the report.
					ExceptionSubmit.TrimText(logSB, journalSB, maxLogLength, 1024);

					// add scores
					journalSB.AppendFormat("\nScores [{0}]\n\n", ScoreCounter.ToString());

					// add journal
					lock (S3Sample.AccountDB.logJournalLock)
					{
						// The journal is read under its lock and shortened past 100 entries. With
						// 150 entries, startj is 10 and endj is 150 - 90 = 60. Entries 0 to 10 and
						// 60 to 149 are written, and one dotted line stands in for 11 to 59. With
						// 100 or fewer entries, both bounds stay 0 and every entry is written.
						int startj = 0, endj = 0, maxj = 100;
						if (S3Sample.AccountDB.logJournal.Count > maxj)
						{
							startj = 10;
							endj = S3Sample.AccountDB.logJournal.Count - (maxj - startj);
						}

						int i = 0;
                        bool dotsLineAdded = false;
						foreach (var e1 in S3Sample.AccountDB.logJournal)
						{
                            if (i <= startj || i >= endj)
                            {
                                journalSB.Append(e1.GetDate().ToString("s"));
                                journalSB.Append(" ");
                                journalSB.Append(e1.ToString());
                                journalSB.Append('\n');
                            }
                            else if (!dotsLineAdded)
                            {
                                journalSB.AppendLine(".........");
                                journalSB.AppendLine();
                                dotsLineAdded = true;
                            }
                            i++;
						}
					}

					// send editor log
					if (crashInfo.SendEditorLog)
					{
						// Only editor log text after crashInfo.lastSendedEditorPos is appended.
						// The returned position is stored so the next report continues from there.
						if (!string.IsNullOrEmpty(EditorLogPath) && File.Exists(EditorLogPath))
						{
							crashInfo.lastSendedEditorPos = ExceptionSubmit.logAppendFile(
								EditorLogPath, crashInfo.lastSendedEditorPos, journalSB, maxLogLength);
						}
					}

					// The subject combines the API version, the runtime name and, when it can be
					// read, the local user name.
					string subj = Web.API_Ver.ToString() + " belbevik bug report from " + GetRuntimeString() + " ";
					try
					{
						subj += Environment.UserName;
					}
					catch (Exception)
					{
					}
					ResultInfo resi = CrashInfo.ErrorReport(subj, journalSB.ToString());
					if (resi.IsSucceeded)
					{
						// Only after a successful send are the log marker and journal line moved
						// to ten entries before the current end, giving later reports a small
						// overlap. For example, 250 log lines give a marker of 240, and 10 or
						// fewer give 0.
						Log.LineMarker = Log.LogLineCount > 10 ? Log.LogLineCount - 10 : 0;
						crashInfo.lastSendedJournalLine = S3Sample.AccountDB.logJournal.Count > 10 ? S3Sample.AccountDB.logJournal.Count - 10 : 0;
					}
				}

				// The exception and scores are logged locally whether or not this call sent a
				// report.
				Log.Write("\n\nException : {0}\n \nScores [{1}]\n\n", e.ToString(), ScoreCounter.ToString());
			}

			return processUnknownExceptionInfo(e, msg);
		}

		private static bool processWebExceptionProtocolError(WebException e, out Result res)
		{
			ResultInfo resi;
			// Wraps the ResultInfo overload, returning its flag and keeping only the Result code.
			bool r = processWebExceptionProtocolError(e, out resi);
			res = resi.res;
			return r;
		}

		internal static Result processWebException(WebException e)
		{
			return processWebExceptionInfo(e).res;
		}
		internal static ResultInfo processWebExceptionInfo(WebException e)
		{
			if (e.Status == WebExceptionStatus.ProtocolError)
			{
				ResultInfo resi;
				// A protocol error the helper recognises returns its result directly. A recognised
				// failure is also passed through the unexpected-exception reporting.
				if (processWebExceptionProtocolError(e, out resi))
				{
					if (!resi.IsSucceeded)
					{
						processUnknownExceptionInfo(e);
					}
					return resi;
				}
			}
			else if (e.Status == WebExceptionStatus.UnknownError && e.Message == "Forbidden")
			{
				// A bare "Forbidden" unknown error maps to ERR_FORBIDDEN_EXCEPTION without a crash
				// report.
				return new ResultInfo(Result.ERR_FORBIDDEN_EXCEPTION, null, e);
			}

			// Unrecognised protocol errors and all unknown errors are reported as unexpected
			// exceptions. Every other status is treated as a lost connection.
			if (e.Status == WebExceptionStatus.ProtocolError || e.Status == WebExceptionStatus.UnknownError)
			{
				return processUnknownExceptionInfo(e);
			}
			// The message is the exception text followed by its status, for example "The operation
			// has timed out[Timeout]", plus the response URI when there is a response.
			// ERR_NET_NOCONNECTION is the code Try retries.
			string msg = string.Format("{0}[{1}]", e.Message, e.Status);
			if (e.Response != null)
			{
				msg += "\n";
				msg += e.Response.ResponseUri;
			}
			ErrorMessage = msg;
			StackTrace = e.StackTrace;
			Web.CheckConnectForceUpdate();
			return new ResultInfo(Result.ERR_NET_NOCONNECTION, msg, e);
		}

		internal static Result Try(Func<Result> func, string methodId=null, int numAttemps = -1)
		{
			if (string.IsNullOrEmpty(methodId))
			{
				// Without a methodId, the delegate's method name labels both the stopwatch and the
				// Start call.
				methodId = func.Method.Name;
			}
			Result res = Result.ERR_UNKNOWN_ERROR;
			// No stopwatch is created in the Unity runtime. A null resource is allowed in using,
			// and the finally block checks for it.
			using (var stopwatch = UnityHelper.UnityRuntime ? null : new ralveto.Utils.LogStopwatch(methodId))
			{
				// A negative count, the default, takes the number of attempts from settings. A
				// count of zero runs nothing and returns ERR_UNKNOWN_ERROR.
				if (numAttemps < 0)
				{
					numAttemps = S3Sample.settings.numAttemps;
				}
				for (int count = 0; count < numAttemps; count++)
				{
					try
					{
						ErrorMessage = string.Empty;

						// Each attempt records the current user, or "unknown" when the current
						// ticket has no name, together with methodId.
						String userName = S3Sample.AccountDB.GetUserName(vim.UserInfo.CurrentTicket);
						Start(userName == null ? "unknown" : userName, methodId);

						res = func();
						break;
					}
					catch (WebException e)
					{
						res = processWebException(e);

						// Only a lost connection is retried, with doubling waits: count 0 waits
						// 1000 ms, count 1 waits 2000 ms and count 2 waits 4000 ms. The last
						// failed attempt does not wait, and the loop ends with
						// ERR_NET_NOCONNECTION. Any other web result stops at once.
						if (res == Result.ERR_NET_NOCONNECTION)
						{
							if (count + 1 < numAttemps)
							{
								int millisecondsToWait = ((1 << (count))) * 1000;
								Thread.Sleep(millisecondsToWait);
								Log.Write("NoConnections : attempt {0}", count + 1);
							}
							continue;
						}
						break;
					}
					catch (UserCancelException)
					{
						// Cancel, timeout, local file errors and any other exception end the call
						// on the first attempt, each mapped to its own code without retry.
						return Result.ERR_CONVERT_CANRELED;
					}
					catch (TimeoutException e)
					{
						ErrorMessage = e.Message;
						return Result.ERR_TIMEOUT;
					}
					catch (IOException e)
					{
                        return ProcessException(e, null, false, Result.ERR_LOCALE_PROJECT_EXCEPTION);
					}
					catch (UnauthorizedAccessException e)
					{
                        return ProcessException(e, null, false, Result.ERR_LOCALE_PROJECT_EXCEPTION);
					}
					catch (Exception e)
					{
						return processUnknownException(e);
					}
					finally
					{
						// Runs after every attempt, including attempts that return from a catch
						// block, so funcResInfo is always cleared.
						if (stopwatch != null)
						{
							stopwatch.ExtInfo = string.Format("  res={0}, {1}", res, string.IsNullOrEmpty(funcResInfo) ? string.Empty : funcResInfo);
						}
						funcResInfo = null;
					}
				}
			}
			return res;
		}
		public static ResultInfo Try(Func<ResultInfo> func, string methodId=null, int numAttemps = -1)
		{
			if (string.IsNullOrEmpty(methodId))
			{
				methodId = func.Method.Name;
			}
			ResultInfo resi = new ResultInfo(Result.ERR_UNKNOWN_ERROR, null, null);

			// Errors logged before the call are cleared, so only errors raised while func runs are
			// reported afterwards.
			Log.ClearErrors();
			using (var stopwatch = UnityHelper.UnityRuntime ? null : new ralveto.Utils.LogStopwatch(methodId))
			{
				if (numAttemps < 0)
				{
					numAttemps = S3Sample.settings.numAttemps;
				}
				for (int count = 0; count < numAttemps; count++)
				{
					try
					{
						ErrorMessage = string.Empty;

						String userName = S3Sample.AccountDB.GetUserName(vim.UserInfo.CurrentTicket);
						Start(userName == null ? "unknown" : userName, methodId);
						resi = func();
						// Errors logged during a successful func are sent as one report and then
						// cleared, so they are not sent again.
						if (Log.HasErrors)
						{
							var sb = new StringBuilder();
							Log.GetErrorsString(sb);
							Log.ClearErrors();
							ExceptionSubmit.doSendReport("Belbevik", sb, true);
						}
						break;
					}
					catch (WebException e)
					{
						resi = processWebExceptionInfo(e);
						// Same retry rule and doubling wait as the Result overload.
						if (resi.res == Result.ERR_NET_NOCONNECTION)
						{
							if (count + 1 < numAttemps)
							{
								int millisecondsToWait = ((1 << (count))) * 1000;
								Thread.Sleep(millisecondsToWait);
								Log.Write("NoConnections : attempt {0}", count + 1);
							}
							continue;
						}
						break;
					}
					catch (UserCancelException e)
					{
						return new ResultInfo(Result.ERR_CONVERT_CANRELED, null, e);
					}
					catch (TimeoutException e)
					{
						ErrorMessage = e.Message;
						return new ResultInfo(Result.ERR_TIMEOUT, e.Message, e);
					}
					catch (IOException e)
					{
                        return ProcessExceptionInfo(e, null, false, Result.ERR_LOCALE_PROJECT_EXCEPTION);
					}
					catch (UnauthorizedAccessException e)
					{
                        return ProcessExceptionInfo(e, null, false, Result.ERR_LOCALE_PROJECT_EXCEPTION);
					}
					catch (Exception e)
					{
						return processUnknownExceptionInfo(e);
					}
					finally
					{
						if (stopwatch != null)
						{
							stopwatch.ExtInfo = string.Format("  res={0}, {1}", resi.res, string.IsNullOrEmpty(funcResInfo) ? string.Empty : funcResInfo);
						}
						funcResInfo = null;
					}
				}
			}
			return resi;
		}

		internal static ResultInfo ProcessAsyncExceptonInfo(Exception exception)
		{
			// Maps an exception caught outside Try using the same type order as Try's catch
			// blocks, without any retry.
			if (exception is WebException)
				return processWebExceptionInfo(exception as WebException);
			if (exception is UserCancelException)
				return new ResultInfo(Result.ERR_CONVERT_CANRELED, null, exception);
			if (exception is TimeoutException)
				return new ResultInfo(Result.ERR_TIMEOUT, exception.Message, exception);
			if (exception is IOException)
				return ProcessExceptionInfo(exception, null, false, Result.ERR_LOCALE_PROJECT_EXCEPTION);
			if (exception is UnauthorizedAccessException)
				return ProcessExceptionInfo(exception, null, false, Result.ERR_LOCALE_PROJECT_EXCEPTION);
			
			return processUnknownExceptionInfo(exception);
		}

		static User CurrentUser { get; set; }

		internal static void RaiseProgress(BelbevikProgressArgs args, string message = null)
		{
			// The delegate is copied first, so a handler removed between the null check and the
			// call cannot lead to calling null.
			var copy = progressCallback;
			if (copy != null)
				copy(null, args);

			// With the ScoreCounter log flag set, each progress step is also logged with
			// transferred and total bytes. The value is formatted with "g2", so 0.4567 is written
			// as 0.46.
			if (ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.ScoreCounter))
			{
				ScoreCounter.ScoreInfo scoreInfo = ScoreCounter.GetScoreInfo();
				var sb = new StringBuilder();
				if (scoreInfo != null)
				{
					Log.appendSizeString(sb, scoreInfo.transferredBytes);
					sb.Append("/");
					Log.appendSizeString(sb, scoreInfo.totalBytes);
				}
				Log.Write("{0}:{1} '{2}' {3}", args.Message, args.Value.ToString("g2", CultureInfo.InvariantCulture.NumberFormat), message, sb.ToString());
			}
		}

		private static string GetRuntimeString()
		{
			// Returns the runtime name, with "Viewer" appended in the Unity runtime; it is used in
			// the crash-report subject.
			return UnityHelper.Runtime.ToString() + (UnityHelper.UnityRuntime ? "Viewer" : string.Empty);
		}

		// commit info to project is success, and nesessary saves the active session and so on.
		internal static ResultInfo Commit(
			string projectPath, bool bNew, string /*null if no user comments */userComments, ITicket ticket,
			BelbevikProject project, string licenseIdForNewProject,
			BelbevikProgressArgs progress = null,
			bool checkPermissions = true)
		{
			ResultInfo res = new ResultInfo(Result.ERR_UNKNOWN_ERROR, null, null);

			ErrorMessage = string.Empty;

			// Set when the project is opened here from projectPath. Only a project opened this way
			// is disposed in the finally block; a passed-in project is left to the caller.
			bool bOwnProject = false;
			User user = null;
			try
			{
				using (new ResetScoreCounter())
				using (var sw = new ralveto.Utils.LogStopwatch(string.Format("Commit : path [{0}] comments [{1}]", projectPath, userComments)))
				{
					ScoreCounter.Init(0, SyncOperation.PrepareCommit);
					Log.StartCounting();
					if (project == null)
					{
						project = BelbevikProject.Create(projectPath, null, FileAccess.ReadWrite);
						bOwnProject = true;
					}
					Belbevik.SetWriteChunksAsId(false);
					var dt = DateTime.Now;
					// The UTC Unix time is used only as the statistics timestamp. The local time
					// dt is what gets written into the project.
					double cloudTimestamp = ConvertToUnixTimestamp(DateTime.UtcNow);
					var timestamp = cloudTimestamp.ToString();
					try
					{
						bool project_params_changed = false;

						// First upload: a user is created for the project and license, limits are
						// checked, and the configured local storage folder is created. The upload
						// then runs through S3Sample.Process and the params are marked as changed.
						if (bNew)
						{
							res = Web.CreateUserForNewProject(out user, project, licenseIdForNewProject);
							Start(user, "checkin", project.Name);
							if (!res.IsOk)
							{
								return res;
							}

							res = project.GetCheckLimits(user);
							if (!res.IsOk)
							{
								return res;
							}

							string localStoragePath = project.Params.GetLocalStoragePath();
							if (!string.IsNullOrEmpty(localStoragePath))
							{
								try
								{
									// The folder is the local storage path combined with the
									// bucket name. A creation failure returns
									// ERR_LOCALE_STORAGE_DIR_CREATION.
									string projectLocalStoragePath = Path.Combine(project.Params.GetLocalStoragePath(), project.Params.bucketName);
									Directory.CreateDirectory(projectLocalStoragePath);
								}
								catch (Exception exception)
								{
									Log.Write(exception.ToString());
									return new ResultInfo(Result.ERR_LOCALE_STORAGE_DIR_CREATION, null, exception);
								}
							}
							res = S3Sample.Process(user,
								() => PutNewProject4(project, userComments, progress),
								localStoragePath, S3Sample.ProcessFlags.ConnectS3, "PutNewProject4");
							project_params_changed = true;
						}
						else
						{
							// Later upload: the commit is refused if the project belongs to a
							// different cloud storage.
							if (!Web.CheckSameCloudStorage(project.Params.cloudStorage))
							{
								return new ResultInfo(Result.ERR_COMMIT_ANOTHER_CLOUD_STORAGE, null, null);
							}
							BelbevikProjectInfo info;
							res = BelbevikProject.GetHeader(project.GetProjectReference(), out info);
							// A missing remote project (ERR_PROJECT_DONT_EXIST) is let through.
							// When no header info is returned, the upload below runs through
							// S3Sample.Process as for a new project.
							if (!res.IsOk && res.res != Result.ERR_PROJECT_DONT_EXIST /*no any data is found*/)
							{
								return res;
							}
							
							// The access level is checked only when a header was read; anything
							// below Write stops the commit.
							if (res.IsOk && info.accessLevel < S3Sample.RightLevel.Write)
							{
								Log.Write("Commit : You have no rigth to commit changes");
								return new ResultInfo(Result.ERR_NO_RIGHT_TO_COMMIT_CHANGES, "You have no rigth to commit changes", null);
							}

							res = User.GetUser(out user, false, project.Params.bucketName);
							if (!res.IsSucceeded)
							{
								Log.Write("IdentificationFailed failed");
								return res;
							}
							Start(user, "commit", project.Name);

							res = project.GetCheckLimits(user);
							if (!res.IsOk)
							{
								return res;
							}

							string localStoragePath = project.Params.GetLocalStoragePath();
							// Unlike the first-upload path, the storage folder is not created
							// here. A missing folder stops the commit with
							// ERR_COMMIT_TO_EMPTY_LOCAL_STORAGE.
							if (!string.IsNullOrEmpty(localStoragePath))
							{
								try
								{
									string projectLocalStoragePath = Path.Combine(project.Params.GetLocalStoragePath(), project.Params.bucketName);
									if (!Directory.Exists(projectLocalStoragePath))
									{
										return new ResultInfo(Result.ERR_COMMIT_TO_EMPTY_LOCAL_STORAGE, "Local storage folder not exist", null);
									}
								}
								catch (Exception exception)
								{
									Log.Write(exception.ToString());
									return new ResultInfo(Result.ERR_LOCALE_STORAGE_NOT_EXIST, null, exception);
								}
							}

							if (info != null)
							{
								res = S3Sample.ProcessExisting(user, project,
									() => PutProject4(project, userComments, progress, checkPermissions),
									S3Sample.ProcessFlags.ConnectS3, false, null, "PutProject");
							}
							else
							{
								res = S3Sample.Process(user,
									() => PutProject4(project, userComments, progress, checkPermissions), localStoragePath, S3Sample.ProcessFlags.ConnectS3, "PutNewProject");
								project_params_changed = true;
							}

							// A failed upload that carries an exception is rethrown, so the catch
							// blocks below map it by type.
							if (!res.IsOk && res.ex != null)
							{
								throw res.ex;
							}
						}

						// After an upload that created the remote project, the header is read
						// again to copy permissions and license fields into the local params. This
						// replaces res with the header result.
						if (project_params_changed && res.IsOk)
						{
							BelbevikProjectInfo info;
							res = BelbevikProject.GetHeader(project.GetProjectReference(), out info);
							if (res.IsOk)
							{
								project.Params.Permissions = info.Permisions;
								project.Params.license_id = info.license_id;
								project.Params.license_role = info.license_role;
								project.updateProjectPropPermisions();
							}
						}
					}
					catch (S3Sample.GetObjectException getE)
					{
						// The exception message is the missing key. The result code comes from
						// ProcessException with the bOwnProject flag.
						ErrorMessage = string.Format("Error : key '{0}' not found", getE.Message);
						res = new ResultInfo(ProcessException(getE, project, bOwnProject, Result.ERR_AWS_OBJECT_NOT_FOUND, "Failed to read : {0}", getE.Message), null, null);
						return res;
					}
					catch (WebException e)
					{
						Log.Write("Error : [{0}]", e.Message);
						if (e.Status == WebExceptionStatus.ProtocolError)
						{
							ResultInfo res1;
							// A protocol error the helper recognises returns its result. Otherwise
							// the exception is rethrown to the outer catch, which treats it as
							// unexpected.
							if (processWebExceptionProtocolError(e, out res1))
							{
								return res1;
							}
							throw;
						}
						// If the network is lost during a first upload with non-empty params, the
						// project is marked incompleted and its params are written with the commit
						// time.
						if (bNew && !project.Params.Empty)
						{
							project.Params.incompleted = true;
							project.WriteProjectParams(user.Name, dt, false);
						}
						ErrorMessage = e.Message;
						Web.CheckConnectForceUpdate();
						res = new ResultInfo(Result.ERR_NET_NOCONNECTION, e.Message, e);
						return res;
					}
					catch (AmazonDBException e)
					{
						Log.Write("Error : [{0}]", e.Message);
						res = new ResultInfo(ProcessException(e, project, bOwnProject, Result.ERR_AWS_EXCEPTION), null, e);
						return res;
					}
					catch (Amazon.S3.AmazonS3Exception e)
					{
						Log.Write("Error : [{0}], code: {1}", e.Message, e.StatusCode);
						res = new ResultInfo(ProcessException(e, project, bOwnProject, Result.ERR_AWS_EXCEPTION), e.Message, null);
						return res;
					}
					// Only a successful commit sends statistics, when enabled, and stamps the
					// project with dt.
					if (res.IsOk)
					{
						if (SendStatistics)
							v2.RevisionControl.StatsSyncProject(SyncOperation.Commit, project.Params.bucketName, timestamp);
						project.SetDate(dt);
					}
					// If the remote project does not exist, the local project drops its bucket
					// name and is saved.
					if (res.res == Result.ERR_PROJECT_DONT_EXIST)
					{
						project.Params.bucketName = null;
						project.FlushAndSave();
					}
				}
			}
			catch (UserCancelException e)
			{
				Log.Write("Commit : User cancel");
				// Cancelling a first upload removes the remote project created for it through Try.
				// The result of that removal is ignored, and the commit result becomes
				// ERR_CONVERT_CANRELED.
				if (bNew)
				{
					Try(() => Web.TryWithHandle500(() =>
					{
						ResultInfo resInfo;
						Web.Request(Web.Methods.projectRemove, out resInfo, Web.PROJECT_ID_TAG, project.Params.bucketName);
						return resInfo;
					}, "projectRemoveOnCancelCheckin"));
				}
				res.res = Result.ERR_CONVERT_CANRELED;
			}
			catch (IOException e)
			{
                return new ResultInfo(ProcessException(e, project, bOwnProject, Result.ERR_LOCALE_PROJECT_EXCEPTION), null, null);
			}
			catch (Exception e)
			{
				// A failure before a user was found is recorded under "Not logged in", with the
				// project name when there is a project.
				if (user == null)
				{
					Start("Not logged in", "preCommit", project != null ? project.Name : null);
				}
				return processUnknownExceptionInfo(e);
			}
			finally 
			{
				// Runs on every exit, including early returns, so a project opened here is always
				// disposed.
				if (bOwnProject)
				{
					project.Dispose();
				}
			}
			// A commit with nothing to upload counts as success for callers.
			if (res.res == Result.ERR_PROJECT_NOT_CHANGED)
				res.res = Result.ERR_OK;
			return res;
		}

		static bool isEditorAvalable, isEditorAvalableChecked;

		static string getProjectVersionForSave(BelbevikProject project)
		{
			// In the viewer runtime, a project with an older version keeps that version when
			// saved, so it is not raised to the class version.
			if (UnityHelper.UnityRuntime && ralveto.ProjectParams.CompareVersions(ralveto.ProjectParams.ClassVersion, project.Params.version) > 0)
				return project.Params.version;
			// Otherwise, and always outside the Unity runtime, the current class version is used.
			return ralveto.ProjectParams.ClassVersion;
		}
	}
}
