/*
 * Drives a sorting panel made of a header, a list of toggle buttons built from IGotName items that
 * act as a single choice, and two two-way filters bound to static flags on MarkersHelper. Refresh
 * matches existing buttons to the incoming items by their displayed text, creates or removes
 * buttons, turns the first one on, then relocalizes the buttons and resizes the scroll area. A
 * click goes through FilterClicked, which quietly turns every other button off. The resulting
 * state change rebuilds the selection and raises onSelectedChanged. Open and Hide animate the
 * container's y and height through one coroutine, stopping any running one first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using aux;
using iGUI;
using UnityEngine;
using Daltalia.Localization;

[RequireComponent(typeof(iGUIElement))]
public class MarkerSortingFilter : MonoBehaviour, IFilterSet {

    public enum eSortings {
        eDate,
        eStatus,
        eDeadline,
        eAssignee
    }

    #region serialized
    /// <summary>
    /// Not serialized; it is filled from the required iGUIElement in Awake and exposed through the
    /// container property.
    /// </summary>
    [NonSerialized]
    public iGUIElement _container;
    [SerializeField] MarkerFilterHeader header;
    [SerializeField] iGUILabel headerName;
    [SerializeField] iGUIElement crop;
    [SerializeField] iGUIElement sortOptionsContainer;
    [SerializeField] iGUIScrollView scrollView;
    [SerializeField] ToggleStrokeButton toggleFilterPrefab;
    [SerializeField] iGUIElement scrollContainer;
    [SerializeField] iGUIElement topHeaderBorder;
    [SerializeField] TwoFilterGroup ascendingFilter;
    [SerializeField] TwoFilterGroup notificationFirstFilter;
    #endregion

    /// <summary>
    /// Serves as the collapsed height in Hide and as the height of each row in RefreshScroll.
    /// </summary>
    const float headerHeight = 48f;
    const float sortOptionsHeight = 192f;

    //system
    public event Action onEdit;
    public event Action onDone;
    public event Action onSelectedChanged;
    public event Action onUserClick;
    //--system

    //cache
    List<ToggleStrokeButton> toggleFilters = new List<ToggleStrokeButton>();
    /// <summary>
    /// Maps each created button to the item it was built from. Entries must be added and removed
    /// together with toggleFilters, because LocalizeBtns and HandleStateChanged read only this map.
    /// </summary>
    Dictionary<ToggleStrokeButton, IGotName> control2data = new Dictionary<ToggleStrokeButton, IGotName>();

    /// <summary>
    /// HandleStateChanged replaces this list as a whole, and SelectedItems hands out this same
    /// instance.
    /// </summary>
    List<IGotName> selectedFilters = new List<IGotName>();

    //--cache
    public bool contentHidden = true;

    /// <summary>
    /// True only while FilterClicked turns the other buttons off, so HandleStateChanged ignores
    /// those intermediate changes.
    /// </summary>
    bool consumeToggleEvents;
    /// <summary>
    /// Kept by SetCaptionKey so the caption can be localized again when the language changes.
    /// </summary>
    string localizationKey;

    /// <summary>
    /// The running animation, cleared by StopAnimation or when AnimateCropHeight ends.
    /// </summary>
    Coroutine anim;

    void Awake() {

        _container = GetComponent<iGUIElement>();

        header.onEdit += OnEditClicked;
        header.onDone += OnDoneClicked;

        Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;

        // The filter starts from the current MarkersHelper.Ascending, and a change writes the new
        // value back and raises onSelectedChanged.
        ascendingFilter.Init(UserText.AscendingSortKey, UserText.DescendingSortKey, MarkersHelper.Ascending);
        ascendingFilter.OnFilterChanged += (acsend) => {
            MarkersHelper.Ascending = acsend;
            if (onSelectedChanged != null) {
                onSelectedChanged();
            }
        };

        // The flag is stored inverted: choosing notifications first (true) sets IgnoreNotification
        // to false, and the filter starts from its negation.
        notificationFirstFilter.Init(UserText.NotificationFirstSortKey, UserText.IgnoreNotificationsSortKey, !MarkersHelper.IgnoreNotification);
        notificationFirstFilter.OnFilterChanged += (notifFirst) => {
            MarkersHelper.IgnoreNotification = !notifFirst;
            if (onSelectedChanged != null) {
                onSelectedChanged();
            }
        };
        
    }

    void HandleOnLanguageWasChanged() {
        SetCaptionKey(localizationKey);
        LocalizeBtns();
    }

    void LocalizeBtns() {
        var localizationService = Singleton<LocalizationImpl>.Instance;

        foreach (var k2v in control2data) {
            // The label is localized from the item's nameStr, so the unlocalized key stays in the
            // data.
            k2v.Key.SetText(localizationService.Localize(k2v.Value.nameStr), 232);
        }
    }

    #region implemented

    public List<IGotName> SelectedItems() {
        return selectedFilters;
    }

    public void Reset() {}

    public void ClearSelected() {}

    public bool HasChanges() { return false; }

    #endregion

    //header events
    void OnEditClicked() { 
        if(onEdit != null)
            onEdit();
    }

    void OnDoneClicked() {

        if (onDone != null)
            onDone();
    }

    public void SetTextAnchor(iGUIElement elem, bool centerOnElement) {}

    public void ToggleTopBorder(bool enable) {
        topHeaderBorder.setEnabled(enable);
    }

    #region sort methods

    /// <summary>
    /// Uses string.CompareTo, which compares by the current culture and throws if x.nameStr is
    /// null.
    /// </summary>
    public static int CompareIGotName(IGotName x, IGotName y) {
        return x.nameStr.CompareTo(y.nameStr);
    }

    #endregion



    /// <summary>
    /// Detaching first removes the button from the hierarchy at once, because Destroy only takes
    /// effect at the end of the frame.
    /// </summary>
    void Clear() {
        toggleFilters.ForEach((a) => {
            a.transform.parent = null;
            GameObject.Destroy(a.gameObject);
        });

        toggleFilters.Clear();
        control2data.Clear();
    }

    #region api
    public void SetCaptionKey(string key) {
        localizationKey = key;
        var localizationService = Singleton<LocalizationImpl>.Instance;
        string localized = localizationService.Localize(localizationKey);
        headerName.label.text = localized;
    }

    public void Refresh(List<IGotName> toggleNames) {
        ////clean
        //1 toggles
        var toggleToDelete = toggleFilters.Where(t => !toggleNames.Exists(newt => newt.nameStr == t.Text())).ToList();
        // Buttons whose text matches none of the new names are removed. For example, buttons A,B,C
        // with names B,C,D lose A.
        toggleToDelete.ForEach( a => {
            a.transform.parent = null;
            GameObject.Destroy(a.gameObject);
            toggleFilters.Remove(a);

            control2data.Remove(a);
        });
        //--toggles
        ////--clean

        for (int i = 0; i < toggleNames.Count; i++) {
            var item = toggleNames[i];

            // A button whose text equals the item's name is reused. Otherwise a new one is cloned
            // from the prefab and named after its index i.
            var toggleIndex = toggleFilters.FindIndex(t => t.Text() == item.nameStr);

            //// add
            if (toggleIndex < 0) {
                IGotName passiedItem = item;

                GameObject clone = (GameObject)GameObject.Instantiate(toggleFilterPrefab.gameObject);
                clone.transform.parent = scrollView.transform;

                iGUIHelper.NameByOrder(clone, i);

                ToggleStrokeButton btn = clone.GetComponent<ToggleStrokeButton>();
                // The lambda captures this iteration's btn, so each button reports itself.
                btn.onClick += () => { FilterClicked(btn); };

                btn.stateChanged += (state) => {
                    HandleStateChanged();
                };

                btn.SetText(passiedItem.nameStr, 232);
                btn.container.setWidth(256);

                toggleFilters.Add(btn);

                control2data.Add(btn, passiedItem);
            }
            else { 
                //// update existing
                var btn = toggleFilters[toggleIndex];

                // Renames only when the list position differs from i. In the example, after A is
                // removed B sits at 0 and C at 1, matching i, so neither is renamed.
                if (toggleIndex != i) {
                    iGUIHelper.RenameByOrder(btn.container.gameObject, i);
                }
            }
        }

        // Turns the first button on after every refresh so that one option is selected.
        if (toggleFilters.Any()) {
            toggleFilters[0].Toggle(true);
        }

        // Runs after the loop because new buttons were given the raw nameStr.
        LocalizeBtns();
        RefreshScroll();
    }
 
    #endregion

    void HandleStateChanged() {
        if (consumeToggleEvents)
            return;

        // Collects the items of every button that is on, in map order, and the header shows how
        // many there are.
        selectedFilters = control2data.Where(k2v => k2v.Key.IsOn()).ToList().ConvertAll(k2vl => k2vl.Value);
        header.SetSelectedCount(selectedFilters.Count);

        if (onSelectedChanged != null) {
            onSelectedChanged();
        }
    }
    
    void FilterClicked(ToggleStrokeButton filter) {
        // Clicking a button that is already on does nothing, so the selection never becomes empty
        // through a click.
        if (!filter.IsOn()) {

            consumeToggleEvents = true;
            control2data.Keys.ToList().ForEach(e => { if (e.IsOn()) e.Toggle(false); });
            consumeToggleEvents = false;

            filter.Toggle();
            
            if (onUserClick != null) {
                onUserClick();
            }
        }
    }

    void RefreshScroll() {
        // Counts only enabled buttons; for example, 4 enabled buttons give an area of 192.
        var visibleItemsCount = toggleFilters.Where(f => f.container.enabled).ToList().Count;
        scrollView.areaHeight = visibleItemsCount * headerHeight;
        scrollView.refreshRect();
    }

    public void Open(float height, int order, Action onFinish) {
        // When the panel is already open, onFinish runs at once with no animation.
        if (!contentHidden) {
            if (onFinish != null) {
                onFinish.Invoke();
            }
            return;
        }

        StopAnimation();
        
        header.ToggleView(true);
        contentHidden = false;
        crop.setEnabled(true);
        sortOptionsContainer.setEnabled(true);

        // With order 2 the target y is -96, so the panel moves up by two rows while it grows to
        // height.
        float y = order * 48;
        anim = StartCoroutine(AnimateCropHeight(height, -y, onFinish));
    }

    public void Hide() {
        if (contentHidden)
            return;

        StopAnimation();

        header.ToggleView(false);

        // Crop and options are disabled only after the collapse finishes, so they stay visible
        // while it animates.
        Action disable = () => {
            crop.setEnabled(false);
            sortOptionsContainer.setEnabled(false);
        };
        
        // Set before the animation starts, so a second Hide returns early.
        contentHidden = true;

        anim = StartCoroutine(AnimateCropHeight(headerHeight, 0f, disable));
    }

    void StopAnimation() {
        if (anim != null) {
            StopCoroutine(anim);
            anim = null;
        }
    }

    /// <summary>
    /// Interpolates linearly from the current y and height over 0.3 seconds, one step per frame.
    /// The loop can stop before percent reaches 1, so the final SetHeight snaps to the exact
    /// target.
    /// </summary>
    IEnumerator AnimateCropHeight(float heightTo, float yTo, Action onFinish = null) {
        float time = 0.3f;
        float timeLeft = time;

        float yFrom = container.positionAndSize.y;
        float heightFrom = container.positionAndSize.height;

        while (timeLeft >= 0) {
            float percent = 1 - timeLeft / time;
            SetHeight(UnityEngine.Mathf.Lerp(heightFrom, heightTo, percent), UnityEngine.Mathf.Lerp(yFrom, yTo, percent));
            yield return new WaitForEndOfFrame();
            timeLeft -= Time.deltaTime;
        }
        
        SetHeight(heightTo, yTo);
        // Cleared before onFinish runs, so the callback can start a new animation without it being
        // lost.
        anim = null;
        if (onFinish != null) {
            onFinish.Invoke();
        }
    }

    /// <summary>
    /// After writing y and height, asks the element's container to recompute its rect so the change
    /// shows.
    /// </summary>
    void SetHeight(float h, float y) {
        container.positionAndSize.y = y;
        container.positionAndSize.height = h;
        container.container.refreshRect();
    }

    public iGUIElement container { get { return _container; } }
    public bool Blocked { get; set; }
}
