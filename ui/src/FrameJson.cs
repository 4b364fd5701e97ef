/// <summary>
/// Flat copy of a Frame using doubles, the form each camera sample takes in JSON.
/// </summary>
public class FrameJson
{
	public double timer;

	public double camX;

	public double camY;

	public double camZ;

	public double upX;

	public double upY;

	public double upZ;

	public double forwardX;

	public double forwardY;

	public double forwardZ;

	public double fov;
}
