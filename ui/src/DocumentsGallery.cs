/*
 * Shows the loaded project's sheets as a folder tree under a root "All" folder and lets the user
 * filter, select, rename, create folders, import, and run delete, export and move batch modes.
 * Awake builds the root, wires the buttons and subscribes to project, marker and language events.
 * Added or removed documents trigger Refresh, which matches sheet paths against existing nodes and
 * deletes or creates nodes as needed. Focus lives in selectedElement, while batch modes set
 * per-node flags through RunAction. Right-panel refreshes and notification recomputation are
 * deferred to Update through a dirty flag and a one-second countdown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using aux;
using ui;
using ui.screens;
using application.logic;
using amazon.lib;
using ui5;
using UnityEngine;
using UnityEngine.UI;
using ralveto;
using vim;
using Daltalia.Localization;
using JsonFx.Json;
using System.Linq;

using DocNode = DocumentNode;
using Sheet = ralveto.Project.Sheet;
using Document = ralveto.Project.Document;
using IDocument = ralveto.Project.IDocument;
using DocumentChange = ralveto.Project.DocumentChange;

public class DocumentsGallery : Screen5
{
    [SerializeField] Canvas canvas;

    [SerializeField] MyRadioGroup toolbarsGroup;
    [SerializeField] GameObject selectFolderToolbar;

    [SerializeField] Button importSheets;        
    [SerializeField] Button createNewFolderBtn;
    [SerializeField] Button renameBtn;
    [SerializeField] ButtonToggle5 deleteBtn;
    [SerializeField] ButtonToggle5 exportBtn;
    [SerializeField] ButtonToggle5 moveToBtn;

    [SerializeField] ZText applyModeText;
    [SerializeField] Button applyModeBtn;
    [SerializeField] Button cancelModeBtn;

    [SerializeField] Button moveToCancelBtn;
    [SerializeField] Button moveToApplyBtn;

    [SerializeField] DocumentsRightPanel rightPanel;

    [SerializeField] DocumentsListBuilder listBuilder;
    [SerializeField] SheetFilters2 oldSheetFilters;

    [SerializeField] ButtonToggle5 toggleFiltersBtn;
    [SerializeField] SpriteToggle5 filterIconToggle;

    [SerializeField] ButtonToggle5 togglePreviewBtn;

    [SerializeField] ArrowsHotkey arrowsHotkeys;

    /// <summary>
    /// Combines the text search request and the sheet filter panel. DoFilter evaluates PassFilter
    /// per node, and OnFilterChanged drives HandleOnFilterChanged.
    /// </summary>
    [NonSerialized] public FilterImpl<DocumentNode> filter = new FilterImpl<DocumentNode>();
    public SimpleFilterViewImpl5 filterInput;

    /// <summary>
    /// Created in Awake with no parent. CheckIfSelectedElementRemoved treats a selection whose
    /// topmost ancestor is not this node as detached.
    /// </summary>
    DocumentFolder tree; // the root folder node

    /// <summary>
    /// The single focused node: it is highlighted, shown in the right panel, used as the arrow-key
    /// anchor and used as the move destination. It is separate from the multi-select flags on
    /// nodes. Change it only through Select so isSelected and the dependent buttons stay in sync.
    /// </summary>
    DocNode selectedElement;

    class ItemSearchRequest : SearchRequest5<DocumentNode>
    {
        public ItemSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId) {}

        /// <summary>
        /// Case-insensitive substring match on the node name or its cached description, and an
        /// empty request matches everything. Example: request "Plan" matches a node named "floor
        /// plan" because both sides are lowercased.
        /// </summary>
        public override bool MatchFilter(DocumentNode item)
        {
            if (StringRequest == string.Empty)
            {
                return true;
            }

            string itemDesc = item.GetCashedDescription();
            string requestLwr = StringRequest.ToLower();

            return item.name.ToLower().Contains(requestLwr) ||
                   (itemDesc != null && itemDesc.ToLower().Contains(requestLwr));
        }
    }

    /// <summary>
    /// NONE shows the default toolbar. DELETE, EXPORT and SELECT_MOVE_ELEMENTS share the
    /// select-elements toolbar with a different apply label. SELECT_MOVE_FOLDER is the second step
    /// of a move, where a destination folder is picked.
    /// </summary>
    enum eMode
    {
        NONE = 0, //without toolbar
        SELECT_MOVE_ELEMENTS = 1,
        SELECT_MOVE_FOLDER = 2,
        EXPORT = 3,
        DELETE = 4,
    } 


    /// <summary>
    /// Indices passed to toolbarsGroup.Select by SetCurrentViewMode; they must match the order of
    /// the toolbars in that group.
    /// </summary>
    const int DEFAULT_TOOLBAR = 0;
    const int SELECT_ELEMENTS_TOOLBAR = 1;
    const int SELECT_MOVE_TO_FOLDER_TOOLBAR = 2;

    eMode currentMode = eMode.NONE;

    /// <summary>
    /// Set by anything that may change what the right panel shows. Update consumes it and calls
    /// RefreshRightPanel once, so many changes in one frame cost a single refresh.
    /// </summary>
    bool rightPanelIsDirty = false;

    // notifications
    bool updateNotifications;
    /// <summary>
    /// Debounce delay in seconds. UpdateNotifications restarts the countdown, and Update recomputes
    /// notifications only once it runs out, so a burst of marker changes causes one recompute.
    /// </summary>
    float updateNotifTime = 1;
    float updateNotifTimeLeft = 1;

    /// <summary>
    /// Backing field for operationsEnabled. It stays true until RefreshAccess finds change
    /// operations or 2D editing disabled.
    /// </summary>
    bool _operationsEnabled = true;

    /// <summary>
    /// Set in OnDestroy so that a later HandleClosedDocuments call does nothing once this object is
    /// destroyed.
    /// </summary>
    bool destroyed;
    /// <summary>
    /// Cancellation flag. It is checked by ExportGroupImpl before each tiled sheet and polled by
    /// the vector processor through a Func. It is reset at the start of each export and set by
    /// ErrornHandler on Cancel.
    /// </summary>
    bool breakExport;

    /// <summary>
    /// The root must exist before LinkList and before any handler runs, because most handlers
    /// dereference tree. The closing ToggleFilters(false) and TogglePreview(true) calls set the
    /// initial panel visibility and list width.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        // The root has no parent and takes the localized "All" text; OnLanguageWasChanged renames
        // it.
        tree = CreateFolder(aux.UserText.All, null);
        tree.isOpen = true;

        listBuilder.LinkList(tree);
        listBuilder.IsActive = true;

        if (filter != null)
        {
            filter.OnFilterChanged += HandleOnFilterChanged;

            filter.ConnectRequest(new ItemSearchRequest(filterInput));
            filter.ConnectRequest(oldSheetFilters);
        }

        // Unloading a project clears the tree and the selection, except when the application is
        // quitting.
        LoadedProject.OnProjectWillUnloaded += (prj, isquit) =>
        {
            if (isquit)
            {
                return;
            }
            Clear();
        };

        arrowsHotkeys.Init(HandleArrow, CanUseHotkeys);

        importSheets.onClick.AddListener(ImportSheets);

        createNewFolderBtn.onClick.AddListener(CreateNewFolder);
        renameBtn.onClick.AddListener(RenameSelected);

        // Each mode button opens multi-select together with the rights check for its own action.
        deleteBtn.clickCallback += () => { OpenSelectMode(eMode.DELETE, eSheetActions.DELETE); };
        exportBtn.clickCallback += () => { OpenSelectMode(eMode.EXPORT, eSheetActions.EXPORT); };
        moveToBtn.clickCallback += () => { OpenSelectMode(eMode.SELECT_MOVE_ELEMENTS, eSheetActions.MOVE); };

        applyModeBtn.onClick.AddListener(ApplyMode);
        cancelModeBtn.onClick.AddListener(CancelMode);

        moveToCancelBtn.onClick.AddListener(CancelMode_SelectMoveToFolder);
        moveToApplyBtn.onClick.AddListener(ApplyMoveTo);

        toggleFiltersBtn.clickCallback += ToggleFilters;
        togglePreviewBtn.clickCallback += TogglePreview;

        rightPanel.OnShowRevisions += RightPanel_OnShowRevisions;
        rightPanel.OnPreviewDoubleClick += RightPanel_OnPreviewDoubleClick;

      
        LocalizationImpl.Instance.OnLanguageWasChanged += OnLanguageWasChanged;

        ToggleFilters(false);
        TogglePreview(true);

        // Additions and removals rebuild through Refresh, changes update nodes in place, and
        // closing clears the whole tree.
        ProjectManager.Instance.Prj4_AddedDocuments += HandleAddedDocuments;
        ProjectManager.Instance.Prj4_RemovedDocuments += HandleRemovedDocuments;
        ProjectManager.Instance.Prj4_ChangedDocuments += HandleChangedDocuments;

        ProjectManager.Instance.Prj4_ClosedDocuments += HandleClosedDocuments;

        Markers2.Instance.OnPermissionsChanged += RefreshAccess;
        Markers2.Instance.OnLoadedProjectChanged += (p) =>
        {
            RefreshAccess();
        };

        Markers2.Instance.OnNotifiactionsChanged += UpdateMarkersNotifications;
    }

    /// <summary>
    /// Export is allowed for any non-null sheet, and every editing action defers to HasEditRights.
    /// Unlisted actions log an error and are denied, so a new eSheetActions value must be added to
    /// this switch.
    /// </summary>
    public static bool HasActionRights(Sheet doc, eSheetActions action)
    {
        if (doc == null)
        {
            return false;
        }

        switch (action)
        {
            case eSheetActions.EXPORT:
                return true;
            case eSheetActions.DELETE:
            case eSheetActions.RENAME:
            case eSheetActions.MOVE:
            case eSheetActions.TAG:
            case eSheetActions.OVERLAY:
            case eSheetActions.REVERT_REVISION:
                return DocumentsGallery.HasEditRights(doc);
        }

        Debug.LogError("unknown rights, add to the switch-case " + action);

        return false;
    }

    /// <summary>
    /// Returns false when no project is loaded.
    /// </summary>
    public static bool HasEditRights(Sheet doc)
    {
        Project project = LoadedProject.Instance;
        return project != null && project.IsEnableEdit(doc);
    }

    /// <summary>
    /// Hotkeys are off while the screen is hidden, while any multi-select mode is active, and while
    /// UIHelper reports a focused input field, so typing a name does not move the selection.
    /// </summary>
    bool CanUseHotkeys()
    {
        return Visible && !tree.isMultiSelectMode && !UIHelper.IsSomeInputFieldFocusedLastTwoFrames;        
    }

    /// <summary>
    /// current architercture doesn't have reference from the gallery to the particular fullview. 
    /// </summary>
    public DocumentFile FindNextFile(Document doc)
    {
        // Delegates to the tree so another screen can step to the neighbouring file. Returns null
        // until the tree exists.
        if (tree != null)
        {
            return tree.FindNextFile(doc);
        }
        return null;
    }

    /// <summary>
    /// current architercture doesn't have reference from the gallery to the particular fullview. 
    /// </summary>
    public DocumentFile FindPreviousFile(Document doc)
    {
        if (tree != null)
        {
            return tree.FindPreviousFile(doc);
        }
        return null;
    }

    void HandleArrow(bool down)
    {
        if (down)
        {
            HandleArrowDown();
        }
        else
        {
            HandleArrowUp();
        }
    }

    void HandleArrowUp()
    {
        if (listBuilder == null)
        {
            return;
        }

        // When nothing is selected, FindNextElem falls back to the last visible row for Up and the
        // first for Down.
        DocumentNode elem = FindNextElem(selectedElement, false);
        if (elem != null)
        {
            SelectElementAndScrollTo(elem);
        }
    }

    void HandleArrowDown()
    {
        if (tree == null)
        {
            return;
        }

        DocumentNode elem = FindNextElem(selectedElement, true);
        if (elem != null)
        {
            SelectElementAndScrollTo(elem);
        }
    }

    /// <summary>
    /// Works on the flattened list of visible rows. From the anchor it searches forward or backward
    /// for the nearest node passing IsSuitable(false, true), skipping rows that fail it. If the
    /// anchor is not in the list (for example null), it returns the first row when going forward
    /// and the last when going back. Example: rows [A,B,C] with anchor C going forward makes ind 3,
    /// which equals Count, so the result is null and the selection stays put.
    /// </summary>
    public DocumentNode FindNextElem(DocNode doc, bool next)
    {
        List<DocumentNode> list = listBuilder.GetFullVisibleList();
        int ind = list.FindIndex(d => d == doc);

        if (ind >= 0)
        {
            int foundInd = -1;

            if (next)
            {
                ind++;
                if (ind < list.Count)
                {
                    // FindIndex(start, pred) scans from ind towards the end, while
                    // FindLastIndex(start, pred) scans from ind back towards index 0.
                    foundInd = list.FindIndex(ind, node => node.IsSuitable(false, true));
                }
            }
            else
            {
                ind--;
                if (ind >= 0)
                {
                    foundInd = list.FindLastIndex(ind, node => node.IsSuitable(false, true));
                }
            }

            if (foundInd >= 0)
            {
                return list[foundInd];
            }
        }
        else if (list.Count > 0)
        {
            if (next)
            {
                return list[0];
            }
            else
            {
                return list[list.Count - 1];
            }
        }

        return null;
    }

    void OnDestroy()
    {
        destroyed = true;
    }

    /// <summary>
    /// Closing any documents drops the whole tree and selection; nodes come back on the next
    /// Refresh.
    /// </summary>
    void HandleClosedDocuments(List<IDocument> docs)
    {
        if (destroyed)
        {
            return;
        }
        Clear();
    }

    /// <summary>
    /// The selection is cleared first so selectedElement never points into a discarded subtree.
    /// </summary>
    void Clear()
    {
        Select(null);
        tree.Clear();
    }

    /// <summary>
    /// Updates are scheduled only while the screen is Visible. Restoring the screen runs Refresh,
    /// which schedules one anyway.
    /// </summary>
    void UpdateMarkersNotifications(int cnt)
    {
        if (Visible)
        {
            UpdateNotifications();
        }
    }

    /// <summary>
    /// Restarts the debounce, so Update recomputes only after updateNotifTime seconds with no
    /// further call.
    /// </summary>
    void UpdateNotifications()
    {
        updateNotifications = true;
        updateNotifTimeLeft = updateNotifTime;
    }

    /// <summary>
    /// Operations are off when change operations are disabled globally or 2D editing is disabled
    /// for the project. The setter pushes the result into every button.
    /// </summary>
    void RefreshAccess()
    {
        this.operationsEnabled = !LoadedProject.AllChangeOperationsDisabled() && !LoadedProject.Instance.isDisableEdit2d();
    }

    /// <summary>
    /// The setter always refreshes buttons, even when the value does not change.
    /// </summary>
    bool operationsEnabled
    {
        get { return _operationsEnabled; }
        set
        {
            _operationsEnabled = value;
            RefreshButtons();
        }
    }

    /// <summary>
    /// The mode is stored before RefreshButtons so the buttons reflect it. The destination toolbar
    /// shows only for SELECT_MOVE_FOLDER. For the element-selection modes the apply label is set as
    /// well. Example: EXPORT selects toolbar 1 with the label "Export".
    /// </summary>
    void SetCurrentViewMode(eMode mode)
    {
        currentMode = mode;
        RefreshButtons();

        selectFolderToolbar.SetActive(mode == eMode.SELECT_MOVE_FOLDER);

        int toolbarIndex = DEFAULT_TOOLBAR;
        switch (mode)
        {
            case eMode.NONE:
                toolbarIndex = DEFAULT_TOOLBAR;
                break;
            case eMode.SELECT_MOVE_FOLDER:
                toolbarIndex = SELECT_MOVE_TO_FOLDER_TOOLBAR;
                break;
            default:
                toolbarIndex = SELECT_ELEMENTS_TOOLBAR;
                switch (currentMode)
                {
                    case eMode.DELETE: 
                        applyModeText.text = "Delete"; 
                        break;
                    case eMode.EXPORT: 
                        applyModeText.text = "Export"; 
                        break;
                    case eMode.SELECT_MOVE_ELEMENTS: 
                        applyModeText.text = "Move To"; 
                        break;
                }
                break;
        }

        toolbarsGroup.Select(toolbarIndex);
    }

    /// <summary>
    /// Import needs no active mode and a project that allows 2D creation. New folders are also
    /// allowed in SELECT_MOVE_FOLDER, where a freshly created folder can then be chosen as the
    /// destination.
    /// </summary>
    void RefreshButtons()
    {
        Project project = LoadedProject.Instance;

        importSheets.interactable = operationsEnabled && 
                                    currentMode == eMode.NONE &&
                                    project != null &&
                                    project.IsEnableCreate2d();

        createNewFolderBtn.interactable = operationsEnabled && 
                                        (currentMode == eMode.NONE || currentMode == eMode.SELECT_MOVE_FOLDER);

        RefreshModeButtons(currentMode);
        RefreshApplyMoveBtnInteractable();
        RefreshRenameButtonAccessablility();

        rightPanel.ToggleEditable(operationsEnabled);
    }

    void RefreshRenameButtonAccessablility()
    {
        // Needs a non-root selection with rename rights; for folders, every contained file must
        // grant them.
        renameBtn.interactable = operationsEnabled && CanRename(selectedElement);
    }

    void RefreshApplyMoveBtnInteractable()
    {
        // Needs a focused node that was not marked ineligible by CanBeUsedAsMoveDestination when
        // destination picking began or when it was created.
        moveToApplyBtn.interactable = operationsEnabled && selectedElement != null && !selectedElement.isDisabledAsMoveToDestinaton;
    }

    void RightPanel_OnShowRevisions(Document doc)
    {
        if (doc == null)
        {
            return;
        }
        DocumentRevisions.Instance.Show(doc as Sheet);
    }

    void RightPanel_OnPreviewDoubleClick(Document doc)
    {
        if (doc == null)
        {
            return;
        }

        SheetFullViewScreen.Instance.OpenFullViewAndSetSheet(doc.UUID, false);
    }

    /// <summary>
    /// Opens a picker limited to PDF and DWF files; AddSheets receives the result.
    /// </summary>
    private void ImportSheets()
    {
        if (LoadedProject.AllChangeOperationsDisabled())
        {
            return;
        }
        AttachPictureWindow.Instance.BeginInvoke(AddSheets, AttachPictureWindow.FilterMode.PDF_AND_DWF, true);
    }
    
    /// <summary>
    /// Reads descriptions of the picked files as a progress enumeration shown by ProgressScreen. On
    /// success the import dialog opens for the folder of the current selection, or the root if
    /// nothing is selected. On failure the FeaturesController state is reverted. Cancelling sets a
    /// captured local flag that the processor polls through breakProccess.
    /// </summary>
    void AddSheets(bool result, List<string> filePaths)
    {
        if (!result || filePaths == null || !filePaths.Any())
        {
            return;
        }

        Action<VectorDocumentDescResult> onSuccess = delegate(VectorDocumentDescResult docResult)
        {
            if (docResult.success)
            {
                // The target folder is read when processing finishes, not when it started, so
                // changing the selection meanwhile changes where the sheets go.
                DocumentFolder folder = SelectedElementFolder();
                List<string> selectedElementPath = folder.GetPath();

                SheetsImport.Instance.Show(selectedElementPath, docResult.docsDesc, filePaths);
            }
            else
            {
                FeaturesController.Instance.RevertState();
            }
        };

        bool breakProcess = false;
        Func<bool> breakProccess = delegate { return breakProcess; };

        IEnumerable<float> processGetting = VectorDocumentProcessor.Instance.AsyncGetDocumentListDescriptions(filePaths, onSuccess, breakProccess);
        ProgressScreen.OperationName = aux.UserText.GetLocalizedString("processing");
        ProgressScreen.Information = string.Empty;

        ProgressScreen.Run(processGetting, 
                            (result2) => 
                            {
                                if (result2 == MessageBoxWindow.UserDecisionEnum.Cancel)
                                {
                                    UnityEngine.Debug.LogWarning("breakProcess");
                                    breakProcess = true;
                                }
                                return false;
                            },
                            () => { }, 
                            true);
    }

    /// <summary>
    /// Renames the root to follow the language and re-evaluates its filter state under the new
    /// name.
    /// </summary>
    void OnLanguageWasChanged()
    {
        tree.SetName(aux.UserText.All);
        DoFilter(tree);
        tree.RefreshViews();
    }

    /// <summary>
    /// Does nothing while hidden, so the notification countdown pauses; a pending right-panel
    /// refresh waits until the screen is shown again.
    /// </summary>
    void Update()
    {
        if (!Visible)
        {
            return;
        }

        if (CanUseHotkeys() && Input.anyKeyDown) // use hotkeys
        {
            // Right opens and Left closes a focused folder, and Enter opens a focused file in full
            // view. A focused node that is filtered out ignores these keys.
            if (selectedElement != null && !selectedElement.isFiltered)
            {
                if (selectedElement.isFolder)
                {
                    if (Input.GetKeyDown(KeyCode.RightArrow) && !selectedElement.isOpen)
                    {
                        OnOpenCloseFolderClick(selectedElement as DocumentFolder);
                    }
                    else if (Input.GetKeyDown(KeyCode.LeftArrow) && selectedElement.isOpen)
                    {
                        OnOpenCloseFolderClick(selectedElement as DocumentFolder);
                    }
                }

                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                {
                    if (selectedElement.isFile)
                    {
                        OnOpenClick(selectedElement as DocumentFile);
                    }
                }
            }
        }

        // The countdown elapses only while visible. Once it passes zero, notifications are
        // recomputed for the whole tree and every node's view is redrawn.
        if (updateNotifications)
        {
            updateNotifTimeLeft -= Time.deltaTime;
            if (updateNotifTimeLeft < 0)
            {
                updateNotifTimeLeft = updateNotifTime;
                updateNotifications = false;
                tree.UpdateNotifications();

                tree.RunAction(t =>
                {
                    t.RefreshViews();
                });
            }
        }

        // Consumed here so that many dirty marks in one frame give a single refresh.
        if (rightPanelIsDirty)
        {
            rightPanelIsDirty = false;
            RefreshRightPanel();
        }
    }

    private void ToggleFilters()
    {
        ToggleFilters(!oldSheetFilters.Visible);
    }

    private void TogglePreview()
    {
        TogglePreview(!rightPanel.Visible);
    }

    private void ToggleFilters(bool visible)
    {
        oldSheetFilters.Visible = visible;
        toggleFiltersBtn.SetState(oldSheetFilters.Visible);
        RefreshListWidth();
    }

    private void TogglePreview(bool visible)
    {
        rightPanel.Visible = visible;
        togglePreviewBtn.SetState(rightPanel.Visible);

        RefreshListWidth();
        rightPanelIsDirty = true;
    }

    /// <summary>
    /// Each visible side panel takes 256 pixels from the screen width. Example: on a 1920-pixel
    /// screen with both panels open, the list gets 1920 - 512 = 1408.
    /// </summary>
    private void RefreshListWidth()
    {
        float width = Screen.width;
        
        if (oldSheetFilters.Visible)
        {
            width -= 256f;
        }

        if (rightPanel.Visible)
        {
            width -= 256f;
        }

        listBuilder.ManualRefreshWidth(width);
        listBuilder.SetDirty();
    }

    /// <summary>
    /// Message and modal boxes sit over the gallery without changing its state. Any other target
    /// minimizes it unless the target is the gallery itself. On leaving, the destination step is
    /// cancelled first, which returns to SELECT_MOVE_ELEMENTS, and then CancelMode returns to NONE;
    /// the reverse order would leave a pending move. On returning, the full view's last sheet is
    /// reset and the tree is rebuilt.
    /// </summary>
    protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
        if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
        {
            return;
        }

        bool wasMinimized = Minimized;
        Minimized = (to != ScreensEnum.SHEETS_GALLERY_SCREEN);

        if (wasMinimized != Minimized)
        {
            if (Minimized)
            {
                CancelMode_SelectMoveToFolder();
                CancelMode();
            }
            else
            {
                SheetFullViewScreen.lastSheetUUID = string.Empty;
                Refresh();
            }
        }
    }

    /// <summary>
    /// Walks folder names from the root and opens each matched folder. It stops at the first name
    /// that is missing, leaving earlier folders open. Example: ["A","B"] opens the root, A and A/B
    /// if they exist.
    /// </summary>
    public void OpenPath(List<string> path)
    {
        if (path == null)
        {
            return;
        }

        DocumentFolder parent = this.tree;
        tree.isOpen = true;

        int pathInd = 0;
        while (parent != null && pathInd < path.Count)
        {
            parent = parent.children.Find(c => c.isFolder && c.name == path[pathInd]) as DocumentFolder;

            if (parent != null)
            {
                parent.isOpen = true;
            }

            pathInd++;
        }
    }

    /// <summary>
    /// isFiltered is true when the node fails any connected request.
    /// </summary>
    void DoFilter(DocumentNode node)
    {
        node.isFiltered = !filter.PassFilter(node);
    }

    void SetNotFiltered(DocumentNode node)
    {
        node.isFiltered = false;
    }

    /// <summary>
    /// Updates existing file nodes in place without restructuring the tree. Entries that are not a
    /// Document, or whose node is not in the tree, are skipped. If a changed file is the focused
    /// node, the right panel refreshes on the next Update.
    /// </summary>
    void HandleChangedDocuments(List<DocumentChange> docChanges)
    {
        if (docChanges == null)
        {
            return;
        }

        for (int i = 0; i < docChanges.Count; i++)
        {
            DocumentChange change = docChanges[i];
            Document doc = change.doc as Document;

            if (doc == null)
            {
                continue;
            }

            DocumentFile file = tree.Find(doc);

            if (file != null)
            {
                file.UpdateOnFileChanged();
                DoFilter(file);
                file.RefreshViews();

                if (file == selectedElement)
                {
                    rightPanelIsDirty = true;
                }
            }
        }

        listBuilder.SetDirty();
    }

    void HandleAddedDocuments(List<IDocument> obj)
    {
        if (obj == null)
        {
            return;
        }
        Refresh();
    }

    void HandleRemovedDocuments(List<IDocument> obj)
    {
        if (obj == null)
        {
            return;
        }
        Refresh();
    }

    /// <summary>
    /// Mark-and-sweep reconciliation with the project's sheets. First every node is unmarked except
    /// the root. Each sheet's path is then walked name by name; if it ends on a file with the same
    /// UUID, that file and all its ancestors are marked. Unmarked nodes go to DeleteBy, which
    /// includes empty folders such as ones made with CreateNewFolder. Finally, unmatched sheets are
    /// added and every node is marked again. Example: sheet ["A","s1"] found at root/A/s1 marks s1,
    /// A and the root.
    /// </summary>
    void Refresh()
    {
        UnityEngine.Debug.LogWarning("doc gallery Refresh");

        rightPanelIsDirty = true;

        List<Sheet> sheets = SheetsHelper.GetSheets();
        List<Sheet> insertList = new List<Sheet>();

        tree.RunAction(t =>
        {
            t.inPlace = false;
        });
        tree.inPlace = true;

        foreach (Sheet sheet in sheets)
        {
            int pathInd = 0;
            List<string> path = sheet.path;

            DocumentNode parent = tree;
            for (; pathInd < path.Count && parent != null; ++pathInd)
            {
                string name = path[pathInd];
                // Names match regardless of node kind, so a folder and a file sharing a name
                // resolve to whichever comes first among the children.
                parent = parent.children.Find(n => n.name == name);
            }

            DocumentFile fileNode = (parent == null || !parent.isFile) ? null : parent as DocumentFile;

            // A match requires every segment to be found and the final node to be a file with the
            // same UUID. Otherwise the sheet is queued for insertion; a sheet whose path changed
            // loses its old unmarked node and gets a new one.
            if (pathInd == path.Count && fileNode != null && fileNode.document.UUID == sheet.UUID)
            {
                // update
                if (DocumentHelper.GetDescription(fileNode.document) != DocumentHelper.GetDescription(sheet))
                {
                    fileNode.UpdateOnFileChanged();
                    fileNode.RefreshViews();
                }

                while (parent != null)
                {
                    parent.inPlace = true;
                    parent = parent.parent;
                }
            }
            else
            {
                // add
                insertList.Add(sheet);
            }
        }

        // Must run before insertion; otherwise AddDocument would find a moved sheet's old node
        // through tree.Find and skip it.
        tree.DeleteBy(n => !n.inPlace, true);

        foreach (Sheet sheet in insertList)
        {
            AddDocument(sheet);
        }

        // Marks every remaining node, including the ones just added.
        tree.RunAction(t =>
        {
            t.inPlace = true;
        });

        // Deleted subtrees may have held the focused node.
        CheckIfSelectedElementRemoved();

        // Nodes added during multi-select start unselected, so the folders' derived selection
        // state is recomputed.
        if (tree.isMultiSelectMode)
        {
            tree.UpdateSelectedInChildren();
        }

        tree.RunAction(DoFilter);

        UpdateNotifications();

        listBuilder.SetDirty();
        SheetFullViewScreen.Instance.RefreshNextPrevState();
    }

    /// <summary>
    /// Detects detachment by climbing parent links. When the topmost ancestor is not the root, the
    /// focus is dropped.
    /// </summary>
    void CheckIfSelectedElementRemoved()
    {
        if (selectedElement != null)
        {
            DocumentNode root = selectedElement;
            while (root.parent != null)
            {
                root = root.parent;
            }

            if (root != tree)
            {
                Select(null);
            }
        }
    }

    /// <summary>
    /// The last path element is the file name, so only the first Count-1 elements become folders,
    /// and missing folders are created on the way. Example: ["A","B","s"] ensures root/A/B exists
    /// and adds the file there. A sheet already in the tree stays where it is.
    /// </summary>
    void AddDocument(Sheet doc)
    {
        DocumentFile documentAlreadyInTree = tree.Find(doc);
        if (documentAlreadyInTree != null)
        {
            return;
        }

        DocumentFolder parent = this.tree;

        for (int i = 0; i < doc.path.Count - 1; i++)
        {
            string folderName = doc.path[i];
            DocumentFolder folder = parent.children.Find(ch => ch.isFolder && ch.name == folderName) as DocumentFolder; // exist sheet in the folder

            // create parent folders
            if (folder == null)
            {
                folder = CreateFolder(folderName, parent);
            }

            parent = folder;
        }

        CreateFile(doc, parent);

        listBuilder.SetDirty();
    }

    /// <summary>
    /// Wires the node's UI events back into the gallery. If the tree is already in multi-select,
    /// the new folder joins that mode unselected. A null parent creates a detached node, which is
    /// how Awake creates the root, while tree is still null; hence the null check.
    /// </summary>
    DocumentFolder CreateFolder(string name, DocumentFolder parent)
    {
        DocumentFolder folder = new DocumentFolder(name);

        SubscribeFor(folder);

        folder.OnOpenClick += () =>
        {
            OnOpenClick(folder);
        };
        folder.OnDoubleClick += () =>
        {
            // In folders-only mode, double-clicking the focused, eligible folder applies the move
            // directly.
            if (listBuilder.isFoldersOnlyMode) // moveTo mode
            {
                if (moveToApplyBtn.interactable && 
                    selectedElement != null &&
                    selectedElement.isFolder)
                {
                    ApplyMoveTo();
                }
            }
            else
            {
                OnOpenCloseFolderClick(folder);
            }
        };
        folder.OnOpenCloseFolder += () =>
        {
            OnOpenCloseFolderClick(folder);
        };
        folder.OnRenameFinished += (s) =>
        {
            OnRenameFinished(folder, s);
        };

        if (tree != null && tree.isMultiSelectMode)
        {
            folder.isMultiSelectMode = true;
            folder.isSelectedInMultiSelectMode = false;
            folder.hasRightsForCurrentAction = true; // revert old value
        }

        if (parent != null)
        {
            parent.AddChild(folder);
        }

        // Computed at creation so a folder made while picking a destination is marked correctly.
        folder.isDisabledAsMoveToDestinaton = !CanBeUsedAsMoveDestination(folder);
        folder.notifications = 0;

        return folder;
    }

    /// <summary>
    /// Same wiring as CreateFolder. Single and double clicks both open the full view, which
    /// OnOpenClick ignores during multi-select. Unlike CreateFolder, parent and tree must be
    /// non-null.
    /// </summary>
    DocumentFile CreateFile(Sheet doc, DocumentFolder parent)
    {
        DocumentFile file = new DocumentFile(doc);

        SubscribeFor(file);

        file.OnOpenClick += () =>
        {
            OnOpenClick(file);
        };
        file.OnDoubleClick += () =>
        {
            OnOpenClick(file);
        };
        file.OnRenameFinished += (nm, desc) =>
        {
            OnRenameFinished(file, nm, desc);
        };

        if (tree.isMultiSelectMode)
        {
            file.isMultiSelectMode = true;
            file.isSelectedInMultiSelectMode = false;
            file.hasRightsForCurrentAction = true; // revert old value
        }

        parent.AddChild(file);
        file.notifications = 0;

        return file;
    }

    /// <summary>
    /// Every node routes plain clicks to OnSelectClick.
    /// </summary>
    void SubscribeFor(DocumentNode node)
    {
        node.OnClick += () =>
        {
            OnSelectClick(node);
        };
    }

    /// <summary>
    /// Skipped while the panel is hidden; TogglePreview marks it dirty again when it is shown. In
    /// multi-select the panel shows the selected file count. Otherwise it shows the focused file or
    /// folder. If filtering is on and nothing is focused, it shows counts of unfiltered files and
    /// folders across the tree; with filtering off, it shows the empty view.
    /// </summary>
    void RefreshRightPanel()
    {
        if (!rightPanel.Visible)
        {
            return;
        }

        if (tree.isMultiSelectMode)
        {
            rightPanel.ShowSelected(tree.GetSelectedFilesCount());
            return;
        }

        if (listBuilder.isFiltering)
        {
            if (selectedElement != null)
            {
                if (selectedElement.isFile)
                {
                    rightPanel.ShowDocument((selectedElement as DocumentFile).document);
                }
                else
                {
                    rightPanel.ShowFolder(selectedElement as DocumentFolder);
                }
            }
            else
            {
                int filesFound = 0;
                int foldersFound = 0;
                tree.RunAction(node =>
                    {
                        if (!node.isFiltered)
                        {
                            if (node.isFile)
                            {
                                filesFound++;
                            }
                            else
                            {
                                foldersFound++;
                            }
                        }
                    });
                rightPanel.ShowFound(filesFound, foldersFound);
            }
        }
        else
        {
            if (selectedElement != null)
            {
                if (selectedElement.isFile)
                {
                    DocumentFile file = selectedElement as DocumentFile;
                    rightPanel.ShowDocument(file.document);
                }
                else
                {
                    rightPanel.ShowFolder(selectedElement as DocumentFolder);
                }
            }
            else
            {
                rightPanel.ShowEmpty();
            }
        }
    }

    /// <summary>
    /// Ignored in multi-select, where a click only toggles selection.
    /// </summary>
    void OnOpenClick(DocumentFile doc)
    {
        if (tree.isMultiSelectMode)
        {
            return;
        }

        if (doc.document != null)
        {
            SheetFullViewScreen.Instance.OpenFullViewAndSetSheet(doc.document.UUID, false);
        }
    }

    /// <summary>
    /// Acts only while filtering. It jumps to the folder in the full tree by opening, focusing and
    /// scrolling to it, then leaves filtered mode and clears every filter input.
    /// </summary>
    void OnOpenClick(DocumentFolder doc)
    {
        if (listBuilder.isFiltering)
        {
            doc.isOpen = true;
            SelectElementAndScrollTo(doc);
            ToggleFilteredMode(false);
            ClearFilter();
        }
    }

    void ToggleFilteredMode(bool filtered)
    {
        listBuilder.ToggleFilteredMode(filtered);
        rightPanelIsDirty = true;
    }

    /// <summary>
    /// Toggles only nodes the current action allows. A folder pushes its new state to all
    /// descendants. Deselecting also clears every ancestor, so no folder stays selected with an
    /// unselected child. Example: deselecting file f in A/B clears f, B, A and the root.
    /// </summary>
    void OnSelectToggleClick(DocumentNode doc)
    {
        if (!doc.hasRightsForCurrentAction)
        {
            return;
        }

        doc.isSelectedInMultiSelectMode = !doc.isSelectedInMultiSelectMode;
        if (doc.isFolder)
        {
            doc.RunAction(t =>
                {
                    t.isSelectedInMultiSelectMode = doc.isSelectedInMultiSelectMode;
                });
        }

        if (!doc.isSelectedInMultiSelectMode)
        {
            DocumentFolder node = doc.parent;
            while (node != null)
            {
                node.isSelectedInMultiSelectMode = false;

                node = node.parent;
            }
        }

        tree.UpdateSelectedInChildren();

        tree.RunAction(t =>
            {
                t.RefreshViews();
            });

        UpdateApplyModeBtn();

        rightPanelIsDirty = true;
    }

    /// <summary>
    /// Apply becomes available once anything is selected.
    /// </summary>
    void UpdateApplyModeBtn()
    {
        applyModeBtn.interactable = tree.HasSelectedElements();
    }

    /// <summary>
    /// The open root cannot be collapsed. Closing a folder also collapses all its descendants, so
    /// reopening shows one level. The focus is dropped if it is no longer visible.
    /// </summary>
    void OnOpenCloseFolderClick(DocumentFolder doc)
    {
        if (doc == tree && tree.isOpen)
        {
            Debug.Log("no closing main node");
            return;
        }

        doc.isOpen = !doc.isOpen;
        if (!doc.isOpen)
        {
            doc.RunAction(t =>
                {
                    t.isOpen = false;
                });

            CheckIfSelectedElementIsVisibleInHierarchy();
        }

        listBuilder.SetDirty();
    }

    /// <summary>
    /// In multi-select, Left Shift selects a range from the previous focus, and a plain click
    /// toggles one node. The clicked node becomes the focus afterwards in every case, so the range
    /// anchor is read before Select.
    /// </summary>
    void OnSelectClick(DocumentNode doc)
    {
        if (doc.isMultiSelectMode)
        {
            if (Input.GetKey(KeyCode.LeftShift))
            {
                OnSelectShiftToggleClick(doc);
            }
            else
            {
                OnSelectToggleClick(doc);
            }
        }
        Select(doc);
        listBuilder.SetDirty();
    }

    /// <summary>
    /// Selects a range over the visible rows between the anchor and the clicked node; the anchor is
    /// the current focus, or the root if none. The target state is the anchor's own state, and if
    /// the whole range already has it, the range is inverted. Example: an all-selected range gets
    /// deselected. Nodes without rights are skipped, and folders cascade to their descendants.
    /// Afterwards, folders whose children are not all selected are cleared.
    /// </summary>
    void OnSelectShiftToggleClick(DocNode toDoc)
    {
        DocNode fromDoc;
        if (selectedElement == null)
        {
            fromDoc = tree;
        }
        else
        {
            fromDoc = selectedElement;
        }

        bool select = fromDoc.isSelectedInMultiSelectMode;

        if (fromDoc == null || toDoc == null)
        {
            return; // error
        }

        if (fromDoc == toDoc)
        {
            OnSelectToggleClick(fromDoc);
            return;
        }

        List<DocNode> list = listBuilder.GetFullVisibleList();

        int fromInd = list.IndexOf(fromDoc);
        int toInd = list.IndexOf(toDoc);

        if (fromInd < 0 || toInd < 0)
        {
            return;
        }

        int topInd = Mathf.Min(fromInd, toInd);
        int bottomInd = Mathf.Max(fromInd, toInd);

        bool allSelected = true;
        for (int i = topInd; i <= bottomInd; i++)
        {
            if (list[i].isSelectedInMultiSelectMode != select)
            {
                allSelected = false;
                break;
            }
        }

        if (allSelected) // revert
        {
            select = !select;
        }

        for (int i = topInd; i <= bottomInd; i++)
        {
            DocNode node = list[i];
            if (node.hasRightsForCurrentAction)
            {
                node.isSelectedInMultiSelectMode = select;
                if (node.isFolder)
                {
                    node.RunAction(t =>
                        {
                            t.isSelectedInMultiSelectMode = select;
                        });
                }
            }
        }

        tree.UnselectFoldersIfNotAllChildrenSelected();
        tree.UpdateSelectedInChildren();
        UpdateApplyModeBtn();

        tree.RunAction(t =>
            {
                t.RefreshViews();
            });

        rightPanelIsDirty = true;
    }

    List<DocNode> FoundPathInOrder(DocNode fromDoc, DocNode toDoc, bool next)
    {
        if (fromDoc == null || toDoc == null)
        {
            return null; // error
        }

        if (fromDoc == toDoc)
        {
            return null; // no path needed
        }

        List<DocNode> path = new List<DocNode>();

        bool isFound = false;
        DocNode tmp = fromDoc;
        while (tmp != null)
        {
            tmp = tree.FindNextInOrder(tmp, next, false, true);
            if (tmp != null)
            {
                path.Add(tmp);
            }

            if (tmp == toDoc)
            {
                isFound = true;
                break;
            }
        }

        if (isFound)
        {
            return path;
        }

        return null;
    }

    /// <summary>
    /// The root is never renamed, and an empty name keeps the old one. A new name is made unique
    /// among sibling folders only, with this folder excluded so its own current name does not count
    /// as a clash.
    /// </summary>
    void OnRenameFinished(DocumentFolder doc, string sname)
    {
        if (doc.parent == null) // root
        {
            return;
        }

        if (!string.IsNullOrEmpty(sname))
        {
            doc.SetName(GetUniqueNameBetweenChildFolders(sname, doc.parent, doc));
        }

        doc.IsRenameView = false;

        DoFilter(doc);
        doc.RefreshViews();

        listBuilder.SetDirty();
    }

    /// <summary>
    /// File names are made unique against every sheet in the project except this one, not just
    /// siblings. The description is always written, even when the name is empty.
    /// </summary>
    void OnRenameFinished(DocumentFile doc, string sname, string desc)
    {
        if (!string.IsNullOrEmpty(sname))
        {
            doc.SetName(GetUniqueNameBetweenOtherDocs(sname, doc.document));
        }

        DocumentHelper.SetDescription(doc.document, desc);
        doc.UpdateOnFileChanged();

        doc.IsRenameView = false;

        DoFilter(doc);
        doc.RefreshViews();

        listBuilder.SetDirty();
    }

    string GetUniqueNameBetweenOtherDocs(string name, Document doc)
    {
        List<Sheet> documents = SheetsHelper.GetSheets();

        List<Sheet> filtered = documents.FindAll(s => s.UUID != doc.UUID);
        List<string> names = filtered.ConvertAll(ProjectHelper.Name);

        return DocumentHelper.GenerateNewName(name, names);
    }

    /// <summary>
    /// Only sibling folders count; files of the same name do not.
    /// </summary>
    string GetUniqueNameBetweenChildFolders(string name, DocumentFolder doc, DocumentFolder exclude)
    {
        List<DocumentNode> folders = doc.children.FindAll(c => c.isFolder && c != exclude);
        List<string> names = folders.ConvertAll(f => f.name);

        return DocumentHelper.GenerateNewName(name, names);
    }

    /// <summary>
    /// Keeps isSelected on at most one node by clearing the old node and setting the new one, then
    /// refreshes the dependent buttons and marks the panel dirty. Selecting the current node again
    /// does nothing.
    /// </summary>
    void Select(DocNode elem)
    {
        if (selectedElement == elem)
        {
            return;
        }

        if (selectedElement != null)
        {
            selectedElement.isSelected = false;
        }
        selectedElement = elem;
        if (selectedElement != null)
        {
            selectedElement.isSelected = true;
        }

        OnSelectedElementChanged();
    }

    void OnSelectedElementChanged()
    {
        RefreshRenameButtonAccessablility();
        RefreshApplyMoveBtnInteractable();
        rightPanelIsDirty = true;
    }

    /// <summary>
    /// An index of -1 means the node is not among the displayed rows, so the focus is dropped.
    /// </summary>
    void CheckIfSelectedElementIsVisibleInHierarchy()
    {
        if (selectedElement != null)
        {
            int elemInd = listBuilder.GetElementIndexInHierarchy(selectedElement);
            if (elemInd == -1)
            {
                Select(null);
            }
        }
    }

    /// <summary>
    /// The filter icon reflects only the sheet-filter panel, not the text box. With no filters,
    /// every node is unfiltered and the list leaves filtered mode after scrolling back to the
    /// focus. Otherwise every node is re-evaluated and filtered mode is turned on.
    /// </summary>
    protected virtual void HandleOnFilterChanged()
    {
        filterIconToggle.SetState(oldSheetFilters.AnyFilterSelected());

        if (!HasFilters())
        {
            tree.RunAction(SetNotFiltered);
            if (selectedElement != null) // semi-fix for jumping list when there is no filter offset left
            {
                SelectElementAndScrollTo(selectedElement);
            }
            ToggleFilteredMode(false);
        }
        else
        {
            tree.RunAction(DoFilter);
            ToggleFilteredMode(true);
        }
        listBuilder.SetDirty();
    }

    /// <summary>
    /// Target folder for new content: the focused folder, the focused file's parent, or the root.
    /// </summary>
    DocumentFolder SelectedElementFolder()
    {
        DocumentFolder folder = null;
        if (selectedElement != null)
        {
            if (selectedElement.isFolder)
            {
                folder = selectedElement as DocumentFolder;
            }
            else
            {
                folder = selectedElement.parent;
            }
        }

        if (folder == null)
        {
            folder = tree;
        }

        return folder;
    }

    /// <summary>
    /// Adds a uniquely named "New Folder" to the target folder, pre-fills its name input and opens
    /// it in rename view. The hierarchy is expanded down to the new folder, which then gets focus.
    /// </summary>
    void CreateNewFolder()
    {
        Statistics.AddStat(StatActionType.CreateSheetFolder);

        DocumentFolder parent = SelectedElementFolder();
        string name = GetUniqueNameBetweenChildFolders("New Folder", parent, null);

        DocumentFolder newSubFolder = CreateFolder(name, parent);

        newSubFolder.inputNameString = name;
        newSubFolder.IsRenameView = true;

        SelectElementAndScrollTo(newSubFolder);
    }

    /// <summary>
    /// Has no effect for a document that is not in the tree.
    /// </summary>
    public void SelectElementAndScrollTo(Document doc)
    {
        DocumentFile docNode = tree.Find(doc);

        if (docNode != null)
        {
            SelectElementAndScrollTo(docNode);
        }
    }

    /// <summary>
    /// Ancestors are opened first so the node gets a row index; scrolling is skipped if it still
    /// has none.
    /// </summary>
    void SelectElementAndScrollTo(DocumentNode elem)
    {
        DocumentNode.OpenHierarchyToElement(elem);

        Select(elem);
        int elemInd = listBuilder.GetElementIndexInHierarchy(elem);

        if (elemInd >= 0)
        {
            listBuilder.ShowElement(elemInd);
        }

        listBuilder.SetDirty();
    }

    /// <summary>
    /// Counts a non-empty text box or any selected sheet filter as active filtering.
    /// </summary>
    bool HasFilters()
    {
        return !filterInput.IsNullOrEmpty() || oldSheetFilters.AnyFilterSelected();
    }

    void ClearFilter()
    {
        filterInput.Clear();
        oldSheetFilters.Reset();
    }

    /// <summary>
    /// Second step of a move, and it requires a selection. The list switches to folders only, and
    /// each node gets its destination eligibility computed and leaves multi-select. The
    /// isSelectedInMultiSelectMode flags are left untouched, so they remain the set to be moved.
    /// The focus is cleared for picking a destination.
    /// </summary>
    void OpenMode_SelectMoveToFolder()
    {
        if (!tree.HasSelectedElements())
        {
            return;
        }

        ClearFilter();
        listBuilder.ToggleFoldersMode(true);
        SetCurrentViewMode(eMode.SELECT_MOVE_FOLDER);
        tree.RunAction(t =>
            {
                t.isDisabledAsMoveToDestinaton = !CanBeUsedAsMoveDestination(t);
                t.isMultiSelectMode = false;
                t.RefreshViews();
            });
        selectFolderToolbar.SetActive(true);

        Select(null);

        RefreshApplyMoveBtnInteractable();
    }

    /// <summary>
    /// A destination must be a folder whose HasSelectedParent is false.
    /// </summary>
    bool CanBeUsedAsMoveDestination(DocumentNode destinaton)
    {
        return destinaton.isFolder &&
                !destinaton.HasSelectedParent();
    }

    bool CanRename(DocumentNode node)
    {
        return node != null && node != tree && HasRenameRights(node);
    }

    /// <summary>
    /// Pre-fills the inputs from the current name, plus the description for files, and switches the
    /// row to rename view. The filter panel is hidden; OnRenameFinished closes the rename view
    /// later.
    /// </summary>
    void RenameSelected()
    {
        if (!CanRename(selectedElement))
        {
            return;
        }

        if (selectedElement.isFile)
        {
            DocumentFile node = selectedElement as DocumentFile;
            node.inputNameString = selectedElement.name;
            node.inputDescString = DocumentHelper.GetDescription(node.document);
        }
        else
        {
            DocumentFolder node = selectedElement as DocumentFolder;
            node.inputNameString = selectedElement.name;
        }
        selectedElement.IsRenameView = true;
        selectedElement.RefreshViews();

        ToggleFilters(false);
    }

    /// <summary>
    /// Asks for confirmation only when files are selected; selecting only empty folders deletes
    /// immediately. In both cases the mode ends afterwards, also after answering No.
    /// </summary>
    void DeleteSelected()
    {
        if (!tree.HasSelectedElements())
        {
            return;
        }

        Action<bool> onDeleteChoosed = delegate(bool doDelete)
        { 
            if (doDelete)
            {
                tree.DeleteBy(n => n.isSelectedInMultiSelectMode, false);
                CheckIfSelectedElementRemoved();
                UpdateNotifications();
            }
            CancelMode();
            listBuilder.SetDirty();
        };

        int countFilesSelected = tree.GetSelectedFilesCount();
        if (countFilesSelected != 0)
        {
            string message = string.Format(aux.UserText.DeleteDocuments, countFilesSelected);

            MessageBoxWindow.Instance.ShowConfirmation(
                message,
                aux.UserText.Yes, aux.UserText.No, onDeleteChoosed);
        }
        else
        {
            onDeleteChoosed(true);
        }
    }

    /// <summary>
    /// Moves all multi-selected nodes under the focused folder and opens it. It then returns to
    /// NONE and resets the mode flags on every node.
    /// </summary>
    void ApplyMoveTo()
    {
        if (selectedElement == null || !CanBeUsedAsMoveDestination(selectedElement))
        {
            Debug.LogError("selected parent folder");
            return;
        }

        Statistics.AddStat(StatActionType.SheetsMove);

        tree.MoveSelectedTo(selectedElement as DocumentFolder);

        selectedElement.isOpen = true;
        ClearFilter();
        SetCurrentViewMode(eMode.NONE);
        listBuilder.ToggleFoldersMode(false);
        tree.RunAction(t =>
            {
                t.isDisabledAsMoveToDestinaton = false;
                t.isMultiSelectMode = false;
                t.isSelectedInMultiSelectMode = false;
                t.RefreshViews();
            });
        tree.UpdateSelectedInChildren();

        rightPanelIsDirty = true;
    }

    /// <summary>
    /// Returns to element selection with the earlier choices kept, because
    /// isSelectedInMultiSelectMode is not touched here, and turns multi-select back on for every
    /// node.
    /// </summary>
    void CancelMode_SelectMoveToFolder()
    {
        if (currentMode != eMode.SELECT_MOVE_FOLDER)
        {
            return;
        }

        ClearFilter();
        Select(null);
        SetCurrentViewMode(eMode.SELECT_MOVE_ELEMENTS);
        listBuilder.ToggleFoldersMode(false);
        tree.RunAction(t =>
            {
                t.isDisabledAsMoveToDestinaton = false;
                t.isMultiSelectMode = true;
                t.RefreshViews();
            });
        tree.UpdateSelectedInChildren();

        rightPanelIsDirty = true;
    }



    /// <summary>
    /// Enters a batch mode. Rights for the action are computed before multi-select is enabled on
    /// every node, every node's selection is cleared, and delete styling is set only for DELETE.
    /// </summary>
    void OpenSelectMode(eMode mode, eSheetActions rightsToCheck)
    {
        SetCurrentViewMode(mode);

        if (oldSheetFilters.Visible)
        {
            ToggleFilters(false);
        }

        Select(null);

        RefreshRights(rightsToCheck);

        tree.RunAction(t =>
            {
                t.isMultiSelectMode = true;
                t.isSelectedInMultiSelectMode = false;
                t.isDeleteMode = (mode == eMode.DELETE);
                t.RefreshViews();
            });
        tree.UpdateSelectedInChildren();

        UpdateApplyModeBtn();
        rightPanelIsDirty = true;
    }

    /// <summary>
    /// Children are visited first so a folder's rights can be the AND of its children's already
    /// computed rights. A file needs a sheet and HasActionRights, and an empty folder gets true.
    /// Example: a folder with one editable and one read-only sheet gets false for DELETE but true
    /// for EXPORT.
    /// </summary>
    void RefreshRights(eSheetActions rightsToCheck)
    {
        tree.RunActionChildrenFirst(t =>
        {
            if (t.isFile)
            {
                t.hasRightsForCurrentAction = false;
                if (t.nodeDocument != null)
                {
                    t.hasRightsForCurrentAction = DocumentsGallery.HasActionRights(t.nodeDocument, rightsToCheck);
                }
            }
            else // folder
            {
                t.hasRightsForCurrentAction = true;
                for (int i = 0; i < t.children.Count; i++)
                {
                    t.hasRightsForCurrentAction &= t.children[i].hasRightsForCurrentAction;
                }
            }
        });
    }

    /// <summary>
    /// Recursive: a folder is renamable only if every descendant file is, so an empty folder is
    /// renamable.
    /// </summary>
    bool HasRenameRights(DocumentNode node)
    {
        if (node.isFile)
        {
            return node.nodeDocument != null && 
                   DocumentsGallery.HasActionRights(node.nodeDocument, DocumentsGallery.eSheetActions.RENAME);
        }
        else
        {
            for (int i = 0; i < node.children.Count; i++)
            {
                if (!HasRenameRights(node.children[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Export does not depend on operationsEnabled, in line with HasActionRights allowing it for
    /// any sheet. The toggled state shows which mode is active.
    /// </summary>
    void RefreshModeButtons(eMode mode)
    {
        deleteBtn.SetInteractable(operationsEnabled && mode == eMode.NONE);
        moveToBtn.SetInteractable(operationsEnabled && mode == eMode.NONE);
        exportBtn.SetInteractable(mode == eMode.NONE);

        deleteBtn.SetState(mode == eMode.DELETE);
        moveToBtn.SetState(mode == eMode.SELECT_MOVE_ELEMENTS);
        exportBtn.SetState(mode == eMode.EXPORT);
    }

    /// <summary>
    /// For moves, applying only advances to destination picking; the move itself happens in
    /// ApplyMoveTo.
    /// </summary>
    void ApplyMode()
    {
        switch (currentMode)
        {
            case eMode.DELETE:
                DeleteSelected();
                break;
            case eMode.EXPORT:
                ExportGroup();
                break;
            case eMode.SELECT_MOVE_ELEMENTS:
                OpenMode_SelectMoveToFolder();
                break;
        }
    }

    /// <summary>
    /// Passed to HasActionRights; each value must appear in its switch to be allowed.
    /// </summary>
    public enum eSheetActions
    {
        EXPORT,
        DELETE,
        RENAME,
        MOVE,
        TAG,
        OVERLAY,
        REVERT_REVISION,
    }

    /// <summary>
    /// Cancels only the three element-selection modes; SELECT_MOVE_FOLDER is first undone by
    /// CancelMode_SelectMoveToFolder.
    /// </summary>
    void CancelMode()
    {
        if (currentMode != eMode.DELETE &&
            currentMode != eMode.EXPORT &&
            currentMode != eMode.SELECT_MOVE_ELEMENTS)
        {
            return;
        }
        
        SetCurrentViewMode(eMode.NONE);
        tree.RunAction(t =>
            {
                t.isMultiSelectMode = false;
                t.isSelectedInMultiSelectMode = false;
                t.RefreshViews();
            });
        tree.UpdateSelectedInChildren();

        rightPanelIsDirty = true;
    }

    /// <summary>
    /// Collects the selected files; folders contribute only through their selected children. It
    /// then asks for a target folder and runs ExportGroupImpl under the progress screen. Nothing
    /// happens when no file is selected or the dialog is dismissed.
    /// </summary>
    void ExportGroup()
    {
        List<DocumentFile> selectedFiles = new List<DocumentFile>();
        tree.RunAction(
            node =>
                {
                    if (node.isSelectedInMultiSelectMode && node.isFile)
                    {
                        selectedFiles.Add(node as DocumentFile);
                    }
                });

        int countFilesSelected = selectedFiles.Count;
        if (countFilesSelected <= 0)
        {
            return;
        }

        Action<bool, string> ExportFilesToSelectedFolder = delegate(bool ok, string path)
        {
            if (!ok)
            {
                return;
            }

            IEnumerable<float> res = ExportGroupImpl(path, selectedFiles);

            ProgressScreen.Run(res, ErrornHandler, ExportFinishedHandler, true);
        };

        NativeDialogs.OpenSelectFolderDialog(string.Empty, ExportFilesToSelectedFolder);
    }

    /// <summary>
    /// Coroutine yielding overall progress from 0 to 1. Tiled sheets export first, one at a time,
    /// each taking an equal 1/N share, and the remaining sheets render in one batch covering the
    /// rest. Example: with 4 files, 1 of them tiled, the tiled file spans 0 to 0.25 and the batch
    /// maps its 0..1 onto 0.25..1.
    /// </summary>
    IEnumerable<float> ExportGroupImpl(string path, List<DocumentFile> elements2Export)
    {
        breakExport = false;

        // Yields once before any work so the progress screen shows first.
        yield return 0f;
        
        int numberOfExportedElements = 0;

        List<DocumentFile> tiledSheets = new List<DocumentFile>();
        {
            List<DocumentFile> pdfSheets = new List<DocumentFile>();

            for (int i = 0; i < elements2Export.Count; i++)
            {
                DocumentFile elementNode = elements2Export[i];

                if (elementNode.document.BodyType == Sheet.BodyTypeEnum.Tiles)
                {
                    tiledSheets.Add(elementNode);
                }
                else
                {
                    pdfSheets.Add(elementNode);
                }
            }

            ProgressScreen.OperationName = String.Format(aux.UserText.Exporting, "");
            ProgressScreen.Information = String.Format("{0} of {1}", 1, elements2Export.Count);

            // N is at least one here, because ExportGroup returns early on an empty selection.
            float elementProgress = 1f / elements2Export.Count;
            // export old fashion tiled sheets
            for (int i = 0; i < tiledSheets.Count; i++)
            {
                if (breakExport)
                {
                    yield break;
                }

                ProgressScreen.Information = String.Format("{0} of {1}", i + 1, elements2Export.Count);

                float baseProgress = Convert.ToSingle(i) / elements2Export.Count;
                yield return baseProgress;

                DocumentFile element = tiledSheets[i];
                ProgressScreen.OperationName = "Exporting " + element.name;

                // Colons in the name become dots; ExportTiledSheet appends ".png".
                string fullPath = String.Format("{0}", Path.Combine(path, element.name.Replace(':', '.')));

                IEnumerable<float> elementExportingProcess = ExportTiledSheet(fullPath, element);
                foreach (float percent in elementExportingProcess)
                {
                    yield return (baseProgress + (percent * elementProgress));
                }

                // Exported tiled sheets are deselected, while sheets exported in the rendered
                // batch keep their selection.
                element.isSelectedInMultiSelectMode = false;
                numberOfExportedElements++;
            }

            if (pdfSheets.Any()) // export new pdf sheets
            {
                List<Sheet> inputList = new List<Sheet>();
                for (int i = 0; i < pdfSheets.Count; i++)
                {
                    DocumentFile element = pdfSheets[i];
                    inputList.Add(element.document);
                }

                Action<Sheet, int> onStartSheet = delegate(Sheet sheet, int count)
                {
                    ProgressScreen.OperationName = String.Format(aux.UserText.Exporting, DocumentHelper.GetFullName(sheet));
                    ProgressScreen.Information = String.Format("{0} of {1}", tiledSheets.Count + count, elements2Export.Count);
                };

                Action<VectorDocumentRenderedSheetDesc> onFinishSheet = delegate(VectorDocumentRenderedSheetDesc desc)
                {
                    // Each rendered image is written under the sheet's full name, adapted by
                    // AdaptForFileName with "_", plus ".png". FileMode.Create overwrites any
                    // existing file.
                    string pdfName = DocumentHelper.GetFullName(desc.sheet);
                    pdfName = ProjectHelper.AdaptForFileName(pdfName, "_");

                    string fullPath = String.Format("{0}", Path.Combine(path, pdfName));
                    fullPath += ".png";
                    Debug.LogWarning("len: " + desc.length);
                    using (var stream = new FileStream(fullPath, FileMode.Create))
                    {
                        stream.Write(desc.pixels, 0, desc.length);
                    }
                };

                // When a sheet fails, the user chooses Skip or Retry, and the choice is reported
                // back through callback as 0 or 2.
                Action<Sheet, ResultInfo, Action<int>> onError = delegate(Sheet sheet, ResultInfo inf, Action<int> callback)
                {
                    const int SKIP = 0;
                    const int RETRY = 2;

                    Func<bool, bool> choose = delegate(bool skip)
                    {
                        if (skip)
                        {
                            callback(SKIP);
                        }
                        else
                        {
                            callback(RETRY);
                        }
                        return false;
                    };

                    aux.Trace.Confirmation(String.Format(aux.UserText.SheetExportFailed, DocumentHelper.GetFullName(sheet)),
                                                       aux.UserText.Skip,
                                                       aux.UserText.Retry,
                                                       choose);
                };


                Func<bool> breakProccess = () => breakExport;

                float baseProgress = (float)tiledSheets.Count / elements2Export.Count;
                float restProgress = 1f - baseProgress;

                int dpi = 300;
                int sizeLimit = 4096;
                IEnumerable<float> processExportPdfs = VectorDocumentProcessor.Instance.
                    AsyncGetFullSheetImages(inputList, 
                                            dpi, 
                                            sizeLimit,
                                            onStartSheet, 
                                            onFinishSheet, 
                                            onError,
                                            breakProccess);

                foreach (float percent in processExportPdfs)
                {
                    yield return (baseProgress + (percent * restProgress));
                }
            }
        }

        yield return 1f;
    }

    /// <summary>
    /// Appends ".png" and forwards the exporter's progress values unchanged; ExportGroupImpl scales
    /// them into the sheet's share.
    /// </summary>
    public IEnumerable<float> ExportTiledSheet(string path, DocumentFile fileNode)
    {
        path += ".png";

        IEnumerator<float> localEnumerator = 
            SheetExporter.Instance.ExportTiledSheetAsEnumerator(path, 
                                                                fileNode.document,
                                                                true);

        while (localEnumerator.MoveNext())
        {
            yield return localEnumerator.Current;
        }
    }

    /// <summary>
    /// Restores the FeaturesController state once the progress screen finishes.
    /// </summary>
    void ExportFinishedHandler()
    {
        FeaturesController.Instance.RevertState();
    }

    /// <summary>
    /// On Cancel, sets breakExport so ExportGroupImpl stops at its next check, and also tells
    /// VideoTrackExporter to stop. Other decisions are ignored, and the result is always false.
    /// </summary>
    bool ErrornHandler(MessageBoxWindow.UserDecisionEnum result)
    {
        switch(result)
        {
            case MessageBoxWindow.UserDecisionEnum.Cancel: 
            {
                breakExport = true;

                VideoTrackExporter.Instance.StopExport();

                break;
            }
        }

        return false;
    }
}
