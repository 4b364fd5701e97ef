/*
 * Runs the issue (marker) side panel UI. It routes events from Markers2, ProjectManager,
 * AccountController, the current toolbar and its own buttons into the marker list, info, chat and
 * filter panels. Panels are shown and hidden through GUIMarkersAnimation, and the toggle buttons
 * are kept in step with them. It also runs three exclusive list modes (delete, export,
 * multi-select) that block the other panels, imports and exports through native file dialogs and a
 * progress screen, and polls gamepad and Vive input each frame to open or close panels in a fixed
 * order. Awake must wire everything before Start sets LIST as the default visible panel.
 */
using ui.common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using iGUI;
using ui.screens;
using UnityEngine;
using services;
using vim;
using aux;
using application.logic;
using ralveto;

[RequireComponent(typeof(iGUI.iGUIElement))]
[RequireComponent(typeof(GUIMarkersAnimation))]
public class GUIMarkers : MonoBehaviour
{
    /// <summary>
    /// Resolved through aux.Singleton, so every caller reaches the same shared component rather
    /// than a scene reference.
    /// </summary>
    public static GUIMarkers Instance { get { return aux.Singleton<GUIMarkers>.Instance; } }
    [SerializeField]
    private iGUIElement topBar2;
    [SerializeField]
    private ToggleButton2 filtersButton;
    [SerializeField]
    private ToggleButton2 chatButton;
    [SerializeField]
    private ToggleButton2 infoButton;
    [SerializeField]
    private ToggleButton toggleAllButton;

    [SerializeField]   public GUIMarkersList markersList;
    [SerializeField]   public iGUIMarkerInfo markerInfo;
    [SerializeField]   public GUIMarkerChat markerChat;
    [SerializeField]   public MarkerFilers markerFilters;
    [SerializeField]
    private SimpleFilterViewImpl filterInput;

    public event Action<MarkerElement2> OnSelectedMarkerChanged;
    public event Action<MarkerComponent, Marker.Field> OnSelectedMarkerPropsChanged;

    public event Action<List<MarkerElement2>> OnMarkersListChanged;

    /// <summary>
    /// Raised by FirePanelsChanged with the animation controller's count of visible panels.
    /// </summary>
    public event Action<int> OnOpenedPanelsCountChanged;

    private IssueTrackerToolbar currentToolbar;

    private GUIMarkersAnimation animationController;

    private ViveControllersInput viveInput;
    
    /// <summary>
    /// Starts as an empty lambda, so the forwarding handler subscribed in Awake can invoke it
    /// without a null check.
    /// </summary>
    public event Action<Marker.Comment> OnCommentClicked = (a) => { };

    /// <summary>
    /// Reads the count at call time. ToggleMarkersClicked calls this right after starting
    /// ShowAll/HideAll rather than from their finish callbacks, while OnViewButtonClicked calls it
    /// from the finish callback.
    /// </summary>
    private void FirePanelsChanged()
    {
        if (OnOpenedPanelsCountChanged != null)
        {
            OnOpenedPanelsCountChanged(animationController.VisiblePanelsCount());
        }
    }

    public int VisiblePanelsCount()
    {
        return animationController.VisiblePanelsCount();
    }

    /// <summary>
    /// Detaches all five handlers from the previous toolbar and deactivates its operations before
    /// attaching the new one, so a toolbar never holds stale handlers. Passing null only detaches.
    /// Passing the same toolbar again unsubscribes and then resubscribes, so handlers are not
    /// doubled.
    /// </summary>
    public void SetCurrentToolBar(IssueTrackerToolbar toolbar)
    {
        if (currentToolbar != null)
        {
            currentToolbar.ToggleOperationsActive(false);
            currentToolbar.OnDeleteClicked -= OnDeleteClicked;
            currentToolbar.OnMultiSelectClicked -= OnMultiSelectClicked;
            currentToolbar.OnExportClicked -= OnExportClicked;
            currentToolbar.OnImportClicked -= OnImportClicked;
            currentToolbar.OnMarkAllReadClicked -= MarkAllRead;
        }

        currentToolbar = toolbar;
        if (currentToolbar != null)
        {
            currentToolbar.ToggleOperationsActive(true);
            currentToolbar.OnDeleteClicked += OnDeleteClicked;
            currentToolbar.OnMultiSelectClicked += OnMultiSelectClicked;
            currentToolbar.OnExportClicked += OnExportClicked;
            currentToolbar.OnImportClicked += OnImportClicked;
            currentToolbar.OnMarkAllReadClicked += MarkAllRead;
            currentToolbar.RefreshReportingAccessibility();
        }
    }

    protected void Awake()
    {
        // Maps each toggleable panel to its button for ShowMoreIssueInfo and ShowLessIssueInfo.
        // Only INFO, CHAT and FILTERS are keys, so openOrder must hold only these three.
        panel2btn = new Dictionary<GUIMarkersAnimation.ePanel, ToggleButton2>()
        {
            {GUIMarkersAnimation.ePanel.INFO, infoButton},
            {GUIMarkersAnimation.ePanel.CHAT, chatButton},
            {GUIMarkersAnimation.ePanel.FILTERS, filtersButton}
        };

        // Rebuilds the list when a project unloads, except when unloading is part of quitting.
        LoadedProject.OnProjectWillUnloaded += (p, onQuit) =>
        {
            if (!onQuit)
            {
                markersList.RebuildList();
            }
        };

        markersList.OnListChanged += markers =>
        {
            if (OnMarkersListChanged != null)
            {
                OnMarkersListChanged(markers);
            }
        };

        // After markers load, info and chat are refreshed even while hidden, so they hold current
        // data when next shown.
        Singleton<Markers2>.Instance.OnMarkersLoaded += () =>
        {
            markersList.RebuildList();
            RefreshPanel(markerInfo, true);
            RefreshPanel(markerChat, true);
        };

        // The three selection sources differ only in the panel they open: a user-created marker
        // opens info, a scene click opens none, and a gallery jump opens chat.
        Singleton<Markers2>.Instance.OnMarkerCreatedByUser += m =>
        {
            Debug.LogWarning("handle markerCreatedByUser");
            OpenMarkersAndPanels(m, false, true);
        };
        Singleton<Markers2>.Instance.OnMarkerClickedInScene += m =>
        {
            OpenMarkersAndPanels(m, false, false);
        };
        Singleton<Markers2>.Instance.OnToMarkerFromGallery += m =>
        {
            OpenMarkersAndPanels(m, true, false);
        };
        Singleton<Markers2>.Instance.OnMarkerClickedInGUI += OnMarkerClickedInGUI;
        Singleton<Markers2>.Instance.OnMarkerDoubleClickedInGUI += HandleMarkerDoubleClickedInGUI;
        Singleton<Markers2>.Instance.OnMarkersDeleted += OnMarkersDeleted;
        Singleton<Markers2>.Instance.OnMarkersAdded += HandleMarkersAdded;
        Singleton<Markers2>.Instance.OnMarkerChanged += HandleMarkerChanged;
        Singleton<AccountController>.Instance.TeamChanged += HandleTeamChanged;
        Singleton<Markers2>.Instance.OnTagsChanged += HandleTagsChanged;
        Singleton<Markers2>.Instance.OnCommentsReaded += HandleCommentsReaded;
        Singleton<Markers2>.Instance.OnMarkerReaded += HandleMarkerReaded;
        Singleton<Markers2>.Instance.OnReturnerdFromOffline += HandleReturnerdFromOffline;
        Singleton<Markers2>.Instance.OnLoadedProjectChanged += HandleLoadedProjectChanged;

        // Any added, removed or changed project document refreshes the sheet choices in the
        // filters panel.
        Singleton<ProjectManager>.Instance.Prj4_AddedDocuments += list => markerFilters.HangeSheetsChanged();
        Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments += list => markerFilters.HangeSheetsChanged();
        Singleton<ProjectManager>.Instance.Prj4_ChangedDocuments += list => markerFilters.HangeSheetsChanged();
        markerChat.OnCommentClicked += c => OnCommentClicked(c);
        
        markersList.deleteDone += OnDeleteDone;
        markersList.exportDone += HandleExport;

        markersList.multiSelectStartEdit += HandleMultiSelectStartEdit;
        markersList.multiSelectCancel += HandleMultiSelectCancel;
        markersList.selectedMarkerChanged += HandleSelectedMarkerChanged;
        // A change in the multi-selected set refreshes the info panel, but only while it is
        // visible.
        markersList.multiSelectedMarkersChanged += () => RefreshPanel(markerInfo);

        markerInfo.applyButton.clickCallback += HandleMultiSelectApply;
        markerInfo.cancelButton.clickCallback += HandleMultiSelectCancelInfoEdit;

        markerFilters.OrderID = 0;
        // Both filters go into markersList. The search request wraps the filterInput text view.
        AddFilter(markerFilters);
        var searchFilter = new MarkerFilterRequest(filterInput, 1);
        AddFilter(searchFilter);

        // RequireComponent guarantees this component exists. It is fetched after the subscriptions
        // above, which only use it once their events fire later.
        animationController = GetComponent<GUIMarkersAnimation>();

        filtersButton.clickCallback += OnFlitersClicked;
        chatButton.clickCallback += OnChatClicked;
        infoButton.clickCallback += OnInfoClicked;

        toggleAllButton.clickCallback += ToggleMarkersClicked;

        markerInfo.togglingSingleEditGUI += OnSingleInfoEditToggle;

        // viveInput stays null unless SteamVR is forced, which makes TogglePanelsWithViveUpdate do
        // nothing.
        if (VRManager.SteamVRForced)
        {
            viveInput = Singleton<ViveControllersInput>.Instance;
        }
    }

    private void MarkAllRead()
    {
    }

    public void AddFilter(FilterRequest<MarkerElement2> filter)
    {
        markersList.AddFilter(filter);
    }

    public void RemoveFilter(FilterRequest<MarkerElement2> filter)
    {
        markersList.RemoveFilter(filter);
    }

    public MarkerElement2 selectedMarker
    {
        get { return markersList.selectedMarker; }
    }

    public Marker selectedVimMarker
    {
        // Null when nothing is selected; otherwise the Marker data behind the selected list
        // element.
        get { return selectedMarker == null ? null : selectedMarker.markerComponent.data; }
    }

    /// <summary>
    /// Visible panels are refreshed before listeners are notified, so subscribers see panels that
    /// already show the new selection.
    /// </summary>
    private void HandleSelectedMarkerChanged()
    {
        RefreshVisiblePanels();

        if (OnSelectedMarkerChanged != null)
        {
            OnSelectedMarkerChanged(markersList.selectedMarker);
        }
    }

    /// <summary>
    /// After going back online, re-syncs the comments of the selected marker. Nothing happens when
    /// no marker is selected.
    /// </summary>
    private void HandleReturnerdFromOffline()
    {
        if(markersList.selectedMarker!=null)
            Singleton<Markers2>.Instance.SyncComments(markersList.selectedMarker.markerComponent.data, null);
    }

    void OnDestroy()
    {
    }

    void Start()
    {
        // LIST is made visible by default, and the button states are then derived from the
        // controller rather than set separately.
        animationController.SetVisibleAsDefault(GUIMarkersAnimation.ePanel.LIST);

        RefreshAllButtons();
    }

    public string GetFiltersString()
    {
        // Any text in the search field makes this return the NoMatchesFound text instead of the
        // filter description.
        if(!String.IsNullOrEmpty(filterInput.TextField.Value))
            return UserText.NoMatchesFound;

        return markerFilters.GetFiltersString();
    }
    #region iMarkerPanels

    /// <summary>
    /// Only visible panels are refreshed. Hidden ones are refreshed later by ToggleChat/ToggleInfo
    /// with evenIfHidden.
    /// </summary>
    private void RefreshVisiblePanels()
    {
        RefreshPanel(markerChat);
        RefreshPanel(markerInfo);
    }
    #endregion
    private void OnMarkerClickedInGUI(MarkerComponent comp)
    {
        SelectMarkerStrong(comp);
    }

    /// <summary>
    /// A double-click can only open chat. If chat is already visible nothing changes, because
    /// toggling would hide it.
    /// </summary>
    private void HandleMarkerDoubleClickedInGUI(MarkerComponent comp)
    {
        if (!markerChat.IsVisible)
            ToggleChat();
    }

    /// <summary>
    /// Selects the marker strongly, then opens at most one panel. Chat wins when both flags are set
    /// and chat is hidden. A panel already visible is left alone, since toggling it would close it.
    /// </summary>
    public void OpenMarkersAndPanels(MarkerComponent comp, bool openChat, bool openInfo)
    {
        SelectMarkerStrong(comp);

        if(openChat && openInfo)
            Debug.LogError("animation wont work");

        if (openChat && !markerChat.IsVisible)
            ToggleChat();
        else if (openInfo && !markerInfo.IsVisible)
            ToggleInfo();
    }

    public void ClearSelectedMarker()
    {
        markersList.ClearSelectedMarker();
    }

    public void SelectMarker(MarkerComponent comp)
    {
        SelectMarkerStrong(comp);
    }

    private void SelectMarkerStrong(MarkerComponent comp)
    {
        markersList.SelectMarker(comp, MarkerElement2.eHighlight.STRONG);
    }

    private void HandleMarkersAdded(List<MarkerComponent> comps)
    {
        markersList.AddNewMarkers(comps);
    }

    /// <summary>
    /// Info and list react to every field change. OnSelectedMarkerPropsChanged fires only when the
    /// changed marker's GUID matches the selected one.
    /// </summary>
    private void HandleMarkerChanged(MarkerComponent comp, Marker.Field field)
    {
        markerInfo.HandleFieldChanged(comp, field);
        markersList.HandleMarkerChanged(comp);
        if (this.selectedMarker != null && this.selectedMarker.markerComponent.data.GUID == comp.data.GUID)
        {
            if (OnSelectedMarkerPropsChanged != null)
                OnSelectedMarkerPropsChanged(comp, field);
        }
    }

    /// <summary>
    /// New comments update the chat, the list row and the info panel for that marker.
    /// </summary>
    public void HandleMarkerCommentsAdded(MarkerComponent marker, List<Marker.Comment> comments)
    {
        markerChat.HandleMarkerCommentsAdded(marker, comments);
        markersList.HandleMarkerChanged(marker);
        markerInfo.HandleMarkerCommentsAdded(marker);
    }

    /// <summary>
    /// When the selection is among the deleted markers, SelectNextMarkerWeakly gets the deleted
    /// list before the rows are removed from the list.
    /// </summary>
    private void OnMarkersDeleted(List<MarkerComponent> comps)
    {
        if (markersList.selectedMarker != null && comps.Exists(m => m.data.GUID == markersList.selectedMarker.markerComponent.data.GUID))
        {
            markersList.SelectNextMarkerWeakly(comps);
            markersList.DeleteMarkers(comps);
        }
        else
        {
            markersList.DeleteMarkers(comps);
        }
    }

    /// <summary>
    /// Team membership feeds the filter and info user choices and may change what the toolbar
    /// allows.
    /// </summary>
    private void HandleTeamChanged(List<Project.TeamUser> users)
    {
        markerFilters.HangeTeamChanged();
        markerInfo.HangleTeamChanged();
        if (currentToolbar != null)
            currentToolbar.RefreshReportingAccessibility();
    }

    /// <summary>
    /// Switching projects clears the search text, reactivates toolbar operations and refreshes the
    /// sheet choices.
    /// </summary>
    private void HandleLoadedProjectChanged(Project obj)
    {
        filterInput.Clear();
        if (currentToolbar != null)
        {
            currentToolbar.ToggleOperationsActive(true);
            currentToolbar.RefreshReportingAccessibility();
        }
        markerFilters.HangeSheetsChanged();
    }

    private void HandleTagsChanged()
    {
        markerFilters.HandleTagsChanged();
        markerInfo.HandleTagsChanged();
    }

    private void HandleCommentsReaded(MarkerComponent comp)
    {
        markersList.HandleCommentsReaded(comp);
        markerInfo.HandleCommentsReaded(comp);
    }

    private void HandleMarkerReaded(MarkerComponent comp)
    {
        markerInfo.HandleMarkerReaded(comp);
    }
    
    // BUTTONS ACTIONS -------------------------------------------------------

    private void OnSingleInfoEditToggle(bool editEnabled)
    {
        // While single-marker editing is on, toolbar operations are off, delete and export views
        // are closed, and the top bar, list, filters and chat are blocked. Turning it off reverses
        // all of these; multi-select mode is not touched.
        if (currentToolbar != null)
            currentToolbar.ToggleOperationsActive(!editEnabled);

        if (editEnabled)
        {
            if(markersList.IsInDeleteMode())
                markersList.HideDeleteView();
            if(markersList.IsInExportMode())
                markersList.HideExportView();
        }

        topBar2.setEnabled(!editEnabled);
        markersList.ToggleBlock(editEnabled);
        markerFilters.ToggleBlock(editEnabled);
        markerChat.ToggleBlock(editEnabled);
    }

    /// <summary>
    /// The dialog allows several files. Each path is routed by its extension: exactly ".bcfzip"
    /// goes to BCF import and anything else to the native import. One statistics entry is recorded
    /// per file.
    /// </summary>
    public void OnImportClicked()
    {
        Action<bool, string[]> onChosen = (chosen, paths) =>
        {
            if (chosen)
            {
                foreach (string path in paths)
                {
                    bool isBcf = Path.GetExtension(path) == ".bcfzip";
                    if (isBcf)
                    {
                        Marker.api.ImportFromBCF(path, false);
                    }
                    else
                    {
                        Marker.api.Import(path);
                    }
                    Statistics.AddStat(StatActionType.IssuesImport, "type", isBcf ? "BCF" : "Vimmrk");
                }
            }
        };

        // Keys are dialog labels and values are the patterns. The first entry combines both,
        // giving "*.vimmrk;*.bcfzip".
        var extensions = new Dictionary<string, string>
        {
            { string.Format("All (*.{0}, *.{1})", evvirelExt, bcfExt), string.Format("*.{0};*.{1}", evvirelExt, bcfExt) },
            { string.Format("Evvirel (*.{0})", evvirelExt), string.Format("*.{0}", evvirelExt) },
            { string.Format("BCF (*.{0})", bcfExt), string.Format("*.{0}", bcfExt) }
        };

        NativeDialogs.OpenSelectFileDialog(onChosen, extensions, true);        
    }
    
    /// <summary>
    /// A button reads DOWN exactly when its panel is visible. toggleAllButton reads DOWN when more
    /// than one panel is visible.
    /// </summary>
    private void RefreshAllButtons()
    {
        filtersButton.CurrentState = animationController.IsVisible(GUIMarkersAnimation.ePanel.FILTERS) ? ToggleButton.eToggleButtonStates.DOWN : ToggleButton.eToggleButtonStates.UP;
        chatButton.CurrentState = animationController.IsVisible(GUIMarkersAnimation.ePanel.CHAT) ? ToggleButton.eToggleButtonStates.DOWN : ToggleButton.eToggleButtonStates.UP;
        infoButton.CurrentState = animationController.IsVisible(GUIMarkersAnimation.ePanel.INFO) ? ToggleButton.eToggleButtonStates.DOWN : ToggleButton.eToggleButtonStates.UP;
        toggleAllButton.CurrentState = animationController.IsVisibleMoreThanOne() ? ToggleButton.eToggleButtonStates.DOWN : ToggleButton.eToggleButtonStates.UP;
    }
    
    /// <summary>
    /// With more than one panel visible everything is hidden, otherwise everything is shown. Chat
    /// and info visibility is captured first so that, after the animation, only panels that just
    /// appeared are refreshed.
    /// </summary>
    private void ToggleMarkersClicked()
    {
        if (animationController.IsVisibleMoreThanOne())
        {
            animationController.HideAll(RefreshAllButtons);
        }
        else
        {
            bool wasChatVisible = markerChat.IsVisible;
            bool wasInfoVisible = markerInfo.IsVisible;

            Action onAnimationFinish = () =>
                                           {
                                               RefreshAllButtons();
                                               if (!wasChatVisible && markerChat.IsVisible)
                                               {
                                                   RefreshPanel(markerChat);
                                               }
                                               if (!wasInfoVisible && markerInfo.IsVisible)
                                               {
                                                   RefreshPanel(markerInfo);
                                               }
                                           };
            animationController.ShowAll(onAnimationFinish);
        }
        FirePanelsChanged();
    }

    /// <summary>
    /// Subscribed to the search field's ShouldChangeValue while a delete, export or multi-select
    /// view is open. It answers false for every pair of values.
    /// </summary>
    private bool ReturnFalse(String a, String b)
    {
        return false;
    }

    /// <summary>
    /// Closes any edit panel and disables the top bar, then leaves delete or export mode, so only
    /// one list mode is active at a time.
    /// </summary>
    public void OnMultiSelectClicked()
    {
        markerInfo.ForceCloseAnyEditPanel();
        topBar2.setEnabled(false);
        if (markersList.IsInDeleteMode())
            HideDeleteView();
        if (markersList.IsInExportMode())
        {
            HideExportView();
        }
        ShowMultiSelectView();
    }

    /// <summary>
    /// The mode guard keeps ReturnFalse from being subscribed twice on repeated clicks. Unlike
    /// export and delete, this opens the info panel to show the multiple view, then blocks it until
    /// editing starts.
    /// </summary>
    private void ShowMultiSelectView()
    {
        if (!markersList.IsInMultiSelectMode())
        {
            if (currentToolbar != null)
            {
                currentToolbar.ToggleOperationsActive(false);
                currentToolbar.multiSelectButton.On();
            }
            markersList.ShowMultiSelectView();
            markerFilters.ToggleBlock(true);
            
            // A hidden info panel is animated in by ToggleInfo, which also refreshes it; a visible
            // one is just refreshed with the selected set.
            if (infoButton.IsOff)
                ToggleInfo();
            else
                RefreshPanel(markerInfo);

            markerInfo.ToggleBlock(true);
            markerChat.ToggleBlock(true);

            filterInput.TextField.ShouldChangeValue += ReturnFalse;
        }
    }

    /// <summary>
    /// Starting a multi-edit moves input from the list to the info panel and hides the multi-select
    /// bar. HandleMultiSelectCancelInfoEdit reverses exactly these three steps.
    /// </summary>
    private void HandleMultiSelectStartEdit()
    {
        markerInfo.ToggleBlock(false);
        markersList.ToggleBlock(true);
        markersList.ToggleMultiSelectBar(false);
    }

    private void HandleMultiSelectCancelInfoEdit()
    {
        markerInfo.ToggleBlock(true);
        markersList.ToggleBlock(false);
        markersList.ToggleMultiSelectBar(true);
    }

    /// <summary>
    /// ApplyMultipleChanges reports how many markers took the changes. The mode is then left and
    /// the info panel goes back to the single view.
    /// </summary>
    private void HandleMultiSelectApply()
    {
        int succeed, fail;
        markerInfo.ApplyMultipleChanges(out succeed, out fail);

        HideMultiSelectView();
        topBar2.setEnabled(true);
        RefreshPanel(markerInfo);

        // No statistic or message is produced unless at least one marker succeeded. For example
        // succeed=0, fail=2 stays silent. The partial message gets fail before succeed.
        if (succeed > 0)
        {
            Statistics.AddStat(StatActionType.IssuesMultiedit, null);
            // No failures pick the full-success message; otherwise the partial
            // message shows both counts.
            if (fail == 0)
                Trace.Warning(String.Format(UserText.multiChangesApplied, succeed));
            else
                Trace.Warning(String.Format(UserText.multiChangesAppliedPartially, fail, succeed));
        }
    }

    private void HandleMultiSelectCancel()
    {
        HideMultiSelectView();
        topBar2.setEnabled(true);
        RefreshPanel(markerInfo);
    }

    /// <summary>
    /// Does nothing outside multi-select mode. It also unblocks the list, which
    /// HandleMultiSelectStartEdit may have blocked. The top bar is not re-enabled here; callers do
    /// that.
    /// </summary>
    private void HideMultiSelectView()
    {
        if (this.markersList.IsInMultiSelectMode())
        {
            if (this.currentToolbar != null)
            {
                this.currentToolbar.ToggleOperationsActive(true);
                this.currentToolbar.multiSelectButton.Off();
            }

            markerFilters.ToggleBlock(false);
            markerInfo.ToggleBlock(false);
            markerChat.ToggleBlock(false);
            markersList.ToggleBlock(false);
            this.markersList.HideMultiSelectView();
            
            filterInput.TextField.ShouldChangeValue -= ReturnFalse;

            RefreshPanel(markerInfo);
        }
    }

    /// <summary>
    /// Closes edits and the other two list modes before entering export mode.
    /// </summary>
    public void OnExportClicked()
    {
        markerInfo.ForceCloseAnyEditPanel();
        topBar2.setEnabled(false);
        if (markersList.IsInDeleteMode())
            HideDeleteView();
        if (markersList.IsInMultiSelectMode())
            HideMultiSelectView();
        ShowExportView();
    }

    /// <summary>
    /// Blocks filters, info and chat and locks the search field, but leaves the info panel's
    /// visibility unchanged.
    /// </summary>
    private void ShowExportView()
    {
        if (!markersList.IsInExportMode())
        {
            if (currentToolbar != null)
            {
                currentToolbar.ToggleOperationsActive(false);
                currentToolbar.exportButton.On();
            }
            markersList.ShowExportView();
            markerFilters.ToggleBlock(true);
            markerInfo.ToggleBlock(true);
            markerChat.ToggleBlock(true);

            filterInput.TextField.ShouldChangeValue += ReturnFalse;
        }
    }

    /// <summary>
    /// Does nothing outside export mode, so it can be called unconditionally, as Clean does.
    /// </summary>
    private void HideExportView()
    {
        if (markersList.IsInExportMode())
        {
            if (currentToolbar != null)
            {
                currentToolbar.ToggleOperationsActive(true);
                currentToolbar.exportButton.Off();
            }
            markerFilters.ToggleBlock(false);
            markerInfo.ToggleBlock(false);
            markerChat.ToggleBlock(false);
            markersList.HideExportView();

            filterInput.TextField.ShouldChangeValue -= ReturnFalse;
        }
    }
    /// <summary>
    /// Stored without the dot. Import and export compare paths against the literal ".bcfzip"
    /// instead.
    /// </summary>
    private const string evvirelExt = "vimmrk";
    private const string bcfExt = "bcfzip";
    /// <summary>
    /// Export mode is left even when nothing is selected, in which case no dialog opens. The
    /// suggested name is "&lt;project title&gt;_issues" for several markers or "issue_&lt;Id&gt;"
    /// for one. The callback captures the marker list taken now.
    /// </summary>
    private void HandleExport()
    {
        List<Marker> selected = markersList.GetSelected().ConvertAll(m => m.markerComponent.data);
        if (selected.Any())
        {
            Action<bool, string> onFileChosen = (chosen, path) => OnExportFileChosen(chosen, path, selected);

            var titleBase = string.Empty;
            if (selected.Count > 1)
            {
                titleBase = string.Format("{0}_issues", LoadedProject.Instance.Title);
            }
            else
            {
                titleBase = "issue_" + selected.First().Id;
            }

            var filter = string.Empty;
            // Label|pattern pairs ended by "||", with vimmrk as the default extension.
            filter = string.Format("Evvirel|*.{0}|BCF|*.{1}||", evvirelExt, bcfExt);
            var ext = evvirelExt;

            NativeDialogs.OpenSaveFileDialog(onFileChosen, titleBase, filter, ext);
        }
        HideExportView();
        topBar2.setEnabled(true);
    }
    
    /// <summary>
    /// A cancelled dialog does nothing. ExportImpl is a lazy iterator, so its body, including
    /// creating the export, runs only when ProgressScreen starts enumerating it.
    /// </summary>
    private void OnExportFileChosen(bool chosen, string path, List<Marker> selectedMarkers)
    {
        if (!chosen)
            return;
        
        IEnumerable<float> imp = ExportImpl(selectedMarkers, path);
        Action onFinish = () =>
                              {
                                  Singleton<FeaturesController>.Instance.RevertState();
                              };

        // Cancelling forces progress to 1 so the ExportImpl loop ends on its next step.
        Func<MessageBoxWindow.UserDecisionEnum, bool> onCancel = result =>
                                                                     {
                                                                         ExportingProgress = 1;
                                                                         return false;
                                                                     };
        ProgressScreen.Run(imp, onCancel, onFinish, true);
    }
    /// <summary>
    /// Shared by UpdateProgress, OnExportFinish, the cancel handler and ExportImpl. A value of 1 or
    /// more ends the progress loop.
    /// </summary>
    private float ExportingProgress { get; set; }

    private bool UpdateProgress(float progress)
    {
        ExportingProgress = progress;
        return true;
    }
    
    /// <summary>
    /// Setting 1 ends the progress loop whatever the last reported value was. A failed result is
    /// only traced.
    /// </summary>
    private void OnExportFinish(ResultInfo result)
    {
        ExportingProgress = 1;
        if (!result.IsOk)
        {
            Trace.Error(result.ToString());
        }
    }

    /// <summary>
    /// Resets progress to 0, chooses BCF from the path's extension and builds the export with
    /// progress and finish callbacks. It then yields the current value each time the progress
    /// screen asks, until the value reaches 1. For example, reports of 0.2 and 0.7 followed by
    /// finish yield 0, …, 0.2, …, 0.7, then 1 twice.
    /// </summary>
    private IEnumerable<float> ExportImpl(List<Marker> markers, string path)
    {
        ExportingProgress = 0;

        bool doExportInBCF = Path.GetExtension(path) == ".bcfzip";

        Statistics.AddStat(StatActionType.IssuesExport, "type", doExportInBCF ? "BCF" : "Vimmrk");

        var exp = new MarkerAPI.ExportFile(markers, doExportInBCF, path, UpdateProgress, OnExportFinish);

        ProgressScreen.OperationName = string.Format(UserText.Exporting, string.Empty);
        ProgressScreen.Information = string.Empty;

        while (ExportingProgress < 1)
        {
            yield return ExportingProgress;
        }

        yield return 1;
    }

    void Update()
    {
        // Gamepad and Vive panel toggling is active only while the issue tracker screen is
        // visible.
        if (!Singleton<IssueTrackerScreen>.Instance.Visible)
        {
            return;
        }
        TogglePanelsWithXboxUpdate();
        TogglePanelsWithViveUpdate();
    }

    private void TogglePanelsWithViveUpdate()
    {
        if (viveInput != null)
        {
            // The else pairs with the inner DpadDownRight check: down-right shows less and
            // down-left shows more, and only when the right pad is assigned to GUI scrolling.
            if (viveInput.UseRightPadForGuiScroll)
                if (viveInput.RightControllerDpadDownRight())
                    ShowLessIssueInfo();
                else if (viveInput.RightControllerDpadDownLeft())
                    ShowMoreIssueInfo();
        } 
    }

    /// <summary>
    /// True while the D-pad axis was held on the previous frame, so one press fires one action.
    /// </summary>
    bool wasDpadX;
    private void TogglePanelsWithXboxUpdate()
    {
        float dpadCtrlX = 0;

        dpadCtrlX = Input.GetAxis("360DpadX");

        // A magnitude under 0.01 counts as released and re-arms the press. Only the first frame
        // past the threshold acts: left (negative) shows more and right (positive) shows less.
        // Holding -1 for 30 frames gives one ShowMoreIssueInfo.
        if (Mathf.Abs(dpadCtrlX) < 0.01)
        {
            wasDpadX = false;
        }
        else
        {
            if (wasDpadX == false)
            {
                if (dpadCtrlX < 0)
                {
                    ShowMoreIssueInfo();
                }
                if (dpadCtrlX > 0)
                {
                    ShowLessIssueInfo();
                }
            }
            wasDpadX = true;
        }
    }

    /// <summary>
    /// Unless the controller reports the maximum number of panels visible, opens the first hidden
    /// panel in openOrder. For example, with chat visible and info hidden, info opens.
    /// </summary>
    private void ShowMoreIssueInfo()
    {
        if (!animationController.IsMaximumPanelsVisible())
            foreach (var panel in this.openOrder)
                if (!animationController.IsVisible(panel))
                {
                    OnViewButtonClicked(panel2btn[panel], panel);
                    break;
                }
    }

    /// <summary>
    /// Order in which panels open (chat, info, filters). ShowLessIssueInfo closes them in reverse.
    /// </summary>
    IList<GUIMarkersAnimation.ePanel> openOrder = new List<GUIMarkersAnimation.ePanel>()
                                                          {
                                                              GUIMarkersAnimation.ePanel.CHAT,
                                                              GUIMarkersAnimation.ePanel.INFO,
                                                              GUIMarkersAnimation.ePanel.FILTERS
                                                          }; 

    /// <summary>
    /// Scans from the end and closes the last visible panel. With chat and info visible, info
    /// closes first.
    /// </summary>
    private void ShowLessIssueInfo()
    {
        for (int i = openOrder.Count - 1; i >= 0; i--)
        {
            var panel = openOrder[i];
            if (animationController.IsVisible(panel))
            {
                OnViewButtonClicked(panel2btn[panel], panel);
                break;
            }
        }
    }
    
    /// <summary>
    /// Closes edits and the other two list modes before entering delete mode.
    /// </summary>
    public void OnDeleteClicked()
    {
        markerInfo.ForceCloseAnyEditPanel();
        topBar2.setEnabled(false);
        if (markersList.IsInExportMode())
            HideExportView();
        if (markersList.IsInMultiSelectMode())
            HideMultiSelectView();
        ShowDeleteView();
    }

    /// <summary>
    /// Guarded like the other Show views, so ReturnFalse is subscribed once per entry into the
    /// mode.
    /// </summary>
    private void ShowDeleteView()
    {
        if (!markersList.IsInDeleteMode())
        {
            if (currentToolbar != null)
            {
                currentToolbar.ToggleOperationsActive(false);
                currentToolbar.deleteButton.On();
            }
            markersList.ShowDeleteView();
            markerFilters.ToggleBlock(true);
            markerInfo.ToggleBlock(true);
            markerChat.ToggleBlock(true);

            filterInput.TextField.ShouldChangeValue += ReturnFalse;
        }
    }

    /// <summary>
    /// The Hide views restore toolbar operations, unblock the panels and unlock the search field.
    /// </summary>
    private void HideDeleteView()
    {
        if (markersList.IsInDeleteMode())
        {
            if (currentToolbar != null)
            {
                currentToolbar.ToggleOperationsActive(true);
                currentToolbar.deleteButton.Off();
            }
            markerFilters.ToggleBlock(false);
            markerInfo.ToggleBlock(false);
            markerChat.ToggleBlock(false);
            markersList.HideDeleteView();
            
            filterInput.TextField.ShouldChangeValue -= ReturnFalse;
        }
    }

    /// <summary>
    /// Raised by the list once a deletion completes; leaves delete mode and re-enables the top bar.
    /// </summary>
    private void OnDeleteDone()
    {
        HideDeleteView();
        topBar2.setEnabled(true);
    }

    private Dictionary<GUIMarkersAnimation.ePanel, ToggleButton2> panel2btn;

    private void OnFlitersClicked()
    {
        OnViewButtonClicked(filtersButton, GUIMarkersAnimation.ePanel.FILTERS);
    }

    private void OnChatClicked()
    {
        ToggleChat();
    }

    /// <summary>
    /// Chat is filled even while hidden, so it has content as it animates in. The finish callback
    /// refreshes it again, which only applies if it ended visible.
    /// </summary>
    private void ToggleChat()
    {
        RefreshPanel(markerChat, true);
        OnViewButtonClicked(chatButton, GUIMarkersAnimation.ePanel.CHAT, delegate { RefreshPanel(markerChat); });
    }

    private void OnInfoClicked()
    {
        ToggleInfo();
    }

    /// <summary>
    /// Same as ToggleChat, but without the refresh after the animation.
    /// </summary>
    private void ToggleInfo()
    {
        RefreshPanel(markerInfo, true);
        OnViewButtonClicked(infoButton, GUIMarkersAnimation.ePanel.INFO);
    }

    /// <summary>
    /// Hidden panels are skipped unless evenIfHidden is set. The info panel is matched by
    /// reference: in multi-select mode it shows all selected components, otherwise the single
    /// selection or an empty single view. Chat and filters are refreshed with the selected
    /// component, or cleared when there is none.
    /// </summary>
    private void RefreshPanel(iMarkerPanel panel, bool evenIfHidden = false)
    {
        if (panel.IsVisible || evenIfHidden)
        {
            if (ReferenceEquals(panel,markerInfo))
            {
                if (markersList.IsInMultiSelectMode())
                    markerInfo.SetMultipleView(
                        markersList.GetSelected().ConvertAll(m => m.markerComponent));
                else if (markersList.selectedMarker != null)
                    markerInfo.SetSingleView(markersList.selectedMarker.markerComponent);
                else
                    markerInfo.SetSingleView(null);
            }
            else
            {
                if (markersList.selectedMarker != null)
                    panel.Refresh(markersList.selectedMarker.markerComponent);
                else
                    panel.Clear();
            }             
        }
    }

    /// <summary>
    /// The direction comes from the button state, not the panel: DOWN hides and anything else
    /// shows. This is why RefreshAllButtons runs after every animation; a stale state would animate
    /// the wrong way. The extra callback runs after the buttons are synced, and the panels-changed
    /// event is raised last.
    /// </summary>
    private void OnViewButtonClicked(ToggleButton2 button, GUIMarkersAnimation.ePanel view,
        Action onAnimationFinish = null)
    {
        Action onFinish = () =>
        {
            RefreshAllButtons();
            if (onAnimationFinish != null)
            {
                onAnimationFinish();
            }

            FirePanelsChanged();
        };
        if (button.CurrentState == ToggleButton.eToggleButtonStates.DOWN)
        {
            animationController.Hide(view, onFinish);
        }
        else
        {
            animationController.Show(view, onFinish);
        }

        
    }

    /// <summary>
    /// Leaves every list mode (each Hide call does nothing if that mode is inactive) and re-enables
    /// the top bar. It then resets the scene-side state: clash rendering, object highlighting,
    /// layer transparency and layer opacity.
    /// </summary>
    public void Clean()
    {
        markerInfo.ForceCloseAnyEditPanel();
        HideDeleteView();
        HideExportView();
        HideMultiSelectView();
        topBar2.setEnabled(true);

        Singleton<ClashToolbar>.Instance.ResumeRendering();
        Singleton<ObjectHighlighter>.Instance.RemoveHighlighting();

        LayerItemsTransparator.ResetTransparency();
        Singleton<LayersTable>.Instance.SetOpaque(true);
    }
}
