/*
 * Persists and restores the cloud login state through PlayerPrefs. Start fills the TextControl
 * with the last saved login and then takes one of two paths. When Web.ShareOnlineMirror is true,
 * it waits for the shared online state and reads the ticket through RevisionControl. Otherwise it
 * subscribes to ticket changes and tries to restore the stored ticket and region. The remember
 * flag, which defaults to true, decides whether the saved values are written or deleted.
 */
using System;
using amazon.lib;
using aux;
using config;
using DorviLin;
using ui.text;
using UnityEngine;
using vim;

[RequireComponent(typeof(TextControl))]
public class LastLoginSaver : MonoBehaviour
{
	public static LastLoginSaver Instance { get { return aux.Singleton<LastLoginSaver>.Instance; } }
	public void SaveRememberMe()
	{
        // Stored as 1 or 0. Start reads it back with a default of 1, so a missing key means
        // remember.
        PlayerPrefs.SetInt(keyRememberMe, remember ? 1 : 0);
	}
    public void SaveLastUser(string login, string email)
    {
		SaveRememberMe();
		if(remember)
		{
            PlayerPrefs.SetString(keyCloudLastLogin, login);
            PlayerPrefs.SetString(keyCloudLastEmail, email);
		}
		else
		{
			PlayerPrefs.DeleteKey(keyCloudLastLogin);
			PlayerPrefs.DeleteKey(keyCloudLastEmail);
			PlayerPrefs.DeleteKey(keyCloudLastRegion);
		}
    }
	public void SaveLastAuthentication(ITicket ticket, ServerNode region)
	{	
        bool noobies = true;
        // Returns when Web.ShareOnlineMirror is true. In that mode Start restores the ticket
        // through RevisionControl.ReadTicket and never reads these keys.
        if(Web.ShareOnlineMirror == noobies) {
            return;
        }

        SaveRememberMe();
		if(!remember)
		{
			return;
		}
        // A null ticket, or an enterprise user still marked pending, clears the stored ticket and
        // region instead of saving them.
        if (null != ticket && !(HostApp.IsEnterprise && UserInfo.CurrentUser.pending))
        {
            PlayerPrefs.SetString(keyCloudLastTicket, ticket.Value);
            PlayerPrefs.SetString(keyCloudLastRegion, TypeHelper.ToJson(region));
        }
        else
        {
			PlayerPrefs.DeleteKey(keyCloudLastTicket);
			PlayerPrefs.DeleteKey(keyCloudLastRegion);
        }
	}

    private const string keyRememberMe = "cloud.remember.me";
    private const string keyCloudLastTicket = "cloud.last.ticket.v.4.0";
    private const string keyCloudLastLogin = "cloud.last.login";
    private const string keyCloudLastEmail = "cloud.last.email";
    private const string keyCloudLastRegion = "cloud.last.region";
    private TextControl holder;
    private bool remember = true;

    // Use this for initialization
    void Start()
	{
        bool updateAppsState = true;

        holder = GetComponent<TextControl>();

        if (StartupSettings.IsBinaryConsolidated) {
            return;
        }
        
		string email = PlayerPrefs.GetString(keyCloudLastLogin, string.Empty);
		holder.Value = email;

        if (Web.ShareOnlineMirror == updateAppsState) {

            // Pumps the network client on the calling thread until the shared state arrives. A
            // connection error instead shows an error box whose callback quits the application.
            while (false == Web.SharedOnlineStateUpdated) {
                if (ServiceClient.Singleton.IsErrorConnect) {
                    Debug.LogError("Not found DorviLin");
                    Action<bool> applicationQuitAction = result => {
                        Application.Quit();
                    };
                    string messageText = UserText.GetLocalizedString("Can't launch DorviLin.\nApplication will be terminated.");
                    MessageBoxWindow.Instance.ShowError(applicationQuitAction, messageText);
                    return;
                }
                NetworkControl.Instance.Client.Update();
            }

            bool isTicketRead = RevisionControl.Instance.ReadTicket();

            if (isTicketRead) {
                Debug.Log("Restored ticket: " + UserInfo.CurrentUserEMail);
            }
            else {
                Debug.Log("NOT Restored ticket");
            }

            return;
        }
        
        RevisionControl.Instance.TicketChanged += ticket =>
		{
			SaveLastAuthentication(ticket, RevisionControl.Instance.Region);
			PlayerPrefs.Save();
		};

		// The ticket handler is attached before this check, so tickets issued later still go
		// through SaveLastAuthentication even when nothing is restored now.
		remember = PlayerPrefs.GetInt(keyRememberMe, 1) != 0;
		if(!remember)
		{
			return;
		}
		string ticketValue = PlayerPrefs.GetString(keyCloudLastTicket, string.Empty);
		string regionJson = PlayerPrefs.GetString(keyCloudLastRegion, string.Empty);
		ServerNode region = null;
		if(!string.IsNullOrEmpty(regionJson))
		{
			// A malformed region string is ignored and leaves region null, so the ticket is still
			// restored without a region.
			try
			{
				region = LitJson.JsonMapper.ToObject<ServerNode>(regionJson);
			}
			catch
			{ }
		}
		if (!string.IsNullOrEmpty(ticketValue))
		{
            ResultInfo ri;
            if (RevisionControl.Instance.RestoreTicket(ticketValue, email, region, out ri, string.Empty))
            {
                Debug.Log("Restored ticket: " + email);
            }
            else if (ri.res == Result.AuthenticationFailed)
            {
                SaveLastAuthentication(null, region);
                PlayerPrefs.Save();
            }
		}
	}
}
