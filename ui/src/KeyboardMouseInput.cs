/*
 * Forwards keyboard, mouse and gamepad events from the Events bus to the camera. InputSubscribe
 * and InputUnsubscribe are the hooks run on enable and disable. Each handler checks IsActive, and
 * all but mouse movement also check input-field focus, before injecting the event into
 * advancedCamera. The mouse wheel is subscribed separately in Start and uses navigation-mode
 * checks instead.
 */
using UnityEngine;
using aux;
using application.logic;
using iGUI;
using InteractiveCamera;

public class KeyboardMouseInput : StandalongPlatfornInput
{
	protected override void InputSubscribe()
	{
        Events.Subscribe<MouseMove>		            ( OnMouseMove					);
        Events.Subscribe<KeyboardButtonsHolded>		(OnKeyboardButtonsHolded		);
        Events.Subscribe<KeyboardButtonsUp>			(OnKeyboardButtonsUp			);
        Events.Subscribe<GamepadButtonsHolded>		(OnGamepadButtonsHolded			);
        Events.Subscribe<GamepadButtonsUp>			(OnGamepadButtonsUp				);
		// MovementAxis and MovementAxisGamepad share one method name. The overload is picked by
		// event type, so keyboard and gamepad axes reach different inject methods.
		Events.Subscribe<MovementAxis>				(OnMovementAxisHolded			);
		Events.Subscribe<LookAxis>					(OnLookAxisHolded				);
		Events.Subscribe<MovementAxisGamepad>		(OnMovementAxisHolded			);
		Events.Subscribe<LookAxisGamepad>			(OnLookAxisHolded				);
	}
	
	protected override void InputUnsubscribe()
	{
        Events.Unsubscribe<MouseMove>		        (OnMouseMove					);
        Events.Unsubscribe<KeyboardButtonsHolded>	(OnKeyboardButtonsHolded		);
        Events.Unsubscribe<KeyboardButtonsUp>	    (OnKeyboardButtonsUp			);
        Events.Unsubscribe<GamepadButtonsHolded>	(OnGamepadButtonsHolded			);
        Events.Unsubscribe<GamepadButtonsUp>		(OnGamepadButtonsUp				);
        Events.Unsubscribe<MovementAxis>			(OnMovementAxisHolded			);
        Events.Unsubscribe<LookAxis>				(OnLookAxisHolded				);
		Events.Unsubscribe<MovementAxisGamepad>		(OnMovementAxisHolded			);
		Events.Unsubscribe<LookAxisGamepad>			(OnLookAxisHolded				);
	}

	/// <summary>
	/// Only forwards to base, which caches advancedCamera.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
	}

    protected override void Start()
    {
        base.Start();

        // Added once here rather than in InputSubscribe, so it is not removed on disable.
        // OnMouseWheel has no IsActive check, so wheel zoom is gated only by the checks inside it.
        Events.Subscribe<MouseWheel>(OnMouseWheel);
    }

    private void OnMouseWheel(MouseWheel ev)
    {
        // In navigation mode the wheel is always forwarded. Otherwise it is ignored when
        // Scene.vimRoot is null, when the pointer is over a GUI element, when an input field has
        // focus, or when the state is not navigation-compatible.
        if (!NavigationManager.IsThisNavigationMode)
        {
            if (Scene.vimRoot == null || iGUIHelper.IsMouseOverAnyElement || UIHelper.IsSomeInputFieldFocused)
                return;
            if (!NavigationManager.IsThisNavigationCompatibleState)
                return;
        }

        advancedCamera.InjectMouseWheel(ev);
    }

    private void OnMouseMove( MouseMove ev )
    {
        // Mouse movement is not filtered by input-field focus, unlike the other handlers.
        if (!IsActive)
        {
            return;
        }
        
        advancedCamera.InjectMouseMove( ev );
    }
    
    private void OnGamepadButtonsUp(GamepadButtonsUp ev)
    {
        if (!IsActive)
            return;
        if (UIHelper.IsSomeInputFieldFocused)
            return;

        advancedCamera.InjectGamepadButtonsUp( ev );
    }
    
    private void OnGamepadButtonsHolded(GamepadButtonsHolded ev)
    {
        if (!IsActive)
            return;
        if (UIHelper.IsSomeInputFieldFocused)
            return;

        advancedCamera.InjectGamepadButtonsHolded( ev );
    }

	private void OnKeyboardButtonsHolded(KeyboardButtonsHolded ev)
    {
        if (!IsActive)
            return;
        // Skips events while an input field has focus, so typing text does not also move the
        // camera.
        if (UIHelper.IsSomeInputFieldFocused)
            return;
        
        advancedCamera.InjectKeyboardButtonsHolded( ev );
    }

    private void OnKeyboardButtonsUp(KeyboardButtonsUp ev)
    {
        if (!IsActive)
            return;
        if (UIHelper.IsSomeInputFieldFocused)
            return;

        advancedCamera.InjectKeyboardButtonsUp( ev );
    }

	private void OnMovementAxisHolded( MovementAxis e )
    {

        if (!IsActive)
            return;
        if (UIHelper.IsSomeInputFieldFocused)
            return;

        advancedCamera.InjectMovementAxis( e );
    }

	private void OnLookAxisHolded( LookAxis e )
    {
        if (!IsActive)
            return;
        if (UIHelper.IsSomeInputFieldFocused)
            return;
        
        advancedCamera.InjectLookAxis( e );
    }
	
	private void OnMovementAxisHolded( MovementAxisGamepad e )
    {

        if (!IsActive)
            return;
        if (UIHelper.IsSomeInputFieldFocused)
            return;

        advancedCamera.InjectMovementAxisGamepad( e );
    }

	private void OnLookAxisHolded( LookAxisGamepad e )
    {
        if (!IsActive)
            return;
        if (UIHelper.IsSomeInputFieldFocused)
            return;
        
        advancedCamera.InjectLookAxisGamepad( e );
    }
}
