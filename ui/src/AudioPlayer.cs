/*
 * Plays the screenshot clip, the new-message clip or any other clip through the AudioSource on the
 * same GameObject, doing nothing or logging a warning when that source is missing.
 */
using UnityEngine;
public class AudioPlayer : MonoBehaviour
{
    [SerializeField]
    AudioClip audioTakeScreenshot;
    [SerializeField]
    AudioClip audioNewMessage;

    /// <summary>
    /// Reads null when there is no AudioSource; setting the clip the source already has is skipped.
    /// </summary>
    public AudioClip Clip
    {
        get
        {
            return GetComponent<AudioSource>() ? GetComponent<AudioSource>().clip : null;
        }
        set
        {
            if (GetComponent<AudioSource>() == null || GetComponent<AudioSource>().clip == value)
                return;
            GetComponent<AudioSource>().clip = value;
        }
    }

    public void Play(AudioClip clip)
    {
        // A null clip or a missing source only logs a warning; otherwise the clip is assigned and
        // playback starts.
        if (clip != null && GetComponent<AudioSource>() != null)
        {
            this.Clip = clip;
            GetComponent<AudioSource>().Play();
        }
        else
        {
            Debug.LogWarning("something is wrong with the sound or player");
        }
    }

    public void Stop()
    {
        if (GetComponent<AudioSource>() == null)
            return;
        GetComponent<AudioSource>().Stop();
        // Clearing the clip makes Clip read null after stopping.
        GetComponent<AudioSource>().clip = null;
    }

    public void Pause()
    {
        if (GetComponent<AudioSource>() == null)
            return;
        GetComponent<AudioSource>().Pause();
    }

    public void PlayScreenShot()
    {
        Play(audioTakeScreenshot);
    }

    public void PlayNewMessage()
    {
        Play(audioNewMessage);
    }
}
