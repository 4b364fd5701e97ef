using System;
using UnityEngine;

/// <summary>
/// The colours of an element in its normal, hover and passive looks.
/// </summary>
[Serializable]
public class ColorSet
{
	public Color normalColor = Color.white;
	public Color hoverColor = Color.white;
	public Color passiveColor = Color.white;

	public ColorSet()
	{
	}

	public ColorSet(Color normal, Color hover, Color passive)
	{
		SetColors(normal, hover, passive);
	}

	public void SetColors(Color normal, Color hover, Color passive)
	{
		normalColor = normal;
		hoverColor = hover;
		passiveColor = passive;
	}
}

/// <summary>
/// A ColorSet with a texture for each look.
/// </summary>
[Serializable]
public class TextureColorStyle : ColorSet
{
	public Texture2D normalTexture;
	public Texture2D hoverTexture;
	public Texture2D passiveTexture;
}
