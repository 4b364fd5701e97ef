/*
 * Pop-up list of toggle items for picking one of several names; the chosen index is reported once
 * through a callback. Two fixed items, first and last, are wired in Awake. Show inserts prefab
 * copies between them as needed, reuses items from earlier calls and disables the ones it does not
 * need.
 */
using UnityEngine;
using System.Collections.Generic;
using iGUI;
using System;
using System.Linq;
using ui.common;
public class ReportingMessageBox : MonoBehaviour
{
	[SerializeField]
	private iGUIWindow container;

	[SerializeField]
	private ToggleButton itemPrefab;

	[SerializeField]
	private iGUIContainer itemsContainer;

	[SerializeField]
	private iGUIContainer heightContainer;

	[SerializeField]
	private Element backgroundElem;

	[SerializeField]
	private ui.common.ToggleButton first;

	[SerializeField]
	private ui.common.ToggleButton last;

	List<ToggleButton> elems = new List<ToggleButton>();

	List<string> currentNames = new List<string>();

	event Action< int > periodSelectedEvt;

	void Awake()
	{
		iGUIHelper.NameByOrder( first.gameObject, 0 );
		iGUIHelper.NameByOrder( last.gameObject, 1 );
		first.clickCallback += () => periodSelectedEvt( 0 );
		last.clickCallback += LastClicked;
		elems.Add( first );
		elems.Add( last );

		backgroundElem.clickCallback += Cancel;
	}

	private void Cancel()
	{
		// A background click reports the currently selected index again; if no item is on, nothing
		// is reported.
		int indx = elems.FindIndex( e => e.CurrentState == 1 );
		if( indx < 0 )
			return;
		periodSelectedEvt( indx );
	}

	private void LastClicked()
	{
		// The fixed last item always reports the final index of the current names, wherever it
		// stands in elems.
		periodSelectedEvt( currentNames.Count - 1 );
	}

	public void Show( List< string > names, int selectedIndex, Action< int > onIndexSelected)
	{
		if( names.Count < 2 )
		{
			Debug.LogError( "items count < 2" );
			Close();
			return;
		}
		currentNames = new List<string>( names );
		int activeElemsCount = 0;
		for( int i = 0; i < currentNames.Count; ++i )
		{
			ToggleStyleController tgl = null;
			int last_index = elems.Count - 1;
			// New items go just before the fixed last item. With four names, elems grows from
			// [first, last] to [first, new, new, last], and the last name lands on the fixed item.
			// A later, shorter list puts its final name on a plain item and disables the fixed
			// one.
			if( i != currentNames.Count - 1 && (i >= last_index) )
			{
				GameObject go = GameObject.Instantiate( itemPrefab.gameObject ) as GameObject;
				go.transform.parent = itemsContainer.transform;
				iGUIHelper.NameByOrder( go, last_index );
				var elem = go.GetComponent< ToggleButton >();
				elems.Insert( last_index, elem );
				// Copies the loop index so each new item reports its own position.
				int indx = i;
				elem.clickCallback += () => periodSelectedEvt( indx );
			}
			tgl = elems[ i ].GetComponent< ToggleStyleController >();
			tgl.SetTitle( currentNames[ i ] );
			tgl.RefreshStyle();
			activeElemsCount++;

			elems[ i ].enabled = true;
			elems[ i ].CurrentState = selectedIndex == i ? ( int )ToggleButton.EState.on : ( int )ToggleButton.EState._default;
		}

		for( int i = currentNames.Count; i < elems.Count; ++i )
		{
			elems[ i ].CurrentState = ( int )ToggleButton.EState._default;
			elems[ i ].enabled = false;
		}
		RenameItemsByOrder();

		// 49 units per row minus one; four names give 195.
		heightContainer.setHeight( activeElemsCount * 49 - 1 );
		container.enabled = true;

		Action< int > action = ( int i ) => onIndexSelected( i );
		// The handler removes itself after its first report, and clearing the event first drops
		// any callback left from an earlier Show.
		action += ( int i ) => periodSelectedEvt -= action;
		periodSelectedEvt = null;
		periodSelectedEvt += action;
	}

	private void RenameItemsByOrder()
	{
		for( int i = 0; i < elems.Count; ++i )
			iGUIHelper.RenameByOrder( elems[ i ].gameObject, i );		
	}

	public void Close()
	{
		container.enabled = false;
	}
}
