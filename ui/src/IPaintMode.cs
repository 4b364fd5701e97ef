/*
 * Paint mode contract: enter, exit with a done flag and callback, cursor setup, and done, cancel
 * and cursor-refresh events.
 */
using System;

public interface IPaintMode
{
	event Action onDone;

	event Action onCancel;

	event Action refreshMyCursor;

	void EnterMode();

	void ExitMode(bool done, Action onExit);

	void SetCursor();
}
