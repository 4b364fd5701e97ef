/*
 * Reads the stored language index from the current user's registry and applies the matching
 * culture to the current thread and as the default for new threads. A missing value leaves the
 * culture unchanged, and any failure, such as a value that is not a DWORD, is logged.
 */
using System.Windows.Markup;
using Microsoft.Win32;

namespace Evvirel
{
    using System;
    using System.Globalization;
    using System.Threading;

    public static class LocaleUtils
    {
        /// <summary>
        /// Maps a stored language index to a culture name; for example, 30 returns "ru-RU", and any
        /// index not listed falls back to "en".
        /// </summary>
        private static string GetLanguageNameByLocale(int locale)
        {
            switch (locale)
            {
                case 6:
                    return "zh-CN";

                case 14:
                    return "fr-FR";

                case 15:
                    return "de-DE";

                case 22:
                    return "ja-JP";

                case 28:
                    return "pt-PT";

                case 30:
                    return "ru-RU";

                case 34:
                    return "es-ES";
            }
            return "en";
        }

        public static void InitLocale()
        {
            try
            {
                object language = null;
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(subKeyDefault))
                {
                    if (rk != null)
                    {
                        language = rk.GetValue(keyLanguage);
                    }
                }
                if (language != null)
                {
                    // CreateSpecificCulture turns a neutral name such as "en" into a specific
                    // culture. Setting the Default* properties covers threads created later, and
                    // the Thread.CurrentThread assignments cover the caller's thread.
                    var CurrentCulture = CultureInfo.CreateSpecificCulture(GetLanguageNameByLocale((int)language));
                    CultureInfo.DefaultThreadCurrentCulture = CurrentCulture;
                    CultureInfo.DefaultThreadCurrentUICulture = CurrentCulture;
                    Thread.CurrentThread.CurrentCulture = CurrentCulture;
                    Thread.CurrentThread.CurrentUICulture = CurrentCulture;
                }
            }
            catch (Exception ex)
            {
                DorviLin.SLog.Write("{0}", ex.ToString());
            }
        }

        public const string keyLanguage = "CurrentLanguage_h413354046";

        public const string subKeyDefault = "Software\\Daltalia\\Evvirel";
    }
}
