/*
 * Groups inspector-assigned references for the marker info panel. These are its containers and
 * scroll view, the editors for title, status, tags, assignee, reporter, watchers and date, and the
 * display widget for each info field. It holds no logic of its own.
 */
using UnityEngine;

using iGUI;

using vim;

using ui.common;

using aux;

using static ralveto.Project;


public class MarkerInfoGuiElements : MonoBehaviour {

	[SerializeField]
	public iGUIElement infoContainer;

	[SerializeField]
	public iGUIScrollView scrollView;

	[SerializeField]
	public iGUIElement infoElementsContainer;

	[SerializeField]
	public GUIMarkerEditTitle guiEditTitle;

	[SerializeField]
	public GUIMarkerEditStatus guiEditStatus;

	[SerializeField]
	public GUIMarkerEditTags guiEditTags;

	/// <summary>
	/// One select-user editor type serves both assignee and reporter, through two separate
	/// instances.
	/// </summary>
	[SerializeField]
	public GUIMarkerSelectUser guiEditAssignee;

	[SerializeField]
	public GUIMarkerSelectUser guiEditReporter;

	[SerializeField]
	public GUIMarkerEditWatchers guiEditWatchers;

	[SerializeField]
	public GUIMarkerEditDate guiEditDate;

    [SerializeField]
    public MarkerInfoId idInfo;

    [SerializeField]
    public MarkerInfoStatus status;

    [SerializeField]
    public MarkerInfoTitle title;

    [SerializeField]
    public MarkerInfoWatchers watchers;

    [SerializeField]
    public MarkerInfoCommonField created;

    [SerializeField]
    public MarkerInfoCommonField deadline;

    [SerializeField]
    public MarkerInfoCommonField assignee;

    [SerializeField]
    public MarkerInfoCommonField reporter;

    [SerializeField]
    public MarkerInfoTags tags;

}
