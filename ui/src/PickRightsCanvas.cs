/*
 * Shows a modal list of right levels for a user, lets them pick one, and reports the outcome
 * through the callback given to Show. Show wraps each descriptor in a private adapter so the
 * shared picker can list it, and preselects the entry that is the same object as rightsToSelect. A
 * pick, a click on the external area, or a call to Hide each hide the canvas and clear the picker
 * before the callback runs. A dismissal reports NONE with a null right, and only if the canvas was
 * visible at that moment.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using project.settings;

public class PickRightsCanvas : MonoBehaviour
{
    /// <summary>
    /// Its enabled flag is the visibility state that the Visible property reads and writes.
    /// </summary>
    [SerializeField]
    private Canvas canvas;
    
    [SerializeField]
    private Text username;

    /// <summary>
    /// Clicking this area dismisses the picker the same way Hide does.
    /// </summary>
    [SerializeField]
    private Button extenralArea;
    [SerializeField]
    private FilteredScrollPicker picker;

    [Header("layout")]
    [SerializeField]
    private LayoutElement scrollContentLayout;

    /// <summary>
    /// Caps how many rows the scroll content's minimum height is sized for. With 4 here, 2 rights
    /// give a height for 2 rows and 10 rights give a height for 4.
    /// </summary>
    [SerializeField]
    private int maxVisibleElements = 4;

    /// <summary>
    /// OK is reported only when the picked item is one of the wrappers that Show built. NONE means
    /// the picker was dismissed or the pick was not a wrapper.
    /// </summary>
    public enum Result
    {
        NONE = 0,
        OK
    }

    /// <summary>
    /// Show stores this callback and it stays stored after hiding. A second dismissal does not call
    /// it again, because HideWithNullResult checks Visible first.
    /// </summary>
    private Action<Result, IRightLevelDescriptor> act;

    /// <summary>
    /// The picker is initialized before its event is subscribed. The content starts at the full
    /// maxVisibleElements height until Show resizes it.
    /// </summary>
    void Awake()
    {
        picker.Init();
        picker.OnUserPicked += HandleUserPicked;
        extenralArea.onClick.AddListener(OnExternalClick);
        UpdateContentHeight(maxVisibleElements);
    }

    /// <summary>
    /// Each call builds fresh wrappers for the list. An empty list sizes the content for zero rows.
    /// If no entry is the same object as rightsToSelect, null is passed as the selection.
    /// </summary>
    public void Show(string username, List<IRightLevelDescriptor> rightToChooseFrom, IRightLevelDescriptor rightsToSelect,
        Action<Result, IRightLevelDescriptor> act)
    {
        UpdateContentHeight(Mathf.Min(maxVisibleElements, rightToChooseFrom.Count));

        this.username.text = username;
        Visible = true;
        this.act = act;

        List<ISelectableData> listData = new List<ISelectableData>();
        RightsLevelWrapper selected = null;

        foreach (IRightLevelDescriptor right in rightToChooseFrom)
        {
            RightsLevelWrapper rlw = new RightsLevelWrapper(right);
            listData.Add(rlw);

            // Both operands are interface-typed, so == compares references. An equal but separate
            // descriptor object is not preselected.
            if (right == rightsToSelect)
                selected = rlw;
        }

        picker.Refresh(listData, selected, true);	
    }

    public void Hide()
    {
        HideWithNullResult();
    }

    /// <summary>
    /// Setting false also clears the filter text and the list, so the next Show starts unfiltered.
    /// </summary>
    private bool Visible
    {
        get {return canvas.enabled;}
        set {
            picker.IsActive = value;
            canvas.enabled = value;

            if (!value)
            {
                picker.filterInput.Clear();
                picker.Clear ();
            }
        }
    }

    private void UpdateContentHeight (int elements)
    {
      scrollContentLayout.minHeight = picker.listBuilder.GetHeightForXElements (elements);
    }

    /// <summary>
    /// The canvas is hidden before the callback runs. If the callback calls Show again, nothing
    /// afterwards undoes the new visible state.
    /// </summary>
    private void HandleUserPicked(ISelectableData data)
    {
        Result retVal = Result.NONE;
        RightsLevelWrapper rlw = null;

        // Data that is not a wrapper gives NONE with a null right, although the canvas is still
        // hidden.
        rlw = data as RightsLevelWrapper;
        if (rlw != null)
        {
            retVal = Result.OK;
        }

        Visible = false;

        if (act != null)
            act(retVal, rlw != null ? rlw.rights : null);
    }

    /// <summary>
    /// Adapts a right-level descriptor to the picker's item interfaces. Id is the descriptor's Id
    /// as a string, and nameStr is its Name, which SelectableView puts on the row button.
    /// </summary>
    private class RightsLevelWrapper : ISelectableData, IGotName
    {
        public string Id { get { return rights.Id.ToString(); } }
        public string nameStr { get { return rights.Name;} }

        public IRightLevelDescriptor rights;

        public RightsLevelWrapper(IRightLevelDescriptor rights)
        {
            this.rights = rights;
        }
    }

    private void OnExternalClick()
    {
        HideWithNullResult();
    }

    /// <summary>
    /// Does nothing when already hidden, so an outside click after a pick does not report twice.
    /// </summary>
    private void HideWithNullResult ()
    {
        if (Visible)
        {
            Visible = false;

            if (act != null)
            {
                act (PickRightsCanvas.Result.NONE, null);
            }
        }
    }
}
