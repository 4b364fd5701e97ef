using UnityEngine;

namespace config
{
    /// <summary>
    /// Process-wide startup values, filled with defaults and then overwritten from the bundled
    /// config file by StartupSettingsManager.
    /// </summary>
    public static class StartupSettings
    {
        #region 'Project to open at starting' group of properties
        /// <summary>Unique name of project to open automatically</summary>
        /// <remarks>If valid, can be used instead of BucketName</remarks>
        public static string ProjectToOpen { get; set; }

        /// <summary>Bucket name of project to open automatically</summary>
        /// <remarks>Can be empty if project in bucket with such name doesn't exist yet</remarks>
        public static string BucketName  { get; set; }
        #endregion

        #region External properties
        /// <summary>Bucket/project unique name of project to automatically open</summary>
        /// <remarks>If the first is empty, use the second</remarks>
        public static string DefaultProject { get; set; }

        /// <summary>Initial revision identifier</summary>
        public static string Revision { get; set; }

        public static bool IsBinaryConsolidated { get; set; }

        public static bool RunDorviLin { get; set; }

        public static AfterLoadingSceneModeEnum AfterLoadingSceneMode { get; set; }

        /// <summary>What default window should be appeared at startup</summary>
        public static StartUpActionEnum StartUpAction { get; set; }

        /// <summary>Initial navigation mode</summary>
        public static settings.NavigationModeEnum NavigationMode { get; set; }

        /// <summary>Specific server to use</summary>
        public static settings.ServerModeEnum ServerMode { get; set; }

        /// <summary>Initial camera position</summary>
        /// <remarks>Format: position=(x, y, z=0); angles=(ax, ay, az=0)</remarks>
        /// <example>position=(-102.5, -5.3, 0), angles=(0, 0, 0)</example>
        public static string CameraPosition { get; set; }

        /// <summary>Language selected by user and/or customer</summary>
        public static settings.SupportedLanguageEnum Language { get; set; }

        /// <summary>Are the data all inited and parsed</summary>
        public static bool HaveBeenInitialized { get; set; }

        public static bool IsRetinaForciblyActivated { get; set; }

        /// <summary>Does the project will be automatically downloaded and opened by this URL need to set the initial camera position</summary>
        /// <remarks>If the current bucket name or project unique name is equal to the project open at startup, then yes</remarks>
        public static bool IsExternalCameraPositionExist
        {
            // True only when the loaded project matches either the startup project name or the
            // startup bucket name, and a camera position string is present.
            get { return (aux.ProjectHelper.Match(LoadedProject.Instance, StartupSettings.ProjectToOpen) || aux.ProjectHelper.Match(LoadedProject.Instance, StartupSettings.BucketName)) && !string.IsNullOrEmpty(CameraPosition); }
        }
        #endregion


        /// <summary>Settings to string representation</summary>
        /// <remarks>May throw an exception if some properties has no 'getter'</remarks>
        public static string ToString2()
        {
            string retVal = string.Empty;
            System.Type targetType = typeof(StartupSettings);
            // Static public properties only, so every setting defined here, including the computed
            // IsExternalCameraPositionExist, is listed.
            System.Reflection.PropertyInfo[] properties = targetType.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy);
            string prefix = "    ";

            // A property whose getter throws is logged and skipped, so the rest of the listing is
            // still produced.
            foreach (System.Reflection.PropertyInfo prop in properties)
                try
                {
                    // The target argument is ignored for static properties; the type object is
                    // passed only to fill the parameter.
                    retVal += string.Format("{0}{1} : {2}", prefix, prop.Name, prop.GetValue(targetType, System.Reflection.BindingFlags.Default, null, null, null));
                    // The first entry keeps a plain indent and later entries start on a new line,
                    // so the caller's own "\n    " prefix lines up with the rest.
                    prefix = "\n    ";
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }

            return retVal;
        }
        #region Enums

        public enum StartUpActionEnum
        {
            ShowWelcomeWindow,
            ShowProjectsWindow,
        }

        public enum AfterLoadingSceneModeEnum : int
        {
            None,
            Mode2d,
            Mode3d
        }
        #endregion
    }
}
