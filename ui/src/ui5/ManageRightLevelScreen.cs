/*
 * Connects the rights-level controller to the screen's life: Start registers the screen state,
 * initializes the controller and gives it the two confirmations it raises. Each appear and
 * disappear step is forwarded after the base class's own, and every LateUpdate steps the
 * controller's process, whose changes refresh the screen.
 */
using application.logic;
using aux;
using project.settings;
using UnityEngine;

namespace ui5
{
	/// <summary>
	/// The screen that edits a rights level of the project (PROJECT_SHARE_MANAGE_RIGHT_LEVEL_SCREEN):
	/// the level's rights, saving (or saving as a new level) and deleting it. A change to a level
	/// that people have, or its deletion, is confirmed first.
	/// </summary>
	public sealed class ManageRightLevelScreen : EditProjectScreen
	{
		public static ManageRightLevelScreen Instance { get { return Singleton<ManageRightLevelScreen>.Instance; } }

		[SerializeField]
		private ManageRightLevelController controller;

		protected override void Start()
		{
			base.Start();
			ScreenState = ScreensEnum.PROJECT_SHARE_MANAGE_RIGHT_LEVEL_SCREEN;
			controller.Initialize();
			controller.ProcessController.OnCurrentProcessWasChanged += Refresh;
			// The format string is translated before it is filled: 3 people on a level named
			// Viewer gives "3 people have the level "Viewer". Change their rights?", and Yes
			// applies the changes.
			controller.OnShowEditWarning = level => Confirm(
				string.Format(UserText.GetLocalizedString("{0} people have the level \"{1}\". Change their rights?"), level.NumberOfAssignedUsers, level.Header.Name),
				controller.ApplyChangesToRightLevel);
			controller.OnShowDeleteWarning = level => Confirm(
				string.Format(UserText.GetLocalizedString("{0} people have the level \"{1}\". Delete it?"), level.NumberOfAssignedUsers, level.Header.Name),
				() => controller.DeleteRightLevel(null));
		}

		private static void Confirm(string message, System.Action action)
		{
			// Only Yes runs the action; No does nothing, so the level stays as it was.
			MessageBoxWindow.Instance.ShowConfirmation(message, UserText.Yes, UserText.No, ok =>
			{
				if (ok)
					action();
			});
		}

		private void LateUpdate()
		{
			controller.ProcessController.Update();
		}

		protected override void WillDisappear()
		{
			base.WillDisappear();
			controller.WillDisappear();
		}

		protected override void DidDisappear()
		{
			base.DidDisappear();
			controller.DidDisappear();
		}

		protected override void WillAppear()
		{
			base.WillAppear();
			controller.WillAppear();
		}

		protected override void DidAppear()
		{
			base.DidAppear();
			controller.DidAppear();
		}

		public void Show(IRightLevelDescriptor level)
		{
			// The level is set before the state switch, so the controller already holds it when
			// the screen appears.
			controller.RightLevelDescriptor = level;
			Singleton<FeaturesController>.Instance.CurrentState = ScreenState;
		}

		protected override void Refresh()
		{
			base.Refresh();
			// Refresh runs on every process change, so this flag follows a process starting and
			// ending.
			IsBackgroundTaskInProgress = controller.ProcessController.CurrentProcess != null;
			controller.Refresh();
		}
	}
}
