/*
 * Builds a single-choice list of toggles from a list of data items and keeps at most one of them
 * on. Init makes one copy of the prefab per item under elementsContainer and ties each copy's
 * click to that item's index. Clicks and Select both go through SelectItem, which turns the
 * previous choice off, turns the new one on and raises onSelected with its data and index.
 * Clicking the toggle that is already on raises clickedOnSelected instead.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using iGUI;
using System.Linq;

public class GUIPicker<T,G> : MonoBehaviour,IToggleVisibilty where G : AdvancedToggle<T>
{
	public event Action<T,int> onSelected;
	public event Action clickedOnSelected;

	[SerializeField]
	public iGUIElement container;
	
	[SerializeField]
	private G prefab;

	[SerializeField]
	private iGUIElement elementsContainer;

	[SerializeField]
	private float itemX;

	[SerializeField]
	private float itemY;

	List<G> toggles = new List<G>();

	[SerializeField]
	private iGUIPanel collapseTriangle;

	public bool IsVisble{get{return container.enabled;}}

	public void Toggle() { ToggleVisible(!IsVisble); }

	public void ToggleVisible(bool visible)
	{
		container.setEnabled(visible);
		if(collapseTriangle != null)
			collapseTriangle.backgroundColor = !visible ? ColorsDef.FromInt(178,178,178) : Color.white;
	}

	public void Init(List<T> datas,int numToSelect=-1)
	{
		var itemPosition = new Vector2(itemX,itemY);

		for(int i = 0; i < datas.Count; ++i)
		{			
			var go = Instantiate(prefab.gameObject) as GameObject;			
			go.transform.parent = elementsContainer.transform;
			// Names get a three-digit prefix from the current list size, so the fifth copy becomes
			// "004." followed by Unity's clone name.
			go.name = string.Format("{0:000}.{1}",toggles.Count,go.name);	
			var comp = go.GetComponent<G>();
			comp.SetData(datas[i]);
			comp.SetState(false);
			
			// Copies the loop variable so each callback keeps its own index instead of the last
			// one.
			int indx = i;
			comp.clickCallback += (t) => OnElemClick(t, indx);
			
			comp.container.setPosition(itemPosition);
			
			toggles.Add(comp);		
		}

		// The default of -1, or any value not below the item count, leaves every toggle off.
		if(numToSelect<datas.Count && numToSelect>=0)		
			SelectItem(numToSelect);

		elementsContainer.refreshRect();
	}

	public int SelectedIndex()
	{
		// Returns -1 when no toggle is on.
		return toggles.FindIndex(t=>t.On);
	}

	public T GetSelectedData()
	{
		var indx = toggles.FindIndex(t=>t.On);
		if(indx>=0)
			return toggles[indx].GetData();
		return default(T);
	}

	public void Select(int indx)
	{
		if(toggles.Any())
		{
			// Out-of-range indices are pulled to the nearest end: with three toggles, 7 selects
			// index 2 and -1 selects 0.
			indx = Mathf.Clamp(indx, 0, toggles.Count-1);
			SelectItem(indx);
		}
	}

	void OnElemClick(ComplexToggle circle,int indx)
	{	
		if(circle.On) {
			if(clickedOnSelected != null)
				clickedOnSelected();
		}else
			SelectItem(indx);
	}

	G selectedElem;

	void SelectItem(int i)
	{
		if(selectedElem != null)
			selectedElem.SetState(false);
		selectedElem = toggles[i];
		selectedElem.SetState(true);

		if(onSelected != null)
			onSelected(selectedElem.GetData(),i);			
	}
}
