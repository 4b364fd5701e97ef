/*
 * Implements an axis-aligned rectangular markup shape stored as a center and a signed size, with
 * no rotation, no text and no export. SetPosition rebuilds the polygon that the selection lines,
 * the handles, the hit test and the bounds all read. Pointer editing follows the same path as
 * MPRect: GetHandle finds a handle, DragHandle resizes through SetPosition in world axes, and
 * OnMouseUp flips negative sizes. Convert2Vim and CallInspector return null, so the shape produces
 * no exported markup and opens no inspector.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using aux;
using aux.MarkupHelper;
using iGUI;
using vim;
using static vim.Marker;
using ui.markup;
using markup;
using Vector2 = UnityEngine.Vector2;
using Color = UnityEngine.Color;

public class MPViewPort : MarkupShape
{
	public Vector2 center;
	/// <summary>
	/// Signed while a handle is dragged past the opposite side; OnMouseUp and UpdateRenderData make
	/// it positive.
	/// </summary>
	public Vector2 size;

	public Polygon polygon;

	public List<iGUIPanel> spawnedLines = new List<iGUIPanel>();

	public List<MarkupHandle> spawnedHandles = new List<MarkupHandle>();
	const int HANDLE_MAX = 8;

	public MPViewPort(MarkupManager.AuxData data) : base(data)
	{
	}

	public override StatActionType StatisticsEvent { get { return StatActionType.MarkupRectangle; } }

	protected override string SavePropsKey
	{
		get
		{
			return "MPViewPort";
		}
	}

	protected override IPositionData GetCurrentPositionData()
	{
		// Rotation is saved as 0 and is not read back on restore.
		return new PositionData(center, size, 0);
	}

	public override void SetPositionFromData(IPositionData pData)
	{
		PositionData data = pData as PositionData;
		if (data != null)
		{
			SetPosition(data.position, data.size);
		}
	}

	/// <summary>
	/// Takes effect only on lines DrawSelection has already spawned.
	/// </summary>
	public void SetSelectionColor(Color col)
	{
		foreach (iGUIPanel line in spawnedLines)
		{
			line.color = col;
		}
	}

	public void SetPosition(Vector2 positionCenter, Vector2 pSize)
	{
		renderShapeChanged = true;
		center = positionCenter;
		size = pSize;

		var halfW = size.x / 2.0f;
		var halfH = size.y / 2.0f;

		// Vertices are the (-,-), (+,-), (+,+), (-,+) corners in that order. Example: center (0,0)
		// and size (4,2) give (-2,-1), (2,-1), (2,1), (-2,1).
		Vector2 v0 = new Vector2(halfW, halfH);
		Vector2 v1 = new Vector2(halfW, -halfH);

		Vector2[] verts = new Vector2[4];
		verts[0] = positionCenter - v0;
		verts[1] = positionCenter + v1;
		verts[2] = positionCenter + v0;
		verts[3] = positionCenter - v1;

		polygon = new Polygon(verts);
	}

	public override Vector2 GetMassCenter()
	{
		return center;
	}

	public override void DrawSelection()
	{
		// Redraws only after _selectionChanged is raised.
		if (!_selectionChanged)
		{
			return;
		}

		_selectionChanged = false;

		if (!spawnedLines.Any())
		{
			for (int i = 0; i < (polygon.vcount); i++)
			{
				var panel = linePrefab.Spawn(containerTransform);
				spawnedLines.Add(panel);
			}

			refreshRect = true;
		}

		PositionLines(polygon.edges, spawnedLines);

		if (isHandlesVisible)
		{
			RedrawSelectionHandles();
		}
	}

	public override void Move(Vector2 offset)
	{
		SetPosition(center + offset, size);
	}

	public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
	{
		if (handle < 0)
		{
			return;
		}

		// World deltas are used directly because the shape never rotates; even handles move
		// corners and odd handles move a single side.
		var deltaMove = p2 - p1;
		switch (handle)
		{
		// Example: size (100,50) with handle 0 dragged by (10,0) moves the center +5 in x and
		// gives size (90,50), so the opposite corner stays fixed.
		case 0: SetPosition(center + deltaMove / 2, size - deltaMove); break;
		case 1:
			{
				var horizDeltaMove = new Vector2(0, deltaMove.y);

				var horizpositionMove =  horizDeltaMove / 2;
				SetPosition(center + horizpositionMove, size - horizDeltaMove);
			}
			break;
		case 2:
			var deltaMove2 = new Vector2(deltaMove.x, -deltaMove.y);
			SetPosition(center + deltaMove / 2, size + deltaMove2);
			break;
		case 3:
			{
				var verticalDeltaMove = new Vector2(deltaMove.x, 0);
				var verticalpositionMove = verticalDeltaMove / 2;
				SetPosition(center + verticalpositionMove, size + verticalDeltaMove);
			}
			break;
		case 4: SetPosition(center + deltaMove / 2, size + deltaMove); break;
		case 5:
			{
				var horizDeltaMove = new Vector2(0, deltaMove.y);

				var horizpositionMove = horizDeltaMove / 2;
				SetPosition(center + horizpositionMove, size + horizDeltaMove);
			}
			break;

		case 6:
			var deltaMove3 = new Vector2(-deltaMove.x, deltaMove.y);
			SetPosition(center + deltaMove / 2, size + deltaMove3);
			break;
		case 7:
			{
				var verticalDeltaMove = new Vector2(deltaMove.x, 0);
				var verticalpositionMove = verticalDeltaMove / 2;
				SetPosition(center + verticalpositionMove, size - verticalDeltaMove);
			}
			break;
		}
	}

	public override void OnMouseUp()
	{
		base.OnMouseUp();
		var size = this.size;
		var isSizeChanged = false;
		// A negative size is flipped around the same center, which covers the same area.
		if (size.x < 0.0f)
		{
			size.x = -size.x;
			isSizeChanged = true;
		}

		if (size.y < 0.0f)
		{
			size.y = -size.y;
			isSizeChanged = true;
		}

		if (isSizeChanged)
		{
			SetPosition(center, size);
		}
	}

	public override bool IsRotationHandler(int handleIndx)
	{
		return false;
	}

	public override void ToggleHandlesVisible(bool select)
	{
		if (isHandlesVisible == select)
		{
			return;
		}

		isHandlesVisible = select;

		if (select)
		{
			// Two handles per edge and no rotation handle.
			if (spawnedHandles.Count != polygon.edges.Length * 2)
			{
				ClearHandles();
				for (int i = 0; i < (polygon.edges.Length); i++)
				{
					spawnedHandles.Add(handlePrefab.Spawn(containerTransform));
					spawnedHandles.Add(handlePrefab.Spawn(containerTransform));
				}
			}

			RedrawSelectionHandles();
		}
		else
		{
			ClearHandles();
		}

		refreshRect = true;
	}

	private void RedrawSelectionHandles()
	{
		for (int i = 0; i < (polygon.edges.Length); i++)
		{
			var e = polygon.edges[i];

			var handle = spawnedHandles[2 * i];
			handle.setPosition(relative2gui(e.p1));

			var handleMid = spawnedHandles[2 * i + 1];
			handleMid.setPosition(relative2gui(e.GetMiddle()));
		}
	}

	public override HandleData GetHandle(Vector2 pos)
	{
		bool clicked = false;

		Vector2 pointOnLine = Vector2.zero;
		var handle = GetHandle(spawnedHandles, pos, out pointOnLine);

		CursorManager.CURSOR cursor = CursorManager.CURSOR.eNONE;

		// Any handle index of 0 or above is a resize handle.
		if (handle >= 0)
		{
			cursor = CursorManager.CURSOR.eDRAG;
		}

		MarkupHandle spawnedHandle = null;
		if (handle >= 0)
		{
			spawnedHandle = spawnedHandles[handle];
			clicked = true;
		}
		else if (IsClicked(pos))
		{
			cursor = CursorManager.CURSOR.eMOVE;
			clicked = true;
		}

		return new HandleData(clicked, handle, cursor, spawnedHandle, pointOnLine);
	}

	public override bool IsClickedOnText(Vector2 pos)
	{
		return false;
	}

	public override bool IsClicked(Vector2 pos)
	{
		for (int i = 0; i < polygon.edges.Length; i++)
		{
			if (Math2d.IsPointNearLine(polygon.edges[i], pos, lineThreshold))
			{
				return true;
			}
		}

		// The interior always counts, whatever the fill.
		if (polygon.IsPointInside(pos))
		{
			return true;
		}

		return false;
	}

	private void ClearHandles()
	{
		foreach (var handle in spawnedHandles)
		{
			handle.Recycle(true);
		}
		spawnedHandles.Clear();
	}

	public override void ReleaseSelection()
	{
		base.ReleaseSelection();
		ClearHandles();
		RecycleLines(spawnedLines);
	}

	public override Markup Convert2Vim()
	{
		return null;
	}

	public override IInspector CallInspector(MarkupManager manager)
	{
		return null;
	}

	public override Rect GetBounds()
	{
		return polygon.vertices.CalculateAABB();
	}

	public override bool IsTextElement()
	{
		return false;
	}

	public override void RefreshWithTextExtents(float tWidth, float tHeight)
	{
	}

	public override void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data)
	{
		// Always rendered as an unrotated rectangle without text; left and top are the center
		// minus half the absolute size.
		data.markupType = VectorDocumentProcessor.EMarkupType.Rect;
		var sizeNew = new Vector2(Mathf.Abs(this.size.x), Mathf.Abs(this.size.y));
		data.left = center.x - sizeNew.x / 2;
		data.top = center.y - sizeNew.y / 2;
		data.width = sizeNew.x;
		data.height = sizeNew.y;
		data.rotation = 0;
		data.fillColor = FillColorBGRA();
		FillStrokeData(ref data);
		data.textString = null;
		data.textColor = textColor.ToIntBGRA();
		data.textSize = textSize;
		data.textMargins = textSize * 0.5f;
		data.textAlignment = (int)VectorDocumentProcessor.ETextAlignment.Left;
	}

	/// <summary>
	/// A separate type from MPRect.PositionData, so SetPositionFromData here ignores MPRect
	/// snapshots.
	/// </summary>
	public class PositionData : IPositionData
	{
		public Vector2 position;
		public Vector2 size;
		public float rotation;

		public Vector2 positionJoint;
		public Vector2 positionEnd;

		public PositionData(Vector2 position, Vector2 size, float rotation)
		{
			this.position = position;
			this.size = size;
			this.rotation = rotation;
		}

	}
}
