using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Mouse, keyboard and gamepad input of the viewer: reads the engine's input every frame and
/// sends it on the event bus (Events) as MouseMove, MouseWheel, keys and gamepad buttons held and
/// released, and movement and look axes.
/// </summary>
public sealed class InputSystem : MonoBehaviour
{
	private const float gamepadDeadZone = 0.1f;

	private static KeyCode[] allKeys;

	private Vector3 lastMousePosition;
	private readonly HashSet<KeyCode> heldKeys = new HashSet<KeyCode>();
	private readonly HashSet<GamepadButtons> heldButtons = new HashSet<GamepadButtons>();

	public static InputSystem CreateInstance()
	{
		return aux.Singleton<InputSystem>.Instance;
	}

	public static float InputGetAxisHorizontalGamepad()
	{
		return Input.GetAxis("Xbox_LeftX");
	}

	public static float InputGetAxisVerticalGamepad()
	{
		return Input.GetAxis("Xbox_LeftY");
	}

	/// <summary>
	/// With the left bumper held the right stick moves the camera up and down instead of turning it.
	/// </summary>
	public static bool MoveCameraInsteadOfLookingOnGamepadRight()
	{
		return Input.GetButton("Xbox_LB");
	}

	private void Awake()
	{
		if (allKeys == null)
			allKeys = Array.FindAll((KeyCode[])Enum.GetValues(typeof(KeyCode)), key => key != KeyCode.None
				&& !key.ToString().StartsWith("Mouse") && !key.ToString().StartsWith("Joystick"));
		lastMousePosition = Input.mousePosition;
	}

	private void Update()
	{
		UpdateMouse();
		UpdateKeyboard();
		UpdateGamepad();
	}

	private void UpdateMouse()
	{
		Vector3 position = Input.mousePosition;
		if (position != lastMousePosition)
		{
			var delta = position - lastMousePosition;
			Events.CallSync(new MouseMove { pixelPosition = position, pixelDelta = delta, normalizedDelta = new Vector3(delta.x / Mathf.Max(1, Screen.width), delta.y / Mathf.Max(1, Screen.height), 0) });
			lastMousePosition = position;
		}

		float wheel = Input.GetAxis("Mouse ScrollWheel");
		if (Mathf.Approximately(wheel, 0))
			wheel = Input.mouseScrollDelta.y * 0.1f;
		if (!Mathf.Approximately(wheel, 0))
			Events.CallSync(new MouseWheel { delta = wheel });

		// A drag with any button looks around: the left one, the right one of the game navigation, the middle one.
		if (Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2))
		{
			var look = new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
			if (look != Vector2.zero)
				Events.CallSync(new LookAxis { axis = look });
		}
	}

	private void UpdateKeyboard()
	{
		var held = new KeyboardButtonsHolded();
		var up = new KeyboardButtonsUp();
		foreach (var key in allKeys)
		{
			if (Input.GetKey(key))
				held.buttons.Add(key);
			else if (heldKeys.Contains(key))
				up.buttons.Add(key);
		}
		heldKeys.Clear();
		heldKeys.UnionWith(held.buttons);
		if (held.buttons.Count > 0)
			Events.CallSync(held);
		if (up.buttons.Count > 0)
			Events.CallSync(up);

		var movement = new Vector2(Input.GetAxis("Horizontal"), Input.GetAxis("Vertical"));
		if (movement != Vector2.zero)
			Events.CallSync(new MovementAxis { axis = movement });
	}

	private void UpdateGamepad()
	{
		var held = new GamepadButtonsHolded();
		AddIfHeld(held.buttons, GamepadButtons.A, "Xbox_A");
		AddIfHeld(held.buttons, GamepadButtons.B, "Xbox_B");
		AddIfHeld(held.buttons, GamepadButtons.X, "Xbox_X");
		AddIfHeld(held.buttons, GamepadButtons.Y, "Xbox_Y");
		AddIfHeld(held.buttons, GamepadButtons.LB, "Xbox_LB");
		AddIfHeld(held.buttons, GamepadButtons.RB, "Xbox_RB");
		if (Input.GetAxis("Xbox_LT") > 0.5f)
			held.buttons.Add(GamepadButtons.LT);
		if (Input.GetAxis("Xbox_RT") > 0.5f)
			held.buttons.Add(GamepadButtons.RT);
		float rightY = GamepadRightAnalog.GetYAxis(true);
		if (rightY > 0.5f)
			held.buttons.Add(GamepadButtons.RightAxisUp);
		else if (rightY < -0.5f)
			held.buttons.Add(GamepadButtons.RightAxisDown);

		var up = new GamepadButtonsUp();
		foreach (var button in heldButtons)
			if (!held.buttons.Contains(button))
				up.buttons.Add(button);
		heldButtons.Clear();
		heldButtons.UnionWith(held.buttons);
		if (held.buttons.Count > 0)
			Events.CallSync(held);
		if (up.buttons.Count > 0)
			Events.CallSync(up);

		var movement = new Vector2(InputGetAxisHorizontalGamepad(), InputGetAxisVerticalGamepad());
		if (movement.magnitude > gamepadDeadZone)
			Events.CallSync(new MovementAxisGamepad { axis = movement });
		var look = new Vector2(GamepadRightAnalog.GetXAxis(true), MoveCameraInsteadOfLookingOnGamepadRight() ? 0 : rightY);
		if (look != Vector2.zero)
			Events.CallSync(new LookAxisGamepad { axis = look });
	}

	private static void AddIfHeld(HashSet<GamepadButtons> buttons, GamepadButtons button, string name)
	{
		if (Input.GetButton(name))
			buttons.Add(button);
	}
}

/// <summary>
/// The gamepad's right stick, with an optional dead zone.
/// </summary>
public static class GamepadRightAnalog
{
	private const float deadZone = 0.15f;

	/// <summary>
	/// True when the joystick connected first is an Xbox 360 (or compatible) pad.
	/// </summary>
	public static bool xbox360ProfileIsActive
	{
		get
		{
			var names = Input.GetJoystickNames();
			return names != null && names.Length > 0 && names[0] != null && names[0].ToLower().Contains("xbox");
		}
	}

	public static float GetXAxis(bool withDeadZone)
	{
		return Filter(Input.GetAxis("Xbox_RightX"), withDeadZone);
	}

	public static float GetYAxis(bool withDeadZone)
	{
		return Filter(Input.GetAxis("Xbox_RightY"), withDeadZone);
	}

	private static float Filter(float value, bool withDeadZone)
	{
		return withDeadZone && Mathf.Abs(value) < deadZone ? 0f : value;
	}
}
