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
			var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", settings);
			ralveto.Utils.SetServerConfigData("localhost:" + port, null);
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
			if (Directory.Exists(settings))
				Directory.Delete(settings, true);
		}

		// answers the next request with reply and gives the url it was asked for
		Func<string> serveOnce(string reply)
		{
			string url = null;
			var thread = new Thread(() =>
			{
				try
				{
					var context = listener.GetContext();
					url = context.Request.RawUrl;
					var bytes = Encoding.UTF8.GetBytes(reply);
					context.Response.ContentType = "application/json";
					context.Response.OutputStream.Write(bytes, 0, bytes.Length);
					context.Response.Close();
				}
				catch (Exception) // the listener closed before a request came
				{
				}
			});
			thread.Start();
			return () => { thread.Join(10000); return url; };
		}

		static string param(string url, string name)
		{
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
			var url = asked();
			Assert.Equal(Result.Ok, res.res);
			Assert.Equal("me.png", avatar);

			// the path is signed with a fresh nonce and the device id: sha1(sha1(nonce+token+path+device)+nonce)
			var path = url.Substring(0, url.IndexOf('?'));
			Assert.Equal("device7", param(url, "device_id"));
			var nonce = param(url, "nonce");
			Assert.Equal(16, nonce.Length);
			Assert.Equal(sha1(sha1(nonce + path + "device7") + nonce).Substring(0, 32), param(url, "signature"));

			// an error result of the server is the answer's result; the licence check stays the server's
			asked = serveOnce("{\"result\":-50,\"message\":\"no free licence\"}");
			res = Web.GetAvatar(out avatar);
			Assert.NotEqual(nonce, param(asked(), "nonce"));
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
			for (int i = 0; i < 100 && team == null; i++)
			{
				Thread.Sleep(50);
				((RevisionControl.WorkersQueue)RevisionControl.workersQueue).update();
			}
			Assert.StartsWith("/", url);
			Assert.Contains("license/7/team", url.Substring(0, url.IndexOf('?')));
			Assert.Equal(Result.Ok, res);
			// the invited member stays in the list; the owner is found by its access level
			Assert.Equal(new[] { "ann@x.org", "bob@x.org" }, team.Select(u => u.EMail));
			Assert.Equal(11, team.Find(u => u.AccessLevel == (int)ralveto.Project.TeamUser.AccessLevelEnum.Owner).MemberId);
		}
	}
}
