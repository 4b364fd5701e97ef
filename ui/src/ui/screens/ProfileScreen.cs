/*
 * Loads the current user's name, email, avatar and email opt-in from RevisionControl, lets the
 * user edit and save them, and hosts the password tab plus a server-mode switch that is shown only
 * in debug builds or the editor. Opening goes through the Minimized setter, which sends
 * unauthorized users to the login screen, refreshes when online and sets the modal feature state.
 * Closing resets the password tab and reverts that state. While the screen is shown, Trace errors
 * and warnings are routed into whichever tab is visible, and Web connection changes block or
 * unblock saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using application.logic;
using UnityEngine;
using amazon.lib;
using aux;
using iGUI;
using services;
using ui.common;
using vim;
using Config = ralveto.Utils.GlobalConfig;


namespace ui.screens
{
    public class ProfileScreen : ui.common.Screen
    {
        public static ProfileScreen Instance { get { return aux.Singleton<ProfileScreen>.Instance; } }
        [SerializeField] private ProfileAnimator animator;
        [SerializeField] private Element close;
        [SerializeField] private Element logout;
        [SerializeField] private Element saveProfile;
        [SerializeField] private Element changeAvatarBtn;
        [SerializeField] private Texture2D defaultTex;
        [SerializeField] private iGUIImage img;
        [SerializeField] private ProfileTextField firstNameField;
        [SerializeField] private ProfileTextField lastNameField;
        [SerializeField] private ProfileTextField emailField;
        [SerializeField] private ToggleButton receiveEmailsTgl;
        [SerializeField] private Element errorProfile;
        [SerializeField] private Element saveSuccessProfile;

        /// <summary>
        /// Values last loaded from or saved to the server, which SaveProfileClick uses as the
        /// baseline for detecting edits. sNewAvatar holds a newly picked local path until a
        /// successful upload replaces it with the fetched link.
        /// </summary>
        [NonSerialized] private string sEmail;
        [NonSerialized] private string sFirstname;
        [NonSerialized] private string sLastname;
        [NonSerialized] private string sAvatar;
        [NonSerialized] private bool receiveEmails;
        [NonSerialized] private string sNewAvatar = String.Empty;

        [SerializeField] private PasswordTabController passwordTabController;

        /// <summary>
        /// Values match the Ids of the server-mode radio items: they are cast from item.Id on click
        /// and back to int when Refresh selects an item.
        /// </summary>
        public enum ServerModeEnum
        {
            None = -1,
            Stage = 0,
            Production = 1,
        }

        [SerializeField]
        private RadioGroup serverModeGroup;
        /// <summary>
        /// Starts at None, so the assignment in Start announces a change, and therefore runs
        /// Refresh, only when the config holds Production or Stage.
        /// </summary>
        private ServerModeEnum _serverMode = ServerModeEnum.None;
        public ServerModeEnum ServerMode
        {
            get { return _serverMode; }
            private set
            {
                if (_serverMode == value)
                    return;
                
                _serverMode = value;
                if (OnServerModeWasChanged != null)
                    OnServerModeWasChanged();
            }
        }

        private event Action OnServerModeWasChanged;

        /// <summary>
        /// Applies a clicked mode through ChangeServerMode, which returns either the requested mode
        /// or the current one when the change was refused. Only a switch that took effect leads on:
        /// the editor logs a relaunch warning, while a built player quits.
        /// </summary>
        private void ServerModeItemClickHandler(RadioGroupItem item)
        {
			if (item == null)
				return;
            var to = (ServerModeEnum)item.Id;
            if (ServerMode == to)
                return;

            ServerMode = ChangeServerMode(to);
            if (ServerMode == to)
            {
                if (Application.isEditor)
                    Trace.Warning("To apply new server mode relaunch game mode. Don't forget to kill DorviLin process.");
                else
                    Application.Quit();
            }
        }

        /// <summary>
        /// Writes mode and working folder to the global config only when a folder is configured for
        /// the requested mode. Otherwise the current mode is returned unchanged, with a warning for
        /// Production or Stage. Example: choosing Stage with no stage folder warns about
        /// StageWorkingFolder and keeps the old mode.
        /// </summary>
        private ServerModeEnum ChangeServerMode(ServerModeEnum to)
        {
            Config.Mode mode = default(Config.Mode);
            string key = null;
            switch (to)
            {
                case ServerModeEnum.Production:
                    mode = Config.Mode.Production;
                    key = Config.GetWindowsWorkingFolder(mode);
                    break;

                case ServerModeEnum.Stage:
                    mode = Config.Mode.Stage;
                    key = Config.GetWindowsWorkingFolder(mode);
                    break;
            }

            if (string.IsNullOrEmpty(key))
            {
                if (to == ServerModeEnum.Production || to == ServerModeEnum.Stage)
                    Trace.Warning(string.Format("Must specify '{0}' in registry!", to == ServerModeEnum.Stage ? "StageWorkingFolder" : "ProductionWorkingFolder"));
                return ServerMode;
            }

            Config.SetSettingsMode(mode);
            Config.SetWindowsWorkingFolder(key);
            return to;
        }

        private ServerModeEnum DetermineServerMode()
        {
            Config.Mode mode = Config.GetSettingsMode();
            ServerModeEnum serverMode = ServerModeEnum.None;
            switch (mode)
            {
                case Config.Mode.Production:
                    serverMode = ServerModeEnum.Production;
                    break;

                case Config.Mode.Stage:
                    serverMode = ServerModeEnum.Stage;
                    break;
            }
            return serverMode;
        }

        public override bool Minimized
        {
            get
            {
                return OriginalState;
            }
            // While RevisionControl still needs authorization, opening shows the login screen
            // instead and leaves this screen minimized. Opening refreshes only if the last
            // connection check succeeded and then sets the modal feature state. Closing clears the
            // password model and reverts the feature state.
            set
            {
                if (OriginalState == value)
                    return;

                if (RevisionControl.Instance.NeedAuthorization && !value)
                {
                    LoginScreen.Instance.Minimized = false;
                    return;
                }

                OriginalState = value;
                if (!OriginalState)
                {
                    if (Web.LastConnected)
                        Refresh();
                    FeaturesController.Instance.CurrentState = ScreensEnum.MODAL_SCREEN;
                }
                else
                {
                    passwordTabController.Reset();
                    FeaturesController.Instance.RevertState();
                }
            }
        }

        /// <summary>
        /// Leaving the modal feature state while this screen is open closes it.
        /// </summary>
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            if (from == ScreensEnum.MODAL_SCREEN && !Minimized)
            {
                Minimized = true;
            }
        }

        protected override void Awake()
        {
            base.Awake();

            // Trace receivers are attached when the screen is shown and detached when it is
            // minimized, so messages reach its labels only while it is open; warnings share the
            // error handler.
            OriginalStateChanged += minimized =>
            {
                if (minimized)
                {
                    Trace.ErrorReceiver -= ReceiveError;
                    Trace.WarningReceiver -= ReceiveError;
                    Trace.ConfermationReceiver -= ReceiveConfirmation;
                }
                else
                {
                    Trace.ErrorReceiver += ReceiveError;
                    Trace.WarningReceiver += ReceiveError;
                    Trace.ConfermationReceiver += ReceiveConfirmation;
                }
            };

            Holder.enableCallback += e => Refresh();

            close.clickCallback += Close;
            // Logout closes the screen first, which reverts the feature state, then starts the
            // asynchronous logout and opens the login screen.
            logout.clickCallback += () =>
            {
                Close();
                RevisionControl.Instance.LogoutAsync();
                LoginScreen.Instance.Minimized = false;
            };
            receiveEmailsTgl.clickCallback += () => receiveEmailsTgl.Toggle();
            saveProfile.clickCallback += SaveProfileClick;
            changeAvatarBtn.clickCallback += PickAvatar;

            changeAvatarBtn.enabled = false;
            changeAvatarBtn.enabled = true;
        }

        /// <summary>
        /// The password tab gets this screen's Holder first. On each connection change, the save
        /// and avatar buttons follow the connection. An open screen that is now connected does a
        /// full Refresh; otherwise only the password tab refreshes, which updates its own save
        /// button. The mode is read after Refresh is subscribed.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            passwordTabController.Initialize(Holder);
            serverModeGroup.Holder.setEnabled(Debug.isDebugBuild || Application.isEditor);

            saveProfile.Blocked = !Web.LastConnected;
            changeAvatarBtn.Blocked = !Web.LastConnected;
            Web.OnConnectionChanged += connected =>
                {
                    saveProfile.Blocked = !connected;
                    changeAvatarBtn.Blocked = !connected;
                    if (Minimized == false && connected)
                        Refresh();
                    else
                        passwordTabController.Refresh();
                };

            OnServerModeWasChanged += Refresh;
            serverModeGroup.OnItemClicked += ServerModeItemClickHandler;
            ServerMode = DetermineServerMode();
        }

        private void ShowProfileSavedMsg()
        {
            ClearAllMessages();
            saveSuccessProfile.enabled = true;
        }

        private void ShowPasswordSavedMsg()
        {
            ClearAllMessages();
        }

        private void SetProfileError(string s)
        {
            errorProfile.label.text = s;
            saveSuccessProfile.enabled = false;
        }

        private void ClearAllMessages()
        {
            errorProfile.label.text = string.Empty;
            saveSuccessProfile.enabled = false;
        }

        /// <summary>
        /// Clears both profile messages, then shows the text on the profile error label when the
        /// profile tab is current, and otherwise as the password tab's error message.
        /// </summary>
        private void ReceiveError(string message, string title)
        {
            ClearAllMessages();

            if (animator.Current == ProfileAnimator.Tabs.PROFILE)
                SetProfileError(message);
            else
                passwordTabController.ErrorMessage = message;
        }

        private void ReceiveConfirmation(string message, string okTitle, string cancelTitle, Func<bool, bool> action)
        {
            Debug.LogError("confirmation is not supported");
        }

        #region profile

        private void PickAvatar()
        {
            AttachPictureWindow.Instance.BeginInvoke(GetAvatar, AttachPictureWindow.FilterMode.PICTURE);
        }

        /// <summary>
        /// Ignores a cancelled or empty pick and accepts only paths ending in .jpg or .png,
        /// compared on the lowercased path, so "Me.PNG" passes. The file is decoded for preview
        /// only; LoadImage resizes the 2x2 texture to the image. Nothing is uploaded here, and
        /// storing the path marks the avatar as changed for the next save.
        /// </summary>
        private void GetAvatar(bool result, string path)
        {
            if (!result || string.IsNullOrEmpty(path))
                return;

            var ext = path.ToLower();
            if (ext.EndsWith(".jpg") || ext.EndsWith(".png"))
            {
                sNewAvatar = path;
                var www = File.ReadAllBytes(path);
                Texture2D texture = new Texture2D(2, 2);
                texture.LoadImage(www);
                SetPreview(texture);
            }
        }


        /// <summary>
        /// Runs only while the holder is visible. A pending user of an enterprise host gets no
        /// close button; saving clears pending, so a later Refresh brings it back. Fields and
        /// baseline change only when UserData succeeds, and sNewAvatar is reset to the loaded
        /// avatar, dropping an unsaved pick.
        /// </summary>
        private void Refresh()
        {
            if (!iGUIHelper.IsVisible(Holder))
                return;

            ClearAllMessages();

            close.enabled = !(HostApp.IsEnterprise && UserInfo.CurrentUser.pending);

            bool is_editable, sync_contacts;
            if (amazon.lib.RevisionControl.UserData(out sEmail, out sFirstname, out sLastname, out sAvatar, out receiveEmails, out is_editable, out sync_contacts) == Result.Success)
            {
                firstNameField.SetText(sFirstname);
                lastNameField.SetText(sLastname);
                emailField.SetText(sEmail);
                receiveEmailsTgl.CurrentState = receiveEmails ? 1 : 0;
                RefreshImg(sAvatar);
                sNewAvatar = sAvatar;
            }

            emailField.Toggle(HostApp.IsEnterprise);

            saveProfile.Blocked = !Web.LastConnected;
            serverModeGroup.SelectedItemId = (int)ServerMode;
            passwordTabController.Refresh();
        }

        private bool IsNullOrWhiteSpace(string s)
        {
            return iGUIHelper.IsNullOrWhiteSpace(s);
        }

        private void SaveProfileClick()
        {
            ClearAllMessages();

            var sEmail1 = emailField.Value;
            var sFirstname1 = firstNameField.Value;
            var sLastname1 = lastNameField.Value;

            // A flag is set when a value differs from the baseline or is blank or too short, so an
            // invalid unchanged value still meets the checks below. Email counts only when
            // editable. b_receiveEmails is null when the toggle matches the baseline. Example:
            // first name unchanged at "Al" gives false; "B" gives true, then fails the check.
            bool b_email = !emailField.IsReadOnly() && (!string.Equals(this.sEmail, sEmail1)
                                                       || IsNullOrWhiteSpace(sEmail1)
                                                       || sEmail1.Length < 3);
            bool b_firstname = !string.Equals(this.sFirstname, sFirstname1)
                              || (IsNullOrWhiteSpace(sFirstname1) || sFirstname1.Length < 2);
            bool b_lastname = !string.Equals(this.sLastname, sLastname1)
                             || (IsNullOrWhiteSpace(sLastname1) || sLastname1.Length < 2);
            bool b_avatar = !string.Equals(this.sAvatar, sNewAvatar);
            bool? b_receiveEmails = receiveEmails != receiveEmailsTgl.IsOn ? receiveEmailsTgl.IsOn : null;
            if (!b_email && !b_firstname && !b_lastname && !b_avatar && !b_receiveEmails.HasValue)
                return;

            #region checks

            // Checks stop at the first failure; Trace.Error reaches the profile error label while
            // that tab is current. Emails need 3 characters, names 2.
            if (b_email)
            {
                if (IsNullOrWhiteSpace(sEmail1) || sEmail1.Length < 3)
                {
                    Trace.Error("new email is short");
                    return;
                }
            }
            if (b_firstname)
            {
                if (IsNullOrWhiteSpace(sFirstname1) || sFirstname1.Length < 2)
                {
                    Trace.Error("first name is short");
                    return;
                }
            }
            if (b_lastname)
            {
                if (IsNullOrWhiteSpace(sLastname1) || sLastname1.Length < 2)
                {
                    Trace.Error("last name is short");
                    return;
                }
            }
            #endregion

            Dictionary<string, string> result;
            // Unchanged fields go as null, and the password arguments are always null here.
            var res = amazon.lib.RevisionControl.UserEdit(null, null, b_firstname ? sFirstname1 : null,
                                                            b_lastname ? sLastname1 : null,
                                                            b_email ? sEmail1 : null,
                                                            b_receiveEmails, out result);

            if (res.res == Result.Success)
            {
                // The avatar is uploaded only after the text edits succeed, and then its link is
                // fetched. If either step fails, b_avatar is cleared, so the user record keeps its
                // old avatar while the text changes still apply.
                if (b_avatar)
                {
                    if (amazon.lib.RevisionControl.UserAvatarUpload(sNewAvatar) == Result.Success)
                    {
                        String temp_link;
                        if (Web.GetAvatar(out temp_link, null).IsOk)
                        {
                            UserInfo.CurrentUser.UpdateAvatar(temp_link);
                            sAvatar = sNewAvatar = temp_link;
                            AccountController.Instance.UpdateAvatar();
                        }
                        else
                        {
                            b_avatar = false;
                        }
                    }
                    else
                    {
                        b_avatar = false;
                    }
                }
                vim.UserInfo.CurrentUser.Change(
                    b_firstname ? sFirstname1 : null,
                    b_lastname ? sLastname1 : null,
                    b_email ? sEmail1 : null,
                    b_avatar ? sNewAvatar : null);

                // The saved values then become the baseline, the user stops being pending, and the
                // last authentication is stored again from the current ticket and region.
                ShowProfileSavedMsg();

                update_profile();
                UserInfo.CurrentUser.pending = false;
                LastLoginSaver.Instance.SaveLastAuthentication(RevisionControl.Instance.Ticket, RevisionControl.Instance.Region);
            }
            else if (result != null && result.Count > 0)
            {
                // Joins the known entries one per line, in the fixed order first name, last name,
                // email, password, and skips absent keys. Example: lastname "x" and email "y" give
                // "Last Name: x\nEmail: y".
                StringBuilder resForDisplay = new StringBuilder();
                bool isNewLineNeeded = false;

                if (result.ContainsKey("firstname"))
                {
                    resForDisplay.Append("First Name: ");
                    resForDisplay.Append(result["firstname"]);
                    isNewLineNeeded = true;
                }

                if (result.ContainsKey("lastname"))
                {
                    if (isNewLineNeeded)
                        resForDisplay.Append("\n");

                    resForDisplay.Append("Last Name: ");
                    resForDisplay.Append(result["lastname"]);
                    isNewLineNeeded = true;
                }

                if (result.ContainsKey("email"))
                {
                    if (isNewLineNeeded)
                        resForDisplay.Append("\n");

                    resForDisplay.Append("Email: ");
                    resForDisplay.Append(result["email"]);
                    isNewLineNeeded = true;
                }

                if (result.ContainsKey("password"))
                {
                    if (isNewLineNeeded)
                        resForDisplay.Append("\n");

                    resForDisplay.Append("Password: ");
                    resForDisplay.Append(result["password"]);
                }
                Trace.Error(resForDisplay.ToString());
            }
            else
            {
                Trace.Error(res.info);
            }
        }

        private void update_profile()
        {
            sFirstname = firstNameField.Value;
            sLastname = lastNameField.Value;
            sEmail = emailField.Value;
            receiveEmails = receiveEmailsTgl.IsOn;
            sAvatar = sNewAvatar;                   
        }

        /// <summary>
        /// A non-empty path is downloaded with point filtering and shown through SetPreview when
        /// ready. An empty path sets a null texture, with defaultTex handed to TextureCache
        /// alongside it.
        /// </summary>
        private void RefreshImg(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                ProjectHelper.RequestToDownloadImage(path, true, FilterMode.Point, SetPreview);
            }
            else
            {
                SetPreview(null);
            }
        }

        private void SetPreview(Texture texture)
        {
            TextureCache.RefreshGameObjectTexture(img, texture, defaultTex);
        }

        private void Close()
        {
            Minimized = true;
        }

        #endregion

    }
}
