/*
 * A screen that shows a team user's access rights by hosting a RightLevelInfoController and
 * passing each lifecycle step to it after the base screen.
 */
using application.logic;
using threading;
using UnityEngine;
using static ralveto.Project;

namespace ui5
{
	public sealed class UserRightLevelScreen : EditProjectScreen
	{
		public static UserRightLevelScreen Instance { get { return aux.Singleton<UserRightLevelScreen>.Instance; } }
		[SerializeField]
		private RightLevelInfoController controller;

		protected override void Awake()
		{
			base.Awake();
		}//Function

		protected override void Start()
		{
			base.Start();
			ScreenState = ScreensEnum.PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN;
			controller.Initialize();
			// Every change of the controller's current process refreshes this screen, which marks
			// background work as in progress while a process exists.
			controller.ProcessController.OnCurrentProcessWasChanged += Refresh;
		}//Function

		private void LateUpdate()
		{
			// Polls the controller's async processes once per frame, after Update.
			controller.ProcessController.Update();
		}//Function

		protected override void WillDisappear()
		{
			base.WillDisappear();
			controller.WillDisappear();
		}//Function

		protected override void DidDisappear()
		{
			base.DidDisappear();
			controller.DidDisappear();
		}//Function

		protected override void WillAppear()
		{
			base.WillAppear();
			controller.WillAppear();
		}//Function

		protected override void DidAppear()
		{
			base.DidAppear();
			controller.DidAppear();
		}//Function

		public void Show(TeamUserWrapper data)
		{
			// The user is set first, which starts the role lookup before this screen is made the
			// current state.
			controller.User = data.user;
			aux.Singleton<FeaturesController>.Instance.CurrentState = ScreenState;
		}//Function

		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			base.ProcessStateChanging(from, to);
		}//Function

		protected override void Refresh()
		{
			base.Refresh();
			IsBackgroundTaskInProgress = controller.ProcessController.CurrentProcess != null;
			controller.Refresh();
		}//Function
	}//Class
}//Namespace
