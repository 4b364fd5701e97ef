/*
 * Drives the sheet import screen. Show turns each page of the given vector documents into a
 * SheetImportElementModel, caches its thumbnails, names it, may link it to an existing editable
 * sheet of the same name, and then switches to the import screen. Per-item UI events edit, rotate,
 * preview, exclude, or connect an item to an existing sheet it will replace, and several of them
 * first commit any open edit. Names stay unique against existing sheets and the other included
 * items. HandleDone writes new or updated sheets into the loaded project, and leaving the screen
 * releases the items and deletes their thumbnail files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ralveto;
using vim;
using application.logic;
using ui5;
using aux;
using System.IO;
using Sheet = ralveto.Project.Sheet;
using Vector2 = UnityEngine.Vector2;

public class SheetsImport : MonoBehaviour
{
    public static SheetsImport Instance { get { return aux.Singleton<SheetsImport>.Instance; } }
    [SerializeField] Canvas canvas;
    [SerializeField] SheetImportListBuilder listBuilder;
    [SerializeField] SelectDocumentPanel selectDocumentPanel;
    [SerializeField] RectTransform selectDocumentBlockClickPanel;
    [SerializeField] TextButtonToggle5 useOCR;
    [SerializeField] Button Done;
    [SerializeField] Button Cancel;
    [SerializeField] GameObject topBar;
    [SerializeField] RectTransform verticalLayoutContainer;
    [SerializeField] RectTransform listPanel;
    [SerializeField] ImportSheetPreview preview;
    [SerializeField] LayoutElement previewSpace;

    /// <summary>
    /// The list builder is linked to this same list instance in Awake, so it is only cleared and
    /// appended to, never reassigned.
    /// </summary>
    [NonSerialized] public List<SheetImportElementModel> items = new List<SheetImportElementModel>();
    /// <summary>
    /// The target folder path given to Show; HandleDone builds each new sheet's path from a copy of
    /// it, then reopens it in the gallery.
    /// </summary>
    List<string> path;
    /// <summary>
    /// The height left for the list while the preview is open; ToggleLayout gives the rest of the
    /// container to previewSpace.
    /// </summary>
    public const float ListPreviewModeHeight = 309;

    /// <summary>
    /// Showing the canvas after it was hidden always resets to list layout with the preview closed;
    /// pixel-perfect rendering follows visibility.
    /// </summary>
    bool Visible
    {
        get
        {
            return canvas.enabled;
        }
        set
        {
            bool prev = canvas.enabled;
            canvas.enabled = value;
            listBuilder.IsActive = value;
            if (prev != canvas.enabled && canvas.enabled)
            {
                ToggleLayout(false);
            }
            PixelPerfect = value;
        }
    }
    /// <summary>
    /// A nested canvas only uses its own pixelPerfect flag once overridePixelPerfect is set, so
    /// that flag is forced for non-root canvases.
    /// </summary>
    protected bool PixelPerfect
    {
        set
        {
            if (!canvas.isRootCanvas)
            {
                canvas.overridePixelPerfect = true;
            }
            canvas.pixelPerfect = value;
        }
    }

    void Awake()
    {
        // Screen state changes drive visibility and cleanup, see HandleCurrentStateChanged.
        Singleton<FeaturesController>.Instance.CurrentStateChanged += HandleCurrentStateChanged;
        listBuilder.LinkList(items);
        Done.onClick.AddListener(HandleDone);
        Cancel.onClick.AddListener(HandleCancel);
        // The click-blocking panel mirrors the document selection panel's visibility and
        // rectangle, with y negated for anchoredPosition.
        selectDocumentPanel.OnVisibilityChanged += delegate (bool vis) { selectDocumentBlockClickPanel.gameObject.SetActive(vis); };
        selectDocumentPanel.OnPositionChanged +=
            delegate (Rect rect)
            {
                selectDocumentBlockClickPanel.anchoredPosition = new Vector2(rect.position.x, -rect.position.y);
                selectDocumentBlockClickPanel.sizeDelta = rect.size;
            };
        preview.OnClose += Preview_OnClose;
        useOCR.gameObject.SetActive(false);
    }

    void useOCR_clickCallback()
    {
    }

    /// <summary>
    /// Used when an edit is confirmed. A clash with another new item's name leaves the item
    /// unlinked under a unique variant. Otherwise an existing sheet with exactly that name is
    /// offered through TryLinkSheet. onFinish may then run only after the user answers a
    /// confirmation.
    /// </summary>
    void TrySetNameAndAskIfConnected(string name, SheetImportElementModel item, Action onFinish)
    {
        if (onFinish == null)
        {
            // A no-op stands in for null so each branch can call onFinish unconditionally.
            onFinish = delegate { };
        }
        // If another included new item is already named this, the generated name differs and the
        // item is unlinked instead of linked.
        string uNameBetweenOtherNewNames = GetUniqueNameBetweenOtherNewDocs(name, item);
        if (uNameBetweenOtherNewNames != name)
        {
            //NOTE: no need to call ToggleActive in this case, in ChangeDocumentAndUpdateName document will call ToggleActive
            ChangeDocumentAndUpdateName(item, null, name);
            onFinish();
        }
        else
        {
            var sheets = SheetsHelper.GetSheets();
            // All sheets are searched here; TryLinkSheet does the edit-rights check.
            var sheetDoc = sheets.Find(s => ProjectHelper.Name(s) == name);
            if (sheetDoc != null)
            {
                Action tryLink = delegate
                {
                    // The outcome of TryLinkSheet is checked: only if the item now replaces that
                    // sheet does it take the typed name. Otherwise its previous name is kept, made
                    // unique again.
                    if (item.doc2Replace != null && item.doc2Replace.UUID == sheetDoc.UUID)
                    {
                        item.SetName(GetUniqueNameBetweenAllOther(name, item));
                        item.Refresh();
                    }
                    else
                    {
                        item.SetName(GetUniqueNameBetweenAllOther(item.sheetName, item));
                        item.Refresh();
                    }
                    onFinish();
                };
                TryLinkSheet(item, sheetDoc, tryLink);
            }
            else
            {
                item.SetName(GetUniqueNameBetweenAllOther(name, item));
                onFinish();
            }
        }
    }
    /// <summary>
    /// Used by Show for each new page. The name is first made unique among other new items. If an
    /// editable sheet has that name and is not replaced by another item, the item is linked to it.
    /// If another item already replaces it, this item stays unlinked.
    /// </summary>
    void TrySetNameAndLink(string name, SheetImportElementModel item)
    {
        name = GetUniqueNameBetweenOtherNewDocs(name, item);

        var sheets = SheetsHelper.GetSheets();
        // Only sheets the user may edit are candidates for automatic linking.
        var sheets_property = sheets.FindAll(DocumentsGallery.HasEditRights); //FILTER: "PENCIL MODE"
        var sheetDoc = sheets_property.Find(s => ProjectHelper.Name(s) == name);
        if (sheetDoc != null)
        {
            var sheetItem = items.Find(t => t.doc2Replace != null && t.doc2Replace.UUID == sheetDoc.UUID);
            // The item was already linked to this sheet, so only the name needs making unique.
            if (sheetItem == item)
            {
                item.SetName(GetUniqueNameBetweenAllOther(name, item));
            }
            else
            {
                var have_connection = sheetItem != null;
                if (have_connection)
                {
                    ChangeDocumentAndUpdateName(item, null, name);
                }
                else
                {
                    ChangeDocumentAndUpdateName(item, sheetDoc, name);
                }
            }
        }
        else
        {
            item.SetName(GetUniqueNameBetweenAllOther(name, item));
        }
    }

    /// <summary>
    /// Uniqueness against existing sheets and other included items, see GetAllExcludeNamesForItem.
    /// </summary>
    string GetUniqueNameBetweenAllOther(string name, SheetImportElementModel item)
    {
        var all_names = GetAllExcludeNamesForItem(item);
        return DocumentHelper.GenerateNewName(name, all_names);
    }

    /// <summary>
    /// Only other included new items count here; existing project sheets are ignored.
    /// </summary>
    string GetUniqueNameBetweenOtherNewDocs(string name, SheetImportElementModel excludeItem)
    {
        var all_names = items.FindAll(t => t != excludeItem && !t.isExcluded).ConvertAll(t2 => t2.sheetName);
        return DocumentHelper.GenerateNewName(name, all_names);
    }

    /// <summary>
    /// Collects the names the item must not take. These are the existing sheets other than the one
    /// it replaces, with each sheet that another included item replaces listed under that item's
    /// planned name, plus the names of included unlinked items. Example: sheets A and B exist, and
    /// item X replaces B under the name C. For another item Y the list is A and C.
    /// </summary>
    List<string> GetAllExcludeNamesForItem(SheetImportElementModel item)
    {
        var sheetDocs = SheetsHelper.GetSheets();
        if (item.doc2Replace != null)
        {
            // The item's own replaced sheet is dropped so the item may keep that sheet's name.
            sheetDocs = sheetDocs.FindAll(s => s.UUID != item.doc2Replace.UUID);
        }
        var all_names = sheetDocs.ConvertAll(ProjectHelper.Name);
        foreach (var model in items)
        {
            if (model == item)
            {
                continue;
            }
            if (!model.isExcluded)
            {
                if (model.doc2Replace != null)
                {
                    // Indexes into sheetDocs match all_names because all_names was converted from
                    // the same list, and the later Adds only append past its end.
                    var index = sheetDocs.FindIndex(s => s.UUID == model.doc2Replace.UUID);
                    if (index >= 0)
                    {
                        all_names[index] = model.sheetName;
                    }
                }
                else
                {
                    all_names.Add(model.sheetName);
                }
            }
        }
        return all_names;
    }

    public void Show(List<string> path, List<VectorDocumentDesc> pagesList, List<string> filePaths)
    {

        // pagesList and filePaths must be parallel lists; on a mismatch the state is reverted and
        // nothing is shown.
        if (pagesList.Count != filePaths.Count)
        {
            Singleton<FeaturesController>.Instance.RevertState();
            return;
        }
        useOCR.SetState(true);
        this.path = path;
        // Models from an earlier import are released before the list is reused.
        items.ForEach(it => it.Release());
        items.Clear();
        var sheets = SheetsHelper.GetSheets();

        for (int i = 0; i < pagesList.Count; i++)
        {
            string filePath = filePaths[i];
            VectorDocumentDesc desc = pagesList[i];
            string fileName = Path.GetFileName(filePath);

            // A document with no pages still gets one entry, but without naming or event handlers.
            if (desc.pagesCount > 0)
            {
                for (int j = 0; j < desc.pagesCount; j++)
                {
                    VectorDocumentSheetPreviewDesc previewDesc = desc.previewDescs[j];
                    string docName = GetDocName(previewDesc.sheetNameOCR, fileName, j, desc.pagesCount);
                    string tp = previewDesc.thumbPath;
                    // The thumbnail and OCR preview bytes are reloaded from disk, and any stale
                    // cache entry under the same path is removed first so a regenerated file
                    // replaces the old texture.
                    byte[] tb = File.ReadAllBytes(tp);
                    TextureCache.Remove(tp);
                    TextureCache.Add(tp, tb);

                    string tpOCR = previewDesc.previewOCRpath;
                    byte[] tbOCR = File.ReadAllBytes(tpOCR);
                    TextureCache.Remove(tpOCR);
                    TextureCache.Add(tpOCR, tbOCR);

                    var newitem = new SheetImportElementModel(desc, filePath, j, sheets);
                    // Naming happens before items.Add, so uniqueness checks see only the pages
                    // added earlier.
                    TrySetNameAndLink(docName, newitem);
                    // newitem is declared inside the loop body, so each closure captures its own
                    // item.
                    newitem.OnEdit += delegate { Item_OnEdit(newitem); };
                    newitem.OnEditConfirm += delegate (string newName, string newDesc) { Item_OnEditConfirm(newitem, newName, newDesc); };
                    newitem.OnEditCancel += delegate { Item_OnEditCancel(newitem); };
                    newitem.OnConnectClicked += delegate { Item_OnConnectClicked(newitem); };
                    newitem.OnDisconnectClicked += delegate { Item_OnDisconnectClicked(newitem); };
                    newitem.OnExcludeClicked += delegate { Item_OnExcludeClicked(newitem); };
                    newitem.OnIncludeClicked += delegate { Item_OnIncludeClicked(newitem); };
                    newitem.OnNewPreviewClicked += delegate { Item_OnNewPreviewClicked(newitem); };
                    newitem.OnOldPreviewClicked += delegate { Item_OnOldPreviewClicked(newitem); };
                    newitem.OnRotateClicked += delegate { Item_OnRotateClicked(newitem); };

                    items.Add(newitem);
                }
            }
            else
            {
                //Create
                var newitem = new SheetImportElementModel(desc, filePath, 0, sheets);
                newitem.Refresh();
                items.Add(newitem);
            }
        }
        listBuilder.SetDirty();
        // Entering this state makes HandleCurrentStateChanged show the canvas.
        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_IMPORT_SCREEN;
    }

    void ChangeAllNames(bool useOCR)
    {
        var itemsToShow = items.Where(item => !item.isFailedDocumentStub);
        foreach (var item in itemsToShow)
        {
            item.SetName(string.Empty);
        }
        foreach (var item in itemsToShow)
        {
            var previewDesc = item.desc.previewDescs[item.pageIndx];
            string ocr = useOCR ? previewDesc.sheetNameOCR : string.Empty;
            string fileName = Path.GetFileName(item.filePath);
            string docName = GetDocName(ocr, fileName, item.pageIndx, item.desc.pagesCount);
            item.SetName(GetUniqueNameBetweenAllOther(docName, item));
        }
        foreach (var item in itemsToShow)
        {
            item.Refresh();
        }
    }

    /// <summary>
    /// OCR text wins when present. Otherwise a single page uses the file name, and multiple pages
    /// append the 1-based page number zero-padded to the digit count of pagesCount. Example: with
    /// 12 pages the loop stops at format "00", so index 2 gives "plan.pdf 03"; with 10 pages, page
    /// 10 gives "plan.pdf 10".
    /// </summary>
    string GetDocName(string ocr, string fileName, int pageIndex, int pagesCount)
    {
        if (string.IsNullOrEmpty(ocr))
        {
            if (pagesCount == 1)
            {
                return fileName;
            }
            else
            {
                int digitsCount = 1;
                string format = "0";
                while (Mathf.Pow(10, digitsCount) <= pagesCount)
                {
                    digitsCount++;
                    format += "0";
                }
                return string.Format("{0} {1:" + format + "}", fileName, (pageIndex + 1));
            }
        }
        else
        {
            return ocr;
        }
    }

    void Item_OnNewPreviewClicked(SheetImportElementModel model)
    {
        // Only one item is shown as selected while the preview is open.
        ClearSelectionOnItems();
        model.selectedNew = true;
        model.Refresh();
        ToggleLayout(true);
        listBuilder.FocusOnElement(model);
        preview.SetSheet(model.filePath, model.pageIndx, model.rotation);
    }
    void Item_OnOldPreviewClicked(SheetImportElementModel model)
    {
        ClearSelectionOnItems();
        model.selectedOld = true;
        model.Refresh();
        ToggleLayout(true);
        listBuilder.FocusOnElement(model);
        // Needs doc2Replace to be set, since it previews the sheet that is being replaced.
        preview.SetSheet(model.doc2Replace.UUID, Vector2.zero);
    }
    void Item_OnRotateClicked(SheetImportElementModel model)
    {
        ApplyChangesOfEditingItem();
        // Rotation cycles through quarter turns 0, 1, 2, 3 and back to 0.
        ChangeDocumentRotation(model, (model.rotation + 1) % 4);
    }
    /// <summary>
    /// The new rotation is stored at once and the item is marked as loading. The preview is then
    /// regenerated asynchronously, and the callback reloads the cached textures and the item's
    /// thumbnail paths. Asking for the current rotation only logs an error.
    /// </summary>
    void ChangeDocumentRotation(SheetImportElementModel model, int rotation)
    {
        if (model.rotation == rotation)
        {
            Debug.LogError("same rotation");
            return;
        }
        model.rotation = rotation;
        model.isLoadingRotatedImg = true;
        model.Refresh();
        Action<VectorDocumentSheetPreviewDesc> onFinish = delegate (VectorDocumentSheetPreviewDesc desc)
        {
            string tp = desc.thumbPath;
            byte[] tb = File.ReadAllBytes(tp);
            TextureCache.Remove(tp);
            TextureCache.Add(tp, tb);

            string tpOCR = desc.previewOCRpath;
            byte[] tbOCR = File.ReadAllBytes(tpOCR);
            TextureCache.Remove(tpOCR);
            TextureCache.Add(tpOCR, tbOCR);

            model.thumbPath = desc.thumbPath;
            model.thumbPathOCR = desc.previewOCRpath;
            model.isLoadingRotatedImg = false;
            model.Refresh();
            // The user may have moved the preview to another page while the image was loading.
            if (preview.IsItTheCurrentSheet(model.filePath, model.pageIndx))
            {
                preview.SetSheet(model.filePath, model.pageIndx, model.rotation);
            }
        };
        VectorDocumentProcessor.Instance.AsyncGetSheetPreview(model.filePath, model.pageIndx, model.rotation, onFinish);
    }

    void Preview_OnClose()
    {
        ClearSelectionOnItems();
        ToggleLayout(false);
        preview.Clear();
    }
    void ClearSelectionOnItems()
    {
        foreach (var item in items)
        {
            if (item.selectedNew || item.selectedOld)
            {
                item.selectedNew = false;
                item.selectedOld = false;
                item.Refresh();
            }
        }
    }
    /// <summary>
    /// The list's bottom offset is captured before the layout changes and restored when returning
    /// to list mode, so the list keeps its scroll position. In preview mode the top bar is hidden
    /// and previewSpace takes the container height minus 309, so a 900-high container gives 591.
    /// </summary>
    void ToggleLayout(bool previewMode)
    {
        var bottomOffset = listBuilder.GetBottomOffset();
        preview.Visible = previewMode;
        topBar.SetActive(!previewMode);
        previewSpace.minHeight = previewMode ? verticalLayoutContainer.rect.height - ListPreviewModeHeight : 0;
        listBuilder.SetDirty();
        if (!previewMode)
        {
            listBuilder.SetBottomOffset(bottomOffset);
        }
    }
    void Item_OnExcludeClicked(SheetImportElementModel model)
    {
        ApplyChangesOfEditingItem();
        // Excluded items drop out of the name-uniqueness lists and are skipped by HandleDone.
        model.ToggleActive(false);
        model.Refresh();
    }
    void Item_OnIncludeClicked(SheetImportElementModel model)
    {
        ApplyChangesOfEditingItem();
        model.ToggleActive(true);
        // Names taken while the item was excluded may now clash, so its name is made unique again.
        model.SetName(GetUniqueNameBetweenAllOther(model.sheetName, model));
        model.Refresh();
    }
    void Item_OnEdit(SheetImportElementModel model)
    {
        // Any other item's open edit is committed before this one starts.
        ApplyChangesOfEditingItem();

        model.StartEdit(model.sheetName, model.description);
        model.Refresh();
    }
    /// <summary>
    /// Commits each editing item's typed name, made unique, and its description.
    /// </summary>
    void ApplyChangesOfEditingItem()
    {
        foreach (var item in items)
        {
            if (item.isEditing)
            {
                item.SetName(GetUniqueNameBetweenAllOther(item.editingName, item));
                item.SetDescription(item.editingDescription);
                item.FinishEdit();
                item.Refresh();
            }
        }
    }
    void Item_OnEditConfirm(SheetImportElementModel model, string newName, string newDesc)
    {
        Action onFinish = () =>
        {
            model.SetDescription(newDesc);
            model.FinishEdit();
            model.Refresh();
        };
        // An empty name keeps the current name and saves only the description.
        if (string.IsNullOrEmpty(newName))
        {
            onFinish();
        }
        else
        {
            TrySetNameAndAskIfConnected(newName, model, onFinish);
        }
    }
    void Item_OnEditCancel(SheetImportElementModel model)
    {
        model.FinishEdit();
        model.Refresh();
    }

    /// <summary>
    /// Opens the selection panel over the editable sheets, preselecting the sheet the item replaces
    /// or else the first one; the choice goes through TryLinkSheet. With no editable sheets nothing
    /// happens.
    /// </summary>
    void Item_OnConnectClicked(SheetImportElementModel model)
    {
        ApplyChangesOfEditingItem();

        var sheets = SheetsHelper.GetSheets();
        var sheets_property = sheets.FindAll(DocumentsGallery.HasEditRights); //FILTER: "PENCIL MODE"

        if (!sheets_property.Any())
        {
            return;
        }

        var allSheetDocuments = sheets_property.ConvertAll(s => (IGotName)new SheetFilterWarapper(s));
        IGotName current = allSheetDocuments[0];
        if (model.doc2Replace != null)
        {
            current = allSheetDocuments.Find(t => (t as SheetFilterWarapper).sheet.UUID == model.doc2Replace.UUID);
        }
        // A replaced sheet that is not editable is not in the list, so the first sheet is
        // preselected.
        if (current == null)
        {
            current = allSheetDocuments[0];
        }

        Action<IGotName> onFinish = delegate (IGotName n)
        {
            var sheet = (n as SheetFilterWarapper).sheet;
            TryLinkSheet(model, sheet);
        };

        selectDocumentPanel.Refresh(allSheetDocuments, current, onFinish);
        selectDocumentPanel.Visible = true;

    }

    /// <summary>
    /// Without edit rights nothing changes. If the sheet is already linked to this model nothing
    /// changes either. If another item replaces it, the user is asked: Yes moves the link to this
    /// model, and No leaves both links and renames this model. Otherwise the model is linked
    /// directly.
    /// </summary>
    void TryLinkSheet(SheetImportElementModel model, Sheet selectedSheet, Action onFinish = null)
    {
        if (onFinish == null)
        {
            onFinish = delegate { };
        }
        if (!DocumentsGallery.HasEditRights(selectedSheet))
        {
            onFinish();
            return;
        }
        var alreadyLinkedItem = items.Find(t => t.doc2Replace != null && t.doc2Replace.UUID == selectedSheet.UUID);
        if (alreadyLinkedItem == model)
        {
            onFinish();
        }
        else if (alreadyLinkedItem != null)
        {
            Func<bool, bool> onSelect = delegate (bool reconnect)
            {
                if (reconnect)
                {
                    //NOTE: no need to call ToggleActive in this case, in ChangeDocumentAndUpdateName document will call ToggleActive
                    ChangeDocumentAndUpdateName(alreadyLinkedItem, null);
                    ChangeDocumentAndUpdateName(model, selectedSheet);
                }
                else
                {
                    model.SetName(GetUniqueNameBetweenAllOther(model.sheetName, model));
                }
                onFinish();
                return true;
            };
            string msg = string.Format(UserText.importSheetAlreadyConnected, ProjectHelper.Name(selectedSheet), alreadyLinkedItem.sheetName);
            Trace.Confirmation(msg, UserText.Yes, UserText.No, onSelect);
        }
        else
        {
            ChangeDocumentAndUpdateName(model, selectedSheet);
            onFinish();
        }
    }

    void Item_OnDisconnectClicked(SheetImportElementModel model)
    {
        ApplyChangesOfEditingItem();
        // The item goes back to importing as a new sheet, with its name made unique again.
        ChangeDocumentAndUpdateName(model, null);
    }

    /// <summary>
    /// Links or, with null, unlinks the item. The description is taken from the sheet or cleared,
    /// and a passed name replaces the current one before it is made unique. The item's rotation is
    /// matched to the linked sheet's, which starts an asynchronous preview reload. Missing edit
    /// rights are only logged.
    /// </summary>
    void ChangeDocumentAndUpdateName(SheetImportElementModel model, Sheet sheet, string name = null)
    {
        if (sheet != null && !DocumentsGallery.HasEditRights(sheet))
        {
            Debug.LogError("no rights for sheet replace");
        }
        // This must be worked out before SetDoc2Replace, because the old-sheet preview showing for
        // this item must close once its link changes.
        bool isPreviewItem = model.doc2Replace != sheet && model.selectedOld;
        model.SetDoc2Replace(sheet);
        model.description = sheet == null ? string.Empty : DocumentHelper.GetDescription(sheet);
        string iterName = name != null ? name : model.sheetName;
        model.SetName(GetUniqueNameBetweenAllOther(iterName, model));
        if (isPreviewItem)
        {
            Preview_OnClose();
        }
        if (sheet != null && model.rotation != sheet.Rotation)
        {
            ChangeDocumentRotation(model, sheet.Rotation);
        }
        model.Refresh();
    }


    void HandleDone()
    {
        Statistics.AddStat(StatActionType.ImportPDF, null);

        ApplyChangesOfEditingItem();
        // Without a loaded project nothing is written, but the gallery is still reopened.
        if (LoadedProject.Instance != null)
        {
            foreach (var item in items)
            {
                if (item.isExcluded || item.isFailedDocumentStub)
                {
                    continue;
                }
                if (item.doc2Replace == null)
                {
                    // A new sheet's path is the import folder path plus the item's name.
                    var p = new List<string>(path);
                    p.Add(item.sheetName);
                    var sheet = LoadedProject.Instance.Prj4_AddSheet(p, item.thumbPath, item.filePath, item.pageIndx, "todo_ocr", item.rotation);
                    DocumentHelper.SetDescription(sheet, item.description);
                    sheet.SaveChanges();
                }
                else
                {
                    var sheet = item.doc2Replace;
                    SSheet vimSheet = null;
                    // The existing geometry is kept only when the rotation is unchanged and the
                    // aspect ratios differ by less than 0.1, with page width and height swapped
                    // for odd rotations; otherwise null is passed. Example: an outline of 420 by
                    // 297 gives about 1.414, and a 297 by 420 page at rotation 1 gives 420/297,
                    // about 1.414, so the geometry is kept.
                    if (sheet.sheet != null && sheet.sheet.outline != null && sheet.Rotation == item.rotation)
                    {
                        Vector2 s = sheet.sheet.outline.maxPt.ToVector2() - sheet.sheet.outline.minPt.ToVector2();
                        float sRatio = s.x / s.y;
                        float rRatio = item.rotation % 2 != 0 ? item.sheetSize.y / item.sheetSize.x : item.sheetSize.x / item.sheetSize.y;
                        var delta = Mathf.Abs(sRatio - rRatio);
                        if (delta < 0.1f) //10% of diff is acceptble
                            vimSheet = sheet.sheet;
                    }
                    sheet.Update(item.thumbPath, item.filePath, item.pageIndx, "todo_ocr", item.rotation, vimSheet);
                    // The last path segment is the sheet's name.
                    sheet.path[sheet.path.Count - 1] = item.sheetName;
                    DocumentHelper.SetDescription(sheet, item.description);
                    sheet.SaveChanges();
                }
            }
        }
        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
        Singleton<DocumentsGallery>.Instance.OpenPath(path);

    }
    void HandleCancel()
    {
        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
    }
    void HandleCurrentStateChanged(ScreensEnum from, ScreensEnum to)
    {
        // Message and modal boxes overlay this screen without hiding it.
        if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
        {
            return;
        }
        var prev = Visible;
        Visible = to == ScreensEnum.SHEETS_IMPORT_SCREEN;
        // Only a transition from visible to hidden discards the import.
        if (prev != Visible && !Visible)
        {
            Clear();
        }
    }

    /// <summary>
    /// Releases every item, drops its cached textures and deletes its thumbnail and OCR preview
    /// files before emptying the list and the preview.
    /// </summary>
    void Clear()
    {
        foreach (var item in items)
        {
            item.Release();
            TextureCache.Remove(item.thumbPath);
            TextureCache.Remove(item.thumbPathOCR);
            if (!string.IsNullOrEmpty(item.thumbPath) && File.Exists(item.thumbPath))
            {
                File.Delete(item.thumbPath);
            }
            if (!string.IsNullOrEmpty(item.thumbPathOCR) && File.Exists(item.thumbPathOCR))
            {
                File.Delete(item.thumbPathOCR);
            }
        }
        items.Clear();
        preview.Clear();
    }
}
