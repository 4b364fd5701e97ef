/*
 * A Unity row for one license in the pick list. It stores the license it shows, labels its button
 * with the license name, places itself by a vertical offset and shows selection through a
 * two-state animator.
 */
using System;
using UnityEngine;
using ui5;
using vim;
using Vector2 = UnityEngine.Vector2;

public class PickLicenseView : MonoBehaviour, IView5
{    
	[SerializeField] private RectTransform rect;
	[SerializeField] private MultiStateAnimator multistate;
	public TextButton5 btn;
		
	[NonSerialized] public UserInfo.License license;	
	
	public bool reparentOnRecycle { get{ return true; } }
	
    public void ResetEvents()
    {
        btn.onClick.RemoveAllListeners();
    }

	public void Repaint(float y)
    {
        // Rows stack downward: an offset y of 40 puts the row at anchored position (0, -40).
        rect.anchoredPosition = new Vector2(0, -y);
	}

	public void Refresh(UserInfo.License license, bool selected)
	{
		this.license = license;
		
		// The GameObject name combines the license name, region and id, so rows can be told apart
		// in the hierarchy.
		name = string.Format("license: {0}, region: {1}, id: {2}", license.name, license.region, license.id);
		
		btn.text = license.name;
		
		// State 1 marks a selected row and state 0 an unselected one.
		multistate.SetState(selected ? 1 : 0);
	}
}
