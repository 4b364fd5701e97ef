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
	public class WebTests : IDisposable
	{
		readonly string settings = Path.Combine(Path.GetTempPath(), "amazon_web_" + Guid.NewGuid().ToString("N"));
		readonly HttpListener listener = new HttpListener();
		readonly int port;

		public WebTests()
		{
			var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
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
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", settings);
			ralveto.Utils.SetServerConfigData("localhost:" + port, null);
			amazon.lib.v2.RevisionControl.ReadDeviceIdFunc += () => "device7";
			HostApp.set(HostApp.Runtime.Linux, HostApp.Id.Viewer, true);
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
	}
}
