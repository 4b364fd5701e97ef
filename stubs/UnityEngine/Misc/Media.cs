// Stand-in for the game engine's API: audio (clips know their length; nothing plays aloud), Microphone, Animator, Resources, TextAsset.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine {
	/// <summary>A clip's length comes from its sample count; a streamed clip keeps the callbacks that feed it.</summary>
	public class AudioClip : Object {
		public delegate void PCMReaderCallback(float[] data);

		public delegate void PCMSetPositionCallback(int position);

		private PCMReaderCallback reader;
		private PCMSetPositionCallback setPosition;

		public int samples { get; private set; }
		public int frequency { get; private set; }

		public float length {
			get { return frequency > 0 ? (float)samples / frequency : 0f; }
		}

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback) {
			AudioClip clip = new AudioClip { samples = lengthSamples, frequency = frequency, reader = pcmreadercallback, setPosition = pcmsetpositioncallback };
			clip.name = name;
			return clip;
		}
	}

	/// <summary>Plays silently: isPlaying and time follow Play/Pause/Stop, the frame time and the clip's length.</summary>
	public class AudioSource : Behaviour {
		private float startedAt;
		private float pausedTime;
		private bool playing;

		public AudioClip clip { get; set; }

		public bool isPlaying {
			get {
				if(playing && clip != null && Time.time - startedAt >= clip.length) {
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

		public void Stop() {
			playing = false;
			pausedTime = 0f;
		}
	}

	public class AudioListener : Behaviour {
	}

	/// <summary>No recording devices.</summary>
	public static class Microphone {
		public static string[] devices {
			get { return new string[0]; }
		}
	}

	public class RuntimeAnimatorController : Object {
	}

	public class Animator : Behaviour {
		public RuntimeAnimatorController runtimeAnimatorController { get; set; }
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
	/// file gives a blank prefab (a blank model outside the scene: mesh and renderer, named after the path), ready to be instantiated.
	/// </summary>
	public static class Resources {
		private static readonly string[] imageExtensions = { ".png", ".jpg", ".jpeg" };

		private static string Root {
			get { return Path.Combine(Application.dataPath, "Resources"); }
		}

		public static Object Load(string path) {
			return Load(path, typeof(Object));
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
				GameObject blank = GameObject.CreatePrefab(stem);
				blank.AddComponent<MeshFilter>();
				blank.AddComponent<MeshRenderer>();
				return blank;
			}
			return null;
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
	}
}
