// Stand-in for the game engine's API: the small namespaces the scripts import (Assertions, Profiling, SceneManagement, VR, AOT, UnityEditor).
using System;

namespace UnityEngine.Assertions {
	/// <summary>Only imported by the scripts.</summary>
	public static class Assert {
	}
}

namespace UnityEngine.Profiling {
	/// <summary>Only imported by the scripts.</summary>
	public static class Profiler {
	}
}

namespace UnityEngine.SceneManagement {
	/// <summary>Only imported by the scripts: there are no engine scenes.</summary>
	public static class SceneManager {
	}
}

namespace UnityEngine.VR {
	/// <summary>No VR device is present: loading a device by name leaves loadedDeviceName empty.</summary>
	public static class VRSettings {
		public static bool enabled { get; set; }
		public static float renderScale { get; set; } = 1f;
		public static string loadedDeviceName { get; private set; } = string.Empty;

		public static void LoadDeviceByName(string deviceName) {
			loadedDeviceName = string.Empty;
		}
	}
}

namespace AOT {
	/// <summary>Marks a static method that native code calls back (the engine's ahead-of-time compiler needs it).</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class MonoPInvokeCallbackAttribute : Attribute {
		public MonoPInvokeCallbackAttribute(Type type) {
		}
	}
}

namespace UnityEditor {
	/// <summary>Only imported by the scripts: the editor is never present at run time.</summary>
	public static class Selection {
	}
}
