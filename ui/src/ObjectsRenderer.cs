/*
 * Connects the camera it sits on to SceneBuilder2's rendering. Before culling it asks
 * SceneBuilder2 to draw the scene for this camera, and when the image is composed it uses
 * SceneBuilder2's RenderImage in place of the camera's frame if that texture is allocated. Changes
 * to any of eleven display settings, or a RenderImage whose GPU texture is gone, cancel a pending
 * screenshot request through DisableScreenShortRequest. It also forwards layout, repaint and
 * key-down GUI events to SceneBuilder2's static handlers.
 */
using UnityEngine;
/// <summary>
/// Geometry rendering behaviour. Should always be a part a main scene camera to be rendered first. 
/// </summary>
public class ObjectsRenderer : MonoBehaviour
{

	void Start()
	{
		// Every handler ignores the new value and only cancels the screenshot request that
		// SceneBuilder2 may be holding.
		aux.Singleton<SettingsService>.Instance.CurrentSettings.OverallQualityChanged += (value) =>
		{
			DisableScreenShortRequest();
		};
		aux.Singleton<SettingsService>.Instance.CurrentSettings.HDRChanged += (value) =>
		{
			DisableScreenShortRequest();
		};
		aux.Singleton<SettingsService>.Instance.CurrentSettings.SSAOChanged += (value) =>
		{
			DisableScreenShortRequest();
		};
		aux.Singleton<SettingsService>.Instance.CurrentSettings.ToneMappingChanged += (value) =>
		{
			DisableScreenShortRequest();
		};
		aux.Singleton<SettingsService>.Instance.CurrentSettings.SunShaftsChanged += (value) =>
		{
			DisableScreenShortRequest();
		};
		aux.Singleton<SettingsService>.Instance.CurrentSettings.GlassReflectionChanged += (value) =>
		{
			DisableScreenShortRequest();
		};
		aux.Singleton<SettingsService>.Instance.CurrentSettings.FogChanged += (value) =>
		{
			DisableScreenShortRequest();
		};
		aux.Singleton<SettingsService>.Instance.CurrentSettings.LightingChanged += (value) =>
		{
			DisableScreenShortRequest();
		};
		aux.Singleton<SettingsService>.Instance.CurrentSettings.FOVChanged += (value) =>
		{
			DisableScreenShortRequest();
		};
		aux.Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistanceChanged += (value) =>
		{
			DisableScreenShortRequest();
		};
		aux.Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightChanged += (value) =>
		{
			DisableScreenShortRequest();
		};
	}

	/// <summary>
	/// Unity calls OnPreCull before this camera culls, so SceneBuilder2 draws its geometry for this
	/// camera every frame ahead of the camera's own pass. Nothing is drawn while no SceneBuilder2
	/// instance exists.
	/// </summary>
	void OnPreCull()
	{
		if (SceneBuilder2.Instance != null)
		{
			SceneBuilder2.Instance.renderScene(GetComponent<Camera>());
		}
	}

	void OnRenderImage(RenderTexture source, RenderTexture destination)
	{
		if (SceneBuilder2.Instance != null 
		    && SceneBuilder2.Instance.IsOpened && SceneBuilder2.Instance.RenderImage != null)
		{
			// If RenderImage is allocated on the GPU, it replaces the camera's frame as the blit
			// source. If it has been released, the screenshot request is cancelled and the camera
			// frame passes through unchanged.
			if (SceneBuilder2.Instance.RenderImage.IsCreated())
				source = SceneBuilder2.Instance.RenderImage;
			else
				DisableScreenShortRequest();
		}
		Graphics.Blit(source, destination);

		// Sent after the blit, so the native plugin sees the PostRender event once the final image
		// is written.
		GL.IssuePluginEvent((int)RenderEvent.PostRender);
	}

	private void DisableScreenShortRequest()
	{
		// Acts only while a scene is opened.
		if (SceneBuilder2.Instance != null 
		    && SceneBuilder2.Instance.IsOpened)
    		SceneBuilder2.Instance.renderDisableScreenshotRequest();
	}

	/// <summary>
	/// Dispatch events from iGui environmen.
	/// </summary>
	void OnGUI()
	{
		if (Event.current == null) return;
		
		// OnGUI gets several events per frame, so Repaint can run more than once per frame, for
		// both Layout and Repaint.
		if (Event.current.type == EventType.Layout || Event.current.type == EventType.Repaint)
		{
			SceneBuilder2.Repaint();
		}
		else if (Event.current.type == EventType.KeyDown)
		{ // dispath key-down events only in this behaviour
			SceneBuilder2.KeyDispatcher(Event.current);
		}
	}
}
