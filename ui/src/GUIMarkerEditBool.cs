/*
 * Edits a yes/no value with two toggle buttons that the click handlers keep mutually exclusive.
 * Picking either side reports at once through onFinish, and Refresh loads the current value. The
 * reported pair is (changed, value): changed is true when either button is on, and value is true
 * only when yes is on. So clearing both and then pressing done reports (false, false).
 */
using System;
using UnityEngine;

public class GUIMarkerEditBool : MonoBehaviour, iEditInfo, IToggleVisibilty
{
	[NonSerialized] public iGUI.iGUIElement container;

	[SerializeField] ui.common.Element clearButton;
	[SerializeField] ui.common.Element doneButton;
	[SerializeField] ToggleStrokeButton yes;
	[SerializeField] ToggleStrokeButton no;

	public event Action<bool /*changed*/, bool /*value*/> onFinish;

	public void ToggleVisible( bool enable )
	{
		container.setEnabled( enable );
	}
	
	void Awake()
	{
		container = GetComponent<iGUI.iGUIElement>();
		doneButton.clickCallback += OnDoneClicked;
		clearButton.clickCallback += OnClearClicked;

		yes.onClick += HandleOnYesClick;
		no.onClick += HandleOnNoClick;
	}
	
	public void Refresh(bool anySelected, bool yesSelected)
	{
		// Both buttons are reset first, so a false anySelected leaves neither one on.
		yes.Toggle(false);
		no.Toggle(false);
		if(anySelected)
		{
			if(yesSelected) yes.Toggle(true);
			else no.Toggle(true);
		}
	}

	void HandleOnYesClick()
	{
		yes.Toggle(true);
		no.Toggle(false);
		OnDoneClicked();
	}
	
	void HandleOnNoClick()
	{
		yes.Toggle(false);
		no.Toggle( true );
		OnDoneClicked();
	}
	
	#region Abstract implementation
	
	public bool IsOpen()
	{
		return container.enabled;
	}
	
	public void ForceClose()
	{
		OnDoneClicked();
	}
	
	void OnClearClicked()
	{
		yes.Toggle(false);
		no.Toggle(false);
	}

	void OnDoneClicked()
	{
		if( onFinish != null ) onFinish( yes.IsOn() || no.IsOn(), yes.IsOn() );	
	}
	#endregion
}
