/*
 * Base for input modes that create one shape of type S. Subclasses handle the gestures, and the
 * shape is removed if the mode quits before it finishes.
 */
using ui.markup;
using UnityEngine;

public abstract class MarkupCreationMode<S>: IMarkupMode, IGestureHandler where S:MarkupShape
{
	protected bool modeFinished = false;
	protected System.Action callSelfFinish;

	protected S shape;
	protected MarkupManager manager;

	public MarkupCreationMode(MarkupManager manager, System.Action pCallSelfFinish)
	{
		this.manager = manager;
		// Wraps the finish callback so the mode is marked finished first; OnQuitting reads that
		// flag to keep a completed shape.
		this.callSelfFinish = () =>
		{
			modeFinished = true;
			if (pCallSelfFinish != null)
			{
				pCallSelfFinish();
			}
		};
	}

	public abstract bool Click(Vector2 mouse);

	public abstract bool DoubleClick(Vector2 mouse);

	public abstract bool Press(Vector2 mouse);

	public abstract bool Hover(Vector2 mouse);

	public S CurrentShape { get { return shape; } }

	public abstract bool DragStart(Vector2 mouseFrom, Vector2 delta);

	public abstract void Drag(Vector2 mouseFrom, Vector2 delta);

	public abstract void FinishDrag();

	public void OnQuitting()
	{
		// An unfinished shape is removed from the manager and dropped.
		if (shape != null && modeFinished == false)
		{
			manager.RemoveMarkup(shape);
			shape = null;
		}
	}

	public void AfterQuit()
	{
	}

	public virtual void OnDeleteMarkup()
	{
	}

	public virtual bool ZoomGesture(Vector2 center, float value)
	{
		// Pinch zoom goes to the wheel handler, which declines it by default.
		return ZoomWheel(center, value);
	}

	public virtual bool ZoomWheel(Vector2 center, float value)
	{
		return false;
	}

	public virtual bool BlockMouseDown(Vector2 mouse)
	{
		return false;
	}
}
