/// <summary>
/// Paused state: Stop and Play call their hooks, then move to Stopped or Playing. Rewind calls
/// OnRewind and stays paused. Record and Pause throw.
/// </summary>
public class Paused : State
{
	public override string StateName()
	{
		return "Paused";
	}

	public override void Stop(TrackingFSM name)
	{
		name.OnStop();
		name.SetState(name.GetItsStoppedState());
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
}
