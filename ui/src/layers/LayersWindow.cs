/*
 * Panel that lists scene layers and, under each, the objects belonging to it, drawing only the
 * rows near the scroll position from pooled prefabs. Loading runs as a coroutine: GetItems wraps
 * each layer and groups scene objects by layer. innerState (dirty, loading, loaded) stops
 * StartLoadingObjects from rebuilding until a scene load or close marks the data dirty again. A
 * composite filter joins a text request with the ObjectFilters discipline panel. A filter change,
 * scroll movement or finished load redraws the visible window through SynchronizeVisibleItems, and
 * EstimateToolBarState makes toolbar buttons passive when they would have no effect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using iGUI;
using ui;
using ui.common;
using ui.screens;
using UnityEngine;
using vim;
using TextureAnimation = ui.common.TextureAnimation;

namespace layers
{
    public class LayersWindow : ui.screens.PanelChild
    {
        /// <summary>
        /// The shared instance is held by aux.Singleton.
        /// </summary>
        public static LayersWindow Instance { get { return aux.Singleton<LayersWindow>.Instance; } }
        private enum InnerState
        {
            loading,
            loaded,
            dirty
        }

        public ToggleButton filters;
        public iGUIElement filtersBackground;
        public Element makeVisibleAll;
        public Element hideAll;
        public Element transparencyOffAll;
        public Element transparencyOnAll;
        public ObjectFilters objectsFilters;
        public Element closeWindowButton;
        public TextureAnimation progressAnimation;

        public ItemElement nestedItemPrefab;
        public LayerElement layerPrefab;
        public iGUIElement scrollViewHolder;
        public iGUIScrollViewExtented scrollView;

        [SerializeField] private SimpleFilterViewImpl objectsFilterView;

        private iGUIElement holder;
        
        private iGUIElement progressAnimationHolder;
        
        private LayerObjectsFilterRequest filterRequest;
        
        /// <summary>
        /// Combines every connected request, and its PassFilter decides which layers and objects
        /// are listed.
        /// </summary>
        private FilterImpl<CategoryItem> filter = new FilterImpl<CategoryItem>();
        /// <summary>
        /// Layer wrappers sorted by title, with the rooms layer left out.
        /// </summary>
        private List<CategoryItem> layers = new List<CategoryItem>();
        /// <summary>
        /// Object wrappers grouped by the ID of their layer wrapper, each list sorted by title once
        /// loading ends.
        /// </summary>
        private Dictionary<Guid, List<CategoryItemWrapper>> itemsByParentID = new Dictionary<Guid, List<CategoryItemWrapper>>();

        /// <summary>
        /// The running build coroutine, kept so a rebuild or scene close can stop it; it is set to
        /// null once a build completes.
        /// </summary>
        private IEnumerator enumerator;

        private const float checkDtime = 0.1f;
        /// <summary>
        /// Countdown to the next scroll check in Update.
        /// </summary>
        private float checkDtimeLeft;

        /// <summary>
        /// Starts at -1 so the first check in Update normally sees a change and populates the list.
        /// </summary>
        private float previousScrollPosition = -1.0f;
        
        private InnerState innerState = InnerState.dirty;

        private Guid selectedItemID = Guid.Empty;

        private const float minVerticalSpace = 0.0f;
        private const float toolBarHeight = 144.0f;
        /// <summary>
        /// Height of one row, also used to place rows and to size the scroll area.
        /// </summary>
        private const float itemHeight = 48.0f;
        
        /// <summary>
        /// Number of rows spawned at once, recomputed in Awake from the screen height.
        /// </summary>
        private int maxItemCount = 30;

        /// <summary>
        /// Returns the live child list of the first layer whose CategoryID equals layerID. It
        /// returns a new empty list when no such layer exists or that layer has no objects.
        /// </summary>
        public List<CategoryItemWrapper> GetItemsForLayer(int layerID)
        {
            foreach (CategoryItem item in layers)
            {
                if(item.CategoryID != layerID) continue;
                if(itemsByParentID.ContainsKey(item.ID)) return itemsByParentID[item.ID];
                break;
            }
            return new List<CategoryItemWrapper>();
        }

        public bool HasSelectedItem()
        {
            return selectedItemID != Guid.Empty;
        }

        /// <summary>
        /// Clears the highlight (unless the tooltip is active) and restores transparency only when
        /// an item was selected, because selecting one highlights it and makes other objects
        /// transparent.
        /// </summary>
        public override void Hide()
        {
            base.Hide();

            if (HasSelectedItem())
            {
                if (!ToolTip.Instance.IsActive)
                    ToolTip.Instance.BacklightObject(null, false);

                LayerItemsTransparator.RestoreTransparency();
            }
        }

        public override void Minimize()
        {
            // Collapses the window to 256 units by hiding the discipline panel.
            if (objectsFilters != null)
            {
                objectsFilters.ToggleVisibility(false);
                holder.positionAndSize.width = 256;
            }
        }

        public override void Open()
        {
            // Widens the window back to 512 units only when the filters toggle is on.
            if (objectsFilters != null && filters.CurrentState == 1)
            {
                objectsFilters.ToggleVisibility(true);
                holder.positionAndSize.width = 512;
            }
        }
        
        void OnCloseButton()
        {
            ToolTip.Instance.IsActive = false;
            ToolTip.Instance.BacklightObject(null, false);
            FireClosed();

            if (!ToolTip.Instance.IsActive)
                ToolTip.Instance.BacklightObject(null, false);

            LayerItemsTransparator.RestoreTransparency();
        }

        protected override void Awake()
        {
            holder = GetComponent<iGUIContainer>();
            
            innerState = InnerState.dirty;

            base.Awake();

            // Covers the screen with ten spare rows; for example, a 1080-unit screen gives 10 + 22
            // = 32.
            maxItemCount = 10 + (int) (UnityHelpers.ui3ScreenHeight / itemHeight);

            // Pools 30 object rows and 10 layer rows up front.
            if (nestedItemPrefab != null)
                nestedItemPrefab.CreatePool(30);

            if (layerPrefab != null)
                layerPrefab.CreatePool(10);

            if (closeWindowButton != null)
                closeWindowButton.clickCallback += OnCloseButton;

            Singleton<SceneLoader>.Instance.SceneClosed += OnSceneClosed;
            Singleton<SceneLoader>.Instance.SceneLoaded += OnSceneLoaded;
            
            // Any change to layer states refreshes which toolbar buttons are passive.
            Singleton<LayersTable>.Instance.StatesChanged += states =>
                                                             {
                                                                 EstimateToolBarState();
                                                             };
            
            if (makeVisibleAll != null)
                makeVisibleAll.clickCallback += () => OnMakeVisibleAll(true);

            if (hideAll != null)
                hideAll.clickCallback += () => OnMakeVisibleAll(false);

            if (transparencyOnAll != null)
                transparencyOnAll.clickCallback += () => OnMakeTransparentAll(true);

            if (transparencyOffAll != null)
                transparencyOffAll.clickCallback += () => OnMakeTransparentAll(false);

            if (filters != null)
                filters.clickCallback += FiltersOnClickCallback;

            // The text request and the discipline panel both feed the same composite filter.
            if (objectsFilterView != null)
            {
                filterRequest = new LayerObjectsFilterRequest(objectsFilterView, 0);
                filter.ConnectRequest(filterRequest);
            }
            if (objectsFilters != null)
            {
                filter.ConnectRequest(objectsFilters);
                // Besides filtering the list, discipline changes also switch layer visibility in
                // the scene.
                objectsFilters.OnFilterValueChanged += ObjectsFiltersOnOnFilterValueChanged;
            }


            // Any filter change redraws the visible rows.
            filter.OnFilterChanged += () => SynchronizeVisibleItems();

            if (progressAnimation != null)
                progressAnimationHolder = progressAnimation.GetComponent<iGUIElement>();
        }

        /// <summary>
        /// Runs over all layers, not only filtered ones. A layer whose discipline matches is shown
        /// and the others are hidden, with SetVisibility called only where the state differs.
        /// Example: with only Mechanical (4) active, a Discipline 4 layer is shown and a Discipline
        /// 1 layer is hidden.
        /// </summary>
        private void ObjectsFiltersOnOnFilterValueChanged()
        {
            foreach (CategoryItem item in layers)
            {
                bool match = objectsFilters.MatchFilter(item);
                
                bool isVisible = LayersTable.Instance.IsVisibile(item.CategoryID);
                if(isVisible!=match)
                    LayersTable.Instance.SetVisibility(item.CategoryID, match, true);
            }
        }

        /// <summary>
        /// State 1 means the toggle is on: the background and discipline panel appear and the
        /// window widens from 256 to 512.
        /// </summary>
        private void FiltersOnClickCallback()
        {
            filters.Toggle();
            if (filtersBackground != null)
                filtersBackground.setEnabled(filters.CurrentState == 1);

            if (objectsFilters != null)
            {
                objectsFilters.ToggleVisibility(filters.CurrentState == 1);
                holder.setWidth(filters.CurrentState != 1 ? 256 : 512);                
            }
        }

        /// <summary>
        /// Only layers passing the current filter are changed.
        /// </summary>
        private void OnMakeVisibleAll(bool state)
        {
            foreach (CategoryItem item in layers)
            {
                if(!filter.PassFilter(item))continue;
                LayersTable.Instance.SetVisibility(item.CategoryID,state, true);
            }
        }

        private void OnMakeTransparentAll(bool state)
        {
            foreach (CategoryItem item in layers)
            {
                if(!filter.PassFilter(item))continue;
                // Turning transparency on means setting opaque to false.
                LayersTable.Instance.SetOpaque(item.CategoryID, !state, true);
            }
        }

        /// <summary>
        /// Counts visibility and transparency over the filtered layers and marks a button passive
        /// when pressing it would change nothing.
        /// </summary>
        private void EstimateToolBarState()
        {
            int totalCount = 0;
            int visibleCount = 0;
            int transparentCount = 0;

            foreach (CategoryItem item in layers)
            {
                if(!filter.PassFilter(item))continue;
                ++totalCount;

                var visibility = LayersTable.Instance.IsVisibile(item.CategoryID);
                if (visibility)
                    ++visibleCount;

                bool transparency = LayersTable.Instance.IsTransparent(item.CategoryID);
                if (transparency)
                    ++transparentCount;
            }

            bool makeVisibleAllPassive = true;
            bool hideAllPassive = true;
            bool transparencyOnAllPassive = true;
            bool transparencyOffAllPassive = true;
        

            // If all layers are visible, make-visible-all goes passive. If none are visible,
            // hide-all and both transparency buttons go passive. With zero filtered layers both
            // counts are 0, so only make-visible-all goes passive.
            if (visibleCount == totalCount)
            {
                makeVisibleAllPassive = false;
            }
            else if (visibleCount == 0)
            {
                hideAllPassive = false;
                transparencyOnAllPassive = false;
                transparencyOffAllPassive = false;
            }

            // This applies only when something is visible. If every filtered layer is transparent,
            // transparency-on goes passive; if none is, transparency-off does.
            if (visibleCount != 0)
            {
                if (transparentCount == totalCount)
                {
                    transparencyOnAllPassive = false;
                }
                else if(transparentCount == 0)
                {
                    transparencyOffAllPassive = false;
                }
            }

            // Each local is true while its button should stay usable, hence the negation.
            makeVisibleAll.Passive = !makeVisibleAllPassive;
            hideAll.Passive = !hideAllPassive;
            transparencyOnAll.Passive = !transparencyOnAllPassive;
            transparencyOffAll.Passive = !transparencyOffAllPassive;
        }

        void OnDestroy()
        {
            // Skips cleanup if the loader is gone; otherwise detaches the scene loader handlers.
            if (Singleton<SceneLoader>.Instance == null) return;
            Singleton<SceneLoader>.Instance.SceneClosed -= OnSceneClosed;
            Singleton<SceneLoader>.Instance.SceneLoaded -= OnSceneLoaded;
        }

        public void StartLoadingObjects()
        {
            // Only a dirty window starts a build. Calls made while loading or after loading do
            // nothing until a scene event marks the data dirty.
            if (innerState != InnerState.dirty) return;

            innerState = InnerState.loading;
            EstimateToolBarState();
            UpdateListView();
        }

        private void OnSceneLoaded(string sceneName)
        {
            // Marks the data stale, so the next StartLoadingObjects rebuilds the list.
            innerState = InnerState.dirty;
        }

        /// <summary>
        /// Stops any build in progress and drops all rows and data, so nothing still refers to the
        /// closed scene.
        /// </summary>
        private void OnSceneClosed(string sceneName)
        {
            if (enumerator != null)
                StopCoroutine(enumerator);

            Visible = false;
            RecycleAll();

            layers.Clear();
            itemsByParentID.Clear();

            innerState = InnerState.dirty;
        }

        void SetLoadingEmptyMessage()
        {
            if(scrollView!=null)
                scrollView.NoElementsMessage = "Loading objects. Please wait...";
        }

        void SetDefaultEmptyMessage()
        {
            if (scrollView != null)
                scrollView.NoElementsMessage = UserText.NoMatchesFound;
        }

        void ActivateProgressIndicator()
        {
            SetLoadingEmptyMessage();
            if (!progressAnimation)
                return;
            progressAnimationHolder.enabled = true;
            progressAnimation.Play();
        }

        void DeactivateProgressIndicator()
        {
            SetDefaultEmptyMessage();
            if (!progressAnimation)
                return;
            progressAnimation.Stop();
            progressAnimationHolder.enabled = false;
        }

        /// <summary>
        /// Layer states hold references to layer rows, so those references are cleared before the
        /// layer rows return to the pool.
        /// </summary>
        void RecycleAll()
        {
            nestedItemPrefab.RecycleAll();
            if (LayersTable.Instance && LayersTable.Instance.layersStates != null)
            {
                foreach (var state in LayersTable.Instance.layersStates)
                {
                    state.View = null;
                }
            }
            layerPrefab.RecycleAll();
        }

        /// <summary>
        /// Restarts the build from scratch, stopping any build still running.
        /// </summary>
        public void UpdateListView()
        {
            if(enumerator != null)
                StopCoroutine(enumerator);

            enumerator = BuildList();
            ActivateProgressIndicator();
            StartCoroutine(enumerator);
        }

        /// <summary>
        /// Clears old rows and data, then passes each progress value from GetItems through to
        /// Unity, which resumes the coroutine on a later frame. On completion it hides the spinner,
        /// marks the data loaded and refreshes the toolbar.
        /// </summary>
        IEnumerator BuildList()
        {
            RecycleAll();
            layers.Clear();
            itemsByParentID.Clear();

            IEnumerator localEnumerator = GetItems();
            while (localEnumerator.MoveNext())
            {
                yield return localEnumerator.Current;
            }

            DeactivateProgressIndicator();
            
            enumerator = null;

            innerState = InnerState.loaded;
            EstimateToolBarState();
        }

        IEnumerator GetItems()
        {
            float progress = 0.0f;

            Debug.Log(String.Format("Layers count: {0} Objects Count: {1}",LayersTable.Instance.layersStates.Count,SceneBuilder2.Instance.GetLayersObjectCount() ));
            // Each layer and each object adds one step, so progress rises toward 1; for example, 5
            // layers and 95 objects give steps of 0.01.
            float step = 1.0f / (LayersTable.Instance.layersStates.Count + SceneBuilder2.Instance.GetLayersObjectCount());

            int roomsLayerID = LayersTable.Instance.GetRoomsLayerID();

            for (int i = 0; i < LayersTable.Instance.layersStates.Count; ++i)
            {
                LayersTable.LayerState layer = LayersTable.Instance.layersStates[i];
                // The rooms layer is never listed.
                if(layer.Id==roomsLayerID) continue;

                CategoryLayerWrapper layerWrapper = new CategoryLayerWrapper(layer);
                layerWrapper.LayerPrefab = layerPrefab;
                layers.Add(layerWrapper);

                yield return progress += step;
            }

            // Layers are sorted and drawn before objects load, so layer rows appear while the
            // object loop is still running.
            layers.Sort((l1, l2) =>
            {
                return l1.Title.CompareTo(l2.Title);
            });

            SynchronizeVisibleItems();

            List<SceneBuilder2.ObjectColliderMem> objects = SceneBuilder2.Instance.GetAllObjects();

            // When any semantic types exist, objects are matched to layers by semanticType;
            // otherwise by objectType.
            bool asSemantic = SceneBuilder2.Instance.ExistSemanticTypes();

            Func<SceneBuilder2.ObjectColliderMem, bool, int> getType = (obj, isSemantic) => isSemantic
                                                                                    ? obj.def.semanticType
                                                                                    : (int) obj.def.objectType;
            int objectCounter = 0;
            foreach (SceneBuilder2.ObjectColliderMem obj in objects)
            {
                int type = getType(obj, asSemantic);
                if(type == roomsLayerID) continue;

                CategoryLayerWrapper itemsLayer = null;
                // Searches linearly for the layer with that CategoryID; objects whose type matches
                // no layer are dropped.
                foreach (CategoryItem layerItem in layers)
                {
                    if (layerItem.CategoryID != type) continue;
                    itemsLayer = layerItem as CategoryLayerWrapper;
                    break;
                }
                if (itemsLayer == null) continue;

                CategoryItemWrapper item = new CategoryItemWrapper(obj, itemsLayer);
                item.ItemPrefab = nestedItemPrefab;
                item.OnSelect += OnItemSelected;
                item.OnTeleport += LayerItemTeleporter.Teleport;

                if (!itemsByParentID.ContainsKey(itemsLayer.ID))
                    itemsByParentID.Add(itemsLayer.ID, new List<CategoryItemWrapper>());
            
                itemsByParentID[itemsLayer.ID].Add(item);

                ++objectCounter;
                progress += step;
                // Yields once every 30 objects to spread the work over frames.
                if (objectCounter % 30 == 0) yield return progress;
            }

            // Children are sorted only after all have been collected; the list is then redrawn
            // with them.
            foreach (CategoryItem item in layers)
            {
                if (itemsByParentID.ContainsKey(item.ID))
                    itemsByParentID[item.ID].Sort((l1, l2) =>
                                                  {
                                                      return l1.Title.CompareTo(l2.Title);
                                                  });   

            }

            SynchronizeVisibleItems();
        }

        /// <summary>
        /// Selecting a different item first unselects the previous one. Items that are not rooms
        /// are then highlighted, and the rest of the scene is made transparent.
        /// </summary>
        void OnItemSelected(ItemElement item)
        {
            if (item.Id != selectedItemID)
            {
                UnselectCurrentItem();
                selectedItemID = item.Id;
            }

            if(!item.IsRoom)
            {
                ToolTip.Instance.BacklightObject(item.ObjectLink, false);
                LayerItemsTransparator.MakeAllObjectsTransparent();
            }
        }

        
        /// <summary>
        /// The previous item is unselected only if it appears in the current filtered list; the
        /// stored ID is cleared either way.
        /// </summary>
        public void UnselectCurrentItem()
        { 
            List<CategoryItem> items = GetFilteredItems();

            foreach (CategoryItem item in items)
            {
                if (item.ID != selectedItemID) continue;

                ItemElement mem = ((CategoryItemWrapper) item).GetItem();
                if (mem != null)
                    mem.Unselect();
                break;
            }
            selectedItemID = Guid.Empty;
        }
        
        void Update()
        {
            // Scroll checks run at most every 0.1 s and redraw only when the vertical offset has
            // moved.
            checkDtimeLeft -= Time.deltaTime;
            if (!(checkDtimeLeft <= 0)) return;
            checkDtimeLeft = checkDtime;

            if (Math.Abs(previousScrollPosition - scrollView.scrollPosition.y) < Mathf.Epsilon) return;
            
            previousScrollPosition = scrollView.scrollPosition.y;

            SynchronizeVisibleItems();
        }

        /// <summary>
        /// Recycles every row, then spawns only a window of the filtered list. The window starts
        /// ten rows (480 units) above the scroll offset and spans up to maxItemCount rows. Example:
        /// offset 1440 gives floor(960 / 48) = 20, so with 100 items and 32 rows, items 20 to 51
        /// are placed from y = 960.
        /// </summary>
        private void SynchronizeVisibleItems()
        {
            float scrollPosition = scrollView.scrollPosition.y;

            RecycleAll();
            List<CategoryItem> data = GetFilteredItems();

            int minID = Convert.ToInt32(Mathf.Floor((scrollPosition - 480) / itemHeight));
            minID = Mathf.Clamp(minID, 0, data.Count);
            // Keeps the range within the list; for example, minID 90 with 100 items gives 10 rows.
            int maxID = (minID + maxItemCount <= data.Count) ? maxItemCount : data.Count - minID;
            var dataToSpawn = data.GetRange(minID, maxID);

            float from = minID*itemHeight;
            foreach (CategoryItem item in dataToSpawn)
            {
                // The selected item is spawned in its selected state.
                item.Spawn(scrollView.transform, from, selectedItemID == item.ID);
                from += itemHeight;
            }

            AdoptScrollViewHeight(data.Count);
        }

        /// <summary>
        /// Lists each layer that passes the filter. With a non-empty text request, matching objects
        /// follow their layer, and a layer that failed the filter is still added once ahead of its
        /// first matching object.
        /// </summary>
        private List<CategoryItem> GetFilteredItems()
        {
            List<CategoryItem> result = new List<CategoryItem>();
            bool objectFilterIsEmpty = string.IsNullOrEmpty(filterRequest.StringRequest);

            foreach (CategoryItem item in layers)
            {
                bool addedAsLayer = false;
                if (filter.PassFilter(item))
                {
                    result.Add(item);
                    addedAsLayer = true;
                }

                if(objectFilterIsEmpty) continue;
                
                if (!itemsByParentID.ContainsKey(item.ID)) continue;
                
                bool addLayer = !addedAsLayer;

                foreach (CategoryItemWrapper child in itemsByParentID[item.ID])
                {
                    if (!filter.PassFilter(child)) continue;
                    if (addLayer)
                    {
                        result.Add(item);
                        addLayer = false;
                    }
                    result.Add(child);
                }
            }
            return result;
        }

        private void AdoptScrollViewHeight(int itemCount)
        {
            if (scrollViewHolder == null) return;

            // An empty list is sized as one row.
            itemCount = (itemCount == 0) ? 1 : itemCount;

            var holderHeight = 0.0f;
            float listHeight = itemCount * itemHeight;
            // holderHeight is 0 and listHeight is at least 48, so the area is always listHeight -
            // 1, for example 479 for 10 rows.
            scrollView.areaHeight = (listHeight > holderHeight) ? listHeight-1 : 0;

            scrollViewHolder.refreshRect();
        }
    }

}
