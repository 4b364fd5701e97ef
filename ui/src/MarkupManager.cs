/*
 * Keeps a list of editable markup shapes over an image and hands them to VectorDocumentProcessor,
 * which renders them asynchronously into a texture shown by img. ShowMarkups is the entry point:
 * it resets all state, sizes the containers to the image rect, rebuilds a shape from each Markup
 * and picks a starting mode. Each Update sends changed shapes to the processor and queues at most
 * one render per frame; LateUpdate redraws selections and refreshes the iGUI layout one frame
 * after a shape asks for it. Gestures go to whichever IMarkupMode is current, and
 * ChangeCurrentMode is the only place that switches it. Edits are saved in MarkupsHistory as
 * elements keyed by a shape's index in markups, and the Undo_/Redo_ methods find shapes by that
 * index again.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;

using iGUI;

using ui.common;
using ui.markup;
using aux;

using static vim.Marker;

using markup;

using Vector2 = UnityEngine.Vector2;

/// <summary>
/// Gesture calls arrive through IGestureHandler. IVDPResizable lets VectorDocumentProcessor call
/// OnResized after the subscription made in Start.
/// </summary>
public class MarkupManager : MonoBehaviour, IGestureHandler, IVDPResizable {
	/// <summary>
	/// Shapes in draw order, with the last one frontmost (bring-to-front moves a shape to Count-1).
	/// History elements address shapes by index in this list, so reorders should go through
	/// AddMarkup, RemoveMarkup or ChangeMarkupDrawOrder.
	/// </summary>
	[NonSerialized]
	public List<MarkupShape> markups = new List<MarkupShape>();

	[SerializeField]
	public iGUI.iGUIContainer container = null;
	[SerializeField]
	public iGUI.iGUIContainer markupsContainer = null;
	/// <summary>
	/// Shows the texture the processor renders markups into. It is kept disabled by
	/// HideImageUntilRendered until the first render after ShowMarkups has finished.
	/// </summary>
	[SerializeField]
	Element img = null;

	/// <summary>
	/// Set only through AddCropArea and dropped by Clear, so a crop area must be added after
	/// ShowMarkups, not before.
	/// </summary>
	[NonSerialized]
	MPCropArea cropArea = null;


	[Header("shape Prefabs")]
	[SerializeField]
	public iGUIPanel linePrefab;
	[SerializeField]
	public MarkupHandle handlePrefab;
	[SerializeField]
	public iGUIPanel snapPrefab;
	[SerializeField]
	public iGUIPanel cropPanelPrefab = null;


	[Header("Edit gui fields")]
	[SerializeField]
	public iGUIContainer cropOuterAreaContainer = null;

	[SerializeField]
	EditMarkupsToolbar toolbar = null;
	/// <summary>
	/// A scene component that is also used as a mode instance; code checks for it by reference
	/// equality with currentMode.
	/// </summary>
	[SerializeField]
	SetMarkupPositionMode setPositionMode = null;
	/// <summary>
	/// Raised with true when set-position mode is entered and with false when ChangeCurrentMode
	/// leaves it; isPositionMode holds the same value.
	/// </summary>
	public event Action<bool> OnSetPositionModeToggled;
	[SerializeField]
	MarkupEditText guiEditText = null;
	[SerializeField]
	iGUIElement inspectorsHolder;

	[SerializeField]
	Element undoBtn = null;
	[SerializeField]
	Element redoBtn = null;

	[Header("inspectors")]
	[SerializeField]
	public ui.markup.RectangleInspector rectInspector = null;
	[SerializeField]
	public ui.markup.ArrowInspector arrowInspector = null;
	[SerializeField]
	public ui.markup.TextInspector textInspector = null;
	[SerializeField]
	public ui.markup.CalloutInspector calloutInspector = null;
	[SerializeField]
	public ui.markup.ElipseleInspector ellipseInspector = null;
	[SerializeField]
	public ui.markup.PolylineInspector polylineInspector = null;
	[SerializeField]
	public ui.markup.PenInspector penInspector = null;

	/// <summary>
	/// blockrectUpdates makes SetImageRect do nothing. doRefreshRect is also set by code to ask
	/// LateUpdate to refresh the containers.
	/// </summary>
	[Header("Unity editor tools")]
	[SerializeField]
	bool blockrectUpdates = false;
	[SerializeField]
	bool doRefreshRect = false;

	/// <summary>
	/// Bundle handed to every shape constructor in Convert2Shape. imgSize is the rect size at the
	/// moment GetAuxData runs; later sizes reach shapes through ChangeImageSize.
	/// </summary>
	public class AuxData {
		public iGUIPanel linePrefab;
		public MarkupHandle handlePrefab;
		public iGUIContainer markupsContainer;
		public Vector2 imgSize;
		public iGUIPanel snapPrefab;
		public float widthPoints;
	}
	public AuxData GetAuxData() {
		return new AuxData {
			linePrefab = linePrefab,
			handlePrefab = handlePrefab,
			markupsContainer = markupsContainer,
			imgSize = currentImageRect.size,
			snapPrefab = snapPrefab,
			widthPoints = widthPoints,
		};
	}

	/// <summary>
	/// Gates the default edit mode, copy/paste, the draw-order keys and the quitting of the old
	/// mode in ChangeCurrentMode.
	/// </summary>
	public bool isEditModeAllowed { get; set; }

	/// <summary>
	/// Starts as a 1x1 rect, so the first real rect passed to ChangeRect always counts as a change
	/// and sizes the containers.
	/// </summary>
	[NonSerialized]
	public Rect currentImageRect = Rect.MinMaxRect(0, 0, 1, 1);
	/// <summary>
	/// Set only by the Visible setter. Update, the gesture handlers and most of LateUpdate do
	/// nothing while it is false.
	/// </summary>
	bool isActive { get; set; }

	public MarkupsHistory history = null;

	int prevWidth;
	int prevHeight;

	/// <summary>
	/// Held as a Markup from Convert2Vim and rebuilt into a new shape on each paste.
	/// </summary>
	Markup clipboardMarkup;

	public bool Visible {
		get {
			return container.enabled;
		}
		// Hiding also hides img. Showing does not re-enable img; that is left to
		// HideImageUntilRendered.
		set {
			container.enabled = value;
			if(value == false) {
				img.enabled = value;
			}
			isActive = value;

			VectorDocumentProcessor.Instance.SetMarkupsActive(this, value);
		}
	}

	/// <summary>
	/// Undo/redo wiring happens only when both buttons exist. Update uses the same check before
	/// handling the keyboard shortcuts.
	/// </summary>
	void Awake() {
		history = new MarkupsHistory(this);
		if (undoBtn != null && redoBtn != null) {
			history.UndoRedoStackChanged += History_UndoRedoStackChanged;
			undoBtn.clickCallback += Undo;
			redoBtn.clickCallback += Redo;
		}
		
		if (toolbar != null) {
			toolbar.deafultMode.clickCallback += HandleClickDeafultMode;
			toolbar.callout.clickCallback += StartCalloutCreation;
			toolbar.pen.clickCallback += StartPenCreation;
			toolbar.text.clickCallback += StartTextCreation;
			toolbar.arrow.clickCallback += StartArrowCreation;
			toolbar.ellipse.clickCallback += StartEllipseCreation;
			toolbar.polyline.clickCallback += StartPolylineCreation;
			toolbar.rectangle.clickCallback += StartRectCreation;
			toolbar.setPositionMode.clickCallback += EnterSetPositionMode;
			toolbar.crop.clickCallback += EnterCropMode;
		}

		// Hides the property inspectors while the text editor is open and shows them again when it
		// closes.
		if (guiEditText != null && inspectorsHolder != null) {
			guiEditText.OnVisibilityChanged += (bool textVisible) => {
				inspectorsHolder.enabled = !textVisible;
			};
		}
	}

	/// <summary>
	/// Passed to shapes through AuxData. The default of 1000 holds only until SetPointsWidth or
	/// ShowMarkups sets it.
	/// </summary>
	float widthPoints = 1000;

	public void SetPointsWidth(float pointsFeet) {
		widthPoints = pointsFeet;
	}
	
	/// <summary>
	/// Ignored while hidden. ShowMarkups calls ChangeRect directly, so it can size the view even
	/// before Visible is set.
	/// </summary>
	public void SetImageRect(Rect rect) {
		if(blockrectUpdates || !isActive) {
			return;
		}
		ChangeRect(rect);
	}

	/// <summary>
	/// When true, any real rect change in ChangeRect queues a render. OnResized also reads it.
	/// </summary>
	bool shouldRenderOnChangeRect = false;
	/// <summary>
	/// ChangeRect runs before the conversion so that GetAuxData hands each new shape the current
	/// image size. Markups that Convert2Shape rejects are skipped. Clear inside this call also
	/// clears history, the clipboard, the crop area and the current mode.
	/// </summary>
	public void ShowMarkups(List<Markup> vimMarkups, 
	                        bool shouldRenderOnChangeRect, Rect rect, float widthPoints, 
	                        bool allowSetPositionMode = false, bool allowCropMode = false, bool markupsOnImage = false) {
		history.Clear();
		this.widthPoints = widthPoints;
		this.shouldRenderOnChangeRect = shouldRenderOnChangeRect;
		if(vimMarkups == null) {
			vimMarkups = new List<Markup>();
		}
		Debug.Log("ShowMarkups "+vimMarkups.Count);
		Clear();
		ChangeRect(rect);
		foreach (Markup mrkp in vimMarkups) {
			MarkupShape shape = Convert2Shape(mrkp);
			if (shape != null) {
				AddMarkup(shape);
			}
		}
		if (toolbar != null) {
			toolbar.ToggleSetPositionModeEnabled(allowSetPositionMode);
			toolbar.ToggleCropModeEnabled(allowCropMode);
		}
		// Set-position mode wins when allowed. Otherwise SetStandartMode enters edit mode only if
		// editing is allowed; if not, no mode is set and gestures are ignored.
		if (allowSetPositionMode) {
			EnterSetPositionMode();
		} else {
			SetStandartMode();
		}
		// Forces a container refresh and a render on the next frames, then hides img until that
		// render is done.
		doRefreshRect = true;
		bUpdateRender = true;
		shouldRenderOnResize = markupsOnImage;
		// Cleared so the coroutine waits for the CallRenderMarkups that belongs to this call, not
		// an earlier one.
		renderFirstFrameQueued = false;
		StartCoroutine(HideImageUntilRendered());
	}

	public void SetRenderOnChangeRect(bool shouldRenderOnChangeRect) {
		this.shouldRenderOnChangeRect = shouldRenderOnChangeRect;
	}

	/// <summary>
	/// Rects with zero or negative size are ignored. Position and size are checked apart, and
	/// either change saves the rect and recomputes offset.
	/// </summary>
	void ChangeRect(Rect rect) {
		if (rect.width <= 0 || rect.height <= 0) {
			return;
		}
		bool imageSizeWasChanged = false;
		Vector2 pos = rect.position;
		if (!aux.MarkupHelper.Math2d.ApproximatelySame(currentImageRect.position, pos)) {
			// Offsets within 2 px of zero snap to 0 for the containers, e.g. (1.5, -3) becomes (0,
			// -3). currentImageRect still keeps the unsnapped rect.
			if (pos.x >= -2 && pos.x <= 2) {
				pos.x = 0;
			}
			if (pos.y >= -2 && pos.y <= 2) {
				pos.y = 0;
			}
			container.setPosition(pos);
			if (cropOuterAreaContainer != null) {
				cropOuterAreaContainer.setPosition(pos);
			}
			imageSizeWasChanged = true;
		}
		if (!aux.MarkupHelper.Math2d.ApproximatelySame(currentImageRect.size, rect.size)) {
			// Each shape, the crop area and set-position mode get the new size before the
			// containers are resized.
			for (int q = 0; q < markups.Count; q++) {
				markups[q].ChangeImageSize(rect.size);
			}
			if (cropArea != null) {
				cropArea.ChangeImageSize(rect.size);
			}
			if (setPositionMode != null) {
				setPositionMode.ChangeImageSize(rect.size);
			}
			container.setWidth(rect.size.x);
			container.setHeight(rect.size.y);
			if (cropOuterAreaContainer != null) {
				cropOuterAreaContainer.setWidth(rect.size.x);
				cropOuterAreaContainer.setHeight(rect.size.y);
			}
			imageSizeWasChanged = true;
		}
		if (imageSizeWasChanged) {
			currentImageRect = rect;
			Rect containerRect = container.getAbsoluteRectNonScaled();
			// Bottom-left corner of the container in y-up screen space, found by flipping the
			// top-origin iGUI rect. For example, top 100, height 400 and screen height 1080 give
			// offset.y = 580. TransformMouse subtracts it.
			offset = new Vector2(containerRect.position.x, UnityHelpers.ui3ScreenHeight - containerRect.position.y - containerRect.height);
			if (shouldRenderOnChangeRect) {
				bUpdateRender = true;
			}
		}
	}
	Vector2 offset = Vector2.zero;

	/// <summary>
	/// Width of the image in screen pixels; markup coordinates are scaled by it.
	/// </summary>
	public float imgWidth
	{
		get { return currentImageRect.width; }
	}

	public void AddCropArea(MPCropArea cropArea) {
		this.cropArea = cropArea;
	}
	
	/// <summary>
	/// An index of -1 appends. An index past the end logs an error and appends. Any other index
	/// inserts and queues a layer update so the processor learns the new position.
	/// renderShapeChanged makes the next Update push the shape, but only once its UpdateRenderShape
	/// is true.
	/// </summary>
	public void AddMarkup(MarkupShape markup, int index = -1) {
		markup.renderShapeChanged = true;
		if (index >= 0) {
			if (index > markups.Count) {
				Debug.LogError("Add markup: count -" + markups.Count + " index -" + index);
				markups.Add(markup);
			} else {
				markups.Insert(index, markup);
				UpdateMarkupDrawLayer(markup);
			}
		} else {
			markups.Add(markup);
		}
	}

	/// <summary>
	/// Takes the shape out of the list, its selection and the processor, then asks for a render and
	/// a layout refresh. No history is saved here.
	/// </summary>
	public void RemoveMarkup(MarkupShape markup) {
		markups.Remove(markup);
		markup.ReleaseSelection();
		doRefreshRect = true;
		VectorDocumentProcessor.Instance.RemoveMarkup(markup);
		bUpdateRender = true;
	}

	private void CallRenderMarkups() {
		float offset = this.currentImageRect.size.y - this.currentImageRect.size.x; // distance to top of image
		// The render area is a square with side equal to the width, whose top edge lines up with
		// yMax. For example, rect (10, 20, 800, 600) gives offset -200, origin (10, -180) and size
		// (800, 800), spanning y -180..620.
		VectorDocumentProcessor.Instance.AsyncRenderMarkups(
			new Vector2(this.currentImageRect.xMin, this.currentImageRect.yMin + offset), 
			new Vector2(this.currentImageRect.size.x, this.currentImageRect.size.x), 
			img.Image
		); 
		// Lets HideImageUntilRendered move on to waiting for the render itself.
		this.renderFirstFrameQueued = true;
	}

	/// <summary>
	/// Shapes whose index changed. Update sends ChangeMarkupLayer for each one right after its
	/// UpdateMarkup, using its current index.
	/// </summary>
	private List<MarkupShape> updateLayersList = new List<MarkupShape>();
	void Update() {
		if (!isActive) {
			return;
		}
		// Keyboard copy/paste and reordering run first, so shapes they add or move are sent to the
		// processor in this same frame.
		UpdateCtrlC_CtrlV();
		UpdateLayerOperations();
		for (int i = 0; i < markups.Count; ++i) {
			MarkupShape mrkp = markups[i];
			// Both flags must be set. A shape whose UpdateRenderShape is still false keeps
			// renderShapeChanged pending until it turns true.
			if(mrkp.UpdateRenderShape && mrkp.renderShapeChanged) {
				mrkp.OnBeforeRender();
				VectorDocumentProcessor.Instance.UpdateMarkup(mrkp);
				if (updateLayersList.Contains(mrkp)) {
					VectorDocumentProcessor.Instance.ChangeMarkupLayer(mrkp, i);
					updateLayersList.Remove(mrkp);
				}
				mrkp.renderShapeChanged = false;
				bUpdateRender = true;
				// Text shapes ask the processor for their text size and adjust themselves when the
				// async callback arrives.
				if (mrkp.IsTextElement()) {
					VectorDocumentProcessor.Instance.AsyncGetTextExtents(mrkp, (float width, float height) => {
						mrkp.RefreshWithTextExtents(width, height);
					});
				}
			}
		}
		// May call OnResized, which can set bUpdateRender, so it must run before the render check
		// below.
		VectorDocumentProcessor.Instance.CheckResized();
		// However many shapes changed, only one render is queued per frame.
		if (bUpdateRender) {
			CallRenderMarkups();
			bUpdateRender = false;
		}

		// Records the mode in effect at mouse-down. Click then ignores a release whose press began
		// in another mode, such as the click on a toolbar button that switched modes.
		if (Input.GetMouseButtonDown (0)) {
			modeToGetMouseDown = this.currentMode;
		}

		if(undoBtn != null && redoBtn != null) {
			if (Input.anyKeyDown) {
				// Only the left Control key counts. Ctrl+Z undoes, Ctrl+Shift+Z and Ctrl+Y redo.
				if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.Z)) {
					if(Input.GetKey(KeyCode.LeftShift)) {
						this.Redo();
					} else {
						this.Undo();
					}
				}
				if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.Y)) {
					this.Redo();
				}
			}
		}
	}

	/// <summary>
	/// Copy and paste are skipped while editing is not allowed or an input field had focus in the
	/// last two frames. Paste works only in EditMarkupsMode.
	/// </summary>
	private void UpdateCtrlC_CtrlV() {
		if (isEditModeAllowed == false) {
			return;
		}
		if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.C) && !UIHelper.IsSomeInputFieldFocusedLastTwoFrames) {
			MarkupShape markup = GetSelectedElement();
			if (markup != null) {
				clipboardMarkup = markup.Convert2Vim();
			}
		}
		if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.V) && !UIHelper.IsSomeInputFieldFocusedLastTwoFrames && clipboardMarkup != null) {
			EditMarkupsMode editMarkupsMode = currentMode as EditMarkupsMode;
			if (editMarkupsMode != null) {
				MarkupShape shape = Convert2Shape(clipboardMarkup);
				if (shape != null) {
					AddMarkup(shape);
					Statistics.AddStat(shape.StatisticsEvent, null);
					// Changes a 30 px screen offset into markup units; offset cancels in the
					// difference, leaving (30, -30)/width. A width of 600 gives (0.05, -0.05).
					Vector2 convertedMouse = TransformMouse(Vector2.zero);
					Vector2 convertedMouse2 = TransformMouse(new Vector2(30.0f, -30.0f));
					Vector2 delta = convertedMouse2 - convertedMouse;
					shape.Move(delta);
					// Saved after AddMarkup because SaveHistory needs the shape to have an index
					// in markups.
					SaveCreatedMarkupHistory(shape);
					shape.UpdateRenderShape = true;
					editMarkupsMode.ChangeSelectedMarkup(shape, true);
					// The clipboard now holds the shifted copy, so each further paste lands one
					// more step away instead of on top of the last.
					clipboardMarkup = shape.Convert2Vim();
				}
			}
		}
	}

	/// <summary>
	/// Only shapes already in the list are queued. Setting renderShapeChanged makes sure Update
	/// reaches the layer change.
	/// </summary>
	void UpdateMarkupDrawLayer(MarkupShape shape) {
		if (markups.Contains(shape)) {
			shape.renderShapeChanged = true;
			updateLayersList.Add(shape);
		}
	}

	enum eDrawOrederOperation { NONE, BRING_FORWARD, BRING_TO_FRONT, SEND_BACKWARD, SENT_TO_BACK }
	/// <summary>
	/// Checks run in order and later ones win, so Ctrl+Shift+Up gives BRING_TO_FRONT, not
	/// BRING_FORWARD. Moves are clamped to the ends of the list. A move that leaves the index
	/// unchanged saves no history.
	/// </summary>
	void UpdateLayerOperations() {
		if (isEditModeAllowed && Input.GetKey(KeyCode.LeftControl) && !UIHelper.IsSomeInputFieldFocusedLastTwoFrames) {
			eDrawOrederOperation operation = eDrawOrederOperation.NONE;
			MarkupShape selected = null;
			if (Input.GetKeyDown(KeyCode.UpArrow)) {
				operation = eDrawOrederOperation.BRING_FORWARD;
			}
			if (Input.GetKeyDown(KeyCode.DownArrow)) {
				operation = eDrawOrederOperation.SEND_BACKWARD;
			}
			if (Input.GetKey(KeyCode.LeftShift) && Input.GetKeyDown(KeyCode.UpArrow)) {
				operation = eDrawOrederOperation.BRING_TO_FRONT;
			}
			if (Input.GetKey(KeyCode.LeftShift) && Input.GetKeyDown(KeyCode.DownArrow)) {
				operation = eDrawOrederOperation.SENT_TO_BACK;
			}
			if (operation != eDrawOrederOperation.NONE) {
				selected = GetSelectedElement();
				if (selected != null) {
					int selectedIndex = markups.FindIndex((MarkupShape m) => {
						return m == selected;
					});
					if (selectedIndex >= 0) {
						int oldIndex = selectedIndex;
						int newIndex = selectedIndex;
						switch (operation) {
							case eDrawOrederOperation.BRING_FORWARD:
								newIndex = Mathf.Min(selectedIndex + 1, markups.Count - 1);
								break;
							case eDrawOrederOperation.SEND_BACKWARD:
								newIndex = Mathf.Max(selectedIndex - 1, 0);
								break;
							case eDrawOrederOperation.BRING_TO_FRONT:
								newIndex = markups.Count - 1;
								break;
							case eDrawOrederOperation.SENT_TO_BACK:
								newIndex = 0;
								break;
						}
						if (newIndex != oldIndex) {
							ChangeMarkupDrawOrder(oldIndex, newIndex);

							// Saved after the move, so the element is (new index, old index). With
							// 4 shapes, Ctrl+Shift+Up on index 1 moves it to 3 and saves
							// MarkupOrderChanged(3, 1).
							SaveHistory(selected, (int index) => {
								return new MarkupsHistory.MarkupOrderChanged(index, oldIndex);
							});
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// newIndx is read against the list after the removal. Moving 1 to 3 among 4 shapes removes it
	/// (3 left) and inserts it at 3, the end.
	/// </summary>
	private void ChangeMarkupDrawOrder(int oldIndx, int newIndx) {
		MarkupShape shape = markups[oldIndx];
		markups.RemoveAt(oldIndx);
		markups.Insert(newIndx, shape);
		UpdateMarkupDrawLayer(shape);
	}

	/// <summary>
	/// Only EditMarkupsMode has a selection; any other mode gives null.
	/// </summary>
	private MarkupShape GetSelectedElement() {
		if (currentMode == null || !(currentMode is EditMarkupsMode)) {
			return null;
		}
		return (currentMode as EditMarkupsMode).GetSelectedMarkup();
	}

	/// <summary>
	/// While hidden, only a pending container refresh is flushed. While shown, selections that
	/// changed are redrawn, and refresh requests are gathered.
	/// </summary>
	void LateUpdate() {
		if (!isActive) {
			if (doRefreshRect || refreshNow) {
				this.container.refreshRect();
				if (this.cropOuterAreaContainer != null) {
					this.cropOuterAreaContainer.refreshRect();
				}
				doRefreshRect = false;
				refreshNow = false;
			}
			return;
		}
		if (this.cropArea != null && cropArea.selectionChanged) {
			cropArea.RefreshOuterArea();
			if (cropArea.ShowSelection) {
				cropArea.DrawSelection();
			}
		}
		for (int i = 0; i < this.markups.Count; i++) {
			MarkupShape mrkp = this.markups[i];
			if (mrkp.selectionChanged && mrkp.ShowSelection) {
				mrkp.DrawSelection();
			}
		}
		// The container refresh comes one frame late: requests seen now set refreshNow, and
		// refreshRect runs on the next LateUpdate.
		bool doRefreshNow = doRefreshRect;
		if(this.cropArea != null) {
			doRefreshNow |= cropArea.refreshRect;
			cropArea.refreshRect = false;
		}
		for (int i = 0; i < this.markups.Count; i++) {
			MarkupShape mrkp = this.markups[i];
			doRefreshNow |= mrkp.refreshRect;
			mrkp.refreshRect = false;
		}
		if (refreshNow) {
			this.container.refreshRect();
			if (this.cropOuterAreaContainer != null) {
				this.cropOuterAreaContainer.refreshRect();
			}
			refreshNow = false;
		}
		if (doRefreshNow) {
			doRefreshRect = false;
			refreshNow = true;
		}
	}
	
	/// <summary>
	/// Set by any change that needs new pixels; Update renders and clears it.
	/// </summary>
	bool bUpdateRender = false;
	/// <summary>
	/// Uses the position chosen in set-position mode first, then the mean of shape centres, then
	/// the screen centre in markup units.
	/// </summary>
	public Vector2 GetMarkupPosition() {
		Vector2 position;
		if (IsMarkupPositionSet) {
			position = markupPosition;
		} else if (this.markups.Any()) {
			position = GetMassCenter();
		} else {
			position = TransformMouse(new Vector2(UnityHelpers.ui3ScreenWidth, UnityHelpers.ui3ScreenHeight) * 0.5f);
		}
		return position;
	}

	bool renderFirstFrameQueued = false;
	/// <summary>
	/// img stays hidden until a render has been queued and the processor says it has finished. It
	/// is shown again only if the view is still visible then.
	/// </summary>
	IEnumerator HideImageUntilRendered() {
		img.enabled = false;
		while (!renderFirstFrameQueued) {
			yield return new WaitForEndOfFrame();
		}
		yield return VectorDocumentProcessor.Instance.WaitForMarkupRendered();
		if(isActive) {
			img.enabled = true;
		}
	}

	/// <summary>
	/// Plain mean of each shape's own centre, with no weighting by size. An empty list gives the
	/// middle of the unit square.
	/// </summary>
	Vector2 GetMassCenter() {
		if(this.markups.Any() == false) {
			return new Vector2(0.5f, 0.5f);
		}
		Vector2 p = Vector2.zero;
		foreach (MarkupShape mrkp in markups) {
			p += mrkp.GetMassCenter();
		}
		p /= (float)markups.Count;
		return p;
	}

	/// <summary>
	/// Markup y runs 0..height/width because coordinates are divided by width. Multiplying y and
	/// height by width/height brings them to 0..1 of the image height. For an 800x600 image without
	/// a crop area, y 0..0.75 becomes 0..1.
	/// </summary>
	public Rect GetUVRectOfCropAndMarkups() {
		List<Vector2> controlPoints = new List<Vector2>();
		if (cropArea == null) {
			controlPoints.Add(new Vector2(0, 0));
			controlPoints.Add(new Vector2(1, currentImageRect.height / currentImageRect.width));
		} else {
			Rect cropRect = cropArea.GetBounds();
			controlPoints.Add(cropRect.min);
			controlPoints.Add(cropRect.max);
		}
		for (int i = 0; i < markups.Count; i++) {
			Rect mrkpRect = markups[i].GetBounds();
			controlPoints.Add(mrkpRect.min);
			controlPoints.Add(mrkpRect.max);
		}
		Rect res = aux.MarkupHelper.Math2d.CalculateAABB(controlPoints.ToArray());
		float ratio = currentImageRect.width/currentImageRect.height;
		res.height *= ratio;
		res.y *= ratio;
		return res;
	}

	/// <summary>
	/// Same scaling as GetUVRectOfCropAndMarkups, but only over shapes; an empty Rect comes back
	/// when there are none.
	/// </summary>
	public Rect GetMarkupsAABB() {
		if(this.markups.Any() == false) {
			return new Rect();
		}
		List<Vector2> controlPoints = new List<Vector2>();
		for (int i = 0; i < markups.Count; i++) {
			Rect mrkpRect = markups[i].GetBounds();
			controlPoints.Add(mrkpRect.min);
			controlPoints.Add(mrkpRect.max);
		}
		Rect res = aux.MarkupHelper.Math2d.CalculateAABB(controlPoints.ToArray());
		float ratio = currentImageRect.width / currentImageRect.height;
		res.height *= ratio;
		res.y *= ratio;
		return res;
	}

	/// <summary>
	/// Releases every selection, empties the list and clears the processor's copy. No history is
	/// saved, and no render is requested here.
	/// </summary>
	public void DeleteAllMarkups() {
		foreach (MarkupShape mrkp in markups) {
			mrkp.ReleaseSelection();
		}
		markups.Clear();
		doRefreshRect = true;
		VectorDocumentProcessor.Instance.ClearMarkups();
	}

	/// <summary>
	/// The mode is reset before the shapes are deleted, so the old mode quits while its shapes
	/// still exist. Also forgets any position set in set-position mode.
	/// </summary>
	public void Clear() {
		if(this.cropArea != null) {
			cropArea.drawOuterArea = false;
			cropArea = null;
		}
		history.Clear();
		clipboardMarkup = null;
		ChangeCurrentMode(null, null);
		if(this.guiEditText != null) {
			guiEditText.ForceClose();
		}
		IsMarkupPositionSet = false;
		DeleteAllMarkups();
	}

	/// <summary>
	/// Gets the texture once now; later resizes come through the subscription.
	/// </summary>
	void Start() {
		OnResized();
		VectorDocumentProcessor.Instance.SubscribeOnResized(this);
	}

	bool shouldRenderOnResize = false;

	/// <summary>
	/// Fetches the texture again and sizes img to its pixel size. A re-render is queued only if
	/// rect-change or on-image rendering was asked for.
	/// </summary>
	public void OnResized() {
		this.img.Image = VectorDocumentProcessor.Instance.AcquireMarkupTexture();
		this.img.setPositionAndSize(new Rect(0, 0, this.img.Image.width, this.img.Image.height));
		if (shouldRenderOnChangeRect || shouldRenderOnResize) {
			bUpdateRender = true;
		}
	}
	
	#region modes

	void HandleClickDeafultMode()
	{
		SetStandartMode();
	}

	/// <summary>
	/// Does nothing when editing is not allowed, so the current mode stays as it was.
	/// </summary>
	public void SetStandartMode() {
		if (isEditModeAllowed) {
			ChangeCurrentMode(new EditMarkupsMode(this), toolbar.deafultMode);
		}
	}

	/// <summary>
	/// Passes the current crop area, which is null unless AddCropArea was called after the last
	/// Clear.
	/// </summary>
	void EnterCropMode() {
		if (currentMode != null && currentMode is CropImageMode) {
			return;
		}
		ChangeCurrentMode(new CropImageMode(this, this.cropArea), toolbar.crop);
	}

	/// <summary>
	/// Hides the markups and the cursor while a position is picked. It starts from the last chosen
	/// position or from the screen centre. ChangeCurrentMode restores visibility and reads the
	/// result when the mode is left.
	/// </summary>
	void EnterSetPositionMode() {
		if (currentMode != null && currentMode is SetMarkupPositionMode) {
			return;
		}
		if(setPositionMode==null) return;
		if (!ReferenceEquals(currentMode, setPositionMode)) {
			ToggleMarkupsVisible(false);
			CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
			Vector2 position;
			if (IsMarkupPositionSet) {
				position = markupPosition;
			} else {
				position = TransformMouse(new Vector2(UnityHelpers.ui3ScreenWidth, UnityHelpers.ui3ScreenHeight) * 0.5f);
			}
			setPositionMode.EnterMode(position);
			ChangeCurrentMode(setPositionMode, toolbar.setPositionMode);
			doRefreshRect = true;

			isPositionMode = true;
			if(OnSetPositionModeToggled != null) {
				OnSetPositionModeToggled(isPositionMode);
			}
		}
	}

	/// <summary>
	/// Hides both the live shape widgets and the rendered texture.
	/// </summary>
	void ToggleMarkupsVisible(bool visible) {
		markupsContainer.setEnabled(visible);
		img.setEnabled(visible);
	}

	void StartArrowCreation() {
		EnterCreationMode<ArrowMarkupCreationMode, MPArrow>(toolbar.arrow, (MarkupManager m, Action f) => {
			return new ArrowMarkupCreationMode(this, f);
		});
	}

	void StartRectCreation() {
		EnterCreationMode<RectangleMarkupCreationMode, MPRect>(toolbar.rectangle, (MarkupManager m, Action f) => {
			return new RectangleMarkupCreationMode(this, f);
		});
	}
	
	/// <summary>
	/// Text and callout shapes open the text editor as soon as creation finishes.
	/// </summary>
	void StartTextCreation() {
		Action<MPRect> onCreated = (MPRect shape) => {
			EditMarkupText(shape);
		};
		EnterCreationMode<TextMarkupCreationMode, MPRect>(toolbar.text, (MarkupManager m, Action f) => {
			return new TextMarkupCreationMode(this, f);
		}, onCreated);
	}

	void StartEllipseCreation() {
		EnterCreationMode<EllipseMarkupCreationMode, MPRect>(toolbar.ellipse, (MarkupManager m, Action f) => {
			return new EllipseMarkupCreationMode(this, f);
		});
	}
	
	void StartCalloutCreation() {
		Action<MPCallout> onCreated = (MPCallout shape) => {
			EditMarkupText(shape);
		};
		EnterCreationMode<CalloutMarkupCreationMode, MPCallout>(toolbar.callout, (MarkupManager m, Action f) => {
			return new CalloutMarkupCreationMode(this, f);
		}, onCreated);
	}

	void StartPolylineCreation() {
		// The touch variant is chosen only if a touch is active at the moment the button is
		// clicked.
		if (Input.touchCount > 0) {
			EnterCreationMode<PolylineTabletMarkupCreationMode, MPPolyline>(toolbar.polyline, (MarkupManager m, Action f) => {
				return new PolylineTabletMarkupCreationMode(this, f);
			});
		} else {
			EnterCreationMode<PolylineStandaloneMarkupCreationMode, MPPolyline>(toolbar.polyline, (MarkupManager m, Action f) => {
				return new PolylineStandaloneMarkupCreationMode(this, f);
			});
		}
	}

	void StartPenCreation() {
		EnterCreationMode<PenCreationMode, MPPen>(toolbar.pen, (MarkupManager m, Action f) => {
			return new PenCreationMode(this, f);
		});
	}

	/// <summary>
	/// Does nothing if a mode of type T is already current. The constructor gets onFinishCreate,
	/// which the mode calls when it is done.
	/// </summary>
	void EnterCreationMode<T, S>(ToggleButton2 modebtn, Func<MarkupManager, Action, T> constructor, Action<S> onShapeCreated = null) where S : MarkupShape where T : MarkupCreationMode<S> {
		if (currentMode != null && currentMode is T) {
			return;
		}
		CursorManager.SetCursor(CursorManager.CURSOR.eCREATING);
		var onFinishCreate = new Action(() => {
			var editMode = new EditMarkupsMode(this);
			// Creation history is saved only if the mode has already put its shape into markups,
			// since SaveHistory needs an index. onShapeCreated runs while the creation mode is
			// still current, before the switch below.
			if (currentMode is T) {
				var cMode = currentMode as T;
				S shape = cMode.CurrentShape;
				if (shape != null) {
					Statistics.AddStat(shape.StatisticsEvent, null);
					SaveCreatedMarkupHistory(shape);
					shape.UpdateRenderShape = true;
					editMode.ChangeSelectedMarkup(shape, true);
					if (onShapeCreated != null) {
						onShapeCreated(shape);
					}
				}
			}
			// Edit mode follows every finished creation, even one with no shape.
			ChangeCurrentMode(editMode, toolbar.deafultMode);
		});
		ChangeCurrentMode(constructor(this, onFinishCreate), modebtn);
	}
	
	/// <summary>
	/// Set when set-position mode is left; cleared by Clear.
	/// </summary>
	bool IsMarkupPositionSet;
	
	IMarkupMode currentMode = null;
	/// <summary>
	/// The old mode is captured first. When editing is allowed it gets OnQuitting, or for
	/// set-position mode, visibility is restored and its exit position stored. AfterQuit runs last,
	/// after the new mode is in place.
	/// </summary>
	void ChangeCurrentMode(IMarkupMode nextMode, ToggleButton2 modeBtn) {
		IMarkupMode crModeToAfterQuit = currentMode;
		if (isEditModeAllowed) {
			if (setPositionMode != null && ReferenceEquals(currentMode, setPositionMode)) {
				ToggleMarkupsVisible(true);
				markupPosition = setPositionMode.ExitMode();
				IsMarkupPositionSet = true;
				currentMode.OnQuitting();
				// Clearing here skips the general quit below, so set-position mode gets OnQuitting
				// only once.
				currentMode = null;
				doRefreshRect = true;

				isPositionMode = false;
				if(OnSetPositionModeToggled != null) {
					OnSetPositionModeToggled(isPositionMode);
				}
			}
			if (currentMode != null) {
				currentMode.OnQuitting();
				currentMode = null;
				doRefreshRect = true;
			}
		}
		SelectToggleBtn(modeBtn);
		currentMode = nextMode;
		if (crModeToAfterQuit != null) {
			crModeToAfterQuit.AfterQuit();
		}
	}

	/// <summary>
	/// The position is saved before the text is set and the change data read after it. The history
	/// element can then restore geometry and text together. Cancel is only passed through.
	/// </summary>
	public void EditMarkupText(MarkupShape shape, Action onFinish = null, Action onCancel = null) {
		Action<string> onFinised = (string str) => {
			shape.SavePositionData();
			string txtOld = shape.text;
			shape.text = str;
			MarkupShape.ChangePositionData chd = shape.GetChangePositionData();
			SaveMarkupTextHistory(shape, chd, txtOld, str);
			if (onFinish != null) {
				onFinish();
			}
		};
		guiEditText.Show(shape.text, onFinised, onCancel);
	}

	ToggleButton2 selectedModeBtn = null;
	/// <summary>
	/// Passing null turns off the highlighted button without turning on another.
	/// </summary>
	void SelectToggleBtn(ToggleButton2 modebtn) {
		if (selectedModeBtn == modebtn) {
			return;
		}
		if (selectedModeBtn != null) {
			selectedModeBtn.SetState(false);
		}
		selectedModeBtn = modebtn;
		if (selectedModeBtn != null) {
			selectedModeBtn.SetState(true);
		}
	}
	#endregion

	/// <summary>
	/// Centre of the image width; used by GetMarkupPosition once IsMarkupPositionSet is true.
	/// </summary>
	Vector2 markupPosition = new Vector2 (0.5f, 0.5f);
	/// <summary>
	/// Set by LateUpdate so the container refresh runs on the following LateUpdate.
	/// </summary>
	bool refreshNow = false;
	/// <summary>
	/// Changes a y-up screen point into markup units: x runs 0..1 across the image and y
	/// 0..height/width. With offset (100, 580) and width 800, (500, 880) becomes (0.5, 0.375).
	/// </summary>
	public Vector2 TransformMouse(Vector2 mouse) {
		mouse -= offset;
		mouse /= currentImageRect.width;
		return mouse;
	}

	#region
	IMarkupMode modeToGetMouseDown;
	#endregion

	/// <summary>
	/// Returns null when data is missing. Arrows need arrow, callouts need rect and arrow,
	/// rect-like types need rect, polylines need 2 or more points and pens need 1 or more. Other
	/// types also give null. FillData sets the other properties after the geometry.
	/// </summary>
	MarkupShape Convert2Shape(Markup markup) {
		MarkupShape s = null;
		switch (markup.type) {
			case MarkupType.Arrow: {
				if (markup.arrow != null) {
					MPArrow arrow = new MPArrow (GetAuxData());
					arrow.SetPosition(markup.arrow.start.ToV2(), markup.arrow.end.ToV2());
					s = arrow;
				}
				break;
			}
			case MarkupType.Callout: {
				if (markup.rect != null && markup.arrow != null) {
					MPCallout callout = new MPCallout(GetAuxData());
					callout.SetPosition(markup.rect.center.ToV2(), markup.rect.size.ToV2(), 
						markup.rect.rotation, 
						markup.arrow.start.ToV2(), markup.arrow.end.ToV2());
					s = callout;
				}
				break;
			}
			case MarkupType.Ellipse:
			case MarkupType.Rect:
			case MarkupType.Text: {
				if(markup.rect!=null) {
					MPRect.eType type;
					if(markup.type == MarkupType.Ellipse) {
						type = MPRect.eType.ELLIPSE;
					} else if(markup.type == MarkupType.Text) {
						type = MPRect.eType.TEXT;
					} else {
						type = MPRect.eType.RECT;
					}
					MPRect rect = new MPRect(type, this.GetAuxData());
					rect.SetPosition(markup.rect.center.ToV2(), markup.rect.size.ToV2(), markup.rect.rotation);
					s = rect;
				}
				break;
			}
			case MarkupType.Polyline: {
				if(markup.points != null && markup.points.Count > 1) {
					MPPolyline line = new MPPolyline(GetAuxData());
					line.SetPosition (markup.points.ConvertAll(new Converter<vim.Marker.Vector2, UnityEngine.Vector2> (TypeHelper.ToV2)).ToArray ());
					s = line;
				}
				break;
			}
			case MarkupType.Pen: {
				if (markup.points != null && markup.points.Count > 0) {
					MPPen mpPen = new MPPen(GetAuxData());
					mpPen.SetPosition(markup.points.ConvertAll(new Converter<vim.Marker.Vector2, UnityEngine.Vector2>(TypeHelper.ToV2)));
					s = mpPen;
				}
				break;
			}
		}
		if (s != null) {
			s.FillData(markup);
		}
		return s;
	}

	/// <summary>
	/// Never blocks. The zoom handlers below never consume zoom either; ZoomGesture just uses
	/// ZoomWheel.
	/// </summary>
	public virtual bool BlockMouseDown(Vector2 mouse) {
		return false;
	}

	public virtual bool ZoomGesture(Vector2 center, float value) {
		return ZoomWheel(center, value);
	}

	public virtual bool ZoomWheel(Vector2 center, float value) {
		return false;
	}
	
	/// <summary>
	/// Besides being visible with a mode set, the mode must be the one recorded at mouse-down in
	/// Update.
	/// </summary>
	public bool Click(Vector2 mouse) {
		if (!isActive) {
			return false;
		}
		if (currentMode == null || currentMode != modeToGetMouseDown) {
			return false;
		}
		return currentMode.Click(mouse);
	}

	/// <summary>
	/// The gesture handlers below only forward to the current mode, and return false or do nothing
	/// while hidden or without a mode.
	/// </summary>
	public bool DoubleClick(Vector2 mouse) {
		if (!isActive || currentMode == null) {
			return false;
		}
		return currentMode.DoubleClick(mouse);
	}

	public bool Press(Vector2 mouse) {
		if (!isActive || currentMode == null) {
			return false;
		}
		return currentMode.Press(mouse);
	}

	public bool Hover(Vector2 mouse) {
		if (!isActive || currentMode == null) {
			return false;
		}
		return currentMode.Hover(mouse);
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta) {
		if (!isActive || currentMode == null) {
			return false;
		}
		return currentMode.DragStart(mouseFrom, delta);
	}

	public void Drag(Vector2 mouseFrom, Vector2 delta) {
		if (!isActive || currentMode == null) {
			return;
		}
		currentMode.Drag(mouseFrom, delta);
	}

	public void FinishDrag() {
		if (!isActive || currentMode == null) {
			return;
		}
		currentMode.FinishDrag();
	}

#region Undo / Redo
	/// <summary>
	/// Undo and redo run only while the current mode supports history and the text editor is
	/// closed.
	/// </summary>
	public void Undo() {
		if (this.CanUndoRedo()) {
			history.Undo();
		}
	}

	public void Redo() {
		if (this.CanUndoRedo()) {
			history.Redo();
		}
	}

	/// <summary>
	/// Buttons turn passive when their stack is empty.
	/// </summary>
	private void History_UndoRedoStackChanged(int undoCnt, int redoCnt) {
		if (undoBtn != null) {
			undoBtn.Passive = (undoCnt < 1);
		}
		if (redoBtn != null) {
			redoBtn.Passive = (redoCnt < 1);
		}
	}
#endregion
#region history related actions
	/// <summary>
	/// Finds the shape by reference. Null or a shape not in the list gives -1.
	/// </summary>
	public int GetMarkupIndex(MarkupShape shape) {
		if (shape == null) {
			return -1;
		}
		return markups.FindIndex((MarkupShape s) => { return s == shape; });
	}
	private MarkupShape GetShape(int indx) {
		if (indx < 0 || indx >= markups.Count) {
			return null;
		}
		return markups[indx];
	}
	/// <summary>
	/// No element is saved for a shape not in markups. The index is taken at save time, so history
	/// is only right while list order is changed through the same paths.
	/// </summary>
	private void SaveHistory(MarkupShape markup, Func<int, MarkupsHistory.MarkupHistoryElem> act) {
		int index = GetMarkupIndex(markup);
		if (index >= 0) {
			MarkupsHistory.MarkupHistoryElem newHistoryElem = act(index);
			history.AddHistory(newHistoryElem);
		}
	}
	public void SaveCreatedMarkupHistory(MarkupShape markup) {
		SaveHistory(markup, (int index) => {
			Markup no = markup.Convert2Vim();
			return new MarkupsHistory.MarkupCreated(index, no);
		});
	}
	public void SaveDeletingMarkupHistory(MarkupShape markup) {
		SaveHistory(markup, (int index) => {
			Markup had = markup.Convert2Vim();
			return new MarkupsHistory.MarkupDeleted(index, had);
		});
	}
	public void SaveChangePositionMarkupHistory(MarkupShape markup, MarkupShape.ChangePositionData changeData) {
		SaveHistory(markup, (int index) => {
			return new MarkupsHistory.MarkupMoved(index, changeData);
		});
	}
	public void SaveMarkupTextHistory(MarkupShape markup, MarkupShape.ChangePositionData changeData, string textOld, string textNew) {
		SaveHistory(markup, (int index) => {
			return new MarkupsHistory.TextPropChanged(index, changeData, textOld, textNew);
		});
	}
	/// <summary>
	/// Same rule as SaveHistory: nothing is saved if the shape is not in the list.
	/// </summary>
	public void SaveMarkupTextSizeHistory(MarkupShape markup, MarkupShape.ChangePositionData changeData, float textOld, float textNew) {
		int index = GetMarkupIndex(markup);
		if (index >= 0) {
			var historyElem = new MarkupsHistory.TextSizePropChanged(index, changeData, textOld, textNew);
			history.AddHistory(historyElem);
		}
	}
	public void SaveMarkupStrokeSizeHistory(MarkupShape markup, MarkupShape.ChangePositionData changeData, float strokeOld, float strokeNew) {
		int index = GetMarkupIndex(markup);
		if (index >= 0) {
			var historyElem = new MarkupsHistory.StrokeThicknessPropChanged(index, changeData, strokeOld, strokeNew);
			history.AddHistory(historyElem);
		}
	}
	public void SaveMarkupArrowSizePropChanged(MarkupShape markup, float oldVaule, float newValue) {
		int index = GetMarkupIndex(markup);
		if (index >= 0) {
			var historyElem = new MarkupsHistory.ArrowSizePropChanged(index, oldVaule, newValue);
			history.AddHistory(historyElem);
		}
	}
	public void SaveMarkupStrokeTypePropChanged(MarkupShape markup, LineTypeEnum oldVaule, LineTypeEnum newValue) {
		SaveHistory(markup, (int index) => {
			return new MarkupsHistory.StrokeTypePropChanged(index, oldVaule, newValue);
		});
	}
	public void SaveMarkupTextColorPropChanged(MarkupShape markup, ColorTypeEnum oldVaule, ColorTypeEnum newValue) {
		SaveHistory(markup, (int index) => {
			return new MarkupsHistory.TextColorPropChanged(index, oldVaule, newValue);
		});
	}
	public void SaveMarkupStrokeColorPropChanged(MarkupShape markup, ColorTypeEnum oldVaule, ColorTypeEnum newValue) {
		SaveHistory(markup, (int index) => {
			return new MarkupsHistory.StrokeColorPropChanged(index, oldVaule, newValue);
		});
	}
	public void SaveMarkupFillColorPropChanged(MarkupShape markup, ColorTypeEnum oldVaule, ColorTypeEnum newValue) {
		SaveHistory(markup, (int index) => {
			return new MarkupsHistory.FillColorPropChanged(index, oldVaule, newValue);
		});
	}
	public void SaveMarkupTextAlignmentPropChanged(MarkupShape markup, TextAlignmentEnum oldVaule, TextAlignmentEnum newValue) {
		SaveHistory(markup, (int index) => {
			return new MarkupsHistory.TextAlignmentPropChanged(index, oldVaule, newValue);
		});
	}
	public void SaveMarkupOpacityPropChanged(MarkupShape markup, OpacityTypeEnum oldVaule, OpacityTypeEnum newValue) {
		SaveHistory(markup, (int index) => {
			return new MarkupsHistory.OpacityPropChanged(index, oldVaule, newValue);
		});
	}
	public void SaveMarkupArrowStartPropChanged(MarkupShape markup, ArrowheadTypeEnum oldVaule, ArrowheadTypeEnum newValue) {
		SaveHistory(markup, (int index) => {
			return new MarkupsHistory.ArrowStartPropChanged(index, oldVaule, newValue);
		});
	}
	public void SaveMarkupArrowEndPropChanged(MarkupShape markup, ArrowheadTypeEnum oldVaule, ArrowheadTypeEnum newValue) {
		SaveHistory(markup, (int index) => {
			return new MarkupsHistory.ArrowEndPropChanged(index, oldVaule, newValue);
		});
	}

	bool CanUndoRedo() {
		ISupportHistoryMode editMode;
		return CanUndoRedo(out editMode);
	}
	/// <summary>
	/// Needs a current mode that implements ISupportHistoryMode, and the text editor must be
	/// closed.
	/// </summary>
	bool CanUndoRedo(out ISupportHistoryMode editMode) {
		editMode = null;
		if (currentMode == null || !(currentMode is ISupportHistoryMode) || guiEditText.Visible) {
			return false;
		}
		editMode = currentMode as ISupportHistoryMode;
		if (editMode == null) {
			return false;
		}
		return true;
	}
	
	/// <summary>
	/// Finds the shape by its saved index; an index out of range skips the action silently. By
	/// default the inspector is then refreshed so property panels show the restored values.
	/// </summary>
	void ActOnShape(MarkupsHistory.MarkupHistoryElem historyElem, Action<MarkupShape, ISupportHistoryMode> act, bool refreshInspector = true) {
		MarkupShape shape = null;
		ISupportHistoryMode editMode;
		if (!CanUndoRedo(out editMode)) {
			return;
		}
		shape = GetShape(historyElem.markupIndex);
		if (shape != null) {
			act(shape, editMode);
			if (refreshInspector) {
				editMode.RefreshInspector();
			}
		}
	}

	/// <summary>
	/// Deletion goes through the mode so it can drop its selection and remove the shape in its own
	/// way.
	/// </summary>
	public void Undo_MarkupCreated(MarkupsHistory.MarkupCreated historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			editMode.HistoryDeleteMarkup(shape);
		}, refreshInspector: false);
	}

	/// <summary>
	/// The shape is rebuilt from the saved Markup and put back at its saved index, so indices in
	/// later elements still match.
	/// </summary>
	public void Redo_MarkupCreated(MarkupsHistory.MarkupCreated historyElem) {
		ISupportHistoryMode editMode;
		if (!CanUndoRedo(out editMode)) {
			return;
		}
		MarkupShape shape = Convert2Shape(historyElem.newMarkup);
		AddMarkup(shape, historyElem.markupIndex);
	}
	public void Undo_MarkupDeleted(MarkupsHistory.MarkupDeleted historyElem) {
		ISupportHistoryMode editMode;
		if (!CanUndoRedo(out editMode)) {
			return;
		}
		MarkupShape shape = Convert2Shape(historyElem.wasMarkup);
		AddMarkup(shape, historyElem.markupIndex);
	}
	public void Redo_MarkupDeleted(MarkupsHistory.MarkupDeleted historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			editMode.HistoryDeleteMarkup(shape);
		}, refreshInspector: false);
	}
	/// <summary>
	/// Moves restore the saved position data: from for undo, to for redo.
	/// </summary>
	public void Undo_MarkupMoved(MarkupsHistory.MarkupMoved historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.SetPositionFromData(historyElem.moveChangeData.from);
		}, refreshInspector: false);
	}
	public void Redo_MarkupMoved(MarkupsHistory.MarkupMoved historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.SetPositionFromData(historyElem.moveChangeData.to);
		}, refreshInspector: false);
	}
	/// <summary>
	/// Position goes back first, then the text.
	/// </summary>
	public void Undo_MarkupTextChanged(MarkupsHistory.TextPropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.SetPositionFromData(historyElem.moveChangeData.from);
			shape.text = historyElem.textFrom;
		}, refreshInspector: false);
	}
	public void Redo_MarkupTextChanged(MarkupsHistory.TextPropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.SetPositionFromData(historyElem.moveChangeData.to);
			shape.text = historyElem.textTo;
		}, refreshInspector: false);
	}
	public void Undo_MarkupTextSizeChanged(MarkupsHistory.TextSizePropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.SetPositionFromData(historyElem.moveChangeData.from);
			shape.textSize = historyElem.sizeFrom;
		});
	}
	public void Redo_MarkupTextSizeChanged(MarkupsHistory.TextSizePropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.SetPositionFromData(historyElem.moveChangeData.to);
			shape.textSize = historyElem.sizeTo;
		});
	}
	public void Undo_MarkupStrokeThicknessChanged(MarkupsHistory.StrokeThicknessPropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.SetPositionFromData(historyElem.moveChangeData.from);
			shape.strokeThickness = historyElem.strokeThicknessFrom;
		});
	}
	public void Redo_MarkupStrokeThicknessChanged(MarkupsHistory.StrokeThicknessPropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.SetPositionFromData(historyElem.moveChangeData.to);
			shape.strokeThickness = historyElem.strokeThicknessTo;
		});
	}
	public void Undo_MarkupArrowSizePropChanged(MarkupsHistory.ArrowSizePropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.arrowSize = historyElem.oldValue;
		});
	}
	public void Redo_MarkupArrowSizePropChanged(MarkupsHistory.ArrowSizePropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.arrowSize = historyElem.newValue;
		});
	}
	public void Undo_MarkupStrokeTypePropChanged(MarkupsHistory.StrokeTypePropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.eStrokeType = historyElem.oldValue;
		});
	}
	public void Redo_MarkupStrokeTypePropChanged(MarkupsHistory.StrokeTypePropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.eStrokeType = historyElem.newValue;
		});
	}
	public void Undo_MarkupTextColorPropChanged(MarkupsHistory.TextColorPropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.eTextColor = historyElem.oldValue;
		});
	}
	public void Redo_MarkupTextColorPropChanged(MarkupsHistory.TextColorPropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.eTextColor = historyElem.newValue;
		});
	}
	public void Undo_MarkupTextAlignmentPropChanged(MarkupsHistory.TextAlignmentPropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.textAlignment = historyElem.oldValue;
		});
	}
	public void Redo_MarkupTextAlignmentPropChanged(MarkupsHistory.TextAlignmentPropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.textAlignment = historyElem.newValue;
		});
	}
	public void Undo_MarkupStrokeColorPropChanged(MarkupsHistory.StrokeColorPropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.eStrokeColor = historyElem.oldValue;
		});
	}
	public void Redo_MarkupStrokeColorPropChanged(MarkupsHistory.StrokeColorPropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.eStrokeColor = historyElem.newValue;
		});
	}
	public void Undo_MarkupFillColorPropChanged(MarkupsHistory.FillColorPropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.eFillColor = historyElem.oldValue;
		});
	}
	public void Redo_MarkupFillColorPropChanged(MarkupsHistory.FillColorPropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.eFillColor = historyElem.newValue;
		});
	}
	public void Undo_MarkupOpacityPropChanged(MarkupsHistory.OpacityPropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.eOpacity = historyElem.oldValue;
		});
	}
	public void Redo_MarkupOpacityPropChanged(MarkupsHistory.OpacityPropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.eOpacity = historyElem.newValue;
		});
	}
	public void Undo_MarkupArrowStartPropChanged(MarkupsHistory.ArrowStartPropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.eArrowStart = historyElem.oldValue;
		});
	}
	public void Redo_MarkupArrowStartPropChanged(MarkupsHistory.ArrowStartPropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.eArrowStart = historyElem.newValue;
		});
	}
	public void Undo_MarkupArrowEndPropChanged(MarkupsHistory.ArrowEndPropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.eArrowEnd = historyElem.oldValue;
		});
	}
	public void Redo_MarkupArrowEndPropChanged(MarkupsHistory.ArrowEndPropChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			shape.eArrowEnd = historyElem.newValue;
		});
	}
	/// <summary>
	/// The element holds the shape's current index and the index to move it to. After the move the
	/// two are swapped, so undo and redo do the same thing. (3, 1) moves 3 to 1 and becomes (1, 3);
	/// redo then moves 1 to 3 and becomes (3, 1).
	/// </summary>
	public void Undo_MarkupOrderChanged(MarkupsHistory.MarkupOrderChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			ChangeMarkupDrawOrder(historyElem.markupIndex, historyElem.oldMarkupIndex);
			int mIx = historyElem.oldMarkupIndex;
			historyElem.oldMarkupIndex = historyElem.markupIndex;
			historyElem.markupIndex = mIx;
		}, refreshInspector:false);
	}
	public void Redo_MarkupOrderChanged(MarkupsHistory.MarkupOrderChanged historyElem) {
		ActOnShape(historyElem, (MarkupShape shape, ISupportHistoryMode editMode) => {
			ChangeMarkupDrawOrder(historyElem.markupIndex, historyElem.oldMarkupIndex);
			int mIx = historyElem.oldMarkupIndex;
			historyElem.oldMarkupIndex = historyElem.markupIndex;
			historyElem.markupIndex = mIx;
		}, refreshInspector:false);
	}
	#endregion
	
	/// <summary>
	/// Alpha for each opacity choice, in steps of 0.1 from 0 to 1; None is fully transparent. The
	/// dictionary is static and shared by all instances.
	/// </summary>
	static public Dictionary<OpacityTypeEnum, float> opacityValues = new Dictionary<OpacityTypeEnum, float>() {
		{ OpacityTypeEnum.None		, 0.0f },
		{ OpacityTypeEnum.Opacity10	, 0.1f },
		{ OpacityTypeEnum.Opacity20	, 0.2f },
		{ OpacityTypeEnum.Opacity30	, 0.3f },
		{ OpacityTypeEnum.Opacity40	, 0.4f },
		{ OpacityTypeEnum.Opacity50	, 0.5f },
		{ OpacityTypeEnum.Opacity60	, 0.6f },
		{ OpacityTypeEnum.Opacity70	, 0.7f },
		{ OpacityTypeEnum.Opacity80	, 0.8f },
		{ OpacityTypeEnum.Opacity90	, 0.9f },
		{ OpacityTypeEnum.Opacity100, 1.0f },
	};
	/// <summary>
	/// Public mirror of set-position mode, changed together with OnSetPositionModeToggled.
	/// </summary>
	[NonSerialized]
	public bool isPositionMode = false;

}
