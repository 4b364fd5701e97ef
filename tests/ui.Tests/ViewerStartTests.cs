using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Xunit;

namespace ui.Tests
{
	/// <summary>
	/// The viewer as a user starts it: Viewer.exe run by mono in its own program folder (Data/StreamingAssets beside it),
	/// watched through its console.
	/// </summary>
	public class ViewerStartTests
	{
		[Fact]
		public void StartedWithoutProject_ShowsProjectsListAndLogin()
		{
			var run = Viewer.Run(null, new string[0], "LoginScreen shown");

			Assert.Contains(run.Lines, l => l.Contains("INITIALIZATiON => PROJECTS_GALLERY_SCREEN"));
			Assert.Contains("LoginScreen shown", run.Lines);
			Assert.True(run.StillRunning);
		}

		[Fact]
		public void StartedWithLocalProject_OpensItToTheScene()
		{
			string project = Path.Combine(Viewer.NewFolder(), "project");
			ViewerStart.DemoProject.Make(project);

			// a user who opens the 3D view at once and has turned off the navigation mode question
			var run = Viewer.Run(project, new[] { "afterLoadingSceneMode=Mode3d" }, "=> SCENE_SCREEN", "ShowNavigationModeOn3D");

			Assert.Contains(run.Lines, l => l == "Scene loaded: scene, root VIM (Scene2)");
			Assert.Contains(run.Lines, l => l.Contains("=> SCENE_SCREEN"));
		}

		[Fact]
		public void StartedWithMissingProject_ReportsErrorAndStaysUsable()
		{
			string missing = Path.Combine(Viewer.NewFolder(), "no such project");

			var run = Viewer.Run(missing, new string[0], "=> MEASSAGE_BOX");

			Assert.Contains(run.Lines, l => l.Contains("=> MEASSAGE_BOX"));
			Assert.DoesNotContain(run.Lines, l => l.StartsWith("Scene loaded"));
			Assert.True(run.StillRunning);
		}
	}

	class Viewer
	{
		public List<string> Lines = new List<string>();
		public bool StillRunning;

		static readonly string programFolder = Path.GetDirectoryName(typeof(ViewerStart.Program).Assembly.Location);

		public static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "ui.Tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		/// <summary>
		/// Starts Viewer.exe from a copy of its program folder whose viewer.config names the project to open at start
		/// (ProjectToOpen, when given), with its own home, cache and data folders (the settings turned off saved in its
		/// PlayerPrefs); stops it once a console line holds the expected text, or after two minutes.
		/// </summary>
		public static Viewer Run(string projectToOpen, string[] args, string expected, params string[] settingsOff)
		{
			return Run(projectToOpen, args, new[] { expected }, null, settingsOff);
		}

		/// <summary>
		/// As above, with steps: once a console line holds expected[i], step(i) does what the user does next, and the
		/// viewer runs on until a line holds expected[i + 1]; it stops after the last one.
		/// </summary>
		public static Viewer Run(string projectToOpen, string[] args, string[] expected, Action<int> step, params string[] settingsOff)
		{
			string folder = NewFolder();
			foreach (string file in Directory.GetFiles(programFolder))
				File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
			string assets = Path.Combine(folder, "Data", "StreamingAssets");
			Directory.CreateDirectory(assets);
			var config = new XmlDocument();
			config.Load(Path.Combine(programFolder, "Data", "StreamingAssets", "viewer.config"));
			if (projectToOpen != null)
			{
				XmlElement setting = config.CreateElement("setting");
				setting.SetAttribute("name", "ProjectToOpen");
				setting.InnerText = projectToOpen;
				config.DocumentElement.AppendChild(setting);
			}
			config.Save(Path.Combine(assets, "viewer.config"));

			var start = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(folder, "Viewer.exe") }.Concat(args).Select(a => "\"" + a + "\"")))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = folder,
			};
			foreach (string name in new[] { "HOME", "TMPDIR", "EVVIREL_PERSISTENT_DATA" })
			{
				string path = Path.Combine(folder, "." + name.ToLowerInvariant());
				Directory.CreateDirectory(path);
				start.EnvironmentVariables[name] = path;
			}

			var prefs = new XmlDocument();
			prefs.AppendChild(prefs.CreateElement("prefs"));
			foreach (string key in settingsOff)
			{
				XmlElement pref = prefs.CreateElement("pref");
				pref.SetAttribute("key", key);
				pref.SetAttribute("type", "int");
				pref.InnerText = "0";
				prefs.DocumentElement.AppendChild(pref);
			}
			prefs.Save(Path.Combine(start.EnvironmentVariables["EVVIREL_PERSISTENT_DATA"], "PlayerPrefs.xml"));

			var viewer = new Viewer();
			int reached = 0;
			DataReceivedEventHandler onLine = (sender, e) =>
			{
				if (e.Data == null)
					return;
				lock (viewer.Lines)
				{
					viewer.Lines.Add(e.Data);
					if (reached < expected.Length && e.Data.Contains(expected[reached]))
					{
						reached++;
						Monitor.PulseAll(viewer.Lines);
					}
				}
			};
			using (Process process = Process.Start(start))
			{
				process.OutputDataReceived += onLine;
				process.ErrorDataReceived += onLine;
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
				for (int i = 0; i < expected.Length; i++)
				{
					lock (viewer.Lines)
						if (reached <= i)
							Monitor.Wait(viewer.Lines, TimeSpan.FromMinutes(2));
					if (reached <= i)
						break;
					if (step != null && i + 1 < expected.Length)
						step(i);
				}
				// one more second: an error that follows the expected line must not end the program
				Thread.Sleep(1000);
				viewer.StillRunning = !process.HasExited;
				if (viewer.StillRunning)
					process.Kill();
				process.WaitForExit();
			}
			Directory.Delete(folder, true);
			lock (viewer.Lines)
				viewer.Lines = new List<string>(viewer.Lines);
			return viewer;
		}
	}
}
