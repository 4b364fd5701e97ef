/*
 * Presents a toggle button, its label and an indicator element as one selectable filter option
 * carrying an ID. Clicks on the toggle are forwarded to onClick subscribers, while Toggle switches
 * the state between 0 and 1 and enables the indicator only when the state is 1.
 */
using System;
using UnityEngine;
using iGUI;
using ui.text;
using aux;

public class ObjectsRadioFilter : MonoBehaviour
{
		[NonSerialized]
		public iGUIElement container;

		public iGUIToggleButtonController toggle;
		public iGUIElement pipka;
		public iGUILabel label;

		/// <summary>
		/// Exposes the private event; because that event starts with an empty delegate, raising it
		/// with no subscribers does not throw.
		/// </summary>
		public event Action onClick
		{
			add { clicked += value; }
			remove { clicked -= value; }
		}

		private event Action clicked = delegate {};

		public string text
		{
			get { return label.label.text; }
		}

		void Awake ()
		{
				container = GetComponent<iGUIElement> ();
				toggle.clickCallback2 += new Action<iGUIToggleButtonController> (OnClick);
		}

		void OnClick (iGUIToggleButtonController btn)
		{
			clicked();
		}

		public void Toggle()
		{
				toggle.CurrentState = toggle.CurrentState == 1 ? 0 : 1;
				pipka.setEnabled(toggle.CurrentState == 1);
		}

		public bool CurrentState
		{
			get
			{
				return toggle.CurrentState == 1;
			}
		}

		public Guid ID { get; private set; }

		public void Init (string text, Guid id)
		{
			label.label.text = text;
			ID = id;
		}
}
