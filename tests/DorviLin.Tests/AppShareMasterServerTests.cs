/*
 * Calls the service's handlers directly, with no pipes or other programs, and checks what each
 * caller is told. Each test gets a fresh server on a router peer and installs it in the shared
 * ServiceServer singleton, so the class is kept in the "service" collection. Callers are AppServer
 * peers whose byte ids show up in the messages. Progress reports are collected into per-caller
 * string lists, so a test can assert the exact order of messages each caller saw.
 */
using System;
using System.Collections.Generic;
using DorviLin;
using Xunit;

namespace DorviLin.Tests
{
	/// <summary>
	/// The service's own handlers (AppShareMasterServer.cs): the per-folder lock queue, the online
	/// state and the launch of other programs.
	/// </summary>
	[Collection("service")]
	public class AppShareMasterServerTests
	{
		readonly RouterServer router = new RouterServer();
		readonly AppShareMasterServer server;

		public AppShareMasterServerTests()
		{
			server = new AppShareMasterServer(new RouterServer.Peer(router, -1, 0));
			// Handlers that reach the server through the singleton find this test's instance,
			// replacing the previous test's.
			ServiceServer.Singleton.appShare = server;
			// What the start's Web.CheckConnectStart reads, without its connection checks.
			amazon.lib.Web.ProxySettings = ralveto.Utils.GlobalConfig.GetProxySettings();
		}

		/// <summary>
		/// The id is both the peer slot and the caller number that appears in lock messages such as
		/// "busy 1".
		/// </summary>
		AppServer app(byte id)
		{
			return new AppServer(new RouterServer.Peer(router, id, id), new AppConfig { type = AppType.Viewer });
		}

		/// <summary>
		/// Each progress report is read as a string and logged; reports that carry no string are
		/// skipped.
		/// </summary>
		static RPC.ProgressAsync progress(List<string> log)
		{
			return new RPC.ProgressAsync((prs) =>
			{
				string info;
				prs.Get(out info);
				if (info != null) log.Add(info);
			}, false);
		}

		static byte[] folder(string path)
		{
			// The lock handlers take the folder serialized as a MsgArg, as it arrives over the
			// wire.
			return MsgArg.SerializeToBytes(new MsgArg { asString = path });
		}

		[Fact]
		public void ProjectLockIsGrantedInTurnPerFolderWhateverTheCase()
		{
			var logA = new List<string>();
			var logB = new List<string>();
			var prA = progress(logA);
			var prB = progress(logB);
			int endedA = 0, endedB = 0;

			// The first caller takes the lock at once. The second asks for the same folder in
			// different letter case, is told the holder is 1, and the holder is asked to let go
			// ("request_free 2").
			server.rpcLockHostProject(app(1), folder(@"C:\Projects\House"), _ => endedA++, prA);
			Assert.Equal(new[] { "lock" }, logA);

			server.rpcLockHostProject(app(2), folder(@"c:\projects\house"), _ => endedB++, prB);
			Assert.Equal(new[] { "busy 1" }, logB);
			Assert.Equal(new[] { "lock", "request_free 2" }, logA);

			// Releasing the first lock answers its task and hands the lock to the next caller.
			prA.CancelRequest();
			// Cancelling the holder's progress ends its task exactly once, and B, the next in
			// line, now gets "lock".
			Assert.Equal(1, endedA);
			Assert.Equal(new[] { "busy 1", "lock" }, logB);
			Assert.Equal(0, endedB);

			// A waiting caller that gives up leaves the queue without taking the lock.
			var logC = new List<string>();
			var prC = progress(logC);
			server.rpcLockHostProject(app(3), folder(@"C:\Projects\House"), _ => { }, prC);
			prC.CancelRequest();
			prB.CancelRequest();
			// C only ever logged "busy 2", so after cancelling it never received the lock when B
			// let go.
			Assert.Equal(new[] { "busy 2" }, logC);
		}

		[Fact]
		public void DatabaseLockIsSeparateFromProjectLock()
		{
			var logA = new List<string>();
			var logB = new List<string>();
			server.rpcLockHostProject(app(1), folder(@"C:\Projects\Bridge"), _ => { }, progress(logA));
			// The same folder under the database lock is a separate queue, so caller 2 is not held
			// behind caller 1.
			server.rpcLockHostDB(app(2), folder(@"C:\Projects\Bridge"), _ => { }, progress(logB));
			Assert.Equal(new[] { "lock" }, logA);
			Assert.Equal(new[] { "lock" }, logB);
		}

		[Fact]
		public void OnlineStateBeforeStartIsAnsweredFromTheMainThreadQueue()
		{
			var queue = (amazon.lib.RevisionControl.WorkersQueue)amazon.lib.RevisionControl.workersQueue;
			byte[] answered = null;
			// The answer is queued on the main-thread workers queue rather than given at once. It
			// arrives only when update() runs that queue.
			server.rpcRequestOnlineState(app(1), null, data => answered = data);
			Assert.Null(answered);
			queue.update();
			Assert.NotNull(answered);
			Assert.NotNull(MsgOnline.Deserialize(answered));
		}

		[Fact]
		public void LoginWithoutConnectionIsRefusedAtOnce()
		{
			byte[] answered = null;
			// The online start was never run in this test, so login is answered at once with
			// Forbidden.
			server.rpcRequestOnlineLogin(app(1), MsgOnline.SerializeToBytes(new MsgOnline()), data => answered = data);
			Assert.NotNull(answered);
			Assert.Equal((int)amazon.lib.Result.Forbidden, MsgOnline.Deserialize(answered).res);
		}

		[Fact]
		public void FailedLaunchAnswersOnceWithNull()
		{
			int answers = 0;
			AppServer launched = app(9);
			// The program path does not exist, so the launch fails. launched starts non-null, so
			// the null assert shows the callback ran and passed null.
			server.LaunchCad(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "no-such-program-" + Guid.NewGuid()), "file.rvt", null, true, (a) => { answers++; launched = a; });
			Assert.Equal(1, answers);
			Assert.Null(launched);

			// A connection that arrives later with another launch token finds no waiting handler.
			server.OnConnected(app(4), "-1");
			Assert.Equal(1, answers);
		}

		[Fact]
		public void LaunchViewerWithBadArgumentsAnswersMinusOne()
		{
			var gui = new AppShareGUIMirrorServer(new RouterServer.Peer(router, 5, 5), new AppConfig { type = AppType.ShareGUI });
			byte[] answered = null;
			// The request carries only one string, and the reply is -1.
			gui.rpcRequestLaunchViewer(server, MsgStrings.SerializeToBytes(new MsgStrings { list = new List<string> { "only-one" } }), data => answered = data);
			Assert.Equal(-1, MsgArgInt.Deserialize(answered).val);
		}
	}
}
