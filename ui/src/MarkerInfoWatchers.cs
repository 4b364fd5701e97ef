/*
 * Collapsible watchers row of the marker info panel, either a 48-high header or the header plus
 * every watcher name. Refresh rebuilds the name list and the localized count caption, and keeps
 * the count so a language change can redo the caption alone. Show and hide run a 0.3-second height
 * animation that raises heightChanged at each step. The edit button raises editClicked.
 */
using System;
using UnityEngine;
using iGUI;
using ui.common;
using System.Collections;
using vim;
using static ralveto.Project;
using aux;
using System.Collections.Generic;
using System.Linq;

[RequireComponent(typeof(iGUIElement))]
public class MarkerInfoWatchers : MonoBehaviour {

	private const float topHeight = 48f;
	private const float textBottomBorder = 9f;

	[NonSerialized]
	public iGUIElement container;

	[SerializeField]
	private iGUILabel text;

	[SerializeField]
    private iGUILabel countLabel;

	[SerializeField]
	private ui.common.Element showButton;

	[SerializeField]
	private ui.common.Element hideButton;

	[SerializeField]
	private ui.common.Element editButton;

	[SerializeField]
	private ui.common.StyleController editLabel;

	#region events

	public event Action heightChanged;

	public event Action editClicked;

	#endregion

    #region state_fields

    /// <summary>
    /// The last watcher count, kept so the caption can be localized again without the list.
    /// </summary>
    int count = 0;

    #endregion

    #region animation_fields

	Coroutine anim;

	/// <summary>
	/// The enumerator is kept because StopAnimation stops the coroutine through it rather than
	/// through anim.
	/// </summary>
	IEnumerator ienum;
	
	#endregion

	void Awake()
	{
		container = GetComponent<iGUIElement>();

		showButton.clickCallback += OnShowClicked;
		hideButton.clickCallback += OnHideClicked;
		editButton.clickCallback += OnEditClicked;

        // On each language change the caption is rebuilt from the stored count.
        Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
	}

	#region methods

    public void Refresh(List<TeamUser> watchers)
	{
        if (watchers == null)
            watchers = new List<TeamUser>();

        count = watchers.Count;
        RefreshWatchersLabel(count);

		text.label.text = string.Empty;

		// Every name but the last gets ", " appended; watchers A and B give "A, B".
		for(int i = 0; i < watchers.Count - 1; i++)
		{
			text.label.text += (watchers[i].FullName + ", ");
		}
        
		if (watchers.Any())
        	text.label.text += watchers.Last().FullName;

		// If the list is expanded, which is when the hide button is enabled, the row refits to the
		// new text. A collapsed row keeps its header height.
		if (hideButton.enabled) {
			FitHeightToWatchers();
		}
	}

    private void RefreshWatchersLabel(int cnt)
    {
        var num = cnt.ToString();
        var watchersCaption = Singleton<Daltalia.Localization.LocalizationImpl>.Instance.Localize("Watchers");
        // The count sits in a rich-text color tag so that it shows in black after the localized
        // caption.
        countLabel.label.text = watchersCaption + " <color=black>" + num + "</color>";
    }

	public void ToggleSingleView(bool single)
	{
		editLabel.SetText(single ? "Edit" : "Add");
		editLabel.RefreshStyle();
	}

    private void HandleOnLanguageWasChanged()
    {
        RefreshWatchersLabel(count);
    }

	#endregion

	#region listeners

	void OnEditClicked()
	{
		if (editClicked != null)
			editClicked();
	}

	void OnShowClicked()
	{
		FitHeightToWatchers();
	}

	void OnHideClicked()
	{
		Hide();
	}

	private void ShowHideButton()
	{
		ToggleView(true);
	}

	private void ShowEditAndShowButtons()
	{
		ToggleView(false);
	}

	private void ToggleView(bool showHideButton)
	{
		showButton.setEnabled(!showHideButton);
		hideButton.setEnabled(showHideButton);
	}

	private void FitHeightToWatchers()
	{
		StopAnimation();

		ShowHideButton();

		var content = new GUIContent(text.label.text);
		// The label is first set to its wrapped height. The container then animates to that height
		// plus the 48 header and the 9 bottom border, so a text 30 high gives 87.
		var h = text.style.CalcHeight(content, text.getAbsoluteRectNonScaled().width);
		text.setHeight(h);

		ienum = AnimateCropHeight(h + topHeight + textBottomBorder);
		anim = StartCoroutine(ienum);
	}

	private void Hide()
	{
		StopAnimation();

		ShowEditAndShowButtons();

		ienum = AnimateCropHeight(topHeight);
		anim = StartCoroutine(ienum);
	}

	void StopAnimation()
	{
		if (anim != null && ienum != null)
			StopCoroutine(ienum);
	}

	void SetHeight(float h)
	{
		container.setHeight(h);
		container.container.refreshRect();

		if (heightChanged != null)
			heightChanged();
	}

	IEnumerator AnimateCropHeight(float heightTo)
	{
		float time = 0.3f;
		float heightFrom = container.positionAndSize.height;
		// Interpolates from the current height over 0.3 s. The loop can stop short, so the final
		// SetHeight lands exactly on the target.
		for (float timeLeft = time; timeLeft >= 0; timeLeft -= Time.deltaTime)
		{
			SetHeight(Mathf.Lerp(heightFrom, heightTo, 1f - timeLeft/time));
			yield return new WaitForEndOfFrame();
		}

		SetHeight(heightTo);
	}

	#endregion

	public bool Passive
	{
		get
		{
			return editButton != null && editButton.Active;
		}
		set
		{
			if (editButton != null)
				editButton.Passive = value;
		}
	}
}
