/*
 * Combo box whose expand button is a ToggleButton showing state 1 while expanded and 0 while
 * folded. Optionally, the button also shows the selected item's title.
 */
using iGUI;
using UnityEngine;
using ui.common;

namespace ui.common
{
	public class ExpandableComboBox : ComboBox
	{
		[SerializeField]
		private bool updateExpandButton = true;

		public ToggleButton ToggleButon
		{
			get { return this.expandButton as ToggleButton; }
		}

		protected override void Start()
		{
			base.Start();

			OnExpandedChanged += (expanded) => ToggleButon.CurrentState = !expanded ? 0 : 1;
			ToggleButon.CurrentState = !Expanded ? 0 : 1;

			if (updateExpandButton)
			{
				Items.OnSelectedItemChanged += UpdateExpandButton;
				UpdateExpandButton(Items.SelectedItem);
			}
		}

		private void UpdateExpandButton(RadioGroupItem item)
		{
			ToggleButon.Title = item == null ? string.Empty : item.Title;
		}
	}
}
