/*
 * Tints the expand button's background with the colour of the selected item, falling back to black
 * when nothing is selected or the selection is not a ColorRadioGroupItem.
 */
using iGUI;
using UnityEngine;

namespace ui.common
{
    public class ColorComboBox : CompactComboBox
    {
        [SerializeField]
        private Element expandButtonBackground;

        protected override void RefreshExpandButton()
        {
            base.RefreshExpandButton();

            var colorItem = Items.SelectedItem as ColorRadioGroupItem;
            expandButtonBackground.backgroundColor = colorItem != null ? colorItem.ColorValue : Color.black;
        }
    }
}
