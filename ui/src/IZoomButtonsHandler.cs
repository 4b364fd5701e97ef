/// <summary>
/// Handlers for zoom in, zoom out and fit buttons.
/// </summary>
public interface IZoomButtonsHandler
{
    void ZoomInHandler();
    void ZoomOutHandler();
    void FitHandler();
}
