/*
 * Records touch input as per-finger sequences while enabled. A Began touch opens a list that is
 * kept both in currentSequences, keyed by finger, and in sequences, which keeps every list after
 * it ends. Other phases append to the finger's open list, and Ended or Canceled also closes it.
 * Any exception during recording is logged and that touch is dropped.
 */
using UnityEngine;

using System;
using System.Collections.Generic;
using LitJson;

public class TouchListener : MonoBehaviour
{
    private IDictionary<int, IList<TouchInput.Touch>> currentSequences = new Dictionary<int, IList<TouchInput.Touch>>(vim.IntComparer.Instance);
    private IList<IList<TouchInput.Touch>> sequences = new List<IList<TouchInput.Touch>>();

    public Color[] fingerColors;
    public bool drawTouches;
    public string dataPath = string.Empty;

    public void OnEnable()
    {
        Events.Subscribe<TouchEvent>(OnTouch);
    }

    public void OnDisable()
    {
        Events.Unsubscribe<TouchEvent>(OnTouch);
    }

    private void OnTouch(TouchEvent e)
    {
        var touch = e.touch;

        try
        {
            if(touch.phase == TouchPhase.Began) // touch began!
            {
                NewSequence(touch);
            }
            else if(touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
            {
                EndSequence(touch);
            }
            else
            {
                UpdateSequence(touch);
            }
        }
        catch(Exception er)
        {
            DebugConsole.Log("{0}", er);
        }
    }

    private void NewSequence(TouchInput.Touch touch)
    {
        // A Began for a finger with an open sequence is ignored, so the earlier sequence
        // continues.
        if(currentSequences.ContainsKey(touch.fingerId))
            return;

        var list = new List<TouchInput.Touch>();
        list.Add(touch);

        currentSequences.Add(touch.fingerId, list);
        this.sequences.Add(list);
    }

    private void EndSequence(TouchInput.Touch touch)
    {
        IList<TouchInput.Touch> list = null;

        if(currentSequences.TryGetValue(touch.fingerId, out list))
        {
            list.Add(touch);
            currentSequences.Remove(touch.fingerId);
        }
    }

    private void UpdateSequence(TouchInput.Touch touch)
    {
        IList<TouchInput.Touch> list = null;

        // Touches of fingers without an open sequence are dropped.
        if(currentSequences.TryGetValue(touch.fingerId, out list))
            list.Add(touch);
    }

    /// <summary>
    /// Drops both finished and open sequences, so later touches of a finger still down are dropped
    /// until it begins again.
    /// </summary>
    public void ClearData()
    {
        this.sequences.Clear();
        this.currentSequences.Clear();
    }
}
