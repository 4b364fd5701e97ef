/*
 * Declares Win32 registry and pipe functions through P/Invoke and builds the per-user
 * working-folder lookup on them. WindowsWorkingFolder reads the folder from the current user's
 * registry key. If it is missing it falls back to a folder under the user's Documents folder and
 * writes that back, then ensures the directory exists. RegGetString and RegSetString open a key in
 * the 64-bit registry view, read or write through RegQueryValue or RegSetValue, and close the key
 * in a finally block. A read that cannot open its key returns null, and a write that cannot open
 * or create it returns after logging.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace DorviLin
{
    public class Utils
    {
        #region P_Invoke
        //Registry API

        private const string regWorkingFolderSubKey = @"Software\Daltalia\Evvirel4";
        private const string regWorkingFolderValue = @"WorkingFolder";

        private const int KEY_READ = 131097;
        private const int KEY_WRITE = 131078;
        private const int KEY_QUERY_VALUE = 0x0001;
        /// <summary>
        /// Selects the 64-bit registry view, so a 32-bit process reads the same keys as a 64-bit
        /// one.
        /// </summary>
        private const int KEY_WOW64_64KEY = 0x0100;
        private const int KEY_WOW64_32KEY = 0x0200;
        private const int KEY_ALL_ACCESS = 0x000F003F;

        //Value types
        private const int REG_NONE = 0;
        private const int REG_SZ = 1;
        private const int REG_EXPAND_SZ = 2;
        private const int REG_BINARY = 3;
        private const int REG_DWORD = 4;
        private const int REG_DWORD_BIG_ENDIAN = 5;
        private const int REG_LINK = 6;
        private const int REG_MULTI_SZ = 7;
        private const int REG_RESOURCE_LIST = 8;
        private const int REG_FULL_RESOURCE_DESCRIPTOR = 9;
        private const int REG_RESOURCE_REQUIREMENTS_LIST = 10;
        private const int REG_QWORD = 11;

        [DllImport("Advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegOpenKeyEx(UIntPtr hKey, [In] string lpSubKey, int ulOptions, int samDesired, out IntPtr phkResult);

        [DllImport("Advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegCreateKeyEx(UIntPtr hKey, [In] string lpSubKey, System.IntPtr lpReserved, [In] string lpClass,
                                        int ulOptions, int samDesired, System.IntPtr lpSecurityAttributes, out IntPtr phkResult, System.IntPtr lpdwDisposition);

        [DllImport("Advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegQueryValueEx(IntPtr hKey, [In] string lpValueName, IntPtr lpReserved, out int lpType, [Out] Byte[] lpData, ref int lpcbData);

        [DllImport("Advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegSetValueEx(System.IntPtr hKey, [In] string lpValueName, System.IntPtr lpReserved, int dwType, [In] Byte[] lpData, int cbData);

        [System.Security.SuppressUnmanagedCodeSecurity]
        [DllImport("advapi32.dll")]
        private static extern int RegCloseKey(IntPtr hKey);

        //Pipe API

        public static readonly UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        public static readonly UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);

        /// <summary>
        /// Returns INVALID_HANDLE_VALUE (-1) on failure, which RouterClient checks for.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateFile(string lpFileName, UInt32 dwDesiredAccess, UInt32 dwShareMode, IntPtr lpSecurityAttributes, UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile);

        public const UInt32    GENERIC_READ = 0x80000000;
        public const UInt32    GENERIC_WRITE = 0x40000000;
        public const int       INVALID_HANDLE_VALUE = -1;
        public const UInt32    FILE_FLAG_OVERLAPPED = 0x40000000;
        public const UInt32    FILE_FLAG_NO_BUFFERING = 0x20000000;
        public const UInt32    OPEN_EXISTING = 3;

        //Read file (from pipe)
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadFile(IntPtr handle, byte[] buffer, UInt32 toRead, ref UInt32 read, IntPtr lpOverLapped);

        //Write file (to pipe)
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool WriteFile(IntPtr handle, byte[] buffer, UInt32 count, ref UInt32 written, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        #endregion

        #region Helper Functions
        /// <summary>
        /// This function returns full path for the Personal folder (of current user)
        /// </summary>
        /// <returns>Full path</returns>
        public static string GetUserPersonalFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        /// <summary>
        /// This function returns full path for the default working folder
        /// </summary>
        static private string defaultWorkingFolder;
        /// <returns>Full path</returns>
        static public string DefaultWorkingFolder
        {
            get
            {
                // Computed from the user's Personal folder and cached. If the lookup throws, the
                // error is logged, null is returned and the next access tries again.
                if (String.IsNullOrEmpty(defaultWorkingFolder))
                {
                    try
                    {
                        string personal = GetUserPersonalFolder();
                        defaultWorkingFolder = Path.Combine(personal, "Evvirel4");

                    }
                    catch (Exception e)
                    {
                        SLog.Write("ERROR: {0}", e.Message);
                    }
                }
                return defaultWorkingFolder;
            }
            private set
            {
                defaultWorkingFolder = value;
            }
        }
        /// <summary>
        /// Returns working folder from registry, if registry does not contains folder, it will be returned empty value
        /// </summary>
        /// <returns></returns>
        public static string GetWindowsWorkingFolder()
        {
            // Yields null, not an empty string, when the key or value is missing, the value is not
            // a string, or it holds only NUL characters.
            return Utils.RegGetString(Utils.HKEY_CURRENT_USER, regWorkingFolderSubKey, regWorkingFolderValue);
        }
        public static void SetWindowsWorkingFolder(string folder)
        {
            Utils.RegSetString(Utils.HKEY_CURRENT_USER, regWorkingFolderSubKey, regWorkingFolderValue, folder);
        }
        /// <summary>
        /// This function reads working folder from registry, if folder is empty or no value found, it saves default folder to registry
        /// </summary>
        /// <returns>Current working folder</returns>
        public static string WindowsWorkingFolder()
        {
            String folder = Utils.GetWindowsWorkingFolder();
            // An empty or missing value is replaced by the default and saved, so later calls, and
            // the pipe name derived from the folder, stay the same.
            if (String.IsNullOrEmpty(folder))
            {
                folder = Utils.DefaultWorkingFolder;
                Utils.SetWindowsWorkingFolder(folder);
            }
            // A failure to create the folder is only logged; the path is still returned.
            createFolder(folder);
            return folder;
        }

        private static bool createFolder(string folderPath)
        {
            try
            {
                if (!Directory.Exists(folderPath))
                    Directory.CreateDirectory(folderPath);

                return true;
            }
            catch (Exception ex)
            {
                SLog.Write("ERROR at createFolder: {0}", ex.Message);
                return false;
            }
        }


        #endregion

        #region Registry Helper Functions
        static object RegQueryValue(IntPtr key, string value)
        {
            return RegQueryValue(key, value, null);
        }
        /// <summary>
        /// Starts with a 65000-byte buffer and doubles it while the call reports more data. datalen
        /// is reset on each pass because the call overwrites it. Returns defaultValue when the
        /// value is missing and throws on any other error code.
        /// </summary>
        static object RegQueryValue(IntPtr key, string value, object defaultValue)
        {
            const int MaxRegDataSize = 65000;

            int res;
            int type = REG_NONE;


            int bufferSize = MaxRegDataSize;
            int datalen = bufferSize;
            byte[] data = new byte[bufferSize];

            while ((res = RegQueryValueEx(key, value, System.IntPtr.Zero, out type, data, ref datalen)) == 234/*"More data is available."*/)
            {
                bufferSize *= 2;
                datalen = bufferSize;
                data = new byte[bufferSize];
            }

            if (res == 2 /*Value not found */)
                return defaultValue;
            if (res != 0)
            {
                SLog.Write("RegQueryValue {0}: error: {1}", value, res);
                throw new Exception("Windows error code: " + res);
            }

            switch (type)
            {
                case REG_NONE:
                case REG_BINARY: return data;

                // Little-endian; e.g. bytes 01 02 00 00 give 0x0201, which is 513.
                case REG_DWORD: return data[0] | data[1] << 8 | data[2] << 16 | data[3] << 24;
                // The same four bytes read in reverse order.
                case REG_DWORD_BIG_ENDIAN: return data[3] | data[2] << 8 | data[1] << 16 | data[0] << 24;

                case REG_QWORD:
                    uint low = (uint)(data[0] | data[1] << 8 | data[2] << 16 | data[3] << 24);
                    uint high = (uint)(data[4] | data[5] << 8 | data[6] << 16 | data[7] << 24);
                    // high is widened to ulong before the shift and low is a uint, so both halves
                    // join without sign extension.
                    return (long)((ulong)high << 32 | low);

                case REG_SZ:
                    // datalen counts any stored terminating NUL, so the string can end in '\0'
                    // characters; RegGetString trims them.
                    return Encoding.Unicode.GetString(data, 0, datalen);

                case REG_EXPAND_SZ:
                    return Environment.ExpandEnvironmentVariables(Encoding.Unicode.GetString(data, 0, datalen));

                case REG_MULTI_SZ:
                    List<string> mzOut = new List<string>();
                    string mzChunk = Encoding.Unicode.GetString(data, 0, datalen);

                    // Splits on NUL and stops at the first empty entry, which is where the
                    // double-NUL terminator sits; e.g. "a\0bc\0\0" gives {"a", "bc"}.
                    for (int i = 0, j = mzChunk.IndexOf('\0', i); j > i; i = j + 1, j = mzChunk.IndexOf('\0', i))
                        mzOut.Add(mzChunk.Substring(i, j - i));
                    return mzOut.ToArray();

                default:
                    // Other types, such as REG_LINK, throw here, and RegGetString lets the
                    // exception propagate after closing the key.
                    throw new NotSupportedException();
            }
        }
        /// <summary>
        /// Stores data as REG_SZ in UTF-16 plus two zero bytes as terminator; e.g. "ab" becomes 6
        /// bytes, 61 00 62 00 00 00. A nonzero result is logged and thrown.
        /// </summary>
        static void RegSetValue(IntPtr key, string value, string data)
        {
            const int REG_SZ = 1;
            int iCount = Encoding.Unicode.GetByteCount(data) + 2;
            byte[] rgb = new byte[iCount];
            Encoding.Unicode.GetBytes(data, 0, data.Length, rgb, 0);
            rgb[iCount - 2] = rgb[iCount - 1] = 0;
            int result = RegSetValueEx(key, value, System.IntPtr.Zero, REG_SZ, rgb, iCount);
            if (result != 0)
            {
                SLog.Write("RegSetValue {0}: error: {1}", value, result);
                throw new Exception("Windows error code: " + result);
            }
        }
        /// <summary>
        /// Returns null when the key can't be opened, the value is missing or not a string, or
        /// nothing is left after trailing NULs are removed. Other query errors propagate as
        /// exceptions after the key is closed.
        /// </summary>
        public static string RegGetString(UIntPtr hKey, string subKey, string value)
        {
            IntPtr key;
            int res;
            // Only query access is requested.
            if ((res = RegOpenKeyEx(hKey, subKey, 0, KEY_QUERY_VALUE | KEY_WOW64_64KEY, out key)) != 0)
            {
                SLog.Write("RegOpenKeyEx KEY_QUERY_VALUE {0}/{1}: error: {2}", subKey, value, res);
                return null;
            }

            try
            {
                object o = RegQueryValue(key, value);
                if (o is string)
                {
                    string s = (string)o;
                    // Removes trailing NULs one per pass; e.g. "C:\x\0\0" becomes "C:\x", and a
                    // string of only NULs ends as null.
                    while (true)
                    {
                        if (s.Length == 0)
                            return null;
                        if (s[s.Length - 1] == '\0')
                            s = s.Substring(0, s.Length - 1);
                        else
                            break;
                    }
                    return s;
                }
                return null;
            }
            finally
            {
                RegCloseKey(key);
            }
        }

        /// <summary>
        /// If opening for write fails, the key is created, or opened if it exists, with full
        /// access. If that also fails, the write is skipped after logging. Errors from RegSetValue
        /// propagate after the key is closed.
        /// </summary>
        public static void RegSetString(UIntPtr hKey, string subKey, string value, string data)
        {
            IntPtr key;
            int res;
    

            if ((res = RegOpenKeyEx(hKey, subKey, 0, KEY_WRITE | KEY_WOW64_64KEY, out key)) != 0)
            {
                SLog.Write("RegOpenKeyEx KEY_WRITE {0}/{1}: error: {2}", subKey, value, res);
                if ((res = RegCreateKeyEx(hKey, subKey, System.IntPtr.Zero, null, 0, KEY_ALL_ACCESS | KEY_WOW64_64KEY, System.IntPtr.Zero, out key, System.IntPtr.Zero)) != 0)
                {
                    SLog.Write("RegOpenKeyEx KEY_CREATE {0}/{1}: error: {2}", subKey, value, res);
                    return;
                }
            }


            try
            {
                RegSetValue(key, value, data);
            }
            finally
            {
                RegCloseKey(key);
            }
        }


    }

    #endregion

}
