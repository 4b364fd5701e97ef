/*
 * Popup panel that lists named items, narrows them with a text search, previews a selected sheet's
 * image and reports the final choice through a callback. Refresh rebuilds the models from a list
 * of names, preselects one and sizes the panel. A click selects a row; a double click or the
 * select button also calls Done. Done hides the panel and passes on the chosen data only when
 * something is selected, then clears the search and releases the preview texture. Filtering marks
 * models rather than removing them, so items keeps every entry.
 */
using System;
using System.Collections.Generic;
using aux;
using iGUI;
using ui.common;
using UnityEngine;

public class SelectDocumentPanel : MonoBehaviour {
    /// <summary>
    /// Case-insensitive substring match on the row name; an empty search string matches every row.
    /// </summary>
    class FilterRequest : SearchRequest<SelectDocumentElementModel> {
        public FilterRequest(SimpleFilterViewImpl view, int orderId = 0) : base(view, orderId) {}

        public override bool MatchFilter(SelectDocumentElementModel item) {
            if (StringRequest == string.Empty)
                return true;
            return item.name.ToLower().Contains(StringRequest.ToLower());
        }
    }

    [SerializeField]
    private Element container;
    [SerializeField]
    private iGUIElement previewContainer;
    [SerializeField]
    private iGUIImage img;
    [SerializeField]
    private SelectDocumentListBuilder listBuilder;
    [SerializeField]
    private Element selectBtn;

    [SerializeField]
    private Element progressIndicator;

    [SerializeField]
    private SimpleFilterViewImpl filterView;

    private FilterImpl<SelectDocumentElementModel> filter = new FilterImpl<SelectDocumentElementModel>();

    [NonSerialized]
    public List<SelectDocumentElementModel> items = new List<SelectDocumentElementModel>();

    /// <summary>
    /// Heights in UI units, used only by RefreshHeightAndPosition to size the panel.
    /// </summary>
    private int itemHeight = 48;
    private int selectBtnHeight = 48;

    public SelectDocumentElementModel selected         { get; private set; }
    /// <summary>
    /// Setting this also switches list building on or off and always notifies OnVisibilityChanged,
    /// even when the value is unchanged.
    /// </summary>
    public bool Visible {
        get { return container.enabled; }
        set {container.enabled = value;
            listBuilder.IsActive = value;
            if (OnVisibilityChanged != null)
                OnVisibilityChanged(container.enabled);
        }
    }

    private Action<IGotName> OnFinalChoise;

    public Action<bool> OnVisibilityChanged;
    public Action<Rect> OnPositionChanged;

    /// <summary>
    /// The old selection is cleared before the old models are released, so selected never refers to
    /// a released model. Each new model is checked against the current filter, so an active search
    /// still applies to the new list.
    /// </summary>
    public void Refresh(List<IGotName> names, IGotName toSelect, Action<IGotName> onSelected) {
        Unload();
        OnFinalChoise = onSelected;
        SelectModel(null);
        items.ForEach(it => it.Release());
        items.Clear();


        for (int i = 0; i < names.Count; i++) {
            var newitem = new SelectDocumentElementModel(names[i]);
            // newitem is declared inside the loop, so each lambda captures its own row and reports
            // that row's model.
            newitem.OnAreaClicked += doubleClick => HandleClick(newitem, doubleClick);
            newitem.isFiltered = !filter.PassFilter(newitem);

            items.Add(newitem);
        }
        // Matching is by reference. If toSelect is not among names, nothing is selected.
        Select(toSelect);
        listBuilder.SetDirty();
        RefreshHeightAndPosition();
    }

    void Awake() {
        listBuilder.LinkList(items);
        selectBtn.clickCallback += Done;
        // A click outside the panel hides it without calling the final-choice callback.
        container.OnExternalClick += () => Visible = false;
        filter.ConnectRequest(new FilterRequest(filterView));
        filter.OnFilterChanged += OnFilterChanged;
    }

    void SelectModel(SelectDocumentElementModel model) {
        if (selected != null)
            selected.ToggleSelected(false);

        selected = model;

        if (selected != null) {
            selected.ToggleSelected(true);
            // Only sheet-wrapped entries have an image to preview.
            var sheetWrap = selected.data as SheetFilterWarapper;
            if (sheetWrap != null)
                ShowPreview(sheetWrap.sheet);
        }
    }

    void OnFilterChanged() {
        foreach (var it in items) { it.isFiltered = !filter.PassFilter(it); }
        listBuilder.SetDirty();
    }

    /// <summary>
    /// With no selection, the select button still clears the search and unloads the preview, but
    /// the panel stays open.
    /// </summary>
    void Done() {
        if (selected != null && OnFinalChoise != null) {
            Visible = false;
            OnFinalChoise(selected.data);
        }
        filterView.Clear();
        Unload();
    }

    /// <summary>
    /// Example with ui3h 1000: the maximum height is 1000-96=904. With a 200-high preview and 10
    /// items, 48+48+480+200=776, and y=(1000+48-776)/2=136. With 30 items the sum is 1736, so it is
    /// capped at 904 and y=72. Filtered items are still counted.
    /// </summary>
    void RefreshHeightAndPosition() {
        var ui3h = UnityHelpers.ui3ScreenHeight;
        var screenMargin = 48f;
        var itemsMaxHeight = ui3h - screenMargin * 2;
        var previewHeight = previewContainer.rect.height;
        var padding = 48f;
        var newH = Mathf.Min(padding + selectBtnHeight + itemHeight * items.Count + previewHeight, itemsMaxHeight);

        container.setHeight(newH);
        container.setY((ui3h + screenMargin - newH) / 2);
        if (OnPositionChanged != null)
            OnPositionChanged(container.getAbsoluteRectNonScaled());
    }

    void Select(IGotName data) {
        var model = items.Find(it => it.data == data);
        if (model != null)
            SelectModel(model);
    }

    void HandleClick(SelectDocumentElementModel model, bool doubleClick) {
        SelectModel(model);
        if (doubleClick)
            Done();
    }

    /// <summary>
    /// Releases the previous texture first. An optional progress indicator then stays on until
    /// OnTextureLoaded runs.
    /// </summary>
    void ShowPreview(ralveto.Project.Document document) {
        Unload();
        if (progressIndicator != null)
            progressIndicator.setEnabled(true);
        ProjectHelper.CreateImage(document.Body, true, OnTextureLoaded);
    }

    void OnTextureLoaded(Texture t) {
        if (progressIndicator != null)
            progressIndicator.setEnabled(false);
        TextureCache.RefreshGameObjectTexture(img, t, null);
    }

    void Unload() { TextureCache.UnuseTexture(img); }
}

/// <summary>
/// The full name is computed once, in the constructor, so nameStr keeps that value for the
/// wrapper's lifetime.
/// </summary>
public class SheetFilterWarapper : IGotName {
    string cache;

    public SheetFilterWarapper(ralveto.Project.Sheet sheet) {
        this.sheet = sheet;
        cache = DocumentHelper.GetFullName(sheet);
    }

    public ralveto.Project.Sheet sheet { get; private set; }
    public string nameStr { get { return cache; } }
}
