using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using amazon.lib;

namespace DorviLin.Tests
{
	/// <summary>
	/// The local programs of one test, each in its own application domain as in its own process (its
	/// own ServiceClient, Web state and main-thread queue): the service, set up as ServiceServer.Begin
	/// sets it up, and the programs that connect to it through ServiceClient. Only the named pipes are
	/// swapped: the frames go through in-memory queues (Wire). Each program delivers what reaches it
	/// on a reader thread and runs its main-thread queue on another, as the programs do.
	/// Steps run in a program must be lambdas that capture nothing (they cross into its domain); they
	/// keep what they see with Program.Note.
	/// </summary>
	public sealed class LocalPrograms : IDisposable
	{
		[Serializable]
		public class Frame
		{
			public int peer;
			public byte type, peer_id, src_peer_id, dest_peer_id;
			public byte[] buf;

			public Frame(int peer, Router.Msg msg)
			{
				this.peer = peer;
				type = msg.type;
				peer_id = msg.peer_id;
				src_peer_id = msg.src_peer_id;
				dest_peer_id = msg.dest_peer_id;
				buf = msg.buf;
			}

			public Router.Msg Msg
			{
				get { return new Router.Msg { type = type, peer_id = peer_id, src_peer_id = src_peer_id, dest_peer_id = dest_peer_id, buf = buf }; }
			}
		}

		/// <summary>The pipes: frames waiting for each program (0 is the service).</summary>
		public class Wire : MarshalByRefObject
		{
			readonly Dictionary<int, Queue<Frame>> inboxes = new Dictionary<int, Queue<Frame>>();
			public Program service;

			Queue<Frame> inbox(int id)
			{
				lock (inboxes)
				{
					Queue<Frame> q;
					if (!inboxes.TryGetValue(id, out q))
						inboxes[id] = q = new Queue<Frame>();
					return q;
				}
			}

			public void Send(int to, Frame frame)
			{
				var q = inbox(to);
				lock (q)
				{
					q.Enqueue(frame);
					Monitor.Pulse(q);
				}
			}

			public Frame Receive(int me)
			{
				var q = inbox(me);
				lock (q)
				{
					if (q.Count == 0)
						Monitor.Wait(q, 20);
					return q.Count > 0 ? q.Dequeue() : null;
				}
			}

			public override object InitializeLifetimeService() { return null; }
		}

		/// <summary>One program, living in its own domain.</summary>
		public class Program : MarshalByRefObject
		{
			static readonly Dictionary<string, object> notes = new Dictionary<string, object>();
			Wire wire;
			int id;
			volatile bool stopped;
			readonly List<Thread> threads = new List<Thread>();

			public override object InitializeLifetimeService() { return null; }

			/// <summary>Keeps what a step saw, to be read with Noted.</summary>
			public static void Note(string key, object value)
			{
				lock (notes)
					notes[key] = value;
			}

			/// <summary>Hands a value to the program's steps (Noted).</summary>
			public void Put(string key, object value)
			{
				Note(key, value);
			}

			public static object Noted(string key)
			{
				object value;
				lock (notes)
					notes.TryGetValue(key, out value);
				return value;
			}

			// a client's end of its pipes
			class ClientPipe : RouterClient
			{
				public Program program;
				public override bool Start(int timeout) { program.wire.service.Open(program.id); return true; }
				public override bool write(Msg msg) { program.wire.Send(0, new Frame(program.id, msg)); return true; }
			}

			// the service's end of a client's pipes, once both are connected
			class ServicePipe : RouterServer.Peer
			{
				readonly Wire wire;
				public ServicePipe(RouterServer router, Wire wire, byte id) : base(router, id, id) { this.wire = wire; connected = true; }
				public override bool _write(Router.Msg msg) { wire.Send(ID, new Frame(ID, msg)); return true; }
			}

			static MethodInfo nonPublic(Type type, string method)
			{
				return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance);
			}

			public void StartService(Wire wire)
			{
				this.wire = wire;
				vim.HostApp.set(vim.HostApp.Runtime.PC, vim.HostApp.Id.DorviLin, false);
				var server = ServiceServer.Singleton;
				var router = server.router;
				// what ServiceServer.Begin does around router.Start(), whose pipes the wire stands in for
				router.OnInputMsg += (Action<RouterServer.Peer, Router.Msg>)Delegate.CreateDelegate(typeof(Action<RouterServer.Peer, Router.Msg>), server, nonPublic(typeof(ServiceServer), "router_OnInputMsg"));
				var master = (RouterServer.Peer)Activator.CreateInstance(typeof(RouterServer).Assembly.GetType("DorviLin.AppShareMasterPeer"), router, -1, (byte)0);
				master.start();
				router.peers[0] = master;
				server.appShare = new AppShareMasterServer(master);
				master.app = server.appShare;
				server.apps.Add(server.appShare);
				// what AppShareMasterServer.OnlineStart reads, without its connection checks
				Web.ProxySettings = ralveto.Utils.GlobalConfig.GetProxySettings();
				var inputMsg = nonPublic(typeof(RouterServer), "inputMsg");
				begin(server, frame => inputMsg.Invoke(router, new object[] { router.peers[frame.peer], frame.Msg }));
			}

			/// <summary>
			/// Installs a program where the service looks for it (HKLM ...\Evvirel4\key, value name): a
			/// program that does nothing, as the test starts the one the service waits for (Launched).
			/// </summary>
			public void Install(string key, string name)
			{
				using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Daltalia LLC\Evvirel4\" + key))
					k.SetValue(name, "/bin/true");
			}

			/// <summary>The service makes the peer of a client whose pipes connect (RouterServer.nextClient).</summary>
			public void Open(int client)
			{
				var router = ServiceServer.Singleton.router;
				router.peers[client] = new ServicePipe(router, wire, (byte)client);
			}

			/// <summary>Runs a program's start, which makes its master and connects it through ServiceClient.</summary>
			public void StartClient(Wire wire, int id, Action start)
			{
				this.wire = wire;
				this.id = id;
				var pipe = new ClientPipe { program = this };
				ServiceClient.Singleton.router = pipe;
				var onInputMsg = nonPublic(typeof(RouterClient), "onInputMsg");
				begin(new object(), frame => onInputMsg.Invoke(pipe, new object[] { frame.Msg }));
				start();
			}

			void begin(object mainLock, Action<Frame> deliver)
			{
				thread(() =>
				{
					var frame = wire.Receive(id);
					if (frame != null)
						deliver(frame);
				});
				var queue = (RevisionControl.WorkersQueue)RevisionControl.workersQueue;
				thread(() =>
				{
					lock (mainLock)
						queue.update();
					Thread.Sleep(2);
				});
			}

			void thread(Action loop)
			{
				var t = new Thread(() =>
				{
					while (!stopped)
						loop();
				}) { IsBackground = true };
				threads.Add(t);
				t.Start();
			}

			/// <summary>Runs a step on the program's main thread.</summary>
			public void Run(Action step)
			{
				Exception error = null;
				var done = new ManualResetEvent(false);
				vim.MainThreadActions.Add(() =>
				{
					try { step(); }
					catch (Exception e) { error = e; }
					done.Set();
				});
				if (!done.WaitOne(10000))
					throw new TimeoutException("step not run");
				if (error != null)
					throw new Exception(error.ToString());
			}

			/// <summary>A value seen from the program's main thread.</summary>
			public object Get(Func<object> value)
			{
				object v = null;
				Run(() => v = value());
				return v;
			}

			/// <summary>Whether the condition, seen from the program's main thread, holds within the time.</summary>
			public bool Until(Func<bool> condition, int ms = 10000)
			{
				var until = DateTime.Now.AddMilliseconds(ms);
				while (!(bool)Get(() => condition()))
				{
					if (DateTime.Now > until)
						return false;
					Thread.Sleep(5);
				}
				return true;
			}

			public void Stop()
			{
				stopped = true;
				foreach (var t in threads)
					t.Join();
			}
		}

		/// <summary>The service's session, as its start restores it from the saved ticket.</summary>
		public static void RestoredSession()
		{
			Web.ProxySettings = new ralveto.Utils.ProxySetting { IsOn = true, host = "proxy.example.com", port = 3128 };
			var region = new vim.ServerNode { id = "local", name = "this machine", services = new vim.Urls { api = new vim.UserInfo.ServerInfo { host = "localhost", port = 8080 } } };
			RevisionControl.CreateTicket("user@example.com&token", "user@example.com", region);
		}

		readonly Wire wire = new Wire();
		readonly List<AppDomain> domains = new List<AppDomain>();
		readonly List<Program> programs = new List<Program>();
		public readonly Program Service;

		// the registry of this test's programs (under Mono, MONO_REGISTRY_PATH holds the machine's)
		readonly string registry = Path.Combine(Path.GetTempPath(), "LocalPrograms." + Guid.NewGuid().ToString("N"));
		string launched;

		public LocalPrograms()
		{
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
			Environment.SetEnvironmentVariable(Router.EnvironmentVariable, null);
			Service = create();
			wire.service = Service;
			Service.StartService(wire);
		}

		Program create()
		{
			var dll = typeof(Program).Assembly.Location;
			var setup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(dll), ConfigurationFile = dll + ".config" };
			var domain = AppDomain.CreateDomain("program" + domains.Count, null, setup);
			domains.Add(domain);
			var program = (Program)domain.CreateInstanceAndUnwrap(typeof(Program).Assembly.FullName, typeof(Program).FullName);
			programs.Add(program);
			return program;
		}

		/// <summary>A program started by 'start', once the service has connected it.</summary>
		public Program Start(Action start)
		{
			var program = create();
			program.StartClient(wire, domains.Count - 1, start);
			if (!program.Until(() => ServiceClient.Singleton.IsConnected))
				throw new TimeoutException("not connected");
			return program;
		}

		/// <summary>
		/// The program the service has launched (its launch token is in the environment, as for a
		/// child process), started by 'start'.
		/// </summary>
		public Program Launched(Action start)
		{
			var until = DateTime.Now.AddSeconds(10);
			string token;
			while ((token = Environment.GetEnvironmentVariable(Router.EnvironmentVariable)) == launched)
			{
				if (DateTime.Now > until)
					throw new TimeoutException("nothing launched");
				Thread.Sleep(5);
			}
			launched = token;
			return Start(start);
		}

		public void Dispose()
		{
			foreach (var program in programs)
				program.Stop();
			foreach (var domain in domains)
				AppDomain.Unload(domain);
			if (Directory.Exists(registry))
				Directory.Delete(registry, true);
		}
	}
}
