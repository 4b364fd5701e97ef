/*
 * Turns mouse and touch input each frame into wheel zoom, press, click, double click, hover and
 * drag events, and sends each one to the handler list. ConsumeGesture asks handlers from last to
 * first and stops at the first that returns true; its index is kept to route later Drag and
 * FinishDrag calls. Refresh replaces the handlers and resets pending click and drag state.
 * SetActive gates Update and, on touch platforms, links this system to ZoomSheetsHandler.
 */
using UnityEngine;
using System.Collections.Generic;
using vim;
using aux;
using Vector2 = UnityEngine.Vector2;

public class GestureSystem : MonoBehaviour {
	public bool IsActive { get; private set; }

	List<IGestureHandler> handlers = new List<IGestureHandler>();

	const float fistClickOfDoubleClickInterval = 0.15f;
	const float doubleClickInterval = 0.35f;
	const float sqrDragThreshold = 25; // radus = 5
	/// <summary>
	/// A double click is dropped once the pointer moves past 5 pixels for the mouse or 18 pixels
	/// for touch.
	/// </summary>
	float doubleClickThresholdSqr => Input.touchCount == 0 ? sqrDragThreshold : 18 * 18;

	float firstClickTime;
	Vector2 lastMouseDownPos = Vector2.zero;
	Vector2 lastMousePos = Vector2.zero;
	bool mouseIsDown;
	bool waitingForDoubleClick;
	bool waitingForDoubleClickUp;
	bool drag;
	int handleDragIndx = -1;
	int blockerIndx = -1;

	public void SetActive( bool active ) {
		IsActive = active;

		if (TouchInput.TouchablePlatform) {
			var zoomHandler = aux.Singleton<ZoomSheetsHandler>.Instance;
			if (zoomHandler != null) {
				if (IsActive) {
					// If we have disabled zoom when gesture system didn't active, we have to wait till
					// gesture system has been activated and restore zoom
					zoomHandler.gestureSystem = this;
				} else if (zoomHandler.gestureSystem == this) {
					zoomHandler.gestureSystem = null;
				}
			}
		}
	}

	public void Clear() {
		mouseIsDown = false;
		waitingForDoubleClick = false;
		waitingForDoubleClickUp = false;

		FinishDrag();

		handlers.Clear();
	}

	public void Refresh( List<IGestureHandler> newHandlers ) {
		Clear();

		handlers = new List<IGestureHandler>( newHandlers );
	}

	/// <summary>
	/// A pinch cancels any pending double click, so lifting the fingers does not produce a click or
	/// double click.
	/// </summary>
	public void ZoomTablet(float delta, Vector2 center) {
		if (!IsActive || handlers.Count == 0)
			return;

		waitingForDoubleClick = false;
		waitingForDoubleClickUp = false;

		ConsumeGesture( (IGestureHandler h) => h.ZoomGesture(center, delta) );
	}

	void FinishDrag() {
		// Cleared first: a handler that throws must not leave the next press in a drag it never started.
		bool wasDrag = drag;
		drag = false;
		if( wasDrag && handleDragIndx >= 0 && handlers.Count > handleDragIndx ) {
			handlers[ handleDragIndx ].FinishDrag();
		}
	}

	int lastTouchCount;

	private struct Touch2Value
	{
		public Touch touch;
		public float value;

		public Touch2Value(Touch touch, float value) {
			this.touch = touch;
			this.value = value;
		}
	}

	void Update() {
		if( !IsActive || handlers.Count == 0 ) {
			return;
		}

		Vector2 mouse = Input.mousePosition;
		// With several touches, the pointer is their average position.
		if (TouchInput.TouchablePlatform && Input.touches.Length > 0) {
			mouse = Vector2.zero;
			for (int i = 0; i < Input.touches.Length; i++) {
				mouse += Input.touches [i].position;
			}
			mouse /= Input.touches.Length;
		}

		mouse = UnityHelpers.AdoptScreenToUI(mouse);

		// Zoom

		float mouseScroll = Input.GetAxis( "Mouse ScrollWheel" );
		if( Mathf.Approximately( mouseScroll, 0 ) ) {
			mouseScroll = Input.mouseScrollDelta.y * 0.1f;
		}
		if( !Mathf.Approximately( mouseScroll, 0 ) ) {     
			ConsumeGesture((IGestureHandler h) => h.ZoomWheel(mouse, mouseScroll));
		}

		// A first click stays pending for 0.35 s; if no second press comes in that time, or the
		// pointer moves away, it is delivered as a Click at the press point.
		if( waitingForDoubleClick ) {
			if (Time.time - firstClickTime >= doubleClickInterval || (mouse - lastMouseDownPos).sqrMagnitude >= doubleClickThresholdSqr) {
				waitingForDoubleClick = false;
				ConsumeGesture((IGestureHandler h) => h.Click(lastMouseDownPos));
			}
		}

		if( Input.GetMouseButtonDown(0) ) {
			lastMouseDownPos = mouse;
			mouseIsDown = true;
			// This uses the new press position.
			blockerIndx = ConsumeGesture((IGestureHandler h) => h.BlockMouseDown(mouse));

			if( waitingForDoubleClick ) {
				waitingForDoubleClick = false;
				waitingForDoubleClickUp = true;
			} else if( blockerIndx < 0 ) {
				firstClickTime = Time.time;
				ConsumeGesture((IGestureHandler h) => h.Press(mouse));
			}
		}

		if( !mouseIsDown ) {
			ConsumeGesture((IGestureHandler h) => h.Hover(mouse));
		}

		// Drag updates are skipped on frames where the touch count changed, since adding or
		// lifting a finger moves the averaged point without any real motion.
		bool sameTouchCount = lastTouchCount == Input.touchCount;

		if (mouseIsDown && Input.GetMouseButton(0)) {
			if (sameTouchCount) {
				var startDrag = drag;
				if (!drag && (mouse - lastMouseDownPos).sqrMagnitude > sqrDragThreshold) {
					drag = true;
					// With a mouse, the first drag offset is measured from the press point, so the
					// 5 pixels moved before the threshold are not lost.
					if (Input.touchCount == 0) 
						lastMousePos = lastMouseDownPos;
					handleDragIndx = -1;
				}

				if (drag) {
					Vector2 offset = mouse - lastMousePos;
					if (!startDrag) {
						handleDragIndx = ConsumeGesture((IGestureHandler h) => h.DragStart(lastMousePos, offset));
					} else if (handleDragIndx >= 0) {
						handlers[ handleDragIndx ].Drag(lastMousePos, offset);
					}
				}
			}
		}

		if (mouseIsDown && Input.GetMouseButtonUp(0)) {
			if (waitingForDoubleClickUp) {
				waitingForDoubleClickUp = false;
				if (!drag && Time.time - firstClickTime < doubleClickInterval) {
					ConsumeGesture((IGestureHandler h) => h.DoubleClick(mouse));
				}
			} else if (!waitingForDoubleClick && !drag) {
				// A release within 0.15 s of the press starts waiting for a second click. For
				// example, press at 0, release at 0.1 and press again at 0.2, then a release
				// before 0.35 gives a DoubleClick. A slower release gives a Click straight away
				// unless a blocker took the press.
				if (Time.time - firstClickTime < fistClickOfDoubleClickInterval) {
					waitingForDoubleClick = true;
				} else if (blockerIndx < 0) {
					ConsumeGesture((IGestureHandler h) => h.Click(lastMouseDownPos));
				}
			}

			mouseIsDown = false;
			FinishDrag();
		}

		lastTouchCount = Input.touchCount;
		lastMousePos = mouse;
	}
		
	int ConsumeGesture( System.Func< IGestureHandler, bool > gesture ) {
		for(int i = handlers.Count-1; i >= 0; i-- ) {
			var handler = handlers[i];
			if( handler == null ) {
				continue;
			}

			if( gesture( handler ) ) {
				return i;
			}
		}
		return -1;
	}
}
