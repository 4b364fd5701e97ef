// Stand-in for the game engine's API: UnityEngine.Events (UnityAction delegates and UnityEvent listener lists).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events {
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);
	public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

	/// <summary>Listeners added at run time, called in the order they were added; an exception from a listener goes to the caller.</summary>
	[Serializable]
	public abstract class UnityEventBase {
		[NonSerialized]
		private List<Delegate> listeners = new List<Delegate>();

		protected void AddDelegate(Delegate d) {
			if(d != null) {
				Listeners.Add(d);
			}
		}

		protected void RemoveDelegate(Delegate d) {
			// Only the last matching entry is removed; Unity removes every runtime listener with
			// the same target and method.
			int i = Listeners.FindLastIndex(x => Equals(x, d));
			if(i >= 0) {
				Listeners.RemoveAt(i);
			}
		}

		private List<Delegate> Listeners {
			get { return listeners ?? (listeners = new List<Delegate>()); }
		}

		public void RemoveAllListeners() {
			Listeners.Clear();
		}

		protected void InvokeAll(params object[] args) {
			foreach(Delegate d in Listeners.ToArray()) {
				try {
					d.DynamicInvoke(args);
				} catch(System.Reflection.TargetInvocationException e) {
					System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw();
				}
			}
		}
	}

	[Serializable]
	public class UnityEvent : UnityEventBase {
		public void AddListener(UnityAction call) { AddDelegate(call); }
		public void RemoveListener(UnityAction call) { RemoveDelegate(call); }
		public void Invoke() { InvokeAll(); }
	}

	[Serializable]
	public abstract class UnityEvent<T0> : UnityEventBase {
		public void AddListener(UnityAction<T0> call) { AddDelegate(call); }
		public void RemoveListener(UnityAction<T0> call) { RemoveDelegate(call); }
		public void Invoke(T0 arg0) { InvokeAll(arg0); }
	}

	[Serializable]
	public abstract class UnityEvent<T0, T1> : UnityEventBase {
		public void AddListener(UnityAction<T0, T1> call) { AddDelegate(call); }
		public void RemoveListener(UnityAction<T0, T1> call) { RemoveDelegate(call); }
		public void Invoke(T0 arg0, T1 arg1) { InvokeAll(arg0, arg1); }
	}
}
