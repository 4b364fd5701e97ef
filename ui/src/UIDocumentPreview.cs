/*
 * Previews a document body in a UI Image. Refresh drops the old sprite, plays the indicator and
 * requests a texture. When the texture arrives, the indicator stops and a sprite covering the
 * whole texture is shown. Unload returns the previous texture through UnUse.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui5;
using aux;

public class UIDocumentPreview : MonoBehaviour
{
	[SerializeField]
	private Image img;
	
	[SerializeField]
	private RawImageAnimation indicator;
	
	public void Refresh(ralveto.Project.Document document)
	{
		Clear();
		if (indicator != null)
		{
			indicator.Play();
		}
		ProjectHelper.CreateImage(document.Body, true, new Action<Texture>(OnTextureLoaded));
	}
	
	public void Clear()
	{
		Unload();
	}

	private void OnTextureLoaded(Texture t)
	{
		Unload();
		if (indicator != null)
		{
			indicator.Stop();
		}
		// A result that is not a Texture2D leaves the image empty.
		Texture2D texture2D = t as Texture2D;
		if (texture2D != null)
		{
			Rect rect = default(Rect);
			rect.width = (float)texture2D.width;
			rect.height = (float)texture2D.height;
			img.overrideSprite = Sprite.Create(texture2D, rect, Vector2.zero);
		}
	}
	
	private void Unload()
	{
		if (img.overrideSprite != null)
		{
			TextureCacheExtension.UnUse(img.overrideSprite.texture);
			img.overrideSprite = null;
		}
	}
}
