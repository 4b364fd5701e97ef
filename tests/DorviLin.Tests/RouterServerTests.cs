/*
 * Tests the router's private frame read and write functions and its inputMsg routing through
 * reflection. Anonymous pipes carry the bytes written by one function and read by the other.
 * RecordingPeer stands in for piped peers: routing is checked by looking at which peers got writes
 * and how often the router's OnInputMsg handler ran.
 */
using System.Collections.Generic;
using System.IO.Pipes;
using System.Reflection;
using DorviLin;
using Xunit;

namespace DorviLin.Tests
{
	/// <summary>
	/// The router's frame format and its delivery rules (RouterServer.cs). The pipe handshake
	/// needs Windows named pipes and user SIDs, so it is not run here.
	/// </summary>
	public class RouterServerTests
	{
		/// <summary>
		/// A peer marked connected that records each frame handed to it instead of writing to a
		/// pipe.
		/// </summary>
		class RecordingPeer : RouterServer.Peer
		{
			public List<Router.Msg> written = new List<Router.Msg>();
			public RecordingPeer(RouterServer router, byte id) : base(router, id, id) { connected = true; }
			public override bool _write(Router.Msg msg) { written.Add(msg); return true; }
		}

		/// <summary>
		/// The frame functions are private statics. Reflection writes the by-ref message back into
		/// args, so it is copied out to the caller.
		/// </summary>
		static bool frame(string name, PipeStream pipe, ref Router.Msg msg)
		{
			var method = typeof(RouterServer).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
			var args = new object[] { pipe, msg };
			var res = (bool)method.Invoke(null, args);
			msg = (Router.Msg)args[1];
			return res;
		}

		static void inputMsg(RouterServer router, RouterServer.Peer from, Router.Msg msg)
		{
			typeof(RouterServer).GetMethod("inputMsg", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(router, new object[] { from, msg });
		}

		[Fact]
		public void FrameRoundTripKeepsHeaderAndBody()
		{
			using (var server = new AnonymousPipeServerStream(PipeDirection.Out))
			using (var client = new AnonymousPipeClientStream(PipeDirection.In, server.ClientSafePipeHandle))
			{
				var body = new byte[300];
				for (int i = 0; i < body.Length; i++) body[i] = (byte)i;
				// 0x3E | 0x80 is 0xBE, the type checked after the read. The body is 300 bytes of i
				// wrapped to a byte (256 becomes 0).
				var sent = new Router.Msg { type = 0x3E | 0x80, peer_id = 3, src_peer_id = 4, dest_peer_id = 5, buf = body };
				Assert.True(frame("write", server, ref sent));
				// Its buf is left null, yet the read below gets an empty array.
				var empty = new Router.Msg { type = 0x3F, peer_id = 1 };
				Assert.True(frame("write", server, ref empty));

				var got = new Router.Msg();
				Assert.True(frame("read", client, ref got));
				Assert.Equal(new byte[] { 0xBE, 3, 4, 5 }, new[] { got.type, got.peer_id, got.src_peer_id, got.dest_peer_id });
				Assert.Equal(body, got.buf);

				// An empty body arrives as an empty buffer, not the header.
				var gotEmpty = new Router.Msg();
				Assert.True(frame("read", client, ref gotEmpty));
				Assert.Equal(0x3F, gotEmpty.type);
				Assert.Empty(gotEmpty.buf);
			}
		}

		[Fact]
		public void ReadFailsOnShortHeader()
		{
			using (var server = new AnonymousPipeServerStream(PipeDirection.Out))
			using (var client = new AnonymousPipeClientStream(PipeDirection.In, server.ClientSafePipeHandle))
			{
				// Only three bytes arrive before the stream closes, so read cannot complete a
				// header and returns false.
				server.Write(new byte[] { 1, 2, 3 }, 0, 3);
				server.Close();
				var got = new Router.Msg();
				Assert.False(frame("read", client, ref got));
			}
		}

		[Fact]
		public void RoutedFrameToZeroGoesOnlyToTheServer()
		{
			var router = new RouterServer();
			var a = new RecordingPeer(router, 1);
			var b = new RecordingPeer(router, 2);
			router.peers[1] = a;
			router.peers[2] = b;
			var seen = new List<Router.Msg>();
			router.OnInputMsg += (peer, msg) => seen.Add(msg);

			// The sender claims src 9, but the server's handler sees 1, the id of the peer it
			// actually came from. Peer b is not written to.
			inputMsg(router, a, new Router.Msg { type = Router.Msg.TYPE_RPC | Router.Msg.TYPE_ROUTE_BIT, dest_peer_id = 0, src_peer_id = 9 });
			Assert.Single(seen);
			Assert.Equal(1, seen[0].src_peer_id);
			Assert.Empty(b.written);

			// Routed to a peer: delivered there, and the server does not see it.
			inputMsg(router, a, new Router.Msg { type = Router.Msg.TYPE_RPC | Router.Msg.TYPE_ROUTE_BIT, dest_peer_id = 2 });
			Assert.Single(seen);
			Assert.Single(b.written);
		}

		[Fact]
		public void BroadcastSkipsSenderAndSlotZeroAndServerSeesACopy()
		{
			var router = new RouterServer();
			var master = new RecordingPeer(router, 0);
			var a = new RecordingPeer(router, 1);
			var b = new RecordingPeer(router, 2);
			var c = new RecordingPeer(router, 3);
			router.peers[0] = master;
			router.peers[1] = a;
			router.peers[2] = b;
			router.peers[3] = c;
			int seen = 0;
			router.OnInputMsg += (peer, msg) => seen++;

			// The broadcast goes to b and c only: neither the sender a nor slot 0 gets it, and the
			// server's handler runs once.
			inputMsg(router, a, new Router.Msg { type = Router.Msg.TYPE_BROADCAST_BIT });
			Assert.Empty(master.written);
			Assert.Empty(a.written);
			Assert.Single(b.written);
			Assert.Single(c.written);
			Assert.Equal(1, seen);

			// A plain frame goes to its destination only when that peer is connected.
			c.connected = false;
			// c is disconnected, so nothing is written to it, yet the server's handler still sees
			// the frame (seen becomes 2).
			inputMsg(router, a, new Router.Msg { type = Router.Msg.TYPE_DEFAULT, dest_peer_id = 3 });
			Assert.Single(c.written);
			Assert.Equal(2, seen);
		}
	}
}
