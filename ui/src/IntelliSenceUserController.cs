/*
 * Runs a keyboard-navigable dropdown of license users to suggest. Setting LicenseManager
 * subscribes to its change event and rebuilds the elements from its Users, skipping null, owner,
 * current-user and invited entries. Setting InputValue re-runs ApplyFilter, which recomputes
 * filterMatchedElements and the highlight. A change in the match count reaches RefreshController,
 * hooked up in Start, which shows or hides the dropdown. Up and Down arrows move the highlight
 * within the matches, and an element's selection is raised through OnUserWasSelected.
 */
using UnityEngine;
using aux;
using vim;
using static ralveto.Project;

[RequireComponent(typeof(Canvas))]
public sealed class IntelliSenceUserController : ReusableItemController5<LicenseUserModel, LicenseUserView> {
    #region bindings

    /// <summary>
    /// Swapping managers moves the OnWasChanged subscription to the new one, and the list is
    /// rebuilt on every real change, even to null.
    /// </summary>
    private project.settings.ILicenseManager _licenseManager;
    public project.settings.ILicenseManager LicenseManager {
        get { return _licenseManager; }
        set {
            if (_licenseManager == value) return;
            if (_licenseManager != null) {
                _licenseManager.OnWasChanged -= RefreshUsers;
            }
            _licenseManager = value;
            if (_licenseManager != null) {
                _licenseManager.OnWasChanged += RefreshUsers;
            }
            RefreshUsers();
        }
    }

    private string _inputValue;
    public string InputValue {
        get { return _inputValue; }
        set {
            // Assigning the same text again skips refiltering.
            if (_inputValue == value) return;
            _inputValue = value;
            ApplyFilter();
        }
    }
    /// <summary>
    /// With several subscribers, the multicast call returns only the last subscriber's result.
    /// </summary>
    public event System.Func<string, bool> IsUserInInviteeList;

    /// <summary>
    /// Returns true to hide a user. Empty or whitespace input hides everyone. Otherwise the e-mail
    /// must start with the input, or the full name may contain it anywhere, ignoring case. For
    /// example, "an" keeps someone named "Joan Smith", but not a user whose e-mail only has "an" in
    /// the middle and whose name lacks it.
    /// </summary>
    private bool IsFiltered(TeamUser data) {
        if (IsUserInInviteeList != null && IsUserInInviteeList (data.EMail)) {
            return true;
        }
        var default_input = InputValue == null ? string.Empty : InputValue.Trim ();
        if (string.IsNullOrEmpty (default_input)) {
            return true;
        }
        default_input = default_input.ToLowerInvariant ();
        if (data.EMail.ToLowerInvariant ().StartsWith (default_input)) {
            return false;
        }
        if (data.FullName.ToLowerInvariant ().Contains (default_input)) {
            return false;
        }
        return true;
    }

    private void ApplyFilter() {
        // The previous count is saved so that the count-changed event fires only when the number
        // of matches differs.
        int count = filterMatchedElements.Count;
        filterMatchedElements.Clear();
        LicenseUserModel to_highlight = null;
        foreach (LicenseUserModel model in elements) {
            model.isFiltered = IsFiltered(model.User);
            // A highlight survives refiltering only if the highlighted e-mail is still among the
            // visible matches.
            model.IsHighlighted = (HighlightedId == model.User.EMail) && !model.isFiltered;
            if (!model.isFiltered) {
                filterMatchedElements.Add (model);
            }
            if (model.IsHighlighted) {
                to_highlight = model;
            }
        }

        // Assigning through the property clears the old model's flag and scrolls to the new one;
        // null clears the highlight.
        HighlightedModel = to_highlight;

        // This event drives RefreshController, so the whole dropdown can appear or hide before
        // Refresh runs.
        if (count != FilterMatchedItemsCount && OnFilterMatchedItemsCountWasChanged != null) {
            OnFilterMatchedItemsCountWasChanged ();
        }
        Refresh();
    }

    private System.Collections.Generic.List<LicenseUserModel> filterMatchedElements = new System.Collections.Generic.List<LicenseUserModel>();
    public int FilterMatchedItemsCount {
        get { return filterMatchedElements.Count; }
    }
    public event System.Action OnFilterMatchedItemsCountWasChanged;
    #endregion

    #region Highlighte
    private string HighlightedId;
    private LicenseUserModel _highlightedModel;
    public LicenseUserModel HighlightedModel {
        get { return _highlightedModel; }
        private set {
            if (_highlightedModel == value) {
                return;
            }
            if (_highlightedModel != null) {
                _highlightedModel.IsHighlighted = false;
            }
            _highlightedModel = value;
            // The e-mail is kept so the highlight can be found again after the models are rebuilt
            // or refiltered.
            HighlightedId = _highlightedModel == null ? string.Empty : _highlightedModel.User.EMail;
            if (_highlightedModel != null) {
                _highlightedModel.IsHighlighted = true;
                FocusOnElement (_highlightedModel);
            }
        }
    }

    public void HighlightPrevious() {
        // With a single match, both directions just highlight it.
        if (filterMatchedElements.Count == 1) {
            HighlightedModel = filterMatchedElements [0];
        } else if (filterMatchedElements.Count > 1) {
            int index = filterMatchedElements.FindIndex (model => model.User.EMail == HighlightedId);
            // Clamping stops at the ends without wrapping. With nothing highlighted, FindIndex
            // gives -1, so Previous clamps -2 to index 0. With 3 matches and index 2 highlighted,
            // Next stays at 2.
            index = Mathf.Clamp (index - 1, 0, filterMatchedElements.Count - 1);
            HighlightedModel = filterMatchedElements [index];
        }
    }

    public void HighlightNext() {
        if (filterMatchedElements.Count == 1) {
            HighlightedModel = filterMatchedElements [0];
        } else if (filterMatchedElements.Count > 1) {
            int index = filterMatchedElements.FindIndex (model => model.User.EMail == HighlightedId);
            index = Mathf.Clamp (index + 1, 0, filterMatchedElements.Count - 1);
            HighlightedModel = filterMatchedElements [index];
        }
    }
    #endregion

    #region proper visibility
    public bool IsVisible {
        get { return IsActive; }
        set {
            // Only a real change acts: showing refreshes the layout, while hiding releases the
            // views and resets the scroll view's top offset.
            if (IsActive == value) {
                return;
            }
            IsActive = value;
            canvas.enabled = IsActive;
            if (IsVisible) {
                Refresh ();
            } else {
                Release ();
                UIHelper.SetTopOffset (scrollView, 0f);
            }
        }
    }
    #endregion

    #region refer
    [SerializeField]
    public RectTransform ContentHolder;

    [System.NonSerialized]
    private Canvas canvas;

    [SerializeField]
    private int maxVisibleElementCount = 3;

    [SerializeField]
    private RectTransform inviteRestrictionWarningElement;

    public bool CanInviteNewLicenseUsers {
        // False whenever no project is loaded.
        get { return LoadedProject.Instance != null && LoadedProject.Instance.IsEnable(vim.Marker.OP.USER_INVITE); }
    }

	#endregion

	#region model and view logic

    private void RefreshUsers() {
        System.Collections.Generic.List<TeamUser> userlist = null;
        if (LicenseManager != null) {
            userlist = LicenseManager.Users;
        }
        RefreshUsers(userlist);
    }

    private void RefreshUsers(System.Collections.Generic.List<TeamUser> userlist) {
        Reset();
        // The disposer is disposed on every exit from the block, including the early return for an
        // empty or null list.
        using (new ActionDisposer(ApplyFilter)) {
            if (userlist == null || userlist.Count == 0) {
                return;
            }
            // Null users sort last; the others are ordered by FullNameOrEmail using CompareTo.
            System.Comparison<TeamUser> usersComparer = (x, y) => {
                if (x == null && y == null) return 0;
                if (x == null) return 1;
                if (y == null) return -1;
                var xname = x.FullNameOrEmail();
                var yname = y.FullNameOrEmail();

                return xname.CompareTo(yname);
            };
            // Sorts in place the very list passed in, which the parameterless overload takes from
            // LicenseManager.Users.
            userlist.Sort(usersComparer);
            foreach (var user in userlist) {
                if (user == null) continue;
                if (user.IsOwner) continue;
                if (user.EMail == UserInfo.CurrentUserEMail) continue;
                if (user.Invited) continue;
                elements.Add(CreateElement(user));
            }
        }
    }

    private LicenseUserModel CreateElement(TeamUser user) {
        LicenseUserModel element = new LicenseUserModel(user);
        element.OnWasSelected += FierOnUserWasSelected;
        // Highlight events from a model go through HighlightedModel, and normalizing clears the
        // highlight only if that model holds it.
        element.OnWasHighlighted += model => { HighlightedModel = model; };
        element.OnWasNormalized += model => { if (model == HighlightedModel) HighlightedModel = null; };
        return element;
    }

    public System.Action<TeamUser> OnUserWasSelected;
    private void FierOnUserWasSelected(TeamUser data) {
        if (OnUserWasSelected != null) {
            OnUserWasSelected (data);
        }
    }

    public void Reset() {
        IsVisible = false;
        // The backing field is cleared directly, so no model's flag is touched and no focus call
        // happens.
        _highlightedModel = null;
        elements.Clear();
    }

    // should be assigned outside
    public RectTransform Anchor {
        get;
        set;
    }

    [ContextMenu("Refresh")]
    private void Refresh() {
        if (!IsVisible) return;
        // The warning is shown only when inviting new users is not allowed.
        inviteRestrictionWarningElement.gameObject.SetActive (!CanInviteNewLicenseUsers);
        RefreshSize();
        SetDirty();
    }

    private void RefreshSize() {
        if (!IsVisible) return;
        int count = System.Math.Min(FilterMatchedItemsCount, maxVisibleElementCount);
        // Height is the capped row count times elemHeight plus 24 of padding, plus the warning's
        // height when it shows. For example, 5 matches with the cap at 3 and elemHeight 40 give
        // 3*40+24 = 144.
        float height = count * elemHeight + 24f;
        height += CanInviteNewLicenseUsers ? 0f : inviteRestrictionWarningElement.rect.height;
        ContentHolder.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

        if (Anchor != null) {
            // A fixed 350-wide panel is placed at the anchor's x and pulled left so it fits the
            // parent. For example, a parent 800 wide with the anchor at x 600 gives an offset of
            // 450.
            const float width = 350f;
            float offset = Anchor.anchoredPosition.x;
            float parentwidth = (ContentHolder.parent.transform as RectTransform).rect.width;
            if (offset + width > parentwidth) {
                offset = parentwidth - width;
            }
            ContentHolder.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, offset, width);
        }
    }

    protected override void Start() {
        base.Start();
        canvas = GetComponent<Canvas>();
        // This subscription keeps visibility tied to whether any user currently matches.
        OnFilterMatchedItemsCountWasChanged += RefreshController;
        RefreshController();
    }

    private void RefreshController() {
        IsVisible = FilterMatchedItemsCount > 0;
    }
    #endregion

    #region keyboard navigation
    private void LateUpdate() {
        if (!IsVisible) return;
        ProceedKeyboard();
    }

    private void ProceedKeyboard() {
        // Does nothing without a current EventSystem, or on the iPhone and Android players.
        if (UnityEngine.EventSystems.EventSystem.current == null || 
            Application.platform == RuntimePlatform.IPhonePlayer ||
            Application.platform == RuntimePlatform.Android) {
            return;
        }
        // The timer counts down by frame time and resets after each check, so a held arrow moves
        // one row per 0.1 s rather than one per frame.
        arrowCheckTime -= Time.deltaTime;
        if (arrowCheckTime > 0f) {
            return;
        }
        arrowCheckTime = arrowCheckInterval;
        if (Input.GetKey (KeyCode.UpArrow)) {
            this.HighlightPrevious ();
        } else if (Input.GetKey (KeyCode.DownArrow)) {
            this.HighlightNext ();
        }
    }

    private const float arrowCheckInterval = 0.1f;
    private float arrowCheckTime;
	#endregion
}
