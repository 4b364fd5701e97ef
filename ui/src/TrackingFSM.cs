/*
 * Runs the tracking state machine using the state pattern. It creates one Stopped, Paused, Playing
 * and Recording instance and starts in Stopped. Each command is forwarded to the current state,
 * which calls the matching On hooks and picks the next state through SetState. Every hook passes
 * straight to the presenter. Each transition calls its hooks before SetState, except
 * Playing.Rewind, whose OnRewind runs after the switch to Paused.
 */
using aux;

public class TrackingFSM : TrackingActions
{
	private static string itsVersion = "0.1";

	private State itsState;

	private Stopped itsStoppedState;

	private Paused itsPausedState;

	private Playing itsPlayingState;

	private Recording itsRecordingState;

	private TrackingPresenter presenter;

	public TrackingFSM(TrackingPresenter presenter)
	{
		itsStoppedState = new Stopped();
		itsPausedState = new Paused();
		itsPlayingState = new Playing();
		itsRecordingState = new Recording();
		itsState = itsStoppedState;
		this.presenter = presenter;
	}

	public string GetVersion()
	{
		return itsVersion;
	}

	public string GetCurrentStateName()
	{
		return itsState.StateName();
	}

	public State GetCurrentState()
	{
		return itsState;
	}

	public State GetItsStoppedState()
	{
		return itsStoppedState;
	}

	public State GetItsPausedState()
	{
		return itsPausedState;
	}

	public State GetItsPlayingState()
	{
		return itsPlayingState;
	}

	public State GetItsRecordingState()
	{
		return itsRecordingState;
	}

	/// <summary>
	/// Called by the states, which supply the next state themselves; the machine does no checking
	/// of its own.
	/// </summary>
	public void SetState(State value)
	{
		itsState = value;
	}

	public void Record()
	{
		itsState.Record(this);
	}

	public void Pause()
	{
		itsState.Pause(this);
	}

	public void Rewind(float rewindTo)
	{
		itsState.Rewind(this, rewindTo);
	}

	public void Stop()
	{
		itsState.Stop(this);
	}

	public void Play()
	{
		itsState.Play(this);
	}

	public override void OnPlay()
	{
		presenter.OnPlay();
	}

	public override void OnStop()
	{
		presenter.OnStop();
	}

	public override void OnPause()
	{
		presenter.OnPause();
	}

	public override void OnRewind(float rewindTo)
	{
		presenter.OnRewind(rewindTo);
	}

	public override void OnRecord()
	{
		presenter.OnRecord();
	}

	public override void OnLeavingRecord()
	{
		presenter.OnLeavingRecord();
	}
}
