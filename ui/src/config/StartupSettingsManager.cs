/*
 * Startup settings are assigned defaults, then overridden from an XML file in streaming assets,
 * with one rule applied afterwards. Helper.Load reads the file (over WWW on Android), and each
 * child element's name attribute is matched case-insensitively to a public static StartupSettings
 * property; its text is converted to that property's type. A bad element is logged and skipped,
 * and a missing or unreadable file leaves the defaults in place.
 */
using UnityEngine;
using System.IO;
using System;
using aux;

namespace config
{
    public sealed class StartupSettingsManager : MonoBehaviour
    {
        public const string ConfigurationFileName = "viewer.config";

        void Awake()
        {
            // Defaults must come first because the file overrides only the properties it lists.
            StartupSettings.StartUpAction = StartupSettings.StartUpActionEnum.ShowProjectsWindow;
            StartupSettings.ServerMode = settings.ServerModeEnum.Production;
            StartupSettings.Revision = "0";
            StartupSettings.IsBinaryConsolidated = true;
            StartupSettings.Language = settings.SupportedLanguageEnum.None;
            StartupSettings.RunDorviLin = false;
            StartupSettings.HaveBeenInitialized = false;
            StartupSettings.IsRetinaForciblyActivated = false;

            string path = Path.Combine(Platform.StreamingAssetsPath, ConfigurationFileName);
            Helper.Load(path);
            // Applied after loading so the file cannot enable RunDorviLin while
            // IsBinaryConsolidated is true.
            if(StartupSettings.IsBinaryConsolidated)
            {
                StartupSettings.RunDorviLin = false;
            }
            StartupSettings.HaveBeenInitialized = true;
            UnityEngine.Debug.Log("Loaded startup settings:\n    " + StartupSettings.ToString2());
        }
    }

    internal static class Helper
    {
        public static void Load(string path)
        {
            Stream readStream = null;
            try
            {
                // On Android the path is read as a URI through WWW instead of File.Open.
                if (Application.platform == RuntimePlatform.Android)
                {
                    if (ProjectHelper.IsUri(path) == false)
                        path = ProjectHelper.ToUri(path);

                    using (WWW process = new WWW(path))
                    {
                        // Loops without yielding until the request finishes, so Awake blocks for
                        // the whole read.
                        while (process.isDone == false) { }
                        // On a request error readStream stays null and the stream overload returns
                        // without changing anything.
                        if (string.IsNullOrEmpty(process.error))
                            readStream = new MemoryStream(process.bytes);
                    }
                }
                else
                    readStream = File.Open(path, FileMode.Open, FileAccess.Read);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                readStream = null;
            }

            Load(readStream);

            // Every parse error is caught inside the stream overload, so disposal always runs.
            if (readStream != null)
                readStream.Dispose();
        }
        private static void Load(Stream stream)
        {
            if (stream == null)
                return;

            try
            {
                var xmlSettings = new System.Xml.XmlReaderSettings { IgnoreWhitespace= true, IgnoreComments = true };
                var xmlReader = new System.Xml.XmlTextReader(stream);
                // External resources referenced by the XML are not resolved.
                xmlReader.XmlResolver = null;
                var xmlMedia = System.Xml.XmlReader.Create(xmlReader, xmlSettings);
                var doc = new System.Xml.XmlDocument();
                doc.Load(xmlMedia);
                var rootElem = doc.DocumentElement;

                var type = typeof(StartupSettings);

                foreach (System.Xml.XmlNode node in rootElem.ChildNodes)
                    try
                    {
                        // An element with no name attribute throws here; the per-element catch
                        // logs it and continues.
                        var propName = node.Attributes["name"].Value;
                        var propInfo = type.GetProperty(propName, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase);

                        if (propInfo != null)
                        {
                            object value;
                            // Non-enum text goes through invariant-culture conversion ("true" for
                            // a bool); enums use case-sensitive Enum.Parse, so "Production" works
                            // and "production" fails for that element.
                            if (propInfo.PropertyType.IsEnum == false)
                                value = Convert.ChangeType(node.InnerText, propInfo.PropertyType, System.Globalization.CultureInfo.InvariantCulture);
                            else
                                value = Enum.Parse(propInfo.PropertyType, node.InnerText);

                            // The target argument is ignored for static properties.
                            propInfo.SetValue(type, value, null);
                        }
                        else
                            DebugConsole.LogWarning("Can't find property '{0}' in type '{1}'", propName, type.Name);
                    }
                    catch (Exception e)
                    {
                        DebugConsole.LogWarning("{0}", e);
                    }
            }
            catch (Exception e)
            {
                // A document that cannot be parsed as a whole is logged, and the defaults stay.
                DebugConsole.LogError("{0}", e);
            }
        }
    }
}
