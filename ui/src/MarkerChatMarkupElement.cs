using System;
using aux;
using iGUI;
using UnityEngine;

/// <summary>
/// A markup block of an issue's chat: the picture of the markup; a click on it opens the markup.
/// </summary>
public sealed class MarkerChatMarkupElement : MarkerChatElementBase
{
	[SerializeField] private iGUIImage image;
	[SerializeField] private iGUILabel captionLabel;
	[SerializeField] private ui.common.Area imageArea;

	private Action onImageClick;

	public override GUIMarkerChat.eChatElement eType
	{
		get { return GUIMarkerChat.eChatElement.MARKUP; }
	}

	protected override void Awake()
	{
		base.Awake();
		if (imageArea != null)
			imageArea.clickCallback += () => { if (onImageClick != null) onImageClick(); };
	}

	/// <summary>
	/// isFirstComment: the markup is the first comment (the issue was created with it).
	/// </summary>
	public void Refresh(vim.Marker marker, vim.Marker.MarkupsComment comment, bool isFirstComment, Action onClick)
	{
		RefreshCommonData(comment);
		onImageClick = onClick;
		if (captionLabel != null)
			captionLabel.label.text = isFirstComment ? UserText.GetLocalizedString("Issue created") : string.Empty;
		vim.Marker.api.RequestAttachment(marker, comment, true, (result, path) =>
		{
			if (this == null)
				return;
			if (string.IsNullOrEmpty(path))
			{
				TextureCache.RefreshGameObjectTexture(image, null);
				return;
			}
			ProjectHelper.RequestToDownloadImage(path, true, FilterMode.Bilinear, (Texture texture) =>
			{
				if (this != null)
					TextureCache.RefreshGameObjectTexture(image, texture);
			});
		});
		RefreshHeight();
	}

	private void OnDestroy()
	{
		TextureCache.UnuseTexture(image);
	}
}
