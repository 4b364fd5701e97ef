// Stand-in for the game engine's API: PlayerPrefs, kept in persistentDataPath/PlayerPrefs.xml.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace UnityEngine {
	public static class PlayerPrefs {
		private static Dictionary<string, object> values;

		private static string FilePath {
			get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.xml"); }
		}

		private static Dictionary<string, object> Values {
			get {
				if(values == null) {
					values = Load();
				}
				return values;
			}
		}

		private static Dictionary<string, object> Load() {
			Dictionary<string, object> result = new Dictionary<string, object>();
			string path = FilePath;
			if(!File.Exists(path)) {
				return result;
			}
			try {
				foreach(XElement e in XDocument.Load(path, LoadOptions.PreserveWhitespace).Root.Elements("pref")) {
					string key = (string)e.Attribute("key");
					string type = (string)e.Attribute("type");
					string text = e.Value;
					if(type == "int") {
						result[key] = int.Parse(text, CultureInfo.InvariantCulture);
					} else if(type == "float") {
						result[key] = float.Parse(text, CultureInfo.InvariantCulture);
					} else {
						result[key] = text;
					}
				}
			} catch(Exception e) {
				Debug.LogWarning("PlayerPrefs: cannot read " + path + ": " + e.Message);
			}
			return result;
		}

		/// <summary>
		/// This stub writes only when Save is called, and only after some value was read or set;
		/// Unity also writes preferences on its own when the application quits.
		/// </summary>
		public static void Save() {
			if(values == null) {
				return;
			}
			XElement root = new XElement("prefs");
			foreach(KeyValuePair<string, object> p in values) {
				string type = p.Value is int ? "int" : p.Value is float ? "float" : "string";
				string text = Convert.ToString(p.Value, CultureInfo.InvariantCulture);
				root.Add(new XElement("pref", new XAttribute("key", p.Key), new XAttribute("type", type), text));
			}
			string path = FilePath;
			string temp = path + ".tmp";
			new XDocument(root).Save(temp);
			if(File.Exists(path)) {
				File.Delete(path);
			}
			File.Move(temp, path);
		}

		public static bool HasKey(string key) {
			return Values.ContainsKey(key);
		}

		public static void DeleteKey(string key) {
			Values.Remove(key);
		}

		public static void SetInt(string key, int value) {
			Values[key] = value;
		}

		public static void SetFloat(string key, float value) {
			Values[key] = value;
		}

		public static void SetString(string key, string value) {
			Values[key] = value ?? string.Empty;
		}

		public static int GetInt(string key) {
			return GetInt(key, 0);
		}

		public static int GetInt(string key, int defaultValue) {
			object v;
			return Values.TryGetValue(key, out v) && v is int ? (int)v : defaultValue;
		}

		public static float GetFloat(string key) {
			return GetFloat(key, 0f);
		}

		public static float GetFloat(string key, float defaultValue) {
			object v;
			return Values.TryGetValue(key, out v) && v is float ? (float)v : defaultValue;
		}

		public static string GetString(string key) {
			return GetString(key, string.Empty);
		}

		public static string GetString(string key, string defaultValue) {
			object v;
			return Values.TryGetValue(key, out v) && v is string ? (string)v : defaultValue;
		}
	}
}
