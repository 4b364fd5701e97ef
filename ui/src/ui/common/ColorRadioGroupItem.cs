using UnityEngine;

namespace ui.common
{
	/// <summary>
	/// A colour of a colour combo box: its button shows the colour.
	/// </summary>
	public class ColorRadioGroupItem : RadioGroupItem
	{
		[SerializeField]
		private Color colorValue = Color.black;

		public Color ColorValue
		{
			get { return colorValue; }
		}

		protected override void Awake()
		{
			base.Awake();
			holder.backgroundColor = colorValue;
		}
	}
}
