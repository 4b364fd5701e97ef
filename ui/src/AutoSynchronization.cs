/*
 * Hooks each project loaded through the project opener so that its change notifications, other
 * than NONE, are queued onto the Unity dispatcher instead of being handled inside the raising
 * call. Unloading the project removes the hook again.
 */
using ralveto;
using UnityEngine;
using application.logic;
using vim;
using aux;

/// <summary>
/// Auto synchronization
/// </summary>
public class AutoSynchronization: MonoBehaviour
{
	void OnEnable ()
	{
		// Without the opener there is nothing to subscribe to, so the unload event is skipped as
		// well. OnDisable makes the same test, so subscribe and unsubscribe stay paired.
		if (ProjectOpener.Instance == null)
			return;
		ProjectOpener.Instance.AfterLoad += ProjectLoaded;
        LoadedProject.OnProjectWillUnloaded += ProjectUnLoaded;
    }

	void OnDisable ()
	{
		if (ProjectOpener.Instance == null)
			return;
		ProjectOpener.Instance.AfterLoad -= ProjectLoaded;
        LoadedProject.OnProjectWillUnloaded -= ProjectUnLoaded;
    }

	private void ProjectLoaded (Project project)
	{
		if (project == null)
			return;
		project.ProjectChanged += ProjectChangedAsync;
	}

	private void ProjectUnLoaded (Project project, bool onApplicatioQuit)
	{
		if (project == null)
			return;
		project.ProjectChanged -= ProjectChangedAsync;
	}
	
	/// <summary>
	/// Runs in whatever context raises ProjectChanged. NONE is filtered out here, so no empty work
	/// is queued on the dispatcher.
	/// </summary>
	void ProjectChangedAsync (Project.ChangesFlags flags)
	{
		if (flags == Project.ChangesFlags.NONE)
			return;
		UnityDispatcher.BeginInvoke (()=> ProjectChanged (flags));//delay is very important for the complex project
	}

	void ProjectChanged (Project.ChangesFlags flags)
	{
		if (flags == Project.ChangesFlags.NONE || LoadedProject.Instance == null)
			return;
	}
}
