using System;
using UnityEngine;
using System.Runtime.InteropServices; // Marshalling

//
// TextureInfo.cs
//
// This script holds info about a DX11 Shared Texture.
// It allows easy access to a Texture2D
//

namespace Spout {
public class TextureInfo {

	// Properties
	public string name;
	private int w;
	private int h;
	private IntPtr resourceView;
	
	private Texture2D tex;

	// Constructor
	public TextureInfo(string name) {
		this.name = name;
	}

	// Update function - sets texture info from the plugin
	public void setInfos (int width, int height, IntPtr resourceView) {
		w = width;
		h = height;
		this.resourceView = resourceView;
	}

	// Create a texture2D from the info available
	public Texture2D getTexture() {
		// A zero view drops the cached texture. A non-zero view builds it once, and later setInfos
		// calls do not rebuild it until the view has gone back to zero.
		if (resourceView == IntPtr.Zero) {
			Debug.LogWarning("ResourceView is null, returning empty texture");
			tex = null;
		} else if (tex == null) {
			tex = Texture2D.CreateExternalTexture(w,h,TextureFormat.RGBA32, true, true, resourceView);
			tex.hideFlags = HideFlags.HideAndDontSave;
		}
		return tex;
	}

	// Equality Check - based on name
	public override bool Equals (object obj)
	{
		// Equality uses the name only, so infos with the same name but different views are equal.
		TextureInfo info = obj as TextureInfo;
		return (info != null) && (info.name == this.name);
	}

	// Get hashcode - based on name
	public override int GetHashCode()
	{
		return name.GetHashCode() ^ name.GetHashCode();
	}
}

} // end of namespace
