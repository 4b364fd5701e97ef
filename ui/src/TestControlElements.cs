/*
 * Connects four Element buttons in Start. Three of them build a sample user, ask
 * NotificationBuilder for a control-request, user-online or new-session notification, and add it
 * to notifViewer. The fourth button shows or hides the collaboration admin panel.
 */
using amazon.lib;
using application.logic;
using aux;
using ui.common;
using ui.screens;
using UnityEngine;
using ralveto;

public class TestControlElements : MonoBehaviour
{
    public Element RequestControl;
    public Element RequestOnline;
    public Element RequestNewSession;
    public Element ShowAdminPanel;
    public ui.common.Screen CameraShareScreen;
    public GameObject cameraShareUserElement;

    public notifications.NotificationViewer notifViewer;

    /// <summary>
    /// Starts as true, so the first click sets the panel's Visible to false and the second sets it
    /// back to true.
    /// </summary>
    private bool showAdminPanel = true;
	private void Start ()
	{
        // Each Element field is dereferenced here, so all four must be assigned before Start runs.
        RequestControl.clickCallback += OnRequestControl;
        RequestOnline.clickCallback += OnRequestOnline;
        RequestNewSession.clickCallback += OnRequestNewSession;
        ShowAdminPanel.clickCallback += OnShowAdminPanel;
    }

    void OnRequestControl()
    {
        // A new fixed user is built on every click, so repeated clicks add repeated, identical
        // notifications.
        amazon.lib.Notifier.NetworkUser u = new amazon.lib.Notifier.NetworkUser(2.ToString(), "Alex", "Morgan ", null, null);
        {

            NotificationModel notificationRequest = Singleton<NotificationBuilder>.Instance.BuildRequestControlNotification(u);
            notifViewer.AddNotification(notificationRequest);
        }

    }

    void OnRequestOnline()
    {
        amazon.lib.Notifier.NetworkUser u = new amazon.lib.Notifier.NetworkUser(3.ToString(), "Alex", "Taylor ", null, null);
        {

            NotificationModel notificationRequest = Singleton<NotificationBuilder>.Instance.BuildUserOnlineNotification(u);
            notifViewer.AddNotification(notificationRequest);
        }
    }

    void OnRequestNewSession()
    {
        amazon.lib.Notifier.NetworkUser u = new amazon.lib.Notifier.NetworkUser(0.ToString(), "Alex", "Jordan ", null, null);
        {

            NotificationModel notificationRequest = Singleton<NotificationBuilder>.Instance.BuildUserStartedNewSessionNotification(u);
            notifViewer.AddNotification(notificationRequest);
        }
    }

    void OnShowAdminPanel()
    {
        // The panel is set from this local flag, not read back from the panel itself.
        showAdminPanel = !showAdminPanel;
        Singleton<collaboration.iGUICollaborationAdminPanelWindow>.Instance.Visible = showAdminPanel;
    }
}
