/*
 * Ties a track model to a player view and the 3D camera. The view's play, pause, stop, close and
 * rewind events go to TrackingFSM, which calls the OnPlay to OnLeavingRecord actions here, and
 * those set isPlaying or isRecording. Each Update either samples the camera into the model at
 * fixed steps while recording, or advances playbackTime and poses the camera from the model while
 * playing, with the AudioSource kept at the same time.
 */
using UnityEngine;

/// <summary>
/// Presenter of the video tracks: drives the track state machine (TrackingFSM) from the connected
/// player view, moves the 3D camera along the loaded track while playing (with its sound), and
/// records the camera into a new track model every framerate seconds while recording.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public sealed class TrackingPresenter : MonoBehaviour
{
	/// <summary>
	/// Seconds between two recorded frames.
	/// </summary>
	public double framerate = 0.04;

	private TrackingFSM fsm;
	private TrackingViewPlayer player;
	private readonly OGGMaker sound = new OGGMaker();
	private TrackingModel model;
	private bool isPlaying;
	private bool isRecording;
	/// <summary>
	/// Seconds into the loaded track; OnRewind and Update keep it between 0 and model.Timer.
	/// </summary>
	private double playbackTime;
	private double recordTime;
	/// <summary>
	/// Track time of the next frame to record; it moves on by framerate.
	/// </summary>
	private double nextFrameTime;

	public TrackingModel Model
	{
		get { return model; }
		set
		{
			if (model == value)
				return;
			// A running playback or recording is stopped through the state machine before the old
			// model is disposed.
			if (isPlaying || isRecording)
				fsm.Stop();
			if (model != null)
				model.Dispose();
			model = value;
		}
	}

	private void Awake()
	{
		fsm = new TrackingFSM(this);
	}

	public void ConnectPlayer(TrackingViewPlayer view)
	{
		if (player == view)
			return;
		DisconnectPlayer();
		player = view;
		player.OnPlay += fsm.Play;
		player.OnPause += fsm.Pause;
		player.OnStop += fsm.Stop;
		player.OnClose += fsm.Stop;
		player.OnRewind += fsm.Rewind;
	}

	public void DisconnectPlayer()
	{
		if (player == null)
			return;
		player.OnPlay -= fsm.Play;
		player.OnPause -= fsm.Pause;
		player.OnStop -= fsm.Stop;
		player.OnClose -= fsm.Stop;
		player.OnRewind -= fsm.Rewind;
		player = null;
		if (isPlaying)
			fsm.Stop();
	}

	/// <summary>
	/// Decodes and plays the sound of the loaded track (if it has one) from the start.
	/// </summary>
	public void ConnectSound()
	{
		if (model == null || string.IsNullOrEmpty(model.SoundFilePath))
			return;
		sound.DecodeAudio(model.SoundFilePath, this);
		var source = GetComponent<AudioSource>();
		if (source != null && !isPlaying)
			source.Stop();
	}

	#region TrackingFSM actions
	public void OnPlay()
	{
		if (model == null || !model.isLoaded)
			return;
		// A track that has played to its end restarts from 0.
		if (playbackTime >= model.Timer)
			playbackTime = 0;
		isPlaying = true;
		var source = GetComponent<AudioSource>();
		if (source != null && source.clip != null)
		{
			// The sound starts at the track time, so a resumed or rewound playback stays in step
			// with the camera.
			source.time = (float)playbackTime;
			source.Play();
		}
	}

	public void OnPause()
	{
		isPlaying = false;
		var source = GetComponent<AudioSource>();
		if (source != null)
			source.Pause();
	}

	public void OnStop()
	{
		isPlaying = false;
		playbackTime = 0;
		var source = GetComponent<AudioSource>();
		if (source != null)
			source.Stop();
		if (player != null)
		{
			player.PlaybackTime = 0;
			player.RemainTime = model == null ? 0 : model.Timer;
		}
	}

	public void OnRewind(float rewindTo)
	{
		if (model == null)
			return;
		// For example, rewindTo 12 on a 10 s track gives 10, and a negative value gives 0.
		playbackTime = Mathf.Clamp(rewindTo, 0, (float)model.Timer);
		ShowFrame(playbackTime);
		var source = GetComponent<AudioSource>();
		if (source != null && source.clip != null)
			source.time = (float)playbackTime;
	}

	public void OnRecord()
	{
		Model = new TrackingModelImplementation();
		isRecording = true;
		recordTime = 0;
		nextFrameTime = 0;
	}

	public void OnLeavingRecord()
	{
		isRecording = false;
	}
	#endregion

	private void ShowFrame(double time)
	{
		// Uses the interpolated frame when the model gives one, else its stored frame; with
		// neither, nothing is shown.
		var frame = model.CalculateFrame(time) ?? model.GetFrame(time);
		if (frame == null)
			return;
		// A zero or negative FOV leaves the camera's field of view unchanged.
		if (frame.FOV > 0 && aux.UnityHelpers.Camera3d != null)
			aux.UnityHelpers.Camera3d.fieldOfView = frame.FOV;
		aux.UnityHelpers.SetCameraTransformation(frame.CamPos, frame.Forward, frame.Up, false);
		if (player != null)
		{
			player.PlaybackTime = time;
			player.RemainTime = System.Math.Max(0, model.Timer - time);
		}
	}

	private void Update()
	{
		if (isRecording && model != null)
		{
			recordTime += Time.deltaTime;
			// Catches up on every step passed in this frame: with framerate 0.04 and a first
			// deltaTime of 0.1, frames at 0, 0.04 and 0.08 are added and the next is due at 0.12.
			while (recordTime >= nextFrameTime)
			{
				model.AddFrame(nextFrameTime);
				nextFrameTime += framerate;
			}
		}

		if (!isPlaying || model == null)
			return;
		playbackTime += Time.deltaTime;
		// At the end, the last frame is shown at exactly model.Timer, the state machine stops, and
		// the view that was connected is told that playback finished.
		if (playbackTime >= model.Timer)
		{
			playbackTime = model.Timer;
			ShowFrame(playbackTime);
			var finished = player;
			fsm.Stop();
			if (finished != null)
			{
				finished.Play = false;
				finished.OnPlayFinished();
			}
			return;
		}
		ShowFrame(playbackTime);
	}
}
