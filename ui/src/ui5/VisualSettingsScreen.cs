/*
 * Marks itself as the project visual settings screen in Awake, and forwards its appear, disappear
 * and reset calls to the embedded visuals tab after the base implementation of each.
 */
using UnityEngine;
using application.logic;

namespace ui5
{
	public sealed class VisualSettingsScreen : EditProjectScreen
	{
		[SerializeField]
		private ProjectVisualsTab contentPanelController;

		protected override void Awake()
		{
			base.Awake();
			ScreenState = ScreensEnum.PROJECT_VISUAL_SETTINGS_SCREEN;
		}

		protected override void Start()
		{
			base.Start();
		}

		protected override void WillDisappear()
		{
			base.WillDisappear();
			// The tab detaches its model on will-disappear and handles revert on did-disappear, so
			// these two calls must keep their order.
			contentPanelController.ViewWillDisappear();
		}

		protected override void DidDisappear()
		{
			base.DidDisappear();
			contentPanelController.ViewDidDisappear();
		}

		protected override void WillAppear()
		{
			base.WillAppear();
			contentPanelController.ViewWillAppear();
		}

		protected override void DidAppear()
		{
			base.DidAppear();
			contentPanelController.ViewDidAppear();
		}

		protected override void ResetView()
		{
			base.ResetView();
			contentPanelController.Reset();
		}

		protected override void Refresh()
		{
			base.Refresh();
		}
	}
}
