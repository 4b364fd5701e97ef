using UnityEngine;

namespace ui.common
{
	/// <summary>
	/// An item of an element combo box: a picture with a title, shown on the combo's button when
	/// selected.
	/// </summary>
	public class ElementRadioGroupItem : RadioGroupItem
	{
		public Texture2D Texture
		{
			get { return holder.Image; }
		}
	}
}
