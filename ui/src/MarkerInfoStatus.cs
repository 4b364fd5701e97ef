/*
 * Status row of the marker info panel. It shows one status badge, or a "multiple" label when the
 * given markers differ in status, and its edit button raises onEdit.
 */
using System;
using UnityEngine;
using iGUI;
using ui.common;
using aux;
using vim;
using System.Collections.Generic;

public class MarkerInfoStatus : MonoBehaviour {

	[NonSerialized]
	public iGUIElement background;

	[SerializeField]
	private MarkerStatus status;

	[SerializeField]
	private iGUILabel multiple;

	[SerializeField]
	private ui.common.Element editButton;

	#region events

	public event Action onEdit;

	#endregion

	void Awake()
	{
		background = GetComponent<iGUIElement>();

		editButton.clickCallback += OnEditClicked;
	}

	void OnEditClicked()
	{
		if (onEdit != null)
			onEdit();
	}

	public void Refresh(Marker.StatusEnum st)
	{
		status.Refresh(MarkerElement2.statuses[st]);
		status.container.setEnabled(true);
		multiple.setEnabled(false);
	}

	/// <summary>
	/// When IsSameSatuses reports matching statuses, the first item's status stands for all of
	/// them. That indexing needs a non-empty list.
	/// </summary>
	public void Refersh(List<MarkerComponent> datas)
	{
		bool showSingleView = MarkersHelper.IsSameSatuses(datas);
		status.container.setEnabled(showSingleView);
		multiple.setEnabled(!showSingleView);

		if (showSingleView)
			status.Refresh(MarkerElement2.statuses[datas[0].data.Status]);
	}

	public bool Passive
	{
		get
		{
			return editButton != null && editButton.Active;
		}
		set
		{
			if (editButton != null)
				editButton.Passive = value;
		}
	}
}
