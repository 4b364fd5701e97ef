/*
 * Acts as the list row for one scene object. It shows the title and keeps the title and info
 * toggle buttons in the same selected state. Clicks raise OnSelected and OnTeleport for the owner.
 * Initialize must run after Awake and before the owner attaches handlers, because it resets both
 * callbacks to no-ops. The info button also hands the object to the ToolTip singleton, and the
 * title button closes an open tooltip.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using iGUI;
using ui.common;
using ui.text;
using vim;
using aux;
using static SceneBuilder2;
using Color = UnityEngine.Color;

[RequireComponent(typeof(iGUIElement))]
public class ItemElement : CategoryElement
{
	#region Properties

	public SceneBuilder2.ObjectColliderMem ObjectLink
	{
		get;
		private set;
	}

    public IList<EntryStringString> Descriptor { get; private set; }

    public bool IsRoom { get; private set; }

    #endregion

    #region Fields

    public ui.common.ToggleButton infoButton;
	public ui.common.ToggleButton titleButton;
	public ui.text.MultilineField titleLabel;
	public iGUIPanel contentHolder;

	public LayersTable.LayerState Model { get; set; }

	public Action<ItemElement> OnSelected = new Action<ItemElement>((ItemElement a) => { });
	public Action<ItemElement> OnTeleport = new Action<ItemElement>((ItemElement a) => { });

    private Color defaultColor;
    private Color selectedColor;
    public Guid Id;
    private StyleController[] styleControllers;

    #endregion

    #region Implementation of UnityEngine.MonoBehavior
    
    void Awake()
    {
        Holder = GetComponent<iGUIElement>();
        if (infoButton != null)
        {
            infoButton.clickCallback += OnShowInfoClick;
        }

        if (titleButton != null)
        {
            titleButton.clickCallback += OnTitleClick;
        }

        // This line needs titleButton to be assigned, since it reads it directly.
        var toggleController = titleButton.GetComponent<ToggleStyleController>();
        if (toggleController)
        {
            toggleController.ColorsChanged += OnColorsChanged;
        }

        // The controllers are cached so Initialize can refresh every child style after setting the
        // button states.
        styleControllers = GetComponentsInChildren<StyleController>();
    }

    private void OnColorsChanged(Color textColor, Color backgroundColor)
    {
        if (contentHolder)
        {
            // Keeps the content panel's background in step with the colours of the title button.
            contentHolder.backgroundColor = backgroundColor;
        }
    }

    void OnDestroy()
    {
        if (infoButton != null)
        {
            infoButton.clickCallback -= OnShowInfoClick;
        }

        if (titleButton != null)
        {
            titleButton.clickCallback -= OnTitleClick;
        }
    }
    #endregion

    #region Public methods

    public void Initialize(SceneBuilder2.ObjectColliderMem objectLink, Guid Id, string title,bool isRoom, bool isSelected)
    {
        // With no object the element is left unchanged, including its callbacks.
        if (objectLink == null)
        {
            return;
        }
        IsRoom = isRoom;
        this.Id = Id;
        ObjectLink = objectLink;
        Descriptor = objectLink.LoadProperties();
        Title = title;
        if (titleLabel != null)
        {
            titleLabel.Value = this.Title;
        }

        gameObject.name = string.Format("item", Title);

        IsLayer = false;
        // Both buttons get state 1 when the row is selected and 0 otherwise.
        int curState = 0;
        if (isSelected) curState = 1;
        titleButton.CurrentState = curState;
        infoButton.CurrentState = curState;
 
        // Replacing the callbacks drops handlers left from an earlier use of this element.
        OnSelected = (a) => { };
        OnTeleport = (a) => { };

        if (styleControllers != null)
        {
            foreach (var styleController in styleControllers)
            {
                styleController.RefreshStyle();
            }
        }
    }
    
    #endregion

    #region UI - events

    public void Select()
    {
        // Selecting from code raises OnSelected but does not teleport; only clicks teleport.
        Select(false);
    }

    public void Unselect()
    {
        if (infoButton) infoButton.CurrentState = 0;
        if (titleButton != null) titleButton.CurrentState = 0;
    }

    private void Select(bool needToTeleport)
    {
        if (infoButton) infoButton.CurrentState = 1;
        if (titleButton) titleButton.CurrentState = 1;

        if (needToTeleport)
        {
            Teleport();
        }

        // OnSelected fires after OnTeleport when a click causes both.
        OnSelected(this);
    }

    private void Teleport()
    {
        if (IsRoom)
        {
            // Teleports to rooms are recorded in the statistics before the owner is told.
            Statistics.AddStat(StatActionType.RoomTeleport, null);
        }
        OnTeleport(this);
    }

    void OnTitleClick()
    {
        if (Singleton<ToolTip>.Instance.IsActive)
        {
            Singleton<ToolTip>.Instance.IsActive = false;
        }
        Select(true);
    }
	
    public void OnShowInfoClick()
    {
        Select(true);
        // The tooltip receives the object after selection and teleport have already been raised.
        Singleton<ToolTip>.Instance.SceneObject = ObjectLink;
    }
    #endregion
}
