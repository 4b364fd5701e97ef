using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using UnityEngine;
using Xunit;

namespace ui.Tests
{
	/// <summary>
	/// The viewer run inside the test process: ViewerStart.Program.Load builds the first scene and the test drives the
	/// frames (EngineLoop.RunFrame), Input and typed text, and reaches the scripts by type.
	/// The engine stand-in and the viewer keep static state (the object registry, singletons, Input), so each viewer runs
	/// in an application domain of its own: InViewer.Run(viewer => ...) takes a lambda that captures nothing (it crosses
	/// into that domain) and runs it there against a freshly started viewer with its own data folders; what it asserts
	/// comes back as the test's failure. Viewers run one after another; a domain is not unloaded (the native SQLite
	/// library keeps callbacks into it), so a test process holds one idle domain per viewer it ran.
	/// </summary>
	public sealed class InViewer : MarshalByRefObject
	{
		static readonly object oneAtATime = new object();

		/// <summary>Every exception the viewer logged (the engine logs what a script throws), with its stack trace.</summary>
		public readonly List<string> Exceptions = new List<string>();

		/// <summary>Every line the viewer logged.</summary>
		public readonly List<string> Log = new List<string>();

		/// <summary>How a viewer starts: viewer.config settings ("name=value", ProjectToOpen among them), the PlayerPrefs
		/// settings turned off (a user's choices, such as ShowNavigationModeOn3D), and the persistent data folder when the test
		/// restarts a viewer on an earlier one's (its PlayerPrefs among them).</summary>
		[Serializable]
		public sealed class Setup
		{
			public string[] Config = new string[0];
			public string[] SettingsOff = new string[0];
			public string PersistentData;
		}

		/// <summary>
		/// Starts a viewer in a new domain (persistent data, cache and data folders of its own, the demo project in its
		/// streaming assets, the shipped resources) and runs the test against it; then the viewer quits.
		/// </summary>
		public static void Run(Action<InViewer> test)
		{
			Run(new Setup(), test);
		}

		public static void Run(Setup setup, Action<InViewer> test)
		{
			lock (oneAtATime)
			{
				string folder = Path.Combine(Path.GetTempPath(), "ui.Tests", Guid.NewGuid().ToString("N"));
				var domainSetup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory };
				AppDomain domain = AppDomain.CreateDomain("viewer", null, domainSetup);
				try
				{
					var viewer = (InViewer)domain.CreateInstanceAndUnwrap(typeof(InViewer).Assembly.FullName, typeof(InViewer).FullName);
					string failure = viewer.StartAndTest(folder, setup, test);
					if (failure != null)
						throw new Xunit.Sdk.XunitException(failure);
				}
				finally
				{
					// The domain stays loaded: native libraries (SQLite) keep callbacks into the domain that loaded them.
					try { Directory.Delete(folder, true); }
					catch (IOException) { }
				}
			}
		}

		/// <summary>Runs in the viewer's domain; returns the test's failure as text (exceptions don't cross domains whole).</summary>
		string StartAndTest(string folder, Setup setup, Action<InViewer> test)
		{
			try
			{
				string data = Path.Combine(folder, "Data");
				string assets = Path.Combine(data, "StreamingAssets");
				Directory.CreateDirectory(assets);
				string shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "StreamingAssets");
				foreach (string file in Directory.GetFiles(shipped))
					File.Copy(file, Path.Combine(assets, Path.GetFileName(file)));
				ViewerStart.DemoProject.Make(Path.Combine(assets, "demo_project"));
				string resources = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Resources");
				foreach (string file in Directory.GetFiles(resources, "*", SearchOption.AllDirectories))
				{
					string copy = Path.Combine(data, "Resources", file.Substring(resources.Length + 1));
					Directory.CreateDirectory(Path.GetDirectoryName(copy));
					File.Copy(file, copy);
				}
				var config = new XmlDocument();
				config.Load(Path.Combine(assets, "viewer.config"));
				foreach (string pair in setup.Config)
				{
					XmlElement setting = config.CreateElement("setting");
					setting.SetAttribute("name", pair.Substring(0, pair.IndexOf('=')));
					setting.InnerText = pair.Substring(pair.IndexOf('=') + 1);
					config.DocumentElement.AppendChild(setting);
				}
				config.Save(Path.Combine(assets, "viewer.config"));
				Application.dataPath = data;
				Application.persistentDataPath = setup.PersistentData ?? Path.Combine(folder, "persistent");
				Application.temporaryCachePath = Path.Combine(folder, "cache");
				foreach (string key in setup.SettingsOff)
					PlayerPrefs.SetInt(key, 0);

				Application.logMessageReceived += (text, trace, type) =>
				{
					Log.Add(text);
					if (type == LogType.Exception)
						Exceptions.Add(text + "\n" + trace);
				};
				ViewerStart.Program.Load();
				test(this);
				return null;
			}
			catch (Exception e)
			{
				return e.ToString();
			}
			finally
			{
				EngineLoop.Quit();
			}
		}

		/// <summary>Runs frames, each advancing game time by a 60th of a second.</summary>
		public void Frames(int count)
		{
			EngineLoop.FixedFrameTime = 1f / 60f;
			for (int i = 0; i < count; i++)
				EngineLoop.RunFrame();
		}

		/// <summary>Runs frames until the condition holds; false when it didn't within the frames given.</summary>
		public bool FramesUntil(Func<bool> condition, int maxFrames = 600)
		{
			for (int i = 0; i < maxFrames; i++)
			{
				if (condition())
					return true;
				Frames(1);
			}
			return condition();
		}

		/// <summary>The scene's live script of that type (the first one found).</summary>
		public T Find<T>() where T : UnityEngine.Object
		{
			return UnityEngine.Object.FindObjectOfType<T>();
		}

		/// <summary>Holds a key for some frames, then releases it.</summary>
		public void Press(KeyCode key, int frames = 1)
		{
			Input.SetKey(key, true);
			Frames(frames);
			Input.SetKey(key, false);
			Frames(1);
		}

		/// <summary>Types text into whatever has the keyboard focus (delivered to OnGUI in the next frame).</summary>
		public void Type(string text)
		{
			Input.TypeText(text);
			Frames(2);
		}
	}
}
