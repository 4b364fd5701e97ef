// Stand-in for the game engine's API: coroutines and the yield instructions they wait on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {
	public class YieldInstruction {
	}

	public sealed class Coroutine : YieldInstruction {
		internal MonoBehaviour owner;
		internal IEnumerator root;
		internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		internal object waitingOn;
		internal int yieldFrame;
		internal float waitUntil;
		internal bool done;

		internal Coroutine() {
		}
	}

	public sealed class WaitForSeconds : YieldInstruction {
		internal readonly float seconds;

		public WaitForSeconds(float seconds) {
			this.seconds = seconds;
		}
	}

	public sealed class WaitForEndOfFrame : YieldInstruction {
	}

	public abstract class CustomYieldInstruction : IEnumerator {
		public abstract bool keepWaiting { get; }

		public object Current {
			get { return null; }
		}

		public bool MoveNext() {
			return keepWaiting;
		}

		public virtual void Reset() {
		}
	}

	public class WaitForSecondsRealtime : CustomYieldInstruction {
		private readonly float until;

		public WaitForSecondsRealtime(float time) {
			until = Time.realtimeSinceStartup + time;
		}

		public override bool keepWaiting {
			get { return Time.realtimeSinceStartup < until; }
		}
	}

	public class AsyncOperation : YieldInstruction {
		public bool isDone { get; internal set; }
		public float progress { get; internal set; }

		public AsyncOperation() {
			// A new operation reports done and full progress at once, unlike Unity, where isDone
			// and progress follow the real work.
			isDone = true;
			progress = 1f;
		}
	}

	/// <summary>Runs the coroutines: each step goes until the next yield; the loop resumes them when their wait is over.</summary>
	internal static class Coroutines {
		private static readonly List<Coroutine> running = new List<Coroutine>();

		internal enum Phase { AfterUpdate, EndOfFrame }

		internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine) {
			if(routine == null) {
				throw new NullReferenceException("routine is null");
			}
			if(Object.IsNull(owner) || owner.go == null || !owner.go.activeInHierarchy) {
				Debug.LogError("Coroutine couldn't be started because the game object '" + (Object.IsNull(owner) ? "null" : owner.name) + "' is inactive!");
				return null;
			}
			Coroutine c = new Coroutine { owner = owner, root = routine };
			c.stack.Push(routine);
			running.Add(c);
			Step(c);
			return c;
		}

		/// <summary>Runs the coroutine until it yields something to wait on, or ends.</summary>
		private static void Step(Coroutine c) {
			while(c.stack.Count > 0 && !c.done) {
				IEnumerator top = c.stack.Peek();
				bool moved;
				try {
					moved = top.MoveNext();
				} catch(Exception e) {
					Debug.LogException(e, c.owner);
					Finish(c);
					return;
				}
				if(c.done) {
					return;
				}
				if(!moved) {
					c.stack.Pop();
					continue;
				}
				object value = top.Current;
				if(value is IEnumerator && !(value is CustomYieldInstruction)) {
					c.stack.Push((IEnumerator)value);
					continue;
				}
				c.waitingOn = value;
				c.yieldFrame = Time.frameCount;
				WaitForSeconds wfs = value as WaitForSeconds;
				if(wfs != null) {
					c.waitUntil = Time.time + wfs.seconds;
				}
				return;
			}
			Finish(c);
		}

		/// <summary>Ends the coroutine; those waiting for it go on at once.</summary>
		private static void Finish(Coroutine c) {
			c.done = true;
			c.stack.Clear();
			running.Remove(c);
			foreach(Coroutine waiting in running.ToArray()) {
				if(ReferenceEquals(waiting.waitingOn, c) && !waiting.done && !Object.IsNull(waiting.owner)) {
					Step(waiting);
				}
			}
		}

		private static bool Ready(Coroutine c, Phase phase) {
			object w = c.waitingOn;
			if(w is WaitForEndOfFrame) {
				return phase == Phase.EndOfFrame;
			}
			if(phase != Phase.AfterUpdate) {
				return false;
			}
			if(w is WaitForSeconds) {
				return Time.time >= c.waitUntil;
			}
			Coroutine other = w as Coroutine;
			if(other != null) {
				return other.done;
			}
			CustomYieldInstruction custom = w as CustomYieldInstruction;
			if(custom != null) {
				return !custom.keepWaiting;
			}
			AsyncOperation op = w as AsyncOperation;
			if(op != null) {
				return op.isDone;
			}
			return Time.frameCount > c.yieldFrame;
		}

		/// <summary>Resumes the coroutines whose wait ends in this phase of the frame.</summary>
		internal static void Resume(Phase phase) {
			foreach(Coroutine c in running.ToArray()) {
				if(c.done) {
					continue;
				}
				if(Object.IsNull(c.owner)) {
					Finish(c);
					continue;
				}
				if(Ready(c, phase)) {
					Step(c);
				}
			}
		}

		internal static void Stop(MonoBehaviour owner, Predicate<Coroutine> match) {
			foreach(Coroutine c in running.ToArray()) {
				if(ReferenceEquals(c.owner, owner) && match(c)) {
					Finish(c);
				}
			}
		}
	}
}
