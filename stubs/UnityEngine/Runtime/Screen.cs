// Stand-in for the game engine's API: Screen (size settable by the start program or a test), SystemInfo and Cursor.
using System;

namespace UnityEngine {
	public enum CursorMode { Auto = 0, ForceSoftware = 1 }

	public static class Screen {
		public static int width { get; set; } = 1280;

		public static int height { get; set; } = 800;

		public static float dpi { get; set; } = 96f;

		public static bool fullScreen { get; set; }

		public static Resolution currentResolution {
			get { return new Resolution { width = width, height = height }; }
		}

		public static void SetResolution(int width, int height, bool fullscreen) {
			SetResolution(width, height, fullscreen, 0);
		}

		public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate) {
			Screen.width = width;
			Screen.height = height;
			fullScreen = fullscreen;
		}
	}

	public static class SystemInfo {
		public static string deviceModel { get { return Environment.MachineName; } }
		public static string deviceUniqueIdentifier { get { return Environment.MachineName + "-" + Environment.UserName; } }
		public static string operatingSystem { get { return Environment.OSVersion.ToString(); } }
		public static int processorCount { get { return Environment.ProcessorCount; } }
		public static string processorType { get { return Environment.Is64BitOperatingSystem ? "x86_64" : "x86"; } }
		/// <summary>
		/// These are fixed values here, unlike Unity, which reports the machine's actual memory and
		/// graphics device.
		/// </summary>
		public static int systemMemorySize { get { return 4096; } }
		public static int graphicsMemorySize { get { return 0; } }
		public static string graphicsDeviceName { get { return "Null Device"; } }
		public static string graphicsDeviceVersion { get { return "NULL 1.0 [1.0]"; } }
		public static int graphicsShaderLevel { get { return 0; } }
	}

	public static class Cursor {
		public static bool visible { get; set; } = true;

		/// <summary>
		/// Does nothing here, unlike Unity, which replaces the mouse cursor image with the texture.
		/// </summary>
		public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) {
		}
	}
}
