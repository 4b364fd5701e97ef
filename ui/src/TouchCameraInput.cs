/*
 * Feeds touch movement and rotation axis events to the camera: movement goes to the advanced
 * camera, rotation to each MouseLookAdvanced in the children. It is enabled on wake-up, and on a
 * change to the ruler, section cut, scene or track recorder screen, only when debug mouse mode is
 * on or the platform is touchable; a change to any other screen disables it.
 */
using application.logic;

/// <summary>
/// Controls the camera by touch.
/// </summary>
public sealed class TouchCameraInput : InteractiveCamera.Input
{
    /// <summary>
    /// Collected once in Awake, so look scripts added to the children later receive no rotation.
    /// </summary>
    private MouseLookAdvanced[] lookScripts;

    protected override void Awake()
    {
        base.Awake();
        enabled = aux.Singleton<InputmodeSelector>.Instance.debugMouse || TouchInput.TouchablePlatform;

        lookScripts = GetComponentsInChildren<MouseLookAdvanced>();
    }

    protected override void InputSubscribe()
    {
        Events.Subscribe<MovementAxesChange>(OnMovementAxesChange);
        Events.Subscribe<RotationAxesChange>(OnRotationAxesChange);
    }

    protected override void InputUnsubscribe()
    {
        Events.Unsubscribe<MovementAxesChange>(OnMovementAxesChange);
        Events.Unsubscribe<RotationAxesChange>(OnRotationAxesChange);
    }

    protected override void OnScreenWasChanged(ScreensEnum from, ScreensEnum to)
    {
        if(to == ScreensEnum.RULER_SCREEN ||
            to == ScreensEnum.SECTION_CUT ||
            to == ScreensEnum.SCENE_SCREEN ||
            to == ScreensEnum.TRACK_RECORDER_SCREEN
        )
            enabled = aux.Singleton<InputmodeSelector>.Instance.debugMouse || TouchInput.TouchablePlatform;
        else
            enabled = false;
    }

    public void OnMovementAxesChange(MovementAxesChange ev)
    {
        // Axis events arriving while the input is not active are dropped.
        if(!IsActive)
            return;

        advancedCamera.AddTouchMovement(ev.stateAxes);
    }

    public void OnRotationAxesChange(RotationAxesChange ev)
    {
        if(!IsActive)
            return;

        if(lookScripts == null)
            return;

		foreach (var script in lookScripts)
            script.InjectLookAxisByTouch(ev.stateAxes);
    }
}
