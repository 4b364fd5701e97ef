/// <summary>
/// Stopped state: Record moves to Recording and Play moves to Playing. Rewind and Stop call their
/// hooks but stay in Stopped. Pause is not overridden and throws.
/// </summary>
public class Stopped : State
{
	public override string StateName()
	{
		return "Stopped";
	}

	public override void Record(TrackingFSM name)
	{
		name.OnRecord();
		name.SetState(name.GetItsRecordingState());
	}

	public override void Play(TrackingFSM name)
	{
		name.OnPlay();
		name.SetState(name.GetItsPlayingState());
	}

	public override void Rewind(TrackingFSM name, float rewindTo)
	{
		name.OnRewind(rewindTo);
	}

	public override void Stop(TrackingFSM name)
	{
		name.OnStop();
	}
}
