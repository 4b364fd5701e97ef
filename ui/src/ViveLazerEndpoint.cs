using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Holds the canvas, the reticle image and the transform that ViveControllersInput moves and tints
/// at the laser end.
/// </summary>
public class ViveLazerEndpoint : MonoBehaviour
{
	public Canvas canvas;

	public Image reticle;

	public Transform reticleTransform;
}
