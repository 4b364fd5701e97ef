using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;
using iGUI;
using vim;
using aux;

///
/// Usage:
/// 
/// RadioFiltersSet.Init.Name2Func(predefinedFilter1, name1) - RadioFiltersSet.Name2Func(predefinedFilter2, name2) - Init logical filters set(compare functions for name + name2 for +-, +, *, and anyting else)
///	RadioFiltersSet.OnRadioFilterClick - reporting that something is selected in filters set
///	RadioFiltersSet.OnFilterValueChanged - reporting that value in filters set had changed ( it can be changed via .SelectFilter )
///	RadioFiltersSet.SelectFilter - change value of RadioFiltersSet programmatically
///	RadioFiltersSet.HasChanges - whether user had changed filters set
///	RadioFiltersSet.GetSelectedIndx - get choosen index
///	RadioFiltersSet.Reset - sets value to initial value, given by RadioFiltersSet.Init
///

public class RadioFiltersSet : MonoBehaviour 
{
	[NonSerialized]
	private List<MarkerFilers.Name2Func> radioFiltersData = new List<MarkerFilers.Name2Func>();

	[NonSerialized]
	private List<MarkerRadioFilter> radioFilters = new List<MarkerRadioFilter>();

	[SerializeField]
	private MarkerRadioFilter radioFilterPrefab;

	[SerializeField]
	private iGUIElement elementsContainer;

	[NonSerialized]
	private MarkerRadioFilter selectedRadioFilter;
		
	public event Action OnFilterValueChanged;
	public event Action< MarkerFilers.PredefinedFilter > OnUserChangedFilter;

	public System.Func< Marker, bool > currentSelector = null;

	private int initialIndex;

	/// <summary>
	/// Only the first call with a non-empty list takes effect; later ones log and return. The list
	/// is kept by reference, and selectIndx must index into it.
	/// </summary>
	public void Init( List<MarkerFilers.Name2Func> data, int selectIndx )
	{
		if( radioFiltersData.Any() )
		{
			Debug.LogError( "second init not supportted" );
			return;
		}

		initialIndex = selectIndx;

		radioFiltersData = data;

		foreach( var datum in radioFiltersData )
		{
			var go = GameObject.Instantiate( radioFilterPrefab.gameObject ) as GameObject;
			go.transform.parent = elementsContainer.transform;
			iGUIHelper.NameByOrder( go, radioFilters.Count );

			var filter = go.GetComponent< MarkerRadioFilter >();
			// Copied into locals so each click handler captures its own item, even where foreach
			// shares one variable across iterations.
			MarkerFilers.PredefinedFilter ftype = datum.filterType;
			filter.onClick += () => OnRadioFilterClick( filter, ftype );
			filter.SetCaptionKey( datum.name );

			filter.container.setWidth( 256 );
			radioFilters.Add( filter );
		}

		// resize backgroun acording to count of items
		elementsContainer.setHeight( radioFilters.Count * 48 );

		SelectFilter( radioFilters[ initialIndex ] );
	}

	private void OnRadioFilterClick( MarkerRadioFilter filter, MarkerFilers.PredefinedFilter ftype )
	{
		// OnUserChangedFilter fires only when a click changes the selection; clicking the current
		// filter does nothing.
		bool selected = SelectFilter( filter );

		if( selected && OnUserChangedFilter != null )
			OnUserChangedFilter( ftype );
	}

	/// <summary>
	/// Returns false if the filter is already selected. Otherwise it moves the toggle, updates
	/// currentSelector (null for a null entry) and raises OnFilterValueChanged.
	/// </summary>
	private bool SelectFilter( MarkerRadioFilter filter )
	{
		int newIndx = radioFilters.IndexOf( filter );
		if( selectedRadioFilter == radioFilters[ newIndx ] )
			return false;

		if( newIndx < 0 )
			return false;

		if( selectedRadioFilter != null )
			selectedRadioFilter.Toggle( false );

		selectedRadioFilter = filter;
		selectedRadioFilter.Toggle( true );

		var currFilter = radioFiltersData[ newIndx ];
		currentSelector = currFilter == null ? null : currFilter.func;

		if( OnFilterValueChanged != null )
			OnFilterValueChanged();

		return true;
	}

	public bool HasChanges()
	{
		// Reads the toggles' state, so it gives -1 when no toggle is on.
		return GetSelectedIndx() != initialIndex;
	}

	public void Reset()
	{
		SelectFilter( radioFilters[ initialIndex ] );
	}

	public int GetSelectedIndx()
	{
		return radioFilters.FindIndex( f => f.IsOn() );
	}

	public int Count()
	{
		return radioFilters.Count;
	}

	public void ToggleVisible( bool visible )
	{
		elementsContainer.setEnabled( visible );
	}

	/// <summary>
	/// Out-of-range indexes are ignored. Selecting from code raises OnFilterValueChanged but never
	/// OnUserChangedFilter.
	/// </summary>
	public void SelectFilter( int indx )
	{
		if( indx < 0 || indx > radioFilters.Count - 1 )
			return;

		SelectFilter( radioFilters[ indx ] );
	}
}
