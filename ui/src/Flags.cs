/*
 * A fixed-size list of boolean flags whose combined State is decided by each subclass: all true,
 * any true, or all false. Set changes one flag and raises OnStateChanged only when the combined
 * State really changes and silent is false. Indices out of range are logged and ignored, and Get
 * returns false for them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class Flags
{
    public abstract bool State { get; }

    protected List<bool> flags;
    /// <summary>
    /// Starts with an empty delegate, so changed can be invoked without a null check.
    /// </summary>
    event Action<bool> changed = delegate { };

    public Flags(int count)
    {
        flags = new List<bool>(count);
        for (int i=0; i<count; i++)
            flags.Add(false);
    }

    public Flags(params bool[] list)
    {
        flags = new List<bool>(list);
    }

    public event Action<bool> OnStateChanged
    {
        add { changed += value; }
        remove { changed -= value; }
    }

    public void Set(int flagNum, bool flag, bool silent = false)
    {
        if (flagNum >= 0 && flagNum < flags.Count)
        {
            // Example with FlagsAnyTrue over [false, false]: setting index 0 to true turns State
            // from false to true and fires; setting index 1 to true afterwards fires nothing.
            bool s = State;
            flags[flagNum] = flag;
            bool newState = State;

            if (!silent && s != newState)
                changed(newState);
        }
        else
            Debug.LogError("flag out of range " + flagNum + " " + flags.Count);
    }

    public bool Get(int flagNum)
    {
        if (flagNum >= 0 && flagNum < flags.Count)
            return flags[flagNum];
        Debug.LogError("flag out of range " + flagNum + " " + flags.Count);
        return false;
    }
}

public class FlagsAllTrue : Flags
{
    public FlagsAllTrue(int count) : base(count) { }
    public FlagsAllTrue(params bool[] list) : base(list) { }

    public override bool State
    {
        get
        {
            // With zero flags this returns true; FlagsAllFalse also returns true and FlagsAnyTrue
            // returns false.
            for (int i=0; i<flags.Count; i++)
                if (!flags[i])
                    return false;
            return true;
        }
    }
}

public class FlagsAnyTrue : Flags
{
    public FlagsAnyTrue(int count) : base(count) { }
    public FlagsAnyTrue(params bool[] list) : base(list) { }

    public override bool State
    {
        get
        {
            for (int i=0; i<flags.Count; i++)
                if (flags[i])
                    return true;
            return false;
        }
    }
}

public class FlagsAllFalse : Flags
{
    public FlagsAllFalse(int count) : base(count) { }
    public FlagsAllFalse(params bool[] list) : base(list) { }

    public override bool State
    {
        get
        {
            for (int i=0; i<flags.Count; i++)
                if (flags[i])
                    return false;
            return true;
        }
    }
}
