/*
 * Recorder view contract: visibility, record time, UI refresh, and close, record and stop events.
 */
using System;

public interface TrackingViewRecorder
{
	event Action OnClose;

	event Action OnRecord;

	event Action OnStop;

	bool Visible { get; set; }

	double RecordTime { get; set; }

	void RefreshUI();
}
