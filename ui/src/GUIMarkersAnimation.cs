/*
 * Lays out up to four side-by-side panels in 256-unit slots inside one iGUI container, sliding
 * them in or out as panel types are shown or hidden. The spaces list is the shared state: visible
 * panels are packed against its right end with empty slots on the left, and a higher order value
 * sits further left. Show and Hide edit that list, then run a coroutine that repositions the
 * panels right of the change and resizes the container by 256. ShowAll and HideAll chain calls
 * through completion callbacks, and Update lets inspector fields trigger the same calls once.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using iGUI;

public class GUIMarkersAnimation : MonoBehaviour
{
	[SerializeField]
	private iGUIElement container;
	[SerializeField]
	private List<AnimPanel> panels = new List<AnimPanel>();
	/// <summary>
	/// Slot 3 is the rightmost. A panel enters at the rightmost empty slot, or at an occupied slot
	/// whose occupants are shifted left.
	/// </summary>
	[System.NonSerialized]
	private List<AnimPanel> spaces;

	/// <summary>
	/// Show and Hide return at once while this is set, without calling their onFinish.
	/// </summary>
	private bool animationRunning = false;
	private const float animationTime = 1f;
	private const float deltaAnimationTimeAll = 0.5f;

	public enum ePanel
	{
		NONE,
		LIST,
		CHAT,
		ATTACHMENTS,
		INFO,
		FILTERS
	}

	[SerializeField]
	private ePanel panelToShow = ePanel.NONE;
	[SerializeField]
	private ePanel panelToHide = ePanel.NONE;
	[SerializeField]
	private bool showAll = false;
	[SerializeField]
	private bool hideAll = false;

	void Awake()
	{
		// Four slots, all null at start, so every index used by the other methods exists from the
		// first call.
		int capacity = 4;
		spaces = new List<AnimPanel>(capacity);
		for (int i = 0; i < capacity; i++)
		{
			spaces.Add(null);
		}
	}

	/// <summary>
	/// Each inspector trigger is reset once acted on, so it fires only once per change.
	/// </summary>
	void Update()
	{
		if (panelToShow != ePanel.NONE)
		{
			Show(panelToShow);
			panelToShow = ePanel.NONE;
		}

		if (panelToHide != ePanel.NONE)
		{
			Hide(panelToHide);
			panelToHide = ePanel.NONE;
		}

		if (showAll)
		{
			showAll = false;
			ShowAll();
		}

		if (hideAll)
		{
			hideAll = false;
			HideAll();
		}
	}

	public void SetVisibleAsDefault(ePanel type)
	{
		// Puts the panel straight into the rightmost slot at x 0, with no coroutine and no
		// container resize, replacing whatever was there.
		int lastIndx = spaces.Count - 1;
		spaces[lastIndx] = GetPanel(type);
		spaces[lastIndx].container.setX(0);
	}

	public bool IsVisible(ePanel type)
	{
		return GetPanelIndx(type) != -1;
	}

	public int VisiblePanelsCount()
	{
		// Scans from the right for the first gap. With [null, null, A, B] it stops at i 1 and
		// returns 3 - 1 = 2.
		for (int i = spaces.Count - 1; i >= 0; i--)
		{
			if (spaces[i] == null)
			{
				return spaces.Count - 1 - i;
			}
		}
		return 4;
	}

	public bool IsMaximumPanelsVisible()
	{
		return spaces[0] != null;
	}

	public bool IsVisibleMoreThanOne()
	{
		// Because panels are packed to the right, a filled slot 2 means at least two are visible.
		return spaces[2] != null;
	}

	public void Show(ePanel type, System.Action onFinish = null)
		{ Show(type, animationTime, onFinish); }

	public void Hide(ePanel type, System.Action onFinish = null)
		{ Hide(type, animationTime, onFinish); }

	/// <summary>
	/// Each step starts in the previous step's callback. A step dropped because an animation is
	/// running ends the chain, so onFinish is not called.
	/// </summary>
	public void ShowAll(System.Action onFinish = null)
	{
		Show(ePanel.INFO, deltaAnimationTimeAll, () =>
			Show(ePanel.FILTERS, deltaAnimationTimeAll, () =>
			{
				if (!IsVisible(ePanel.ATTACHMENTS))
				{
					Show(ePanel.CHAT, deltaAnimationTimeAll, onFinish);
				}
				else if (onFinish != null)
				{
					onFinish();
				}
			}));
	}

	public void HideAll(System.Action onFinish = null)
	{
		Hide(ePanel.INFO, deltaAnimationTimeAll, () =>
			Hide(ePanel.FILTERS, deltaAnimationTimeAll, () =>
			{
				if (IsVisible(ePanel.CHAT))
				{
					Hide(ePanel.CHAT, deltaAnimationTimeAll, onFinish);
				}
				else if (IsVisible(ePanel.ATTACHMENTS))
				{
					Hide(ePanel.ATTACHMENTS, deltaAnimationTimeAll, onFinish);
				}
				else if (onFinish != null)
				{
					onFinish();
				}
			}));
	}

	void Show(ePanel type, float time, System.Action onFinish = null)
	{
		if (animationRunning)
		{
			return;
		}

		int indx = GetPanelIndx(type);
		// A panel that is already visible counts as shown, and the callback runs at once.
		if (indx != -1)
		{
			if (onFinish != null)
			{
				onFinish();
			}
			return;
		}

		AnimPanel panel = GetPanel(type);
		bool isExchanged = false;
		// The loop walks occupied slots from right to left and stops at the first gap.
		for (indx = spaces.Count - 1; indx >= 0; indx--)
		{
			if (spaces[indx] == null)
			{
				break;
			}
			
			// A visible panel with the same order is swapped out in place. The old container is
			// disabled only after the move finishes.
			if (spaces[indx].order == panel.order)
			{
				iGUI.iGUIElement exchangeContainer = spaces[indx].container;
				iGUIHelper.RenameByOrder(exchangeContainer.gameObject, 0);
				iGUIHelper.RenameByOrder(panel.container.gameObject, 1);
				if (indx + 1 < spaces.Count)
				{
					iGUIHelper.RenameByOrder(spaces[indx + 1].container.gameObject, 2);
				}

				panel.container.setX(exchangeContainer.rect.x + 256);
				panel.container.setEnabled(true);
				spaces[indx] = panel;

				System.Action moveOnFinish = () =>
				{
					exchangeContainer.setEnabled(false);
					if (onFinish != null)
					{
						onFinish();
					}
				};
				StartCoroutine(MovePanel(panel, indx, time, moveOnFinish));
				isExchanged = true;
				break;
			}

			if (spaces[indx].order > panel.order)
			{
				// The new panel enters at indx, and the slots from 1 to indx shift one place left,
				// so the higher-order panel ends up on its left.
				RenameAllPanelsForDrawOrder(2);
				iGUIHelper.RenameByOrder(panel.container.gameObject, 1);
				panel.container.setX(spaces[indx].container.rect.x);
				panel.container.setEnabled(true);

				for (int j = 1; j <= indx; j++)
				{
					spaces[j - 1] = spaces[j];
				}
				spaces[indx] = panel;

				System.Action widthOnFinish = () =>
				{
					if (onFinish != null)
					{
						onFinish();
					}
				};
				StartCoroutine(ChangeWidthWhileRightPanelsFixed(256, indx, time, widthOnFinish));
				isExchanged = true;
				break;
			}
		}

		// Every visible panel has a lower order, so the new panel takes the leftmost open position
		// at x 0.
		if (!isExchanged)
		{
			RenameAllPanelsForDrawOrder(2);
			iGUIHelper.RenameByOrder(panel.container.gameObject, 1);
			panel.container.setX(0);
			panel.container.setEnabled(true);
			int remainIndx = spaces.FindLastIndex(p => p == null);
			spaces[remainIndx] = panel;

			System.Action widthOnFinish = () =>
			{
				if (onFinish != null)
				{
					onFinish();
				}
			};
			StartCoroutine(ChangeWidthWhileRightPanelsFixed(256, remainIndx + 1, time, widthOnFinish));
		}
	}

	void Hide(ePanel type, float time, System.Action onFinish = null)
	{
		if (animationRunning)
		{
			return;
		}

		int indx = GetPanelIndx(type);
		if (indx == -1)
		{
			if (onFinish != null)
			{
				onFinish();
			}
			return;
		}
		AnimPanel toHide = spaces[indx];
		RenameAllPanelsForDrawOrder(2);
		iGUIHelper.RenameByOrder(toHide.container.gameObject, 1);
		// The slot shift waits until repositioning is done, because SetXWhileRightPanelsFixed
		// counts occupied slots from the list as it was before the hide.
		System.Action widthOnFinish = () =>
		{
			for (int i = indx; i >= 1; i--)
			{
				spaces[i] = spaces[i - 1];
			}

			spaces[0] = null;
			toHide.container.setEnabled(false);

			if (onFinish != null)
			{
				onFinish();
			}
		};
		StartCoroutine(ChangeWidthWhileRightPanelsFixed(-256, indx + 1, time, widthOnFinish));
	}

	IEnumerator MovePanel(AnimPanel panel, int toIndx, float time, System.Action onFinish = null)
	{
		animationRunning = true;
		int startIndx = spaces.FindLastIndex(p => p == null) + 1;
		// The x offset is the number of occupied slots left of the target. With [null, A, B, C]
		// and toIndx 3, x = (3 - 1) * 256 = 512.
		float width = (toIndx - startIndx) * 256;
		panel.container.setPositionSilent(new Vector2(width, panel.container.positionAndSize.y));
		container.refreshRect();
		animationRunning = false;
		if (onFinish != null)
		{
			onFinish();
		}
		yield break;
	}

	IEnumerator ChangeWidthWhileRightPanelsFixed(float deltaTo, int indx, float time, System.Action onFinish = null)
	{
		animationRunning = true;
		bool hide = deltaTo < 0;
		float width = container.rect.width;
		SetXWhileRightPanelsFixed(width, hide, deltaTo, indx);
		// The flag is cleared before onFinish, so the next chained Show or Hide in ShowAll or
		// HideAll is not rejected.
		animationRunning = false;
		if (onFinish != null)
		{
			onFinish();
		}
		yield break;
	}

	void SetXWhileRightPanelsFixed(float startWidth, bool hide, float delta, int indx)
	{
		float correct = delta;
		if (hide)
		{
			correct = 256 + delta;
		}
		int notNullCount = spaces.Count - spaces.FindIndex(p => p != null);

		for (int i = indx; i < spaces.Count; i++)
		{
			// Example show: [null, null, new, B] with indx 3 gives notNullCount 2, so B gets 256 +
			// (3 + 2 - 4 - 1) * 256 = 256. For a hide, correct is 0, so the same slot lands at 0.
			float x = correct + (i + notNullCount - spaces.Count - 1) * 256;
			// Any result below 2 other than exactly 0 is raised to 2.
			if (x < 2 && x != 0)
			{
				x = 2;
			}
			spaces[i].container.setPositionSilent(new Vector2(x, spaces[i].container.positionAndSize.y));
		}
		container.setWidth(startWidth + delta);
	}

	void RenameAllPanelsForDrawOrder(int n)
	{
		// Gives every occupied panel rank n before the entering or leaving panel is given rank 1.
		for (int i = 0; i < spaces.Count; i++)
		{
			if (spaces[i] == null)
			{
				continue;
			}
			iGUIHelper.RenameByOrder(spaces[i].container.gameObject, n);
		}
	}

	AnimPanel GetPanel(ePanel type)
	{
		// Returns the first inspector entry of that type, or null if none is configured.
		return panels.Where(p => p.type == type).FirstOrDefault();
	}

	int GetPanelIndx(ePanel type)
	{
		return spaces.FindIndex(p => p != null && p.type == type);
	}

	[System.Serializable]
	public class AnimPanel
	{
		public ePanel type;
		public iGUI.iGUIElement container;
		public int order;
	}
}
