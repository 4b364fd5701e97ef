/*
 * Keeps fly mode and collision detection as opposite switches and reports changes through three
 * events. Each setter flips the other switch through the other's property, and the early-return
 * guards end the mutual calls after one round. The effective collision value also needs
 * AreCollisionsPresent, which OnSceneLoaded derives from the scene. Closing a scene or changing
 * navigation mode turns fly mode back on.
 */
using System;
using UnityEngine;
using aux;
using Object = UnityEngine.Object;

public class FeaturesHlp : MonoBehaviour
{
    public static FeaturesHlp Instance { get { return aux.Singleton<FeaturesHlp>.Instance; } }
    private Action<bool> _areCollisionsPresentChanged;
    private Action<bool> _flyModeChanged;
    private Action<bool> _collisionsDetectorChanged;
    private Features.FlyMode flyMode = new Features.FlyMode();
    private Features.CollisionsDetector collisionsDetector = new Features.CollisionsDetector();

    /// <summary>
    /// Changes fly mode without raising FlyModeChanged, yet still sets detection to the opposite
    /// value, which may raise CollisionsDetectorChanged.
    /// </summary>
    public bool FlyModeSilence
    {
        private get { return flyMode.Enabled; }
        set
        {
            if (flyMode.Enabled == value) return;
            flyMode.Enabled = value;
            if (collisionsDetector.Enabled == value)
                CollisionsDetector = !value;
        }
    }

    public bool FlyMode
    {
        get { return FlyModeSilence; }
        set
        {
            if (FlyModeSilence == value) return;
            FlyModeSilence = value;
            if (_flyModeChanged != null)
                _flyModeChanged(value);
        }
    } 

    public event Action<bool> FlyModeChanged
    {
        add { _flyModeChanged += value; }
        remove { _flyModeChanged -= value; }
    }

    public bool CollisionsDetector
    {
        // True only when detection is enabled and the scene has collision geometry, so its event
        // follows this combined value.
        get { return collisionsDetector.Enabled && AreCollisionsPresent; }
        set
        {
            if (collisionsDetector.Enabled == value) return;
            var oldStleAttractionValue = CollisionsDetector;
            collisionsDetector.Enabled = value;
            if (oldStleAttractionValue != CollisionsDetector && _collisionsDetectorChanged != null)
                _collisionsDetectorChanged(CollisionsDetector);
            // Turning detection on turns fly mode off and raises FlyModeChanged; FlyModeSilence
            // then finds detection already enabled and stops.
            if (FlyMode == value)
                FlyMode = !value;
        }
    }

    public event Action<bool> CollisionsDetectorChanged
    {
        add { _collisionsDetectorChanged += value; }
        remove { _collisionsDetectorChanged -= value; }
    }

    private bool _areCollisionsPresent;
    public bool AreCollisionsPresent
    {
        get { return _areCollisionsPresent; }
        private set
        {
            if (_areCollisionsPresent == value) return;
            // The combined value is captured first so that its event fires only when the presence
            // change flips it.
            var oldStleAttractionValue = CollisionsDetector;
            _areCollisionsPresent = value;
            if (_areCollisionsPresentChanged != null)
                _areCollisionsPresentChanged(_areCollisionsPresent);
            if (oldStleAttractionValue != CollisionsDetector && _collisionsDetectorChanged != null)
                _collisionsDetectorChanged(CollisionsDetector);
        }
    }

    public event Action<bool> AreCollisionsPresentChanged
    {
        add { _areCollisionsPresentChanged += value; }
        remove { _areCollisionsPresentChanged -= value; }
    }

    // Use this for initialization
    private void Start()
    {
        Singleton<SceneLoader>.Instance.SceneClosed += name => { FlyMode = true; };
        Singleton<SceneLoader>.Instance.SceneLoaded += OnSceneLoaded;
        Singleton<SettingsService>.Instance.CurrentSettings.NavigationModeChanged += HandleNavigationModeChanged;
    }

    private void HandleNavigationModeChanged(settings.NavigationModeEnum from, settings.NavigationModeEnum to)
    {
        FlyMode = true;
    }

    private void OnSceneLoaded(string sceneName)
    {
        var _ = LoadedProject.Instance;
        // With no scene builder the flag is true and the method returns. A builder without a
        // loaded project leaves it false. Otherwise it is true only when there is at least one
        // layer object.
        AreCollisionsPresent = SceneBuilder2.Instance == null;
        if (_ == null || SceneBuilder2.Instance == null)
            return;
        var count = SceneBuilder2.Instance.GetLayersObjectCount();
        AreCollisionsPresent = count > 0;
    }
}
