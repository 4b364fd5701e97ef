/*
 * Wires the top toolbar's main menu buttons to their actions when the component starts. Most
 * handlers either put a window into the right panel through RightPanel.Instance.Child or switch
 * FeaturesController's current screen. Refresh recomputes which buttons are passive from the
 * loaded project, the web connection and the current user's capabilities, and it runs again on
 * connection, permission, project and project-property change events. The camera-share toggle and
 * its badge follow the user count reported by NumberOfUsersInCameraShareRoom.
 */
using System;
using iGUI;
using UnityEngine;

namespace ui.screens
{
	// Main menu button on the top toolbar
	public sealed class MainMenu : MonoBehaviour
	{
		// List of the elements
		[SerializeField] private ui.common.Area loginButton;
		[SerializeField] private ui.common.Area screenShot;
		[SerializeField] private ui.common.Area sync;
		[SerializeField] private ui.common.Area rooms;
		[SerializeField] private ui.common.Area objects;
		[SerializeField]
		private ui.common.ToggleButton cameraShare;
		[SerializeField] private ui.common.Element cameraShareNotif;
		[SerializeField] private ui.common.Area video;
		[SerializeField] private ui.common.Area browser;
		[SerializeField] private ui.common.Area exportToElement;
		[SerializeField] private ui.common.Area quit;
		[SerializeField] private ui.common.Area sheetsHotkey;

		// List of browsers
		[SerializeField] private iGUIElement browsersContainer;

		// Other interesting elements
		[SerializeField] private ui.common.Area videotracks;
		[SerializeField] private ui.common.Area documents;

		// Starting the logic
		private void Start()
		{
			loginButton.container.setEnabled(false);

			// Creating screenshots
			screenShot.clickCallback += MakeScreenShot;

			// Storage
			sync.clickCallback += Sync;

			// In forced VR mode the screenshot button and the sheets hotkey are turned off, even
			// though their click handlers are still attached.
			if (VRManager.VRForced)
			{
				screenShot.container.setEnabled(false);
				sheetsHotkey.enabled = false;
			}

			quit.container.setEnabled(false);

			// Objects
			objects.clickCallback += ShowCategoriesPanel;

			// Rooms
			rooms.clickCallback += ShowRooms;

			// CameraSharing
			cameraShare.clickCallback += ShowCameraShareUsersPanel;
			// Plain assignment rather than +=, so this replaces whatever handler was set on
			// UserCountChanged before.
			NumberOfUsersInCameraShareRoom.Instance.UserCountChanged = UpdateCameraShareNotification;
			// Called once here so the toggle and badge show the current count before any change
			// event arrives.
			UpdateCameraShareNotification(NumberOfUsersInCameraShareRoom.Instance.UserCount);

			// State changes
			amazon.lib.Web.OnConnectionChanged += isConnected => Refresh();
			// Start never calls Refresh, so the passive flags set there keep their initial values
			// until one of these events fires.
			Markers2.Instance.OnPermissionsChanged += Refresh;

			// Gallery of tracks
			video.clickCallback += ShowTrackerRecorder;

			// Opening the browser
			browser.clickCallback += ToggleBrowsersMenu;

			// Quit the application
			quit.clickCallback += Quit;

			// Gallery of tracks
			videotracks.clickCallback += ShowTracksGallery;

			// Gallery of documents
			documents.clickCallback += ShowDocumentsGallery;

			// Gallery of sheets
			sheetsHotkey.clickCallback += ShowSheetsGallery;

			// Export to WAS
			exportToElement.clickCallback += ExportToWasClickedHandler;

			// Adjusting button when the panel becomes visible
			LeftPanel.Instance.OriginalStateChanged += minimized =>
			{
				// Only minimizing hides the browsers container; expanding the left panel does not
				// enable it again.
				if (minimized)
				{
					browsersContainer.setEnabled(false);
				}
			};

			// Setting new project
			LoadedProject.OnProjectWasChanged += project => Refresh();
			LoadedProject.OnProjectPropertiesWereChanged += project => Refresh();

			SceneLoader.Instance.SceneLoaded += scene =>
			{
				// Re-evaluated on every scene load: a rooms layer ID of int.MinValue makes the
				// rooms button passive, and any other ID makes it active.
				var layersID = LayersTable.Instance.GetRoomsLayerID();
				rooms.passive = layersID == int.MinValue ? true : false;
			};

			exportToElement.container.setEnabled(false);
		}

		// Refreshing UI
		private void Refresh()
		{
			var project = LoadedProject.Instance;
			var isProjectExist = project != null;
			// Sync is passive when no project is loaded, the project is local, or all change
			// operations are disabled.
			sync.Passive = !isProjectExist || project.IsLocal || LoadedProject.AllChangeOperationsDisabled();
			// && binds tighter than ||, so the final clause only applies when a user is known and
			// that user's ScreenSharing capability is anything but true. A null user does not make
			// the button passive.
			cameraShare.Passive = !amazon.lib.Web.LastConnected || !isProjectExist || project.IsLocal || vim.UserInfo.CurrentUser != null && vim.UserInfo.CurrentUser.Caps.ScreenSharing != true;
			// The && short-circuit keeps Prj4_IsExistViewerScene from being called when no project
			// is loaded.
			var isExistViewerScene = isProjectExist && project.Prj4_IsExistViewerScene();
			exportToElement.Passive = !isExistViewerScene;
		}

		// Shows login screen
		private void ShowLoginScreen()
		{
			LeftPanel.Instance.Minimized = true;

			if (!RevisionControl.Instance.NeedAuthorization)
			{
				return;
			}

			LoginScreen.Instance.Minimized = false;
		}

		// Make screenshots
		private void MakeScreenShot()
		{
			string dateString = string.Format(aux.UserText.dateFormating, DateTime.Now);
			string screeshotName = string.Format("Screen Shot {0}", dateString);

			aux.Singleton<ScreenshotMaker>.Instance.SaveScreenshot(screeshotName);
			aux.Singleton<GUIFlash>.Instance.Show();

			// Keeps the button passive for 1.1 seconds after a capture, so repeated clicks cannot
			// save several screenshots at once.
			screenShot.Passive = true;
			StartCoroutine(EnableScreenShot());
		}

		// screenShot enabling timer
		private System.Collections.IEnumerator EnableScreenShot()
		{
			yield return new WaitForSeconds(1.1f);
			screenShot.Passive = false;
		}

		// Load content from Web Service
		private void Sync()
		{
			aux.ProjectHelper.SyncLoadedProject();
		}

		// Click handler of the export button.
		private void ExportToWasClickedHandler()
		{
		}

		// Rooms
		private void ShowRooms()
		{
			RightPanel.Instance.Child = layers.RoomsWindow.Instance;
			layers.RoomsWindow.Instance.StartLoadingObjects();
			layers.LayerItemsWindow.Instance.SetMode(layers.LayerItemsWindow.Mode.RoomsView);
			global::Statistics.AddStat(vim.StatActionType.Rooms, null);
		}

		// Showing objects
		private void ShowCategoriesPanel()
		{
			RightPanel.Instance.Child = layers.LayersWindow.Instance;
			layers.LayersWindow.Instance.StartLoadingObjects();
			layers.LayerItemsWindow.Instance.SetMode(layers.LayerItemsWindow.Mode.ItemsView);
		}

		// CameraSharing
		private void UpdateCameraShareNotification(int num)
		{
			// Example: num 0 or below gives NotPressed0 and an empty badge, 5 gives Pressed1 and
			// "5", and 1000 gives Pressed1 and "*".
			cameraShare.CurrentState = num <= 0 ? ui.common.ToggleButton.State.NotPressed0 :
				ui.common.ToggleButton.State.Pressed1;
			string tag = (num <= 0) ? string.Empty : num.ToString();
			if (num > 999)
				tag = "*";
			cameraShareNotif.label.text = tag;
		}

		// CameraSharing
		private void ShowCameraShareUsersPanel()
		{
			RightPanel.Instance.Child = collaboration.CollaborationListOfUsers.Instance;
		}

		// Track data to show on the object
		private void ShowTrackerRecorder()
		{
			application.logic.FeaturesController.Instance.CurrentState = application.logic.ScreensEnum.TRACK_RECORDER_SCREEN;
		}

		// Click handler of the browser button
		private void ToggleBrowsersMenu()
		{
		}

		// Show gallery of tracks
		private void ShowTracksGallery()
		{
			application.logic.FeaturesController.Instance.CurrentState = application.logic.ScreensEnum.TRACKS_GALLERY_SCREEN;
		}

		// Show gallery of documents
		private void ShowDocumentsGallery()
		{
			// If markers are disabled, the attachments screen is not opened and a locked message
			// is shown instead.
			bool isAttachmentsAllowed = Markers2.Instance.IsMarkersEnabled();
			if (isAttachmentsAllowed)
				application.logic.FeaturesController.Instance.CurrentState = application.logic.ScreensEnum.ATTACHMENTS_GALLERY_SCREEN;
			else
				Markers2.Instance.ShowAttachmentsLockedMessage();
		}

		// Show gallery of sheets
		private void ShowSheetsGallery()
		{
			application.logic.FeaturesController.Instance.CurrentState = application.logic.ScreensEnum.SHEETS_GALLERY_SCREEN;
		}

		// Quit application - show menu
		private void Quit()
		{
			// The left panel is minimized before Platform.Quit is requested.
			LeftPanel.Instance.Minimized = true;
			Platform.Quit();
		}
	}
}
