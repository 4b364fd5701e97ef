/*
 * Boots the viewer as a Unity component and fixes the runtime environment before anything else
 * runs. Awake registers the quit, capability and scene callbacks, then Initialize sets the frame
 * rate, runtime and enterprise flag and builds a per-platform cache folder that it hands to
 * several libraries. It also sets up logging, copies the demo project and reads command-line or
 * start-URL settings. Start loads intermediate certificates and installs a TLS validation
 * callback, then Run marks the component initialized, starts the connection check and opens a
 * passed project or the projects gallery. Static helpers resolve folder paths and substitute
 * ${...} tokens, reaching CachePath through Singleton<Platform>.Instance.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using amazon.lib;
using aux;
using iGUI;
using JetBrains.Annotations;
using settings;
using UnityEngine;
using LOG = amazon.lib.Log;
using Application = UnityEngine.Application;
using Debug = UnityEngine.Debug;
using Object = System.Object;

/// <summary>
/// This is main Monobehaviour component for launching all viewer code.
/// One of it's prime responsibilities is setting of application runtime
/// for cloud projects.
/// </summary>
using System.IO;
using System.Collections;
using IGUIRoot = iGUI.iGUIRoot;
using Directory = System.IO.Directory;
using LitJson;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System.Net.Security;
using Amazon.Util;
using AOT;
using System.Runtime.InteropServices;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;

using vim;
using ralveto;

public class Platform: MonoBehaviour
{
    #region Properties

    /// <summary>
    /// Assigned a fresh GUID in Awake, so each component instance gets its own value.
    /// </summary>
    public Guid SessionId { get; private set; }

    /// <summary>
    /// Check whether this component is initialized.
    /// </summary>
    /// <value>
    /// <c>true</c> if initialized; otherwise, <c>false</c>.
    /// </value>
    public bool Initialized { get; private set; }

    /// <summary>
    /// Set to true only in Run when the startup settings ask for DorviLin. OnAppQuit reads it to
    /// decide whether DorviLin also gets the quit call.
    /// </summary>
    public bool IsDorviLinRunning { get; private set; }

    /// <summary>
    /// Get path to cache folder for current platform.
    /// </summary>
    public string CachePath
    {
        // Must not be read before InitializeCache has built platformCaches. Until then the
        // dictionary is null and TryGetValue would throw.
        get
        {
            string result = string.Empty;
            // Falls back to Application.temporaryCachePath when the current platform has no entry
            // or its entry is null.
            if (!platformCaches.TryGetValue (Application.platform, out result) || result == null)
                result = Application.temporaryCachePath;
            return result;
        }
    }

    /// <summary>
    /// Maps each runtime platform to its cache root. Filled once by InitializeCache during
    /// Initialize.
    /// </summary>
    private IDictionary<RuntimePlatform, string> platformCaches;

    private void InitializeCache ()
    {
        Debug.Log("Initialize cache paths...");

        // Mobile and Linux players always cache under Unity's temporary cache folder.
        platformCaches =
		    new Dictionary<RuntimePlatform, string> {
                {RuntimePlatform.Android, Application.temporaryCachePath},
                {RuntimePlatform.IPhonePlayer, Application.temporaryCachePath},
                {RuntimePlatform.LinuxPlayer, Application.temporaryCachePath},
            };

        // Windows keys are added only when actually running on Windows, and the player and editor
        // share one path. A consolidated binary uses the streaming-assets folder; otherwise the
        // working folder comes from the global config.
        if ((Application.platform == RuntimePlatform.WindowsPlayer) ||
			(Application.platform == RuntimePlatform.WindowsEditor))
        {
            string path = null;
            if (config.StartupSettings.IsBinaryConsolidated)
            {
                path = StreamingAssetsPath;
            }
            else
            {
                path = ralveto.Utils.GlobalConfig.WindowsWorkingFolder();
            }
            platformCaches.Add(RuntimePlatform.WindowsPlayer, path);
            platformCaches.Add(RuntimePlatform.WindowsEditor, path);
        }
        // Mirrors the Windows case, except that a non-consolidated macOS build uses
        // Application.persistentDataPath.
        if ((Application.platform == RuntimePlatform.OSXPlayer) ||
            (Application.platform == RuntimePlatform.OSXEditor))
        {
            string path = null;
            if (config.StartupSettings.IsBinaryConsolidated)
            {
                path = StreamingAssetsPath;
            }
            else
            {
                path = Application.persistentDataPath;
            }
            platformCaches.Add(RuntimePlatform.OSXPlayer, path);
            platformCaches.Add(RuntimePlatform.OSXEditor, path);
        }
    }

    /// <summary>
    /// PlayerPrefs keys that persist the two user capability flags as 0 or 1.
    /// </summary>
    const string keyEnableMarkerOperations = "cloud.issues";
    const string keyEnableScreenSharingOperations = "cloud.screenSharing";

    /// <summary>
    /// Keeps the delegate Run subscribes, so OnConnectionChanged can remove exactly that handler.
    /// </summary>
    private Action<bool> onConnectionChangedEvent;

    /// <summary>
    /// Captured in Awake before Initialize. LoadIntermediateCertificates reads it on platforms
    /// other than Android.
    /// </summary>
    public static string StreamingAssetsPathStatic { get; private set; }

    #endregion

    #region Unity events
    private void Awake()
    {
        // Routes application quit to OnAppQuit, which releases the texture cache and DorviLin.
        ApplicationQuitter.Instance.OnQuit += OnAppQuit;

        SessionId = Guid.NewGuid();

        // The fix is applied once now and again each time UnityHelper raises its event.
        SceneBuilder2.FixDetachThreadAndroidPlayer431();
        UnityHelper.fixDetachThreadAndroidPlayer431EventHandler += () => SceneBuilder2.FixDetachThreadAndroidPlayer431();
        UnityHelper.nativeTextureFormat = SceneBuilder2.GetNativeTextureFormat();
        // Hands the LZMA library a static, natively callable progress hook. See
        // LZMAcompressProgressIOS.
        LZMA.unityProgressIOS = LZMAcompressProgressIOS;
        // Capabilities come from PlayerPrefs, and a missing key reads as 0, which means false. The
        // reader always reports success.
        ralveto.Utils.ReadUserCapsFunc += (ref vim.UserInfo.Capabilities caps) =>
        {
            caps.Issues = PlayerPrefs.GetInt(keyEnableMarkerOperations, 0) == 0 ? false : true;
            caps.ScreenSharing = PlayerPrefs.GetInt(keyEnableScreenSharingOperations, 0) == 0 ? false : true;
            return true;
        };
        // Writes each flag back as 1 for true or 0 for false, under the same keys the reader uses.
        ralveto.Utils.WriteUserCapsFunc += (vim.UserInfo.Capabilities caps) =>
        {
            PlayerPrefs.SetInt(keyEnableMarkerOperations, caps.Issues ? 1 : 0);
            PlayerPrefs.SetInt(keyEnableScreenSharingOperations, caps.ScreenSharing ? 1 : 0);
        };

        StreamingAssetsPathStatic = Application.streamingAssetsPath;
        // Runs the whole environment setup. StreamingAssetsPathStatic has to be set first.
        Initialize();

        SceneLoader sceneLoader = SceneLoader.Instance;
        // On each scene load, an externally supplied camera position is parsed from JSON. The X
        // components of position, direction and up are negated before they are converted to Unity
        // vectors, so a pos.x of 5 becomes -5. Parse or apply errors are logged and the scene
        // stays as loaded.
        sceneLoader.SceneLoaded += (string sceneName) =>
        {
            if (!config.StartupSettings.IsExternalCameraPositionExist)
                return;

            Debug.Log("Set start camera position: " + config.StartupSettings.CameraPosition);
            try
            {
                var cam = LitJson.JsonMapper.ToObject<ralveto.ProjectParams.CamLoc>(config.StartupSettings.CameraPosition);
                cam.pos.x = -cam.pos.x;
                cam.dir.x = -cam.dir.x;
                cam.up.x = -cam.up.x;
                aux.UnityHelpers.SetCameraTransformation(cam.pos.toUnity(), cam.dir.toUnity(), cam.up.toUnity(), false);
            }
            catch (Exception ee)
            {
                Debug.LogException(ee);
            }
        };
        SceneLoader sceneLoader2 = SceneLoader.Instance;
        // Closing a scene clears the configured camera position string.
        sceneLoader2.SceneClosed += (string sceneName) =>
        {
            config.StartupSettings.CameraPosition = string.Empty;
        };

        Debug.Log("_____ VectorDocumentProcessor is going to initializing...");
        // Opened here and closed in OnDisable.
        VectorDocumentProcessor.Instance.Open();

        // A folder recorded from a previous run is removed recursively. The key is deleted before
        // the attempt, so a failed delete is only logged and is not retried on the next launch.
        if (PlayerPrefs.HasKey("PrevWorkingFolder"))
        {
            string path = PlayerPrefs.GetString("PrevWorkingFolder");
            PlayerPrefs.DeleteKey("PrevWorkingFolder");
            try
            {
                Directory.Delete(path, true);
            }
            catch (Exception ee)
            {
                Debug.LogException(ee);
            }
        }
    }

    /// <summary>
    /// Static bridge with MonoPInvokeCallback so native LZMA code can call back under AOT
    /// compilation. It forwards to the current managed progress delegate and returns 0 when none is
    /// set.
    /// </summary>
    [MonoPInvokeCallback(typeof(ralveto.LZMA.CompressProgress))]
    private static int LZMAcompressProgressIOS(ulong inSize, ulong outSize)
    {
        if (ralveto.LZMA.curProgressIOS == null)
            return 0;

        return ralveto.LZMA.curProgressIOS(inSize, outSize);
    }

    private void Start()
    {
        if (Application.isEditor && Application.isPlaying)
        {
            Debug.LogFormat("________________ editor _____________\nresolution: {0}\nScreen: {1}x{2}\naux.UnityHelpers: {3}x{4}",
                Screen.currentResolution, Screen.width, Screen.height,
                aux.UnityHelpers.NativeScreenWidth, aux.UnityHelpers.NativeScreenHeight);
        }

        // Certificates must be loaded before the callback can validate against them. Any exception
        // is logged and Run still executes, so startup continues without the custom validation if
        // it failed before the assignment.
        try
        {
            LoadIntermediateCertificates();

            ServicePointManager.ServerCertificateValidationCallback = ServerCertificateValidation;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }

        Run();
    }
    #endregion

    /// <summary>
    /// Order matters here. InitializeCache must run before CachePath is handed to other code, and
    /// InitLog needs the consolidated flag and settings already in place.
    /// </summary>
    private void Initialize()
    {
        // Caps rendering at 30 frames per second on every platform.
        Application.targetFrameRate = 30;

        Debug.LogFormat("_____________ graphics:\nAPI: {0}\nTarget frame rate: {1}",
            SystemInfo.graphicsDeviceVersion, Application.targetFrameRate);
        IsDorviLinRunning = false;

        {
            var featureControll = aux.Singleton<application.logic.FeaturesController>.Instance;
            // Puts the feature controller into its initialization state before any screen logic
            // runs.
            featureControll.CurrentState = application.logic.ScreensEnum.INITIALIZATiON;
        }

        RevisionHolder.revisionN = config.StartupSettings.Revision;

        bool hostAppIsEnterprise = false;
		// Enterprise mode is chosen solely by the configured server mode.
		hostAppIsEnterprise = (config.StartupSettings.ServerMode == settings.ServerModeEnum.Enterprise);

        // Only the macOS and Windows editor and player map to their own runtimes. Every other
        // platform, including mobile and Linux, is treated as Web.
        UnityHelper.Runtime =
            (Application.platform == RuntimePlatform.OSXEditor) ? Runtime.OSX :
            (Application.platform == RuntimePlatform.OSXPlayer) ? Runtime.OSX :
            (Application.platform == RuntimePlatform.WindowsEditor) ? Runtime.Windows :
            (Application.platform == RuntimePlatform.WindowsPlayer) ? Runtime.Windows :
            Runtime.Web;

        var sdkType = UnityHelper.Runtime;
		vim.HostApp.@set((vim.HostApp.Runtime)(int)sdkType, vim.HostApp.Id.EVVIREL_CLOUD_VIEWER_APP, hostAppIsEnterprise); // same flag values

        Debug.Log("Enterprise = " + vim.HostApp.IsEnterprise);

        // Published to the global config before the cache folders are chosen.
        ralveto.Utils.GlobalConfig.IsBinaryConsolidated = config.StartupSettings.IsBinaryConsolidated;
        InitializeCache ();

        // The same cache root becomes the working folder, the driver cache, the cloud projects
        // folder, the download folder and the zip temporary folder. The marker cache lives in its
        // .markers_cache subfolder.
        ralveto.Utils.GlobalConfig.WorkingFolder = CachePath;

		VimAPIDriverImpl.SetCacheRootEx (CachePath);
		amazon.lib.RevisionControl.cloudProjectsPath = CachePath;

        amazon.lib.Web.SetCachedDownloadFolder(CachePath);
        ZipConstants.temporaryCachePath = CachePath;

        vim.MarkerAPI.Cache.FolderStorage.folder_path = Path.Combine(CachePath, ".markers_cache");

        InitLog();

        Debug.Log("Runtime: " + sdkType);
        Debug.Log("WorkingFolder: " + CachePath);

        // Skipped on the macOS player and in the editor. AdoptDefaultProject never yields a value,
        // so StartCoroutine runs it to completion right here, before LoadPlatformSettings changes
        // the startup settings.
        if (Application.platform != RuntimePlatform.OSXPlayer && !Application.isEditor)
            StartCoroutine(AdoptDefaultProject());

        // Fills the startup project, bucket, navigation and language settings that Run reads
        // later.
        LoadPlatformSettings();

        new NetworkClient(NetworkControl.Instance);

        InputHelper.Initialize();
        ui.common.HotkeysController.Initialize();

        // These helpers are initialized after settings and logging are ready.
        RetinaSupport.Initialize();
        RenderTo1024x768.Activate();
        ProjectManager.Initialize();
    }
    
    /// <summary>
    /// Reports the viewer-open statistic with the navigation mode, quality and language. The
    /// proxy_server key is added only when a proxy is on.
    /// </summary>
    private void AddStat()
    {
        var propertyBag = new Dictionary<string, string>
        {
            {"navigation_mode", SettingsService.Instance.CurrentSettings.NavigationMode.ToString()},
            {"graphic_mode", SettingsService.Instance.CurrentSettings.OverallQuality.ToString()},
            {"language", SettingsService.Instance.CurrentSettings.CurrentLanguage.ToString()},
        };
        if (amazon.lib.Web.ProxySettings.IsOn)
        {
            propertyBag["proxy_server"] = "true";
        }

        Statistics.AddStat(vim.StatActionType.OpenViewer, propertyBag);
    }

    /// <summary>
    /// Unsubscribes itself before reporting, so the statistic is sent once, on the first connection
    /// change. The boolean argument is ignored.
    /// </summary>
    private void OnConnectionChanged(bool tmp)
    {
        amazon.lib.Web.OnConnectionChanged -= onConnectionChangedEvent;
        onConnectionChangedEvent = null;
        AddStat();
    }

    /// <summary>
    /// Without DorviLin, connectResult stays null. Because null != true, AddStat is called
    /// immediately. With DorviLin, connectResult is true, so the statistic waits for
    /// OnConnectionChanged.
    /// </summary>
    private void Run()
    {
        bool runService = true;
        bool? connectResult = null;
        if (config.StartupSettings.RunDorviLin)
        {
            onConnectionChangedEvent = OnConnectionChanged;
            amazon.lib.Web.OnConnectionChanged += onConnectionChangedEvent;
            DorviLin.ViewerMaster.OnAwake();
            IsDorviLinRunning = true;
            connectResult = true;
        }

        Debug.Log("Run! StartupSettings:\n  " + config.StartupSettings.ToString2());

        // Set before the connection check and project opening, so code reacting to them already
        // sees the component as initialized.
        Initialized = true;

        amazon.lib.Web.CheckConnectStart(connectResult);
        if (connectResult != runService)
        {
            AddStat();
        }

        // A project path or bucket, from config or the command line, takes precedence over the
        // startup action. If neither is given and the action is not ShowProjectsWindow, no screen
        // change is made here.
        if (!string.IsNullOrEmpty(config.StartupSettings.ProjectToOpen) ||
            !string.IsNullOrEmpty(config.StartupSettings.BucketName))
        {
            OpenPassedProject();
        }
        else if (config.StartupSettings.StartUpAction == config.StartupSettings.StartUpActionEnum.ShowProjectsWindow)
            aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.PROJECTS_GALLERY_SCREEN;
    }

    /// <summary>
    /// Three cases are handled. Path plus bucket gives a bucket reference to the canonical path.
    /// Path alone gives a local reference. Bucket alone gives a reference to the bucket's cache
    /// path, named after the bucket.
    /// </summary>
    private void OpenPassedProject()
    {
        string projectToOpen = config.StartupSettings.ProjectToOpen;
        string bucket = config.StartupSettings.BucketName;

        string projectName = string.Empty;
        ProjectReference projectRef = null;
        if (!string.IsNullOrEmpty(projectToOpen))
        {
            projectName = projectToOpen;

            string cleanedProject = ProjectHelper.ToACanonicalForm(projectToOpen);
            try
            {
                // For a canonical path like C:/models/house.ext, the display name becomes house.
                // If extracting it throws, the raw ProjectToOpen value is kept as the name.
                projectName = Path.GetFileNameWithoutExtension(cleanedProject);
            }
            catch (Exception ex)
            {
                DebugConsole.LogError("Exception: {0}", ex);
            }

            if (!string.IsNullOrEmpty(bucket))
            {
                projectRef = new ProjectReference(bucket, cleanedProject);
            }
            else
            {
                projectRef = new ProjectReference(cleanedProject);
            }
        }
        else
        {
            projectName = bucket;
            projectRef = new ProjectReference(bucket, RevisionControl.ProjectCachePath(bucket));
        }
        Debug.Log(string.Format("Open projectReference: {0}", projectRef));
        aux.Singleton<ProjectOpener>.Instance.Open(projectName, projectRef);
    }

    /// <summary>
    /// Subscribed in Awake through ApplicationQuitter.
    /// </summary>
    private void OnAppQuit()
    {
        TextureCache.OnAppQuit();
        if (IsDorviLinRunning)
        {
            DorviLin.ViewerMaster.OnAppQuit();
        }
    }

    private void OnDisable()
    {
        VectorDocumentProcessor.CloseInstance();
    }

    /// <summary>
    /// Mirrors Unity log messages into the library log. Exceptions include their stack trace, plain
    /// Log messages starting with Skipped are dropped, and warnings and errors are written without
    /// a stack trace.
    /// </summary>
    private void HandleLog(String logString, String stackTrace, LogType logType)
    {
        if (logType == LogType.Exception)
        {
            LOG.Write("{0} : {1}. {2}", logType, logString, stackTrace);
            return;
        }

        if (logType == LogType.Log && logString.StartsWith("Skipped"))
        {
            return;
        }

        LOG.Write("{0} : {1}", logType, logString);
    }

    private void InitLog()
    {
        // Mobile platforms log full stack traces; other platforms log script frames only. The
        // setting applies to warnings, errors and exceptions.
        var stacktraceType = Application.isMobilePlatform ? StackTraceLogType.Full : StackTraceLogType.ScriptOnly;

        Application.SetStackTraceLogType(LogType.Warning, stacktraceType);
        Application.SetStackTraceLogType(LogType.Error, stacktraceType);
        Application.SetStackTraceLogType(LogType.Exception, stacktraceType);

        // On Android, library log output is forwarded to the Unity console.
        if (Application.platform == RuntimePlatform.Android)
        {
            amazon.lib.Log.writeLogEvent += (string message) =>
            {
                Debug.LogFormat("amazon.lib: {0}", message);
            };
        }

        // On Windows, a consolidated binary forwards library logs to the Unity console. Otherwise
        // a file log named viewer is started, Unity messages are copied into it through HandleLog,
        // and cleanup gets a 10 MB limit plus a getter and setter for the last cleanup date in
        // PlayerPrefs.
        if (Application.platform == RuntimePlatform.WindowsPlayer ||
            Application.platform == RuntimePlatform.WindowsEditor)
        {
            if (config.StartupSettings.IsBinaryConsolidated)
            {
                amazon.lib.Log.writeLogEvent += (string message) =>
                {
                    Debug.Log("amazon.lib: " + message);
                };
            }
            else
            {
                ralveto.Utils.LogHelper.InitializeLog("viewer");
                Application.logMessageReceived += HandleLog;


                const int maxFileSize = 10 * 1024 * 1024; // 10 mb;
                ralveto.Utils.LogHelper.Cleanup(
                    maxFileSize,
                    () => PlayerPrefs.GetString(lastLogCleanupDateKey),
                    s => PlayerPrefs.SetString(lastLogCleanupDateKey, s));
            }
        }
    }

    /// <summary>
    /// PlayerPrefs keys for the last log cleanup date and for the revision whose demo project was
    /// last copied.
    /// </summary>
    private const string lastLogCleanupDateKey = "lastLogCleanupDate";
    private const string defaultProjectVersionKey = "defaultProjectVersionKey";

    [PublicAPI]
    public enum SpecialFolder
    {
        Desktop,
        Documents,
        Home
    }

    /// <summary>
    /// On iOS the project comes from the start URL. Elsewhere the command line is parsed, and the
    /// lambda writes into the projectToOpen and bucketName locals. An unparsable enum value is
    /// logged, and the remaining arguments are still processed.
    /// </summary>
    private void LoadPlatformSettings()
	{
		string projectToOpen = string.Empty;
		string bucketName = string.Empty;
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            projectToOpen = SceneOpenerScreen.GetStartUrl();
        }
        else
        {
            Action<string, string> actionOpenPath = (string parameter, string value) =>
            {
                try
                {
                    // Not part of the else-if chain, but no later branch matches fileToOpenUrl, so
                    // the value is simply stored.
                    if (parameter == "fileToOpenUrl")
                    {
                        projectToOpen = value;
                    }
                    if (parameter == "bucketName")
                    {
                        bucketName = value;
                    }
                    else if (parameter == "navigationMode")
                    {
                        var navigationMode = (NavigationModeEnum)Enum.Parse(typeof(NavigationModeEnum), value, true);
                        SettingsService.Instance.CurrentSettings.NavigationMode = navigationMode;
                        config.StartupSettings.NavigationMode = navigationMode;
                    }
                    else if (parameter == "navigation3dConnexionMode")
                    {
                        var navigation3dConnexionMode = (settings.Navigation3dConnexionModeEnum)Enum.Parse(typeof(settings.Navigation3dConnexionModeEnum), value, true);
                        SettingsService.Instance.CurrentSettings.Navigation3dConnexionMode = navigation3dConnexionMode;
                    }
                    else if (parameter == "campos")
                    {
                        // Single quotes become double quotes, so JSON can be passed as, for
                        // example, {'pos':...} without shell quoting. It is later parsed in the
                        // SceneLoaded handler.
                        config.StartupSettings.CameraPosition = value.Replace('\'', '"');
                    }
                    else if (parameter == "afterLoadingSceneMode")
                    {
                        var afterLoadingSceneMode = (config.StartupSettings.AfterLoadingSceneModeEnum)Enum.Parse(typeof(config.StartupSettings.AfterLoadingSceneModeEnum), value, true);
                        config.StartupSettings.AfterLoadingSceneMode = afterLoadingSceneMode;
                    }
                    else if (parameter == "displayMode")
                    {
                        // Only the exact value force2x turns forced retina on. Any other value
                        // turns it off.
                        config.StartupSettings.IsRetinaForciblyActivated = value == "force2x";
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            };
            ParseArguments(CommandLineArguments, actionOpenPath);
        }

        // In a consolidated binary, a project or bucket passed this way never replaces the
        // configured values.
        if (!config.StartupSettings.IsBinaryConsolidated)
        {
            if (!string.IsNullOrEmpty(projectToOpen))
            {
                config.StartupSettings.ProjectToOpen = projectToOpen;
            }
            if (!string.IsNullOrEmpty(bucketName))
            {
                config.StartupSettings.BucketName = bucketName;
            }
        }

        // Token substitution needs the cache paths, so it can only run after InitializeCache.
        config.StartupSettings.DefaultProject = ProcessReplacements(config.StartupSettings.DefaultProject);
		config.StartupSettings.ProjectToOpen = ProcessReplacements(config.StartupSettings.ProjectToOpen);

		// The language is set when none is saved yet or when the startup config names one. A
		// configured language wins; otherwise the system language is used.
		var setDefaultLanguage = SettingsService.Instance.CurrentSettings.CurrentLanguage == SupportedLanguageEnum.None
		                         || config.StartupSettings.Language != SupportedLanguageEnum.None;
		if (setDefaultLanguage)
		{
			var language = config.StartupSettings.Language;
			if (language == SupportedLanguageEnum.None)
			{
				language = SystemLanguage2SupportedLanguage();
			}
			SettingsService.Instance.CurrentSettings.CurrentLanguage = language;
		}
	}

	/// <summary>
	/// Relies on SupportedLanguageEnum sharing numeric values with Unity's SystemLanguage. A value
	/// with no matching member yields None, and an exception yields English.
	/// </summary>
	private SupportedLanguageEnum SystemLanguage2SupportedLanguage()
	{
        try
		{
            Debug.Log("get system language: " + Application.systemLanguage);
            int systemLanguageAsInt = (int) Application.systemLanguage;
            var systemLanguage = (settings.SupportedLanguageEnum) systemLanguageAsInt;
            return Enum.IsDefined(typeof (SupportedLanguageEnum), systemLanguage)
                ? systemLanguage
                : SupportedLanguageEnum.None;
		}
		catch (Exception ex)
		{
			Debug.LogException(ex);
			return SupportedLanguageEnum.English;
		}
	}

	/// <summary>
	/// copy DefaultProject once per revision number
	/// </summary>
	private IEnumerator AdoptDefaultProject()
	{
        string prevVersion = PlayerPrefs.GetString(defaultProjectVersionKey, string.Empty);

        var rootPath = ProcessReplacements(Path.Combine(StreamingAssetsPath, "demo_project"));
        string destPath = ProjectHelper.ToACanonicalForm(ProcessReplacements(config.StartupSettings.DefaultProject));

        bool fromExists = true;
        if (Application.platform != RuntimePlatform.WebGLPlayer)
        {
            fromExists = Directory.Exists(rootPath);
        }
        bool toExists = Directory.Exists(destPath);
        bool versionDiffers = prevVersion != config.StartupSettings.Revision;

        Debug.LogFormat("check to update demo project, source: {0} (Exist: {1}), destination: {2} (Exists: {3}), versionDiffers: {4} ({5}, {6})",
            rootPath, fromExists,
            destPath, toExists,
            versionDiffers, prevVersion, config.StartupSettings.Revision);

        if (toExists && !versionDiffers) { yield break; }
        if (!fromExists) { yield break; }

        // Desktop players delete any file or folder at the destination and copy the bundled
        // demo_project folder recursively. Errors are logged.
        if (Application.platform == RuntimePlatform.OSXPlayer ||
            Application.platform == RuntimePlatform.WindowsPlayer)
        {
            try
            {
                if (File.Exists(destPath))
                {
                    File.Delete(destPath);
                }

                if (Directory.Exists(destPath))
                {
                    Directory.Delete(destPath, true);
                }

                var statistics = aux.UnityHelpers.CopyDirectory(rootPath, destPath, true);
                Debug.LogFormat("demo project has copied: {0} => {1},\n{2}", rootPath, destPath, statistics);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }
        else if (Application.platform == RuntimePlatform.WebGLPlayer)
        {
            try
            {
                if (File.Exists(destPath))
                {
                    File.Delete(destPath);
                }

                if (Directory.Exists(destPath))
                {
                    Directory.Delete(destPath, true);
                }

                using (var zipFile = new ZipFile(Application.dataPath))
                {
                    byte[] buffer = new byte[4096 * 4];
                    foreach (var item in zipFile as IEnumerable)
                    {
                        var entry = item as ZipEntry;
                        if (entry.IsFile && entry.Name.StartsWith("assets/demo_project/"))
                        {
                            string relativePath = entry.Name.Substring("assets/demo_project/".Length);
                            relativePath = relativePath.Replace('#', '.');
                            string filePath = Path.Combine(destPath, relativePath);
                            using (var input = zipFile.GetInputStream(entry))
                            {
                                ralveto.Utils.EnsureDirectory(filePath);
                                using (var outFile = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                                {
                                    StreamUtils.Copy(input, outFile, buffer);
                                }
                            }
                        }
                    }
                }
                Debug.LogFormat("demo project has copied: => {0}", destPath);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }
        // The revision is stored however the branch ended, including copy errors and platforms
        // without a copy branch. The next launch with the same revision skips the copy only if the
        // destination exists.
        PlayerPrefs.SetString(defaultProjectVersionKey, config.StartupSettings.Revision);
        PlayerPrefs.Save();
    }

    #region Utility methods

    /// <summary>
    /// Logs the arguments and returns an empty array if reading them throws.
    /// </summary>
    private static string[] CommandLineArguments
    {
        get
        {
            try
            {
                string[] a = Environment.GetCommandLineArgs();
                Debug.Log("GetCommandLineArgs: " + (a == null ? string.Empty : string.Join(", ", a)));
                return a;
            }
            catch
            {
                return new string[0];
            }
        }
    }

    /// <summary>
    /// Each argument is tested against the keys in a fixed order, and the first matching key
    /// consumes it. Null arguments or a null processor do nothing.
    /// </summary>
    private static void ParseArguments(IEnumerable<String> args, Action<String, String> argumentProcessor)
    {
        if (args == null || argumentProcessor == null)
            return;

        foreach (var argument in args)
        {
            if (CheckParameter(argument, "fileToOpenUrl", argumentProcessor)) continue;
            if (CheckParameter(argument, "bucketName", argumentProcessor)) continue;
            if (CheckParameter(argument, "navigationMode", argumentProcessor)) continue;
            if (CheckParameter(argument, "navigation3dConnexionMode", argumentProcessor)) continue;
            if (CheckParameter(argument, "campos", argumentProcessor)) continue;
            if (CheckParameter(argument, "afterLoadingSceneMode", argumentProcessor)) continue;
            if (CheckParameter(argument, "displayMode", argumentProcessor)) continue;
        }
    }

    /// <summary>
    /// Matches the first key= occurrence anywhere in the argument and captures the rest. For
    /// example, -bucketName=a=b yields a=b, and bucketName= with nothing after it does not match.
    /// </summary>
    private static bool CheckParameter(string argument, string parameter, Action<string, string> argumentProcessor)
    {
        string pattern = string.Format(@"{0}=(?<{0}>[\S\s]+)", parameter);
        Match match = Regex.Match(argument, pattern);
        Group group = match.Groups[parameter];
        if (!group.Success)
        {
            return false;
        }
        argumentProcessor(parameter, group.Value);
        return true;
    }

    /// <summary>
    /// Computed lazily and cached. An empty result is recomputed on the next read. Mobile uses
    /// persistentDataPath; desktop uses MyDocuments, falling back to the folder above dataPath if
    /// that throws.
    /// </summary>
    private static string documentsPath = string.Empty;
    public static string DocumentsPath
    {
        get
        {
            if (String.IsNullOrEmpty(documentsPath))
            {
                if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
					documentsPath = Application.persistentDataPath;
                }
                else if (Application.platform == RuntimePlatform.Android)
                {
					documentsPath = Application.persistentDataPath;
                }
                else
                {
                    try
                    {
                        documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    }
                    catch
                    {
                        documentsPath = Path.Combine(Application.dataPath, "..");
                    }
                }
            }

            return documentsPath;
        }
    }

    /// <summary>
    /// Desktop and documents folders, cached after the first read. If building the list fails, an
    /// empty array is cached instead.
    /// </summary>
    private static string[] specialFolders;

    public static string[] SpecialFolders
    {
        get
        {
            if (specialFolders != null)
            {
                return specialFolders;
            }

            try
            {
                specialFolders = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    DocumentsPath
                };
            }
            catch (Exception ex)
            {
                DebugConsole.LogError("{0}", ex);
                specialFolders = new string[0];
            }

            return specialFolders;
        }
    }

    /// <summary>
    /// Mobile platforms resolve to the documents folder; all others resolve to
    /// Application.dataPath.
    /// </summary>
    private static string DataPath
    {
        get
        {
            switch (Application.platform)
            {
                case RuntimePlatform.IPhonePlayer:
                    return DocumentsPath;

                case RuntimePlatform.Android:
                    return DocumentsPath;

                default:
                    return Application.dataPath;
            }
        }
    }

    /// <summary>
    /// Get StreamingAssets path, depending on current platform.
    /// </summary>
    public static string StreamingAssetsPath
    {
        get { return Application.streamingAssetsPath; }
    }

    /// <summary>
    /// Processes the replacements of tokens by path. Available only tokens in DataPath, CachePath, StreamingAssetsPath.
    /// </summary>
    /// <returns>result string.</returns>
    /// <param name="value">String that need to process.</param>
    public static string ProcessReplacements(string value)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // For example, ${DataPath}/demo becomes the URI form of DataPath followed by /demo.
        // CachePath is also converted to a URI; StreamingAssetsPath is inserted as is.
        value = Regex.Replace(value, @"\${DataPath}", ProjectHelper.ToUri(DataPath));
        value = Regex.Replace(value, @"\${CachePath}", ProjectHelper.ToUri(Singleton<Platform>.Instance.CachePath));
        value = Regex.Replace(value, @"\${StreamingAssetsPath}", StreamingAssetsPath);

        // remove all unreplaced tokens
        value = Regex.Replace(value, @"\${\S*}", string.Empty);
        return value;
    }

    #endregion

    #region Common API

    /// <summary>
    /// Quits only after the user confirms. Declining leaves the application running.
    /// </summary>
    public static void Quit()
    {
        Action<bool> onQuit = ok =>
        {
            if (ok)
            {
                Application.Quit();
            }
        };
        MessageBoxWindow.Instance.ShowConfirmation(UserText.ApplicationQuit, onQuit);
    }

    /// <summary>
    /// Scales the screen so that its smaller dimension ratio to 1024x768 becomes 1. For example,
    /// 1920x1080 gives ratios 1.875 and 1.40625, so it is set to 1365x768 full screen. Ratios
    /// within 5% of 1, or an unknown resolution, change nothing.
    /// </summary>
    private void checkResolution()
    {
        var targetResolution = new Resolution { width = 1024, height = 768 };
        var currentResolution = Screen.currentResolution;

        if (currentResolution.width == 0 || currentResolution.height == 0)
        {
            Debug.Log("Unknown current resolution");
            return;
        }

        var widthRatio = (float)currentResolution.width / (float)targetResolution.width;
        var heightRatio = (float)currentResolution.height / (float)targetResolution.height;
        var ratio = (widthRatio > heightRatio) ? heightRatio : widthRatio;
        if (Mathf.Abs(1 - ratio) < 0.05f)
        {
            return;
        }

        var newResolution = new Resolution
        {
            width = Mathf.RoundToInt(currentResolution.width / ratio),
            height = Mathf.RoundToInt(currentResolution.height / ratio)
        };
        Debug.Log(string.Format("Change resolution: {0}x{1} => {2}x{3}", currentResolution.width, currentResolution.height, newResolution.width, newResolution.height));
        Screen.SetResolution(newResolution.width, newResolution.height, true);

        StartCoroutine(updateNewResolution());
    }

    private IEnumerator updateNewResolution()
    {
        /// at first wait for one frame till Screen.currentResolution is updated
        yield return new WaitForEndOfFrame();
        /// at second wait for second frame and update cameras aspect and xxx
        yield return new WaitForEndOfFrame();
        // After both frames, the GUI root is refreshed and ResolutionChange is dispatched
        // synchronously so listeners can adapt.
        Debug.Log(string.Format("New resolution: {0}/{1}", Screen.currentResolution.width, Screen.currentResolution.height));
        IGUIRoot.instance.refresh();

        var ev = new ResolutionChange();
        Events.CallSync(ev);
    }

    /// <summary>
    /// Rebuilt by LoadIntermediateCertificates in Start and read by ServerCertificateValidation.
    /// </summary>
    private static IList<Org.BouncyCastle.X509.X509Certificate> intermediateCertificates;

    /// <summary>
    /// Each file is loaded independently, so a missing or bad file is logged and skipped without
    /// stopping the others. On Android, streaming assets are read through WWW, spinning until the
    /// request completes.
    /// </summary>
    private static void LoadIntermediateCertificates()
    {
        intermediateCertificates = new List<Org.BouncyCastle.X509.X509Certificate>();
        var parser = new X509CertificateParser();

        Action<string> LoadCert = file_name =>
        {
            try
            {
                byte[] data = null;
                if (Application.platform == RuntimePlatform.Android)
                {
                    var path = System.IO.Path.Combine(StreamingAssetsPath, file_name);
                    using (var www = new WWW(path))
                    {
                        while (!www.isDone) { }
                        data = www.bytes;
                    }
                }
                else
                {
                    var fullName = System.IO.Path.Combine(StreamingAssetsPathStatic, file_name);
                    data = File.ReadAllBytes(fullName);
                }

                var cert = parser.ReadCertificate(data);
                intermediateCertificates.Add(cert);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        };

        // Loads five certificate files from streaming assets. Their order here is the order in
        // which validation tries them.
        LoadCert("evvirel_intermediate1.cer");
        LoadCert("s3_intermediate1.cer");
        LoadCert("evvirel_root_intermediate2.cer");
        LoadCert("evvirel_root_intermediate1.cer");
        LoadCert("aliyuncs_intermediate1.cer");
    }

    /// <summary>
    /// Accepts everything in the test runtime and anything with no policy errors. For
    /// HttpWebRequest senders, a missing certificate or a name mismatch is rejected, as is any host
    /// outside three listed domain suffixes. What remains must be within its validity dates, have
    /// no revoked chain status, and be signed by one of the loaded certificates.
    /// </summary>
    private static bool ServerCertificateValidation(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
        if (UnityHelper.IsTestRuntime)
        {
            return true;
        }

        if (sslPolicyErrors == SslPolicyErrors.None)
            return true;

        if (sender is HttpWebRequest)
        {
            if ((sslPolicyErrors & (SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateNameMismatch)) != 0)
            {
                return false;
            }

            var request = sender as HttpWebRequest;
            var uri = request.Address;
            if (!uri.Host.EndsWith("evvirel.com") &&
                !uri.Host.EndsWith("amazonaws.com") &&
                !uri.Host.EndsWith("aliyuncs.com"))
            {
                return false;
            }
        }

        // A certificate with no raw data is rejected before parsing.
        var bytes = certificate.GetRawCertData();
        if (bytes == null)
            return false;

        var parser = new X509CertificateParser();
        var cert = parser.ReadCertificate(bytes);
        try
        {
            cert.CheckValidity();
        }
        catch
        {
            return false;
        }
        if (chain != null)
        {
            foreach (var status in chain.ChainStatus)
            {
                if ((status.Status & X509ChainStatusFlags.Revoked) != 0)
                    return false;
            }
        }
        // Returns true on the first loaded certificate whose public key verifies the server
        // certificate's signature. For example, a leaf issued directly by one of the five passes,
        // while a leaf from any other issuer fails.
        foreach (var cert1 in intermediateCertificates)
        {
            try
            {
                cert.Verify(cert1.GetPublicKey());
                return true;
            }
            catch
            {
            }
        }

        return false;
    }

    #endregion
}
