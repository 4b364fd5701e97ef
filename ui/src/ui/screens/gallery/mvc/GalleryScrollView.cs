/*
 * Lays out gallery element models as a grid of fixed 241×224 cells inside the
 * iGUIScrollViewExtented on the same object, and paints only the cells whose rows overlap the
 * visible scroll window. Models are kept in allElements by Id. filteredElements holds the Ids that
 * pass the current Filter, and elementsToDraw caches those models in sort order; the cache is
 * rebuilt lazily whenever it has been emptied. Adding, filter changes, kind changes and sorting
 * all go through ApplyFilter, ShowElement or HideElement and then Refresh. While the view is
 * visible, Update runs queued refreshes, refreshes after scrolling and, if enabled, rebuilds
 * periodically.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using aux;

namespace ui.screens.gallery.mvc
{
	[RequireComponent(typeof(iGUIScrollViewExtented))]
	public class GalleryScrollView : MonoBehaviour 
	{
		[NonSerialized]
		private string _emptyGalleryMessage;
		public string EmptyGalleryMessage { 
			get { return _emptyGalleryMessage; } 
			set {
				// Only a real change is pushed to the scroll view, and it pushes
				// NoElementsMessage, so an active filter's message still wins.
				if(_emptyGalleryMessage == value)
					return;
				
				_emptyGalleryMessage = value;
				scrollView.NoElementsMessage = NoElementsMessage;
			}
		}

		private string NoElementsMessage {
			// An active filter yields its no-matches text; otherwise the plain empty-gallery text
			// is used.
			get { return Filter != null && Filter.IsActive ? Filter.NoMatchesFoundMessage : EmptyGalleryMessage; }
		}

		[NonSerialized]
		private iGUIScrollViewExtented scrollView;

		[SerializeField]
		private bool rebuildOverTime;
		public bool IsVisible {get{ return iGUIHelper.IsVisible(scrollView);}}

		private void Awake()
		{
			scrollView = GetComponent<iGUIScrollViewExtented>();
			// On a resolution change the grid is re-sorted and re-laid out at the current scroll,
			// because the column count depends on the width.
			Events.Subscribe<ResolutionChange>(HandlerResolutionWasChanged);
		}

		private void Start()
		{
			scrollView.NoElementsMessage = NoElementsMessage;
			
			ResetRebuildTiming();
		}

		private void Update()
		{
			// While hidden, all per-frame work pauses, including the rebuild countdown.
			if(!IsVisible)
				return;

			// Scroll polling runs only when something passes the filter; queued refresh requests
			// are checked either way.
			if(AreFilteredElementsPresent)
				CheckScrollPosition();
			CheckRefreshRequest();

			if (rebuildOverTime) {
				RebuildOverTime();
			}
		}

		private void HandlerResolutionWasChanged(ResolutionChange e)
		{
			if (!IsVisible)
				return;

			ReorderElements ();
		}

		#region filter

		public Filter<GalleryElementModel> Filter { 
			get { return _filter; } 
			set {
				// The OnFilterChanged subscription moves from the old filter to the new one, so
				// only the assigned filter drives refiltering. Assigning does not itself refilter
				// the elements already added.
				if(_filter == value)
					return;
				
				if(_filter != null)
					_filter.OnFilterChanged -= OnFilterChanged;
				
				_filter = value;
				
				if(_filter != null)
					_filter.OnFilterChanged += OnFilterChanged;
			}
		}
		private Filter<GalleryElementModel> _filter;

		public int NumberOfFilterPassedElements { get { return filteredElements.Count; } }
		/// <summary>
		/// Subscribers are attached straight to filteredElements, so they follow every change in
		/// its count.
		/// </summary>
		public event Action<int> OnNumberOfFilterPassedElementsChanged { add { filteredElements.OnCountWasChanged += value; } remove { filteredElements.OnCountWasChanged -= value; } }

		public bool HasBeenPassedFilter(GalleryElementModel item)
		{
			if (item == null)
				return false;

			return filteredElements.Contains(item.Id);
		}

		private bool DoesPassFilter(GalleryElementModel model)
		{
			if (model == null)
				return false;

			// With no filter every non-null model passes.
			return Filter == null || Filter.PassFilter(model);
		}

		private bool ApplyFilter(GalleryElementModel model)
		{
			if (model == null)
				return false;

			bool passedFilter = DoesPassFilter(model);
			// Shows or hides the model and returns whether it passed. AddItem2Gallery passes this
			// result on to its caller.
			if(!passedFilter)
				HideElement(model);
			else
				ShowElement(model);
			return passedFilter;
		}

		private void OnFilterChanged()
		{
			scrollView.NoElementsMessage = NoElementsMessage;
			// Every registered model is refiltered. Each one that passes clears the draw cache and
			// queues a refresh, so the actual layout happens once, on a later frame.
			foreach (var pair in allElements) 
			{
				ApplyFilter(pair.Value);
			}
		}
		#endregion



		#region collection

		public int FilteredElementsCount { get { return filteredElements.Count; } }
		public bool AreFilteredElementsPresent { get { return FilteredElementsCount > 0; } }
		/// <summary>
		/// True when at least one registered model is filtered out.
		/// </summary>
		public bool WasFilterApplied { get { return FilteredElementsCount != allElements.Count; } }


		private IDictionary<string, GalleryElementModel> allElements = new Dictionary<string, GalleryElementModel>();
		private NotifyingHashSet<string> filteredElements = new NotifyingHashSet<string>();
		private IList<GalleryElementModel> elementsToDraw = new List<GalleryElementModel>();

		public event Action<GalleryElementModel> OnElementWasAdded;
		public event Action<GalleryElementModel> OnElementWasChanged;
		public event Action<GalleryElementModel> OnElementWillRemoved;

		public void ForEach(Action<GalleryElementModel> action)
		{
			if (action == null)
				return;

			foreach (var pair in allElements) 
				action(pair.Value);
		}

		public GalleryElementModel Find(string id)
		{
			// Returns null for an empty id, an empty gallery or an unknown id.
			if (allElements.Count <= 0 || string.IsNullOrEmpty(id))
				return null;
			GalleryElementModel result;
			allElements.TryGetValue(id, out result);
			return result;
		}

		public List<GalleryElementModel> FindAll(Predicate<GalleryElementModel> match)
		{
			// Returns null rather than an empty list when there are no elements or no predicate.
			if (allElements.Count <= 0 || match == null)
				return null;

			List<GalleryElementModel> result = new List<GalleryElementModel>();

			foreach(var pair in allElements)
			{
				if(match(pair.Value))
					result.Add(pair.Value);
			}

			return result;
		}

		public bool AddItem2Gallery(GalleryElementModel model)
		{
			if (model == null)
				return false;

			// Ids must be unique. A duplicate is logged and rejected, and the existing model is
			// kept.
			if (allElements.ContainsKey(model.Id))
			{
				Debug.Log("Registered trying to add model twice, id: "+model.Id+", title: "+model.Title);
				return false;
			}

			// This provisional order is the insertion position. The next OrderBy overwrites it
			// with the sorted rank.
			model.Order = allElements.Count;
			model.OnDataWasChanged += (changes) => 
			{
				if(OnElementWasChanged != null)
					OnElementWasChanged(model);
				
				// A change of kind can change the filter result. The Find check ignores models
				// that are no longer the registered instance for that Id.
				if(changes.Has(GalleryElementModel.ChangesEnum.Kind) && Find(model.Id) == model)
				{
					ApplyFilter(model);
					ReorderElements();
				}
			};

			allElements.Add(model.Id, model);

			// The model is registered before it is filtered, so it is in allElements even when
			// hidden, and a later filter change can show it.
			var result = ApplyFilter(model);

			if(OnElementWasAdded != null)
				OnElementWasAdded(model);
			return result;
		}

		protected void Release()
		{
			foreach (var pair in allElements) 
			{
				pair.Value.Release();
			}
		}

		public void Clear()
		{
			Debug.Log("----------------------------------\n clear GalleryScrollView for: "+iGUIHelper.FullName(scrollView));
			// ClearView runs first, releasing views while the models are still in allElements;
			// after the dictionaries are emptied there is nothing left to release.
			ClearView();

			// Clearing focus goes through the setter, so the old item is unhighlighted and
			// OnFocusedItemWasChanged fires with null.
			FocusedItem = null;

			allElements.Clear();
			filteredElements.Clear();
			elementsToDraw.Clear();
			selectedItems.Clear();
		}

		public void ClearView()
		{
			// ClearView keeps all collections and only cancels building, releases views and resets
			// scroll and content height. Clear also drops the data.
			if (CancelBuilding != null)
				CancelBuilding();

			Release();

			scrollView.scrollPosition.y = 0;
			scrollView.areaHeight = 0;
		}

		public void ShowElement(GalleryElementModel model)
		{
			if(!filteredElements.Contains(model.Id))
				filteredElements.Add(model.Id);

			// The refresh is only queued, and the draw cache is then cleared. When the queued
			// refresh runs a frame later, Refresh re-sorts and the newly shown model appears in
			// its place.
			Refresh(true);

			elementsToDraw.Clear();
			if(FocusedItem == model && OnFocusedItemWillShow != null)
				OnFocusedItemWillShow(model);
		}

		public void HideElement(GalleryElementModel model)
		{
			HideElement(model, true, null);
		}

		public void HideElement(GalleryElementModel model, bool deosHideImmediately, Action<bool> finishAction)
		{
			// This lambda reports false to finishAction when there is no model or no view to
			// animate a deletion on.
			Action actionDisposer = () => 
			{
				if (model == null || model.View == null) 
				{
					if(finishAction != null)
						finishAction(false);
					return;
				}
			};

			using (new ActionDisposer(actionDisposer))
			{
				if(model == null)
					return;

				var id = model.Id;
				if(filteredElements.Contains(id))
				{
					filteredElements.Remove(id);
					// Removing from the cache keeps the remaining order valid, so no re-sort is
					// needed, unlike when an element is shown.
					elementsToDraw.Remove(model);
				}

				UnSelectItem(model);

				if(FocusedItem == model && OnFocusedItemWillHide != null)
					OnFocusedItemWillHide(model);

				// Only a model whose view currently overlaps the viewport gets a visible removal.
				// An off-screen one is released without a refresh.
				var onScreen = DoesPresentOnScreen(model);
				if(onScreen)
				{
					if(deosHideImmediately)
					{
						model.Release();

						Refresh(true);
					}
					else 
					{
						// For an animated hide, release and a queued refresh are appended to the
						// caller's callback, so they run after the caller's own handler when
						// View.Delete finishes.
						finishAction += (state) => 
						{
							model.Release();

							Refresh(true);
						};
						
						model.View.Delete(finishAction);
					}
				}
				else 
				{
					model.Release();
				}
			}
		}

		public bool RemoveElement(string id)
		{
			var model = Find(id);

			// Removing by id uses the animated path, not the immediate one.
			return RemoveElement(model, false, null);
		}

		public bool RemoveElement(GalleryElementModel model)
		{
			return RemoveElement(model, false, null);
		}

		public bool RemoveElement(GalleryElementModel model, bool deosHideImmediately, Action<bool> finishAction)
		{
			if (model == null || string.IsNullOrEmpty(model.Id))
				return false;

			if (OnElementWillRemoved != null)
				OnElementWillRemoved(model);

			// A model is dropped from allElements before it is hidden, so its pending
			// OnDataWasChanged handler fails the Find check and no longer refilters it.
			if (!allElements.Remove(model.Id))
				return false;

			HideElement(model, deosHideImmediately, finishAction);
			return true;
		}
		#endregion

		#region focus

		public int Index(string id)
		{
			// Returns the position in the sorted, filtered draw order, or -1 when the id does not
			// currently pass the filter.
			if(string.IsNullOrEmpty(id) || !filteredElements.Contains(id))
				return -1;

			Predicate<GalleryElementModel> match = (model) => 
			{
				return model.Id == id;
			};

			return Index(match);
		}

		public int Index(Predicate<GalleryElementModel> match)
		{
			if(match == null || filteredElements.Count == 0)
				return -1;

			// An empty cache means the sort was invalidated. It is rebuilt here so positions match
			// what Refresh will draw.
			if(elementsToDraw.Count == 0)
			{
				var comparer = GetComparison(SortingType);
				OrderBy(comparer);
			}

			for (int i = 0, count = elementsToDraw.Count; i < count; i++) 
			{
				if(match(elementsToDraw[i]))
					return i;
			}
			return -1;
		}

		public string Id(int index)
		{
			int num = elementsToDraw.Count;
			
			// An out-of-range index yields an empty string instead of throwing.
			var result = index >= 0 && index < num ?  elementsToDraw[index].Id : string.Empty;
			
			return result;
		}

		public string PreviuosId(string id, Predicate<GalleryElementModel> match = null)
		{
			if(string.IsNullOrEmpty(id) || !filteredElements.Contains(id))
				return string.Empty;

			if(elementsToDraw.Count == 0)
			{
				var comparer = GetComparison(SortingType);
				OrderBy(comparer);
			}
			
			// dummy becomes true once id is found walking backwards. From then on the first model
			// that satisfies match is returned. For draw order [a,b,c], PreviuosId("c", m => m.Id
			// != "b") returns "a".
			bool dummy = false;
			for (int i = elementsToDraw.Count - 1; i >= 0; i--) 
			{
				var model = elementsToDraw[i];
				if(model.Id != id && !dummy)
					continue;
				
				if(!dummy)
					dummy = true;
				else
				{
					if(match != null && !match(model))
						continue;
					
					return model.Id;
				}
			}
			return string.Empty;
		}
		
		public string NextId(string id, Predicate<GalleryElementModel> match = null)
		{
			if(string.IsNullOrEmpty(id) || !filteredElements.Contains(id))
				return string.Empty;
			
			if(elementsToDraw.Count == 0)
			{
				var comparer = GetComparison(SortingType);
				OrderBy(comparer);
			}

			// Same scan as PreviuosId but forward. For [a,b,c], NextId("a") returns "b", and
			// NextId("c") returns an empty string because nothing follows.
			bool dummy = false;
			for (int i = 0, count = elementsToDraw.Count; i < count; i++) 
			{
				var model = elementsToDraw[i];
				if(model.Id != id && !dummy)
					continue;
				
				if(!dummy)
					dummy = true;
				else
				{
					if(match != null && !match(model))
						continue;
					
					return model.Id;
				}
			}
			return string.Empty;
		}


		public GalleryElementModel FocusedItem
		{
			get { return _focusedItem; }
			set 
			{
				// Assigning the current item again is ignored, so highlight calls and the change
				// event happen only on a real change.
				if(_focusedItem == value)
					return;
				
				if(_focusedItem != null)
					_focusedItem.Unhighlight ();
				
				_focusedItem = value;
				
				if(_focusedItem != null)
					_focusedItem.Highlight ();
				
				if(OnFocusedItemWasChanged != null)
					OnFocusedItemWasChanged(_focusedItem);
			}
		}
		private GalleryElementModel _focusedItem;

		public event Action<GalleryElementModel> OnFocusedItemWasChanged;
		public event Action<GalleryElementModel> OnFocusedItemWillShow;
		public event Action<GalleryElementModel> OnFocusedItemWillHide;


		public bool FocusElement(GalleryElementModel model)
		{
			FocusedItem = model;

			// Centering is skipped for a model that does not pass the filter. The result reports
			// only whether focus is now set.
			CenterTheElement (model);
			return FocusedItem != null;
		}

		public bool FocusElement(string id)
		{
			var model = Find(id);
			return FocusElement(model);
		}
		#endregion focus

		#region selection
		public NotifyingHashSet<string> SelectedItems { get { return selectedItems; } }
		private NotifyingHashSet<string> selectedItems = new NotifyingHashSet<string>();
		
		public void SelectItem(GalleryElementModel item)
		{
			// Non-selectable items are ignored, so selectedItems only ever holds selectable Ids.
			if(item == null || !item.IsSelectable)
				return;
			
			item.Select();
			selectedItems.Add(item.Id);
		}
		
		public void UnSelectItem(GalleryElementModel item)
		{
			if(item == null || !item.IsSelectable)
				return;
			
			item.Unselect();
			selectedItems.Remove(item.Id);
		}

		#endregion selection

		#region sorting
		/// <summary>
		/// None has no comparer of its own and sorts by name, as GetComparison shows.
		/// </summary>
		public enum SortingTypeEnum { None = -1, ByName, ByDate }
		public SortingTypeEnum SortingType 
		{ 
			get { return _sortingType; } 
			set 
			{ 
				if(_sortingType == value) 
					return;
				
				_sortingType = value;

				// Re-sorts and refreshes at the current scroll position, then scrolls the focused
				// item back to the centre, because its row may have moved.
				ReorderElements();

				CenterTheFocusedItem();

				if(SortingTypeChanged != null)
					SortingTypeChanged(_sortingType);
			} 
		}
		/// <summary>
		/// The gallery starts sorted by date.
		/// </summary>
		private SortingTypeEnum _sortingType = SortingTypeEnum.ByDate;

		public event Action<SortingTypeEnum> SortingTypeChanged; 
		
		private IComparer<GalleryElementModel> GetComparison(SortingTypeEnum sortingType)
		{
			switch (sortingType) 
			{
			case SortingTypeEnum.ByName:
				return NameComparer.Instance;
			case SortingTypeEnum.ByDate:
				return DateComparer.Instance;
			default:
				return NameComparer.Instance;
			}
		}
		#endregion

		#region refr
		class NameComparer : IComparer<GalleryElementModel>
		{ public int Compare(GalleryElementModel x, GalleryElementModel y) { return x.Title.CompareTo(y.Title); }
			private NameComparer() {}
			private static NameComparer _instance;
			public static NameComparer Instance { get { if(_instance == null) _instance = new NameComparer(); return _instance; } }
			
			public override string ToString()
			{
				return "NameComparer";
			}
		}
		class DateComparer : IComparer<GalleryElementModel>
		{ public int Compare(GalleryElementModel x, GalleryElementModel y) {  return y.ModificationDate.CompareTo(x.ModificationDate); } 
			private DateComparer() {} 
			private static DateComparer _instance;
			public static DateComparer Instance { get { if(_instance == null) _instance = new DateComparer(); return _instance; } }
			
			public override string ToString()
			{
				return "DateComparer";
			}
		}

		public void ReorderElements()
		{
			ReorderElements(scrollView.scrollPosition.y);
		}

		public void ReorderElements(float scroll)
		{
			Sort(SortingType);
			Refresh(scroll);
		}

		private void Sort(SortingTypeEnum sortingType)
		{
			var comparer = GetComparison(sortingType);
			if (comparer == null)
				return;

			// OrderBy only appends, so the cache must be emptied first. The other callers invoke
			// OrderBy only when the cache is already empty.
			elementsToDraw.Clear();
			OrderBy(comparer);
		}

		private void OrderBy(IComparer<GalleryElementModel> comparer)
		{
			if(comparer == null)
				return;

			// Every model, including filtered-out ones, gets an Order equal to its rank in the
			// full sorted set. Only models that pass the filter are added to the draw list.
			var allModels = allElements.Values.ToArray();
			var forDraw = allModels.OrderBy(model => model, comparer);

			var order = 0;
			foreach(var model in forDraw)
			{
				model.Order = order++;
				if(HasBeenPassedFilter(model))
					elementsToDraw.Add(model);
			}
		}

		public event Action RebuildItems;
		public event Action CancelBuilding;

		[SerializeField]
		private float rebuildInterval = 120;
		/// <summary>
		/// With the default interval of 120, a periodic rebuild fires after 120 × 2 = 240 seconds
		/// of visible time.
		/// </summary>
		private float rebuildIntervalMultiplyer = 2f;
		private float rebuildCurrentTime;

		private const float checkScrollInterval = 0.1f;
		private float scrollCurrentTime;
		private float previousScrollPosition = -1;
		
		public void Rebuild()
		{
			ResetRebuildTiming();

			if(RebuildItems != null)
				RebuildItems();

			// RebuildItems handlers run first, and then a refresh is queued so the grid picks up
			// whatever they produced.
			if(IsVisible)
				Refresh(true);
		}

		private void ResetRebuildTiming()
		{
			rebuildCurrentTime = this.rebuildInterval * this.rebuildIntervalMultiplyer;
		}
		
		private void RebuildOverTime()
		{
			if (rebuildCurrentTime < 0) 
			{
				// While the application is inactive the timer stays below zero, so the rebuild
				// fires on the first visible frame after it becomes active again.
				if (!InputHelper.IsApplicationActive)
				{
					return;
				}

				Debug.LogFormat("---------------------------------\nrebuild gallery {0}", iGUIHelper.FullName(scrollView));
				Rebuild();
			}
			else
			{
				rebuildCurrentTime -=  Time.deltaTime;
			}
		}
		
		private void CheckScrollPosition()
		{
			// Scroll is sampled every 0.1 s. Moves smaller than 2 px since the last refresh are
			// ignored, and that baseline is only updated when a refresh happens.
			scrollCurrentTime -= Time.deltaTime;
			if(scrollCurrentTime <= 0)
			{
				scrollCurrentTime = checkScrollInterval;
				
				if(Math.Abs(previousScrollPosition - scrollView.scrollPosition.y) < 2f)
					return;

				previousScrollPosition = scrollView.scrollPosition.y;
				Refresh (false);
			}
		}



		public void CenterTheFocusedItem()
		{
			CenterTheElement (FocusedItem);
		}
		
		public void CenterTheElement(GalleryElementModel element)
		{
			if (!HasBeenPassedFilter (element))
				return;

			Debug.LogWarning("center element: -------------------------------\n  "+element.Title);

			// The column count comes from the same CalculateSpaces call the layout uses, so the
			// row computed here matches the drawn grid.
			var width = (int)scrollView.rect.width;
			var columns = 0;
			var padding = minVerticalSpace;
			
			CalculateSpaces(width, out columns);
			
			var order = Index(element.Id);
			var row = order / columns;
			
			// The item's vertical centre minus half the viewport height. For row 2 in a 500 px
			// view: 224 × 2.5 + 12 × 3 − 250 = 346, clamped at 0 for rows near the top.
			float vPosition = (itemHeight * (row + 0.5f)) + (padding * (row + 1)) - (scrollView.rect.height * 0.5f);
			vPosition = Mathf.Max(vPosition, 0);

			scrollView.scrollToVertical(vPosition, 0f);
		}
		
		#region refresh_request
		private void QueueRefreshRequest()
		{
			if(!IsVisible)
				return;

			// Each new request restarts the 0.1 s countdown, so bursts of requests collapse into
			// one refresh once they stop.
			doesRefreshRequestExist = true;
			refreshRequestCurrentTime = refreshRequestInterval;
		}

		private void CheckRefreshRequest()
		{
			if(!doesRefreshRequestExist)
				return;

			refreshRequestCurrentTime -= Time.deltaTime;
			if(refreshRequestCurrentTime > 0)
				return;

			refreshRequestCurrentTime = refreshRequestInterval;
			Refresh(false);
		}
		private float refreshRequestInterval = 0.1f;
		private float refreshRequestCurrentTime;
		private bool doesRefreshRequestExist = false;
		#endregion

		public void Refresh(float scrollPosition)
		{
			// A direct refresh also satisfies any pending queued request.
			doesRefreshRequestExist = false;

			if (!IsVisible)
				return;

			// Filtered elements with an empty cache mean the sort was invalidated, so it is
			// rebuilt before layout.
			if(filteredElements.Count != 0 && elementsToDraw.Count == 0)
			{
				var comparer = GetComparison(SortingType);
				OrderBy(comparer);
			}

			var height = ArrangeElements(scrollPosition, scrollView.rect, elementsToDraw);
			scrollView.areaHeight = height;
			
			// The scroll position is written back after the content height is updated, so the
			// requested offset is applied against the new height.
			scrollView.scrollPosition.y = scrollPosition;
			
			scrollView.refreshRect();
		}

		public void Refresh(bool queueReqest = false)
		{
			if (!queueReqest) 
			{
				Refresh (scrollView.scrollPosition.y);
			} 
			else 
			{
				QueueRefreshRequest();
			}
		}

		public bool DoesPresentOnScreen(GalleryElementModel model)
		{
			if(model == null || model.View == null || !model.View.IsVisible)
				return false;
			
			var topScroll = scrollView.scrollPosition.y;
			var bottomScroll = topScroll + scrollView.rect.height;
			
			var top = model.View.Y;
			var bottom = top + model.View.Height;
			// Vertical overlap test against the viewport. Touching edges count as visible.
			return !(top > bottomScroll || bottom < topScroll);
		}
		#endregion

		#region static
		private static int[] CalculateSpaces(int width, out int n)
		{
			int hPadding = minHorizontalSpace;
			
			int fixed_width = itemWidth + hPadding;
						
			// Columns that fit with one gap before each item plus a trailing gap, at least one.
			// Width 1000: (1000 − 12) / (241 + 12) = 3 columns, with a remainder of 229.
			n = Math.Max(1, (width - hPadding) / fixed_width);
			
			int remain = (width - hPadding) % fixed_width;
			int padding = 0;
			
			if(remain > 0)
			{
				// The remainder is spread evenly over the n + 1 gaps. Width 1000: 229 / 4 = 57, so
				// each gap becomes 69.
				padding = remain / (n + 1); 
				hPadding += padding;
			}
						
			int[] spaces = new int[n + 1];
			
			for(int i = 0; i < n + 1; i++)
			{
				spaces[i] = hPadding;
			}
			
			// Width 1000: 3 × 241 + 4 × 69 = 999, leaving 1 px that integer division could not
			// spread.
			int sum_width = itemWidth * n + hPadding * (n + 1);
			int free_width =  width - sum_width;
			
			int half = spaces.Length/2;
			int md = spaces.Length%2 + half;
			
			bool isZero = (spaces.Length % 2) == 0;
			
			int index = 0;
			// Leftover pixels are added in mirrored pairs from the outer gaps inward. With an odd
			// number of gaps, the middle one takes a single pixel.
			while(free_width >= 2)
			{
				if(index == md-1 && !isZero)
				{
					spaces[index] ++;
					free_width --;
				}
				else
				{
					spaces[index] ++;
					spaces[spaces.Length - index - 1] ++;
					free_width -= 2;
				}

				index ++;
				
				if(index > md-1)
					index = 0;
			}
			
			// An odd pixel left over goes to gap md − 1. For width 1000 that is gap 1, giving [69,
			// 70, 69, 69], which sums to exactly 1000.
			if(free_width != 0)
				spaces[md - 1]++;
			
			return spaces;
		}
		
		private static float ArrangeElements(float scrollPosition, Rect rect, ICollection<GalleryElementModel> elements)
		{
			if(elements == null || elements.Count == 0)
				return 0;

			var width = (int)rect.width;
			var padding = minVerticalSpace;
			int maxElementsPerRow;
			
			var spaces = CalculateSpaces(width, out maxElementsPerRow);
			
			// The row count rounds up. 7 elements in 3 columns give 3 rows and a height of 224 × 3
			// + 12 × 4 = 720.
			var rowsCount = (elements.Count / maxElementsPerRow);
			if((elements.Count % maxElementsPerRow) > 0)
				++rowsCount;
			
			var actualAreaHeight = itemHeight * rowsCount + padding * (rowsCount + 1);
			
			var topPosition = scrollPosition;
			var bottomPosition = scrollPosition + rect.height;
			
			var diff = bottomPosition - actualAreaHeight;
			// When the viewport reaches past the content, the visible bottom is clamped to the
			// content height.
			if(diff > 1)
				bottomPosition -= diff;
			
			int index = 0;
			foreach(var model in elements)
			{
				var row = index / maxElementsPerRow;
				var column = index % maxElementsPerRow;
				
				var horizontal = xOfColumn(column, spaces);
				var vertical = yOfRow(row);
				
				var elementTop = vertical;
				var elementBottom = elementTop + itemHeight;
				// Cells wholly outside the scroll window are released, and the rest are repainted
				// at their grid position. The content height is returned whatever is painted.
				if(elementBottom < topPosition || elementTop > bottomPosition)
				{
					model.Release();
				}
				else
				{
					model.Repaint(horizontal, vertical);
				}
				
				index ++;
			}
			
			return actualAreaHeight;
		}
		
		private static float xOfColumn(int column, int[] spaces)
		{
			// Sum of the preceding items' widths and every gap up to and including the one before
			// this column. Column 1 with [69, 70, 69, 69] gives 241 + 69 + 70 = 380.
			var result = column * itemWidth;
			for (int i = 0; i <= column; i++) 
			{
				result += spaces[i];
			}
			return result;
		}
		
		/// <summary>
		/// The top margin is minVerticalSpace, e.g. row 2 starts at
		/// 2*236 + 12 = 484.
		/// </summary>
		private static float yOfRow(int row)
		{
			return row * (itemHeight + minVerticalSpace) + minVerticalSpace;
		}
		
		private const int minHorizontalSpace = 12;
		private const int minVerticalSpace = 12;
		
		
		private const int itemWidth = 241;
		private const int itemHeight = 224;
		#endregion
	}
}
