/*
 * Shows one imported sheet as a row in a list and lets the user edit, connect, exclude or rotate
 * it. Refresh copies a SheetImportElementModel into the widgets. Button clicks are forwarded as
 * parameterless events for the owner to handle, while typing and name picks are written straight
 * back into the same model. Thumbnails are taken from TextureCache in Refresh and handed back
 * through UnuseTextures, either during a rotated-image load or from BeforeRelease. Refresh must
 * run before Update or any input callback, since all of them read the model.
 */
using UnityEngine;
using ui5;
using UnityEngine.UI;
using static ralveto.Project;
using aux;
using System.IO;
using System;

public class SheetImportElementView : MonoBehaviour, IView5
{
    [SerializeField]
    RectTransform rect;

    [SerializeField]
    Toggle5 toggleEditMode;
    [SerializeField]
    Text nameText;
    [SerializeField]
    Text stickText;
    [SerializeField]
    Text descText;
    [SerializeField]
    InputField nameInputField;
    [SerializeField]
    InputField descInputField;
    [SerializeField]
    Button startEditBtn;
    [SerializeField]
    Button confirmEditBtn;
    [SerializeField]
    Button cancelEditBtn;
    [SerializeField]
    ListSelectName selectNameScroll;

    [SerializeField]
    Toggle5 toggleExclude;
    [SerializeField]
    Button excludeBtn;
    [SerializeField]
    Button includeBtn;

    [SerializeField]
    Image regognitionImg;
    [SerializeField]
    Text nameText2;
    [SerializeField]
    Button importedImgBtn;

    [SerializeField]
    Image importedImg;
    [SerializeField]
    Button rotateBtn;
    [SerializeField]
    Toggle5 selectedNewToggle;
    [SerializeField]
    Toggle5 toggleEmptyConnection;
    [SerializeField]
    ColorToggle5 greyBackgroundToggle;
    [SerializeField]
    UIDocumentPreview oldImg;
    [SerializeField]
    Text replaceText;
    [SerializeField]
    Button oldImgBtn;
    [SerializeField]
    Button disconnectBtn;
    [SerializeField]
    Button changeConnectionBtn;
    [SerializeField]
    Toggle5 selectedOldToggle;
    [SerializeField]
    Image triangleTo;
    [SerializeField]
    Button connectBtn;

    /// <summary>
    /// Set only by Refresh and shared with the input handlers, Update and RefreshNameScroll, which
    /// all dereference it without a null check.
    /// </summary>
    SheetImportElementModel model;
    /// <summary>
    /// Each event starts as an empty lambda so it can be invoked without a null check; ResetEvents
    /// restores that state.
    /// </summary>
    public event Action OnEdit = ()=> { };
    public event Action OnEditCancel = ()=> { };
    public event Action OnEditConfirm = ()=> { };

    public event Action OnConnectClicked = ()=> {};
    public event Action OnDisconnectClicked = ()=> {};
    public event Action OnExcludeClicked = ()=> {};
    public event Action OnIncludeClicked = ()=> {};
    public event Action OnImportedDocClicked = ()=> {};
    public event Action OnOldDocClicked = ()=> {};
    public event Action OnRotateClicked = ()=> {};

    #region IView5 implementation
    public bool reparentOnRecycle
    {
        get
        {
            return true;
        }
    }
    /// <summary>
    /// Replaces every event with an empty handler, which drops all subscribers attached by the
    /// view's previous owner.
    /// </summary>
    public void ResetEvents()
    {
        OnEdit = ()=> {};
        OnEditCancel =()=> {};
        OnEditConfirm = ()=> {};
        OnConnectClicked = ()=> {};
        OnDisconnectClicked = ()=> {};
        OnExcludeClicked = ()=> {};
        OnIncludeClicked = ()=> {};
        OnImportedDocClicked = ()=> {};
        OnOldDocClicked = ()=> {};
        OnRotateClicked= ()=> {};
    }
    #endregion

    /// <summary>
    /// Listeners are added once and read the event fields at click time, so handlers reassigned
    /// later, including by ResetEvents, still take effect.
    /// </summary>
    void Awake()
    {
        startEditBtn.onClick.AddListener(()=>
        {
            OnEdit();
        });

        cancelEditBtn.onClick.AddListener(()=>
        {
            OnEditCancel();
        });

        confirmEditBtn.onClick.AddListener(()=>
        {
            OnEditConfirm();
        });

        connectBtn.onClick.AddListener(()=>
        {
            OnConnectClicked();
        });

        // Shares OnConnectClicked with connectBtn; Refresh shows this button only for excluded
        // rows and connectBtn only for non-excluded ones.
        changeConnectionBtn.onClick.AddListener(()=>
        {
            OnConnectClicked();
        });


        disconnectBtn.onClick.AddListener(()=>
        {
            OnDisconnectClicked();
        });

        excludeBtn.onClick.AddListener(()=>
        {
            OnExcludeClicked();
        });

        includeBtn.onClick.AddListener(()=>
        {
            OnIncludeClicked();
        });

        oldImgBtn.onClick.AddListener(()=>
        {
            OnOldDocClicked();
        });

        importedImgBtn.onClick.AddListener(()=>
        {
            OnImportedDocClicked();
        });

        rotateBtn.onClick.AddListener(()=>
        {
            OnRotateClicked();
        });

        // Each edit is written into the model, so a later Refresh that rewrites the fields from
        // the model keeps what was typed.
        nameInputField.onValueChanged.AddListener(NameVauleChange);
        descInputField.onValueChanged.AddListener(DescValueChange);

        selectNameScroll.Init();
        selectNameScroll.OnSelected += HandleNameSelected;

    }
    /// <summary>
    /// A SheetFilterWarapper copies both name and description from its existing sheet; any other
    /// IGotName sets only the name and leaves the description as it was. The model is assigned
    /// explicitly besides any onValueChanged callback the text setter raises.
    /// </summary>
    void HandleNameSelected(IGotName name)
    {
        SheetFilterWarapper warapper = name as SheetFilterWarapper;
        if (warapper != null)
        {
            var doc = warapper.sheet;
            if (doc != null)
            {
                this.nameInputField.text = doc.Name();
                model.editingName = nameInputField.text;

                this.descInputField.text = doc.GetDescription();
                model.editingDescription = descInputField.text;
            }
        }
        else
        {
            this.nameInputField.text = name.nameStr;
            model.editingName = name.nameStr;
        }
    }
    void NameVauleChange(string name)
    {
        model.editingName = name;
    }
    void DescValueChange(string desc)
    {
        model.editingDescription = desc;
    }
    /// <summary>
    /// Offsets the row downward from its anchor, e.g. y = 120 gives anchoredPosition (0, -120).
    /// </summary>
    public void Repaint(float y)
    {
        rect.anchoredPosition = new Vector2 (0,-y);
    }

    /// <summary>
    /// true colours the name red and hides every listed control; false turns the name black and
    /// shows them all, after which Refresh hides some again by exclusion and connection state.
    /// </summary>
    private void SetStub(bool value)
    {
        bool opositeValue = !value;
        nameText.color = value ? Color.red : Color.black;

        nameText2.gameObject.SetActive(opositeValue);
        stickText.gameObject.SetActive(opositeValue);
        this.descText.gameObject.SetActive(opositeValue);
        this.replaceText.gameObject.SetActive(opositeValue);

        this.excludeBtn.gameObject.SetActive(opositeValue);
        this.includeBtn.gameObject.SetActive(opositeValue);

        this.startEditBtn.gameObject.SetActive(opositeValue);
        this.confirmEditBtn.gameObject.SetActive(opositeValue);
        this.cancelEditBtn.gameObject.SetActive(opositeValue);

        this.rotateBtn.gameObject.SetActive(opositeValue);
        this.disconnectBtn.gameObject.SetActive(opositeValue);
        this.changeConnectionBtn.gameObject.SetActive(opositeValue);
        this.connectBtn.gameObject.SetActive(opositeValue);

        this.regognitionImg.gameObject.SetActive(opositeValue);
        this.importedImgBtn.gameObject.SetActive(opositeValue);
        this.importedImg.gameObject.SetActive(opositeValue);
        this.oldImg.gameObject.SetActive(opositeValue);
        this.oldImgBtn.gameObject.SetActive(opositeValue);
        this.triangleTo.gameObject.SetActive(opositeValue);        
    }
    public void Refresh(SheetImportElementModel model)
    {
        this.model = model;
        // A failed document is shown as excluded, greyed and unconnected, with only its file name,
        // e.g. "scans/a.png" becomes "a.png". The early return skips texture loading, so no cache
        // entries are taken for it.
        if (model.isFailedDocumentStub)
        {
            toggleExclude.SetState(true);
            greyBackgroundToggle.SetState(true);
            toggleEmptyConnection.SetState (true);

            SetStub(true);
            this.nameText.text = string.Format(UserText.InvalidDocument, Path.GetFileName(model.filePath));
            return;
        }
        else
        {
            SetStub(false);
        }

        this.nameText.text = model.sheetName;
        this.stickText.gameObject.SetActive(!string.IsNullOrEmpty(model.description));
        this.descText.text = model.description;

        this.toggleEditMode.SetState(model.isEditing);
        this.nameInputField.text = model.editingName;
        this.descInputField.text = model.editingDescription;

        this.RefreshNameScroll();

        // e.g. sheetName "A1" with description "Plan" gives "A1 - Plan"; an empty or null
        // description gives "A1".
        if (String.IsNullOrEmpty(model.description))
        {
            nameText2.text = model.sheetName;
        }
        else
        {
            nameText2.text = model.sheetName + " - " + model.description;
        }

        // Textures are requested only while the sprite slot is empty, so repeated Refresh calls
        // take each texture from the cache once. The rect sits at the origin and covers the whole
        // texture, with a bottom-left pivot. During a rotated-image load both sprites are
        // released, so the first Refresh after loading fetches them again.
        if (!model.isLoadingRotatedImg)
        {
            if (importedImg.sprite == null)
            {
                var tex = TextureCache.Use(model.thumbPath) as Texture2D;
                var rect = new Rect();

                rect.width = tex.width;
                rect.height = tex.height;
                importedImg.sprite = Sprite.Create(tex, rect, Vector2.zero);
            }

            if (regognitionImg.sprite == null)
            {
                var tex = TextureCache.Use(model.thumbPathOCR) as Texture2D;
                var rect = new Rect();

                rect.width = tex.width;
                rect.height = tex.height;
                regognitionImg.sprite = Sprite.Create(tex, rect, Vector2.zero);
            }
        }
        else
        {
            UnuseTextures();
        }

        this.selectedNewToggle.SetState(model.selectedNew);
        this.selectedOldToggle.SetState (model.selectedOld);

        var doc2Replace = model.doc2Replace;
        // Without a replacement target, the empty-connection state is set, the arrow is hidden and
        // the old preview is cleared.
        this.toggleEmptyConnection.SetState (doc2Replace == null);
        this.triangleTo.gameObject.SetActive (doc2Replace != null);
        if (doc2Replace != null)
        {
            replaceText.text = doc2Replace.GetFullName();
            oldImg.Refresh(doc2Replace);
        }
        else
        {
            oldImg.Clear ();
        }
            
        greyBackgroundToggle.SetState (model.isExcluded);
        toggleExclude.SetState(model.isExcluded);

        // These assignments run after SetStub(false) and override its blanket visibility for
        // excluded rows.
        startEditBtn.gameObject.SetActive (!model.isExcluded);
        rotateBtn.gameObject.SetActive (!model.isExcluded);
        disconnectBtn.gameObject.SetActive (!model.isExcluded);
        changeConnectionBtn.gameObject.SetActive (model.isExcluded);

        // Connecting is offered only when at least one existing sheet exists and the row is not
        // excluded.
        bool haveOldDocs = SheetsHelper.GetSheets().Count > 0;
        connectBtn.gameObject.SetActive (haveOldDocs && !model.isExcluded);
    }
    /// <summary>
    /// While the left mouse button is held, the list keeps its current visibility, so it stays
    /// visible during a press on one of its entries even after the name field loses focus.
    /// </summary>
    void Update()
    {
        if (!Input.GetMouseButton(0))
        {
            selectNameScroll.gameObject.SetActive (model.isEditing && nameInputField.isFocused);
        }
    }
    /// <summary>
    /// The list is visible only while editing with the name field focused. Its entries wrap
    /// model.existingSheets in SheetFilterWarapper, so a pick reaches the wrapper branch of
    /// HandleNameSelected. Outside editing the list is emptied.
    /// </summary>
    private void RefreshNameScroll()
    {
        this.selectNameScroll.gameObject.SetActive (model.isEditing && nameInputField.isFocused);
        this.selectNameScroll.IsActive = model.isEditing;

        if (model.isEditing)
        {
            this.selectNameScroll.Refresh (
                model.existingSheets.ConvertAll<IGotName>(m => 
                new SheetFilterWarapper(m)));
        }
        else
        {
            this.selectNameScroll.Clear ();
        }
    }
    /// <summary>
    /// Returns the cached thumbnails before the view is released, matching the Use calls made in
    /// Refresh.
    /// </summary>
    public void BeforeRelease()
    {
        UnuseTextures ();
    }
    /// <summary>
    /// Hands each sprite's texture back to the cache once and clears the sprite, so a second call
    /// does nothing.
    /// </summary>
    void UnuseTextures()
    {
        if (importedImg.sprite != null)
        {
            TextureCache.UnUse (this.importedImg.sprite.texture);
            importedImg.sprite = null;
        }
        if (regognitionImg.sprite != null)
        {
            TextureCache.UnUse (this.regognitionImg.sprite.texture);
            regognitionImg.sprite = null;
        }
    }
}
