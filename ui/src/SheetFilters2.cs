/*
 * Sheet filter panel. It builds categories of selectable values from the loaded project's sheet
 * groups plus a tags category and an overlay category. As a FilterRequest over DocumentNode, it
 * passes a document only if every category's match function accepts it. A text search hides items
 * and categories whose display names lack the typed text. Selection changes only set
 * filtersChanged; Update consumes that flag, recomputes IsActive and raises OnFilterValueChanged,
 * so several changes in one frame give one notification. The categories list is shared by
 * reference with the list builder, which redraws after SetDirty.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;
using aux;
using ui5;


public class SheetFilters2 : MonoBehaviour, FilterRequest<DocumentNode>
{
    #region Static initial methods
    /// <summary>
    /// Text search over category and item display names. Its one request is connected in Awake.
    /// </summary>
    [NonSerialized]
    public FilterImpl<IGotName> filter = new FilterImpl<IGotName>();
    private class ItemSearchRequest : SearchRequest5<IGotName>
    {
        public ItemSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0)
            : base(view, orderId)
        {
        }
        /// <summary>
        /// Case-insensitive substring test on the display name, where an empty query accepts
        /// everything. With the query "lev", "Level 2" passes and "Roof" does not.
        /// </summary>
        public override bool MatchFilter(IGotName item)
        {
            if (this.StringRequest == string.Empty)
                return true;
            return item.nameStr.ToLower().Contains(StringRequest.ToLower());
        }
    }
    #endregion

    [SerializeField] private GameObject container               = null;
    [SerializeField] private SheetFiltersListBuilder listBuilder= null;
    [SerializeField] private SimpleFilterViewImpl5 filterInput  = null;
    [SerializeField] private Button resetBtn                    = null;
    /// <summary>
    /// categories keeps display order, while name2category indexes the same models by raw key so
    /// RefershFilters can tell which groups already have a category. Every add and remove touches
    /// both.
    /// </summary>
    private List<SheetFilterCategoryModel> categories           = new List<SheetFilterCategoryModel>();
    private Dictionary<string, SheetFilterCategoryModel> name2category = new Dictionary<string, SheetFilterCategoryModel>();

    /// <summary>
    /// Set by refreshes and by any category's OnChange, then read and cleared in Update.
    /// </summary>
    private bool filtersChanged = false;

    /// <summary>
    /// Raw keys of the two overlay values. MatchFilter_OverlayCategory compares selected item names
    /// against them.
    /// </summary>
    private string hasOverlayName   = UserText.HasOverlayKey;
    private string noOverlayName    = UserText.NoOverlayKey;
    private bool _isActive = false;

    public bool Visible
    {
        get { return container.activeSelf; }
        set { container.SetActive(value); }
    }

    private void Awake()
    {
        // Shares the list by reference, so the builder sees later edits to categories without
        // relinking.
        listBuilder.LinkList(categories);
        listBuilder.IsActive = true;

        filter.OnFilterChanged += this.HandleOnFilterChanged;
        filter.ConnectRequest(new ItemSearchRequest(this.filterInput));
        this.resetBtn.onClick.AddListener(this.Reset);
    }
    
    private void Start()
    {
        // Each of these three sources triggers a full RefershFilters, and OnDestroy removes the
        // same three handlers.
        Singleton<DocumentsTagsManager>.Instance.OnTagsChanged   += this.RefershFilters;
        amazon.lib.RevisionControl.OnSheetsUpdated     += this.RefershFilters;
        LoadedProject.OnProjectWasChanged              += this.Instance_LoadedProjectChanged;
    }

    private void OnDestroy()
    {
        Singleton<DocumentsTagsManager>.Instance.OnTagsChanged   -= this.RefershFilters;
        amazon.lib.RevisionControl.OnSheetsUpdated     -= this.RefershFilters;
        LoadedProject.OnProjectWasChanged              -= this.Instance_LoadedProjectChanged;
    }

    private void Instance_LoadedProjectChanged(ralveto.Project obj)
    {
        this.RefershFilters();
    }

    /// <summary>
    /// With search text, an item stays visible only if its name matches. A category stays visible
    /// if any item matches or its own name does, and ExpandedByValue is set to whether some item
    /// matched. With the query "wall", category "Type" holding "Wall A" keeps only that item and is
    /// expanded-by-value, while a category named "Wall Finish" with no matching items stays visible
    /// but is not. With empty text, every flag resets.
    /// </summary>
    protected virtual void HandleOnFilterChanged()
    {
        if (!this.filterInput.IsNullOrEmpty())
        {
            foreach (SheetFilterCategoryModel category in categories)
            {
                bool      groupHasSelected    = false;

                foreach (SheetFilterItemModel item in category.items)
                {
                    item.isFiltered = !filter.PassFilter(item);

                    groupHasSelected |= (!item.isFiltered);
                }

                bool      categoryPass = groupHasSelected || filter.PassFilter(category);
                category.isFiltered        = !categoryPass;
                category.ExpandedByValue = groupHasSelected;
            }
        }
        else
        {
            foreach (SheetFilterCategoryModel category in categories)
            {
                category.ExpandedByValue = false;
                category.isFiltered = false;

                foreach (SheetFilterItemModel item in category.items)
                {
                    item.isFiltered = false;
                }
            }
        }
        // Only visibility changed here, not selection, so filtersChanged is left alone.
        this.listBuilder.SetDirty();
    }

    /// <summary>
    /// Reconciles categories with the project's current sheet groups in place. Existing categories
    /// are refreshed with their new values, those whose group vanished are released and dropped,
    /// and new groups get a category. The result is then pruned and reordered. Nothing changes when
    /// no project is loaded or it has no groups.
    /// </summary>
    private void RefershFilters()
    {
        string tagsName             = UserText.TagsFilterKey;
        string overlayName          = UserText.OverlayFilterKey;

        ralveto.Project project = LoadedProject.Instance;
        if (project == null)
            return;

        var                         sheetGroups     = project.Prj4_GetSheetGroups();
        if (sheetGroups == null)
            return;

        // The tags group is added only when at least one tag exists. With none, an existing tags
        // category is removed by the loop below like any missing group.
        var                         tags            = Singleton<DocumentsTagsManager>.Instance.GetAllTags();
        if (tags.Count > 0)
            sheetGroups[tagsName]                   = tags;


        // The overlay group is always added and always holds the same two values.
        HashSet<string>             overlay         = new HashSet<string>(); 
        overlay.Add(this.hasOverlayName);
        overlay.Add(this.noOverlayName);
        sheetGroups[overlayName]                    = overlay;

        // Iterates backwards so that RemoveAt does not shift the indices still to be visited.
        for (int i                                  = this.categories.Count - 1; i >= 0; i--)
        {
            SheetFilterCategoryModel    category    = this.categories[i];
            HashSet<string>             keys        = null;
            if (sheetGroups.TryGetValue(category.name, out keys))
            {
                // Each category's Refresh result is OR-ed in, so a true from any category is kept.
                this.filtersChanged                 |=
                    category.Refresh(keys.ToList());
            }
            else
            {
				// Dropping a category that had selections changes which documents pass, so
				// listeners must be notified.
				if (category.selectedCount > 0)
				{
					this.filtersChanged 					= true;
				}
                category.Release();
                category.ReleaseItems();
                this.categories.RemoveAt(i);
                this.name2category.Remove(category.name);
            }
        }


        foreach (var keyValue in sheetGroups)
        {
            string      sheetKey            = keyValue.Key;
            if (!this.name2category.ContainsKey(sheetKey))
            {
                // Only the tags and overlay captions are localized, and only the overlay values.
                // All other captions and values are shown as they come from the sheet groups.
                bool          localizeCaption     = sheetKey == overlayName || sheetKey == tagsName;
                bool          localizeCategories  = sheetKey == overlayName;
                SheetFilterCategoryModel newCategory = null;


                // The lambdas capture the variable newCategory, which is still null here. It is
                // assigned just after CreateCategory, so each closure reads its own finished
                // category when it is later called.
                Func<DocumentNode, bool> filterFunction     = null;

                if (sheetKey == tagsName)
                    filterFunction = doc => this.MatchFilter_TagsCategory(newCategory, doc);
                else if (sheetKey == overlayName)
                    filterFunction = doc => this.MatchFilter_OverlayCategory(newCategory, doc);
                else
                    filterFunction = doc => this.MatchFilter_StandartCategory(newCategory, doc);

                var c   = this.CreateCategory(sheetKey, localizeCaption, keyValue.Value.ToList(), localizeCategories, filterFunction);
                newCategory = c;
                this.categories.Add(c);
                this.name2category[sheetKey]  = c;
            }
        }


        // Drops ordinary categories named "name" in any letter case, or holding fewer than two
        // values. For example, a group with the single value "A" is removed. The tags and overlay
        // categories are exempt.
        for (int i                          = this.categories.Count - 1; i >= 0; i--)
        {
            var   category                  = this.categories[i];
            if (category.name != tagsName &&
                category.name != overlayName)
            {
                if ( (category.name.ToLower() == "name") || (category.items.Count < 2)  )
                {
                    category.Release();
                    category.ReleaseItems();
                    this.categories.RemoveAt(i);
                    this.name2category.Remove(category.name);
                }
            }
        }

        // Tags moves to the front first and overlay second, so the final order is overlay, tags,
        // then the remaining categories in insertion order.
        int tagsIndex                       = this.categories.FindIndex(c => c.name == tagsName);
        if (tagsIndex >= 0)
        {
            var category                    = this.categories[tagsIndex];
            this.categories.RemoveAt(tagsIndex);
            this.categories.Insert(0, category);
        }


        int overlayIndex                    = this.categories.FindIndex(c => c.name == overlayName);
        if (overlayIndex >= 0)
        {
            var category                    = this.categories[overlayIndex];
            this.categories.RemoveAt(overlayIndex);
            this.categories.Insert(0, category);
        }

        this.listBuilder.SetDirty();
    }

    /// <summary>
    /// Wires the category's clear and expand events back to this panel and fills its values. Its
    /// OnChange only raises filtersChanged, which Update handles later. The match function is
    /// attached last.
    /// </summary>
    private SheetFilterCategoryModel CreateCategory(string categoryName, bool localizeCaption, List<string> namesList, bool localizeCategoriesList, Func<DocumentNode, bool> filterFunction)
    {
        var newCategory = new SheetFilterCategoryModel(categoryName, localizeCaption, localizeCategoriesList);
        newCategory.OnClear            += () => this.HandleOnClear(newCategory);
        newCategory.OnExpandCollapse   += () => this.HandleOnExpandCollapse(newCategory);

        newCategory.OnChange            += () => this.filtersChanged = true;
        newCategory.Refresh(namesList);
        newCategory.matchFilter         = filterFunction;

        return newCategory;
    }

    /// <summary>
    /// While a search is active, toggling a category collapses all the others, expands this one and
    /// clears the search text. Otherwise it simply flips the category's expanded state.
    /// </summary>
    private void HandleOnExpandCollapse(SheetFilterCategoryModel cat)
    {
        if (!this.filterInput.IsNullOrEmpty())
        {
            foreach (SheetFilterCategoryModel cat3 in this.categories)
            {
                cat3.Expanded    = false;
                cat3.ViewRefresh();
            }
            cat.Expanded    = true;
            this.filterInput.Clear();
        }
        else
        {
            cat.Expanded    = !cat.Expanded;
        }
        cat.ViewRefresh();
        this.listBuilder.SetDirty();
    }

    private void HandleOnClear(SheetFilterCategoryModel cat)
    {
        cat.Clear();
        cat.ViewRefresh();
        this.listBuilder.SetDirty();
    }

    /// <summary>
    /// Clears every category's selection, collapses all of them and empties the search. Awake wires
    /// it to the reset button.
    /// </summary>
    public void Reset()
    {
        foreach (SheetFilterCategoryModel cat in this.categories)
        {
            cat.Clear();
            cat.Expanded   = false;
            cat.ViewRefresh();
        }
        this.filterInput.Clear();
        this.listBuilder.SetDirty();
    }

    /// <summary>
    /// The statistic is recorded only when at least one value is still selected after the change.
    /// </summary>
    private void Update()
    {
        if (this.filtersChanged)
        {
            this.filtersChanged     = false;
            this._isActive          = this.AnyFilterSelected();
            if (this._isActive)
            {
                Statistics.AddStat(vim.StatActionType.FilterSheets);
            }
            this.onFilterValueChanged();
        } 
    }

    #region FilterRequest

    public bool                                IsActive          { get { return this._isActive; } }
    public event Action OnFilterValueChanged                     { add { this.onFilterValueChanged += value; } remove { this.onFilterValueChanged -= value; } }
    public int                                 OrderID           { get; set; }

    private Action onFilterValueChanged                 = () => { };

    public bool AnyFilterSelected()
    {
        foreach (var category in categories)
        {
            var found       = category.items.Exists(it => it.state);
            if (found)
                return true;
        }
        return false;
    }
    /// <summary>
    /// Categories combine with AND, so a document must be accepted by every category. When nothing
    /// is selected anywhere, IsActive is false and everything passes.
    /// </summary>
    public bool MatchFilter(DocumentNode item)
    {
        if (!this.IsActive)
            return true;

        foreach (var category in categories)
        {
            bool isGood     = category.matchFilter(item);
            if (!isGood)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Selected values combine with OR and are compared case-insensitively to the document
    /// description's entry under the category's raw name. No selection accepts, a null description
    /// rejects, and a description without that entry accepts. With "Concrete" and "Steel" selected
    /// under "Material", Material=steel passes and Material=Wood fails.
    /// </summary>
    private bool MatchFilter_StandartCategory(SheetFilterCategoryModel category, DocumentNode item)
    {
        var          selectedItems      = category.items.FindAll(it => it.state);
        
        if (selectedItems.Count < 1)
            return true;
        
        var     description            = item.description;
        if (description == null)
            return false;
        
        string           sheetProperty      = string.Empty;
        if (!description.TryGetValue(category.name, out sheetProperty))
            return true;
        
        if(! selectedItems.Exists(it => it.name.Equals(sheetProperty, StringComparison.OrdinalIgnoreCase)))
            return false;

        return true;
    }
    
    /// <summary>
    /// Accepts a sheet that carries any selected tag, using exact case-sensitive comparison. The
    /// null-document check comes before the selection check, so a node without a document is
    /// rejected even when no tag is selected.
    /// </summary>
    private bool MatchFilter_TagsCategory(SheetFilterCategoryModel category, DocumentNode item)
    {
        var           sheet          = item.nodeDocument;
        if (sheet == null)
            return false;
        
        var          stringTags     = category.items.FindAll(it => it.state);

        if (stringTags.Count < 1)
            return true;

        var          getStringTags  = stringTags.ConvertAll(t => t.name);
        
        foreach (var tag in getStringTags)
        {
            if (sheet.tags.Exists(t => t == tag))
                return true;
        }
        
        return false;
    }
    
    /// <summary>
    /// A sheet counts as having overlay when it has at least one viewport. Selecting both values
    /// accepts every sheet, and selecting one accepts only sheets on that side. As with tags, a
    /// node without a document is rejected before the selections are read.
    /// </summary>
    private bool MatchFilter_OverlayCategory(SheetFilterCategoryModel category, DocumentNode item)
    {
        var           sheet          = item.nodeDocument;
        if (sheet == null)
            return false;

        var          selectedItems  = category.items.FindAll(it => it.state);

        if (selectedItems.Count < 1)
            return true;

        bool          sheetHasOver   = selectedItems.Exists(t => t.name == this.hasOverlayName);
        bool          sheetNoOver    = selectedItems.Exists(t => t.name == this.noOverlayName);

        if (sheetHasOver && sheetNoOver)
            return true;

        bool          currentHasOver = (sheet.sheet != null) && 
                                (sheet.sheet.viewPorts != null)  && 
                                (sheet.sheet.viewPorts.Count > 0);

        if (sheetHasOver && currentHasOver)
            return true;

        if (sheetNoOver && (!currentHasOver))
            return true;
        return false;
    }
    #endregion
}
