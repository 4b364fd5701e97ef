/*
 * Enables or disables the project edit menu and its five entries from the current project, user
 * and editor state, and sends each entry's click to a settings screen or to the viewer's editor.
 * Initialize wires the click handlers and sets the fixed enabled states. Refresh recomputes
 * Interactable on every element and can run any number of times after that. Initialize adds
 * handlers with +=, so calling it again would attach each handler a second time.
 */
using System;
using amazon.lib;
using application.logic;
using aux;
using config;
using iGUI;
using DorviLin;
using UnityEngine;
using ui.common;
using ralveto;
using vim;
using static vim.Marker;

[Serializable]
public sealed class EditProjectMenuController
{
	[SerializeField]
	private ExpandableComboBox editMenuComboBox;

	[SerializeField]
	private Element projectPropertiesElement;

	[SerializeField]
	private Element sceneAndShedulerElement;

	[SerializeField]
	private Element lightingAndMaterialsElement;

	[SerializeField]
	private Element visualsElement;

	[SerializeField]
	private Element projectOptimizationElement;

	public void Refresh()
	{
		Project prj = LoadedProject.Instance;
		bool isProjectLoaded = prj != null;
		bool isProjectMayBeModified = LoadedProject.AllChangeOperationsDisabled() == false;
		bool isCacheExist = isProjectLoaded && prj.Prj4_IsExistCads();
		bool isUserLogged = UserInfo.CurrentUser != null;
		bool isEditorAvalable = amazon.lib.RevisionControl.IsEditorAvalable();
		// Versions are compared by number, so "v10.00" sorts after "v4.00".
		bool isProjectVersionSupported = isProjectLoaded && ralveto.ProjectParams.CompareVersions(prj.Params.version, "v4.00") >= 0;
		bool hasProjectProperties = isProjectLoaded && prj.IsEnable(Marker.OP.PROJECT_DATA_VIEW);
		bool hasProjectVRenderSettings = isProjectLoaded && prj.IsEnable(Marker.OP.PROJECT_VRENDER_SETTINGS_VIEW);

		// Every entry depends on this gate: a loaded project of at least v4.00 that allows change
		// operations, and a logged-in user. Only projectPropertiesElement does not also need the
		// editor to be available.
		bool generalSettings = isProjectLoaded && isProjectMayBeModified && isProjectVersionSupported && isUserLogged;
		bool editProject = generalSettings && prj.IsEnable(Marker.OP.PROJECT_EDIT);

		projectPropertiesElement.Interactable = editProject;

		bool sceneAndScheduler = (generalSettings && isEditorAvalable && (hasProjectProperties || hasProjectVRenderSettings));

		sceneAndShedulerElement.Interactable = sceneAndScheduler;

		bool updateLighting = generalSettings && isEditorAvalable && isCacheExist && hasProjectVRenderSettings;

		lightingAndMaterialsElement.Interactable = updateLighting;

		bool reconvertViewRuns = generalSettings && isEditorAvalable && isCacheExist && hasProjectVRenderSettings;

		visualsElement.Interactable = reconvertViewRuns;

		bool optimization = generalSettings && isEditorAvalable && hasProjectVRenderSettings;

		projectOptimizationElement.Interactable = optimization;

		// The menu stays interactable while at least one entry is, and the whole combo box is
		// disabled only when all five are off.
		editMenuComboBox.Interactable = editProject || sceneAndScheduler || updateLighting || reconvertViewRuns || optimization;
	}

	public void Initialize()
	{
		projectPropertiesElement.clickCallback += () =>
		{
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECT_PROPERTIES_SETTINGS_SCREEN;
		};

		sceneAndShedulerElement.clickCallback +=  () =>
		{
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECT_SCENES_AND_SCHEDULER_SETTINGS_SCREEN;
		};

		// Without a ViewerMaster instance, the lighting entry gets no click handler at all.
		if (ViewerMaster.instance != null)
			lightingAndMaterialsElement.clickCallback += ViewerMaster.instance.LauchEditor;

		visualsElement.clickCallback +=  () =>
		{
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECT_VISUAL_SETTINGS_SCREEN;
		};

		projectOptimizationElement.clickCallback +=  () =>
		{
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECT_OPTIMIZATION_SETTINGS_SCREEN;
		};

		var vrForced = VRManager.VRForced;
		var binaryConsolidated = StartupSettings.IsBinaryConsolidated;
		// This uses setEnabled, which is separate from the Interactable flags that Refresh sets.
		// The toggle is turned off when VR is forced or the binary is consolidated.
		editMenuComboBox.ToggleButon.setEnabled(!binaryConsolidated && !vrForced);

		var enabled = amazon.lib.RevisionControl.IsEditorAvalable();
		sceneAndShedulerElement.setEnabled(enabled);
		lightingAndMaterialsElement.setEnabled(enabled);
		visualsElement.setEnabled(enabled);
	}
}
