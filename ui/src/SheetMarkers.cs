/*
 * Shows issue and clash markers as icons on a sheet and keeps them in step with the global marker
 * list, the selection, and mouse input. A dictionary keyed by marker GUID holds one overlay per
 * visible marker. HandleOnMarkersListChanged adds and removes overlays as the list or its filters
 * change, and HandleSelectedMarkerChanged highlights the selected one. Awake must run first
 * because it caches the singletons that the subscribe and unsubscribe calls use. Init then clears,
 * resubscribes and draws the current list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using iGUI;

public class SheetMarkers : CommonSheetButtonsContainer
{
	[SerializeField]
	private Marker2D markerPrefab = default(Marker2D);

	[SerializeField]
	private iGUIElement topContainer = default(iGUIElement);

	private GUIMarkers guiMarkers;
	private Markers2 markers2;

	/// <summary>
	/// The overlay currently highlighted, or null.
	/// </summary>
	private SheetMarker selectedMarker = null;

	/// <summary>
	/// The empty default handler lets ClickAction raise the event without a null check.
	/// </summary>
	public event Action<MarkerComponent, Vector2> OnMarkerClicked = (a, b) => {};

	public class SheetMarker
	{
		public MarkerComponent comp;
		public Marker2D sheetMarker;
		public Vector2 pos;
	}

	public class MarkerCreateData
	{
		public MarkerComponent marker;
		public Vector2 pos;
	}

	/// <summary>
	/// At most one overlay per marker GUID; only unfiltered markers that lie on this sheet get an
	/// entry.
	/// </summary>
	private Dictionary<Guid, SheetMarker> guid2marker2d = new Dictionary<Guid, SheetMarker>();

	protected override void Awake()
	{
		base.Awake();
		guiMarkers = aux.Singleton<GUIMarkers>.Instance;
		markers2 = aux.Singleton<Markers2>.Instance;
	}

	public override bool Click(Vector2 mouse)
	{
		return ClickAction(mouse);
	}

	public override bool DoubleClick(Vector2 mouse)
	{
		return DoubleClickAction(mouse);
	}

	public void Init(ralveto.Project.Sheet sheetDoc, vim.Marker marker = null)
	{
		Clear();

		SubscribeForIssueTracker();

		base.Init(sheetDoc);

		// Draws the current list at once instead of waiting for the next change event.
		HandleOnMarkersListChanged(aux.Singleton<GUIMarkersList>.Instance.GetList());
    }

	public override void Clear()
	{
		UnsubscribeFromIssueTracker();

		foreach(var m in guid2marker2d.Values)
		{
			m.sheetMarker.Recycle();
		}
		guid2marker2d.Clear();

		// Drops the selection reference after the overlays are recycled and the dictionary is
		// emptied.
		SelectMarker(null);

		base.Clear();
	}

	private void SubscribeForIssueTracker()
	{
		// Removing first means repeated Init calls never attach a handler twice.
		UnsubscribeFromIssueTracker();

		guiMarkers.OnSelectedMarkerChanged += HandleSelectedMarkerChanged;
		guiMarkers.OnMarkersListChanged += HandleOnMarkersListChanged;
		markers2.OnMarkerClickedInGUI += OnMarkerAreaClicked;
	}

	private void UnsubscribeFromIssueTracker()
	{
		guiMarkers.OnSelectedMarkerChanged -= HandleSelectedMarkerChanged;
		guiMarkers.OnMarkersListChanged -= HandleOnMarkersListChanged;
		markers2.OnMarkerClickedInGUI -= OnMarkerAreaClicked;
	}

	/*
	 * OnClicked marker area in the GUI 
	 */

	private void OnMarkerAreaClicked(MarkerComponent marker)
	{
	}


	/*
	 * Simple list of the marker 
	 */
	private void HandleOnMarkersListChanged(List<MarkerElement2> markersList)
	{
		if(sheetDoc == null)
		{
			return;
		}

		var sheetMarkers =  markers2.GetSheetMarkers(sheetDoc);

		// The keys are copied because DeleteMarker removes entries while this loop runs.
		var guids = guid2marker2d.Keys.ToList();
		foreach(var guid in guids)
		{
			// An overlay is removed when its marker is no longer in the list or is now filtered
			// out.
			if(!markersList.Exists(m=>!m.isFiltered && m.markerComponent.data.GUID == guid))
				DeleteMarker(guid);
		}

		for(int i = 0; i < markersList.Count; i++)
		{
			var m = markersList[i];
			var guid = m.markerComponent.data.GUID;
			if(!m.isFiltered && !guid2marker2d.ContainsKey(guid))
			{
				// Markers that are absent from this sheet's marker data get no overlay.
				var sheetMarker = sheetMarkers.Find(d => d.marker.data.GUID == guid);
				if(sheetMarker != null)
				{
					Marker2D marker2d = CreateMarker2D(sheetMarker);
					SheetMarker sm = new SheetMarker(){comp = m.markerComponent, sheetMarker = marker2d, pos = sheetMarker.pos};			
					RefreshMarkerBackground(sm);
					guid2marker2d[guid] = sm;				
				}
			}			
		}

		topContainer.refreshRect();

		// Reapplies the selection so a newly created overlay for the selected marker is
		// highlighted.
		HandleSelectedMarkerChanged(guiMarkers.selectedMarker);
	}

	private void SelectMarker(SheetMarker marker)
	{
		if(selectedMarker == marker)
			return;

		// The previous overlay returns to its status color, stops animating and drops back to
		// order 0.
		if(selectedMarker != null)
		{
			RefreshMarkerBackground(selectedMarker);
			selectedMarker.sheetMarker.StopScaleAnimation();				
			selectedMarker.sheetMarker.container.setOrder(0);
		}


		selectedMarker = marker;

		if(selectedMarker != null)
		{	
			selectedMarker.sheetMarker.icon.backgroundColor = ColorsDef.base_blue;
			selectedMarker.sheetMarker.StartScaleAnimation();
			// Order 1 draws the selected marker above the others.
			selectedMarker.sheetMarker.container.setOrder(1);
		}
	}

	/*
	 * OnSelected Marker changed 
	 */
	private void HandleSelectedMarkerChanged(MarkerElement2 marker)
	{
		if(marker == null)
		{
			SelectMarker(null);
		}
		else
		{
			SheetMarker sm;
			// If the selected marker has no overlay on this sheet, the current highlight stays
			// unchanged.
			if(guid2marker2d.TryGetValue(marker.markerComponent.data.GUID, out sm))
			{
				SelectMarker(sm);
			}		
		}
	}

	private void DeleteMarker(Guid guid)
	{
		SheetMarker marker;
		if(guid2marker2d.TryGetValue(guid, out marker))
		{
			// Deselects first so selectedMarker never points at a recycled overlay.
			if(marker == selectedMarker)
				SelectMarker(null);
			marker.sheetMarker.Recycle();
			guid2marker2d.Remove(guid);
		}
	}

	private Marker2D CreateMarker2D(MarkerCreateData mData)
	{
		var sheetMarker = markerPrefab.Spawn();

		// With no clash the mode is ISSUE. A clash with two or more items gives CLASH_MULTI, and a
		// clash with one item, no items or null Items gives CLASH_SINGLE.
		Marker2D.ViewMode v = Marker2D.ViewMode.ISSUE;
		var clash = mData.marker.data.clash;
		if(clash != null)
		{			
			if(clash.Items != null && clash.Items.Count > 1)
			{
				v = Marker2D.ViewMode.CLASH_MULTI;
			}
			else
			{
				v = Marker2D.ViewMode.CLASH_SINGLE;
			}
		}
		
		sheetMarker.RefreshViewMode(v);	

		sheetMarker.transform.parent = markers2dContainerTransform;

		var pos = mData.pos;
		pos.y = 1f - pos.y;
		sheetMarker.container.setPosition(pos);

		return sheetMarker;
	}

	/*
	 * Update the marker backgroundColor 
	 */
	private void RefreshMarkerBackground(SheetMarker marker)
	{
		// The status color comes from the shared statuses table, indexed by the marker's Status.
		var statusColor = MarkerElement2.statuses[marker.comp.data.Status].color;
		marker.sheetMarker.icon.backgroundColor = statusColor;
	}

	private bool ClickAction(Vector2 mousepos)
    {
		// A hidden overlay ignores clicks and raises no event.
		if(!Visible) return false;
		var marker = GetMarkerUnderMouse(mousepos);
		if(marker != null)
		{
			OnMarkerClicked(marker.comp, marker.pos);
		}
        return marker != null;
    }

	public bool DoubleClickAction(Vector2 mousepos)
	{
		if(!Visible) return false;
		var marker = GetMarkerUnderMouse(mousepos);
		if (marker != null)
		{
			var markerComp = marker.comp;
			guiMarkers.SelectMarker(markerComp);
			// The marker is selected in every case, but it opens in 3D only if it stores a camera;
			// either way the double click counts as handled.
			if(markerComp.data.Camera != null)
				markers2.OpenIn3D(markerComp);
			return true;
		}

		return false;
	}

	private SheetMarker GetMarkerUnderMouse(Vector2 mousepos)
	{
		// Mirrors y against the UI screen height to match the icon rectangles; with height 1000, a
		// mouse y of 100 becomes 900.
		mousepos.y = aux.UnityHelpers.ui3ScreenHeight - mousepos.y;

		var markers = new List<SheetMarker>();
		foreach (var m in guid2marker2d.Values.ToList())
		{
			var mk = m.sheetMarker;
			if (mk.container.enabled)
			{					
				if (mk.icon.getAbsoluteRectNonScaled().Contains(mousepos))
				{
					markers.Add(m);
				}
			}
		}		
		// When icons overlap, the first hit in dictionary enumeration order wins.
		if(markers.Count > 0)
		{
			return markers[0];
		}
		return null;
	}
    
	/// <summary>
	/// Loops until the coroutine is stopped, calling onClick on a release that comes less than 0.2
	/// s after the last press. A press at 5.00 and a release at 5.15 fires it; a release at 5.25
	/// does not.
	/// </summary>
	IEnumerator MarkerClick(Action<Vector2> onClick)
	{
		var time = 0f;
		while(true)
		{			
			if(Input.GetMouseButtonDown(0))
			{
				time = Time.time;
			}
			
			if(Input.GetMouseButtonUp(0) && (Time.time - time) < 0.2f)
			{
				onClick(Input.mousePosition);
			}	
			yield return null;
		}
	}
}
