/// <summary>
/// Multi-touch controller that is active only on the map screen and also accepts touches starting
/// over UI elements.
/// </summary>
public class MapMultiTouchController : MultiTouchController
{
    protected override bool IsActiveOverUIElement
    {
        get
        {
            return true;
        }
    }

    public override bool ControllerIsActive()
    {
        return aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState == application.logic.ScreensEnum.MAP_SCREEN;
    }
}
