using System.Collections.Generic;
using UnityEngine;

namespace ViewerStart
{
	public static partial class Program
	{
		static partial void HideScreens(List<KeyValuePair<Component, int>> scripts)
		{
			foreach (var item in scripts)
			{
				var screen = item.Key as ui.common.Screen;
				if (screen == null)
					continue;
				var holder = screen.GetComponent<iGUI.iGUIElement>();
				if (holder != null)
					holder.enabled = false;
				screen.OriginalStateChanged += (minimized) => Debug.Log(screen.GetType().Name + (minimized ? " minimized" : " shown"));
			}
		}

		static partial void ReportSceneLoaded()
		{
			SceneLoader.Instance.SceneLoaded += (name) => Debug.Log("Scene loaded: " + name + ", root "
				+ (Scene.vimRoot == null ? "none" : Scene.vimRoot.name + " (" + Scene.vimRoot.GetType().Name + ")"));
		}
	}
}
