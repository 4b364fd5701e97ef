/*
 * Edits an arrow's line and arrowhead settings through an IArrowInspectorModel. Widget events in
 * Awake write changes into the model, and Refresh copies the model back into the widgets whenever
 * the model reports a change. When one combo box or slider input unfolds, its handler makes most
 * other controls passive and enables a blocker over the other section, and the same handler undoes
 * this when it folds.
 */
using System.Collections.Generic;

using iGUI;

using markup;

using ui.common;
using ui.text;

using UnityEngine;

namespace ui.markup {
	[RequireComponent(typeof(Area))]
	public class ArrowInspector : BaseInspector {

  		/// <summary>
  		/// Backing field for both Model and ModelInternal; null when no arrow model is shown.
  		/// </summary>
  		private IArrowInspectorModel _model;

		[SerializeField]
		private ComboBox lineColorComboBox;

		[SerializeField]
		private FloatInputWithSlider lineWeightInput;

		[SerializeField]
		private ComboBox lineTypeComboBox;

		[SerializeField]
		private ComboBox startArrowheadTypeComboBox;

		[SerializeField]
		private ComboBox endArrowheadTypeComboBox;

		[SerializeField]
		private FloatInputWithSlider arrowheadSizeInput;

		[SerializeField]
		private Element swapArroheadTypes;

		[SerializeField]
		private Element panelTitle;

		[SerializeField]
		private Element lineTopBorder;

		[SerializeField]
		private Element lineColorLabel;

		[SerializeField]
		private Element lineWeightLabel;

		[SerializeField]
		private Element lineTypeLabel;

		[SerializeField]
		private Element arrowheadTopBorder;

		[SerializeField]
		private Element arrowheadSizeLabel;

		[SerializeField]
		private Element startArrowheadTypeLabel;

		[SerializeField]
		private Element endArrowheadTypeLabel;

		[SerializeField]
		private Element lineSectionBlocker;

		[SerializeField]
		private Element arrowheadSectionBlocker;

		public override IInspectorModel Model {
			get { return _model; }
			// The `as` cast means a model that is not an IArrowInspectorModel is stored as null,
			// and the panel then shows default values.
			set { ModelInternal = value as IArrowInspectorModel; }
		}

		private IArrowInspectorModel ModelInternal {
			get { return _model; }
			set {
				// Returning on the same value keeps Refresh from being subscribed twice to one
				// model.
				if (_model == value) { return; }

				// The old model is unsubscribed first, so its later changes cannot refresh a panel
				// that shows another model.
				if (_model != null) {
					_model.OnModelWasChanged -= Refresh;
				}

				_model = value;

				if (_model != null) {
					_model.OnModelWasChanged += Refresh;
				}
			}
		}

		public override List<iGUIElement> GetComboboxes() {
			List<ComboBox> combobox =
			new List<ComboBox> {
				lineColorComboBox,
				lineTypeComboBox,
				startArrowheadTypeComboBox,
				endArrowheadTypeComboBox
			};

			// Returns each combo box's Items element instead of the combo box itself.
			List<iGUIElement> combox = combobox.ConvertAll(c => c.Items.GetComponent<iGUIElement>());

			return combox;
		}

		protected override void Awake() {

			base.Awake();

			// These handlers do nothing. The blockers are enabled by the BlockElementsExept
			// methods to cover the section that is not being edited.
			arrowheadSectionBlocker.clickCallback += () => {

			};

			lineSectionBlocker.clickCallback += () => {

			};

			lineColorComboBox.OnExpandedChanged += BlockElementsExeptLineColor;

			lineWeightInput.OnIsUnfoldedWasChandged += BlockElementsExeptLineWeight;

			lineTypeComboBox.OnExpandedChanged += BlockElementsExeptLineType;

			startArrowheadTypeComboBox.OnExpandedChanged += BlockElementsExeptStartArrowheadType;

			endArrowheadTypeComboBox.OnExpandedChanged += BlockElementsExeptEndArrowheadType;

			arrowheadSizeInput.OnIsUnfoldedWasChandged += BlockElementsExeptArrowheadSize;

			lineColorComboBox.Items.OnSelectedItemChanged += item => {
				if (ModelInternal == null || item == null) { return; }

				// The selected item's Id is used directly as the enum value.
				ModelInternal.LineColor = (ColorTypeEnum)item.Id;
			};

			lineWeightInput.OnValueWasChandged += value => {
				if (ModelInternal == null) { return; }

				// The cast truncates a fractional slider value, so 2.7 becomes 2.
				ModelInternal.LineWeight = (int)value;
			};

			lineWeightInput.OnValueModifierWasChandged += modifier => {
				if (ModelInternal == null) { return; }

				// A modifier goes through the model's own change method instead of a direct
				// assignment.
				ModelInternal.ChangeLineWeight(modifier);
			};

			lineTypeComboBox.Items.OnSelectedItemChanged += item => {
				if (ModelInternal == null || item == null) { return; }

				ModelInternal.LineType = (LineTypeEnum)item.Id;
			};

			startArrowheadTypeComboBox.Items.OnSelectedItemChanged += item => {
				if (ModelInternal == null || item == null) { return; }

				ModelInternal.StartArrowheadType = (ArrowheadTypeEnum)item.Id;
			};

			endArrowheadTypeComboBox.Items.OnSelectedItemChanged += item => {
				if (ModelInternal == null || item == null) { return; }

				ModelInternal.EndArrowheadType = (ArrowheadTypeEnum)item.Id;
			};

			arrowheadSizeInput.OnValueWasChandged += value => {
				if (ModelInternal == null) { return; }

				ModelInternal.ArrowheadSize = (int)value;
			};

			arrowheadSizeInput.OnValueModifierWasChandged += modifier => {
				if (ModelInternal == null) { return; }

				ModelInternal.ChangeArrowheadSize(modifier);
			};

			swapArroheadTypes.clickCallback += () => {

				if (ModelInternal == null) { return; }

				// The start type is saved first because the next line overwrites it.
				ArrowheadTypeEnum tempType = ModelInternal.StartArrowheadType;
				ModelInternal.StartArrowheadType = ModelInternal.EndArrowheadType;
				ModelInternal.EndArrowheadType = tempType;

			};

			arrowheadSizeInput.FormatProvider = new PercentFormatter();
		}

		/// <summary>
		/// Fills the controls once at startup, using defaults if no model is set yet.
		/// </summary>
		protected virtual void Start() {
			Refresh();
		}

		protected override void Refresh() {
			// A hidden panel is not updated; the enable callback refreshes it again when it is
			// shown.
			if (!holder.IsVisible()) { return; }

			// With no model, each control falls back to a fixed default: White, 0 or None.
			lineColorComboBox.Items.SelectedItemId = (int)(ModelInternal == null ? ColorTypeEnum.White : ModelInternal.LineColor);
			// ValueSilent is used when writing model values back into the inputs, unlike the
			// value-change events handled in Awake.
			lineWeightInput.ValueSilent = (ModelInternal == null ? 0 : ModelInternal.LineWeight);
			lineTypeComboBox.Items.SelectedItemId = (int)(ModelInternal == null ? LineTypeEnum.None : ModelInternal.LineType);
			startArrowheadTypeComboBox.Items.SelectedItemId = (int)(ModelInternal == null ? ArrowheadTypeEnum.None : ModelInternal.StartArrowheadType);
			endArrowheadTypeComboBox.Items.SelectedItemId = (int)(ModelInternal == null ? ArrowheadTypeEnum.None : ModelInternal.EndArrowheadType);
			// Arrowhead size is rounded up, so 2.1 becomes 3, but line weight is not rounded.
			arrowheadSizeInput.ValueSilent = (ModelInternal == null ? 0 : Mathf.CeilToInt(ModelInternal.ArrowheadSize));
		}

		/// <summary>
		/// The handler is called with true when the control unfolds and with false when it folds.
		/// Each BlockElementsExept method changes the same set of elements both times, so the block
		/// is fully undone on fold.
		/// </summary>
		private void BlockElementsExeptLineColor(bool isBlocked) {
			panelTitle.Passive = isBlocked;
			lineTopBorder.Passive = isBlocked;
			lineWeightLabel.Passive = isBlocked;
			lineTypeLabel.passive = isBlocked;
			// Enabling the arrowhead blocker covers the other section as a whole, instead of
			// making each of its controls passive.
			arrowheadSectionBlocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptLineWeight(bool isBlocked) {
			panelTitle.Passive = isBlocked;
			lineTopBorder.Passive = isBlocked;
			lineColorLabel.Passive = isBlocked;
			lineWeightLabel.Passive = isBlocked;
			lineColorComboBox.Passive = isBlocked;
			lineTypeComboBox.Passive = isBlocked;
			arrowheadSectionBlocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptLineType(bool isBlocked) {
			panelTitle.Passive = isBlocked;
			lineTopBorder.Passive = isBlocked;
			lineColorLabel.Passive = isBlocked;
			lineWeightLabel.Passive = isBlocked;
			arrowheadSectionBlocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		/// <summary>
		/// The arrowhead handlers mirror the line handlers: the line section is covered, and the
		/// remaining arrowhead controls are made passive one by one.
		/// </summary>
		private void BlockElementsExeptStartArrowheadType(bool isBlocked) {
			panelTitle.Passive = isBlocked;
			arrowheadTopBorder.Passive = isBlocked;
			endArrowheadTypeLabel.Passive = isBlocked;
			arrowheadSizeLabel.Passive = isBlocked;
			arrowheadSizeInput.Passive = isBlocked;
			swapArroheadTypes.Passive = isBlocked;
			lineSectionBlocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptEndArrowheadType(bool isBlocked) {
			panelTitle.Passive = isBlocked;
			arrowheadTopBorder.Passive = isBlocked;
			startArrowheadTypeLabel.Passive = isBlocked;
			arrowheadSizeLabel.Passive = isBlocked;
			arrowheadSizeInput.Passive = isBlocked;
			swapArroheadTypes.Passive = isBlocked;
			lineSectionBlocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		/// <summary>
		/// The size input blocks both arrowhead type combo boxes and the swap button, so the
		/// arrowhead types cannot change while it is unfolded.
		/// </summary>
		private void BlockElementsExeptArrowheadSize(bool isBlocked) {
			panelTitle.Passive = isBlocked;
			arrowheadTopBorder.Passive = isBlocked;
			startArrowheadTypeLabel.Passive = isBlocked;
			endArrowheadTypeLabel.Passive = isBlocked;
			startArrowheadTypeComboBox.Passive = isBlocked;
			endArrowheadTypeComboBox.Passive = isBlocked;
			swapArroheadTypes.Passive = isBlocked;
			lineSectionBlocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}
	}
}
