/*
 * Holds user and rendering settings as change-notifying properties. Each setter ignores a value
 * equal to the stored one (floats are compared with Mathf.Approximately), stores it and raises a
 * matching event whose add/remove accessors wrap a private delegate. Setting OverallQuality fans
 * out through ApplyCustomQualityLevel into the effect toggles, ScreenShotInterval, shadow distance
 * and RenderResolution, while HDR, HDRAllowed and quality feed AntiAliasing, whose setter
 * recomputes its own value. SSAO, HDR and Lighting writes are gated by availability flags.
 * OptimalQualityLevel estimates a level from hardware once and caches it statically, and ServerUrl
 * loads its stored pair lazily on first access.
 */
using System;
using System.Linq;

using UnityEngine;

using aux;
using ralveto.description;

namespace settings {
	/// <summary>
	/// Handlers run synchronously inside each setter after the field is updated, so an exception
	/// thrown by a handler reaches the caller with the new value already stored and later handlers
	/// in the chain skipped.
	/// </summary>
	public sealed class Paramerters
	{
		/// <summary>
		/// Defaults to true, so a fresh instance shows the bubbles; assigning the current value
		/// raises nothing.
		/// </summary>
		private bool _ShowIssueBubblesIn3D = true;
		public bool ShowIssueBubblesIn3D {
			get {
				return _ShowIssueBubblesIn3D;
			}

			set {
				if (_ShowIssueBubblesIn3D == value)
					return;
				_ShowIssueBubblesIn3D = value;

				if (onShowIssueBubblesIn3DChanged != null)
					onShowIssueBubblesIn3DChanged.Invoke(_ShowIssueBubblesIn3D);
			}
		}

		/// <summary>
		/// Private delegate behind the public event; the custom add/remove make subscription the
		/// only outside access, so no other class can invoke or clear it.
		/// </summary>
		private event Action<bool> onShowIssueBubblesIn3DChanged;
		public event Action<bool> OnShowIssueBubblesIn3DChanged {
			add {
				onShowIssueBubblesIn3DChanged += value;
			}
			remove {
				onShowIssueBubblesIn3DChanged -= value;
			}
		}
		
		
        /// <summary>
        /// Starts as None, so the first assignment of any real language counts as a change and
        /// notifies subscribers.
        /// </summary>
        private SupportedLanguageEnum _currentLanguage = SupportedLanguageEnum.None;
        public SupportedLanguageEnum CurrentLanguage
        {
            get
            {
                return _currentLanguage;
            }
            set
            {
                if (_currentLanguage == value)
				{ return; }
				
				_currentLanguage = value;
                
				if (onCurrentLanguageWasChanged != null)
					onCurrentLanguageWasChanged.Invoke(_currentLanguage);
			}
        }

        private event Action<SupportedLanguageEnum> onCurrentLanguageWasChanged;
		public event Action<SupportedLanguageEnum> OnCurrentLanguageWasChanged {
			add {
				onCurrentLanguageWasChanged += value;
			}
			remove {
				onCurrentLanguageWasChanged -= value;
			}
		}
		
		private bool _navigationEnable = true;

		/// <summary>
		/// Unlike most settings here, NavigationEnable has no change event; readers must poll it.
		/// </summary>
		public bool NavigationEnable {
			get {
				return _navigationEnable;
			}
			set {
				if (_navigationEnable == value)
				{ return; }
				
				_navigationEnable = value;
			}
		}
		
		[NonSerializedProperty]
		public bool IsGameNavigation {
			get {
				return NavigationMode == NavigationModeEnum.Game ||
					!FeaturesHlp.Instance.FlyMode;
			}
		}
		
		/// <summary>
		/// No initializer, so the mode starts at the enum's zero value.
		/// </summary>
		private NavigationModeEnum _navigationMode;
		
		[NonSerializedProperty]
		public NavigationModeEnum NavigationModeSilent
		{
			private get {
				return _navigationMode;
			}
			set
			{
				if (_navigationMode == value)
				{ return; }

				_navigationMode = value;
			}
		}
		public NavigationModeEnum NavigationMode
		{
			get
			{
				return NavigationModeSilent;
			}
			set
			{
				if (NavigationModeSilent == value)
				{ return; }

				// The previous mode is captured before storing so handlers receive (old, new);
				// reading it after the assignment would pass the new value twice.
				NavigationModeEnum oldValue = NavigationModeSilent;
				NavigationModeSilent = value;

				if (onNavigationModeChanged != null)
					onNavigationModeChanged.Invoke(oldValue, value);
			}
		}
		
		private event Action<NavigationModeEnum, NavigationModeEnum> onNavigationModeChanged;
		
		public event Action<NavigationModeEnum, NavigationModeEnum> NavigationModeChanged {
			add {
				onNavigationModeChanged += value;
			}
			remove {
				onNavigationModeChanged -= value;
			}
		}

		/// <summary>
		/// No initializer, so units start at the enum's zero value and the first real change fires
		/// UnitsChanged.
		/// </summary>
		private UnitsEnum _units;
		public UnitsEnum Units
		{
			get
			{
				return _units;
			}
			set
			{
				if (_units == value)
					return;

				_units = value;

				if (onUnitsChanged != null)
					onUnitsChanged.Invoke(_units);
			}
		}
		
		private event Action<UnitsEnum> onUnitsChanged;
		
		public event Action<UnitsEnum> UnitsChanged {
			add {
				onUnitsChanged += value;
			}
			remove {
				onUnitsChanged -= value;
			}
		}

		/// <summary>
		/// Defaults to Helicopter; changes raise Navigation3dConnexionModeChanged with the stored
		/// value.
		/// </summary>
		private Navigation3dConnexionModeEnum _navigation3dConnexionMode = Navigation3dConnexionModeEnum.Helicopter;
		public Navigation3dConnexionModeEnum Navigation3dConnexionMode
		{
			get
			{
				return _navigation3dConnexionMode;
			}
			set
			{
				if (_navigation3dConnexionMode == value)
				{ return; }

				_navigation3dConnexionMode = value;

				if (onNavigation3dConnexionModeChanged != null)
					onNavigation3dConnexionModeChanged.Invoke(_navigation3dConnexionMode);
			}
		}
		
		private event Action<Navigation3dConnexionModeEnum> onNavigation3dConnexionModeChanged;
		public event Action<Navigation3dConnexionModeEnum> Navigation3dConnexionModeChanged
		{
			add {
				onNavigation3dConnexionModeChanged += value;
			}
			remove {
				onNavigation3dConnexionModeChanged -= value;
			}
		}

		private float _mouseInertia = 0.7f;
		public float MouseInertia
		{
			get
			{
				return _mouseInertia;
			}
			set
			{
				// Mathf.Approximately treats values within a tiny float tolerance as equal, so a
				// near-identical write neither stores nor raises MouseInertiaChanged.
				if (Mathf.Approximately(_mouseInertia, value))
					return;
				
				_mouseInertia = value;

				if (onMouseInertiaChanged != null)
					onMouseInertiaChanged.Invoke(_mouseInertia);
			}
		}
		
		private event Action<float> onMouseInertiaChanged;
		public event Action<float> MouseInertiaChanged
		{
			add
			{
				onMouseInertiaChanged += value;
			}
			remove
			{
				onMouseInertiaChanged -= value;
			}
		}

		/// <summary>
		/// Default sensitivity 0.35; no range is enforced, so any float, including negatives, is
		/// stored.
		/// </summary>
		private float _mouseSensitivity = 0.35f;
		public float MouseSensitivity
		{
			get
			{
				return _mouseSensitivity;
			}
			set
			{
				if (Mathf.Approximately(_mouseSensitivity, value))
					return;
				
				_mouseSensitivity = value;

				if (onMouseSensitivityChanged != null)
					onMouseSensitivityChanged.Invoke(_mouseSensitivity);
			}
		}
		
		private event Action<float> onMouseSensitivityChanged;
		public event Action<float> MouseSensitivityChanged
		{
			add
			{
				onMouseSensitivityChanged += value;
			}
			remove
			{
				onMouseSensitivityChanged -= value;
			}
		}

		/// <summary>
		/// Default 0.4; same no-clamp, approximate-equality behaviour as MouseSensitivity.
		/// </summary>
		private float _keyboardSensitivity = 0.4f;
		public float KeyboardSensitivity
		{
			get
			{
				return _keyboardSensitivity;
			}
			set
			{
				if (Mathf.Approximately(_keyboardSensitivity, value))
					return;
				
				_keyboardSensitivity = value;

				if (onKeyboardSensitivityChanged != null)
					onKeyboardSensitivityChanged.Invoke(_keyboardSensitivity);
			}
		}
		
		private event Action<float> onKeyboardSensitivityChanged;
		public event Action<float> KeyboardSensitivityChanged
		{
			add
			{
				onKeyboardSensitivityChanged += value;
			}
			remove
			{
				onKeyboardSensitivityChanged -= value;
			}
		}

		private bool _mouseInvertionVertical = false;
		public bool MouseInvertionVertical
		{
			get
			{
				return _mouseInvertionVertical;
			}
			set
			{
				if (_mouseInvertionVertical == value)
					return;
				
				_mouseInvertionVertical = value;

				if (onMouseInvertionVerticalChanged != null)
					onMouseInvertionVerticalChanged.Invoke(_mouseInvertionVertical);
			}
		}
		
		private event Action<bool> onMouseInvertionVerticalChanged;
		public event Action<bool> MouseInvertionVerticalChanged
		{
			add
			{
				onMouseInvertionVerticalChanged += value;
			}
			remove
			{
				onMouseInvertionVerticalChanged -= value;
			}
		}
		
		private bool _mouseInvertionHorizontal = false;
		public bool MouseInvertionHorizontal
		{
			get
			{
				return _mouseInvertionHorizontal;
			}
			set
			{
				if (_mouseInvertionHorizontal == value)
					return;
				
				_mouseInvertionHorizontal = value;

				if (onMouseInvertionHorizontalChanged != null)
					onMouseInvertionHorizontalChanged.Invoke(_mouseInvertionHorizontal);
			}
		}
		
		private event Action<bool> onMouseInvertionHorizontalChanged;
		public event Action<bool> MouseInvertionHorizontalChanged
		{
			add
			{
				onMouseInvertionHorizontalChanged += value;
			}
			remove
			{
				onMouseInvertionHorizontalChanged -= value;
			}
		}
		
		/// <summary>
		/// Defaults to false; changes raise LeftHanderChanged.
		/// </summary>
		private bool _leftHander = false;

		public bool LeftHander
		{
			get
			{
				return _leftHander;
			}
			set
			{
				if (_leftHander == value)
					return;
				
				_leftHander = value;

				if (onLeftHanderChanged != null)
					onLeftHanderChanged.Invoke(_leftHander);
			}
		}
		
		private event Action<bool> onLeftHanderChanged;
		public event Action<bool> LeftHanderChanged
		{
			add
			{
				onLeftHanderChanged += value;
			}
			remove
			{
				onLeftHanderChanged -= value;
			}
		}

		/// <summary>
		/// Default 0.5; no range check.
		/// </summary>
		private float _zoomSensitivity = 0.5f;
		public float ZoomSensitivity
		{
			get
			{
				return _zoomSensitivity;
			}
			set
			{
				if (Mathf.Approximately(_zoomSensitivity, value))
					return;
				
				_zoomSensitivity = value;

				if (onZoomSensitivityChanged != null)
					onZoomSensitivityChanged.Invoke(_zoomSensitivity);
			}
		}
		
		private event Action<float> onZoomSensitivityChanged;
		public event Action<float> ZoomSensitivityChanged
		{
			add
			{
				onZoomSensitivityChanged += value;
			}
			remove
			{
				onZoomSensitivityChanged -= value;
			}
		}

		/// <summary>
		/// ShowNavigationModeOn3D is backed by _doesSelectNavigationMode and reports through
		/// OnDoesSelectNavigationModeWasChanged; despite the differing names these three are one
		/// setting.
		/// </summary>
		private bool _doesSelectNavigationMode = true;
		
		public bool ShowNavigationModeOn3D
		{
			get
			{
				return _doesSelectNavigationMode;
			}
			set
			{
				if (_doesSelectNavigationMode == value)
				{ return; }
				
				_doesSelectNavigationMode = value;
				
				if (onDoesSelectNavigationModeWasChanged != null)
					onDoesSelectNavigationModeWasChanged.Invoke(_doesSelectNavigationMode);
			}
		}
		
		private event Action<bool> onDoesSelectNavigationModeWasChanged;
		public event Action<bool> OnDoesSelectNavigationModeWasChanged
		{
			add
			{
				onDoesSelectNavigationModeWasChanged += value;
			}
			remove
			{
				onDoesSelectNavigationModeWasChanged -= value;
			}
		}

		private bool _doesTutorialShowOnStartup = true;
		public bool DoesTutorialShowOnStartup
		{
			get
			{
				return _doesTutorialShowOnStartup;
			}
			set
			{
				if (_doesTutorialShowOnStartup == value)
				{ return; }
				
				_doesTutorialShowOnStartup = value;
				
				if (onChangedTutorialShowOnStartup != null)
					onChangedTutorialShowOnStartup.Invoke(_doesTutorialShowOnStartup);
			}
		}
		
		private event Action<bool> onChangedTutorialShowOnStartup;
		public event Action<bool> OnChangedTutorialShowOnStartup
		{
			add
			{
				onChangedTutorialShowOnStartup += value;
			}
			remove
			{
				onChangedTutorialShowOnStartup -= value;
			}
		}

		/// <summary>
		/// Starts as None, so the first real level assigned always counts as a change and applies
		/// its preset.
		/// </summary>
		private QualityLevel _overallQuality = QualityLevel.None;

		public QualityLevel OverallQuality
		{
			get {
				return _overallQuality;
			}
			set {
				if (_overallQuality == value)
					return;

				_overallQuality = value;

				// Subscribers hear the new level before ApplyCustomQualityLevel runs, so inside an
				// OverallQualityChanged handler the dependent toggles still hold their old values
				// and their own events fire afterwards.
				if (onOverallQualityChanged != null)
					onOverallQualityChanged.Invoke(_overallQuality);

				// _overallQuality is already updated at this point, which DetermineAntiAliasing
				// relies on when the preset assigns AntiAliasing.
				ApplyCustomQualityLevel(_overallQuality);
			}
		}
		
		private event Action<QualityLevel> onOverallQualityChanged;
		public event Action<QualityLevel> OverallQualityChanged
		{
			add
			{
				onOverallQualityChanged += value;
			}
			remove
			{
				onOverallQualityChanged -= value;
			}
		}
		
		/// <summary>
		/// Static cache shared by every instance; None means not yet computed.
		/// </summary>
		private static QualityLevel _optimalQualityLevel = QualityLevel.None;

		[NonSerializedProperty]
		public static QualityLevel OptimalQualityLevel {
			get {
				if (_optimalQualityLevel != QualityLevel.None)
					return _optimalQualityLevel;

				// Set to Fastest before the probe, so even if it throws the value is no longer
				// None and the hardware is never queried again.
				_optimalQualityLevel = QualityLevel.Fastest;

				try {
					// Base score from shader level: below 10 gives 1000, below 20 gives 1300,
					// below 30 gives 2000, otherwise 3000.
					int shaderLevel = SystemInfo.graphicsShaderLevel;
					int cpu = 0;

					if (shaderLevel < 10)
						cpu = 1000;
					else if (shaderLevel < 20)
						cpu = 1300;
					else if (shaderLevel < 30)
						cpu = 2000;
					else
						cpu = 3000;

					int graphMemory = SystemInfo.graphicsMemorySize;
                    int processors = SystemInfo.processorCount;

					// Example: shader level 30 gives 3000, four processors double it to 6000 (six
					// or more would triple it), and 1024 MB of graphics memory doubles it to
					// 12000; 128 MB or less would halve it instead.
					if (processors >= 6)
						cpu = cpu * 3;
					else if (processors >= 3)
						cpu = cpu * 2;

					if (graphMemory >= 512)
						cpu = cpu * 2;
					else if (graphMemory <= 128)
						cpu /= 2;

					// Load estimate from the product of Width3d and Height3d: at 1920 by 1080,
					// (2073600 + 120000) * 3e-05 is about 65.8.
					float data = (UnityHelpers.Width3d * UnityHelpers.Height3d + 120000) * 3e-05f;
					float[] table = { 5, 30, 80, 130, 200, 320 };

					// Steps the level up one enum value at a time while the score beats data times
					// the table entry indexed by the level's integer value, stopping at integer
					// value 5. With data 65.8 the entries give thresholds of about 329, 1974,
					// 5265, 8555 and 13162, so a score of 12000 clears every threshold up to 8555
					// and stops at the level whose entry is 200.
					while ((int)_optimalQualityLevel < 5 &&
						cpu > data * table[(int)_optimalQualityLevel])
						++_optimalQualityLevel;

					return _optimalQualityLevel;
				}
				catch (Exception e) {
					// A failure is logged and the level reached so far, at least Fastest, is
					// returned and stays cached.
					Debug.LogException(e);
					return _optimalQualityLevel;
				}
			}
		}
		
		/// <summary>
		/// Default 2000; the quality presets set it to 2000, 4000 or 8000.
		/// </summary>
		private int _screenShotInterval = 2000;
		[NonSerializedProperty]
		public int ScreenShotInterval
		{
			get
			{
				return _screenShotInterval;
			}
			set
			{
				if (_screenShotInterval == value)
				{ return; }
				
				_screenShotInterval = value;
				
				if (onScreenShotIntervalChanged != null)
					onScreenShotIntervalChanged.Invoke(_screenShotInterval);
			}
		}
		
		private event Action<int> onScreenShotIntervalChanged;
		public event Action<int> ScreenShotIntervalChanged
		{
			add
			{
				onScreenShotIntervalChanged += value;
			}
			remove
			{
				onScreenShotIntervalChanged -= value;
			}
		}

		/// <summary>
		/// Stays None until a quality preset assigns the result of FindOffRenderResolution.
		/// </summary>
		private RenderResolutionEnum _renderResolution = RenderResolutionEnum.None;
		public RenderResolutionEnum RenderResolution
		{
			get
			{
				return _renderResolution;
			}
			set
			{
				if (_renderResolution == value)
				{ return; }
				
				_renderResolution = value;
				
				if (onRenderResolutionWasChanged != null)
					onRenderResolutionWasChanged.Invoke(_renderResolution);
			}
		}
		
		private event Action<RenderResolutionEnum> onRenderResolutionWasChanged;
		public event Action<RenderResolutionEnum> OnRenderResolutionWasChanged
		{
			add
			{
				onRenderResolutionWasChanged += value;
			}
			remove
			{
				onRenderResolutionWasChanged -= value;
			}
		}

		public bool _ssao = false;

		[NonSerialized]
		private bool _ssaoChangable = true;

		public bool SSAO {
			get {
				return _ssao;
			}
			set {
				// While SSAOChangable is false every write is dropped, including the preset's;
				// closing the gate does not itself turn SSAO off.
				if (!SSAOChangable == true || _ssao == value)
					return;

				_ssao = value;

				if (onSSAOChanged != null)
					onSSAOChanged.Invoke(_ssao);
			}
		}
		
		private event Action<bool> onSSAOChanged;
		public event Action<bool> SSAOChanged
		{
			add
			{
				onSSAOChanged += value;
			}
			remove
			{
				onSSAOChanged -= value;
			}
		}
		
		[NonSerializedProperty]
		public bool SSAOChangable
		{
			get
			{
				return _ssaoChangable;
			}
			set
			{
				if (_ssaoChangable == value)
				{ return; }
				
				// Only the availability flag changes and SSAOAvailabilityChanged fires; _ssao
				// keeps its value.
				_ssaoChangable = value;
				
				if (onSSAOAvailabilityChanged != null)
					onSSAOAvailabilityChanged.Invoke(_ssaoChangable);
			}
		}
		
		private event Action<bool> onSSAOAvailabilityChanged;
		public event Action<bool> SSAOAvailabilityChanged
		{
			add
			{
				onSSAOAvailabilityChanged += value;
			}
			remove
			{
				onSSAOAvailabilityChanged -= value;
			}
		}

		private bool _toneMapping = false;
		public bool ToneMapping
		{
			get {
				return _toneMapping;
			}
			set {
				if(_toneMapping == value)
					return;

				_toneMapping = value;

				if (onToneMappingChanged != null)
					onToneMappingChanged.Invoke(_toneMapping);
			}
		}
		
		private event Action<bool> onToneMappingChanged;
		public event Action<bool> ToneMappingChanged
		{
			add
			{
				onToneMappingChanged += value;
			}
			remove
			{
				onToneMappingChanged -= value;
			}
		}

		[NonSerialized]
		private bool _hdrAllowed = true;

		[NonSerializedProperty]
		public bool HDRAllowed {
			get
			{
				return _hdrAllowed;
			}
			set
			{
				if(_hdrAllowed == value)
					return;

				// Disallowing makes the HDR getter read false without touching _hdr, so allowing
				// again restores the earlier choice. HDRChanged is not raised here even though the
				// effective HDR value can flip.
				_hdrAllowed = value;
				// Runs after _hdrAllowed changes so the recomputation sees the new effective HDR;
				// the 8 or 0 written here is replaced inside the private setter.
				AntiAliasing = value == false ? 8 : 0;

				if (onHDRAllowedChanged != null)
					onHDRAllowedChanged.Invoke(_hdrAllowed);
			}
		}
		
		private event Action<bool> onHDRAllowedChanged;
		public event Action<bool> HDRAllowedChanged
		{
			add
			{
				onHDRAllowedChanged += value;
			}
			remove
			{
				onHDRAllowedChanged -= value;
			}
		}

		private bool _hdr = false;
		
		public bool HDR {
			get {
				return _hdrAllowed && _hdr;
			}
			set {
				// Writes are ignored while HDR is not allowed, and equality is checked against the
				// raw _hdr, not the getter.
				if(!_hdrAllowed || _hdr == value)
					return;

				// _hdr is stored before AntiAliasing is assigned so DetermineAntiAliasing reads
				// the new HDR value.
				_hdr = value;
				AntiAliasing = value == false ? 8 : 0;
				
				if (onHDRChanged != null)
					onHDRChanged.Invoke(_hdr);
			}
		}
		
		private event Action<bool> onHDRChanged;
		public event Action<bool> HDRChanged
		{
			add
			{
				onHDRChanged += value;
			}
			remove
			{
				onHDRChanged -= value;
			}
		}

		/// <summary>
		/// Returns 0 on Android, iPhone and macOS players and whenever HDR is on; otherwise
		/// Fantastic gives 8, Beautiful 4, Good 2 and any other level 0. Example: another platform
		/// with HDR off at Beautiful gives 4.
		/// </summary>
		private int DetermineAntiAliasing(bool hdr) {
			return Application.platform == RuntimePlatform.Android ||
				Application.platform == RuntimePlatform.IPhonePlayer ||
				Application.platform == RuntimePlatform.OSXPlayer
				? 0
				: hdr == false
				? OverallQuality == QualityLevel.Fantastic ? 8
				: OverallQuality == QualityLevel.Beautiful ? 4
				: OverallQuality == QualityLevel.Good ? 2
				: 0
				: 0;
		}
		
		/// <summary>
		/// -1 means not computed; the first read fills it from DetermineAntiAliasing.
		/// </summary>
		private int _antiAliasing = -1;

		[NonSerializedProperty]
		public int AntiAliasing {
			get {
				if(_antiAliasing == -1)
					_antiAliasing = DetermineAntiAliasing(HDR);

				return _antiAliasing;
			}
			private set {
				// The incoming value is overwritten, so a caller only triggers a recomputation and
				// cannot pick the result: the preset's AntiAliasing = 2 for Beautiful yields 4,
				// and Fantastic with HDR in effect yields 0 rather than 8.
				value = DetermineAntiAliasing(HDR);

				if(_antiAliasing == value)
					return;
				
				_antiAliasing = value;

				if (onAntiAliasingChanged != null)
					onAntiAliasingChanged.Invoke(_antiAliasing);
			}
		}
		
		private event Action<int> onAntiAliasingChanged;
		public event Action<int> AntiAliasingChanged
		{
			add
			{
				onAntiAliasingChanged += value;
			}
			remove
			{
				onAntiAliasingChanged -= value;
			}
		}

		private bool _sunShafts = false;
		public bool SunShafts
		{
			get {
				return _sunShafts;
			}
			set {
				if(_sunShafts == value)
					return;

				_sunShafts = value;
				
				if (onSunShaftsChanged != null)
					onSunShaftsChanged.Invoke(_sunShafts);
			}
		}
		
		private event Action<bool> onSunShaftsChanged;
		public event Action<bool> SunShaftsChanged
		{
			add
			{
				onSunShaftsChanged += value;
			}
			remove
			{
				onSunShaftsChanged -= value;
			}
		}

		private bool _fog = false;
		public bool Fog {
			get {
				return _fog;
			}
			set {
				if(_fog == value)
					return;
				
				_fog = value;
				
				if (onFogChanged != null)
					onFogChanged.Invoke(_fog);
			}
		}
		
		private event Action<bool> onFogChanged;
		public event Action<bool> FogChanged
		{
			add
			{
				onFogChanged += value;
			}
			remove
			{
				onFogChanged -= value;
			}
		}

		private bool _glassReflection = false;
		public bool GlassReflection
		{
			get {
				return _glassReflection;
			}
			set {
				if(_glassReflection == value)
					return;

				_glassReflection = value;

				if (onGlassReflectionChanged != null)
					onGlassReflectionChanged.Invoke(_glassReflection);
			}
		}
		
		private event Action<bool> onGlassReflectionChanged;
		public event Action<bool> GlassReflectionChanged
		{
			add
			{
				onGlassReflectionChanged += value;
			}
			remove
			{
				onGlassReflectionChanged -= value;
			}
		}

        /// <summary>
        /// Like _ssaoChangable, a NonSerialized gate that starts open on a new instance.
        /// </summary>
        [NonSerialized]
        private bool _lightingChangable = true;

        [NonSerializedProperty]
        public bool LightingChangable
        {
            get
            {
                return _lightingChangable;
            }
            set
            {
                if (_lightingChangable == value)
                {
                    return;
                }

                _lightingChangable = value;

                if (onLightingAvailabilityChanged != null)
                    onLightingAvailabilityChanged.Invoke(_lightingChangable);
            }
        }

        private event Action<bool> onLightingAvailabilityChanged;
        public event Action<bool> LightingAvailabilityChanged
        {
            add
            {
                onLightingAvailabilityChanged += value;
            }
            remove
            {
                onLightingAvailabilityChanged -= value;
            }
        }

        private bool _lighting = false;

        public bool Lighting {
            get {
                return _lighting;
            }
            set {
                // While the gate is closed every write, including a preset's, is dropped and no
                // event fires.
                if (!_lightingChangable || _lighting == value)
                {
                    return;
                }

                _lighting = value;

                if (onLightingChanged != null)
                    onLightingChanged.Invoke(_lighting);
            }
        }
        
        private event Action<bool> onLightingChanged;
        public event Action<bool> LightingChanged
        {
            add
            {
                onLightingChanged += value;
            }
            remove
            {
                onLightingChanged -= value;
            }
        }

		private bool _iglooWide = true;
		public bool IglooWide
		{
			get
			{
				return _iglooWide;
			}
			set
			{
				if (_iglooWide == value)
				{ return; }
				
				_iglooWide = value;
				
				if (onIglooWideChanged != null)
					onIglooWideChanged.Invoke(_iglooWide);
			}
		}

		private event Action<bool> onIglooWideChanged;
		public event Action<bool> OnIglooWideChanged
		{
			add
			{
				onIglooWideChanged += value;
			}
			remove
			{
				onIglooWideChanged -= value;
			}
		}

		/// <summary>
		/// None is -1 so the real resolutions count up from P360 = 0.
		/// </summary>
		public enum VideoResolutionEnum {
			None = -1,
			P360 = 0,
			P480,
			P540,
			P720,
			P1080,
		};
		
		/// <summary>
		/// Defaults to P720; changes raise VideoResulutionChanged.
		/// </summary>
		private VideoResolutionEnum _videoResolution = VideoResolutionEnum.P720;
		public VideoResolutionEnum VideoResolution
		{
			get
			{
				return _videoResolution;
			}
			set
			{
				if (_videoResolution == value)
				{ return; }
				
				_videoResolution = value;
				
				if (onVideoResulutionChanged != null)
					onVideoResulutionChanged.Invoke(_videoResolution);
			}
		}
		
		private event Action<VideoResolutionEnum> onVideoResulutionChanged;

		public event Action<VideoResolutionEnum> VideoResulutionChanged {
			add {
				onVideoResulutionChanged += value;
			}
			remove {
				onVideoResulutionChanged -= value;
			}
		}

		private string _soundDevice = string.Empty;

		public string SoundDevice {
			get {
				return _soundDevice;
			}
			set {
				// String == compares ordinally and case-sensitively, unlike ServerUrl's
				// case-insensitive check; the default is the empty string.
				if(_soundDevice == value)
					return;

				_soundDevice = value;

				if (onSoundDeviceChanged != null)
					onSoundDeviceChanged.Invoke(_soundDevice);
			}
		}
		
		private event Action<String> onSoundDeviceChanged;
		public event Action<String> SoundDeviceChanged
		{
			add
			{
				onSoundDeviceChanged += value;
			}
			remove
			{
				onSoundDeviceChanged -= value;
			}
		}

		private bool _soundEnable = false;
		public bool SoundEnable {
			get {
				return _soundEnable;
			}
			set {
				if(_soundEnable == value)
					return;

				_soundEnable = value;

				if (onSoundEnableChanged != null)
					onSoundEnableChanged.Invoke(value);
			}
		}
		
		private event Action<bool> onSoundEnableChanged;
		public event Action<bool> SoundEnableChanged
		{
			add
			{
				onSoundEnableChanged += value;
			}
			remove
			{
				onSoundEnableChanged -= value;
			}
		}
		
		/// <summary>
		/// Default 60; no range is enforced.
		/// </summary>
		private float _fov = 60f;
		public float FOV
		{
			get
			{
				return _fov;
			}
			set
			{
				if (Mathf.Approximately(value, _fov))
				{ return; }

				_fov = value;

				if (onFOVChanged != null)
					onFOVChanged.Invoke(value);
			}
		}
		
		private event Action<float> onFOVChanged;
		public event Action<float> FOVChanged
		{
			add
			{
				onFOVChanged += value;
			}
			remove
			{
				onFOVChanged -= value;
			}
		}

		/// <summary>
		/// Default 1000; no range is enforced.
		/// </summary>
		private float _visibilityDistance = 1000f;
		public float VisibilityDistance
		{
			get
			{
				return _visibilityDistance;
			}
			set
			{
				if (Mathf.Approximately(value, _visibilityDistance))
				{ return; }

				_visibilityDistance = value;

				if (onVisibilityDistanceChanged != null)
					onVisibilityDistanceChanged.Invoke(value);
			}
		}
		
		private event Action<float> onVisibilityDistanceChanged;
		public event Action<float> VisibilityDistanceChanged
		{
			add
			{
				onVisibilityDistanceChanged += value;
			}
			remove
			{
				onVisibilityDistanceChanged -= value;
			}
		}

		/// <summary>
		/// Lower bound applied by both camera height setters.
		/// </summary>
		private const float minCameraHeight = 1f;

		private float _cameraHeight = 5.5f;
		
		public float CameraHeightSilence
		{
			private get
			{
				return _cameraHeight;
			}
			set
			{
				// Clamps before comparing, so a request of 0.3 becomes 1 and is a no-op when the
				// height is already 1.
				value = Mathf.Max(minCameraHeight, value);

				if (Mathf.Approximately(value, _cameraHeight))
				{ return; }

				_cameraHeight = value;

				if (onCameraHeightChanged != null)
					onCameraHeightChanged.Invoke(value);
			}
		}
		
		private event Action<float> onCameraHeightChanged;
		public event Action<float> CameraHeightChanged
		{
			add
			{
				onCameraHeightChanged += value;
			}
			remove
			{
				onCameraHeightChanged -= value;
			}
		}

		[NonSerializedProperty]
		public float CameraHeight
		{
			get
			{
				return CameraHeightSilence;
			}
			set
			{
				// Clamps and compares the same way as CameraHeightSilence, so an out-of-range
				// request that clamps to the current height raises no event.
				value = Mathf.Max(minCameraHeight, value);
				
				if (Mathf.Approximately(value, CameraHeightSilence))
				{ return; }
				
				// Storing through CameraHeightSilence raises CameraHeightChanged first, then
				// CameraHeightChangedByUser follows, so a write here fires both events in that
				// order while CameraHeightSilence fires only the first.
				CameraHeightSilence = value;
				
				if (onCameraHeightChangedByUser != null)
					onCameraHeightChangedByUser.Invoke(value);
			}
		}

		private event Action<float> onCameraHeightChangedByUser;
		public event Action<float> CameraHeightChangedByUser
		{
			add
			{
				onCameraHeightChangedByUser += value;
			}
			remove
			{
				onCameraHeightChangedByUser -= value;
			}
		}

		/// <summary>
		/// Set once the URL pair has been loaded; both URL fields are meaningful only after that.
		/// </summary>
		private bool belbevikServerUrlReaded = false;
		private string belbevikServerUrl;
		private string belbevikServerSSOUrl;
		[NonSerializedProperty]
		[PlayerPerfsKey("CloudServerUrl")]
		public string ServerUrl {
			get {
				// Loads the stored pair before the first read, so the getter returns configured
				// data rather than the field's initial null.
				belbevikServerUrlRead();
				return belbevikServerUrl;
			}
			
			set {				
				// Loading first matters: the comparison and the write below use the SSO URL, which
				// would otherwise still be unset.
				belbevikServerUrlRead();

				// Case is ignored, so a change only in letter case is treated as equal and nothing
				// is written or raised.
				if(String.Equals(belbevikServerUrl, value, StringComparison.InvariantCultureIgnoreCase) == true)
					return;

				belbevikServerUrl = value;
				// Writes the new server URL together with the current SSO URL before notifying, so
				// handlers see the stored configuration already updated.
				ralveto.Utils.SetServerConfigData(belbevikServerUrl, belbevikServerSSOUrl);
				
				if (onServerUrlChanged != null)
					onServerUrlChanged.Invoke(belbevikServerUrl);
			}
		}

		private event Action<String> onServerUrlChanged;
		public event Action<String> ServerUrlChanged
		{
			add {
				onServerUrlChanged += value;
			}
			remove {
				onServerUrlChanged -= value;
			}
		}

		/// <summary>
		/// Read-only; it changes only through the configuration that belbevikServerUrlRead loads.
		/// </summary>
		[NonSerializedProperty]
		public string ServerSSOUrl
		{
			get {
				belbevikServerUrlRead();
				return belbevikServerSSOUrl;
			}
		}

		/// <summary>
		/// Every assignment goes through its property setter, so each raises its event only on an
		/// actual change, and SSAO, HDR and Lighting writes are dropped while their gates are
		/// closed. HDR is set before AntiAliasing so the recomputation sees it. Levels without a
		/// case here, such as None, change no toggles, but RenderResolution is still updated.
		/// </summary>
		private void ApplyCustomQualityLevel(QualityLevel qualityLevel) {
			switch(qualityLevel) {
				case QualityLevel.Simple:
				case QualityLevel.Fastest:
				case QualityLevel.Fast:
					SSAO = false;
					ToneMapping = false;
					ScreenShotInterval = 2000;
					GlassReflection = false;
					HDR = false;
					AntiAliasing = 0;
					SunShafts = false;
					Fog = false;
					Lighting = false;
					// The low presets leave QualitySettings.shadowDistance at whatever it was
					// before.
					break;
				case QualityLevel.Good:
				case QualityLevel.Beautiful:
					SSAO = true;
					ToneMapping = true;
					ScreenShotInterval = 4000;
					GlassReflection = false;
					HDR = false;
					AntiAliasing = 2;
                    SunShafts = true;
					Fog = true;
					// On only when Scene.vimRoot exists and its LightingType is not NONE; with no
					// root the && short-circuits and Lighting is set false.
					Lighting = Scene.vimRoot != null && Scene.vimRoot.LightingType != vim.EnvironmentDef.LightingType.NONE;
					QualitySettings.shadowDistance = 300f;
					break;
				case QualityLevel.Fantastic:
					SSAO = true;
					ToneMapping = true;
					ScreenShotInterval = 8000;
					GlassReflection = true;
					HDR = true;
					AntiAliasing = 8;
					SunShafts = true;
					Fog = true;
					Lighting = Scene.vimRoot != null && Scene.vimRoot.LightingType != vim.EnvironmentDef.LightingType.NONE;
					QualitySettings.shadowDistance = 1000f;
					break;
			}
		
			RenderResolution = FindOffRenderResolution(qualityLevel);
		}

		/// <summary>
		/// Fantastic renders native except on Android and iPhone; Good and Beautiful also drop to
		/// 1.5x on a Retina display; Fastest uses 1.5x, or 2x on Retina. Every other level,
		/// including Fast and Simple, falls to 2x, which is coarser than Fastest's 1.5x on a
		/// non-Retina display.
		/// </summary>
		public static RenderResolutionEnum FindOffRenderResolution(QualityLevel quality) {
			switch(quality) {
				case QualityLevel.Fantastic:
					return Application.platform != RuntimePlatform.Android &&
					Application.platform != RuntimePlatform.IPhonePlayer
					? RenderResolutionEnum.Native
					: RenderResolutionEnum.DownScale1_5x;
				case QualityLevel.Beautiful:
				case QualityLevel.Good:
					return Application.platform != RuntimePlatform.Android &&
					Application.platform != RuntimePlatform.IPhonePlayer &&
					RetinaSupport.DoesRetinaDisplayPresent == false
					? RenderResolutionEnum.Native
					: RenderResolutionEnum.DownScale1_5x;
				case QualityLevel.Fastest:
					return RetinaSupport.DoesRetinaDisplayPresent == false
					? RenderResolutionEnum.DownScale1_5x
					: RenderResolutionEnum.DownScale2x;
				default:
					return RenderResolutionEnum.DownScale2x;
			}
		}

		/// <summary>
		/// The flag is set only after GetServerConfigData returns, so if the call throws, loading
		/// is attempted again on the next access.
		/// </summary>
		void belbevikServerUrlRead() {
			if(belbevikServerUrlReaded == false) {
				ralveto.Utils.GetServerConfigData(out belbevikServerUrl, out belbevikServerSSOUrl);
				belbevikServerUrlReaded = true;
			}
		}

		/// <summary>
		/// Lists the name and value of each field that aux.TypeHelper.GetFields reports for this
		/// type; a field whose value can't be read is skipped, and a failure while listing leaves
		/// just the prefix, since both catches swallow every exception.
		/// </summary>
		public override string ToString() {
			var text = "settings damp - ";

			try {
				var propertyInfoes = aux.TypeHelper.GetFields(typeof(Paramerters));

				foreach(var mi in propertyInfoes) {
					try {
						var val = aux.TypeHelper.GetFieldValue(mi, this);
						text += String.Format("\n\t{0} : {1}", mi.Name, val);
					}
					catch {
					}
				}
			}
			catch {
			}

			return text;
		}
	}

}
