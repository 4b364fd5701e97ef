/*
 * Text markup inspector that binds text color, size and alignment, background color and opacity,
 * and border color, weight and line type to an ITextInspectorModel. Awake routes item clicks and
 * slider changes into model setters. The model's OnModelWasChanged event calls Refresh, which
 * writes model values back into the controls and blocks dependent controls. The panel has three
 * sections, each with a blocker element. Opening a list or slider makes its sibling controls
 * passive and enables the blockers of the other two sections until it closes.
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
	public class TextInspector : BaseInspector
	{
		#region private members

		private ITextInspectorModel _model;

		[SerializeField]
		private ComboBox textColorComboBox;

		[SerializeField]
		private FloatInputWithSlider textSizeInput;

		[SerializeField]
		private RadioGroup textAlignmentGroup;

		[SerializeField]
		private ComboBox backgroundColorComboBox;

		[SerializeField]
		private ComboBox backgroundOpacityComboBox;

		[SerializeField]
		private ComboBox borderColorComboBox;

		[SerializeField]
		private FloatInputWithSlider borderWeightInput;

		[SerializeField]
		private ComboBox borderLineTypeComboBox;

		[SerializeField]
		private Element panelTitle;

		[SerializeField]
		private Element textTopBorder;

		[SerializeField]
		private Element textColorLabel;

		[SerializeField]
		private Element textSizeLabel;

		[SerializeField]
		private Element textAlignmentLabel;

		[SerializeField]
		private Element backgroundTopBorder;

		[SerializeField]
		private Element backgroundColorLabel;

		[SerializeField]
		private Element backgroundOpacityLabel;

		[SerializeField]
		private Element borderTopBorder;

		[SerializeField]
		private Element borderColorLabel;

		[SerializeField]
		private Element borderWeightLabel;

		[SerializeField]
		private Element borderLineTypeLabel;

		[SerializeField]
		private Element section1Blocker;

		[SerializeField]
		private Element section2Blocker;

		[SerializeField]
		private Element section3Blocker;

		#endregion

		#region public members

		/// <summary>
		/// Any model that is not an ITextInspectorModel becomes null through the as cast and
		/// detaches the panel.
		/// </summary>
		public override IInspectorModel Model
		{
			get
			{
				return _model;
			}

			set
			{
				ModelInternal = value as ITextInspectorModel;
			}
		}

		private ITextInspectorModel ModelInternal
		{
			get
			{
				return _model;
			}

			set
			{
				// The identity check prevents a double subscription, and the previous model is
				// released before the new one is hooked.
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
		/// Five entries: text color, background color, background opacity, border color and line
		/// type. The alignment radio group is not included.
		/// </summary>
		public override List<iGUIElement> GetComboboxes()
		{
			var comboboxes = new List<ComboBox>();
			comboboxes.Add(textColorComboBox);
			comboboxes.Add(backgroundColorComboBox);
			comboboxes.Add(backgroundOpacityComboBox);
			comboboxes.Add(borderColorComboBox);
			comboboxes.Add(borderLineTypeComboBox);

			var iGUIElements = comboboxes.ConvertAll((ComboBox c) => (c.Items).GetComponent<iGUIElement>());

			return iGUIElements;
		}

		#endregion

		protected override void Awake()
		{
			base.Awake();

			// The BlockElementsExept methods show the mapping: text controls enable section2 and
			// section3, background controls enable section1 and section3, and border controls
			// enable section1 and section2.
			section1Blocker.clickCallback += () => { };
			section2Blocker.clickCallback += () => { };
			section3Blocker.clickCallback += () => { };

			// Each list or slider has its own handler, which blocks everything outside that
			// control while it is open.
			textColorComboBox.OnExpandedChanged += BlockElementsExeptTextColor;
			textSizeInput.OnIsUnfoldedWasChandged += BlockElementsExeptTextSizeInput;
			backgroundColorComboBox.OnExpandedChanged += BlockElementsExeptBackgroundColor;
			backgroundOpacityComboBox.OnExpandedChanged += BlockElementsExeptBackgroundOpacity;
			borderColorComboBox.OnExpandedChanged += BlockElementsExeptBorderColor;
			borderWeightInput.OnIsUnfoldedWasChandged += BlockElementsExeptBorderWeight;
			borderLineTypeComboBox.OnExpandedChanged += BlockElementsExeptBorderLineType;

			// Unlike PrimitiveInspector, these lists write to the model on OnItemClicked rather
			// than on OnSelectedItemChanged.
			textColorComboBox.Items.OnItemClicked += (item) =>
			{
				if (ModelInternal == null || item == null)
				{
					return;
				}

				// Item ids map to ColorTypeEnum, so an item with Id 1 sets TextColor to
				// (ColorTypeEnum)1.
				ModelInternal.TextColor = (ColorTypeEnum)item.Id;
			};

			textSizeInput.OnValueWasChandged += (value) =>
			{
				if (ModelInternal == null)
				{
					return;
				}

				// The cast truncates, so a slider value of 12.9 sets TextSize to 12.
				ModelInternal.TextSize = (int)value;
			};

			textSizeInput.OnValueModifierWasChandged += (modifier) =>
			{
				if (ModelInternal == null)
				{
					return;
				}

				// Step changes are handed to the model's ChangeTextSize instead of being adjusted
				// here.
				ModelInternal.ChangeTextSize(modifier);
			};

			textAlignmentGroup.OnItemClicked += (item) =>
			{
				if (ModelInternal == null || item == null)
				{
					return;
				}

				// Radio items carry TextAlignmentEnum ids, the same ids that Refresh writes back
				// into SelectedItemId.
				ModelInternal.TextAlignment = (TextAlignmentEnum)item.Id;
			};

			backgroundColorComboBox.Items.OnItemClicked += (item) =>
			{
				if (ModelInternal == null || item == null)
				{
					return;
				}

				ModelInternal.BackgroundColor = (ColorTypeEnum)item.Id;
			};

			backgroundOpacityComboBox.Items.OnItemClicked += (item) =>
			{
				if (ModelInternal == null || item == null)
				{
					return;
				}

				// Picking opacity None blocks the background color controls at the next Refresh.
				ModelInternal.BackgroundOpacity = (OpacityTypeEnum)item.Id;
			};

			borderColorComboBox.Items.OnItemClicked += (item) =>
			{
				if (ModelInternal == null || item == null)
				{
					return;
				}

				ModelInternal.BorderColor = (ColorTypeEnum)item.Id;
			};

			borderWeightInput.OnValueWasChandged += (value) =>
			{
				if (ModelInternal == null)
				{
					return;
				}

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

			borderLineTypeComboBox.Items.OnItemClicked += (item) =>
			{
				if (ModelInternal == null || item == null)
				{
					return;
				}

				// Line type None blocks border color and weight at the next Refresh; the line type
				// list itself stays active.
				ModelInternal.BorderLineType = (LineTypeEnum)item.Id;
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

			// Defaults without a model: White for all three colors, 0 for text size and border
			// weight, Left alignment, and None for opacity and line type.
			textColorComboBox.Items.SelectedItemId = (int)(ModelInternal == null ? ColorTypeEnum.White : ModelInternal.TextColor);
			textSizeInput.ValueSilent = (ModelInternal == null ? 0 : ModelInternal.TextSize);
			textAlignmentGroup.SelectedItemId = (int)(ModelInternal == null ? TextAlignmentEnum.Left : ModelInternal.TextAlignment);
			backgroundColorComboBox.Items.SelectedItemId = (int)(ModelInternal == null ? ColorTypeEnum.White : ModelInternal.BackgroundColor);
			backgroundOpacityComboBox.Items.SelectedItemId = (int)(ModelInternal == null ? OpacityTypeEnum.None : ModelInternal.BackgroundOpacity);
			borderColorComboBox.Items.SelectedItemId = (int)(ModelInternal == null ? ColorTypeEnum.White : ModelInternal.BorderColor);
			borderWeightInput.ValueSilent = (ModelInternal == null ? 0 : ModelInternal.BorderWeight);
			borderLineTypeComboBox.Items.SelectedItemId = (int)(ModelInternal == null ? LineTypeEnum.None : ModelInternal.BorderLineType);

			// Only background color and its label depend on opacity; the opacity list stays usable
			// to undo a None choice.
			var backgroundColorIsBlocked = ModelInternal == null || ModelInternal.BackgroundOpacity == OpacityTypeEnum.None;
			backgroundColorComboBox.Blocked = backgroundColorIsBlocked;
			backgroundColorLabel.Blocked = backgroundColorIsBlocked;

			// With no model, or with line type None, the border color and weight controls and
			// their labels are blocked.
			var borderColorIsBlocked = ModelInternal == null || ModelInternal.BorderLineType == LineTypeEnum.None;
			borderWeightInput.Blocked = borderColorIsBlocked;
			borderWeightLabel.Blocked = borderColorIsBlocked;
			borderColorComboBox.Blocked = borderColorIsBlocked;
			borderColorLabel.Blocked = borderColorIsBlocked;
		}

		/// <summary>
		/// While the text color list is open, the other text controls and labels turn passive and
		/// the background and border sections are covered by their blockers. A false value undoes
		/// all of it.
		/// </summary>
		private void BlockElementsExeptTextColor(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;

			textTopBorder.Passive = isBlocked;

			textSizeLabel.Passive = isBlocked;
			textSizeInput.Passive = isBlocked;
			textAlignmentGroup.Passive = isBlocked;
			textAlignmentLabel.Passive = isBlocked;

			section2Blocker.setEnabled(isBlocked);
			section3Blocker.setEnabled(isBlocked);

			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptTextSizeInput(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;

			textTopBorder.Passive = isBlocked;

			textColorLabel.Passive = isBlocked;
			textColorComboBox.Passive = isBlocked;
			textAlignmentLabel.Passive = isBlocked;
			textAlignmentGroup.Passive = isBlocked;

			section2Blocker.setEnabled(isBlocked);
			section3Blocker.setEnabled(isBlocked);

			ToogleDeletePassive(isBlocked);
		}

		/// <summary>
		/// Background pattern: the other background control and its label turn passive, and
		/// blockers cover the text and border sections.
		/// </summary>
		private void BlockElementsExeptBackgroundColor(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;

			backgroundTopBorder.Passive = isBlocked;

			backgroundOpacityComboBox.Passive = isBlocked;
			backgroundOpacityLabel.Passive = isBlocked;

			section1Blocker.setEnabled(isBlocked);
			section3Blocker.setEnabled(isBlocked);

			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptBackgroundOpacity(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;

			backgroundTopBorder.Passive = isBlocked;

			backgroundColorComboBox.Passive = isBlocked;
			backgroundColorLabel.Passive = isBlocked;

			section1Blocker.setEnabled(isBlocked);
			section3Blocker.setEnabled(isBlocked);

			ToogleDeletePassive(isBlocked);
		}

		/// <summary>
		/// Border pattern: the remaining border controls turn passive, and blockers cover the text
		/// and background sections.
		/// </summary>
		private void BlockElementsExeptBorderColor(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;

			borderTopBorder.Passive = isBlocked;

			borderWeightInput.Passive = isBlocked;
			borderWeightLabel.Passive = isBlocked;
			borderLineTypeComboBox.Passive = isBlocked;
			borderLineTypeLabel.Passive = isBlocked;

			section1Blocker.setEnabled(isBlocked);
			section2Blocker.setEnabled(isBlocked);

			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptBorderWeight(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;

			borderTopBorder.Passive = isBlocked;

			borderColorComboBox.Passive = isBlocked;
			borderColorLabel.Passive = isBlocked;
			borderLineTypeComboBox.Passive = isBlocked;
			borderLineTypeLabel.Passive = isBlocked;

			section1Blocker.setEnabled(isBlocked);
			section2Blocker.setEnabled(isBlocked);

			ToogleDeletePassive(isBlocked);
		}

		/// <summary>
		/// Line type counterpart: the color and weight controls and labels turn passive, the text
		/// and background sections are blocked, and ToogleDeletePassive gets the same flag.
		/// </summary>
		private void BlockElementsExeptBorderLineType(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;

			borderTopBorder.Passive = isBlocked;

			borderColorComboBox.Passive = isBlocked;
			borderColorLabel.Passive = isBlocked;
			borderWeightInput.Passive = isBlocked;
			borderWeightLabel.Passive = isBlocked;

			section1Blocker.setEnabled(isBlocked);
			section2Blocker.setEnabled(isBlocked);

			ToogleDeletePassive(isBlocked);
		}
	}
}
