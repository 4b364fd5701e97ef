/*
 * Manages the cloud login session and stores it in the current user's Windows registry. Login and
 * RequestLogin authenticate through RevisionControl and then call save, which writes the login,
 * e-mail, region and ticket, or deletes entries that have no value. Restore reads those entries
 * back and, when a ticket is stored, tries to recreate the session from it; RequestRestore runs
 * Restore on a thread-pool thread. Strings are stored as NUL-terminated UTF-8 binary values and
 * flags as DWORDs, under a subkey chosen by HostApp.IsEnterprise. Registry failures are logged and
 * never thrown to callers.
 */
namespace DorviLin
{
    using amazon.lib;
    using LitJson;
    using Microsoft.Win32;
    using System;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using vim;

    public class Usr
    {
        public bool rememberMe { get; set; }

        /// <summary>
        /// The login name is kept lowercased, as set by Login, RequestLogin or readRegistry.
        /// </summary>
        public string login { get; private set; }

        public ServerNode region { get; private set; }

        /// <summary>
        /// Registry subkey for all of this class's values: the enterprise path when
        /// HostApp.IsEnterprise is true, otherwise subKeyDefault.
        /// </summary>
        public static string subKey
        {
            get
            {
                if (!HostApp.IsEnterprise)
                {
                    return subKeyDefault;
                }
                return "Software\\Daltalia\\Evvirel EP";
            }
        }

        public bool IsLogin()
        {
            return UserInfo.IsLogin;
        }

        /// <summary>
        /// Synchronous login that returns Ok at once when a session already exists. The region is
        /// passed by ref, so the region RevisionControl reports is the one saved on success. On
        /// failure the result is returned, region is not updated and nothing is saved.
        /// </summary>
        public ResultInfo Login(Window parent, string _login, string pwd, ServerNode _region, bool _rememberMe)
        {
            if (this.IsLogin())
            {
                return ResultInfo.Ok;
            }
            this.login = _login.ToLowerInvariant();
            this.rememberMe = true;
            string info;
            ResultInfo result;
            ServerNode region = _region;
            RevisionControl.Login(this.login, pwd.ToCharArray(), ref region, out result, out info, null);
            if (!result.IsOk)
            {
                return result;
            }
            this.region = region;
            this.save();
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Asynchronous form of Login. When already logged in, answer runs at once with the region
        /// passed in. Otherwise it runs from the RevisionControl callback, after region is set and
        /// save has run on success.
        /// </summary>
        public void RequestLogin(string _login, string pwd, ServerNode _region, bool _rememberMe, Action<ServerNode, ResultInfo> answer)
        {
            if (this.IsLogin())
            {
                answer(_region, ResultInfo.Ok);
            }
            else
            {
                this.login = _login.ToLowerInvariant();
                _rememberMe = true;
                this.rememberMe = _rememberMe;
                RevisionControl.RequestLogin(this.login, pwd.ToCharArray(), _region, _rememberMe, delegate (ServerNode reg, ResultInfo resInfo) {
                    if (resInfo.IsOk)
                    {
                        this.region = reg;
                        this.save();
                    }
                    answer(reg, resInfo);
                });
            }
        }

        /// <summary>
        /// Saves after the logout callback whatever its result, so save rewrites the stored entries
        /// from the session state left by the logout.
        /// </summary>
        public void RequestLogout(Action<ResultInfo> answer)
        {
            if (this.IsLogin() == false)
            {
                answer(ResultInfo.Ok);
            }
            else
            {
                RevisionControl.RequestLogout(delegate (ResultInfo res) {
                    this.save();
                    answer(res);
                });
            }
        }

        /// <summary>
        /// Loads login and region from the registry. A region that fails to parse as JSON is
        /// ignored, and the previous region is kept.
        /// </summary>
        public bool readRegistry()
        {
            var key = getRegistryValue(keyRememberMe);
            this.rememberMe = true;
            key = getRegistryValue(keyCloudLastLogin);
            if (key is byte[])
            {
                this.login = getUtf8String(key as byte[]);
            }
            key = getRegistryValue(keyCloudLastRegion);
            if (key is byte[])
            {
                string json = getUtf8String(key as byte[]);
                try
                {
                    this.region = JsonMapper.ToObject<ServerNode>(json);
                }
                catch
                {
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true at once when already logged in. It is skipped when Web.ShareOnlineMirror is
        /// set, which is the same condition under which save writes nothing. Otherwise it rebuilds
        /// a session from the stored ticket, login and region, and the result is whatever IsLogin
        /// reports afterwards.
        /// </summary>
        public bool Restore()
        {
            if (IsLogin())
            {
                return true;
            }
            if (Web.ShareOnlineMirror == true)
            {
                return false;
            }
            if (!readRegistry())
            {
                return false;
            }
            object key = getRegistryValue(keyCloudLastTicket);
            if (key is byte[])
            {
                string prop = getUtf8String(key as byte[]);
                ResultInfo resInfo;
                RevisionControl.CreateTicket(prop, this.login, this.region, out resInfo, null, true);
                // On an invalid ticket, save rewrites the entries from the current session, which
                // deletes the stored ticket unless UserInfo now holds a valid one.
                if (resInfo.res == Result.TicketInvalid)
                {
                    this.save();
                }
            }
            return this.IsLogin();
        }

        /// <summary>
        /// Runs Restore on a thread-pool thread, so answer is called on that thread. Any exception
        /// is logged and reported as false.
        /// </summary>
        public void RequestRestore(Action<bool> answer)
        {
            ThreadPool.QueueUserWorkItem(delegate (object _state) {
                try
                {
                    answer(this.Restore());
                }
                catch (Exception ex)
                {
                    SLog.Write(ex.ToString());
                    answer(false);
                }
            });
        }
        #region keys

        public const string subKeyEnterprise = "Software\\Daltalia\\Evvirel EP";

        public const string subKeyDefault = "Software\\Daltalia\\Evvirel";

        /// <summary>
        /// Registry value names used by save, Restore and readRegistry.
        /// </summary>
        public const string keyCloudLastLogin = "cloud.last.login_h3620003901";

        public const string keyCloudLastEmail = "cloud.last.email_h3637004914";

        public const string keyCloudLastRegion = "cloud.last.region_h3391946374";

        public const string keyCloudLastTicket = "cloud.last.ticket.v.4.0_h2572516742";

        public const string keyRememberMe = "cloud.remember.me_h1233859995";

        public const string keySharedLocationPath = "NewProjectSharedLocationPathKey_h2087429506";

        public const string keyLanguage = "CurrentLanguage_h413354046";

        #endregion

        #region static registry

        /// <summary>
        /// Skipped entirely when the mirror flag is set. With rememberMe false, only the login and
        /// ticket are deleted, while the e-mail and region are left in place.
        /// </summary>
        public void save()
        {
            if (Web.ShareOnlineMirror == true)
            {
                return;
            }
            setRegistryValue(keyRememberMe, rememberMe ? 1 : 0);
            if (rememberMe)
            {
                if (!String.IsNullOrEmpty(login))
                {
                    setRegistryValue(keyCloudLastLogin, this.login);
                }
                else
                {
                    deleteRegistryValue(keyCloudLastLogin);
                }
                {
                    var s = UserInfo.CurrentUserEMail;
                    if (!string.IsNullOrEmpty(s))
                    {
                        setRegistryValue(keyCloudLastEmail, s);
                    }
                    else
                    {
                        deleteRegistryValue(keyCloudLastEmail);
                    }
                }
                if (this.region != null)
                {
                    string json = JsonMapper.ToJson(this.region);
                    setRegistryValue(keyCloudLastRegion, json);
                }
                else
                {
                    deleteRegistryValue(keyCloudLastRegion);
                }
                // A ticket is kept only when it is non-empty and the current user exists and is
                // not pending; otherwise the stored one is deleted so Restore will not reuse it.
                var ticket = UserInfo.CurrentTicket;
                if (ticket != null &&
                    !string.IsNullOrEmpty(ticket.Value) &&
                    UserInfo.CurrentUser != null &&
                    !UserInfo.CurrentUser.pending)
                {
                    setRegistryValue(keyCloudLastTicket, ticket.Value);
                }
                else
                {
                    deleteRegistryValue(keyCloudLastTicket);
                }
            }
            else
            {
                deleteRegistryValue(keyCloudLastLogin);
                deleteRegistryValue(keyCloudLastTicket);
            }
        }

        /// <summary>
        /// Returns null when the subkey is missing, the value is absent, or access throws; the
        /// exception is logged.
        /// </summary>
        public static object getRegistryValue(string keyName)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(subKey))
                {
                    if (key != null)
                    {
                        return key.GetValue(keyName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("{0}", ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Same as getRegistryValue(keyName) but with the subkey given by the caller.
        /// </summary>
        public static object getRegistryValue(string _subKey, string keyName)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(_subKey))
                {
                    if (key != null)
                    {
                        return key.GetValue(keyName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("{0}", ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Reverses getUtf8Bytes by dropping one trailing NUL. For example, the bytes 61 62 63 00
        /// decode to "abc\0", which becomes "abc".
        /// </summary>
        public static string getUtf8String(byte[] buf)
        {
            string result = System.Text.Encoding.UTF8.GetString(buf);
            if (string.IsNullOrEmpty(result))
            {
                return result;
            }
            if (result[result.Length - 1] == 0)
            {
                result = result.Substring(0, result.Length - 1);
            }
            return result;
        }

        /// <summary>
        /// Appends a single zero byte after the UTF-8 encoding, so "abc" becomes 61 62 63 00.
        /// </summary>
        public static byte[] getUtf8Bytes(string buf)
        {
            byte[] src = Encoding.UTF8.GetBytes(buf);
            byte[] data = new byte[src.Length + 1];
            Array.Copy(src, data, src.Length);
            data[data.Length - 1] = 0;
            return data;
        }

        /// <summary>
        /// Opens the subkey for writing and stores the string as NUL-terminated UTF-8 binary. If
        /// the subkey does not exist, nothing is written.
        /// </summary>
        public static void setRegistryValue(string valueName, string value)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(subKey, true))
                {
                    if (key != null)
                    {
                        key.SetValue(valueName, getUtf8Bytes(value), RegistryValueKind.Binary);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("{0}", ex.ToString());
            }
        }

        void setRegistryValue(string valueName, int value)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(subKey, true))
                {
                    if (key != null)
                    {
                        key.SetValue(valueName, value, RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("{0}", ex.ToString());
            }
        }

        /// <summary>
        /// Deleting a value that does not exist throws inside RegistryKey.DeleteValue, and that
        /// exception is caught and logged here.
        /// </summary>
        void deleteRegistryValue(string valueName)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(subKey, true))
                {
                    if (key != null)
                    {
                        key.DeleteValue(valueName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("{0}", ex.ToString());
            }
        }
        #endregion
    }
}
