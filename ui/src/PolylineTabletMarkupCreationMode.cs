/*
 * Builds a polyline from taps and drags. The first drag creates an MPPolyline from its start and
 * end points. Later drags either continue from the last vertex or add a separate start point, and
 * the dragged end follows the finger. Taps add single vertices once a shape exists; a tap before
 * any drag does nothing. Unlike the click-driven mode, there is no hover-driven trailing vertex,
 * so every listed point is a real vertex. The shape completes when a tap or drag end lands near
 * the first point with at least four points, or on a double tap.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

/// <summary>
/// Режим создания MPPolyline для ipad (с поддержкой drag-based рисования, который даёт больше точек)
/// </summary>
public class PolylineTabletMarkupCreationMode : MarkupCreationMode<MPPolyline>
{
	/// <summary>
	/// Для близости конечной точки к начальной точке полилинии
	/// </summary>
	private float completeNearFirstPointThresholdSqr = 12.0f * 12.0f;
	/// <summary>
	/// Для близости следующей создаваемой вертекс-точки ломанной с точками, создаваемыми во время drag'а (чтобы не ставить её вслед за drag'овыми точками, а слить их в одну)
	/// </summary>
	private float joinNextPointThresholdSqr = 10.0f * 10.0f;
	/// <summary>
	/// Порог количества добавленный линий, при котором начинает отображаться зона близости стартовой точки
	/// </summary>
	private int ShowSnapWhenPointsCount = 4;
	private List<Vector2> points = new List<Vector2>();

	public PolylineTabletMarkupCreationMode(MarkupManager manager, Action onFinished)
		: base(manager, onFinished)
	{
	}

	#region IGestureHandler
	public override bool Click(Vector2 mouse)
	{
		int lastCount = points.Count;
		Vector2 tMouse = manager.TransformMouse(mouse);
		if (0 < points.Count)
		{
			// With four or more points, a tap near the start completes the shape without adding
			// the tap point.
			if (ShowSnapWhenPointsCount <= points.Count && IsTransformedPointsClose(points[0], tMouse, completeNearFirstPointThresholdSqr))
				Complete();
			else
			{
				points.Add(tMouse);
				if (shape != null && 1 < points.Count)
					shape.SetPosition(points.ToArray());
			}
		}
		if (shape != null && lastCount < ShowSnapWhenPointsCount && ShowSnapWhenPointsCount <= points.Count)
			shape.ToggleDrawSnapAroundStartPoint(true);

		return true;
	}

	public override bool DoubleClick(Vector2 mouse)
	{
		if (1 < points.Count)
		{
			Vector2 tMouse = manager.TransformMouse(mouse);
			// A double tap needs no minimum count to complete. Near the start, it completes with
			// the points as they are; elsewhere, the tap point becomes the final vertex first.
			if (IsTransformedPointsClose(points[0], tMouse, completeNearFirstPointThresholdSqr))
				Complete();
			else
			{
				points.Add(tMouse);
				Complete();
			}
		}
		return true;
	}

	public override bool Press(Vector2 mouse)
	{
		return true;
	}

	public override bool Hover(Vector2 mouse)
	{
		return true;
	}

	public override bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		int lastCount = points.Count;
		Vector2 fromP = manager.TransformMouse(mouseFrom);
		Vector2 toP = manager.TransformMouse(mouseFrom + delta);

		// The first drag creates the shape. A later drag that starts within 10 units of the last
		// vertex appends only its end, continuing from that vertex. Any other drag appends both
		// its ends, so an edge joins the old last vertex to the new start.
		if (shape == null)
		{
			shape = new MPPolyline(manager.GetAuxData());
			shape.LoadProps();
			shape.ToggleDrawLastEdge(false);
			shape.ToggleDrawSnapAroundStartPoint(false);
			shape.UpdateRenderShape = false;
			shape.ShowSelection = true;
			points.Add(fromP);
			points.Add(toP);
			manager.AddMarkup(shape);
		}
		else
			if (0 < points.Count && IsTransformedPointsClose(points[points.Count - 1], fromP, joinNextPointThresholdSqr))
				points.Add(toP);
			else
			{
				points.Add(fromP);
				points.Add(toP);
			}

		if (shape != null && lastCount < ShowSnapWhenPointsCount && ShowSnapWhenPointsCount <= points.Count)
			shape.ToggleDrawSnapAroundStartPoint(true);

		// shape is never null here, because the first branch creates it.
		shape.SetPosition(points.ToArray());
		return true;
	}

	public override void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		if (shape != null && 1 < points.Count)
		{
			Vector2 tMouse = manager.TransformMouse(mouseFrom + delta);
			points[points.Count - 1] = tMouse;
			// Snapping the dragged end exactly onto the first point sets up FinishDrag's closing
			// check. This snap has no minimum point count.
			if (IsTransformedPointsClose(points[points.Count - 1], points[0], completeNearFirstPointThresholdSqr))
				points[points.Count - 1] = points[0];
			shape.SetPosition(points.ToArray());
		}
	}

	public override void FinishDrag()
	{
		// Requires four or more points. The last point then normally lies on the first point after
		// the snap in Drag, so it is removed before completing to avoid a duplicate vertex.
		if (shape != null && ShowSnapWhenPointsCount <= points.Count && IsTransformedPointsClose(points[points.Count - 1], points[0], completeNearFirstPointThresholdSqr))
		{
			points.RemoveAt(points.Count - 1);
			Complete();
		}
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
		// Same scaling as the click mode: the squared threshold is divided by imgWidth squared.
		// With imgWidth 1000, the 10-unit join threshold becomes 100 / 1000000 = 0.0001.
		return (p1 - p2).sqrMagnitude < thresholdSqr / (manager.imgWidth * manager.imgWidth);
	}
	#endregion
}
