using UnityEngine;

/// <summary>
/// The image effects of the 3D camera that the scene switches: the edge detection drawn for the
/// sketch mode (found on the camera when not assigned).
/// </summary>
[RequireComponent(typeof(Camera))]
public sealed class EffectsService : MonoBehaviour
{
	[SerializeField]
	private EdgeDetectEffectNormals edgeDetectEffectNormals;

	public EdgeDetectEffectNormals EdgeDetectEffectNormalsComponent
	{
		get
		{
			if (edgeDetectEffectNormals == null)
				edgeDetectEffectNormals = GetComponent<EdgeDetectEffectNormals>();
			return edgeDetectEffectNormals;
		}
	}
}
