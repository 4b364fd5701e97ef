/*
 * Binds a tab of sketch-mode, background, shadow and watermark controls to an IVisualTabModel
 * built for the loaded project. Control handlers write straight into the model. The model raises
 * OnModelWasChanged, which runs Refresh and ClearTrace, so the controls mirror the model and the
 * message line clears. The Model setter moves those two handlers whenever the model is swapped and
 * sets Screen interactability to match. The owning screen drives the view calls: ViewWillAppear
 * builds a model, ViewDidAppear refreshes, and the two disappear calls detach the model and clear
 * pending statistics flags.
 */
using UnityEngine;
using System;
using project.settings;
using ui5;
using aux;
using threading;
using ralveto;
using Color = UnityEngine.Color;

public class ProjectVisualsTab : TabScreen
{
	[SerializeField]
	private RadioGroup5 isSketchModeActiveElement;
	[SerializeField]
	private CanvasGroup sketchModeBlocker;
	[SerializeField]
	private RadioGroup5 sketchModeLineTypelement;
	[SerializeField]
	private UnityEngine.UI.Button selectSketchModeColorButton;
	[SerializeField]
	private UnityEngine.UI.Graphic sketchModeColorElement;
	[SerializeField]
	private ButtonToggle5 retainBackgroundElement;
	[SerializeField]
	private RadioGroup5 areShadowsActiveElement;
	[SerializeField]
	private PictureThumbnail watermarkController;
	[SerializeField]
	private UnityEngine.UI.Text messageText;
	[SerializeField]
	private UnityEngine.UI.Button applyChangesBtton;
	/// <summary>
	/// Backing field for Model; assign through Model instead, so that handlers are subscribed and
	/// unsubscribed in pairs.
	/// </summary>
	private IVisualTabModel _model;

	protected override void Awake()
	{
		base.Awake();
		
		// Fires when the loaded project changes. A non-null project gets a fresh model, but only
		// while the tab is visible, because Initialize checks IsVisible. A null project drops the
		// model. Refresh runs in both cases.
		LoadedProject.OnProjectWasChanged += (project) =>
			{
				if (project != null)
				{
					Initialize();
				}
				else
				{
					Model = null;
				}
				
				Refresh();
			};

		isSketchModeActiveElement.OnItemClicked += (item) =>
			{
				// Item 0 means on, and any other id means off. The flag is true only for an
				// off-to-on change. For example, off and then a click on item 0 gives true, while
				// on and then item 0 gives false. Each click overwrites the flag, so turning
				// sketch mode on and then off again before applying leaves it false.
				var wasActive = !Model.IsSketchModeActive;
				Model.IsSketchModeActive = (item.Id == 0);
				WasUseSketchModeActivated = wasActive && Model.IsSketchModeActive;
			};
		sketchModeLineTypelement.OnItemClicked += (item) =>
			{
				// The radio item id is cast directly to LineWidthEnum, so the item ids in the
				// group must equal the enum values.
				Model.SketchModeLineWidth = (LineWidthEnum)item.Id;
			};
		selectSketchModeColorButton.onClick.AddListener(HandlerOnSelectSketchModeColor);
		// The handler flips the model value instead of reading the button, so the model stays the
		// source of truth, and Refresh pushes the state back with SetState.
		retainBackgroundElement.clickCallback += () =>
			{
				Model.DoesRetainBackground = !Model.DoesRetainBackground;
			};
		areShadowsActiveElement.OnItemClicked += (item) =>
		{
			// Item 0 means shadows on; any other id means off.
			Model.AreShadowsActive = (item.Id == 0);
		};
		watermarkController.OnThumbnailFilePathWasChanged += (path) =>
			{
				// Counts as an addition only when the path differs and is non-empty, so clearing
				// the watermark or picking the same path records nothing.
				var wasPath = Model.WatermarkFilePath;
				Model.WatermarkFilePath = path;
				WasWatermakAdded = wasPath != path && !string.IsNullOrEmpty(path);
			};
		applyChangesBtton.onClick.AddListener(HandlerOnApplyChangesClick);

		watermarkController.Initialize();
	}

	/// <summary>
	/// On approval, the picked int goes through abgr2argb before it is stored, because Refresh
	/// reads the model color back with argb2color. A cancel leaves the model untouched. Exceptions
	/// from opening the dialog are logged and swallowed.
	/// </summary>
	private void HandlerOnSelectSketchModeColor()
	{
		try
		{
			Action<bool, int> onUserDone = (approved, color) =>
			{
				if (!approved)
				{
					return;
				}
				
				Model.SketchModeColor = UnityHelpers.abgr2argb(color);
			};
			NativeDialogs.OpenColorPicker(onUserDone);
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}
	}
	/// <summary>
	/// Pending statistics flags. The control handlers set them, Apply consumes each one once, and
	/// ViewDidDisappear clears them so an unapplied session records nothing.
	/// </summary>
	private bool WasUseSketchModeActivated { get; set; }
	private bool WasWatermakAdded { get; set; }

	/// <summary>
	/// Stops early with no model or a locked host database. Statistics are recorded before
	/// ApplyChanges runs, and each flag is reset after use so a second apply does not count again.
	/// Any null result from ApplyChanges shows the ChangesApplied text; a non-null process goes to
	/// ApplyChangesProcess.
	/// </summary>
	private void HandlerOnApplyChangesClick()
	{
		if (Model == null)
		{
			return;
		}

		if (DorviLin.ViewerMaster.instance != null && DorviLin.ViewerMaster.instance.IsLockHostDB)
		{
			Trace.Warning(UserText.ErrorProjectIsLocked);
			return;
		}

		if (WasUseSketchModeActivated)
		{
			Statistics.AddStat(vim.StatActionType.UseSketchMode);
			WasUseSketchModeActivated = false;
		}
		if (WasWatermakAdded)
		{
			Statistics.AddStat(vim.StatActionType.AddWatermark);
			WasWatermakAdded = false;
		}
		
		var process = Model.ApplyChanges();
		if (process == null)
		{
			Trace.Warning(UserText.ChangesApplied);
		}
		else
		{
			ApplyChangesProcess(process);
		}
	}

	/// <summary>
	/// Does nothing while hidden; ViewDidAppear calls it again once the tab is visible. With no
	/// model, every control shows a default: sketch mode and shadows on item 1,
	/// LineWidthEnum.Thing, a fixed fallback color, retain background off, an empty watermark path
	/// and Apply disabled.
	/// </summary>
	protected override void Refresh() {
		if (!IsVisible)
		{
			return;
		}
		Screen.IsInteractable = Model != null;

		isSketchModeActiveElement.SelectedItemId = Model != null
			&& Model.IsSketchModeActive
				? 0
				: 1;
		// The CanvasGroup and everything under it accept input only while sketch mode is on.
		sketchModeBlocker.interactable = Model != null && Model.IsSketchModeActive;
		sketchModeLineTypelement.SelectedItemId = Model == null ? (int)LineWidthEnum.Thing : (int)(Model.SketchModeLineWidth);
		int intColor = Model == null ?
			unchecked((int)0xE89A0FFF):
			Model.SketchModeColor;
		Color color = UnityHelpers.argb2color(intColor);
		// Alpha is forced to 1 so the swatch stays opaque whatever the top byte of the stored int
		// holds.
		color.a = 1;
		sketchModeColorElement.color = color;
		retainBackgroundElement.SetState(Model != null ? Model.DoesRetainBackground : false);
		areShadowsActiveElement.SelectedItemId = Model != null
			&& Model.AreShadowsActive
				? 0
				: 1;
		// The model getter can return null while it downloads a missing watermark file; its
		// callback raises OnModelWasChanged, which runs Refresh again to pick up the file.
		var watermarkPath = Model == null ? string.Empty : Model.WatermarkFilePath;
		if (watermarkController.ThumbnailFilePath == watermarkPath)
		{
			watermarkController.Refresh();
		}
		else {
			watermarkController.ThumbnailFilePath = watermarkPath;
		}
		
		// Apply is enabled only while the model reports values that differ from the last load.
		applyChangesBtton.interactable = Model != null && Model.IsChanged;
	}

	/// <summary>
	/// Initialize only builds a model if IsVisible is already true. Interaction is switched off
	/// after that, and stays off until Refresh in ViewDidAppear sets it from the model.
	/// </summary>
	public override void ViewWillAppear()
	{
		base.ViewWillAppear();
		messageText.text = string.Empty;
		Initialize();
		Screen.IsInteractable = false;
	}

	public override void ViewDidAppear()
	{
		base.ViewDidAppear();
		Refresh();
	}

	/// <summary>
	/// Detaching here means model change events no longer reach the hidden tab.
	/// </summary>
	public override void ViewWillDisappear()
	{
		base.ViewWillDisappear();
		if (Model != null)
		{
			UnSubscribe(Model);
			Model = null;
		}
	}

	/// <summary>
	/// Reverts only if a model is still held at this point. The flags are cleared either way, so
	/// statistics from an unapplied session are dropped.
	/// </summary>
	public override void ViewDidDisappear()
	{
		base.ViewDidDisappear();
		if (Model != null)
		{
			Model.Revert();
		}
		WasWatermakAdded = false;
		WasUseSketchModeActivated = false;
	}
	
	/// <summary>
	/// Warnings and errors share the single message line; the title is ignored.
	/// </summary>
	protected override void ReceiveWarning(string message, string title)
	{
		messageText.text = message;
	}

	protected override void ReceiveError(string message, string title)
	{
		messageText.text = message;
	}

	private void ClearTrace()
	{
		messageText.text = string.Empty;
	}

	/// <summary>
	/// Swapping models moves the Refresh and ClearTrace handlers from the old model to the new one,
	/// so at most one model drives the tab. Assigning the same instance is ignored.
	/// </summary>
	private IVisualTabModel Model
	{
		get { return _model; }
		set
		{
			if (_model == value)
			{
				return;
			}
			if (_model != null)
			{
				UnSubscribe(_model);
			}
			_model = value;
			if (_model != null)
			{
				Subscribe(_model);
			}

			Screen.IsInteractable = _model != null;
		}
	}

	private void Subscribe(IVisualTabModel model)
	{
		model.OnModelWasChanged += Refresh;
		model.OnModelWasChanged += ClearTrace;
	}

	private void UnSubscribe(IVisualTabModel model)
	{
		model.OnModelWasChanged -= Refresh;
		model.OnModelWasChanged -= ClearTrace;
	}

	/// <summary>
	/// Only runs while visible, so a project change on a hidden tab keeps the old model until
	/// ViewWillAppear.
	/// </summary>
	private void Initialize()
	{
		if (!IsVisible)
		{
			return;
		}
		// A held model belongs to the previous project, so it is replaced; the setter moves the
		// handlers to the new model.
		Model = new VisualTabModelImpl(LoadedProject.Instance);
	}
}
