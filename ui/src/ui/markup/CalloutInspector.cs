/*
 * Binds the inspector panel of a callout to an ICalloutInspectorModel in both directions. Awake
 * wires each combo box, radio group and slider input to write its chosen item id or value into the
 * model. The model's OnModelWasChanged event calls Refresh, which reads every property back into
 * the controls, and Start does a first Refresh. When a combo box expands or a slider input
 * unfolds, a Block method makes the other controls of the same section passive and enables the
 * blockers of the other sections. The Model setter moves the event subscription from the old model
 * to the new one.
 */
using System.Collections.Generic;

using iGUI;

using markup;

using UnityEngine;


namespace ui.markup
{
	[RequireComponent (typeof (global::ui.common.Area))]
	public class CalloutInspector : BaseInspector
	{
		/// <summary>
		/// Only one model is subscribed at a time; ModelInternal keeps Refresh attached to exactly
		/// this instance.
		/// </summary>
		private ICalloutInspectorModel _model;

		[SerializeField]
		private common.ComboBox textColorComboBox;
		[SerializeField]
		private text.FloatInputWithSlider textSizeInput;
		[SerializeField]
		private common.RadioGroup textAlignmentGroup;
		[SerializeField]
		private common.ComboBox backgroundColorComboBox;
		[SerializeField]
		private common.ComboBox backgroundOpacityComboBox;
		[SerializeField]
		private common.ComboBox lineColorComboBox;
		[SerializeField]
		private text.FloatInputWithSlider lineWeightInput;
		[SerializeField]
		private common.ComboBox lineTypeComboBox;
		[SerializeField]
		private common.ComboBox endArrowheadTypeComboBox;
		[SerializeField]
		private text.FloatInputWithSlider arrowheadSizeInput;
		[SerializeField]
		private common.Element textTopBorder;
		[SerializeField]
		private common.Element textColorLabel;
		[SerializeField]
		private common.Element textSizeLabel;
		[SerializeField]
		private common.Element textAlignmentLabel;
		[SerializeField]
		private common.Element backgroundTopBorder;
		[SerializeField]
		private common.Element backgroundColorLabel;
		[SerializeField]
		private common.Element backgroundOpacityLabel;
		[SerializeField]
		private common.Element lineTopBorder;
		[SerializeField]
		private common.Element lineColorLabel;
		[SerializeField]
		private common.Element lineWeightLabel;
		[SerializeField]
		private common.Element lineTypeLabel;
		[SerializeField]
		private common.Element arrowheadTopBorder;
		[SerializeField]
		private common.Element arrowheadSizeLabel;
		[SerializeField]
		private common.Element endArrowheadTypeLabel;
		/// <summary>
		/// The four blockers map to sections as the Block methods use them: section1 for
		/// background, section2 for line, section3 for arrowhead and section4 for text. Each method
		/// leaves its own section's blocker off.
		/// </summary>
		[SerializeField]
		private common.Element section1Blocker;
		[SerializeField]
		private common.Element section2Blocker;
		[SerializeField]
		private common.Element section3Blocker;
		[SerializeField]
		private common.Element section4Blocker;

		public override IInspectorModel Model
		{
			get
			{
				return _model;
			}
			set
			{
				// The as cast turns a model of any other type into null. Assigning one therefore
				// detaches the current model, and the controls show the defaults the next time
				// Refresh runs.
				ModelInternal = value as ICalloutInspectorModel;
			}
		}

		private ICalloutInspectorModel ModelInternal
		{
			get
			{
				return _model;
			}
			set
			{
				// Assigning the same instance again returns here, so Refresh is never subscribed
				// twice to one model.
				if (_model == value) {
					return;
				}

				if (_model != null) {
					// Unsubscribing before replacing keeps the old model from repainting this
					// inspector after it is swapped out.
					_model.OnModelWasChanged -= Refresh;
				}

				_model = value;

				if (_model != null) {
					_model.OnModelWasChanged += Refresh;
				}
			}
		}

		public override List<iGUIElement> GetComboboxes()
		{
			var cs = new List<common.ComboBox>() {
				textColorComboBox,
				backgroundColorComboBox,
				backgroundOpacityComboBox,
				lineColorComboBox,
				lineTypeComboBox,
				endArrowheadTypeComboBox
			};

			// Returns the iGUIElement on each combo box's Items object, one per combo box in this
			// list; the slider inputs and the alignment group are not included.
			var result = cs.ConvertAll(c => c.Items.GetComponent<iGUIElement>());

			return result;
		}

		protected override void Awake()
		{
			base.Awake();

			section1Blocker.clickCallback += () => { };
			section2Blocker.clickCallback += () => { };
			section3Blocker.clickCallback += () => { };
			section4Blocker.clickCallback += () => { };

			textColorComboBox.OnExpandedChanged += BlockElementsExeptTextColor;
			textSizeInput.OnIsUnfoldedWasChandged += BlockElementsExeptTextSizeInput;
			backgroundColorComboBox.OnExpandedChanged += BlockElementsExeptBackgroundColor;
			backgroundOpacityComboBox.OnExpandedChanged += BlockElementsExeptBackgroundOpacity;

			// Item ids are cast straight to enum values, so the ids in each list must equal the
			// enum values. Refresh relies on the same mapping when it writes the enum back as
			// SelectedItemId. A null item or a missing model is ignored.
			textColorComboBox.Items.OnItemClicked += item => {
				if (ModelInternal == null || item == null) {
					return;
				}
				ModelInternal.TextColor = (ColorTypeEnum)item.Id;
			};

			// The float value is truncated toward zero, so 12.9 becomes text size 12.
			textSizeInput.OnValueWasChandged += value => {
				if (ModelInternal == null) {
					return;
				}
				ModelInternal.TextSize = (int)value;
			};

			// Step changes from the input go through ChangeTextSize, which doubles and truncates
			// them before they reach TextSize.
			textSizeInput.OnValueModifierWasChandged += modifier => {
				if (ModelInternal == null) {
					return;
				}
				ModelInternal.ChangeTextSize(modifier);
			};

			textAlignmentGroup.OnItemClicked += item => {
				if (ModelInternal == null || item == null) {
					return;
				}
				ModelInternal.TextAlignment = (TextAlignmentEnum)item.Id;
			};

			backgroundColorComboBox.Items.OnItemClicked += item => {
				if (ModelInternal == null || item == null) {
					return;
				}
				ModelInternal.BackgroundColor = (ColorTypeEnum)item.Id;
			};

			backgroundOpacityComboBox.Items.OnItemClicked += item => {
				if (ModelInternal == null || item == null) {
					return;
				}
				ModelInternal.BackgroundOpacity = (OpacityTypeEnum)item.Id;
			};

			lineColorComboBox.OnExpandedChanged += BlockElementsExeptLineColor;
			lineWeightInput.OnIsUnfoldedWasChandged += BlockElementsExeptLineWeight;
			lineTypeComboBox.OnExpandedChanged += BlockElementsExeptLineType;
			endArrowheadTypeComboBox.OnExpandedChanged += BlockElementsExeptEndArrowheadType;
			arrowheadSizeInput.OnIsUnfoldedWasChandged += BlockElementsExeptArrowheadSize;

			// The line and arrowhead combo boxes react to OnSelectedItemChanged rather than
			// OnItemClicked. If Refresh setting SelectedItemId raises this event, the handler
			// writes back the value the model already holds, and the model's equality check stops
			// the round trip.
			lineColorComboBox.Items.OnSelectedItemChanged += item => {
				if (ModelInternal == null || item == null) {
					return;
				}
				ModelInternal.LineColor = (ColorTypeEnum)item.Id;
			};

			lineWeightInput.OnValueWasChandged += value => {
				if (ModelInternal == null) {
					return;
				}
				ModelInternal.LineWeight = (int)value;
			};

			lineWeightInput.OnValueModifierWasChandged += modifier => {
				if (ModelInternal == null) {
					return;
				}
				ModelInternal.ChangeLineWeight(modifier);
			};

			lineTypeComboBox.Items.OnSelectedItemChanged += item => {
				if (ModelInternal == null || item == null) {
					return;
				}
				ModelInternal.LineType = (LineTypeEnum)item.Id;
			};

			endArrowheadTypeComboBox.Items.OnSelectedItemChanged += item => {
				if (ModelInternal == null || item == null) {
					return;
				}
				ModelInternal.EndArrowheadType = (ArrowheadTypeEnum)item.Id;
			};

			arrowheadSizeInput.OnValueWasChandged += value => {
				if (ModelInternal == null) {
					return;
				}
				ModelInternal.ArrowheadSize = (int)value;
			};

			arrowheadSizeInput.OnValueModifierWasChandged += modifier => {
				if (ModelInternal == null) {
					return;
				}
				ModelInternal.ChangeArrowheadSize(modifier);
			};

			// The arrowhead size input shows its value through PercentFormatter, while the model
			// still receives the value cast to an integer.
			arrowheadSizeInput.FormatProvider = new PercentFormatter();
		}

		protected virtual void Start()
		{
			// First paint of the controls; later repaints come from the model's change event.
			Refresh();
		}

		protected override void Refresh()
		{
			// While the holder is not visible the controls are left as they are, so a model change
			// made while hidden shows only when Refresh runs again.
			if (!iGUIHelper.IsVisible(holder)) {
				return;
			}

			RefreshText();
			RefreshArrowHead();
		}

		private void RefreshText()
		{
			// Without a model every control falls back to a fixed default: White colors, size 0,
			// left alignment and None opacity.
			textColorComboBox.Items.SelectedItemId = (int)(ModelInternal == null ? ColorTypeEnum.White : ModelInternal.TextColor);
			textSizeInput.ValueSilent = ModelInternal == null ? 0 : ModelInternal.TextSize;
			textAlignmentGroup.SelectedItemId = (int)(ModelInternal == null ? TextAlignmentEnum.Left : ModelInternal.TextAlignment);
			backgroundColorComboBox.Items.SelectedItemId = (int)(ModelInternal == null ? ColorTypeEnum.White : ModelInternal.BackgroundColor);
			backgroundOpacityComboBox.Items.SelectedItemId = (int)(ModelInternal == null ? OpacityTypeEnum.None : ModelInternal.BackgroundOpacity);
		}

		private void RefreshArrowHead()
		{
			lineColorComboBox.Items.SelectedItemId = (int)(ModelInternal == null ? ColorTypeEnum.White : ModelInternal.LineColor);
			lineWeightInput.ValueSilent = ModelInternal == null ? 0 : ModelInternal.LineWeight;
			lineTypeComboBox.Items.SelectedItemId = (int)(ModelInternal == null ? LineTypeEnum.None : ModelInternal.LineType);
			endArrowheadTypeComboBox.Items.SelectedItemId = (int)(ModelInternal == null ? ArrowheadTypeEnum.None : ModelInternal.EndArrowheadType);
			// ArrowheadSize is already an int, so for sizes a float holds exactly CeilToInt
			// returns the same number; a size of 7 shows as 7.
			arrowheadSizeInput.ValueSilent = ModelInternal == null ? 0 : Mathf.CeilToInt(ModelInternal.ArrowheadSize);
		}

		private void BlockElementsExeptLineColor(bool isBlocked)
		{
			// Opening the line color list makes the other line controls passive while the list
			// itself stays active, and enables the blockers of the background, arrowhead and text
			// sections. Passing false reverses each of these settings.
			lineTopBorder.Passive = isBlocked;
			lineWeightLabel.Passive = isBlocked;
			lineWeightInput.Passive = isBlocked;
			lineTypeLabel.Passive = isBlocked;
			lineTypeComboBox.Passive = isBlocked;

			section1Blocker.setEnabled(isBlocked);
			section3Blocker.setEnabled(isBlocked);
			section4Blocker.setEnabled(isBlocked);

			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptLineWeight(bool isBlocked)
		{
			lineTopBorder.Passive = isBlocked;
			lineColorLabel.Passive = isBlocked;
			lineColorComboBox.Passive = isBlocked;
			lineColorComboBox.Passive = isBlocked;
			lineTypeLabel.Passive = isBlocked;
			lineTypeComboBox.Passive = isBlocked;

			section1Blocker.setEnabled(isBlocked);
			section3Blocker.setEnabled(isBlocked);
			section4Blocker.setEnabled(isBlocked);

			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptLineType(bool isBlocked)
		{
			lineTopBorder.Passive = isBlocked;
			lineColorLabel.Passive = isBlocked;
			lineColorComboBox.Passive = isBlocked;
			lineWeightLabel.Passive = isBlocked;
			lineWeightInput.Passive = isBlocked;

			section1Blocker.setEnabled(isBlocked);
			section3Blocker.setEnabled(isBlocked);
			section4Blocker.setEnabled(isBlocked);

			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptEndArrowheadType(bool isBlocked)
		{
			// In the arrowhead section only the size controls and the section border go passive,
			// since the end arrowhead type list is the one open.
			arrowheadTopBorder.Passive = isBlocked;
			arrowheadSizeLabel.Passive = isBlocked;
			arrowheadSizeInput.Passive = isBlocked;

			section1Blocker.setEnabled(isBlocked);
			section2Blocker.setEnabled(isBlocked);
			section4Blocker.setEnabled(isBlocked);

			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptArrowheadSize(bool isBlocked)
		{
			arrowheadTopBorder.Passive = isBlocked;
			endArrowheadTypeLabel.Passive = isBlocked;
			endArrowheadTypeComboBox.Passive = isBlocked;

			section1Blocker.setEnabled(isBlocked);
			section2Blocker.setEnabled(isBlocked);
			section4Blocker.setEnabled(isBlocked);

			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptTextColor(bool isBlocked)
		{
			// The text section's blocker, section4, stays off so the open color list can still be
			// used. The size, alignment and border controls go passive instead.
			textTopBorder.Passive = isBlocked;
			textSizeLabel.Passive = isBlocked;
			textSizeInput.Passive = isBlocked;
			textAlignmentGroup.Passive = isBlocked;
			textAlignmentLabel.Passive = isBlocked;

			section1Blocker.setEnabled(isBlocked);
			section2Blocker.setEnabled(isBlocked);
			section3Blocker.setEnabled(isBlocked);

			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptTextSizeInput(bool isBlocked)
		{
			textTopBorder.Passive = isBlocked;
			textColorLabel.Passive = isBlocked;
			textColorComboBox.Passive = isBlocked;
			textAlignmentLabel.Passive = isBlocked;
			textAlignmentGroup.Passive = isBlocked;

			section1Blocker.setEnabled(isBlocked);
			section2Blocker.setEnabled(isBlocked);
			section3Blocker.setEnabled(isBlocked);

			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptBackgroundColor(bool isBlocked)
		{
			// Opening the background color list makes the opacity controls and the section border
			// passive and enables the line, arrowhead and text blockers.
			backgroundTopBorder.Passive = isBlocked;
			backgroundOpacityComboBox.Passive = isBlocked;
			backgroundOpacityLabel.Passive = isBlocked;

			section2Blocker.setEnabled(isBlocked);
			section3Blocker.setEnabled(isBlocked);
			section4Blocker.setEnabled(isBlocked);

			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptBackgroundOpacity(bool isBlocked)
		{
			backgroundTopBorder.Passive = isBlocked;
			backgroundColorComboBox.Passive = isBlocked;
			backgroundColorLabel.Passive = isBlocked;

			section2Blocker.setEnabled(isBlocked);
			section3Blocker.setEnabled(isBlocked);
			section4Blocker.setEnabled(isBlocked);

			ToogleDeletePassive(isBlocked);
		}
	}
}
