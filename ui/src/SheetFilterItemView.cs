using System;
using UnityEngine;
using UnityEngine.UI;
using vim;
using ui5;
using Vector2 = UnityEngine.Vector2;


public class SheetFilterItemView : MonoBehaviour, IView5
{
	public event Action    onClick								{ add { this.onClickHandler += value; } remove { this.onClickHandler -= value; } }
	[SerializeField] private RectTransform 		rect			= null;
	[SerializeField] private Text				nameText		= null;
    public TextButtonToggle5 toggle;

	private	Action  		onClickHandler					= null;

    void Awake()
	{        
        this.toggle.clickCallback += () =>
        {
            if (this.onClickHandler != null)
            {
                this.onClickHandler();
            }
        };
	}

	public bool    reparentOnRecycle	{ get {return true;} }

	public void ResetEvents()
	{
		this.onClickHandler = null;
	}

	/// <summary>
	/// The GameObject name gets three leading spaces, presumably to indent items under their
	/// category, while the label shows the displayed (possibly localized) name.
	/// </summary>
	public void Refresh(SheetFilterItemModel model)
	{
		this.name	= "   " + model.name;
		this.nameText.text = model.nameStr;

		this.toggle.SetState(model.state);
	}

	public void Repaint(float y)
	{
		this.rect.anchoredPosition = new Vector2(0, -y);
	}
}
