/*
 * Declares one serializable, non-generic UnityEvent subclass for each OSC argument type, plus one
 * for a whole OscMessage. Unity's serializer and Inspector need a concrete type, so these
 * subclasses let events with those payloads be stored and wired up in the editor.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace OscSimpl {
    // Types of events
    [Serializable]
    public class OscIntEvent : UnityEvent<int> { }

    [Serializable]
    public class OscFloatEvent : UnityEvent<float> { }

    [Serializable]
    public class OscStringEvent : UnityEvent<string> { }

    [Serializable]
    public class OscBlobEvent : UnityEvent<byte[]> { }

    [Serializable]
    public class OscColorEvent : UnityEvent<Color32> { }

    [Serializable]
    public class OscLongEvent : UnityEvent<long> { }

    [Serializable]
    public class OscDoubleEvent : UnityEvent<double> { }

    [Serializable]
    public class OscTimeTagEvent : UnityEvent<OscTimeTag> { }

    [Serializable]
    public class OscCharEvent : UnityEvent<char> { }

    [Serializable]
    public class OscBoolEvent : UnityEvent<bool> { }

    [Serializable]
    public class OscMessageEvent : UnityEvent<OscMessage> { }
}
