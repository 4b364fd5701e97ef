using application.logic;
using aux;
using UnityEngine;

/// <summary>
/// Controller of the map screen (MAP_SCREEN): on entering it remembers the 3D camera (its height
/// and rotation, which the map marks), opens the map view and turns its camera on; zooming changes
/// the map camera's orthographic size; on leaving it closes the view and the map clipping.
/// </summary>
public sealed class MinimapController : MonoBehaviour
{
	[SerializeField]
	private iGUIMinimap minimap;
	[SerializeField]
	private Camera minimapCamera;
	[SerializeField]
	private float isometricAngle = -5f;
	[SerializeField]
	private float minOrthographicSize = 2f;
	[SerializeField]
	private float maxOrthographicSize = 500f;
	[SerializeField]
	private float zoomStep = 0.2f;

	private float lastCameraHeight;

	public float IsometricAngle
	{
		get { return isometricAngle; }
	}

	public Quaternion LastInteractiveCameraRotation { get; private set; }

	public float LastCameraHeight()
	{
		return lastCameraHeight;
	}

	/// <summary>
	/// Zooms the map around a point of the map camera's view (pixels); a positive amount zooms out.
	/// </summary>
	public void ZoomBy(Vector2 center, float amount)
	{
		if (minimapCamera == null)
			return;
		var transformOfCamera = minimapCamera.transform;
		Vector3 before = minimapCamera.ScreenPointToRay(center).origin;
		minimapCamera.orthographicSize = Mathf.Clamp(minimapCamera.orthographicSize * (1f + amount), minOrthographicSize, maxOrthographicSize);
		Vector3 after = minimapCamera.ScreenPointToRay(center).origin;
		// Keeps the point under the fingers in place.
		transformOfCamera.position += before - after;
	}

	private void Start()
	{
		Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
		if (minimap != null)
		{
			minimap.ZoomIn += () => ZoomBy(ViewCenter, -zoomStep);
			minimap.ZoomOut += () => ZoomBy(ViewCenter, zoomStep);
			minimap.SelectLevelButtonClicked += level => minimap.SelectLevel(level);
			minimap.SelectCurrentLevelButtonClicked += () => minimap.SelectCurrentLevel();
		}
		if (minimapCamera != null)
			minimapCamera.enabled = false;
	}

	private Vector2 ViewCenter
	{
		get { return new Vector2(minimapCamera.pixelWidth * 0.5f, minimapCamera.pixelHeight * 0.5f); }
	}

	private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
	{
		if (to == ScreensEnum.MAP_SCREEN)
		{
			var camera = UnityHelpers.Camera3d;
			if (camera != null)
			{
				lastCameraHeight = camera.transform.position.y;
				LastInteractiveCameraRotation = camera.transform.rotation;
			}
			if (minimapCamera != null)
				minimapCamera.enabled = true;
			if (minimap != null)
				minimap.Open();
		}
		else if (from == ScreensEnum.MAP_SCREEN && to != ScreensEnum.MEASSAGE_BOX && to != ScreensEnum.MODAL_BOX)
		{
			if (minimap != null)
				minimap.Close();
			if (minimapCamera != null)
				minimapCamera.enabled = false;
			if (SceneBuilder2.Instance != null)
				SceneBuilder2.Instance.DisableMapClipping();
		}
	}
}
