using UnityEngine;

/// <summary>
/// A pin that holds a corner of a sheet placed in the 3D scene: the sphere (with the collider the
/// pointer hits) is dragged to move the sheet, or the pin itself when the pivots are being
/// changed. Its colour tells the mode and whether it is being dragged.
/// </summary>
public sealed class SheetPivotPin : MonoBehaviour
{
	public GameObject sphere;
	[SerializeField]
	private Color sheetModeColor = Color.white;
	[SerializeField]
	private Color pivotModeColor = Color.yellow;
	[SerializeField]
	private Color dragColor = Color.green;

	private bool dragging;
	private bool sheetMode = true;

	public Transform trf
	{
		get { return transform; }
	}

	public Vector3 position
	{
		get { return transform.position; }
		set { transform.position = value; }
	}

	/// <summary>
	/// Moves the sphere along the pin's forward axis, with the sheet's tiles that are shifted off
	/// the sheet's plane.
	/// </summary>
	public void SetOffset(float offset)
	{
		if (sphere != null)
			sphere.transform.localPosition = new Vector3(0, 0, offset);
	}

	public void SetDrag(bool drag)
	{
		dragging = drag;
		RefreshColor();
	}

	/// <summary>
	/// True: dragging the pin moves the sheet; false: it moves the pivot point.
	/// </summary>
	public void SetMode(bool moveSheet)
	{
		sheetMode = moveSheet;
		RefreshColor();
	}

	private void RefreshColor()
	{
		var target = sphere != null ? sphere.GetComponent<Renderer>() : GetComponent<Renderer>();
		if (target != null)
			target.material.color = dragging ? dragColor : sheetMode ? sheetModeColor : pivotModeColor;
	}
}
