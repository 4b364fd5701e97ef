/*
 * Runs Web, RevisionControl, User and MarkerWebAPI calls against an HttpListener on a free
 * loopback port that the server setting points at. The tests check both the requests these calls
 * send and how the calls read the JSON replies. A background thread answers requests, either once
 * (serveOnce) or until the listener closes (serve). Calls whose answers come through
 * RevisionControl's workers queue need turnWorkersQueue to pump it. Each instance opens the
 * listener; Dispose closes it and resets the user and the clock offset.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using amazon.lib;
using vim;
using Xunit;

namespace amazon.Tests
{
	// The API server is this machine: the enterprise server setting (server.config) names it.
	// The answers queue of RevisionControl is shared with ProjectsListTests, so they do not run at once.
	[Collection("workers queue")]
	public class WebTests : IDisposable
	{
		static readonly string settings = Path.Combine(Path.GetTempPath(), "amazon_web_" + Guid.NewGuid().ToString("N"));
		readonly HttpListener listener = new HttpListener();
		static readonly int port;

		// the program reads its server once, when it sets its identity
		static WebTests()
		{
			// Binding a TcpListener to port 0 lets the OS pick a free port, which is read back and
			// then released for the HttpListener to take.
			var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			// XDG_CONFIG_HOME is pointed at the temporary settings folder, which Dispose deletes.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", settings);
			ralveto.Utils.SetServerConfigData("localhost:" + port, null);
			// The device_id of each signed request comes from this function, as the first test
			// checks.
			amazon.lib.v2.RevisionControl.ReadDeviceIdFunc += () => "device7";
			HostApp.set(HostApp.Runtime.Linux, HostApp.Id.Viewer, true);
		}

		public WebTests()
		{
			listener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
			listener.Start();
		}

		public void Dispose()
		{
			listener.Close();
			// Static state a test may have set is reset here, so the next test starts with no user
			// and no clock offset.
			UserInfo.CurrentUser = null;
			ralveto.Utils.LocalClockOffset = 0;
			if (Directory.Exists(settings))
				Directory.Delete(settings, true);
		}

		// answers the next request with reply and gives the url it was asked for
		Func<string> serveOnce(string reply)
		{
			string url = null;
			// The thread handles a single request and records its raw URL; the returned function
			// waits up to 10 seconds for it and gives that URL, or null if no request came.
			var thread = new Thread(() => answer((u, body) => { url = u; return reply; }));
			thread.Start();
			return () => { thread.Join(10000); return url; };
		}

		// answers every request, until the listener closes, with what reply gives for its url and body
		void serve(Func<string, string, string> reply)
		{
			// Background threads do not keep the process alive; the loop ends when answer returns
			// false after Dispose closes the listener.
			new Thread(() => { while (answer(reply)) { } }) { IsBackground = true }.Start();
		}

		bool answer(Func<string, string, string> reply)
		{
			try
			{
				var context = listener.GetContext();
				string body;
				using (var reader = new StreamReader(context.Request.InputStream))
					body = reader.ReadToEnd();
				// The body is URL-unescaped before reply sees it, so form fields such as
				// project_id=p9 can be matched as plain text.
				var bytes = Encoding.UTF8.GetBytes(reply(context.Request.RawUrl, Uri.UnescapeDataString(body)));
				context.Response.ContentType = "application/json";
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
				return true;
			}
			catch (Exception) // the listener closed before a request came
			{
				return false;
			}
		}

		static void turnWorkersQueue(Func<bool> until)
		{
			// Makes up to 200 turns 50 ms apart, about 10 seconds in all, and stops as soon as
			// until is true, checking it before each turn.
			for (int i = 0; i < 200 && !until(); i++)
			{
				Thread.Sleep(50);
				((RevisionControl.WorkersQueue)RevisionControl.workersQueue).update();
			}
		}

		static string param(string url, string name)
		{
			// Takes the first query pair whose name matches and unescapes its value; First throws
			// if the name is missing. For "/a?x=1&y=%2F", param(url, "y") gives "/".
			var pair = url.Substring(url.IndexOf('?') + 1).Split('&').First(p => p.StartsWith(name + "="));
			return Uri.UnescapeDataString(pair.Substring(name.Length + 1));
		}

		static string sha1(string s)
		{
			using (var sha = SHA1.Create())
				return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
		}

		[Fact]
		public void SignedRequestGoesToTheSetServerAndItsReplyIsRead()
		{
			Web.ProxySettings = Web.ReadProxySettingFunc(); // no proxy

			var asked = serveOnce("{\"result\":0,\"avatar\":\"me.png\"}");
			string avatar;
			var res = Web.GetAvatar(out avatar);
			// Waits for the server thread, so url holds the path and query of the request that was
			// sent.
			var url = asked();
			Assert.Equal(Result.Ok, res.res);
			Assert.Equal("me.png", avatar);

			// the path is signed with a fresh nonce and the device id: sha1(sha1(nonce+token+path+device)+nonce)
			var path = url.Substring(0, url.IndexOf('?'));
			Assert.Equal("device7", param(url, "device_id"));
			var nonce = param(url, "nonce");
			Assert.Equal(16, nonce.Length);
			// The expected value leaves the token out and keeps only the first 32 of the 40 hex
			// characters.
			Assert.Equal(sha1(sha1(nonce + path + "device7") + nonce).Substring(0, 32), param(url, "signature"));

			// an error result of the server is the answer's result; the licence check stays the server's
			asked = serveOnce("{\"result\":-50,\"message\":\"no free licence\"}");
			res = Web.GetAvatar(out avatar);
			// The second request carries a different nonce from the first.
			Assert.NotEqual(nonce, param(asked(), "nonce"));
			// The server's result -50 is read back as Result.LicenseOverflow, and no avatar is
			// set.
			Assert.Equal(Result.LicenseOverflow, res.res);
			Assert.Null(avatar);
		}

		[Fact]
		public void LicenseTeamIsAskedByTheLicenceIdAndEveryMemberIsRead()
		{
			Web.ProxySettings = Web.ReadProxySettingFunc();

			var asked = serveOnce("{\"result\":0,\"entities\":[{\"id\":11,\"role\":2,\"access\":4,\"user\":{\"id\":5,\"email\":\"Ann@x.org\",\"activated\":true}},"
				+ "{\"id\":12,\"role\":1,\"user\":{\"id\":6,\"email\":\"bob@x.org\",\"activated\":false}}]}");
			Result res = Result.ERROR_ABORT;
			System.Collections.Generic.List<ralveto.Project.TeamUser> team = null;
			RevisionControl.GetLicenseTeam(7, (r, t) => { res = r; team = t; });
			var url = asked();
			// The team callback is delivered from the workers queue, so the queue is pumped until
			// team is set.
			turnWorkersQueue(() => team != null);
			Assert.StartsWith("/", url);
			Assert.Contains("license/7/team", url.Substring(0, url.IndexOf('?')));
			Assert.Equal(Result.Ok, res);
			// the invited member stays in the list; the owner is found by its access level
			Assert.Equal(new[] { "ann@x.org", "bob@x.org" }, team.Select(u => u.EMail));
			Assert.Equal(11, team.Find(u => u.AccessLevel == (int)ralveto.Project.TeamUser.AccessLevelEnum.Owner).MemberId);
		}

		static void logIn()
		{
			UserInfo.CurrentUser = new UserInfo(new Ticket("Ann Lee&token5&&5"), "ann@x.org", null);
		}

		[Fact]
		public void ListRepliesComeAsBareArrays()
		{
			Web.ProxySettings = Web.ReadProxySettingFunc();
			logIn();
			// The reply is a JSON array at the top level, with no result field around it.
			var asked = serveOnce("[{\"email\":\"ann@x.org\",\"period\":7,\"active\":true},{\"email\":\"bob@x.org\",\"period\":1}]");
			Result res = Result.ERROR_ABORT;
			System.Collections.Generic.List<RevisionControl.ProjectReportMember> members = null;
			RevisionControl.Request_ProjectReportMembersGet(new ralveto.ProjectReference("p9", null), (r, list) => { res = r; members = list; });
			turnWorkersQueue(() => members != null);
			Assert.Contains("project/p9/report/members", asked());
			Assert.Equal(Result.Ok, res);
			Assert.Equal(new[] { "ann@x.org", "bob@x.org" }, members.Select(m => m.email));
			Assert.Equal(7, members[0].period);
		}

		[Fact]
		public void NewIssueAndCommentNameTheirProjectAndIssue()
		{
			Web.ProxySettings = Web.ReadProxySettingFunc();
			logIn();
			var bodies = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
			// Bodies are stored by path without the query, so the two requests are told apart by
			// their endpoint; a concurrent dictionary is used because answers are written on the
			// server thread.
			serve((url, body) => { bodies[url.Substring(0, url.IndexOf('?'))] = body; return "{\"result\":0}"; });
			var api = new MarkerWebAPI();
			var marker = new SMarker { guid = Guid.NewGuid().ToString() };
			var project = new ralveto.ProjectReference("p9", null);
			int answered = 0;
			// Add posts a new issue and AddComments posts a comment on it, and each callback
			// counts one answer.
			api.MarkerOperationExec(new SMarkerOperation { code = SMarkerOperation.Code.Add, projectReference = project, in_marker = marker }, (r, op) => { Assert.True(r.IsOk); answered++; });
			api.MarkerOperationExec(new SMarkerOperation { code = SMarkerOperation.Code.AddComments, projectReference = project, in_marker = marker,
				in_comments = new System.Collections.Generic.List<SMarker.Comment>() }, (r, op) => { Assert.True(r.IsOk); answered++; });
			turnWorkersQueue(() => answered == 2);
			Assert.Equal(2, answered);
			Assert.Contains("project_id=p9", bodies.First(kv => kv.Key.EndsWith("issue/add")).Value);
			Assert.Contains("issue_id=" + marker.guid, bodies.First(kv => kv.Key.EndsWith("comment/add")).Value);
		}

		// NTP time: seconds since 1900 and a binary fraction, big-endian
		static void ntpTime(byte[] packet, int offset, DateTime time)
		{
			// Takes the time since the start of 1900 UTC in 100 ns ticks and splits it into whole
			// seconds and a remainder scaled to a 32-bit fraction. For example, a remainder of
			// 5,000,000 ticks (half a second) becomes 2^31.
			long ticks = (time - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks;
			ulong seconds = (ulong)(ticks / TimeSpan.TicksPerSecond), fraction = ((ulong)(ticks % TimeSpan.TicksPerSecond) << 32) / TimeSpan.TicksPerSecond;
			// Byte i takes the lowest 8 bits as i counts down from 3 to 0, so the most significant
			// byte lands first. The seconds go at offset and the fraction four bytes after it.
			for (int i = 3; i >= 0; i--, seconds >>= 8, fraction >>= 8)
			{
				packet[offset + i] = (byte)seconds;
				packet[offset + 4 + i] = (byte)fraction;
			}
		}

		[Fact]
		public void FreshLoginBringsTheUsersServersAndTheirClockDatesNewIssues()
		{
			Web.ProxySettings = Web.ReadProxySettingFunc();
			Web.IsConnected = true;
			// the time server of the user's region: an hour ahead of this machine
			using (var ntp = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			{
				new Thread(() =>
				{
					try
					{
						IPEndPoint from = null;
						ntp.Receive(ref from);
						var reply = new byte[48];
						// The first byte holds leap indicator 0, version 4 in bits 3 to 5 and mode
						// 4, which is a server reply; the second byte sets stratum 1.
						reply[0] = (4 << 3) | 4;
						reply[1] = 1;
						// Offsets 32 and 40 are the receive and transmit timestamps of the 48-byte
						// NTP packet, and both are set an hour past now.
						ntpTime(reply, 32, DateTime.UtcNow.AddHours(1));
						ntpTime(reply, 40, DateTime.UtcNow.AddHours(1));
						ntp.Send(reply, reply.Length, from);
					}
					catch (Exception) // closed before a query came
					{
					}
				}) { IsBackground = true }.Start();
				var ntpPort = ((IPEndPoint)ntp.Client.LocalEndPoint).Port;
				// Requests to the user endpoint get the user id and the user's NTP and storage
				// servers; every other request gets the login ticket and the name.
				serve((url, body) => url.Contains("/user/?") || url.Contains("/user?")
					? "{\"result\":0,\"id\":\"5\",\"ntp\":{\"host\":\"127.0.0.1\",\"port\":" + ntpPort + "},\"storage\":{\"host\":\"storage.local\"}}"
					: "{\"result\":0,\"ticket\":\"token5\",\"user\":{\"id\":\"5\",\"firstname\":\"Ann\",\"lastname\":\"Lee\"}}");

				ServerNode region = null;
				ResultInfo res;
				string userName;
				RevisionControl.Login("ann@x.org", "secret".ToCharArray(), ref region, out res, out userName);
				Assert.True(res.IsOk, res.ToString());
				Assert.Equal("Ann", userName);

				// the user's servers come after the log-in, as they do for a kept ticket
				turnWorkersQueue(() => UserInfo.CurrentUser.State == UserInfo.UserState.Ready);
				// The servers arrive through the workers queue after Login has returned, which is
				// why the queue is pumped above before State is checked.
				Assert.Equal(UserInfo.UserState.Ready, UserInfo.CurrentUser.State);
				Assert.Equal("storage.local", UserInfo.CurrentUser.ServerStorage.host);
				Assert.Equal(RevisionControl.WaitUpdateUserCapsInfo(null).res, Result.Ok);

				// Polls every 50 ms, for up to about 10 seconds, until the offset becomes nonzero.
				for (int i = 0; i < 200 && ralveto.Utils.LocalClockOffset == 0; i++)
					Thread.Sleep(50);
				var created = new Marker(Guid.NewGuid(), "ann@x.org", null, null).Created;
				// A new Marker's creation time includes the offset, so it lands about an hour
				// ahead of this machine's clock.
				Assert.InRange((created - DateTime.UtcNow).TotalMinutes, 59, 61);
			}
		}

		[Fact]
		public void RefusedStorageAccessEndsTheRequestWithTheServersReason()
		{
			Web.ProxySettings = Web.ReadProxySettingFunc();
			logIn();
			var lifeTime = S3Sample.settings.TokenLifeTimeMinutes;
			S3Sample.settings.TokenLifeTimeMinutes = 0; // the keys expire at once
			try
			{
				int asked = 0;
				// Only the first request is handed keys; every later one is answered with result
				// -20 and a reason.
				serve((url, body) => Interlocked.Increment(ref asked) == 1
					? "{\"result\":0,\"AccessKeyId\":\"key\",\"SecretAccessKey\":\"secret\",\"SessionToken\":\"session\"}"
					: "{\"result\":-20,\"message\":\"project closed\"}");
				amazon.lib.User user;
				Assert.True(amazon.lib.User.GetUser(out user, false, "p9").IsOk);
				// With a zero lifetime the keys are stale on first use, so GetCredentials asks
				// again, and the refusal is thrown as a ResultException carrying the server's
				// message.
				var refused = Assert.Throws<ResultException>(() => { user.Credentials.GetCredentials(); });
				Assert.Contains("project closed", refused.Message);
				// Exactly two requests reach the server: the one that gave keys and the one that
				// was refused.
				Assert.Equal(2, asked);
			}
			finally
			{
				S3Sample.settings.TokenLifeTimeMinutes = lifeTime;
			}
		}

		[Fact]
		public void UpdateBringsTheLocalCopyToTheAskedRevision()
		{
			Web.ProxySettings = Web.ReadProxySettingFunc();
			Web.IsConnected = true;
			logIn();
			var asked = new System.Collections.Concurrent.ConcurrentQueue<string>();
			serve((url, body) =>
			{
				var path = url.Substring(0, url.IndexOf('?'));
				asked.Enqueue(url);
				if (path.EndsWith("project/p9")) // the cloud's head is revision 3
					return "{\"result\":0,\"id\":\"p9\",\"title\":\"House\",\"preview\":null,\"smallPreview\":null,"
						+ "\"revision\":{\"number\":3,\"size\":1,\"author\":{\"id\":5,\"fullname\":\"Ann Lee\"},\"description\":\"\",\"created\":\"2024-05-01 10:00:00\"}}";
				if (path.EndsWith("/revisions"))
				{
					// Answers the requested from..to range, numbering each revision n as n;
					// Math.Max yields an empty list when to is below from.
					int from = int.Parse(param(url, "from")), to = int.Parse(param(url, "to"));
					var revisions = Enumerable.Range(from, Math.Max(0, to - from + 1)).Select(n =>
						"{\"uuid\":\"r" + n + "\",\"number\":" + n + ",\"author\":{\"id\":5,\"email\":\"ann@x.org\"},\"created\":\"2024-05-0" + n + " 10:00:00\",\"project_version\":\"v4.00\"}");
					return "{\"result\":0,\"pages\":1,\"data\":[" + string.Join(",", revisions) + "]}";
				}
				return "{\"result\":0,\"pages\":1,\"data\":[]}";
			});

			Directory.CreateDirectory(settings);
			var reference = new ralveto.ProjectReference("p9", Path.Combine(settings, "house.vimproj"));
			ResultInfo res;
			bool updated;
			// The last argument asks for revision 2, although the cloud's head is 3.
			using (var project = RevisionControl.Update(reference, out res, out updated, false, 2))
			{
				Assert.True(updated, res.ToString());
				Assert.Equal(2, project.Prj4_QueryLastRevisionNumber(ralveto.db.ProjectBranchType.main));
			}
			// Exactly one revisions query is sent, and it stops at revision 2.
			Assert.Equal(new[] { "2" }, asked.Where(a => a.Contains("/revisions?")).Select(a => param(a, "to")));
		}

		[Fact]
		public void CommitUploadsThePanoramaOfTheScene()
		{
			Web.ProxySettings = Web.ReadProxySettingFunc();
			Web.IsConnected = true;
			logIn();
			serve((url, body) => url.Contains("/commit")
				? "{\"result\":0,\"number\":1,\"author\":{\"email\":\"ann@x.org\"},\"created\":\"2024-05-01 10:00:00\"}"
				: "{\"result\":0}");
			Directory.CreateDirectory(settings);
			var storage = Path.Combine(settings, "storage");
			var sky = Path.Combine(settings, "sky.jpg");
			File.WriteAllText(sky, "panorama");
			using (var project = BelbevikProject.OpenOrCreateFolderStorage(Path.Combine(settings, "house.vimproj"), "p9"))
			{
				Assert.NotNull(project.initProjectV4("House", true, storage));
				// Stores the panorama file as the project's skybox content before the commit.
				Assert.True(project.Prj4_UpdateContent(null, sky, ralveto.db.ContentType.viewer_skybox_panorama));
				// the commit runs on the storage client of the project, as RevisionControl.Commit runs it
				var res = S3Sample.Process(null, () => project.commitV4(project.currentProjectRev, new BelbevikProgressArgs("Commit"), false),
					storage, S3Sample.ProcessFlags.ConnectS3, "PutProject");
				Assert.True(res.IsOk, res.ToString());
			}
			Assert.True(Directory.Exists(storage));
			// The panorama counts as uploaded when some file under the storage folder holds its
			// exact text.
			Assert.Contains(Directory.GetFiles(storage, "*", SearchOption.AllDirectories), f => File.ReadAllText(f) == "panorama");
		}
	}
}
