/*
 * Edits a title in a multiline field and reports the field's current text through onReturn when
 * return is clicked, enter is pressed or ForceClose runs. The text is reported with no changed
 * flag, whether or not it was edited.
 */
using System;
using iGUI;
using UnityEngine;

[RequireComponent( typeof( iGUI.iGUIElement ) )]
public class GUIMarkerEditTitle : MonoBehaviour, iEditInfo, IToggleVisibilty
{
	[NonSerialized] public iGUI.iGUIElement container;
	
	[SerializeField] ui.common.Element returnButton;
	[SerializeField] ui.text.MultilineField textField;
	
	public event Action<string /*changed or not*/> onReturn;
	
	void Awake()
	{
		container = GetComponent<iGUI.iGUIElement>();
		returnButton.clickCallback += OnReturnClicked;
		textField.enterKeyCallback += (a)=> OnReturnClicked();
	}
	
	public bool IsOpen()
	{
		return container.enabled;
	}
	
	public void Refersh( string text )
	{
		textField.Value = text;
	}

	public void FocusOnText()
	{
		textField.focus();
	}
	
	public void ToggleVisible( bool enable )
	{
		container.setEnabled( enable );
	}
	
	public void ForceClose()
	{
		OnReturnClicked();
	}
	
	void OnReturnClicked()
	{
		if(onReturn != null) onReturn( textField.Value );
	}
}
