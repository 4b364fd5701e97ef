/*
 * A panel that lists an object's description rows and groups, lets the user search them and, in
 * VR, scroll them with a gamepad or Vive pad. UpdateTable clears the old rows, then a coroutine
 * sizes the panel, builds rows from a DescriptionsWrapper and hooks their Expanded events to
 * re-measure the height. A filter change collects matching rows, sorts them by layout order and
 * selects the first; the next/previous buttons cycle through that list. The panel height is the
 * toolbox height plus the content, capped at the parent height minus the menu, with scroll bars
 * shown only when capped. Start must run before the table is updated, because it fetches holder
 * and parentHolder.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using iGUI;

using aux;
using application.logic;

using layers;
using ui.common;
using ui.screens;
using ui.text;

using Object = UnityEngine.Object;

public class Description : MonoBehaviour
{
	IList<DecriptionRow> items = new List<DecriptionRow>();
	List<DescriptionGroup> groups = new List<DescriptionGroup>();
	public iGUIContainer container;
	public iGUIScrollView scrollview;
	public Element closeButton;
	public Element nextFoundItem;
	public Element previosFoundItem;
	public TextControl nameLabel;

	public iGUIPanel EmptyPanel;

	// new search controls

	public iGUIContainer SearchResults;
	public iGUIContainer SearchContainer;

	[SerializeField]
	Element matchCountLabel;

	#region basic procedures

	int selectedIndex;
	List<SearchableItem> foundItems;

	public bool Visible
	{
		get
		{
			return container.enabled;
		}
		set
		{
			container.setEnabled(value);
		}
	}

	[SerializeField]
	SimpleFilterViewImpl objectsFilterView;

	void Start()
	{
		closeButton.clickCallback += OnClose;

		holder = GetComponent<iGUIContainer>();

		parentHolder = transform.parent.GetComponent<iGUIContainer>();

		matchCountLabel.Title = string.Empty;

		// Whenever the panel becomes enabled, input is ignored at once and turned back on after
		// SetBlocker's two end-of-frame waits.
		holder.enableCallback += (iGUIElement e) =>
		{
			UIHelper.IgnoreInput = true;
			SetBlockerWithDelay(false);
		};

		if (objectsFilterView)
		{
			objectsFilterView.OnFilterValueChanged += OnFilterValueChange;
		}

		if (nextFoundItem)
		{
			nextFoundItem.clickCallback += OnNextFoundItem;
		}

		if (previosFoundItem)
		{
			previosFoundItem.clickCallback += OnPreviousFoundItem;
		}

		// The panel starts at toolbox height with no rows.
		ResizeTable(0);

		if (rowPrefab != null)
			this.rowPrefab.CreatePool(20);

		if (groupPrefab != null)
			this.groupPrefab.CreatePool(20);

		if (VRManager.SteamVRForced)
		{
			viveInput = Singleton<ViveControllersInput>.Instance;
		}
	}

	void OnClose()
	{
		// Closing is ignored while the observer screen is current.
		if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.OBSERVER_SCREEN)
		{
			return;
		}

		ClearTable();

		if (nameLabel != null)
		{
			nameLabel.Value = string.Empty;
		}

		// The object highlight stays only when a layer window is visible with a selection and the
		// right panel is not minimized; otherwise it is cleared.
		bool shouldBacklight = (Singleton<LayerItemsWindow>.Instance.Visible || Singleton<LayersWindow>.Instance.Visible) && Singleton<RightPanel>.Instance.Minimized == false &&
					(Singleton<LayerItemsWindow>.Instance.HasSelectedItem() || Singleton<LayersWindow>.Instance.HasSelectedItem());
		bool restoreBacklight = !shouldBacklight;

		if (restoreBacklight)
		{
			Singleton<ToolTip>.Instance.BacklightObject( null, false );
		}

		Singleton<ToolTip>.Instance.IsActive = false;

		if (SearchResults)
		{
			SearchResults.setEnabled(false);
		}

		if (objectsFilterView)
		{
			objectsFilterView.TextField.Value = string.Empty;
		}
	}

	bool PadUp(bool useVive)
	{
		if (useVive)
		{
			return viveInput.RightPadUp();
		}
		else
		{
			return XboxUp;
		}
	}

	bool PadDown_Top(bool useVive)
	{
		if (useVive)
		{
			return viveInput.RightPadTop_IsDown();
		}
		else
		{
			// XBoxDown holds for one frame only (see UpdateXbox), and the axis sign picks top or
			// bottom.
			return XBoxDown && Input.GetAxis("360DpadY") > 0;
		}
	}

	bool PadDown_Bottom(bool useVive)
	{
		if (useVive)
		{
			return viveInput.RightPadBottom_IsDown();
		}
		else
		{
			return XBoxDown && Input.GetAxis("360DpadY") < 0;
		}
	}

	float PadPressed(bool useVive)
	{
		if (useVive)
		{
			return 1.5f * viveInput.GetRightControllerVertical();
		}
		else
		{
			// Unity's Mathf.Sign returns 1 for 0, so this is 1.2 or -1.2 and never zero.
			return 1.2f * Mathf.Sign(Input.GetAxis("360DpadY"));
		}
	}

	bool XboxUp = false;
	bool XBoxDown = false;
	bool XBoxPressed = false;

	/// <summary>
	/// Edge detection: XBoxDown is set on the frame the D-pad leaves zero, and XboxUp on the frame
	/// it returns to zero. XBoxPressed keeps the previous frame's state.
	/// </summary>
	void UpdateXbox()
	{
		XboxUp = false;
		XBoxDown = false;

		if (Input.GetAxisRaw("360DpadY") != 0)
		{
			if (!XBoxPressed)
			{
				XBoxDown = true;
			}
			XBoxPressed = true;
		}
		if (Input.GetAxisRaw("360DpadY") == 0)
		{
			if (XBoxPressed)
			{
				XboxUp = true;
			}
			XBoxPressed = false;
		}
	}

	void UpdateScroll()
	{
		if (!VRManager.VRForced)
		{
			return;
		}

		// The Vive pad is used only when SteamVR is forced, its input was found in Start, and both
		// controllers are active; otherwise the Xbox D-pad is used.
		bool useVive = VRManager.SteamVRForced && viveInput != null && viveInput.BothControllersIsActive();

		if (!useVive)
		{
			UpdateXbox();
		}

		// A press released within clickInterval (0.18 s) is a click that jumps linesToScroll rows,
		// 3 × 48 = 144 px, over scrollTime. A longer hold scrolls continuously instead.
		if (PadDown_Top(useVive) || PadDown_Bottom(useVive))
		{
			moveDown = PadDown_Bottom(useVive);
			lastDownTime = Time.time;
			padIsDown = true;
			waitForClick = true;
		}

		if (waitForClick)
		{
			if (Time.time - lastDownTime > clickInterval)
			{
				waitForClick = false;
			}
		}

		if (PadUp(useVive))
		{
			padIsDown = false;
			if (waitForClick)
			{
				waitForClick = false;

				float pos = scrollview.scrollPosition.y;

				if (moveDown)
				{
					scrollview.scrollToVertical(pos + rowHeight * linesToScroll, scrollTime);
				}
				else
				{
					scrollview.scrollToVertical(pos - rowHeight * linesToScroll, scrollTime);
				}
			}
		}

		if (padIsDown && !waitForClick)
		{

			float pressed = PadPressed(useVive);
			float pos = scrollview.scrollPosition.y;

			if (pressed != 0)
			{
				// A positive pad value moves the position up. For example, with Xbox 1.2 at 300
				// px/s and dt 0.02, the position drops by 6 and the speed grows by 0.02 × 200 ×
				// 1.2 = 4.8, up to 1800.
				pos -= Mathf.Sign(pressed) * scrollPerSecond * Time.deltaTime;

				scrollview.setVerticalScrollPosition(pos);

				scrollPerSecond += Time.deltaTime * scrollSpeedIncrease * Mathf.Abs(pressed);
				scrollPerSecond = Mathf.Min(scrollPerSecond, maxScrollPerSecond);
			}
		}

		if (!padIsDown)
		{
			// The speed ramp starts over from the minimum on each new hold.
			scrollPerSecond = minScrollPerSecond;
		}

	}

	[SerializeField]
	private float minScrollPerSecond = 300f;
	[SerializeField]
	private float scrollSpeedIncrease = 200f;
	[SerializeField]
	private float maxScrollPerSecond = 1800f;
	[SerializeField]
	private float scrollPerSecond = 0;
	[SerializeField]
	private int linesToScroll = 3;
	[SerializeField]
	private float scrollTime = 0.2f;
	[SerializeField]
	private float clickInterval = 0.18f;

	private float lastDownTime;
	private bool moveDown;
	private bool padIsDown;
	private bool waitForClick;

	void Update()
	{
		if (!Visible)
			return;

		UpdateScroll();
	}

	void OnNextFoundItem()
	{
		// Stepping past either end wraps to the other end.
		if (selectedIndex + 1 >= foundItems.Count)
		{
			SelectItem(0);
		}
		else
		{
			SelectItem(selectedIndex + 1);
		}
	}

	void OnPreviousFoundItem()
	{
		if (selectedIndex - 1 < 0)
		{
			SelectItem(foundItems.Count - 1);
		}
		else
		{
			SelectItem(selectedIndex - 1);
		}
	}

	void SelectItem(int index)
	{
		if (foundItems == null)
		{
			return;
		}

		if (foundItems.Count == 0)
		{
			return;
		}

		if (index < 0 || index > foundItems.Count - 1)
		{
			return;
		}

		// The previously selected item drops back to the plain highlight colour.
		if (selectedIndex != index)
		{
			SearchableItem prev = foundItems[selectedIndex];
			prev.HighlightItem();
		}

		selectedIndex = index;

		SearchableItem selectedItem = foundItems[index];
		selectedItem.SelectItem();

		matchCountLabel.Title = string.Format(UserText.NumberOf, index + 1, foundItems.Count);

		// A row inside a collapsed group is hidden, so its group is expanded first and the row
		// gets a real position.
		if (selectedItem.IsHided())
		{
			DescriptionGroup group = selectedItem.GetGroupParent();

			if (group != null)
			{
				group.Expand(true);
			}
		}

		var scollPos = scrollview.scrollPosition;

		// The row counts as visible when its Y lies more than toolBoxHeight inside both the top
		// and bottom edges of the panel. Otherwise the view scrolls by the row's Y minus the panel
		// height.
		bool matched = selectedItem.GetYPosition() < holder.getAbsoluteRectNonScaled().y + holder.positionAndSize.height - toolBoxHeight;
		matched &= selectedItem.GetYPosition() > holder.getAbsoluteRectNonScaled().y + toolBoxHeight;

		if (!matched)
		{
			var scrollPosition = new Vector2(0, scollPos.y + selectedItem.GetYPosition() - holder.getAbsoluteRectNonScaled().height);

			scrollview.scrollTo(scrollPosition);
		}
	}

	void SearchResultsAnimation(bool state)
	{
		float width = state ? minimizedSearchContainerWidth : defaultSearchContainerWidth;

		SearchContainer.setWidth(width);
		SearchResults.setEnabled(state);
	}

	private const float defaultSearchContainerWidth = 480f;
	private const float minimizedSearchContainerWidth = 306f;

	void OnFilterValueChange()
	{
		foundItems = new List<SearchableItem>();

		string searchString = objectsFilterView.TextField.Value;

		if (SearchResults) // new search controls exist in scene
		{
			bool condition = !string.IsNullOrEmpty(searchString);

			SearchResultsAnimation(condition);
		}

		selectedIndex = 0;

		foreach (DecriptionRow item in items)
		{
			// An empty filter removes all highlighting and yields no matches.
			bool matched = item.Contains(searchString) && !string.IsNullOrEmpty(searchString);

			if (matched)
			{
				foundItems.Add(item);
				item.HighlightItem();
			}
			else
			{
				item.RemoveHighlighting();
			}
		}

		// Matches are sorted by container order, so next/previous follow the on-screen order.
		foundItems.Sort((SearchableItem item1, SearchableItem item2) => { return item1.GetOrder().CompareTo(item2.GetOrder()); });

		if (foundItems.Count > 0)
		{
			SelectItem(selectedIndex);
		}
		else
		{
			matchCountLabel.Title = string.Format(UserText.NumberOf, 0, 0);
		}

		holder.refreshRect();
	}

	IEnumerator SetBlocker( bool isBlockerActive )
	{
		// Two end-of-frame waits. While one routine is pending, further calls are dropped,
		// including calls that ask for a different value.
		yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();
		UIHelper.IgnoreInput = isBlockerActive;

		setBlockerRoutine = null;
	}

	Coroutine setBlockerRoutine;

	void SetBlockerWithDelay( bool isBlockerActive )
	{
		if(setBlockerRoutine != null)
		{
			return;
		}

		setBlockerRoutine = StartCoroutine( SetBlocker( isBlockerActive ) );
	}

	// Objects visualization-related stuff

	#endregion basic procedures

	iGUIElement parentHolder;
	iGUIContainer holder;
	const int rowHeight = 48;
	const int toolBoxHeight = 96;

	const int menuHeight = 81;

	private ViveControllersInput viveInput;

	#region Objects visualization
	public void UpdateTable(DescriptionsWrapper properties)
	{
		if (!scrollview)
		{
			return;
		}

		ClearTable();
		StartCoroutine(UpdateTableAsync(properties));
	}

	IEnumerator UpdateTableAsync(DescriptionsWrapper properties)
	{
		int elementCount = properties.EntriesCount();

		ResizeTable(elementCount);

		// Empty state
		if (EmptyPanel && elementCount == 0)
		{
			// Show empty state
			EmptyPanel.setEnabled(true);
			// The empty case waits one frame and then falls through to generation like any other.
			yield return null;
		}
		else if (EmptyPanel)
		{
			EmptyPanel.setEnabled(false);
		}

		// The generator's yields are passed through, so building the rows is spread over frames.
		IEnumerator generator = properties.Generate(scrollview.transform, rowPrefab, groupPrefab);

		while (generator.MoveNext())
		{
			yield return generator.Current;
		}

		nameLabel.Value = properties.Name;

		items = properties.GetItems();
		groups = properties.GetGroups();

		foreach (DescriptionGroup item in groups)
		{
			item.Expanded += OnExpandedClicked;

			foreach (DecriptionRow row in items)
			{
				row.Expanded += OnExpandedClicked;
			}
		}

		foreach (DecriptionRow row in items)
		{
			row.Expanded += OnExpandedClicked;
		}

		scrollview.refreshRect();
	}

	void OnExpandedClicked()
	{
		// Content height is the sum of the scroll items' heights, e.g. rows of 48, 48 and 150 give
		// 246.
		float newHeight = 0;

		foreach (iGUIElement iGUIElement in scrollview.items)
		{
			newHeight += iGUIElement.rect.height;
		}

		holder.refreshRect();
		ResizeTable(newHeight);
	}

	void ResizeTable(float height)
	{
		float maxHeight = parentHolder.getAbsoluteRectNonScaled().height;

		// With a parent of 800, the limit is 800 − 81 − 96 = 623. Content of 246 gives a panel of
		// 342 without bars; content of 700 gives 719 with bars.
		if (height > maxHeight - menuHeight - toolBoxHeight)
		{
			holder.setHeight(maxHeight - menuHeight);
			scrollview.hideScrollBars = false;
		}
		else
		{
			holder.setHeight(toolBoxHeight + height);
			scrollview.hideScrollBars = true;
		}

		scrollview.setAreaHeight(height);
	}

	void ResizeTable(int elementCount)
	{
		float maxHeight = parentHolder.getAbsoluteRectNonScaled().height;

		// Same rule counted in 48 px rows: a parent of 800 fits 623 / 48 ≈ 12.98 rows, so 13 rows
		// are capped.
		float maxElementCount = (maxHeight - menuHeight - toolBoxHeight) / rowHeight;

		if (elementCount > maxElementCount)
		{
			holder.setHeight(maxHeight - menuHeight);
			scrollview.hideScrollBars = false;
		}
		else
		{
			holder.setHeight(toolBoxHeight + elementCount * rowHeight);
			scrollview.hideScrollBars = true;
		}

		// The scroll area always takes the full content height, capped or not.
		scrollview.setAreaHeight(elementCount * rowHeight);
	}

	void ClearTable()
	{
		if (foundItems != null)
		{
			foundItems.Clear();
		}

		// With no row list, the pools, groups and scroll view are left untouched.
		if (items == null)
		{
			return;
		}

		if (rowPrefab != null)
		{
			rowPrefab.RecycleAll (true);
		}

		items.Clear();

		if (groups == null)
		{
			return;
		}

		if (groupPrefab != null)
		{
			groupPrefab.RecycleAll (true);
		}

		groups.Clear();

		scrollview.removeAll();

		if (objectsFilterView)
		{
			objectsFilterView.TextField.Value = string.Empty;
		}
	}

	public GameObject rowPrefab;
	public GameObject groupPrefab;

	#endregion Objects visualization
}
