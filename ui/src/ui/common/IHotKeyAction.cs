/*
 * Hot key handler with a Priority, invoked with the triggering EventWrapper.
 */
namespace ui.common
{
    public interface IHotKeyAction
    {
        int Priority { get; }
        void Invoke(EventWrapper e);
    }
}
