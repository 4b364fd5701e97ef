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

		public string tag {
			get { return go != null ? go.tag : "Untagged"; }
			set { go.tag = value; }
		}

		public bool CompareTag(string tag) {
			return go != null && go.CompareTag(tag);
		}

		public T GetComponent<T>() {
			return go != null ? go.GetComponent<T>() : default(T);
		}

		public Component GetComponent(Type type) {
			return go != null ? go.GetComponent(type) : null;
		}

		public Component GetComponent(string type) {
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

		public T[] GetComponentsInParent<T>() {
			return go.GetComponentsInParent<T>();
		}

		public T[] GetComponentsInParent<T>(bool includeInactive) {
			return go.GetComponentsInParent<T>(includeInactive);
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

		public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) {
			go.BroadcastMessage(methodName, parameter, options);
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

		public bool useGUILayout { get; set; } = true;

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
			return Coroutines.Start(this, routine, null);
		}

		public Coroutine StartCoroutine(string methodName) {
			return StartCoroutine(methodName, null);
		}

		public Coroutine StartCoroutine(string methodName, object value) {
			IEnumerator routine = Messages.Call(this, methodName, value, true) as IEnumerator;
			if(routine == null) {
				Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
				return null;
			}
			return Coroutines.Start(this, routine, methodName);
		}

		public Coroutine StartCoroutine_Auto(IEnumerator routine) {
			return StartCoroutine(routine);
		}

		public void StopCoroutine(IEnumerator routine) {
			Coroutines.Stop(this, c => c.root == routine);
		}

		public void StopCoroutine(Coroutine routine) {
			Coroutines.Stop(this, c => c == routine);
		}

		public void StopCoroutine(string methodName) {
			Coroutines.Stop(this, c => c.methodName == methodName);
		}

		public void StopAllCoroutines() {
			Coroutines.Stop(this, c => true);
		}

		// ---- delayed calls ----

		public void Invoke(string methodName, float time) {
			Invokes.Add(this, methodName, time, -1f);
		}

		public void InvokeRepeating(string methodName, float time, float repeatRate) {
			Invokes.Add(this, methodName, time, repeatRate);
		}

		public void CancelInvoke() {
			Invokes.Cancel(this, null);
		}

		public void CancelInvoke(string methodName) {
			Invokes.Cancel(this, methodName);
		}

		public bool IsInvoking() {
			return Invokes.IsInvoking(this, null);
		}

		public bool IsInvoking(string methodName) {
			return Invokes.IsInvoking(this, methodName);
		}
	}
}
