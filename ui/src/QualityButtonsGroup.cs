using System;
using aux;
using settings;
using ui.common;
using UnityEngine;

/// <summary>
/// The render quality buttons of the settings window (a radio group whose item ids are the
/// QualityLevel values): it shows the current quality and asks for a confirmation
/// (confirmQualityChange) before another one is set.
/// </summary>
[RequireComponent(typeof(RadioGroup))]
public sealed class QualityButtonsGroup : MonoBehaviour
{
	public event Action<QualityLevel> confirmQualityChange;

	private RadioGroup group;

	private void Awake()
	{
		group = GetComponent<RadioGroup>();
	}

	private void Start()
	{
		var settings = Singleton<SettingsService>.Instance.CurrentSettings;
		settings.OverallQualityChanged += quality => group.SelectedItemId = (int)quality;
		group.OnItemClicked += item =>
		{
			var current = Singleton<SettingsService>.Instance.CurrentSettings.OverallQuality;
			var chosen = (QualityLevel)item.Id;
			// The shown quality changes only once the change is confirmed.
			group.SelectedItemId = (int)current;
			if (chosen != current && confirmQualityChange != null)
				confirmQualityChange(chosen);
		};
		group.SelectedItemId = (int)settings.OverallQuality;
	}
}

/// <summary>
/// The confirmation view of the settings window: asks whether the chosen render quality is to be
/// set, sets it on OK, and reports finished either way.
/// </summary>
public sealed class SettingsConfirmationGUI : MonoBehaviour
{
	public iGUI.iGUIElement container;
	[SerializeField] private Element messageLabel;
	[SerializeField] private Element okButton;
	[SerializeField] private Element cancelButton;

	public event Action finished;

	private QualityLevel pending = QualityLevel.None;

	private void Awake()
	{
		if (okButton != null)
			okButton.clickCallback += () =>
			{
				if (pending != QualityLevel.None)
					Singleton<SettingsService>.Instance.CurrentSettings.OverallQuality = pending;
				Finish();
			};
		if (cancelButton != null)
			cancelButton.clickCallback += Finish;
	}

	public void HandleConfirmQualityChange(QualityLevel quality)
	{
		pending = quality;
		if (messageLabel != null)
			messageLabel.Title = string.Format(UserText.GetLocalizedString("Change the render quality to \"{0}\"?"), quality);
	}

	private void Finish()
	{
		pending = QualityLevel.None;
		if (finished != null)
			finished();
	}
}
