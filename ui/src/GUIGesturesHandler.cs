/*
 * Acts as a gesture blocker: each gesture reports itself as consumed when its point lies over a
 * visible registered container, so input over those panels does not reach handlers checked after
 * it. Drags are never handled here; DragStart only claims them. Hover over a blocker also resets
 * the cursor.
 */
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using System;

[ExecuteInEditMode]	
public class GUIGesturesHandler : MonoBehaviour, IGestureHandler {
	[SerializeField] protected List<iGUIElement> blockContainers;
	[SerializeField] List<string> savedNames;
	[System.NonSerialized] public List<iGUIElement> runtimeblockContainers = new List<iGUIElement>();

	[NonSerialized]
	public bool IsEnabled = true;

	/// <summary>
	/// Null serialized lists are replaced with empty ones, and the serialized containers are copied
	/// into the runtime list so that additions at runtime leave the serialized list unchanged.
	/// </summary>
	protected virtual void Awake () {
		if( blockContainers == null ) {
			blockContainers = new List<iGUIElement>();
		}

		if( savedNames == null ) {
			savedNames = new List<string>();
		}
		
		runtimeblockContainers.AddRange( blockContainers );
	}

	void Update() {
	}

	#region IGestureHandler

	public bool ZoomGesture( Vector2 center, float value ) {
		return ZoomWheel( center, value );
	}

	public bool ZoomWheel( Vector2 center, float value ) {
		return IsMouseOver( center );
	}

	public bool BlockMouseDown( Vector2 mouse ) {
		return IsMouseOver( mouse );
	}
	
	public bool Click( Vector2 mouse ) {
		return IsMouseOver( mouse );
	}
	
	public bool DoubleClick( Vector2 mouse ) {
		return IsMouseOver( mouse );
	}
	
	public bool Press( Vector2 mouse ) {
		return IsMouseOver( mouse );
	}

	public bool Hover( Vector2 mouse ) {
		if( IsMouseOver( mouse ) ) {
			CursorManager.SetCursor( CursorManager.CURSOR.eNONE );
			return true;
		}

		return false;
	}
	
	public bool DragStart( Vector2 mouseFrom, Vector2 delta ) {
		return IsMouseOver( mouseFrom );
	}

	public void Drag( Vector2 mouseFrom, Vector2 delta ) {}

	public void FinishDrag() {}

	#endregion // IGestureHandler

	/// <summary>
	/// Always returns false while IsEnabled is off, which lets every gesture pass through.
	/// </summary>
	bool IsMouseOver( Vector2 mouse ) {
        if (!IsEnabled) return false;
		mouse = Screen2Gui(mouse);
		bool res = runtimeblockContainers.Exists( (c) => {
            return iGUIHelper.IsVisible(c) && c.getAbsoluteRectNonScaled().Contains(mouse);
        });
        return res;
    }

    /// <summary>
    /// Flips y to a top-left origin; for example, with a height of 1080, y 100 becomes 980.
    /// </summary>
    Vector2 Screen2Gui( Vector3 mousePos ) {
        mousePos.y = aux.UnityHelpers.ui3ScreenHeight - mousePos.y;
        return mousePos;
    }
}
