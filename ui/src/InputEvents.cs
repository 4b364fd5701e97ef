using System.Collections.Generic;
using UnityEngine;

// The messages of the input event bus (see Events and InputSystem).

/// <summary>The mouse moved (pixels).</summary>
public sealed class MouseMove
{
	public Vector3 pixelPosition;
	public Vector3 pixelDelta;
	/// <summary>pixelDelta as a fraction of the screen size.</summary>
	public Vector3 normalizedDelta;
}

/// <summary>The mouse wheel turned.</summary>
public sealed class MouseWheel
{
	public float delta;
}

/// <summary>Keys held down this frame.</summary>
public sealed class KeyboardButtonsHolded
{
	public HashSet<KeyCode> buttons = new HashSet<KeyCode>();
}

/// <summary>Keys released this frame.</summary>
public sealed class KeyboardButtonsUp
{
	public HashSet<KeyCode> buttons = new HashSet<KeyCode>();
}

/// <summary>Gamepad buttons held down this frame.</summary>
public sealed class GamepadButtonsHolded
{
	public HashSet<GamepadButtons> buttons = new HashSet<GamepadButtons>();
}

/// <summary>Gamepad buttons released this frame.</summary>
public sealed class GamepadButtonsUp
{
	public HashSet<GamepadButtons> buttons = new HashSet<GamepadButtons>();
}

/// <summary>Movement (x: sideways, y: forward) from the keyboard.</summary>
public sealed class MovementAxis
{
	public Vector2 axis;
}

/// <summary>Looking around (x: yaw, y: pitch) from the mouse.</summary>
public sealed class LookAxis
{
	public Vector2 axis;
}

/// <summary>Movement from the gamepad's left stick.</summary>
public sealed class MovementAxisGamepad
{
	public Vector2 axis;
}

/// <summary>Looking around with the gamepad's right stick.</summary>
public sealed class LookAxisGamepad
{
	public Vector2 axis;
}

/// <summary>Movement from the on-screen joystick (touch).</summary>
public sealed class MovementAxesChange
{
	public Vector2 stateAxes;
}

/// <summary>Rotation from a touch drag.</summary>
public sealed class RotationAxesChange
{
	public Vector2 stateAxes;
}

/// <summary>A 3D mouse (3Dconnexion) report: translation, rotation and the button bits.</summary>
public sealed class SpaceWareEvent
{
	public Vector3 move;
	public Vector3 rotate;
	public int buttons;
}

/// <summary>The screen resolution changed.</summary>
public sealed class ResolutionChange
{
}
