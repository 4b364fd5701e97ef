/*
 * Shared inspector for shape primitives that binds background color and opacity, and border color,
 * weight and line type controls, to an IPrimitiveInspectorModel. Awake wires each control so that
 * user choices are written to the model. The model's OnModelWasChanged event triggers Refresh,
 * which pushes model values back into the controls. Refresh blocks background color while opacity
 * is None, and blocks border color and weight while line type is None. When any list or slider
 * opens, a BlockElementsExept method makes the other controls in its section passive and enables
 * the blocker over the other section.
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
	public abstract class PrimitiveInspector : BaseInspector
	{
		#region private members

		private IPrimitiveInspectorModel _model;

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
		private Element backgroundSectionBlocker;

		[SerializeField]
		private Element borderSectionBlocker;

		#endregion

		#region public members

		/// <summary>
		/// A model of any other type becomes null through the as cast, which detaches the current
		/// model.
		/// </summary>
		public override IInspectorModel Model
		{
			get
			{
				return _model;
			}

			set
			{
				ModelInternal = value as IPrimitiveInspectorModel;
			}
		}

		private IPrimitiveInspectorModel ModelInternal
		{
			get
			{
				return _model;
			}

			set
			{
				// The identity check prevents a double subscription. The old model's event is
				// released before the new one is hooked, so only the current model calls Refresh.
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
		/// Returns the iGUIElement on each item list in this order: background color, background
		/// opacity, border color, line type.
		/// </summary>
		public override List<iGUIElement> GetComboboxes()
		{
			var comboboxes = new List<ComboBox>();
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

			// Both blockers get empty click handlers. They are switched on with setEnabled while a
			// control in the other section is open.
			borderSectionBlocker.clickCallback += () => { };
			backgroundSectionBlocker.clickCallback += () => { };

			backgroundColorComboBox.Items.OnSelectedItemChanged += (item) =>
			{
				if (ModelInternal == null || item == null)
				{
					return;
				}

				// Item ids map straight onto ColorTypeEnum, so item Id 2 sets BackgroundColor to
				// (ColorTypeEnum)2.
				ModelInternal.BackgroundColor = (ColorTypeEnum)item.Id;
			};

			backgroundColorComboBox.OnExpandedChanged += BlockElementsExeptBackgroundColor;
			backgroundOpacityComboBox.OnExpandedChanged += BlockElementsExeptBackgroundOpacity;
			borderColorComboBox.OnExpandedChanged += BlockElementsExeptBorderColor;
			borderWeightInput.OnIsUnfoldedWasChandged += BlockElementsExeptBorderWeight;
			borderLineTypeComboBox.OnExpandedChanged += BlockElementsExeptBorderLineType;

			backgroundOpacityComboBox.Items.OnSelectedItemChanged += (item) =>
			{
				if (ModelInternal == null || item == null)
				{
					return;
				}

				// Picking the None opacity item blocks the background color controls once Refresh
				// runs.
				ModelInternal.BackgroundOpacity = (OpacityTypeEnum)item.Id;
			};

			borderColorComboBox.Items.OnSelectedItemChanged += (item) =>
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

				// The int cast truncates, so a slider value of 4.6 sets weight 4.
				ModelInternal.BorderWeight = (int)value;
			};

			borderWeightInput.OnValueModifierWasChandged += (modifier) =>
			{
				if (ModelInternal == null)
				{
					return;
				}

				// The modifier is passed to the model's ChangeBorderWeight rather than applied
				// here.
				ModelInternal.ChangeBorderWeight(modifier);
			};

			borderLineTypeComboBox.Items.OnSelectedItemChanged += (item) =>
			{
				if (ModelInternal == null || item == null)
				{
					return;
				}

				// Choosing line type None blocks border color and weight on the next Refresh; any
				// other value unblocks them.
				ModelInternal.BorderLineType = (LineTypeEnum)item.Id;
			};
		}

		protected virtual void Start()
		{
			Refresh();
		}

		protected override void Refresh()
		{
			// A hidden panel keeps stale values until a later Refresh runs while it is visible.
			if (!holder.IsVisible())
			{
				return;
			}

			// With no model the controls show defaults: White colors, opacity None, weight 0 and
			// line type None.
			backgroundColorComboBox.Items.SelectedItemId = (int)(ModelInternal == null ? ColorTypeEnum.White : ModelInternal.BackgroundColor);
			backgroundOpacityComboBox.Items.SelectedItemId = (int)(ModelInternal == null ? OpacityTypeEnum.None : ModelInternal.BackgroundOpacity);
			borderColorComboBox.Items.SelectedItemId = (int)(ModelInternal == null ? ColorTypeEnum.White : ModelInternal.BorderColor);
			borderWeightInput.ValueSilent = (ModelInternal == null ? 0 : ModelInternal.BorderWeight);
			borderLineTypeComboBox.Items.SelectedItemId = (int)(ModelInternal == null ? LineTypeEnum.None : ModelInternal.BorderLineType);

			var backgroundColorIsBlocked = ModelInternal == null || ModelInternal.BackgroundOpacity == OpacityTypeEnum.None;
			backgroundColorComboBox.Blocked = backgroundColorIsBlocked;
			backgroundColorLabel.Blocked = backgroundColorIsBlocked;

			// Refresh does not block the line type combo box, so it stays usable as the way to
			// turn border color and weight back on.
			var borderColorIsBlocked = ModelInternal == null || ModelInternal.BorderLineType == LineTypeEnum.None;
			borderWeightInput.Blocked = borderColorIsBlocked;
			borderWeightLabel.Blocked = borderColorIsBlocked;
			borderColorComboBox.Blocked = borderColorIsBlocked;
			borderColorLabel.Blocked = borderColorIsBlocked;
		}

		/// <summary>
		/// Opening the background color list makes the title, background heading, and opacity combo
		/// box and label passive. It also enables the border section blocker and makes the border
		/// weight input passive. Closing the list passes false and reverses each step.
		/// </summary>
		private void BlockElementsExeptBackgroundColor(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;

			backgroundTopBorder.Passive = isBlocked;

			backgroundOpacityComboBox.Passive = isBlocked;
			backgroundOpacityLabel.Passive = isBlocked;
			borderSectionBlocker.setEnabled(isBlocked);

			borderWeightInput.Passive = isBlocked;

			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptBackgroundOpacity(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;

			backgroundTopBorder.Passive = isBlocked;

			backgroundColorComboBox.Passive = isBlocked;
			backgroundColorLabel.Passive = isBlocked;

			borderSectionBlocker.setEnabled(isBlocked);
			borderWeightInput.Passive = isBlocked;

			ToogleDeletePassive(isBlocked);
		}

		/// <summary>
		/// Border-side counterpart: the other border controls turn passive and the background
		/// section blocker is enabled instead.
		/// </summary>
		private void BlockElementsExeptBorderColor(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;

			borderTopBorder.Passive = isBlocked;

			borderWeightInput.Passive = isBlocked;
			borderWeightLabel.Passive = isBlocked;
			borderLineTypeComboBox.Passive = isBlocked;
			borderLineTypeLabel.Passive = isBlocked;

			backgroundSectionBlocker.setEnabled(isBlocked);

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

			backgroundSectionBlocker.setEnabled(isBlocked);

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

			backgroundSectionBlocker.setEnabled(isBlocked);

			ToogleDeletePassive(isBlocked);
		}
	}
}
