/*
 * Wraps a native dialog plugin with managed entry points for choosing files, a folder, a save
 * path, a video save path with a quality, and a system color. Each public Open method returns at
 * once if dialogIsActive is set. Otherwise it sets the flag, raises
 * OnNativeDialogsVisibilityChanged(true), stores the caller's callback in a static field and
 * passes a cached static delegate to the native call. The native side later invokes the matching
 * On... handler, which clears the flag, forwards the result to the stored callback and raises the
 * visibility change with false.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AOT;
using ui.screens;
using UnityEngine;

public class NativeDialogs
{
    private const string pluginName = "PCNativeDialogs";

    [DllImport("PCNativeDialogs", EntryPoint = "SetLogCallback", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    static extern void SetLogCallback(LogDelegate callback);
    
    [DllImport("PCNativeDialogs", EntryPoint = "_openSelectFolderDialog", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    static extern void _openSelectFolderDialog(FolderSelectedDelegate folderSelectedDelegate, string parentWindowName, string defaultFolder);

    [DllImport("PCNativeDialogs", EntryPoint = "_openSelectFileDialog", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    static extern void _openSelectFileDialog(ItemSelectedDelegate fileSelectedDelegate, string[] filterNames, string[] filterValues, int filterCount,
                                             bool allowMultiSelect, string parentWindowName);
	
    private static void OpenSelectFileDialogMAC(Action<bool, string[]> callback, Dictionary<string, string> filter, bool allowMultiSelect) {
    }
	
    /// <summary>
    /// Flattens the filter dictionary into two parallel arrays of names and patterns, in
    /// enumeration order, and index ends equal to the entry count. Example: {"Images": "*.png",
    /// "All": "*.*"} gives names [Images, All], values [*.png, *.*] and count 2.
    /// </summary>
    private static void OpenSelectFileDialogPC(Action<bool, string[]> callback, Dictionary<string, string> filter, bool allowMultiSelect) {
        OnNativeDialogsVisibilityChanged(true);
        string[] filterNames = new string[filter.Count];
        string[] filterValues = new string[filter.Count];
        int index = 0;
        foreach(string key in filter.Keys)
        {
            filterNames[index] = key;
            filterValues[index] = filter[key];
            index++;
        }
        // Holding the delegate in a static field keeps it reachable, so the garbage collector
        // cannot reclaim it while the native dialog still holds its function pointer.
        if (onFileSelectedDelegate == null) {
            onFileSelectedDelegate = OnFileSelected;    
        }
        _openSelectFileDialog(onFileSelectedDelegate, filterNames, filterValues, index, allowMultiSelect, viewerWindowName);
    }

    [DllImport("PCNativeDialogs", EntryPoint = "_openSaveFileDialog", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    static extern void _openSaveFileDialog(ItemSaveSelectedDelegate fileSelectedDelegate, string tempName, string filter, string defaultExtension, string parentWindowName);
    [DllImport("PCNativeDialogs", EntryPoint = "_openSaveVideoDialog", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    static extern void _openSaveVideoDialog(VideoSelectedDelegate fileSelectedDelegate, string tempName, string filter, int selectedQualityID,string parentWindowName, string selectedExtension, string[] quality, int qualityCount);
    private const string availableQuality = "640x360 (360p);854x480 (480p);960x540 (540p);1280x720 (720p);1920x1080 (1080p)";

    [DllImport("PCNativeDialogs", EntryPoint = "_openSystemColorPicker", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    static extern void _openSystemColorPicker(ColorSelectedDelegate callback, string parentWindowName);

    private static Action<bool, int> onFinishColorSelectingCallback;

    public static void OpenColorPicker(Action<bool, int> callback) {
        if (dialogIsActive) {
            return;
        }
        OnNativeDialogsVisibilityChanged(true);
        dialogIsActive = true;
        onFinishColorSelectingCallback = callback;
        // The field is cached for the same reason as onFileSelectedDelegate: the native side keeps the pointer until
        // the picker closes.
        if (onColorSelectedDelegate == null) {
            onColorSelectedDelegate = OnColorSelected;    
        }
        _openSystemColorPicker(onColorSelectedDelegate, viewerWindowName);
    }

    private delegate void ItemSelectedDelegate(int fileCount, [MarshalAs(UnmanagedType.LPArray,ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 0)]string[] filePaths, bool state);

    private delegate void ItemSaveSelectedDelegate(bool state, [MarshalAs(UnmanagedType.LPWStr)]string Path);
    
    private delegate void FolderSelectedDelegate(bool state, [MarshalAs(UnmanagedType.LPWStr)]string folderPath);
    
    private delegate void VideoSelectedDelegate(bool state, [MarshalAs(UnmanagedType.LPWStr)]string folderPath, [MarshalAs(UnmanagedType.LPWStr)]string quality);

    private delegate void LogDelegate([MarshalAs(UnmanagedType.LPWStr)]string message);

    private const string viewerWindowName = "Evvirel";
    #region LogDelegate
    [MonoPInvokeCallback(typeof(LogDelegate))]
    static void LogHandler(string message)
    {
    }

    private static LogDelegate logHandlerDelegate;
    #endregion
    
    #region ColorSelectedDelegate
    /// <summary>
    /// The picker result arrives as an int, which the log prints as eight hex digits. The approved
    /// flag and the raw value go unchanged to the stored callback, if one is set.
    /// </summary>
    [MonoPInvokeCallback(typeof(ItemSelectedDelegate))]
    static void OnColorSelected(bool approved, int color) {
        dialogIsActive = false;
        OnNativeDialogsVisibilityChanged(false);
        Debug.Log("native color picker approved: " + approved + ", color: 0x" + color.ToString("X8"));
        if (onFinishColorSelectingCallback != null) {
            onFinishColorSelectingCallback(approved, color);    
        }
    }
    private delegate void ColorSelectedDelegate(bool approved, int color);

    private static ColorSelectedDelegate onColorSelectedDelegate;
    #endregion
    
#region ItemSaveSelectedDelegate
    private static ItemSaveSelectedDelegate onSaveFileSelectedDelegate;

    /// <summary>
    /// A null path from the native side is replaced with an empty string, so the callback always
    /// receives a non-null path, confirmed or not.
    /// </summary>
    [MonoPInvokeCallback(typeof(VideoSelectedDelegate))]
    static void OnSaveFileSelected(bool state, string path)
    {
        if (path == null)
        {
            path = string.Empty;
        }
        dialogIsActive = false;
        Debug.Log(string.Format("SaveFileSelected State {0} Path {1}", state, path));
        onFinishFileSavingCallback(state, path);
        OnNativeDialogsVisibilityChanged(false);        
    }
    #endregion
    
    #region ItemSelectedDelegate
    /// <summary>
    /// On cancel the path array is replaced with null, so callers must check the state flag before
    /// reading paths.
    /// </summary>
    [MonoPInvokeCallback(typeof(ItemSelectedDelegate))]
    static void OnFileSelected(int fileCount, string[] path, bool state) {
        if (state == false) {
            path = null;
        }
        dialogIsActive = false;
        Debug.Log(string.Format("native filedialog result: {0}, path: {1}", state, path));
        onFinishFileSelectingCallback(state, path);
        OnNativeDialogsVisibilityChanged(false);
    }

    private static ItemSelectedDelegate onFileSelectedDelegate;
    #endregion
    
    #region FolderSelectedDelegate
    /// <summary>
    /// Same contract as the file handler: a cancelled selection passes null as the folder path.
    /// </summary>
    [MonoPInvokeCallback(typeof(ItemSelectedDelegate))]
    static void OnFolderSelected(bool state, string path) {
        if (state == false) {
            path = null;
        }
        dialogIsActive = false;
        Debug.Log("native filedialog result: "+state+", path: "+path);
        onFinishFolderSelectingCallback(state, path);
        OnNativeDialogsVisibilityChanged(false);
    }
    private static FolderSelectedDelegate onFolderSelectedDelegate;
    #endregion
    
    #region VideoSelectedDelegate
    /// <summary>
    /// When string2videoResolutionEnum maps the returned quality to anything but None, that
    /// resolution is written to the current settings before the callback runs. A None result leaves
    /// the setting unchanged.
    /// </summary>
    [MonoPInvokeCallback(typeof(VideoSelectedDelegate))]
    static void OnVideoSelected(bool state, string path, string quality) {
        if (path == null) {
            path = string.Empty;
        }
        Debug.Log($"Set Video resolution: {SettingsService.Instance.CurrentSettings.VideoResolution} returned quality: {quality}");
        dialogIsActive = false;
        settings.Paramerters.VideoResolutionEnum value = DropDownList.ResolutionListBuilder.string2videoResolutionEnum(quality);
        if (value != settings.Paramerters.VideoResolutionEnum.None) {
            SettingsService.Instance.CurrentSettings.VideoResolution = value;
        }
        onFinishVideoCallback(state, path);
        OnNativeDialogsVisibilityChanged(false);
    }

    private static VideoSelectedDelegate onVideoSelectedDelegate;
    #endregion
    
    private static Dictionary<string, int> resolutionIDByTitle;
    #region System.Action

    /// <summary>
    /// This field is public and replaceable. The default copies the visibility into
    /// UIHelper.IgnoreInput, so UI input is ignored while a native dialog is up.
    /// </summary>
    public static Action<bool> OnNativeDialogsVisibilityChanged = (isVisilbe) => {
        UIHelper.IgnoreInput = isVisilbe;
    };

    /// <summary>
    /// Empty default callbacks let the handlers invoke these without a null check, even before any
    /// Open call has stored a real one.
    /// </summary>
    private static Action<bool, string[]> onFinishFileSelectingCallback = (a, b) => {};
    private static Action<bool, string> onFinishFileSavingCallback = (a, b) => {};
    private static Action<bool, string> onFinishVideoCallback = (a, b) => {};
    private static Action<bool, string> onFinishFolderSelectingCallback = (a, b) => {};
    #endregion
    
    /// <summary>
    /// Shared by all dialogs: each public Open method sets it, and each result handler clears it,
    /// so only one native dialog runs at a time.
    /// </summary>
    private static bool dialogIsActive;

    /// <summary>
    /// A null or empty filter becomes a single all-files entry, so the native dialog gets at least
    /// one filter.
    /// </summary>
    public static void OpenSelectFileDialog(Action<bool, string[]> callback, Dictionary<string, string> filter, bool allowMultiSelect = false)
    {
        // A call made while any dialog is open is dropped, and its callback is never invoked.
        if (dialogIsActive)
        {
            return;
        }
        OnNativeDialogsVisibilityChanged(true);
        dialogIsActive = true;
        onFinishFileSelectingCallback = callback;
        if ((filter == null) || (filter.Count == 0)) {
            filter = new Dictionary<string, string>() {
                {"*.*", "*.*"},
            };
        }
        OpenSelectFileDialogPC(callback, filter, allowMultiSelect);
    }

    public static void OpenSelectFolderDialog(string defaultFolder, Action<bool, string> callback)
    {
        if (dialogIsActive)
        {
            return;
        }
        OnNativeDialogsVisibilityChanged(true);
        dialogIsActive = true;
        onFinishFolderSelectingCallback = callback;
        if (logHandlerDelegate == null) {
            logHandlerDelegate = LogHandler; 
        }
        // The log callback is registered again on every folder dialog. It uses a cached static
        // delegate for the same reason as the dialog callback.
        SetLogCallback(logHandlerDelegate);
        if (onFolderSelectedDelegate == null) {
            onFolderSelectedDelegate = OnFolderSelected;
        }
        _openSelectFolderDialog(onFolderSelectedDelegate, viewerWindowName, defaultFolder);
    }
    
    public static void OpenSaveFileDialog(Action<bool, string> callback, string tempName, string filter, string defaultExtension = null)
    {
        if (dialogIsActive)
        {
            return;
        }
        OnNativeDialogsVisibilityChanged(true);
        dialogIsActive = true;
        onFinishFileSavingCallback = callback;
        // A null default extension is sent as an empty string rather than as a null pointer.
        if (defaultExtension == null)
        {
            defaultExtension = string.Empty;
        }
        if (onSaveFileSelectedDelegate == null) {
            onSaveFileSelectedDelegate = OnSaveFileSelected;
        }
        _openSaveFileDialog(onSaveFileSelectedDelegate, tempName, filter, defaultExtension, viewerWindowName);
    }

    public static void OpenSaveVideoDialog(Action<bool, string> callback, string tempName, string filter, string defaultExtension = null) {
        if (dialogIsActive) {
            return;
        }
        OnNativeDialogsVisibilityChanged(true);
        if (defaultExtension == null)
        {
            defaultExtension = string.Empty;
        }
        // The titles map to indices 0 to 4 in the same order as the resolutions array sent to the
        // native dialog, so the current setting's title preselects that entry. The setting's title
        // must be one of these keys. Example: a setting whose title is "1280x720 (720p)" yields
        // index 3.
        if (resolutionIDByTitle == null) {
            resolutionIDByTitle = new Dictionary<string, int>() {
                {"640x360 (360p)", 0},
                {"854x480 (480p)", 1},
                {"960x540 (540p)", 2},
                {"1280x720 (720p)", 3},
                {"1920x1080 (1080p)", 4},
            };
        }
        dialogIsActive = true;
        onFinishVideoCallback = callback;
        settings.Paramerters.VideoResolutionEnum selectedResolutionValue = SettingsService.Instance.CurrentSettings.VideoResolution;
        string selectedResolutionString = DropDownList.ResolutionListBuilder.videoResolutionEnum2string(selectedResolutionValue);
        int selectedResolutionIndex = resolutionIDByTitle[selectedResolutionString];
        string[] resolutions = new string[] { "640x360 (360p)", "854x480 (480p)", "960x540 (540p)", "1280x720 (720p)", "1920x1080 (1080p)" };
        if (onVideoSelectedDelegate == null) {
            onVideoSelectedDelegate = OnVideoSelected;
        }
        // The count 5 must equal the length of resolutions.
        _openSaveVideoDialog(onVideoSelectedDelegate, tempName, filter, selectedResolutionIndex, viewerWindowName, defaultExtension, resolutions, 5);
    }
}
