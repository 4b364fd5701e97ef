// Stand-in for the game engine's API: colliders, rigid bodies and Physics (no physics world: ray casts report no hit).
using System;
using System.Collections.Generic;

namespace UnityEngine {
	[Flags]
	public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

	public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

	public struct RaycastHit {
		public Vector3 point { get; set; }
		public Vector3 normal { get; set; }
		public float distance { get; set; }
		public Collider collider { get; set; }
		public Vector2 textureCoord { get; set; }
		public int triangleIndex { get; set; }

		public Transform transform {
			get { return collider != null ? collider.transform : null; }
		}

		public Rigidbody rigidbody {
			get { return collider != null ? collider.GetComponent<Rigidbody>() : null; }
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

		public static int GetMask(params string[] layerNames) {
			int m = 0;
			foreach(string n in layerNames) {
				int l = NameToLayer(n);
				if(l >= 0) {
					m |= 1 << l;
				}
			}
			return m;
		}
	}

	public class Collider : Component {
		public bool enabled { get; set; } = true;
		public bool isTrigger { get; set; }
		public Material sharedMaterial { get; set; }

		public virtual Bounds bounds {
			get { return new Bounds(transform.position, Vector3.zero); }
		}

		public Rigidbody attachedRigidbody {
			get { return GetComponentInParent<Rigidbody>(); }
		}

		public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) {
			hitInfo = new RaycastHit();
			return false;
		}

		public Vector3 ClosestPointOnBounds(Vector3 position) {
			return bounds.ClosestPoint(position);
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

	public class SphereCollider : Collider {
		public Vector3 center { get; set; }
		public float radius { get; set; } = 0.5f;
	}

	public class CapsuleCollider : Collider {
		public Vector3 center { get; set; }
		public float radius { get; set; } = 0.5f;
		public float height { get; set; } = 2f;
	}

	public class MeshCollider : Collider {
		public Mesh sharedMesh { get; set; }
		public bool convex { get; set; }
	}

	public class CharacterController : Collider {
		public float radius { get; set; } = 0.5f;
		public float height { get; set; } = 2f;
		public float slopeLimit { get; set; } = 45f;
		public float stepOffset { get; set; } = 0.3f;
		public float skinWidth { get; set; } = 0.08f;
		public Vector3 center { get; set; }
		public Vector3 velocity { get; private set; }
		public bool isGrounded { get; private set; }
		public CollisionFlags collisionFlags { get; private set; }
		public bool detectCollisions { get; set; } = true;

		/// <summary>Moves freely: nothing collides.</summary>
		public CollisionFlags Move(Vector3 motion) {
			transform.position += motion;
			velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero;
			collisionFlags = CollisionFlags.None;
			isGrounded = false;
			return CollisionFlags.None;
		}

		public bool SimpleMove(Vector3 speed) {
			Move(speed * Time.deltaTime);
			return false;
		}
	}

	public class Rigidbody : Component {
		public bool isKinematic { get; set; }
		public bool freezeRotation { get; set; }
		public bool useGravity { get; set; } = true;
		public float mass { get; set; } = 1f;
		public float drag { get; set; }
		public Vector3 velocity { get; set; }
		public Vector3 angularVelocity { get; set; }

		public void AddForce(Vector3 force) {
		}

		public void MovePosition(Vector3 position) {
			transform.position = position;
		}

		public void MoveRotation(Quaternion rot) {
			transform.rotation = rot;
		}
	}

	public static class Physics {
		public const int DefaultRaycastLayers = -5;
		public const int AllLayers = -1;
		public const int IgnoreRaycastLayer = 4;

		public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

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

		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) {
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

		public static RaycastHit[] RaycastAll(Ray ray) {
			return new RaycastHit[0];
		}

		public static RaycastHit[] RaycastAll(Ray ray, float maxDistance) {
			return new RaycastHit[0];
		}

		public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask) {
			return new RaycastHit[0];
		}

		public static bool CheckSphere(Vector3 position, float radius) {
			return false;
		}

		public static bool CheckSphere(Vector3 position, float radius, int layerMask) {
			return false;
		}

		public static Collider[] OverlapSphere(Vector3 position, float radius) {
			return new Collider[0];
		}

		public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) {
			return new Collider[0];
		}

		public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance) {
			hitInfo = new RaycastHit();
			return false;
		}

		public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance, int layerMask) {
			hitInfo = new RaycastHit();
			return false;
		}

		public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) {
			hitInfo = new RaycastHit();
			return false;
		}
	}
}
