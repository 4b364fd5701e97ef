/*
 * Unity UI row for one filter category. Refresh copies a SheetFilterCategoryModel's key, caption,
 * expand state and selected count into the widgets. Awake forwards clicks on the expand/collapse
 * toggle and on the clear button to whoever subscribed to OnExpandCollapse and OnClear. Repaint
 * places the row vertically inside its scrolling parent.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using vim;
using ui5;
using Vector2 = UnityEngine.Vector2;

public class SheetFilterCategoryView : MonoBehaviour, IView5
{
	[SerializeField] private RectTransform 		rect			= null;
	[SerializeField] private GameObject			topBorder		= null;
	[SerializeField] private GameObject			bottomBorder	= null;
	[SerializeField] private Text				nameText		= null;
	[SerializeField] private Text				countElement	= null;
	[SerializeField] private Button				clearButton		= null;
	[SerializeField] private ButtonToggle5			expandCollapseButton	= null;

	public event Action OnExpandCollapse
	{
		add    {this.onExpandCollaps    += value;}
		remove {this.onExpandCollaps    -= value;}
	}
	public event Action OnClear
	{
		add    {this.onClear += value;}
		remove {this.onClear -= value;}
	}

	public 		bool		reparentOnRecycle	{ get { return true; } }


	private		Action		onExpandCollaps		= null;
	private		Action		onClear				= null;

	/// <summary>
	/// Drops both subscriber lists, so a row reused for another category does not also call the
	/// previous category's handlers.
	/// </summary>
	public void ResetEvents()
	{
		onExpandCollaps	= null;	
		onClear			= null;	
	}

	public bool    DrawTopBorder
	{
		set { topBorder.SetActive(value); }
	}

	public bool    DrawBottomBorder
	{
		set { bottomBorder.SetActive(value); }
	}

    void Awake()
    {
        this.expandCollapseButton.clickCallback += this.HandleExpandCollpseClick;
        this.clearButton.onClick.AddListener(this.OnClearClick);
    }

    /// <summary>
    /// The count badge and the clear button never show together. With 3 selected, a collapsed row
    /// shows "3" and hides Clear, while an expanded row shows Clear and hides the count. With 0
    /// selected, both are hidden. IsOn is read after SetState, so the choice follows
    /// model.Expanded.
    /// </summary>
    public void Refresh(SheetFilterCategoryModel model)
    {
        this.name	= model.name;
        this.nameText.text = model.nameStr;
        expandCollapseButton.SetState(model.Expanded);
        countElement.text = model.selectedCount.ToString();
        this.countElement.gameObject.SetActive(model.selectedCount > 0 && !expandCollapseButton.IsOn);
        this.clearButton.gameObject.SetActive(model.selectedCount > 0 && this.expandCollapseButton.IsOn);
    }

	void HandleExpandCollpseClick()
	{
		if (this.onExpandCollaps != null)
		{
			onExpandCollaps();
		}    
	}

	void OnClearClick()
	{
		if (this.onClear != null)
		{
			onClear();
		}    
	}

	/// <summary>
	/// y grows downward from the top of the content, so it is negated for the anchored position.
	/// </summary>
	public void Repaint(float y)
	{
		this.rect.anchoredPosition = new Vector2(0, -y);
	}

}
