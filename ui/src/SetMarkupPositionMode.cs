/*
 * Lets the user place one marker by dragging its icon over the image. EnterMode takes a position
 * in image-relative units, shows the marker there with a scale animation and enables the
 * container. Drags that start on the icon move the marker and pause the animation until the drag
 * ends. ExitMode hides everything and returns the final relative position. Because the position is
 * stored in relative units and converted with the current image size, ChangeImageSize keeps the
 * marker at the same relative spot.
 */
using UnityEngine;
using aux;
using iGUI;

public class SetMarkupPositionMode : MonoBehaviour, IMarkupMode, IGestureHandler
{
	#region IGestureHandler implementation
	
	/// <summary>
	/// Delegates to ZoomWheel, which returns false in every case.
	/// </summary>
	public bool ZoomGesture(Vector2 center, float value)
	{
		return ZoomWheel(center, value);
	}

	public bool ZoomWheel(Vector2 center, float value)
	{
		return false;
	}
	#endregion

	#region Editor serialized fields
	[SerializeField]
	private iGUIElement container = null;
	[SerializeField]
	private iGUIElement createMarkerArea = null;
	[SerializeField]
	private Marker2D newMarkerElem = null;
	#endregion
	private Vector2 imgSize = Vector2.one;

	private Vector2 position = Vector2.zero;

	
	public void ChangeImageSize(Vector2 size)
	{
		imgSize = size;
		// Reconverts the stored relative position with the new size instead of keeping the old
		// pixel position.
		Vector2 guiPos = relative2gui(position);
		newMarkerElem.container.setPosition(guiPos);
	}

	public void EnterMode(Vector2 pos)
	{
		position = pos;
		Vector2 guiPos = relative2gui(position); 
		newMarkerElem.container.setPosition(guiPos);
		newMarkerElem.SetEnabled(true);
		StartAnimation();
		container.setEnabled(true);
	}

	/// <summary>
	/// Returns marker position in relative to image coordinates
	/// </summary>
	/// <returns>The marker position.</returns>
	public Vector2 ExitMode()
	{
		StopAnimation();
		newMarkerElem.SetEnabled(false);
		container.setEnabled(false);
		return position;
	}

	public void OnQuitting()
	{
	}

	public void AfterQuit()
	{
	}

	public void OnDeleteMarkup()
	{
	}

	private void StartAnimation()
	{
		newMarkerElem.StartScaleAnimation();
	}

	private void StopAnimation()
	{
		newMarkerElem.StopScaleAnimation();
	}

	#region IGestureHandler implementation

	public bool Click(Vector2 mouse)
	{
		return false;
	}

	public bool DoubleClick(Vector2 mouse)
	{
		return true;
	}

	public bool BlockMouseDown(Vector2 mouse)
	{
		return false;
	}

	public bool Press(Vector2 mouse)
	{
		return false;
	}

	public bool Hover(Vector2 mouse)
	{
		return false;
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		// The pointer's y is flipped against the screen height so it is in the same frame as the
		// icon's absolute rect before the hit test.
		mouseFrom.y = aux.UnityHelpers.ui3ScreenHeight - mouseFrom.y;
		if (newMarkerElem.icon.getAbsoluteRectNonScaled().Contains(mouseFrom))
		{
			// The first delta is applied here, so the marker already moves on the event that
			// starts the drag.
			Drag(delta);
			StopAnimation();
			return true;
		}
		return false;
	}

	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		// Forwards to the private one-argument overload; mouseFrom is not used.
		Drag(delta);
	}
	
	private void Drag(Vector2 delta)
	{
		// Pointer deltas and GUI positions count y in opposite directions, so y is negated before
		// being added to the container position.
		delta.y = -delta.y;

		Rect pos = newMarkerElem.container.positionAndSize;
		SetPosition(new Vector2(pos.x, pos.y) + delta);
	}

	public void FinishDrag()
	{
		StartAnimation();
	}
	#endregion

	private void SetPosition(Vector2 pos)
	{
		newMarkerElem.container.setPosition(pos);
		// The relative position is read back from the container after it is set, so it matches
		// what the GUI element actually holds.
		position = gui2relative(newMarkerElem.container.positionAndSize.position);
	}

	protected Vector2 gui2relative(Vector2 gui)
	{
		// Example with imgSize (800, 600): GUI (400, 150) flips to y 450, then division by 800
		// gives (0.5, 0.5625). Both axes are divided by the width, so relative y runs up to
		// height/width.
		gui.y = imgSize.y - gui.y;				//грузим во вьюбилити
		gui /= imgSize.x;						//грузим в относительные координаты picture
		return gui;
	}

	protected Vector2 relative2gui(Vector2 relative)
	{
		Vector2 gui = relative * imgSize.x;
		gui.y = imgSize.y - gui.y;
		gui.x = Mathf.Round(gui.x);
		gui.y = Mathf.Round(gui.y);
		// After rounding, values from -2 to 2 are set to 0 on each axis, so positions within two
		// pixels of zero land exactly on zero.
		if (gui.x >= -2 && gui.x <= 2) gui.x = 0;
		if (gui.y >= -2 && gui.y <= 2) gui.y = 0;
		return gui;
	}


}
