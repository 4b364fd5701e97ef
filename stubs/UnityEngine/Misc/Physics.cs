// Stand-in for the game engine's API: colliders, rigid bodies and Physics (no physics world: ray casts report no hit).
using System;
using System.Collections.Generic;

namespace UnityEngine {
	[Flags]
	public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

	public struct RaycastHit {
		public Vector3 point { get; set; }
		public Vector3 normal { get; set; }
		public float distance { get; set; }
		public Collider collider { get; set; }

		/// <summary>
		/// Uses only the collider's transform, whereas Unity gives the attached Rigidbody's
		/// transform when the hit collider has one.
		/// </summary>
		public Transform transform {
			get { return collider != null ? collider.transform : null; }
		}
	}

	public struct LayerMask {
		private static readonly List<string> names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };
		private int mask;

		public int value {
			get { return mask; }
			set { mask = value; }
		}

		public static implicit operator int(LayerMask m) {
			return m.mask;
		}

		public static implicit operator LayerMask(int intVal) {
			return new LayerMask { mask = intVal };
		}

		/// <summary>
		/// The built-in layers keep their numbers; the project's own layer names (set up in the engine's editor) get the
		/// user layers 8..31 in the order they are first asked for.
		/// </summary>
		public static int NameToLayer(string layerName) {
			if(string.IsNullOrEmpty(layerName)) {
				return -1;
			}
			lock(names) {
				int i = names.IndexOf(layerName);
				if(i >= 0) {
					return i;
				}
				// Any new name gets a layer here until 32 names exist, after which it gets -1;
				// Unity gives -1 for any name not set up in the project.
				if(names.Count >= 32) {
					return -1;
				}
				names.Add(layerName);
				return names.Count - 1;
			}
		}

		public static string LayerToName(int layer) {
			lock(names) {
				return layer >= 0 && layer < names.Count ? names[layer] : string.Empty;
			}
		}
	}

	public class Collider : Component {
		public bool enabled { get; set; } = true;

		/// <summary>
		/// The base class gives a zero-size box at the transform's position, whereas Unity's bounds
		/// enclose the collider's shape.
		/// </summary>
		public virtual Bounds bounds {
			get { return new Bounds(transform.position, Vector3.zero); }
		}
	}

	public class BoxCollider : Collider {
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;

		public override Bounds bounds {
			get {
				Bounds b = new Bounds(transform.TransformPoint(center), Vector3.zero);
				Vector3 e = size * 0.5f;
				for(int i = 0; i < 8; i++) {
					b.Encapsulate(transform.TransformPoint(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
				}
				return b;
			}
		}
	}

	public class CharacterController : Collider {
		/// <summary>Moves freely: nothing collides.</summary>
		public CollisionFlags Move(Vector3 motion) {
			transform.position += motion;
			return CollisionFlags.None;
		}
	}

	public class Rigidbody : Component {
		public bool isKinematic { get; set; }
		public bool freezeRotation { get; set; }
	}

	public static class Physics {
		public const int DefaultRaycastLayers = -5;

		public static bool Raycast(Ray ray) {
			return false;
		}

		public static bool Raycast(Ray ray, float maxDistance) {
			return false;
		}

		public static bool Raycast(Ray ray, float maxDistance, int layerMask) {
			return false;
		}

		public static bool Raycast(Ray ray, out RaycastHit hitInfo) {
			return Raycast(ray, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers);
		}

		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) {
			return Raycast(ray, out hitInfo, maxDistance, DefaultRaycastLayers);
		}

		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) {
			hitInfo = new RaycastHit();
			return false;
		}

		public static bool Raycast(Vector3 origin, Vector3 direction) {
			return false;
		}

		public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) {
			return false;
		}

		public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) {
			return false;
		}

		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) {
			hitInfo = new RaycastHit();
			return false;
		}

		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) {
			hitInfo = new RaycastHit();
			return false;
		}

		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) {
			hitInfo = new RaycastHit();
			return false;
		}

		/// <summary>
		/// Always false here, whereas Unity reports whether any collider overlaps the sphere.
		/// </summary>
		public static bool CheckSphere(Vector3 position, float radius) {
			return false;
		}

		public static bool CheckSphere(Vector3 position, float radius, int layerMask) {
			return false;
		}
	}
}
