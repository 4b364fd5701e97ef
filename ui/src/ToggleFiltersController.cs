/*
 * Maintains a scrollable list of toggle buttons, one per named item, that the user ticks to choose
 * a subset. Refresh rebuilds the list from a new set of names, reusing buttons whose text still
 * matches and destroying the rest. Every button state change funnels into HandleStateChanged,
 * which recomputes the selected items, updates the header count and raises onSelectedChanged. An
 * optional search view disables buttons that fail its filter, and RefreshScroll then resizes the
 * scroll area to the visible rows. Open and Hide animate the panel's height and y position with a
 * coroutine, stopping any running animation first so only one runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iGUI;
using ui.text;
using UnityEngine;
using static ralveto.Project;
using ralveto;
using Daltalia.Localization;
using aux;
using ui;

[RequireComponent(typeof(iGUIElement))]
public class ToggleFiltersController : MonoBehaviour, IFilterSet
{
	[NonSerialized]
	public iGUIElement _container;
	[SerializeField]
	MarkerFilterHeader header;
	[SerializeField]
	iGUILabel headerName;
	[SerializeField]
	iGUIElement crop;
	[SerializeField]
	iGUIScrollView scrollView;
	[SerializeField]
	ToggleStrokeButton toggleFilterPrefab;
	[SerializeField]
	iGUIElement scrollContainer;
	[SerializeField]
	iGUIElement topHeaderBorder;
	[SerializeField]
	SimpleFilterViewImpl objectsFilterView;
	[SerializeField]
	iGUILabel noMatchesFoundLabel;
	[SerializeField]
	ComplexToggle crossSelected;
	[SerializeField]
	iGUIElement crossBtnContainer;
	[SerializeField]
	iGUIElement searchAndCrossContainer;

	const float headerHeight = 48;
	const float filterHeight = 48;
	const float searchHeight = 48;

	public event Action onEdit;
	public event Action onDone;
	public event Action onSelectedChanged;
	public event Action onUserClick;

	List<ToggleStrokeButton> toggleFilters = new List<ToggleStrokeButton>();
	/// <summary>
	/// Maps each live button to the item it was created for; it and toggleFilters must stay in
	/// step, so Clear and Refresh remove from both.
	/// </summary>
	Dictionary<ToggleStrokeButton, IGotName> control2data = new Dictionary<ToggleStrokeButton, IGotName>();
	private FilterImpl<ToggleStrokeButton> filter = new FilterImpl<ToggleStrokeButton>();
	bool crossButtonEnabled;
	/// <summary>
	/// While true, HandleStateChanged returns at once, so bulk toggling in OnClearClicked reports
	/// one change instead of one per button.
	/// </summary>
	bool consumeToggleEvents;
	string localizationKey;
	/// <summary>
	/// Cached result of HandleStateChanged and refreshed only there, so it lags the button states
	/// while consumeToggleEvents is set.
	/// </summary>
	List<IGotName> selectedFilters = new List<IGotName>();

	/// <summary>
	/// Starts true so the first Open proceeds; Open and Hide each return early when the panel is
	/// already in the requested state.
	/// </summary>
	public bool contentHidden = true;

	public iGUIElement container {
		get { return _container; }
	}

	public bool Blocked { get; set; }

	Coroutine anim;

	void Awake()
	{
		_container = GetComponent<iGUIElement>();
		header.onEdit += OnEditClicked;
		header.onDone += OnDoneClicked;
		header.onClear += OnClearClicked;
		if (objectsFilterView != null) {
			filter.ConnectRequest(new ToggleButtonFilterRequest(objectsFilterView, 0));
			filter.OnFilterChanged += OnFilterChanged;
		}
		// The cross toggle is flipped by hand and then counts as a selection change, so
		// onSelectedChanged listeners also hear about it.
		crossSelected.clickCallback += t => {
			crossSelected.Toggle();
			HandleStateChanged();
		};
		LocalizationImpl.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
	}

	void HandleOnLanguageWasChanged ()
	{
		SetCaptionKey(localizationKey);
	}
	public List<IGotName> SelectedItems()
	{
		return selectedFilters;
	}

	public void SetTextAnchor(iGUIElement elem, bool centerOnElement) {
		if(objectsFilterView != null) {
			TextControl textControl = objectsFilterView.GetComponent<TextControl>();
			if(textControl != null) {
				textControl.SetAnchor(elem, centerOnElement);
			}
		}
	}

	public void ToggleCrossButtonVisibility(bool visible)
	{
		crossButtonEnabled = visible;
		crossBtnContainer.setEnabled(visible);
		// The doubled height makes room for the cross row; SetHeight shrinks the scroll area by
		// the same extra amount.
		searchAndCrossContainer.setHeight(visible ? 2 * searchHeight : searchHeight);
	}

	public bool CrossItems()
	{
		return crossSelected.On;
	}

	public void Reset()
	{
		crossSelected.SetState(true);
		ClearSelected();
	}

	public void ClearSelected() {
		OnClearClicked();
	}

	void OnFilterChanged()
	{
		foreach(var btn in toggleFilters) {
			// Buttons that fail the search are disabled rather than destroyed, so their ticked
			// state survives filtering.
			btn.container.setEnabled(filter.PassFilter(btn));
		}
		RefreshScroll();
	}

	void OnClearClicked()
	{
		// Per-button events are suppressed while everything is unticked, and the selection is
		// recomputed once afterwards.
		consumeToggleEvents = true;
		toggleFilters.ForEach(f => f.Toggle(false));
		consumeToggleEvents = false;
		HandleStateChanged();
	}

	void OnEditClicked()
	{
		if(onEdit != null) {
			onEdit();
		}
	}

	void OnDoneClicked()
	{
		if(onDone != null) {
			onDone();
		}
	}

	public void ToggleTopBorder(bool enable)
	{
		topHeaderBorder.setEnabled(enable);
	}

	public static int CompareIGotName (IGotName x, IGotName y)
	{
		// Orders items by nameStr using string.CompareTo, which is culture-sensitive; a null
		// nameStr on x throws.
		return x.nameStr.CompareTo(y.nameStr);
	}
	void Clear()
	{
		toggleFilters.ForEach(a => {
			a.transform.parent = null;
			Destroy(a.gameObject);
		});
		toggleFilters.Clear();
		control2data.Clear();
	}

	public void SetCaptionKey(string key) {
		localizationKey = key;
		string caption = LocalizationImpl.Instance.Localize(localizationKey);
		headerName.label.text = caption;
	}

	public List<IGotName> GetItems() {
		return control2data.Values.ToList();
	}

	public void SelectItem(IGotName item) {
		// Matches by reference equality on the item; when nothing matches, FirstOrDefault yields a
		// default pair whose Key is null, which the check below guards.
		var target = control2data.FirstOrDefault(kv => kv.Value == item);
		if(target.Key != null) {
			target.Key.Toggle(true);
		}
	}
		
	public void Refresh(List<IGotName> toggleNames)
	{
		// Sorts the caller's list in place, and this order becomes the order the buttons are named
		// in.
		toggleNames.Sort(CompareIGotName);
		// Buttons are matched to items by displayed text, not by object, so an item whose name is
		// unchanged keeps its existing button, state and mapped item.
		List<ToggleStrokeButton> toRemove = toggleFilters.Where(t => !toggleNames.Exists(newt => newt.nameStr == t.Text())).ToList();
		// This is captured before destroying because removing a ticked button changes the
		// selection, which must be reported after the rebuild.
		bool wasSelectedRemoved = toRemove.Exists(b => b.IsOn());
		toRemove.ForEach(a => {
			a.transform.parent = null;
			Destroy(a.gameObject);
			toggleFilters.Remove(a);
			control2data.Remove(a);
		});

		for(int i = 0; i < toggleNames.Count; i++)
		{
			IGotName item = toggleNames[i];
			// Example: old buttons A and C with new names A, B and C. A is found at index 0 and
			// left alone. B is not found, so it gets a new button named by order 1 and appended,
			// leaving the list as A, C, B. C is then found at index 1, which differs from 2, so it
			// is renamed to order 2.
			int index = toggleFilters.FindIndex(t => t.Text() == item.nameStr);
			ToggleStrokeButton btn;
			if(index < 0)
			{
				IGotName savedValue = item;
				// New buttons are appended to toggleFilters, so their visual position comes from
				// NameByOrder, not from list position.
				GameObject instance = GameObject.Instantiate(toggleFilterPrefab.gameObject) as GameObject;
				instance.transform.parent = scrollView.transform;
				iGUIHelper.NameByOrder(instance, i);
				btn = instance.GetComponent<ToggleStrokeButton>();
				// A click toggles the button itself and notifies onUserClick; the resulting state
				// change reaches HandleStateChanged through stateChanged.
				btn.onClick += delegate {
					FilterClicked(btn);
				};
				btn.stateChanged += delegate (bool state) {
					HandleStateChanged();
				};
				// The text is capped at 232 wide inside a row 256 wide.
				btn.SetText(savedValue.nameStr, 232);
				btn.container.setWidth(256);
				btn.container.setEnabled(filter.PassFilter(btn));
				toggleFilters.Add(btn);
				control2data.Add(btn, savedValue);
			}
			else if(index != i)
			{
				btn = toggleFilters[index];
				iGUIHelper.RenameByOrder(btn.container.gameObject, i);
			}
		}
		RefreshScroll();
		if (wasSelectedRemoved) {
			HandleStateChanged();
		}
	}

	public bool HasChanges()
	{
		return selectedFilters.Count > 0;
	}

	void HandleStateChanged()
	{
		if (consumeToggleEvents) {
			return;
		}
		// The list is rebuilt from the dictionary, so selection order follows dictionary
		// enumeration, not display order.
		selectedFilters = 
			control2data.Where(k2v => k2v.Key.IsOn())
			.ToList()
			.ConvertAll(k2vl => k2vl.Value);
		header.SetSelectedCount(selectedFilters.Count);
		if (onSelectedChanged != null) {
			onSelectedChanged();
		}
	}

	void FilterClicked(ToggleStrokeButton filter)
	{
		filter.Toggle();
		if (onUserClick != null) {
			onUserClick();
		}
	}

	void RefreshScroll()
	{
		// Only enabled rows count, and each is 48 tall to match filterHeight; for example, 5
		// visible rows give an area height of 240, and 0 rows shows the no-matches label.
		int count = toggleFilters.Where(f => f.container.enabled).ToList().Count;
		scrollView.areaHeight = count * 48;
		scrollView.refreshRect();
		if(noMatchesFoundLabel != null) {
			noMatchesFoundLabel.enabled = count == 0;
			noMatchesFoundLabel.label.text = UserText.NoMatchesFound;
		}
	}


	public void Open(float height, int order, Action onFinish)
	{
		if(!contentHidden) {
			if(onFinish != null) {
				onFinish();
			}
			return;
		}
		StopAnimation();
		header.ToggleView(true);
		contentHidden = false;
		crop.setEnabled(true);
		// Example: order 2 targets y = -96, two header heights up, while the height grows to the
		// requested value.
		float y = order * headerHeight;
		anim = StartCoroutine(AnimateCropHeight(height, -y, onFinish));
	}

	public void Hide()
	{
		if(contentHidden)
		{
			return;
		}
		StopAnimation();
		header.ToggleView(false);
		contentHidden = true;
		// Collapsing animates back to header height at y 0 and disables crop only when the
		// animation ends, so the content stays visible while it shrinks.
		anim = StartCoroutine(AnimateCropHeight(headerHeight, 0, ()=> {
			crop.setEnabled(false);
		}));
	}

	void StopAnimation()
	{
		if(anim != null)
		{
			StopCoroutine(anim);
			anim = null;
		}
	}

	System.Collections.IEnumerator AnimateCropHeight(float heightTo, float yTo, Action onFinish = null)
	{
		// The lerp fraction runs from 0 toward 1 over 0.3 s of frame time; the final SetHeight
		// after the loop lands exactly on the target even if the last frame overshot.
		float time = 0.3f;
		float timeLeft = time;
		float heightFrom = container.positionAndSize.height;
		float yFrom = container.positionAndSize.y;
		while(timeLeft >= 0)
		{
			SetHeight(Mathf.Lerp(heightFrom, heightTo, 1 - timeLeft / time), Mathf.Lerp(yFrom, yTo, 1 - timeLeft / time));
			yield return new WaitForEndOfFrame();
			timeLeft -= Time.deltaTime;
		}
		SetHeight(heightTo, yTo);
		// Cleared here so a later StopAnimation does not stop a coroutine that has already ended.
		anim = null;
		if(onFinish != null) {
			onFinish();
		}
	}

	void SetHeight(float h, float y)
	{
		// The scroll area gets what is left after the header and one 48 row, less a further 48
		// when the cross row is shown; for example, h 400 gives 304, or 256 with the cross row.
		float scrollh = h - filterHeight - headerHeight;
		if (crossButtonEnabled) {
			scrollh -= searchHeight;
		}
		scrollContainer.positionAndSize.height = scrollh;
		container.positionAndSize.y = y;
		container.positionAndSize.height = h;
		container.container.refreshRect();
	}
}
