/*
 * One selectable row in the microphone list: a click reports this item and its device name to
 * OnSelect, and Select lets the list set or clear the mark.
 */
using UnityEngine;

using ui.common;

public class MicrophoneItem : MonoBehaviour
{

	public System.Action<MicrophoneItem,string> OnSelect = (a,b)=>{};

	private ToggleButton mainButton;
	private bool selected;
	private string microName;
	private ToggleStyleController styleController;
	
	private void Awake() {
		mainButton = GetComponent<ToggleButton>();
		styleController = GetComponent<ToggleStyleController>();
		
		if (mainButton) {
			mainButton.clickCallback += OnClick;
		}
		
		selected = false;
	}
	
	private void OnClick() {
		// A click on a row that is already selected skips the toggle but still reports, so the
		// list can close.
		if (selected) {
			OnSelect (this, microName);
			return;
		}

		mainButton.Toggle();
		selected = !selected;
		if (selected) {
			OnSelect (this, microName);
		}
	}

	public void SetName(string name) {
		microName = name;
		if (styleController) {
			styleController.SetTitle(name);
		}
	}

	public void Select(bool state) {
		if (selected != state) {
			selected = state;
			mainButton.Toggle ();
		}
	}

}
