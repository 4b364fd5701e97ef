/*
 * Builds the marker issue filter panel and decides, for each marker element, whether it passes the
 * current filters. Start creates the preset radio lists, a sorting selector and the toggle
 * filters, and nests the clash-property toggles inside the clash group. Events from Marker.api and
 * the Markers2 singleton, plus the public refresh methods, reload the toggle items. Each selection
 * handler copies the chosen values into a list and raises filtersChanged. Update turns that flag
 * into at most one OnFilterValueChanged per frame, and MatchFilter then reads the lists and the
 * selected presets to accept or reject each element.
 */
using System;
using iGUI;
using UnityEngine;
using System.Collections.Generic;
using ralveto;
using Sheet = ralveto.Project.Sheet;
using Daltalia.Localization;
using System.Linq;
using aux;
using vim;
using services;

/// <summary>
/// Awake reads the iGUIElement on this GameObject into container, so this attribute keeps that
/// component present.
/// </summary>
[RequireComponent(typeof(iGUIElement))]
public class MarkerFilers : MonoBehaviour, FilterRequest<MarkerElement2> {
	/// <summary>
	/// Set in Awake from the same GameObject rather than from the inspector.
	/// </summary>
	[System.NonSerialized]
	public iGUIElement container;


	[SerializeField] FiltersButton filtersButton;
	[SerializeField] MarkerRadioFilter radioFilterPrefab;
	[SerializeField] iGUIElement radioFiltersCropContainer;
	[SerializeField] iGUIElement toggleFiltersContainer;
	[SerializeField] ToggleFiltersController toggleFiltersPrefab;
	[SerializeField] MarkerSortingFilter sortingFiltersPrefab;
	/// <summary>
	/// Root group that holds the predefined presets, the sorting selector, the assignee, tag and
	/// sheet toggles and the clash group; its HasChanges drives the filters button background.
	/// </summary>
	[SerializeField] ComplexToggleFilters thisFilter;

	/// <summary>
	/// Nested group added to thisFilter in Start. While Blocked is true, MatchFilter skips both its
	/// preset and its property toggles.
	/// </summary>
	[SerializeField] ComplexToggleFilters clashFilter;
	/// <summary>
	/// Enabled through ToggleBlock; Awake gives it an empty click callback.
	/// </summary>
	[SerializeField] ui.common.Element blockArea;

	/// <summary>
	/// These controllers are instantiated from toggleFiltersPrefab in Start, not assigned in the
	/// inspector.
	/// </summary>
	ToggleFiltersController filterByAssignee;
	ToggleFiltersController filterByTags;
	ToggleFiltersController filterBySheets;
	ToggleFiltersController filterByDiscipline;
	ToggleFiltersController filterByCategory;
	ToggleFiltersController filterByLevel;
	ToggleFiltersController filterBySourceFile;
	ToggleFiltersController filterByTest;
	ToggleFiltersController filterByGrid1;
	ToggleFiltersController filterByGrid2;


	MarkerSortingFilter sortingElement;
	

	/// <summary>
	/// False only while the clash group's selected preset is the one at noClashFilterIndx;
	/// MatchFilter then skips every clash-property check.
	/// </summary>
	bool clashesAllowed = true;

	/// <summary>
	/// Each caption constant is passed to SetCaptionKey. The list below it holds the current
	/// selection as plain values copied out of the controller.
	/// </summary>
	const string byAssigneeString = "By Assignee";
	List<string> currentSelectedAssignee = new List<string>();

	const string byTagsString = "By Tag";
	List<string> currentSelectedTags = new List<string>();

	const string bySheetsString = "By Sheets";
	/// <summary>
	/// Returned by SelectedSheets and passed to OnSelectedSheetsChanged;
	/// HandleSelectedSheetsChanged replaces the list instance on each change.
	/// </summary>
	List<Sheet> currentSelectedSheets = new List<Sheet>();

	const string byDisciplineString = "By Discipline";
	List<string> currentSelectedDisciplines = new List<string>();

	const string byCategoryString = "By Category";
	List<string> currentSelectedCategories = new List<string>();

	const string byLevelString = "By Level";
	List<string> currentSelectedLevels = new List<string>();

	const string bySourceFile = "By Source File";
	List<string> currentSelectedSourceFiles = new List<string>();

	const string byTest = "By Test";
	List<string> currentSelectedTests = new List<string>();

	const string byGrid1 = "By Grid x";
	List<string> currentSelectedGrid1 = new List<string>();

	const string byGrid2 = "By Grid y";
	List<string> currentSelectedGrid2 = new List<string>();
	
	const string sortingElementString = "Sorting Order";


	/// <summary>
	/// Tags for the presets, which radioFilters_OnUserChangedFilter sends to statistics as
	/// ToString. The first five label thisFilter presets and the last three label the clash group.
	/// </summary>
	public enum PredefinedFilter {
		MY_OPEN,
		REPORTED_BY_ME,
		WATCHED_BY_ME,
		CLOSED,
		CURRENT,

		CLASH_ONLY,
		NONE_CLASH,
		ALL_ISSUES
	}

	/// <summary>
	/// Pairs a preset caption with its marker predicate and enum tag; InitRadioFilters receives
	/// lists of these.
	/// </summary>
	public class Name2Func {
		public string name;
		public Func<Marker, bool> func;
		public PredefinedFilter filterType;

		public Name2Func(string name, Func<Marker, bool>func, PredefinedFilter filterType) {
			this.name = name;
			this.func = func;
			this.filterType = filterType;
		}
	}

	/// <summary>
	/// Indices into the clash preset list built in Start. They must match the order of its Add
	/// calls: 0 is clash only, 1 is none clash and 2 is all issues.
	/// </summary>
	int noClashFilterIndx = 1;
	int allIssuesFilterIndx = 2;

	/// <summary>
	/// Fetched in Awake; supplies tags, marker sheets and the project-loaded event.
	/// </summary>
	Markers2 markers2;

	public event Action<List<Sheet>> OnSelectedSheetsChanged;
	public List<Sheet> SelectedSheets {
		get {
			return currentSelectedSheets;
		}
	}
	public bool HasChanges() {
		return thisFilter.HasChanges();
	}

	public void ResetSheetFilter() {
		filterBySheets.Reset();
	}

	/// <summary>
	/// A null sheet clears the sheet filter. Otherwise the wrapper whose sheet has the same UUID
	/// becomes the only selection. If no wrapper matches, the selection is left unchanged.
	/// </summary>
	public void SetSheetFilter(Sheet sheet) {
		if (sheet == null) {
			ResetSheetFilter();
		} else {
			var wrappers = filterBySheets.GetItems().ConvertAll<SheetFilterWarapper>(w => w as SheetFilterWarapper);
			if (wrappers != null) {
				var resWrapper = wrappers.Find(s => s.sheet.UUID == sheet.UUID);
				if(resWrapper != null) {
					filterBySheets.Reset();
					filterBySheets.SelectItem(resWrapper);
				}
			}
		}
	}

	/// <summary>
	/// Subscribes to clash and project events; the controllers those handlers refresh are created
	/// later, in Start.
	/// </summary>
	void Awake() {
		markers2 = Singleton<Markers2>.Instance;
		container = GetComponent<iGUIElement>();
		blockArea.clickCallback += () => {};

		Marker.api.OnClashPropChanged += HandleOnClashPropChanged;
		Marker.api.OnClashesExistChanged += UpdateClashFiltersAvailability;
		markers2.OnLoadedProjectChanged += HandleLoadedProjectChanged;
	}

	/// <summary>
	/// Routes each clash property change to the handler that reloads that property's toggle items;
	/// any other value is ignored.
	/// </summary>
	void HandleOnClashPropChanged (Marker.ClashProp prop) {
		switch (prop) {
			case Marker.ClashProp.Category:
				HandleClashCategoryChanged();
				break;
			case Marker.ClashProp.Discipline:
				HandleClashDisciplineChanged();
				break;
			case Marker.ClashProp.Level:
				HandleClashLevelChanged();
				break;
			case Marker.ClashProp.SourceFile:
				HandleClashSourceFileChanged();
				break;
			case Marker.ClashProp.Test:
				HandleClashTestsChanged();
				break;
			case Marker.ClashProp.GridLine1:
				HandleClashGridLine1Changed();
				break;
			case Marker.ClashProp.GridLine2:
				HandleClashGridLine2Changed();
				break;
		}
	}

	/// <summary>
	/// The flag merges any number of selection changes made in one frame into a single
	/// notification; afterwards the button background shows whether the root group differs from its
	/// defaults.
	/// </summary>
	void Update() {
		if (filtersChanged) {
			filtersChanged = false;
			if (OnFilterValueChanged != null) 
				OnFilterValueChanged();
			filtersButton.ShowFullBackground(thisFilter.HasChanges());
		}
	}

	public void ToggleVisibility(bool visible) {
		container.setEnabled(visible);
	}

	/// <summary>
	/// Rebuilds the sheet items from SheetsHelper, then re-reads the selection so
	/// currentSelectedSheets and its listeners match what Refresh kept.
	/// </summary>
	public void HangeSheetsChanged() {
		var tmpSheets = new List<IGotName>();
		tmpSheets = SheetsHelper.GetSheets().ConvertAll(s => new SheetFilterWarapper(s) as IGotName);
		filterBySheets.Refresh(tmpSheets);
		HandleSelectedSheetsChanged();
	}

	/// <summary>
	/// Users are wrapped in UserNameWrapper; assignee matching later compares their e-mails.
	/// </summary>
	public void HangeTeamChanged() {
		var users = Singleton<AccountController>.Instance.Users.ConvertAll(u => new UserNameWrapper(u) as IGotName);
		filterByAssignee.Refresh(users);
		HandleSelectedAssigneeChanged();
	}

	public void HandleTagsChanged() {
		var tagsStr = markers2.GetTags().ConvertAll(t => new StringWrapper(t) as IGotName);
		filterByTags.Refresh(tagsStr);
		HandleSelectedTagsChanged();
	}

	/// <summary>
	/// With no clashes, the group is forced to the all-issues preset, cleared, hidden and blocked,
	/// so MatchFilter ignores it. When clashes appear again it is shown and unblocked, and its
	/// selection stays as it was.
	/// </summary>
	void UpdateClashFiltersAvailability() {
		if (Marker.api.IsExistClashes()) {
			clashFilter.container.setEnabled(true);
			clashFilter.Blocked = false;
		} else {
			clashFilter.radioFilters.SelectFilter(allIssuesFilterIndx);
			clashFilter.ClearSelected();
			clashFilter.container.setEnabled(false);
			clashFilter.Blocked = true;
		}
	}

	/// <summary>
	/// Each clash-property handler follows one pattern: read that property's values from
	/// Marker.api, wrap them as StringWrapper, refresh the toggle, then copy the surviving
	/// selection into the matching list.
	/// </summary>
	void HandleClashCategoryChanged() {
		var cats = Marker.api.GetClashProps(Marker.ClashProp.Category);
		var catWrappers = cats.ConvertAll(t => new StringWrapper(t) as IGotName);
		filterByCategory.Refresh(catWrappers);
		HandleSelectedCategoryChanged();
	}

	void HandleClashDisciplineChanged () {
		var disciplines = Marker.api.GetClashProps(Marker.ClashProp.Discipline);
		var discWrappers = disciplines.ConvertAll(t => new StringWrapper(t) as IGotName);
		filterByDiscipline.Refresh(discWrappers);
		HandleSelectedDisciplineChanged();
	}

	void HandleClashLevelChanged () {
		var levels = Marker.api.GetClashProps(Marker.ClashProp.Level);
		var levelWrappers = levels.ConvertAll(t => new StringWrapper(t) as IGotName);
		filterByLevel.Refresh(levelWrappers);
		HandleSelectedLevelChanged();
	}

	void HandleClashSourceFileChanged () {
		var sourceFiles = Marker.api.GetClashProps (Marker.ClashProp.SourceFile);
		var sourceFilesWrappers = sourceFiles.ConvertAll (t => new StringWrapper (t) as IGotName);
		filterBySourceFile.Refresh (sourceFilesWrappers);
		HandleSelectedSourceFileChanged();
	}

	void HandleClashTestsChanged () {
		var tests = Marker.api.GetClashProps (Marker.ClashProp.Test);
		var testWrappers = tests.ConvertAll (t => new StringWrapper (t) as IGotName);
		filterByTest.Refresh (testWrappers);
		HandleSelectedTestChanged();
	}

	void HandleClashGridLine1Changed () {
		var gridLines1 = Marker.api.GetClashProps(Marker.ClashProp.GridLine1);
		var gridLine1Wrappers = gridLines1.ConvertAll (t => new StringWrapper (t) as IGotName);
		filterByGrid1.Refresh(gridLine1Wrappers);
		HandleSelectedGrid1Changed();
	}

	void HandleClashGridLine2Changed () {
		var gridLines2 = Marker.api.GetClashProps(Marker.ClashProp.GridLine2);
		var gridLine2Wrappers = gridLines2.ConvertAll (t => new StringWrapper (t) as IGotName);
		filterByGrid2.Refresh(gridLine2Wrappers);
		HandleSelectedGrid2Changed();
	}

	/// <summary>
	/// A new project resets the root group first, then re-evaluates clash availability and reloads
	/// every clash property list.
	/// </summary>
	void HandleLoadedProjectChanged(Project obj) {
		ResetAll();
		UpdateClashFiltersAvailability();
		HandleClashCategoryChanged();
		HandleClashDisciplineChanged();
		HandleClashLevelChanged();
		HandleClashSourceFileChanged();
		HandleClashTestsChanged();
		HandleClashGridLine1Changed();
		HandleClashGridLine2Changed();
	}

	public void ResetAll() {
		thisFilter.Reset();
	}

	/// <summary>
	/// Enabling blockArea covers the panel; refreshRect relays out the container afterwards.
	/// </summary>
	public void ToggleBlock(bool blocked) {
		blockArea.setEnabled(blocked);
		container.refreshRect();
	}

	/// <summary>
	/// Builds the whole panel. It runs after Awake, so the event handlers subscribed there only
	/// find controllers once this has finished.
	/// </summary>
	void Start() {
        var tmpPredefList = new List<Name2Func>();
        tmpPredefList.Add(new Name2Func("My open issues", MyOpenIssues, PredefinedFilter.MY_OPEN));
        tmpPredefList.Add(new Name2Func("Reported by me", ReportedByMe, PredefinedFilter.REPORTED_BY_ME));
        tmpPredefList.Add(new Name2Func("Watched by me", WatchedByMe, PredefinedFilter.WATCHED_BY_ME));
        tmpPredefList.Add(new Name2Func("Closed issues", ClosedIssues, PredefinedFilter.CLOSED));
        tmpPredefList.Add(new Name2Func("Current issues", NotClosedIssues, PredefinedFilter.CURRENT));

        // Five presets give Count - 1 = 4, so "Current issues" is selected at start.
        thisFilter.InitRadioFilters(tmpPredefList, tmpPredefList.Count - 1);
        thisFilter.radioFilters.OnFilterValueChanged += () => {
            filtersChanged = true;
        };

        // Only user-made preset changes reach statistics; programmatic changes use
        // OnFilterValueChanged above.
        thisFilter.radioFilters.OnUserChangedFilter += radioFilters_OnUserChangedFilter;

        // The sorting selector starts empty and then receives its four fixed options.
        sortingElement = CreateSortingFilter(sortingElementString, HandleSortingChanged, SendSortngChanged);
        var sortRes = new List<IGotName>();
        sortRes.Add(new SortingWarpper("Date", MarkerSortingFilter.eSortings.eDate));
        sortRes.Add(new SortingWarpper("Status", MarkerSortingFilter.eSortings.eStatus));
        sortRes.Add(new SortingWarpper("Deadline", MarkerSortingFilter.eSortings.eDeadline));
        sortRes.Add(new SortingWarpper("Assignee", MarkerSortingFilter.eSortings.eAssignee));
        sortingElement.Refresh(sortRes);

        thisFilter.AddFilter(sortingElement);

        filterByAssignee = CreateToggleFilter(byAssigneeString, HandleSelectedAssigneeChanged, () => Statistics.AddStat(StatActionType.IssueFilterByAssignee));
        thisFilter.AddFilter(filterByAssignee);

        filterByTags = CreateToggleFilter(byTagsString, HandleSelectedTagsChanged, () => Statistics.AddStat(StatActionType.IssueFilterByTag));
        filterByTags.ToggleCrossButtonVisibility(true);
        thisFilter.AddFilter(filterByTags);

        filterBySheets = CreateToggleFilter(bySheetsString, HandleSelectedSheetsChanged, () => Statistics.AddStat(StatActionType.IssueFilterSheet));
        thisFilter.AddFilter(filterBySheets);

        // Moves the clash group to the last position among its transform siblings.
        clashFilter.transform.SetAsLastSibling();
        thisFilter.AddFilter(clashFilter);
        var clashPredefList = new List<Name2Func>();
        // Reassigns the field values so they match the three Add calls below; changing that order
        // means changing these indices.
        noClashFilterIndx = 1;
        allIssuesFilterIndx = 2;
        clashPredefList.Add(new Name2Func("Clash only issues", ClashIssues, PredefinedFilter.CLASH_ONLY));
        clashPredefList.Add(new Name2Func("None clash issues", NoClashIssues, PredefinedFilter.NONE_CLASH));
        clashPredefList.Add(new Name2Func("All issues", AllIssues, PredefinedFilter.ALL_ISSUES));
        clashFilter.SetCaptionKey("Clashes");
        // allIssuesFilterIndx is 2, so the clash group starts on "All issues".
        clashFilter.InitRadioFilters(clashPredefList, allIssuesFilterIndx);
        // Example: picking index 1 ("None clash issues") sets clashesAllowed to false, so every
        // clash toggle is blocked and hidden. Picking index 0 or 2 shows them again.
        clashFilter.OnRadioFilterValueChanged += () => {
            clashesAllowed = clashFilter.radioFilters.GetSelectedIndx() != noClashFilterIndx;
            foreach (var tFilter in clashFilter.toggleFilters) {
                tFilter.Blocked = !clashesAllowed;
                tFilter.container.setEnabled(clashesAllowed);
            }
            filtersChanged = true;
        };

        clashFilter.radioFilters.OnUserChangedFilter += radioFilters_OnUserChangedFilter;

        filterByDiscipline = CreateToggleFilter(byDisciplineString, HandleSelectedDisciplineChanged, () => Statistics.AddStat(StatActionType.ClashesFilterByDiscipline));
        filterByDiscipline.ToggleCrossButtonVisibility(true);
        clashFilter.AddFilter(filterByDiscipline);

        filterByCategory = CreateToggleFilter(byCategoryString, HandleSelectedCategoryChanged, () => Statistics.AddStat(StatActionType.ClashesFilterByCategory));
        filterByCategory.ToggleCrossButtonVisibility(true);
        clashFilter.AddFilter(filterByCategory);

        filterByLevel = CreateToggleFilter(byLevelString, HandleSelectedLevelChanged, () => Statistics.AddStat(StatActionType.ClashesFilterByLevel));
        filterByLevel.ToggleCrossButtonVisibility(true);
        clashFilter.AddFilter(filterByLevel);

        filterBySourceFile = CreateToggleFilter(bySourceFile, HandleSelectedSourceFileChanged, () => Statistics.AddStat(StatActionType.ClashesFilterBySourceFile));
        filterBySourceFile.ToggleCrossButtonVisibility(true);
        clashFilter.AddFilter(filterBySourceFile);

        filterByTest = CreateToggleFilter(byTest, HandleSelectedTestChanged, () => Statistics.AddStat(StatActionType.ClashesFilterByTest));
        filterByTest.ToggleCrossButtonVisibility(true);
        clashFilter.AddFilter(filterByTest);

        filterByGrid1 = CreateToggleFilter(byGrid1, HandleSelectedGrid1Changed, () => Statistics.AddStat(StatActionType.ClashesFilterByGridX));
        filterByGrid1.ToggleCrossButtonVisibility(true);
        clashFilter.AddFilter(filterByGrid1);

        filterByGrid2 = CreateToggleFilter(byGrid2, HandleSelectedGrid2Changed, () => Statistics.AddStat(StatActionType.ClashesFilterByGridY));
        filterByGrid2.ToggleCrossButtonVisibility(true);
        clashFilter.AddFilter(filterByGrid2);

        // When the GUIMarkers singleton carries an iGUIElement, the root group's text is anchored
        // to it.
        var markersInstance = Singleton<GUIMarkers>.Instance;
		if (markersInstance != null) {
			var container = markersInstance.GetComponent<iGUIElement>();
            if (container != null)
                thisFilter.SetTextAnchor(container, true);
        }  
    }

    /// <summary>
    /// Shared by both radio groups; records which preset the user chose.
    /// </summary>
    void radioFilters_OnUserChangedFilter(PredefinedFilter fType) {
		Statistics.AddStat(StatActionType.IssueFilterPreset, "type", fType.ToString());
	}

	void SendSortngChanged() {
		Statistics.AddStat(StatActionType.IssueChangeSortingOrder);
	}

	/// <summary>
	/// Acts only when exactly one sort option is selected. It sets MarkersHelper's secondary
	/// comparer and third comparer, then asks the markers list to re-sort. Date sorting uses
	/// created date alone, while the other options use created date as the third key.
	/// </summary>
	void HandleSortingChanged() {
		var res = sortingElement.SelectedItems();
		if (res.Count == 1) {
			var sorting = res[0] as SortingWarpper;
			switch (sorting.sort) {
				case MarkerSortingFilter.eSortings.eDate:
					MarkersHelper.secondary = MarkersHelper.MarkerCompareByCreatedDate;
					MarkersHelper.third = null;
					break;
				case MarkerSortingFilter.eSortings.eDeadline:
					MarkersHelper.secondary = MarkersHelper.MarkerCompareByDeadline;
					MarkersHelper.third = MarkersHelper.MarkerCompareByCreatedDate;
					break;
				case MarkerSortingFilter.eSortings.eStatus:
					MarkersHelper.secondary = MarkersHelper.MarkerCompareByStatus;
					MarkersHelper.third = MarkersHelper.MarkerCompareByCreatedDate;
					break;
				case MarkerSortingFilter.eSortings.eAssignee:
					MarkersHelper.secondary = MarkersHelper.MarkerCompareByAssigne;
					MarkersHelper.third = MarkersHelper.MarkerCompareByCreatedDate;
					break;
			}
			Singleton<GUIMarkersList>.Instance.SortMarkers();
		}
	}

	/// <summary>
	/// Clears and refills the same list instance, unlike the assignee, tag and sheet handlers,
	/// which replace theirs. Every selected item is cast to StringWrapper.
	/// </summary>
	void HandleSelectedChanged(ToggleFiltersController toggle, List<string> list) {
		var res = toggle.SelectedItems();
		list.Clear();
		list.AddRange(res.ConvertAll(w => (w as StringWrapper).name));
		filtersChanged = true;
	}

	void HandleSelectedDisciplineChanged () {
		HandleSelectedChanged(filterByDiscipline, currentSelectedDisciplines);
	}

	void HandleSelectedCategoryChanged () {
		HandleSelectedChanged(filterByCategory, currentSelectedCategories);
	}

	void HandleSelectedLevelChanged () {
		HandleSelectedChanged(filterByLevel, currentSelectedLevels);
	}

	void HandleSelectedSourceFileChanged () {
		HandleSelectedChanged (filterBySourceFile, currentSelectedSourceFiles);
	}

	void HandleSelectedTestChanged () {
		HandleSelectedChanged (filterByTest, currentSelectedTests);
	}

	void HandleSelectedGrid1Changed () {
		HandleSelectedChanged(filterByGrid1, currentSelectedGrid1);
	}

	void HandleSelectedGrid2Changed () {
		HandleSelectedChanged(filterByGrid2, currentSelectedGrid2);
	}

	/// <summary>
	/// Returns the same localized message whatever filters are active.
	/// </summary>
	public string GetFiltersString() {
		return Singleton<LocalizationImpl>.Instance.Localize("There are no issues that match current filters.\n\n Try to change filter settings.");
	}

	void HandleSelectedAssigneeChanged() {
		var res = filterByAssignee.SelectedItems();
		// Assignees are stored as user e-mails, and MatchFilter compares these with
		// marker.Assigned.
		currentSelectedAssignee = res.ConvertAll(w => (w as UserNameWrapper).user.EMail);
		filtersChanged = true;
	}

	void HandleSelectedTagsChanged() {
		var res = filterByTags.SelectedItems();
		currentSelectedTags = res.ConvertAll(w => (w as StringWrapper).name);
		filtersChanged = true;
	}

	/// <summary>
	/// Unlike the other handlers, this one also notifies OnSelectedSheetsChanged immediately rather
	/// than waiting for Update.
	/// </summary>
	void HandleSelectedSheetsChanged() {
		var res = filterBySheets.SelectedItems();
		currentSelectedSheets = res.ConvertAll(w => (w as SheetFilterWarapper).sheet);
		if (OnSelectedSheetsChanged != null) {
			OnSelectedSheetsChanged(currentSelectedSheets);
		}
		filtersChanged = true;
	}

	/// <summary>
	/// Instantiates a toggle prefab, starts it with no items and sets its caption. onChange fires
	/// on every selection change, while sendStat is attached only to user clicks.
	/// </summary>
	ToggleFiltersController CreateToggleFilter(string name, Action onChange, Action sendStat = null) {
		var emptyList = new List<IGotName>();
		var newObject = GameObject.Instantiate(toggleFiltersPrefab.gameObject);
		var newFilter = newObject.GetComponent<ToggleFiltersController>();
		newFilter.Refresh(emptyList);
		newFilter.SetCaptionKey(name);
		newFilter.onSelectedChanged += onChange;
		if (sendStat != null) {
			newFilter.onUserClick += sendStat;
		}
		return newFilter;
	}

	/// <summary>
	/// Same construction as CreateToggleFilter, but from the sorting prefab.
	/// </summary>
	MarkerSortingFilter CreateSortingFilter(string name, Action onChange, Action sendStat = null) {
		var emptyList = new List<IGotName>();
		var newObject = GameObject.Instantiate(sortingFiltersPrefab.gameObject);
		var newFilter = newObject.GetComponent<MarkerSortingFilter>();
		newFilter.Refresh(emptyList);
		newFilter.SetCaptionKey(name);
		newFilter.onSelectedChanged += onChange;
		if (sendStat != null) {
			newFilter.onUserClick += sendStat;
		}
		return newFilter;
	}

    //FilterRequest implementation
    bool filtersChanged;

    /// <summary>
    /// The filter always reports itself as active.
    /// </summary>
    public bool IsActive {
		get {
			return true;
		}
	}

	public string NoMatchesFoundMessage {
		get {
			return GetFiltersString();
		}
	}

	public event Action OnFilterValueChanged;

	int order;
	/// <summary>
	/// Simply stores whatever value the caller assigns.
	/// </summary>
	public int OrderID {
		get {
			return order;
		}
		set {
			order = value;
		}
	}

	/// <summary>
	/// Checks run cheapest first and stop at the first rejection. An element without marker data
	/// never passes, and an empty selection list places no restriction.
	/// </summary>
	public bool MatchFilter(MarkerElement2 item) {
		
		if (item.markerComponent == null || item.markerComponent.data == null)
			return false;
		var marker = item.markerComponent.data;

		// The root preset predicate is applied whenever one is selected.
		if (thisFilter.radioFilters.currentSelector != null && !thisFilter.radioFilters.currentSelector(marker))
			return false;

		// The clash preset counts only while the group is not blocked.
		if (!clashFilter.Blocked && clashFilter.radioFilters.currentSelector != null && !clashFilter.radioFilters.currentSelector(marker))
			return false;

		// Passes when marker.Assigned equals any selected e-mail.
		if (currentSelectedAssignee.Any()) {
			if (!currentSelectedAssignee.Exists(w => w == marker.Assigned))
				return false;
		}

		// Example: with tags {a, b} selected and a marker tagged {a}, cross mode rejects it
		// because b is missing, while normal mode accepts it because a is present.
		if (currentSelectedTags.Any()) {
			var tags = marker.notNullTags();
			if (filterByTags.CrossItems()) {
				if(!currentSelectedTags.TrueForAll(t => tags.Exists(ct => ct == t)))
					return false;
			} else {
				if (!currentSelectedTags.Exists(t => tags.Exists(ct => ct == t)))
					return false;
			}
		}

		// Passes when any of the marker's sheets shares a UUID with any selected sheet.
		if (currentSelectedSheets.Any()) {
			var sheets = markers2.GetMarkerSheets(item.markerComponent);
			if (!sheets.Exists(s => {
				return currentSelectedSheets.Exists(s2 => s2.UUID == s.UUID);
			}))
				return false;
		}

		// Clash-property toggles apply only while the group is unblocked and the none-clash preset
		// is not selected.
		if (!clashFilter.Blocked && clashesAllowed) {
			if (!IsMatchByClashProp(marker, Marker.ClashProp.Discipline, currentSelectedDisciplines, filterByDiscipline.CrossItems())) 
				return false;
			if (!IsMatchByClashProp(marker, Marker.ClashProp.Category, currentSelectedCategories, filterByCategory.CrossItems())) 
				return false;
			if (!IsMatchByClashProp(marker, Marker.ClashProp.Level, currentSelectedLevels, filterByLevel.CrossItems()))
				return false;
			if (!IsMatchByClashProp(marker, Marker.ClashProp.Test, currentSelectedTests, filterByTest.CrossItems()))
				return false;
			if (!IsMatchByClashProp(marker, Marker.ClashProp.SourceFile, currentSelectedSourceFiles, filterBySourceFile.CrossItems()))
				return false;
			if (!IsMatchByClashProp (marker, Marker.ClashProp.GridLine1, currentSelectedGrid1, filterByGrid1.CrossItems ())) 
				return false;
			if (!IsMatchByClashProp (marker, Marker.ClashProp.GridLine2, currentSelectedGrid2, filterByGrid2.CrossItems ())) 
				return false;
		}

		return true;
	}

	/// <summary>
	/// An empty selection always matches. In cross mode the marker must have every selected value,
	/// and otherwise one of them is enough.
	/// </summary>
	bool IsMatchByClashProp (Marker data, Marker.ClashProp prop, List<string> selected, bool cross = false) {
		if (cross) {
			if (!selected.Any() || data.IsExistAllClashProps(prop, selected))
				return true;
			return false;
		} else {
			if (!selected.Any() || data.IsExistOneOfClashProps(prop, selected))
				return true;
			return false;
		}
	}

	
	// Filters
	bool MyOpenIssues(Marker item) {
		// Excludes both Closed and Solved, then requires the current user's e-mail as assignee.
		if (item.Status != Marker.StatusEnum.Closed && item.Status != Marker.StatusEnum.Solved) {
			return item.Assigned == Singleton<AccountController>.Instance.UserEmail;
		}
		return false;
	}

	bool ClosedIssues(Marker item) {
		return item.Status == Marker.StatusEnum.Closed;
	}

	bool ReportedByMe(Marker item) {
		// Only Closed is excluded here, so solved issues still count.
		if (item.Status != Marker.StatusEnum.Closed)
			return item.Reporter == Singleton<AccountController>.Instance.UserEmail;
		return false;
	}

	bool WatchedByMe(Marker item) {
		if (item.Status == Marker.StatusEnum.Closed) return false;
		// The assignee counts as a watcher even when absent from the watchers list.
		if (item.Assigned == Singleton<AccountController>.Instance.UserEmail) 
								return true;
		return item.notNullWatchers().Exists(e => e == Singleton<AccountController>.Instance.UserEmail);
	}

	bool NotClosedIssues(Marker item) {
		// Solved issues are not Closed, so they count as current.
		return !(item.Status == Marker.StatusEnum.Closed);
	}

	bool NoClashIssues(Marker item) {
		// An issue counts as non-clash only when its clash field is null.
		return item.clash == null;
	}

	bool ClashIssues(Marker item) {
		// Uses the marker's own IsExistClash check rather than testing the clash field.
		return item.IsExistClash();
	}

	bool AllIssues(Marker item) {
		// Always true, so this preset never rejects a marker.
		return true;
	}
}
