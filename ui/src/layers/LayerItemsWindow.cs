/*
 * Right-panel window that lists either the objects of one layer or the rooms of one level, with
 * text filtering, sorting and selection tied to the 3D scene. UpdateListView starts a coroutine
 * that clears the list, wraps each collider object in a CategoryItemWrapper, yields every 30
 * objects while a progress animation plays, sorts, and then runs an optional callback. Only a band
 * of rows around the scroll position is spawned, from a pooled prefab. SynchronizeVisibleItems
 * rebuilds that band after filtering, sorting, selection and, polled from Update, scrolling.
 * Selection is kept as an item ID so it survives row recycling. Selecting an object highlights it
 * and turns scene objects transparent until it is unselected or the window closes.
 */
namespace layers
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    using UnityEngine;

    using aux;

    using iGUI;

    using ui;
    using ui.common;
    using TextureAnimation = ui.common.TextureAnimation;

    using Daltalia.Localization;

    using C = SceneBuilder2.ObjectColliderMem;

    public class LayerItemsWindow : ui.screens.PanelChild
    {
        public static LayerItemsWindow Instance { get { return aux.Singleton<LayerItemsWindow>.Instance; } }
        # region Assigned in Inspector

        public ExpandableComboBox sortingComboBox;
        public Element returnToLayerWindowButton;
        public Element closeWindowButton;
        public iGUIScrollViewExtented scrollView;
        public iGUIElement scrollViewHolder;
        public TextureAnimation progressAnimation;
        public Element LayerName;
        public ItemElement itemPrefab;
        public iGUILabel windowTitle;

        #endregion

        private iGUIElement progressAnimationHolder;

        #region Predefined Sizes

        /// <summary>
        /// Added to the rows' total height when AdoptScrollViewHeight sizes the holder.
        /// </summary>
        private const float toolBarHeight = 192f;
        /// <summary>
        /// Every row is assumed to be exactly this tall. Scroll offsets, the visible range and
        /// content height are all found by multiplying or dividing by it.
        /// </summary>
        private const float itemHeight = 48f;

        /// <summary>
        /// The layer or level now listed. SelectItem compares it with a clicked object's layer to
        /// decide whether the list must be reloaded.
        /// </summary>
        private int activeLayerID = 0;

        #endregion

        /// <summary>
        /// The full, unfiltered list. It is sorted in place, and the filter is applied to it on
        /// every refresh of the visible rows.
        /// </summary>
        private List<CategoryItemWrapper> layerItems = new List<CategoryItemWrapper>();

        private FilterImpl<CategoryItemWrapper> filter = new FilterImpl<CategoryItemWrapper>();

        [SerializeField]
        private SimpleFilterViewImpl objectsFilterView;

        /// <summary>
        /// Overwritten in Awake from the screen height; it caps how many rows are spawned at once.
        /// </summary>
        private int maxItemCount = 30;

        /// <summary>
        /// Guid.Empty means nothing is selected. An ID is kept instead of a row element because
        /// rows are recycled.
        /// </summary>
        private Guid selectedItemID = Guid.Empty;
        /// <summary>
        /// Chooses the data source in GetItems, the window OnReturn goes back to, and the wording
        /// of the empty-list message.
        /// </summary>
        private Mode currentMode = Mode.ItemsView;
        private const string loadingMessage = "Loading objects. Please wait...";
        private const string noCollisions = "Optimization settings for this project don't allow working with objects' info (collisions are disabled)";

        private iGUIElement parentHolder;

        /// <summary>
        /// Kept so that a new build can stop the one still running.
        /// </summary>
        private Coroutine buildCoroutine;

        private Area cbSortHolder;

        public bool HasSelectedItem() { return selectedItemID != Guid.Empty; }

        private const float minVerticalSpace = 0f;

        #region Events

        public enum Mode
        {
            RoomsView, ItemsView
        };

        #endregion

        public override void Minimize()
        {
        }

        public override void Open()
        {
        }

        #region Event Handlers

        /// <summary>
        /// Cleanup runs before FireClosed notifies listeners.
        /// </summary>
        private void OnClose()
        {
            BeforeClose();
            this.FireClosed();
        }

        /// <summary>
        /// Clears the filter text and all pooled rows. It removes the highlight unless the tooltip
        /// is active, and restores the transparency saved when an object was selected.
        /// </summary>
        private void BeforeClose()
        {
            this.objectsFilterView.TextField.Value = string.Empty;
            ClearAllItems();

            if (!Singleton<ToolTip>.Instance.IsActive)
            {
                Singleton<ToolTip>.Instance.BacklightObject(null, false);
            }

            LayerItemsTransparator.RestoreTransparency();
        }

        /// <summary>
        /// Deactivates the tooltip and hides the room overlays if they are showing, then hides the
        /// panel.
        /// </summary>
        public override void Hide()
        {
            Singleton<ToolTip>.Instance.IsActive = false;
            if (Singleton<RoomsManager>.Instance.isActiveAndEnabled)
            {
                Singleton<RoomsManager>.Instance.Hide();
            }

            base.Hide();
        }

        #endregion

        # region MonoBehaviour's methods

        protected override void Awake()
        {
            base.Awake();
            this.cbSortHolder = this.sortingComboBox.GetComponent<Area>();
            // Example: on a 960-unit screen, 960 / 48 = 20, so 10 + 20 = 30 rows are spawned at
            // most.
            this.maxItemCount = 10 + (int)(UnityHelpers.ui3ScreenHeight / itemHeight);
            this.parentHolder = base.gameObject.transform.parent.GetComponent<iGUIContainer>();
            if (itemPrefab != null)
            {
                itemPrefab.CreatePool(30);
            }

            // Applies the current collisions state at once, then follows later changes.
            AreCollisionsPresentChanged(Singleton<FeaturesHlp>.Instance.AreCollisionsPresent);
            Singleton<FeaturesHlp>.Instance.AreCollisionsPresentChanged += this.AreCollisionsPresentChanged;
            Singleton<SceneLoader>.Instance.SceneLoaded += this.OnSceneLoaded;

            if (this.closeWindowButton != null)
            {
                this.closeWindowButton.clickCallback += this.OnClose;
            }
            if (this.returnToLayerWindowButton != null)
            {
                this.returnToLayerWindowButton.clickCallback += this.OnReturn;
            }

            if (this.progressAnimation != null)
            {
                this.progressAnimationHolder = progressAnimation.GetComponent<iGUIElement>();
            }

            if (this.objectsFilterView != null)
            {
                // Any change to the filter text spawns the visible rows again.
                this.filter.ConnectRequest(new LayerItemsFilterRequest(this.objectsFilterView, 0));
                this.filter.OnFilterChanged += () => SynchronizeVisibleItems();
            }
        }

        private void Start()
        {
            if (this.sortingComboBox != null)
            {
                this.sortingComboBox.Items.OnSelectedItemChanged += this.OnSelectedSortingStrategyChanged;
                // The filter text field is passive while the sort dropdown is expanded.
                this.sortingComboBox.OnExpandedChanged += b => objectsFilterView.TextField.passive = b;
                this.sortingComboBox.Items.SelectedItemId = 0;
            }

            Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged += () => RefreshLabel();
        }

        #region Event handlers

        private void OnSelectedSortingStrategyChanged(RadioGroupItem obj)
        {
            // Id 1 sorts by Number and any other id sorts by Title, using culture-invariant string
            // comparison. Number is compared as text, so "10" comes before "9".
            if (obj.Id == 1) //"Sort by ID"
            {
                this.layerItems.Sort((l1, l2) => string.Compare(l1.Number, l2.Number, StringComparison.InvariantCulture));
            }
            else
            {
                this.layerItems.Sort((l1, l2) => string.Compare(l1.Title, l2.Title, StringComparison.InvariantCulture));
            }

            this.SynchronizeVisibleItems();
        }

        /// <summary>
        /// Goes back to the window this list was opened from: LayersWindow in items mode,
        /// RoomsWindow in rooms mode.
        /// </summary>
        private void OnReturn()
        {
            BeforeClose();

            if (this.currentMode == Mode.ItemsView)
            {
                Singleton<ui.screens.RightPanel>.Instance.Child = Singleton<LayersWindow>.Instance;
            }
            else
            {
                Singleton<ui.screens.RightPanel>.Instance.Child = Singleton<RoomsWindow>.Instance;
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// The loading message is set even when no animation is assigned.
        /// </summary>
        private void ActivateProgressIndicator()
        {
            SetLoadingEmptyMessage();

            if (!progressAnimation)
            {
                return;
            }

            this.progressAnimationHolder.enabled = true;
            this.progressAnimation.Play();
        }

        private void DeactivateProgressIndicator()
        {
            SetDefaultEmptyMessage();

            if (!progressAnimation)
            {
                return;
            }

            this.progressAnimation.Stop();
            this.progressAnimationHolder.enabled = false;
        }

        /// <summary>
        /// Stacks the scroll view's items top-down with no spacing. Content height is the total
        /// minus 1: three 48-unit rows give y = 144 and an area of 143, and no rows give 0.
        /// </summary>
        private void ArrangeItems(iGUIScrollView scrollView)
        {
            const float spacing = 0f;
            var y = spacing;

            foreach (var item in scrollView.items)
            {
                item.setY(y);
                var rect = item.getAbsoluteRectNonScaled();
                y += spacing + rect.height;
            }
            scrollView.areaHeight = y > 0.0f ? y - 1 : 0.0f;
            scrollView.refreshRect();
        }

        /// <summary>
        /// Ignored when the object is null, in rooms mode, or when this window is not the right
        /// panel's current child.
        /// </summary>
        public void SelectItem(SceneBuilder2.Obj item)
        {
            //restrictions
            if (item == null) return;

            if (currentMode == Mode.RoomsView) return;

            bool isActiveChild =
                ReferenceEquals(Singleton<ui.screens.RightPanel>.Instance.Child, Singleton<LayerItemsWindow>.Instance);
            if (!isActiveChild) return;

            int layer;

            // The layer id comes from the semantic type when the scene has semantic types, and
            // otherwise from the object type cast to int. It is matched against the LayerState
            // ids.
            if (SceneBuilder2.Instance.ExistSemanticTypes())
            {
                layer = item.GetColliderDef().semanticType;
            }
            else
            {
                layer = (int)item.GetColliderDef().objectType;
            }

            // For another layer, the list is rebuilt and selection is deferred to the build's
            // callback, because the object is not in layerItems until the build has finished.
            if (layer != this.activeLayerID)
            {
                this.ClearAllItems();

                // If no layer state matches, the title shown stays empty.
                var layerName = string.Empty;

                var items = Singleton<LayersTable>.Instance.layersStates;
                for (int i = 0; i < items.Count; ++i)
                {
                    var indexedItem = items[i];
                    if (indexedItem.Id == layer)
                    {
                        layerName = indexedItem.Title;
                        break;
                    }
                }

                Action callback = () =>
                {
                    this.SelectCategoryItem(item);
                };

                this.UpdateListView(layer, layerName, callback);
            }
            else
            {
                this.SelectCategoryItem(item);
            }
        }

        /// <summary>
        /// Walks layerItems in their current order, adding 48 per row to estimate the object's
        /// offset. The fifth usable entry gives y = 192. Null entries and entries without an
        /// ObjectLink are skipped without adding height. The view scrolls only when the offset lies
        /// outside the visible range.
        /// </summary>
        private void SelectCategoryItem(SceneBuilder2.Obj itemObj)
        {
            var y = 0f;
            foreach (var item in this.layerItems)
            {
                if (item == null)
                {
                    continue;
                }

                if (item.ObjectLink == null)
                {
                    continue;
                }

                if (ReferenceEquals(item.ObjectLink, itemObj))
                {
                    this.selectedItemID = item.ID;

                    var scrollPos = new Vector2(0, y);
                    if (scrollPos.y > this.scrollView.scrollPosition.y + this.scrollView.getAbsoluteRectNonScaled().height
                        || scrollPos.y < this.scrollView.scrollPosition.y)
                    {
                        if (this.scrollView)
                        {
                            this.scrollView.scrollTo(scrollPos, 0);
                        }
                    }

                    this.SynchronizeVisibleItems();
                    break;
                }

                y += itemHeight;
            }
        }

        /// <summary>
        /// Selection changes only when the ID differs. The previous row is unselected first, and
        /// the new row's holder position decides whether to scroll.
        /// </summary>
        private void OnItemSelected(ItemElement item)
        {
            var itemStateChanged = item.Id != this.selectedItemID;

            if (itemStateChanged)
            {
                this.UnselectCurrentItem();
                this.selectedItemID = item.Id;

                var scrollPos = new Vector2(item.Holder.positionAndSize.x, item.Holder.positionAndSize.y);
                if (scrollPos.y > this.scrollView.scrollPosition.y + this.scrollView.getAbsoluteRectNonScaled().height
                    || scrollPos.y < this.scrollView.scrollPosition.y)
                {
                    if (this.scrollView)
                    {
                        this.scrollView.scrollTo(scrollPos);
                    }
                }
            }

            // For objects, the highlight and transparency are applied on every click. For rooms,
            // the tooltip is notified only when the selection actually changed.
            if (!item.IsRoom)
            {
                Singleton<ToolTip>.Instance.BacklightObject(item.ObjectLink, false);
                LayerItemsTransparator.MakeAllObjectsTransparent();
            }
            else if (itemStateChanged)
            {
                Singleton<ToolTip>.Instance.NotifySelectedObjectChanged(item == null ? null : item.ObjectLink);
            }
        }

        /// <summary>
        /// Only the filtered list is searched, and a matching row that is not spawned is left
        /// alone. selectedItemID is cleared in every case.
        /// </summary>
        public void UnselectCurrentItem()
        {
            // For objects, unselecting also ends the highlight and restores the transparency
            // stored in OnItemSelected.
            var items = filter.PassFilter(this.layerItems);
            foreach (var item in items)
            {
                if (item.ID == this.selectedItemID)
                {
                    var elem = item.GetItem();
                    if (elem == null)
                    {
                        break;
                    }
                    elem.Unselect();
                    if (!elem.IsRoom)
                    {
                        Singleton<ToolTip>.Instance.BacklightObject(null, false);
                        LayerItemsTransparator.RestoreTransparency();
                    }
                    break;
                }
            }

            this.selectedItemID = Guid.Empty;
        }

        //Switching panel for show items of another layer after item (wall, door...) there was clicked by user
        public void UpdateListView(int layerID, string layerName, Action callback = null)
        {
            // In rooms mode, the room overlays are shown or hidden according to RoomsWindow before
            // loading.
            if (this.currentMode == Mode.RoomsView)
            {
                if (Singleton<RoomsWindow>.Instance.RoomsOnSceneShouldBeVisible())
                {
                    Singleton<RoomsManager>.Instance.Show();
                }
                else
                {
                    Singleton<RoomsManager>.Instance.Hide();
                }
            }

            if (this.LayerName != null)
            {
                this.LayerName.Title = layerName;
            }

            this.UpdateListView(layerID, callback);
        }

        //Switching panel to window with list of all items of the layer (walls, doors, windows...)
        private void UpdateListView(int layerID, Action callback = null)
        {
            // Set before the build starts, so SelectItem sees the new layer at once.
            this.activeLayerID = layerID;
            this.ActivateProgressIndicator();

            // A stopped build never runs its callback or deactivates the indicator; the new build
            // does both when it finishes.
            if (this.buildCoroutine != null)
            {
                base.StopCoroutine(this.buildCoroutine);
            }

            var coroutine = this.BuildList(this.activeLayerID, callback);
            this.buildCoroutine = base.StartCoroutine(coroutine);
        }

        private void ClearAllItems()
        {
            this.itemPrefab.RecycleAll();
            this.layerItems.Clear();
        }

        /// <summary>
        /// A build still running is stopped when another is started; each one clears the list only
        /// at its start.
        /// </summary>
        private IEnumerator BuildList(int layerID, Action callback = null)
        {
            // Clearing at the start discards rows left by a build that was stopped partway.
            this.ClearAllItems();

            var enumerator = GetItems(layerID);
            while (enumerator.MoveNext())
            {
                yield return enumerator.Current;
            }

            // The callback runs after sorting and the first visible-row sync, so a deferred
            // selection can find its object.
            if (callback != null)
            {
                callback();
            }

            this.DeactivateProgressIndicator();
        }

        /// <summary>
        /// Loads objects information
        /// </summary>
        /// <param name="layerID"></param>
        /// <returns>Loading progress</returns>
        private IEnumerator GetItems(int layerID)
        {
            var progress = 0.0f;

            var objects = new List<C>();

            if (this.currentMode == Mode.ItemsView)
            {
                // In items mode the layer's objects are loaded; in rooms mode layerID is treated
                // as a level and its rooms are loaded.
                objects = SceneBuilder2.Instance.GetLayersObjectList(layerID);
            }
            else
            {
                objects = Singleton<RoomsProvider>.Instance.GetObjectsForLevel(layerID);
            }

            var step = 1.0f / objects.Count;

            var objectCounter = 0;
            foreach (var layerObject in objects)
            {
                var item = new CategoryItemWrapper(layerObject);

                item.ItemPrefab = this.itemPrefab;
                item.OnSelect += this.OnItemSelected;
                item.OnTeleport += LayerItemTeleporter.Teleport;
                this.layerItems.Add(item);

                // Yields after adding objects 1, 31, 61 and 91 of a 100-object list, so the work
                // is spread over four pauses. Each pause lasts one frame in a Unity coroutine.
                if (objectCounter % 30 == 0)
                {
                    yield return progress += step;
                }

                objectCounter++;
                progress += step;
            }

            //Сортируем, чтобы в списке объекты упорядоченно отображались, a не в том порядке, как их отдает коллайдер
            //ни по какому принципу не упорядоченно
            if (this.sortingComboBox.Items.SelectedItemId == 1) //"Sort by ID"
            {
                this.layerItems.Sort((l1, l2) => string.Compare(l1.Number, l2.Number, StringComparison.InvariantCulture));
            }
            else //по умолчанию
            {
                this.layerItems.Sort((l1, l2) => string.Compare(l1.Title, l2.Title, StringComparison.InvariantCulture));
            }

            this.SynchronizeVisibleItems();
        }

        private float checkDtimeLeft = 0.0f;

        private float checkDtime = 0.1f;

        private float previousScrollPosition = -1.0f;

        /// <summary>
        /// Polls every 0.1 s and re-spawns rows only when the vertical scroll has moved.
        /// previousScrollPosition starts at -1, so the first poll syncs whenever the scroll is at 0
        /// or beyond.
        /// </summary>
        private void Update()
        {
            checkDtimeLeft -= Time.deltaTime;
            if (checkDtimeLeft <= 0.0f)
            {
                checkDtimeLeft = checkDtime;

                if (Math.Abs(this.previousScrollPosition - this.scrollView.scrollPosition.y) < Mathf.Epsilon)
                {
                    return;
                }

                this.previousScrollPosition = this.scrollView.scrollPosition.y;

                this.SynchronizeVisibleItems();
            }
        }

        /// <summary>
        /// Recycles every pooled row, then spawns at most maxItemCount rows, starting from an index
        /// derived from the scroll position.
        /// </summary>
        private void SynchronizeVisibleItems()
        {
            var scrollPos = scrollView.scrollPosition.y;
            this.itemPrefab.RecycleAll();

            var itemsAfterFilter = this.filter.PassFilter(this.layerItems);

            // Example: a scroll of 480 gives floor((480 - 336) / 48) = 3. Scrolls below 336 go
            // negative and are clamped to 0.
            var removedItemsCount = Convert.ToInt32(Mathf.Floor((scrollPos - 336f)
                                                                / itemHeight));

            removedItemsCount = Mathf.Clamp(removedItemsCount, 0, itemsAfterFilter.Count);

            // Example: with 35 filtered items, start 3 and a cap of 30, 30 rows are spawned
            // (indices 3 to 32). With start 10, 35 - 10 = 25 rows are spawned.
            var needCount = removedItemsCount + this.maxItemCount <= itemsAfterFilter.Count
                                ? this.maxItemCount
                                : itemsAfterFilter.Count - removedItemsCount;

            var itemsToRender = itemsAfterFilter.GetRange(removedItemsCount, needCount);

            // Each row is placed at index × 48, so it sits at its full-list offset inside the
            // scroll area.
            var startY = removedItemsCount * itemHeight;
            foreach (var item in itemsToRender)
            {
                item.Spawn(this.scrollView.transform, startY, this.selectedItemID == item.ID);
                startY += itemHeight;
            }

            AdoptScrollViewHeight(itemsAfterFilter.Count);
        }

        /// <summary>
        /// Asks LayersWindow for the active layer's items and keeps those the filter accepts. Each
        /// item is cast to CategoryItemWrapper.
        /// </summary>
        private List<CategoryItem> GetFilteredItems()
        {
            var items = Singleton<LayersWindow>.Instance
                .GetItemsForLayer(this.activeLayerID);
            var outputList = new List<CategoryItem>();
            foreach (CategoryItemWrapper item in items)
            {
                if (this.filter.PassFilter(item))
                {
                    outputList.Add(item);
                }
            }
            return outputList;
        }

        /// <summary>
        /// Example: 5 items give 240 + 192 = 432, capped at the parent's height, with an area
        /// height of 239. Zero items are counted as one, so the empty message still gets a row of
        /// space.
        /// </summary>
        private void AdoptScrollViewHeight(int itemCount)
        {
            if (this.scrollViewHolder == null)
            {
                return;
            }
            itemCount = itemCount != 0 ? itemCount : 1;
            var itemsHeight = itemHeight * itemCount;
            float maximumHeight;

            var absoluteRectNonScaled = parentHolder.getAbsoluteRectNonScaled();
            maximumHeight = absoluteRectNonScaled.height;

            var newHeight = Mathf.Min(itemsHeight + toolBarHeight, maximumHeight);
            var contentSize = 0.0f + itemCount * itemHeight;
            this.scrollView.areaHeight = contentSize > 0.0f ? contentSize - 1 : 0.0f;
            scrollViewHolder.setHeight(newHeight);
        }

        private string noObjectsMessage
        {
            get { return this.currentMode == Mode.ItemsView ? "No Matches Found" : "No Rooms Found"; }
        }

        private void SetEmptyMessage(string message)
        {
            if (this.scrollView != null)
            {
                this.scrollView.NoElementsMessage = message;
            }
        }

        /// <summary>
        /// Without collisions, the empty list explains that object info is unavailable instead of
        /// reporting no matches.
        /// </summary>
        private void AreCollisionsPresentChanged(bool state)
        {
            var message = state ? noObjectsMessage : noCollisions;
            SetEmptyMessage(message);
        }

        private void SetLoadingEmptyMessage()
        {
            SetEmptyMessage(loadingMessage);
        }

        private void SetDefaultEmptyMessage()
        {
            var message = Singleton<FeaturesHlp>.Instance.AreCollisionsPresent ? noObjectsMessage : noCollisions;
            SetEmptyMessage(message);
        }

        /// <summary>
        /// After a new scene loads, the empty message is reset to match that scene's collisions
        /// state.
        /// </summary>
        private void OnSceneLoaded(string newSceneName)
        {
            this.SetDefaultEmptyMessage();
        }

        /// <summary>
        /// The sort combo's area is enabled only in rooms mode.
        /// </summary>
        public void SetMode(Mode mode)
        {
            this.currentMode = mode;
            this.RefreshLabel();

            if (this.cbSortHolder != null)
            {
                this.cbSortHolder.setEnabled(this.currentMode == Mode.RoomsView);
            }
        }

        /// <summary>
        /// Localizes the title by key; it also re-runs whenever the language changes.
        /// </summary>
        private void RefreshLabel()
        {
            var text = Singleton<LocalizationImpl>.Instance.Localize(this.currentMode == Mode.ItemsView ? "Objects" : "Rooms");
            this.windowTitle.label.text = text;
        }
    }
}
