/*
 * Keeps an avatar element's image, tooltip and optional online indicator in step with account,
 * ticket and connection events. Avatar changes are subscribed in OnEnable and removed in
 * OnDisable. Connection and ticket changes are subscribed in Start and removed in OnDestroy. Start
 * also applies the current avatar, connection state and user, so the element is correct before any
 * event fires.
 */
using UnityEngine;
using aux;
using amazon.lib;
using vim;
using application.logic;

namespace ui.common
{
    [RequireComponent(typeof(Element))]
	public sealed class AvatarUpdater : MonoBehaviour {
        [SerializeField]
        private ToggleButton onlineIndicator;

        private Element avatar;

        void Awake () 
		{
            avatar = GetComponent<Element>();
        }
		void Start () 
		{
            UpdateAvatar( Singleton<services.AccountController>.Instance.Avatar );
                   
			Web.OnConnectionChanged+=HandleOnConnectionChanged;

            if (onlineIndicator != null)
            {
                // Sets the indicator right away from the last known connection state, without
                // waiting for the next change event.
                HandleOnConnectionChanged(Web.LastConnected);
            }

			Singleton<RevisionControl>.Instance.TicketChanged+=HandleOnTicketChanged;

            HandleOnUserChanged();
        }

        private void HandleOnUserChanged()
        {   
			if(UserInfo.CurrentUser == null)
			{  
				// With no user signed in, the tooltip is the localized "Log In" text, and the
				// element's FullName is passed to Localize.
				avatar.Tooltip = Singleton<Daltalia.Localization.LocalizationImpl>.Instance.Localize("Log In", avatar.FullName);
			}else
			{
            	avatar.Tooltip = UserInfo.CurrentUser.FullName;
			}
        }
        private void HandleOnConnectionChanged(bool online)
        {    
            if (onlineIndicator != null)
            {
                onlineIndicator.CurrentState = !online ? 0 : 1;
            }
        }

        void OnEnable () 
		{
            // OnEnable can run before Start, so the singleton is null-checked before the
            // subscription.
            if (Singleton<services.AccountController>.Instance != null)
            {
                Singleton<services.AccountController>.Instance.AvatarWasChanged += UpdateAvatar;
            }
        }
        void OnDisable () 
		{
            if (Singleton<services.AccountController>.Instance != null)
            {
                Singleton<services.AccountController>.Instance.AvatarWasChanged -= UpdateAvatar;
            }
        }
        void OnDestroy ()
        {
            Web.OnConnectionChanged -= HandleOnConnectionChanged;
            if (Singleton<RevisionControl>.Instance != null)
            {
                Singleton<RevisionControl>.Instance.TicketChanged -= HandleOnTicketChanged;
            }
        }
        private void HandleOnTicketChanged( ITicket ticket )
        {
            HandleOnUserChanged();
        }
        /// <summary>
        /// Releases the previous image's TextureCache use before replacing it and registers a use
        /// for the new one. Any image that is not a Texture2D becomes null, and nothing is
        /// registered for it.
        /// </summary>
        private void UpdateAvatar( UnityEngine.Texture image )
        {
            if (avatar.Image != null)
            {
                TextureCache.UnUse(avatar.Image);
            }
            avatar.Image = image as Texture2D;
            if (avatar.Image != null)
            {
                TextureCache.Use(avatar.Image);
            }
        }
    }
}
