using System;
using System.Collections;
using iGUI;
using UnityEngine;

/// <summary>
/// The tutorial video of a screen: shows the preview picture of the video (downloaded from
/// PreviewUrl) and keeps the play state of the video at MovieUrl: Refresh starts it, Play pauses
/// and resumes it, Stop stops it. Decoding the video frames is left to the engine's movie player
/// (not part of this program), so the picture stays the preview.
/// </summary>
[RequireComponent(typeof(iGUIImage))]
public sealed class MovieElement : MonoBehaviour
{
	public event Action OnMoviewChanged;
	public event Action OnPlayed;
	public event Action OnPaused;
	public event Action OnStopped;

	private string movieUrl;
	private bool isPlaying;
	private bool isStarted;

	public string PreviewUrl { get; set; }

	public string MovieUrl
	{
		get { return movieUrl; }
		set
		{
			if (movieUrl == value)
				return;
			Stop();
			movieUrl = value;
			if (OnMoviewChanged != null)
				OnMoviewChanged();
		}
	}

	/// <summary>
	/// Loads the preview and starts the movie from its beginning.
	/// </summary>
	public void Refresh()
	{
		StopAllCoroutines();
		if (!string.IsNullOrEmpty(PreviewUrl))
			StartCoroutine(LoadPreview(PreviewUrl));
		if (string.IsNullOrEmpty(movieUrl))
			return;
		isStarted = true;
		isPlaying = true;
		if (OnPlayed != null)
			OnPlayed();
	}

	/// <summary>
	/// Pauses a playing movie and resumes a paused one.
	/// </summary>
	public void Play()
	{
		if (!isStarted)
		{
			Refresh();
			return;
		}
		isPlaying = !isPlaying;
		if (isPlaying)
		{
			if (OnPlayed != null)
				OnPlayed();
		}
		else if (OnPaused != null)
		{
			OnPaused();
		}
	}

	public void Stop()
	{
		if (!isStarted)
			return;
		isStarted = false;
		isPlaying = false;
		if (OnStopped != null)
			OnStopped();
	}

	private IEnumerator LoadPreview(string url)
	{
		using (var www = new WWW(url))
		{
			yield return www;
			if (!string.IsNullOrEmpty(www.error) || url != PreviewUrl)
				yield break;
			GetComponent<iGUIImage>().image = www.texture;
		}
	}
}
