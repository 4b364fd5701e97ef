using UnityEngine;

namespace aux
{
	/// <summary>
	/// Use counts of cached textures, called on the texture (see TextureCache).
	/// </summary>
	public static class TextureCacheExtension
	{
		/// <summary>
		/// Releases one use of a cached texture; true when the texture is known to the cache.
		/// </summary>
		public static bool UnUse(this Texture texture)
		{
			return TextureCache.UnUse(texture);
		}

	}
}
