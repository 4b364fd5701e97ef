/*
 * Runs a full-screen editor where the user draws markups over either a background image or a sheet
 * view, then returns the markups, a title and a screenshot. Open takes an OpenData, installs its
 * texture or attaches to the sheet, sets up the MarkupManager and toolbars for creation or edit
 * mode, and turns on the GestureSystem through the Visible setter. While the editor is open,
 * Update and OnSheetPositionUpdated keep the markup layer aligned with whichever surface is
 * active, and the zoom buttons go either to the image or to the caller's zoom handler. Finishing
 * runs a coroutine that captures the screen, may crop it, calls finishHandler and then Close; the
 * cancel paths call cancelHandler and then Close.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using ui.common;
using vim;
using static vim.Marker;
using Vector2 = UnityEngine.Vector2;

public class GUICreateIssueMarkup : MonoBehaviour, ISheetControl {
	public static GUICreateIssueMarkup Instance { get { return aux.Singleton<GUICreateIssueMarkup>.Instance; } }
	public class OpenData {
		public enum Mode {
			eCREATION = 1,
			eEDIT
		}

		public OpenData(Mode editMode, Action<ReturnData> finishHandler, Action cancelHandler, bool allowSetPositionMode = false) {
			this.editMode = editMode;
			this.finishHandler = finishHandler;
			this.cancelHandler = cancelHandler;
			this.allowSetPositionMode = allowSetPositionMode;
		}

		public List<IGestureHandler> backgroundHandlers = new List<IGestureHandler>();
		public Mode editMode;
		public Action<ReturnData> finishHandler;
		public Action cancelHandler;
		public bool allowSetPositionMode;
		public ISheetView sheetVIew;
		public string title;
		public Texture2D texture;
		public SMarker externalMarker;
		public List<Marker.Markup> markups2edt;
		public ImageGestureHandler.ImgProps screenshotProps;
		public IZoomButtonsHandler zoomHandler;
		public bool cropMode;
	}

	public class ReturnData {
		public string title = string.Empty;
		public Texture2D texture;
		public Texture2D screenShotTexture;
		public List<Marker.Markup> vimMarkups;
		public Vector2 markupsPos;
	}

	[SerializeField] iGUIContainer container;
	[SerializeField] GestureSystem gestureSystem;
	[SerializeField] iGUIElement toolbarsContainer;
	[SerializeField] GUIEditMarkerTitle enterTitleContainer;
	[SerializeField] MarkupManager markups;
	[SerializeField] Area screenBlockClicksArea;
	[SerializeField] GUIGesturesHandler guiBlockers;
	[SerializeField] iGUIContainer inspectorsContainer;
	[SerializeField] iGUIContainer leftToolbarContainer;
	[SerializeField] Element photoButton;
	[SerializeField] Element addPicFileButton;

	[SerializeField] Element doneEditMode;
	[SerializeField] Element cancelEditMode;

	[Header("image")]
	[SerializeField] iGUIElement guiImgContainer;
	[SerializeField] iGUIImage guiImg;
	[SerializeField] ImageGestureHandler imgGestures;


	[Header("zoom controls")]
	[SerializeField] Element zoomIn;
	[SerializeField] Element fitToScreen;
	[SerializeField] Element zoomOut;

	/// <summary>
	/// Visibility is read from the container's enabled flag. Setting it also switches the top
	/// toolbar's hide flag and the gesture system on or off, then raises OnVisibilityChanged.
	/// </summary>
	public bool Visible {
		get { return container.enabled; }
		private set {
			container.enabled = value;

			SuperTopToolbar.Instance.forceHideOnNewIssue = value;
			gestureSystem.SetActive( value );
			if( OnVisibilityChanged != null ) 
				OnVisibilityChanged();
		}
	}
	public event Action OnVisibilityChanged;

	/// <summary>
	/// Set while the screenshot coroutine runs, so that a second done click or a cancel cannot
	/// start another capture or close the editor mid-capture. Open and Close reset it.
	/// </summary>
	bool isCompletingMarkupCreation = false;

	void Awake() {
		markups.isEditModeAllowed = true;
		markups.OnSetPositionModeToggled += OnSetPositionModeToggled;
		enterTitleContainer.confirmDelete += OnConfirmDelete;
		enterTitleContainer.done += OnTitleDone;
		doneEditMode.clickCallback += HandleDoneEditMode;
		cancelEditMode.clickCallback += HnadleCancelEditMode;

		screenBlockClicksArea.clickCallback += () => { /* Do nothing */ };

		photoButton.setEnabled( PhotoTaker.HasCamera() );
		photoButton.clickCallback += () => { GetPhoto(); };

		addPicFileButton.setEnabled(true);
		addPicFileButton.clickCallback += () => {
			GetAttachment();
		};

		zoomIn.clickCallback  += ZoomInHandler;
		fitToScreen.clickCallback += FitHandler;
		zoomOut.clickCallback += ZoomOutHandler;
	}

	/// <summary>
	/// Position mode only hides the image container when an image is shown, which hands gestures to
	/// the background handlers. The sheet rect is then reapplied to the markups.
	/// </summary>
	void OnSetPositionModeToggled( bool positionModeOn ) {
		if( currentTexture != null ) {
			ToggleImgContainer( !positionModeOn );
		}

		OnSheetPositionUpdated();
	}

	public void Open( OpenData data ) {
		isCompletingMarkupCreation = false;

		Visible = true;
		openData = data;
		sheetView = openData.sheetVIew;

		// openData must be assigned first, because SetTexture calls ToggleImgContainer, which
		// reads openData.backgroundHandlers when there is no texture.
		SetTexture( openData.texture, false, openData.screenshotProps );

		Rect area;
		float width;
		if( currentTexture != null ) {
			area = imgGestures.GetRect();
			width = guiImg.image.width * 0.75f;
		} else {
			// With no texture, the sheet view supplies both the area and the width, so opening
			// without a texture needs openData.sheetVIew to be set.
			area = sheetView.GetDocumentRect();
			width = sheetView.GetPointsWidth();

			sheetView.SetMarkupContainer( this );
		}

		bool isCreateMode = openData.editMode == OpenData.Mode.eCREATION;
		bool isEditMode = openData.editMode == OpenData.Mode.eEDIT;

		// The left side is hidden when there is no sheet view, when the sheet is not PDVF, or when
		// a PDVF issue is edited with an image attached.
		bool hideLeftSide = sheetView == null || !sheetView.IsPDVF() ||
			( sheetView.IsPDVF() && isEditMode && currentTexture != null ); //don't show filled rich text component for PDVF issues

		markups.ShowMarkups( openData.markups2edt, hideLeftSide, area, width, openData.allowSetPositionMode, openData.cropMode, currentTexture != null );
		markups.Visible = true;
		photoButton.setEnabled( isCreateMode && PhotoTaker.HasCamera() && !openData.cropMode );
		addPicFileButton.setEnabled(isCreateMode && !openData.cropMode);
		
		enterTitleContainer.container.setEnabled( isCreateMode );
		doneEditMode.setEnabled( isEditMode );
		cancelEditMode.setEnabled( isEditMode );

		enterTitleContainer.RefreshToCleanState();
		if( openData.title != null ) {
			enterTitleContainer.SetTitle( openData.title );
		}

		// Both side containers get the same top margin: 96 in creation mode and 48 in edit mode.
		int offset = isCreateMode ? 96 : 48;
		RectOffset ideMargin = new RectOffset(0, 0, offset, 0);
		inspectorsContainer.setMargin( ideMargin );
		leftToolbarContainer.setMargin( ideMargin );

		if( isCreateMode ) {
			enterTitleContainer.FocusOnTitle();
		}

		// The zoom buttons only work when there is a target, either the caller's zoom handler or
		// the shown image.
		ToggleZoomGroup( openData.zoomHandler != null || currentTexture != null );
	}

	[NonSerialized]
	Texture2D currentTexture;
	/// <summary>
	/// True only for textures created by this editor (photo or attachment via ChangeToNewTexture).
	/// Textures passed in through OpenData are false and stay owned by the caller.
	/// </summary>
	bool currentTextureShouldBeDestroyed;
	OpenData openData;
	ISheetView sheetView;

	/// <summary>
	/// A previous texture is destroyed only if this editor owns it. With props null the image is
	/// fitted to the screen; otherwise the saved pan and zoom are restored. The resulting image
	/// rect is then pushed to the markups.
	/// </summary>
	void SetTexture( Texture2D srcTexture, bool destroyHereAfterwards, ImageGestureHandler.ImgProps props ) {
		if( srcTexture != null ) {
			if( currentTextureShouldBeDestroyed && currentTexture != null ) {
				Destroy( currentTexture );
			}

			currentTexture = srcTexture;
			currentTextureShouldBeDestroyed = destroyHereAfterwards;
			guiImg.image = currentTexture;
			guiImg.setWidth( currentTexture.width );
			guiImg.setHeight( currentTexture.height );

			if( props == null ) {
				imgGestures.FitHandler();
			} else {
				imgGestures.ApplyPosition( props );
			}

			markups.SetImageRect( imgGestures.GetRect() );
		} else {
			currentTexture = null;
		}

		ToggleImgContainer( currentTexture != null );
	}

	/// <summary>
	/// GestureSystem asks handlers from last to first, so guiBlockers gets the first chance, then
	/// markups, then the image gestures or the caller's background handlers.
	/// </summary>
	void ToggleImgContainer( bool enable ) {
		guiImgContainer.setEnabled( enable );
		screenBlockClicksArea.setEnabled( enable );

		var handlersList = new List<IGestureHandler> ();
		if (enable)
			handlersList.Add (imgGestures);
		else
			handlersList.AddRange (openData.backgroundHandlers);
			
		handlersList.Add (markups);
		handlersList.Add (guiBlockers);
		gestureSystem.Refresh( handlersList );
	}

	void ToggleZoomGroup( bool enabled ) {
		zoomIn.enabled = 
		zoomOut.enabled = 
		fitToScreen.enabled = enabled;
	}

	#region Zoom

	/// <summary>
	/// Zoom goes to the image only when one is shown and position mode is off; otherwise it goes to
	/// the caller's zoom handler, if there is one. The same routing is used for zoom out and fit.
	/// </summary>
	public void ZoomInHandler() {
		if( currentTexture != null && !markups.isPositionMode ) {
			imgGestures.ZoomInHandler();
		}
		else if( openData.zoomHandler != null ) {
			openData.zoomHandler.ZoomInHandler();
		}
	}

	public void ZoomOutHandler() {
		if( currentTexture != null && !markups.isPositionMode ) {
			imgGestures.ZoomOutHandler();
		}
		else if( openData.zoomHandler != null ) {
			openData.zoomHandler.ZoomOutHandler();
		}
	}

	public void FitHandler() {
		if( currentTexture != null && !markups.isPositionMode ) {
			imgGestures.FitHandler();
		}
		else if( openData.zoomHandler != null ) {
			openData.zoomHandler.FitHandler();
		}
	}

	#endregion

	//---------------------------- ISheetControl

	public bool HasTexture() {
		return currentTexture != null;
	}

	/// <summary>
	/// Sheet movement matters only when the sheet is the surface that markups sit on, meaning there
	/// is no image or position mode is on.
	/// </summary>
	public void OnSheetPositionUpdated() {
		if( Visible && markups.Visible ) {
			if( currentTexture == null || markups.isPositionMode) {
				if( sheetView != null ) {
					markups.SetImageRect( sheetView.GetDocumentRect() );
				}
			}
		}
	}

	//--------------------------------

	void Update () {
		// Image pan and zoom change the image rect every frame, so the markup layer is resynced
		// here while the image is the active surface.
		if( Visible && markups.Visible && currentTexture != null && !markups.isPositionMode) {
			markups.SetImageRect( imgGestures.GetRect() );
		}
	}

	/// <summary>
	/// The result is built only after the screenshot is taken. Markups are switched to standard
	/// mode before they are converted, and the returned texture is the current background image, or
	/// null if there is none.
	/// </summary>
	void OnTitleDone() {
		var finish = new Action<Texture2D> (( Texture2D screenshot ) => {
			string title = enterTitleContainer.GetTitle();
			if( openData.finishHandler != null ) {
				markups.SetStandartMode();

				List<Marker.Markup> list = markups.markups.ConvertAll<Marker.Markup>( (MarkupShape m) => {
					return m.Convert2Vim();
				} );

				var data = new ReturnData {
					texture = currentTexture,
					title = title,
					vimMarkups = list
				};

				if( sheetView != null ) {
					Vector2 markupsPos = markups.GetMarkupPosition();
					var docRect = sheetView.GetDocumentRect();
					// The y position is scaled by the document's width-to-height ratio; for
					// example, a document rect of 800x400 turns y 0.2 into 0.4.
					markupsPos.y = markupsPos.y * (docRect.width / docRect.height);
					data.markupsPos = markupsPos;
				}
				data.screenShotTexture = screenshot;

				openData.finishHandler( data );
			}
		});

		StartCoroutine( CreateScreenshotAndFinish(finish) );
	}

	/// <summary>
	/// Edit mode returns only the converted markups and the screenshot, so title stays an empty
	/// string and texture stays null.
	/// </summary>
	void HandleDoneEditMode() {
		Statistics.AddStat( StatActionType.SAVE_PHOTO, null );
		var finish = new Action<Texture2D> (( Texture2D screenshot ) => {
			if( openData.finishHandler != null ) {
				markups.SetStandartMode();
				List<Marker.Markup> list = markups.markups.ConvertAll<Marker.Markup>( (MarkupShape m) => {
					return m.Convert2Vim();
				} );
				ReturnData data = new ReturnData();
				data.vimMarkups = list;
				data.screenShotTexture = screenshot;
				openData.finishHandler( data );
			}
		});

		StartCoroutine( CreateScreenshotAndFinish(finish) );
	}

	/// <summary>
	/// Hides the toolbars, shows the image, and waits a frame so the capture reflects that layout.
	/// In crop mode it first refits the image to the crop plus markups bounds. Two more frames pass
	/// before ScreenBaker is asked for the GUI screenshot.
	/// </summary>
	System.Collections.IEnumerator CreateScreenshotAndFinish( Action<Texture2D> finish ) {
		if( isCompletingMarkupCreation ) {
			yield break;
		}
		isCompletingMarkupCreation = true;

		toolbarsContainer.setEnabled( false );
		leftToolbarContainer.setEnabled( false );
		if( currentTexture != null ) {
			ToggleImgContainer( true );
			markups.SetImageRect( imgGestures.GetRect() );
			yield return null;
		}

		markups.SetStandartMode();
		Vector2 areaOccupied = Vector2.zero;
		if( openData.cropMode ) {
			Rect uvRect = markups.GetUVRectOfCropAndMarkups();
			// Flips the rect vertically; for example, y 0.1 with height 0.3 becomes y 0.6, so the
			// same region is measured from the other edge.
			uvRect.y = 1f - uvRect.y - uvRect.height;

			areaOccupied = imgGestures.FitToUVRect( uvRect );
			yield return null;
		}

		yield return null;
		yield return null;

		var onScreenshot = new Action<Texture2D> (( Texture2D screenshot ) => {
			// The crop runs only in crop mode, with a screenshot and a positive occupied area;
			// otherwise the screenshot is passed on unchanged.
			if( openData.cropMode && screenshot != null && areaOccupied != Vector2.zero && areaOccupied.x > 0f && areaOccupied.y > 0f ) {
				int width = Mathf.Min( screenshot.width, (int)areaOccupied.x );
				int height = Mathf.Min( screenshot.height, (int)areaOccupied.y );

				// From left bottom
				var pix = screenshot.GetPixels(0, screenshot.height - height, width, height);

				var result = new Texture2D(width, height);
				result.SetPixels(pix);
				result.Apply(false, false);
				UnityEngine.Object.Destroy(screenshot);

				screenshot = result;
			}

			finish( screenshot );

			// Close clears isCompletingMarkupCreation and hides the editor; the toolbars disabled
			// at the start are re-enabled afterwards.
			Close();
			toolbarsContainer.setEnabled(true);
			leftToolbarContainer.setEnabled(true);
		});

		aux.Singleton<ScreenBaker>.Instance.CreateGUIScreenShot( onScreenshot );
	}

	void OnConfirmDelete() {
		if( openData.cancelHandler != null ) {
			openData.cancelHandler();
		}

		Close();
	}

	/// <summary>
	/// Ignored while a capture is in progress, so the finish callback and cancelHandler cannot both
	/// run.
	/// </summary>
	void HnadleCancelEditMode() {
		if( isCompletingMarkupCreation ) {
			return;
		}

		if( openData.cancelHandler != null ) {
			openData.cancelHandler();
		}

		Close();
	}

	/// <summary>
	/// Does nothing when the editor is already hidden, so the caller's cancelHandler is not called
	/// twice.
	/// </summary>
	public void ForceClose() {
		if( !Visible ) {
			return;
		}

		if( openData != null && openData.cancelHandler != null ) {
			openData.cancelHandler();
		}

		Close();
	}

	/// <summary>
	/// Destroys the background image only if this editor owns it, then hides the editor, empties
	/// the markups and detaches from the sheet view.
	/// </summary>
	void Close() {
		if( currentTextureShouldBeDestroyed && currentTexture != null ) {
			Destroy( currentTexture );
		}
		currentTextureShouldBeDestroyed = false;
		currentTexture = null ;
		Visible = false;
		markups.Clear();
		markups.Visible = false ;
		isCompletingMarkupCreation = false;

		if( sheetView != null ) {
			sheetView.PopMarkupContainer( this );
		}
	}

	//--------Attachments, photo addition

	void GetPhoto() {
		aux.Singleton<PhotoTaker>.Instance.BeginInvoke( AddPhoto );
	}
	
	void GetAttachment() {
		aux.Singleton< AttachPictureWindow >.Instance.BeginInvoke( AddAttachment, AttachPictureWindow.FilterMode.PICTURE );	
	}

	/// <summary>
	/// The extension check ignores case, so "Photo.PNG" is accepted while ".jpeg" files are
	/// skipped. Load failures are logged and the current image is kept.
	/// </summary>
	void AddAttachment(bool result, string path) {
		if(!result || string.IsNullOrEmpty(path)) {
			return;
		}
		var localPath = path.ToLower();
		if(localPath.EndsWith(".jpg") || localPath.EndsWith(".png")) {
			try {
				Statistics.AddStat(StatActionType.MarkupReplaceBackgroundWithImage, null);
				AddPicture( path);
			}
			catch(Exception e) {
				Debug.LogException(e);
			}
		}
	}

	/// <summary>
	/// A texture with a zero dimension is destroyed and ignored. Otherwise it is scaled down if too
	/// large and becomes the new owned background.
	/// </summary>
	void AddPicture(string path) {
		Texture2D tex = ChatMessageController.LoadTexture(path);
		if (tex.height == 0 || tex.width == 0)
		{
			Destroy (tex);
			return;
		}
		tex = aux.TextureHelper.Scale2FitIfLargerForIssue (tex);
		ChangeToNewTexture (tex);
	}
	
	void AddPhoto( bool result, Texture2D screenshot ) {
		if( WebCameraPhotoTaker.logsEnabled ) {
			Debug.LogWarning( "AddPhoto " + result );
			if( screenshot != null ) {
				Debug.LogWarning( "screenshot " + screenshot.width + "x" + screenshot.height );
			}
		}

		if( !result || screenshot == null || screenshot.height == 0 || screenshot.width == 0 ) {
			return;
		}

		try {
			// If the editor was closed while the camera was open, nothing takes the photo, so it
			// is destroyed here.
			if( !Visible ) {
				Destroy( screenshot );
				return;
			}
			screenshot = aux.TextureHelper.Scale2FitIfLargerForIssue( screenshot );
			Statistics.AddStat( StatActionType.MarkupReplaceBackgroundWithPhoto, null );

			ChangeToNewTexture( screenshot );
		}
		catch( Exception e ) {
			Debug.LogException(e);
		}
	}

	/// <summary>
	/// A new background replaces the old one: any existing markups are deleted, and the points
	/// width becomes the texture width times 0.75, for example 1000 pixels gives 750.
	/// </summary>
	void ChangeToNewTexture(Texture2D tex) {
		markups.SetRenderOnChangeRect( true );
		SetTexture( tex, true, null );
		markups.SetStandartMode();
		markups.DeleteAllMarkups();
		markups.SetImageRect( imgGestures.GetRect() );
		markups.SetPointsWidth( tex.width * 0.75f );
	}

}
