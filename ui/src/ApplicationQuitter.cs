/*
 * Intercepts quitting in Unity Windows and macOS players. When the loaded project asks to sync on
 * quit, the quit is cancelled and the user chooses whether to sync before the app exits. Otherwise
 * OnQuit is raised to its subscribers.
 */
using System;
using UnityEngine;

using aux;

public class ApplicationQuitter : MonoBehaviour
{
    public static ApplicationQuitter Instance { get { return aux.Singleton<ApplicationQuitter>.Instance; } }
    private Action onQuit = null;
    public event Action OnQuit
    {
        add
        {
            // Lock-free add: the loop retries until the compare-exchange finds onQuit unchanged
            // since it was read, so handlers added or removed at the same time are not lost.
            Action handler = onQuit;
            Action expected;
            do
            {
                expected = handler;
                handler = System.Threading.Interlocked.CompareExchange(ref onQuit, (Action) Delegate.Combine(expected, value), handler);
            }
            while (handler != expected);
        }
        remove
        {
            Action handler = onQuit;
            Action expected;
            do
            {
                expected = handler;
                handler = System.Threading.Interlocked.CompareExchange(ref onQuit, (Action) Delegate.Remove(expected, value), handler);
            }
            while (handler != expected);
        }
    }
    /// <summary>
    /// Set right before the code's own Application.Quit, so the following OnApplicationQuit skips
    /// the prompt and raises OnQuit instead.
    /// </summary>
    private bool calledQuit = false;

    private void OnApplicationQuit()
    {

        var win = (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.OSXPlayer);
        var autoAnswer = LoadedProject.IsSyncProjectOnApplicationQuit;

        if (!calledQuit && win && autoAnswer)
        {
            // The app exits later through CallAppQuit, either directly or when SyncProjectOnQuit
            // calls it back.
            Application.CancelQuit();

            bool Answer(bool sync)
            {
                if (sync)
                    ProjectOpener.Instance.SyncProjectOnQuit(CallAppQuit);
                else
                    CallAppQuit();
                return false;
            }

            var question = string.Format(UserText.QuestionSaveProjetChanges, LoadedProject.Instance.Title);
            Trace.Confirmation(question, UserText.Sync, UserText.DontSync, Answer);
        }
        else if (onQuit != null)
        {
            onQuit();
        }
    }

    private void CallAppQuit()
    {
        calledQuit = true;
        Application.Quit();
    }
}
