// Stand-in for the tweening asset iTween (and its iGUI variant iTweeniGUI): ValueTo tweens a value over frames and calls the
// onstart, onupdate and oncomplete methods by name on the target object; Stop ends the tweens of an object; Hash builds the arguments.
using System;
using System.Collections;
using UnityEngine;

public class iTween : MonoBehaviour
{
	public enum EaseType
	{
		linear,
		easeInQuad,
		easeOutQuad,
		easeInOutQuad
	}

	public enum LoopType
	{
		none,
		loop,
		pingPong
	}

	private object from;
	private object to;
	private float time;
	private float delay;
	private bool ignoreTimeScale;
	private string onStart;
	private string onUpdate;
	private string onComplete;
	private EaseType easeType = EaseType.easeOutQuad;
	private LoopType loopType = LoopType.none;

	private float elapsed;
	private float lastRealtime;
	private bool started;
	private bool stopped;
	private bool forward = true;

	/// <summary>The arguments as name/value pairs (names are compared without case).</summary>
	public static Hashtable Hash(params object[] args)
	{
		Hashtable table = new Hashtable(args.Length / 2);
		for (int i = 0; i + 1 < args.Length; i += 2)
		{
			table[args[i].ToString().ToLowerInvariant()] = args[i + 1];
		}
		return table;
	}

	/// <summary>Tweens from "from" to "to" (float, int, Vector2, Vector3, Color or Rect) over "time" seconds on the target,
	/// sending each value to the "onupdate" method; "onstart" and "oncomplete" are called at the ends.</summary>
	public static void ValueTo(GameObject target, Hashtable args)
	{
		if (target == null || args == null)
		{
			return;
		}
		Hashtable a = new Hashtable();
		foreach (DictionaryEntry entry in args)
		{
			a[entry.Key.ToString().ToLowerInvariant()] = entry.Value;
		}
		iTween tween = target.AddComponent<iTween>();
		tween.from = a["from"];
		tween.to = a["to"];
		tween.time = ToFloat(a["time"], 1f);
		tween.delay = ToFloat(a["delay"], 0f);
		tween.ignoreTimeScale = a["ignoretimescale"] is bool && (bool)a["ignoretimescale"];
		tween.onStart = a["onstart"] as string;
		tween.onUpdate = a["onupdate"] as string;
		tween.onComplete = a["oncomplete"] as string;
		if (a["easetype"] != null)
		{
			tween.easeType = a["easetype"] is string ? (EaseType)Enum.Parse(typeof(EaseType), (string)a["easetype"], true) : (EaseType)a["easetype"];
		}
		if (a["looptype"] != null)
		{
			tween.loopType = a["looptype"] is string ? (LoopType)Enum.Parse(typeof(LoopType), (string)a["looptype"], true) : (LoopType)a["looptype"];
		}
		tween.lastRealtime = Time.realtimeSinceStartup;
	}

	/// <summary>Ends every tween running on the target, without calling oncomplete.</summary>
	public static void Stop(GameObject target)
	{
		if (target == null)
		{
			return;
		}
		foreach (iTween tween in target.GetComponents<iTween>())
		{
			tween.stopped = true;
			Destroy(tween);
		}
	}

	private static float ToFloat(object value, float fallback)
	{
		return value == null ? fallback : Convert.ToSingle(value);
	}

	private void Update()
	{
		if (stopped)
		{
			return;
		}
		float now = Time.realtimeSinceStartup;
		float dt = ignoreTimeScale ? now - lastRealtime : Time.deltaTime;
		lastRealtime = now;
		if (delay > 0f)
		{
			delay -= dt;
			return;
		}
		if (!started)
		{
			started = true;
			Send(onStart, null);
		}
		else
		{
			elapsed += dt;
		}
		float t = time > 0f ? Mathf.Clamp01(elapsed / time) : 1f;
		Send(onUpdate, Interpolate(forward ? Ease(t) : 1f - Ease(t)));
		if (stopped || t < 1f)
		{
			return;
		}
		if (loopType == LoopType.none)
		{
			stopped = true;
			Send(onComplete, null);
			Destroy(this);
			return;
		}
		elapsed = 0f;
		if (loopType == LoopType.pingPong)
		{
			forward = !forward;
		}
	}

	private void Send(string method, object value)
	{
		if (!string.IsNullOrEmpty(method) && gameObject != null)
		{
			gameObject.SendMessage(method, value, SendMessageOptions.DontRequireReceiver);
		}
	}

	private float Ease(float t)
	{
		switch (easeType)
		{
			case EaseType.easeInQuad:
				return t * t;
			case EaseType.easeOutQuad:
				return -t * (t - 2f);
			case EaseType.easeInOutQuad:
				return t < 0.5f ? 2f * t * t : -1f + (4f - 2f * t) * t;
			default:
				return t;
		}
	}

	private object Interpolate(float k)
	{
		if (from is Vector2)
		{
			return Vector2.Lerp((Vector2)from, (Vector2)to, k);
		}
		if (from is Vector3)
		{
			return Vector3.Lerp((Vector3)from, (Vector3)to, k);
		}
		if (from is Color)
		{
			return Color.Lerp((Color)from, (Color)to, k);
		}
		if (from is Rect)
		{
			Rect a = (Rect)from, b = (Rect)to;
			return new Rect(Mathf.Lerp(a.x, b.x, k), Mathf.Lerp(a.y, b.y, k),
				Mathf.Lerp(a.width, b.width, k), Mathf.Lerp(a.height, b.height, k));
		}
		if (from is int)
		{
			return Mathf.RoundToInt(Mathf.Lerp((int)from, Convert.ToSingle(to), k));
		}
		return Mathf.Lerp(Convert.ToSingle(from), Convert.ToSingle(to), k);
	}
}

/// <summary>The same tweens for iGUI elements.</summary>
public class iTweeniGUI : iTween
{
}
