/// <summary>
/// Gamepad buttons and right-stick directions; A is value 0 and RightAxisDown is 9.
/// </summary>
public enum GamepadButtons
{
	A,
	B,
	X,
	Y,
	LB,
	RB,
	LT,
	RT,
	RightAxisUp,
	RightAxisDown
}
