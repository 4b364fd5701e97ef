/*
 * Keeps the viewpoints panel's models, indexed by GUID, along with a sorted, filtered subset that
 * is drawn into a virtualised scroll view where only rows near the visible range hold a view.
 * CreateViewPoint, UpdateData and RemoveElement keep the model dictionary, the title set and the
 * selection set in step. ReorderElements rebuilds the filtered subset whenever the sort order or
 * the search changes. Focus and home changes raise events that refresh the action toolbar, whose
 * buttons also depend on project permissions and on whether the panel is in common or delete mode.
 * While the panel is visible and has viewpoints, Update runs the Check methods each frame,
 * including a throttled scroll check that redraws the rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using UnityEngine;
using aux;
using iGUI;
using iGUISkinExtensions;
using ui.screens;
using ui.common;
using JsonFx.Json;
using ralveto;
using vim;
using EventModifiers = UnityEngine.EventModifiers;

namespace ui.panel
{
    public sealed partial class ViewPointsPanel : PanelChild
    {
        public static ViewPointsPanel Instance { get { return aux.Singleton<ViewPointsPanel>.Instance; } }

        #region UnityEditor fields

        [SerializeField]
        iGUIScrollViewExtented scrollView;

        [SerializeField]
        Element closeButton;

        [SerializeField]
        TransparencyAnimation progressIndicator;

        [SerializeField]
        ViewPointView viewPointViewPrefab;

        [SerializeField]
        Area addViewPoint;

        [SerializeField]
        Area updateViewPoint;

        [SerializeField]
        Area makeHomeViewPoint;

        [SerializeField]
        Area deleteViewPoint;

        [SerializeField]
        ViewPointsFilter filtersToolbar;

        [SerializeField]
        ViewPointsDeleteView deleteModeToolbar;

        #endregion

        #region debug

        /// <summary>
        /// Debug-only value. Changing it replays the action on the focused viewpoint with the last
        /// argument true, so the new scale takes effect at once.
        /// </summary>
        float _kScale;
        float kScale
        {
            get
            {
                return _kScale;
            }
            set
            {
                // Setting an approximately equal value does nothing, so pressing 0 when the scale
                // is already zero does not replay the action.
                if (Mathf.Approximately(_kScale, value))
                {
                    return;
                }
                _kScale = value;
                if (FocusedViewPoint != null)
                {
                    OnViewPointAction(FocusedViewPoint, EventModifiers.None, true);
                }
            }
        }

        /// <summary>
        /// Works only in debug builds or the editor, with the panel visible and a viewpoint
        /// focused. Keypad plus and minus step the scale by 1, or by 1,000,000 while either Shift
        /// is held, and the 0 key resets it.
        /// </summary>
        void CheckKeys()
        {
            if (!Debug.isDebugBuild && !Application.isEditor)
            {
                return;
            }
            if (!Visible)
            {
                return;
            }
            if (FocusedViewPoint == null)
            {
                return;
            }
            if (Input.GetKeyDown(KeyCode.KeypadPlus))
            {
                kScale = kScale + (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift) ? 1 : 1000000);
            }
            if (Input.GetKeyDown(KeyCode.KeypadMinus))
            {
                kScale = kScale + (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift) ? -1 : -1000000);
            }
            if (Input.GetKeyDown(KeyCode.Alpha0))
            {
                kScale = 0;
            }
        }

        #endregion


        /// <summary>
        /// Names of all loaded viewpoints, kept in step by CreateViewPoint, UpdateData and
        /// RemoveElement.
        /// </summary>
        HashSet<string> viewPointTitles = new HashSet<string>();
        /// <summary>
        /// Every loaded viewpoint model keyed by GUID, whether or not it passes the current filter.
        /// </summary>
        IDictionary<string, ViewPointModel> viewPoints = new Dictionary<string, ViewPointModel>();
        /// <summary>
        /// Models that pass the current filter, keyed by Order. As a SortedList it enumerates in
        /// Order, which gives Refresh its row sequence.
        /// </summary>
        IDictionary<int, ViewPointModel> filteredElements = new SortedList<int, ViewPointModel>();
        ViewPointModel _focusedViewPoint;
        ViewPointModel _homeViewPoint;
        /// <summary>
        /// Starts at None rather than CommonView so that the first assignment in Start differs and
        /// runs ShowCommonView.
        /// </summary>
        VisualStateEnum _visualState = VisualStateEnum.None;

        #region MonoBegaviour

        public override void Hide()
        {
            base.Hide();
        }

        /// <summary>
        /// Frees the row views of all models but keeps the models themselves.
        /// </summary>
        public override void Minimize()
        {
            Release();
        }

        /// <summary>
        /// Restores common mode, rebuilds the filtered, sorted list and redraws the rows at the
        /// current scroll position.
        /// </summary>
        public override void Open()
        {
            VisualState = VisualStateEnum.CommonView;
            ReorderElements();
            Refresh();
        }


        protected override void Awake()
        {
            base.Awake();
            // Pre-creates 20 row views for the models to draw from as rows scroll into range.
            viewPointViewPrefab.CreatePool(20);

            closeButton.clickCallback += OnCloseButton;
        }

        void Start()
        {
            LoadedProject.OnProjectDidUnloaded += OnProjectUnloaded;

            // The text search and the type filter toolbar both feed the same filter, which
            // ReorderElements consults through PassFilter.
            var searchRequest = new ViewPointModelSearchRequest(searchView);
            search.ConnectRequest(searchRequest);
            search.ConnectRequest(filtersToolbar);
            search.OnFilterChanged += OnSearchChanged;

            SetDefaultEmptyMessage();

            // Both start passive because nothing is focused yet. UpdateActionToolBar recomputes
            // them on each focus or home change.
            makeHomeViewPoint.Passive = true;
            updateViewPoint.Passive = true;
            FocusedViewPointChanged += UpdateActionToolBar;
            HomeViewPointChanged += UpdateActionToolBar;

            addViewPoint.clickCallback += () =>
            {
                AddViewPoint();
                Statistics.AddStat(StatActionType.CreateViewpoint, "initiator", "viewpoints_panel");
            };

            updateViewPoint.clickCallback += () =>
            {
                UpdateViewPoint();
                Statistics.AddStat(StatActionType.UpdateViewpoint);
            };

            makeHomeViewPoint.clickCallback += () =>
            {
                SetHomeViewPoint();
                Statistics.AddStat(StatActionType.ChangeHomeViewpoint);
            };
            deleteViewPoint.clickCallback += () =>
            {
                VisualState = VisualStateEnum.DeleteView;
            };
            deleteModeToolbar.OnCancel += () =>
            {
                VisualState = VisualStateEnum.CommonView;
            };
            deleteModeToolbar.OnPickAll += AddFilteredItemsToMultipleSelectionGroup;
            deleteModeToolbar.OnDelete += () =>
            {
                DeleteViewPoints();
            };
            filtersToolbar.OnFilterByTypeChanged += (filterByType) =>
            {
                UpdateActionToolBar();
            };

            Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightChangedByUser += (cameraHeight) =>
            {
                CameraHeightSetByUser = cameraHeight;
            };
            // Seeds the height from the current settings. The handler above keeps it current when
            // the user changes it.
            CameraHeightSetByUser = Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight;
            VisualState = VisualStateEnum.CommonView;

            // On main panel permissions changed
            LoadedProject.OnProjectAccessChanged += (from, to) =>
            {
                UpdatePermissions();
            };
            // On viewpoint permissions changed
            Singleton<Markers2>.Instance.OnPermissionsChanged += UpdatePermissions;

            progressIndicator.Transparent = true;
            progressIndicator.Holder.setEnabled(false);
        }

        /// <summary>
        /// Sets or clears IsEditable on every model from the project's viewpoint permission and
        /// repaints each one, then refreshes the toolbar, which reads the same permission.
        /// </summary>
        void UpdatePermissions()
        {
            bool isEditable = LoadedProject.IsProjectOperationEnabled(Marker.OP.E_VIEWPOINT);
            foreach (var item in viewPoints)
            {
                var m = item.Value;
                if (isEditable)
                {
                    m.VisualState = m.VisualState | ViewPointModel.VisualStateEnum.IsEditable;
                }
                else
                {
                    m.VisualState = m.VisualState & ~ViewPointModel.VisualStateEnum.IsEditable;
                }
                m.Repaint();
            }
            UpdateActionToolBar();
        }

        void OnDestroy()
        {
            // Skips unsubscribing when the scene loader is gone, and unsubscribes only while the
            // project opener still exists.
            if (Singleton<SceneLoader>.Instance == null)
            {
                return;
            }
            if (Singleton<ProjectOpener>.Instance != null)
            {
                LoadedProject.OnProjectDidUnloaded -= OnProjectUnloaded;
            }
        }

        #endregion

        #region project manipulations

        /// <summary>
        /// Closes the panel first, then wipes all models, titles, selection, focus, home and scroll
        /// state through Clear.
        /// </summary>
        void OnProjectUnloaded()
        {
            FireClosed();
            Clear();
        }

        #endregion

        #region progress indicator

        void SetLoadingEmptyMessage()
        {
            if (scrollView != null)
            {
                scrollView.NoElementsMessage = UserText.LoadingViewPoints;
            }
        }

        /// <summary>
        /// With an empty search box the list is empty because there are no viewpoints, so the
        /// message names the project (with an empty title when none is loaded). With search text
        /// present, it reports that nothing matched.
        /// </summary>
        void SetDefaultEmptyMessage()
        {
            if (string.IsNullOrEmpty(searchView.TextField.Value))
            {
                var project = LoadedProject.Instance;
                scrollView.NoElementsMessage = string.Format(UserText.YouDontHaveAnyViewPoints, project == null ? string.Empty : project.Title);
            }
            else
            {
                scrollView.NoElementsMessage = UserText.NoMatchesFound;
            }
        }

        /// <summary>
        /// Only swaps the empty-list text; the progressIndicator field keeps the state Start gave
        /// it.
        /// </summary>
        public void ActivateProgressIndicator()
        {
            SetLoadingEmptyMessage();
        }

        public void DeactivateProgressIndicator()
        {
            SetDefaultEmptyMessage();
        }

        #endregion

        float CameraHeightSetByUser { get; set; }

        bool AreViewPointsPresent
        {
            get
            {
                return viewPoints.Count > 0;
            }
        }

        #region model

        /// <summary>
        /// Assigning the current value again still clears SceneHasBeenChanged and raises the event,
        /// so re-selecting a viewpoint refreshes the toolbar. A new value moves IsFocused from the
        /// old model to the new one and clears SceneHasBeenChanged on both.
        /// </summary>
        public ViewPointModel FocusedViewPoint
        {
            get
            {
                return _focusedViewPoint;
            }
            set
            {
                if (_focusedViewPoint == value)
                {
                    if (_focusedViewPoint != null)
                    {
                        _focusedViewPoint.VisualState = _focusedViewPoint.VisualState & ~ViewPointModel.VisualStateEnum.SceneHasBeenChanged;
                        if (FocusedViewPointChanged != null)
                        {
                            FocusedViewPointChanged(_focusedViewPoint);
                        }
                    }
                    return;
                }
                if (_focusedViewPoint != null)
                {
                    _focusedViewPoint.VisualState = _focusedViewPoint.VisualState & ~ViewPointModel.VisualStateEnum.IsFocused;
                    _focusedViewPoint.VisualState = _focusedViewPoint.VisualState & ~ViewPointModel.VisualStateEnum.SceneHasBeenChanged;
                }
                _focusedViewPoint = value;
                if (_focusedViewPoint != null)
                {
                    _focusedViewPoint.VisualState = _focusedViewPoint.VisualState | ViewPointModel.VisualStateEnum.IsFocused;
                    _focusedViewPoint.VisualState = _focusedViewPoint.VisualState & ~ViewPointModel.VisualStateEnum.SceneHasBeenChanged;
                }
                if (FocusedViewPointChanged != null)
                {
                    FocusedViewPointChanged(_focusedViewPoint);
                }
            }
        }

        public event Action<ViewPointModel> FocusedViewPointChanged;

        /// <summary>
        /// Changes only the local IsHome flags and raises HomeViewPointChanged, without writing to
        /// the project. CreateViewPoint uses it when the loaded project already names this
        /// viewpoint as home.
        /// </summary>
        public ViewPointModel HomeViewPointLocal
        {
            set
            {
                if (_homeViewPoint == value)
                {
                    return;
                }

                if (_homeViewPoint != null)
                {
                    _homeViewPoint.IsHome = false;
                }
                _homeViewPoint = value;
                if (_homeViewPoint != null)
                {
                    _homeViewPoint.IsHome = true;
                }
                if (HomeViewPointChanged != null)
                {
                    HomeViewPointChanged(_homeViewPoint);
                }
            }
        }

        public ViewPointModel HomeViewPoint
        {
            get
            {
                return _homeViewPoint;
            }

            // Writes the home viewpoint to the project, then reads it back and compares UUIDs. On
            // a mismatch it logs, shows an error box and leaves the local home unchanged. On
            // success the preview is renewed before the local flags move.
            private set
            {
                if (_homeViewPoint == value)
                {
                    return;
                }
                // With no project loaded, the assignment is ignored.
                var project = LoadedProject.Instance;
                if (project == null)
                {
                    return;
                }

                project.Prj4_HomeViewPoint = value.PViewPoint;
                if (project.Prj4_HomeViewPoint == null || project.Prj4_HomeViewPoint.UUID != value.PViewPoint.UUID)
                {
                    Debug.LogError("Can't change home view point");
                    var name = value == null ? string.Empty : value.Name;
                    var msg = string.Format(UserText.ErrorWhileSettingHomeViepoint, name);
                    Singleton<MessageBoxWindow>.Instance.ShowError(msg);
                    return;
                }
                Singleton<ScreenshotMaker>.Instance.UpdatePreview();
                HomeViewPointLocal = value;
            }
        }

        public event Action<ViewPointModel> HomeViewPointChanged;

        /// <summary>
        /// Returns null when no viewpoint has this GUID.
        /// </summary>
        public ViewPointModel Find(string id)
        {
            ViewPointModel model = null;
            viewPoints.TryGetValue(id, out model);
            return model;
        }

        /// <summary>
        /// Fields are written directly, so neither FocusedViewPointChanged nor HomeViewPointChanged
        /// fires. Release runs first so that the models free their row views while they are still
        /// reachable.
        /// </summary>
        void Clear()
        {
            Release();
            viewPointTitles.Clear();
            viewPoints.Clear();
            filteredElements.Clear();
            multipleSelectedElements.Clear();
            _focusedViewPoint = null;
            _homeViewPoint = null;
            scrollView.scrollPosition.y = 0f;
            scrollView.areaHeight = 0f;
        }

        void Release()
        {
            foreach (var item in viewPoints)
            {
                item.Value.Release();
            }
        }

        /// <summary>
        /// Returns null for missing data, an empty GUID, a GUID that is already loaded, or any view
        /// type other than Internal. A new model takes an Order equal to the current count, so it
        /// sorts last until ReorderElements runs; it is not added to the filtered list here.
        /// </summary>
        public ViewPointModel CreateViewPoint(Project.ViewPoint pViewPoint, SViewPoint data)
        {
            if (data == null || string.IsNullOrEmpty(data.guid) || viewPoints.ContainsKey(data.guid) || data.viewType != SViewPoint.ViewType.Internal)
            {
                return null;
            }

            ViewPointModel model = new ViewPointModel(pViewPoint, data, scrollView, viewPointViewPrefab);
            model.Order = viewPoints.Count;
            var td = LoadedProject.Instance;
            if (td != null)
            {
                if (string.Equals(model.GUID, td.Prj4_HomeViewPointUUID))
                {
                    HomeViewPointLocal = model;
                }
                if (LoadedProject.IsProjectOperationEnabled(Marker.OP.E_VIEWPOINT))
                {
                    model.VisualState = model.VisualState | ViewPointModel.VisualStateEnum.IsEditable;
                }
            }

            model.action += OnViewPointAction;
            model.OnSelected += AddToMultipleSelectionGroup;
            // A rename runs the requested name through GenerateNewName, then UpdateTitle receives
            // the old name.
            model.ChangeName += (oldName, newName) =>
            {
                model.Name = GenerateNewName(newName);
                UpdateTitle(model, oldName);
            };
            // Only the focused model drives the update button, which stays blocked until that
            // model's SceneHasBeenChanged flag is set.
            model.OnVisualStateChanged += (state) =>
            {
                if (FocusedViewPoint != model)
                {
                    return;
                }
                updateViewPoint.Blocked = !state.Has(ViewPointModel.VisualStateEnum.SceneHasBeenChanged);
            };
            viewPoints.Add(model.GUID, model);
            viewPointTitles.Add(model.Name);
            return model;
        }

        /// <summary>
        /// Applies fresh data to a loaded model, moving its title in the title set when the name
        /// changes and refreshing IsEditable from the current permission. A focused model also has
        /// its SceneHasBeenChanged flag flipped. The model repaints only when its title changed or
        /// it is focused.
        /// </summary>
        public void UpdateData(SViewPoint data)
        {
            const bool needUpdateView = true;
            Debug.Log("Updated view point: " + data.name);
            ViewPointModel model;
            string key = data == null ? string.Empty : data.guid;
            // An unknown GUID is logged and the update is dropped.
            if (!viewPoints.TryGetValue(key, out model))
            {
                //serious bug!
                Debug.LogError("can't find: " + key);
                return;
            }
            bool isTitleChanged = model.Name != data.name;
            if (isTitleChanged)
            {
                // The old title must leave the set before RawData replaces it; the Name read after
                // the replacement is added back below.
                viewPointTitles.Remove(model.Name);
            }
            model.RawData = data;
            bool isThisViewPointChanged = false;
            if (isTitleChanged)
            {
                viewPointTitles.Add(model.Name);
                isThisViewPointChanged |= needUpdateView;
            }
            bool isViewPointEditable = LoadedProject.IsProjectOperationEnabled(Marker.OP.E_VIEWPOINT); 
            if (isViewPointEditable)
            {
                model.VisualState = model.VisualState | ViewPointModel.VisualStateEnum.IsEditable;
            }
            else
            {
                model.VisualState = model.VisualState & ~ViewPointModel.VisualStateEnum.IsEditable;
            }
            if (model.VisualState.Has(ViewPointModel.VisualStateEnum.IsFocused))
            {
                model.VisualState = model.VisualState ^ ViewPointModel.VisualStateEnum.SceneHasBeenChanged; //resetting marker
                isThisViewPointChanged |= needUpdateView;
            }
            if (isThisViewPointChanged)
            {
                model.Repaint();
            }
        }

        /// <summary>
        /// HideElement runs before the model leaves the dictionary, while its Order still finds it
        /// in the filtered list. Returns whether the GUID was in the dictionary; a null model
        /// returns false.
        /// </summary>
        public bool RemoveElement(ViewPointModel model)
        {
            if (model == null)
            {
                return false;
            }
            HideElement(model);
            if (FocusedViewPoint == model)
            {
                FocusedViewPoint = null;
            }
            viewPointTitles.Remove(model.Name);
            multipleSelectedElements.Remove(model.GUID);
            return viewPoints.Remove(model.GUID);
        }


        #endregion

        #region data manipulations

        /// <summary>
        /// Sorts all models by item position and then by name, numbers them 0, 1, 2 and so on as
        /// Order, and rebuilds the filtered list from the models that pass the search. For example,
        /// positions 2, 1, 1 with names C, B, A give the order A=0, B=1, C=2. Models that do not
        /// pass also free their row views.
        /// </summary>
        public void ReorderElements()
        {
            filteredElements.Clear();
            var comparer = new ViewPointComparer();
            var tempOrderedList = viewPoints.Values
                .ToArray()
                .OrderBy(model => model.RawData, comparer);
            int order = 0;
            foreach (var viewPoint in tempOrderedList)
            {
                viewPoint.Order = order++;
                if (search.PassFilter(viewPoint))
                {
                    ShowElement(viewPoint);
                }
                else
                {
                    HideElement(viewPoint);
                }
            }
        }

        /// <summary>
        /// Ignores a model whose Order is already in the filtered list.
        /// </summary>
        void ShowElement(ViewPointModel model)
        {
            if (!filteredElements.ContainsKey(model.Order))
            {
                filteredElements.Add(model.Order, model);
            }
        }

        void HideElement(ViewPointModel model)
        {
            model.Release();
            filteredElements.Remove(model.Order);
        }

        /// <summary>
        /// Orders by itemPosition, falling back to name on a tie. The name comparison is
        /// culture-sensitive, as string.CompareTo is.
        /// </summary>
        class ViewPointComparer : IComparer<SViewPoint>
        {
            public int Compare(SViewPoint x, SViewPoint y)
            {
                if (x.itemPosition == y.itemPosition)
                {
                    return x.name.CompareTo(y.name);
                }
                return x.itemPosition.CompareTo(y.itemPosition);
            }
        }

        #endregion

        #region visual state

        enum VisualStateEnum
        {
            None = -1,
            CommonView = 0,
            DeleteView,
        }

        /// <summary>
        /// Assigning the current mode does nothing, so Open's CommonView assignment resets the
        /// selection only when leaving delete mode. None has no case.
        /// </summary>
        VisualStateEnum VisualState
        {
            get
            {
                return _visualState;
            }
            set
            {
                if (_visualState == value)
                {
                    return;
                }
                _visualState = value;
                switch (_visualState)
                {
                    case VisualStateEnum.DeleteView:
                        ShowDeleteView();
                        break;
                    case VisualStateEnum.CommonView:
                        ShowCommonView();
                        break;
                }
            }
        }

        /// <summary>
        /// Leaving delete mode removes selection mode and delete marks from every model and empties
        /// the selection set.
        /// </summary>
        void ShowCommonView()
        {
            filtersToolbar.IsVisible = true;
            deleteModeToolbar.IsVisible = false;
            foreach (var viewPoint in viewPoints.Values)
            {
                viewPoint.VisualState = viewPoint.VisualState & ~ViewPointModel.VisualStateEnum.IsInSelectionMode;
                viewPoint.VisualState = viewPoint.VisualState & ~ViewPointModel.VisualStateEnum.HasBeenMarkedToDelete;
            }
            multipleSelectedElements.Clear();
            UpdateActionToolBar();
        }

        /// <summary>
        /// Puts every model into selection mode, filtered or not. Existing marks and the selection
        /// set are left as they are.
        /// </summary>
        void ShowDeleteView()
        {
            filtersToolbar.IsVisible = false;
            deleteModeToolbar.IsVisible = true;
            foreach (var viewPoint in viewPoints)
            {
                viewPoint.Value.VisualState = viewPoint.Value.VisualState | ViewPointModel.VisualStateEnum.IsInSelectionMode;
            }
            UpdateActionToolBar();
        }

        /// <summary>
        /// True only when the right panel is expanded and showing this panel; Refresh draws nothing
        /// otherwise.
        /// </summary>
        public bool IsPanelVisible
        {
            get
            {
                return !Singleton<RightPanel>.Instance.Minimized && Singleton<RightPanel>.Instance.Child == this;
            }
        }

        #endregion


        void UpdateActionToolBar(ViewPointModel p)
        {
            UpdateActionToolBar();
        }

        /// <summary>
        /// Add and delete are passive outside common mode or without the viewpoint permission.
        /// Make-home is passive with no focus or when the focused viewpoint is already home; update
        /// is passive with no focus or when the focused viewpoint is original. Otherwise both
        /// follow isActionBlocked, so a focused, editable, non-home viewpoint in common mode with
        /// access leaves make-home active. Update is also blocked until the focused scene has
        /// changed.
        /// </summary>
        void UpdateActionToolBar()
        {
            bool noAccess = !LoadedProject.IsProjectOperationEnabled(Marker.OP.E_VIEWPOINT);

            bool isActionBlocked = VisualState != VisualStateEnum.CommonView;
            isActionBlocked |= (FocusedViewPoint != null && !FocusedViewPoint.VisualState.Has(ViewPointModel.VisualStateEnum.IsEditable));
            isActionBlocked |= noAccess;

            addViewPoint.Passive = VisualState != VisualStateEnum.CommonView || noAccess;
            makeHomeViewPoint.Passive = FocusedViewPoint == null || FocusedViewPoint.IsHome ? true : isActionBlocked;
            updateViewPoint.Passive = FocusedViewPoint == null || FocusedViewPoint.IsOriginal ? true : isActionBlocked;
            updateViewPoint.Blocked = FocusedViewPoint == null || !FocusedViewPoint.VisualState.Has(ViewPointModel.VisualStateEnum.SceneHasBeenChanged);

            deleteViewPoint.Passive = VisualState != VisualStateEnum.CommonView || noAccess;
        }

        /// <summary>
        /// All checks are skipped while the panel's holder is hidden or no viewpoints are loaded.
        /// </summary>
        void Update()
        {
            if (!iGUIHelper.IsVisible(Holder) || !AreViewPointsPresent)
            {
                return;
            }
            CheckCameraPosition();
            CheckSectionCut();
            CheckCategoryVisibility();
            CheckFlyMode();
            CheckSheet();
            CheckScrollPosition();
            CheckKeys();
        }

        #region scroll position tracking

        /// <summary>
        /// The scroll position is sampled every 0.1 s of frame time, and rows are redrawn only once
        /// it has moved at least 2 units since the last redraw.
        /// </summary>
        const float checkScrollInterval = 0.1f;
        float scrollCurrentTime;
        /// <summary>
        /// Because this starts at -1, a scroll position of 0 is within 2 of it, so the first check
        /// at the top does not redraw.
        /// </summary>
        float previousScrollPosition = -1;
        void CheckScrollPosition()
        {
            scrollCurrentTime -= Time.deltaTime;
            if (scrollCurrentTime > 0)
            {
                return;
            }
            scrollCurrentTime = checkScrollInterval;
            if (Math.Abs(previousScrollPosition - scrollView.scrollPosition.y) < 2)
            {
                return;
            }
            previousScrollPosition = scrollView.scrollPosition.y;
            Refresh();
        }

        /// <summary>
        /// Margin kept above the visible top so that rows just out of view stay drawn.
        /// </summary>
        const float gapY = 96;
        /// <summary>
        /// Each filtered row is 48 units tall. A row is drawn at its y when it overlaps a window
        /// running from 96 above the scroll position to 288 past the viewport height beyond that
        /// start, and it is released otherwise. If the window reaches more than 192 past the
        /// content end, it is shifted up by the excess. For example, 3 rows (144 high), scroll 0
        /// and a 200-high viewport give a window of -96 to 392 with an excess of 56, shifted to
        /// -152 to 336, so all three rows draw.
        /// </summary>
        public void Refresh(float scrollPosition)
        {
            if (!IsPanelVisible)
            {
                return;
            }
            SetDefaultEmptyMessage();
            float totalHeight = 48f * filteredElements.Count;

            float yFrom = scrollPosition - gapY;
            float yTo = yFrom + scrollView.rect.height + 288f;
            float emptyBottomSpaceSize = yTo - 192f - totalHeight;
            if (emptyBottomSpaceSize > 0)
            {
                yFrom = yFrom - emptyBottomSpaceSize;
                yTo = yTo - emptyBottomSpaceSize;
            }
            float y = 0;
            foreach (var item in filteredElements)
            {
                float beforeY = y;
                y += 48f;
                var model = item.Value;
                // A row is skipped only when it ends above the window or starts below it, so rows
                // straddling an edge still draw.
                if ((y < yFrom) || (beforeY > yTo))
                {
                    model.Release();
                    continue;
                }
                model.Repaint(beforeY);
            }
            // The content height covers every filtered row, released ones included, so the
            // scrollbar spans the whole filtered list.
            scrollView.areaHeight = y;
            scrollView.refreshRect();
        }

        public void Refresh()
        {
            Refresh(scrollView.scrollPosition.y);
        }
        #endregion
    }
}
