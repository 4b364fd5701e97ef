// Stand-in for the dome (Igloo) asset's first-person controller: keeps the movement and rotation input modes, moves its object
// by Move, and while not frozen walks it with the engine's Horizontal/Vertical axes.
using UnityEngine;

public class IglooFirstPersonController : MonoBehaviour
{
	public enum MOVEMENT_MODE
	{
		WALKING,
		FLYING,
		FLYING_GHOST
	}

	public enum ROTATION_INPUT
	{
		STANDARD,
		GYROSC,
		XIMU
	}

	public MOVEMENT_MODE movementMode = MOVEMENT_MODE.WALKING;
	public ROTATION_INPUT rotationInput = ROTATION_INPUT.STANDARD;
	public float walkSpeed = 3f;

	/// <summary>While frozen the controller takes no input.</summary>
	public bool PlayerFrozen { get; set; }

	/// <summary>Moves the object by a world-space offset.</summary>
	public void Move(Vector3 offset)
	{
		CharacterController controller = GetComponent<CharacterController>();
		if (controller != null && movementMode != MOVEMENT_MODE.FLYING_GHOST)
		{
			controller.Move(offset);
		}
		else
		{
			transform.position += offset;
		}
	}

	private void Update()
	{
		if (PlayerFrozen)
		{
			return;
		}
		Vector3 input = transform.forward * Input.GetAxis("Vertical") + transform.right * Input.GetAxis("Horizontal");
		if (input.sqrMagnitude > 0f)
		{
			Move(input * walkSpeed * Time.deltaTime);
		}
	}
}
