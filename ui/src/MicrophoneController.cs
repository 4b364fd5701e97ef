/*
 * Shows the current sound device from the settings in a label, keeps it current through the
 * SoundDeviceChanged event, and opens the linked MicrophoneList when the expand button is clicked.
 * Start also hands this controller to the list, so the list can hide or reveal this holder. It
 * picks the first capture device when no sound device is set yet.
 */
using UnityEngine;
using System;
using System.Linq;

using ui.text;
using ui.common;

using aux;

public class MicrophoneController : MonoBehaviour
{
	#region public params
	public TextControl soundDeviceLabel;
	public Element expandButton;
	public MicrophoneList MicrophoneList;
	#endregion

	#region private params
	private iGUI.iGUIContainer holder;
	#endregion
	
	private void Start () {
		holder = GetComponent<iGUI.iGUIContainer>();

		if (soundDeviceLabel) {
			soundDeviceLabel.Value = Singleton<SettingsService>.Instance.CurrentSettings.SoundDevice;
		}
		Singleton<SettingsService>.Instance.CurrentSettings.SoundDeviceChanged += OnMicrophoneChanged;

		if (expandButton) {
			expandButton.clickCallback += OnExpand;
		}
		
		if (MicrophoneList) {
			MicrophoneList.micController = this;
		}
		
		Activate();

		//init micro name
		if (string.IsNullOrEmpty (Singleton<SettingsService>.Instance.CurrentSettings.SoundDevice) && UnityEngine.Microphone.devices.Count() > 0) {
			 Singleton<SettingsService>.Instance.CurrentSettings.SoundDevice = UnityEngine.Microphone.devices[0];
		}
	}

	public void Show(bool state) {
		holder.setEnabled(state);
	}

	public void Activate() {
		if (holder) {
			// The selector is enabled only with two or more devices; with one or none there is
			// nothing to choose.
			holder.setEnabled(Microphone.devices.Count () > 1);
		}
	}
	
	public void SetPassive(bool state) {
		if (holder.enabled) {
			holder.passive = state;
		}
	}
	
	#region Events
	private void OnExpand() {
		if (MicrophoneList) {
			MicrophoneList.Show(true);
		}
	}
	
	private void OnMicrophoneChanged(string newSoundDevice) {
		if (soundDeviceLabel) {
			soundDeviceLabel.Value = newSoundDevice;
		}
	}
	#endregion
}
