/*
 * Combo box that mirrors its expanded state on a SpriteToggle5 and shows the selected item's
 * title, refreshing on each selection change and once at Start.
 */
using UnityEngine.UI;
using UnityEngine;

namespace ui5
{
    public class ExpandableComboBox5 : ComboBox5 {
        [SerializeField]
        private SpriteToggle5 toggle;
        [SerializeField]
        private Text title;

        public ExpandableComboBox5() {
        }

        protected override void Start() {
            base.Start();

            OnExpandedChanged += delegate(bool expanded) {
                if(null != toggle) {
                    toggle.SetState(expanded);
                }
            };

            Items.OnSelectedItemChanged += UpdateExpandButton;
			UpdateExpandButton();
		}

		private void UpdateExpandButton() {
			RadioGroupTextItem5 item = Items.SelectedItem as RadioGroupTextItem5;
			// A selection that is not a text item, or no selection, clears the title.
			title.text = (null != item) ? item.Title : string.Empty;
        }
    }
}
