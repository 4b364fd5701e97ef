using System;
using application.logic;
using aux;
using ui.common;
using UnityEngine;

/// <summary>
/// The project menu of the top toolbar: the projects list, a new project, "save as" and the
/// exports to a standalone player (Windows, Mac). The entries are usable as the loaded project and
/// the user allow; the export itself checks the licence (ProjectHelper).
/// </summary>
[Serializable]
public sealed class ProjectMenuController
{
	[SerializeField]
	private ExpandableComboBox projectMenuComboBox;

	[SerializeField]
	private Element projectsElement;

	[SerializeField]
	private Element newProjectElement;

	[SerializeField]
	private Element saveAsElement;

	[SerializeField]
	private Element exportToExeElement;

	[SerializeField]
	private Element exportToAppElement;

	/// <summary>
	/// Call again whenever the project, login or permission state changes.
	/// </summary>
	public void Refresh()
	{
		var project = LoadedProject.Instance;
		bool isProjectLoaded = project != null;
		bool isUserLogged = vim.UserInfo.CurrentUser != null;
		bool mayBeModified = !LoadedProject.AllChangeOperationsDisabled();

		if (newProjectElement != null)
			newProjectElement.Interactable = isUserLogged;
		if (saveAsElement != null)
			saveAsElement.Interactable = isProjectLoaded && mayBeModified;
		if (exportToExeElement != null)
			exportToExeElement.Interactable = isProjectLoaded;
		if (exportToAppElement != null)
			exportToAppElement.Interactable = isProjectLoaded;
	}

	/// <summary>
	/// Subscribes the entries; call once.
	/// </summary>
	public void Initialize()
	{
		if (projectsElement != null)
			projectsElement.clickCallback += () =>
				Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
		if (newProjectElement != null)
			newProjectElement.clickCallback += () =>
				Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
		if (saveAsElement != null)
			saveAsElement.clickCallback += ProjectHelper.ShowSaveAsDialog;
		if (exportToExeElement != null)
			exportToExeElement.clickCallback += ProjectHelper.ShowExportToExeDialog;
		if (exportToAppElement != null)
			exportToAppElement.clickCallback += ProjectHelper.ShowExportToAppDialog;
		if (projectMenuComboBox != null)
			projectMenuComboBox.ToggleButon.setEnabled(!config.StartupSettings.IsBinaryConsolidated && !VRManager.VRForced);
	}
}
