/*
 * Exports tracking models to video files one at a time through AVIMaker. AddMovie2Export pushes a
 * track onto a stack, so the most recent request runs first, and opens a session. LateUpdate pops
 * the next track whenever no export is running and ends the session once the stack is empty in
 * Waiting state. Export opens the encoder and switches scene and camera into video mode, while
 * ExportTask steps the model's timer, renders the camera offscreen at each step and feeds BGR
 * bytes to the encoder. exportCount and errorCount accumulate across all tracks of a session and
 * are reported through OnEndExportMovie.
 */
using UnityEngine;
using System;
using System.Collections;
using aux;
using System.Collections.Generic;
using static settings.Paramerters;

public class VideoTrackExporter : MonoBehaviour
{
	public static VideoTrackExporter Instance { get { return aux.Singleton<VideoTrackExporter>.Instance; } }
	/// <summary>
	/// IDLE means no session; Start means a session is open but no track has begun; Exporting
	/// covers one running track; Waiting follows each finished or failed track.
	/// </summary>
	public enum State
	{
		IDLE,
		Exporting,
		Start,
		Waiting,
	}

	public State state;
	
	public event Action OnStartExportMovie = delegate {};
	public event Action<bool, int, int> OnEndExportMovie = delegate {};
	public event Action<TrackingModel, float> OnExportProgressChange = delegate {};

	private const float aviAspect = 16f / 9f;
	private bool exporting;
	private bool needExport;
	private int exportCount;
	private int errorCount;

	private TrackToExport currentExportingTrack;
    
	private AVIMaker aviMaker;
    
	readonly Stack<TrackToExport> tracksExport = new Stack<TrackToExport>();

	class TrackToExport
	{
		public TrackToExport(string path, TrackingModel model)
		{
			this.PathExport = path;
			this.Model = model;
		}

		public string PathExport { get; private set; }

		public TrackingModel Model { get; private set; }
	}

	int aviWidth = 320;
	int aviHeight = 240;

	double framerate = .04;

	void Awake()
	{
		this.state = State.IDLE;

		// Subscribing lets later resolution changes apply to the next capture, and the direct call
		// replaces the 320x240 initial size at once.
		Singleton<SettingsService>.Instance.CurrentSettings.VideoResulutionChanged += this.ChangeResolution;
		this.ChangeResolution(Singleton<SettingsService>.Instance.CurrentSettings.VideoResolution);
		// The frame step is copied from TrackingPresenter only here.
		this.framerate = Singleton<TrackingPresenter>.Instance.framerate;
	}
	
	void LateUpdate()
	{
		if (this.state == State.IDLE)
			return;

		// Each call starts at most one track, and only outside Exporting. In Start state with an
		// empty stack nothing happens until a track is added, since only Waiting ends the session.
		if (this.state != State.Exporting && this.tracksExport.Count > 0)
			StartCoroutine(this.Export(this.tracksExport.Pop()));
		else if (this.tracksExport.Count == 0 && this.state == State.Waiting)
			this.Stop();
	}

    public void AddMovie2Export(string exportPath, TrackingModel model)
	{
		DebugConsole.Log("added to export: " + model.Name + " State " + state);
        tracksExport.Push(new TrackToExport(exportPath, model));
        // Only the first track of a session opens it; later ones just join the stack.
        if (state == State.IDLE)
			this.OnStart();
	}

	public void StartExport()
	{
		OnStart();
	}
	
	private void OnStart()
	{
		// A start while a session is already open keeps the counters intact.
		if (state != State.IDLE)
			return;

		DebugConsole.Log("Start Exporting");
		state = State.Start;

		exportCount = 0;
		errorCount = 0;

		OnStartExportMovie();
	}

	public void StopExport()
	{
		// Stopping the coroutines first keeps a running export from using aviMaker while Stop
		// closes it; the stack is cleared so LateUpdate starts nothing new.
		StopAllCoroutines();
		tracksExport.Clear();
		this.Stop();
	}

	private void Stop()
	{
		DebugConsole.Log("Stop Exporting");

		state = State.IDLE;
		

		// The end event fires before the encoder is closed and the camera and scene are restored.
		var hasErrors = errorCount > 0;
		OnEndExportMovie(hasErrors, exportCount, errorCount);

		if (aviMaker != null)
		{
			

			aviMaker.CloseAvi();
			aviMaker = null;
		}



		if(UnityHelpers.Camera3d != null)
		{
			UnityHelpers.Camera3d.ResetAspect();
		}

		if(SceneBuilder2.Instance != null)
		{
			SceneBuilder2.Instance.IsAviMode = false;
		}

		// currentExportingTrack is set only while a track runs, so this deletes just the partial
		// file of an interrupted export; finished and failed tracks have already cleared it.
		if(currentExportingTrack != null)
		{
			if (System.IO.File.Exists(currentExportingTrack.PathExport))
			{
				System.IO.File.Delete(currentExportingTrack.PathExport);
			}

			currentExportingTrack = null;
		}
	}

	#region Export

	IEnumerator Export(TrackToExport trackToExport)
	{
		currentExportingTrack = trackToExport;

		state = State.Exporting;
		TurnOffSound(trackToExport.Model);

		aviMaker = null;
		var aviInited = false;
		try
		{
			var path = trackToExport.PathExport;
			var model = trackToExport.Model;
			
			// The bit rate is eight bits per pixel, so 1280x720 gives 7,372,800.
			aviMaker = new AVIMaker(aviWidth, aviHeight, aviWidth * aviHeight * 8, path, model.SoundFilePath);
			aviInited = aviMaker.Init();
			
		}
		catch (Exception e)
		{
			DebugConsole.LogError("Avi was not able to create: " + e);
		}

		// A failed Init or a constructor exception counts as one error and the queue moves on.
		if(!aviInited)
		{
			if (aviMaker != null)
				aviMaker.CloseAvi();
			aviMaker = null;
			state = State.Waiting;
			errorCount++;

			currentExportingTrack = null;
			yield break;
		}

		if(SceneBuilder2.Instance != null)
		{
			SceneBuilder2.Instance.IsAviMode = true;
		}

		if(UnityHelpers.Camera3d != null)
		{
			UnityHelpers.Camera3d.aspect = aviAspect;
		}

		yield return StartCoroutine(ExportTask(trackToExport.Model));
		
		if (aviMaker != null)
		{
			aviMaker.CloseAvi();
			aviMaker = null;
		}

		// The track counts as exported even when ExportTask also counted an error for it, so one
		// faulty track raises both counters by one.
		exportCount++;
		state = State.Waiting;
		currentExportingTrack = null;
	}

	IEnumerator ExportTask(TrackingModel model)
    {
        yield return new WaitForEndOfFrame();

        if (UnityHelpers.Camera3d == null) {
			yield return new WaitForEndOfFrame();
        }

        var errorInExporing = false;

		// The timer steps by framerate up to and including model.Timer, one step per rendered
		// Unity frame. For example, Timer 1.0 with framerate 0.04 gives 0, 0.04, 0.08 and so on
		// while not above 1.0, so export speed follows rendering rather than wall time.
		for (double timer = 0.0f; timer <= model.Timer; )
		{
			if (aviMaker == null)
				break;

			Frame playingFrame = null;
			try
			{
				playingFrame = model.CalculateFrame(timer);
			}
			catch (Exception ex)
			{
				DebugConsole.LogError("Error while exporting video: {0}", ex);
				errorInExporing = true;
			}

			// A frame that failed to calculate is skipped, yet progress still advances.
			if (playingFrame != null)
			{
				// A non-positive FOV leaves the field of view unchanged.
				if (playingFrame.FOV > 0 && Singleton<AdvancedCamera>.Instance.controlledCamera != null)
				{
					Singleton<AdvancedCamera>.Instance.controlledCamera.fieldOfView = playingFrame.FOV;
				}

				UnityHelpers.SetCameraTransformation(playingFrame.CamPos, playingFrame.Forward, playingFrame.Up);

				// If the scene is not yet ready for video mode, one more end-of-frame wait is made
				// before capturing.
				if(SceneBuilder2.Instance != null && !SceneBuilder2.Instance.IsAviModeFrameReady)
				{
					yield return new WaitForEndOfFrame();
				}

				try
				{
					errorInExporing |= !AddAviFrame();
				}
				catch (Exception ex)
				{
					DebugConsole.LogError("Error while exporting video: {0}", ex);
					errorInExporing = true;
				}
			}

			OnExportProgressChange(model, (float)(timer / model.Timer));
			
			yield return null;

			timer += this.framerate;
		}

		// Any frame error marks the whole track as a single error.
		if (errorInExporing)
		{
			errorCount++;
		}
		
		if(UnityHelpers.Camera3d != null)
		{
			UnityHelpers.Camera3d.ResetAspect();
		}

		if(SceneBuilder2.Instance != null)
		{
			SceneBuilder2.Instance.IsAviMode = false;
		}
    }
    

    /// <summary>
    /// Renders the 3D camera into a temporary render texture of the export size, then reads it back
    /// as RGB24 through ReadPixels, which copies from the active render texture. It restores the
    /// camera target and releases the texture before encoding. Returns false when there is no
    /// camera or encoder, or when AVIMaker rejects the frame.
    /// </summary>
    private bool AddAviFrame()
    {
	    var rt = RenderTexture.GetTemporary(aviWidth,aviHeight);
	    RenderTexture.active = rt;
		
		if (UnityHelpers.Camera3d == null)
			return false;

		if (aviMaker == null)
			return false;
		
		var _old = RenderTexture.active;
		var old = UnityHelpers.Camera3d.targetTexture;
		UnityHelpers.Camera3d.targetTexture = rt;
		UnityHelpers.Camera3d.Render();
		
		Texture2D tempTex = new Texture2D(aviWidth, aviHeight, TextureFormat.RGB24, false);
		tempTex.ReadPixels(new Rect(0, 0, aviWidth, aviHeight), 0, 0);
		tempTex.Apply();
		
		UnityHelpers.Camera3d.targetTexture = old;
		RenderTexture.active = _old;
		
		RenderTexture.ReleaseTemporary(rt);
		
		var aviC = this.EncodeColor(tempTex.GetPixels(), aviWidth, aviHeight);
		UnityEngine.Object.DestroyImmediate(tempTex);

		var ret = aviMaker.AddFrame(aviC);
        if (!ret)
        {
            DebugConsole.LogError("Unable to add a frame into the AVI file");
        }
        return ret;
    }

	/// <summary>
	/// Encodes the color.
	/// </summary>
	/// <param name="colors">Colors.</param>
	/// <param name="width">Width.</param>
	/// <param name="height">Height.</param>
	byte[] EncodeColor(Color[] colors, int width, int height) {
		byte[] bytes = new byte[width*height*3];
		int j=0;
		// Rows are written from the last row of colors back to the first, and Unity's GetPixels
		// lists rows from the bottom, so output starts at the top row in B, G, R order. For a 2x2
		// image the order is colors[2], colors[3], colors[0], colors[1]. A channel of 0.5 becomes
		// 127 because the cast truncates. The array is width*height*3 bytes, matching AVIMaker's
		// buffer for the same size.
		for (int i= height-1; i >= 0; i--) {
			for (int k=0; k < width; k++) {
				Color col = colors[i*width+k];
				bytes[j] = (byte)(255.0f * col.b);
				bytes[j+1] =(byte)(255.0f * col.g);
				bytes[j+2] =(byte)(255.0f * col.r);
				j+=3;
			}
		}
		return bytes;
	}

	#endregion
	private void TurnOffSound(TrackingModel model)
	{
		// Stops and rewinds the AudioSource on this object, if any, before a track is exported.
		if (this.GetComponent<AudioSource>() != null)
		{
			if (this.GetComponent<AudioSource>().isPlaying)
				this.GetComponent<AudioSource>().Stop();

			this.GetComponent<AudioSource>().time = 0;
		}
	}

	private void ChangeResolution(VideoResolutionEnum value)
	{
		DebugConsole.Log("VideoTrackExporter - change resolution: {0}", value);

		// P360 and any unknown value fall back to 640x360; every size here is close to the 16:9
		// aspect set on the camera during export.
		switch (value)
        {
			case VideoResolutionEnum.P480:
				this.aviHeight = 480;
				this.aviWidth = 854;
				break;
			
			case VideoResolutionEnum.P540:
				this.aviHeight = 540;
				this.aviWidth = 960;
				break;

			case VideoResolutionEnum.P720:
				this.aviHeight = 720;
				this.aviWidth = 1280;
				break;
			case VideoResolutionEnum.P1080:
				this.aviHeight = 1080;
				this.aviWidth = 1920;
				break;
			case VideoResolutionEnum.P360:
			default:
				this.aviHeight = 360;
				this.aviWidth = 640;
				break;
		}
	}
}
