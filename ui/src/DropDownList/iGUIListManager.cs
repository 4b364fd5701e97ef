/*
 * Runs a drop-down list: the title toggle button opens and closes the item container, and opening
 * it calls Refresh, which starts BuildList as a coroutine. BuildList clears the old items only
 * when a rebuild is flagged, then lets ListBuilder create items, which AddItem2Gallery parents
 * under itemList. Once a build succeeds, the item whose Id matches the title shown before the
 * rebuild is selected again. Setting SelectedItem unselects the old item, selects the new one and
 * writes its Id, or a placeholder text, into the title. Any enable callback from the holder
 * element closes the list.
 */
using System;
using UnityEngine;
using System.Collections;
using iGUI;

namespace DropDownList
{
    [RequireComponent(typeof ( iGUIElement ))]
    public abstract class iGUIListManager : MonoBehaviour
    {
        public iGUIToggleButtonExtented titleButton;
        public iGUIContainer itemList;
        private iGUIElement holder;
        iGUIListItem _selectedItem;
        private bool _needRebuild = true;
        Coroutine coroutine;
        public ListBuilder ListBuilder;

        public bool Visible
        {
            get { return itemList != null && itemList.enabled; }
            set
            {
                if ( itemList == null || titleButton == null )
                    return;
                // Returning here when nothing changes keeps reopening from starting a second
                // Refresh.
                if ( itemList.enabled == value )
                    return;
                itemList.setEnabled( value );
                // Keeps the toggle's look in step with the list, whether the list was opened by a
                // click or from code.
                titleButton.CurrentState = value ? iGUIToggleButton.State.On : iGUIToggleButton.State.Off;
                if ( value )
                    Refresh();
            }
        }

        public string Title
        {
            get { return titleButton != null ? titleButton.label.text : string.Empty; }
            set
            {
                if ( titleButton == null )
                    return;

                titleButton.label.text = value;
            }
        }

        protected virtual void Awake()
        {
            holder = GetComponent<iGUIElement>();
            // Registered once here and never removed, so the holder's enable callback closes the
            // list for as long as this component exists.
            holder.enableCallback += element => Visible = false;

            if ( titleButton != null )
                titleButton.clickCallback += clickCallback;
        }

        /// <summary>
        /// The base handling of an item only closes the list; subclasses add their own work and can
        /// call this to close it.
        /// </summary>
        public virtual void ProcessItem(iGUIListItem item)
        {
            Visible = false;
        }

        public iGUIListItem SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                if ( _selectedItem == value )
                    return;
                if ( _selectedItem != null )
                    _selectedItem.UnSelect();
                _selectedItem = value;

                if ( _selectedItem != null )
                    _selectedItem.Select();

                // With no selection the title shows the placeholder text, which Refresh later
                // passes to Find like any other title.
                var s = ( _selectedItem != null ) ? _selectedItem.Id : aux.UserText.selectDropDownListItem;

                Title = s;
            }
        }

        protected bool NeedRebuild
        {
            get
            {
                // The |= keeps the flag set after the builder's Dirty clears, so only a finished
                // build at the end of BuildList resets it.
                _needRebuild |= ( ListBuilder != null && ListBuilder.Dirty);
                return _needRebuild;
            }
        }

        protected IEnumerator BuildList(Action<bool> finishCallBack)
        {
            if ( !NeedRebuild )
            {
                if ( finishCallBack != null )
                    finishCallBack( false );
                yield break;
            }

            // Clearing runs before the builder check, so with no ListBuilder the list stays empty
            // and the rebuild flag stays set.
            ClearList();

            if ( ListBuilder == null )
            {
                if ( finishCallBack != null )
                    finishCallBack( false );
                yield break;
            }

            Action<iGUIListItem> action;
            action = item =>  AddItem2Gallery( item );
            var enumerator = ListBuilder.BuildList( action );
            // Forwards every value the builder yields, so building can spread over several frames.
            while ( enumerator.MoveNext() )
                yield return enumerator.Current;

            itemList.refreshRect();
            _needRebuild = false;
            if ( finishCallBack != null )
                finishCallBack( true );
        }

        protected void Select(string id)
        {
            var item = Find( id );
            SelectedItem = item;
        }

        protected virtual void clickCallback(iGUIElement caller)
        {
            Visible = !Visible;
        }

        protected iGUIListItem Find(string id)
        {
            if (itemList == null || itemList.itemCount == 0)
                return null;

            foreach(var element in itemList.items)
            {
                var item = element.GetComponent<iGUIListItem>();
                if (item == null)
                    continue;
                // Ids are matched ignoring case, so "Item" and "ITEM" select the same entry; the
                // first match in container order wins.
                if (item.Id.Equals(id, StringComparison.InvariantCultureIgnoreCase))
                    return item;
            }

            return null;
        }

        public void Refresh()
        {
            // Only one build runs at a time; calls made while it runs are ignored rather than
            // queued.
            if (coroutine != null)
                return;

            // Read before BuildList runs, because ClearList sets SelectedItem to null, and that
            // turns the title into the placeholder.
            var previousTitle = Title;
            bool done = false;
            Action<bool> action = result =>
            {
                if (result)
                {
                    // Reselects by the title held before the rebuild so the previous choice survives it.
                    var s = previousTitle;
                    Select(s);
                }
                coroutine = null;
                done = true;
            };

            var routine = BuildList(action);
            var started = StartCoroutine(routine);
            // If BuildList ends without yielding, for example when no rebuild is needed, the
            // callback has already run inside StartCoroutine; storing the handle then would leave
            // coroutine non-null and block every later Refresh.
            if (!done)
                coroutine = started;
        }

        private void AddItem2Gallery(iGUIListItem item)
        {
            if ( item == null )
                return;

            // Each built item gets a reference back to this manager.
            item.controller = this;
            item.transform.parent = itemList.transform;
        }

        private void ClearList()
        {
            SelectedItem = null;
            if ( itemList != null && itemList.itemCount > 0 )
                itemList.removeAll();
        }

        /// <summary>
        /// Stacks the container's items from the top in their stored order, e.g. heights 20 and 30
        /// give y values 0 and 20.
        /// </summary>
        static void ArrangeItems( iGUIContainer container )
        {
            float y = 0f;
            foreach ( var item in container.items )
            {
                item.setY( y );
                y += item.getAbsoluteRectNonScaled().height;
            }

            container.refreshRect();
        }

    }
}
