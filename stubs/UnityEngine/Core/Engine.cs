// Stand-in for the game engine's API: the object registry and lifecycle rules (Awake/OnEnable/OnDisable/OnDestroy, RequireComponent, Destroy).
using System;
using System.Collections.Generic;

namespace UnityEngine {
	internal static class Engine {
		private static readonly List<GameObject> objects = new List<GameObject>();
		private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		private static readonly List<KeyValuePair<Object, float>> pendingDestroy = new List<KeyValuePair<Object, float>>();
		private static bool objectsDirty;
		private static bool behavioursDirty;

		internal static void Register(GameObject go) {
			objects.Add(go);
		}

		internal static void Register(MonoBehaviour mb) {
			behaviours.Add(mb);
		}

		/// <summary>The live objects in creation order (a copy).</summary>
		internal static List<GameObject> AllGameObjects() {
			if(objectsDirty) {
				objects.RemoveAll(o => o.destroyed);
				objectsDirty = false;
			}
			return new List<GameObject>(objects);
		}

		internal static int RootIndex(Transform t) {
			int i = 0;
			foreach(GameObject go in objects) {
				if(go.destroyed || go.transform == null || go.transform.parent != null) {
					continue;
				}
				if(ReferenceEquals(go.transform, t)) {
					return i;
				}
				i++;
			}
			return -1;
		}

		/// <summary>Components of the given type on active objects, or the active objects themselves.</summary>
		internal static List<Object> FindObjects(Type type, bool includeInactive) {
			List<Object> found = new List<Object>();
			foreach(GameObject go in AllGameObjects()) {
				if(!includeInactive && !go.activeInHierarchy) {
					continue;
				}
				if(type.IsInstanceOfType(go)) {
					found.Add(go);
					continue;
				}
				foreach(Component c in go.components) {
					if(!c.destroyed && type.IsInstanceOfType(c)) {
						found.Add(c);
					}
				}
			}
			return found;
		}

		/// <summary>All live script behaviours, in the order they were added (a copy).</summary>
		internal static List<MonoBehaviour> AllBehaviours() {
			if(behavioursDirty) {
				behaviours.RemoveAll(b => b.destroyed);
				behavioursDirty = false;
			}
			return new List<MonoBehaviour>(behaviours);
		}

		// ---- adding ----

		internal static Component AddComponent(GameObject go, Type type) {
			if(type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract) {
				Debug.LogError("AddComponent: " + (type == null ? "null" : type.FullName) + " is not a component type that can be added");
				return null;
			}
			if(type == typeof(Transform)) {
				return go.transform;
			}
			if(type == typeof(RectTransform)) {
				return MakeRectTransform(go);
			}
			foreach(RequireComponent req in (RequireComponent[])type.GetCustomAttributes(typeof(RequireComponent), true)) {
				foreach(Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 }) {
					if(t != null && go.GetComponent(t) == null) {
						AddComponent(go, t);
					}
				}
			}
			Component c = (Component)Activator.CreateInstance(type, true);
			c.go = go;
			go.components.Add(c);
			c.OnAdded();
			MonoBehaviour mb = c as MonoBehaviour;
			if(mb != null && !go.isAsset) {
				Register(mb);
				Sync(mb);
			}
			return c;
		}

		/// <summary>Replaces a plain Transform with a RectTransform that keeps its place in the hierarchy.</summary>
		private static RectTransform MakeRectTransform(GameObject go) {
			Transform old = go.transform;
			RectTransform rt = old as RectTransform;
			if(rt != null) {
				return rt;
			}
			rt = new RectTransform();
			rt.go = go;
			if(old != null) {
				rt.localRot = old.localRot;
				rt.localScl = old.localScl;
				rt.parentTransform = old.parentTransform;
				rt.LocalPos = old.LocalPos;
				rt.children = old.children;
				foreach(Transform c in rt.children) {
					c.parentTransform = rt;
				}
				if(old.parentTransform != null) {
					List<Transform> siblings = old.parentTransform.children;
					siblings[siblings.IndexOf(old)] = rt;
				}
				old.destroyed = true;
				go.components[0] = rt;
			} else {
				go.components.Insert(0, rt);
			}
			return rt;
		}

		// ---- activation ----

		/// <summary>Brings a script in line with its object's state: Awake once active, then OnEnable/OnDisable.</summary>
		internal static void Sync(MonoBehaviour mb) {
			if(mb.destroyed || mb.go == null || mb.go.isAsset) {
				return;
			}
			bool active = mb.go.activeInHierarchy;
			if(active && !mb.awoken) {
				mb.awoken = true;
				Messages.Call(mb, "Awake");
				if(mb.destroyed || mb.go.destroyed) {
					return;
				}
				active = mb.go.activeInHierarchy;
			}
			bool on = active && mb.enabled;
			if(on && !mb.enabledState) {
				mb.enabledState = true;
				Messages.Call(mb, "OnEnable");
			} else if(!on && mb.enabledState) {
				mb.enabledState = false;
				Messages.Call(mb, "OnDisable");
			}
			if(!active) {
				Coroutines.Stop(mb, c => true);
			}
		}

		/// <summary>Syncs every script under an object whose active state or parent changed.</summary>
		internal static void SyncHierarchy(GameObject go) {
			List<MonoBehaviour> list = new List<MonoBehaviour>();
			CollectBehaviours(go, list);
			foreach(MonoBehaviour mb in list) {
				Sync(mb);
			}
		}

		private static void CollectBehaviours(GameObject go, List<MonoBehaviour> list) {
			foreach(Component c in go.components) {
				MonoBehaviour mb = c as MonoBehaviour;
				if(mb != null) {
					list.Add(mb);
				}
			}
			if(go.transform != null) {
				foreach(Transform child in go.transform.children.ToArray()) {
					CollectBehaviours(child.gameObject, list);
				}
			}
		}

		// ---- destroying ----

		internal static void ScheduleDestroy(Object obj, float delay) {
			// Outside a frame, a Destroy with no delay happens at once here. In Unity, Destroy
			// never happens at the call: the object is removed later, after the current Update
			// loop and before rendering, and DestroyImmediate is the form that acts at once.
			if(!EngineLoop.InFrame && delay <= 0f) {
				obj.DestroyNow();
				return;
			}
			pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
		}

		/// <summary>Destroys the objects whose time has come (called by the frame loop between phases).</summary>
		internal static void FlushDestroyed() {
			if(pendingDestroy.Count == 0) {
				return;
			}
			float now = Time.time;
			List<KeyValuePair<Object, float>> due = pendingDestroy.FindAll(p => p.Value <= now);
			pendingDestroy.RemoveAll(p => p.Value <= now);
			foreach(KeyValuePair<Object, float> p in due) {
				if(!Object.IsNull(p.Key)) {
					p.Key.DestroyNow();
				}
			}
		}

		internal static void DestroyComponent(Component c) {
			if(c.destroyed) {
				return;
			}
			MonoBehaviour mb = c as MonoBehaviour;
			if(mb != null) {
				EndBehaviour(mb);
			}
			c.destroyed = true;
			behavioursDirty |= mb != null;
			if(c.go != null) {
				c.go.components.Remove(c);
			}
		}

		private static void EndBehaviour(MonoBehaviour mb) {
			if(mb.enabledState) {
				mb.enabledState = false;
				Messages.Call(mb, "OnDisable");
			}
			Coroutines.Stop(mb, c => true);
			if(mb.awoken) {
				Messages.Call(mb, "OnDestroy");
			}
		}

		internal static void DestroyGameObject(GameObject go) {
			if(go.destroyed) {
				return;
			}
			List<MonoBehaviour> list = new List<MonoBehaviour>();
			CollectBehaviours(go, list);
			foreach(MonoBehaviour mb in list) {
				if(mb.enabledState) {
					mb.enabledState = false;
					Messages.Call(mb, "OnDisable");
				}
			}
			foreach(MonoBehaviour mb in list) {
				if(!mb.destroyed) {
					EndBehaviour(mb);
					mb.destroyed = true;
				}
			}
			MarkDestroyed(go);
			Transform t = go.transform;
			if(t != null && t.parentTransform != null) {
				t.parentTransform.children.Remove(t);
				t.parentTransform = null;
			}
		}

		private static void MarkDestroyed(GameObject go) {
			go.destroyed = true;
			foreach(Component c in go.components) {
				c.destroyed = true;
			}
			if(go.transform != null) {
				foreach(Transform child in go.transform.children) {
					MarkDestroyed(child.gameObject);
				}
			}
			objectsDirty = true;
			behavioursDirty = true;
		}

		/// <summary>Destroys every object (at the end of a run).</summary>
		internal static void DestroyAll() {
			foreach(GameObject go in AllGameObjects()) {
				if(!go.destroyed && go.transform.parent == null) {
					go.DestroyNow();
				}
			}
			pendingDestroy.Clear();
		}
	}
}
