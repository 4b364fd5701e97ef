/*
 * Shows an image attachment as a tile. Init stores the comment and a click action, then requests
 * the attachment file. When a path comes back, the image is downloaded and handed to TextureCache,
 * while an empty path clears the preview. Clicks on the click area run the stored action, and
 * OnDestroy releases the image's texture from the cache.
 */
using vim;
using UnityEngine;
using System;
using aux;
using amazon.lib;

using iGUI;
using ui.common;
using Color = UnityEngine.Color;

public class MarkerAttachImage : MonoBehaviour, iMarkerAttachmentElement, IGotBackground
{
	[SerializeField]
	private iGUIElement container;
	[SerializeField]
	private iGUIImage image;
	[SerializeField]
	private iGUIElement backgroundCorners;

	[SerializeField]
	private iGUIElement offlineBorder;
	[SerializeField]
	private StatusAnimator deliveredStatus;

	[SerializeField]
	private Area clickArea;

	public iGUIElement mContainer { get { return container; } }
	public Marker.Comment commentData { get { return _comment; } }
	public GameObject gObject { get { return gameObject; } }

	Marker.BaseAttachmentComment _comment;
	private Action onClickAction;

	public void Init(Marker marker, Marker.BaseAttachmentComment attach, Action onClickAction)
	{
		_comment = attach;
		this.onClickAction = onClickAction;

		Marker.api.RequestAttachment(marker, attach, true, GotTexture);
	}

	public void RefreshStatus()
	{
		iGUIHelper.RefreshDeliveredAndOfflineBorders(_comment, offlineBorder, deliveredStatus);
	}

	protected void Awake()
	{
		clickArea.clickCallback += onClick;
	}

	void onClick()
	{
		// The click is wired in Awake, before Init, so a click before Init does nothing.
		if (onClickAction != null)
			onClickAction();
	}

	void GotTexture(ResultInfo result, string path)
	{
		if (!String.IsNullOrEmpty(path))
		{
			ProjectHelper.RequestToDownloadImage(path, true, FilterMode.Point, SetPreview);
		}
		else
			SetPreview(null);
	}

	void SetPreview(Texture texture)
	{
		// GotTexture calls this with null when there is no path, which clears the preview.
		TextureCache.RefreshGameObjectTexture(image, texture);
	}


	public void SetBackground(Color color)
	{
		backgroundCorners.backgroundColor = color;
	}

	void OnDestroy()
	{
		TextureCache.UnuseTexture(image);
	}
}
