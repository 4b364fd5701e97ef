/*
 * Discipline filter panel. Awake registers six disciplines, each with a bit value: None is 0 and
 * the others run from 1 to 16. Start then spawns one radio filter per discipline into a stacked
 * container. Clicking a filter toggles it, and SelectFilter rebuilds a combined bit mask from
 * every active filter and raises OnFilterValueChanged. MatchFilter tests an item's Discipline
 * against that mask and handles the zero-valued None entry separately. The panel starts disabled
 * and is shown only through ToggleVisibility.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using layers;
using UnityEngine;
using iGUI;
using ui;
using vim;

[RequireComponent(typeof(iGUIElement))]
public class ObjectFilters : MonoBehaviour, FilterRequest<CategoryItem>
{
    [NonSerialized]
    public iGUIElement container;
    [SerializeField]
    private ObjectsRadioFilter radioFilterPrefab;
    [SerializeField]
    private iGUIElement radioFiltersCropContainer;
    [SerializeField]
    private iGUIElement toggleFiltersContainer;
    [SerializeField]
    private ToggleFiltersController toggleFiltersPrefab;

    /// <summary>
    /// Each entry gets a fresh Guid, which SelectFilter compares with a spawned filter's ID to find
    /// that filter's bit value.
    /// </summary>
    private List<DisciplineFilterData> radioFiltersData = new List<DisciplineFilterData>();
    private List<ObjectsRadioFilter> radioFilters = new List<ObjectsRadioFilter>();
    private MarkerRadioFilter selectedRadioFilter;
    /// <summary>
    /// Holds the OR of the bit values of all active filters, or -1 when no filter is active.
    /// </summary>
    private int selectedDiscipline = -1;
    /// <summary>
    /// Kept apart from the mask because None contributes bit 0, which an OR cannot record.
    /// </summary>
    private bool noneDisciplineIsSelected = false;

    /// <summary>
    /// Starts as a no-op delegate so SelectFilter can invoke it without a null check.
    /// </summary>
    private Action selectionChanged = () => { };

    public void ToggleVisibility(bool visible)
    {
        container.setEnabled(visible);
    }

    private void Awake()
    {
        container = GetComponent<iGUIElement>();

        radioFiltersData.Add(new DisciplineFilterData("None", 0));
        radioFiltersData.Add(new DisciplineFilterData("Architecture", 1));
        radioFiltersData.Add(new DisciplineFilterData("Structure", 2));
        radioFiltersData.Add(new DisciplineFilterData("Mechanical", 4));
        radioFiltersData.Add(new DisciplineFilterData("Electrical", 8));
        radioFiltersData.Add(new DisciplineFilterData("Pipes", 16));

        // The panel stays hidden until the owning window turns the filters on.
        container.setEnabled(false);
    }

    void Start()
    {
        InitRadioFilters();
    }

    private void InitRadioFilters()
    {
        foreach (DisciplineFilterData data in radioFiltersData)
        {

            GameObject objectAsset = Instantiate(radioFilterPrefab.gameObject);
            if (objectAsset == null) continue;
            objectAsset.transform.parent = radioFiltersCropContainer.transform;
            iGUIHelper.NameByOrder(objectAsset, radioFiltersData.Count);
            ObjectsRadioFilter filter = objectAsset.GetComponent<ObjectsRadioFilter>();
            filter.onClick += () => OnRadioFilterClick(filter);
            filter.Init(data.Title, data.ID);
            filter.container.setWidth(256);
            radioFilters.Add(filter);
        }

        // Each row is 48 units tall, so six filters give a 288-unit container.
        radioFiltersCropContainer.setHeight(radioFilters.Count * 48);
    }

    void OnRadioFilterClick(ObjectsRadioFilter filter)
    {
        // is_active is read before SelectFilter calls Toggle, so it holds the filter's state from
        // before this click.
        Statistics.AddStat(StatActionType.FilterDiscipline, new Dictionary<string, string>
                                                              {
                                                                  {"id", filter.text},
                                                                  {"is_active", filter.CurrentState.ToString()}
                                                              });
        SelectFilter(filter);
    }

    private void SelectFilter(ObjectsRadioFilter filter)
    {
        // Toggle runs first so the loop below sees the new state of the clicked filter.
        filter.Toggle();
        var radioFilter = radioFiltersData.FirstOrDefault(d => d.ID == filter.ID);
        if (radioFilter != null && radioFilter.BitValue == 0)
        {
            noneDisciplineIsSelected = filter.CurrentState;
        }
        // Example: with Architecture (1) and Pipes (16) active, the mask becomes 1 and then 1 | 16
        // = 17. With only None active, the mask is 0.
        selectedDiscipline = -1;
        bool firstSelected = true;
        foreach (ObjectsRadioFilter radioFilter2 in radioFilters)
        {
            if (!radioFilter2.CurrentState)
                continue;

            DisciplineFilterData firstOrDefault = radioFiltersData.FirstOrDefault(d => d.ID == radioFilter2.ID);
            // If an active filter has no matching entry, the method ends here without raising
            // selectionChanged.
            if (firstOrDefault == null) return;
            if (firstSelected)
            {
                selectedDiscipline = firstOrDefault.BitValue;
                firstSelected = false;
            }
            else
            {
                selectedDiscipline |= firstOrDefault.BitValue;
            }

        }

        selectionChanged();
    }

    public bool IsActive
    {
        get { return true; }
    }

    public bool HasSelected()
    {
        return radioFilters.Any(radioFilter => radioFilter.CurrentState);
    }

    public event Action OnFilterValueChanged
    {
        add
        {
            // Lock-free add: the handler is combined onto a snapshot, which is published only if
            // selectionChanged still holds that snapshot. Otherwise the loop retries with the
            // newer value.
            Action historyDelegate = selectionChanged;
            Action currentDelegate;
            do
            {
                currentDelegate = historyDelegate;
                var combinedDelegate = (Action)Delegate.Combine(currentDelegate, value);
                historyDelegate = Interlocked.CompareExchange(ref selectionChanged, combinedDelegate, currentDelegate);
            } while (historyDelegate != currentDelegate);
        }
        remove
        {
            Action historyDelegate = selectionChanged;
            Action currentDelegate;
            do
            {
                currentDelegate = historyDelegate;
                // Uses the same retry loop as add, but removes the handler.
                var combinedDelegate = (Action)Delegate.Remove(currentDelegate, value);
                historyDelegate = Interlocked.CompareExchange(ref selectionChanged, combinedDelegate, currentDelegate);
            } while (historyDelegate != currentDelegate);
        }
    }

    public bool MatchFilter(CategoryItem item)
    {
        // With no active filter, or a null item, every item matches.
        bool match = true;

        if (HasSelected() && item != null)
        {
            // Example with mask 17 (Architecture and Pipes): Discipline 16 matches and 8 does not.
            // If None is also active, Discipline 0 matches too.
            if (selectedDiscipline != 0)
            {
                 match = (item.Discipline & selectedDiscipline) != 0;
                if (noneDisciplineIsSelected)
                {
                    match |= item.Discipline == 0;
                }
            }
            else
            {
                // A mask of 0 means None is the only active filter, so only items with no
                // discipline match.
                match = item.Discipline == 0;
            }
        }
        return match;
    }

    public int OrderID
    {
        // Always returns 0, and the setter discards its value.
        get { return 0; }
        set { }
    }

    /// <summary>
    /// Holds the title, bit value and a per-instance Guid for one discipline; none of them change
    /// after construction.
    /// </summary>
    private class DisciplineFilterData
    {
        public DisciplineFilterData(string title, int value)
        {
            Title = title;
            BitValue = value;
            ID = Guid.NewGuid();
        }

        public string Title { get; private set; }
        public Guid ID { get; private set; }
        public int BitValue { get; private set; }
    }
}
