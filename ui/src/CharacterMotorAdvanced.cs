using System;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

/// <summary>
/// Walking motor of the camera (AdvancedCamera outside fly mode): accelerates towards
/// inputMoveDirection at the movement's speeds, applies gravity, jumps on inputJump while
/// grounded, and moves the body through the KinematicController, which reports the surfaces it
/// hits (OnKinematicColliderHit). Written from its callers; it takes the project's
/// KinematicController.ColliderHit, so it lives here.
/// </summary>
[RequireComponent(typeof(KinematicController))]
public class CharacterMotorAdvanced : MonoBehaviour
{
	[Serializable]
	public class CharacterMotorMovement
	{
		public float maxForwardSpeed = 3.0f;
		public float maxSidewaysSpeed = 2.0f;
		public float maxBackwardsSpeed = 2.0f;
		public float maxGroundAcceleration = 30.0f;
		public float maxAirAcceleration = 20.0f;
		public float gravity = 10.0f;
		public float maxFallSpeed = 20.0f;

		// Live state, carried over when AdvancedCamera swaps movement sets.
		[NonSerialized] public CollisionFlags collisionFlags;
		[NonSerialized] public Vector3 velocity;
		[NonSerialized] public Vector3 frameVelocity = Vector3.zero;
		[NonSerialized] public Vector3 hitPoint = Vector3.zero;
		[NonSerialized] public Vector3 lastHitPoint = new Vector3(float.PositiveInfinity, 0, 0);
	}

	public bool canControl = true;
	/// <summary>Height of a jump, in scene units.</summary>
	public float jumpHeight = 1.0f;

	[NonSerialized] public Vector3 inputMoveDirection = Vector3.zero;
	[NonSerialized] public bool inputJump = false;

	public CharacterMotorMovement movement = new CharacterMotorMovement();

	private KinematicController controller;
	private Transform tr;
	private bool grounded;
	private Vector3 groundNormal = Vector3.zero;

	void Awake()
	{
		controller = GetComponent<KinematicController>();
		tr = transform;
	}

	void Update()
	{
		float dt = Time.deltaTime;
		if (dt <= 0f)
			return;

		Vector3 velocity = movement.velocity;

		// Horizontal velocity moves towards the wanted one, limited by the acceleration.
		Vector3 desired = canControl ? DesiredHorizontalVelocity() : Vector3.zero;
		Vector3 horizontal = new Vector3(velocity.x, 0f, velocity.z);
		Vector3 change = desired - horizontal;
		float maxChange = (grounded ? movement.maxGroundAcceleration : movement.maxAirAcceleration) * dt;
		if (change.sqrMagnitude > maxChange * maxChange)
			change = change.normalized * maxChange;
		velocity += change;

		// Gravity, and a jump from the ground.
		if (grounded)
		{
			velocity.y = Mathf.Min(0f, velocity.y) - movement.gravity * dt;
			if (canControl && inputJump)
			{
				velocity.y = Mathf.Sqrt(2f * jumpHeight * movement.gravity);
				grounded = false;
			}
		}
		else
		{
			velocity.y = Mathf.Max(velocity.y - movement.gravity * dt, -movement.maxFallSpeed);
		}

		Vector3 before = tr.position;
		groundNormal = Vector3.zero;
		movement.lastHitPoint = movement.hitPoint;
		Vector3 delta = (velocity + movement.frameVelocity) * dt;
		if (controller != null)
		{
			movement.collisionFlags = controller.Move(delta);
		}
		else
		{
			tr.position += delta;
			movement.collisionFlags = CollisionFlags.None;
		}

		// The real movement gives the velocity; a jump keeps its upward speed until it is spent.
		Vector3 moved = (tr.position - before) / dt;
		movement.velocity = new Vector3(moved.x, velocity.y > 0f ? Mathf.Min(velocity.y, moved.y) : moved.y, moved.z);

		grounded = (movement.collisionFlags & CollisionFlags.Below) != 0 && groundNormal.y > 0.01f;
		if (grounded)
			movement.velocity.y = 0f;
	}

	/// <summary>
	/// Called by the KinematicController for each surface it hits while moving: a surface below the
	/// body becomes the ground.
	/// </summary>
	public void OnKinematicColliderHit(KinematicController.ColliderHit hit)
	{
		if (hit.normal.y > 0f && hit.normal.y > groundNormal.y && hit.moveDirection.y < 0f)
		{
			groundNormal = hit.normal;
			movement.hitPoint = hit.point;
			movement.frameVelocity = Vector3.zero;
		}
	}

	private Vector3 DesiredHorizontalVelocity()
	{
		Vector3 direction = new Vector3(inputMoveDirection.x, 0f, inputMoveDirection.z);
		if (direction.sqrMagnitude > 1f)
			direction.Normalize();
		Vector3 local = tr.InverseTransformDirection(direction);
		local.x *= movement.maxSidewaysSpeed;
		local.z *= local.z > 0f ? movement.maxForwardSpeed : movement.maxBackwardsSpeed;
		local.y = 0f;
		return tr.TransformDirection(local);
	}
}
