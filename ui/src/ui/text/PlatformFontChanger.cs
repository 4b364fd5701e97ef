/*
 * On the iPhone player only, replaces the text control's style font with iosFont once during
 * Awake.
 */
using UnityEngine;

namespace ui.text
{
	[RequireComponent(typeof(TextControl))]
	public class PlatformFontChanger : MonoBehaviour
	{
		public Font defaultFont;
		public Font iosFont;

		private void Awake()
		{
		    if (Application.platform != RuntimePlatform.IPhonePlayer)
		        return;

			var text = GetComponent<TextControl>();
			text.Style.font = iosFont;
		}
	}
}
