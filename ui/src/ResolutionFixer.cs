/*
 * Polls the window every 0.333 seconds on desktop platforms to keep a windowed player at least the
 * minimum size and a full-screen player at the desktop resolution. Worker picks ChangeWindowSize
 * or ActivateFullScreen from the current mode. Both of these go through ChangeResolution, which
 * allows one pending change coroutine at a time and limits repeats of the same target. When
 * nothing new was requested, NotifyResolutionChanged records the new state, saves the windowed
 * size to PlayerPrefs and raises ResolutionChange.
 */
using UnityEngine;
using System.Collections;

public class ResolutionFixer : MonoBehaviour 
{
	#region structs

    /// <summary>
    /// Snapshot of a size and mode, used for the last requested state, the last observed state and
    /// the windowed size to restore.
    /// </summary>
    private struct WindowState
    {
        public int width;
        public int height;
        public bool fullScreen;

        public override string ToString()
        {
            return string.Format("size: {0}x{1}, fullcreen: {2}", width, height, fullScreen);
        }
    }
    #endregion
    
    #region constants
    
    private const string MainWindowSizeWidthKey = "MainWindow.Size.Width";
    private const string MainWindowSizeHeightKey = "MainWindow.Size.Height";
    #endregion

    #region serialized private fields & properties


    [SerializeField] private int minWidth = 1024;
    [SerializeField] private int minHeight = 768;

    #endregion

    #region non-serialized private fields & properties

    /// <summary>
    /// With the same target each call raises currentAttemptIndex; a new target resets it to 0. One
    /// new target plus four repeats run, and the check in ChangeResolution refuses the sixth call.
    /// </summary>
    private const int totalNumberOfAttempt = 3;
    private int currentAttemptIndex = 0;
    private WindowState lastSetSize = new WindowState();
    private WindowState previousWindowSize = new WindowState();
    private Resolution screenResolution;
    private Coroutine resolutionChangerRoutine = null;
    private WindowState windowedSize;

    #endregion

    
	#region start/stop
    void Start()
    {
        if(VRManager.VRForced)
            Screen.SetResolution(1024, 768, false);
        // The minimums are scaled once here. For example, a scale of 2 turns 1024x768 into
        // 2048x1536.
        minWidth = (int)(minWidth * RetinaSupport.uiDPIScale);
        minHeight = (int)(minHeight * RetinaSupport.uiDPIScale);
    }
    
    void OnEnable()
    {
        // On mobile, Worker never starts and IsActive stays false.
        if(Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
            return;

        // The saved windowed size is used when present; otherwise the current screen size is used.
        windowedSize.width = PlayerPrefs.GetInt(MainWindowSizeWidthKey, Screen.width);
        windowedSize.height = PlayerPrefs.GetInt(MainWindowSizeHeightKey, Screen.height);
        windowedSize.fullScreen = Screen.fullScreen;
        screenResolution = Screen.currentResolution;
        previousWindowSize = windowedSize;

        currentAttemptIndex = 0;
        lastSetSize = previousWindowSize;

        StartCoroutine(Worker());
    }

    /// <summary>
    /// Clearing IsActive ends the Worker loop on its next pass.
    /// </summary>
    void OnDisable()
    {
        IsActive = false;
    }
    #endregion

    #region public methods & properties
    
    public bool IsActive { get; private set; }

    #endregion

    #region internal and private methods
    
    IEnumerator Worker()
    {
        IsActive = true;

        while(IsActive)
        {
            var sizeHasChangedNow = !Screen.fullScreen
                ? ChangeWindowSize()
                : ActivateFullScreen();

            // Only when no change was started this pass is the current screen compared with the
            // last recorded state.
            if(!sizeHasChangedNow)
                NotifyResolutionChanged();

            yield return new WaitForSeconds(0.333f);
        }
    }

    /// <summary>
    /// Returns true only when a change coroutine was started.
    /// </summary>
    bool ChangeResolution(int w, int h, bool fullScreen)
    {
        if(resolutionChangerRoutine != null)
            return false;

        if(currentAttemptIndex > totalNumberOfAttempt)
            return false;

        var oldSize = lastSetSize;

        // A request equal to the last target counts as a retry; anything else becomes the new
        // target.
        if(lastSetSize.width != w || lastSetSize.height != h || lastSetSize.fullScreen != fullScreen)
        {
            lastSetSize.width = w;
            lastSetSize.height = h;
            lastSetSize.fullScreen = fullScreen;
            currentAttemptIndex = 0;
        }
        else
        {
            currentAttemptIndex++;
        }

        // The fake call is made when the previous target was windowed.
        var routine = DelayedResolutionChanger(w, h, fullScreen, !oldSize.fullScreen);
        resolutionChangerRoutine = StartCoroutine(routine);

        return true;
    }

    /// <summary>
    /// When makeFakeCall is set, the size is first applied in full-screen mode for one frame, then
    /// in the requested mode. Clearing resolutionChangerRoutine at the end lets ChangeResolution
    /// and NotifyResolutionChanged act again.
    /// </summary>
    IEnumerator DelayedResolutionChanger(int w, int h, bool fullScreen, bool makeFakeCall)
    {
        if(makeFakeCall)
        {
            Screen.SetResolution(w, h, true);
            yield return null;
        }

        Screen.SetResolution(w, h, fullScreen);
        yield return null;

        resolutionChangerRoutine = null;
    }

    bool ChangeWindowSize()
    {
        // Nothing is requested when the window is already windowed and at least the minimum size.
        if(!lastSetSize.fullScreen && Screen.width >= minWidth && Screen.height >= minHeight)
            return false;

        // Coming back from full screen restores the stored windowed size; otherwise the current
        // size is kept. Either way it is clamped below.
        var w = lastSetSize.fullScreen ? windowedSize.width  : Screen.width;
        var h = lastSetSize.fullScreen ? windowedSize.height : Screen.height;

        // Outside the editor, an 800x600 window with a 1024x768 minimum is pushed to 1024x768.
        if(!Application.isEditor)
        {
            w = Mathf.Max(minWidth,  w);
            h = Mathf.Max(minHeight, h);
        }

        return ChangeResolution(w, h, false);
    }

    bool ActivateFullScreen()
    {
        if(VRManager.VRForced)
            return false;

        // Nothing is requested when the screen already matches the cached desktop resolution.
        if(Screen.width == screenResolution.width && Screen.height == screenResolution.height)
            return false;

        var w = screenResolution.width;
        var h = screenResolution.height;

        return ChangeResolution(w, h, true);
    }

    void NotifyResolutionChanged()
    {
        // Waits until any pending change coroutine has finished, so intermediate states are not
        // reported.
        if(resolutionChangerRoutine != null)
            return;

        if(previousWindowSize.width == Screen.width &&
           previousWindowSize.height == Screen.height &&
           previousWindowSize.fullScreen == Screen.fullScreen)
            return;

        previousWindowSize.width = Screen.width;
        previousWindowSize.height = Screen.height;
        previousWindowSize.fullScreen = Screen.fullScreen;

        currentAttemptIndex = 0;
        // Adopting the observed state as the last target resets the retry count, so a later
        // request is treated as new.
        lastSetSize = previousWindowSize;

        // The desktop resolution and saved size are refreshed only in windowed mode, so the
        // full-screen size is never stored as the windowed one.
        if(!Screen.fullScreen)
        {
            screenResolution = Screen.currentResolution;
            windowedSize.width = Screen.width;
            windowedSize.height = Screen.height;
            PlayerPrefs.SetInt(MainWindowSizeWidthKey, windowedSize.width);
            PlayerPrefs.SetInt(MainWindowSizeHeightKey, windowedSize.height);
        }

        Events.CallSync(new ResolutionChange());
    }
    #endregion
}
