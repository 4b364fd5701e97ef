// Stand-in for the Spout texture-sharing plug-in (a native GPU sharing library, not rebuilt): the core class that the repo's
// SpoutSender calls and the custom-resolution sender of the dome asset. Sharing is not available here, so no sender is created.
using System;
using UnityEngine;

namespace Spout
{
	public class TextureShareEventArgs : EventArgs
	{
		public string sharingName;
	}

	public class Spout : MonoBehaviour
	{
		private static Spout current;

		/// <summary>True once the native sharing library is loaded; never on this platform.</summary>
		public static bool isInit
		{
			get { return false; }
		}

		public static Spout instance
		{
			get
			{
				if (current == null)
				{
					current = FindObjectOfType<Spout>();
					if (current == null)
					{
						current = new GameObject("Spout").AddComponent<Spout>();
					}
				}
				return current;
			}
		}

		public event EventHandler<TextureShareEventArgs> OnSenderStopped;
		public event Action OnAllSendersStopped;
		public event Action OnEnabled;

		public void initDebugConsole()
		{
		}

		/// <summary>Starts sharing a texture under a name; false when sharing is not available.</summary>
		public bool CreateSender(string sharingName, Texture texture, int textureFormat)
		{
			return false;
		}

		public void UpdateSender(string sharingName, Texture texture)
		{
		}

		public static void CloseSender(string sharingName)
		{
		}
	}

	/// <summary>Renders its camera into a texture of the set size for sharing.</summary>
	public class Spout2SenderCustomResolution : MonoBehaviour
	{
		public int textureWidth = 1920;
		public int textureHeight = 1080;

		[NonSerialized]
		public RenderTexture texture;

		public void createCustomResolutionTexture()
		{
			texture = new RenderTexture(textureWidth, textureHeight, 24);
			Camera cam = GetComponent<Camera>();
			if (cam != null)
			{
				cam.targetTexture = texture;
			}
		}
	}
}
