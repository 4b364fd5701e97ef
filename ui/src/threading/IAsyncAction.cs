/*
 * Split async call: BeginInvoke returns a trackable process, and EndInvoke returns the T result.
 */
namespace threading
{
    public interface IAsyncAction < T >
    {
        IAsyncProcess BeginInvoke();
        T EndInvoke();
    }
}
