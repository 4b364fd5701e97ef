using aux;
using System;
using UnityEngine;
using ui.text;

namespace ui.common
{
	/// <summary>
	/// Resets the text control button.
	/// </summary>
	[RequireComponent(typeof(Area))]
	public sealed class ResetTextControlAction : MonoBehaviour
	{
		[SerializeField]
		private TextControl textControl;

		private Area button;

		[SerializeField]
		private bool alwaysFocusUfterClear;

		[SerializeField]
		private bool activeOnIOS = true;

		[SerializeField]
		private bool UnfocusedIsInvisible = true;

		/// <summary>
		/// Awake this instance.
		/// </summary>
		private void Awake()
		{
			button = GetComponent<Area>();

			//NB: fix for iOS as we don't have mouse and hotkeys, we need smth to clear our additional fields
			if (Application.platform == RuntimePlatform.IPhonePlayer)
			{
				enabled = activeOnIOS;
			}
		}
		
		/// <summary>
		/// Raises the enable event.
		/// </summary>
		private void OnEnable()
		{
			Subscribe ();
		}

		/// <summary>
		/// Raises the disable event.
		/// </summary>
		private void OnDisable()
		{
			UnSubscribe ();
		}

		/// <summary>
		/// Subscribe this instance.
		/// </summary>
		private void Subscribe()
		{
			button.clickCallback += Action;
			textControl.focusCallback += CheckVisibility;
			textControl.valueChangeCallback += CheckVisibility;
			textControl.unFocusCallback += CheckVisibility;

			textControl.changeAccessibilityCallback += ChangeAccessibilityHandler;			

			// Run once on subscribe so the button state matches text that was entered while
			// disabled.
			CheckVisibility (textControl);
		}

		/// <summary>
		/// Uns the subscribe.
		/// </summary>
		private void UnSubscribe()
		{
			// Must mirror Subscribe exactly, or handlers pile up across enable/disable cycles.
			button.clickCallback -= Action;
			textControl.focusCallback -= CheckVisibility;
			textControl.valueChangeCallback -= CheckVisibility;
			textControl.unFocusCallback -= CheckVisibility;

			textControl.changeAccessibilityCallback -= ChangeAccessibilityHandler;			
		}

		/// <summary>
		/// Action this instance.
		/// </summary>
		private void Action()
		{
            // Clearing the value fires valueChangeCallback, which hides the button again through
            // CheckVisibility.
            textControl.Value = string.Empty;
            if (alwaysFocusUfterClear)
            {
                textControl.focus();
            }
		}

		/// <summary>
		/// Checks the visibility.
		/// </summary>
		/// <param name="element">Element.</param>
		private void CheckVisibility(TextControl element)
		{
			// Shown only when there is text, the control is active, and, unless
			// UnfocusedIsInvisible is off, it has focus.
			button.setEnabled (
				!string.IsNullOrEmpty (element.Value) 
			  && (!UnfocusedIsInvisible || element.Focused) 
			  && element.Active
			);
		}

		private void ChangeAccessibilityHandler(bool isActive)
		{
			CheckVisibility(textControl);
		}
	}
}
