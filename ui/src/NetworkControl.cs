/*
 * Relays Unity's Update and LateUpdate, plus the quit event subscribed in Start, to the current
 * network client. Each call is skipped while the client is null, which includes when the shared
 * base instance is not a NetworkClient.
 */
using aux;
using UnityEngine;
using amazon.lib.Notifier;

public sealed class NetworkControl : MonoBehaviour
{
    public static NetworkControl Instance { get { return aux.Singleton<NetworkControl>.Instance; } }
    public NetworkClient Client { get { return NetworkBaseClient.Instance as NetworkClient; } }
    public void Start()
    {
        Singleton<ApplicationQuitter>.Instance.OnQuit += OnAppQuit;
    }
    public void Update()
    {
        if ( Client != null ) Client.Update();
    }
    public void LateUpdate()
    {
        if ( Client != null ) Client.LateUpdate();
    }
    public void OnAppQuit()
    {
        if ( Client != null )
            Client.OnApplicationQuit();
    }
}
