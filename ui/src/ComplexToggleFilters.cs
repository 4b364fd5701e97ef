/*
 * A collapsible filter group made of one radio filter set and a list of child filter sets. It
 * implements IFilterSet itself, so it can be opened and hidden like a child. Children added
 * through AddFilter are reparented, named by order and wired up. Editing one child hides the rest,
 * opens it over the panel and, once its animation ends, disables the others. Finishing one
 * re-enables every unblocked child and hides it. Open and Hide animate the container's height and
 * y in a coroutine. contentHidden tracks the open state, and anim holds the running coroutine so a
 * new animation stops the old one.
 */
using vim;
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

[RequireComponent(typeof(iGUI.iGUIElement))]
public class ComplexToggleFilters : MonoBehaviour, IFilterSet
{
    [NonSerialized] iGUI.iGUIElement _container;
    public iGUI.iGUIElement container { get { return _container; } }

    /// <summary>
    /// Children in the order they were added, which matches the names NameByOrder gives them.
    /// </summary>
    public List<IFilterSet> toggleFilters = new List<IFilterSet>();
    [SerializeField] MarkerFilterHeader header;
    [SerializeField] iGUI.iGUIElement crop;
    [SerializeField] iGUI.iGUIElement toggleFiltersContainer;
    [SerializeField] public RadioFiltersSet radioFilters;

    /// <summary>
    /// Starts hidden, so the first Open animates instead of returning early.
    /// </summary>
    [SerializeField] bool contentHidden = true;
    public bool Blocked { get; set; }

    /// <summary>
    /// Each header or row is 48 units tall; Open uses it as the per-row y offset and Hide as the
    /// collapsed height.
    /// </summary>
    const float headerHeight = 48;
    const float filterHeight = 48;
    const float searchHeight = 48;

    /// <summary>
    /// Kept so HandleOnLanguageWasChanged can re-localize the caption in the new language.
    /// </summary>
    string localizationKey;

    Coroutine anim;

    public event Action onEdit;
    public event Action onDone;
    public event Action OnRadioFilterValueChanged;
    public event Action onSelectedChanged;

    void Awake()
    {
        _container = GetComponent<iGUI.iGUIElement>();

        if (header != null)
        {
            header.onEdit += OnEditClicked;
            header.onDone += OnDoneClicked;
            header.onClear += OnClearClicked;
        }

        aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
    }

    void HandleOnLanguageWasChanged()
    {
        SetCaptionKey(localizationKey);
    }

    public void SetCaptionKey(string key)
    {
        if (header != null)
        {
            // The key is stored only when a header exists; otherwise nothing is remembered.
            localizationKey = key;
            string loc = aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance.Localize(localizationKey);
            header.SetCaption(loc);
        }
    }

    public void SetTextAnchor(iGUI.iGUIElement elem, bool centerOnElement)
    {       foreach (var tg in toggleFilters)
        {
            tg.SetTextAnchor(elem, centerOnElement);
        }
    }

    public void Reset()
    {
        radioFilters.Reset();
        // All children are reset before any done handling runs, so each child is hidden and every
        // unblocked one re-enabled from its fresh state.
        foreach (var filterSet in toggleFilters)
        {
            filterSet.Reset();
        }
        foreach (var filterSet in toggleFilters)
        {
            OnToggleFilterDone(filterSet);
        }
    }

    public void ClearSelected()
    {
        OnClearClicked();
    }

    public void ToggleTopBorder(bool enable)
    {
    }

    public void InitRadioFilters(List<MarkerFilers.Name2Func> data, int indx)
    {
        // Relays the radio set's change to OnRadioFilterValueChanged listeners; each call adds
        // another relay handler.
        radioFilters.OnFilterValueChanged += () =>
        {
            // callback for desktop radio select filters
            if (OnRadioFilterValueChanged != null)
                OnRadioFilterValueChanged();
        };
        radioFilters.Init(data, indx);

    }



    public void AddFilter(IFilterSet filtersSet)
    {
        filtersSet.container.transform.parent = toggleFiltersContainer.transform;

        // hierarchy order in inspection

        iGUIHelper.NameByOrder( // setting hierarchy order
            filtersSet.container.gameObject,
            1 + toggleFilters.Count
            );

        filtersSet.container.setWidth(256);

        // The lambdas capture filtersSet so the shared handlers know which child raised the event.
        filtersSet.onDone += () => OnToggleFilterDone(filtersSet);
        filtersSet.onEdit += () => OnToggleFilterEdit(filtersSet);
        filtersSet.onSelectedChanged += HandleOneOfFiltersChanged;
        toggleFilters.Add(filtersSet);
    }

    void HandleOneOfFiltersChanged()
    {
        if (header != null)
        {
            // The header count covers only children with changes; radio changes are not counted.
            header.SetSelectedCount(toggleFilters.FindAll(f => f.HasChanges()).Count);
        }
    }

    public bool HasChanges()
    {
        if (radioFilters.HasChanges())
            return true;
        foreach (var filter in toggleFilters)
        {
            if (filter.HasChanges())
                return true;
        }
        return false;
    }


    void OnClearClicked()
    {
        toggleFilters.ForEach(f =>
            {
                f.ClearSelected(); //NOTE This will trigger the HandleOneOfFiltersChanged()
            }
         );
    }

    void OnEditClicked()
    {
        if (onEdit != null)
            onEdit();
    }

    void OnDoneClicked()
    {
        if (onDone != null)
            onDone();
    }

    void OnToggleFilterDone(IFilterSet filter)
    {
        // Re-enables every child that is not Blocked and shows the radio filters again before
        // hiding the finished one.
        foreach (var tg in toggleFilters)
        {
            if (!tg.Blocked)
                tg.container.setEnabled(true);
        }
        radioFilters.ToggleVisible(true);

        filter.Hide();
        // First() throws on an empty list, so this needs at least one child added.
        toggleFilters.First().ToggleTopBorder(false);
    }

    void OnToggleFilterEdit(IFilterSet filter)
    {
        // The opened child gets the container's height minus one header row.
        float h = container.getAbsoluteRectNonScaled().height - headerHeight;
        toggleFilters.ForEach(f => f.Hide());

        // Runs after the child's open animation ends: it hides the radio filters and disables the
        // other children.
        Action openDone = delegate
        {
            radioFilters.ToggleVisible(false);
            DisableToggleSetsExceptThis(filter);
        };

        // The order is the child's sibling index minus 1 plus radioFilters.Count(). Example:
        // sibling index 2 with 3 radio entries gives order 4, so Open slides it to y = -192.
        filter.Open(h, filter.container.transform.GetSiblingIndex() - 1 + radioFilters.Count(), openDone);
        toggleFilters.First().ToggleTopBorder(true);
    }

    void DisableToggleSetsExceptThis(IFilterSet filter)
    {
        foreach (var tg in toggleFilters)
        {
            if (tg != filter)
                tg.container.setEnabled(false);
        }
    }

    public void Open(float height, int order, Action onFinish)
    {
        // Without a header or crop, Open does nothing and does not call onFinish.
        if (header == null || crop == null) return;

        // Already open: onFinish is called at once and no animation runs.
        if (!contentHidden)
        {
            if (onFinish != null) onFinish();
            return;
        }

        // Stops a running animation so two coroutines do not both drive the height.
        StopAnimation();

        header.ToggleView(true);
        contentHidden = false;
        crop.setEnabled(true);

        float y = order * headerHeight;
        anim = StartCoroutine(AnimateCropHeight(height, -y, onFinish));
    }

    public void Hide()
    {
        if (header == null || crop == null) return;

        if (contentHidden)
            return;

        StopAnimation();

        if (header != null) header.ToggleView(false);
        contentHidden = true;

        // Collapses to one header row at y 0, and disables crop only after the animation ends.
        anim = StartCoroutine(AnimateCropHeight(headerHeight, 0, () => crop.setEnabled(false)));

        // Closing this group also closes every child and re-enables the unblocked ones.
        foreach (var tg in toggleFilters)
            OnToggleFilterDone(tg);
    }

    void StopAnimation()
    {
        if (anim != null)
        {
            StopCoroutine(anim);
            anim = null;
        }
    }

    IEnumerator AnimateCropHeight(float heightTo, float yTo, Action onFinish = null)
    {
        float time = 0.3f;
        float timeLeft = time;

        // Starts from the current values, so an interrupted animation continues from where it
        // stopped.
        float yFrom = container.positionAndSize.y;
        float heightFrom = container.positionAndSize.height;

        // The blend factor is 1 - timeLeft / 0.3. Example: 0.15 s in it is 0.5, halfway between
        // start and target. The last frame may overshoot, so the target is set exactly after the
        // loop.
        while (timeLeft >= 0)
        {
            SetHeight(
                Mathf.Lerp(heightFrom, heightTo, 1 - timeLeft / time),
                Mathf.Lerp(yFrom, yTo, 1 - timeLeft / time)
            );

            yield return new WaitForEndOfFrame();
            timeLeft -= Time.deltaTime;
        }

        SetHeight(heightTo, yTo);
        // anim is cleared before onFinish, so an animation started from inside onFinish is not
        // lost.
        anim = null;

        if (onFinish != null) onFinish();
    }

    void SetHeight(float h, float y)
    {
        container.positionAndSize.y = y;
        container.positionAndSize.height = h;
        // The parent container refreshes its layout after the values change.
        container.container.refreshRect();
    }
}
