/*
 * Drives a scrollable rooms panel. The panel lists the scene's room objects either flat, sorted by
 * name or by the first number in their number text, or grouped under level headers with a
 * "Current" group that follows the camera elevation. A scene load marks the data dirty;
 * StartLoadingObjects then runs BuildList as a coroutine, which fills layers,
 * nestedItemsByParentID and itemsByParentID from RoomsProvider. SynchronizeVisibleItems is the
 * single render path: it recycles every pooled element and spawns only the rows near the scroll
 * position, and it is re-run on filter, sort, scroll and camera changes. The rooms toggle and the
 * sort choice persist in PlayerPrefs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using aux;
using iGUI;
using ui;
using ui.common;
using ui.screens;
using TextureAnimation = ui.common.TextureAnimation;
using UnityEngine;


namespace layers
{
	public class RoomsWindow : PanelChild
	{
		public static RoomsWindow Instance { get { return aux.Singleton<RoomsWindow>.Instance; } }
		/// <summary>
		/// dirty means the lists must be rebuilt. StartLoadingObjects acts only from dirty,
		/// BuildList ends in loaded, and a scene load or close sets dirty again.
		/// </summary>
		private enum InnerState {loading , loaded , dirty};
		/// <summary>
		/// Values are stored in PlayerPrefs as ints and double as combo box item IDs, so their
		/// order must match the combo box entries.
		/// </summary>
		private enum sortingType
		{
			Name,
			Number,
			Levels
		};

		/// <summary>
		/// Update re-checks the scroll position at most once per this many seconds.
		/// </summary>
		private const float checkDtime = 0.1f;
		private float checkDtimeLeft;

		private const string roomsEnabledSaveString = "SceneRoomsEnabled";
		private iGUI.iGUIElement parentHolder;

		private const string keyRoomsFilter = "rooms.filter";
		private FilterImpl<CategoryItem> filter = new FilterImpl<CategoryItem>();

		public ExpandableComboBox sortingComboBox;
		public ToggleButton toggleRooms;
		public Element closeWindowButton;
		public iGUIElement scrollViewHolder;
		public iGUIScrollViewExtented scrollView;
		[SerializeField] SimpleFilterViewImpl objectsFilterView;
		public TextureAnimation progressAnimation;
		public ItemElement itemPrefab;
		public ItemElement nestedItemPrefab;
		public RoomsLayerElement layerPrefab;
		private iGUI.iGUIElement holder;
		private iGUI.iGUIElement progressAnimationHolder;

		private LayerObjectsFilterRequest filterRequest;
		private IEnumerator enumerator;

		/// <summary>
		/// Level headers shown in Levels mode; once GetItems finishes, the "Current" dummy header
		/// is first.
		/// </summary>
		private List<CategoryRoomLayerWrapper> layers = new List<CategoryRoomLayerWrapper>();
		/// <summary>
		/// Rooms under each level header, keyed by the header wrapper's ID.
		/// </summary>
		private Dictionary<System.Guid, List<CategoryItem>> nestedItemsByParentID = new Dictionary<System.Guid, List<CategoryItem>>();

		/// <summary>
		/// Flat list of every room, used by the Name and Number modes.
		/// </summary>
		private List<CategoryItemWrapper> itemsByParentID = new List<CategoryItemWrapper>();
		private const float minVerticalSpace = 0f;
		private float previousScrollPosition = -1;
		private const float toolBarHeight = 144;
		private const float itemHeight = 47;
		private System.Guid selectedItemID = System.Guid.Empty;
		/// <summary>
		/// Number of rows spawned per sync; Awake recomputes it from the screen height.
		/// </summary>
		private int maxItemCount = 30;
		private CameraPositionProvider cameraPositionProvider;
		/// <summary>
		/// ID of the "Current" dummy header. It stays Empty until GetItems has built that header,
		/// and while it is Empty OnCameraElevationChanged does nothing.
		/// </summary>
		private System.Guid currentLevelID = System.Guid.Empty;

		private InnerState innerState;
		sortingType currentState;

		/// <summary>
		/// State 1 means rooms are shown; it is also the stored default.
		/// </summary>
		public bool RoomsOnSceneShouldBeVisible()
		{
			return toggleRooms.CurrentState == 1;
		}

		/// <summary>
		/// Returns the live nested list for the first header whose CategoryID matches, so callers
		/// see later changes to it. A miss, or a header without a list, gives a new empty list.
		/// </summary>
		public List<CategoryItem> GetItemsForLayer(int layerID)
		{
			foreach (var layerWrapper in this.layers)
			{
				if (layerWrapper.CategoryID == layerID)
				{
					if (nestedItemsByParentID.ContainsKey(layerWrapper.ID))
					{
						return nestedItemsByParentID[layerWrapper.ID];
					}
					break;
				}
			}
			return new List<CategoryItem>();	
		}

		public bool HasSelectedItem()
		{
			return selectedItemID != System.Guid.Empty;
		}

		/// <summary>
		/// Clears the tooltip highlight only when the tooltip is not active, and restores item
		/// transparency only when something is selected.
		/// </summary>
		public override void Hide()
		{
			Singleton<RoomsManager>.Instance.Hide();
			base.Hide();
			if (HasSelectedItem())
			{
				if (!Singleton<ToolTip>.Instance.IsActive)
				{
					Singleton<ToolTip>.Instance.BacklightObject(null, false);
				}
				LayerItemsTransparator.RestoreTransparency();
			}
		}


		public override void Minimize()
		{

		}

		/// <summary>
		/// Only re-shows the rooms on the scene; the list itself is built through
		/// StartLoadingObjects.
		/// </summary>
		public override void Open()
		{
			if (toggleRooms.CurrentState == 1)
			{
				Singleton<RoomsManager>.Instance.Show();
			}
		}

		/// <summary>
		/// Deactivates the tooltip before clearing its highlight, raises the closed event, then
		/// restores the transparency that selection changed.
		/// </summary>
		void OnCloseButton()
		{
			Singleton<ToolTip>.Instance.IsActive = false;
			Singleton<ToolTip>.Instance.BacklightObject(null, false);
			FireClosed();
			if (!Singleton<ToolTip>.Instance.IsActive)
			{
				Singleton<ToolTip>.Instance.BacklightObject(null, false);
			}
			LayerItemsTransparator.RestoreTransparency();
		}

		protected override void Awake()
		{
			innerState = InnerState.dirty;

			base.Awake();
			// The default of 1 makes rooms visible the first time.
			toggleRooms.CurrentState = PlayerPrefs.GetInt(roomsEnabledSaveString, 1);
			toggleRooms.clickCallback += HandleToggleRoomsCallback;

			cameraPositionProvider = GetComponent<CameraPositionProvider>();
			if (cameraPositionProvider != null)
			{
				cameraPositionProvider.OnCameraElevationChanged += OnCameraElevationChanged;
			}
			// Spawns ten more rows than fit on the screen. Example: a screen height of 940 gives
			// 10 + 20 = 30.
			maxItemCount = 10 + (int)((aux.UnityHelpers.ui3ScreenHeight) / itemHeight);
			parentHolder = gameObject.transform.parent.GetComponent<iGUIContainer>();
			// Pre-creates pooled instances so that scrolling reuses elements instead of creating
			// them.
			if (nestedItemPrefab != null)
			{
				nestedItemPrefab.CreatePool(30);				
			}
			if (layerPrefab != null)
			{			
				layerPrefab.CreatePool(10);
			}
			if (itemPrefab != null)
			{
				itemPrefab.CreatePool(10);
			}

			if (closeWindowButton != null)
			{
				closeWindowButton.clickCallback += OnCloseButton;
			}

			Singleton<SceneLoader>.Instance.SceneClosed += OnSceneClosed;
			Singleton<SceneLoader>.Instance.SceneLoaded += OnSceneLoaded;

			currentState = (sortingType)PlayerPrefs.GetInt(keyRoomsFilter, (int)sortingType.Name);

			if (objectsFilterView != null)
			{
				filterRequest = new LayerObjectsFilterRequest(objectsFilterView, LayersTable.LayersType.rooms);
				filter.ConnectRequest(filterRequest);
				// Any change to the filter text redraws the visible rows.
				filter.OnFilterChanged += () => { SynchronizeVisibleItems(); };
			}

			if (progressAnimation != null)
			{
				progressAnimationHolder = progressAnimation.GetComponent<iGUIElement>();
			}
		}

		void Start()
		{
			if (sortingComboBox != null)
			{
				sortingComboBox.Items.SelectedItemId = (int)currentState;
				sortingComboBox.Items.OnSelectedItemChanged += OnSelectedSortingStrategyChanged;
				// Makes the filter text field passive while the sort list is expanded.
				sortingComboBox.OnExpandedChanged += (bool b) => { objectsFilterView.TextField.passive = b; };
			}
		}

		void OnSelectedSortingStrategyChanged(RadioGroupItem obj)
		{
			// A null item maps to Name (0).
			var currentItemID = (sortingType)(obj == null ? 0 : obj.Id);
			if (currentState == currentItemID) { return; }
			// Levels mode needs no re-sort here, because GetItems already sorted the headers and
			// their rooms.
			currentState = currentItemID;
			//apply sorting if it didn't happen before
			if (currentState == sortingType.Name)
			{
				itemsByParentID.Sort((l1, l2) => String.Compare(l1.Title, l2.Title, StringComparison.CurrentCulture));
			}
			else if (currentState == sortingType.Number)
			{
				itemsByParentID.Sort(CompareNumberStrings);
			}
			//reset selection
			UnselectCurrentItem();
			//refresh list
			SynchronizeVisibleItems();
			// Saved only after a real change, since the early return skips an identical choice.
			PlayerPrefs.SetInt(keyRoomsFilter, (int)currentState);
		}

		void HandleToggleRoomsCallback()
		{
			// Toggle flips the state first, so the check below sees the new state, and that state
			// is then saved.
			toggleRooms.Toggle();
			if (toggleRooms.CurrentState == 1)
			{
				Singleton<RoomsManager>.Instance.Show();
			}
			else
			{
				Singleton<RoomsManager>.Instance.Hide();
			}
			PlayerPrefs.SetInt(roomsEnabledSaveString, toggleRooms.CurrentState);
		}

		public void StartLoadingObjects()
		{
			// Calls made while loading or loaded do nothing until a scene load marks the list
			// dirty again.
			if (innerState != InnerState.dirty)
			{
				return;
			}

			innerState = InnerState.loading;
			UpdateListView();
		}

		void OnSceneLoaded(string sceneName)
		{
			innerState = InnerState.dirty;
		}

		void OnSceneClosed(string sceneName)
		{
			// Stops an unfinished build so it cannot refill the lists after they are cleared here.
			if (enumerator != null)
			{
				StopCoroutine(enumerator);
			}
			Visible = false;
			RecycleAll();
			layers.Clear();
			nestedItemsByParentID.Clear();
			innerState = InnerState.dirty;
		}

		private void SetLoadingEmptyMessage()
		{
			if (scrollView != null)
			{
				scrollView.NoElementsMessage = "Loading objects. Please wait...";
			}
		}

		private void SetDefaultEmptyMessage()
		{
			if (scrollView != null)
			{
				scrollView.NoElementsMessage = UserText.NoMatchesFound;
			}
		}

		private void ActivateProgressIndicator()
		{
			SetLoadingEmptyMessage();

			if (!progressAnimation)
			{
				return;
			}

			progressAnimationHolder.enabled = true;
			progressAnimation.Play();
		}

		private void DeactivateProgressIndicator()
		{
			SetDefaultEmptyMessage();

			if (!progressAnimation)
			{
				return;
			}

			progressAnimation.Stop();
			progressAnimationHolder.enabled = false;
		}

		void RecycleAll()
		{
			itemPrefab.RecycleAll(true);
			nestedItemPrefab.RecycleAll(true);
			layerPrefab.RecycleAll(true);
		}

		public void UpdateListView()
		{
			// Stopping the previous build first keeps two coroutines from filling the shared lists
			// at once.
			if (enumerator != null)
			{
				StopCoroutine(enumerator);
			}

			enumerator = BuildList();
			ActivateProgressIndicator();
			StartCoroutine(enumerator);
		}

		private IEnumerator BuildList()
		{
			// Clears everything before rebuilding; itemsByParentID itself is replaced inside
			// GetItems.
			RecycleAll();
			layers.Clear();
			nestedItemsByParentID.Clear();

			// Passes through each value that GetItems yields, so the progress indicator stays on
			// until GetItems finishes.
			var localEnumerator = GetItems();
			// ReSharper disable once WhileLoopWithRangeVariable
			while (localEnumerator.MoveNext())
			{
				yield return localEnumerator.Current;
			}
			DeactivateProgressIndicator();
			// Clearing enumerator lets OnSceneClosed and UpdateListView skip StopCoroutine once
			// the build is over.
			enumerator = null;
			innerState = InnerState.loaded;
		}

		

		IEnumerator GetItems()
		{
			// Builds in two steps separated by a yield: first the level headers with their rooms,
			// then the "Current" header and the flat list, ending with a sync.
			var sceneDef = SceneBuilder2.Instance.GetSceneDef();
			var levels = sceneDef.levels;
			itemsByParentID = new List<CategoryItemWrapper>();

			for (var j = 0; j < levels.Count; j++)
			{
				var def = levels[j];
				LayersTable.LayerState levelState = new LayersTable.LayerState(def.id, def.name);
				levelState.Passive = false;
				var categoryWrapper = new CategoryRoomLayerWrapper(levelState){LayerPrefab = this.layerPrefab};

				var layerWrapper = categoryWrapper;
				layerWrapper.Elevation = def.elevation;
				var roomObjects = Singleton<RoomsProvider>.Instance.GetObjectsForLevel(def.id);
				// A level without rooms gets no header and no entry in nestedItemsByParentID.
				if (roomObjects.Count == 0)
				{
					continue;
				}
				
				this.layers.Add(layerWrapper);
				nestedItemsByParentID.Add(layerWrapper.ID, new List<CategoryItem>());
				
				foreach (var obj in roomObjects)
				{
					var objectWrapper = new CategoryItemWrapper(obj, layerWrapper) {ItemPrefab = nestedItemPrefab};
					objectWrapper.OnSelect += OnItemSelected;
					objectWrapper.OnTeleport += LayerItemTeleporter.Teleport;
					nestedItemsByParentID[layerWrapper.ID].Add(objectWrapper);
				}
				
				var categoryItems = nestedItemsByParentID[layerWrapper.ID];
				categoryItems.Sort((l1, l2) => String.Compare(l1.Title, l2.Title, StringComparison.CurrentCulture));
			}
			
			// Unity treats a yielded float as a plain value and resumes the coroutine on the next
			// frame.
			yield return 0.5f;
			// currentLevelDummyLayer
			this.layers.Sort();
			// The "Current" header uses category -1 and starts with an empty room list, which
			// OnCameraElevationChanged fills. It is inserted at index 0 after the sort so that it
			// stays first.
			var currentLevel = new LayersTable.LayerState(-1, "Current");
			currentLevel.Passive = false;
			var currentlevelDummyLayer = new CategoryRoomLayerWrapper(currentLevel);
			currentlevelDummyLayer.LayerPrefab = this.layerPrefab;
			currentlevelDummyLayer.Elevation = cameraPositionProvider.GetCurrentCameraElevation();

			currentLevelID = currentlevelDummyLayer.ID;
			this.layers.Insert(0, currentlevelDummyLayer);
			nestedItemsByParentID.Add(currentLevelID, new List<CategoryItem>());

			var objects = Singleton<RoomsProvider>.Instance.GetAllRoomObjects();
			
			foreach (var obj in objects)
			{
				if (obj == null) { continue; }
				// Flat rows have no parent header and use itemPrefab rather than nestedItemPrefab.
				var objectWrapper = new CategoryItemWrapper(obj, null) {ItemPrefab = itemPrefab};
				objectWrapper.OnSelect += OnItemSelected;
				objectWrapper.OnTeleport += LayerItemTeleporter.Teleport;
				itemsByParentID.Add(objectWrapper);
			}

			if (currentState == sortingType.Name)
			{
				itemsByParentID.Sort((l1, l2) => String.Compare(l1.Title, l2.Title, StringComparison.CurrentCulture));
			}
			else if (currentState == sortingType.Number)
			{
				itemsByParentID.Sort(CompareNumberStrings);
			}
			SynchronizeVisibleItems();

			yield return 100.0f;
		}

		/// <summary>
		/// Items whose number text has no digits sort before items that have digits. Two such items
		/// compare as culture strings, and two numbered items compare by their first run of digits.
		/// Example: "R12" against "R9" compares 12 with 9, so "R9" comes first, unlike in a string
		/// compare.
		/// </summary>
		int CompareNumberStrings(CategoryItemWrapper c1, CategoryItemWrapper c2)
		{
			int res = 0;
			// Match the number in c1.Number
			int numIn1, indexIn1;
			bool found = findFirstNum(c1.Number, out numIn1, out indexIn1);
			// Match the number in c2.Number
			int numIn2, indexIn2;
			bool found2 = findFirstNum(c2.Number, out numIn2, out indexIn2); 
			if (!found && !found2)
			{
			    res = String.Compare(c1.Number, c2.Number, StringComparison.CurrentCulture);
			}
			else if (found && !found2)
			{
			    res = 1;
			}
			else if (!found && found2)
			{
			    res = -1;
			}
			else
			{
			    res = numIn1.CompareTo(numIn2);
			}
			return res;
		}

		/// <summary>
		/// Reads the first run of digits. A run too long for an int, such as "99999999999", fails
		/// TryParse and returns false with num 0, so that item sorts as if it had no number.
		/// </summary>
		bool findFirstNum(string text, out int num, out int index)
		{
			var regex = new Regex(@"\d+");
			var match = regex.Match(text);

			num = 0;          // set to default value
			index = 0;

			if (match.Success)
			{
			    index = match.Index;

			    return Int32.TryParse(match.Value, out num); // return true if success, and num will be set to the numeric value
			}

			return false;    
		}

		void OnCameraElevationChanged(float newElevation)
		{
			// Nothing to update before GetItems has created the "Current" header.
			if (this.layers == null || this.layers.Count == 0 || currentLevelID == System.Guid.Empty)
			{
				return;
			}
			bool isFilterEmpty = String.IsNullOrEmpty(filterRequest.StringRequest);

			// While filter text is present the list is left as it is, and not even the header's
			// elevation is updated.
			if (!isFilterEmpty)
			{
				return;
			}
			var currentlevelDummyLayer = this.layers.FirstOrDefault(layer => layer.ID == currentLevelID);
			if (currentlevelDummyLayer == null) { return;}

			currentlevelDummyLayer.Elevation = newElevation;
			// While the panel is hidden, only the header elevation is kept current; the room list
			// is rebuilt on the next change that arrives while the panel is visible.
			if (!Visible) { return;}
		
			if (!nestedItemsByParentID.ContainsKey(currentLevelID)) { return;}
			nestedItemsByParentID[currentLevelID].Clear();

			// -1 asks RoomsProvider for the rooms near the camera elevation.
			var levelObjects = Singleton<RoomsProvider>.Instance.GetObjectsForLevel(-1);
			foreach (var obj in levelObjects)
			{
				var objectWrapper = new CategoryItemWrapper(obj, currentlevelDummyLayer) {ItemPrefab = this.nestedItemPrefab};
				objectWrapper.OnSelect += OnItemSelected;
				objectWrapper.OnTeleport += LayerItemTeleporter.Teleport;
				nestedItemsByParentID[currentLevelID].Add(objectWrapper);
			}

			// Only Levels mode shows nested rows, so the other modes need no redraw.
			if (currentState == sortingType.Levels)
			{
				SynchronizeVisibleItems();
			}
		}

		void OnItemSelected(ItemElement item)
		{
			// Selecting the row that is already selected does nothing.
			if (item.Id == selectedItemID)
			{
				return;
			}

			UnselectCurrentItem();
			selectedItemID = item.Id;
			Singleton<ToolTip>.Instance.NotifySelectedObjectChanged(item == null ? null : item.ObjectLink);
		}

		public void UnselectCurrentItem()
		{
			// Searches only the currently filtered items. If the selected item is filtered out,
			// its row is not unselected, but the ID is still cleared.
			var itemsToUnselect = GetFilteredItems();
			foreach (var displayItem in itemsToUnselect)
			{
				if (displayItem.ID == selectedItemID)
				{
					var itemGO = ((CategoryItemWrapper) displayItem).GetItem();
					if (itemGO != null)
					{
						itemGO.Unselect();
					}
					break;
				}
			}
			selectedItemID = System.Guid.Empty;
		}

		void Update()
		{
			checkDtimeLeft -= Time.deltaTime;
			if (checkDtimeLeft <= 0)
			{
				checkDtimeLeft = checkDtime;
				// Skips the redraw when the scroll position has not moved since the last check.
				if (Math.Abs(previousScrollPosition - scrollView.scrollPosition.y) < Mathf.Epsilon)
				{
					return;
				}
				previousScrollPosition = scrollView.scrollPosition.y;
				SynchronizeVisibleItems();
			}
		}

		void SynchronizeVisibleItems()
		{
			// Rows are placed at index times itemHeight, so only a window of rows starting near
			// the scroll offset is spawned.
			var previousItemPos = scrollView.scrollPosition.y;

			RecycleAll();
			var itemsSource = GetFilteredItems();
			
 			// Example: a scroll y of 1000 gives floor(530 / 47) = 11, so rows from index 11 are
 			// drawn starting at y 517. Offsets up to 470 give 0 or less, which is clamped to 0.
 			int startIndex = (Convert.ToInt32(Mathf.Floor((previousItemPos - 470) / itemHeight)));
			startIndex = Mathf.Clamp(startIndex, 0, itemsSource.Count);

			// Takes maxItemCount rows or whatever remains. Example: 50 items, a start of 40 and a
			// maximum of 30 give 10 rows.
			var itemsCount = (startIndex + maxItemCount <= itemsSource.Count) ? maxItemCount : itemsSource.Count - startIndex;
			List<CategoryItem> validItems = itemsSource.GetRange(startIndex, itemsCount);
			float position = (startIndex * itemHeight);
			foreach (CategoryItem item in validItems)
			{
				// The last argument marks the row that matches the current selection, so it is
				// spawned selected.
				item.Spawn(scrollView.transform, position,selectedItemID == item.ID);
				position += itemHeight;
			}
		    AdoptScrollViewHeight(itemsSource.Count);
		}

		private List<CategoryItem> GetFilteredItems()
		{
			List<CategoryItem> result = new List<CategoryItem>();
			bool isFilterEmpty = String.IsNullOrEmpty(filterRequest.StringRequest);

			// In Levels mode a header is kept when it passes the filter. Its rooms are listed only
			// when filter text is present. A header with matching rooms is added once, just before
			// its first matching room.
			if (currentState == sortingType.Levels)
			{
				foreach (var layer in this.layers)
				{
					bool layerIsVisible = false;
					if (filter.PassFilter(layer))
					{
						result.Add(layer);
						layerIsVisible = true;
					}
					if (!isFilterEmpty && nestedItemsByParentID.ContainsKey(layer.ID))
					{
						bool haveToAddParent = !layerIsVisible;
						foreach (var item in nestedItemsByParentID[layer.ID])
						{
							if (filter.PassFilter(item))
							{
								if (haveToAddParent)
								{
									result.Add(layer);
									haveToAddParent = false;
								}
								result.Add(item);
							}
						}
					}
				}
			}
			else
			{
				foreach (var item in itemsByParentID)
				{
					// With an empty filter, every item is kept whatever PassFilter returns.
					if (filter.PassFilter(item) || isFilterEmpty)
					{
						result.Add(item);
					}
				}
			}
			return result;
		}

	    void AdoptScrollViewHeight(int itemCount)
		{
			if (scrollViewHolder == null)
			{
				return;
			}

			// An empty list still reserves one row, so the holder does not shrink to the toolbar
			// alone.
			itemCount = itemCount == 0 ? 1 : itemCount;
			float objectsHeight = itemHeight * itemCount;
			float worldHeight;

			var parentRect = parentHolder.getAbsoluteRectNonScaled();
			worldHeight = parentRect.height;
			// The height is the rows plus the toolbar, capped at the parent's height. Example: 5
			// rows give 5 × 47 + 144 = 379.
			float desiredHeight = Mathf.Min(objectsHeight + toolBarHeight, worldHeight);
			scrollViewHolder.setHeight(desiredHeight);

			var realAreaHeight = 0f;
			realAreaHeight += itemCount * itemHeight;
			// The scroll area is the full row height less one. Example: 5 rows give an area height
			// of 234.
			scrollView.areaHeight = realAreaHeight > 0 ? realAreaHeight - 1 : 0;
			scrollViewHolder.refreshRect();
		}
	}
}
