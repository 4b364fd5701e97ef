/*
 * Names the client states from uninitialized through connecting, authenticating and joining to
 * leaving and disconnected.
 */
namespace amazon.lib.Notifier
{
    public enum ClientState
    {
        Uninitialized,
        Connecting,
        Connected,
        Authenticating,
        JoinedLobby,
        Joining,
        Joined,
        Leaving,
        Disconnecting,
        Disconnected
    }
}
