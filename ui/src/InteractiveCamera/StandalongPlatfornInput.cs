/*
 * Base for input components that turn themselves on only while
 * NavigationManager.IsThisNavigationMode is true, re-checking on each change of that flag and
 * unsubscribing when destroyed.
 */
using System;
using UnityEngine;

namespace InteractiveCamera
{
	public abstract class StandalongPlatfornInput : Input
	{
		protected override void Start()
		{
			base.Start();
			NavigationManager.OnIsThisNavigationModeWasChanged += new Action(this.CheckActivity);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			NavigationManager.OnIsThisNavigationModeWasChanged -= new Action(this.CheckActivity);
		}

		private void CheckActivity()
		{
			base.enabled = NavigationManager.IsThisNavigationMode;
		}
	}
}
