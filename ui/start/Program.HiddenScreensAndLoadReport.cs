using System;
using System.Collections.Generic;
using UnityEngine;

namespace ViewerStart
{
	public static partial class Program
	{
		/// <summary>The message boxes, which the scene held hidden as it did its screens: each shows itself when asked.</summary>
		static readonly string[] hiddenBoxes = { "MessageBoxWindow", "UpdaterMessageBox" };

		static partial void HideScreens(List<KeyValuePair<Component, int>> scripts)
		{
			foreach (var item in scripts)
			{
				// the element that a script shows as its Visible (the issue tracker's container)
				var shown = ScriptCode.ShownElement(item.Key.GetType())?.GetValue(item.Key) as Behaviour;
				if (shown != null)
					shown.enabled = false;
				var screen = item.Key as ui.common.Screen;
				if (screen == null && (item.Value != 0 || Array.IndexOf(hiddenBoxes, item.Key.GetType().Name) < 0))
					continue;
				var holder = item.Key.GetComponent<iGUI.iGUIElement>();
				if (holder != null)
					holder.enabled = false;
				if (screen != null)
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
