// Stand-in for the engine's standard-assets image effects and water (rendering, not rebuilt): components that only need to exist
// and keep the settings the viewer gives them.
using UnityEngine;

public enum EdgeDetectMode
{
	TriangleDepthNormals = 0,
	RobertsCrossDepthNormals = 1
}

public class SunShafts : MonoBehaviour
{
}

public class EdgeDetectEffectNormals : MonoBehaviour
{
	public EdgeDetectMode mode = EdgeDetectMode.TriangleDepthNormals;
}

public class AntialiasingAsPostEffect : MonoBehaviour
{
}

public class PlanarReflection : MonoBehaviour
{
}

public class WaterBase : MonoBehaviour
{
}

public class WaterTile : MonoBehaviour
{
	public PlanarReflection reflection;
	public WaterBase waterBase;
	public Camera cam;
}

namespace UnityStandardAssets.ImageEffects
{
	/// <summary>The dome's fisheye effect on one camera: the shader and the lens offset it is drawn with.</summary>
	public class IglooFisheye : MonoBehaviour
	{
		public Shader fishEyeShader;
		public Vector2 xy;

		public void setXY(Vector2 value)
		{
			xy = value;
		}
	}
}
