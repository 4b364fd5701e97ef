/// <summary>
/// Base state for the tracking state machine. Every command throws TrackingFSMError unless a
/// subclass overrides it, so only the overridden commands are legal transitions from a given state.
/// </summary>
public abstract class State
{
	public abstract string StateName();

	public virtual void Record(TrackingFSM name)
	{
		throw new TrackingFSMError("Record", name.GetCurrentState());
	}

	public virtual void Pause(TrackingFSM name)
	{
		throw new TrackingFSMError("Pause", name.GetCurrentState());
	}

	public virtual void Rewind(TrackingFSM name, float rewindTo)
	{
		throw new TrackingFSMError("Rewind", name.GetCurrentState());
	}

	public virtual void Stop(TrackingFSM name)
	{
		throw new TrackingFSMError("Stop", name.GetCurrentState());
	}

	public virtual void Play(TrackingFSM name)
	{
		throw new TrackingFSMError("Play", name.GetCurrentState());
	}
}
