using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Subclasses define what showing and hiding the scene rooms means.
/// </summary>
public abstract class SceneRoomsBase : MonoBehaviour
{
	/// <summary>
	/// Hide this instance.
	/// </summary>
	public abstract void Hide();

	/// <summary>
	/// Show this instance.
	/// </summary>
	public abstract void Show();
}

public class SceneRoom5 : MonoBehaviour
{
	public RectTransform container;
	public Image icon;
	public Text label;
}
