/*
 * Singleton that records the loaded scene name, raises SceneLoaded when Processed is called, and
 * on Close destroys the scene root and restores the skybox captured in Awake.
 */
using UnityEngine;
using System;

public sealed class SceneLoader : MonoBehaviour {
	public static SceneLoader Instance { get { return aux.Singleton<SceneLoader>.Instance; } }
	public string LoadedSceneName { get; private set; } // only to check current state by external and script functions

	public Action<string> SceneLoaded;
	public Action<string> SceneClosed;

	private Material SkyboxDefault;

	private void Awake() {
		SkyboxDefault = RenderSettings.skybox;
	}

	public void Processed(string name) {// internal action
		LoadedSceneName = name;
		if(SceneLoaded!=null)SceneLoaded(LoadedSceneName);
	}

	public void Close() {
		LoadedSceneName = string.Empty;
		if (Scene.vimRoot != null) {
			UnityEngine.Object.Destroy(Scene.vimRoot.gameObject);
			Scene.vimRoot = null;
		}
		RenderSettings.skybox = SkyboxDefault;
	}
}
