/*
 * Scene-wide singleton that tracks which text control has keyboard focus and which control id is
 * hot. Setting FocusedControl also sets HotControl to the control's Id, or 0 when focus is
 * cleared, raises the change events and switches IME composition on while an input field is
 * focused. Start hooks IsInputFieldFocused into the EventSystem so a focused, writable text
 * control counts as a focused input field there.
 */
using System;
using UnityEngine;
using ui.text;
using UnityEngine.EventSystems;

namespace ui.common
{
	public sealed class FocusManager : MonoBehaviour
	{
	    public static FocusManager Instance { get { return aux.Singleton<FocusManager>.Instance; } }
	    /// <summary>
	    /// Starts at -1 rather than 0, so the first clear of focus, which sets 0, still raises
	    /// HotControlChanged.
	    /// </summary>
	    private int _hotControl = -1;

	    private TextControl _focusedControl;

		public event Action<TextControl, TextControl> OnFocusedControlChanged;

		public TextControl FocusedControl
		{
			get { return _focusedControl; }
			set
			{
				if (_focusedControl == value)
					return;

				var oldControl = _focusedControl;
				_focusedControl = value;
				HotControl = (_focusedControl != null) ? _focusedControl.Id : 0;

				if (OnFocusedControlChanged != null)
					OnFocusedControlChanged(oldControl, _focusedControl);

				// Checked after the handlers have run, so the IME mode reflects any focus changes
				// they made.
				if (UIHelper.IsSomeInputFieldFocused)
				    Input.imeCompositionMode = IMECompositionMode.On;
				else
				    Input.imeCompositionMode = IMECompositionMode.Auto;
			}
		}

		public bool IsInputFieldFocused()
		{
			return (FocusedControl != null) && !FocusedControl.readOnly;
		}

		private void Start()
		{
			EventSystem.IsExternalInputFieldFocusedCallback += IsInputFieldFocused;
		}

		public int KeyboardControl
		{
			get { return (FocusedControl != null) ? FocusedControl.Id : 0; }
		}

		public event Action<int, int> HotControlChanged;

	    public int HotControl
		{
			get { return _hotControl; }
			set
			{
				if (_hotControl == value)
					return;

				var oldControl = _hotControl;
				_hotControl = value;

				if (HotControlChanged != null)
					HotControlChanged(oldControl, _hotControl);
			}
		}

	}
}
