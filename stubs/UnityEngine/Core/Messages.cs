// Stand-in for the game engine's API: calling a script's message methods (Awake, Update, ...) by name, private ones included.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
	internal static class Messages {
		private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo[]> cache = new Dictionary<KeyValuePair<Type, string>, MethodInfo[]>();

		/// <summary>The methods of that name from the most derived type up to MonoBehaviour (most derived first).</summary>
		private static MethodInfo[] Find(Type type, string name) {
			KeyValuePair<Type, string> key = new KeyValuePair<Type, string>(type, name);
			MethodInfo[] found;
			lock(cache) {
				if(cache.TryGetValue(key, out found)) {
					return found;
				}
			}
			List<MethodInfo> list = new List<MethodInfo>();
			for(Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType) {
				foreach(MethodInfo m in t.GetMethods(Flags)) {
					if(m.Name == name && !m.IsGenericMethodDefinition) {
						list.Add(m);
					}
				}
			}
			found = list.ToArray();
			lock(cache) {
				cache[key] = found;
			}
			return found;
		}

		internal static bool Has(MonoBehaviour mb, string name) {
			return Find(mb.GetType(), name).Length > 0;
		}

		/// <summary>Calls a parameterless message; an exception is logged, not thrown. A returned IEnumerator (Start) runs as a coroutine.</summary>
		internal static object Call(MonoBehaviour mb, string name) {
			return Call(mb, name, null, false);
		}

		internal static object Call(MonoBehaviour mb, string name, object arg, bool hasArg) {
			MethodInfo method = Pick(Find(mb.GetType(), name), arg, hasArg);
			if(method == null) {
				return null;
			}
			try {
				object[] args = method.GetParameters().Length == 0 ? null : new[] { arg };
				return method.Invoke(mb, args);
			} catch(TargetInvocationException e) {
				Debug.LogException(e.InnerException ?? e, mb);
			} catch(Exception e) {
				Debug.LogException(e, mb);
			}
			return null;
		}

		private static MethodInfo Pick(MethodInfo[] methods, object arg, bool hasArg) {
			MethodInfo fallback = null;
			foreach(MethodInfo m in methods) {
				ParameterInfo[] ps = m.GetParameters();
				if(ps.Length == 1 && hasArg && (arg == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(arg))) {
					return m;
				}
				if(ps.Length == 0 && fallback == null) {
					fallback = m;
				}
			}
			return fallback;
		}

		/// <summary>SendMessage: true when the script has a method of that name taking the value or nothing.</summary>
		internal static bool Send(MonoBehaviour mb, string name, object value) {
			MethodInfo method = Pick(Find(mb.GetType(), name), value, true);
			if(method == null) {
				return false;
			}
			object result = null;
			try {
				result = method.Invoke(mb, method.GetParameters().Length == 0 ? null : new[] { value });
			} catch(TargetInvocationException e) {
				Debug.LogException(e.InnerException ?? e, mb);
			}
			System.Collections.IEnumerator routine = result as System.Collections.IEnumerator;
			if(routine != null) {
				mb.StartCoroutine(routine);
			}
			return true;
		}

		/// <summary>Calls a message that takes one bool (OnApplicationPause, OnApplicationFocus).</summary>
		internal static void CallWithBool(MonoBehaviour mb, string name, bool value) {
			Call(mb, name, value, true);
		}
	}
}
