/*
 * Makes an Element expand button show the selected item's texture and title, clearing both when no
 * ElementRadioGroupItem is selected.
 */
using iGUI;
using ui.common;
using UnityEngine;

namespace ui.common
{
	public class ElementComboBox : CompactComboBox
	{
		protected override void RefreshExpandButton()
		{
			base.RefreshExpandButton();

			var expandButton = this.expandButton as Element;
			if (expandButton == null)
				return;

			var item = Items.SelectedItem as ElementRadioGroupItem;
			expandButton.Style.normal.background = item == null ? null : item.Texture;
			expandButton.Title = item == null ? string.Empty : item.Title;
		}
	}
}
