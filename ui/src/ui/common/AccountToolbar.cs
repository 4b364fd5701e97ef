/*
 * Drives the account toolbar: the user name, region, online state and a combo box menu. Menu item
 * 0 opens the profile screen, and any other item logs out and shows the login screen. Expanding
 * the menu with no user signed in collapses it and opens the login screen instead. Refresh reloads
 * all three displays. It runs once in Start and again on every ticket change and every connection
 * change.
 */
using UnityEngine;
using ui.text;
using services;
using amazon.lib;
using vim;
using aux;
using application.logic;


namespace ui.common
{
	[RequireComponent(typeof(ComboBox))]
	public sealed class AccountToolbar : MonoBehaviour {
        [SerializeField]
        private Element userTitleElement;
        [SerializeField]
        private Element regionNameElement;
        [SerializeField]
        private ToggleButton onlineIndicatorElement;

        private ComboBox comboBox;

        void Awake () 
		{
			comboBox = GetComponent<ComboBox>();
		}
		void Start () 
		{
            comboBox.Items.OnItemClicked += item =>
            {
                // Item Id 0 is the profile entry. Any other Id starts the asynchronous logout and
                // restores the login screen without waiting for the logout to finish.
                if (item.Id == 0)
                {
                    aux.Singleton<ui.screens.ProfileScreen>.Instance.Minimized = false;
                }
                else
                {  
					Singleton<RevisionControl>.Instance.LogoutAsync();
                    aux.Singleton<ui.screens.LoginScreen>.Instance.Minimized = false;
                }
            };
            comboBox.Items.Holder.clickCallback+=()=>
            {
                comboBox.Expanded = false;
            };
            comboBox.OnExpandedChanged+=(bool expanded)=> 
            {
                // Collapsing the menu, or expanding it while a user exists, is left alone.
                if (expanded == false || UserInfo.CurrentUser!=null)
                    return;

                comboBox.Expanded = false;
                Singleton<ui.screens.LoginScreen>.Instance.Minimized = false;    
            };

			Singleton<RevisionControl>.Instance.TicketChanged+=( ITicket ticket )=>
			{
				Refresh();
			};
			Web.OnConnectionChanged+=(bool isConntected)=>
			{
                Refresh();
            };
            Refresh();
        }
        private void Refresh()
        {
            
            UserInfo user = UserInfo.CurrentUser;   
            if (userTitleElement != null)
            {
                // A signed-in user is shown as the first name plus a space and the last name's
                // first letter, or only the first name when there is no last name. With no user,
                // the log-in text is shown.
                userTitleElement.Title = user!=null? (string.IsNullOrEmpty(user.LastName)?user.FirstName:user.FirstName + " "+ user.LastName[0])  : UserText.LogInTitle;
                userTitleElement.Tooltip= user != null ? user.FullName : UserText.LogInTitle;
            }

            if (regionNameElement != null)
            {
                // Shows nothing when no region is set, otherwise the region's id.
                regionNameElement.Title = Singleton<RevisionControl>.Instance.Region == null ? string.Empty : Singleton<RevisionControl>.Instance.Region.id;
            }

            if (onlineIndicatorElement != null)
            {
                // State 1 means the last connection succeeded and state 0 means it did not.
                onlineIndicatorElement.CurrentState = !Web.LastConnected ? 0 : 1;
            }
        }
    }
}
