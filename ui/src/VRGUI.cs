using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// The GUI shown in VR: a panel at guiDistance in front of the VR camera that the 2D GUI is drawn
/// on (subclasses draw it in OnVRGUI) and that the gaze cursor moves over. It can be hidden and
/// shown; the change is announced by OnVRGUIVisibilityChanged.
/// </summary>
public abstract class VRGUI : MonoBehaviour
{
	public bool acceptMouse = true;
	public float guiDistance = 1.5f;
	public float guiWidth = 1.6f;

	private static bool isGUIVisible = true;

	public event Action<bool> OnVRGUIVisibilityChanged;

	private Vector2 cursor;

	public static bool IsGUIVisible()
	{
		return isGUIVisible;
	}

	public virtual void Start()
	{
	}

	public abstract void OnVRGUI();

	public void ToggleGui()
	{
		SetVisible(!isGUIVisible);
	}

	/// <summary>
	/// Shows the GUI when it is hidden; with replace the panel is also placed anew in front of the
	/// camera.
	/// </summary>
	public void ShowGuiIfItsHidden(bool replace = true)
	{
		if (!isGUIVisible)
			SetVisible(true);
		if (replace)
			PlaceInFrontOfCamera();
	}

	/// <summary>
	/// Places the panel in front of the camera after the given delay (seconds).
	/// </summary>
	public void RefreshGUIPositionIn(float delay)
	{
		StartCoroutine(RefreshGUIPosition(delay));
	}

	/// <summary>
	/// The world position of the cursor on the panel.
	/// </summary>
	public Vector3 GetCursorPosition()
	{
		var normalized = new Vector2(cursor.x / Mathf.Max(1, Screen.width) - 0.5f, cursor.y / Mathf.Max(1, Screen.height) - 0.5f);
		float height = guiWidth * Screen.height / Mathf.Max(1, Screen.width);
		return transform.position + transform.right * normalized.x * guiWidth + transform.up * normalized.y * height;
	}

	private IEnumerator RefreshGUIPosition(float delay)
	{
		yield return new WaitForSeconds(delay);
		PlaceInFrontOfCamera();
	}

	private void PlaceInFrontOfCamera()
	{
		var camera = aux.UnityHelpers.Camera3d;
		if (camera == null)
			return;
		var forward = camera.transform.forward;
		forward.y = 0;
		if (forward.sqrMagnitude < 0.0001f)
			forward = Vector3.forward;
		forward.Normalize();
		transform.position = camera.transform.position + forward * guiDistance;
		transform.rotation = Quaternion.LookRotation(forward);
	}

	private void SetVisible(bool visible)
	{
		if (isGUIVisible == visible)
			return;
		isGUIVisible = visible;
		if (OnVRGUIVisibilityChanged != null)
			OnVRGUIVisibilityChanged(visible);
	}

	protected virtual void Update()
	{
		if (acceptMouse)
			cursor = Input.mousePosition;
	}

	protected virtual void OnGUI()
	{
		if (isGUIVisible && VRManager.VRForced)
			OnVRGUI();
	}
}
