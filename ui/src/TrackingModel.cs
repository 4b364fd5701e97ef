/*
 * Exposes a recorded camera track with its frames, sound file and preview image. Frames are loaded
 * from a project track either synchronously or asynchronously with a completion callback, then
 * looked up by index or time, listed, or extended with AddFrame. Previews come as a stream, a
 * texture, or through coroutines that report by callback. The interface is disposable, so owners
 * dispose of implementers when done.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public interface TrackingModel : IDisposable
{
	ralveto.Project.Track ProjectPresentTrack { get; }

	MemoryStream Preview { get; }

	Texture2D PreviewAsTexture { get; }

	/// <summary>
	/// Coroutine; the full-size image arrives through the handler, not as a return value.
	/// </summary>
	IEnumerator GetFullSizePreview(Action<Texture2D> handler);

	string Name { get; }

	string SoundFileName { get; set; }

	string SoundFilePath { get; }

	int FramesCount { get; }

	string GetFramesAsJSON(string SoundForPlay);

	bool isLoaded { get; }

	void SetFrames(ralveto.Project.Track presentTrack);

	/// <summary>
	/// Asynchronous load; onFinish signals completion, so isLoaded should be read after it runs.
	/// </summary>
	void SetFramesAcync(ralveto.Project.Track presentTrack, Action onFinish);

	Frame CalculateFrame(double time);

	int GetFrameNumber(double time);

	Frame GetFrame(int frameNumber);

	Frame GetFrame(double time);

	List<Frame> GetFrames();

	void AddFrame(double framerate);

	/// <summary>
	/// Coroutine that reports through the callback whether the preview was made.
	/// </summary>
	IEnumerator MakePreview(Action<bool> success);

	double Timer { get; }
}
