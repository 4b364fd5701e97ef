// Stand-in for the game engine's API: UnityEngine.Object, the base of every engine object (identity, destroy, clone, find).
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine {
	/// <summary>
	/// Models the engine's base object: instance ids come from a shared counter, a destroyed object
	/// compares equal to null, and destroy, clone and find requests go on to Engine and Cloner.
	/// </summary>
	public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

	public class Object {
		private static int lastInstanceId;
		private int instanceId;
		private string objectName = string.Empty;
		internal bool destroyed;

		public Object() {
			instanceId = Interlocked.Increment(ref lastInstanceId);
		}

		public virtual string name {
			get { return objectName; }
			set { objectName = value ?? string.Empty; }
		}

		public HideFlags hideFlags { get; set; }

		public int GetInstanceID() {
			return instanceId;
		}

		public override string ToString() {
			return name + " (" + GetType().FullName + ")";
		}

		public override bool Equals(object other) {
			Object o = other as Object;
			if(other != null && o == null) {
				return false;
			}
			return this == o;
		}

		public override int GetHashCode() {
			return instanceId;
		}

		internal static bool IsNull(Object o) {
			return ReferenceEquals(o, null) || o.destroyed;
		}

		public static bool operator ==(Object a, Object b) {
			bool an = IsNull(a), bn = IsNull(b);
			if(an || bn) {
				return an && bn;
			}
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) {
			return !(a == b);
		}

		public static implicit operator bool(Object o) {
			return !IsNull(o);
		}

		// ---- destroy ----

		public static void Destroy(Object obj) {
			Destroy(obj, 0f);
		}

		public static void Destroy(Object obj, float t) {
			if(IsNull(obj)) {
				return;
			}
			Engine.ScheduleDestroy(obj, t);
		}

		public static void DestroyImmediate(Object obj) {
			DestroyImmediate(obj, false);
		}

		public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) {
			if(IsNull(obj)) {
				return;
			}
			// allowDestroyingAssets is ignored, so any object is destroyed; Unity refuses to
			// destroy assets unless it is true.
			obj.DestroyNow();
		}

		/// <summary>Runs the object's destruction (messages, detaching) and marks it destroyed.</summary>
		internal virtual void DestroyNow() {
			destroyed = true;
		}

		/// <summary>
		/// Empty in this stub, so the call does nothing; Unity keeps the target's root object alive
		/// when a new scene loads.
		/// </summary>
		public static void DontDestroyOnLoad(Object target) {
		}

		// ---- clone ----

		/// <summary>A new object with its own id, copied member-wise from this one.</summary>
		internal virtual Object CloneObject() {
			Object copy = (Object)MemberwiseClone();
			copy.instanceId = Interlocked.Increment(ref lastInstanceId);
			copy.destroyed = false;
			return copy;
		}

		internal void NewInstanceId() {
			instanceId = Interlocked.Increment(ref lastInstanceId);
		}

		public static Object Instantiate(Object original) {
			return Cloner.Instantiate(original, null, false, null, null);
		}

		public static Object Instantiate(Object original, Transform parent) {
			return Cloner.Instantiate(original, parent, false, null, null);
		}

		public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) {
			return Cloner.Instantiate(original, parent, instantiateInWorldSpace, null, null);
		}

		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) {
			return Cloner.Instantiate(original, null, true, position, rotation);
		}

		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) {
			return Cloner.Instantiate(original, parent, true, position, rotation);
		}

		public static T Instantiate<T>(T original) where T : Object {
			return (T)Instantiate((Object)original);
		}

		public static T Instantiate<T>(T original, Transform parent) where T : Object {
			return (T)Instantiate((Object)original, parent);
		}

		public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object {
			return (T)Instantiate((Object)original, parent, worldPositionStays);
		}

		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object {
			return (T)Instantiate((Object)original, position, rotation);
		}

		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object {
			return (T)Instantiate((Object)original, position, rotation, parent);
		}

		// ---- find ----

		public static Object FindObjectOfType(Type type) {
			foreach(Object o in Engine.FindObjects(type, false)) {
				return o;
			}
			return null;
		}

		public static T FindObjectOfType<T>() where T : Object {
			return (T)FindObjectOfType(typeof(T));
		}

		public static Object[] FindObjectsOfType(Type type) {
			return Engine.FindObjects(type, false).ToArray();
		}

		public static T[] FindObjectsOfType<T>() where T : Object {
			List<Object> found = Engine.FindObjects(typeof(T), false);
			T[] result = new T[found.Count];
			for(int i = 0; i < result.Length; i++) {
				result[i] = (T)found[i];
			}
			return result;
		}
	}
}
