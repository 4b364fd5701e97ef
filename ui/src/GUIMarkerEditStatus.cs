/*
 * Shows four selectable statuses, built from a prefab in Start, keeps at most one highlighted, and
 * reports the choice through onReturn. Clicking a status selects it and reports right away.
 * Restore clears the selection and reports (false, 0), the same as returning with nothing
 * selected. Refresh either selects a given status or clears the selection, then enables or
 * disables the Closed status according to canClose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using iGUI;
using UnityEngine;
using vim;

[RequireComponent( typeof( iGUIElement ) )]
public class GUIMarkerEditStatus : MonoBehaviour, iEditInfo, IToggleVisibilty
{
	[NonSerialized] public iGUI.iGUIElement container;
	
	[SerializeField] SelectableStatus statusPrefab;
	[SerializeField] iGUIElement statusesContainer;
	[SerializeField] ui.common.Element returnButton;
	[SerializeField] ui.common.Element restoreButton;

	public event Action<bool /*changed*/, Marker.StatusEnum> onReturn;

	/// <summary>
	/// Filled once in Start in the order Open, Solved, InProgress, Closed; every lookup by eType
	/// searches this list.
	/// </summary>
	List<SelectableStatus> statuses = new List<SelectableStatus>();
	SelectableStatus selectedStatus;
		
	#region Unity callbacks
	
	void Awake()
	{
		container = GetComponent<iGUI.iGUIElement>();
		returnButton.clickCallback += OnReturnClicked;
		restoreButton.clickCallback += OnRestoreClicked;
	}
	
	void Start()
	{
		CreateStatuses();
	}
	#endregion
	
	#region Abstract implementation
	
	public bool IsOpen()
	{
		return container.enabled;
	}
	#endregion
	
	public void ToggleView(bool single)
	{
		restoreButton.setEnabled( !single );
	}
	
	#region IToggleVisibilty implementation
	public void ToggleVisible( bool enable )
	{
		container.setEnabled( enable );
	}
	#endregion

	public void Refresh(Marker.StatusEnum toSelect, bool canClose = true)
	{
		SelectStatus(toSelect);
		ToggleClosedStatusEnabled( canClose );
	}

	public void Refresh(bool canClose = true)
	{
		ClearSelection();
		ToggleClosedStatusEnabled( canClose );
	}
	
	#region iEditInfo implementation
	
	public void ForceClose()
	{
		OnReturnClicked();
	}
	#endregion
	
	void OnRestoreClicked()
	{
		ClearSelection();
		OnReturnClicked();
	}
	
	void OnReturnClicked()
	{
		if( onReturn != null ) 
		{
			if(selectedStatus == null)
				onReturn( false, 0 );
			else
				onReturn( true, selectedStatus.eType );
		}
	}
	
	void ClearSelection()
	{
		SelectStatus(null);
	}
	
	void SelectStatus(Marker.StatusEnum estatus)
	{
		// FirstOrDefault gives null when no entry has that type, which clears the selection; for
		// example, this happens if Refresh runs before Start has created the statuses.
		var s = statuses.Where( x => x.eType == estatus).FirstOrDefault();
		SelectStatus(s);
	}

	void ToggleClosedStatusEnabled(bool canClose)
	{
		var closedStatus = statuses.Find( st => st.eType == Marker.StatusEnum.Closed );
		if( closedStatus != null )
		{
			// A selected Closed status is cleared before it is disabled, so a disabled status does
			// not stay selected.
			if( closedStatus == selectedStatus && !canClose )
				ClearSelection();
			closedStatus.container.setEnabled( canClose );
			closedStatus.container.container.refreshRect();
		}
	}

	void CreateStatuses()
	{
		var statusesEnums = new List<Marker.StatusEnum>{ Marker.StatusEnum.Open, Marker.StatusEnum.Solved, Marker.StatusEnum.InProgress, Marker.StatusEnum.Closed };
		foreach( var enumStatus in statusesEnums )
		{
			var status = MarkerElement2.statuses[ enumStatus ];
			var instance = UnityEngine.Object.Instantiate( statusPrefab.gameObject ) as GameObject;
			instance.transform.parent = statusesContainer.transform;
			// Names get a three-digit index prefix; for example, the third status gets 002
			// followed by the clone's name.
			instance.name = string.Format( "{0:000}.{1}", statuses.Count, instance.name );
			
			var status1 = instance.GetComponent<SelectableStatus>();
			// status1 is declared inside the loop, so each handler captures its own entry, selects
			// it and then reports.
			status1.onClick += () => {  StatusClicked( status1 ); OnReturnClicked();  };
			status1.Refresh( status );
			statuses.Add( status1 );
		}
	}
	
	void StatusClicked(SelectableStatus status)
	{
		SelectStatus( status );
	}
	
	void SelectStatus(SelectableStatus status)
	{
		// Reselecting the current status does nothing, so its highlight is not switched off and
		// back on.
		if( selectedStatus == status ) return;
		if( selectedStatus != null ) selectedStatus.ToggleHighlight( false );
		
		selectedStatus = status;
		if( status != null ) selectedStatus.ToggleHighlight( true );
	}
}
