/*
 * Virtualized vertical list for the filter panel. It walks the shared categories list, stacking
 * category rows and, for expanded unfiltered ones, their item rows at a fixed row height. Pooled
 * views are bound only to rows inside the viewport plus a margin; other rows are released. Redraws
 * run in Update, at once after SetDirty, and otherwise every updateInterval seconds if the scroll
 * position moved.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using vim;
using Vector2 = UnityEngine.Vector2;


public class SheetFiltersListBuilder : MonoBehaviour
{
    #region Variables

    /// <summary>
    /// Height of a element
    /// </summary>
    private float elemHeight = 48f;

    [NonSerialized]
    private bool isEnabled;

    [SerializeField]
    protected int startingPool = 10;

    /// <summary>
    /// Number of extra rows that are supposed to be
    /// </summary>
    [SerializeField]
    protected int extraRowsCount = 2;

    /// <summary>
    /// The last position of update.
    /// </summary>
    private float lastUpdatePosition = -1f;

    [SerializeField]
    protected ScrollRect    scrollView  = null;
    private RectTransform   content;
    private RectTransform   scrollViewTransform;

    [SerializeField]
    private bool    listIsDirty     = false;
    private float renderDistance    = 100f;


    [SerializeField]
    private SheetFilterCategoryView        categoryPrefab      = null;
    [SerializeField]
    private SheetFilterItemView    itemPrefab          = null;

    #endregion

    private void Awake()
    {
        this.scrollViewTransform    = this.scrollView.transform as RectTransform;
        this.content                = this.scrollView.content;
        // With extraRowsCount 2 and a height of 48, rows up to 96 units above or below the
        // viewport stay bound.
        this.renderDistance         = this.extraRowsCount * elemHeight;

        categoryPrefab.CreatePool(this.startingPool);
        itemPrefab.CreatePool(this.startingPool);
    }

    private List<SheetFilterCategoryModel> categories = new List<SheetFilterCategoryModel>();

    /// <summary>
    /// Enabling forces a redraw on the next Update, and while disabled Update does nothing.
    /// </summary>
    public bool IsActive
    {
        get { return this.isEnabled;  }
        set
        {
            this.isEnabled  = value;
            if (this.isEnabled)
                this.SetDirty();
        }
    }

    /// <summary>
    /// Link a list to this builder
    /// </summary>
    /// <param name="categories">List.</param>
    public void LinkList(List<SheetFilterCategoryModel> categories)
    {
        // Keeps the caller's list by reference, so additions and removals are picked up at the
        // next redraw.
        this.categories         = categories;
        SetDirty();
    }

    public void SetDirty()
    {
        this.listIsDirty    = true;
    }

    #region Sheet refresh

    /// <summary>
    /// Clear this instance.
    /// </summary>
    public void Clear()
    {
        foreach (var category in this.categories)
        {
            category.Release();
            category.ReleaseItems();
        }        
    }

    #endregion

    /// <summary>
    /// Update this instance.
    /// </summary>
    private void Update()
    {
        if (!isEnabled)
            return;
        // A dirty list skips the countdown wait. A timed check is skipped when the scroll position
        // has moved less than 0.0001 since the last redraw.
        scrollCurrentTime   -= Time.deltaTime;
        if (listIsDirty || scrollCurrentTime <= 0f)
        {
            scrollCurrentTime   = this.updateInterval;
            float normalizedPos = scrollView.verticalNormalizedPosition;
            if (!this.listIsDirty && Math.Abs(lastUpdatePosition - normalizedPos) < 0.0001f)
                return;

            // A normalized position outside 0..1 is clamped before it is recorded.
            if (normalizedPos < 0f || normalizedPos > 1f)
            {
                scrollView.verticalNormalizedPosition = Mathf.Clamp01(normalizedPos);
            }

            lastUpdatePosition      = scrollView.verticalNormalizedPosition;
            RefreshElementsVisibility();
        }

    }
    private float scrollCurrentTime     = 0f;
    [SerializeField]
    protected float updateInterval      = 0.2f; // time in seconds between update method executions

    #region Sheet list work

    private float maxY, minY;
    private bool drawCategoryTopBorder = false;
    /// <summary>
    /// Handle list redrawing
    /// </summary>
    private void RefreshElementsVisibility()
    {

        // Rows are laid out top-down from y 0. Every unfiltered row advances curYPos by elemHeight
        // even when it is not bound, so the content height equals the full list height. Filtered
        // rows take no space.
        drawCategoryTopBorder          = true;

        float       upBorder        = UIHelper.TopOffset(this.scrollView);
        minY                        = upBorder - renderDistance;
        maxY                        = upBorder + scrollViewTransform.rect.height + renderDistance;
        int         firstUnfiltered = this.categories.FindIndex(cat => !cat.isFiltered);
        float       curYPos         = 0.0f;
        for (int i                  = 0; i < this.categories.Count; i++)
        {
            SheetFilterCategoryModel category = this.categories[i];

            // Every category except the first unfiltered one gets a top border, unless it directly
            // follows a category that was just drawn with no items drawn after it. A drawn item
            // sets the flag again, so the next category is separated from that group's items.
            category.DrawTopBorder  = (i != firstUnfiltered && drawCategoryTopBorder);
            if (Repaint(category, categoryPrefab, ref curYPos))
                drawCategoryTopBorder = false;
            if ( (category.Expanded)  && (!category.isFiltered))
            {
                for (int j              = 0; j < category.items.Count; j++)
                {
                    if (Repaint(category.items[j], itemPrefab, ref curYPos))    
                        drawCategoryTopBorder   = true;
                }
            }
            else
            {
                // Collapsed or filtered categories release all their item views.
                category.ReleaseItems();
            }
        }
        float       contentSizeDeltaY   = curYPos;
        bool        listNeedRebuild     = false;

        content.sizeDelta               = new Vector2(content.sizeDelta.x, contentSizeDeltaY);
        // Content shorter than the viewport is snapped to the top. If that moved it, the list
        // stays dirty so the next Update redraws at the new position.
        if (this.scrollViewTransform.rect.height > content.sizeDelta.y)
        {
            Vector2     oldPos          = content.anchoredPosition;
            this.content.anchoredPosition   = new Vector2( this.content.anchoredPosition.x, 0);
            if (oldPos != content.anchoredPosition)
            {
                Debug.LogWarning("new rebuild");
                listNeedRebuild         = true;
            }
        }
        this.listIsDirty                = listNeedRebuild;
    }

    /// <summary>
    /// Returns true only when a view was bound. With minY -96 and maxY 596, a row at y 600 spans
    /// 600 to 648 and is released, while a row at y 560 is bound.
    /// </summary>
    bool Repaint<T>(ViewModelBase<T> item, T prefab, ref float y) where T : Component, IView5
    {
        bool drawed = false;
        if (item.isFiltered)
        {
            item.Release();
            return drawed;
        }

        float minElemY      = y;
        float maxElemY      = y + elemHeight;
        if (maxElemY < minY || minElemY > maxY)
            item.Release();
        else
        {
            item.Repaint(prefab, this.content, minElemY);
            drawed  = true;
        }
        y                   = maxElemY;
        return drawed;
    }
    #endregion

}
