/*
 * Lists tags as toggle buttons kept in comparer order, filtered through a filter view, with an
 * input field for adding a new tag. Refresh syncs the buttons with a tag list: it destroys buttons
 * no longer present and inserts missing ones at their binary-search position. The two-argument
 * overload first destroys every button and then switches on the selected ones. Done reports the
 * text of every switched-on button through onDone. Each button's visibility follows the filter,
 * and the scroll height and selected-count label are recomputed after changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using iGUI;
using UnityEngine;
using Daltalia.Localization;

[RequireComponent( typeof( iGUI.iGUIElement ) )]
public class GUIMarkerEditTags : MonoBehaviour, iEditInfo, IToggleVisibilty
{
	[NonSerialized] public iGUI.iGUIElement container;
	
	[SerializeField] iGUIScrollView scrollView;
	[SerializeField] ToggleStrokeButton tagPrefab;
	[SerializeField] iGUIElement tagsContainer;	
	[SerializeField] iGUILabel selectedCount;
	[SerializeField] iGUILabel noMatchesFoundLabel;

	[SerializeField] ui.common.Element clearButton;
	[SerializeField] ui.common.Element doneButton;
	[SerializeField] ui.common.Element addTagButton;
	[SerializeField] SimpleFilterViewImpl filterTagsView;

	[SerializeField] ui.text.TextControl inputField;
	
	public event Action<List<string>> onDone;
	
	/// <summary>
	/// Kept in the order given by ToggleStrokeButtonComparer, which the BinarySearch and Insert
	/// calls below rely on.
	/// </summary>
	List<ToggleStrokeButton> toggleTags = new List<ToggleStrokeButton>();
	FilterImpl<ToggleStrokeButton> filter = new FilterImpl<ToggleStrokeButton>();

	/// <summary>
	/// Set through the public overload; the add button is interactable only when this is true and
	/// the input field is non-empty.
	/// </summary>
	bool isAddEnabled;

	void Awake()
	{
		container = GetComponent<iGUI.iGUIElement>();
		addTagButton.clickCallback += OnAddTagClicked;
		doneButton.clickCallback += OnDoneClicked;
		clearButton.clickCallback += OnClearClicked;
		
		filter.ConnectRequest( new ToggleButtonFilterRequest( filterTagsView , 0 ) );
		filter.OnFilterChanged += OnFilterChanged;
		inputField.enterKeyCallback += (a)=> OnAddTagClicked();
		inputField.valueChangeCallback += (a)=> RefreshAddTagAccessibility();
	}
	
	#region IToggleVisibilty implementation
	public void ToggleVisible( bool enable )
	{
		container.setEnabled( enable );
		RefreshAddTagAccessibility();
	}
	#endregion

	public void RefreshAddTagAccessibility(bool accessGranted)
	{
		isAddEnabled = accessGranted;
		RefreshAddTagAccessibility();
	}

	void RefreshAddTagAccessibility()
	{
		addTagButton.Interactable = isAddEnabled && !string.IsNullOrEmpty( inputField.Value );
	}
	
	public bool IsOpen()
	{
		return container.enabled;
	}
	
	public void Clear()
	{
		toggleTags.ForEach( a => 
		{ 
			a.transform.parent = null; 
			UnityEngine.Object.Destroy( a.gameObject );
		} );
		toggleTags.Clear();
	}
	
	public void Refresh( List<string> allTags, List<string> selected )
	{
		Clear();
		Refresh( allTags );
	
		foreach( var tag in toggleTags )
		{
			if( selected.Exists( s => s == tag.Text()) )
				tag.Toggle( true );
		}
		RefreshLabelSelectedCount();
	}
	
	public void Refresh( List<string> allTags )
	{
		// Sorts the caller's list in place.
		allTags.Sort();

		var toDestroy = toggleTags.Where( t => !allTags.Exists( newt => newt == t.Text() ) ).ToList();
		toDestroy.ForEach( a => 
		{ 
			a.transform.parent = null; 
			UnityEngine.Object.Destroy( a.gameObject );
			toggleTags.Remove( a );
		} );
		
		for( int i = 0; i < allTags.Count; i++ )
		{
			var t = allTags[i];
			int index = toggleTags.FindIndex( newt => newt.Text() == t );
			if( index < 0 )
			{
				var newTag = CreateTag( t );
				var comparer = new ToggleStrokeButtonComparer();
				
				// A negative result is the bitwise complement of the insertion point; for example,
				// ~(-3) is 2. A non-negative result means the comparer found an equal entry
				// despite no matching text, so the tag is logged and appended at the end.
				index = toggleTags.BinarySearch( newTag, comparer );
				if( index < 0 )
				{
					index = ~index;
					toggleTags.Insert( index, newTag );
				}
				else
				{
					UnityEngine.Debug.LogError( "index > 0" );
					toggleTags.Add( newTag );
				}
			}
		}
		
		// Every container is renamed with its current index, since inserts shift later entries.
		for( int i = 0; i < toggleTags.Count; i++ ) 
			iGUIHelper.RenameByOrder( toggleTags[ i ].container.gameObject, i );
			
		RefreshScroll();
		RefreshLabelSelectedCount();
	}
	
	void OnFilterChanged()
	{
		foreach( var tag in toggleTags )
		{
			tag.container.setEnabled( filter.PassFilter( tag ) );
		}
		RefreshScroll();
	}

	void RefreshScroll()
	{
		var enabledCount = toggleTags.FindAll( f => f.container.enabled ).Count;
		// Each visible tag row counts as 48 units of scroll height; for example, 5 passing tags
		// give 240.
		scrollView.areaHeight = enabledCount * 48;
		scrollView.refreshRect();
		if(noMatchesFoundLabel != null)
		{
			noMatchesFoundLabel.enabled = enabledCount == 0;
			noMatchesFoundLabel.label.text = UserText.NoMatchesFound;
		}
	}
	
	void OnClearClicked()
	{
		toggleTags.ForEach( f => f.Toggle( false ) );
	}

	void OnAddTagClicked()
	{
		var text = inputField.Value;
		// Empty text and tags that already exist with the exact same text are ignored.
		if( string.IsNullOrEmpty( text ) || toggleTags.Exists( t => t.Text() == text ) ) return;
	
		var newTag = CreateTag( text );
		var comparer = new ToggleStrokeButtonComparer();

		var index = toggleTags.BinarySearch( newTag, comparer );
		if( index < 0 ) 
		{
			index = ~index;
			toggleTags.Insert( index, newTag );
		}
		
		for( int i = 0; i < toggleTags.Count; i++ ) 
			iGUIHelper.RenameByOrder( toggleTags[ i ].container.gameObject, i );
			
		RefreshScroll();
		// A newly added tag starts switched on, and the input is then emptied.
		newTag.Toggle( true );
		inputField.Value = string.Empty;
	}
	
	ToggleStrokeButton CreateTag( string name )
	{
		var instance = UnityEngine.Object.Instantiate( tagPrefab.gameObject ) as GameObject;
		instance.transform.parent = tagsContainer.transform;		
		// The prefix uses the count before insertion, so it can differ from the final position;
		// both callers rename every tag afterwards.
		instance.name = string.Format( "{0:0000}.{1}", toggleTags.Count, instance.name );
		
		var tag = instance.GetComponent<ToggleStrokeButton>();
		tag.onClick += () => { TagClicked( tag ); };
		tag.SetText( name, 232 );
		// A new button starts disabled if it fails the current filter.
		tag.container.setEnabled( filter.PassFilter( tag ) );
		tag.stateChanged += HandleStateChanged;
		return tag;
	}

	void HandleStateChanged (bool state)
	{
		RefreshLabelSelectedCount();
	}
	
	void OnDoneClicked()
	{
		var tags = toggleTags
			.Where( t => t.IsOn() )
				.ToList()
					.ConvertAll( tb => tb.Text() );
		if( onDone != null ) onDone( tags );
	}
	
	void TagClicked(ToggleStrokeButton tag)
	{
		tag.Toggle();
	}

	void RefreshLabelSelectedCount()
	{
		var selected = Singleton<LocalizationImpl>.Instance.Localize( "Selected:" ); 
		var count = toggleTags.FindAll( t => t.IsOn() ).Count().ToString();
		selectedCount.label.text = selected + " <color=black>" + count + "</color>";
	}
}
