/*
 * Managed mirrors of OpenVR event payloads and overlay types, laid out field by field so they can
 * be marshalled to and from the native runtime. VREvent_t carries an event type, a device index
 * and an age, followed by a data field. The small VREvent_*_t structs hold the values for each
 * kind of event, and the overlay enums and structs describe overlay flags, input, transforms, ray
 * intersections and texture bounds.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Valve.VR
{
    public struct VREvent_Ipd_t
    {
        public float ipdMeters;
    }

    /// <summary>
    /// The eight input bytes are separate fields rather than an array, so the struct stays
    /// blittable with a fixed size.
    /// </summary>
    public struct VREvent_Keyboard_t
    {
        public byte cNewInput0;
        public byte cNewInput1;
        public byte cNewInput2;
        public byte cNewInput3;
        public byte cNewInput4;
        public byte cNewInput5;
        public byte cNewInput6;
        public byte cNewInput7;
        public ulong uUserValue;
    }

    public struct VREvent_Mouse_t
    {
        public float x;
        public float y;
        public uint button;
    }

    public struct VREvent_Notification_t
    {
        public UInt64 ulUserValue;
        public UInt32 notificationId;
    }
    public struct VREvent_Overlay_t
    {
        public UInt64 overlayHandle;
    }

    public struct VREvent_PerformanceTest_t
    {
        public uint m_nFidelityLevel;
    }

    public struct VREvent_Process_t
    {
        public uint pid;
        public uint oldPid;
        /// <summary>
        /// I1 marshals the bool as a single byte instead of the default four-byte BOOL.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool bForced;
    }

    public struct VREvent_Reserved_t
    {
        public UInt64 reserved0;
        public UInt64 reserved1;
    }

    public struct VREvent_ScreenshotProgress_t
    {
        public float progress;
    }

    public struct VREvent_Screenshot_t
    {
        public uint handle;
        public uint type;
    }

    public struct VREvent_Scroll_t
    {
        public float xdelta;
        public float ydelta;
        public uint repeatCount;
    }

    public struct VREvent_SeatedZeroPoseReset_t
    {
        [MarshalAs(UnmanagedType.I1)]
        public bool bResetBySystemMenu;
    }

    public struct VREvent_Status_t
    {
        public uint statusState;
    }

    public struct VREvent_TouchPadMove_t
    {
        [MarshalAs(UnmanagedType.I1)]
        public bool bFingerDown;
        public float flSecondsFingerDown;
        public float fValueXFirst;
        public float fValueYFirst;
        public float fValueXRaw;
        public float fValueYRaw;
    }

    public struct VREvent_t
	{
		public uint eventType;
		public uint trackedDeviceIndex;
		public float eventAgeSeconds;
		// event data must be the end of the struct as its size is variable
		public VREvent_Data_t data;
	}

	/// <summary>
	/// Values are consecutive indices, not bit masks, so OR-ing them yields another member: Curved
	/// | RGSS4X is 3, which is NoDashboardTab.
	/// </summary>
	public enum VROverlayFlags
	{
		None = 0,

		Curved = 1, // Renders the overlay with a curve
		RGSS4X = 2,

		NoDashboardTab = 3,

        AcceptsGamepadEvents = 4,
		ShowGamepadFocus = 5,
		SendVRScrollEvents = 6,
		SendVRTouchpadEvents = 7,
		ShowTouchPadScrollWheel = 8,
		TransferOwnershipToInternalProcess = 9,

		SideBySide_Parallel = 10,
		SideBySide_Crossed = 11,

		Panorama = 12,
		StereoPanorama = 13,

		SortWithNonSceneOverlays = 14,
	}

	public enum VROverlayInputMethod
	{
		None = 0,
		Mouse = 1,
	}

	/// <summary>
	/// A ray from vSource along vDirection, expressed in the tracking space chosen by eOrigin.
	/// </summary>
	public struct VROverlayIntersectionParams_t
	{
		public HmdVector3_t vSource;
		public HmdVector3_t vDirection;
		public ETrackingUniverseOrigin eOrigin;
	}

	public struct VROverlayIntersectionResults_t
	{
		public HmdVector3_t vPoint;
		public HmdVector3_t vNormal;
		public HmdVector2_t vUVs;
		public float fDistance;
	}

	public enum VROverlayTransformType
	{
		VROverlayTransform_Absolute = 0,
		VROverlayTransform_TrackedDeviceRelative = 1,
		VROverlayTransform_SystemOverlay = 2,
		VROverlayTransform_TrackedComponent = 3,
	}

    /// <summary>
    /// A UV sub-rectangle given by its min and max corners; uMin 0, uMax 0.5, vMin 0, vMax 1 covers
    /// the left half.
    /// </summary>
    public struct VRTextureBounds_t
	{
		public float uMin, vMin;
		public float uMax, vMax;
	}
}
