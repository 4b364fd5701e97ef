/// <summary>
/// Recording state: Stop calls OnLeavingRecord, then OnStop, then moves to Stopped. Record behaves
/// exactly like Stop.
/// </summary>
public class Recording : State
{
	public override string StateName()
	{
		return "Recording";
	}

	public override void Stop(TrackingFSM name)
	{
		name.OnLeavingRecord();
		name.OnStop();
		name.SetState(name.GetItsStoppedState());
	}

	public override void Record(TrackingFSM name)
	{
		Stop(name);
	}
}
