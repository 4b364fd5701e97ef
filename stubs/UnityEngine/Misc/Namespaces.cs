// Stand-in for the game engine's API: the small namespaces the scripts import (Assertions, Profiling, SceneManagement, VR, AOT, UnityEditor).
using System;

namespace UnityEngine.Assertions {
	public class AssertionException : Exception {
		public AssertionException(string message, string userMessage) : base(userMessage == null ? message : message + "\n" + userMessage) {
		}
	}

	public static class Assert {
		public static bool raiseExceptions { get; set; }

		private static void Fail(string message, string userMessage) {
			if(raiseExceptions) {
				throw new AssertionException(message, userMessage);
			}
			Debug.LogAssertion(message + (userMessage == null ? string.Empty : "\n" + userMessage));
		}

		public static void IsTrue(bool condition) { IsTrue(condition, null); }
		public static void IsTrue(bool condition, string message) { if(!condition) { Fail("Value was False", message); } }
		public static void IsFalse(bool condition) { IsFalse(condition, null); }
		public static void IsFalse(bool condition, string message) { if(condition) { Fail("Value was True", message); } }
		public static void IsNull(object value) { IsNull(value, null); }
		public static void IsNull(object value, string message) { if(!IsNullObject(value)) { Fail("Value was not Null", message); } }
		public static void IsNotNull(object value) { IsNotNull(value, null); }
		public static void IsNotNull(object value, string message) { if(IsNullObject(value)) { Fail("Value was Null", message); } }
		public static void AreEqual<T>(T expected, T actual) { AreEqual(expected, actual, null); }
		public static void AreEqual<T>(T expected, T actual, string message) { if(!Equals(expected, actual)) { Fail("Values are not equal. Expected: " + expected + " == " + actual, message); } }
		public static void AreNotEqual<T>(T expected, T actual) { AreNotEqual(expected, actual, null); }
		public static void AreNotEqual<T>(T expected, T actual, string message) { if(Equals(expected, actual)) { Fail("Values are equal. Expected: " + expected + " != " + actual, message); } }

		private static bool IsNullObject(object value) {
			Object o = value as Object;
			return value == null || !ReferenceEquals(o, null) && o == null;
		}
	}
}

namespace UnityEngine.Profiling {
	public static class Profiler {
		public static bool enabled { get; set; }
		public static void BeginSample(string name) { }
		public static void BeginSample(string name, Object targetObject) { }
		public static void EndSample() { }
		public static long GetTotalAllocatedMemoryLong() { return GC.GetTotalMemory(false); }
		public static long GetMonoUsedSizeLong() { return GC.GetTotalMemory(false); }
	}
}

namespace UnityEngine.SceneManagement {
	public enum LoadSceneMode { Single = 0, Additive = 1 }

	public struct Scene {
		public string name { get; internal set; }
		public int buildIndex { get; internal set; }
		public bool isLoaded { get { return true; } }
		public bool IsValid() { return true; }
	}

	/// <summary>There are no engine scenes: the one scene is the set of objects the program creates.</summary>
	public static class SceneManager {
		public static event Action<Scene, LoadSceneMode> sceneLoaded;

		public static Scene GetActiveScene() {
			return new Scene { name = "Main", buildIndex = 0 };
		}

		public static int sceneCount { get { return 1; } }

		public static void LoadScene(string sceneName) {
			Debug.LogWarning("LoadScene(" + sceneName + "): scenes are not available in this engine stand-in");
			Action<Scene, LoadSceneMode> handler = sceneLoaded;
			if(handler != null) {
				handler(GetActiveScene(), LoadSceneMode.Single);
			}
		}
	}
}

namespace UnityEngine.VR {
	/// <summary>No VR device is present: loading a device by name leaves loadedDeviceName empty.</summary>
	public static class VRSettings {
		public static bool enabled { get; set; }
		public static float renderScale { get; set; } = 1f;
		public static string loadedDeviceName { get; private set; } = string.Empty;
		public static string[] supportedDevices { get { return new string[0]; } }
		public static bool isDeviceActive { get { return false; } }

		public static void LoadDeviceByName(string deviceName) {
			loadedDeviceName = string.Empty;
		}

		public static void LoadDeviceByName(string[] prioritizedDeviceNameList) {
			loadedDeviceName = string.Empty;
		}
	}

	public static class VRDevice {
		public static bool isPresent { get { return false; } }
		public static string model { get { return string.Empty; } }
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
	/// <summary>The editor is never present at run time.</summary>
	public static class Selection {
		public static UnityEngine.Object activeObject { get; set; }
		public static UnityEngine.GameObject activeGameObject { get; set; }
	}
}
