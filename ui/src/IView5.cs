/// <summary>
/// Recyclable view: repaint at a y position, event reset, and a reparent-on-recycle flag.
/// </summary>
public interface IView5
{
    void ResetEvents();
    void Repaint(float y);
    bool reparentOnRecycle { get; }
}
