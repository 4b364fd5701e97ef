/*
 * Holds the live settings object, builds a set of defaults and keeps PlayerPrefs in step with the
 * live settings. Awake builds DefaultSettings, hooks a save on quit, loads stored values into
 * CurrentSettings, then replaces the loaded quality with Unity's active level. It then subscribes
 * to the change events of CurrentSettings: the quality event applies the level to Unity, and the
 * others each write the whole object back through SettingsSerializer.Save. The Reset methods copy
 * groups of fields from DefaultSettings into CurrentSettings, so Awake must have run before they
 * are called.
 */
using UnityEngine;
using aux;

/// <summary>
/// A Monobehaviour wrapper around the Settings static classes and subclasses.
/// Can be used to listen and save settings changes on a global level
/// </summary>
public class SettingsService : MonoBehaviour
{
	public static SettingsService Instance { get { return aux.Singleton<SettingsService>.Instance; } }
	public Camera[] cameras;
    /// <summary>
    /// Created at field initialization, so CurrentSettings is non-null even before Awake; Awake
    /// loads into this same object rather than assigning a new one.
    /// </summary>
    private settings.Paramerters _currentSettings = new settings.Paramerters();
    /// <summary>
    /// Null until Awake assigns it, so calling any Reset method before Awake throws a
    /// NullReferenceException.
    /// </summary>
    public settings.Paramerters DefaultSettings { get; private set; }

    /// <summary>
    /// Copies only the input group back from the defaults; each assignment goes through a
    /// CurrentSettings property, so any change event it raises reaches the save handlers registered
    /// in Awake.
    /// </summary>
    public void ResetInput()
    {
        CurrentSettings.NavigationMode = DefaultSettings.NavigationMode;
        CurrentSettings.Navigation3dConnexionMode = DefaultSettings.Navigation3dConnexionMode;
        CurrentSettings.MouseInertia = DefaultSettings.MouseInertia;
        CurrentSettings.MouseSensitivity = DefaultSettings.MouseSensitivity;
        CurrentSettings.KeyboardSensitivity = DefaultSettings.KeyboardSensitivity;
        CurrentSettings.MouseInvertionVertical = DefaultSettings.MouseInvertionVertical;
        CurrentSettings.MouseInvertionHorizontal = DefaultSettings.MouseInvertionHorizontal;
        CurrentSettings.LeftHander = DefaultSettings.LeftHander;
        CurrentSettings.ZoomSensitivity = DefaultSettings.ZoomSensitivity;
    }

    /// <summary>
    /// If this assignment raises OverallQualityChanged, UnityGameQualityChanged applies the default
    /// level to Unity as well.
    /// </summary>
    public void ResetGraphics()
    {
        CurrentSettings.OverallQuality = DefaultSettings.OverallQuality;
    }

    public void ResetCamera()
    {
        CurrentSettings.FOV = DefaultSettings.FOV;
        CurrentSettings.VisibilityDistance = DefaultSettings.VisibilityDistance;
        CurrentSettings.CameraHeight = DefaultSettings.CameraHeight;
    }

    public void ResetVideo()
    {
        CurrentSettings.VideoResolution = DefaultSettings.VideoResolution;
        CurrentSettings.SoundEnable = DefaultSettings.SoundEnable;
        CurrentSettings.SoundDevice = DefaultSettings.SoundDevice;
    }

	public settings.Paramerters CurrentSettings
	{
		get { return _currentSettings; }
	}
	
	/// <summary>
	/// Casts Unity's int quality index to QualityLevel, so the enum values must match the order of
	/// Unity's quality levels; e.g. value 2 means the third level. Returns early when the levels
	/// already match, so setting the current level again does not reapply it; true asks Unity to
	/// apply expensive changes too.
	/// </summary>
	private void UnityGameQualityChanged(settings.QualityLevel qualityLevel)
	{
		var currentLevel = (settings.QualityLevel) QualitySettings.GetQualityLevel();
		if (currentLevel == qualityLevel)
		{
			return;
		}
		QualitySettings.SetQualityLevel((int) qualityLevel, true);
	}

	void Awake()
	{
	    // Fields not named in the initializer below keep whatever the Paramerters constructor
	    // gives them.
	    var qualityLevel = settings.Paramerters.OptimalQualityLevel;
	    var renderResolution = settings.Paramerters.FindOffRenderResolution(qualityLevel);
	    DefaultSettings = new settings.Paramerters
	    {
	        OverallQuality = qualityLevel,
            CurrentLanguage = settings.SupportedLanguageEnum.English,
	        RenderResolution = renderResolution
	    };

	    Singleton<ApplicationQuitter>.Instance.OnQuit += OnAppQuit;

		// Stored values overwrite the initial ones; a key with no stored value leaves its field
		// unchanged.
		settings.SettingsSerializer.Load (CurrentSettings);

		// Unity's active quality replaces the stored one. This runs before the quality handler is
		// subscribed, so this assignment cannot reach UnityGameQualityChanged through it.
		CurrentSettings.OverallQuality = (settings.QualityLevel) QualitySettings.GetQualityLevel();

		// Quality changes are applied to Unity but do not save by themselves; the level is written
		// by the next save from another change or on quit.
		CurrentSettings.OverallQualityChanged += UnityGameQualityChanged;
		
		// Each handler from here on ignores the new value and saves the whole object, so one
		// change rewrites every serializable field in PlayerPrefs.
		CurrentSettings.UnitsChanged += delegate(settings.UnitsEnum value)
		{
			settings.SettingsSerializer.Save (CurrentSettings);
		};
		
		CurrentSettings.SSAOChanged += delegate(bool value)
		{
			settings.SettingsSerializer.Save (CurrentSettings);
		};
		
		CurrentSettings.ToneMappingChanged += delegate(bool value)
		{
			settings.SettingsSerializer.Save (CurrentSettings);
		};
		
		CurrentSettings.HDRChanged += delegate(bool value)
		{
			settings.SettingsSerializer.Save (CurrentSettings);
		};

		CurrentSettings.GlassReflectionChanged += delegate(bool value)
		{
			settings.SettingsSerializer.Save (CurrentSettings);
		};
		
		CurrentSettings.SunShaftsChanged += delegate(bool value)
		{
			settings.SettingsSerializer.Save (CurrentSettings);
		};
		
		CurrentSettings.FogChanged += delegate (bool value)
		{
			settings.SettingsSerializer.Save (CurrentSettings);
		};
		
		CurrentSettings.LightingChanged += delegate (bool value)
		{
			settings.SettingsSerializer.Save (CurrentSettings);
		};
		
		CurrentSettings.NavigationModeChanged += delegate (settings.NavigationModeEnum from, settings.NavigationModeEnum to)
		{
			settings.SettingsSerializer.Save (CurrentSettings);
		};
		
		CurrentSettings.Navigation3dConnexionModeChanged += delegate (settings.Navigation3dConnexionModeEnum value)
		{
			settings.SettingsSerializer.Save (CurrentSettings);
		};
		
		CurrentSettings.MouseInertiaChanged += delegate (float value)
		{
			settings.SettingsSerializer.Save (CurrentSettings);
		};
		
		CurrentSettings.MouseInvertionHorizontalChanged += delegate (bool value)
		{
			settings.SettingsSerializer.Save (CurrentSettings);
		};
		
		CurrentSettings.MouseInvertionVerticalChanged += delegate (bool value)
		{
			settings.SettingsSerializer.Save (CurrentSettings);
		};
		
		CurrentSettings.MouseSensitivityChanged += delegate (float value)
		{
			settings.SettingsSerializer.Save (CurrentSettings);
		};
		
		CurrentSettings.KeyboardSensitivityChanged += delegate (float value)
		{
			settings.SettingsSerializer.Save (CurrentSettings);
		};
		
		CurrentSettings.LeftHanderChanged += delegate (bool value)
		{
			settings.SettingsSerializer.Save (CurrentSettings);
		};

		CurrentSettings.ZoomSensitivityChanged += delegate (float value)
		{
			settings.SettingsSerializer.Save (CurrentSettings);
		};

		CurrentSettings.FOVChanged += delegate(float value)
		{
			settings.SettingsSerializer.Save (CurrentSettings);
		};

		CurrentSettings.VisibilityDistanceChanged += delegate(float value)
		{
			settings.SettingsSerializer.Save (CurrentSettings);
		};
		
		CurrentSettings.CameraHeightChanged += delegate(float value)
		{
			settings.SettingsSerializer.Save (CurrentSettings);
		};

		CurrentSettings.OnChangedTutorialShowOnStartup += delegate(bool value)
		{
			settings.SettingsSerializer.Save (CurrentSettings);
		};

	    CurrentSettings.VideoResulutionChanged += delegate(settings.Paramerters.VideoResolutionEnum value)
	    {
            settings.SettingsSerializer.Save(CurrentSettings);
	    };

	    CurrentSettings.SoundEnableChanged += delegate(bool value)
	    {
            settings.SettingsSerializer.Save(CurrentSettings);    
	    };

	    CurrentSettings.SoundDeviceChanged += delegate(string value)
	    {
            settings.SettingsSerializer.Save(CurrentSettings);
	    };
	    CurrentSettings.ServerUrlChanged += delegate(string value)
	    {
	        settings.SettingsSerializer.Save(CurrentSettings);
	    };
        
        CurrentSettings.OnCurrentLanguageWasChanged += delegate(settings.SupportedLanguageEnum value)
        {
            settings.SettingsSerializer.Save(CurrentSettings);
        };

        CurrentSettings.OnDoesSelectNavigationModeWasChanged += delegate(bool value)
        {
            settings.SettingsSerializer.Save(CurrentSettings);
        };
        
        CurrentSettings.OnIglooWideChanged += delegate(bool value)
        {
            settings.SettingsSerializer.Save(CurrentSettings);
        };

        CurrentSettings.OnRenderResolutionWasChanged += delegate(settings.RenderResolutionEnum value)
        {
            settings.SettingsSerializer.Save(CurrentSettings);
        };
	}

    private void OnAppQuit()
    {
        settings.SettingsSerializer.Save(CurrentSettings);
    }
}
