/*
 * Runs the login screen. Awake wires its buttons, text fields, proxy panel and server settings
 * panel, and login starts from the sign-up button, the Enter key in the password field or the
 * public Login method. Only one login coroutine runs at a time; LoginCoroutine holds it, and its
 * setter updates the progress indicator and the screen blocker. Opening the screen refreshes the
 * region list, marks the features state as a modal screen and subscribes to Trace error, warning
 * and confirmation messages, which are shown in the error area. Closing it unsubscribes, stops any
 * running login and raises onClose. Failed logins are mapped to localized messages and reported
 * through Trace.Error.
 */
using System.Collections;
using amazon.lib;
using aux;
using config;
using iGUI;
using settings;
using threading;
using ui.common;
using ui.screens.login;
using ui.text;
using UnityEngine;
using vim;
using Action = System.Action;
using Application = UnityEngine.Application;

namespace ui.screens
{
    public class LoginScreen : ui.common.Screen
    {
        public static LoginScreen Instance { get { return aux.Singleton<LoginScreen>.Instance; } }

        [SerializeField]
        private GUIProxySettings proxyContent;

        //Auth part
        [SerializeField]
        private iGUIContainer loginContent;

        [SerializeField]
        private Element proxyButton;

        [SerializeField]
        private Element demoButton;

        [SerializeField]
        private Element serverSettingsButton;

        [SerializeField]
        private Element quitButon;

        [SerializeField]
        private ServerSettingsView serverSettings;

        [SerializeField]
        private Element emailLabel;
        private const string forgotPasswordUrl = "http://www.product.example/user/forgot";
        [SerializeField]
        private Element forgotPassword;
        private const string signUpNowUrl = "http://www.product.example/user/register";
        [SerializeField]
        private Element signUpNow;
        [SerializeField]
        private Element signUp;
        [SerializeField]
        private TextControl login;
        [SerializeField]
        private TextControl password;
		[SerializeField]
        private LastLoginSaver loginSaver;

        [SerializeField]
        private Animatable progressIndicatorElement;

        [SerializeField]
        private Area screenBlockerElement;

        [SerializeField]
        private Element errorMessageElement;

        [SerializeField]
        private Animatable transparencyAnimation;

        [SerializeField]
        private iGUIElement errorButtons;

        [SerializeField]
        private Element errorOk;

        [SerializeField]
        private Element errorCancel;

        /// <summary>
        /// Tracks whether a login coroutine is held; only Refresh changes it, through
        /// IsBackgroundProcessActive.
        /// </summary>
        bool _isBackgroundProcessActive = false;

        [SerializeField]
        private RegionsDropdown regions;

        /// <summary>
        /// Records which panel opened the proxy settings, so proxyContent.finish can return to that
        /// panel.
        /// </summary>
        public enum ProxyOpenedFrom
        {
            NONE,
            LOGIN,
            ENTERPRISE,
        }

        private Coroutine _loginCoroutine;

        private ProxyOpenedFrom lastProxyOpenedFrom = ProxyOpenedFrom.NONE;


        /// <summary>
        /// True only in enterprise mode when the current settings have no server address; the
        /// server settings panel then opens as soon as the screen does.
        /// </summary>
        private bool DoesNeedInitializeServerSettings
        {
            get
            {
                return StartupSettings.ServerMode == ServerModeEnum.Enterprise &&
                       string.IsNullOrEmpty(Singleton<SettingsService>.Instance.CurrentSettings.ServerUrl);
            }
        }

        /// <summary>
        /// Raised on each close; CallAgainIfAuthorized adds a handler here that removes itself
        /// after one run.
        /// </summary>
        public event Action onClose = () => { };

        /// <summary>
        /// Opening refreshes the region list before OriginalState changes and then sets the
        /// features controller to MODAL_SCREEN. Closing reverts the controller only if it is still
        /// MODAL_SCREEN, so a state that something else set in the meantime is kept.
        /// </summary>
        public override bool Minimized
        {
            get
            {
                return OriginalState;
            }
            set
            {
                if (OriginalState == value)
                {
                    return;
                }

                if (!value)
                {
                    regions.Refresh();
                }

                OriginalState = value;

                if (!Minimized)
                {
                    Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.MODAL_SCREEN;
                }
                else if (Singleton<application.logic.FeaturesController>.Instance.CurrentState == application.logic.ScreensEnum.MODAL_SCREEN)
                {
                    Singleton<application.logic.FeaturesController>.Instance.RevertState();
                }
            }
        }

        /// <summary>
        /// Acts only on change. While a login is active, the progress indicator's OriginalState is
        /// false and the screen blocker is enabled over the form.
        /// </summary>
        private bool IsBackgroundProcessActive
        {
            get { return _isBackgroundProcessActive; }
            set
            {
                if (_isBackgroundProcessActive == value)
                {
                    return;
                }
                _isBackgroundProcessActive = value;
                progressIndicatorElement.OriginalState = !_isBackgroundProcessActive;
                screenBlockerElement.setEnabled(_isBackgroundProcessActive);
            }
        }

        void Refresh()
        {
            IsBackgroundProcessActive = (LoginCoroutine != null);
        }

        protected override void Awake()
        {
            base.Awake();
            quitButon.enabled = true;
            quitButon.clickCallback += () => Application.Quit();
            // The proxy button inside server settings hides that panel and records ENTERPRISE, so
            // finishing the proxy panel shows server settings again.
            serverSettings.proxyButton.clickCallback += () =>
            {
                this.serverSettings.Visible = false;
                this.lastProxyOpenedFrom = ProxyOpenedFrom.ENTERPRISE;
                this.proxyContent.Show();
            };

            demoButton.clickCallback += () =>
                {
                    Singleton<ProjectOpener>.Instance.LoadDefaultProject();
                };
            forgotPassword.clickCallback += () => UnityHelpers.OpenURL(forgotPasswordUrl);
            signUpNow.clickCallback += () => UnityHelpers.OpenURL(signUpNowUrl);
            // The sign-up button and the Enter key in the password field both log in with the text
            // field values and showMsg set to true.
            signUp.clickCallback += Login;

            password.enterKeyCallback += (TextControl element) => Login();

            // While the confirmation buttons are shown, the sign-up button is disabled, so a login
            // cannot start until the user answers.
            errorButtons.enableCallback += (e) => signUp.setEnabled(false);
            errorButtons.disableCallback += (e) => signUp.setEnabled(true);

            // When the error area finishes fading to invisible, the confirmation buttons are
            // disabled too.
            transparencyAnimation.AnimationFinished += (invisible) => { if (invisible) errorButtons.setEnabled(false); };

            screenBlockerElement.clickCallback += () => { };
            errorOk.clickCallback += () => UserDecisionHandler(true);
            errorCancel.clickCallback += () => UserDecisionHandler(false);

            serverSettingsButton.clickCallback += () => serverSettings.Visible = true;

            // Server settings and the login form are shown one at a time; closing server settings
            // also clears the error message.
            serverSettings.VisibleChanged += (visible) =>
            {
                if (visible)
                {
                    loginContent.enabled = false;
                    proxyContent.Hide();
                }
                else
                {
                    loginContent.enabled = true;
                    ErrorMessage = string.Empty;
                }
            };

            // Runs on each change of OriginalState. Closing raises onClose, removes the Trace
            // receivers and stops any login; opening sets up the panels for the server mode and
            // adds the receivers.
            this.OriginalStateChanged += (minimized) =>
            {
                if(minimized)
                {
                    if(onClose != null)
                        onClose();
                }

                if (minimized)
                {
                    // These removals balance the additions made on opening, so each receiver is
                    // subscribed at most once while the screen is open.
                    Trace.ErrorReceiver -= ReceiveError;
                    Trace.WarningReceiver -= ReceiveError;
                    Trace.ConfermationReceiver -= ReceiveConfirmation;

                    // Clearing LoginCoroutine also refreshes the busy indicators through its
                    // setter, and the sign-up button is unblocked by hand.
                    if (LoginCoroutine != null)
                    {
                        StopCoroutine(LoginCoroutine);
                        LoginCoroutine = null;
                        signUp.Blocked = false;
                    }
                    return;
                }

                // The server settings panel opens by itself only when enterprise mode has no
                // server address.
                serverSettings.Visible = DoesNeedInitializeServerSettings;

                // Enterprise mode shows the server settings button and hides the demo project
                // button; other modes do the reverse.
                bool serverModeEnterprise = StartupSettings.ServerMode == ServerModeEnum.Enterprise;
                serverSettingsButton.enabled = serverModeEnterprise;
                demoButton.enabled = !serverModeEnterprise;

                ErrorMessage = string.Empty;

                Trace.ErrorReceiver += ReceiveError;
                Trace.WarningReceiver += ReceiveError;
                Trace.ConfermationReceiver += ReceiveConfirmation;

                // Syncs the busy indicators with any login coroutine still held.
                Refresh();
            };
            proxyButton.clickCallback += () => 
                {
                    this.loginContent.enabled = false;
                    this.lastProxyOpenedFrom = ProxyOpenedFrom.LOGIN;
                    this.proxyContent.Show();
                };
            // Finishing the proxy panel returns to the login form if it was opened from there;
            // otherwise, for ENTERPRISE or NONE, it shows server settings.
            proxyContent.finish += () =>
            {
                this.proxyContent.Hide();
                if(this.lastProxyOpenedFrom == ProxyOpenedFrom.LOGIN)
                {
                    this.loginContent.enabled = true;
                }
                else
                {
                    this.serverSettings.Visible = true;
                }
                this.ErrorMessage = string.Empty;
            };

            // Once the opening animation ends, FocusField moves the focus after a delay.
            this.AnimationFinished += (minimized) =>
            {
                if (minimized)
                {
                    return;
                }
                IEnumerator c = this.FocusField();
                StartCoroutine(c);
            };
        }

        protected override void Start()
        {
            base.Start();
            UpdateText();
            // UpdateText runs again whenever the language changes, so the label follows the new
            // language.
            Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += UpdateText;
            if (StartupSettings.ServerMode == ServerModeEnum.Enterprise)
            {
                // In enterprise mode the sign-up link's container and the forgot-password link are
                // disabled.
                signUpNow.container.setEnabled(false);
                forgotPassword.setEnabled(false);
            }
        }

        private void UpdateText()
        {
            // The first field is labelled as a login in enterprise mode and as an email otherwise.
            emailLabel.Title = StartupSettings.ServerMode == ServerModeEnum.Enterprise ? UserText.login : UserText.email;
        }

        /// <summary>
        /// Waits half a second, then focuses the login field if it is empty, otherwise the password
        /// field.
        /// </summary>
        private IEnumerator FocusField()
        {
            yield return new WaitForSeconds(0.5f);

            if (string.IsNullOrEmpty(login.Value))
            {
                login.focus();
            }
            else
            {
                password.focus();
            }
        }

        /// <summary>
        /// Opens the screen and, on its next close, calls onAuthorized only if RevisionControl no
        /// longer needs authorization. The handler removes itself from onClose on its first run, so
        /// it fires at most once.
        /// </summary>
        public void CallAgainIfAuthorized(Action onAuthorized)
        {
            Action act = () => {};

            act += () =>
                {
                    onClose -= act;

                    if (!Singleton<RevisionControl>.Instance.NeedAuthorization && onAuthorized != null)
                        onAuthorized();
                };

            onClose += act;

            Minimized = false;
        }

        /// <summary>
        /// Entry point for credentials not typed into the form; showMsg is false, so the finalizer
        /// clears the error message.
        /// </summary>
        public void Login(string slogin, string spass)
        {
            Login(slogin, spass, false);
        }

        private void Login()
        {
            Login(login.Value, password.Value, true);
        }

        /// <summary>
        /// Acts only on change and calls Refresh, so storing or clearing the coroutine updates the
        /// busy indicators.
        /// </summary>
        private Coroutine LoginCoroutine
        {
            get
            {
                return _loginCoroutine;
            }
            set
            {
                if (_loginCoroutine == value)
                {
                    return;
                }

                _loginCoroutine = value;
                Refresh();
            }
        }

        /// <summary>
        /// A call made while a login is running is ignored.
        /// </summary>
        void Login(string slogin, string spass, bool showMsg = true)
        {
            if (LoginCoroutine != null)
            {
                return;
            }

            LoginCoroutine = StartCoroutine(LoginImpl(slogin, spass, showMsg));
        }

        IEnumerator LoginImpl(string slogin, string spass, bool showMsg)
        {
            ErrorMessage = string.Empty;

            // Handed to the ActionDisposer around the login body. It clears LoginCoroutine, clears
            // the message when showMsg is false and unblocks the sign-up button.
            Action finalizer = () =>
            {
                LoginCoroutine = null;

                if (!showMsg)
                {
                    ErrorMessage = string.Empty;
                }

                signUp.Blocked = false;
            };

            // Stays blocked until the finalizer releases it.
            signUp.Blocked = true;

            using (new ActionDisposer(finalizer))
            {
                // Yielding first lets StartCoroutine return and store LoginCoroutine before the
                // finalizer can clear it. If an empty field ended the body before any yield, a
                // finished coroutine would stay stored and every later Login call would be
                // ignored.
                yield return 0f;
                bool fieldsAreEmpty = string.IsNullOrEmpty(slogin) || string.IsNullOrEmpty(spass);

                // An empty login or password ends the attempt without a message; the message was
                // already cleared above.
                if (fieldsAreEmpty)
                    yield break;

                // regions.GetRegion() is null when the auto-detect entry is selected.
                IAsyncProcess process = Singleton<RevisionControl>.Instance.LoginAsync(slogin, spass, regions.GetRegion());

                // Polls once per frame until the process finishes.
                while (!process.IsCompleted)
                {
                    yield return process.Result;
                }

                ResultInfo rizRes = process.Result;

                // A result counts as success when it is at or above OK, except
                // OK_LOGIN_ONLINE_ONLY. That result takes the failure branch, and since no message
                // is mapped for it, nothing is reported.
                if (rizRes.res >= Result.OK && rizRes.res != Result.OK_LOGIN_ONLINE_ONLY)
                {
                    password.Value = string.Empty;
                    Minimized = true;
                    // Enterprise users whose account is still pending are sent to the profile
                    // screen.
                    if (HostApp.IsEnterprise && UserInfo.CurrentUser.pending)
                        Singleton<ProfileScreen>.Instance.Minimized = false;
					// The last user is saved only when a saver is assigned; PlayerPrefs.Save
					// writes it to disk at once.
					if (loginSaver != null)
					{
						loginSaver.SaveLastUser(slogin, UserInfo.CurrentUserEMail);
						PlayerPrefs.Save();
					}
                }
                else
                {
                    string error = string.Empty;
                    // Server-down results name the configured server address outside cloud mode
                    // and add a proxy hint when a proxy is on.
                    if (rizRes.res == Result.SERVER_DABASE_DISCONNECTED || 
                        rizRes.res == Result.USER_SERVER_IS_FROZEN)
                    {
                        error = (StartupSettings.ServerMode != ServerModeEnum.Cloud) ?
                                string.Format(UserText.WrongCloudServer, Singleton<SettingsService>.Instance.CurrentSettings.ServerUrl) :
                                UserText.EvvirelServerIsDown;

                        if (Web.ProxySettings.IsOn)
                        {
                            error += " \n\n" + UserText.proxyError;
                        }
                    }
                    else if (rizRes.res == Result.INVALID_LOGIN_OR_PASS ||
                        rizRes.res == Result.USER_LOGIN_NOT_FOUND)
                    {
                        error = UserText.InvalidLoginOrPassword;
                    }
                    else if (rizRes.res == Result.OLD_CLIENT_VERSION)
                    {
                        error = UserText.wrongVersion;
                    }
                    else if (rizRes.res == Result.SERVER_CLIENT_INTERNAL_ERROR)
                    {
                        error = UserText.InternalError;
                    }
                    else if (rizRes.res == Result.NOT_CONFIRMED)
                    {
                        error = UserText.confirmRegistration;
                    }
                    else if (rizRes.res == Result.USER_LICENSE_EXPIRED)
                    {
                        error = UserText.LicenseExpired;
                    }

                    // Results with no mapped text are not reported.
                    if (!string.IsNullOrEmpty(error))
                        Trace.Error(error);
                }

            }
        }

        /// <summary>
        /// Opening a message box or modal box over this screen leaves it open; any other change
        /// away from MODAL_SCREEN closes it.
        /// </summary>
        protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
        {
            if (to == application.logic.ScreensEnum.MEASSAGE_BOX || to == application.logic.ScreensEnum.MODAL_BOX)
            {
                return;
            }

            if (from == application.logic.ScreensEnum.MODAL_SCREEN)
            {
                Minimized = true;
            }
        }

        string _errorMessage = null;
        /// <summary>
        /// An empty or null message puts the error area's animation in its original state. When
        /// that fade ends invisible, the confirmation buttons are disabled as well.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }
            private set
            {
                if (_errorMessage == value)
                {
                    return;
                }
                _errorMessage = value;

                errorMessageElement.Title = _errorMessage;
                transparencyAnimation.OriginalState = string.IsNullOrEmpty(_errorMessage);
            }
        }

        /// <summary>
        /// Errors and warnings share this handler, which hides the confirmation buttons.
        /// </summary>
        void ReceiveError(string message, string title)
        {
            errorButtons.setEnabled(false);
            ErrorMessage = message;
        }

        /// <summary>
        /// Shows the confirmation buttons with the given titles and keeps action for
        /// UserDecisionHandler; a later confirmation replaces it.
        /// </summary>
        void ReceiveConfirmation(string message, string okTitle, string cancelTitle, System.Func<bool, bool> action)
        {
            errorButtons.setEnabled(true);
            ErrorMessage = message;
            errorOk.Title = okTitle;
            errorCancel.Title = cancelTitle;
            confirmationAction = action;
        }

        private System.Func<bool, bool> confirmationAction;

        /// <summary>
        /// OK passes true and Cancel passes false, after the message is cleared; the Func's return
        /// value is ignored.
        /// </summary>
        void UserDecisionHandler(bool decision)
        {
            ErrorMessage = string.Empty;

            if (confirmationAction != null)
                confirmationAction(decision);
        }

    }
}
