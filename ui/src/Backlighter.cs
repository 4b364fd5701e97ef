/*
 * Brightens the material colours of one renderer at a time and later writes the saved colours
 * back. Backlight records a target and a countdown, or applies the brightening at once when the
 * delay is zero. Update runs the countdown only while Active holds and applies the brightening
 * once it reaches zero. The original colours go into one backup array indexed like the lit
 * renderer's materials, so lighting a new renderer first restores the old one.
 */
using aux;
using application.logic;

using UnityEngine;

public class Backlighter : MonoBehaviour
{
	public static Backlighter Instance { get { return aux.Singleton<Backlighter>.Instance; } }
	private Renderer backlighted;
	private Renderer target;

	private float delay;

	private Color[] colorBackup;

	public float colorMultiplier = 1.8f;
	public Color colorOffset = new Color(1.8f, 1.8f, 1.8f);
	public float colorThreshold = 0.2f;
	public float alphaColorModifier = 0.5f;
	public float appearenceDelay = 0.3f;

	public void Backlight(Renderer target)
	{
		Backlight(target, appearenceDelay);
	}

	public void Backlight(Renderer _target, float appearenceDelay)
	{
		// The requested renderer is already lit and current, so there is nothing to do.
		if (backlighted == _target && target == _target)
		{
			return;
		}

		bool immediateEmbed = Mathf.Approximately(appearenceDelay, 0f);

		// Repeating a request that is still pending with a delay does not restart its countdown.
		if (target == _target && immediateEmbed == false)
		{
			return;
		}

		target = _target;
		delay = appearenceDelay;

		if (immediateEmbed)
		{
			BacklightImpl(target);
		}
	}

	public void Restore()
	{
		Restore(true);
	}

	public void Restore(bool checkActive)
	{
		target = null;

		// This parses as (checkActive && !Active) || backlighted == null. The target is cleared
		// before the check, so a pending request is cancelled even when nothing gets restored.
		if (checkActive && !Active || backlighted == null)
		{
			return;
		}

		Restore(backlighted.materials);

		backlighted = null;
	}

	private void Update()
	{
		if (!Active)
		{
			if (!AcceptableState)
			{
				Restore();
			}

			return;
		}

		// Once the countdown is done, a changed target is applied; a null target only restores the
		// previous renderer.
		if (target != backlighted && Mathf.Approximately(delay, 0f))
		{
			BacklightImpl(target);
		}

		// A remainder below zero is snapped to zero, so the brightening lands on the following
		// frame.
		if (!Mathf.Approximately(delay, 0f))
		{
			if (delay > 0f)
			{
				delay -= Time.deltaTime;
			}
			else
			{
				delay = 0f;
			}
		}
	}

	public static bool AcceptableState
	{
		get
		{
			return Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SCENE_SCREEN || Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.OBJECT_INFO_SCREEN;
		}
	}

	public bool Active {
		get {
			return enabled && Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SCENE_SCREEN;
		}
	}

	// Private

	void BacklightImpl(Renderer target)
	{
		if (backlighted != null)
		{
			Restore(backlighted.materials);
		}

		backlighted = target;

		if (backlighted == null)
		{
			return;
		}

		Backlight(backlighted.materials);
	}

	Color Backlight(Color value)
	{
		var result = value;

		// RGB is scaled and alpha is kept. For example, (0.2, 0.3, 0.1) becomes (0.36, 0.54,
		// 0.18), which sums to 1.08, so no offset is added. Black stays below the 0.2 threshold
		// and gains the offset to (1.8, 1.8, 1.8).
		result.r = result.r * colorMultiplier;
		result.g = result.g * colorMultiplier;
		result.b = result.b * colorMultiplier;

		if (result.r + result.g + result.b < colorThreshold)
		{
			result.r = result.r + colorOffset.r;
			result.g = result.g + colorOffset.g;
			result.b = result.b + colorOffset.b;
		}

		return result;
	}

	void Backlight(Material[] materials)
	{
		if (materials == null || materials.Length == 0)
		{
			return;
		}

		// There is one slot per material. Slots for materials without _Color stay default and are
		// skipped again on restore.
		colorBackup = new Color[materials.Length];

		for (int i = 0; i < materials.Length; i++)
		{
			var material = materials[i];

			if (material.HasProperty("_Color") == false)
			{
				continue;
			}

			colorBackup[i] = material.color;
			material.color = Backlight(material.color);
		}
	}

	void Restore(Material[] materials)
	{
		// Colours are written back only when the material count matches the backup that was taken.
		if (materials == null || colorBackup == null || materials.Length != colorBackup.Length)
		{
			return;
		}

		for (int i = 0; i < materials.Length; i++)
		{
			var material = materials[i];

			if (material.HasProperty("_Color") == false)
			{
				continue;
			}

			material.color = colorBackup[i];
		}
	}
}
