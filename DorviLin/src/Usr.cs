/*
 * Keeps the user's cloud login state and persists it in the current user's registry, under a key
 * chosen by HostApp.IsEnterprise. Login and RequestLogin delegate to RevisionControl; on success
 * they store the region and call save. Restore and RequestRestore read the saved login, region and
 * ticket back and try to rebuild a session from the ticket. Strings are written as NUL-terminated
 * UTF-8 binary values through getUtf8Bytes and decoded with getUtf8String. While
 * Web.ShareOnlineMirror is true, neither save nor Restore touches the registry.
 */
using System;
using amazon.lib;
using vim;
using System.Windows;
using System.Windows.Controls;

namespace DorviLin
{
    public class Usr
    {
        private bool _remember_me;      // Запомнить меня. Всегда по умолчанию True.

        // свойства пользователя
        public bool rememberMe { get { return _remember_me; } set { _remember_me = value; } }
        public string login { get; private set; }
        /// <summary>
        /// Set only by a successful login or a parsed registry value, and null until then. save
        /// deletes the stored region while it is null.
        /// </summary>
        public ServerNode region { get; private set; }

        // keys to access to registry
        public const string subKeyEnterprise = @"Software\Daltalia\Evvirel EP";
        public const string subKeyDefault = @"Software\Daltalia\Evvirel";

        /// <summary>
        /// Each helper without an explicit sub key goes through this, so enterprise and default
        /// hosts keep separate stored logins.
        /// </summary>
        public static string subKey
        {
            get
            {
                return HostApp.IsEnterprise ? subKeyEnterprise : subKeyDefault;
            }
        }
        public const string keyCloudLastLogin = "cloud.last.login_h3620003901";
        public const string keyCloudLastEmail = "cloud.last.email_h3637004914";
        public const string keyCloudLastRegion = "cloud.last.region_h3391946374";
        public const string keyCloudLastTicket = "cloud.last.ticket.v.4.0_h2572516742";
        public const string keyRememberMe = "cloud.remember.me_h1233859995";
        public const string keySharedLocationPath = "NewProjectSharedLocationPathKey_h2087429506";
        public const string keyLanguage = "CurrentLanguage_h413354046";

        /// <summary>
        /// Вернуть true, если пользователь залогинен
        /// </summary>
        /// <returns></returns>
        public bool IsLogin()
        {
            return UserInfo.IsLogin;
        }

        /// <summary>
        /// Войти с помощью сервиса. Вернуть ResultInfo
        /// </summary>
        /// <param name="parent"></param>
        public ResultInfo Login(Window parent, String _login, String pwd, ServerNode _region, Boolean _rememberMe)
        {
            // Если залогинен, то вернуть результат OK
            if (IsLogin())
            {
                // Returns Ok without changing login, region or the registry.
                return ResultInfo.Ok;
            }

            // The login is lowercased, so "JDoe" becomes "jdoe". rememberMe is set to true
            // whatever _rememberMe holds.
            login = _login.ToLowerInvariant();
            rememberMe = true;

            string userName;    // do not used
            ResultInfo result;

            ServerNode localRegion = _region;
            // RevisionControl.Login may replace localRegion by ref, and that value rather than the
            // argument is stored. On failure the new login stays in the field, but nothing is
            // saved.
            RevisionControl.Login(login, pwd.ToCharArray(), ref localRegion, out result, out userName);
            if (result.IsOk == false)
                return result;

            region = localRegion;
            save();
            return ResultInfo.Ok;
        }

        public void RequestLogin(String _login, String pwd,
                    ServerNode _region, Boolean _rememberMe, Action<ServerNode, ResultInfo> answer)
        {
            // Если залогинен, то вернуть результат OK
            if (IsLogin())
            {
                // Already logged in, answer runs at once on the calling thread with the region
                // passed in.
                answer(_region, ResultInfo.Ok);
                return;
            }

            login = _login.ToLowerInvariant();
            // The caller's flag is overwritten with true before it is stored and forwarded to
            // RevisionControl.
            _rememberMe = true;
            rememberMe = _rememberMe;
            RevisionControl.RequestLogin(login, pwd.ToCharArray(),
                    _region, _rememberMe, (reg, resInfo) =>
                {
                    // Region and registry change only on success, but answer receives the region
                    // and result in every case.
                    if (resInfo.IsOk)
                    {
                        region = reg;
                        save();
                    }
                    answer(reg, resInfo);
                });
        }

        public void RequestLogout(Action<ResultInfo> answer)
        {
            if (IsLogin() == false)
            {
                answer(ResultInfo.Ok);
                return;
            }
            // save runs inside the logout callback, so it stores whatever UserInfo holds then.
            // With no usable ticket it deletes the stored one.
            RevisionControl.RequestLogout(res =>
            {
                save();
                answer(res);
            });
        }

        /**
         * Считывает данные из реестра и загружает их в рабочие поля объекта.
         *
         * /return {Boolean}  {false} если чего-то пошло не так и что-то считать нет возможности.
         */
        public Boolean readRegistry()
        {
            object o;

            // The stored remember-me value is read but ignored, since rememberMe becomes true
            // regardless.
            o = getRegistryValue(keyRememberMe);
            rememberMe = true;

            o = getRegistryValue(keyCloudLastLogin);
            // Only byte[] values, the form setRegistryValue writes, are accepted. A region that
            // fails to parse as JSON leaves region unchanged, and the method returns true on every
            // path.
            if (o is byte[])
                login = getUtf8String(o as byte[]);

            o = getRegistryValue(keyCloudLastRegion);
            if (o is byte[])
            {
                string str = getUtf8String(o as byte[]);
                try
                {
                    region = LitJson.JsonMapper.ToObject<ServerNode>(str);
                }
                catch { }
            }

            return true;
        }

        /// <summary>
        /// Атомарно считать настройки из реестра, при необходимости переподключиться.
        /// </summary>
        /// <returns>true если подключенны</returns>
        public bool Restore()
        {
            if (IsLogin())
            {
                return true;
            }

            if (Web.ShareOnlineMirror == true)
            {
                // Если это зеркало, то ничего не делать
                return false;
            }

            if (readRegistry() == false)
            {
                return false;
            }

            object o;

            // A stored ticket is turned into a session by CreateTicket. On TicketInvalid, save
            // rewrites the registry, which deletes the ticket value unless UserInfo holds a
            // non-empty ticket of a non-pending user.
            o = getRegistryValue(keyCloudLastTicket);
            if (o is byte[])
            {
                String ticket = getUtf8String(o as byte[]);
                ResultInfo resultInfo;
                RevisionControl.CreateTicket(ticket, login, region, out resultInfo);
                if (resultInfo.res == Result.TicketInvalid)
                {
                    save();
                }
            }

            // The result comes from UserInfo, so a missing or rejected ticket yields false.
            return IsLogin();
        }

        public void RequestRestore(Action<Boolean> answer)
        {
            // Restore and answer both run on a thread-pool thread, so callers touching UI must
            // marshal back. An exception is logged and reported as false.
            System.Threading.ThreadPool.QueueUserWorkItem(_state =>
            {
                try
                {
                    answer(Restore());
                }
                catch (Exception e)
                {
                    SLog.Write(e.ToString());
                    answer(false);
                }
            });
        }

        /** 
         * Сохраняет в реестр текущие рабочие значения
         */
        public void save()
        {
            if (Web.ShareOnlineMirror == true)
            {
                // Если это зеркало, то ничего не делать
                return;
            }
            // rememberMe is stored as DWORD 1 or 0. With it true, each field is written when
            // present and deleted when empty or null, so stale values do not linger.
            setRegistryValue(keyRememberMe, rememberMe ? 1 : 0);
            if (rememberMe)
            {
                if (string.IsNullOrEmpty(login) == false)
                {
                    setRegistryValue(keyCloudLastLogin, login);
                }
                else
                {
                    deleteRegistryValue(keyCloudLastLogin);
                }
                string email = UserInfo.CurrentUserEMail;
                if (string.IsNullOrEmpty(email) == false)
                {
                    setRegistryValue(keyCloudLastEmail, email);
                }
                else
                {
                    deleteRegistryValue(keyCloudLastEmail);
                }
                if (region != null)
                {
                    string str = LitJson.JsonMapper.ToJson(region);
                    setRegistryValue(keyCloudLastRegion, str);
                }
                else
                {
                    deleteRegistryValue(keyCloudLastRegion);
                }
                ITicket ticket = UserInfo.CurrentTicket;
                // The ticket is kept only when it is non-empty and the current user exists and is
                // not pending. Otherwise any older stored ticket is removed.
                if (ticket != null && string.IsNullOrEmpty(ticket.Value) == false && UserInfo.CurrentUser != null && UserInfo.CurrentUser.pending == false)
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
                // Without remember-me only login and ticket are cleared; email and region remain.
                deleteRegistryValue(keyCloudLastLogin);
                deleteRegistryValue(keyCloudLastTicket);
            }
        }

        public static object getRegistryValue(string keyName)
        {
            try
            {
                // OpenSubKey returns null for a missing key and GetValue returns null for a
                // missing value, so null means absent or failed. Errors are logged, not thrown.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey))
                {
                    if (key != null)
                    {
                        return key.GetValue(keyName);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("{0}", e.ToString());
            }
            return null;
        }

        public static object getRegistryValue(string _subKey, string keyName)
        {
            try
            {
                // Works like the overload above, but reads from the given sub key instead of
                // subKey.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_subKey))
                {
                    if (key != null)
                    {
                        return key.GetValue(keyName);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("{0}", e.ToString());
            }
            return null;
        }

        public static string getUtf8String(byte[] buf)
        {
            string s = System.Text.Encoding.UTF8.GetString(buf);
            if (string.IsNullOrEmpty(s))
                return s;
            // Only one trailing NUL is stripped, matching the terminator getUtf8Bytes adds. An
            // empty buffer returns the empty string.
            if (s[s.Length - 1] == 0)
                s = s.Substring(0, s.Length - 1);
            return s;
        }

        public static byte[] getUtf8Bytes(string buf)
        {
            byte[] src = System.Text.Encoding.UTF8.GetBytes(buf);
            // One extra zero byte terminates the string: "ab" encodes to 2 bytes and is stored as
            // 3, the last being 0.
            byte[] data = new byte[src.Length + 1];
            Array.Copy(src, data, src.Length);
            data[data.Length - 1] = 0;
            return data;
        }

        public static void setRegistryValue(string valueName, string value)
        {
            try
            {
                // The key is opened writable but not created, so nothing is written when it does
                // not exist yet.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey, true))
                {
                    if (key != null)
                    {
                        key.SetValue(valueName, getUtf8Bytes(value), Microsoft.Win32.RegistryValueKind.Binary);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("{0}", e.ToString());
            }
        }

        void setRegistryValue(string valueName, int value)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey, true))
                {
                    if (key != null)
                    {
                        key.SetValue(valueName, value, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("{0}", e.ToString());
            }
        }

        void deleteRegistryValue(string valueName)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey, true))
                {
                    if (key != null)
                    {
                        // DeleteValue throws when the value is absent. The exception is caught and
                        // logged, so deleting a missing value only adds a log entry.
                        key.DeleteValue(valueName);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("{0}", e.ToString());
            }
        }

    } // class User
}
