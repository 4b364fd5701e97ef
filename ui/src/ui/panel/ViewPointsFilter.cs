/*
 * Filter that lets the view-point list show all view points, only original ones, or only ones
 * changed by the user, chosen through a RadioGroup whose item ids equal the enum values.
 * FilterByType raises OnFilterByTypeChanged, whose handler raises OnFilterValueChanged so the list
 * can re-apply filters. FilterByTypeSilence changes the selection without raising either event.
 */
using System;
using aux;
using ui.common;
using UnityEngine;

namespace ui.panel
{
    [RequireComponent(typeof(RadioGroup))]
    public sealed class ViewPointsFilter : MonoBehaviour, FilterRequest<ViewPointModel>
    {
        public enum FilterByTypeEnum
        {
            /// <summary>
            /// None (-1) makes IsActive false and matches no item.
            /// </summary>
            None = -1,
            All = 0,
            Original = 1,
            Evvirel = 2
        }

        private RadioGroup groupByType;
        private FilterByTypeEnum _filterByType = FilterByTypeEnum.None;

        private Action<FilterByTypeEnum> OnFilterByTypeChangedCallback;
        public event Action<FilterByTypeEnum> OnFilterByTypeChanged
        {
            add
            {
                OnFilterByTypeChangedCallback = (Action<FilterByTypeEnum>)Delegate.Combine(OnFilterByTypeChangedCallback, value);
            }
            remove
            {
                OnFilterByTypeChangedCallback = (Action<FilterByTypeEnum>)Delegate.Remove(OnFilterByTypeChangedCallback, value);
            }
        }

        public bool IsVisible
        {
            get { return groupByType.Holder.enabled; }
            set
            {
                if (IsVisible == value)
                    return;

                groupByType.Holder.setEnabled(value);
            }
        }

        public FilterByTypeEnum FilterByTypeSilence
        {
            // The getter is private, so outside code reads the value through FilterByType.
            private get
            {
                return _filterByType;
            }
            set
            {
                if (_filterByType == value)
                    return;

                // The field is stored before the radio group is updated. If the group reports the
                // change back through OnSelectedItemChanged, the FilterByType assignment sees an
                // equal value and returns.
                _filterByType = value;
                groupByType.SelectedItemId = (int)_filterByType;
            }
        }

        public FilterByTypeEnum FilterByType 
        {
            get
            {
                return FilterByTypeSilence;
            }
            set 
            {
                if(FilterByTypeSilence == value)
                    return;

                FilterByTypeSilence = value;
                
                if (OnFilterByTypeChangedCallback != null)
                    OnFilterByTypeChangedCallback(FilterByTypeSilence);
            }
        }

        private Action OnFilterValueChangedCallback;
        public event Action OnFilterValueChanged
        {
            add
            {
                OnFilterValueChangedCallback = (Action)Delegate.Combine(OnFilterValueChangedCallback, value);
            }
            remove
            {
                OnFilterValueChangedCallback = (Action)Delegate.Remove(OnFilterValueChangedCallback, value);
            }
        }

        private void FireOnFilterValueChanged()
        {
            if (OnFilterValueChangedCallback != null)
                OnFilterValueChangedCallback();
        }

        private void Awake()
        {
            groupByType = GetComponent<RadioGroup>();
            // Gives this filter order 1, while ViewPointModelSearchRequest defaults to 0.
            OrderID = 1;
        }

        void Start()
        {
            groupByType.OnSelectedItemChanged += item =>
            {
                FilterByType = (FilterByTypeEnum) item.Id;
            };

            // Selects All at startup. OnFilterValueChanged is wired only after this line, so the
            // initial selection reaches earlier OnFilterByTypeChanged subscribers but does not
            // raise OnFilterValueChanged.
            FilterByType = FilterByTypeEnum.All;

            OnFilterByTypeChanged += filterType =>
            {
                FireOnFilterValueChanged();
            };
        }

        #region FilterRequest implementation

        public int OrderID { get; set; }

        public bool IsActive
        {
            get
            {
                return FilterByType != FilterByTypeEnum.None;
            }
        }

        public string NoMatchesFoundMessage { get { return UserText.NoMatchesFound; } }

        public bool MatchFilter(ViewPointModel item)
        {
            if (item == null)
                return false;

            // All passes every non-null item, Evvirel passes user-changed ones, and Original
            // passes unchanged ones; None falls to the last line and fails. For example, an item
            // with changedByUser true under Original returns false.
            if (FilterByType == FilterByTypeEnum.All)
                return true;

            if (FilterByType == FilterByTypeEnum.Evvirel)
                return !item.IsOriginal;

            return FilterByType == FilterByTypeEnum.Original && item.IsOriginal;
        }

        #endregion
    }
}
