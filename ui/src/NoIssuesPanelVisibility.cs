/*
 * Shows a placeholder panel when the project has no markers and no scene is being built, with a
 * progress indicator in place of the caption while the marker list syncs. Awake subscribes Refresh
 * to the marker, project, scene and sync events, so the panel follows each change.
 */
using UnityEngine;
using iGUI;
using services;
using aux;
using amazon.lib;
using vim;
using ui.common;

public class NoIssuesPanelVisibility : MonoBehaviour
{
	[SerializeField]
	private iGUIElement panel;

	[SerializeField]
	private iGUIElement lblsContainer;

	[SerializeField]
	private Element caption;

	[SerializeField]
	private Element indicator;

	void Awake() 
	{
		Singleton<Markers2>.Instance.OnMarkersLoaded += Refresh;
		Singleton<Markers2>.Instance.OnLoadedProjectChanged += ( ralveto.Project x ) => Refresh();
		Singleton<Markers2>.Instance.OnMarkersDeleted += ( System.Collections.Generic.List<MarkerComponent> x ) =>  Refresh();
		Singleton<Markers2>.Instance.OnMarkersAdded += ( System.Collections.Generic.List<MarkerComponent> x) =>  Refresh();
		Singleton<GUIMarkers>.Instance.OnOpenedPanelsCountChanged += SetCaptionMarginFromRight;
		Singleton<SceneLoader>.Instance.SceneLoaded += ( string x ) => Refresh();
		Marker.api.OnSyncList += ( ResultInfo arg1, int arg2 )  => Refresh();

		Localize();
		Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += Localize;
	}

	private void Localize()
	{
		// Rebuilt on each language change so the three localized lines stay current.
		caption.Title = UserText.noIssuesInProject + "\n\n" + UserText.createFirstIssue + "\n\n" + UserText.press_2D_or_3D;
	}

	private void Refresh()
	{
		bool canShowPanel = SceneBuilder2.Instance == null && Singleton<Markers2>.Instance.markers.Count == 0;
		panel.setEnabled( canShowPanel );
		if( canShowPanel )
		{
			bool isSyncingMarkers = Marker.api.IsSyncingList();
			caption.setEnabled( !isSyncingMarkers );
			indicator.setEnabled( isSyncingMarkers );
		}
	}

	private void SetCaptionMarginFromRight( int margin )
	{
		// Shifts the labels left by 256 units per open side panel; two panels give a right margin
		// of 512.
		lblsContainer.setMargin( new RectOffset( 0, 256 * margin, 0, 0 ) );
	}
}
