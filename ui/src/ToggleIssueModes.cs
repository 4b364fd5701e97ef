/*
 * Keeps three mode toggle buttons (2D, 3D and markup) in a radio-style group, where ToggleOn
 * checks exactly one and clears the others. Clicks do not change the checked mode themselves; they
 * only raise OnModeClicked, so a listener must call ToggleOn to move the selection.
 */
using iGUI;
using System;
using System.Collections.Generic;
using ui.common;
using UnityEngine;
using ralveto;

/// <summary>
/// Issue topbar/toggle modes.
/// </summary>
public class ToggleIssueModes : MonoBehaviour
{
	public static ToggleIssueModes Instance { get { return aux.Singleton<ToggleIssueModes>.Instance; } }
	[SerializeField]
	Animatable transparencyAnimation;
	public iGUIElement sheetsIndicator, sheetsIndicatorLines, sheetsIndicatorArrow;
	[SerializeField]
	ToggleButton toggle2D, toggle3D, toggleImg;

	/// <summary>
	/// Is ToggleIssue visible?
	/// </summary>
	/// <value><c>true</c> if visible; otherwise, <c>false</c>.</value>
	public bool Visible {
		get {
			// Visibility is stored inverted, as the animation's original state.
			return !transparencyAnimation.OriginalState;
		}
		set {
			transparencyAnimation.OriginalState = !value;
		}
	}

	public enum Mode
	{
		Mode2D = 0,
		Mode3D = 1,
		ModeMarkup = 2
	}

	public event Action<Mode> OnModeClicked;

	Dictionary<Mode, ToggleButton> _toggles;
	Dictionary<Mode, ToggleButton> toggles {
		get {
			// The map is built lazily on first use, and Awake is its first caller through
			// ToggleOn.
			if (_toggles == null) {
				_toggles = new Dictionary<Mode, ToggleButton>();
				_toggles.Add(Mode.Mode2D, toggle2D);
				_toggles.Add(Mode.Mode3D, toggle3D);
				_toggles.Add(Mode.ModeMarkup, toggleImg);
			}
			return _toggles;
		}
	}

	Mode _current = Mode.ModeMarkup;
	public Mode current {
		get {
			return _current;
		}
		private set {
			_current = value;
		}
	}

	void Awake()
	{
		ToggleOn(current);
		foreach (var toggle in toggles) {
			// Each callback reports the mode of its own button.
			var local = toggle;
			local.Value.clickCallback += () => HandleModeClick(local.Key);
		}
	}

	public void ToggleOn(Mode mode)
	{
		current = mode;
		foreach (var kv in toggles) {
			kv.Value.CurrentState = kv.Key == mode ? ToggleButton.State.Check : ToggleButton.State.Clear;
		}
	}

	/// <summary>
	/// Toggles the Mode active state - gray/white.
	/// </summary>
	/// <param name="mode">Mode.</param>
	/// <param name="active">If set to <c>true</c> active.</param>
	public void ToggleActive(Mode mode, bool active)
	{
		toggles[mode].Passive = !active;
	}

	public void ForceRefresh(Mode mode)
	{
		// The click is re-sent for the given mode only when that button reports Active, so
		// listeners can redo their work for that mode.
		if (toggles[mode].Active) {
			HandleModeClick(mode);
		}
	}

	void HandleModeClick(Mode mode)
	{
		if (OnModeClicked != null) {
			OnModeClicked(mode);
		}
	}
}
