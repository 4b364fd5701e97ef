/*
 * Toggle made from separate on and off clicker Elements and on and off view elements, with its
 * state kept in a serialized bool. A click on either clicker only raises clickCallback and does
 * not change the state. SetState, Toggle, On, Off and CurrentState switch which view is enabled
 * and raise CurrentStateChanged with 1 or 0. OnValidate keeps the views matched to the serialized
 * state in the editor.
 */
using UnityEngine;
using System;
using iGUI;

namespace ui.common
{
	/*
		Додано можливість установлювати стартовий стан:
		при OnValidate, будуть синхронізовані iGUIElement reference (viewOn ->enabled = _state)
	*/
	[RequireComponent(typeof(iGUIElement))]
	public class ToggleButton2 : MonoBehaviour
	{
		[SerializeField]
		iGUIElement   container;
		[SerializeField]
		Element clickerOn;
		[SerializeField]
		Element clickerOff;
		[SerializeField]
		iGUIElement   viewOn;
		[SerializeField]
		iGUIElement   viewOff;
		
		[SerializeField]
		bool _state;
		
		Action onClickCallback;
		Action<int> onCurrentStateChanged;
		
		public event Action clickCallback
		{
			add 
			{
				onClickCallback+=value;
			}
			remove 
			{
				onClickCallback-=value;
			}
		}
		
		public event Action<int> CurrentStateChanged
		{
			add 
			{
				onCurrentStateChanged+=value;
			}
			remove 
			{
				onCurrentStateChanged-=value;
			}
		}
		
		void Awake()
		{
			if (container == null)
			{
				container = GetComponent<iGUIElement>();
			}
			
			clickerOn.clickCallback += OnClick;
			// When one element serves as both clickers it is subscribed once, so one click raises
			// one callback.
			if (clickerOn != clickerOff)
				clickerOff.clickCallback+= OnClick;
		}
		
		void OnClick()
		{
			if(onClickCallback!=null)
				onClickCallback();
		}
		
		void OnValidate()
		{
			viewOn.setEnabled(_state);
			viewOff.setEnabled(!_state);
		}
		
		public void SetEnabled(bool enab)
		{
			container.setEnabled(enab);
		}
		
		public bool IsEnabled()
		{
			return container.enabled;
		}
		
		public void Toggle()
		{
			SetState(!_state);
		}
		
		public void SetState(bool on)
		{
			// Setting the same state returns early, with no view update and no event.
			if (_state == on)
			{
				return;
			}
			_state = on;
			viewOn.setEnabled(on);
			viewOff.setEnabled(!on);
			
			if (onCurrentStateChanged != null)
			{
				onCurrentStateChanged(CurrentState);
			}
		}
		
		/// <summary>Values of CurrentState.</summary>
		public static class State
		{
			public const int NotPressed0 = 0, Pressed1 = 1;
		}

		public int CurrentState 
		{
			get { return _state ? 1 : 0; }
			// Any value other than 1 means off; for example, 2 turns the toggle off.
			set { SetState( value == 1 ); }
		}
		
		public void On()
		{
			SetState(true);
		}
		
		public void Off()
		{
			SetState(false);
		}
		
		public bool IsOn
		{
			get
			{
				return _state;
			}	
		}
		
		public bool IsOff
		{
			get
			{
				return !_state;
			}	
		}
	}
}
