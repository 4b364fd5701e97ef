/// <summary>
/// The faces of the scene's sky box, in the order of the environment's skyBoxTextures_index.
/// </summary>
public enum SkyBoxSides
{
	Front = 0,
	Backside = 1,
	Left = 2,
	Right = 3,
	Up = 4,
	Down = 5
}
