/*
 * Exception raised when the current state has no transition for a command.
 */
using System;

public class TrackingFSMError : ApplicationException
{
	private static string message = "Undefined transition from state: {0} with event: {1}.";

	public TrackingFSMError(string theEvent, State state)
		: base(string.Format(message, state.StateName(), theEvent))
	{
	}
}
