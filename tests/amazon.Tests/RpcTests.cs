/*
 * Exercises the RPC layer of AppCommon with no router between two apps. Requests, tasks with
 * progress and actions find their handlers by method name, while unknown methods and throwing
 * handlers answer with an error. A repeated task message runs once, and lock state is replicated
 * and granted in request order. Because LinkedApp delivers each message synchronously, every
 * callback has already run when the calling line returns.
 */
using System;
using System.Collections.Generic;
using DorviLin;
using Xunit;

namespace amazon.Tests
{
	// Two apps joined in one process the way the router joins them: a message posted to a peer
	// reaches that peer's app, with the sender as 'from'.
	public class RpcTests
	{
		/// <summary>
		/// A test app that reports itself as connected and as its own master.
		/// </summary>
		class LinkedApp : AppCommon
		{
			readonly int id;
			public AppCommon peer;
			public readonly List<string> log = new List<string>();

			public LinkedApp(int id) : base(new AppConfig { type = AppType.Console }) { this.id = id; }

			public override int PeerID { get { return id; } }
			public override bool IsConnected { get { return true; } }
			public override AppCommon AppMaster { get { return this; } }

			public override void Post(Router.Msg msg)
			{
				// Both ids are set to this app's id before delivery, so the receiver sees this app
				// as the message's source.
				msg.peer_id = (byte)id;
				msg.src_peer_id = (byte)id;
				peer.OnInputMsg(this, msg);
			}

			// handlers found by name
			public void rpcActionNote(AppCommon from, byte[] data)
			{
				log.Add(MsgArg.Deserialize(data).asString);
			}

			public void rpcRequestSum(AppCommon from, byte[] data, Action<byte[]> answer)
			{
				var list = MsgStrings.Deserialize(data).list;
				int sum = 0;
				foreach (var s in list)
					sum += int.Parse(s);
				// Adding the caller's PeerID times 1000 shows that 'from' is the sender: from app
				// 1, "2" and "40" give 42 + 1000 = 1042.
				answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = sum + from.PeerID * 1000 }));
			}

			public void rpcTaskCount(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
			{
				int n = MsgArg.Deserialize(data).asInt.val;
				for (int i = 1; i <= n; i++)
				{
					// For each of the n steps it reports operation 7 with i of n done, then the
					// fraction and a step label.
					progress.setOperation(7, i, n);
					progress.set((float)i / n, "step " + i);
				}
				answer(MsgArg.SerializeToBytes(new MsgArg { asString = "counted " + n }));
			}

			public int holds;
			/// <summary>
			/// It never calls answer, so the task stays open; holds counts how many times the
			/// handler was entered.
			/// </summary>
			public void rpcTaskHold(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
			{
				holds++;
			}
		}

		static void link(out LinkedApp a, out LinkedApp b)
		{
			a = new LinkedApp(1);
			b = new LinkedApp(2);
			a.peer = b;
			b.peer = a;
		}

		[Fact]
		public void RequestTaskAndActionReachTheOtherAppByMethodName()
		{
			LinkedApp a, b;
			link(out a, out b);

			// The result starts at a value the call must overwrite, so a callback that never ran
			// fails the assertion.
			RPC.Result res = RPC.Result.Exception;
			int sum = 0;
			a.rpc.request(b, "rpcRequestSum", MsgStrings.SerializeToBytes(new MsgStrings { list = new List<string> { "2", "40" } }),
				(r, data) => { res = r; sum = MsgArgInt.Deserialize(data).val; });
			Assert.Equal(RPC.Result.OK, res);
			Assert.Equal(1042, sum);

			var steps = new List<string>();
			var progress = new RPC.ProgressAsync(p =>
			{
				string info;
				p.Get(out info);
				long complete, total;
				steps.Add(p.GetOperation(out complete, out total) + ":" + complete + "/" + total + ":" + info);
			}, false);
			string taskAnswer = null;
			a.rpc.task(b, "rpcTaskCount", MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = 3 } }),
				(r, data) => { res = r; taskAnswer = MsgArg.Deserialize(data).asString; }, progress);
			Assert.Equal(RPC.Result.OK, res);
			Assert.Equal("counted 3", taskAnswer);
			Assert.Equal(new[] { "7:1/3:step 1", "7:2/3:step 2", "7:3/3:step 3" }, steps);

			a.rpc.action("rpcActionNote", MsgArg.SerializeToBytes(new MsgArg { asString = "hello" }), b);
			Assert.Equal(new[] { "hello" }, b.log);
		}

		[Fact]
		public void UnknownMethodAndThrowingHandlerAnswerWithAnError()
		{
			LinkedApp a, b;
			link(out a, out b);
			RPC.Result res = RPC.Result.OK;
			a.rpc.request(b, "rpcRequestMissing", null, (r, data) => res = r);
			Assert.Equal(RPC.Result.NotFound, res);

			// bad data makes the handler throw: the caller hears of it instead of waiting forever
			res = RPC.Result.OK;
			a.rpc.request(b, "rpcRequestSum", MsgStrings.SerializeToBytes(new MsgStrings { list = new List<string> { "x" } }), (r, data) => res = r);
			Assert.Equal(RPC.Result.Exception, res);
		}

		[Fact]
		public void ATaskThatArrivesAgainWhileRunningRunsOnce()
		{
			LinkedApp a, b;
			link(out a, out b);
			// A task request with marker 7, delivered twice to b with no reply in between.
			var msg = new Router.Msg
			{
				type = Router.Msg.TYPE_RPC,
				src_peer_id = 1,
				buf = MsgRPC.SerializeToBytes(new MsgRPC { code = MsgRPC.Code.task_request, method = "rpcTaskHold", marker = 7 }),
			};
			b.OnInputMsg(a, msg);
			b.OnInputMsg(a, msg);
			// rpcTaskHold never answers, so the first run is still open when the second copy
			// arrives, and b enters the handler only once.
			Assert.Equal(1, b.holds);
		}

		[Fact]
		public void AppsLearnWhoHoldsALockOfTheService()
		{
			// the service's share app tells every app who took or freed a lock (rpcActionLockHost)
			var service = new LinkedApp(0);
			// service posts straight to this mirror, which keeps the lock state it is told.
			var share = new AppShareMirrorClient(0, new AppConfig { type = AppType.Share });
			service.peer = share;
			var events = new List<string>();
			share.eventOnLockHost += (id, folder, peer) => events.Add(id + " " + folder + " " + peer);
			// Each call sends the holder's peer id with the lock kind and the project id; as the
			// checks show, -1 clears the holder.
			Action<int> replicate = peer => service.rpc.action("rpcActionLockHost", MsgArg.SerializeToBytes(new MsgArg
			{
				asInt = new MsgArgInt { val = peer },
				asStrings = new MsgStrings { list = new List<string> { "LockHostDB", "p1" } },
			}), share);

			replicate(3);
			// Looking up "P1" after "p1" was set shows that the project id matches regardless of
			// case, while a different lock kind does not match.
			Assert.True(share.IsLockHost("LockHostDB", "P1"));
			Assert.False(share.IsLockHost("LockHostProject", "p1"));
			replicate(-1);
			Assert.False(share.IsLockHost("LockHostDB", "p1"));
			Assert.Equal(new[] { "LockHostDB p1 3", "LockHostDB p1 -1" }, events);
		}

		[Fact]
		public void LockHostGrantsTheLockInRequestOrder()
		{
			var host = new RPC.LockHost();
			var first = new LinkedApp(1);
			var second = new LinkedApp(2);
			var seen = new List<string>();
			Func<string, RPC.ProgressAsync> progressOf = name => new RPC.ProgressAsync(p =>
			{
				string info;
				p.Get(out info);
				seen.Add(name + " " + info);
			}, false);
			var p1 = progressOf("first");
			var p2 = progressOf("second");
			bool firstEnded = false;
			host.requestLock(first, () => firstEnded = true, p1);
			host.requestLock(second, () => { }, p2);
			Assert.True(host.IsLocked);
			// The first requester gets the lock at once; the second is told the lock is busy, and
			// the holder is asked to free it.
			Assert.Equal(new[] { "first lock", "second busy 1", "first request_free 2" }, seen);

			// the holder lets go: the one that waited gets the lock
			p1.CancelRequest();
			// Cancelling the holder's progress releases the lock, runs the holder's end callback
			// and hands the lock to the app that waited.
			Assert.True(firstEnded);
			Assert.Equal("second lock", seen[seen.Count - 1]);
			p2.CancelRequest();
			Assert.False(host.IsLocked);
		}
	}
}
