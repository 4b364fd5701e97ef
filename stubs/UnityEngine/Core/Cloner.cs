// Stand-in for the game engine's API: Instantiate, cloning an object or a GameObject hierarchy with its components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine {
	internal static class Cloner {
		private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		internal static Object Instantiate(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation) {
			if(Object.IsNull(original)) {
				throw new ArgumentException("The Object you want to instantiate is null.");
			}
			GameObject sourceGo = original as GameObject ?? (original is Component ? ((Component)original).gameObject : null);
			if(sourceGo == null) {
				Object copy = original.CloneObject();
				copy.name = original.name + "(Clone)";
				return copy;
			}
			Dictionary<Object, Object> map = new Dictionary<Object, Object>();
			GameObject clone = CloneTree(sourceGo, map);
			clone.name = sourceGo.name + "(Clone)";
			Transform t = clone.transform;
			Transform st = sourceGo.transform;
			if(parent != null) {
				t.parentTransform = parent;
				parent.children.Add(t);
			}
			if(parent == null || worldSpace) {
				t.position = position ?? st.position;
				t.rotation = rotation ?? st.rotation;
			}
			foreach(KeyValuePair<Object, Object> pair in map) {
				Component c = pair.Value as Component;
				if(c != null && !(c is Transform)) {
					RemapFields(c, map);
					c.OnAdded();
				}
			}
			Engine.SyncHierarchy(clone);
			return map[original];
		}

		private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map) {
			GameObject go = new GameObject(source.name, false);
			go.SetActiveSilently(source.activeSelf);
			go.layer = source.layer;
			go.tag = source.tag;
			map[source] = go;
			foreach(Component c in source.components) {
				if(c.destroyed) {
					continue;
				}
				Component copy;
				Transform st = c as Transform;
				if(st != null) {
					Transform t = st is RectTransform ? (Transform)st.CloneObject() : new Transform();
					if(!(t is RectTransform)) {
						t.LocalPos = st.LocalPos;
					}
					t.localRot = st.localRot;
					t.localScl = st.localScl;
					t.parentTransform = null;
					t.children = new List<Transform>();
					copy = t;
				} else {
					copy = CloneComponent(c);
				}
				copy.go = go;
				go.components.Add(copy);
				if(copy is MonoBehaviour) {
					Engine.Register((MonoBehaviour)copy);
				}
				map[c] = copy;
			}
			foreach(Transform child in source.transform.children) {
				GameObject childCopy = CloneTree(child.gameObject, map);
				childCopy.transform.parentTransform = go.transform;
				go.transform.children.Add(childCopy.transform);
			}
			return go;
		}

		/// <summary>
		/// A new instance of the component's type (its initializers run) gets the copied state: all fields of the engine's
		/// own classes except [NonSerialized] caches, and the serialized fields (public or [SerializeField]) of scripts.
		/// Lists and arrays get their own copy; events start without the listeners added at run time.
		/// </summary>
		private static Component CloneComponent(Component c) {
			Type type = c.GetType();
			Component copy;
			try {
				copy = (Component)Activator.CreateInstance(type, true);
			} catch(MissingMethodException) {
				copy = (Component)c.CloneObject();
			}
			for(Type t = type; t != null && t != typeof(Object); t = t.BaseType) {
				bool engineType = t.Assembly == typeof(Object).Assembly;
				foreach(FieldInfo f in t.GetFields(Flags)) {
					if(f.IsLiteral || f.IsInitOnly || f.IsNotSerialized) {
						continue;
					}
					if(!engineType && !IsSerialized(f)) {
						continue;
					}
					if(t == typeof(Component)) {
						continue;
					}
					// Fields other than arrays, generic lists and events are copied by reference,
					// so a plain serializable class or a Dictionary ends up shared by source and
					// clone, whereas Unity gives the clone its own copy of serializable class
					// values and leaves unserialized types such as Dictionary at the clone's own
					// initial value.
					object value = f.GetValue(c);
					if(value is UnityEventBase) {
						value = Activator.CreateInstance(value.GetType());
					} else if(value is Array) {
						value = ((Array)value).Clone();
					} else if(value is IList && value.GetType().IsGenericType) {
						IList list = (IList)Activator.CreateInstance(value.GetType());
						foreach(object item in (IList)value) {
							list.Add(item);
						}
						value = list;
					}
					f.SetValue(copy, value);
				}
			}
			copy.name = c.name;
			return copy;
		}

		private static bool IsSerialized(FieldInfo f) {
			if(f.IsNotSerialized) {
				return false;
			}
			return f.IsPublic || f.IsDefined(typeof(SerializeField), true);
		}

		/// <summary>Points references to objects inside the cloned hierarchy at their clones.</summary>
		private static void RemapFields(Component c, Dictionary<Object, Object> map) {
			for(Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType) {
				foreach(FieldInfo f in t.GetFields(Flags)) {
					if(f.IsLiteral) {
						continue;
					}
					// Only references held directly in a field, list or array are remapped; one
					// inside a nested serializable class still points into the original hierarchy,
					// unlike Unity, which remaps references anywhere in the serialized data.
					if(typeof(Object).IsAssignableFrom(f.FieldType)) {
						Object v = f.GetValue(c) as Object;
						Object mapped;
						if(!ReferenceEquals(v, null) && map.TryGetValue(v, out mapped)) {
							f.SetValue(c, mapped);
						}
					} else if(typeof(IList).IsAssignableFrom(f.FieldType)) {
						IList list = f.GetValue(c) as IList;
						if(list == null || list.IsReadOnly && !(list is Array)) {
							continue;
						}
						for(int i = 0; i < list.Count; i++) {
							Object v = list[i] as Object;
							Object mapped;
							if(!ReferenceEquals(v, null) && map.TryGetValue(v, out mapped)) {
								list[i] = mapped;
							}
						}
					}
				}
			}
		}
	}
}
