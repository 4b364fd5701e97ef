/*
 * Keeps a group of items in which at most one id is selected. Items listed in elements are wired
 * in Awake: each gets its Selected flag and sibling index and reports clicks to OnActionHandler.
 * That handler selects the clicked item when doesSelectItemOnClick is set, then raises
 * OnItemClicked. Setting SelectedItemId deselects the old item, selects the new one and raises
 * OnSelectedItemChanged; the selected item is looked up by id and cached.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ui5
{
    [RequireComponent(typeof(RectTransform))]
    public class RadioGroup5 : MonoBehaviour
    {
        public RectTransform Holder { get; private set; }

        /// <summary>
        /// A value of -1 means nothing is selected.
        /// </summary>
        public int SelectedItemId
        {
            get { return _selectedItemId; }
            set
            {
                // Setting the current id again does nothing and fires no event.
                if (_selectedItemId == value)
                {
                    return;
                }
                if (SelectedItem != null)
                {
                    SelectedItem.Selected = false;
                }
                // After the id changes, SelectedItem resolves to the item with the new id.
                _selectedItemId = value;
                if (SelectedItem != null)
                {
                    SelectedItem.Selected = true;
                }

                // Fires even when no item has the new id.
                FireOnSelectedItemChanged();
            }
        }

        public RadioGroupItem5 Find(int id)
        {
            // Returns null for a null or empty list; otherwise returns the first non-null item
            // with that id.
            if (elements == null || elements.Count == 0)
            {
                return null;
            }
            Predicate<RadioGroupItem5> predicate = delegate(RadioGroupItem5 item)
            {
                return item != null && item.Id == id;
            };
            return elements.Find(predicate);
        }

        public virtual RadioGroupItem5 SelectedItem
        {
            get
            {
                // The cached item is reused while its id equals SelectedItemId. With no cached
                // item, -1 stands in for its id, so a selection of -1 keeps returning null without
                // searching.
                var id = (_selectedItem != null) ? _selectedItem.Id : -1;
                if (id != SelectedItemId)
                {
                    _selectedItem = Find(SelectedItemId);
                }
                return _selectedItem;
            }
        }


        public event Action OnSelectedItemChanged;

        protected void FireOnSelectedItemChanged()
        {
            if (OnSelectedItemChanged != null)
            {
                OnSelectedItemChanged();
            }
        }


        [SerializeField]
        protected List<RadioGroupItem5> elements;

        [SerializeField]
        private bool doesSelectItemOnClick = false;

        [SerializeField]
        private bool reassignSiblingIndexesInAwake = true;

        /// <summary>
        /// Ids of the items found in Awake, in list order.
        /// </summary>
        protected List<int> items = new List<int>();

        private int _selectedItemId = -1;

        private RadioGroupItem5 _selectedItem;


        protected virtual void Awake()
        {
            Holder = GetComponent<RectTransform>();
            for (int i = 0; i < elements.Count; i++)
            {
                var item = elements[i];
                if (item == null)
                {
                    continue;
                }
                items.Add(item.Id);
                // The item first gets its current sibling index; Rearrage can then replace it with
                // its list position.
                Initialize(item, item.transform.GetSiblingIndex());
            }
            if (reassignSiblingIndexesInAwake) 
            {
                Rearrage();
            }
        }


        protected virtual void Start()
        {
            for (int i = 0; i < elements.Count; i++)
            {
                var element = elements[i];
                if (element == null)
                {
                    continue;
                }
                // Brings each item in line with any selection set before Start.
                element.Selected = (element == SelectedItem);
            }
        }


        public event Action<RadioGroupItem5> OnItemClicked;

        /// <summary>
        /// Listeners see the click only after the selection has changed.
        /// </summary>
        protected virtual void OnActionHandler(RadioGroupItem5 item)
        {
            if (doesSelectItemOnClick)
            {
                SelectedItemId = item.Id;
            }

            if (OnItemClicked != null)
            {
                OnItemClicked(item);
            }
        }


        protected virtual void Initialize(RadioGroupItem5 item, int siblingIndex)
        {
            if (item == null)
            {
                return;
            }
            // Does not unsubscribe first, so an item initialized twice has its clicks handled
            // twice.
            item.Selected = SelectedItemId == item.Id;
            item.SiblingIndex = siblingIndex;
            item.OnAction += OnActionHandler;
        }


        /// <summary>
        /// Gives each non-null item its index in elements, so null entries leave gaps in the
        /// numbering.
        /// </summary>
        protected virtual void Rearrage()
        {
            for (int i = 0; i < elements.Count; ++i)
            {
                if (elements[i] == null)
                {
                    continue;
                }
                elements[i].SiblingIndex = i;
            }
        }


        /// <summary>
        /// Empty hook for subclasses.
        /// </summary>
        protected virtual void Refresh()
        {

        }
    }
}
