/*
 * Lets the user place one viewport rectangle on a sheet image while existing viewports are shown
 * beside it. ShowMarkups builds all shapes in sheet units, where the sheet is 1 wide. Each frame,
 * Update clamps the edited port to the sheet, colors other ports by overlap and sends changed
 * shapes to VectorDocumentProcessor to render into img; LateUpdate schedules container refreshes.
 * Show sets isActive, and without it Update's shape work, SetImageRect and every gesture method do
 * nothing. Done reports the port as a UV rect whose axes both run 0..1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using ui.common;
using markup;
using aux;
using static vim.Marker;
using Vector2 = UnityEngine.Vector2;

public partial class CreateSheetPortManager : MonoBehaviour, IGestureHandler, IVDPResizable
{
	/// <summary>
	/// Result of clamping the edited port against the sheet in Update: EMPTY resets the port to the
	/// whole sheet, PARTIAL adopts the clamped rect, and FULL_OVERLAY leaves the port unchanged.
	/// OUTSIDE is an alias with EMPTY's value.
	/// </summary>
	public enum eRectIntersection
	{
		EMPTY,
		PARTIAL,
		FULL_OVERLAY,
		OUTSIDE = EMPTY
	}
	
	[SerializeField]
	public iGUIContainer container;
	
	[SerializeField]
	public iGUIContainer markupsContainer;
	
	[SerializeField]
	private Element labelInstruction;
	
	[SerializeField]
	private Element labelWarning;
	
	/// <summary>
	/// The port being edited, in sheet units; rebuilt by each ShowMarkups and read back when Done
	/// is clicked.
	/// </summary>
	[NonSerialized]
	private MPViewPort currentPortBounds;
	
	[SerializeField]
	public iGUIPanel linePrefab;
	
	[SerializeField]
	public MarkupHandle handlePrefab;
	
	[SerializeField]
	public iGUIPanel snapPrefab;
	
	[SerializeField]
	private bool blockrectUpdates;
	
	[SerializeField]
	private Element done;
	
	[SerializeField]
	private Element cancel;
	
	[SerializeField]
	private Element removeAll;
	
	[SerializeField]
	private Element img;

	/// <summary>
	/// Index 0 is the sheet outline added first in ShowMarkups; the remaining entries are the
	/// existing ports in the order given.
	/// </summary>
	[NonSerialized]
	private List<MPRect> markups = new List<MPRect>();

	/// <summary>
	/// Bottom-left corner of markupsContainer in screen pixels with y counted from the bottom; set
	/// by ChangeRect and subtracted in TransformMouse.
	/// </summary>
	private Vector2 offset = new Vector2(0f, 0f);
	
	/// <summary>
	/// Image rect in UI pixels; its width is the scale from sheet units to pixels.
	/// </summary>
	[NonSerialized]
	public Rect currentImageRect = new Rect(0f, 0f, 1f, 1f);

	private EditSheetPortMode currentMode;
	
	/// <summary>
	/// Shapes walked by Update and LateUpdate: markups with currentPortBounds last. Only
	/// ShowMarkups rebuilds it.
	/// </summary>
	[NonSerialized]
	private List<MarkupShape> allShapes = new List<MarkupShape>();

	/// <summary>
	/// Set whenever a render is needed; Update renders once and clears it, so several changes in
	/// one frame cost one render.
	/// </summary>
	private bool bUpdateRender;
	
	/// <summary>
	/// Set by CallRenderMarkups; HideImageUntilRendered waits for it before waiting on the render
	/// itself.
	/// </summary>
	private bool renderFirstFrameQueued;
	
	/// <summary>
	/// Sheet width in points; SetColor uses 1/widthPoints as stroke thickness, one point in sheet
	/// units.
	/// </summary>
	private float widthPoints = 1000f;
	
	private bool shouldRenderOnChangeRect;
	
	private Action<Rect> OnDone;
	
	private Action OnCancel;
	
	private Action OnRemoveAll;
	
	public static Dictionary<OpacityTypeEnum, float> opacityValues;

	/// <summary>
	/// Taken from markupsOnImage; together with shouldRenderOnChangeRect it decides whether
	/// OnResized requests a render.
	/// </summary>
	private bool shouldRenderOnResize;
	
	/// <summary>
	/// The existing ports only, without the outline; each is tested for overlap with the edited
	/// port.
	/// </summary>
	[NonSerialized]
	private List<MPRect> otherPorts = new List<MPRect>();
	
	/// <summary>
	/// Sheet in width-normalized units: origin zero, width 1, height equal to sheet height divided
	/// by sheet width.
	/// </summary>
	private Rect sheetRect;
	
	[SerializeField]
	private bool doRefreshRect;
	
	/// <summary>
	/// Mode that was current when the left button last went down; Click forwards only if that mode
	/// is still current.
	/// </summary>
	private IMarkupMode modeToGetMouseDown;
	
	/// <summary>
	/// True while the edited port overlaps any other port; it switches the caption and makes Done
	/// passive.
	/// </summary>
	private bool hasIntersection;
	
	/// <summary>
	/// Second stage of the deferred refresh in LateUpdate: a request raised in one frame is carried
	/// out in the next.
	/// </summary>
	private bool refreshNow;
	
	private bool isActive
	{
		get;
		set;
	}
	
	/// <summary>
	/// Hiding also hides the rendered image. Both directions set isActive and tell
	/// VectorDocumentProcessor whether this owner's markups are active.
	/// </summary>
	public bool Visible
	{
		get
		{
			return container.enabled;
		}
		private set
		{
			container.enabled = value;
			if (!value)
			{
				img.enabled = false;
			}
			isActive = value;
			VectorDocumentProcessor.Instance.SetMarkupsActive(this, value);
		}
	}
	
	/// <summary>
	/// Maps each opacity step to an alpha from 0 to 1, e.g. Opacity20 to 0.2.
	/// </summary>
	static CreateSheetPortManager()
	{
		Dictionary<OpacityTypeEnum, float> dictionary = new Dictionary<OpacityTypeEnum, float>();
		dictionary.Add(OpacityTypeEnum.None, 0f);
		dictionary.Add(OpacityTypeEnum.Opacity10, 0.1f);
		dictionary.Add(OpacityTypeEnum.Opacity20, 0.2f);
		dictionary.Add(OpacityTypeEnum.Opacity30, 0.3f);
		dictionary.Add(OpacityTypeEnum.Opacity40, 0.4f);
		dictionary.Add(OpacityTypeEnum.Opacity50, 0.5f);
		dictionary.Add(OpacityTypeEnum.Opacity60, 0.6f);
		dictionary.Add(OpacityTypeEnum.Opacity70, 0.7f);
		dictionary.Add(OpacityTypeEnum.Opacity80, 0.8f);
		dictionary.Add(OpacityTypeEnum.Opacity90, 0.9f);
		dictionary.Add(OpacityTypeEnum.Opacity100, 1f);
		opacityValues = dictionary;
	}
	
	/// <summary>
	/// Hooks the three buttons once; their handlers call whichever callbacks Show stored last.
	/// </summary>
	private void Awake()
	{
		done.clickCallback += new Action(Done_clickCallback);
		cancel.clickCallback += new Action(Cancel_clickCallback);
		removeAll.clickCallback += new Action(RemoveAll_clickCallback);
	}
	
	public void Show(Action<Rect> OnDone, Action OnCancel, Action OnRemoveAll)
	{
		Visible = true;
		this.OnDone = OnDone;
		this.OnCancel = OnCancel;
		this.OnRemoveAll = OnRemoveAll;
	}
	
	/// <summary>
	/// Hides first, so isActive is already false when Clear quits the mode and removes the markups.
	/// </summary>
	public void Close()
	{
		Visible = false;
		this.OnDone = null;
		this.OnCancel = null;
		Clear();
	}
	
	/// <summary>
	/// Reports the edited port as a UV rect (see GetPortUV); does nothing if no callback is stored.
	/// </summary>
	private void Done_clickCallback()
	{
		if (OnDone != null)
		{
			OnDone(GetPortUV(currentPortBounds));
		}
	}
	
	private void Cancel_clickCallback()
	{
		if (OnCancel != null)
		{
			OnCancel();
		}
	}
	
	/// <summary>
	/// OnRemoveAll runs only when the user confirms; the callback returns true either way.
	/// </summary>
	private void RemoveAll_clickCallback()
	{
		Func<bool, bool> OnDone = delegate(bool @remove)
			{
				if (@remove && OnRemoveAll != null)
				{
					OnRemoveAll();
				}
				return true;
			};
		Trace.Confirmation("Are you sure you want to remove all existing overlays?", UserText.Yes, UserText.No, OnDone);
	}
	
	public void SetPointsWidth(float pointsFeet)
	{
		widthPoints = pointsFeet;
	}
	
	/// <summary>
	/// Ignored while rect updates are blocked or the editor is hidden.
	/// </summary>
	public void SetImageRect(Rect rect)
	{
		if (blockrectUpdates || !isActive)
		{
			return;
		}
		ChangeRect(rect);
	}
	
	/// <summary>
	/// Rebuilds every shape for a new session, with sizes normalized by sheet width. For sheetSize
	/// (2000, 1000), sheetRect is (0, 0, 1, 0.5) and the outline stroke is 4/2000 = 0.002, four
	/// sheet pixels.
	/// </summary>
	public void ShowMarkups(Rect viewUVRect, List<Rect> existingViewPorts, Vector2 sheetSize, bool shouldRenderOnChangeRect, Rect rect, float widthPoints, bool allowSetPositionMode = false, bool markupsOnImage = false)
	{
		this.sheetRect = new Rect(Vector2.zero, sheetSize / sheetSize.x);
		this.widthPoints = widthPoints;
		this.shouldRenderOnChangeRect = shouldRenderOnChangeRect;
		hasIntersection = false;
		// Remove all stays passive when there are no existing viewports.
		removeAll.Passive = (existingViewPorts.Count == 0);
		UpdateCaption();
		// Quits the old mode and empties markups before the new shapes are added.
		Clear();
		// Runs before any shape is created, because GetAuxData copies imgSize and widthPoints into
		// each new shape.
		ChangeRect(rect);
		currentPortBounds = new MPViewPort(GetAuxData());
		SetPortByUV(currentPortBounds, viewUVRect);
		// The edited port is drawn as a 20% light green fill with no stroke.
		currentPortBounds.eOpacity = OpacityTypeEnum.Opacity20;
		currentPortBounds.eStrokeType = LineTypeEnum.None;
		currentPortBounds.eFillColor = ColorTypeEnum.LightGreen;
		// Sheet outline with no fill and a thin black stroke, added first so it sits at markups
		// index 0.
		MPRect mPRect = new MPRect(MPRect.eType.RECT, GetAuxData());
		mPRect.SetPosition(this.sheetRect.center, this.sheetRect.size, 0f);
		mPRect.eOpacity = OpacityTypeEnum.None;
		mPRect.eStrokeType = LineTypeEnum.Type1;
		mPRect.eStrokeColor = ColorTypeEnum.Black;
		mPRect.strokeThickness = 4f / sheetSize.x;
		AddMarkup(mPRect, -1);
		foreach (Rect current in existingViewPorts)
		{
			MPRect mPRect2 = new MPRect(MPRect.eType.RECT, GetAuxData());
			SetPortByUV(mPRect2, current);
			// SetColor(false) turns stroke Type1 on and the next line turns it off; a later
			// SetColor call from Update turns it on again.
			SetColor(mPRect2, false);
			mPRect2.eStrokeType = LineTypeEnum.None;
			AddMarkup(mPRect2, -1);
		}
		currentMode = new EditSheetPortMode(this, currentPortBounds);
		doRefreshRect = true;
		bUpdateRender = true;
		shouldRenderOnResize = markupsOnImage;
		renderFirstFrameQueued = false;
		// Drops index 0, the outline, so only existing ports are checked for overlap.
		otherPorts = new List<MPRect>(markups);
		otherPorts.RemoveAt(0);
		this.allShapes = this.markups.ConvertAll<MarkupShape>((MPRect m) => m);
		allShapes.Add(currentPortBounds);
		// img stays hidden until the first render of the new shapes completes.
		StartCoroutine(HideImageUntilRendered());
	}
	
	/// <summary>
	/// Applies a new image rect in UI pixels; zero or negative sizes are ignored.
	/// </summary>
	private void ChangeRect(Rect rect)
	{
		if (rect.width <= 0f || rect.height <= 0f)
		{
			return;
		}
		bool flag = false;
		Vector2 position = rect.position;
		if (!aux.MarkupHelper.Math2d.ApproximatelySame(currentImageRect.position, position))
		{
			// Positions within 2 pixels of zero snap to 0, e.g. (1.5, -3) becomes (0, -3).
			if (position.x >= -2f && position.x <= 2f)
			{
				position.x = 0f;
			}
			if (position.y >= -2f && position.y <= 2f)
			{
				position.y = 0f;
			}
			markupsContainer.setPosition(position);
			flag = true;
		}
		if (!aux.MarkupHelper.Math2d.ApproximatelySame(currentImageRect.size, rect.size))
		{
			// Shapes get the new pixel size before the container is resized.
			for (int i = 0; i < allShapes.Count; i++)
			{
				allShapes[i].ChangeImageSize(rect.size);
			}
			markupsContainer.setPositionAndSize(rect);
			flag = true;
		}
		if (flag)
		{
			currentImageRect = rect;
			// The flip turns a top-down y into a bottom-up one: at (100, 50) with size 400x300 and
			// ui3ScreenHeight 1080, offset is (100, 1080 - 50 - 300) = (100, 730).
			Rect absoluteRectNonScaled = markupsContainer.getAbsoluteRectNonScaled();
			offset = new Vector2(absoluteRectNonScaled.position.x, UnityHelpers.ui3ScreenHeight - absoluteRectNonScaled.position.y - absoluteRectNonScaled.height);
			if (shouldRenderOnChangeRect)
			{
				bUpdateRender = true;
			}
		}
	}
	
	public float imgWidth
	{
		get
		{
			return currentImageRect.width;
		}
	}
	
	/// <summary>
	/// A non-negative index inserts there, an index past the end logs an error and appends, and -1
	/// appends. renderShapeChanged makes the next Update push the shape to the processor.
	/// </summary>
	private void AddMarkup(MPRect markup, int index = -1)
	{
		markup.renderShapeChanged = true;
		if (index >= 0)
		{
			if (index > markups.Count)
			{
				UnityEngine.Debug.LogError(string.Concat(new object[]
				{
					"Add markup: count -",
					this.markups.Count,
					" index -",
					index
				}));
				this.markups.Add(markup);
			}
			else
			{
				this.markups.Insert(index, markup);
			}
		}
		else
		{
			this.markups.Add(markup);
		}
	}

	/// <summary>
	/// Renders into a square whose side is the image width, shifted in y by height minus width: a
	/// 400x300 rect at (0, 0) gives a 400x400 square at (0, -100).
	/// </summary>
	private void CallRenderMarkups()
	{
		float num = this.currentImageRect.size.y - this.currentImageRect.size.x;
		VectorDocumentProcessor.Instance.AsyncRenderMarkups(new Vector2(this.currentImageRect.xMin, this.currentImageRect.yMin + num), new Vector2(this.currentImageRect.size.x, this.currentImageRect.size.x), this.img.Image);
		this.renderFirstFrameQueued = true;
	}
	
	private void Update()
	{
		if (!isActive)
		{
			return;
		}
		// When the edited port changes, it is clamped to the sheet and then every other port is
		// recolored by overlap.
		if (currentPortBounds.renderShapeChanged && currentPortBounds.UpdateRenderShape)
		{
			Rect inPortRect = new Rect(currentPortBounds.center - currentPortBounds.size * 0.5f, currentPortBounds.size);
			Rect newPortRect;
			eRectIntersection r = ClampRect_A_by_B(inPortRect, sheetRect, out newPortRect);
			if (r == eRectIntersection.EMPTY)
			{
				currentPortBounds.SetPosition(sheetRect.center, sheetRect.size);
			}
			else if (r == eRectIntersection.PARTIAL)
			{
				currentPortBounds.SetPosition(newPortRect.center, newPortRect.size);
			}
			bool flag = hasIntersection;
			hasIntersection = false;
			Rect rect = new Rect(currentPortBounds.center - currentPortBounds.size * 0.5f, currentPortBounds.size);
			for (int i = 0; i < otherPorts.Count; i++)
			{
				MPRect mPRect = otherPorts[i];
				Rect rect2 = new Rect(mPRect.position - mPRect.size * 0.5f, mPRect.size);
				bool flag2 = rect.Overlaps(rect2);
				SetColor(mPRect, flag2);
				hasIntersection |= flag2;
			}
			// The caption updates only when the overlap state flips.
			if (flag != hasIntersection)
			{
				UpdateCaption();
			}
			// Done stays passive while any overlap exists.
			done.Passive = hasIntersection;
		}
		// Each changed shape is prepared, pushed to the processor once and flagged clean, and a
		// render is requested.
		for (int j = 0; j < allShapes.Count; j++)
		{
			MarkupShape markupShape = allShapes[j];
			if (markupShape.UpdateRenderShape)
			{
				if (markupShape.renderShapeChanged)
				{
					markupShape.OnBeforeRender();
					VectorDocumentProcessor.Instance.UpdateMarkup(markupShape);
					markupShape.renderShapeChanged = false;
					bUpdateRender = true;
				}
			}
		}
		VectorDocumentProcessor.Instance.CheckResized();
		if (bUpdateRender)
		{
			CallRenderMarkups();
			bUpdateRender = false;
		}
		// Records which mode was current at mouse down, for use by Click.
		if (Input.GetMouseButtonDown(0))
		{
			modeToGetMouseDown = currentMode;
		}
	}
	
	private void UpdateCaption()
	{
		labelWarning.setEnabled(hasIntersection);
		labelInstruction.setEnabled(!hasIntersection);
	}
	
	/// <summary>
	/// An overlapping port gets a 50% red fill and a red stroke; otherwise it gets a 20% light
	/// green fill and a light green stroke. Stroke thickness is 1/widthPoints, e.g. 0.001 of the
	/// sheet width at 1000 points.
	/// </summary>
	private void SetColor(MarkupShape shape, bool intersection)
	{
		if (intersection)
		{
			shape.eOpacity = OpacityTypeEnum.Opacity50;
			shape.eFillColor = ColorTypeEnum.Red;
			shape.eStrokeType = LineTypeEnum.Type1;
			shape.strokeThickness = 1f / widthPoints;
			shape.eStrokeColor = ColorTypeEnum.Red;
		}
		else
		{
			shape.eOpacity = OpacityTypeEnum.Opacity20;
			shape.eFillColor = ColorTypeEnum.LightGreen;
			shape.eStrokeType = LineTypeEnum.None;
			shape.eStrokeType = LineTypeEnum.Type1;
			shape.strokeThickness = 1f / widthPoints;
			shape.eStrokeColor = ColorTypeEnum.LightGreen;
		}
	}
	
	/// <summary>
	/// While hidden, a pending refresh happens at once. While active, shapes whose selection
	/// changed redraw it. A refresh request from doRefreshRect or any shape sets refreshNow, and
	/// the next LateUpdate refreshes the container.
	/// </summary>
	private void LateUpdate()
	{
		if (!isActive)
		{
			if (doRefreshRect || refreshNow)
			{
				this.markupsContainer.refreshRect();
				doRefreshRect = false;
				refreshNow = false;
			}
			return;
		}
		for (int i = 0; i < allShapes.Count; i++)
		{
			MarkupShape markupShape = allShapes[i];
			if (markupShape.selectionChanged)
			{
				if (markupShape.ShowSelection)
				{
					markupShape.DrawSelection();
				}
			}
		}
		bool flag = doRefreshRect;
		for (int j = 0; j < allShapes.Count; j++)
		{
			flag |= allShapes[j].refreshRect;
			// Each shape's flag is cleared once read, so each request is counted once.
			allShapes[j].refreshRect = false;
		}
		if (refreshNow)
		{
			markupsContainer.refreshRect();
			refreshNow = false;
		}
		if (flag)
		{
			doRefreshRect = false;
			refreshNow = true;
		}
	}
	
	private void SetRenderOnChangeRect(bool shouldRenderOnChangeRect)
	{
		this.shouldRenderOnChangeRect = shouldRenderOnChangeRect;
	}
	
	/// <summary>
	/// Keeps img hidden until CallRenderMarkups has queued a render and the processor reports it
	/// rendered; if the editor was hidden meanwhile, img stays off.
	/// </summary>
	private IEnumerator HideImageUntilRendered()
	{
		img.enabled = false;
		while (!renderFirstFrameQueued)
		{
			yield return new WaitForEndOfFrame();
		}
		yield return VectorDocumentProcessor.Instance.WaitForMarkupRendered();
		if (isActive)
		{
			img.enabled = true;
		}
		yield break;
	}
	
	/// <summary>
	/// Releases selections on all shapes but leaves allShapes itself in place; ShowMarkups replaces
	/// that list.
	/// </summary>
	private void DeleteAllMarkups()
	{
		foreach (MarkupShape current in allShapes)
		{
			current.ReleaseSelection();
		}
		markups.Clear();
		doRefreshRect = true;
		VectorDocumentProcessor.Instance.ClearMarkups();
	}
	
	private void Clear()
	{
		CancelCurrentMode();
		DeleteAllMarkups();
	}
	
	private void Start()
	{
		OnResized();
		VectorDocumentProcessor.Instance.SubscribeOnResized(this);
	}
	
	/// <summary>
	/// Takes the processor's current markup texture and sizes img to its pixels; it renders again
	/// only if one of the two render flags is set.
	/// </summary>
	public void OnResized()
	{
		img.Image = VectorDocumentProcessor.Instance.AcquireMarkupTexture();
		img.setPositionAndSize(new Rect(0f, 0f, img.Image.width, img.Image.height));
		if (shouldRenderOnChangeRect || shouldRenderOnResize)
		{
			bUpdateRender = true;
		}
	}
	
	/// <summary>
	/// Lets the mode clean up before it is dropped, then requests a container refresh.
	/// </summary>
	private void CancelCurrentMode()
	{
		if (currentMode != null)
		{
			currentMode.OnQuitting();
			currentMode = null;
			doRefreshRect = true;
		}
	}
	
	private void ToggleMarkupsVisible(bool visible)
	{
		this.markupsContainer.setEnabled(visible);
		this.img.setEnabled(visible);
	}
	
	/// <summary>
	/// Converts a screen mouse position to sheet units: with offset (100, 730) and width 400, (300,
	/// 830) becomes (0.5, 0.25).
	/// </summary>
	public Vector2 TransformMouse(Vector2 mouse)
	{
		mouse -= this.offset;
		mouse /= this.currentImageRect.width;
		return mouse;
	}
	
	/// <summary>
	/// Converts center and size to min corner and size, then divides y by sheet height so both axes
	/// run 0..1; x is unchanged since the sheet is 1 wide. With sheet height 0.5, center (0.5,
	/// 0.25) and size (0.4, 0.2) give (0.3, 0.3, 0.4, 0.4).
	/// </summary>
	private Rect GetPortUV(MPViewPort vport)
	{
		Vector2 a = vport.center - vport.size * 0.5f;
		Vector2 vector = vport.size;
		a.y /= sheetRect.height;
		vector.y /= sheetRect.height;
		return new Rect(a, vector);
	}
	
	/// <summary>
	/// Inverse of GetPortUV: y is scaled back by sheet height and the center is passed on.
	/// </summary>
	private void SetPortByUV(MPViewPort vport, Rect portUV)
	{
		Vector2 vector = portUV.center;
		Vector2 vector2 = portUV.size;
		vector.y *= sheetRect.height;
		vector2.y *= sheetRect.height;
		vport.SetPosition(vector, vector2);
	}
	
	private void SetPortByUV(MPRect mprect, Rect portUV)
	{
		Vector2 vector = portUV.center;
		Vector2 vector2 = portUV.size;
		vector.y *= sheetRect.height;
		vector2.y *= sheetRect.height;
		mprect.SetPosition(vector, vector2, 0f);
	}
	
	public virtual bool BlockMouseDown(Vector2 mouse)
	{
		return false;
	}
	
	/// <summary>
	/// Routes to ZoomWheel, so a subclass overriding ZoomWheel handles both gestures.
	/// </summary>
	public virtual bool ZoomGesture(Vector2 center, float value)
	{
		return ZoomWheel(center, value);
	}
	
	public virtual bool ZoomWheel(Vector2 center, float value)
	{
		return false;
	}
	
	/// <summary>
	/// A press made while a different mode, or no mode, was current does not become a click here.
	/// </summary>
	public bool Click(Vector2 mouse)
	{
		bool result;
		if (isActive && currentMode != null && currentMode == modeToGetMouseDown)
		{
			result = currentMode.Click(mouse);
		}
		else
		{
			result = false;
		}
		return result;
	}
	
	/// <summary>
	/// The remaining gestures forward whenever the editor is active and a mode exists.
	/// </summary>
	public bool DoubleClick(Vector2 mouse)
	{
		bool result;
		if (isActive && currentMode != null)
		{
			result = currentMode.DoubleClick(mouse);
		}
		else
		{
			result = false;
		}
		return result;
	}
	
	public bool Press(Vector2 mouse)
	{
		bool result;
		if (isActive && currentMode != null)
		{
			result = currentMode.Press(mouse);
		}
		else
		{
			result = false;
		}
		return result;
	}
	
	public bool Hover(Vector2 mouse)
	{
		bool result;
		if (isActive && currentMode != null)
		{
			result = currentMode.Hover(mouse);
		}
		else
		{
			result = false;
		}
		return result;
	}
	
	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		bool result;
		if (isActive && currentMode != null)
		{
			result = currentMode.DragStart(mouseFrom, delta);
		}
		else
		{
			result = false;
		}
		return result;
	}
	
	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		if (isActive && currentMode != null)
		{
			currentMode.Drag(mouseFrom, delta);
		}
	}
	
	public void FinishDrag()
	{
		if (isActive && currentMode != null)
		{
			currentMode.FinishDrag();
		}
	}
	
	/// <summary>
	/// Only a Rect markup that carries rect data yields a shape; any other input returns null and
	/// skips FillData.
	/// </summary>
	private MarkupShape Convert2Shape(Markup markup)
	{
		MarkupShape markupShape = null;
		MarkupType type = markup.type;
		if (type == MarkupType.Rect && markup.rect != null)
		{
			MPRect.eType type2 = MPRect.eType.RECT;
			MPRect mPRect = new MPRect(type2, GetAuxData());
			mPRect.SetPosition(markup.rect.center.ToV2(), markup.rect.size.ToV2(), markup.rect.rotation);
			markupShape = mPRect;
		}
		if (markupShape != null)
		{
			markupShape.FillData(markup);
		}
		return markupShape;
	}
	
	/// <summary>
	/// Builds a new object on each call, so later changes to imgSize or widthPoints here do not
	/// show in an AuxData already returned.
	/// </summary>
	public MarkupManager.AuxData GetAuxData()
	{
		return new MarkupManager.AuxData
		{
			linePrefab = this.linePrefab,
			handlePrefab = this.handlePrefab,
			markupsContainer = this.markupsContainer,
			imgSize = this.currentImageRect.size,
			snapPrefab = this.snapPrefab,
			widthPoints = this.widthPoints
		};
	}
}
