/*
 * Implements a markup shape that can be a rectangle, a text box or an ellipse, stored as a center,
 * a signed size and a rotation in degrees. SetPosition is the one place that rebuilds the
 * four-vertex polygon, and selection lines, handle placement, hit tests and bounds all read that
 * polygon, so every geometry change goes through it. During an edit, GetHandle finds the handle
 * under the pointer and DragHandle reshapes or rotates the shape through SetPosition. OnMouseUp
 * then ends the drag and turns any negative size positive. Convert2Vim and UpdateRenderData export
 * the current state, and MPRectInspectorModel forwards inspector edits to a ShapeInspectorModel.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using aux;
using aux.MarkupHelper;
using iGUI;
using static vim.Marker;
using ui.markup;
using markup;
using vim;
using System.Text;
using Vector2 = UnityEngine.Vector2;

public class MPRect : MarkupShape
{
	/// <summary>
	/// The type selects the hit test, the exported markup type, the inspector and whether text is
	/// rendered.
	/// </summary>
	public enum eType { RECT, TEXT, ELLIPSE };
	public eType type;

	//renderData
	public Vector2 position;
	/// <summary>
	/// Signed: dragging a handle past the opposite side makes a component negative until OnMouseUp
	/// flips it, so readers that need extents use Mathf.Abs.
	/// </summary>
	public Vector2 size;
	public float rotation;
	/// <summary>
	/// Radian copy of rotation, kept in step by SetPosition.
	/// </summary>
	public float rotationRad;
	/// <summary>
	/// Line from an edge midpoint to the rotation handle; RedrawSelectionHandles spawns it lazily
	/// and ClearHandles recycles it.
	/// </summary>
	iGUIPanel rotationHandleLine;

	public Polygon polygon;

	public List<iGUIPanel> spawnedLines = new List<iGUIPanel>();

	/// <summary>
	/// Handles come in pairs per edge, the edge's p1 at 2i and its midpoint at 2i+1, with the
	/// rotation handle as the last entry.
	/// </summary>
	public List<MarkupHandle> spawnedHandles = new List<MarkupHandle>();
	/// <summary>
	/// With a four-edge polygon the edge handles fill indices 0 to 7, so this index is the last
	/// entry.
	/// </summary>
	const int ROTATION_HANDLE = 8;

	bool isDrawRotationHandler;
	bool isDrag;

	/// <summary>
	/// Set on the first DragHandle call of a drag and reset through isDrag in OnMouseUp, so
	/// rotation accumulates from a fixed starting angle.
	/// </summary>
	float startDragRotation;
	float realDeltaAngle;
	/// <summary>
	/// End point of the rotation helper line: either the pointer or the pointer projected onto the
	/// snapped direction.
	/// </summary>
	Vector2 lastSnappingMousePos = Vector2.zero;

	public MPRect(eType type, MarkupManager.AuxData data):base(data)
	{
		this.type = type;
	}

	public override vim.StatActionType StatisticsEvent
	{
		get
		{
			switch (type)
			{
				case eType.RECT: return StatActionType.MarkupRectangle;
				case eType.TEXT: return StatActionType.MarkupText;
				case eType.ELLIPSE: return StatActionType.MarkupEllipse;
			}
			// Fallback for values outside the enum; SavePropsKey uses the same fallback.
			return StatActionType.MarkupRectangle;
		}
	}

	protected override string SavePropsKey
	{
		get
		{
			switch (type)
			{
			case eType.RECT: return "rect";
			case eType.TEXT: return "text";
			case eType.ELLIPSE: return "ellipse";
			}
			return "rect";
		}
	}

	protected override IPositionData GetCurrentPositionData()
	{
		return new PositionData(position, size, rotation);
	}

	/// <summary>
	/// Any other IPositionData type is ignored.
	/// </summary>
	public override void SetPositionFromData(IPositionData pData)
	{
		PositionData data = pData as PositionData;
		if (data != null)
		{
			SetPosition(data.position, data.size, data.rotation);
		}
	}

	public void SetPosition(Vector2 positionCenter, Vector2 pSize, float pRotation)
	{
		renderShapeChanged = true;
		position = positionCenter;
		size = pSize;
		// C# % keeps the sign, so 370 becomes 10 and -370 becomes -10.
		rotation = pRotation % 360;
		rotationRad = rotation * Mathf.Deg2Rad;

		var halfW = size.x / 2.0f;
		var halfH = size.y / 2.0f;

		// v0 and v1 are the local (+w/2,+h/2) and (+w/2,-h/2) corners, so the vertices are the
		// local (-,-), (+,-), (+,+), (-,+) corners in that order. Example: center (0,0), size
		// (4,2) and rotation 0 give (-2,-1), (2,-1), (2,1), (-2,1).
		Vector2 v0 = new Vector2(halfW, halfH);
		Vector2 v1 = new Vector2(halfW, -halfH);

		v0 = v0.RotateVertex(rotationRad);
		v1 = v1.RotateVertex(rotationRad);

		Vector2[] verts = new Vector2[4];
		verts[0] = positionCenter - v0;
		verts[1] = positionCenter + v1;
		verts[2] = positionCenter + v0;
		verts[3] = positionCenter - v1;

		polygon = new Polygon(verts);
	}

	public override Vector2 GetMassCenter()
	{
		return position;
	}

	public override void DrawSelection()
	{
		// Nothing is redrawn until some code raises _selectionChanged.
		if (!_selectionChanged)
		{
			return;
		}

		_selectionChanged = false;

		// Line panels are spawned once, one per vertex, and are reused on later redraws.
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

		if (isDrawRotationHandler)
		{
			DrawRotationHelper(relative2gui(position), relative2gui(lastSnappingMousePos));
		}
	}

	public override void Move(Vector2 offset)
	{
		SetPosition(position + offset, size, rotation);
	}
	 
	public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
	{
		if (handle < 0)
		{
			return;
		}

		// The first call of a drag records the rotation so that rotation deltas can accumulate
		// from it.
		if (!isDrag)
		{
			startDragRotation = rotation;
			realDeltaAngle = 0;
		}

		isDrag = true;

		Vector2 deltaMove = p2 - p1;
		// Turns the pointer movement into the shape's unrotated frame so that resizing follows the
		// shape's own axes.
		Vector2 deltaMoveRot = deltaMove.RotateVertex(-rotationRad);

		switch (handle)
		{
			// Handle 0 moves the local (-,-) corner: the center moves half the drag and the size
			// shrinks by the local delta, so the opposite corner stays put. Example at rotation 0:
			// size (100,50) dragged by (10,0) moves the center +5 in x and gives size (90,50).
			case 0: SetPosition(position + deltaMove / 2, size - deltaMoveRot, rotation); break;
			case 1:
				{
					// Odd handles change one axis only. Handle 1 moves the local -y side, shifting
					// the center by half the local y delta turned back into world space.
					Vector2 horizDeltaMoveRot = new Vector2(0, deltaMoveRot.y);
					Vector2 horizpositionMove = horizDeltaMoveRot.RotateVertex(rotationRad) / 2;
					SetPosition(position + horizpositionMove, size - horizDeltaMoveRot, rotation);
				}
				break;
			case 2:
				// Handles 2, 4 and 6 move the (+,-), (+,+) and (-,+) corners, and each axis sign
				// is flipped so the dragged side follows the pointer.
				Vector2 deltaMove2 = new Vector2(deltaMoveRot.x, -deltaMoveRot.y);
				SetPosition(position + deltaMove / 2, size + deltaMove2, rotation);
				break;
			case 3:
				{
					// Handle 3 moves the local +x side; handles 5 and 7 move the +y and -x sides
					// in the same way.
					Vector2 verticalDeltaMoveRot = new Vector2(deltaMoveRot.x, 0);
					Vector2 verticalpositionMove = verticalDeltaMoveRot.RotateVertex(rotationRad) / 2;
					SetPosition(position + verticalpositionMove, size + verticalDeltaMoveRot, rotation);
				}
				break;
			case 4: SetPosition(position + deltaMove / 2, size + deltaMoveRot, rotation); break;
			case 5:
				{
					Vector2 horizDeltaMoveRot = new Vector2(0, deltaMoveRot.y);
					Vector2 horizpositionMove = horizDeltaMoveRot.RotateVertex(rotationRad) / 2;
					SetPosition(position + horizpositionMove, size + horizDeltaMoveRot, rotation);
				}
				break;

			case 6:
				Vector2 deltaMove3 = new Vector2(-deltaMoveRot.x, deltaMoveRot.y);
				SetPosition(position + deltaMove / 2, size + deltaMove3, rotation);
				break;
			case 7:
				{
					Vector2 verticalDeltaMoveRot = new Vector2(deltaMoveRot.x, 0);
					Vector2 verticalpositionMove = verticalDeltaMoveRot.RotateVertex(rotationRad) / 2;
					SetPosition(position + verticalpositionMove, size - verticalDeltaMoveRot, rotation);
				}
				break;
			case ROTATION_HANDLE:
				{
					float deltaAngle;
					// The angle between the successive pointer directions from the center is added
					// to a running total, so one drag can sum many small steps.
					var vec0 = p1 - position;
					var v0 = vec0.normalized;

					var point1SelfCS = v0;

					var vec1 = p2 - position;
					var v1 = vec1.normalized;

					var point2SelfCS = v1;

					deltaAngle = Math2d.AngleRad(point1SelfCS, point2SelfCS);

					realDeltaAngle += deltaAngle * Mathf.Rad2Deg;
					realDeltaAngle %= 360;

					var currentAngle = startDragRotation + realDeltaAngle;

					// Snaps to the nearest multiple of snapAngle when within snapRadiusDeg.
					// Example: with snapAngle 45 and snapRadiusDeg 5, a current angle of 43 rounds
					// 43/45 to 1, giving 45; the difference is 2, so the rotation becomes 45.
					int closestAngle = Mathf.RoundToInt(currentAngle / snapAngle) * snapAngle;

					if (Mathf.Abs(currentAngle - closestAngle) < snapRadiusDeg)
					{
						currentAngle = closestAngle;

						// Projects the pointer vector onto the snapped direction (up rotated by
						// the snapped angle) so the helper line shows the snapped angle.
						var horizVec = (Math2d.RotateVertex(Vector2.up, Mathf.RoundToInt(currentAngle) * Mathf.Deg2Rad));
						var lenHVec = Vector2.Dot(horizVec, vec1);
						lastSnappingMousePos = position + horizVec * lenHVec;
					}
					else
					{
						lastSnappingMousePos = p2;
					}

					SetPosition(position, size, currentAngle);
					break;
				}
		}
	}

	public override void OnMouseUp()
	{
		base.OnMouseUp();

		isDrag = false;

		if (isDrawRotationHandler)
		{
			isDrawRotationHandler = false;
			ClearRotationHelper();
			// Forces DrawSelection to redraw without the helper.
			_selectionChanged = true;
		}

		float rotationDelta = 0;
		Vector2 size = this.size;
		bool isSizeChanged = false;
		// The same center with a positive size covers the same area, so the shape does not jump
		// when the sign flips.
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
			SetPosition(position, size, rotation + rotationDelta);
		}
	}

	public override bool IsRotationHandler(int handleIndx)
	{
		return handleIndx == ROTATION_HANDLE;
	}

	/// <summary>
	/// Starts the helper line at the pointer when the pressed handle is the rotation handle.
	/// </summary>
	public override void ShowIfRotationHandler(int handleIndx, Vector2 mouseposRelative)
	{
		if (handleIndx == ROTATION_HANDLE)
		{
			isDrawRotationHandler = true;
			_selectionChanged = true;
			lastSnappingMousePos = mouseposRelative;
		}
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
			// Respawns only when the count is not two per edge plus one rotation handle.
			if (spawnedHandles.Count != polygon.edges.Length * 2 + 1)
			{
				ClearHandles();
				for (int i = 0; i < (polygon.edges.Length); i++)
				{
					spawnedHandles.Add(handlePrefab.Spawn(containerTransform));
					spawnedHandles.Add(handlePrefab.Spawn(containerTransform));
				}
				spawnedHandles.Add(handlePrefab.Spawn(containerTransform));
			}

			RedrawSelectionHandles();
		}
		else
		{
			ClearHandles();
		}

		refreshRect = true;
	}

	/// <summary>
	/// Needs spawnedHandles already filled by ToggleHandlesVisible, because it indexes them by edge
	/// and takes the last entry as the rotation handle.
	/// </summary>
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

		var handleRotate = spawnedHandles.Last();
		// The rotation handle sits dist2RotationHandle beyond the midpoint of edge 2, along the
		// line from the center, so it turns with the shape.
		var edge2 = polygon.edges[2];
		var edgeMid = edge2.GetMiddle();

		var v = (edgeMid - position).normalized;
		if (rotationHandleLine == null)
		{
			rotationHandleLine = linePrefab.Spawn(containerTransform);
		}
		
		var addedVec = v * dist2RotationHandle;
		var p2 = edgeMid + addedVec;
		SetLinePosition(rotationHandleLine, relative2gui(edgeMid), relative2gui(p2));

		handleRotate.setPosition(relative2gui(p2));
	}

	public override HandleData GetHandle(Vector2 pos)
	{
		bool clicked = false;

		Vector2 pointOnLine = Vector2.zero;
		var handle = GetHandle(spawnedHandles, pos, out pointOnLine);

		CursorManager.CURSOR cursor = CursorManager.CURSOR.eNONE;

		// Indices 0 to 7 resize and 8 rotates; a negative index means no handle was hit.
		if (handle >=0 && handle < ROTATION_HANDLE)
		{
			cursor = CursorManager.CURSOR.eDRAG;
		}
		else if (handle == ROTATION_HANDLE)
		{
			cursor = CursorManager.CURSOR.eROTATE;
		}
		else
		{
			cursor = CursorManager.CURSOR.eNONE;	
		}

		MarkupHandle spawnedHandle = null;
		if(handle >= 0)
		{
			spawnedHandle = spawnedHandles[handle];
			clicked = true;
		}
		else if (IsClicked(pos))
		{
			// No handle was hit but the shape was, so the press moves the whole shape.
			cursor = CursorManager.CURSOR.eMOVE;
			clicked = true;
		}

		return new HandleData(clicked, handle, cursor, spawnedHandle, pointOnLine);
	}

	public override bool IsClickedOnText(Vector2 pos)
	{
		if (type != eType.TEXT)
		{
			return false;
		}


		return IsClicked(pos);
	}

	public override bool IsClicked(Vector2 pos)
	{
		// Ellipses use the ellipse equation only while selection is hidden; otherwise they fall
		// through to the polygon tests.
		if (type == eType.ELLIPSE && (ShowSelection == false))
		{
			var p1Rel = pos - position;
			var relPos = p1Rel.RotateVertex(-rotationRad);

			float addTH = lineThreshold / 2.0f;

			// Semi-axes come from the absolute size plus half the line threshold, and a result
			// above 1 lies outside. Example: size (100,60) with lineThreshold 4 gives semi-axes 52
			// and 32, so local point (50,0) scores 2500/2704 and is inside.
			Vector2 d = new Vector2(Mathf.Abs(size.x), Mathf.Abs(size.y)) * 0.5f;

			float px = relPos.x * relPos.x;
			float py = relPos.y * relPos.y;

			float dx = d.x + addTH;
			float dy = d.y + addTH;

			float result = px / (dx * dx) + py / (dy * dy);
			if (result > 1)
			{
				return false;
			}

			// An unfilled ellipse counts only its outline band. With the numbers above, (50,0)
			// scores 2500/2304 against semi-axes 48 and 28, so it hits, while the center scores 0
			// and misses.
			if (opacity == 0)
			{
				dx = d.x - addTH; dy = d.y - addTH;
				result = px / (dx * dx) + py / (dy * dy);
				if (result < 1)
				{
					return false;
				}
			}

			return true;
		}

		for (int i = 0; i < polygon.edges.Length; i++)
		{
			if (Math2d.IsPointNearLine(polygon.edges[i], pos, lineThreshold))
			{
				return true;
			}
		}

		// Edges count for every type, but the interior counts only for text, filled shapes, or
		// while selection is shown.
		if (type == eType.TEXT || opacity > 0.0f || ShowSelection)
		{
			if (polygon.IsPointInside(pos))
			{
				return true;
			}
		}

		return false;
	}

	private void ClearHandles()
	{
		foreach ( var handle in spawnedHandles)
		{
			handle.Recycle(true);
		}
		spawnedHandles.Clear();

		if (rotationHandleLine != null)
		{
			rotationHandleLine.Recycle(true);
		}

		rotationHandleLine = null;
	}

	public override void ReleaseSelection()
	{
		base.ReleaseSelection();
		ClearHandles();
		RecycleLines(spawnedLines);
		RecycleLine(ref rotationHandleLine);
	}

	public override Markup Convert2Vim()
	{
		MarkupArrow arrow = null;
		MarkupStroke stroke = GetVimStroke();
		MarkupFill fill = GetVimFill();
		MarkupRect rect = new MarkupRect(position.ToMrkrV2(), size.ToMrkrV2(), rotation);

		{
			MarkupText mtext = GetVimText();
			List<vim.Marker.Vector2> extraPoints = null;

			// Maps eType to the exported type, with Rect as the fallback.
			MarkupType corresponding = type == eType.ELLIPSE ? MarkupType.Ellipse : type == eType.TEXT ? MarkupType.Text : MarkupType.Rect;

			return new Markup(corresponding, rect, fill, stroke, mtext, arrow, extraPoints);
		}
	}

	public override IInspector CallInspector(MarkupManager manager)
	{
		if (type == eType.TEXT)
		{
			// Text gets its own model; ellipse and rectangle share MPRectInspectorModel but open
			// different inspectors.
			var inspector = manager.textInspector;
			inspector.Show(new MPRTextInspectorModel(this, manager));
			return inspector;
		}
		else if (type == eType.ELLIPSE)
		{
			var inspector = manager.ellipseInspector;
			inspector.Show(new MPRectInspectorModel(this, manager));
			return inspector;
		}
		else
		{
			var inspector = manager.rectInspector;
			inspector.Show(new MPRectInspectorModel(this, manager));
			return inspector;
		}
	}

	public override Rect GetBounds()
	{
		return polygon.vertices.CalculateAABB();
	}

	public override bool IsTextElement()
	{
		return type == eType.TEXT;
	}

	public override void RefreshWithTextExtents(float tWidth, float tHeight)
	{
		// Only grows the box to fit the text; it never shrinks it.
		if (IsTextElement())
		{
			bool needPositionRefresh = false;
			var rectSize = new Vector2(Mathf.Abs(size.x), Mathf.Abs(size.y));
			var posDelta = Vector2.zero;

			if (Mathf.Approximately(tHeight, rectSize.y) == false)
			{
				if (tHeight > rectSize.y)
				{
					// Moving the center half the growth toward local -y keeps the +y edge fixed.
					// Example: height 20 with text height 30 moves the center 5 along local -y and
					// sets the height to 30.
					var moveDelta = new Vector2(0, -(tHeight - rectSize.y) / 2);
					var realMoveDelta = moveDelta.RotateVertex(rotationRad);
					posDelta += realMoveDelta;

					rectSize = rectSize.SetY(tHeight);

					needPositionRefresh = true;
				}
			}

			if (Mathf.Approximately(tWidth, rectSize.x) == false)
			{
				if (tWidth > rectSize.x)
				{
					// Width growth moves the center toward local +x, which keeps the -x edge
					// fixed.
					var moveDelta = new Vector2((tWidth - rectSize.x) / 2, 0);
					var realMoveDelta = moveDelta.RotateVertex(rotationRad);
					posDelta += realMoveDelta;

					rectSize = rectSize.SetX(tWidth);

					needPositionRefresh = true;
				}
			}

			if (needPositionRefresh)
			{
				// Stores the absolute size even if the old size was negative.
				SetPosition(position + posDelta, rectSize, rotation);
			}
		}
	}

	public override void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data)
	{
		if (type == eType.ELLIPSE)
		{
			data.markupType = VectorDocumentProcessor.EMarkupType.Ellipse;
		}
		else if (type == eType.TEXT)
		{
			data.markupType = VectorDocumentProcessor.EMarkupType.Text;
		}
		else
		{
			data.markupType = VectorDocumentProcessor.EMarkupType.Rect;
		}

		var sizeNew = new Vector2(Mathf.Abs(this.size.x), Mathf.Abs(this.size.y));

		// Converts the center and absolute size into left/top plus width/height; rotation is
		// passed separately.
		data.left = position.x - sizeNew.x / 2;
		data.top = position.y - sizeNew.y / 2;
		data.width = sizeNew.x;
		data.height = sizeNew.y;
		data.rotation = rotation;
		data.fillColor = FillColorBGRA();
		FillStrokeData(ref data);
		//text
		if (type == eType.TEXT)
			data.textString = Encoding.UTF8.GetBytes(text);
		else
			data.textString = null;
		data.textColor = textColor.ToIntBGRA();
		data.textSize = textSize;
		data.textMargins = textSize * 0.5f;
		// Any alignment other than left or right renders centered.
		if (textAlignment == TextAlignmentEnum.Left)
			data.textAlignment = (int)VectorDocumentProcessor.ETextAlignment.Left;
		else if (textAlignment == TextAlignmentEnum.Right)
			data.textAlignment = (int)VectorDocumentProcessor.ETextAlignment.Right;
		else
			data.textAlignment = (int)VectorDocumentProcessor.ETextAlignment.Center;
	}

	/// <summary>
	/// Snapshot of center, size and rotation that GetCurrentPositionData creates and
	/// SetPositionFromData reapplies.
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

/// <summary>
/// Wraps a ShapeInspectorModel for IPrimitiveInspectorModel, forwarding each member to it.
/// </summary>
public class MPRectInspectorModel : IPrimitiveInspectorModel
{
	private ShapeInspectorModel model;

	public MPRectInspectorModel(MarkupShape shape, MarkupManager manager)
	{
		model = new ShapeInspectorModel(shape, manager);
	}

	public void SaveShapeProps()
	{
		if (model != null)
		{
			model.SaveShapeProps();
		}
	}

	/// <summary>
	/// Handlers are attached to the wrapped model's event, so its change notifications reach them
	/// directly.
	/// </summary>
	public event System.Action OnModelWasChanged
	{
		add { model.OnModelWasChanged += value; }
		remove { model.OnModelWasChanged -= value; }
	}

	public ColorTypeEnum BackgroundColor 
	{ 
		set { model.BackgroundColor = value; }
		get { return model.BackgroundColor; }
	}

	public OpacityTypeEnum BackgroundOpacity 
	{
		set { model.BackgroundOpacity = value; }
		get { return model.BackgroundOpacity; }
	}

	public ColorTypeEnum BorderColor 
	{ 
		set { model.BorderColor = value; }
		get { return model.BorderColor; }
	}

	public LineTypeEnum BorderLineType 
	{ 
		set { model.BorderLineType = value; }
		get { return model.BorderLineType; }
	}

	public int BorderWeight
	{
		set { model.BorderWeight = value; }
		get { return model.BorderWeight; }
	}

	public void ChangeBorderWeight(float speed)
	{
		model.ChangeBorderWeight(speed);
	}
}
