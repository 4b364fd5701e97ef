/*
 * Drives a combobox of right levels: the current choice is shown on two toggle buttons, and a
 * dropdown canvas holds a filtered picker listing the available levels, with an optional "create
 * new" entry at the end. Refresh copies the list it is given into avaliableRights and picks a
 * selection, keeping the current one by Id, and ShowDropDown builds picker elements from that
 * copy. showTextMode stops Refresh from auto-selecting while a placeholder text is shown, until
 * the user or TrySelectRights picks a level. LateUpdate closes the open dropdown when a left or
 * right click lands outside clickArea.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using ui5;
using project.settings;

public class AssignRightsCombobox : MonoBehaviour
{
	[SerializeField] private TextButton5 expandElement;
	[SerializeField] private TextButton5 collapseElement;
	[SerializeField] private Canvas dropDownCanvas;
	[SerializeField] private RectTransform clickArea;
	[SerializeField] private FilteredScrollPicker picker;
	/// <summary>
	/// Caps the dropdown height in rows; ShowDropDown uses min(maxVisibleElements, element count),
	/// so 3 levels without the create entry give a height of 3 rows and 10 levels plus the entry
	/// give 6.
	/// </summary>
	[SerializeField] private int  maxVisibleElements = 6;
	[Header("layout")]
	[SerializeField] private UnityEngine.UI.LayoutElement scrollContentLayout;
	[SerializeField] private bool hasCreateRightsBtn;

	/// <summary>
	/// OnSelectedRightsChanged fires on any change of the selected reference, including
	/// programmatic ones and a change to null; OnUserSelectedRights fires only when the user picks
	/// a level in the dropdown.
	/// </summary>
	public Action<IRightLevelDescriptor> OnSelectedRightsChanged;
	public	Action<IRightLevelDescriptor>	OnUserSelectedRights;
	public	Action	OnCreateNewRights;

	public IRightLevelDescriptor GetSelectedRights() 
	{
		return selectedRights;
	}
	/// <summary>
	/// Clears the selection to null and shows text instead of a name; OnSelectedRightsChanged fires
	/// if a level was selected before.
	/// </summary>
	public void SetTextUntilUserPick(string text) {
		showTextMode = true;
		SelectRights(null, text);
	}

	public void Refresh()
	{
		Refresh(ProjectRights.RightsS);
	}

	/// <summary>
	/// Drops every level whose Id is in rightsToExclude, e.g. Ids [1,2,3] with exclude [2] leave
	/// [1,3]; the exclude list must not be null.
	/// </summary>
	public void RefreshWithExclude(List<int> rightsToExclude)
	{
		var filteredRights = ProjectRights.RightsS.FindAll(r =>  !rightsToExclude.Exists(e => e == r.Id));
		Refresh(filteredRights);
	}

	private List<IRightLevelDescriptor> avaliableRights = new List<IRightLevelDescriptor>();

	/// <summary>
	/// A null list is treated as empty. Outside text mode the selection becomes the entry with the
	/// same Id as the current one, else the first entry, else null with the loading text.
	/// </summary>
	public void Refresh(List<IRightLevelDescriptor>	pRights)
	{
		if (pRights != null)
			avaliableRights = new List<IRightLevelDescriptor>(pRights);
		else
			avaliableRights = new List<IRightLevelDescriptor>();

		if (!showTextMode) {
			IRightLevelDescriptor firstRights = null;
			if (avaliableRights.Count > 0) {
				if (selectedRights == null) {
					firstRights = avaliableRights[0];
				}else {
					// Matching by Id keeps the choice when the new list holds a different object
					// for the same level; since SelectRights compares references,
					// OnSelectedRightsChanged still fires in that case.
					firstRights = avaliableRights.Find(r =>  r.Id == selectedRights.Id);
					if (firstRights == null)
						firstRights = avaliableRights[0];
				}
			}
			SelectRights(firstRights, aux.UserText.Loading);
		}

		// Hiding and reopening rebuilds the picker elements from the new list.
		if (DropDownVisible) {
			HideDropDown();
			ShowDropDown();
		}
	}

	public bool Interactable
    {
        set
        {
			// Only the expand button is disabled; an open dropdown is closed so it cannot stay
			// usable.
			expandElement.button.interactable = value;
            if (!value && DropDownVisible)
                HideDropDown();
        }
    }

	/// <summary>
	/// The following Refresh checks the choice against avaliableRights: a level not in the list is
	/// replaced by the entry with its Id or by the first one, so OnSelectedRightsChanged can fire
	/// twice.
	/// </summary>
	public void TrySelectRights(IRightLevelDescriptor rights)
	{
		showTextMode = false;
		SelectRights(rights, aux.UserText.Loading);
		Refresh(avaliableRights);
	}
    public void HideDropDown()
    {
        if (DropDownVisible)
            DropDownVisible = false;
    }

	void Awake()
	{
		// Both buttons toggle the same dropdown; picker.Init runs before any Refresh can open it,
		// and the initial height fits maxVisibleElements rows.
		expandElement.onClick.AddListener(HandleToggleList);
		collapseElement.onClick.AddListener(HandleToggleList);
		picker.Init();
		picker.OnUserPicked+=HandleUserPicked;
		UpdateContentHeight(maxVisibleElements);
	}

	private IRightLevelDescriptor selectedRights;
	private bool showTextMode = false;

	/// <summary>
	/// The button label is the level's Name, or nullRightsString when rights is null.
	/// </summary>
	void SelectRights(IRightLevelDescriptor rights, string nullRightsString)
	{
		var oldRights = selectedRights;
		selectedRights = rights;
		var btnText = selectedRights == null ? nullRightsString : selectedRights.Name;
		expandElement.text = btnText;
		collapseElement.text = btnText;

		if (oldRights != selectedRights && OnSelectedRightsChanged != null)
			OnSelectedRightsChanged(selectedRights);
	}

	private void HandleCreateNewClicked() {

		if (OnCreateNewRights != null)
			OnCreateNewRights();
	}

	void HandleToggleList()
	{
		if (DropDownVisible)
			HideDropDown();
		else
			ShowDropDown();
	}
	/// <summary>
	/// The canvas enabled flag is the only record of visibility; setting the same value does
	/// nothing, and hiding clears the filter text and the picker items.
	/// </summary>
	bool  DropDownVisible
	{
		get {
			return dropDownCanvas.enabled;
		}
		set
		{
			if (DropDownVisible == value)
				return;
			picker.IsActive = value;
			dropDownCanvas.enabled = value;
			if (!value) {
				picker.filterInput.Clear();
				picker.Clear();
			}
		}
	}
	void ShowDropDown()
	{
		// pickedData marks the entry whose Id matches the current selection so the picker can
		// highlight it.
		RightsLevelWrapper  pickedData = null;

		List<ISelectableData>	elements = new List<ISelectableData>();

		foreach (var  rights in avaliableRights)
		{
			var wrapper = new RightsLevelWrapper(rights);
			elements.Add(wrapper);
			if (selectedRights != null && rights.Id == selectedRights.Id)
				pickedData = wrapper;
		}

		if(hasCreateRightsBtn)
			elements.Add(new CreateNewWrapper());

		// With no levels and no create entry the dropdown stays closed.
		if (elements.Count > 0) {
			UpdateContentHeight(Mathf.Min( maxVisibleElements, elements.Count));
			picker.Refresh(elements, pickedData, true);
			DropDownVisible = true;
		}

	}

	private void UpdateContentHeight(int elements)
	{
		scrollContentLayout.minHeight = picker.listBuilder.GetHeightForXElements(elements);
	}

	void HandleUserPicked(ISelectableData data)
	{
		// The dropdown closes before the pick is handled; the wrapper type decides between
		// selecting a level and raising OnCreateNewRights.
		HideDropDown();

		if (data is RightsLevelWrapper)
		{
			showTextMode = false;
			var rights = (data as RightsLevelWrapper).rights;
			SelectRights(rights, aux.UserText.Loading);
			if (OnUserSelectedRights != null)
				OnUserSelectedRights(rights);
		} else if (data is CreateNewWrapper) {
			HandleCreateNewClicked();
		}	
	}

	void LateUpdate()
	{
		if (IsExternalClick)
			OnExternalClick();
	}

	void OnExternalClick()
	{
		HideDropDown();
	}

	bool IsExternalClick
	{
		get
		{
			if (!DropDownVisible)
				return false;
			// Returns false unless the left or right button went down this frame, and also
			// whenever the middle button went down.
			if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1) ||  Input.GetMouseButtonDown(2) )
				return false;

			// Clicks inside clickArea count as internal, so using the picker does not close it.
			if (RectTransformUtility.RectangleContainsScreenPoint(clickArea, Input.mousePosition))
				return false;

			return true;
		}		
	}


	/// <summary>
	/// Adapts a level descriptor to the picker, using its numeric Id as a string and its Name as
	/// the label.
	/// </summary>
	private class RightsLevelWrapper: ISelectableData, IGotName
	{
		public IRightLevelDescriptor rights;

		public RightsLevelWrapper(IRightLevelDescriptor rights)
		{
			this.rights = rights;
		}

		public string Id
		{
			get { return rights.Id.ToString(); }
		}

		public string nameStr
		{
			get { return rights.Name;}
		}
	}

	private class CreateNewWrapper: ISelectableData, IGotName
	{
		public CreateNewWrapper()
		{

		}

		public string Id
		{
			// This fixed text Id cannot equal the string form of a numeric level Id.
			get { return "new_rights_button_id"; }
		}

		public string nameStr
		{
			get { return aux.UserText.CreateNewAccessLevel;}
		}
	}
}
