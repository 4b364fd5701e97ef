/*
 * A tab for project optimization settings: cloud compression, textures and last-hope optimization,
 * read from an IProjectOptimizationModel and applied through it. Each control writes straight into
 * the model. The model's change event clears the message text and calls Refresh, which redraws
 * every control from the model, or from neutral defaults when there is no model. A model is built
 * for the loaded project when the tab appears, or when the project changes while the tab is
 * visible, and it is dropped when the tab disappears. Warnings and errors routed to the tab
 * replace the apply button with their message until the model changes again.
 */
using project.settings;
using DorviLin;
using threading;
using UnityEngine;
using UnityEngine.UI;
using ralveto;
using aux;

public class ProjectOptimizationTab : ui5.TabScreen
{
	[SerializeField]
	private CanvasGroup cloudCompresionGroupBlocker;
	[SerializeField]
	private ui5.RadioGroup5 cloudCompresionGroupElement;
	[SerializeField]
	private CanvasGroup textureGroupBlocker;
	[SerializeField]
	private ui5.ButtonToggle5 shouldOptimizeTexturesForDesctopElement;
	[SerializeField]
	private ui5.ButtonToggle5 shouldOptimizeTexturesForIPadElement;
	[SerializeField]
	private ui5.ButtonToggle5 shouldPurgeAllTexturesElement;
	[SerializeField]
	private ui5.RadioGroup5 lastHopeOptimizationGroup;
	[SerializeField]
	private Text messageText;
	[SerializeField]
	private Button applyChangesBtton;

	protected override void Awake()
	{
		base.Awake();
		// Registered once in Awake. A null project drops the model, and a new project builds a
		// fresh model only if the tab is visible, because Initialize checks that.
		LoadedProject.OnProjectWasChanged += delegate( Project project )
		{
			if( project != null )
			{
				Initialize();
			}
			else
			{
				Model = null;
			}
			Refresh();
		};
		cloudCompresionGroupElement.OnItemClicked += delegate( ui5.RadioGroupItem5 item )
		{
			// Radio item ids must equal the enum's numeric values, because the id is cast
			// directly.
			Model.CloudCompresionType = (CloudCompresionTypeEnum)item.Id;
		};
		shouldOptimizeTexturesForDesctopElement.clickCallback += delegate
		{
			Model.ShouldTexturesAreOptimizedForDesctop = !Model.ShouldTexturesAreOptimizedForDesctop;
		};
		shouldOptimizeTexturesForIPadElement.clickCallback += delegate
		{
			Model.ShouldTexturesAreOptimizedForIPad = !Model.ShouldTexturesAreOptimizedForIPad;
		};
		shouldPurgeAllTexturesElement.clickCallback += delegate
		{
			Model.ShouldTexturesArePurged = !Model.ShouldTexturesArePurged;
		};
		lastHopeOptimizationGroup.OnItemClicked += delegate( ui5.RadioGroupItem5 item )
		{
			Model.LastHopeOptimization = (LastHopeOptimizationEnum)item.Id;
		};
		applyChangesBtton.onClick.AddListener( HandlerOnApplyChangesClick );
	}

	private void HandlerOnApplyChangesClick()
	{
		if( Model == null ) return;

		// Changes are refused while the host database is locked. The warning comes back through
		// ReceiveWarning and is shown as the message.
		if( ViewerMaster.instance != null && ViewerMaster.instance.IsLockHostDB )
		{
			Trace.Warning( UserText.ErrorProjectIsLocked );
			return;
		}

		ralvetoAsyncProcess scenario = Model.ApplyChanges();
		// A null process means there is nothing left to run, so only the applied notice is shown.
		// Otherwise the returned process is handed to ApplyChangesProcess.
		if( scenario == null )
		{
			Trace.Warning( UserText.ChangesApplied );
		}
		else
		{
			ApplyChangesProcess( scenario );
		}
	}

	protected override void Refresh()
	{
		if( !IsVisible ) return;

		Screen.IsInteractable = Model != null;

		cloudCompresionGroupBlocker.interactable = Model != null && Model.IsCloudCompresionGroupActive;
		cloudCompresionGroupElement.SelectedItemId = (int)( Model == null ? CloudCompresionTypeEnum.None : Model.CloudCompresionType );

		textureGroupBlocker.interactable = Model != null && Model.IsTexturesGroupActive;
		shouldOptimizeTexturesForDesctopElement.SetState( Model != null && Model.ShouldTexturesAreOptimizedForDesctop );
		shouldOptimizeTexturesForIPadElement.SetState( Model != null && Model.ShouldTexturesAreOptimizedForIPad );
		shouldPurgeAllTexturesElement.SetState( Model != null && Model.ShouldTexturesArePurged );

		lastHopeOptimizationGroup.SelectedItemId = (int)( Model == null ? LastHopeOptimizationEnum.None : Model.LastHopeOptimization );

		// Apply is enabled only while the model reports unsaved changes.
		applyChangesBtton.interactable = Model != null && Model.IsChanged;

		// A non-empty message hides the apply button. After a warning, a setting has to change,
		// which clears the message, before the button shows again.
		bool messageVisible = !string.IsNullOrEmpty( messageText.text );
		messageText.gameObject.SetActive( messageVisible );
		applyChangesBtton.gameObject.SetActive( !messageVisible );
	}

	public override void ViewWillAppear()
	{
		base.ViewWillAppear();

		messageText.text = string.Empty;

		Initialize();

		// Set after Initialize because the Model setter enables the screen. Refresh in
		// ViewDidAppear enables it again when a model exists.
		Screen.IsInteractable = false;
	}

	public override void ViewDidAppear()
	{
		base.ViewDidAppear();
		Refresh();
	}

	public override void ViewWillDisappear()
	{
		base.ViewWillDisappear();
		if( Model != null )
		{
			UnSubscribe( Model );
			Model = null;
		}
	}

	public override void ViewDidDisappear()
	{
		base.ViewDidDisappear();
		if( Model != null ) Model.Revert();
	}

	protected override void ReceiveWarning( string message, string title )
	{
		messageText.text = message;
		Refresh();
	}

	protected override void ReceiveError( string message, string title )
	{
		messageText.text = message;
		Refresh();
	}

	private void ClearTrace()
	{
		messageText.text = string.Empty;
	}

	private IProjectOptimizationModel _model;
	private IProjectOptimizationModel Model
	{
		get { return _model; }
		set
		{
			// Assigning the same model again does nothing, so no handler is added twice. The old
			// model is unsubscribed before the new one is subscribed.
			if( _model == value ) return;
			if( _model != null ) UnSubscribe( _model );
			_model = value;
			if( _model != null ) Subscribe( _model );

			Screen.IsInteractable = _model != null;
		}
	}
	private void Subscribe( IProjectOptimizationModel model )
	{
		// ClearTrace is added before Refresh, so the message is already empty when the controls
		// redraw and the apply button comes back.
		model.OnModelWasChanged += ClearTrace;
		model.OnModelWasChanged += Refresh;
	}
	private void UnSubscribe( IProjectOptimizationModel model )
	{
		model.OnModelWasChanged -= Refresh;
		model.OnModelWasChanged -= ClearTrace;
	}

	/// <summary>
	/// Does nothing while hidden. An existing model is replaced by one built for the current project.
	/// </summary>
	private void Initialize()
	{
		if( !IsVisible ) return;

		Model = new ProjectOptimizationModel( LoadedProject.Instance );
	}
}
