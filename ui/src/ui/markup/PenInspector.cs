/*
 * Pen markup inspector that binds a border color combo box and a border weight slider input to an
 * MPPenInspectorModel. Awake wires the controls so that user choices are written into the model.
 * The model's OnModelWasChanged event calls Refresh, which copies model values back into the
 * controls and blocks the border controls while the line type is None. While the color list or
 * weight slider is open, the other border controls and the title turn passive.
 */
using System.Collections.Generic;

using iGUI;

using markup;

using ui.common;
using ui.text;

using UnityEngine;

namespace ui.markup
{
	[RequireComponent(typeof(Area))]
	public class PenInspector : BaseInspector
	{
		#region private members

		private MPPenInspectorModel _model;

		[SerializeField]
		private ComboBox borderColorComboBox;
		[SerializeField]
		private FloatInputWithSlider borderWeightInput;
		[SerializeField]
		private Element panelTitle;
		[SerializeField]
		private Element borderTopBorder;
		[SerializeField]
		private Element borderColorLabel;
		[SerializeField]
		private Element borderWeightLabel;
		[SerializeField]
		private Element borderSectionBlocker;

		#endregion

		#region public members

		/// <summary>
		/// Assigning a model of any other type yields null through the as cast, which detaches the
		/// current model.
		/// </summary>
		public override IInspectorModel Model
		{
			get
			{
				return _model;
			}

			set
			{
				ModelInternal = value as MPPenInspectorModel;
			}
		}

		private MPPenInspectorModel ModelInternal
		{
			get
			{
				return _model;
			}

			set
			{
				// Skipping an identical assignment keeps Refresh from being subscribed twice to
				// one model. The old model is unsubscribed first so that it stops driving this
				// panel.
				if (_model == value)
				{
					return;
				}

				if (_model != null)
				{
					_model.OnModelWasChanged -= Refresh;
				}

				_model = value;

				if (_model != null)
				{
					_model.OnModelWasChanged += Refresh;
				}
			}
		}

		/// <summary>
		/// Returns the iGUIElement found on each combo box's item list rather than the combo box
		/// itself; here the list has a single entry.
		/// </summary>
		public override List<iGUIElement> GetComboboxes()
		{
			var comboboxes = new List<ComboBox>();
			comboboxes.Add(borderColorComboBox);

			var iGUIElements = comboboxes.ConvertAll((ComboBox c) => (c.Items).GetComponent<iGUIElement>());

			return iGUIElements;
		}

		#endregion

		protected override void Awake()
		{
			base.Awake();

			// Empty handler: a click on the blocker starts no action of its own.
			borderSectionBlocker.clickCallback += () => { };

			borderColorComboBox.OnExpandedChanged += BlockElementsExeptBorderColor;
			borderWeightInput.OnIsUnfoldedWasChandged += BlockElementsExeptBorderWeight;

			borderColorComboBox.Items.OnSelectedItemChanged += (item) =>
			{
				if (ModelInternal == null || item == null)
				{
					return;
				}

				// Item ids are taken directly as ColorTypeEnum values, so an item with Id 3 sets
				// BorderColor to (ColorTypeEnum)3.
				ModelInternal.BorderColor = (ColorTypeEnum)item.Id;
			};

			borderWeightInput.OnValueWasChandged += (value) =>
			{
				if (ModelInternal == null)
				{
					return;
				}

				// The int cast truncates the slider value, so 2.7 becomes weight 2.
				ModelInternal.BorderWeight = (int)value;
			};

			borderWeightInput.OnValueModifierWasChandged += (modifier) =>
			{
				if (ModelInternal == null)
				{
					return;
				}

				ModelInternal.ChangeBorderWeight(modifier);
			};
		}

		protected virtual void Start()
		{
			Refresh();
		}

		protected override void Refresh()
		{
			// A hidden panel is not updated and catches up only on a later Refresh, such as the
			// next model change.
			if (!holder.IsVisible())
			{
				return;
			}

			borderColorComboBox.Items.SelectedItemId = (int)(ModelInternal == null ? ColorTypeEnum.White : ModelInternal.BorderColor);
			borderWeightInput.ValueSilent = (ModelInternal == null ? 0 : ModelInternal.BorderWeight);

			// With no model, or with line type None, the color and weight controls and their
			// labels are all blocked.
			var borderColorIsBlocked = ModelInternal == null || ModelInternal.BorderLineType == LineTypeEnum.None;
			borderWeightInput.Blocked = borderColorIsBlocked;
			borderWeightLabel.Blocked = borderColorIsBlocked;
			borderColorComboBox.Blocked = borderColorIsBlocked;
			borderColorLabel.Blocked = borderColorIsBlocked;
		}

		private void BlockElementsExeptBackgroundColor(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;

			borderSectionBlocker.setEnabled(isBlocked);

			borderWeightInput.Passive = isBlocked;

			ToogleDeletePassive(isBlocked);
		}

		/// <summary>
		/// While the color list is open, the title, border heading, weight input and weight label
		/// are passive and ToogleDeletePassive gets the same flag. A false value reverses each
		/// step.
		/// </summary>
		private void BlockElementsExeptBorderColor(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;

			borderTopBorder.Passive = isBlocked;

			borderWeightInput.Passive = isBlocked;
			borderWeightLabel.Passive = isBlocked;

			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptBorderWeight(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;

			borderTopBorder.Passive = isBlocked;

			borderColorComboBox.Passive = isBlocked;
			borderColorLabel.Passive = isBlocked;

			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptBorderLineType(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;

			borderTopBorder.Passive = isBlocked;

			borderColorComboBox.Passive = isBlocked;
			borderColorLabel.Passive = isBlocked;
			borderWeightInput.Passive = isBlocked;
			borderWeightLabel.Passive = isBlocked;

			ToogleDeletePassive(isBlocked);
		}
	}
}
