/*
 * Shows the selected item's title on an Element expand button, or an empty string when nothing is
 * selected.
 */
using iGUI;
using UnityEngine;
using ui.common;

namespace ui.common
{
	//usefull for Text button as expand/collapse button
	public class TextComboBox : CompactComboBox
	{
		
		protected override void RefreshExpandButton()
		{
			base.RefreshExpandButton();
			var expandButton = this.expandButton as Element;
			if (expandButton == null)
				return;

			var item  = Items.SelectedItem;
			expandButton.Title = item == null ? string.Empty : item.Title;
		}
	}
}
