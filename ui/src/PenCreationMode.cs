/*
 * Builds a freehand pen markup while the user drags. The first DragStart creates an MPPen,
 * registers it with the manager and adds two vertices. Each Drag event then either appends a
 * vertex or moves the last one to the pointer. A vertex is appended when the direction turns by
 * more than 10 degrees or more than 0.2 seconds have passed since the last append. Ending the drag
 * finishes the mode through the base class callback.
 */
using UnityEngine;

/// <summary>
/// Режим создания MPPen 
/// </summary>
public class PenCreationMode : MarkupCreationMode<MPPen>
{
	private const int ANGLE_THRESHOLD = 10;
	private const float DOTS_PER_SECOND = 5f;

	private Vector2 lastDirNormalized = Vector2.one;
	/// <summary>
	/// cos(10°) ≈ 0.985. A dot product of unit directions below this means the stroke turned by
	/// more than 10 degrees.
	/// </summary>
	private float cosThreshold = Mathf.Cos(ANGLE_THRESHOLD * Mathf.Deg2Rad);
	private float lastAddTime = 0;
	/// <summary>
	/// 1 / 5 = 0.2 s, the longest the last vertex keeps sliding before a new one is fixed.
	/// </summary>
	private float deltaAdd = 1f / DOTS_PER_SECOND;

	public PenCreationMode(MarkupManager manager, System.Action onFinished) 
		: base (manager, onFinished)
	{
	}

	#region Drag
	public override bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		if (shape == null)
		{
			shape = new MPPen(manager.GetAuxData());
			shape.LoadProps();
			shape.UpdateRenderShape = true;
			shape.ShowSelection = false;
			shape.buildCreationLinesOnAddVertex = true;
			manager.AddMarkup(shape);
		}

		lastDirNormalized = delta.normalized;
		shape.AddVertex(manager.TransformMouse(mouseFrom));
		shape.AddVertex(manager.TransformMouse(mouseFrom + delta));

		return true;
	}

	public override void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		Vector2 newDirNormalized = delta.normalized;
		// For example, moving right and then straight up gives a dot product of 0, which is below
		// 0.985, so a vertex is added. Wobbles within 10 degrees only replace the last vertex
		// until 0.2 s pass.
		if (Vector2.Dot(newDirNormalized, lastDirNormalized) < cosThreshold || Time.time - lastAddTime > deltaAdd)
		{
			//если нужно добавляем новую точку
			shape.AddVertex(manager.TransformMouse(mouseFrom + delta));
			lastAddTime = Time.time;
			lastDirNormalized = newDirNormalized;
		}
		else
		{
			//иначе заменяем
			shape.ReplaceLastVertex(manager.TransformMouse(mouseFrom + delta));
		}
	}

	public override void FinishDrag()
	{
		if (shape != null)
		{
			// Cleared before completing, so later vertex adds no longer build creation lines.
			shape.buildCreationLinesOnAddVertex = false;
			Complete();
		}
	}
	#endregion

	#region IGestureHandler implementation
	public override bool Click(Vector2 mouse)
	{
		return true;
	}

	public override bool DoubleClick(Vector2 mouse)
	{
		return true;
	}

	public override bool Press(Vector2 mouse)
	{
		return true;
	}

	public override bool Hover(Vector2 mouse)
	{
		CursorManager.SetCursor(CursorManager.CURSOR.eCREATING);
		return true;
	}
	#endregion

	private void Complete()
	{
		if (callSelfFinish != null)
			callSelfFinish();
	}
}
