/*
 * Shows a clash list in a WPF window and imports the chosen clashes as markers. The list is one
 * flat collection: an "All" row at index 0, then each Test row followed by its Clash rows. A
 * refresh fetches a preview through App.ShareGUI, tclashes_make builds the rows and tclashes_merge
 * carries state over from the old rows. The filter pass and the check, status and assignee summary
 * passes then walk that flat order. Row setters call back into the window through
 * App.THIS.clashesWindow, so re-entry flags guard the handlers. Init must run first, because it
 * stores the app client and the answer callback, which gets true after an import or false when the
 * window closes.
 */
using LocResources;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using ralveto;
using vim;
using TeamUser = ralveto.Project.TeamUser;

namespace BribeRo
{
    public partial class ClashesWindow : Window
    {         
        /// <summary>
        /// Team members used for email and full-name lookups and as the choices in the assignee
        /// dialogs. OnTeamChanged refills it from Marker.api.GetTeam.
        /// </summary>
        public List<TeamUser>                  markersTeam   = new List<TeamUser>();
        /// <summary>
        /// Cached entry for the current user, built from UserInfo when that user is not in
        /// markersTeam. It is rebuilt whenever the current email no longer matches it.
        /// </summary>
        TeamUser                    markersLocalTeamUser;                
        /// <summary>
        /// Bound to lstUIClashes. Whenever it is not empty, index 0 is the "All" row, and each Test
        /// row owns the Clash rows that follow it up to the next Test row. Every loop that walks
        /// from a Test row to the next one, and every summary pass, relies on this order.
        /// </summary>
        public ObservableCollection<UIClash>   uiclashes     = new ObservableCollection<UIClash>();
        /// <summary>
        /// Holds the per-property value lists, their OR flags, the assignee list and the clashes
        /// mode. tclashesFilterUpdate consults it through IsAssignedFiltered and IsClashFiltered
        /// for each Clash row.
        /// </summary>
        vim.MarkerFilter            tclashes_filter          = new vim.MarkerFilter();
        /// <summary>
        /// Status codes to keep. An empty list lets every row through.
        /// </summary>
        UIClashStatusFilter         tclashes_status_filter   = new UIClashStatusFilter();
        /// <summary>
        /// Distinct values per clash property, indexed by (int)Marker.ClashProp and kept sorted.
        /// They are recreated by tclashes_reset_props at each successful refresh and filled by
        /// tclashes_addClash.
        /// </summary>
        List<string>[]              tclashes_clashPropsLists;
        /// <summary>
        /// How many times each property value occurs among the fetched clashes.
        /// tclashes_OnClashPropChanged uses it to drop filter values that no longer exist.
        /// </summary>
        Dictionary<string, int>[]   tclashes_clashPropsCounts;
        /// <summary>
        /// Remembers whether import is allowed, so tclashes_ButtonEnableAll can restore the import
        /// button after a panel or fetch has disabled it.
        /// </summary>
        bool                        tclashes_ExportEnabled   = false;
        /// <summary>
        /// Re-entry guard shared by tclashes_OnCheckChanged and tclashesCheckUpdate. While it is
        /// set, IsChecked setters reach tclashes_OnCheckChanged without doing anything.
        /// </summary>
        bool                        tclashes_OnCheckChanged_processing   = false;
        /// <summary>
        /// Set while expand states are being pushed to several rows, so the nested
        /// tclashes_OnExpandChanged calls do not apply the change to the selection again.
        /// </summary>
        bool                        tclashes_OnExpandChanged_processing  = false;
        /// <summary>
        /// True while the assignee dialog is open. It also blocks the nested IsAssignedChecked
        /// callbacks.
        /// </summary>
        bool                        tclashes_edit            = false;
        /// <summary>
        /// Set around bulk Marker.api.Change calls so tclashes_OnMarkerChanged does not rerun the
        /// filter once per clash.
        /// </summary>
        bool                        tclashes_ignore_OnMarkerChanged = false;

        /// <summary>
        /// Caller's callback from Init. It is called once: true after an import, false when the
        /// window closes first. It is cleared before each call, so it cannot fire twice.
        /// </summary>
        Action<bool>                tclashes_answer;
        /// <summary>
        /// Client passed to both ShareGUI clash operations, for the preview fetch and for the
        /// import fetch.
        /// </summary>
        DorviLin.AppCadMirrorClient tclashes_appCad;

        /// <summary>
        /// While this is null, a user close is canceled. When it is set, OnClosed calls it. Init
        /// subscribes tclashes_WindowClosed, which removes itself once the answer has been given.
        /// </summary>
        public Action OnWindowClosed = null;
        /// <summary>
        /// Set only by close(), so OnWindowClosing lets the close through even when no
        /// OnWindowClosed handler is attached.
        /// </summary>
        bool          forceClose     = false;
        /// <summary>
        /// Closes the window regardless of OnWindowClosed. Code-driven closes use this, and the
        /// cancel button calls plain Close().
        /// </summary>
        public void close()
        {
            forceClose = true;
            Close();
        }
        /// <summary>
        /// Cancels the close when neither close() nor an OnWindowClosed subscriber allows it. After
        /// Init has subscribed, the cancel button can close the window.
        /// </summary>
        void OnWindowClosing(object sender,  CancelEventArgs e)
        {
            if (!forceClose && OnWindowClosed == null)
            {
                e.Cancel = true;
            }
        }
        /// <summary>
        /// Clears App.THIS.clashesWindow before calling OnWindowClosed. Any ShareGUI callback still
        /// pending then sees a different window and drops its result, and the rows' wnd property
        /// returns null, so their setters stop calling back.
        /// </summary>
        protected override void OnClosed (EventArgs e)
        {
            if (App.THIS != null)
            {
                App.THIS.clashesWindow = null;
                if (OnWindowClosed != null)
                {
                    OnWindowClosed();
                }
            }
            base.OnClosed(e);
        }
        /// <summary>
        /// Hooks Closing so OnWindowClosing can veto a close. App.SetWindowIco sets the window
        /// icon.
        /// </summary>
        public ClashesWindow()
        {
            this.InitializeComponent();
            App.SetWindowIco(this);
            this.Closing += new System.ComponentModel.CancelEventHandler(OnWindowClosing);
        }
        /// <summary>
        /// For the HostApp.Id.Rhino host, Topmost is released once the content has rendered. It was
        /// set in Window_Initialized, so the window opens in front and then stops staying above
        /// everything.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            if (HostApp.id == HostApp.Id.Rhino)
            {
                this.Topmost = false;
            }
        }
        /// <summary>
        /// Paired with Window_ContentRendered. For the HostApp.Id.Rhino host, it keeps the window
        /// on top only during its first display.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {
            if (HostApp.id == HostApp.Id.Rhino)
            {
                this.Topmost = true;
            }
        }

        #region MarkersTeam

        /// <summary>
        /// Finds the team member for an email, ignoring case. If no member matches and the email is
        /// the current user's, it returns a cached entry built from UserInfo; otherwise it returns
        /// null. Null or empty input returns null.
        /// </summary>
        TeamUser markersTeamUser (string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return null;
            }
            foreach (TeamUser user in markersTeam)
            {
                if (string.Equals(email, user.EMail, StringComparison.InvariantCultureIgnoreCase))
                {
                    return user;
                }
            }
            // This comparison with the current user's email is ordinal, so it matches only when
            // the case is the same.
            if (string.Equals(email, UserInfo.CurrentUserEMail))
            {                
                if (markersLocalTeamUser != null)
                {
                    // The cached entry is reused only while its email still matches the current
                    // user's; otherwise it is dropped and rebuilt below.
                    if (string.Equals(email, markersLocalTeamUser.EMail, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return markersLocalTeamUser;
                    }
                    else
                    {
                        markersLocalTeamUser = null;
                    }
                }
                if (markersLocalTeamUser == null)
                {
                    SProjectTeamUser suser = new SProjectTeamUser();
                    UserInfo info = UserInfo.CurrentUser;
                    suser.avatar    = info.AvatarUrl;
                    suser.firstname = info.FirstName;
                    suser.lastname  = info.LastName;
                    suser.email     = info.EMail;
                    // When UserId does not parse as an integer, the id stays -1.
                    suser.id        = -1;
                    int uid;
                    if (int.TryParse(info.UserId, out uid))
                    {
                        suser.id = uid;
                    }
                    markersLocalTeamUser = new TeamUser(suser);
                }
                return markersLocalTeamUser;
            }            
            return null;
        }

        /// <summary>
        /// Returns the full name when one is known. Otherwise it returns the email itself. For
        /// example, a member with a blank FullName, or an address not in the team, is shown by
        /// email.
        /// </summary>
        public string markersTeamFullName(string email)
        {
            TeamUser tuser = markersTeamUser(email);
            if (tuser != null && !string.IsNullOrWhiteSpace(tuser.FullName))
            {
                return tuser.FullName;
            }
            return email;
        }
        /// <summary>
        /// Returns the avatar URL of the matching member, or an empty string when there is no
        /// match.
        /// </summary>
        public string markersTeamAvatarUrl(string email)
        {
            TeamUser tuser = markersTeamUser(email);
            if (tuser != null)
            {
                return tuser.AvatarUrl;
            }
            return "";
        }
        /// <summary>
        /// Looks up by full name, ignoring case, first in the team and then against the current
        /// user's entry. tclashes_make_markers uses it to turn assignees given by name into emails.
        /// </summary>
        public TeamUser markersTeamUserByFullName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return null;
            }
            foreach (TeamUser user in markersTeam)
            {
                if (string.Equals(fullName, user.FullName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return user;
                }
            }
            // Falls back to the current user's entry, which markersTeamUser builds from UserInfo
            // when that user is not in the team.
            TeamUser tuser = markersTeamUser (UserInfo.CurrentUserEMail);
            if (string.Equals(fullName, tuser.FullName, StringComparison.InvariantCultureIgnoreCase))
            {
                return tuser;
            }
            return null;
        }

        /// <summary>
        /// Replaces the team list. Later name and avatar lookups and both assignee dialogs read the
        /// new list.
        /// </summary>
        void OnTeamChanged()
        {
            markersTeam.Clear();
            Marker.api.GetTeam(out markersTeam);
        }

        #endregion

        #region Filters

        /// <summary>
        /// Closes the filter page if it is open, by toggling it through its click handler, then
        /// resets every filter and empties the rows.
        /// </summary>
        void tclashes_reset()
        {
            if (tclashes_Filter.IsSelected)
            {
                tclashes_Filter_Click(null, null);
            }
            tclashes_filters_reset();
            uiclashes.Clear();
        }
        /// <summary>
        /// True when the marker cache is open and has logged changes. Import stays possible in that
        /// case even with nothing checked.
        /// </summary>
        bool markersChanged()
        {            
            return Marker.api.IsOpen() && Marker.api.getCache().getLogChanges().Count > 0;
        }
        /// <summary>
        /// After a project loads, the buttons are enabled and the list and filters start empty.
        /// </summary>
        void tclashes_OnProjectAfterLoad()
        {
            tclashes_ButtonEnableAll(true);
            tclashes_reset();
        }
        /// <summary>
        /// Before the project closes, the buttons are disabled and the rows are dropped.
        /// </summary>
        void tclashes_OnProjectBeforeClose()
        {
            tclashes_ButtonEnableAll(false);
            tclashes_reset();
        }

        /// <summary>
        /// Makes the default view run tclashes_VisibilityFilter again, so rows whose IsVisible
        /// changed appear or disappear.
        /// </summary>
        void tclashes_VisibilityFilterUpdate()
        {
            if (lstUIClashes != null && lstUIClashes.ItemsSource != null)
            {
                ICollectionView view = CollectionViewSource.GetDefaultView(lstUIClashes.ItemsSource);
                if (view != null)
                {
                    view.Refresh();
                }
            }
        }
        /// <summary>
        /// Filter predicate set on the list's default view. Only rows with IsVisible set are shown,
        /// and anything that is not a UIClash is hidden.
        /// </summary>
        bool tclashes_VisibilityFilter(object item)
        { 
            UIClash u = item as UIClash;
            if (u == null)
            {
                return false;
            }
            return u.IsVisible;           
        }

        /// <summary>
        /// Recomputes IsFiltered, clash counts and IsVisible for every row in two passes over the
        /// flat list. It then refreshes the summaries and the view. The first pass decides
        /// filtering and counts, and the second decides visibility from the counts and the expand
        /// states.
        /// </summary>
        void tclashesFilterUpdate()
        {
            if (tclashes_Export == null)
            {
                return;
            }
            if (uiclashes.Count == 0)
            {
                // With no rows, import depends only on pending cache changes.
                tclashes_ExportEnabled = markersChanged();
                tclashes_Export.IsEnabled = markersChanged();
                return;
            }

            // Counts are rebuilt from scratch on each call, so the "All" and test totals are reset
            // to zero before the scan.
            UIClash uifirst  = uiclashes[0];
            UIClash uitest   = null;
            uifirst.clashesFiltered = 0;

            // Null means neither the imported nor the unimported option is checked, so import
            // state does not filter.
            bool? imported = null;
            if (tclashes_filter_imported.IsChecked == true)
            {
                imported = true;
            }
            else if (tclashes_filter_unimported.IsChecked == true)
            {
                imported = false;
            }
            string NameFilter = this.tclashes_TextFilter.Text;

            // A clash counts toward its test only when both are filtered, so a test whose name
            // fails the text filter contributes nothing even if its clashes pass. The Test row
            // always comes before its clashes, so uitest is set by the time this runs.
            Action<UIClash> setFiltered = (cur) => {
                bool isimport = true;
                if (imported != null)
                {
                    if (imported == true)
                    {
                        // An empty loadedGUID means the clash has not been imported as a marker
                        // yet.
                        isimport = (cur.loadedGUID != Guid.Empty);
                    }
                    else
                    {
                        isimport = (cur.loadedGUID == Guid.Empty);
                    }
                }
                // A Clash row passes only if all four checks agree: import state, status, assignee
                // and the clash-property filters.
                cur.IsFiltered = isimport && tclashes_status_filter.IsFiltered(cur) && tclashes_filter.IsAssignedFiltered(cur.m) && tclashes_filter.IsClashFiltered(cur.m);
                if (cur.IsFiltered && uitest.IsFiltered)
                {
                    uitest.clashesFiltered++;
                    uifirst.clashesFiltered++;
                }
            };
            // Starts at 1 to skip the "All" row, whose count is accumulated in the lambda.
            for (int i=1,iLen= uiclashes.Count; i<iLen; i++)
            {
                UIClash uic = uiclashes[i];
                if (uic.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    uitest = uic;
                    uic.clashesFiltered = 0;
                    // The text filter matches test names only, case-insensitively; an empty filter
                    // or an unnamed test always passes.
                    if (!string.IsNullOrEmpty(NameFilter) && !string.IsNullOrEmpty(uic.Name))
                    {
                        if (uic.Name.IndexOf(NameFilter, StringComparison.InvariantCultureIgnoreCase) < 0)
                        {
                            uic.IsFiltered = false;
                        }
                        else
                        {
                            uic.IsFiltered = true;
                        }
                    }
                    else
                    {
                        uic.IsFiltered = true;
                    }
                }
                else
                {
                    setFiltered(uic);
                }
            }
            // A clash is shown only if it passes the filters, its test is visible and its test is
            // expanded. IsExpanded must hold a value here, which the Test rows get when they are
            // built.
            Action<UIClash> setVisible = (cur) => {
                cur.IsVisible = (cur.IsFiltered && uitest.IsVisible && uitest.IsExpanded.Value);
            };
            for (int i = 1, iLen = uiclashes.Count; i < iLen; i++)
            {
                UIClash uic = uiclashes[i];
                if (uic.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    // A test left with no matching clashes is hidden even if its name matched, so
                    // empty groups never show.
                    if (uic.clashesFiltered == 0)
                    {
                        uic.IsFiltered = false;
                        uic.IsVisible  = false;
                    }
                    else
                    {
                        // Test rows are shown only while the "All" row is expanded.
                        uic.IsVisible  = (uic.IsFiltered && uifirst.IsExpanded.Value);
                        uic.NotifyPropertyChanged("Clashes");
                    }
                    uitest = uic;
                }
                else
                {
                    setVisible(uic);
                }
            }
            // Makes the "All" row's Clashes text update. For example, 4 filtered out of 10 is
            // formatted with ClashOfClashes, and 10 of 10 gives "10".
            uifirst.NotifyPropertyChanged("Clashes");

            // The check, status and assignee summaries depend on the IsFiltered values just
            // computed, so they must run after both passes.
            tclashesCheckUpdate();
            tclashesStatusUpdate();
            tclashesAssignedUpdate();
            tclashes_VisibilityFilterUpdate();
        }

        /// <summary>
        /// True when the row is the selected item or one of the selected items in a
        /// multi-selection.
        /// </summary>
        bool tclashes_is_selected(UIClash uic)
        {
            if (lstUIClashes.SelectedItem == uic)
            {
                return true;
            }
            if (lstUIClashes.SelectedItems.Contains(uic))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the check state of every Test row and of the "All" row from their filtered,
        /// checkable clashes. It also decides whether import is enabled. Clashes that are already
        /// imported are left out, because their IsCheckedEnabled is false.
        /// </summary>
        void tclashesCheckUpdate()
        {
            if (uiclashes.Count == 0)
            {
                return;
            }
            // Setting IsChecked on test and "All" rows below fires tclashes_OnCheckChanged through
            // the setter; this flag stops that from re-entering.
            if (tclashes_OnCheckChanged_processing)
            {
                return;
            }
            tclashes_OnCheckChanged_processing = true;

            UIClash uifirst = uiclashes[0];
            bool    all_inited   = false;
            bool?   all_check    = null;
            bool    all_import   = false;
            bool    all_enabled  = false;
            UIClash uitest       = null;
            bool    test_inited  = false;
            bool?   test_check   = null;            
            bool    test_import  = false;


            // Folds the filtered, enabled clashes of the current test into a tri-state: true or
            // false when all agree, null when mixed. For example, checked, unchecked and checked
            // gives null.
            Action<UIClash> setFiltered = (cur) => {
                if (cur.IsFiltered && cur.IsCheckedEnabled)
                {
                    if (test_inited)
                    {
                        if (test_check != cur.IsChecked)
                        {
                            test_check = null;
                        }
                    }
                    else
                    {
                        test_check  = cur.IsChecked;
                        test_inited = true;
                    }
                    // test_import records that at least one not-yet-imported clash in this test is
                    // checked. That alone is enough to allow import.
                    if (cur.IsChecked == true)
                    {
                        test_import = true;
                    }
                }
            };
            // Called at each Test row and once more with null after the loop; it closes the
            // previous test's tally and then starts a new one for cur.
            Action<UIClash> setFiltered_next = (cur) => {
                if (uitest != null && uitest.IsFiltered)
                {
                    // A filtered test with no checkable clash (all of them already imported) is
                    // shown checked and disabled, and it is left out of the "All" state.
                    if (!test_inited)
                    {
                        test_check          = true;
                        uitest.IsCheckedEnabled = false;
                    }
                    else
                    {
                        uitest.IsCheckedEnabled = true;
                        if (all_inited)
                        {
                            if (all_check != test_check)
                            {
                                all_check = null;
                            }
                        }
                        else
                        {
                            all_check  = test_check;
                            all_inited = true;
                        }
                        if (test_import)
                        {
                            all_import = true;
                        }
                        all_enabled = true;
                    }
                    // The setter would normally call tclashes_OnCheckChanged, but the processing
                    // flag makes that call return.
                    uitest.IsChecked = test_check;
                }
                uitest      = cur;
                test_inited = false;
                test_check  = null;
                test_import = false;
            };
            for (int i = 1, iLen = uiclashes.Count; i < iLen; i++)
            {
                UIClash uic = uiclashes[i];
                if (uic.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    setFiltered_next(uic);
                }
                else
                {
                    setFiltered(uic);
                }
            }
            // Flushes the last test, which has no following Test row to trigger the flush.
            setFiltered_next(null);

            // For example, one test fully checked and another unchecked leaves all_check null, so
            // the "All" box shows mixed. all_enabled stays false when every filtered clash is
            // already imported.
            uifirst.IsChecked        = all_check;
            uifirst.IsCheckedEnabled = all_enabled;
            // Import stays enabled when at least one new clash is checked, or when the marker
            // cache holds pending changes to send.
            tclashes_ExportEnabled    = all_import || markersChanged();
            tclashes_Export.IsEnabled = all_import || markersChanged();


            tclashes_OnCheckChanged_processing = false;
        }
        /// <summary>
        /// Called by UIClash.IsChecked whenever a row's stored value changes. It pushes the new
        /// value down the group and across a multi-selection, then recomputes the summaries.
        /// </summary>
        void tclashes_OnCheckChanged(UIClash uic)
        {
            if (tclashes_OnCheckChanged_processing)
            {
                return;
            }
            // Rows not yet in uiclashes are ignored, such as the freshly built rows that
            // tclashes_merge updates before they replace the list.
            int i = uiclashes.IndexOf(uic);
            if (i < 0)
            {
                return;
            }
            
            tclashes_OnCheckChanged_processing = true;
           
            // A null (mixed) state counts as unchecked, so clicking a mixed box clears the group.
            bool check = uic.IsChecked.HasValue ? uic.IsChecked.Value : false;
            tclashes_OnCheckChanged_process(uic, check);

            // When the clicked row is part of a multi-selection, the same value is applied to
            // every other filtered row that is selected.
            if (tclashes_is_selected(uic) && lstUIClashes.SelectedItems.Count > 1)
            {
                foreach (object item in lstUIClashes.SelectedItems)
                {
                    UIClash cur = item as UIClash;
                    if (cur != uic && cur.IsFiltered)
                    {
                        tclashes_OnCheckChanged_process(cur, check);
                    }
                }
            }

            // The flag is cleared before tclashesCheckUpdate, because that method returns early
            // while the flag is set.
            tclashes_OnCheckChanged_processing = false;

            tclashesCheckUpdate();
        }

        /// <summary>
        /// Applies check to a row: "All" goes to each filtered Test row, and a Test row goes to
        /// each of its filtered clashes. Only Clash rows store the value. The nested setter calls
        /// return at once because the processing flag is set.
        /// </summary>
        void tclashes_OnCheckChanged_process(UIClash uic, bool check)
        {
            if (uic.ItemType == UIClash.ItemTypeEnum.All)
            {
                for (int i = 0; i < uiclashes.Count; i++)
                {
                    UIClash u = uiclashes[i];
                    if (u.ItemType == UIClash.ItemTypeEnum.Test && u.IsFiltered)
                    {
                        tclashes_OnCheckChanged_process(u, check);
                    }
                }
            }
            else if (uic.ItemType == UIClash.ItemTypeEnum.Test)
            {
                // Walks the test's clash rows up to the next Test row; clashes hidden by the
                // filters are left as they are.
                int j = uiclashes.IndexOf(uic) +1;
                for (int i = j; i < uiclashes.Count; i++)
                {
                    UIClash u = uiclashes[i];
                    if (u.ItemType == UIClash.ItemTypeEnum.Test)
                    {
                        return;
                    }
                    if (u.ItemType == UIClash.ItemTypeEnum.Clash && u.IsFiltered)
                    {
                        tclashes_OnCheckChanged_process(u, check);
                    }
                }
            }
            else if (uic.ItemType == UIClash.ItemTypeEnum.Clash)
            {
                // On an imported clash this stores the value, but the getter still reports true.
                uic.IsChecked = check;
            }
        }

        /// <summary>
        /// Called by UIClash.IsExpanded when it changes. For "All" it shows or hides the filtered
        /// Test rows. For a Test row it shows or hides that test's filtered clashes and copies the
        /// state to other selected tests. It finishes by refreshing the view.
        /// </summary>
        void tclashes_OnExpandChanged(UIClash uic)
        {
            int j = uiclashes.IndexOf(uic);
            if (j < 0)
            {
                return;
            }
            // Assumes IsExpanded holds a value; every row built in tclashes_make sets it, except
            // Clash rows, whose expander is hidden.
            bool visible = uic.IsExpanded.Value;
            
            if (uic.ItemType == UIClash.ItemTypeEnum.All)
            {                
                // Collapsing each test fires this handler again for that test; the flag keeps
                // those nested calls from spreading the change across the selection.
                tclashes_OnExpandChanged_processing = true;
                for (int i = 0; i < uiclashes.Count; i++)
                {
                    UIClash u = uiclashes[i];
                    if (u.ItemType == UIClash.ItemTypeEnum.Test && u.IsFiltered)
                    {
                        // Setting IsExpanded to false on a test also fires this handler for that
                        // test, which hides its clashes.
                        u.IsVisible  = visible;
                        // Expanding or collapsing "All" only shows or hides the test rows and
                        // leaves each of them collapsed.
                        u.IsExpanded = false;
                    }
                }
                tclashes_OnExpandChanged_processing = false;
            }
            else if (uic.ItemType == UIClash.ItemTypeEnum.Test)
            {                
                // Walks only this test's rows, stopping at the next Test row. Unfiltered clashes
                // keep IsVisible unchanged.
                for (int i = j + 1; i < uiclashes.Count; i++)
                {
                    UIClash u = uiclashes[i];
                    if (u.ItemType == UIClash.ItemTypeEnum.Test)
                    {
                        break;
                    }
                    if (u.IsFiltered)
                    {
                        u.IsVisible = visible;
                    }
                }
                // With a multi-selection, every selected filtered test gets the same expand state,
                // and the flag stops the setters from repeating this step.
                if (tclashes_is_selected(uic) && !tclashes_OnExpandChanged_processing && lstUIClashes.SelectedItems.Count > 1)
                {
                    tclashes_OnExpandChanged_processing = true;
                    foreach (object item in lstUIClashes.SelectedItems)
                    {
                        UIClash cur = item as UIClash;
                        if (cur.ItemType == UIClash.ItemTypeEnum.Test && cur.IsFiltered)
                        {
                            cur.IsExpanded = visible;
                        }
                    }
                    tclashes_OnExpandChanged_processing = false;
                }
            }
            tclashes_VisibilityFilterUpdate();
        }
        #endregion

        #region ButtonEnables
        /// <summary>
        /// Enables or disables the toolbar. Refresh follows enable alone, and import additionally
        /// needs tclashes_ExportEnabled.
        /// </summary>
        public void tclashes_ButtonEnableAll(bool enable)
        {           
            tclashes_Refresh.IsEnabled      = enable;            
            // Search, XML, filter and import stay disabled when the list is empty, whatever enable
            // asks for.
            tclashes_search.IsEnabled       = enable && uiclashes.Count > 0;
            tclashes_import_xml.IsEnabled   = enable && uiclashes.Count > 0;
            tclashes_Export.IsEnabled       = tclashes_ExportEnabled && enable && uiclashes.Count > 0;
            tclashes_Filter.IsEnabled       = enable && uiclashes.Count > 0;
        }

        /// <summary>
        /// Opens (begin true) or closes an edit panel with the toolbar and list disabled while it
        /// is open. tclashes_OnAssignedCheckChanged calls it in pairs.
        /// </summary>
        void tclashes_ed_begin_end(FrameworkElement panel, bool begin, EventHandler completedEvent = null)
        {
            tclashes_ButtonEnableAll(!begin);
            AnimationHelper.ShowPanel(panel, begin, completedEvent);
            AnimationHelper.ShowDisable(tclashes_page_list_dis, begin);
            // While an edit panel is open, an open filter page is hidden, and it is shown again
            // when the panel closes.
            if (tclashes_Filter.IsSelected)
            {
                AnimationHelper.ShowPanel(tclashes_page_filter_clashes, !begin);
            }
        }
        #endregion

        #region ButtonsList

        /// <summary>
        /// Gathers a row and all the filtered rows beneath it ("All" covers everything, a Test
        /// covers its clashes) into set. Rows already in the set stop the recursion, so overlapping
        /// selections are added only once.
        /// </summary>
        void tclashes_add_checked(HashSet<UIClash> set, UIClash uic)
        {
            // An unfiltered row stops the walk, so a filtered-out test adds none of its clashes.
            // IndexOf is a linear search, so each call costs a scan of uiclashes.
            if (set.Contains(uic) || !uic.IsFiltered)
            {
                return;
            }
            int i = uiclashes.IndexOf(uic);
            if (i < 0)
            {
                return;
            }
            set.Add(uic);

            if (uic.ItemType == UIClash.ItemTypeEnum.All)
            {
                // For "All", each row is tried in turn. Each test pulls in its own clashes, and
                // clashes it already added are then skipped by the set.Contains check.
                for (int j = 1; j < uiclashes.Count; j++)
                {
                    UIClash u = uiclashes[j];
                    tclashes_add_checked(set, u);
                }
            }
            else if (uic.ItemType == UIClash.ItemTypeEnum.Test)
            {
                int j = uiclashes.IndexOf(uic) + 1;
                for (int k = j; k < uiclashes.Count; k++)
                {
                    UIClash u = uiclashes[k];
                    if (u.ItemType == UIClash.ItemTypeEnum.Test)
                    {
                        return;
                    }
                    tclashes_add_checked(set, u);
                }
            }
        }
        /// <summary>
        /// Folds the statuses of the filtered clashes into each Test row and then into the "All"
        /// row. For example, a test with NEW and NEW shows NEW, another with ACTIVE shows ACTIVE,
        /// so "All" gets -1 and shows Multiple. A filtered test with no filtered clashes keeps -1.
        /// </summary>
        void tclashesStatusUpdate()
        {
            if (uiclashes.Count == 0)
            {
                return;
            }
            UIClash uifirst = uiclashes[0];
            
            bool   all_inited = false;
            int    all_status = -1;
            UIClash uitest     = null;
            bool   test_inited = false;
            int    test_status = -1;

            // Same grouping pass as in tclashesCheckUpdate. -1 means the statuses differ, which
            // StatusStr shows as "Multiple".
            Action<UIClash> setFiltered = cur => {
                if (cur.IsFiltered)
                {
                    if (test_inited)
                    {
                        if (test_status != cur.Status)
                        {
                            test_status = -1;
                        }
                    }
                    else
                    {
                        test_status = cur.Status;
                        test_inited = true;
                    }
                }
            };
            // Closes the previous test's status, merges it into the "All" value, and resets the
            // tally for cur. It is called at each Test row and once with null after the loop.
            Action<UIClash> setFiltered_next = cur => {
                if (uitest != null && uitest.IsFiltered)
                {                    
                    uitest.Status = test_status;
                    if (all_inited)
                    {
                        if (all_status != test_status)
                        {
                            all_status = -1;
                        }
                    }
                    else
                    {
                        all_status = test_status;
                        all_inited = true;
                    }
                }
                uitest      = cur;             
                test_inited = false;
                test_status = -1;
            };
            for (int i = 1; i < uiclashes.Count; i++)
            {
                UIClash uic = uiclashes[i];
                if (uic.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    setFiltered_next(uic);
                }
                else
                {
                    setFiltered(uic);
                }
            }
            setFiltered_next(null);
            // Unlike the check pass, this status pass does not clear anything on unfiltered tests;
            // their Status stays as it was.
            uifirst.Status = all_status;
        }

        /// <summary>
        /// Works out a single assignee for each Test row and for the "All" row from their filtered
        /// clashes. For example, clashes assigned to the same email give that email to the test;
        /// two different emails make the test show Multiple, and that in turn forces "All" to
        /// Multiple.
        /// </summary>
        void tclashesAssignedUpdate()
        {
            if (uiclashes.Count == 0)
            {
                return;
            }
            UIClash uifirst = uiclashes[0];
            
            // Tri-state: false means nothing seen yet, true means every assignee matched so far,
            // null means they differ. Once null, the value stays null.
            bool?   all_inited   = false;
            string  all_assigned = null;
            UIClash uitest       = null;
            bool?   test_inited  = false;
            string  test_assigned= null;

            Action<UIClash> setFiltered = cur => {
                if (cur.IsFiltered)
                {
                    string test_curassigned = cur.Assigned;
                    if (test_inited.HasValue)
                    {
                        if (test_inited.Value)
                        {
                            // Compared as ordinal strings, so emails differing only in case count
                            // as different assignees here.
                            if (!string.Equals(test_curassigned, test_assigned))
                            {
                                test_inited = null;
                            }
                        }
                        else
                        {
                            test_inited = true;
                            test_assigned = test_curassigned;
                        }
                    }
                }
            };
            Action<UIClash> setFiltered_next = cur => {
                if (uitest != null && uitest.IsFiltered)
                {
                    if (test_inited.HasValue && test_inited.Value)
                    {
                        uitest.AssignedMultiple = false;
                        uitest.Assigned         = test_assigned;
                        if (all_inited.HasValue)
                        {
                            if (all_inited.Value)
                            {
                                if (!string.Equals(all_assigned, test_assigned))
                                {
                                    all_inited = null;
                                }
                            }
                            else
                            {
                                all_inited   = true;
                                all_assigned = test_assigned;
                            }
                        }
                    }
                    else
                    {
                        // A test with mixed assignees, or with no filtered clashes at all, shows
                        // "Multiple" and forces the "All" row to "Multiple".
                        uitest.AssignedMultiple = true;
                        uitest.Assigned         = null;
                        all_inited              = null;
                    }
                }
                uitest      = cur;
                test_inited = false;
                test_assigned = null;
            };
            for (int i = 1; i < uiclashes.Count; i++)
            {
                UIClash uic = uiclashes[i];
                if (uic.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    setFiltered_next(uic);
                }
                else
                {
                    setFiltered(uic);
                }
            }
            setFiltered_next(null);
            // "All" shows one assignee only if every filtered test agreed on the same one. It also
            // shows Multiple when no filtered test exists at all.
            if (all_inited.HasValue && all_inited.Value)
            {
                uifirst.AssignedMultiple = false;
                uifirst.Assigned         = all_assigned;
            }
            else
            {
                uifirst.AssignedMultiple = true;
                uifirst.Assigned         = null;
            }            
        }

        /// <summary>
        /// Reacts to a row's assignee toggle being switched on. It gathers the affected rows, opens
        /// the watchers dialog, and on confirmation assigns the chosen person to every affected
        /// Clash row. Switching the toggle off, which the dialog callback does, reaches here while
        /// tclashes_edit is set and returns.
        /// </summary>
        void tclashes_OnAssignedCheckChanged(UIClash uic)
        {
            // Guards against re-entry, because setting IsAssignedChecked on the gathered rows
            // below fires this handler again.
            if (tclashes_edit)
            {
                return;
            }
            if (uic.IsAssignedChecked.Value)
            {
                tclashes_edit = true;
                // With no team loaded there is no one to choose from, so the toggle springs back
                // off.
                if (markersTeam.Count == 0)
                {
                    uic.IsAssignedChecked = false;
                    tclashes_edit = false;
                    return;
                }
                // The dialog offers team emails as its choices.
                List<string> team_list = new List<string>(markersTeam.Count);
                foreach (TeamUser user in markersTeam)
                {
                    team_list.Add(user.EMail);
                }
                
                // Collects the clicked row with everything beneath it, and when the row is
                // selected, also every selected row with its children. The set removes overlaps.
                HashSet<UIClash> setChecked = new HashSet<UIClash>();
                tclashes_add_checked(setChecked, uic);
                if (tclashes_is_selected(uic))
                {
                    foreach (object item in lstUIClashes.SelectedItems)
                    {
                        tclashes_add_checked(setChecked, (UIClash)item);
                    }
                }

                HashSet<string> setAssigned = new HashSet<string>();
                foreach (UIClash cur in setChecked)
                {
                    // Each setter fires this handler again, and it returns at once because
                    // tclashes_edit is set.
                    cur.IsAssignedChecked = true;
                    if (!cur.AssignedMultiple && !string.IsNullOrEmpty(cur.Assigned) && !setAssigned.Contains(cur.Assigned))
                    {
                        setAssigned.Add(cur.Assigned);
                    }
                }
                List<string> selected = new List<string>();
                foreach (string cur in setAssigned)
                {
                    selected.Add(cur);
                }
                // The dialog is prefilled only when every affected row shares one assignee; with
                // mixed assignees it starts empty.
                if (selected.Count > 1)
                {
                    selected.Clear();
                }

                // selected is passed by reference and edited in place by the dialog, and the
                // callback reads it afterwards.
                MarkersDialogWatchers md = tclashes_page_edit_watchers;
                md.Init(team_list, selected, true, (bool res) =>
                {
                    tclashes_ed_begin_end(md, false);
                    foreach (UIClash cur in setChecked)
                    {
                        cur.IsAssignedChecked = false;
                    }
                    
                    // A change is applied only when exactly one person is chosen. The dialog edits
                    // selected in place.
                    if (res && selected.Count == 1)
                    {                     
                        // Marker.api.Change raises OnMarkerChanged, which would rerun the filter
                        // once for every clash; it is muted and the filter is refreshed once
                        // afterwards.
                        tclashes_ignore_OnMarkerChanged = true;
                        foreach (UIClash cur in setChecked)
                        {
                            // Only Clash rows receive the assignee. Test and "All" rows get their
                            // summary from tclashesAssignedUpdate, which tclashesFilterUpdate
                            // runs.
                            if (cur.ItemType == UIClash.ItemTypeEnum.Clash)
                            {
                                cur.Assigned = selected[0];
                                // Only clashes that are already imported have a marker in the
                                // project to update; the others keep the assignee locally until
                                // they are imported.
                                if (cur.loadedGUID != Guid.Empty)
                                {
                                    Marker.api.Change(cur.m, true);
                                }
                            }
                        }
                        tclashes_ignore_OnMarkerChanged = false;
                        tclashesFilterUpdate();
                    }
                    // Cleared last, so the IsAssignedChecked resets above are ignored by this
                    // handler.
                    tclashes_edit = false;
                }, true);
                tclashes_ed_begin_end(md, true);
            }
        }

        /// <summary>
        /// Text for a filter button's badge. For example, three selected values give "3" and none
        /// give an empty string, which hides the number.
        /// </summary>
        string listCounts2String(List<string> lst)
        {
            int count = lst.Count;
            if (count > 0)
            {
                return count.ToString();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Run for each property after a refresh. It prunes stale filter values, hides the
        /// property's filter button when there are no values, and shows how many values are
        /// selected.
        /// </summary>
        void tclashes_OnClashPropChanged(Marker.ClashProp prop)
        {
            Dictionary<string, int> counts = tclashes_GetClashPropsCounts(prop);
            // Drops filter values that no longer occur in the freshly loaded clashes, so the
            // counts and the filter do not keep values that match nothing.
            List<string>            lst    = tclashes_filter.clash_lists[(int)prop];
            // For example, with a filter list [A, B, C] and B missing from counts, B is removed at
            // i = 1; i goes back to 0 and iLen to 2, so C, now at index 1, is still checked.
            for (int i = 0, iLen = lst.Count; i < iLen; i++)
            {
                string txt = lst[i];
                if (!counts.ContainsKey(txt))
                {
                    // The index and the length are both stepped back so that the loop does not
                    // skip the item that moves into slot i.
                    lst.RemoveAt(i); --i; --iLen;
                }
            }

            List<string> lstUI = tclashes_GetClashProps(prop);
            // A filter button is hidden when the loaded clashes hold no value for that property.
            Visibility visibility = (lstUI.Count > 0) ? Visibility.Visible : Visibility.Collapsed;            
             
            switch (prop)
            {
                case Marker.ClashProp.Discipline:
                    tclashes_filter_border_clashes_discipline.Visibility = visibility;
                    tclashes_filter_clashes_discipline_count.Text        = listCounts2String(lst);
                    break;
                case Marker.ClashProp.Category:
                    tclashes_filter_border_clashes_category.Visibility   = visibility;
                    tclashes_filter_clashes_category_count.Text          = listCounts2String(lst);
                    break;
                case Marker.ClashProp.Level:
                    tclashes_filter_border_clashes_level.Visibility      = visibility;
                    tclashes_filter_clashes_level_count.Text             = listCounts2String(lst);
                    break;
                case Marker.ClashProp.Src:
                    tclashes_filter_border_clashes_src.Visibility        = visibility;
                    tclashes_filter_clashes_src_count.Text               = listCounts2String(lst);
                    break;
                case Marker.ClashProp.Test:
                    tclashes_filter_border_clashes_test.Visibility       = visibility;                                 
                    tclashes_filter_clashes_test_count.Text              = listCounts2String(lst);
                    break;
                case Marker.ClashProp.GridX:                                      
                    tclashes_filter_border_clashes_gridx.Visibility      = visibility;
                    tclashes_filter_clashes_gridx_count.Text             = listCounts2String(lst);
                    break;
                case Marker.ClashProp.GridY:                                      
                    tclashes_filter_border_clashes_gridy.Visibility      = visibility;
                    tclashes_filter_clashes_gridy_count.Text             = listCounts2String(lst);
                    break;                    
            }
        }

        /// <summary>
        /// Returns the stored distinct list for a valid property. An out-of-range value gets a new
        /// empty list that is not stored.
        /// </summary>
        List<string> tclashes_GetClashProps(Marker.ClashProp prop)
        {
            int ndx = (int)prop;
            if (ndx >= 0 && ndx < (int)Marker.ClashProp.Num)            
            {
                return tclashes_clashPropsLists[ndx];                
            }
            return new List<string>();
        }
        /// <summary>
        /// Same bounds rule as tclashes_GetClashProps, applied to the counts.
        /// </summary>
        Dictionary<string, int> tclashes_GetClashPropsCounts(Marker.ClashProp prop)
        {
            int ndx = (int)prop;
            if (ndx >= 0 && ndx < (int)Marker.ClashProp.Num)
            {
                return tclashes_clashPropsCounts[ndx];
            }
            return new Dictionary<string, int>();
        }
       
        /// <summary>
        /// Counts how often each property value occurs and keeps a sorted list of the distinct
        /// values, which feeds the filter dialogs. Missing or empty lists are skipped.
        /// </summary>
        void tclashes_addClash(vim.Marker m)
        {
            // For example, clashes with Level values [L1] and then [L2, L1] give counts L1 = 2 and
            // L2 = 1. The list becomes [L1, L2] and is re-sorted only when a new value appears. A
            // value repeated in one clash's list is counted each time.
            for (int nPropNdx = 0; nPropNdx < (int)Marker.ClashProp.Num; nPropNdx++)
            {
                List<string> strs = m.getClashPropList((Marker.ClashProp)nPropNdx);
                if (strs == null || strs.Count == 0)
                {
                    continue;
                }
                bool bChanged = false;
                Dictionary<string, int> allStrs = tclashes_clashPropsCounts[nPropNdx];
                for (int iStr = 0, lStr = strs.Count; iStr < lStr; ++iStr)
                {
                    string curStr = strs[iStr];
                    if (allStrs.ContainsKey(curStr))
                    {
                        allStrs[curStr] = allStrs[curStr] + 1;
                    }
                    else
                    {
                        allStrs.Add(curStr, 1);
                        tclashes_clashPropsLists[nPropNdx].Add(curStr);
                        bChanged = true;
                    }
                }
                if (bChanged)
                {
                    tclashes_clashPropsLists[nPropNdx].Sort();
                }
            }
        }

        /// <summary>
        /// Returns every filter to its default: all clashes, no property values, no statuses or
        /// assignees, and empty badges. It then reapplies the filter to the rows.
        /// </summary>
        void tclashes_filters_reset()
        {
            if (tclashes_filter == null)
            {
                return;
            }
            // Clashes.ALL is the mode that the "all" radio option stands for, which is checked at
            // the end of this method.
            tclashes_filter.clashes = vim.MarkerFilter.Clashes.ALL;
                                    
            for (int nPropNdx = 0; nPropNdx < (int)Marker.ClashProp.Num; nPropNdx++)
            {
                tclashes_filter.clash_lists[nPropNdx].Clear();
                tclashes_filter.clash_or[nPropNdx] = false;
            }
            tclashes_status_filter.statuses.Clear();
            tclashes_filter.assigneds.Clear();
            // These properties are combined with OR by default, and every other property with AND.
            tclashes_filter.clash_or[(int)Marker.ClashProp.Test]       = true;
            tclashes_filter.clash_or[(int)Marker.ClashProp.Src]        = true;
            tclashes_filter.clash_or[(int)Marker.ClashProp.Level]      = true;
            tclashes_filter.clash_or[(int)Marker.ClashProp.GridX]      = true;
            tclashes_filter.clash_or[(int)Marker.ClashProp.GridY]      = true;
            
            tclashes_filter_clashes_status_count.Text = "";
            tclashes_filter_clashes_assigned_count.Text = "";            
            tclashes_filter_clashes_discipline_count.Text = "";
            tclashes_filter_clashes_category_count.Text = "";
            tclashes_filter_clashes_level_count.Text = "";
            tclashes_filter_clashes_src_count.Text = "";
            tclashes_filter_clashes_test_count.Text = "";
            tclashes_filter_clashes_gridx_count.Text = "";
            tclashes_filter_clashes_gridy_count.Text = "";

            // Setting the radio button raises Checked, which already runs the filter update, so
            // the update is called directly only when the button is already checked.
            if (tclashes_filter_all.IsChecked == true)
            {
                tclashesFilterUpdate();
            }
            else
            {
                tclashes_filter_all.IsChecked = true;
            }
        }
        /// <summary>
        /// Each keystroke reruns the whole filter pass. The text matches test names only.
        /// </summary>
        private  void tclashes_TextFilter_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            tclashesFilterUpdate();
        }
        /// <summary>
        /// Clearing the text raises TextChanged, which reruns the filter.
        /// </summary>
        private  void tclashes_TextFilter_remove_Click(object sender, RoutedEventArgs e)
        {
            tclashes_TextFilter.Text = null;
        }

        /// <summary>
        /// Like tclashes_ed_begin_end, but it also hides the filter page while a tag or watcher
        /// dialog covers it and brings the page back when the dialog closes.
        /// </summary>
        void tclashes_filter_begin_end(FrameworkElement panel, bool begin, EventHandler completedEvent = null)
        {
            tclashes_ButtonEnableAll(!begin);
            AnimationHelper.ShowDisable(tclashes_page_list_dis, begin);
            AnimationHelper.ShowPanel(tclashes_page_filter_clashes, !begin);            
            AnimationHelper.ShowPanel(panel, begin, completedEvent);
        }

        /// <summary>
        /// Reruns the filter when an import-state option is checked.
        /// </summary>
        private void tclashes_filter_imported_Checked(object sender, RoutedEventArgs e)
        {
            tclashesFilterUpdate();
        }

        /// <summary>
        /// Opens the tag dialog for one clash property, with its distinct values as choices and the
        /// current filter list as the selection. Nothing opens when the fetched clashes have no
        /// value for that property.
        /// </summary>
        void tclashes_filter_clashes_prop_OnClick(Marker.ClashProp prop)
        {
            List<string>  props = tclashes_GetClashProps(prop);
            if (props.Count == 0)
            {
                return;
            }
            // The dialog gets its own copy of the choices, so the distinct list used for counts is
            // not shared with it.
            List<string> propsCopy = new List<string>(props);
            // The dialog works with "intersect", which is the opposite of the stored clash_or
            // flag; cross is converted back when the dialog returns.
            bool? intersect       = !tclashes_filter.clash_or[(int)prop];
            List<string> tags      = tclashes_filter.clash_lists[(int)prop];
            MarkersDialogTags mdt = tclashes_page_filter_tags;
            // tags is the live filter list, so the dialog edits the filter directly.
            mdt.Init(propsCopy, tags, intersect, false, (bool res, bool? cross) => {
                tclashes_filter_begin_end(mdt, false);
                if (res)
                {
                    switch (prop)
                    {
                        case Marker.ClashProp.Discipline:
                            tclashes_filter_clashes_discipline_count.Text = listCounts2String(tags);
                            break;
                        case Marker.ClashProp.Category:
                            tclashes_filter_clashes_category_count.Text   = listCounts2String(tags);
                            break;
                        case Marker.ClashProp.Level:
                            tclashes_filter_clashes_level_count.Text      = listCounts2String(tags);
                            break;
                        case Marker.ClashProp.Src:
                            tclashes_filter_clashes_src_count.Text        = listCounts2String(tags);
                            break;
                        case Marker.ClashProp.Test:
                            tclashes_filter_clashes_test_count.Text       = listCounts2String(tags);
                            break;
                        case Marker.ClashProp.GridX:
                            tclashes_filter_clashes_gridx_count.Text      = listCounts2String(tags);
                            break;
                        case Marker.ClashProp.GridY:
                            tclashes_filter_clashes_gridy_count.Text      = listCounts2String(tags);
                            break;
                    }              
                    // The dialog's cross answer is stored as its inverse: cross true means
                    // intersect, which is kept as clash_or false.
                    tclashes_filter.clash_or[(int)prop] = !cross.Value;
                    tclashesFilterUpdate();
                }
            },true);
            tclashes_filter_begin_end(mdt, true);
        }
       
        /// <summary>
        /// Opens the tag dialog with the five status labels in code order from NEW to REVIEWED. The
        /// picked labels are turned back into status codes when the dialog confirms.
        /// </summary>
        private void tclashes_filter_clashes_status_Click(object sender, RoutedEventArgs e)
        {
            List<string> propsCopy = new List<string>((int)NavizworksClashStatus.NUM);
            propsCopy.Add(UIClash.StatusStr((int)NavizworksClashStatus.NEW));
            propsCopy.Add(UIClash.StatusStr((int)NavizworksClashStatus.ACTIVE));
            propsCopy.Add(UIClash.StatusStr((int)NavizworksClashStatus.REVIEWED));
            propsCopy.Add(UIClash.StatusStr((int)NavizworksClashStatus.APPROVED));
            propsCopy.Add(UIClash.StatusStr((int)NavizworksClashStatus.RESOLVED));

            List<string> tags = new List<string>();
            // The current selection is shown to the dialog as labels built from the stored status
            // codes.
            foreach (int nStatus in tclashes_status_filter.statuses)
            {
                tags.Add(UIClash.StatusStr(nStatus));
            }

            MarkersDialogTags mdt = tclashes_page_filter_tags;
            mdt.Init(propsCopy, tags, null, false, (bool res, bool? cross) => {                
                tclashes_filter_begin_end(mdt, false);
                if (res)
                {
                    tclashes_status_filter.statuses.Clear();
                    // Maps the labels picked in the dialog back to status codes by comparing the
                    // localized strings.
                    for (int i = 0; i < (int)NavizworksClashStatus.NUM; i++)
                    {
                        if (tags.Contains(UIClash.StatusStr(i)))
                        {
                            tclashes_status_filter.statuses.Add(i);
                        }
                    }
                    if (tclashes_status_filter.statuses.Count > 0)
                    {
                        // The badge shows how many statuses are kept, or nothing when the list is
                        // empty and every status passes.
                        tclashes_filter_clashes_status_count.Text = tclashes_status_filter.statuses.Count.ToString();
                    }
                    else
                    {
                        tclashes_filter_clashes_status_count.Text = "";
                    }
                    tclashesFilterUpdate();
                }
            }, false);
            tclashes_filter_begin_end(mdt, true);
        }

        /// <summary>
        /// Opens the watchers dialog to filter by assignee. The choices are the team emails plus
        /// any assignee found on a Clash row. Nothing opens while the team is empty.
        /// </summary>
        private void tclashes_filter_clashes_assigned_Click(object sender, RoutedEventArgs e)
        {
            if (markersTeam.Count == 0)
            {
                return;
            }

            List<string> assignees = new List<string>(markersTeam.Count);
            HashSet<string> assigneeSet = new HashSet<string>();
            foreach (ralveto.Project.TeamUser user in markersTeam)
            {
                assignees.Add(user.EMail);
                if (!assigneeSet.Contains(user.EMail))
                {
                    assigneeSet.Add(user.EMail);
                }
            }
            foreach (UIClash uic in uiclashes)
            {
                if (uic.ItemType == UIClash.ItemTypeEnum.Clash)
                {
                    string assignee = uic.Assigned;
                    // Adds assignees who are not in the team, so that filtering by them is still
                    // possible.
                    if (!assigneeSet.Contains(assignee))
                    {
                        assigneeSet.Add(assignee);
                        assignees.Add(assignee);
                    }
                }
            }

            MarkersDialogWatchers mdw = tclashes_page_edit_watchers;
            // The filter's assigneds list is handed over directly, so the dialog's choices become
            // the filter. On confirmation only the badge and the rows are refreshed.
            mdw.Init(assignees, tclashes_filter.assigneds, false, (bool res) => {
                tclashes_filter_begin_end(mdw, false);
                if (res)
                {
                    tclashes_filter_clashes_assigned_count.Text = listCounts2String(tclashes_filter.assigneds);
                    tclashesFilterUpdate();
                }
            },true);
            tclashes_filter_begin_end(mdw, true);
        }

        /// <summary>
        /// Each property button below opens the shared tag dialog for its own Marker.ClashProp.
        /// </summary>
        private void tclashes_filter_clashes_discipline_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(Marker.ClashProp.Discipline);
        }

        private void tclashes_filter_clashes_category_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(Marker.ClashProp.Category);
        }

        private void tclashes_filter_clashes_level_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(Marker.ClashProp.Level);
        }

        private void tclashes_filter_clashes_src_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(Marker.ClashProp.Src);
        }

        private void tclashes_filter_clashes_test_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(Marker.ClashProp.Test);
        }

        private void tclashes_filter_clashes_gridx_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(Marker.ClashProp.GridX);
        }

        private void tclashes_filter_clashes_gridy_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(Marker.ClashProp.GridY);
        }

        /// <summary>
        /// Clears every filter, including statuses and assignees, and reapplies it.
        /// </summary>
        private void tclashes_filter_clashes_clear_all_Click(object sender, RoutedEventArgs e)
        {          
            tclashes_filters_reset();
        }

        /// <summary>
        /// Toggles the filter page and its panel together.
        /// </summary>
        private void tclashes_Filter_Click(object sender, RoutedEventArgs e)
        {
            // The filter page can always be closed, but it can be opened only when there are rows.
            if (uiclashes.Count > 0 || tclashes_Filter.IsSelected)
            {
                tclashes_Filter.IsSelected = !tclashes_Filter.IsSelected;
                AnimationHelper.ShowPanel(tclashes_page_filter_clashes, tclashes_Filter.IsSelected);
            }
        }

        #endregion

        #region Sync

        /// <summary>
        /// Creates empty value lists and counts for every property. Called at the start of each
        /// successful refresh, so the counts reflect only the newly fetched clashes.
        /// </summary>
        void tclashes_reset_props()
        {
            tclashes_clashPropsLists  = new List<string>[(int)Marker.ClashProp.Num];
            tclashes_clashPropsCounts = new Dictionary<string, int>[(int)Marker.ClashProp.Num];
            for (int nPropNdx = 0; nPropNdx < (int)Marker.ClashProp.Num; nPropNdx++)
            {
                tclashes_clashPropsLists[nPropNdx]  = new List<string>();
                tclashes_clashPropsCounts[nPropNdx] = new Dictionary<string, int>();
            }
        }

        /// <summary>
        /// Must run after the rows are built, because tclashes_OnClashPropChanged reads the counts
        /// that tclashes_make filled, and the filter pass reads the rows.
        /// </summary>
        void tclashes_end_Refresh()
        {
            for (int nPropNdx = 0; nPropNdx < (int)Marker.ClashProp.Num; nPropNdx++)
            {
                tclashes_OnClashPropChanged((Marker.ClashProp)nPropNdx);
            }
            tclashesFilterUpdate();
        }

        /// <summary>
        /// Turns fetched SMarkers into Marker objects, converting camera, snapshot, selections,
        /// section cuts, sheet and clash data where present. Markers lacking a clash or test guid
        /// are dropped.
        /// </summary>
        List<vim.Marker> tclashes_make_markers(List<vim.SMarker> smarkers)
        {
            List<vim.Marker> markers = new List<vim.Marker>();

            foreach (vim.SMarker sm in smarkers)
            {
                // Only markers with both a clash guid and a test guid can be grouped, so all
                // others are dropped.
                if (sm.clash == null || string.IsNullOrEmpty(sm.clash.guid) || string.IsNullOrEmpty(sm.clash.test_guid))
                {
                    continue;
                }

                // The reporter is overwritten with the current user's email on every SMarker, so
                // the converted Marker carries it too.
                sm.reporter = vim.UserInfo.CurrentUserEMail;

                vim.Marker.CameraTransform ct = null;
                if (sm.camera != null)
                {
                    ct = new vim.Marker.CameraTransform(sm.version, sm.camera);
                }
                vim.Marker.Snapshot snap = null;
                if (sm.snapshot != null)
                {
                    snap = new vim.Marker.Snapshot(sm.snapshot);
                }
                List<vim.Marker.Selection> selections = null;
                if (sm.selections != null)
                {
                    selections = new List<vim.Marker.Selection>();
                    foreach (vim.SMarker.Selection selection in sm.selections)
                    {
                        selections.Add(new Marker.Selection(selection));
                    }
                }
                List<vim.Marker.Plane> sectionCuts = null;
                if (sm.sectioncuts != null)
                {
                    sectionCuts = new List<vim.Marker.Plane>();
                    foreach (vim.SMarker.Plane plane in sm.sectioncuts)
                    {
                        sectionCuts.Add(new vim.Marker.Plane(sm.version, plane));
                    }
                }
                vim.Marker.Sheet sheet = null;
                if (sm.sheet != null)
                {
                    sheet = new vim.Marker.Sheet(sm.version, sm.sheet);
                }
                // sm.clash is never null here, because such markers were skipped at the top of the
                // loop.
                vim.Marker.Clash clash = null;
                if (sm.clash != null)
                {
                    clash = new vim.Marker.Clash(sm.clash, sm.selections);
                }

                vim.Marker m = new Marker(sm.GUID, sm.reporter, ct, snap, selections, sectionCuts, sheet, clash, null);
                m.Assigned = sm.assigned;
                m.Title    = sm.title;
                // The numeric status is cast straight to Marker.StatusEnum.
                m.Status   = (Marker.StatusEnum)sm.status;
                if (sm.tags != null && sm.tags.Count > 0)
                {
                    m.Tags  = sm.tags;
                }                
                // An assignee that does not match any email is looked up by full name and replaced
                // with that person's email.
                if (!string.IsNullOrEmpty(m.Assigned))
                {
                    ralveto.Project.TeamUser tuser = markersTeamUser(m.Assigned);
                    if (tuser == null)
                    {
                        tuser = markersTeamUserByFullName(m.Assigned);
                        if (tuser != null)
                        {
                            m.Assigned = tuser.EMail;
                        }
                    }
                }
                // The raw SMarker is kept so that the clash status and the comments can be read
                // later.
                m.data = sm;
                markers.Add(m);
            }
            return markers;
        }

        /// <summary>
        /// Builds a new flat row list from fetched markers: the "All" row, then tests sorted by
        /// name, each followed by its clashes sorted by name. It also fills the property counts and
        /// links clashes that are already imported. The local list named uiclashes shadows the
        /// field, which the caller replaces later.
        /// </summary>
        List<UIClash> tclashes_make(List<vim.SMarker> smarkers)
        {
            List<UIClash> uiclashes = new List<UIClash>();
            List<vim.Marker> markers = tclashes_make_markers(smarkers);            
            if (markers.Count == 0)
            {
                return uiclashes;
            }            
            
            // test_map takes each test's name from the first marker seen for it; clashes_map
            // groups markers by test guid in fetch order.
            Dictionary<string,vim.ClashTest> test_map = new Dictionary<string, ClashTest>();
            Dictionary<string,List<vim.Marker>> clashes_map = new Dictionary<string, List<vim.Marker>>();
                        
            foreach (vim.Marker m in markers)
            {
                string testguid = m.clash.test_guid;
                if (!string.IsNullOrEmpty(testguid))
                {
                    if (!test_map.ContainsKey(testguid))
                    {
                        test_map.Add(testguid, new vim.ClashTest() { name = m.clash.Test, guid = testguid });
                    }
                    if (clashes_map.ContainsKey(testguid))
                    {
                        List<vim.Marker> clashes = clashes_map[testguid];
                        clashes.Add(m);
                    }
                    else
                    {
                        List<vim.Marker> clashes = new List<vim.Marker>();
                        clashes.Add(m);
                        clashes_map.Add(testguid, clashes);
                    }
                }
            }
            List<vim.ClashTest> tests = new List<ClashTest>();
            foreach (KeyValuePair<string,vim.ClashTest> pair in test_map)
            {
                tests.Add(pair.Value);
            }
            // Tests are ordered by a culture-sensitive name comparison.
            tests.Sort((vim.ClashTest x, vim.ClashTest y) =>
            {
                return string.Compare(x.name, y.name);
            });

            // Maps clash guid to the first loaded marker carrying it. This lets each new row know
            // whether its clash is already imported.
            Dictionary<string, vim.Marker> loadedmap = new Dictionary<string, vim.Marker>();
            List<vim.Marker> loaded;
            vim.Marker.api.GetAllLoaded(out loaded);
            foreach (vim.Marker m in loaded)
            {
                if (m.clash != null && !string.IsNullOrEmpty(m.clash.guid))
                {
                    if (!loadedmap.ContainsKey(m.clash.guid))
                    {
                        loadedmap.Add(m.clash.guid, m);
                    }
                }
            }

            // The "All" row starts collapsed; tclashes_merge then sets its expand state from the
            // old list, or expands it on first load.
            uiclashes.Add(new UIClash() { ItemType = UIClash.ItemTypeEnum.All, IsFiltered = true, IsChecked = false, IsExpanded = false, IsVisible = true, IsAssignedChecked = false, Name = "All Tests" });
            int nClashesAll = 0;

            List<UIClash> lst = new List<UIClash>();
            foreach (vim.ClashTest test in tests)
            {
                vim.ClashTest curtest = test;
                // Every test in test_map has an entry in clashes_map, because both maps are filled
                // from the same marker.
                List<vim.Marker> curclashes = clashes_map[test.guid];                
                if (curclashes.Count == 0)
                {
                    continue;
                }
                // Test rows start hidden and collapsed. tclashesFilterUpdate decides their
                // visibility and tclashes_merge may restore their expand state.
                uiclashes.Add(new UIClash() { ItemType = UIClash.ItemTypeEnum.Test, IsFiltered = true, IsChecked = false, IsExpanded = false, IsVisible = false, IsAssignedChecked = false, Name = curtest.name, guid = curtest.guid, clashesAll = curclashes.Count });
                nClashesAll += curclashes.Count;

                foreach (vim.Marker curclash in curclashes)
                {
                    // The property counts are accumulated here, so tclashes_reset_props must have
                    // run before this method.
                    tclashes_addClash(curclash);
                    
                    // Status is read from the raw SMarker's clash data, which
                    // tclashes_make_markers stored in m.data.
                    UIClash uic = new UIClash()
                    {
                        ItemType = UIClash.ItemTypeEnum.Clash,
                        IsFiltered = true,
                        IsChecked = false,
                        IsVisible = false,
                        IsAssignedChecked = false,
                        Name = curclash.clash.Name,
                        guid = curclash.clash.guid,
                        m = curclash,
                        Status = (curclash.data as vim.SMarker).clash.navisworks_status                        
                    };
                    vim.Marker loadedm;
                    // A non-empty loadedGUID marks the row as imported. Its IsChecked then reads
                    // true and it is left out of further imports.
                    if (loadedmap.TryGetValue(uic.guid, out loadedm))
                    {
                        uic.loadedGUID = loadedm.GUID;
                    }
                    lst.Add(uic);
                }
                // Names of the form "ClashN" are sorted by number, so Clash2 comes before Clash10;
                // all other names fall back to string order.
                lst.Sort((UIClash x, UIClash y) =>
                {
                    if (!string.IsNullOrEmpty(x.Name) && !string.IsNullOrEmpty(y.Name))
                    {
                        if (x.Name.StartsWith("Clash", StringComparison.InvariantCultureIgnoreCase) &&
                            y.Name.StartsWith("Clash", StringComparison.InvariantCultureIgnoreCase))
                        {
                            int ix;
                            int iy;
                            // Substring(5) drops the "Clash" prefix, so "Clash12" parses as 12. A
                            // name that is only "Clash", or has a non-numeric tail, falls through
                            // to the string comparison.
                            if (Int32.TryParse(x.Name.Substring(5), out ix) &&
                                Int32.TryParse(y.Name.Substring(5), out iy))                                
                            {
                                // Subtraction is used for the order; the parsed numbers are
                                // assumed to be small enough not to overflow.
                                return ix - iy;
                            }
                        }
                    }
                    return string.Compare(x.Name, y.Name);
                });
                foreach (UIClash curui in lst)
                {
                    uiclashes.Add(curui);
                }
                // lst is reused for each test, so it is emptied once its rows are appended.
                lst.Clear();
            }
            // The "All" row's total is the sum of every test's clash count.
            uiclashes[0].clashesAll = nClashesAll;            
            return uiclashes;
        }
        /// <summary>
        /// Carries state from the current rows (uiclashes) over to the freshly built list: check
        /// and expand flags, assignees, and status pushed to imported markers. The returned list is
        /// always empty.
        /// </summary>
        List<vim.SMarker> tclashes_merge(List<UIClash> clashes)
        {
            // Index the current rows by clash guid and by test guid. When a guid appears twice,
            // the first row wins.
            Dictionary<string, UIClash> uiclashMap = new Dictionary<string, UIClash>();
            Dictionary<string, UIClash> uitestMap  = new Dictionary<string, UIClash>();
            foreach (UIClash uic in uiclashes)
            {
                if (uic.ItemType == UIClash.ItemTypeEnum.Clash)
                {
                    if (!uiclashMap.ContainsKey(uic.m.clash.guid))
                    {
                        uiclashMap.Add(uic.m.clash.guid, uic);
                    }
                }
                else if (uic.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    if (!uitestMap.ContainsKey(uic.guid))
                    {
                        uitestMap.Add(uic.guid, uic);
                    }
                }
            }

            List<vim.SMarker> del_list = new List<SMarker>();

            // Starts at 1 because the new "All" row is handled after the loop.
            for (int i = 1, iLen = clashes.Count; i < iLen; i++)
            {
                UIClash cur = clashes[i];
                if (cur.ItemType == UIClash.ItemTypeEnum.Clash)
                {                    
                    UIClash oldRow = null;
                    vim.Marker oldMarker = null;
                    vim.Marker curm = null;
                    // For an imported row, the marker currently loaded in the project is fetched,
                    // so changes can be pushed to it.
                    if (cur.loadedGUID != Guid.Empty)
                    {
                        curm = vim.Marker.api.GetLoaded(cur.loadedGUID);
                    }
                    // The previous row's marker is preferred. A clash not shown before but already
                    // imported falls back to its loaded marker.
                    if (!uiclashMap.TryGetValue(cur.m.clash.guid, out oldRow))                    
                    {
                        oldMarker = curm;
                    }
                    else
                    {
                        oldMarker = oldRow.m;                                                                        
                    }
                    if (oldMarker != null)
                    {
                        // An assignee already on the previous row or marker takes precedence over
                        // the newly fetched one.
                        if (!string.Equals(cur.Assigned, oldMarker.Assigned) && !string.IsNullOrEmpty(oldMarker.Assigned))
                        {
                            cur.Assigned = oldMarker.Assigned;
                        }
                        // Updates are pushed only to imported markers; rows that are not imported
                        // keep their values locally.
                        if (curm != null)
                        {
                            vim.Marker.Field bchanged = 0;
                            vim.Marker m = curm;
                            if (!string.Equals(m.Assigned, cur.Assigned))
                            {
                                bchanged   |= vim.Marker.Field.ASSIGNED;
                                m.Assigned = cur.Assigned;
                            }
                            bool revert = false;
                            if (m.tagsSet != null)
                            {
                                for (int k = 0; k < m.tagsSet.Count; k++)
                                {                                                               
                                    // The "Clash Reverted" tag blocks a clash from being promoted
                                    // to RESOLVED.
                                    if (m.tagsSet.Contains("Clash Reverted"))
                                    {
                                        revert = true;
                                        break;
                                    }                                    
                                }
                            }
                            // Clash status drives the marker status. A NEW clash reopens an
                            // APPROVED, REVIEWED or RESOLVED marker to NEW. A RESOLVED or REVIEWED
                            // clash moves a NEW, APPROVED or REVIEWED marker to RESOLVED unless it
                            // is tagged as reverted. ACTIVE and APPROVED clashes leave the marker
                            // alone. For example, a RESOLVED clash on an untagged NEW marker makes
                            // it RESOLVED and triggers Change.
                            switch (cur.Status)
                            {
                                case (int)NavizworksClashStatus.NEW:
                                    switch (m.Status)
                                    {
                                        case vim.Marker.StatusEnum.APPROVED:
                                        case vim.Marker.StatusEnum.REVIEWED:
                                        case vim.Marker.StatusEnum.RESOLVED:
                                            m.Status = vim.Marker.StatusEnum.NEW;
                                            bchanged |= vim.Marker.Field.STATUS;
                                            break;
                                    }
                                    break;
                                case (int)NavizworksClashStatus.RESOLVED:
                                    switch (m.Status)
                                    {
                                        case vim.Marker.StatusEnum.NEW:
                                        case vim.Marker.StatusEnum.APPROVED:
                                        case vim.Marker.StatusEnum.REVIEWED:
                                            if (!revert)
                                            {
                                                m.Status = vim.Marker.StatusEnum.RESOLVED;
                                                bchanged |= vim.Marker.Field.STATUS;
                                            }
                                            break;                                        
                                    }
                                    break;
                                case (int)NavizworksClashStatus.REVIEWED:
                                    switch (m.Status)
                                    {
                                        case vim.Marker.StatusEnum.NEW:
                                        case vim.Marker.StatusEnum.APPROVED:                                            
                                        case vim.Marker.StatusEnum.REVIEWED:
                                            if (!revert)
                                            {
                                                m.Status = vim.Marker.StatusEnum.RESOLVED;
                                                bchanged |= vim.Marker.Field.STATUS;
                                            }
                                            break;                                        
                                    }
                                    break;
                                default:
                                    break;
                            }
                            // A single Change call covers both the assignee and the status change,
                            // using the collected field flags.
                            if (bchanged != 0)
                            {
                                vim.Marker.api.Change(m, false);
                            }
                            // From here the row wraps the loaded marker, so Assigned reads from
                            // it.
                            cur.m = m;
                        }
                    }
                    else
                    {
                        // A clash that has never been seen before defaults to the current user.
                        if (string.IsNullOrEmpty(cur.Assigned))
                        {
                            cur.Assigned = UserInfo.CurrentUserEMail;
                        }
                    }
                    // Restores the previous check. For imported rows the getter reports true
                    // anyway.
                    if (oldRow != null)
                    {
                        cur.IsChecked = oldRow.IsChecked;
                    }
                }
                else if (cur.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    UIClash uioldt = null;
                    // Expand and check states are carried over by test guid. The setters'
                    // callbacks return at once, because these rows are not in uiclashes yet.
                    if (uitestMap.TryGetValue(cur.guid, out uioldt))
                    { 
                        cur.IsExpanded = uioldt.IsExpanded;
                        cur.IsChecked  = uioldt.IsChecked;     
                    }
                }
            }
            // When no rows existed before, the "All" row starts expanded so that the tests are
            // visible.
            if (uiclashes.Count > 0)
            {
                // The "All" row keeps the expand state it had before the refresh.
                clashes[0].IsExpanded = uiclashes[0].IsExpanded;
            }
            else
            {
                clashes[0].IsExpanded = true;
            }
            return del_list;
        }
              
        /// <summary>
        /// Disables the toolbar, the list and the filter page while a fetch runs; false enables
        /// them again.
        /// </summary>
        void tclashes_get_begin_end(bool begin, EventHandler completedEvent = null)
        {
            tclashes_ButtonEnableAll(!begin);
            AnimationHelper.ShowDisable(tclashes_page_list_dis, begin);
            AnimationHelper.ShowDisable(tclashess_page_filter_clashes_dis, begin);
        }

        /// <summary>
        /// Fetches a clash preview through ShareGUI. On success it rebuilds the rows, merges the
        /// old state, resets the filter data and reattaches the list. On failure it only enables
        /// the controls again, keeping the old rows.
        /// </summary>
        private void tclashes_Refresh_Click(object sender, RoutedEventArgs e)
        {
            Statistic.AddStat(Statistic.ActionType.clash_sync);
            tclashes_get_begin_end(true);
            App.ShareGUI.OpClashesGetPreview(tclashes_appCad, new Action<bool, List<vim.ClashTest>, List<vim.SMarker>>((bool res, List<vim.ClashTest> testTolerance, List<vim.SMarker> smarkers) => {
                // The callback can arrive after the window has been replaced or closed; it is then
                // ignored.
                if (App.THIS.clashesWindow != this)
                {
                    return;
                }
                if (res)
                {
                    // The counts are reset before tclashes_make, because tclashes_make adds to
                    // them.
                    tclashes_reset_props();

                    if (smarkers.Count > 0)
                    {
                        List<UIClash> lstUICurr = tclashes_make(smarkers);
                        if (lstUICurr.Count > 0)
                        {
                            // tclashes_merge reads the field uiclashes, which still holds the old
                            // rows, so it must run before the field is cleared below.
                            tclashes_merge(lstUICurr);
                        }
                        // The list is detached while the collection is rebuilt, and the filter
                        // view is attached again afterwards.
                        lstUIClashes.ItemsSource = null;

                        uiclashes.Clear();
                        foreach (UIClash uic in lstUICurr)
                        {
                            uiclashes.Add(uic);
                        }
                    }
                    else
                    {
                        uiclashes.Clear();
                    }
                    
                    // Runs after the rows are in place, because pruning the filters and the filter
                    // pass both depend on them.
                    tclashes_end_Refresh();

                    lstUIClashes.ItemsSource = uiclashes;
                    // The visibility predicate is set on the default view each time the list is
                    // reattached.
                    CollectionViewSource.GetDefaultView(lstUIClashes.ItemsSource).Filter = new Predicate<object>(tclashes_VisibilityFilter);
                    tclashes_get_begin_end(false);
                }
                else
                {
                    tclashes_get_begin_end(false);
                }
            }));
        }

        /// <summary>
        /// Moves snapshot images from their temporary files into memory streams before the marker
        /// is added. A failed read keeps the file and leaves that stream unset.
        /// </summary>
        void tclashes_prepareSnapshot(vim.Marker m)
        {
            // Snapshot files are read into memory and then deleted; read errors are ignored and
            // the links are cleared either way.
            if (m.snapshot != null)
            {
                string pathsmall   = m.snapshot.Links.Small;
                if (!string.IsNullOrEmpty(pathsmall))
                {
                    try
                    {
                        byte[] data = System.IO.File.ReadAllBytes(pathsmall);
                        m.snapshot.Data_small = new System.IO.MemoryStream(data);
                        System.IO.File.Delete(pathsmall);
                    }
                    catch
                    {
                    }                    
                }
                string pathoriginal = m.snapshot.Links.Original;
                if (!string.IsNullOrEmpty(pathoriginal))
                {
                    try
                    {
                        byte[] data = System.IO.File.ReadAllBytes(pathoriginal);
                        m.snapshot.Data_original = new System.IO.MemoryStream(data);
                        System.IO.File.Delete(pathoriginal);
                    }
                    catch
                    {
                    }                   
                }
                m.snapshot.Links = new vim.Marker.Snapshot.LinksStruct();
            }
        }

        /// <summary>
        /// Sends the guids of the checked, unimported clashes to ShareGUI to fetch their full data.
        /// Each returned clash is added as a marker with its comments and a status mapped from the
        /// clash, its row is marked imported, and the caller is answered true.
        /// </summary>
        private void tclashes_Export_Click(object sender, RoutedEventArgs e)
        {
            List<SMarker>      markers   = new List<SMarker>();
            Dictionary<string,UIClash> _clashesMap = new Dictionary<string, UIClash>();

            foreach (UIClash uic in uiclashes)
            {
                if (uic.ItemType == UIClash.ItemTypeEnum.Clash)
                {
                    // Only checked, filtered clashes that are not yet imported are sent, one per
                    // clash guid.
                    if (uic.IsChecked == true && uic.IsFiltered && uic.loadedGUID == Guid.Empty && !_clashesMap.ContainsKey(uic.m.clash.guid))
                    {
                        markers.Add(new SMarker() { clash = new SMarker.Clash() { guid = uic.m.clash.guid } });
                        _clashesMap.Add(uic.m.clash.guid, uic);
                    }                    
                }
            }            
            if (markers.Count == 0 && !markersChanged())
            {
                return;
            }
            Statistic.AddStat(Statistic.ActionType.clash_import);
            // Answers the caller once with true and unsubscribes the close handler, so closing the
            // window afterwards does not also answer false.
            Action answer = () => { 
                if (tclashes_answer != null)
                {
                    OnWindowClosed -= tclashes_WindowClosed;
                    Action<bool> a = tclashes_answer;
                    tclashes_answer = null;
                    a(true);
                }
            };

            // With nothing new to import but pending cache changes, the caller is answered true
            // right away.
            if (markers.Count == 0)
            {
                // In this path no fetch follows, so the controls are left disabled after
                // answering.
                tclashes_get_begin_end(true);
                answer();
                return;
            }

            // Whether the import toggle is checked is passed to OpClashesGet.
            bool xml = (tclashes_import_xml.IsChecked == true);

            tclashes_get_begin_end(true);
            App.ShareGUI.OpClashesGet(tclashes_appCad, markers, xml, new Action<bool, List<vim.ClashTest>, List<vim.SMarker>>((bool res, List<vim.ClashTest> testTolerance, List<vim.SMarker> smarkers) => {
                if (App.THIS.clashesWindow != this)
                {
                    return;
                }
                if (res)
                {
                    if (smarkers.Count > 0)
                    {
                        List<UIClash> lstUICurr = tclashes_make(smarkers);

                        if (lstUICurr.Count > 0)
                        {
                            UIClash requestedRow;
                            foreach (UIClash uic in lstUICurr)
                            {
                                if (uic.ItemType == UIClash.ItemTypeEnum.Clash)
                                {
                                    // Only clashes that were requested are added. Each guid is
                                    // removed from the map, so a duplicate in the returned data is
                                    // added once.
                                    if (_clashesMap.TryGetValue(uic.m.clash.guid, out requestedRow))
                                    {
                                        _clashesMap.Remove(uic.m.clash.guid);
                                        // The fetched marker replaces the row's marker, but the
                                        // assignee chosen in this window is kept.
                                        string assigned  = requestedRow.m.Assigned;
                                        requestedRow.m          = uic.m;
                                        requestedRow.m.Assigned = assigned;                                        
                                        // The marker is added as NEW first; the status mapped from
                                        // the clash is applied below with a separate Change if it
                                        // differs.
                                        requestedRow.m.Status   = vim.Marker.StatusEnum.NEW;
                                        tclashes_prepareSnapshot(requestedRow.m);
                                        // Adds the marker to the project, with the clash source
                                        // given as the operation source.
                                        vim.Marker.api.Add(requestedRow.m, vim.SMarkerOperation.Src.Clash);
                                        vim.SMarker sm = requestedRow.m.data as vim.SMarker;
                                        if (sm.comments != null && sm.comments.Count > 0)
                                        {
                                            List<vim.Marker.Comment> lstcm = new List<Marker.Comment>(sm.comments.Count);
                                            foreach (vim.SMarker.Comment curcm in sm.comments)
                                            {
                                                // Fetched comments are re-created as text comments
                                                // under the current user's email.
                                                Marker.TextComment newtextcm = new Marker.TextComment(vim.UserInfo.CurrentUserEMail, curcm.text);
                                                lstcm.Add(newtextcm);
                                            }
                                            vim.Marker.api.AddComments(requestedRow.m, lstcm, vim.SMarkerOperation.Src.Clash);                                            
                                        }
                                        // ACTIVE and APPROVED are imported as NEW; RESOLVED and
                                        // REVIEWED are imported as RESOLVED.
                                        vim.Marker.StatusEnum status = vim.Marker.StatusEnum.NEW;
                                        switch (uic.Status)
                                        {
                                            case (int)NavizworksClashStatus.NEW:
                                            case (int)NavizworksClashStatus.ACTIVE:
                                            case (int)NavizworksClashStatus.APPROVED:
                                                status = vim.Marker.StatusEnum.NEW;
                                                break;
                                            case (int)NavizworksClashStatus.RESOLVED:
                                            case (int)NavizworksClashStatus.REVIEWED:
                                                status = vim.Marker.StatusEnum.RESOLVED;
                                                break;
                                        }
                                        // For example, a RESOLVED clash leads to a RESOLVED marker
                                        // here, which needs a Change call. A NEW clash leaves the
                                        // marker as added.
                                        if (requestedRow.m.Status != status)
                                        {
                                            requestedRow.m.Status = status;
                                            vim.Marker.api.Change(requestedRow.m, true);
                                        }
                                        // From now on the row reads as checked and its checkbox is
                                        // disabled, because the getters test loadedGUID.
                                        requestedRow.loadedGUID = requestedRow.m.GUID;
                                        requestedRow.NotifyPropertyChanged("IsCheckedEnabled");
                                    }
                                    // The raw data is released once it has been processed. Clashes
                                    // from the batch that were not requested have requestedRow unset
                                    // here.
                                    if (requestedRow != null)
                                    {
                                        requestedRow.m.data = null;
                                    }
                                }
                            }
                            // The caller is answered only when the returned markers produced rows;
                            // otherwise no answer is given on this path.
                            tclashesFilterUpdate();
                            answer();
                        }
                    }
                }
                // Runs whether or not the fetch succeeded, so the controls are enabled again.
                tclashes_get_begin_end(false);
            }));
        }

        private void tclashes_AutoAssign_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Subscribed in Init. Only assignee changes on clash markers matter: the owning row is
        /// told to redraw its assignee, and the summaries are rebuilt.
        /// </summary>
        void tclashes_OnMarkerChanged(vim.Marker marker, Marker.Field field)
        {
            if (tclashes_ignore_OnMarkerChanged)
            {
                return;
            }
            if ((field & vim.Marker.Field.ASSIGNED) != 0 && marker.clash != null && !string.IsNullOrEmpty(marker.clash.guid) && uiclashes.Count > 0)
            {
                for (int i = 1; i < uiclashes.Count; i++)
                {
                    UIClash uic = uiclashes[i];
                    // Matched by reference, so only the row wrapping that exact marker object is
                    // notified.
                    if (uic.m == marker)
                    {
                        uic.NotifyPropertyChanged ("Assigned");
                        uic.NotifyPropertyChanged ("AssignedFullName");
                        break;
                    }
                }                
                tclashesFilterUpdate();
            }            
        }

        /// <summary>
        /// Unlinks the deleted marker's row. Its clash becomes checkable and importable again, and
        /// the filters and summaries are recomputed.
        /// </summary>
        void tclashes_OnMarkerDeleted(vim.Marker marker)
        {
            if (marker.clash != null && !string.IsNullOrEmpty(marker.clash.guid) && uiclashes.Count > 0)
            {
                for (int i = 1; i < uiclashes.Count; i++)
                {
                    UIClash uic = uiclashes[i];
                    if (uic.m == marker)
                    {
                        uic.loadedGUID = Guid.Empty;
                        uic.NotifyPropertyChanged ("IsChecked");
                        uic.NotifyPropertyChanged ("IsCheckedEnabled");
                        break;
                    }
                }
                tclashesFilterUpdate();
            }
        }

        #endregion

        #region CommonBindings

        /// <summary>
        /// Subscribes to marker changes and immediately starts the first fetch.
        /// </summary>
        public void Init(DorviLin.AppCadMirrorClient appCad, ralveto.Project project, Action<bool> answer)
        {
            tclashes_answer     = answer;
            tclashes_appCad     = appCad;
            // This handler answers false if the window closes before an import answers true.
            this.OnWindowClosed += tclashes_WindowClosed;

            vim.Marker.api.OnMarkerChanged += tclashes_OnMarkerChanged;
            
            tclashes_reset();
            // Starts the first preview fetch right away, with null arguments.
            tclashes_Refresh_Click(null, null);

            sing0.updateProperties();
        }        
        
        /// <summary>
        /// Goes through OnWindowClosing, which allows the close once Init has subscribed to
        /// OnWindowClosed.
        /// </summary>
        private void tclashes_cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Answers false when the window closes without an import. The answer is cleared first so
        /// that it is given only once.
        /// </summary>
        void tclashes_WindowClosed()
        {
            if (tclashes_answer != null)
            {
                OnWindowClosed -= tclashes_WindowClosed;
                Action<bool> a = tclashes_answer;
                tclashes_answer = null;
                a(false);
            }
        }

        #endregion

        /// <summary>
        /// Row status codes as stored in UIClash.Status. NUM equals 5, the number of real statuses,
        /// and serves as the loop bound when statuses are mapped back from labels. StatusStr shows
        /// UNMERGED and -1 as Multiple.
        /// </summary>
        public enum NavizworksClashStatus { NEW=0, ACTIVE=1, APPROVED=2, RESOLVED=3, REVIEWED=4, NUM, UNMERGED=256 };

        /// <summary>
        /// View model for one row of any kind. Its check, expand and assignee-toggle setters call
        /// the window's handlers, which is how user clicks reach the grouping logic.
        /// </summary>
        public class UIClash : INotifyPropertyChanged
        {
            public enum ItemTypeEnum { All=0, Test, Clash}

            public vim.Marker m;
            /// <summary>
            /// Looked up through App.THIS on each access. After the window has closed it is null,
            /// and the setters skip their callbacks.
            /// </summary>
            public ClashesWindow wnd { get { return App.THIS.clashesWindow; } }
            public ItemTypeEnum ItemType { get; set; }
            /// <summary>
            /// Set only by tclashesFilterUpdate and by row construction. It raises no change notice
            /// and is never bound directly; visibility goes through IsVisible.
            /// </summary>
            public bool IsFiltered { get; set; }
            
            
            bool?   isChecked;
            /// <summary>
            /// Guid of the imported marker for this clash, or Guid.Empty when the clash is not
            /// imported. It is set by tclashes_make, by import, and cleared on delete.
            /// </summary>
            public Guid loadedGUID = Guid.Empty;
            public bool? IsChecked
            {
                get
                {
                    // An imported clash always reads as checked, whatever value was stored.
                    if (loadedGUID != Guid.Empty) // clash imported
                    {
                        return true;
                    }
                    return isChecked;
                }
                set
                {
                    // Compares with the stored value, not the getter, so an imported row can still
                    // store a new value and call back.
                    if (isChecked != value)
                    {
                        isChecked = value; NotifyPropertyChanged("IsChecked");
                        if (wnd != null)
                        {
                            wnd.tclashes_OnCheckChanged(this);
                        }
                    }
                }
            }
            bool isCheckedEnabled;
            /// <summary>
            /// A clash that is not yet imported is always checkable; any other row uses the stored
            /// flag, which tclashesCheckUpdate sets.
            /// </summary>
            public bool IsCheckedEnabled { get { 
                    if (ItemType==ItemTypeEnum.Clash && loadedGUID==Guid.Empty)
                    {
                        return true;
                    }
                    return isCheckedEnabled; 
                } 
                set { 
                    if (isCheckedEnabled != value) { 
                        isCheckedEnabled = value; NotifyPropertyChanged("IsCheckedEnabled"); } } 
                } 
            /// <summary>
            /// Nullable; Clash rows leave it null. Handlers that read .Value assume a Test or "All"
            /// row.
            /// </summary>
            bool?   isExpanded;
            public bool? IsExpanded { 
                get { return isExpanded; } 
                set { 
                    if (isExpanded != value) { 
                        isExpanded = value; 
                        NotifyPropertyChanged("IsExpanded");
                        if (wnd != null)
                        {
                            wnd.tclashes_OnExpandChanged(this);
                        }
                    }
                }
            }
            bool isVisible;
            /// <summary>
            /// Drives the list through tclashes_VisibilityFilter, and a change is visible only
            /// after the view refreshes.
            /// </summary>
            public bool IsVisible { get { return isVisible; } set { if (isVisible != value) { isVisible = value; NotifyPropertyChanged("IsVisible"); } } }

            public string Name { get; set; }
            /// <summary>
            /// Clash guid for Clash rows and test guid for Test rows; the "All" row has none.
            /// </summary>
            public string guid { get; set; }

            /// <summary>
            /// clashesAll is fixed when rows are built; clashesFiltered is recounted by each filter
            /// pass and is used only on Test and "All" rows.
            /// </summary>
            public int clashesAll;
            public int clashesFiltered;
            public string Clashes {
                get {
                    if (clashesAll != clashesFiltered)
                    {
                        return string.Format(LocResources.Resources.ClashOfClashes, clashesFiltered, clashesAll);
                    }
                    else
                    {
                        return string.Format(@"{0}", clashesAll);
                    }
                }
            }

            bool?  isAssignedChecked;
            /// <summary>
            /// Nullable toggle state; tclashes_OnAssignedCheckChanged reads .Value on every change.
            /// </summary>
            public bool? IsAssignedChecked { 
                get { return isAssignedChecked; }
                set { 
                    if (isAssignedChecked != value) { 
                        isAssignedChecked = value; 
                        NotifyPropertyChanged("IsAssignedChecked");
                        if (wnd != null)
                        {
                            wnd.tclashes_OnAssignedCheckChanged(this);
                        }
                    }
                }
            }
            string assigned;
            public string Assigned
            {
                get
                {
                    // Rows that wrap a marker store the assignee on the marker, so changes are
                    // visible to other code that shares the marker.
                    if (m == null)
                    {
                        return assigned;
                    }
                    return m.Assigned;
                }
                set
                {
                    // Compares with the current effective value, so assigning an equal email
                    // raises no notice.
                    if (!string.Equals(this.Assigned, value))
                    {
                        if (m == null)
                        {
                            assigned = value;
                        }
                        else
                        {
                            m.Assigned = value;
                        }
                        NotifyPropertyChanged("Assigned");
                        NotifyPropertyChanged("AssignedFullName");
                    }
                }
            }

            bool  assigned_multiple;
            /// <summary>
            /// When set, AssignedFullName shows Multiple whatever Assigned holds.
            /// </summary>
            public bool AssignedMultiple { get { return assigned_multiple; } set { if (assigned_multiple != value) { assigned_multiple = value; NotifyPropertyChanged("AssignedMultiple"); NotifyPropertyChanged("AssignedFullName"); } } }
            /// <summary>
            /// Text shown on the assignee toggle: Multiple, a space for no assignee, an empty
            /// string once the window is gone, or the team full name, which falls back to the
            /// email.
            /// </summary>
            public string AssignedFullName
            {
                get
                {
                    if (AssignedMultiple)
                    {
                        return LocResources.Resources.Multiple;
                    }
                    else if (string.IsNullOrEmpty(Assigned))
                    {
                        // The space gives the toggle button visible content when no one is
                        // assigned.
                        return " ";
                    }
                    else if (wnd == null)
                    {
                        return "";
                    }
                    else
                    {
                        return wnd.markersTeamFullName(Assigned);
                    }
                }
            }

            /// <summary>
            /// -1 stands for mixed statuses and is shown as Multiple until a status is set.
            /// </summary>
            int status = -1;
            public int Status
            {
                get
                {
                    return status;
                }
                set
                {
                    if (status == value)
                    {
                        return;
                    }
                    status = value;
                    NotifyPropertyChanged("Status");
                    NotifyPropertyChanged("StatusName");
                }
            }
            /// <summary>
            /// Maps a status code to its localized label. Every code outside the five real
            /// statuses, including -1 and UNMERGED, gives Multiple.
            /// </summary>
            static public string StatusStr(int st)
            {
                switch (st)
                {
                    case (int)NavizworksClashStatus.NEW:
                        return LocResources.Resources.New;
                    case (int)NavizworksClashStatus.ACTIVE:
                        return LocResources.Resources.Active;
                    case (int)NavizworksClashStatus.APPROVED:
                        return LocResources.Resources.Approved;
                    case (int)NavizworksClashStatus.RESOLVED:
                        return LocResources.Resources.Resolved;
                    case (int)NavizworksClashStatus.REVIEWED:
                        return LocResources.Resources.Reviewed;
                    default:
                        return LocResources.Resources.Multiple;
                }
            }
            public string StatusName
            {
                get
                {
                    return StatusStr(status);
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            // This method is called by the Set accessor of each property.  
            // The CallerMemberName attribute that is applied to the optional propertyName  
            // parameter causes the property name of the caller to be substituted as an argument.  
            public void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }

        /// <summary>
        /// Status part of the row filter, kept apart from vim.MarkerFilter because row status is a
        /// clash status code rather than a marker status.
        /// </summary>
        public class UIClashStatusFilter
        {
            public bool IsFiltered(UIClash uic)
            {
                // An empty status list matches every row.
                if (statuses.Count == 0)
                {
                    return true;
                }
                int st = uic.Status;
                foreach (int check_st in statuses)
                {
                    if (check_st == st)
                    {
                        return true;
                    }
                }
                return false;
            }
            /// <summary>
            /// Status codes to keep, filled from the status dialog in code order.
            /// </summary>
            public List<int> statuses = new List<int>();
        }
    }
}
