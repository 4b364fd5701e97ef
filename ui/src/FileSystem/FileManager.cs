/*
 * Remembers the last directory used for each PlayerPrefs key, falling back to
 * Platform.DocumentsPath when none was stored.
 */
using System.IO;
using UnityEngine;

namespace FileSystem
{
    public static class FileManager
    {
        public static string GetLastPathForKey(string key)
        {
            return PlayerPrefs.GetString(key, Platform.DocumentsPath);
        }

        public static void SetLastPathForKey(string key, string fullPath)
        {
            var directory = Platform.DocumentsPath;
            // Only the directory part of fullPath is stored. If GetDirectoryName throws, the
            // documents path is stored instead, and the finally block stores a value in every
            // case.
            try
            {
                directory = Path.GetDirectoryName(fullPath);
            }
            catch
            {
                directory = Platform.DocumentsPath;
            }
            finally
            {
                PlayerPrefs.SetString(key, directory);
            }
        }

        /// <summary>
        /// Pairs a success flag with a full path that starts empty.
        /// </summary>
        public class Result
        {
            public bool Ok;
            public string FullPath = string.Empty;
        }
    }

}
