/*
 * Turns the keyboard Up and Down arrows, an Xbox d-pad axis and, when enabled, the Vive right pad
 * top and bottom into calls of one callback: true means down and false means up. Nothing runs
 * until Init supplies that callback and an activity check. Holding a key fires once, then repeats
 * after a longer first delay. The keyboard and Vive inputs share one countdown per direction, so
 * they pace each other. The Xbox d-pad keeps its own timer.
 */
using System;
using UnityEngine;

public class ArrowsHotkey : MonoBehaviour
{
	/// <summary>
	/// Wait after the first press before auto-repeat starts.
	/// </summary>
	private float countiniousDelayFirst = 0.4f;
	/// <summary>
	/// Gap between repeats while held, about 8 per second.
	/// </summary>
	private float countiniousDelay = 0.125f;
	private const float arrowsPerSecond = 8f;
	private float continiousDelayLeft_UP;
	private float continiousDelayLeft_Down;
	private bool isInitialized;
	private Action<bool> HandleArrow;
	private Func<bool> isActive;
	private ViveControllersInput viveInput;
	private float xboxDelayLeft;
	private float xboxDelay = 0.4f;

	public void Init(Action<bool> HandleArrow, Func<bool> isActive)
	{
		this.HandleArrow = HandleArrow;
		this.isActive = isActive;
		this.isInitialized = true;
	}

	private void Start()
	{
		if (VRManager.SteamVRForced)
		{
			this.viveInput = aux.Singleton<ViveControllersInput>.Instance;
		}
	}

	private void Update()
	{
		if (!this.isInitialized)
		{
			return;
		}
		// While inactive or typing in a field, both countdowns are reset. A key still held when
		// input resumes then waits the full first delay before repeating.
		if (!this.CanUseHotkeys())
		{
			this.continiousDelayLeft_Down = this.countiniousDelayFirst;
			this.continiousDelayLeft_UP = this.countiniousDelayFirst;
			return;
		}
		this.UpdArrowKeys(ref this.continiousDelayLeft_Down, KeyCode.DownArrow, delegate
		{
			this.HandleArrow(true);
		});
		this.UpdArrowKeys(ref this.continiousDelayLeft_UP, KeyCode.UpArrow, delegate
		{
			this.HandleArrow(false);
		});
		this.UpdateXboxArrows();
		// The Vive pad is polled only if SteamVR was forced at Start and the pad is set to scroll
		// the GUI.
		if (this.viveInput != null && this.viveInput.UseRightPadForGuiScroll)
		{
			this.UpdViveKeysDown(ref this.continiousDelayLeft_Down, delegate
			{
				this.HandleArrow(true);
			});
			this.UpdViveKeysUp(ref this.continiousDelayLeft_UP, delegate
			{
				this.HandleArrow(false);
			});
		}
	}

	private bool CanUseHotkeys()
	{
		return this.isInitialized && !UIHelper.IsSomeInputFieldFocusedLastTwoFrames && this.isActive();
	}

	private void UpdArrowKeys(ref float continiousDelayLeft, KeyCode arrowKey, Action act)
	{
		this.UpdKeys(ref continiousDelayLeft, () => Input.GetKeyDown(arrowKey), () => Input.GetKey(arrowKey), () => Input.GetKeyUp(arrowKey), act);
	}

	private void UpdViveKeysDown(ref float continiousDelayLeft, Action act)
	{
		this.UpdKeys(ref continiousDelayLeft, () => this.viveInput.RightPadBottom_IsDown(), () => this.viveInput.RightPadBottom_Pressed(), () => this.viveInput.RightPadUp(), act);
	}

	private void UpdViveKeysUp(ref float continiousDelayLeft, Action act)
	{
		this.UpdKeys(ref continiousDelayLeft, () => this.viveInput.RightPadTop_IsDown(), () => this.viveInput.RightPadTop_Pressed(), () => this.viveInput.RightPadUp(), act);
	}

	/// <summary>
	/// For example, pressing a key fires act and sets the countdown to 0.4. Each frame subtracts
	/// deltaTime. Once it drops below zero with the key held, act fires again and the countdown
	/// becomes 0.125. Releasing the key restores 0.4.
	/// </summary>
	private void UpdKeys(ref float continiousDelayLeft, Func<bool> keyDown, Func<bool> keyPressed, Func<bool> keyUp, Action act)
	{
		if (keyDown())
		{
			act();
			continiousDelayLeft = this.countiniousDelayFirst;
		}
		if (keyPressed() && continiousDelayLeft < 0f)
		{
			act();
			continiousDelayLeft = this.countiniousDelay;
		}
		if (keyUp())
		{
			continiousDelayLeft = this.countiniousDelayFirst;
		}
		// The countdown decreases only while non-negative, so it stops just below zero until the
		// next press or repeat.
		if (continiousDelayLeft >= 0f)
		{
			continiousDelayLeft -= Time.deltaTime;
		}
	}

	private void UpdateXboxArrows()
	{
		float axis = Input.GetAxis("360DpadY");
		// A released d-pad clears the timer, so the next push fires at once.
		if (Mathf.Abs(axis) < 0.01)
		{
			this.xboxDelayLeft = 0f;
			return;
		}
		if (this.xboxDelayLeft <= 0f)
		{
			// A negative axis, the d-pad pushed down, is sent as true.
			this.HandleArrow(axis < 0f);
			this.xboxDelayLeft = this.xboxDelay;
		}
		this.xboxDelayLeft -= Time.deltaTime;
	}
}
