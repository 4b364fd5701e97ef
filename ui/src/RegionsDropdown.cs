/*
 * Shows a dropdown of server regions built from Web.GetServersList, with an auto-detect entry
 * first that wraps a null region. Refresh rebuilds one ToggleButton per entry from a prefab and
 * maps each wrapper to its button. It then reselects the entry whose id matches the one stored in
 * PlayerPrefs, or auto-detect if none matches. Selecting an entry switches the toggle states,
 * updates the header title and stores the id, so the choice is kept across sessions. The expand
 * button toggles the list area, and a click outside the area folds it after a short delay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using amazon.lib;
using aux;
using iGUI;
using ui.common;
using UnityEngine;
using vim;
        
public class RegionsDropdown : MonoBehaviour
{
    [SerializeField]
    private ToggleButton expandButton;
    [SerializeField]
    private ToggleButton expandButtonTextComponent;
    [SerializeField]
    private Area itemsArea;
    [SerializeField]
    private Transform itemsContainer;
    [SerializeField]
    private iGUIScrollView scrollView;
    [SerializeField]
    private ToggleButton itemPrefab;
    /// <summary>
    /// Upper limit for the height of the list area; taller content scrolls inside scrollView.
    /// </summary>
    [SerializeField]
    private float maxHeight = 204;
    private RegionWrapper selectedItem;

    /// <summary>
    /// SelectItem uses this map to switch the buttons on and off. The keys are wrapper instances,
    /// so each Refresh replaces all of them.
    /// </summary>
    private Dictionary<RegionWrapper, ToggleButton> item2control = new Dictionary<RegionWrapper, ToggleButton>();

    private List<ToggleButton> toggleItems = new List<ToggleButton>();

    void Awake()
    {
        // Loaded before any Refresh so the first rebuild can restore the earlier choice; an empty
        // string means auto-detect.
        _lastSelectedInComboBoxRegionId = PlayerPrefs.GetString(lastSelectedInComboBoxRegionIdKey, string.Empty);

        itemsArea.clickCallback += () => { };

        // An outside click folds the list through FoldWithDelay, 0.1 s later, not at once.
        itemsArea.OnExternalClick += () =>
        {
            StartCoroutine(FoldWithDelay());
        };

        expandButton.clickCallback += () => Expanded = !Expanded;
    }

    /// <summary>
    /// Returns null both when nothing is selected and when the auto-detect entry is selected,
    /// because that wrapper holds a null region.
    /// </summary>
    public ServerNode GetRegion()
    {
        if (selectedItem != null)
            return selectedItem.region;

        return null;
    }

    /// <summary>
    /// Wraps a ServerNode, or null for the auto-detect entry, and gives the label and id that the
    /// dropdown shows and stores.
    /// </summary>
    private class RegionWrapper
    {
        public RegionWrapper(ServerNode region)
        {
            this.region = region;
        }

        public ServerNode region { get; private set; }

        public string Name
        {
            get
            {
                if (region == null)
                {
                    return UserText.AutoDetect;
                }

                return UserText.GetLocalizedString(region.id);
            }
        }

        /// <summary>
        /// The empty id of the auto-detect entry matches the default read in Awake, so the two
        /// round-trip through PlayerPrefs.
        /// </summary>
        public string Id
        {
            get
            {
                if (region == null)
                {
                    return string.Empty;
                }

                return region.id;
            }
        }
    }

    private const string lastSelectedInComboBoxRegionIdKey = "lastSelectedInComboBoxRegionIdKey";

    private string _lastSelectedInComboBoxRegionId;

    /// <summary>
    /// The setter writes PlayerPrefs only when the value changes, so reselecting the same entry
    /// does no write.
    /// </summary>
    private string LastSelectedInComboBoxRegionId
    {
        get
        {
            return _lastSelectedInComboBoxRegionId;
        }
        set
        {
            if (_lastSelectedInComboBoxRegionId == value)
            {
                return;
            }

            _lastSelectedInComboBoxRegionId = value;
            PlayerPrefs.SetString(lastSelectedInComboBoxRegionIdKey, _lastSelectedInComboBoxRegionId);
        }
    }

    /// <summary>
    /// current starts as the auto-detect wrapper and is replaced by the wrapper whose id equals the
    /// stored one. If the list is null, has null nodes or has no match, auto-detect is selected.
    /// </summary>
    public void Refresh()
    {
        RegionWrapper auto = new RegionWrapper(null);
        List<RegionWrapper> all = new List<RegionWrapper>() { auto };

        ServerNodes list;
        Web.GetServersList(out list);

        if (list != null && list.nodes != null)
        {
            foreach (ServerNode i in list.nodes)
            {
                RegionWrapper item = new RegionWrapper(i);
                all.Add(item);

                if (i.id == LastSelectedInComboBoxRegionId)
                {
                    auto = item;
                }
            }
        }

        Refresh(all, auto);
    }

    private void Refresh(List<RegionWrapper> newItems, RegionWrapper current)
    {
        // Old buttons are detached and destroyed, and both collections are cleared, so
        // item2control holds only the new wrappers.
        toggleItems.ForEach((ToggleButton a) => { a.transform.parent = null; Destroy(a.gameObject); });
        toggleItems.Clear();
        item2control.Clear();
        // Cleared so SelectItem below does not look up a wrapper from the old list, which is no
        // longer a key in item2control.
        selectedItem = null;

        foreach (RegionWrapper i in newItems)
        {
            GameObject copy = GameObject.Instantiate(itemPrefab.gameObject) as GameObject;
            copy.transform.parent = itemsContainer;
            // Names the copy by its position, using the count before it is added.
            iGUIHelper.NameByOrder(copy, toggleItems.Count);

            ToggleButton control = copy.GetComponent<ToggleButton>();

            // The local copy gives each click handler its own wrapper to capture.
            RegionWrapper local = i;
            control.clickCallback += () => { SelectItem(local); Expanded = false; };
            control.Title = i.Name;

            toggleItems.Add(control);
            item2control[i] = control;
        }

        // current must be null or one of newItems; the dictionary indexer in SelectItem throws for
        // any other wrapper.
        SelectItem(current);
        itemsArea.refreshRect();

        RefreshScroll();
    }

    /// <summary>
    /// For 3 items needHeight = 9 + 117 = 126, which is below the default maxHeight of 204, so the
    /// area is 126 tall. For 6 items needHeight = 243, so the area is clipped to 204 while the
    /// scroll content stays 243 and the rest scrolls.
    /// </summary>
    private void RefreshScroll()
    {
        int itemsCount = toggleItems.Count;
        float needHeight = 4.5f * 2 + itemsCount * 39;
		float realHeight = Mathf.Min(needHeight, maxHeight);
		itemsArea.setHeight(realHeight);
        scrollView.areaHeight = needHeight;
		scrollView.refreshRect();
    }

    /// <summary>
    /// Turns off the previous button, turns on the new one and stores its id. Passing null clears
    /// the selection, shows the auto-detect title and stores an empty id.
    /// </summary>
    private void SelectItem(RegionWrapper item)
    {
        if (selectedItem != null)
        {
            ToggleButton prevControl = item2control[selectedItem];
            prevControl.Off();
        }

        selectedItem = item;

        if (item != null)
        {
            ToggleButton newControl = item2control[item];
            newControl.On();

            expandButtonTextComponent.Title = item.Name;
            LastSelectedInComboBoxRegionId = item.Id;
        }
        else
        {
            expandButtonTextComponent.Title = UserText.AutoDetect;
            LastSelectedInComboBoxRegionId = string.Empty;
        }
    }

    private bool _expanded = false;
    /// <summary>
    /// Repeated values are ignored. Otherwise the setter shows or hides the list area and sets the
    /// expand button's state to 1 when open and 0 when closed.
    /// </summary>
    private bool Expanded
    {
        get
        {
            return _expanded;
        }
        set
        {
            if (_expanded == value)
            {
                return;
            }
            _expanded = value;

            itemsArea.setEnabled(_expanded);
            expandButton.CurrentState = _expanded ? 1 : 0;
        }
    }
    
    IEnumerator FoldWithDelay()
    {
        yield return new WaitForSeconds(0.1f);
        Expanded = false;
    }

}
