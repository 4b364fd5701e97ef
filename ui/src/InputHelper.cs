using System;
using UnityEngine;

/// <summary>
/// Input state the screens share: whether the application has the focus, whether a click or touch
/// starts this frame, and the caps lock state (read from the GUI events) with a change event.
/// </summary>
public sealed class InputHelper : MonoBehaviour
{
	public static InputHelper Initialize() { return Instance; }

	public static InputHelper Instance
	{
		get { return aux.Singleton<InputHelper>.Instance; }
	}

	private static bool isApplicationActive = true;

	public static bool IsApplicationActive
	{
		get { return isApplicationActive; }
	}

	public static bool DoesAnyClickActivityPresent
	{
		get
		{
			if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
				return true;
			for (int i = 0; i < Input.touchCount; i++)
				if (Input.touches[i].phase == TouchPhase.Began)
					return true;
			return false;
		}
	}

	public event Action OnCapscLockStateWasChanged;

	public bool IsCapsLockActive { get; private set; }

	private void OnApplicationFocus(bool hasFocus)
	{
		isApplicationActive = hasFocus;
	}

	private void OnGUI()
	{
		var current = Event.current;
		if (current == null)
			return;
		bool capsLock = (current.modifiers & EventModifiers.CapsLock) != 0;
		if (capsLock == IsCapsLockActive)
			return;
		IsCapsLockActive = capsLock;
		if (OnCapscLockStateWasChanged != null)
			OnCapscLockStateWasChanged();
	}
}
