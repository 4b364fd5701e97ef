/*
 * Player view contract exposing visibility, play state, playback and remaining time, and close,
 * play, stop, pause and float-carrying rewind events.
 */
using System;

public interface TrackingViewPlayer
{
	event Action OnClose;

	event Action OnPlay;

	event Action OnStop;

	event Action OnPause;

	event Action<float> OnRewind;

	bool Visible { get; set; }

	bool Play { get; set; }

	void OnPlayFinished();

	void SetPlay(bool value);

	double PlaybackTime { get; set; }

	double RemainTime { get; set; }
}
