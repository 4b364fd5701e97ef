/*
 * Builds a polyline from clicks. The first click creates an MPPolyline with two copies of the
 * point: the second is a trailing vertex that Hover keeps under the pointer. Each further click
 * fixes the trailing vertex and appends a new one. With at least four points, a click near the
 * first point drops the trailing vertex and completes the shape; a double click completes it with
 * the points as they are. A drag start is handled as a click and a drag as a hover.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

/// <summary>
/// Режим создания произвольной MPPolyline вне markup editor (Desktop)
/// </summary>
public class PolylineStandaloneMarkupCreationMode : MarkupCreationMode<MPPolyline>
{
	/// <summary>
	/// Для близости конечной точки к начальной точке полилинии
	/// </summary>
	private float completeNearFirstPointThresholdSqr = 12.0f * 12.0f;
	/// <summary>
	/// Порог количества добавленный линий, при котором начинает отображаться зона близости стартовой точки
	/// </summary>
	private int ShowSnapWhenPointsCount = 4;
	private List<Vector2> points = new List<Vector2>();

	public PolylineStandaloneMarkupCreationMode(MarkupManager manager, Action onFinished)
		: base(manager, onFinished)
	{
	}

	#region IGestureHandler
	public override bool Click(Vector2 mouse)
	{
		int lastCount = points.Count;
		Vector2 tMouse = manager.TransformMouse(mouse);
		if (points.Count == 0)
		{
			shape = new MPPolyline(manager.GetAuxData());
			shape.LoadProps();
			points.Add(tMouse);
			points.Add(tMouse);
			shape.SetPosition(points.ToArray());
			shape.ToggleDrawLastEdge(false);
			shape.ToggleDrawSnapAroundStartPoint(false);
			shape.UpdateRenderShape = false;
			shape.ShowSelection = true;
			manager.AddMarkup(shape);
		}
		else
			if (ShowSnapWhenPointsCount <= points.Count && IsTransformedPointsClose(tMouse, points[0], completeNearFirstPointThresholdSqr))
			{
				// After Hover's snap, the trailing vertex lies on the first point, so it is
				// removed before completing. Complete then turns on drawing of the last edge.
				points.RemoveAt(points.Count - 1);
				Complete();
			}
			else
			{
				// Fixes the rubber-band vertex at the click and starts a new one at the same spot.
				points[points.Count - 1] = tMouse;
				points.Add(tMouse);
			}

		// The snap zone is switched on once, when this click takes the count from below four to
		// four or more.
		if (shape != null && lastCount < ShowSnapWhenPointsCount && ShowSnapWhenPointsCount <= points.Count)
			shape.ToggleDrawSnapAroundStartPoint(true);

		return true;
	}

	public override bool DoubleClick(Vector2 mouse)
	{
		if (points.Count > 1)
		{
			Complete();
		}
		return true;
	}

	public override bool Press(Vector2 mouse)
	{
		return true;
	}

	public override bool Hover(Vector2 mouse)
	{
		CursorManager.SetCursor(CursorManager.CURSOR.eCREATING);
		Vector2 tMouse = manager.TransformMouse(mouse);
		if (1 <= points.Count)
			points[points.Count - 1] = tMouse;

		// Snapping the trailing vertex onto the first point shows the closing edge exactly where a
		// click would complete.
		if (ShowSnapWhenPointsCount <= points.Count && IsTransformedPointsClose(tMouse, points[0], completeNearFirstPointThresholdSqr))
			points[points.Count - 1] = points[0];

		if (shape != null && 1 < points.Count)
			shape.SetPosition(points.ToArray());

		return true;
	}

	public override bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		Click(mouseFrom);
		return true;
	}

	public override void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		Hover(mouseFrom + delta);
	}

	public override void FinishDrag()
	{

	}
	#endregion

	#region Private helpers
	private void Complete()
	{
		if (shape != null)
		{
			shape.SetPosition(points.ToArray());
			shape.ToggleDrawLastEdge(true);
			shape.ToggleDrawSnapAroundStartPoint(false);
		}
		if (callSelfFinish != null)
			callSelfFinish();
	}

	private bool IsTransformedPointsClose(Vector2 p1, Vector2 p2, float thresholdSqr)
	{
		// Points are compared after TransformMouse, so the squared threshold is divided by
		// imgWidth squared. With imgWidth 1200, 144 / 1440000 = 0.0001, which is a distance of
		// 0.01.
		return (p1 - p2).sqrMagnitude < thresholdSqr / (manager.imgWidth * manager.imgWidth);
	}
	#endregion
}
