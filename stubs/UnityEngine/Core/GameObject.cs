// Stand-in for the game engine's API: GameObject, a named holder of components in the scene hierarchy.
using System;
using System.Collections.Generic;

namespace UnityEngine {
	public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

	public sealed class GameObject : Object {
		internal readonly List<Component> components = new List<Component>();
		private bool activeSelfFlag = true;

		/// <summary>True for a prefab: its scripts don't wake or run; its copies (Instantiate) are in the scene.</summary>
		internal readonly bool isAsset;

		public GameObject() : this("New Game Object") {
		}

		public GameObject(string name) : this(name, true) {
		}

		public GameObject(string name, params Type[] components) : this(name, true) {
			foreach(Type t in components) {
				AddComponent(t);
			}
		}

		/// <summary>A registered object; with a Transform unless the cloner adds its own components.</summary>
		internal GameObject(string name, bool withTransform) : this(name, withTransform, true) {
		}

		private GameObject(string name, bool withTransform, bool inScene) {
			this.name = name;
			tag = "Untagged";
			if(withTransform) {
				Transform t = new Transform();
				t.go = this;
				components.Add(t);
			}
			if(inScene) {
				Engine.Register(this);
			} else {
				isAsset = true;
			}
		}

		/// <summary>
		/// Stand-in for a prefab asset made in the editor: an object with only a Transform that is not part of the scene
		/// (Instantiate puts copies there). A start program builds blank prefabs with it.
		/// </summary>
		public static GameObject CreatePrefab(string name) {
			return new GameObject(name, true, false);
		}

		public Transform transform {
			get { return components.Count > 0 ? components[0] as Transform : null; }
		}

		public GameObject gameObject {
			get { return this; }
		}

		/// <summary>
		/// Any int is stored here. Unity allows only layers 0 to 31 and logs an error for a value
		/// outside that range.
		/// </summary>
		public int layer { get; set; }

		/// <summary>
		/// Any string is accepted here. Unity throws a UnityException when the tag being set is not
		/// defined in the project's tag list.
		/// </summary>
		public string tag { get; set; }

		public bool activeSelf {
			get { return activeSelfFlag; }
		}

		public bool activeInHierarchy {
			get {
				if(destroyed || !activeSelfFlag) {
					return false;
				}
				Transform p = transform != null ? transform.parent : null;
				return p == null || p.gameObject.activeInHierarchy;
			}
		}

		public void SetActive(bool value) {
			if(activeSelfFlag == value) {
				return;
			}
			activeSelfFlag = value;
			Engine.SyncHierarchy(this);
		}

		internal void SetActiveSilently(bool value) {
			activeSelfFlag = value;
		}

		// ---- components ----

		public T AddComponent<T>() where T : Component {
			return (T)AddComponent(typeof(T));
		}

		public Component AddComponent(Type componentType) {
			return Engine.AddComponent(this, componentType);
		}

		public T GetComponent<T>() {
			return (T)(object)GetComponent(typeof(T));
		}

		public Component GetComponent(Type type) {
			foreach(Component c in components) {
				if(!IsNull(c) && type.IsInstanceOfType(c)) {
					return c;
				}
			}
			return null;
		}

		public T[] GetComponents<T>() {
			return Convert<T>(GetComponents(typeof(T)));
		}

		public Component[] GetComponents(Type type) {
			List<Component> list = new List<Component>();
			Collect(type, list);
			return list.ToArray();
		}

		public void GetComponents<T>(List<T> results) {
			results.Clear();
			results.AddRange(GetComponents<T>());
		}

		private void Collect(Type type, List<Component> list) {
			foreach(Component c in components) {
				if(!IsNull(c) && type.IsInstanceOfType(c)) {
					list.Add(c);
				}
			}
		}

		public T GetComponentInChildren<T>() {
			return GetComponentInChildren<T>(false);
		}

		public T GetComponentInChildren<T>(bool includeInactive) {
			return (T)(object)GetComponentInChildren(typeof(T), includeInactive);
		}

		public Component GetComponentInChildren(Type type) {
			return GetComponentInChildren(type, false);
		}

		public Component GetComponentInChildren(Type type, bool includeInactive) {
			Component[] all = GetComponentsInChildren(type, includeInactive);
			return all.Length > 0 ? all[0] : null;
		}

		public T[] GetComponentsInChildren<T>() {
			return GetComponentsInChildren<T>(false);
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive) {
			return Convert<T>(GetComponentsInChildren(typeof(T), includeInactive));
		}

		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) {
			results.Clear();
			results.AddRange(GetComponentsInChildren<T>(includeInactive));
		}

		public Component[] GetComponentsInChildren(Type type) {
			return GetComponentsInChildren(type, false);
		}

		public Component[] GetComponentsInChildren(Type type, bool includeInactive) {
			List<Component> list = new List<Component>();
			CollectInChildren(type, includeInactive, list);
			return list.ToArray();
		}

		private void CollectInChildren(Type type, bool includeInactive, List<Component> list) {
			if(!includeInactive && !activeInHierarchy) {
				return;
			}
			Collect(type, list);
			Transform t = transform;
			if(t == null) {
				return;
			}
			foreach(Transform child in t.children.ToArray()) {
				child.gameObject.CollectInChildren(type, includeInactive, list);
			}
		}

		public T GetComponentInParent<T>() {
			return (T)(object)GetComponentInParent(typeof(T));
		}

		public Component GetComponentInParent(Type type) {
			Component[] all = GetComponentsInParent(type, false);
			return all.Length > 0 ? all[0] : null;
		}

		private Component[] GetComponentsInParent(Type type, bool includeInactive) {
			List<Component> list = new List<Component>();
			for(Transform t = transform; t != null; t = t.parent) {
				if(includeInactive || t.gameObject.activeInHierarchy) {
					t.gameObject.Collect(type, list);
				}
			}
			return list.ToArray();
		}

		private static T[] Convert<T>(Component[] found) {
			T[] result = new T[found.Length];
			for(int i = 0; i < found.Length; i++) {
				result[i] = (T)(object)found[i];
			}
			return result;
		}

		// ---- messages ----

		public void SendMessage(string methodName) {
			SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
		}

		public void SendMessage(string methodName, object value) {
			SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
		}

		public void SendMessage(string methodName, SendMessageOptions options) {
			SendMessage(methodName, null, options);
		}

		public void SendMessage(string methodName, object value, SendMessageOptions options) {
			bool received = false;
			foreach(Component c in components.ToArray()) {
				MonoBehaviour mb = c as MonoBehaviour;
				if(!IsNull(mb) && Messages.Send(mb, methodName, value)) {
					received = true;
				}
			}
			if(!received && options == SendMessageOptions.RequireReceiver) {
				Debug.LogError("SendMessage " + methodName + " has no receiver!");
			}
		}

		// ---- find ----

		/// <summary>An active object by name, or by a path "a/b/c" from a root object.</summary>
		public static GameObject Find(string name) {
			if(name == null) {
				return null;
			}
			string trimmed = name.TrimStart('/');
			string[] parts = trimmed.Split('/');
			foreach(GameObject go in Engine.AllGameObjects()) {
				if(!go.activeInHierarchy) {
					continue;
				}
				if(parts.Length == 1) {
					if(go.name == name) {
						return go;
					}
				} else if(go.transform.parent == null && go.name == parts[0]) {
					Transform t = go.transform.Find(trimmed.Substring(parts[0].Length + 1));
					if(t != null && t.gameObject.activeInHierarchy) {
						return t.gameObject;
					}
				}
			}
			return null;
		}

		internal override void DestroyNow() {
			Engine.DestroyGameObject(this);
		}
	}
}
