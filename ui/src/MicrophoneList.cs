/*
 * Builds one MicrophoneItem per capture device under itemHolder, marks the row that matches the
 * saved sound device, and keeps a single selection. Choosing a row writes its name to the settings
 * and closes the panel. Show swaps visibility with the MicrophoneController, which must have set
 * micController before Show is called.
 */
using UnityEngine;
using System;
using System.Linq;
using iGUI;
using ui.common;
using aux;

public class MicrophoneList : MonoBehaviour
{
	#region public params
	
	public GameObject microphoneItem;
	public Element leaveDialogBtn;
	public MicrophoneController micController;
	public iGUI.iGUIContainer itemHolder;
	#endregion
	
	#region private params
	private iGUIPanel holder;
	private MicrophoneItem selectedItem;
	#endregion
	
	#region events handling
	private void OnLeave() {
		Show(false);
	}
	#endregion
	
	#region Unity's methods
	
	private void Awake () {
		holder = GetComponent<iGUIPanel>();
		if (leaveDialogBtn) {
			leaveDialogBtn.clickCallback += OnLeave;
		}
	}

	private void Start () {
		AddMicrophones (Microphone.devices);

		var count = Microphone.devices.Count ();
		int itemHeight = 30;
		if (itemHolder) {
			// Each row takes 30 plus 12 units, so three devices give a holder height of 126.
			itemHolder.setHeight ((itemHeight + 12) * count);
		}


	}

	private void AddMicrophones(string[] devices) {
		var soundDevice = Singleton<SettingsService>.Instance.CurrentSettings.SoundDevice;
		foreach(var micro in devices) {
			Debug.Log(micro);
			var instance = GameObject.Instantiate(microphoneItem) as GameObject;
			if (instance) {
				instance.transform.parent = itemHolder.transform;
				var item = instance.GetComponent<MicrophoneItem>();
				item.SetName(micro);
				item.OnSelect += OnSelectionChange;
			
				if (micro == soundDevice) {
					item.Select(true);
					selectedItem = item;
				}
			}

		}
	}	
	
	#endregion
	
	private void OnSelectionChange (MicrophoneItem item, string selectedName)
	{
		// Choosing the current row again only closes the panel; otherwise the previous row is
		// unmarked first, so just one row stays selected.
		if (selectedItem == item) {
			Show(false);
			return;
		}
		if (selectedItem != null) {
			selectedItem.Select(false);
		}
		selectedItem = item;
		Singleton<SettingsService>.Instance.CurrentSettings.SoundDevice = selectedName;
		Show(false);
	}
	
	public void Show(bool state) {
		if (holder) {
			holder.setEnabled(state);
		}		
		if (leaveDialogBtn) {
			leaveDialogBtn.setEnabled(state);
		}
		micController.Show(!state);
	}
}
