// Stand-in for the game engine's API: Transform, position/rotation/scale in a parent/child hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {
	public enum Space { World = 0, Self = 1 }

	public class Transform : Component, IEnumerable {
		internal Transform parentTransform;
		internal List<Transform> children = new List<Transform>();
		private Vector3 localPos = Vector3.zero;
		internal Quaternion localRot = Quaternion.identity;
		internal Vector3 localScl = Vector3.one;

		/// <summary>The stored local position (a RectTransform derives it from its anchored position).</summary>
		internal virtual Vector3 LocalPos {
			get { return localPos; }
			set { localPos = value; }
		}

		public Vector3 localPosition {
			get { return LocalPos; }
			set { LocalPos = value; }
		}

		public Quaternion localRotation {
			get { return localRot; }
			set { localRot = value; }
		}

		public Vector3 localScale {
			get { return localScl; }
			set { localScl = value; }
		}

		public Vector3 localEulerAngles {
			get { return localRot.eulerAngles; }
			set { localRot = Quaternion.Euler(value); }
		}

		public Vector3 position {
			get { return parentTransform == null ? LocalPos : parentTransform.localToWorldMatrix.MultiplyPoint3x4(LocalPos); }
			set { LocalPos = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value); }
		}

		public Quaternion rotation {
			get { return parentTransform == null ? localRot : parentTransform.rotation * localRot; }
			set { localRot = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
		}

		public Vector3 eulerAngles {
			get { return rotation.eulerAngles; }
			set { rotation = Quaternion.Euler(value); }
		}

		internal Vector3 lossyScale {
			get {
				Vector3 s = localScl;
				for(Transform p = parentTransform; p != null; p = p.parentTransform) {
					s = Vector3.Scale(s, p.localScl);
				}
				return s;
			}
		}

		public Vector3 right {
			get { return rotation * Vector3.right; }
			set { rotation = Quaternion.FromToRotation(Vector3.right, value); }
		}

		public Vector3 up {
			get { return rotation * Vector3.up; }
			set { rotation = Quaternion.FromToRotation(Vector3.up, value); }
		}

		public Vector3 forward {
			get { return rotation * Vector3.forward; }
			set { rotation = Quaternion.LookRotation(value); }
		}

		internal Matrix4x4 localToWorldMatrix {
			get {
				Matrix4x4 m = Matrix4x4.TRS(LocalPos, localRot, localScl);
				return parentTransform == null ? m : parentTransform.localToWorldMatrix * m;
			}
		}

		internal Matrix4x4 worldToLocalMatrix {
			get { return localToWorldMatrix.inverse; }
		}

		// ---- hierarchy ----

		public Transform parent {
			get { return parentTransform; }
			set { SetParent(value, true); }
		}

		public int childCount {
			get { return children.Count; }
		}

		public void SetParent(Transform p) {
			SetParent(p, true);
		}

		public void SetParent(Transform p, bool worldPositionStays) {
			if(ReferenceEquals(p, parentTransform)) {
				return;
			}
			for(Transform a = p; a != null; a = a.parentTransform) {
				if(ReferenceEquals(a, this)) {
					Debug.LogError("A transform cannot be parented to itself or to one of its children.");
					return;
				}
			}
			Vector3 pos = position;
			Quaternion rot = rotation;
			Vector3 scl = lossyScale;
			if(parentTransform != null) {
				parentTransform.children.Remove(this);
			}
			parentTransform = p;
			if(p != null) {
				p.children.Add(this);
			}
			if(worldPositionStays) {
				position = pos;
				rotation = rot;
				Vector3 ps = p != null ? p.lossyScale : Vector3.one;
				localScale = new Vector3(Div(scl.x, ps.x), Div(scl.y, ps.y), Div(scl.z, ps.z));
			}
			// Scripts are only brought in line with the new active state here. Unity also sends
			// OnTransformParentChanged to scripts on the moved object and
			// OnTransformChildrenChanged to scripts on the old and new parents, and neither
			// message is sent in this stub.
			if(go != null) {
				Engine.SyncHierarchy(go);
			}
		}

		private static float Div(float a, float b) {
			return b == 0f ? a : a / b;
		}

		public Transform GetChild(int index) {
			if(index < 0 || index >= children.Count) {
				throw new UnityException("Transform child out of bounds");
			}
			return children[index];
		}

		/// <summary>A child by name, or a descendant by a path "a/b".</summary>
		public Transform Find(string n) {
			if(n == null) {
				return null;
			}
			Transform t = this;
			foreach(string part in n.Split('/')) {
				if(part.Length == 0) {
					continue;
				}
				Transform found = null;
				foreach(Transform c in t.children) {
					if(c.name == part) {
						found = c;
						break;
					}
				}
				if(found == null) {
					return null;
				}
				t = found;
			}
			return t;
		}

		public int GetSiblingIndex() {
			return parentTransform != null ? parentTransform.children.IndexOf(this) : Engine.RootIndex(this);
		}

		public void SetSiblingIndex(int index) {
			// A root object keeps its place in this stub. In Unity, SetSiblingIndex also reorders
			// root objects within the scene, so SetSiblingIndex and SetAsLastSibling on a root do
			// nothing here.
			if(parentTransform == null) {
				return;
			}
			List<Transform> list = parentTransform.children;
			list.Remove(this);
			list.Insert(Mathf.Clamp(index, 0, list.Count), this);
		}

		public void SetAsLastSibling() {
			SetSiblingIndex(int.MaxValue);
		}

		/// <summary>
		/// The loop runs over a copy of the child list, so reparenting or destroying children while
		/// looping does not skip any child. Unity's enumerator reads the live children by index, so
		/// removing children in such a loop skips every other one.
		/// </summary>
		public IEnumerator GetEnumerator() {
			return children.ToArray().GetEnumerator();
		}

		// ---- space conversions ----

		public Vector3 TransformPoint(Vector3 p) {
			return localToWorldMatrix.MultiplyPoint3x4(p);
		}

		public Vector3 TransformPoint(float x, float y, float z) {
			return TransformPoint(new Vector3(x, y, z));
		}

		public Vector3 InverseTransformPoint(Vector3 p) {
			return worldToLocalMatrix.MultiplyPoint3x4(p);
		}

		public Vector3 InverseTransformPoint(float x, float y, float z) {
			return InverseTransformPoint(new Vector3(x, y, z));
		}

		public Vector3 TransformDirection(Vector3 d) {
			return rotation * d;
		}

		public Vector3 TransformDirection(float x, float y, float z) {
			return TransformDirection(new Vector3(x, y, z));
		}

		public Vector3 InverseTransformDirection(Vector3 d) {
			return Quaternion.Inverse(rotation) * d;
		}

		public Vector3 InverseTransformDirection(float x, float y, float z) {
			return InverseTransformDirection(new Vector3(x, y, z));
		}

		// ---- motion ----

		public void Translate(Vector3 translation) {
			Translate(translation, Space.Self);
		}

		public void Translate(Vector3 translation, Space relativeTo) {
			position += relativeTo == Space.World ? translation : TransformDirection(translation);
		}

		public void Translate(float x, float y, float z) {
			Translate(new Vector3(x, y, z), Space.Self);
		}

		public void Translate(float x, float y, float z, Space relativeTo) {
			Translate(new Vector3(x, y, z), relativeTo);
		}

		public void Translate(Vector3 translation, Transform relativeTo) {
			position += relativeTo != null ? relativeTo.TransformDirection(translation) : translation;
		}

		public void Rotate(Vector3 eulers) {
			Rotate(eulers, Space.Self);
		}

		public void Rotate(Vector3 eulers, Space relativeTo) {
			Quaternion q = Quaternion.Euler(eulers);
			if(relativeTo == Space.Self) {
				localRotation = localRotation * q;
			} else {
				rotation = q * rotation;
			}
		}

		public void Rotate(float xAngle, float yAngle, float zAngle) {
			Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);
		}

		public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) {
			Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
		}

		public void Rotate(Vector3 axis, float angle) {
			Rotate(axis, angle, Space.Self);
		}

		public void Rotate(Vector3 axis, float angle, Space relativeTo) {
			Quaternion q = Quaternion.AngleAxis(angle, axis);
			if(relativeTo == Space.Self) {
				localRotation = localRotation * q;
			} else {
				rotation = q * rotation;
			}
		}

		public void LookAt(Transform target) {
			LookAt(target.position, Vector3.up);
		}

		public void LookAt(Transform target, Vector3 worldUp) {
			LookAt(target.position, worldUp);
		}

		public void LookAt(Vector3 worldPosition) {
			LookAt(worldPosition, Vector3.up);
		}

		public void LookAt(Vector3 worldPosition, Vector3 worldUp) {
			Vector3 dir = worldPosition - position;
			if(dir.sqrMagnitude > 0f) {
				rotation = Quaternion.LookRotation(dir, worldUp);
			}
		}

		internal override void DestroyNow() {
			if(go != null && !go.destroyed) {
				Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead.");
				return;
			}
			base.DestroyNow();
		}
	}
}
