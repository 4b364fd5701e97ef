/*
 * Wires a marker toolbar's buttons to public events or direct actions and keeps their
 * interactivity in step with project permissions. Awake forwards import, export, delete and
 * multi-select clicks to events that the owner subscribes to, while the reporting, attachments and
 * show-all-issues buttons act directly. It also subscribes to filter-change and permission-change
 * notifications from two singletons, and OnDestroy removes both. Interactivity for the change
 * buttons combines the owner's flag set through ToggleOperationsActive with the loaded project's
 * operation flags. The reporting button is handled separately by RefreshReportingAccessibility,
 * which only runs when called from outside.
 */
using System;
using amazon.lib;
using aux;
using iGUI;
using services;
using ui.common;
using UnityEngine;
using ralveto;
using vim;

public class IssueTrackerToolbar : MonoBehaviour
{
	public AddMarkerButton addNewMarkerButton;
	public Element importButton;
	public ToggleButton exportButton;
	public ToggleButton multiSelectButton;
	public ToggleButton deleteButton;
	public Element reportingButton;
	public Element attachesButton;

	[SerializeField]
	Element showAllIssues;

	[SerializeField]
	Element markAllRead;

	/// <summary>
	/// Each event starts with an empty delegate, so invoking it needs no null check even when
	/// nobody has subscribed.
	/// </summary>
	public event Action OnExportClicked = () => { };
	public event Action OnDeleteClicked = () => { };
	public event Action OnMultiSelectClicked = () => { };
	public event Action OnImportClicked = () => { };
	public event Action OnMarkAllReadClicked = () => { };

	const string evvirelExt = "vimmrk";
	const string bcfExt = "bcfzip";

	/// <summary>
	/// While false, every refresh leaves delete, multi-select, import and export non-interactable
	/// whatever the project allows.
	/// </summary>
	bool buttonsStateActive;

	void Awake()
	{
		// The lambdas read the event at click time, so handlers subscribed after Awake still run;
		// passing the event's delegate directly would capture only the handlers present at this
		// moment.
		importButton.clickCallback += () => OnImportClicked();
		exportButton.clickCallback += () => OnExportClicked();
		deleteButton.clickCallback += () => OnDeleteClicked();
		reportingButton.clickCallback += OnReportingClicked;
		multiSelectButton.clickCallback += () => OnMultiSelectClicked();

		attachesButton.clickCallback += ShowDocumentsGallery;

		// Show-all-issues starts disabled and is re-enabled by HandleOnFilterValueChanged only
		// while the filters report changes.
		iGUIElement e = showAllIssues as iGUIElement;
		e.setEnabled(false);

		showAllIssues.clickCallback += HandleResetAllIssuesCallback;
		// Subscriptions to singletons are removed in OnDestroy, so the singletons do not keep this
		// toolbar referenced after it is destroyed.
		Singleton<MarkerFilers>.Instance.OnFilterValueChanged += HandleOnFilterValueChanged;
		Singleton<Markers2>.Instance.OnPermissionsChanged += RefreshBtnsAccess;
	}

	void OnDestroy()
	{
		Singleton<MarkerFilers>.Instance.OnFilterValueChanged -= HandleOnFilterValueChanged;
		Singleton<Markers2>.Instance.OnPermissionsChanged -= RefreshBtnsAccess;
	}

	private void HandleResetAllIssuesCallback()
	{
		Singleton<MarkerFilers>.Instance.ResetAll();
	}

	private void HandleOnFilterValueChanged()
	{
		iGUIElement e = showAllIssues as iGUIElement;
		// The button tracks HasChanges, so it is clickable only when there is a filter state to
		// reset.
		e.setEnabled(Singleton<MarkerFilers>.Instance.HasChanges());
	}

	void OnReportingClicked()
	{
		// Logs the toolbar action, then opens the Reports page of the loaded project's web page
		// through UnityHelpers.
		Statistics.AddStat(StatActionType.KToolbarOperationSelected, null);
		Project project = LoadedProject.Instance;
		var url = Web.GetProjectPageUrl(ProjectHelper.Id(project), Web.ProjectPage.Reports);
		UnityHelpers.OpenURL(url);
	}

	void ShowDocumentsGallery()
	{
		// With markers disabled, the locked-attachments message is shown instead of switching to
		// the attachments gallery screen.
		if(Singleton<Markers2>.Instance.IsMarkersEnabled())
		{
			Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.ATTACHMENTS_GALLERY_SCREEN;
		}
		else
		{
			Singleton<Markers2>.Instance.ShowAttachmentsLockedMessage();
		}
		
	}

	public void ToggleOperationsActive(bool active)
	{
		buttonsStateActive = active;
		RefreshBtnsAccess();
	}

	/// <summary>
	/// Runs both from ToggleOperationsActive and on every permission change. For example, with the
	/// toolbar active but all change operations disabled, delete, multi-select and import turn off
	/// while export stays on. Import additionally needs the UPDATE operation.
	/// </summary>
	void RefreshBtnsAccess()
	{
		var isEnabled = !LoadedProject.AllChangeOperationsDisabled();
		deleteButton.Interactable = isEnabled && buttonsStateActive;
		multiSelectButton.Interactable = isEnabled && buttonsStateActive;
		importButton.Interactable = isEnabled && buttonsStateActive && LoadedProject.IsProjectOperationEnabled(Marker.OP.UPDATE);
		exportButton.Interactable = buttonsStateActive; //always can export
	}

	/// <summary>
	/// Reporting is enabled only when a project is loaded, it has a reference, its list item exists
	/// and is a cloud project, a local user is signed in, and the REPORTING operation is allowed;
	/// any missing step leaves it disabled.
	/// </summary>
	public void RefreshReportingAccessibility()
	{
		bool enable = false;
		var proj = LoadedProject.Instance;
		if (proj != null)
		{
			var projRef = proj.GetProjectReference();
			if (projRef != null)
			{
				var item = amazon.lib.RevisionControl.GetProjectsListItem(projRef);
				enable = item != null && item.IsCloud;
			}
		}

		var user = Singleton<AccountController>.Instance.LocalUser;
		bool operationsEnabled = false;
		if (user != null)
		{
			operationsEnabled = LoadedProject.IsProjectOperationEnabled(Marker.OP.REPORTING);
		}
		reportingButton.Interactable = operationsEnabled && enable;
	}
}
