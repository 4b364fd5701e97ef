/*
 * Shows one sheet in a zoomable preview panel, loaded either from a file path and page or from a
 * sheet of the loaded project looked up by its uuid. Path requests always go to the PDVF view;
 * uuid requests first fetch the sheet content asynchronously, then use the legacy view for svg
 * bodies and the PDVF view otherwise. Each load callback fits the chosen view to GetFitRect and
 * then hands that view plus the GUI blockers to the gesture system. The zoom and fit buttons
 * forward to whichever view is current and do nothing when none is set.
 */
using aux;
using System;
using System.Collections.Generic;
using UnityEngine;

public class ImportSheetPreview : MonoBehaviour
{
	[SerializeField]
	private ui.common.Element zoomIn;
	[SerializeField]
	private ui.common.Element fitToScreen;
	[SerializeField]
	private ui.common.Element zoomOut;
	[SerializeField]
	private ui.common.Element close;

	[SerializeField]
	private iGUI.iGUIElement container;

	[SerializeField]
	private ui.iGUIScrollViewExtented crop;
	[SerializeField]
	private iGUI.iGUIElement sheetsContainer;


	[SerializeField]
	private LegacySheetPreview legacyView;
	[SerializeField]
	private PDVFSheetView pdvfView;

	private ralveto.Project.Sheet sheetDocument = null;
	private IBasicSheetView currentSheetView = null;

	private string currentSheetPath = string.Empty;
	private bool isCurrentSheetSetByPath = false;
	private int currentPagendex = 0;


	[SerializeField]
	private GUIGesturesHandler guiBlockers;
	[SerializeField]
	private GestureSystem gestureSystem;

	///<summary>
	/// Returns true, if parameters are equal with current set parameters
	///</summary>
	public bool IsItTheCurrentSheet(string path, int page)
	{
		if (isCurrentSheetSetByPath == false)
		{
			return false;
		}

		return currentSheetPath == path && currentPagendex == page;
	}

	/// <summary>
	/// Starts as an empty delegate so the close button's lambda can invoke it even when no one has
	/// subscribed.
	/// </summary>
	private Action onClose = () => { };
	public event Action OnClose
	{
		add
		{
			onClose += value;
		}
		remove
		{
			onClose -= value;
		}
	}

	public bool Visible
	{
		get
		{
			return container.enabled;
		}
		set
		{
			container.enabled = value;
			// Gesture input follows the panel, so a hidden preview takes no pan or zoom gestures.
			gestureSystem.SetActive(value);
		}
	}

	#region Mono Behaviour
	private void Awake()
	{
		zoomIn.clickCallback += OnZoomIn;
		fitToScreen.clickCallback += FitToScreenHandler;
		zoomOut.clickCallback += OnZoomOut;
		close.clickCallback += () => onClose();

		pdvfView.HackFlipped = true;
		Events.Subscribe<ResolutionChange>((ResolutionChange e) =>
		{
			UpdateRects();
		});
	}

	private void Start()
	{
		UpdateRects();
	}

	/// <summary>
	/// Sizes the sheets container to the full native screen width and the crop view's height; it
	/// runs again on every resolution change.
	/// </summary>
	private void UpdateRects()
	{
		Rect cropRect = crop.baseRect;
		sheetsContainer.setWidth(UnityHelpers.NativeScreenWidth);
		sheetsContainer.setHeight(cropRect.height);
	}
	#endregion

	public void SetSheet(string path, int pageIndex, int rotation)
	{
		isCurrentSheetSetByPath = true;
		// Nulling the document makes any pending uuid content callback see null and drop its
		// result instead of replacing this sheet.
		sheetDocument = null;

		currentSheetPath = path;
		currentPagendex = pageIndex;

		System.Action<bool> whenSheetIsFullyLoaded = (success) =>
		{
			SetView(pdvfView);
			pdvfView.FitToScreen(GetFitRect());
			currentSheetView.Visible = true;

			gestureSystem.Refresh(new List<IGestureHandler> { pdvfView, guiBlockers });
			gestureSystem.SetActive(true);
		};

		pdvfView.Refresh(path, pageIndex, 1.0f, Vector2.zero, rotation, whenSheetIsFullyLoaded);
	}

	public void SetSheet(string uuid, Vector2 pos)
	{
		isCurrentSheetSetByPath = false;

		// With no loaded project the call returns early, so the previous view stays on screen.
		ralveto.Project activeProject = LoadedProject.Instance;
		if (activeProject == null)
		{
			return;
		}

		Action whenSheetIsFullyLoaded = delegate
		{
			gestureSystem.Refresh(new List<IGestureHandler> { currentSheetView, guiBlockers });
			gestureSystem.SetActive(true);
		};

		sheetDocument = activeProject.Prj4_GetSheet(uuid, null);
		if (sheetDocument != null)
		{
			Action<string> setSheet = null;
			// The legacy view becomes visible at once and is filled only when the content arrives;
			// the PDVF view is chosen and shown only after its own load completes.
			if (sheetDocument.BodyType == ralveto.Project.Sheet.BodyTypeEnum.svg)
			{
				SetView(legacyView);
				currentSheetView.Visible = true;

				setSheet = (string sheetName) =>
				{
					legacyView.Refresh(sheetName, new MySheetTiles(sheetDocument), pos, 1.0f);
					legacyView.FitToScreen(GetFitRect());
					whenSheetIsFullyLoaded();
				};
			}
			else
			{
				setSheet = (string sheetName) =>
				{
					System.Action<bool> whenPdvfSheetLoaded = (success) =>
					{
						SetView(pdvfView);
						pdvfView.FitToScreen(GetFitRect());
						currentSheetView.Visible = true;
						whenSheetIsFullyLoaded();
					};
					pdvfView.Refresh(sheetName, sheetDocument.PageNumber, 1.0f, Vector2.zero, sheetDocument.Rotation, whenPdvfSheetLoaded);
				};
			}

			// The uuid is captured so a late callback can tell whether another SetSheet call has
			// since replaced the document; it then logs a warning and leaves the newer sheet
			// alone.
			var loadingSheetUUID = uuid;
			System.Action<amazon.lib.ResultInfo, string> whenContentLoaded = (amazon.lib.ResultInfo res, string name) =>
			{
				if (sheetDocument == null || loadingSheetUUID != sheetDocument.UUID)
				{
					Debug.LogWarning("sheet loaded too late");
					return;
				}

				if (res.res == amazon.lib.Result.SUCCESS)
				{
					setSheet(name);
				}
				else
				{
					// On a failed download the error is reported and gestures are switched off,
					// while the view set before the request stays as it was.
					Trace.Error(UserText.ErrorOnDocumentOpen);
					gestureSystem.SetActive(false);
				}
			};
			// request content has the same path for the legacy and for the pdvf sheets
			amazon.lib.RevisionControl.Prj4_RequestContent(sheetDocument.Body, ralveto.Project.ContentSubtype.sheets, whenContentLoaded);
		}
		else
		{
			Debug.LogWarning("Can't find sheet with guid: " + uuid);
			Clear();
		}
	}

	public Rect GetFitRect()
	{
		// Full UI width, and the UI height less 48 and 309; for example, a height of 1080 gives a
		// fit rect 723 high.
		return new Rect(0, 0, UnityHelpers.ui3ScreenWidth, UnityHelpers.ui3ScreenHeight - 48 - 309f);
	}

	private void SetView(IBasicSheetView view)
	{
		// The old view is cleared only when switching to a different instance, so calling again
		// with the same view keeps its content.
		if (currentSheetView != null && !ReferenceEquals(currentSheetView, view))
		{
			ClearCurrentSheetView();
		}
		currentSheetView = view;
	}

	/// <summary>
	/// Unload data
	/// </summary>
	public void Clear()
	{
		ClearCurrentSheetView();
		currentSheetPath = string.Empty;
		sheetDocument = null;
	}

	private void ClearCurrentSheetView()
	{
		if (currentSheetView != null)
		{
			currentSheetView.Clear();
			// The view is hidden and the reference dropped, so the zoom and fit handlers become
			// no-ops until a new view is set.
			currentSheetView.Visible = false;
			currentSheetView = null;
		}
	}

	private void OnZoomIn()
	{
		if (currentSheetView != null)
		{
			currentSheetView.ZoomIn();
		}
	}

	private void OnZoomOut()
	{
		if (currentSheetView != null)
		{
			currentSheetView.ZoomOut();
		}
	}

	private void FitToScreenHandler()
	{
		if (currentSheetView != null)
		{
			currentSheetView.FitToScreen(GetFitRect());
		}
	}
}
