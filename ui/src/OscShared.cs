/*
 * Enumerations for Osc receive modes, send modes and remote connection status.
 */
using UnityEngine;

public enum OscReceiveMode
{
    UnicastBroadcast,
    UnicastBroadcastMulticast
}

public enum OscRemoteStatus
{
	Connected,
	Disconnected,
	Unknown
}

public enum OscSendMode
{
    UnicastToSelf,
    Unicast,
    Broadcast,
    Multicast
}
