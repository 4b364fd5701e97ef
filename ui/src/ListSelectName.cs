/*
 * Shows a list of names that narrows as the user types in filterInput and passes the clicked name
 * to OnSelected. Init must run before Refresh, because Refresh uses the search request that Init
 * creates. Refresh rebuilds the models and marks the list builder dirty, and LateUpdate then fits
 * the container height to the content.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using UnityEngine.UI;
using ui;

public class ListSelectName : FilteredScroll<NamesListBuilder, SelectNameModel, SelectNameView>
{
    [SerializeField]
    private RectTransform listContainer;
    [SerializeField]
    private float maxHeight = 210;
    private ItemSearchRequest request;
    public Action<IGotName> OnSelected = delegate { };

    public override void Init()
    {
        request = new ItemSearchRequest(filterInput);
        ConnectRequest(request);
        base.Init();
    }

    public void Clear()
    {
        Refresh(new List<IGotName>());
    }

    public void Refresh (List<IGotName> names)
    {
        request.RefreshValue();
        items.ForEach(it => {it.Release();});
        items.Clear();
        for (int i = 0; i < names.Count; i++ )
        {
            var newitem = new SelectNameModel(names[i]);
            newitem.OnClick += () => HandleClick(newitem);

            // isFiltered is true for names that fail the current filter, so a refresh respects
            // text the user has already typed.
            newitem.isFiltered = !filter.PassFilter(newitem);
            items.Add(newitem);
        }
        listBuilder.SetDirty();
    }

    private void LateUpdate()
    {
        if (!listBuilder.IsActive)
        {
            return;
        }
        // Height follows the content up to maxHeight: content 350 high with maxHeight 210 gives
        // 210, while content 120 high gives 120.
        float newSizeY = Mathf.Min(maxHeight, listBuilder.GetContentHeight());
        listContainer.sizeDelta = new Vector2(listContainer.sizeDelta.x, newSizeY);
    }

    private void HandleClick(SelectNameModel model)
    {
        OnSelected(model.name);
    }

    #region Requests
    private class ItemSearchRequest : SearchRequest5<SelectNameModel>
    {
        public ItemSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId)
        {
        }

        public override bool MatchFilter(SelectNameModel item)
        {
            // Empty input matches every name. Otherwise matching ignores case and leaves out a
            // name equal to the input: input "an" matches "Anna", but input "anna" does not.
            if (StringRequest == string.Empty)
                return true;

            //only changed lower and not full equal from input
            return item.name.nameStr.ToLower().Contains(StringRequest.ToLower()) && item.name.nameStr.ToLower() != StringRequest.ToLower();
        }
    }
    #endregion
}
