/*
 * View for one toggle row: it forwards the button's click to onClick, shows a name and state on
 * Refresh, and positions itself in Repaint.
 */
using System;
using UnityEngine;
using ui5;

public class ToogleIView5 : MonoBehaviour, IView5
{
	[SerializeField]
	private RectTransform rect;
	[SerializeField]
	private TextButtonToggle5 toggle;
	
	public event Action onClick;
	
	private void Awake()
	{
		toggle.clickCallback += delegate()
			{
				if (onClick != null)
				{
					onClick();
				}
			};
	}

	public bool reparentOnRecycle
	{
		get
		{
			return true;
		}
	}
	
	public void ResetEvents()
	{
		onClick = null;
	}
	
	public void Refresh(string name, bool state)
	{
		toggle.Title = name;
		toggle.SetState(state);
	}
	
	public void Repaint(float y)
	{
		// A positive y moves the row down, since the anchored y is negated.
		rect.anchoredPosition = new Vector2(0f, -y);
	}
}
