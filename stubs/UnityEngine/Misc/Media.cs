// Stand-in for the game engine's API: audio (clips keep their data, nothing plays aloud), Microphone, Animator, Resources, TextAsset.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine {
	public class AudioClip : Object {
		public delegate void PCMReaderCallback(float[] data);

		public delegate void PCMSetPositionCallback(int position);

		private float[] data = new float[0];
		private PCMReaderCallback reader;
		private PCMSetPositionCallback setPosition;

		public int samples { get; private set; }
		public int channels { get; private set; }
		public int frequency { get; private set; }

		public float length {
			get { return frequency > 0 ? (float)samples / frequency : 0f; }
		}

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) {
			return Create(name, lengthSamples, channels, frequency, stream, null, null);
		}

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) {
			return Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
		}

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback) {
			AudioClip clip = new AudioClip { samples = lengthSamples, channels = channels, frequency = frequency, reader = pcmreadercallback, setPosition = pcmsetpositioncallback };
			clip.name = name;
			clip.data = new float[Math.Max(0, lengthSamples * channels)];
			return clip;
		}

		public bool GetData(float[] buffer, int offsetSamples) {
			if(reader != null) {
				if(setPosition != null) {
					setPosition(offsetSamples);
				}
				reader(buffer);
				return true;
			}
			Array.Copy(data, Math.Min(data.Length, offsetSamples * channels), buffer, 0, Math.Min(buffer.Length, Math.Max(0, data.Length - offsetSamples * channels)));
			return true;
		}

		public bool SetData(float[] buffer, int offsetSamples) {
			Array.Copy(buffer, 0, data, offsetSamples * channels, Math.Min(buffer.Length, data.Length - offsetSamples * channels));
			return true;
		}
	}

	/// <summary>Plays silently: isPlaying and time follow Play/Pause/Stop and the frame time.</summary>
	public class AudioSource : Behaviour {
		private float startedAt;
		private float pausedTime;
		private bool playing;

		public AudioClip clip { get; set; }
		public float volume { get; set; } = 1f;
		public float pitch { get; set; } = 1f;
		public bool loop { get; set; }
		public bool mute { get; set; }
		public bool playOnAwake { get; set; } = true;

		public bool isPlaying {
			get {
				if(playing && clip != null && !loop && Time.time - startedAt >= clip.length) {
					playing = false;
					pausedTime = 0f;
				}
				return playing;
			}
		}

		public float time {
			get { return playing ? Time.time - startedAt : pausedTime; }
			set {
				pausedTime = value;
				startedAt = Time.time - value;
			}
		}

		public void Play() {
			playing = clip != null;
			startedAt = Time.time - pausedTime;
		}

		public void Pause() {
			if(playing) {
				pausedTime = Time.time - startedAt;
			}
			playing = false;
		}

		public void UnPause() {
			Play();
		}

		public void Stop() {
			playing = false;
			pausedTime = 0f;
		}

		public void PlayOneShot(AudioClip c) {
		}

		public void PlayOneShot(AudioClip c, float volumeScale) {
		}
	}

	public class AudioListener : Behaviour {
		public static float volume { get; set; } = 1f;
		public static bool pause { get; set; }
	}

	/// <summary>No recording devices.</summary>
	public static class Microphone {
		public static string[] devices {
			get { return new string[0]; }
		}

		public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency) {
			return null;
		}

		public static void End(string deviceName) {
		}

		public static bool IsRecording(string deviceName) {
			return false;
		}

		public static int GetPosition(string deviceName) {
			return 0;
		}
	}

	public class RuntimeAnimatorController : Object {
	}

	public class Animator : Behaviour {
		private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

		public RuntimeAnimatorController runtimeAnimatorController { get; set; }
		public float speed { get; set; } = 1f;

		public void SetBool(string name, bool value) { parameters[name] = value; }
		public bool GetBool(string name) { object v; return parameters.TryGetValue(name, out v) && v is bool && (bool)v; }
		public void SetFloat(string name, float value) { parameters[name] = value; }
		public float GetFloat(string name) { object v; return parameters.TryGetValue(name, out v) && v is float ? (float)v : 0f; }
		public void SetInteger(string name, int value) { parameters[name] = value; }
		public int GetInteger(string name) { object v; return parameters.TryGetValue(name, out v) && v is int ? (int)v : 0; }
		public void SetTrigger(string name) { parameters[name] = true; }
		public void ResetTrigger(string name) { parameters.Remove(name); }
		public void Play(string stateName) { }
	}

	public class TextAsset : Object {
		private readonly byte[] data;

		public TextAsset() : this(new byte[0]) {
		}

		public TextAsset(string text) : this(System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty)) {
		}

		internal TextAsset(byte[] data) {
			this.data = data;
		}

		public byte[] bytes {
			get { return (byte[])data.Clone(); }
		}

		public string text {
			get {
				string s = System.Text.Encoding.UTF8.GetString(data);
				return s.Length > 0 && s[0] == '\uFEFF' ? s.Substring(1) : s;
			}
		}

		public override string ToString() {
			return text;
		}
	}

	/// <summary>
	/// Assets are files under Application.dataPath/Resources: a path without extension finds "path.*"; images load as
	/// Texture2D, other files as TextAsset. Prefabs are not files: asked for as a GameObject (or any Object) a path with no
	/// file gives a blank prefab (an empty object outside the scene, named after the path), ready to be instantiated.
	/// </summary>
	public static class Resources {
		private static readonly string[] imageExtensions = { ".png", ".jpg", ".jpeg" };

		private static string Root {
			get { return Path.Combine(Application.dataPath, "Resources"); }
		}

		public static Object Load(string path) {
			return Load(path, typeof(Object));
		}

		public static T Load<T>(string path) where T : Object {
			return Load(path, typeof(T)) as T;
		}

		public static Object Load(string path, Type systemTypeInstance) {
			string dir = Path.GetDirectoryName(Path.Combine(Root, path));
			string stem = Path.GetFileName(path);
			if(Directory.Exists(dir)) {
				foreach(string file in Directory.GetFiles(dir, stem + ".*")) {
					Object asset = LoadFile(file, systemTypeInstance);
					if(asset != null) {
						return asset;
					}
				}
			}
			if(systemTypeInstance.IsAssignableFrom(typeof(GameObject))) {
				return GameObject.CreatePrefab(stem);
			}
			return null;
		}

		public static Object[] LoadAll(string path) {
			return LoadAll(path, typeof(Object));
		}

		public static T[] LoadAll<T>(string path) where T : Object {
			return Array.ConvertAll(LoadAll(path, typeof(T)), o => (T)o);
		}

		public static Object[] LoadAll(string path, Type systemTypeInstance) {
			List<Object> list = new List<Object>();
			string dir = Path.Combine(Root, path);
			if(Directory.Exists(dir)) {
				string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
				Array.Sort(files, StringComparer.Ordinal);
				foreach(string file in files) {
					if(file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) {
						continue;
					}
					Object asset = LoadFile(file, systemTypeInstance);
					if(asset != null) {
						list.Add(asset);
					}
				}
			}
			return list.ToArray();
		}

		private static Object LoadFile(string file, Type type) {
			string ext = Path.GetExtension(file).ToLowerInvariant();
			Object asset = null;
			if(Array.IndexOf(imageExtensions, ext) >= 0) {
				Texture2D tex = new Texture2D(2, 2);
				if(tex.LoadImage(File.ReadAllBytes(file))) {
					asset = tex;
				}
			} else if(ext != ".prefab" && ext != ".mat" && ext != ".shader") {
				asset = new TextAsset(File.ReadAllBytes(file));
			}
			if(asset == null || !type.IsInstanceOfType(asset)) {
				return null;
			}
			asset.name = Path.GetFileNameWithoutExtension(file);
			return asset;
		}

		public static AsyncOperation UnloadUnusedAssets() {
			return new AsyncOperation();
		}

		public static void UnloadAsset(Object assetToUnload) {
		}
	}
}
