// Stand-in for the game engine's player loop: a start program (or a test) drives the frames through this class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace UnityEngine {
	/// <summary>
	/// The frame loop. One frame: time and input advance, Start for new scripts, FixedUpdate, Update, coroutines
	/// (null, WaitForSeconds, nested, WWW ...), LateUpdate, UI layout of changed rectangles, OnGUI (Layout,
	/// the queued input events, Repaint), coroutines waiting for the end of the frame; delayed Destroy between the phases.
	/// </summary>
	public static class EngineLoop {
		/// <summary>True while a frame runs (Destroy is then deferred to the end of the phase, as in the engine).</summary>
		public static bool InFrame { get; private set; }

		/// <summary>When set, every frame advances game time by this many seconds instead of the real time elapsed.</summary>
		public static float? FixedFrameTime { get; set; }

		/// <summary>Runs one frame.</summary>
		public static void RunFrame() {
			if(InFrame) {
				throw new InvalidOperationException("RunFrame called from inside a frame");
			}
			InFrame = true;
			try {
				Time.BeginFrame(FixedFrameTime);
				Input.BeginFrame();
				List<Event> frameEvents = Input.TakeEvents();
				Event.SetFrameEvents(frameEvents);

				foreach(MonoBehaviour mb in Engine.AllBehaviours()) {
					if(!mb.started && mb.isActiveAndEnabled) {
						mb.started = true;
						System.Collections.IEnumerator routine = Messages.Call(mb, "Start") as System.Collections.IEnumerator;
						if(routine != null && mb.isActiveAndEnabled) {
							mb.StartCoroutine(routine);
						}
					}
				}
				Engine.FlushDestroyed();

				CallAll("FixedUpdate");
				CallAll("Update");
				Engine.FlushDestroyed();
				Coroutines.Resume(Coroutines.Phase.AfterUpdate);
				Engine.FlushDestroyed();
				CallAll("LateUpdate");
				Engine.FlushDestroyed();
				Canvas.ForceUpdateCanvases();

				RunGui(frameEvents);
				Engine.FlushDestroyed();
				Coroutines.Resume(Coroutines.Phase.EndOfFrame);
				Engine.FlushDestroyed();
			} finally {
				Input.EndFrame();
				InFrame = false;
			}
		}

		private static void CallAll(string message) {
			foreach(MonoBehaviour mb in Engine.AllBehaviours()) {
				if(mb.started && mb.isActiveAndEnabled && Messages.Has(mb, message)) {
					Messages.Call(mb, message);
				}
			}
		}

		private static void RunGui(List<Event> frameEvents) {
			List<MonoBehaviour> gui = Engine.AllBehaviours().FindAll(mb => mb.isActiveAndEnabled && mb.started && Messages.Has(mb, "OnGUI"));
			List<Event> events = new List<Event>();
			events.Add(new Event { type = EventType.Layout });
			events.AddRange(frameEvents);
			events.Add(new Event { type = EventType.Repaint });
			foreach(Event e in events) {
				Event.current = e;
				foreach(MonoBehaviour mb in gui) {
					if(mb.isActiveAndEnabled) {
						GUI.BeginFrameFor(mb);
						Messages.Call(mb, "OnGUI");
					}
				}
				if(e.rawType == EventType.MouseUp) {
					GUIUtility.hotControl = 0;
				}
			}
			Event.current = null;
		}

		/// <summary>
		/// Runs frames until Application.Quit is called (and not cancelled in OnApplicationQuit) or until the
		/// condition holds; then sends OnApplicationQuit and destroys every object. Frames are paced by
		/// Application.targetFrameRate (60 per second when it is not set).
		/// </summary>
		public static void Run(Func<bool> until = null) {
			Stopwatch clock = Stopwatch.StartNew();
			while(true) {
				double frameStart = clock.Elapsed.TotalSeconds;
				RunFrame();
				if(until != null && until()) {
					break;
				}
				if(Application.quitRequested) {
					if(Quit()) {
						return;
					}
					continue;
				}
				int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
				double rest = 1.0 / fps - (clock.Elapsed.TotalSeconds - frameStart);
				if(rest > 0) {
					Thread.Sleep(TimeSpan.FromSeconds(rest));
				}
			}
			Quit();
		}

		/// <summary>Sends OnApplicationQuit to every script; false when one of them called Application.CancelQuit.</summary>
		public static bool Quit() {
			Application.quitCancelled = false;
			foreach(MonoBehaviour mb in Engine.AllBehaviours()) {
				Messages.Call(mb, "OnApplicationQuit");
			}
			Application.RaiseQuitting();
			if(Application.quitCancelled) {
				Application.quitRequested = false;
				return false;
			}
			Engine.DestroyAll();
			Application.quitRequested = false;
			return true;
		}

		/// <summary>Tells the scripts that the application was paused or resumed (OnApplicationPause, OnApplicationFocus).</summary>
		public static void Pause(bool paused) {
			foreach(MonoBehaviour mb in Engine.AllBehaviours()) {
				Messages.CallWithBool(mb, "OnApplicationPause", paused);
				Messages.CallWithBool(mb, "OnApplicationFocus", !paused);
			}
		}
	}
}
