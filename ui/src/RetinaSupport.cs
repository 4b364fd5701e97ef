using amazon.lib;
using aux;
using iGUI;
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public sealed class RetinaSupport : MonoBehaviour {
    private class ScreenScaleCondition {
        public float min, max;
        public float dpiScale;

        public bool IsValid() {
            return Screen.dpi >= min && Screen.dpi <= max;
        }
    }

    private const float defaultDPIScale = 1;
    private static float _uiDPIScale = defaultDPIScale;

    public static System.Action OnUiDPIScaleWasChanged;

    [SerializeField] private bool force2xUI = false;

    public static RetinaSupport Instance {
        get { return aux.Singleton<RetinaSupport>.Instance; }
    }

    UnityEngine.UI.CanvasScaler[] scalers;

    public static RetinaSupport Initialize() {
        return Instance;
    }


    public static bool DoesRetinaDisplayPresent {
        get { return Screen.dpi >= 192f; }
    }

    public static float uiDPIScale {
        get { return _uiDPIScale; }
        private set {
            if (_uiDPIScale.Approximately(value)) return;
            _uiDPIScale = value;
            #if UNITY_EDITOR
            Debug.Log("uiDPIScale was changed to: " + _uiDPIScale);
            #endif
            if (OnUiDPIScaleWasChanged != null) 
                OnUiDPIScaleWasChanged();
        }
    }

    public bool IsSupportActive {
        get {
            return force2xUI || config.StartupSettings.IsRetinaForciblyActivated
                || (enabled && DoesRetinaDisplayPresent);
        }
    }

    private void Awake() {

        enabled = IsSupportActive;
        uiDPIScale = !enabled  ?  defaultDPIScale : DetermineDPIScale();

        UnityEngine.Debug.LogFormat("-------- {0} -------- was initialized\n" +
                                    "IsSupportActive: {1} (dpi: {2}, is force2xUI: {3}, is retina forcibly activated: {4})\n " +
                                    "native resolution: {5}x{6}\n" +
                                    "uiDPIScale: {7}", this, 
                                    IsSupportActive, Screen.dpi, force2xUI, config.StartupSettings.IsRetinaForciblyActivated,
                                    UnityHelpers.NativeScreenWidth, UnityHelpers.NativeScreenHeight, uiDPIScale);
    }
        
    private void Start() {
        scalers = FindObjectsOfType<CanvasScaler>();
        Activate();
    }
    private void OnDisable() {
        Deactivate();
    }

    private void OnValidate() {
        if (!Application.isPlaying)
            return;
        if (!enabled)
            enabled = force2xUI;
        else if (!DoesRetinaDisplayPresent)
            enabled = force2xUI;
        if (IsSupportActive)
        {
            scalers = FindObjectsOfType<CanvasScaler>();
            Activate();
        }
    }

    private void Activate() {
        uiDPIScale = DetermineDPIScale();
        ui3ApplyDPIScale(uiDPIScale);
        ui5ApplyDPIScale(uiDPIScale);
    }

    private void Deactivate() {
        uiDPIScale = defaultDPIScale;
        ui3ApplyDPIScale(uiDPIScale);
        ui5ApplyDPIScale(uiDPIScale);
    }

    private float DetermineDPIScale() {
        var auxPresent = force2xUI || config.StartupSettings.IsRetinaForciblyActivated;
        const float defDPIThreshold = 192f;
        var conditions = new [] {
            new ScreenScaleCondition { min = auxPresent ? 0 : defDPIThreshold, max = defDPIThreshold * 2 - 1, dpiScale = 2},
            new ScreenScaleCondition { min = defDPIThreshold * 2, max = defDPIThreshold * 3 - 1, dpiScale = 4},
        };

        foreach (var c in conditions) {
            if (c == null || !c.IsValid()) continue;
            Debug.LogFormat("___________ select dpi scale:\ndpi: {0} < {1} < {2}, scale: {3}", c.min, Screen.dpi, c.max, c.dpiScale);
            return c.dpiScale;
        }

        return defaultDPIScale;
    }

    private void ui3ApplyDPIScale(float dpiScale) {
        if (iGUIRoot.instance == null || iGUIRoot.instance.dpiScale.Approximately(dpiScale))
            return;
        Debug.LogFormat("change ui3 dpi: {0} => {1}", iGUIRoot.instance.dpiScale, dpiScale);
        iGUIRoot.instance.dpiScale = dpiScale;
    }

    private void ui5ApplyDPIScale(float dpiScale) {
        if (scalers == null || scalers.Length == 0)
            return;
        foreach (var sc in scalers) {
            if (sc == null || sc.uiScaleMode != CanvasScaler.ScaleMode.ConstantPixelSize)
                continue;
            if (sc.scaleFactor.Approximately(dpiScale))
                continue;
            Debug.LogFormat("change ui5 dpi: {0} => {1} for {2}", sc.scaleFactor, dpiScale, UnityHelpers.FullName(sc));
            sc.scaleFactor = dpiScale;
        }
    }
}
