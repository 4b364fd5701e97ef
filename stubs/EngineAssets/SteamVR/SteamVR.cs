// Stand-in for the SteamVR asset (a VR device runtime, not rebuilt): the controller, tracked-object and render types the viewer
// reaches; with no headset attached no device is tracked and no button is ever pressed.
using System;
using UnityEngine;
using Valve.VR;

public class SteamVR
{
	/// <summary>Whether the VR runtime is in use.</summary>
	public static bool enabled { get; set; }
}

public class SteamVR_Render : MonoBehaviour
{
	private static SteamVR_Render current;

	public static SteamVR_Render instance
	{
		get
		{
			if (current == null)
			{
				current = FindObjectOfType<SteamVR_Render>();
				if (current == null)
				{
					current = new GameObject("[SteamVR]").AddComponent<SteamVR_Render>();
				}
			}
			return current;
		}
	}
}

public class SteamVR_Controller
{
	public const int DevicesCount = 16;

	/// <summary>One tracked controller's buttons and axes.</summary>
	public class Device
	{
		public bool GetPress(EVRButtonId button)
		{
			return false;
		}

		public bool GetPressDown(EVRButtonId button)
		{
			return false;
		}

		public bool GetPressUp(EVRButtonId button)
		{
			return false;
		}

		public Vector2 GetAxis(EVRButtonId button)
		{
			return Vector2.zero;
		}
	}

	private static readonly Device[] devices = new Device[DevicesCount];

	public static Device Input(int index)
	{
		if (index < 0 || index >= DevicesCount)
		{
			throw new IndexOutOfRangeException("device index " + index);
		}
		if (devices[index] == null)
		{
			devices[index] = new Device();
		}
		return devices[index];
	}
}

public class SteamVR_TrackedObject : MonoBehaviour
{
	public enum EIndex
	{
		None = -1,
		Hmd = 0,
		Device1,
		Device2,
		Device3,
		Device4
	}

	public EIndex index = EIndex.None;

	/// <summary>Raised when the tracked device behind this object changes.</summary>
	public event Action OnIndexChange;
}

/// <summary>The hand objects: each one tracks its controller through its SteamVR_TrackedObject.</summary>
public class SteamVR_ControllerManager : MonoBehaviour
{
	public GameObject left;
	public GameObject right;

	private void Awake()
	{
		foreach (GameObject hand in new[] { left, right })
		{
			if (hand != null && hand.GetComponent<SteamVR_TrackedObject>() == null)
			{
				hand.AddComponent<SteamVR_TrackedObject>();
			}
		}
	}
}

namespace Valve.VR
{
	public enum EVRButtonId
	{
		k_EButton_System = 0,
		k_EButton_ApplicationMenu = 1,
		k_EButton_Grip = 2,
		k_EButton_Axis0 = 32,
		k_EButton_Axis1 = 33
	}

	public enum ETrackingUniverseOrigin
	{
		TrackingUniverseSeated = 0,
		TrackingUniverseStanding = 1,
		TrackingUniverseRawAndUncalibrated = 2
	}

	public struct HmdVector2_t
	{
		public float v0;
		public float v1;
	}

	public struct HmdVector3_t
	{
		public float v0;
		public float v1;
		public float v2;
	}

	/// <summary>The payload of a VR event (the runtime's union of event structures), kept as raw words.</summary>
	public struct VREvent_Data_t
	{
		public ulong reserved0;
		public ulong reserved1;
	}
}
