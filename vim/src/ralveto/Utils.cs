using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using amazon.lib;

namespace ralveto
{
	/// <summary>
	/// Shared helpers of all parts: files and item locations, text, ids, settings (GlobalConfig), logging and machine info.
	/// </summary>
	public static class Utils
	{
		public static readonly Encoding EncodingUTF8 = new UTF8Encoding(false);

		/// <summary>Separates a property group from the name in a description key ("group" + GROUP_DELIMETER + "name").</summary>
		public const string GROUP_DELIMETER = "::";

		/// <summary>Scene objects farther than this (squared, in scene units) are treated as far objects.</summary>
		public const double maxFarSceneDistScaledSquared = 100000.0 * 100000.0;

		/// <summary>Seconds to add to the local UTC clock to get the server's time.</summary>
		public static double LocalClockOffset;

		/// <summary>Location of a removed content: none (the queries read a row without location as removed).</summary>
		public static readonly byte[] DELETED = null;

		public delegate bool ReadUserCapsDelegate(ref vim.UserInfo.Capabilities caps);
		public static ReadUserCapsDelegate ReadUserCapsFunc;
		public static Action<vim.UserInfo.Capabilities> WriteUserCapsFunc;

		/// <summary>Collects the machine description sent with statistics; set by the host program.</summary>
		public static Func<SystemInfo> GetHardwareInfo;

		#region files
		/// <summary>Creates the folder that holds the given file path.</summary>
		public static void EnsureDirectory(string filePath)
		{
			var dir = Path.GetDirectoryName(filePath);
			if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
				Directory.CreateDirectory(dir);
		}

		/// <summary>Like Path.ChangeExtension, but takes the extension with or without the dot.</summary>
		public static string ChangeExtension(string path, string ext)
		{
			if (!string.IsNullOrEmpty(ext) && ext[0] != '.')
				ext = "." + ext;
			return Path.ChangeExtension(path, ext);
		}

		public static bool TryDeleteFile(string path)
		{
			try
			{
				if (File.Exists(path))
					File.Delete(path);
				return true;
			}
			catch (Exception e)
			{
				Log.Write("ERROR at TryDeleteFile '{0}' : {1}", path, e.Message);
				return false;
			}
		}

		/// <summary>Moves a file, replacing the target when overwrite is set. rootFolder only shortens the logged paths.</summary>
		public static bool TryMove(string src, string dst, bool overwrite, string rootFolder)
		{
			try
			{
				EnsureDirectory(dst);
				if (File.Exists(dst))
				{
					if (!overwrite)
						return false;
					File.Delete(dst);
				}
				File.Move(src, dst);
				return true;
			}
			catch (Exception e)
			{
				Log.Write("ERROR at TryMove '{0}' -> '{1}' : {2}", SafeMakeRelativePath(rootFolder, src), SafeMakeRelativePath(rootFolder, dst), e.Message);
				return false;
			}
		}

		/// <summary>Lower-case path with '/' separators and no trailing separator, to compare paths.</summary>
		public static string PathNormalise(string path)
		{
			if (path == null)
				return null;
			return path.Replace('\\', '/').TrimEnd('/').ToLowerInvariant();
		}

		/// <summary>Path of fullPath relative to folder; fullPath itself when it is not inside folder.</summary>
		public static string SafeMakeRelativePath(string folder, string fullPath)
		{
			if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(fullPath))
				return fullPath;
			var f = folder.Replace('\\', '/').TrimEnd('/') + "/";
			var p = fullPath.Replace('\\', '/');
			if (p.StartsWith(f, StringComparison.OrdinalIgnoreCase))
				return p.Substring(f.Length);
			return fullPath;
		}

		/// <summary>Replaces the characters a file name can't hold with '_'.</summary>
		public static string GetValidFileName(string name)
		{
			if (name == null)
				return null;
			var sb = new StringBuilder(name);
			foreach (var c in Path.GetInvalidFileNameChars())
				sb.Replace(c, '_');
			foreach (var c in new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' })
				sb.Replace(c, '_');
			return sb.ToString();
		}

		/// <summary>Copies count bytes from position pos of source to the current position of destination.</summary>
		public static void Copy(Stream source, Stream destination, long pos, long count, byte[] buffer)
		{
			source.Position = pos;
			while (count > 0)
			{
				int n = source.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
				if (n <= 0)
					throw new EndOfStreamException();
				destination.Write(buffer, 0, n);
				count -= n;
			}
		}

		/// <summary>Copies a folder; subfolders too when copySubDirs is set. Stops with UserCancel when progress asks to cancel.</summary>
		public static ResultInfo DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, ProgressAsyncInterface progress = null)
		{
			try
			{
				var dir = new DirectoryInfo(sourceDirName);
				if (!dir.Exists)
					return new ResultInfo(Result.IOError, "Source directory does not exist: " + sourceDirName);
				var files = copySubDirs ? dir.GetFiles("*", SearchOption.AllDirectories) : dir.GetFiles();
				long total = 0, done = 0;
				foreach (var f in files)
					total += f.Length;
				Directory.CreateDirectory(destDirName);
				foreach (var f in files)
				{
					if (progress != null && progress.isCancelRequest())
						return new ResultInfo(Result.UserCancel);
					var dst = Path.Combine(destDirName, SafeMakeRelativePath(dir.FullName, f.FullName));
					EnsureDirectory(dst);
					f.CopyTo(dst, true);
					done += f.Length;
					if (progress != null)
						progress.set(total == 0 ? 1f : (float)done / total);
				}
				return ResultInfo.Ok;
			}
			catch (Exception e)
			{
				return new ResultInfo(Result.IOError, e.Message, e);
			}
		}

		/// <summary>Location of a file of the project folder: its name relative to folder, size and content hash.</summary>
		public static vim.ItemLocation LocalItemLocation(string relName, string folder, string fullPath = null)
		{
			var loc = new vim.ItemLocation();
			UpdateItemLocation(loc, relName, folder, fullPath);
			return loc;
		}

		public static void UpdateItemLocation(vim.ItemLocation loc, string relName, string folder, string fullPath = null)
		{
			relName = relName ?? string.Empty; // no file: the entry is made against the folder itself
			if (fullPath == null)
				fullPath = Path.Combine(folder ?? string.Empty, relName);
			loc.file_name = SafeMakeRelativePath(folder, relName).Replace('\\', '/');
			var fi = new FileInfo(fullPath);
			if (fi.Exists)
			{
				loc.size = fi.Length;
				loc.hash = vim.Hash.file(0, fullPath);
			}
		}

		public static bool IsEquals(byte[] a, byte[] b)
		{
			if (a == b)
				return true;
			if (a == null || b == null || a.Length != b.Length)
				return false;
			for (int i = 0; i < a.Length; i++)
				if (a[i] != b[i])
					return false;
			return true;
		}
		#endregion

		/// <summary>
		/// Writes the editor settings JSON into buff from its start, keeping the other keys of the settings already in
		/// buff (unless isNew): "sceneDef", "siteLocation" (when given) and "version". Leaves Position at the end of the text.
		/// </summary>
		public static void writeProjectSettings(MemoryStream buff, cytatec.SceneDesc sceneDef, vim.SiteLocation siteLocation, int version, bool isNew)
		{
			LitJson.JsonData json = null;
			if (!isNew && buff.Length > 0)
			{
				try
				{
					json = LitJson.JsonMapper.ToObject(EncodingUTF8.GetString(buff.GetBuffer(), 0, (int)buff.Length));
				}
				catch (LitJson.JsonException e)
				{
					Log.Write("writeProjectSettings : previous settings unreadable : {0}", e.Message);
				}
			}
			if (json == null || !json.IsObject)
			{
				json = new LitJson.JsonData();
				json.SetJsonType(LitJson.JsonType.Object);
			}
			if (sceneDef != null)
				json["sceneDef"] = LitJson.JsonMapper.ToObject(LitJson.JsonMapper.ToJson(sceneDef));
			if (siteLocation != null)
				json["siteLocation"] = LitJson.JsonMapper.ToObject(LitJson.JsonMapper.ToJson(siteLocation));
			json["version"] = version;
			var bytes = EncodingUTF8.GetBytes(json.ToJson());
			buff.Position = 0;
			buff.Write(bytes, 0, bytes.Length);
		}

		#region text and ids
		public static string TryGetDate(string format)
		{
			try { return DateTime.Now.ToString(format); }
			catch { return string.Empty; }
		}

		/// <summary>"1.234s" for 1234 ms, "2m 03.000s" from a minute up.</summary>
		public static string MillisecToString(long ms)
		{
			if (ms < 60000)
				return string.Format("{0:0.000}s", ms / 1000.0);
			return string.Format("{0}m {1:00.000}s", ms / 60000, (ms % 60000) / 1000.0);
		}

		/// <summary>A Guid made of two 64-bit halves.</summary>
		public static Guid LongToGUID(ulong a, ulong b)
		{
			var bytes = new byte[16];
			BitConverter.GetBytes(a).CopyTo(bytes, 0);
			BitConverter.GetBytes(b).CopyTo(bytes, 8);
			return new Guid(bytes);
		}

		/// <summary>Mixes Guids into one, order dependent.</summary>
		public static Guid Combine(Guid first, params Guid[] others)
		{
			var r = first.ToByteArray();
			foreach (var g in others)
			{
				var b = g.ToByteArray();
				ulong h0 = BitConverter.ToUInt64(r, 0), h1 = BitConverter.ToUInt64(r, 8);
				h0 = vim.Hash.incLong(h0, b);
				h1 = vim.Hash.incLong(h1 ^ h0, b);
				BitConverter.GetBytes(h0).CopyTo(r, 0);
				BitConverter.GetBytes(h1).CopyTo(r, 8);
			}
			return new Guid(r);
		}
		#endregion

		#region server settings
		/// <summary>
		/// The server the program talks to and its sign-in server, from "server.config" in the settings folder
		/// (first line the server URL, second the SSO URL). No server is set by default: the setting points the program
		/// at a machine, e.g. this one.
		/// </summary>
		public static void GetServerConfigData(out string serverUrl, out string ssoUrl)
		{
			serverUrl = null;
			ssoUrl = null;
			var path = Path.Combine(GlobalConfig.SettingsFolder, "server.config");
			if (!File.Exists(path))
				return;
			var lines = File.ReadAllLines(path);
			if (lines.Length > 0 && lines[0].Trim().Length > 0)
				serverUrl = lines[0].Trim();
			if (lines.Length > 1 && lines[1].Trim().Length > 0)
				ssoUrl = lines[1].Trim();
		}

		public static void SetServerConfigData(string serverUrl, string ssoUrl)
		{
			Directory.CreateDirectory(GlobalConfig.SettingsFolder);
			File.WriteAllLines(Path.Combine(GlobalConfig.SettingsFolder, "server.config"), new[] { serverUrl ?? string.Empty, ssoUrl ?? string.Empty });
		}
		#endregion

		/// <summary>User-Agent header of the program's web requests.</summary>
		public static string UserAgent
		{
			get { return "Evvirel4 (" + vim.HostApp.IdToString(vim.HostApp.id) + ")"; }
		}

		/// <summary>Program settings kept in the registry key of the product (Mono keeps it in ~/.mono/registry) and the settings folder.</summary>
		public static class GlobalConfig
		{
			[Flags]
			public enum LogFlag
			{
				None = 0,
				Content = 1 << 0,
				PROGRESS = 1 << 1,
				LOG_EXPORT = 1 << 2,
				AsyncComps = 1 << 3,
				NoComps = 1 << 4,
				Logmix = 1 << 5,
				ScoreCounter = 1 << 6,
			}

			public enum Mode
			{
				Production,
				Stage,
			}

			private const string regKey = @"Software\Daltalia\Evvirel4";

			/// <summary>Log categories written; from the "LogFlags" value.</summary>
			public static LogFlag LogFlags = (LogFlag)RegGetInt("LogFlags", 0);

			public static bool HasLogFlags(LogFlag flags)
			{
				return (LogFlags & flags) != 0;
			}

			public static bool IsBinaryConsolidated { get; set; }

			/// <summary>Folder of the program's settings files (server.config, logs).</summary>
			public static string SettingsFolder
			{
				get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evvirel4"); }
			}

			public static string DefaultWorkingFolder
			{
				get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Evvirel4"); }
			}

			private static string workingFolder;

			/// <summary>Folder of the local projects: set by the program, else the stored one, else the default.</summary>
			public static string WorkingFolder
			{
				get
				{
					if (string.IsNullOrEmpty(workingFolder))
						workingFolder = WindowsWorkingFolder();
					return workingFolder;
				}
				set { workingFolder = value; }
			}

			public static string GetWorkingFolder()
			{
				return WorkingFolder;
			}

			public static string WorkingFolderDBPath
			{
				get { return Path.Combine(WorkingFolder, "WorkingFolder.db"); }
			}

			/// <summary>The stored working folder; the default one is stored and created when none is.</summary>
			public static string WindowsWorkingFolder()
			{
				var folder = RegGetString(HKEY_CURRENT_USER, regKey, "WorkingFolder");
				if (string.IsNullOrEmpty(folder))
				{
					folder = DefaultWorkingFolder;
					SetWindowsWorkingFolder(folder);
				}
				if (!Directory.Exists(folder))
					Directory.CreateDirectory(folder);
				return folder;
			}

			public static void SetWindowsWorkingFolder(string folder)
			{
				RegSetString(HKEY_CURRENT_USER, regKey, "WorkingFolder", folder);
				workingFolder = folder;
			}

			/// <summary>Id of this installation: created once and kept.</summary>
			public static string DeviceId
			{
				get
				{
					var id = RegGetString(HKEY_CURRENT_USER, regKey, "DeviceId");
					if (string.IsNullOrEmpty(id))
					{
						id = Guid.NewGuid().ToString("N");
						RegSetString(HKEY_CURRENT_USER, regKey, "DeviceId", id);
					}
					return id;
				}
			}

			public static Mode GetSettingsMode()
			{
				return RegGetInt("SettingsMode", 0) == 1 ? Mode.Stage : Mode.Production;
			}

			/// <summary>The working folder stored for a server mode (value "ProductionWorkingFolder" or "StageWorkingFolder"); null when none is.</summary>
			public static string GetWindowsWorkingFolder(Mode mode)
			{
				return RegGetString(HKEY_CURRENT_USER, regKey, mode + "WorkingFolder");
			}

			public static void SetSettingsMode(Mode mode)
			{
				RegSetString(HKEY_CURRENT_USER, regKey, "SettingsMode", ((int)mode).ToString());
			}

			public static int GetMaxUploadTasks()
			{
				return Math.Max(1, RegGetInt("MaxUploadTasks", 4));
			}

			/// <summary>Connections allowed at once to one server; from the "ConnectionLimit" value.</summary>
			public static int GetConnectionLimit()
			{
				return RegGetInt("ConnectionLimit", 10);
			}

			public static int GetNumUploadAttemps()
			{
				return Math.Max(1, RegGetInt("NumUploadAttempts", 3));
			}

			public static ProxySetting GetProxySettings()
			{
				var p = new ProxySetting();
				p.IsOn = RegGetInt("ProxyOn", 0) != 0;
				p.host = RegGetString(HKEY_CURRENT_USER, regKey, "ProxyHost");
				p.port = RegGetInt("ProxyPort", 0);
				p.BypassOnLocal = RegGetInt("ProxyBypassOnLocal", 0) != 0;
				p.UserName = RegGetString(HKEY_CURRENT_USER, regKey, "ProxyUser");
				p.Password = RegGetString(HKEY_CURRENT_USER, regKey, "ProxyPassword");
				return p;
			}

			public static void SaveProxySettings(ProxySetting p)
			{
				RegSetString(HKEY_CURRENT_USER, regKey, "ProxyOn", p.IsOn ? "1" : "0");
				RegSetString(HKEY_CURRENT_USER, regKey, "ProxyHost", p.host ?? string.Empty);
				RegSetString(HKEY_CURRENT_USER, regKey, "ProxyPort", p.port.ToString());
				RegSetString(HKEY_CURRENT_USER, regKey, "ProxyBypassOnLocal", p.BypassOnLocal ? "1" : "0");
				RegSetString(HKEY_CURRENT_USER, regKey, "ProxyUser", p.UserName ?? string.Empty);
				RegSetString(HKEY_CURRENT_USER, regKey, "ProxyPassword", p.Password ?? string.Empty);
			}

			private static int RegGetInt(string value, int def)
			{
				int r;
				return int.TryParse(RegGetString(HKEY_CURRENT_USER, regKey, value), out r) ? r : def;
			}
		}

		#region registry
		public static readonly UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
		public static readonly UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);

		private static Microsoft.Win32.RegistryKey root(UIntPtr hKey)
		{
			return hKey == HKEY_LOCAL_MACHINE ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
		}

		/// <summary>A string value of the registry; null when missing or unreadable.</summary>
		public static string RegGetString(UIntPtr hKey, string subKey, string value)
		{
			try
			{
				using (var key = root(hKey).OpenSubKey(subKey))
				{
					var v = key == null ? null : key.GetValue(value);
					return v == null ? null : v.ToString();
				}
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static void RegSetString(UIntPtr hKey, string subKey, string value, string data)
		{
			try
			{
				using (var key = root(hKey).CreateSubKey(subKey))
					key.SetValue(value, data ?? string.Empty);
			}
			catch (Exception e)
			{
				Log.Write("ERROR at RegSetString '{0}' : {1}", value, e.Message);
			}
		}
		#endregion

		/// <summary>Resolves a path to its UNC form (a local path stays as it is) and answers on the main thread when asked.</summary>
		public static void RequestGetUNCPath(string path, Action<string> answer, bool answerInMainThread = true)
		{
			string res = null;
			try
			{
				if (!string.IsNullOrEmpty(path))
					res = Path.GetFullPath(path);
			}
			catch (Exception e)
			{
				Log.Write("ERROR at RequestGetUNCPath '{0}' : {1}", path, e.Message);
			}
			if (answerInMainThread)
				vim.MainThreadActions.Add(() => answer(res));
			else
				answer(res);
		}

		public class ProxySetting
		{
			public bool IsOn;
			public string host;
			public int port;
			public bool BypassOnLocal;
			public string UserName;
			public string Password;

			public bool IsValid
			{
				get { return !string.IsNullOrEmpty(host) && port > 0 && port < 65536; }
			}
		}

		/// <summary>Machine description sent with statistics.</summary>
		public class SystemInfo
		{
			public string uniqId;
			public string device_model;
			public string os;
			public string processor;
			public string system_language;
			public string system_memory;
			public string video_memory;
			public string video_name;
			public string video_opengl;
			public string video_resolution;
			public string word_length;
		}

		/// <summary>Logs the time a scope takes: "name : 1.234s" when disposed.</summary>
		public class LogStopwatch : IDisposable
		{
			private readonly string name;
			private readonly Action onEnd;
			private readonly Stopwatch sw = Stopwatch.StartNew();

			public string ExtInfo { get; set; }

			public long ElapsedMilliseconds { get { return sw.ElapsedMilliseconds; } }

			/// <summary>onEnd runs when the scope ends, before the time is logged.</summary>
			public LogStopwatch(string name, Action onEnd = null)
			{
				this.name = name;
				this.onEnd = onEnd;
			}

			public void Dispose()
			{
				sw.Stop();
				if (onEnd != null)
					onEnd();
				if (name != null)
					Log.Write("{0} : {1}{2}", name, MillisecToString(sw.ElapsedMilliseconds), string.IsNullOrEmpty(ExtInfo) ? string.Empty : " " + ExtInfo);
			}
		}

		/// <summary>Writes the program's log (amazon.lib.Log) to a file of the logs folder.</summary>
		public static class LogHelper
		{
			private static StreamWriter writer;
			private static readonly object sync = new object();

			public static string LogFolder
			{
				get { return Path.Combine(GlobalConfig.SettingsFolder, "logs"); }
			}

			public static void InitializeLog(string name)
			{
				lock (sync)
				{
					if (writer != null)
						return;
					Directory.CreateDirectory(LogFolder);
					var path = Path.Combine(LogFolder, string.Format("{0}_{1:yyyyMMdd_HHmmss}_{2}.log", name, DateTime.Now, Process.GetCurrentProcess().Id));
					writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite), EncodingUTF8);
					Log.writeLogEvent += write;
					Log.flushLogEvent += flush;
				}
			}

			public static void CloseLog()
			{
				lock (sync)
				{
					if (writer == null)
						return;
					Log.writeLogEvent -= write;
					Log.flushLogEvent -= flush;
					writer.Dispose();
					writer = null;
				}
			}

			private static void write(string str)
			{
				lock (sync)
					if (writer != null)
						writer.WriteLine(str);
			}

			private static void flush()
			{
				lock (sync)
					if (writer != null)
						writer.Flush();
			}

			/// <summary>Once a day, deletes log files bigger than maxFileSize or older than a month.</summary>
			public static void Cleanup(long maxFileSize, Func<string> getLastCleanupDate, Action<string> setLastCleanupDate)
			{
				var today = DateTime.Now.ToString("yyyy-MM-dd");
				if (getLastCleanupDate() == today || !Directory.Exists(LogFolder))
					return;
				foreach (var f in new DirectoryInfo(LogFolder).GetFiles("*.log"))
				{
					if (f.Length > maxFileSize || f.LastWriteTime < DateTime.Now.AddDays(-30))
						TryDeleteFile(f.FullName);
				}
				setLastCleanupDate(today);
			}

			public static void RequestLogFiles(Action<List<string>> answer)
			{
				flush();
				var files = Directory.Exists(LogFolder) ? new List<string>(Directory.GetFiles(LogFolder, "*.log")) : new List<string>();
				answer(files);
			}
		}
	}
}
