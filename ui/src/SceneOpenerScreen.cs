#if UNITY_EDITOR
using UnityEditor;
#endif
using UnityEngine;
using System.Diagnostics;
using aux;
using Debug = UnityEngine.Debug;

public sealed class SceneOpenerScreen : MonoBehaviour {
	/// <summary>
	/// The stored URL is consumed: it is cleared and saved so a later start does not open it again.
	/// </summary>
	public static string GetStartUrl() {
		var url = PlayerPrefs.GetString("url");
		Debug.Log("PlayerPrefs > raw  URL: " + url);
		if(string.IsNullOrEmpty(url)) {
			return string.Empty;
		}

		PlayerPrefs.SetString("url", string.Empty);
		PlayerPrefs.Save();
		return url;
	}

    public void ReceivedOpenUrl(string url) {
        Debug.Log("RECEIVED Open Url: " + url);
        // This path clears the loaded project before opening; StartAppWithUrl does not.
        LoadedProject.Instance = null;

        Singleton<ProjectOpener>.Instance.Open(string.Empty, url);
    }

    public void StartAppWithUrl(string url) {
        Debug.Log("Start application with Url: " + url);

        Singleton<ProjectOpener>.Instance.Open(string.Empty, url);
    }

    void Update() {
		
        // The reload key works only in debug builds and never while an input field has focus.
        if(aux.UnityHelpers.AreAnyInputFieldFocused || !Debug.isDebugBuild) {
            return;
        }
		
        if (Input.GetKeyUp(KeyCode.Alpha1)) {
            // Switching through INITIALIZATiON forces the scene screen to be entered again even
            // when it is already current.
            Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.INITIALIZATiON;
            Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SCENE_SCREEN;
		}
    }
}
