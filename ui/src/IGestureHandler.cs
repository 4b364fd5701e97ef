using iGUI;
using UnityEngine;

/// <summary>
/// Handlers are chained. Each bool method returns true to stop the event reaching handlers below.
/// Drag and FinishDrag return void, so they can never stop propagation.
/// </summary>
public interface IGestureHandler
{
	// Returns true if event is handled and we do not need to propagate further handling down.
	bool BlockMouseDown(Vector2 mouse);

	// Returns true if event is handled and we do not need to propagate further handling down.
	bool Click(Vector2 mouse);

	// Returns true if event is handled and we do not need to propagate further handling down.
	bool DoubleClick(Vector2 mouse);

	// Returns true if event is handled and we do not need to propagate further handling down.
	bool Press(Vector2 mouse);

	// Returns true if event is handled and we do not need to propagate further handling down.
	bool Hover(Vector2 mouse);

	// Returns true if event is handled and we do not need to propagate further handling down.
	bool DragStart(Vector2 mouseFrom, Vector2 delta);

	void Drag(Vector2 mouseFrom, Vector2 delta);

	void FinishDrag();

	// Returns true if event is handled and we do not need to propagate further handling down.
	bool ZoomWheel(Vector2 center, float value);

	// Returns true if event is handled and we do not need to propagate further handling down.
	bool ZoomGesture(Vector2 center, float value);
}
