/*
 * Lets the user enter and verify a server URL before it is saved to the current settings. Check
 * starts the Verify coroutine. Verify disables the apply button, which shows the indicator, clears
 * the error and blocks the field, then asks Web.CheckServerUrl to test the URL. Apply receives the
 * result, re-enables the button, and either stores the URL and hides the view or shows an error.
 * The close button is enabled only while a server URL is set.
 */
using System;
using System.Collections;

using amazon.lib;

using application.logic;

using aux;

using iGUI;

using ui.common;
using ui.text;

using UnityEngine;

using vim;


namespace ui.screens.login
{
    [RequireComponent(typeof (iGUIElement))]
    public sealed class ServerSettingsView : MonoBehaviour
    {
        [SerializeField]
        private TextControl serverUrl;
        [SerializeField]
        private Element indicator;
        [SerializeField]
        private Element errorMessage;
        [SerializeField]
        private Element applyButton;
        [SerializeField]
        private Element closeButton;
        [SerializeField]
        public Element proxyButton;

        public event Action<bool> VisibleChanged;

        private iGUIElement holder;

        public ServerSettingsView()
        {}

        private void Awake()
        { 
            holder = GetComponent<iGUIElement>();
            
            closeButton.clickCallback+=()=>
            {
                Visible = false;    
            };
            applyButton.clickCallback+=Check;
            serverUrl.enterKeyCallback+=delegate(TextControl element) 
            {
                    Check();
            };
            // Each time the view is shown, it clears the error and reloads the stored URL. The
            // close button stays disabled while that URL is empty.
            holder.enableCallback += e=>
            {
                errorMessage.Title = string.Empty;
                applyButton.setEnabled(true);
                serverUrl.Title = Singleton<SettingsService>.Instance.CurrentSettings.ServerUrl;
                closeButton.setEnabled(!string.IsNullOrEmpty(serverUrl.Title));
            };
            // The apply button's enabled state doubles as the busy state. Enabled means idle with
            // the field editable, and disabled means a check is pending with the indicator shown.
            applyButton.enableCallback += e =>
            {
                indicator.setEnabled(false);
                serverUrl.Blocked = false;
            };
            applyButton.disableCallback += e =>
            {
                indicator.setEnabled(true);
                errorMessage.Title = string.Empty;
                serverUrl.Blocked = true;
            };
            Singleton<SettingsService>.Instance.CurrentSettings.ServerUrlChanged+=delegate(string url)
            {
                closeButton.setEnabled(!string.IsNullOrEmpty(url));
            };
            // The error element is shown only while its title is not empty, so clearing the title
            // hides it.
            errorMessage.TitleChanged+=delegate(string title) 
            {
                bool display = !string.IsNullOrEmpty(title);
                errorMessage.setEnabled(display);
            };
        }

        public bool Visible
        {
            get
            {
                return holder.enabled;
            }
            set
            {
                // Setting the current value again does nothing and raises no VisibleChanged event.
                if(holder.enabled == value)
                    return;

                holder.setEnabled(value);
                if(VisibleChanged!= null)
                    VisibleChanged(value);
            }
        }
        #region api interface

        private void Check()
        {
            String url = serverUrl.Title;
            IEnumerator wait = Verify(url);
            StartCoroutine(wait);
        }

        private IEnumerator Verify(string url)
        {
            // Disabling apply first puts the view into its busy state. The 0.1 s wait comes before
            // the request.
            applyButton.setEnabled(false);
            float delay = 0.1f;
            yield return new WaitForSeconds(delay);
            Web.CheckServerUrl(url, Apply, 10000, false);
        }

        private void Apply( bool result, string url)
        {
            applyButton.setEnabled(true);  
            Debug.Log("url '"+url+"' is valid:"+result);
            // The URL is read again from the text field rather than taken from the callback, and
            // that text is what gets stored or shown in the error.
            url = serverUrl.Title;
            errorMessage.Title = !result? string.Format(UserText.WrongCloudServer, url)  : string.Empty;
           
            if(result)
            {
                Singleton<SettingsService>.Instance.CurrentSettings.ServerUrl = url;
                Visible = false;    
            }
        }
        #endregion
    }
}
