/// <summary>
/// Transition hooks called by the state machine; each does nothing unless a subclass overrides it.
/// </summary>
public abstract class TrackingActions
{
	public virtual void OnPlay()
	{
	}

	public virtual void OnStop()
	{
	}

	public virtual void OnPause()
	{
	}

	public virtual void OnRewind(float rewindTo)
	{
	}

	public virtual void OnRecord()
	{
	}

	public virtual void OnLeavingRecord()
	{
	}
}
