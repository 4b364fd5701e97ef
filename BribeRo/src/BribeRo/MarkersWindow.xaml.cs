/*
 * Drives one window that shows a single page at a time for a multi-step flow: waiting, sign-in
 * with proxy setup, project and scene choice, export options, a scheduled export setup, progress,
 * and error or warning pages. Each public show_ method fills its page, stores the caller's
 * callback in a matching field, and passes showTab the page plus a handler that reports the
 * "window closed" outcome. Every button and close handler copies the stored callback, nulls the
 * field, then invokes it, so each page answers at most once. A user close is cancelled unless a
 * page close handler is set or close() was called, and OnClosed then runs that handler. Network
 * and RPC replies are queued back onto the UI thread before they touch controls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Text.RegularExpressions;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using DorviLin;

namespace BribeRo
{
    public partial class MarkersWindow : System.Windows.Window
    {
        /// <summary>
        /// Bit flag kept in the same days_of_week mask as the weekday bits. The day checkboxes use
        /// bits 1&lt;&lt;0 through 1&lt;&lt;6, so this flag sits above them and night_get never
        /// changes it. show_night records whether it was already set, then sets it.
        /// </summary>
        public const int night_Active = 0x80;

        /// <summary>
        /// Subscribes once for the window's lifetime. Connection changes are queued to the
        /// main-thread action list before the refresh runs. User-info changes call
        /// updateSignControl directly.
        /// </summary>
        public MarkersWindow() {
            InitializeComponent();
            App.SetWindowIco(this);
            this.Closing += OnWindowClosing;
            amazon.lib.Web.OnConnectionChanged += OnConnectionChanged;
            vim.UserInfo.OnChange += updateSignControl;
        }

        #region close event

        // false - окошко скрылось, его можно будет показать
        // true - приложение закрывается, окошко больше никогда не покажется
        private bool forceClose = false;

        /// <summary>
        /// Sets forceClose before Close so that OnWindowClosing lets the close through. After this
        /// the window is closed for good rather than kept to be shown again.
        /// </summary>
        public void close() {
            forceClose = true;
            Close();
        }

        /// <summary>
        /// With forceClose false, the close is cancelled unless a page has registered a close
        /// handler in current_close. When one is set, the close proceeds and OnClosed runs that
        /// handler.
        /// </summary>
        private void OnWindowClosing(object sender, CancelEventArgs e) {
            if (!forceClose) { // вызывается при закрытии пользователем либо при закрытии программой
                if (current_close == null) // если программно не закрывается
                    e.Cancel = true; // то запрещаем закрытие окна, но прячем 
            } // иначе если принудительное закрытие, то разрешить
        }

        /// <summary>
        /// Clears the app's reference to this window, then reports the current page's "closed"
        /// outcome so that a caller waiting on that page still gets an answer. Both steps are
        /// skipped when App.THIS is null.
        /// </summary>
        protected override void OnClosed(EventArgs e) {
            if (App.THIS != null)
            {
                App.THIS.markersWindow = null;
                if (current_close != null) {
                    current_close();
                }
            }
            base.OnClosed(e);
        }

        #endregion

        private void Window_ContentRendered(object sender, EventArgs e) {
        }

        private void Window_Initialized(object sender, EventArgs e) {
        }

        /// <summary>
        /// This event can arrive off the UI thread, so the refresh is queued through
        /// vim.MainThreadActions rather than run here.
        /// </summary>
        private void OnConnectionChanged(bool isConnected) {
            vim.MainThreadActions.Add(() => {
                updateSignControl();
            });
        }

        /// <summary>
        /// Refreshes all eighteen sing controls in one pass. Both the connection event and the
        /// user-info event end up here.
        /// </summary>
        public void updateSignControl() {
            sing0.updateProperties();
            sing1.updateProperties();
            sing2.updateProperties();
            sing3.updateProperties();
            sing4.updateProperties();
            sing5.updateProperties();
            sing6.updateProperties();
            sing7.updateProperties();
            sing8.updateProperties();
            sing9.updateProperties();
            sing10.updateProperties();
            sing11.updateProperties();
            sing12.updateProperties();
            sing13.updateProperties();
            sing14.updateProperties();
            sing15.updateProperties();
            sing16.updateProperties();
            sing17.updateProperties();
        }

        /// <summary>
        /// The page currently shown. showTab hides it when a different page replaces it.
        /// </summary>
        FrameworkElement current_tab;
        /// <summary>
        /// Handler that OnClosed runs if the window closes while this page is up. Each showTab call
        /// replaces it, so only the latest page's handler ever runs on close, and an earlier page
        /// left unanswered gets no close answer.
        /// </summary>
        Action current_close;

        /// <summary>
        /// Makes tab visible and hides the previous page only when it is a different element.
        /// Passing null clears the current page and hides the previous one without showing another.
        /// The window is shown and put in the taskbar only when a previous page existed and the
        /// window is hidden, so on the very first call nothing here shows the window.
        /// </summary>
        public void showTab(FrameworkElement tab, Action on_close) {
            FrameworkElement prev_tab = current_tab;
            if (tab != null) {
                current_tab = tab;
                tab.Visibility = Visibility.Visible;
            }
            else {
                current_tab = null;
            }
            // Reset before the assignment so that a null on_close never leaves the previous page's
            // handler in place. With no handler set, OnWindowClosing cancels user closes.
            current_close = null;
            if (on_close != null) {
                current_close = on_close;
            }
            if (prev_tab != null) {
                if (prev_tab != tab) {
                    prev_tab.Visibility = Visibility.Hidden;
                }
                if (!IsVisible) {
                    Show();
                    this.ShowInTaskbar = true;
                }
            }
        }

        /// <summary>
        /// Drops the pending answer callbacks without invoking them and cancels any running
        /// progress, so no earlier page can answer after an error or warning page appears. The
        /// progress source is only asked to cancel. OnUpdate stays subscribed, but it ignores later
        /// updates because progressa is now null.
        /// </summary>
        private void clear() {
            wait_cancel_answer = null;
            login_answer = null;
            current_close = null;
            new_or_exist_answer = null;
            new_answer = null;
            convert_answer = null;
            scene_answer = null;
            options_answer = null;
            if (progressa != null) {
                progressa.CancelRequest();
                progressa = null;
            }
            night_answer = null;
            region_answer = null;
            lock_answer = null;
            selection_answer = null;
            renew_answer = null;
        }

        Action wait_cancel_answer;
        bool wait_cancel_enable;
        /// <summary>
        /// Shows the wait page with text looked up by id. The dictionary lookup throws for an id
        /// without an entry, and every WaitMessageId currently has one. cancel_enable controls both
        /// the Cancel button and whether closing the window runs cancel_answer.
        /// </summary>
        public void show_wait(Action cancel_answer, WaitMessageId msgId, bool cancel_enable = true) {
            wait_cancel_answer = cancel_answer;
            wait_cancel_enable = cancel_enable;
            this.wait_msg.Content = waitMessages[msgId];
            if (cancel_enable) {
                wait_cancel.Visibility = Visibility.Visible;
            } else {
                wait_cancel.Visibility = Visibility.Collapsed;
            }
            showTab(tab_wait, wait_WindowClosed);
        }

        /// <summary>
        /// Maps each wait id to its localized text. A new enum value needs a matching entry here,
        /// or show_wait throws KeyNotFoundException.
        /// </summary>
        Dictionary<WaitMessageId, string> waitMessages = new Dictionary<WaitMessageId, string>
        {
            {WaitMessageId.RestoreLogin, LocResources.Resources.Status_LoggingIn},
            {WaitMessageId.CheckVersion, LocResources.Resources.Status_CheckingVersion},
            {WaitMessageId.LockProject, LocResources.Resources.Status_ProjectLocked},
            {WaitMessageId.UpdateProject, LocResources.Resources.Status_GettingChanges},
            {WaitMessageId.ConvertProject, LocResources.Resources.Status_ConvertingProject},
            {WaitMessageId.UpdateViewer, LocResources.Resources.Status_PushingViewer},
            {WaitMessageId.LoadMarkers, LocResources.Resources.Status_GettingIssues},
            {WaitMessageId.SaveMarkers, LocResources.Resources.Status_SavingClashes},
        };

        public enum WaitMessageId
        {
            RestoreLogin,
            CheckVersion,
            LockProject,
            UpdateProject,
            ConvertProject,
            UpdateViewer,
            LoadMarkers,
            SaveMarkers,
        }

        /// <summary>
        /// During app shutdown (forceClose), the cancel callback is dropped without running.
        /// Otherwise closing the window counts as Cancel, but only when cancelling was enabled.
        /// </summary>
        private void wait_WindowClosed() {
            if (forceClose) { // закрытие приложения, отвалились
                wait_cancel_answer = null;
            }
            else if (wait_cancel_answer != null && wait_cancel_enable) {
                Action _ = wait_cancel_answer;
                wait_cancel_answer = null;
                _();
            }
        }

        /// <summary>
        /// Follows the same rule as closing: the callback runs once, and only if cancelling is
        /// enabled. While Cancel is disabled, the callback stays stored.
        /// </summary>
        private void wait_cancel_Click(object sender, RoutedEventArgs e) {
            if (wait_cancel_answer != null && wait_cancel_enable) {
                Action _ = wait_cancel_answer;
                wait_cancel_answer = null;
                _();
            }
        }

        Action<bool> login_answer;
        /// <summary>
        /// Server list fetched in loginInit. region_list index 0 is the auto entry, and any index i
        /// ≥ 1 stands for nodes[i - 1].
        /// </summary>
        vim.ServerNodes login_nodes;
        /// <summary>
        /// When true, a successful proxy check closes the window instead of moving on to the login
        /// tab.
        /// </summary>
        bool onlyProxy;

        /// <summary>
        /// Fills the sign-in fields and then the proxy fields before showing the combined page.
        /// Closing the page reports whether any user is signed in at that moment, not whether this
        /// page signed one in.
        /// </summary>
        public void show_login(Action<bool> answer) {
            login_answer = answer;
            loginInit();
            proxyInit();
            showTab(tab_login_proxy, login_WindowClosed);
        }

        /// <summary>
        /// Reports App.ShareGUI.usr.IsLogin() rather than a fixed value. The caller therefore sees
        /// true whenever a session exists, for example after a successful sign-in that reached
        /// login_end.
        /// </summary>
        private void login_WindowClosed() {
            if (login_answer != null) {
                Action<bool> _ = login_answer;
                login_answer = null;
                _(App.ShareGUI.usr.IsLogin());
            }
        }

        private void login_end() {
            login_WindowClosed();
        }

        /// <summary>
        /// Reloads the stored user from the registry and overwrites the fields, so values typed on
        /// an earlier visit don't linger. Enterprise hosts hide the forgot and register links and
        /// force "remember me" on while hiding it. The region list is rebuilt each time: the auto
        /// entry first, then one localized name per server node in list order, which sign_in_Click
        /// relies on when it indexes.
        /// </summary>
        private void loginInit() {
            Usr user = App.ShareGUI.usr;
            user.readRegistry();

            // если мы вышли и вошли снова, то параметры окна останутся введенными прежними
            // обнуляем эти данные
            login.Text = user.login;
            remember.IsChecked = user.rememberMe;

            if (vim.HostApp.IsEnterprise) {
                login_label.Text = LocResources.Resources.Login;
                forgot_link.Visibility = Visibility.Collapsed;
                not_member.Visibility = Visibility.Collapsed;
                sign_link.Visibility = Visibility.Collapsed;
                remember.IsChecked = true;
                remember.Visibility = Visibility.Hidden;
            }

            region_list.Items.Clear();
            region_list.Items.Add(LocResources.Resources.AutoDetect);

            region_list.SelectedIndex = 0;

            // заполняем возможные варианты входа
            login_nodes = null;
            // If the fetch leaves login_nodes null, only the auto entry is listed and
            // sign_in_Click passes a null server node.
            amazon.lib.Web.GetServersList(out login_nodes);
            if (login_nodes != null && login_nodes.nodes != null) {
                foreach (vim.ServerNode node in login_nodes.nodes) {
                    region_list.Items.Add(regionI18N(node.id));
                }
            }
        }

        /// <summary>
        /// Opens the password-recovery page in the default browser. It does nothing on enterprise
        /// hosts, where loginInit also hides the link.
        /// </summary>
        private void forgot_link_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if (!vim.HostApp.IsEnterprise) {
                System.Diagnostics.Process.Start("http://portal.example/user/forgot");
            }
        }

        /// <summary>
        /// Opens the registration page in the default browser, except on enterprise hosts, where
        /// loginInit hides the link.
        /// </summary>
        private void sign_link_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if (!vim.HostApp.IsEnterprise) {
                System.Diagnostics.Process.Start("http://www.portal.example/user/register");
            }
        }

        /// <summary>
        /// On success, the page ends through login_end. Otherwise the result is logged and its code
        /// is mapped to a message in login_error, and the page stays open for another try. Network
        /// errors and too-many-devices both show the unreachable-server text, with a proxy hint
        /// added while a proxy is on. Codes not listed fall through to the internal-error text.
        /// </summary>
        private void sing_in_onLogin(amazon.lib.ResultInfo resInfo) {
            amazon.lib.Result res = resInfo.res;
            if (resInfo.IsOk) {
                login_end();
                return;
            }
            string msg = string.Empty;
            SLog.Write("Login error: {0}", resInfo.ToString());
            if (res == amazon.lib.Result.ErrorNetwork || res == amazon.lib.Result.ResTooManyDevices) {
                msg = LocResources.Resources.Warning_ServerUnreachable;
                if(amazon.lib.Web.ProxySettings.IsOn)
                    msg += " " + LocResources.Resources.PleaseCheckProxy;
            }
            else if (res == amazon.lib.Result.ResNotFound || res == amazon.lib.Result.ResArgumentError) {
                msg = LocResources.Resources.Error_IncorrectLogin;
            }
            else if (res == amazon.lib.Result.ResNeedUpdate) {
                msg = LocResources.Resources.InstallNewVersion;
            }
            else if (res == amazon.lib.Result.ResInternalError) {
                msg = LocResources.Resources.Error_Internal;
            }
            else if (res == amazon.lib.Result.ResOust) {
                msg = LocResources.Resources.Error_RegistrationNotConfirmed;
            }
            else if (res == amazon.lib.Result.ResNoLicense) {
                msg = "You don't have a valid Evvirel license";
            }
            else {
                msg = LocResources.Resources.Error_Internal;
            }
            login_error.Text = msg;
        }

        /// <summary>
        /// Resolves the chosen server node and checks for blank fields. It then disables the whole
        /// window while the request runs and re-enables it in the callback. A blank login or
        /// password skips the request and goes straight to the error path with an argument-error
        /// result.
        /// </summary>
        private void sign_in_Click(object sender, RoutedEventArgs e) {
            // получить ServerMode
            vim.ServerNode mode = null;
            if (login_nodes != null) {
                // Index 0 is the auto entry added first in loginInit, and the other indexes are
                // shifted by one. For example, SelectedIndex 2 picks nodes[1].
                if (region_list.SelectedIndex == 0) { // auto
                    mode = login_nodes.auto;
                }
                else { // из списка
                    mode = login_nodes.nodes[region_list.SelectedIndex - 1];
                }
            }
            if (string.IsNullOrWhiteSpace(login.Text) || string.IsNullOrWhiteSpace(password.Password)) {
                sing_in_onLogin(new amazon.lib.ResultInfo(amazon.lib.Result.ArgumentError));
                return;
            }
            IsEnabled = false;
            App.ShareGUI.usr.RequestLogin (login.Text, password.Password, mode, 
                remember.IsChecked == true, (vim.ServerNode reg, amazon.lib.ResultInfo resInfo) => {
                IsEnabled = true;
                sing_in_onLogin(resInfo);
            });
        }

        /// <summary>
        /// Loads the saved proxy settings into the fields. "Use system proxy" always starts
        /// unchecked, and the enabled state is then recomputed from the two checkboxes.
        /// </summary>
        private void proxyInit()
        {
            var set = ralveto.Utils.GlobalConfig.GetProxySettings();
            UseProxy.IsChecked     = set.IsOn;
            UseSystem.IsChecked    = false;
            Address.Text           = set.host;
            Port.Text              = set.port.ToString();
            Username.Text          = set.UserName;
            Password.Password      = set.Password;
            UpdateEnable();
        }
        
        /// <summary>
        /// Blocks a typed chunk if it contains any character other than a digit. For example, "80"
        /// passes and "8a" is rejected.
        /// </summary>
        private void NumberValidationTextBox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {     
            Regex regex = new Regex("[^0-9]+"); //regex that matches disallowed text     
            e.Handled = regex.IsMatch(e.Text);  
        }

        /// <summary>
        /// With the proxy off, every proxy field is disabled, including the system-proxy checkbox.
        /// With the proxy on and the system proxy chosen, only host and port are disabled, because
        /// proxy_Apply takes them from the system lookup.
        /// </summary>
        private void UpdateEnable()
        {
            bool on  =    UseProxy.IsChecked  == true;
            bool sys =    UseSystem.IsChecked == true;
            UseSystem.IsEnabled = on;
            Address.IsEnabled   = on && !sys;  lAddress.IsEnabled  = on && !sys;    
            Port.IsEnabled      = on && !sys;  lPort.IsEnabled     = on && !sys;    
            Username.IsEnabled  = on;          lUsername.IsEnabled = on;    
            Password.IsEnabled  = on;          lPassword.IsEnabled = on;
        }

        private void UseProxy_Checked(object sender, RoutedEventArgs e)
        {
            UpdateEnable();
        }

        private void UseProxy_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateEnable();
        }

        private void UseSystem_Checked(object sender, RoutedEventArgs e)
        {
            UpdateEnable();
        }

        private void UseSystem_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateEnable();
        }
        
        private void proxy_Click(object sender, RoutedEventArgs e)
        {
            proxy_Apply();
        }

        /// <summary>
        /// Turns the proxy off and checks the connection, keeping the window disabled until the
        /// callback. On success, it closes when onlyProxy is set or a user is already signed in,
        /// and otherwise switches to the login tab. On failure, it shows the unreachable-server
        /// warning and the page stays.
        /// </summary>
        private void noProxyApply() {
            IsEnabled = false;
            amazon.lib.Web.TurnProxyOff((amazon.lib.Result res) => {
                IsEnabled = true;
                if (amazon.lib.Web.LastConnected) {
                    if (onlyProxy) {
                        close();
                        return;
                    }
                    if (App.ShareGUI.usr.IsLogin()) {
                        close();
                    }
                    else {
                        tabs.SelectedItem = tab_login;
                    }
                }
                else {
                    MessageBox.Show(LocResources.Resources.Warning_ServerUnreachable, LocResources.Resources.Warning);
                }
            });
        }

        /// <summary>
        /// Stores set as the active proxy before ApplyChangesAndCheck runs. The outcome is handled
        /// the same way as in noProxyApply, except that failure shows the failed-to-connect warning
        /// instead.
        /// </summary>
        private void proxyApply(ralveto.Utils.ProxySetting set) {
            IsEnabled = false;
            amazon.lib.Web.ProxySettings = set;
            amazon.lib.Web.ApplyChangesAndCheck((amazon.lib.Result res) => {
                IsEnabled = true;
                if (amazon.lib.Web.LastConnected) {
                    if (onlyProxy) {
                        close();
                        return;
                    }
                    if (App.ShareGUI.usr.IsLogin()) {
                        close();
                    }
                    else {
                        tabs.SelectedItem = tab_login;
                    }
                }
                else {
                    MessageBox.Show(LocResources.Resources.Warning_FailedToConnectToCloud, LocResources.Resources.Warning);
                }
            });
        }

        /// <summary>
        /// Builds settings from the fields; a port that doesn't parse leaves set.port at 0. With
        /// "use system" on, the system proxy is asked which proxy it would use for the service
        /// domain. A different URI means a proxy applies: its host and port replace the typed ones
        /// and the credentials are cleared. The same URI means no proxy, so the proxy is turned
        /// off.
        /// </summary>
        private void proxy_Apply() {
            var set = new ralveto.Utils.ProxySetting() {
                IsOn     = UseProxy.IsChecked == true,
                host     = Address.Text,
                UserName = Username.Text,
                Password = Password.Password,
            };
            Int32.TryParse(Port.Text, out set.port);
            if (set.IsOn) {
                if (UseSystem.IsChecked == true) {
                    try {
                        System.Net.IWebProxy p = WebRequest.GetSystemWebProxy();
                        Uri uri = new Uri(amazon.lib.Web.EvvirelDomain);
                        Uri uri2 = p.GetProxy(uri);
                        if (uri2 != uri) { // прокси обнаружен
                            set.host = uri2.Host;
                            set.port = uri2.Port;
                            set.UserName = null;
                            set.Password = null;
                            proxyApply(set);
                        }
                        else {
                            noProxyApply();
                        }
                    }
                    catch (Exception ex) {
                        // Errors from the system lookup or from building the URI end here, and
                        // nothing is applied.
                        MessageBox.Show(ex.Message, LocResources.Resources.Error);
                    }
                }
                else {
                    proxyApply(set);
                }
            }
            else {
                noProxyApply();
            }
        }

        /// <summary>
        /// Answer is true for "new", false for "existing", and null when cancelled or closed.
        /// </summary>
        Action<bool?> new_or_exist_answer;

        public void show_new_or_exist(Action<bool?> answer) {
            new_or_exist_answer = answer;
            // "New" is selected by default each time the page opens.
            new_or_exist_new.IsChecked = true;
            showTab(tab_new_or_exist, new_or_exist_WindowClosed);
        }

        private void new_or_exist_ok_Click(object sender, System.EventArgs e) {
            if (new_or_exist_answer != null) {
                var _ = new_or_exist_answer;
                new_or_exist_answer = null;
                if (_ != null) {
                    if (new_or_exist_new.IsChecked == true) {
                        _(true);
                    }
                    else {
                        _(false);
                    }
                }
            }
        }

        private void new_or_exist_cancel_Click(object sender, System.EventArgs e) {
            if (new_or_exist_answer != null) {
                var _ = new_or_exist_answer;
                new_or_exist_answer = null;
                _(null);
            }
        }

        private void new_or_exist_WindowClosed() {
            if (new_or_exist_answer != null) {
                var _ = new_or_exist_answer;
                new_or_exist_answer = null;
                _(null);
            }
        }

        Action<amazon.lib.RevisionControl.CreateProjectParams, bool> new_answer;

        /// <summary>
        /// Pre-fills the name and moves keyboard focus to it after the page is shown. OK answers
        /// with the params and false, Cancel with null and true, and closing with null and false,
        /// so the bool tells an explicit cancel from a close.
        /// </summary>
        public void show_new(string project_name, Action<amazon.lib.RevisionControl.CreateProjectParams, bool> answer) {
            new_answer = answer;
            new_text_name.Text = project_name;
            new_text_name.Focusable = true; // в настройках .xaml запрещен
            showTab(tab_new, new_WindowClosed);
            Keyboard.Focus(new_text_name);
        }

        private void new_WindowClosed() {
            if (new_answer != null) {
                var _ = new_answer;
                new_answer = null;
                _(null, false);
            }
        }

        /// <summary>
        /// An empty name does nothing and leaves the callback pending, so the page stays up. The
        /// params always describe a non-cloud project with no shared location.
        /// </summary>
        private void new_ok_Click(object sender, RoutedEventArgs e) {
            if (new_answer != null) {
                if (string.IsNullOrEmpty(new_text_name.Text)) {
                    return;
                }
                var param = new amazon.lib.RevisionControl.CreateProjectParams() {
                    name = new_text_name.Text,
                    is_cloud = false,
                    shared_location_path = null
                };
                var _ = new_answer;
                new_answer = null;
                _(param, false);
            }
        }

        private void new_cancel_Click(object sender, RoutedEventArgs e) {
            if (new_answer != null) {
                var _ = new_answer;
                new_answer = null;
                _(null, true);
            }
        }

        Action<bool, bool> convert_answer;

        /// <summary>
        /// Convert answers a pair (proceed, cancelled): OK gives (true, false), Cancel gives
        /// (false, true), and closing gives (false, false).
        /// </summary>
        public void show_convert(Action<bool, bool> answer) {
            convert_answer = answer;
            showTab(tab_convert, convert_WindowClosed);
        }

        private void convert_cancel_Click(object sender, System.EventArgs e) {
            if (convert_answer != null) {
                var _ = convert_answer;
                convert_answer = null;
                _(false, true);
            }
        }

        private void convert_ok_Click(object sender, System.EventArgs e) {
            if (convert_answer != null) {
                var _ = convert_answer;
                convert_answer = null;
                _(true, false);
            }
        }

        private void convert_WindowClosed() {
            if (convert_answer != null) {
                var _ = convert_answer;
                convert_answer = null;
                _(false, false);
            }
        }

        Action<bool> error_renew_answer;

        /// <summary>
        /// OK answers true. Cancel and closing both answer false.
        /// </summary>
        public void show_error_renew(string message, Action<bool> answer) {
            error_renew_answer = answer;
            error_renew_info.Text = message;
            showTab(tab_error_renew, error_renew_WindowClosed);
        }

        private void error_renew_ok_Click(object sender, System.EventArgs e) {
            if (error_renew_answer != null) {
                var _ = error_renew_answer;
                error_renew_answer = null;
                _(true);
            }
        }

        private void error_renew_cancel_Click(object sender, System.EventArgs e) {
            if (error_renew_answer != null) {
                var _ = error_renew_answer;
                error_renew_answer = null;
                _(false);
            }
        }

        private void error_renew_WindowClosed() {
            if (error_renew_answer != null) {
                var _ = error_renew_answer;
                error_renew_answer = null;
                _(false);
            }
        }

        Action<bool, ralveto.Project.Cad, bool> scene_answer; // do_yes, item, do_relink
        /// <summary>
        /// Backing list for scene_list. show_scene clears and refills it each time.
        /// </summary>
        ObservableCollection<UIScene> scene_lst = new ObservableCollection<UIScene>();

        /// <summary>
        /// Lists each CAD entry of the project, marks which ones this user may pick, preselects
        /// one, and chooses between "new" and "existing". An entry is usable when the project
        /// allows editing it, or when deletion is allowed and its author matches the current user's
        /// e-mail, ignoring case. The preferred entry is the first usable one whose shown name
        /// equals the file name of cad_file_path.
        /// </summary>
        public void show_scene (ralveto.Project project, List<ralveto.Project.Cad> cads, string cad_file_path, Action<bool, ralveto.Project.Cad, bool> answer) {
            string cadFilename = Path.GetFileName(cad_file_path);
            scene_answer = answer;
            scene_lst.Clear();
            scene_list.ItemsSource = scene_lst;
            int my_index = -1;
            foreach (var cad in cads) {
                bool enabled;
                enabled = project.IsEnableEdit(cad);
                if (!enabled) {
                    enabled = project.IsEnable(vim.Marker.OP.CAD_DELETE) && string.Equals(cad.author, vim.UserInfo.CurrentUserEMail, StringComparison.InvariantCultureIgnoreCase);
                }
                var item = new UIScene() {
                    item = cad,
                    _enabled = enabled
                };
                // Example: entry a is locked and entry b is usable, and cad_file_path names file
                // b. my_index becomes 1, so "existing" is checked with b selected. Locked entries
                // never match, because their shown name carries a lock mark and they are skipped
                // anyway.
                if (item._enabled && my_index < 0) {
                    if (string.Equals(item.ToString(), cadFilename, StringComparison.InvariantCultureIgnoreCase)) {
                        my_index = scene_lst.Count;
                    }
                }
                scene_lst.Add(item);
            }
            scene_list.IsEnabled = true;
            scene_new.IsEnabled = true;
            // если в списке можно редактировать всего один элемент, то по умолчанию выбираем list
            if (my_index < 0) { // не подключены в ревите, проверяем на возможность создать новую сцену (как бы new)
                // Falls back to the first usable entry. If none exists, the list and the
                // "existing" option are disabled.
                for (int i = 0; i < scene_lst.Count; ++i) {
                    UIScene item = scene_lst[i];
                    if (item._enabled) {
                        my_index = i;
                        break;
                    }
                }
                if (my_index < 0) { // вообще нельзя подключиться
                    scene_list.IsEnabled = false; // в списке ничего кликабельного
                    scene_exist.IsEnabled = false;
                }
                else {
                    scene_list.SelectedIndex = my_index; // чтоб было по-умолчанию выбрано
                    scene_exist.IsEnabled = true;
                }
                // "New" is preferred whenever 3D or 2D creation is allowed. Otherwise "new" is
                // disabled and only "existing" remains.
                if (project.IsEnableCreate3d() || project.IsEnableCreate2d(null)) { // если сцену можно создавать
                    scene_new.IsChecked = true;
                    scene_exist.IsChecked = false;
                }
                else { // в списке можно менять только
                    scene_new.IsEnabled = false;

                    scene_new.IsChecked = false;
                    scene_exist.IsChecked = true;
                }
            }
            else { // подключены в ревите
                // When the host file matched an entry, "existing" is checked. "New" stays
                // available only if creation is allowed.
                scene_list.SelectedIndex = my_index; // чтоб было по-умолчанию выбрано
                scene_new.IsChecked = false;
                if (!project.IsEnableCreate3d() && !project.IsEnableCreate2d(null)) {
                    scene_new.IsEnabled = false;
                }
                scene_exist.IsChecked = true; // если подключили, то, скорее всего, выбирает то что слева
                scene_exist.IsEnabled = true;
            }
            showTab(tab_scene, scene_WindowClosed);
        }

        /// <summary>
        /// Returns null both for "new scene" and for "existing" with nothing selected, so callers
        /// get the same null in either case.
        /// </summary>
        ralveto.Project.Cad scene_selected() {
            if (scene_new.IsChecked == true) { // new scene
                return null;
            }
            UIScene item = scene_list.SelectedItem as UIScene;
            if (item != null) {
                return item.item;
            }
            return null;
        }

        /// <summary>
        /// Relink answers (true, null, true). OK gives (true, selection, false), while Cancel and
        /// close give (false, selection, false) and still pass the current selection.
        /// </summary>
        private void scene_relink_Click(object sender, System.EventArgs e) {
            if (scene_answer != null) {
                var _ = scene_answer;
                scene_answer = null;
                _(true, null, true);
            }
        }

        private void scene_ok_Click(object sender, System.EventArgs e) {
            if (scene_answer != null) {
                var _ = scene_answer;
                scene_answer = null;
                _(true, scene_selected(), false);
            }
        }

        private void scene_cancel_Click(object sender, System.EventArgs e) {
            if (scene_answer != null) {
                var _ = scene_answer;
                scene_answer = null;
                _(false, scene_selected(), false);
            }
        }

        private void scene_WindowClosed() {
            if (scene_answer != null) {
                var _ = scene_answer;
                scene_answer = null;
                _(false, scene_selected(), false);
            }
        }

        Action<bool?, vim.ExportParams, bool> options_answer; // do_yes, export_options
        /// <summary>
        /// Host client used for the sheet-selection RPC from the options page.
        /// </summary>
        DorviLin.AppCadMirrorClient options_appCad;

        /// <summary>
        /// Fills the export options page and keeps exportParams and the view list in fields for
        /// reading back later. A 3D sub-option starts checked only if the 3D box itself ended up
        /// checked. For example, with enable3d false, rooms, grids, levels, views, render
        /// appearance and overwrite all start unchecked whatever exportParams holds. Checkbox
        /// visibility follows what the host plugin supports, and an empty but visible view list
        /// turns 3D off and disables it.
        /// </summary>
        public void show_options(DorviLin.AppCadMirrorClient appCad, string exportTo, vim.ExportParams exportParams, 
            vim.ExportNightViewsAndWorksets exportViews,
            bool enable3d, bool enable2d, bool enableView,
            Action<bool?, vim.ExportParams, bool> answer) {
            vim.HostApp.Id appId = AppShareGUIMaster.HostAppId(appCad.config.type);
            options_appCad = appCad;
            options_answer = answer;
            this.exportParams = exportParams;
            exportViewsAndWorksets = exportViews;
            options_project_name.Text = exportTo;
            options_project_name.ToolTip = exportTo;
            options_model3d.IsChecked = enable3d ? exportParams.model3d : false;
            options_model3d.IsEnabled = enable3d;

            bool enable3d2 = options_model3d.IsChecked == true;
            options_render_appearance.IsChecked = enable3d2
                ? exportParams.render_appearance : false;
            options_overwrite.IsChecked = enable3d2
                ? exportParams.overwrite_materials : false;
            options_sheets.IsChecked = enable2d ? exportParams.sheets : false;
            options_sheets.IsEnabled = enable2d;
            options_views.IsChecked = enable3d2 ? (enableView ? exportParams.views : false) : false;
            if(!enableView) {
                options_views.IsEnabled = false;
            }
            options_rooms.IsChecked = enable3d2 ? exportParams.rooms : false;
            options_grids.IsChecked = enable3d2 ? exportParams.grids : false;
            options_levels.IsChecked = enable3d2 ? exportParams.levels : false;
            // The view picker is hidden for five host ids. For those ids, an empty view list does
            // not disable the 3D box.
            bool show_view = !(appId == vim.HostApp.Id.Archicad
                || appId == vim.HostApp.Id.TEKLA
                || appId == vim.HostApp.Id.Rhino
                || appId == vim.HostApp.Id.LUMION
                || appId == vim.HostApp.Id.Autocad);
            if(!show_view) {
                options_view.Visibility = Visibility.Collapsed;
            }
            options_render_appearance.Visibility = vim.HostApp.IsPluginSupportRenderAppearence(appId) ? Visibility.Visible : Visibility.Collapsed;
            // For one host id, the render checkbox is given a different label.
            if (appId == vim.HostApp.Id.LUMION) {
                options_render_appearance.Content = "Import textures";
            }
            options_sheets.Visibility = vim.HostApp.IsPluginSupportSheets(appId) ? Visibility.Visible : Visibility.Collapsed;
            boptions_sheets.Visibility = vim.HostApp.IsPluginSupportSheets(appId) ? Visibility.Visible : Visibility.Collapsed;
            options_views.Visibility = vim.HostApp.IsPluginSupportViewpoints(appId) ? Visibility.Visible : Visibility.Collapsed;
            options_rooms.Visibility = vim.HostApp.IsPluginSupportRooms(appId) ? Visibility.Visible : Visibility.Collapsed;
            options_grids.Visibility = vim.HostApp.IsPluginSupportGrids(appId) ? Visibility.Visible : Visibility.Collapsed;
            options_levels.Visibility = vim.HostApp.IsPluginSupportLevels(appId) ? Visibility.Visible : Visibility.Collapsed;
            options_fill_view(exportParams, exportViews, "{3D}", options_view);
            if(show_view && options_view.Items.Count == 0) {
                // если вообще нету нету видов 3d, то не разрешаем включать 3d модели
                options_model3d.IsChecked = false;
                options_model3d.IsEnabled = false;
            }
            showTab(tab_options, options_WindowClosed);
        }

        /// <summary>
        /// Object edited by the options page. options_read_exportParams writes into it, and
        /// options_button_select_Click may replace it with the one the host returns.
        /// </summary>
        vim.ExportParams exportParams;
        /// <summary>
        /// Views and worksets for the page being shown, set by show_options and show_night. It is
        /// indexed by combo SelectedIndex, so it must be the same list that options_fill_view
        /// sorted.
        /// </summary>
        vim.ExportNightViewsAndWorksets exportViewsAndWorksets;

        /// <summary>
        /// Orders views by name using string.Compare's culture-aware, case-sensitive default.
        /// </summary>
        private int viewsCompare(vim.ExportWorkset x, vim.ExportWorkset y) {
            return string.Compare(x.name, y.name);
        }

        /// <summary>
        /// Sorts exportViews.views in place and lists the names in that order, so a combo index
        /// equals an index into the sorted list, which the read-back code depends on. The wanted
        /// view is exportParams.view, else the host's current view, else default_view, matched
        /// ignoring case. Example: views "B" and "A", an empty exportParams.view and current view
        /// "b" sort to A, B and select index 1.
        /// </summary>
        private void options_fill_view(vim.ExportParams exportParams, vim.ExportNightViewsAndWorksets exportViews, string default_view, ComboBox comboBox) {
            comboBox.Items.Clear();
            if (exportViews != null && exportViews.views != null) {
                exportViews.views.Sort(viewsCompare);
                int index = 0;
                int current_view_index = -1;
                string current_name = exportParams.view;
                if (String.IsNullOrEmpty(current_name) && exportViews.current_view != null)
                    current_name = exportViews.current_view.name;
                if (String.IsNullOrEmpty(current_name))
                    current_name = default_view;
                foreach (var it in exportViews.views) {
                    comboBox.Items.Add(it.name);
                    if (string.Compare(it.name, current_name, true) == 0) {
                        current_view_index = index;
                    }
                    index++;
                }
                if (current_view_index >= 0) {
                    comboBox.SelectedIndex = current_view_index;
                }
                else if (exportViewsAndWorksets.views.Count > 0) {
                    comboBox.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Copies every checkbox into exportParams. view and view_uuid are cleared, then set again
        /// only when a view is selected, taken from the sorted list at the combo's index.
        /// </summary>
        private void options_read_exportParams() {
            exportParams.model3d = options_model3d.IsChecked == true;
            exportParams.render_appearance = options_render_appearance.IsChecked == true;
            exportParams.overwrite_materials = options_overwrite.IsChecked == true;
            exportParams.sheets = options_sheets.IsChecked == true;
            exportParams.views = options_views.IsChecked == true;
            exportParams.rooms = options_rooms.IsChecked == true;
            exportParams.grids = options_grids.IsChecked == true;
            exportParams.levels = options_levels.IsChecked == true;
            exportParams.view = null;
            exportParams.view_uuid = null;
            if (options_view.Items.Count > 0 && options_view.SelectedIndex >= 0) {
                exportParams.view = exportViewsAndWorksets.views[options_view.SelectedIndex].name;
                exportParams.view_uuid = exportViewsAndWorksets.views[options_view.SelectedIndex].uuid;
            }
        }

        /// <summary>
        /// Hides the window while the host shows its own sheet dialog over RPC, sending the current
        /// params, the avatar and the online state. The reply arrives as a callback and is queued
        /// to the main thread. Returned params replace exportParams only when present and when the
        /// host dialog was neither cancelled nor sent back; the sheets flag is then recomputed from
        /// the returned sheet list. The window is shown again in every case.
        /// </summary>
        private void options_button_select_Click(object sender, EventArgs e) {
            if (options_answer != null) {
                App.THIS.markersWindow.Hide();
                App.THIS.markersWindow.ShowInTaskbar = false;
                vim.ExportSheetsDialog dataDlg = new vim.ExportSheetsDialog() {
                    export_params = exportParams,
                    avatarUrl = amazon.lib.Web.CacheDowloadedUrl(vim.UserInfo.CurrentUser.AvatarUrl, false),
                    is_online = amazon.lib.Web.LastConnected
                };
                SLog.Write("RequestExport.Stage: requestExportSheetOptions");
                options_appCad.rpc.request("rpcRequestSheets", vim.ExportSheetsDialog.SerializeToBytes(dataDlg)
                    , delegate (DorviLin.RPC.Result res, byte[] data) {
                    vim.MainThreadActions.Add(() => {
                        // An RPC error is only logged, and any data that came back is still used
                        // below.
                        if (res != DorviLin.RPC.Result.OK) {
                            SLog.Write("RequestExport.Stage: requestExportSheetOptions rpc error cancel");
                        }
                        if (data != null) {
                            vim.ExportSheetsDialog dataDlg2 = vim.ExportSheetsDialog.Deserialize(data);
                            if (dataDlg2.export_params != null && !dataDlg2.is_cancel && !dataDlg2.is_prev) {
                                exportParams = dataDlg2.export_params;
                                exportParams.sheets = !AppShareGUIMaster.IsNullOrEmptySheetArray(exportParams, options_appCad);
                            }
                        }
                        else {
                            SLog.Write("RequestExport.Stage: requestExportSheetOptions data == null cancel");
                        }
                        App.THIS.markersWindow.Show();
                        App.THIS.markersWindow.ShowInTaskbar = true;
                    });
                });
            }
        }

        /// <summary>
        /// OK reads the controls back and answers (true, params, false).
        /// </summary>
        private void options_button_ok_Click(object sender, EventArgs e) {
            if (options_answer != null) {
                Action<bool?, vim.ExportParams, bool> _ = options_answer;
                options_answer = null;
                options_read_exportParams();
                _(true, exportParams, false);
            }
        }

        /// <summary>
        /// Cancel still reads the controls back and returns the edited params, with false as the
        /// first value.
        /// </summary>
        private void options_button_cancel_Click(object sender, EventArgs e) {
            if (options_answer != null) {
                Action<bool?, vim.ExportParams, bool> _ = options_answer;
                options_answer = null;
                options_read_exportParams();
                _(false, exportParams, false);
            }
        }

        /// <summary>
        /// "Change" answers (true, null, true) without reading the controls, leaving exportParams
        /// as it was.
        /// </summary>
        private void options_button_change_Click(object sender, EventArgs e) {
            if (options_answer != null) {
                Action<bool?, vim.ExportParams, bool> _ = options_answer;
                options_answer = null;
                _(true, null, true);
            }
        }

        /// <summary>
        /// Closing reads the controls back and answers with null as the first value.
        /// </summary>
        private void options_WindowClosed() {
            if (options_answer != null) {
                Action<bool?, vim.ExportParams, bool> _ = options_answer;
                options_answer = null;
                options_read_exportParams();
                _(null, exportParams, false);
            }
        }

        /// <summary>
        /// Progress source of the running export. It is non-null only between show_progress and
        /// completed, a cancel, or clear.
        /// </summary>
        DorviLin.RPC.ProgressAsync progressa = null;
        /// <summary>
        /// Together with progress_scale, maps the source's 0–1 range onto part of the bar: the
        /// shown value is offset + raw * scale.
        /// </summary>
        float progress_offset = 0f;
        float progress_scale = 1f;

        /// <summary>
        /// Can be raised off the UI thread, so the work is posted to the dispatcher. It reads the
        /// progressa field rather than its argument, so updates that arrive after completed or a
        /// cancel find null and do nothing. The bar is redrawn only when the raw value moves by
        /// more than 0.01 or the message changes.
        /// </summary>
        private void OnUpdate(ralveto.ProgressAsyncInterface _progressa) {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => {
                if(progressa != null) {
                    string msg;
                    float val = progressa.Get(out msg);
                    if(Math.Abs(progress_prev - val) > 0.01f || progress_prev_msg != msg) {
                        progress_prev_msg = msg;
                        progress_prev = val;
                        if (ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.LOG_EXPORT)) {
                            SLog.Write("progress: {0} '{1}'", val, msg);
                        }
                        if(val < 0f) {
                            val = 0f;
                        }
                        if(val > 1f) {
                            val = 1f;
                        }
                        // Example: offset 0.5, scale 0.5 and raw 0.4 map to 0.7, and the text
                        // shows 70 percent. A raw 1.3 is clamped to 1 first and maps to 1.0.
                        val = progress_offset + val * progress_scale;
                        progress_progress.Value = val;
                        progress_info.Text = msg;
                        // The cast truncates, so 0.999 shows 99 and the display reaches 100 only
                        // at exactly 1.0.
                        int proc = (int)(val * 100f);
                        progress_percent.Text = String.Format(LocResources.Resources.Export_Progress, proc);
                    }
                }
            }));
        }

        /// <summary>
        /// Last raw value and message that were drawn, used to skip redundant redraws.
        /// </summary>
        string progress_prev_msg;
        /// <summary>
        /// Starts at -1, so the first update with any raw value above -0.99 differs by more than
        /// 0.01 and is drawn.
        /// </summary>
        float progress_prev = -1f;

        /// <summary>
        /// Resets the change filter and subscribes OnUpdate. Values from set_progress are kept from
        /// the last call, not reset here. Closing the page cancels the task if it is still being
        /// followed.
        /// </summary>
        public void show_progress(DorviLin.RPC.ProgressAsync progressa) {
            progress_prev = -1f;
            progress_prev_msg = null;
            this.progressa = progressa;
            progressa.update += OnUpdate;
            showTab(tab_progress, progress_WindowClosed);
        }
        
        /// <summary>
        /// The export task has ended in the CAD host: its progress is no longer followed or
        /// cancelled from here.
        /// </summary>
        public void completed() {
            if (progressa != null) {
                progressa.update -= OnUpdate;
                progressa = null;
            }
        }

        /// <summary>
        /// Shows how an export ended: the error page when _error is set, else the warning page.
        /// </summary>
        public void show_content(string title, string message, int _error = 0) {
            // Any nonzero _error picks the error page. Both pages clear pending answers, and
            // closing either one exits the app.
            if (_error != 0) {
                show_error(message);
            } else {
                show_warning(title, message);
            }
        }

        /// <summary>
        /// Lets callers spread several stages over one bar. For example, offset 0 with scale 0.5
        /// covers the first half, then offset 0.5 with scale 0.5 covers the second.
        /// </summary>
        public void set_progress(float offset, float scale) {
            progress_offset = offset;
            progress_scale = scale;
        }

        /// <summary>
        /// Cancels, unsubscribes and forgets the source, so later clicks or a window close do
        /// nothing.
        /// </summary>
        private void progress_cancel_Click(object sender, RoutedEventArgs e) {
            if(progressa != null) {
                progressa.CancelRequest();
                progressa.update -= OnUpdate;
                progressa = null;
            }
        }

        private void progress_WindowClosed() {
            if (progressa != null) {
                progress_cancel_Click(null, null);
            }
        }

        /// <summary>
        /// Host client used for the sheet RPC from the schedule page.
        /// </summary>
        DorviLin.AppCadMirrorClient night_appCad;
        /// <summary>
        /// Schedule settings edited in place. The same object goes back in every answer except
        /// "change".
        /// </summary>
        vim.ImportLocalLocation night_params;
        /// <summary>
        /// Whether the active flag was set before this visit. It lets OK record a statistic only
        /// when scheduling is first switched on.
        /// </summary>
        bool night_prevEnabled;
        Action<bool?, vim.ImportLocalLocation, bool> night_answer;

        /// <summary>
        /// Resizes the grid for this page and wraps answer so the old size comes back before the
        /// caller runs, however the page ends. Copies the export settings into the controls with
        /// the same 3D rules as show_options. Decodes the weekday bits and the time of day into
        /// 12-hour form, and fills the view list with its own default name.
        /// </summary>
        public void show_night(DorviLin.AppCadMirrorClient appCad, string exportTo, vim.ImportLocalLocation night_params, bool isLocal, 
            vim.ExportNightViewsAndWorksets exportNightViewsAndWorksets, bool enable3d, bool enable2d, bool enableView, 
            Action<bool?, vim.ImportLocalLocation, bool> answer) {
            vim.HostApp.Id appId = AppShareGUIMaster.HostAppId(appCad.config.type);
            night_appCad = appCad;
            double t_w = top_grid.Width;
            double t_h = top_grid.Height;
            top_grid.Height = 649;
            top_grid.Width = t_w + 12;
            night_answer = delegate (bool? ok, vim.ImportLocalLocation param, bool relink) {
                top_grid.Height = t_h;
                top_grid.Width = t_w;
                answer(ok, param, relink);
            };
            // One host id gets neither the view page nor the workset page. For others, the workset
            // page is hidden when no worksets were provided.
            bool hideView = appId == vim.HostApp.Id.Archicad;
            if (hideView) {
                night_page_view.Visibility = Visibility.Collapsed;
                night_page_workset.Visibility = Visibility.Collapsed;
            }
            else if(exportNightViewsAndWorksets == null
                || exportNightViewsAndWorksets.worksets == null 
                || exportNightViewsAndWorksets.worksets.Count == 0) {
                night_page_workset.Visibility = Visibility.Collapsed;
            }
            night_project_name.Text = exportTo;
            night_project_name.ToolTip = exportTo;
            this.night_params = night_params;
            night_prevEnabled = (night_params.days_of_week & MarkersWindow.night_Active) != 0;
            // The flag is set on the caller's object right away, so cancel and close also return
            // it set.
            night_params.days_of_week |= MarkersWindow.night_Active;
            exportViewsAndWorksets = exportNightViewsAndWorksets;
            // A local naming the nested export settings. It is separate from the exportParams
            // field used by the options page.
            vim.ExportParams exportParams = night_params.export_params;
            night_workset_sync.IsChecked = exportParams.night_sync_with_central;
            night_workset_relinquish.IsChecked = exportParams.night_sync_with_central_relinquish;
            night_3d.IsChecked = enable3d ? exportParams.model3d : false;
            night_3d.IsEnabled = enable3d;
            bool enable3d2 = night_3d.IsChecked == true;
            night_render.IsChecked = enable3d2 ? exportParams.render_appearance : false;
            night_overwrite.IsChecked = enable3d2 ? exportParams.overwrite_materials : false;
            night_sheets.IsChecked = enable2d ? exportParams.sheets : false;
            night_sheets.IsEnabled = enable2d;
            night_view.IsChecked = enable3d2 ? (enableView ? exportParams.views : false) : false;
            if (!enableView) {
                night_view.IsEnabled = false;
            }
            night_rooms.IsChecked = enable3d2 ? exportParams.rooms : false;
            night_grids.IsChecked = enable3d2 ? exportParams.grids : false;
            night_levels.IsChecked = enable3d2 ? exportParams.levels : false;
            night_render.Visibility = vim.HostApp.IsPluginSupportRenderAppearence(appId) ? Visibility.Visible : Visibility.Collapsed;
            night_sheets.Visibility = vim.HostApp.IsPluginSupportSheets(appId) ? Visibility.Visible : Visibility.Collapsed;
            bnight_sheets.Visibility = vim.HostApp.IsPluginSupportSheets(appId) ? Visibility.Visible : Visibility.Collapsed;
            night_view.Visibility = vim.HostApp.IsPluginSupportViewpoints(appId) ? Visibility.Visible : Visibility.Collapsed;
            night_rooms.Visibility = vim.HostApp.IsPluginSupportRooms(appId) ? Visibility.Visible : Visibility.Collapsed;
            night_grids.Visibility = vim.HostApp.IsPluginSupportGrids(appId) ? Visibility.Visible : Visibility.Collapsed;
            night_levels.Visibility = vim.HostApp.IsPluginSupportLevels(appId) ? Visibility.Visible : Visibility.Collapsed;
            night_cloud.IsChecked = night_params.commit;
            if (isLocal) { // теперь локальные тоже при проигрывании коммитят, ибо картинки передают через сервер
                night_cloud.Visibility = Visibility.Collapsed;
            }
            // Bit 0 of days_of_week is Sunday and bits 1–6 are Monday to Saturday. For example, a
            // mask with only bits 1 and 6 set (0x42) checks Monday and Saturday.
            night_mon.IsChecked = (night_params.days_of_week & (1 << 1)) != 0;
            night_tue.IsChecked = (night_params.days_of_week & (1 << 2)) != 0;
            night_wed.IsChecked = (night_params.days_of_week & (1 << 3)) != 0;
            night_thu.IsChecked = (night_params.days_of_week & (1 << 4)) != 0;
            night_fri.IsChecked = (night_params.days_of_week & (1 << 5)) != 0;
            night_sat.IsChecked = (night_params.days_of_week & (1 << 6)) != 0;
            night_sun.IsChecked = (night_params.days_of_week & (1 << 0)) != 0;
            // time_of_day holds ticks since midnight, turned into a 12-hour value with an AM/PM
            // label. 13:05 shows PM, 1 and 5; 00:30 shows AM, 12 and 30; 12:00 shows PM and 12.
            TimeSpan ts = new TimeSpan(night_params.time_of_day);
            night_m.Text = ts.Minutes.ToString();
            int h = ts.Hours;
            if (h < 12) {
                night_am.Visibility = Visibility.Visible;
                night_pm.Visibility = Visibility.Collapsed;
            }
            else {
                night_am.Visibility = Visibility.Collapsed;
                night_pm.Visibility = Visibility.Visible;
                h -= 12;
            }
            if (h == 0) {
                h = 12;
            }
            night_h.Text = h.ToString();
            options_fill_view(exportParams, exportNightViewsAndWorksets, "evvirel scheduler", night_views);
            if (!hideView) {
                if (night_views.Items.Count == 0) {
                    // если вообще нету нету видов 3d, то не разрешаем включать 3d модели
                    night_3d.IsChecked = false;
                    night_3d.IsEnabled = false;
                }
            }
            showTab(tab_night, night_WindowClosed);
        }

        /// <summary>
        /// Follows the same flow as options_button_select_Click, but writes the returned params
        /// into night_params.export_params.
        /// </summary>
        private void night_button_select_Click(object sender, RoutedEventArgs e) {
            if (night_answer != null) {
                App.THIS.markersWindow.Hide();
                App.THIS.markersWindow.ShowInTaskbar = false;
                vim.ExportSheetsDialog dataDlg = new vim.ExportSheetsDialog() {
                    export_params = night_params.export_params,
                    avatarUrl = amazon.lib.Web.CacheDowloadedUrl(vim.UserInfo.CurrentUser.AvatarUrl, false),
                    is_online = amazon.lib.Web.LastConnected
                };
                SLog.Write("RequestExportNight.Stage: requestExportSheetOptions");
                night_appCad.rpc.request("rpcRequestSheets", vim.ExportSheetsDialog.SerializeToBytes(dataDlg)
                    , delegate (DorviLin.RPC.Result res, byte[] data) {
                    vim.MainThreadActions.Add(() => {
                        if (res != DorviLin.RPC.Result.OK) {
                            SLog.Write("RequestExportNight.Stage: requestExportSheetOptions rpc error cancel");
                        }
                        if (data != null) {
                            vim.ExportSheetsDialog dataDlg2 = vim.ExportSheetsDialog.Deserialize(data);
                            if (dataDlg2.export_params != null && !dataDlg2.is_cancel && !dataDlg2.is_prev) {
                                night_params.export_params = dataDlg2.export_params;
                                night_params.export_params.sheets = !AppShareGUIMaster.IsNullOrEmptySheetArray(night_params.export_params, night_appCad);
                            }
                        }
                        else {
                            SLog.Write("RequestExportNight.Stage: requestExportSheetOptions data == null cancel");
                        }
                        App.THIS.markersWindow.Show();
                        App.THIS.markersWindow.ShowInTaskbar = true;
                    });
                });
            }
        }

        /// <summary>
        /// Writes every control back into night_params. Only bits 0–6 of the day mask are set or
        /// cleared, so the active flag survives. The hour is clamped to 1–12, 12 becomes 0, and PM
        /// adds 12: "12" PM gives 12:00, "12" AM gives 00:00 and "7" PM gives 19:00. Unparsable
        /// hour text becomes 1, and minutes are clamped to 0–59, with unparsable text becoming 0.
        /// </summary>
        private void night_get() {
            vim.ExportParams exportParams = night_params.export_params;
            exportParams.night_sync_with_central = night_workset_sync.IsChecked == true;
            exportParams.night_sync_with_central_relinquish = night_workset_relinquish.IsChecked == true;
            exportParams.model3d = night_3d.IsChecked == true;
            exportParams.render_appearance = night_render.IsChecked == true;
            exportParams.overwrite_materials = night_overwrite.IsChecked == true;
            exportParams.sheets = night_sheets.IsChecked == true;
            exportParams.views = night_view.IsChecked == true;
            exportParams.rooms = night_rooms.IsChecked == true;
            exportParams.grids = night_grids.IsChecked == true;
            exportParams.levels = night_levels.IsChecked == true;
            night_params.commit = night_cloud.IsChecked == true;
            // days_of_week
            if (night_mon.IsChecked == true) {
                night_params.days_of_week |= (1 << 1);
            }
            else {
                night_params.days_of_week &= ~(1 << 1);
            }
            if (night_tue.IsChecked == true) {
                night_params.days_of_week |= (1 << 2);
            }
            else {
                night_params.days_of_week &= ~(1 << 2);
            }
            if (night_wed.IsChecked == true) {
                night_params.days_of_week |= (1 << 3);
            }
            else {
                night_params.days_of_week &= ~(1 << 3);
            }
            if (night_thu.IsChecked == true) {
                night_params.days_of_week |= (1 << 4);
            }
            else {
                night_params.days_of_week &= ~(1 << 4);
            }
            if (night_fri.IsChecked == true) {
                night_params.days_of_week |= (1 << 5);
            }
            else {
                night_params.days_of_week &= ~(1 << 5);
            }
            if (night_sat.IsChecked == true) {
                night_params.days_of_week |= (1 << 6);
            }
            else {
                night_params.days_of_week &= ~(1 << 6);
            }
            if (night_sun.IsChecked == true) {
                night_params.days_of_week |= (1 << 0);
            }
            else {
                night_params.days_of_week &= ~(1 << 0);
            }
            int h = 0;
            Int32.TryParse(night_h.Text, out h);
            if (h < 1) {
                h = 1;
            }
            if (h > 12) {
                h = 12;
            }
            if(h == 12) {
                h = 0;
            }
            if (night_pm.Visibility == Visibility.Visible) {
                h += 12;
            }
            int m = 0;
            Int32.TryParse(night_m.Text, out m);
            if(m < 0) {
                m = 0;
            }
            if (m > 59) {
                m = 59;
            }
            TimeSpan ts = new TimeSpan(h, m, 0);
            night_params.time_of_day = ts.Ticks;
            exportParams.view = null;
            if (night_views.Items.Count > 0 && night_views.SelectedIndex >= 0) {
                exportParams.view = exportViewsAndWorksets.views[night_views.SelectedIndex].name;
                exportParams.view_uuid = exportViewsAndWorksets.views[night_views.SelectedIndex].uuid;
            }
            // With no worksets offered, the workset list is cleared. Otherwise an existing choice
            // is kept, and a missing or empty one defaults to every workset currently open, stored
            // by uuid only.
            if(exportViewsAndWorksets == null
                || exportViewsAndWorksets.worksets == null 
                || exportViewsAndWorksets.worksets.Count == 0) {
                exportParams.night_worksets = null;
            } else {
                if (exportParams.night_worksets == null || exportParams.night_worksets.Count == 0) {
                    exportParams.night_worksets = new List<vim.ExportWorkset>();
                    foreach (var it in exportViewsAndWorksets.worksets) {
                        if (it.open) {
                            exportParams.night_worksets.Add(new vim.ExportWorkset() { uuid = it.uuid });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// On first activation, OK logs an enable statistic. It then reads the controls back and
        /// answers (true, params, false).
        /// </summary>
        private void night_ok_Click(object sender, RoutedEventArgs e) {
            if (night_answer != null) {
                Action<bool?, vim.ImportLocalLocation, bool> _ = night_answer;
                night_answer = null;
                if (!night_prevEnabled) {
                    Dictionary<string, string> parameters = new Dictionary<string, string>();
                    parameters.Add("initiator", "exporter");
                    Statistic.Add(vim.StatActionType.ENABLE_PREVIEW, 0f, parameters);
                }
                night_get();
                _(true, night_params, false);
            }
        }

        /// <summary>
        /// Cancel also reads the controls back, so the caller still gets the edited params, with
        /// false as the first value.
        /// </summary>
        private void night_cancel_Click(object sender, RoutedEventArgs e) {
            if (night_answer != null) {
                Action<bool?, vim.ImportLocalLocation, bool> _ = night_answer;
                night_answer = null;
                night_get();
                _(false, night_params, false);
            }
        }

        /// <summary>
        /// Closing reads the controls back and answers with null as the first value.
        /// </summary>
        private void night_WindowClosed() {
            if (night_answer != null) {
                Action<bool?, vim.ImportLocalLocation, bool> _ = night_answer;
                night_answer = null;
                night_get();
                _(null, night_params, false);
            }
        }

        /// <summary>
        /// "Change" answers (true, null, true) without reading the controls.
        /// </summary>
        private void night_button_change_Click(object sender, EventArgs e) {
            if (night_answer != null) {
                Action<bool?, vim.ImportLocalLocation, bool> _ = night_answer;
                night_answer = null;
                _(true, null, true);
            }
        }

        /// <summary>
        /// Allows the box to be empty while typing. Otherwise, when the text is not an hour from 1
        /// to 12, it undoes the last edit by removing the characters that edit added. Example: "1"
        /// followed by typing "3" gives "13"; the edit added one character at offset 1, so the text
        /// goes back to "1".
        /// </summary>
        private void night_h_TextChanged(object sender, TextChangedEventArgs e) {
            TextBox tb = sender as TextBox;
            int v = -1;
            if (string.IsNullOrWhiteSpace(tb.Text)) {
                return;
            }
            bool ok = Int32.TryParse(tb.Text, out v);
            if (ok) {
                if (v < 1 || v > 12) {
                    ok = false;
                }
            }
            if (!ok) {
                int lastChangeLength = e.Changes.ElementAt(0).AddedLength;
                int offset = e.Changes.ElementAt(0).Offset;
                tb.Text = tb.Text.Remove(offset, lastChangeLength);
            }
        }

        /// <summary>
        /// Leaving the box empty or invalid resets it to 12.
        /// </summary>
        private void night_h_LostFocus(object sender, RoutedEventArgs e) {
            int v = -1;
            bool ok = Int32.TryParse(night_h.Text, out v);
            if (ok) {
                if (v < 1 || v > 12) {
                    ok = false;
                }
            }
            if (!ok) {
                night_h.Text = "12";
            }
        }

        /// <summary>
        /// Same rule as the hour box, for minutes from 0 to 59.
        /// </summary>
        private void night_m_TextChanged(object sender, TextChangedEventArgs e) {
            TextBox tb = sender as TextBox;
            int v = -1;
            if (string.IsNullOrWhiteSpace(tb.Text)) {
                return;
            }
            bool ok = Int32.TryParse(tb.Text, out v);
            if (ok) {
                if (v < 0 || v > 59) {
                    ok = false;
                }
            }
            if (!ok) {
                int lastChangeLength = e.Changes.ElementAt(0).AddedLength;
                int offset = e.Changes.ElementAt(0).Offset;
                tb.Text = tb.Text.Remove(offset, lastChangeLength);
            }
        }

        /// <summary>
        /// Leaving the box empty or invalid resets it to 0.
        /// </summary>
        private void night_m_LostFocus(object sender, RoutedEventArgs e) {
            int v = -1;
            bool ok = Int32.TryParse(night_m.Text, out v);
            if (ok) {
                if (v < 0 || v > 59) {
                    ok = false;
                }
            }
            if (!ok) {
                night_m.Text = "0";
            }
        }

        /// <summary>
        /// Clicking the visible label swaps it for the other one. Whichever label is visible is the
        /// AM/PM state that night_get reads.
        /// </summary>
        private void night_am_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            night_am.Visibility = Visibility.Collapsed;
            night_pm.Visibility = Visibility.Visible;
        }

        private void night_pm_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            night_am.Visibility = Visibility.Visible;
            night_pm.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Opens the workset chooser modally on the current export params. This window's Topmost is
        /// dropped during the dialog so the dialog stays above it, and is set back to true
        /// afterwards.
        /// </summary>
        private void night_select_worksets_Click(object sender, RoutedEventArgs e) {
            WorksetsWindow win = new WorksetsWindow(night_params.export_params, exportViewsAndWorksets.worksets);
            Topmost = false;
            win.Topmost = true;
            win.ShowDialog();
            Topmost = true;
        }

        /// <summary>
        /// Turns a server or region id into a resource key by replacing hyphens with underscores,
        /// so "a-b" becomes "a_b", then returns its localized text. ResourceManager.GetString
        /// returns null for a missing key.
        /// </summary>
        string regionI18N(string regin_key) {
            string key = regin_key.Replace('-', '_');
            return LocResources.Resources.ResourceManager.GetString(key);
        }
        Action<bool> region_answer;

        /// <summary>
        /// Fills both messages with localized region names. Unlink answers true, while OK and
        /// closing answer false.
        /// </summary>
        public void show_region(string prjRegion, string loginRegion, Action<bool> answer ) {
            region_msg1.Text = String.Format(LocResources.Resources.ExportRegionMismatch1, regionI18N(prjRegion), regionI18N(loginRegion));
            region_msg2.Text = String.Format(LocResources.Resources.ExportRegionMismatch2, regionI18N(prjRegion));
            region_answer = answer;
            showTab(tab_region, region_WindowClosed);
        }

        private void region_unlink_Click(object sender, System.EventArgs e) {
            if (region_answer != null) {
                var _ = region_answer;
                region_answer = null;
                _(true);
            }
        }

        private void region_ok_Click(object sender, System.EventArgs e) {
            if (region_answer != null) {
                var _ = region_answer;
                region_answer = null;
                _(false);
            }
        }

        void region_WindowClosed() {
            if (region_answer != null) {
                var _ = region_answer;
                region_answer = null;
                _(false);
            }
        }

        Action<bool> lock_answer;

        /// <summary>
        /// Subscribes to lock-host events and waits. The page answers true once the lock is found
        /// released, and false on cancel or close. The delegate is kept in a field so the same
        /// instance can be unsubscribed later.
        /// </summary>
        public void show_lock(ralveto.ProjectReference projectReference, string lockHostId, Action<bool> answer) {
            lock_answer = answer;
            lock_folder = App.ShareGUI.projectFolder(projectReference);
            this.lockHostId = lockHostId;
            eventOnLockHost = _eventOnLockHost;
            App.ShareGUI.appShare.eventOnLockHost += eventOnLockHost;
            showTab(tab_lock, lock_WindowClosed);
        }

        private void lock_cancel_Click(object sender, System.EventArgs e) {
            if (lock_answer != null) {
                var _ = lock_answer;
                lock_answer = null;
                _(false);
            }
        }

        private void lock_WindowClosed() {
            if (lock_answer != null) {
                var _ = lock_answer;
                lock_answer = null;
                _(false);
            }
        }

        string lock_folder;

        string lockHostId;
        Action<string, string, int> eventOnLockHost;

        /// <summary>
        /// Ignores its arguments and re-checks the stored host id and folder on each event. Once
        /// the lock is no longer held, it unsubscribes and queues the true answer on the main
        /// thread. There, the answer-once rule drops it if Cancel has already answered.
        /// </summary>
        private void _eventOnLockHost(string _lockHostId, string folder, int peer_id) {
            Action action = null;
            if (!App.ShareGUI.appShare.IsLockHost(lockHostId, lock_folder)) {
                App.ShareGUI.appShare.eventOnLockHost -= eventOnLockHost;
                if (action == null) {
                    action = () => {
                        if (lock_answer != null) {
                            var _ = lock_answer;
                            lock_answer = null;
                            _(true);
                        }
                    };
                }
                vim.MainThreadActions.Add(action);
            }
        }

        Action<bool, bool> selection_answer;

        /// <summary>
        /// "Select" answers (true, true), "all" answers (true, false), and closing answers (false,
        /// false).
        /// </summary>
        public void show_selection(Action<bool, bool> answer) {
            selection_answer = answer;
            showTab(tab_selection, selection_WindowClosed);
        }

        private void selection_select_Click(object sender, System.EventArgs e) {
            if (selection_answer != null) {
                var _ = selection_answer;
                selection_answer = null;
                _(true, true);
            }
        }

        private void selection_all_Click(object sender, System.EventArgs e) {
            if (selection_answer != null) {
                var _ = selection_answer;
                selection_answer = null;
                _(true, false);
            }
        }

        private void selection_WindowClosed() {
            if (selection_answer != null) {
                var _ = selection_answer;
                selection_answer = null;
                _(false, false);
            }
        }

        Action<bool> renew_answer;
        /// <summary>
        /// OK answers true. Cancel and closing both answer false.
        /// </summary>
        public void show_renew(string message, Action<bool> answer) {
            renew_answer = answer;
            renew_info.Text = message;
            showTab(tab_renew, renew_WindowClosed);
        }

        private void renew_ok_Click(object sender, System.EventArgs e) {
            if (renew_answer != null) {
                var _ = renew_answer;
                renew_answer = null;
                _(true);
            }
        }

        private void renew_cancel_Click(object sender, System.EventArgs e) {
            if (renew_answer != null) {
                var _ = renew_answer;
                renew_answer = null;
                _(false);
            }
        }

        private void renew_WindowClosed() {
            if (renew_answer != null) {
                var _ = renew_answer;
                renew_answer = null;
                _(false);
            }
        }

        Action<bool> empty_scenes_answer;
        /// <summary>
        /// The back button is shown only when enable_back is set. OK answers true, while cancel and
        /// closing answer false.
        /// </summary>
        public void show_empty_scenes(bool enable_back, string message, Action<bool> answer) {
            empty_scenes_answer = answer;
            empty_scenes_back.Visibility = enable_back ? Visibility.Visible : Visibility.Collapsed;
            empty_scenes_info1.Text = message;
            showTab(tab_empty_scenes, empty_scenes_WindowClosed);
        }

        private void empty_scenes_cancel_Click(object sender, System.EventArgs e) {
            if (empty_scenes_answer != null) {
                var _ = empty_scenes_answer;
                empty_scenes_answer = null;
                _(false);
            }
        }

        private void empty_scenes_ok_Click(object sender, System.EventArgs e) {
            if (empty_scenes_answer != null) {
                var _ = empty_scenes_answer;
                empty_scenes_answer = null;
                _(true);
            }
        }

        private void empty_scenes_WindowClosed() {
            if (empty_scenes_answer != null) {
                var _ = empty_scenes_answer;
                empty_scenes_answer = null;
                _(false);
            }
        }

        /// <summary>
        /// Set by the error and warning pages. Once it is set, closing those pages exits the
        /// application with code -1.
        /// </summary>
        public bool error_show = false;

        /// <summary>
        /// Drops every pending answer first, so no earlier page can answer after the error is
        /// shown.
        /// </summary>
        public void show_error(string message) {
            clear();
            error_show = true;
            error_info.Text = message;
            showTab(tab_error, error_WindowClosed);
        }

        public void show_warning(string message1, string message2) {
            clear();
            error_show = true;
            warning_info1.Text = message1;
            warning_info2.Text = message2;
            showTab(tab_warning, error_WindowClosed);
        }

        /// <summary>
        /// Every close and button path of the error and warning pages ends here. Nothing happens
        /// unless error_show is set.
        /// </summary>
        private void error_WindowClosed() {
            if (error_show) {
                App.OpAppExit(-1);
            }
        }

        private void error_logs_Click(object sender, RoutedEventArgs e) {
            App.ShareGUI.ShowFolderLogFiles();
        }

        private void error_cancel_Click(object sender, RoutedEventArgs e) {
            error_WindowClosed();
        }

        private void warning_ok_Click(object sender, EventArgs e) {
            error_WindowClosed();
        }

        Action<bool> link_answer;

        /// <summary>
        /// Shows a placeholder until link_set_preview supplies an image. "Change" answers true,
        /// while OK and closing answer false.
        /// </summary>
        public void show_link(string exportTo, Action<bool> answer) {
            link_answer = answer;
            link_project_name.Text = exportTo;
            link_preview_def.Visibility = Visibility.Visible;
            link_preview.Visibility = Visibility.Collapsed;
            showTab(tab_link, link_WindowClosed);
        }

        /// <summary>
        /// A preview that arrives after the page has answered is ignored.
        /// </summary>
        public void link_set_preview(System.Windows.Media.Imaging.BitmapImage bitmapImage) {
            if (link_answer != null) {
                link_preview.Source = bitmapImage;
                link_preview_def.Visibility = Visibility.Collapsed;
                link_preview.Visibility = Visibility.Visible;
            }
        }

        private void link_button_change_Click(object sender, EventArgs e) {
            if (link_answer != null) {
                var _ = link_answer;
                link_answer = null;
                _(true);
            }
        }

        private void link_button_ok_Click(object sender, EventArgs e) {
            if (link_answer != null) {
                var _ = link_answer;
                link_answer = null;
                _(false);
            }
        }

        private void link_WindowClosed() {
            if (link_answer != null) {
                var _ = link_answer;
                link_answer = null;
                _(false);
            }
        }

        Action<bool> emptylink_answer;

        /// <summary>
        /// OK answers true and closing answers false.
        /// </summary>
        public void show_emptylink(Action<bool> answer)
        {
            emptylink_answer = answer;
            showTab(tab_emptylink, emptylink_WindowClosed);
        }

        private void emptylink_button_ok_Click(object sender, EventArgs e)
        {
            if (emptylink_answer != null)
            {
                var _ = emptylink_answer;
                emptylink_answer = null;
                _(true);
            }
        }

        private void emptylink_WindowClosed()
        {
            if (emptylink_answer != null)
            {
                var _ = emptylink_answer;
                emptylink_answer = null;
                _(false);
            }
        }

        /// <summary>
        /// Wraps a license for list display, with ToString returning its name.
        /// </summary>
        public class UILicense {
            public vim.UserInfo.License license;
            public override string ToString() {
                return license.name;
            }
        }

        /// <summary>
        /// Wraps a CAD entry for scene_list. The text is the file name of the last path element,
        /// with a lock mark when the entry can't be picked. An empty path list throws here, and a
        /// null item falls back to the type name.
        /// </summary>
        public class UIScene {
            public ralveto.Project.Cad item;
            public override string ToString() {
                if (item != null) {
                    string name = System.IO.Path.GetFileName(item.path[item.path.Count - 1]);
                    if (_enabled) {
                        return name;
                    }
                    else {
                        return string.Format("{0} 🔒", name);
                    }
                }
                else {
                    return base.ToString();
                }
            }
            /// <summary>
            /// Backs _enabled, which show_scene sets when it builds each entry.
            /// </summary>
            private bool enabled;
            public bool _enabled {
                get {
                    return enabled;
                }
                set {
                    enabled = value;
                }
            }
        }
    }
}
