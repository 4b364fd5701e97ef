/*
 * Drives a 2D marker icon: it swaps textures for issue or clash display and runs two animations on
 * the container. StartScaleAnimation starts an endless pulse between scale 1 and 1.2 and keeps its
 * Coroutine handle, so StopScaleAnimation can end it and restore scale 1. Jump is a one-shot
 * bounce returned as an IEnumerator for the caller to start. Both animations set the container's
 * scale or position every frame, and the three easing functions map progress from 0 to 1 onto a
 * value.
 */
using System.Collections;
using application.logic;
using iGUI;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

public class Marker2D : MonoBehaviour
{
	public enum ViewMode
	{
		ISSUE,
		CLASH_SINGLE,
		CLASH_MULTI,
	}

	[SerializeField]
	public iGUIElement container;
	[SerializeField]
	public iGUIElement dragArea;
	[SerializeField]
	public iGUIElement scaleContainer;
	[SerializeField]
	Texture2D shadowIssue;
	[SerializeField]
	Texture2D baseIssue;
	[SerializeField]
	Texture2D shadowClash;
	[SerializeField]
	Texture2D baseClash;
	[SerializeField]
	Texture2D clashIconSingle;
	[SerializeField]
	Texture2D clashIconMultiple;
	[SerializeField]
	public ui.common.Element shadowElem;
	[SerializeField]
	public ui.common.Element icon;
	[SerializeField]
	public ui.common.Element icon2;

	Coroutine scaleRoutine;

	public bool visible
	{ get { return container.enabled; } }

	public void SetEnabled(bool enabled)
	{
		container.setEnabled(enabled);
	}

	public void RefreshViewMode(ViewMode mode)
	{
		switch (mode)
		{
			case ViewMode.ISSUE:
				shadowElem.Style.normal.background = shadowIssue;
				icon.Style.normal.background = baseIssue;
				break;
			case ViewMode.CLASH_SINGLE:
				shadowElem.Style.normal.background = shadowClash;
				icon.Style.normal.background = baseClash;
				icon2.Style.normal.background = clashIconSingle;
				break;
			case ViewMode.CLASH_MULTI:
				shadowElem.Style.normal.background = shadowClash;
				icon.Style.normal.background = baseClash;
				icon2.Style.normal.background = clashIconMultiple;
				break;
		}
		// icon2 is shown only in the clash modes; in ISSUE mode its background is left unchanged
		// but the element is hidden.
		icon2.setEnabled(mode != ViewMode.ISSUE);
	}



	const float SCALE_UP_TIME = 1.0f;

	public void StartScaleAnimation()
	{
		scaleRoutine = StartCoroutine(Scale(1f, 1.2f));
	}
	public void StopScaleAnimation()
	{
		// Without a running pulse this does nothing, so the scale is not reset.
		if (scaleRoutine != null)
		{
			StopCoroutine(scaleRoutine);
			scaleRoutine = null;
			SetScale(1f);
			container.refreshRect();
		}
	}


	public IEnumerator Scale(float scaleFrom, float scaleTo)
	{
		var duration = SCALE_UP_TIME;

		// The loop never ends by itself; only StopCoroutine stops it.
		while (true)
		{
			var animTimeLeft = duration;
			while (animTimeLeft > 0)
			{
				animTimeLeft -= Time.deltaTime;
				// Progress goes from 0 to 1 as time runs out. On the last frame it can go slightly
				// past 1, so the exact end scale is set after the loop.
				float size = easeInOutCubic(scaleFrom, scaleTo, 1f - animTimeLeft / duration);
				SetScale(size);
				yield return null;
			}
			SetScale(scaleTo);
			animTimeLeft = duration;
			while (animTimeLeft > 0)
			{
				animTimeLeft -= Time.deltaTime;
				float size = easeInOutCubic(scaleTo, scaleFrom, 1f - animTimeLeft / duration);
				SetScale(size);
				yield return null;
			}
			SetScale(scaleFrom);
			// Holds the rest scale for one frame before the next pulse.
			yield return null;
		}
	}

	private void SetScale(float scale)
	{
		container.setScale(scale);
	}

	public IEnumerator Jump()
	{

		// The start position is captured once, and every frame sets the position to it minus the
		// current height offset.
		var pos = container.positionAndSize.position;

		var time1 = 0.4f;
		var height1 = 25f;
		var time2 = 0.25f;
		var height2 = 10f;

		// Two bounces: 25 over 0.4 seconds up and 0.4 down, then 10 over 0.25 seconds each way,
		// about 1.3 seconds in total.
		float height = height1;
		float animTime = time1;

		float animTimeLeft = animTime;
		while (animTimeLeft > 0)
		{
			animTimeLeft -= Time.deltaTime;
			float h = easeOutCubic(0, height, 1f - animTimeLeft / animTime);
			container.setPosition(pos - new Vector2(0, h));
			yield return null;
		}
		animTime = time1;
		animTimeLeft = animTime;
		while (animTimeLeft > 0)
		{
			animTimeLeft -= Time.deltaTime;
			float h = easeInCubic(height, 0, 1f - animTimeLeft / animTime);
			container.setPosition(pos - new Vector2(0, h));
			yield return null;
		}
		// Snaps back to the exact start after each bounce, because the last frame's progress can
		// overshoot.
		container.setPosition(pos);
		height = height2;
		animTime = time2;
		animTimeLeft = animTime;
		while (animTimeLeft > 0)
		{
			animTimeLeft -= Time.deltaTime;
			float h = easeOutCubic(0, height, 1f - animTimeLeft / animTime);
			container.setPosition(pos - new Vector2(0, h));
			yield return null;
		}
		animTime = time2;
		animTimeLeft = animTime;
		while (animTimeLeft > 0)
		{
			animTimeLeft -= Time.deltaTime;
			float h = easeInCubic(height, 0, 1f - animTimeLeft / animTime);
			container.setPosition(pos - new Vector2(0, h));
			yield return null;
		}
		container.setPosition(pos);
	}

	/// <summary>
	/// Slow start, fast finish: for a 25 to 0 fall at progress 0.5, -25 × 0.125 + 25 gives 21.875.
	/// </summary>
	float easeInCubic(float start, float end, float value)
	{
		end -= start;
		return end * value * value * value + start;
	}

	float easeOutCubic(float start, float end, float value)
	{
		// Shifting progress to range -1 to 0 gives a fast start: at 0.5 for a 0 to 25 rise, 25 ×
		// (−0.125 + 1) gives 21.875.
		value--;
		end -= start;
		return end * (value * value * value + 1) + start;
	}

	static float easeInOutCubic(float start, float end, float value)
	{
		// Progress is doubled so each half uses its own cubic. From 1 to 1.2, progress 0.25 gives
		// 1.0125 and progress 0.75 gives 1.1875.
		value /= .5f;
		end -= start;
		if (value < 1) return end / 2 * value * value * value + start;
		value -= 2;
		return end / 2 * (value * value * value + 2) + start;
	}
}
