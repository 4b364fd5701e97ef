/*
 * Stores a recorded camera path as a list of Frame samples, together with the name of its sound
 * file, and converts it to and from a JSON track document. Recording appends the live 3D camera
 * pose through AddFrame, and the first frame captures a screenshot that MakePreview turns into a
 * JPG. Loading reads a project track's Track content, either directly or through two chained
 * content requests. It then replaces the frames, writes the Sound content into the platform cache
 * under SoundFileName, and asks the presenter to connect it. Playback looks up frames by time,
 * returning either the nearest earlier sample or a pose interpolated between two neighbours.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using amazon.lib;
using aux;
using ICSharpCode.SharpZipLib.Core;
using ThirdParty.Json.LitJson;
using UnityEngine;
using static ralveto.Project;
using Object = UnityEngine.Object;

public class TrackingModelImplementation : TrackingModel, IDisposable
{
	/// <summary>
	/// Shape of the JSON track document. LitJson maps these field names to keys, so renaming them
	/// changes which keys are written and read.
	/// </summary>
	private class TrakingFile
	{
		public List<FrameJson> cameraStream;

		public string soundFile;
	}

	private ralveto.Project.Track projectPresentTrack;

	private string _soundFileName;

	private MemoryStream preview;

	private Texture2D firstFramePreview;

	private List<Frame> frames = new List<Frame>();

	private const string soundFileExtension = ".mp2";

	private const string soundFileExtension2 = ".aac";

	public bool isLoaded { get; private set; }

	public Track ProjectPresentTrack => projectPresentTrack;

	public MemoryStream Preview => preview;

	public Texture2D PreviewAsTexture => firstFramePreview;

	/// <summary>
	/// Timer of the last frame, or 0 when there are no frames.
	/// </summary>
	public double Timer
	{
		get
		{
			double result = 0.0;
			if (frames.Count > 0)
			{
				result = frames[frames.Count - 1].timer;
			}
			return result;
		}
	}

	public string Name { get; set; }

	public string SoundFileName
	{
		get
		{
			return _soundFileName;
		}
		set
		{
			DebugConsole.Log("Set soundFileName: {0}", value);
			try
			{
				// Only the file name is kept, and it goes through ModifyExtension, so a path
				// ending in song stores song.aac. If this throws, the error is logged and the old
				// name stays.
				value = ModifyExtension(Path.GetFileName(value));
				if (_soundFileName != value)
				{
					_soundFileName = value;
				}
			}
			catch (Exception ex)
			{
				DebugConsole.LogError("{0}", ex);
			}
		}
	}

	public string SoundFilePath
	{
		get
		{
			// Sound files live in the platform cache folder; with no name the result is empty
			// rather than the folder itself.
			return (!string.IsNullOrEmpty(SoundFileName)) ? Path.Combine(Singleton<Platform>.Instance.CachePath, SoundFileName) : string.Empty;
		}
	}

	public int FramesCount
	{
		get
		{
			if (frames != null)
			{
				return frames.Count;
			}
			return 0;
		}
	}

	public TrackingModelImplementation(Track projectPresentTrack)
	{
		this.projectPresentTrack = projectPresentTrack;
		// Name is the last element of the track's path, so the path must have at least one entry
		// or this throws.
		Name = projectPresentTrack.path[projectPresentTrack.path.Count - 1];
		isLoaded = false;
	}

	public TrackingModelImplementation()
	{
		// The default name formats the local date as day.month.year and the time as
		// hour.minute.second.
		string text = $"{DateTime.Now:dd.MM.yyyy} {DateTime.Now:HH.mm.ss}";
		Name = $"Video {text}";
		isLoaded = false;
	}

	/// <summary>
	/// Turns firstFramePreview, which AddFrame captures on the first frame, into JPG bytes held in
	/// preview, then destroys the texture and reports true. Any earlier preview stream is closed
	/// first.
	/// </summary>
	public IEnumerator MakePreview(Action<bool> success)
	{
		if (preview != null)
		{
			preview.Close();
		}
		yield return new WaitForEndOfFrame();
		byte[] bytes = firstFramePreview.EncodeToJPG();
		UnityHelpers.Destroy(firstFramePreview);
		preview = new MemoryStream(bytes);
		success?.Invoke(obj: true);
	}

	public IEnumerator GetFullSizePreview(Action<Texture2D> handler)
	{
		if (handler != null)
		{
			// This blank 2x2 texture is handed back when there are no frames or when positioning
			// the camera throws.
			Texture2D texture2D = new Texture2D(2, 2);
			if (frames.Count == 0)
			{
				handler(texture2D);
				yield break;
			}
			try
			{
				Frame frame = frames[0];
				// The camera is set to the first frame's pose and the placeholder is destroyed;
				// ScreenshotMaker then delivers the capture to handler.
				UnityHelpers.SetCameraTransformation(frame.CamPos, frame.Forward, frame.Up);
				Object.Destroy(texture2D);
				Singleton<ScreenshotMaker>.Instance.ReadPixelsAsync(handler);
			}
			catch (Exception ex)
			{
				DebugConsole.LogError("{0}", ex);
				handler(texture2D);
			}
		}
	}

	/// <summary>
	/// Returns null, not an empty string, when there are no frames. Otherwise each frame is widened
	/// to doubles, and the sound name is normalised the same way as in the SoundFileName setter, so
	/// loading the result back yields the same name.
	/// </summary>
	public string GetFramesAsJSON(string SoundForPlay)
	{
		string result = string.Empty;
		if (frames.Count == 0)
		{
			return null;
		}
		List<FrameJson> list = new List<FrameJson>();
		foreach (Frame frame in frames)
		{
			FrameJson item = new FrameJson
			{
				timer = frame.timer,
				camX = frame.CamPos.x,
				camY = frame.CamPos.y,
				camZ = frame.CamPos.z,
				upX = frame.Up.x,
				upY = frame.Up.y,
				upZ = frame.Up.z,
				forwardX = frame.Forward.x,
				forwardY = frame.Forward.y,
				forwardZ = frame.Forward.z,
				fov = frame.FOV
			};
			list.Add(item);
		}
		TrakingFile trakingFile = new TrakingFile
		{
			cameraStream = list,
			soundFile = ModifyExtension(Path.GetFileName(SoundForPlay))
		};
		result = JsonMapper.ToJson(trakingFile);
		return result;
	}

	/// <summary>
	/// Loads a track synchronously: reads the whole Track content as UTF-8 JSON and replaces the
	/// frames. It then queues through UnityDispatcher the steps that mark the model loaded, write
	/// the sound to the cache and connect it.
	/// </summary>
	public void SetFrames(Track presentTrack)
	{
		try
		{
			projectPresentTrack = presentTrack;
			Name = projectPresentTrack.path[projectPresentTrack.path.Count - 1];
			using Stream stream = presentTrack.Body.GetStream(ContentSubtype.Track);
			if (stream != null)
			{
				byte[] array = new byte[stream.Length];
				stream.Read(array, 0, array.Length);
				string trakingFileSource = Encoding.UTF8.GetString(array, 0, array.Length);
				SetFrames(trakingFileSource);
				// A JSON error is caught inside SetFrames(string), so these steps still run with
				// the previous frames. A read error jumps to the catch below and leaves isLoaded
				// false.
				UnityDispatcher.BeginInvoke(delegate
				{
					isLoaded = true;
					SerializeSound(presentTrack);
					Singleton<TrackingPresenter>.Instance.ConnectSound();
				});
			}
		}
		catch (Exception ex)
		{
			DebugConsole.LogError("Exception while SetFrames directly from project: {0}", ex);
		}
	}

	/// <summary>
	/// Loads a track through two chained requests, Track content first and then Sound content.
	/// onFinish is called after the sound step, and also when reading or parsing the track, or
	/// starting the first request, throws.
	/// </summary>
	public void SetFramesAcync(Track presentTrack, Action onFinish)
	{
		try
		{
			// isLoaded is set before onFinish so the callback sees a loaded model, and
			// SerializeSound runs before ConnectSound so the cache file is already written.
			Action<ResultInfo, string> onSoundLoaded = delegate(ResultInfo result, string path)
			{
				Debug.LogWarning($"Sound loaded {path} state {result}");
				SerializeSound(presentTrack);
				Singleton<TrackingPresenter>.Instance.ConnectSound();
				isLoaded = true;
				onFinish();
			};
			// The ResultInfo is not checked here. If path cannot be read, the exception ends the
			// chain through onFinish without setting isLoaded.
			Action<ResultInfo, string> handler = delegate(ResultInfo result, string path)
			{
				try
				{
					byte[] bytes = File.ReadAllBytes(path);
					string trakingFileSource = Encoding.UTF8.GetString(bytes);
					SetFrames(trakingFileSource);
					// The sound data is requested under the SOUND content subtype, and
					// SerializeSound reads it back from there.
					amazon.lib.RevisionControl.Prj4_RequestContent(presentTrack.Body, ContentSubtype.Sound, onSoundLoaded);
				}
				catch (Exception exception)
				{
					Debug.LogException(exception);
					onFinish();
				}
			};
			amazon.lib.RevisionControl.Prj4_RequestContent(presentTrack.Body, ContentSubtype.Track, handler);
		}
		catch (Exception ex)
		{
			DebugConsole.LogError("Exception while SetFrames directly from project: {0}", ex);
			onFinish();
		}
	}

	private void SerializeSound(Track presentTrack)
	{
		// Without a sound name nothing is written, so a track whose JSON has no soundFile leaves
		// the cache untouched.
		if (string.IsNullOrEmpty(SoundFileName))
		{
			return;
		}
		try
		{
			using Stream stream = presentTrack.Body.GetStream(ContentSubtype.Sound);
			DebugConsole.Log("Serialize Sound to path: " + SoundFilePath);
			using FileStream destination = File.Create(SoundFilePath);
			// File.Create replaces any cache file of the same name; the copy uses a 64 KB buffer.
			StreamUtils.Copy(stream, destination, new byte[65536]);
		}
		catch (Exception ex)
		{
			DebugConsole.LogError("Serialize sound: {0}", ex);
		}
	}

	/// <summary>
	/// Returns the pose at time by scanning neighbouring pairs. An exact match on a pair's first
	/// timer returns the stored frame, and a time strictly between two timers gets a new
	/// interpolated frame. Anything else returns null, including times before the first frame,
	/// times at or after the last frame's timer, and lists with fewer than two frames.
	/// </summary>
	public Frame CalculateFrame(double time)
	{
		Frame result = null;
		for (int i = 0; i < frames.Count - 1; i++)
		{
			Frame frame = frames[i];
			Frame frame2 = frames[i + 1];
			if (time == frame.timer)
			{
				return frame;
			}
			if (time > frame.timer && time < frame2.timer)
			{
				// For example, timers 2 and 4 with time 2.5 give a factor of 0.25, a quarter of
				// the way to the next pose.
				float factor = (float)((time - frame.timer) / (frame2.timer - frame.timer));
				Vector3 p = VectorsInterpolation(frame.CamPos, frame2.CamPos, factor);
				Vector3 up = VectorsInterpolation(frame.Up, frame2.Up, factor);
				Vector3 forward = VectorsInterpolation(frame.Forward, frame2.Forward, factor);
				// FOV is the plain average of both frames whatever the factor, so 60 and 70 give
				// 65. Up and forward are blended linearly without renormalising.
				return new Frame(time, p, up, forward, (frame.FOV + frame2.FOV) / 2f);
			}
		}
		return result;
	}

	/// <summary>
	/// Blends in a straight line per component, and factors outside 0 to 1 extrapolate; for
	/// example, (0,0,0) to (4,0,0) at 0.25 gives (1,0,0).
	/// </summary>
	public Vector3 VectorsInterpolation(Vector3 v1, Vector3 v2, float factor)
	{
		return new Vector3(v1.x + (v2.x - v1.x) * factor, v1.y + (v2.y - v1.y) * factor, v1.z + (v2.z - v1.z) * factor);
	}

	/// <summary>
	/// Returns the index of the last frame whose timer is not after time, assuming ascending
	/// timers. With timers 0, 1, 2, time 1.5 gives 1, a time before the start gives 0, a time past
	/// the end gives 2, and no frames gives -1.
	/// </summary>
	public int GetFrameNumber(double time)
	{
		if (frames == null || frames.Count == 0)
		{
			return -1;
		}
		for (int i = 0; i < frames.Count; i++)
		{
			Frame frame = frames[i];
			if (frame.timer > time)
			{
				return Math.Max(i - 1, 0);
			}
		}
		return frames.Count - 1;
	}

	/// <summary>
	/// Out-of-range numbers, including the -1 returned for an empty list, give null.
	/// </summary>
	public Frame GetFrame(int frameNumber)
	{
		Frame result = null;
		if (frameNumber >= 0 && frameNumber < frames.Count)
		{
			result = frames[frameNumber];
		}
		return result;
	}

	public Frame GetFrame(double time)
	{
		int frameNumber = GetFrameNumber(time);
		return GetFrame(frameNumber);
	}

	/// <summary>
	/// Returns the model's own list, so changes made by callers change the recording.
	/// </summary>
	public List<Frame> GetFrames()
	{
		return frames;
	}

	/// <summary>
	/// Records the live 3D camera pose, or does nothing when there is no 3D camera. dt is stored as
	/// given rather than added to earlier times, and the first frame always gets time 0.
	/// </summary>
	public void AddFrame(double dt)
	{
		if (!(UnityHelpers.Camera3d == null))
		{
			double time = 0.0;
			if (frames.Count == 0)
			{
				// The first frame also starts an asynchronous screenshot that becomes
				// firstFramePreview for MakePreview.
				Singleton<ScreenshotMaker>.Instance.ReadPixelsAsync(delegate(Texture2D texture)
				{
					firstFramePreview = texture;
				});
			}
			if (frames.Count > 0)
			{
				time = dt;
			}
			Vector3 position = UnityHelpers.Camera3d.transform.position;
			Vector3 up = UnityHelpers.Camera3d.transform.up;
			Vector3 forward = UnityHelpers.Camera3d.transform.forward;
			frames.Add(new Frame(time, position, up, forward, UnityHelpers.Camera3d.fieldOfView));
		}
	}

	/// <summary>
	/// Deletes the cached sound file; failures are only logged.
	/// </summary>
	public void Dispose()
	{
		try
		{
			if (File.Exists(SoundFilePath))
			{
				File.Delete(SoundFilePath);
			}
		}
		catch (Exception ex)
		{
			DebugConsole.LogError("{0}", ex);
		}
	}

	/// <summary>
	/// A null list keeps the current frames; otherwise all frames are replaced, with each double
	/// narrowed to float. The sound name then passes through the SoundFileName setter.
	/// </summary>
	private void SetFrames(List<FrameJson> frameJsons, string soundFile)
	{
		if (frameJsons == null)
		{
			return;
		}
		frames.Clear();
		foreach (FrameJson frameJson in frameJsons)
		{
			Frame item = new Frame(frameJson.timer, new Vector3((float)frameJson.camX, (float)frameJson.camY, (float)frameJson.camZ), new Vector3((float)frameJson.upX, (float)frameJson.upY, (float)frameJson.upZ), new Vector3((float)frameJson.forwardX, (float)frameJson.forwardY, (float)frameJson.forwardZ), (float)frameJson.fov);
			frames.Add(item);
		}
		SoundFileName = soundFile;
	}

	/// <summary>
	/// Empty text is ignored; a JSON parse error is logged and leaves the frames as they were.
	/// </summary>
	private void SetFrames(string trakingFileSource)
	{
		if (!(trakingFileSource == string.Empty) && trakingFileSource.Length != 0)
		{
			try
			{
				TrakingFile trakingFile = JsonMapper.ToObject<TrakingFile>(trakingFileSource);
				SetFrames(trakingFile.cameraStream, trakingFile.soundFile);
			}
			catch (Exception ex)
			{
				DebugConsole.Log("Exception in Tracking: JsonToFrame: {0}", ex);
			}
		}
	}

	/// <summary>
	/// Appends .aac to any non-empty name that lacks .mp2 or .aac, so voice becomes voice.aac. A
	/// name that is just .mp2 or .aac becomes empty, and null or empty names pass through
	/// unchanged.
	/// </summary>
	private string ModifyExtension(string value)
	{
		if (!string.IsNullOrEmpty(value) && !value.EndsWith(".mp2") && !value.EndsWith(".aac"))
		{
			value += ".aac";
		}
		else if (value == ".mp2" || value == ".aac")
		{
			value = string.Empty;
		}
		return value;
	}
}
/// <summary>
/// Model with no content: queries return 0, -1, null or an empty string, and the load and record
/// methods do nothing. SetFramesAcync never calls onFinish.
/// </summary>
public class EmptyTrackingModelImplementation : TrackingModel, IDisposable
{
	public Track ProjectPresentTrack => null;

	public MemoryStream Preview => null;

	public Texture2D PreviewAsTexture => null;

	public IEnumerator GetFullSizePreview(Action<Texture2D> handler)
	{
		yield break;
	}

	public bool isLoaded { get; private set; }

	public string Name { get; set; }

	public string SoundFileName { get; set; }

	public string SoundFilePath { get; set; }

	public IEnumerator MakePreview(Action<bool> success)
	{
		// Yields once and never calls success.
		yield return null;
	}

	public double Timer => 0.0;

	public int FramesCount => 0;

	public string GetFramesAsJSON(string SoundForPlay)
	{
		return string.Empty;
	}

	public void SetFrames(Track presentTrack)
	{
	}

	public void SetFramesAcync(Track presentTrack, Action onFinish)
	{
	}

	public int GetFrameNumber(double time)
	{
		return -1;
	}

	public Frame GetFrame(int frameNumber)
	{
		return null;
	}

	public Frame GetFrame(double time)
	{
		return null;
	}

	public List<Frame> GetFrames()
	{
		return null;
	}

	public Frame CalculateFrame(double time)
	{
		return null;
	}

	public void AddFrame(double framerate)
	{
	}

	public void Dispose()
	{
	}
}
