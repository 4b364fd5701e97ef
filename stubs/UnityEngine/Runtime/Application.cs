// Stand-in for the game engine's API: Application (platform, folders, quit, log callback).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine {
	public enum RuntimePlatform {
		OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
		LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, WSAPlayerX86 = 18, WSAPlayerX64 = 19, WSAPlayerARM = 20
	}

	public enum SystemLanguage {
		Afrikaans = 0, Arabic = 1, Basque = 2, Belarusian = 3, Bulgarian = 4, Catalan = 5, Chinese = 6, Czech = 7, Danish = 8,
		Dutch = 9, English = 10, Estonian = 11, Faroese = 12, Finnish = 13, French = 14, German = 15, Greek = 16, Hebrew = 17,
		Hungarian = 18, Icelandic = 19, Indonesian = 20, Italian = 21, Japanese = 22, Korean = 23, Latvian = 24, Lithuanian = 25,
		Norwegian = 26, Polish = 27, Portuguese = 28, Romanian = 29, Russian = 30, SerboCroatian = 31, Slovak = 32, Slovenian = 33,
		Spanish = 34, Swedish = 35, Thai = 36, Turkish = 37, Ukrainian = 38, Vietnamese = 39, ChineseSimplified = 40,
		ChineseTraditional = 41, Unknown = 42
	}

	public static class Application {
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		private static string dataFolder;
		private static string persistentFolder;
		private static string cacheFolder;
		private static readonly Dictionary<LogType, StackTraceLogType> traceTypes = new Dictionary<LogType, StackTraceLogType>();
		internal static bool quitRequested;
		internal static bool quitCancelled;

		public static event LogCallback logMessageReceived;

		/// <summary>The platform the program runs on (set it to run the code paths of another one).</summary>
		public static RuntimePlatform platform { get; set; } = DetectPlatform();

		public static bool isEditor {
			get { return false; }
		}

		public static bool isPlaying {
			get { return true; }
		}

		public static bool isMobilePlatform {
			get { return platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer; }
		}

		public static int targetFrameRate { get; set; } = -1;

		/// <summary>The user interface culture's language ("German (Germany)" gives German); the invariant culture counts as English.</summary>
		public static SystemLanguage systemLanguage {
			get {
				CultureInfo culture = CultureInfo.CurrentUICulture;
				if(culture.Name.Length == 0) {
					return SystemLanguage.English;
				}
				string english = culture.EnglishName;
				int paren = english.IndexOf('(');
				english = (paren > 0 ? english.Substring(0, paren) : english).Replace(" ", string.Empty);
				SystemLanguage lang;
				return Enum.TryParse(english, out lang) ? lang : SystemLanguage.Unknown;
			}
		}

		/// <summary>The program's data folder: &lt;folder of the running program&gt;/Data unless set.</summary>
		public static string dataPath {
			get { return dataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data"); }
			set { dataFolder = value; }
		}

		/// <summary>dataPath/StreamingAssets.</summary>
		public static string streamingAssetsPath {
			get { return Path.Combine(dataPath, "StreamingAssets"); }
		}

		/// <summary>$EVVIREL_PERSISTENT_DATA when set, else $HOME/.config/Evvirel (created on first use).</summary>
		public static string persistentDataPath {
			get {
				string path = persistentFolder;
				if(path == null) {
					path = Environment.GetEnvironmentVariable("EVVIREL_PERSISTENT_DATA");
					if(string.IsNullOrEmpty(path)) {
						path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"), "Evvirel");
					}
				}
				Directory.CreateDirectory(path);
				return path;
			}
			set { persistentFolder = value; }
		}

		/// <summary>The system's temporary folder /Evvirel unless set (created on first use).</summary>
		public static string temporaryCachePath {
			get {
				string path = cacheFolder ?? Path.Combine(Path.GetTempPath(), "Evvirel");
				Directory.CreateDirectory(path);
				return path;
			}
			set { cacheFolder = value; }
		}

		/// <summary>Asks the frame loop to end after the current frame.</summary>
		public static void Quit() {
			quitRequested = true;
		}

		/// <summary>Called from OnApplicationQuit: the loop goes on.</summary>
		public static void CancelQuit() {
			quitCancelled = true;
		}

		public static void OpenURL(string url) {
			// This stub only logs the address, while Unity opens it with the system's default
			// handler, such as the browser.
			Debug.Log("OpenURL: " + url);
		}

		public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) {
			traceTypes[logType] = stackTraceType;
		}

		internal static StackTraceLogType GetStackTraceLogType(LogType logType) {
			StackTraceLogType t;
			return traceTypes.TryGetValue(logType, out t) ? t : StackTraceLogType.ScriptOnly;
		}

		internal static bool HasLogListener {
			get { return logMessageReceived != null; }
		}

		internal static void RaiseLog(string condition, string stackTrace, LogType type) {
			LogCallback handler = logMessageReceived;
			if(handler != null) {
				handler(condition, stackTrace, type);
			}
		}

		internal static void RaiseQuitting() {
			PlayerPrefs.Save();
		}

		private static RuntimePlatform DetectPlatform() {
			switch(Environment.OSVersion.Platform) {
			case PlatformID.Win32NT:
				return RuntimePlatform.WindowsPlayer;
			case PlatformID.MacOSX:
				return RuntimePlatform.OSXPlayer;
			default:
				return Directory.Exists("/System/Library") ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
			}
		}
	}
}
