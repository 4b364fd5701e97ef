/*
 * Expandable preview section of the marker info panel. Its show and hide buttons swap places and
 * animate the container height to 233 or 48 over 0.3 seconds. Each height step refreshes the
 * parent layout and raises heightChanged so listeners can lay themselves out again.
 */
using System;
using UnityEngine;
using iGUI;
using ui.common;
using System.Collections;
using vim;

[RequireComponent(typeof(iGUIElement))]
public class MarkerInfoPreview : MonoBehaviour {

	[NonSerialized]
	public iGUIElement container;

	[SerializeField]
	private iGUIElementController showButton;

	[SerializeField]
	private iGUIElementController hideButton;

	[SerializeField]
	private MarkerSnapshotPreview preview;

	#region events

	public event Action heightChanged;

	#endregion

	Coroutine anim;

	public void Refresh(Marker marker)
	{

	}

	void Awake()
	{
		container = GetComponent<iGUIElement>();

		showButton.clickCallback2 += OnShowClicked;
		hideButton.clickCallback2 += OnHideClicked;
	}

	void OnShowClicked()
	{
		Open();
	}

	void OnHideClicked()
	{
		Hide();
	}

	private void ToggleView(bool showHideButton)
	{
		showButton.container.setEnabled(!showHideButton);
		hideButton.container.setEnabled(showHideButton);
	}

	private void Open()
	{
		// Stopping first keeps two coroutines from driving the height at once when show and hide
		// are clicked in quick succession.
		StopAnimation();

		ToggleView(true);

		anim = StartCoroutine(AnimateCropHeight(233));
	}

	private void Hide()
	{
		StopAnimation();

		ToggleView(false);

		anim = StartCoroutine(AnimateCropHeight(48));
	}

	void StopAnimation()
	{
		if (anim != null)
			StopCoroutine(anim);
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
		// Progress is 1 - timeLeft/time; with 0.1 s left of 0.3, the height is two thirds of the
		// way to the target. The loop can end before progress reaches 1, so the last SetHeight
		// lands exactly on the target.
		for (float timeLeft = time; timeLeft >= 0; timeLeft -= Time.deltaTime)
		{
			SetHeight(Mathf.Lerp(heightFrom, heightTo, 1f - timeLeft/time));
			yield return new WaitForEndOfFrame();
		}

		SetHeight(heightTo);
	}
}
