/// <summary>
/// Playing state: Rewind first pauses, which moves to Paused, then rewinds. Pause and Stop call
/// their hooks and switch state. Record and Play throw.
/// </summary>
public class Playing : State
{
	public override string StateName()
	{
		return "Playing";
	}

	public override void Rewind(TrackingFSM name, float rewindTo)
	{
		Pause(name);
		name.OnRewind(rewindTo);
	}

	public override void Pause(TrackingFSM name)
	{
		name.OnPause();
		name.SetState(name.GetItsPausedState());
	}

	public override void Stop(TrackingFSM name)
	{
		name.OnStop();
		name.SetState(name.GetItsStoppedState());
	}
}
