using aux;
using UnityEngine;

/// <summary>
/// An issue of the project in the viewer: its data (vim.Marker), the point of the scene it is
/// pinned to (where the issue's camera looks at the model, or in front of the camera when the
/// model is not hit) and its 3D bubble (a Marker or a ClashGameObject).
/// </summary>
public sealed class MarkerComponent
{
	/// <summary>
	/// Distance in front of the camera when the view ray hits nothing of the model.
	/// </summary>
	private const float defaultIssueDistance = 3f;

	private IssueGOBase gameObject;

	public MarkerComponent(vim.Marker data)
	{
		this.data = data;
		var camera = data.Camera;
		if (camera == null)
			return;
		var ray = new Ray(camera.Position.ToV3(), camera.Forward.ToV3().normalized);
		SceneBuilder2.RaycastHitObj hit;
		if (SceneBuilder2.Instance != null && SceneBuilder2.Instance.Raycast(ray, out hit) && hit.obj != null)
			issuePos = hit.point;
		else
			issuePos = ray.GetPoint(defaultIssueDistance);
		issuePosIsSet = true;
	}

	public vim.Marker data { get; private set; }

	public UnityEngine.Vector3 issuePos { get; private set; }

	public bool issuePosIsSet { get; private set; }

	public void SetGameObject(IssueGOBase issueObject)
	{
		gameObject = issueObject;
	}

	public void SetStatusColor(vim.Marker.StatusEnum status)
	{
		MarkerElement2.Status look;
		if (gameObject != null && MarkerElement2.statuses.TryGetValue(status, out look))
			gameObject.SetColor(look.color);
	}

	public void ToggleSelectViewOnGameObject(bool select)
	{
		if (gameObject != null)
			gameObject.ToggleSelectView(select);
	}

	public void ToggleMarkerVisible(bool visible)
	{
		if (gameObject != null)
			gameObject.ToggleVisible(visible);
	}

	public void DestroyObjects()
	{
		if (gameObject != null)
			Object.Destroy(gameObject.gameObject);
		gameObject = null;
	}
}
