/*
 * A picker control that shows a list of strings as check items, lets the user narrow it with a
 * text filter and reports the choice back through a callback. Init chooses which buttons are
 * visible, then init builds one UIItem per string, pre-checks those found in the caller's selected
 * list, and binds them to the list through the default collection view, which holds the filter and
 * an optional sort by FullName. In multi-choice mode, left clicks toggle the row under selection.
 * In single-choice mode, a selection change checks that row and commits at once. Committing
 * rewrites the caller's selected list, calls the callback with true and then clears all state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.ComponentModel;
using System.Windows.Controls;
using vim;
using DorviLin;
using System.Windows.Documents;
using System.Runtime.CompilerServices;

namespace BribeRo {
    public partial class MarkersDialogWatchers : ContentControl {
        /// <summary>
        /// `all` is the caller's full list of choices. `selected` is the caller's list, read to
        /// pre-check items and rewritten in place on OK. Both are dropped on close.
        /// </summary>
        List<String> all, selected;
        bool onlyOne;
        /// <summary>
        /// Receives true on commit and false on cancel. While null, the dialog counts as closed and
        /// every handler returns without acting.
        /// </summary>
        Action<bool> result;
        /// <summary>
        /// Holds one UIItem per entry of `all`, in that order. It stays the bound source underneath
        /// the view's filtering and sorting.
        /// </summary>
        ObservableCollection<UIItem> items = new ObservableCollection<UIItem>();

        public MarkersDialogWatchers() {
            InitializeComponent();
        }

        void opDialogCancel()
        {
            cancel_Click(null, null);
        }

        /// <summary>
        /// Clearing `result` turns later clicks and selection changes into no-ops. Emptying `items`
        /// leaves the bound list empty for the next Init.
        /// </summary>
        void doClose() {
            all = null;
            selected = null;
            result = null;
            items.Clear();
        }

        /// <summary>
        /// Public entry point: hides the restore button, shows the clear button only in
        /// multi-choice mode, then loads the data.
        /// </summary>
        public void Init(List<String> all, List<String> selected, bool onlyOne, Action<bool> result, bool sort = true) {
            restore.Visibility = System.Windows.Visibility.Hidden;
            if (onlyOne) {
                clear.Visibility = System.Windows.Visibility.Hidden;
            }
            else {
                clear.Visibility = System.Windows.Visibility.Visible;
            }
            init(all, selected, onlyOne, result, sort);
        }

        void init(List<String> all, List<String> selected, bool onlyOne, Action<bool> result, bool sort=true) {
            this.all = all;
            this.selected = selected;
            this.onlyOne = onlyOne;
            this.result = result;

            // Maps each string to its item, so every selected value is matched without a scan. A
            // duplicate string in `all` makes Add throw.
            Dictionary<String, UIItem> map = new Dictionary<string, UIItem>();
            UIItem item;
            foreach (var it in all) {
                item = new UIItem(it);
                items.Add(item);
                map.Add(it, item);
            }

            // Values in `selected` that are absent from `all` are ignored here, and they disappear
            // from `selected` once OK rebuilds it.
            foreach (var it in selected) {
                if (map.ContainsKey(it)) {
                    map[it].IsSelected = true;
                }
            }

            lstItems.ItemsSource = items;
            // The default view is shared by this source, so the filter and sort set here are what
            // the list shows and what Refresh re-evaluates. Sorting uses each item's FullName, not
            // its raw Title.
            ListCollectionView lstItemsView = CollectionViewSource.GetDefaultView(lstItems.ItemsSource) as ListCollectionView;
            lstItemsView.Filter = lstItems_Filter;
            if (sort) {
                lstItemsView.SortDescriptions.Add(new SortDescription("FullName", ListSortDirection.Ascending));
            }
            else {
                lstItemsView.SortDescriptions.Clear();
            }
        }

        /// <summary>
        /// Builds a choice list from the e-mail of each team member, in team order, with capacity
        /// preset to the team size.
        /// </summary>
        List<string> makeAll(List<ralveto.Project.TeamUser> team)
        {
            List<string> all = new List<string>(team.Count);
            foreach (var it in team)
            {
                all.Add(it.EMail);
            }
            return all;
        }

        #region filters, events

        /// <summary>
        /// Keeps an item when the filter box is empty or when its FullName contains the filter
        /// text, ignoring case. For example, the filter "ann" keeps "Joanna". Objects other than
        /// UIItem are always hidden.
        /// </summary>
        bool lstItems_Filter(object _item) {
            UIItem item = _item as UIItem;
            if (item == null) {
                return false;
            }

            String filter = lstItems_TitleFilter.Text;

            if (!string.IsNullOrEmpty(filter)) {
                if (item.FullName.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) < 0) {
                    return false;
                }
            }
            return true;
        }

        private void lstItems_TitleFilter_TextChanged(object sender, TextChangedEventArgs e)
        {

            if (result==null) {
                return;
            }

            // Refresh re-runs lstItems_Filter over every item with the new text.
            if (lstItems.ItemsSource != null) {
                CollectionViewSource.GetDefaultView(lstItems.ItemsSource).Refresh();
            }
        }

        private void lstItems_TitleFilter_remove_Click(object sender, RoutedEventArgs e)
        {
            if (result==null) {
                return;
            }

            // Clearing the text lets every item pass the filter again after the refresh below.
            lstItems_TitleFilter.Text = null;

            if (lstItems.ItemsSource != null) {
                CollectionViewSource.GetDefaultView(lstItems.ItemsSource).Refresh();
            }
        }

        /// <summary>
        /// Commits the current check states exactly as OK does.
        /// </summary>
        private void restore_Click(object sender, RoutedEventArgs e)
        {
            if (result==null) {
                return;
            }

            ok_Click(null, null);
        }

        /// <summary>
        /// Unchecks every item but keeps the dialog open; nothing reaches the caller until OK.
        /// </summary>
        private void clear_Click(object sender, RoutedEventArgs e)
        {
            if (result==null) {
                return;
            }

            if (result==null) {
                return;
            }
            foreach (var it in items) {
                it.IsSelected = false;
            }
        }

        private void cancel_Click(object sender, RoutedEventArgs e) {
            if (result==null) {
                return;
            }
            // The callback runs before doClose, and `selected` is left exactly as the caller
            // passed it.
            result(false);
            doClose();
        }

        private void ok_Click(object sender, RoutedEventArgs e) {
            if (result==null) {
                return;
            }

            // Rebuilds the caller's list in place, so the caller sees the choice through the same
            // reference. Titles come out in `all` order, not in the sorted view order.
            selected.Clear();
            foreach (var it in items) {
                if (it.IsSelected) {
                    selected.Add(it.Title);
                }
            }
            result(true);
            doClose();
        }

        private void border_MouseUp(object sender, MouseButtonEventArgs e) {
            if (result==null) {
                return;
            }

            // In single-choice mode the selection change itself commits, so clicks do not toggle.
            if (onlyOne) {
                return;
            }
            // A left click flips the check of whichever row is currently selected in the list.
            if (e.ChangedButton == MouseButton.Left) {
                UIItem item = lstItems.SelectedItem as UIItem;

                if (item != null) {
                    item.IsSelected = !item.IsSelected;
                }
            }
        }

        private void lstItems_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (result==null) {
                return;
            }

            // Only single-choice mode reacts here. `all` and `selected` are null once the dialog
            // has closed.
            if (!onlyOne || (all == null) || (selected == null)) {
                return;
            }
            // Checks only the newly selected row and unchecks the rest, then commits at once. A
            // null selection leaves nothing checked.
            UIItem item = lstItems.SelectedItem as UIItem;
            foreach (var it in items) {
                it.IsSelected = (it == item);
            }
            ok_Click(null, null);
        }
        #endregion

        /// <summary>
        /// Wraps one choice string as a bindable row. It raises change notice for IsSelected, so
        /// check boxes follow changes made in code.
        /// </summary>
        public class UIItem : INotifyPropertyChanged
        {
            ClashesWindow wnd { get { return App.THIS.clashesWindow; } }

            bool isSelected;
            public bool IsSelected
            {
                get
                {
                    return isSelected;
                }
                set
                {
                    // Notifies only on a real change, so assigning the same value again raises
                    // nothing.
                    if (isSelected != value)
                    {
                        isSelected = value;
                        NotifyPropertyChanged("IsSelected");
                    }
                }
            }

            public string Title { get; set; }
            /// <summary>
            /// Computed on every read from the clashes window for the current Title. No change
            /// notice is raised for it.
            /// </summary>
            public string FullName
            {
                get
                {
                    return wnd.markersTeamFullName(Title);
                }
            }

            /// <summary>
            /// Returns the item itself, for bindings that need the whole row object.
            /// </summary>
            public UIItem THIS
            {
                get
                {
                    return this;
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
		    /// <summary>
		    /// When no argument is given, CallerMemberName supplies the calling member's name.
		    /// </summary>
		    public void NotifyPropertyChanged([CallerMemberName] string propertyName = "") {
				if (PropertyChanged != null) {
					PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
				}
            }

            public UIItem(string _title) {
                Title = _title;
            }
        }


    }
}
