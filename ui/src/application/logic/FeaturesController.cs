/*
 * Keeps the current application screen as a state machine whose changes subscribers can veto.
 * Setting CurrentState runs every ChangeValidators handler, may push the old state onto a history
 * stack, then assigns the new state and raises CurrentStateChanged. RevertState pops the history
 * back to the first state that still passes validation. After each project load the history is
 * reset.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using common;
using aux;
using ralveto;

namespace application.logic {

    public sealed class FeaturesController : MonoBehaviour, IFiniteStateMachine<ScreensEnum> {
		public static FeaturesController Instance { get { return aux.Singleton<FeaturesController>.Instance; } }
		////////////////////////////////////////////////////
		///===      EVENTS     ====///
		////////////////////////////////////////////////////
		public event Func<ScreensEnum, ScreensEnum, bool> UpdateHistoryValidators;
		/// <summary>
		/// A change goes ahead only if every handler returns true.
		/// </summary>
		public event Func<ScreensEnum, ScreensEnum, bool> ChangeValidators;
		public event Action<ScreensEnum, ScreensEnum>     CurrentStateChanged;

		////////////////////////////////////////////////////
		///===     PROPERTIES  ===///
		////////////////////////////////////////////////////
        ScreensEnum _state;
		public ScreensEnum CurrentState
		{
			get { return _state; }
			// Rejected or same-state assignments are dropped silently.
			set
			{
				if (_state == value)
					return;

				if(!IsChangeValid(_state,value))
					return;

				if(NeedUpdateHistory(_state,value))
					history.Push(_state);
				
				CurrentStateWithoutBackup = value;
			}
		}


		////////////////////////////////////////////////////
		///===       METHODS    ===///
		////////////////////////////////////////////////////
		public bool ChangeCurrentState(ScreensEnum to)
		{
			// The assignment is attempted even when invalid; the setter drops it again, and the
			// warning plus the return value report the result.
			bool isValid = IsChangeValid(CurrentState, to);

			if(!isValid)
				Debug.LogWarning("changing is not valid: "+CurrentState+" => "+to);

			CurrentState = to;

			return isValid;
		}

		public bool IsChangeValid(ScreensEnum to)
		{
			return IsChangeValid(CurrentState, to);
		}
		
		public bool IsChangeValid(ScreensEnum from, ScreensEnum to)
		{		
			if(from == to)
				return false;
			
			if(ChangeValidators == null)
				return true;
			
			// Invoking a multicast Func directly returns only the last handler's result, so each
			// handler is called in turn, and the first false stops the loop.
			foreach(var d in ChangeValidators.GetInvocationList())
			{
				var h = (Func<ScreensEnum, ScreensEnum, bool>)d;
				if(!h(from, to))
					return false;
			}
			
			return true;
		}
		
		public bool NeedUpdateHistory(ScreensEnum from, ScreensEnum to)
		{
			if(from == to)
				return false;
			
			// Leaving a message box, modal, progress or navigation-mode screen never records it,
			// so going back skips these overlays.
			if(_state == ScreensEnum.MEASSAGE_BOX || _state == ScreensEnum.MODAL_BOX || _state == ScreensEnum.MODAL_SCREEN || _state == ScreensEnum.PROGRESS_SCREEN || _state == ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN )
				return false;
			
			if(UpdateHistoryValidators == null)
				return true;
			
			foreach(var d in UpdateHistoryValidators.GetInvocationList())
			{
				var h = (Func<ScreensEnum, ScreensEnum, bool>)d;
				if(!h(from, to))
					return false;
			}
			
			return true;
		}


		/// <summary>
		/// Set-only path that skips validation and history. It is used by the CurrentState setter
		/// and by RevertState.
		/// </summary>
		ScreensEnum CurrentStateWithoutBackup
		{
			set
			{
				if(_state == value)
					return;
				
				var prevState = _state;
				_state = value;

                Debug.LogWarning("Logic changes state: "+prevState + " => "+_state);

				if(CurrentStateChanged != null)
					CurrentStateChanged (prevState, _state);
			}
		}

		////////////////////////////////////////////////////
		///===  HISTORY    ===///
		////////////////////////////////////////////////////
		Stack<ScreensEnum> history = new Stack<ScreensEnum>();
		void PrintHistory()
		{
			string s = "logic hystory:";
			// A stack enumerates from the top, so the most recent state is printed first.
			foreach(var i in history)
				s += "\n    state: "+i;
			Debug.Log(s);
		}

		void ClearHistory()
		{
			history.Clear();
		}

		public bool RevertState()
		{
			if(history.Count == 0)
			{
				Debug.LogWarning("History is empty! Try to revert to nonexistant state!");
				return false;
			}
			
			bool isValid = false;
			// Entries that fail validation are popped and discarded. If none passes before the
			// stack empties, the method returns false.
			while(!isValid)
			{
				var to = history.Pop();
				if(IsChangeValid(CurrentState, to))
				{
					CurrentStateWithoutBackup = to;
					isValid = true;
				}

                if(!isValid && history.Count <= 0)
                    return false;
			}

            return true;
		}


		////////////////////////////////////////////////////
		///===    MONODEVELOP   ===///
		////////////////////////////////////////////////////
        void Awake()
        {
            // The last push is on top. From SCENE_SCREEN, the first revert pops SCENE_SCREEN,
            // which fails because from equals to, then lands on PROJECTS_GALLERY_SCREEN unless a
            // validator refuses it.
            ProjectOpener.Instance.AfterLoad += (Project project) => {
                ClearHistory();
                history.Push(ScreensEnum.INITIALIZATiON);
                history.Push(ScreensEnum.PROJECTS_GALLERY_SCREEN);
                history.Push(ScreensEnum.SCENE_SCREEN);
            };
        }
    }
}
