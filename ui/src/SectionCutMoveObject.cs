using UnityEngine;

/// <summary>
/// The handle that is dragged to move the section cut plane; coloured by the cut's state.
/// </summary>
public sealed class SectionCutMoveObject : MonoBehaviour
{
	public Transform rightConeTransform;

	public void SetColor(Color color)
	{
		foreach (var renderer in GetComponentsInChildren<Renderer>())
			renderer.material.color = color;
	}
}
