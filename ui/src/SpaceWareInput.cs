/*
 * Forwards SpaceWareEvent messages to the camera's InjectSpaceWare, and is disabled in WebGL and
 * iPhone players. Events pass while navigation is active, or otherwise when a scene root exists on
 * a navigation-compatible screen.
 */
using System;
using UnityEngine;

public class SpaceWareInput : InteractiveCamera.Input
{
	protected override void Awake()
	{
		base.Awake();
		base.enabled = (Application.platform != RuntimePlatform.WebGLPlayer && Application.platform != RuntimePlatform.IPhonePlayer);
	}

	protected override void Start()
	{
		base.Start();
		Events.Subscribe<SpaceWareEvent>(new Events.EventDelegate<SpaceWareEvent>(this.OnSpaceWareEvent));
	}

	public void OnSpaceWareEvent(SpaceWareEvent ev)
	{
		if (!NavigationManager.IsThisNavigationMode)
		{
			if (Scene.vimRoot == null || !NavigationManager.IsThisNavigationCompatibleState)
			{
				return;
			}
		}
		this.advancedCamera.InjectSpaceWare(ev);
	}
}
