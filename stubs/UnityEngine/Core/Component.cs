// Stand-in for the game engine's API: Component, Behaviour and MonoBehaviour (the script base with coroutines and messages).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {
	public class Component : Object {
		internal GameObject go;

		public GameObject gameObject {
			get { return go; }
		}

		public Transform transform {
			get { return go != null ? go.transform : null; }
		}

		public override string name {
			get { return go != null ? go.name : base.name; }
			set {
				if(go != null) {
					go.name = value;
				} else {
					base.name = value;
				}
			}
		}

		public T GetComponent<T>() {
			return go != null ? go.GetComponent<T>() : default(T);
		}

		public Component GetComponent(Type type) {
			return go != null ? go.GetComponent(type) : null;
		}

		public T[] GetComponents<T>() {
			return go.GetComponents<T>();
		}

		public Component[] GetComponents(Type type) {
			return go.GetComponents(type);
		}

		public void GetComponents<T>(List<T> results) {
			go.GetComponents(results);
		}

		public T GetComponentInChildren<T>() {
			return go.GetComponentInChildren<T>();
		}

		public T GetComponentInChildren<T>(bool includeInactive) {
			return go.GetComponentInChildren<T>(includeInactive);
		}

		public Component GetComponentInChildren(Type t) {
			return go.GetComponentInChildren(t);
		}

		public Component GetComponentInChildren(Type t, bool includeInactive) {
			return go.GetComponentInChildren(t, includeInactive);
		}

		public T[] GetComponentsInChildren<T>() {
			return go.GetComponentsInChildren<T>();
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive) {
			return go.GetComponentsInChildren<T>(includeInactive);
		}

		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) {
			go.GetComponentsInChildren(includeInactive, results);
		}

		public Component[] GetComponentsInChildren(Type t) {
			return go.GetComponentsInChildren(t);
		}

		public Component[] GetComponentsInChildren(Type t, bool includeInactive) {
			return go.GetComponentsInChildren(t, includeInactive);
		}

		public T GetComponentInParent<T>() {
			return go.GetComponentInParent<T>();
		}

		public Component GetComponentInParent(Type t) {
			return go.GetComponentInParent(t);
		}

		public void SendMessage(string methodName) {
			go.SendMessage(methodName);
		}

		public void SendMessage(string methodName, object value) {
			go.SendMessage(methodName, value);
		}

		public void SendMessage(string methodName, SendMessageOptions options) {
			go.SendMessage(methodName, options);
		}

		public void SendMessage(string methodName, object value, SendMessageOptions options) {
			go.SendMessage(methodName, value, options);
		}

		internal override void DestroyNow() {
			Engine.DestroyComponent(this);
		}

		/// <summary>Called once the component is on its object (before Awake).</summary>
		internal virtual void OnAdded() {
		}
	}

	public class Behaviour : Component {
		private bool enabledFlag = true;

		public bool enabled {
			get { return enabledFlag; }
			set {
				if(enabledFlag == value) {
					return;
				}
				enabledFlag = value;
				OnEnabledChanged();
			}
		}

		internal virtual void OnEnabledChanged() {
		}

		public virtual bool isActiveAndEnabled {
			get { return enabledFlag && go != null && go.activeInHierarchy; }
		}
	}

	public class MonoBehaviour : Behaviour {
		// lifecycle state kept by the engine loop
		[NonSerialized]
		internal bool awoken;
		[NonSerialized]
		internal bool started;
		[NonSerialized]
		internal bool enabledState;

		internal override void OnEnabledChanged() {
			Engine.Sync(this);
		}

		public override bool isActiveAndEnabled {
			get { return enabledState && !destroyed; }
		}

		public static void print(object message) {
			Debug.Log(message);
		}

		// ---- coroutines ----

		public Coroutine StartCoroutine(IEnumerator routine) {
			return Coroutines.Start(this, routine);
		}

		public void StopCoroutine(IEnumerator routine) {
			Coroutines.Stop(this, c => c.root == routine);
		}

		public void StopCoroutine(Coroutine routine) {
			Coroutines.Stop(this, c => c == routine);
		}

		public void StopAllCoroutines() {
			Coroutines.Stop(this, c => true);
		}
	}
}
