using UnityEngine;
using iGUI;

/// <summary>
/// Toggle button.
/// Element has different exture and text for each state.
/// </summary>
public class iGUIToggleButton : iGUIButton
{
	/// <summary>
	/// Element has different textures and text for each state.
	/// </summary>
	[System.Serializable]
	public class ToggleState
	{
		/// <summary>
		/// Normal state texture
		/// </summary>
		public Texture2D normalBackground;

		/// <summary>
		/// Hover state texture
		/// </summary>
		public Texture2D hoverBackground;

		/// <summary>
		/// Active state texture
		/// </summary>	
		public Texture2D activeBackground;

		/// <summary>
		/// A text of this state
		/// </summary>
		public string text;

		/// <summary>
		/// An action by click in this state
		/// </summary>
		public iGUIAction onClick;
	};

    private int _currentState;

	/// <summary>
	/// An array of states, the index of the state corresponds to the state index
	/// </summary>
	public ToggleState [] toggleStates;

	public int CurrentState
	{
        get 
        {
            return _currentState;
        }

        set
        {
            _currentState = value;
            // Out-of-range values are still stored, so the getter can return an index that has no
            // state; the visuals only change for a valid index, and the state's onClick action is
            // not run here.
            if (_currentState >= 0 && toggleStates != null && toggleStates.Length > _currentState)
            {
                Set(toggleStates[_currentState]);
            }
        }
	}

	private void Start()
	{
		clickCallback += clickCallbackImplemetation;
        // Applies the initial state once at start, which also runs that state's onClick action.
        if (_currentState >= 0 && toggleStates != null && toggleStates.Length > _currentState)
        {
            Apply(toggleStates[_currentState]);
        }
	}

	private void clickCallbackImplemetation(iGUIElement caller) 
	{
        // An invalid current index disables cycling entirely instead of being reset to zero.
        if (_currentState < 0 || toggleStates == null || toggleStates.Length <= _currentState)
        {
            return;
        }

        // Cycles through all states and wraps, e.g. with 3 states the index goes 2 -> 0.
        _currentState ++;		
        _currentState %= toggleStates.Length;
		
        Apply(toggleStates[_currentState]);
	}
	
	private void Apply(ToggleState state) 
	{
		// Visuals are set before the action runs, so the action sees the new state's texture and
		// text.
		Set(state);
		
		if(state == null)
			return;
		
		iGUIAction action = state.onClick;
		if(action == null)
			return;
		
		action.startActRoutine(this);
	}
	
	private void Set(ToggleState state) 
	{
		if(state == null)
			return;
		
		this.style.normal.background = state.normalBackground;
		this.style.hover.background = state.hoverBackground;
		this.style.active.background = state.activeBackground;
		this.label.text = state.text;
	}
}
