/*
 * A base screen that forwards each appear and disappear step, and ResetView, to its tab content
 * controller, each time after the base class has handled the step.
 */
using UnityEngine;

namespace ui5
{
	public abstract class TabedEditProjectScreen : EditProjectScreen
	{
		/// <summary>
		/// Every lifecycle override calls this controller, so it must be assigned in the Inspector.
		/// </summary>
		[SerializeField]
		protected TabScreen contentPanelController;

		protected override void WillDisappear()
		{
			base.WillDisappear();
			contentPanelController.ViewWillDisappear();
		}//Function

		protected override void DidDisappear()
		{
			base.DidDisappear();
			contentPanelController.ViewDidDisappear();
		}//Function

		protected override void WillAppear()
		{
			base.WillAppear();
			contentPanelController.ViewWillAppear();
		}//Function

		protected override void DidAppear()
		{
			base.DidAppear();
			contentPanelController.ViewDidAppear();
		}//Function

		protected override void ResetView()
		{
			base.ResetView();
			contentPanelController.Reset();
		}//Function
	}//Class
}//Namespace
