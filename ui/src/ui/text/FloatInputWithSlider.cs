/*
 * Couples a text field, an unfolding slider and a two-state toggle into one float editor. Text
 * edits are accepted only if they are empty or parse as a float. Each change stores the parsed
 * number in Value, with empty text counting as 0. Refresh then writes Value back to the field
 * silently and sets the toggle to 1 while the slider is unfolded. The slider's fold and modifier
 * events are forwarded to this component's own events.
 */
using System;
using iGUI;
using UnityEngine;
using ui.common;
using ui.text;

namespace ui.text
{
	[RequireComponent(typeof(ToggleButton))]
	public class FloatInputWithSlider : MonoBehaviour
	{
		public event Action<bool> OnIsUnfoldedWasChandged;
		public event Action<float> OnValueModifierWasChandged;
		public Action<float> OnValueWasChandged;

		private float _value = 0.0f;

		[SerializeField]
		private UnfoldingSlider sliderControl;
		[SerializeField]
		private TextControl inputControl;
		private ToggleButton inputStateControl;

		public IFormatProvider FormatProvider
		{
			get { return inputControl.FormatProvider; }
			set { inputControl.FormatProvider = value; }
		}

		protected virtual void Awake()
		{
			inputStateControl = GetComponent<ToggleButton>();

			inputControl.ShouldChangeValue += (from, to) =>
			{
				float val;
				return string.IsNullOrEmpty(to) || float.TryParse(to, out val);
			};

			inputControl.valueChangeCallback += (e) =>
			{
				var val = 0.0f;

				if (!string.IsNullOrEmpty(inputControl.Value) && !float.TryParse(inputControl.Value, out val))
					return;

				Value = val;
			};

			sliderControl.OnIsUnfoldedWasChandged += FierOnIsUnfoldedWasChandged;
			sliderControl.OnValueModifierWasChandged += FierOnValueModifierWasChandged;
			sliderControl.OnIsUnfoldedWasChandged += (unfolded) => inputStateControl.CurrentState = !unfolded ? 0 : 1;

			inputStateControl.enableCallback += (e) => Refresh();
		}

		protected virtual void Start()
		{
			Refresh();
		}

		private void Refresh()
		{
			// Refresh is skipped while the toggle is hidden. enableCallback reruns it once the
			// toggle is shown, so the field does not keep a stale number.
			if (!iGUIHelper.IsVisible(inputStateControl)) 
				return;

			inputControl.ValueSilent = Value.ToString();
			inputStateControl.CurrentState = !sliderControl.IsUnfolded ? 0 : 1;
		}

		public bool Passive
		{
			set
			{
				inputControl.Passive = value; 
				sliderControl.Passive = value;
				inputStateControl.Passive = value;
			}
		}

		public bool Blocked
		{
			set
			{
				inputControl.Blocked = value;
				inputStateControl.Blocked = value;
				sliderControl.Blocked = value;
			}
		}

		private void FierOnIsUnfoldedWasChandged(bool value)
		{
			if (OnIsUnfoldedWasChandged != null)
				OnIsUnfoldedWasChandged(value);
		}

		private void FierOnValueModifierWasChandged(float value)
		{
			if (OnValueModifierWasChandged != null)
				OnValueModifierWasChandged(value);
		}

		public float Value
		{
			get{ return _value; }
			set { SetValue(value, false); }
		}

		public float ValueSilent
		{
			get{ return _value; }
			set { SetValue(value, true); }
		}

		private void SetValue(float value, bool silent)
		{
			// Values within float tolerance count as unchanged, which means no refresh and no
			// OnValueWasChandged. ValueSilent updates the display without notifying.
			if (Mathf.Approximately(_value, value))
				return;

			_value = value;

			Refresh();

			if (!silent && OnValueWasChandged != null)
				OnValueWasChandged(_value);
		}
	}
}
