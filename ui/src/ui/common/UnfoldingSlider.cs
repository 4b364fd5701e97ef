using System;
using aux;
using iGUI;
using UnityEngine;

namespace ui.common
{
	/// <summary>
	/// Slider panel that is unfolded while its button is held and reports the value modifier.
	/// </summary>
	[RequireComponent(typeof(Area))]
	public class UnfoldingSlider : MonoBehaviour
	{
		[SerializeField]
		private Element unfoldingButton;

		[SerializeField]
		private ToggleButton plusIndicator;

		[SerializeField]
		private ToggleButton minusIndicator;

		[SerializeField]
		private Area sliderPanel;

		[SerializeField]
		private VerticalSlider sliderControll;

		private Area holder;

		[SerializeField]
		private iGUIElement[] decreseLayerElements;

		[SerializeField]
		private iGUIElement[] increaseLayerElements;

		[NonSerialized]
		private int[] decreseLayerElementsLayers;

		[NonSerialized]
		private int[] increaseLayerElementsLayers;

		public Action<bool> OnIsUnfoldedWasChandged;
		
		private bool _isUnfolded = false;
		public Action<float,float> OnValueWasChandged;
		
		private float _value = 0;
		private float modifier;

		protected virtual void Awake()
		{
			holder = GetComponent<Area> ();
			
			// The panel shows only while unfolded, and the slider restarts from zero each time.
			OnIsUnfoldedWasChandged += (bool unfolded) => {
				sliderPanel.setEnabled(unfolded);
				//NOTE: values has to be updated before isDragging to prevent showing start
				sliderControll.Value = 0;
				sliderControll.IsDragging = unfolded;
				Refresh();
			};
						
			// Pressing the button unfolds and releasing folds, so the panel is only open while
			// held.
			unfoldingButton.clickCallback += () =>
			{
				IsUnfolded = true;
			};

			unfoldingButton.onMouseUp += () => 
			{
				IsUnfolded = false;
			};

			sliderControll.OnValueWasChanged += (from, to) =>
			{
				// Indicators light for the sign of the slider: positive lights plus, negative
				// lights minus, zero neither.
				plusIndicator.CurrentState = to > 0 ? 1 : 0;
				minusIndicator.CurrentState = to < 0 ? 1 : 0;

				modifier = to;
			};
			
			InitializeLayersElements ();
		}

		/// <summary>
		/// Reports the current value modifier while it is not zero.
		/// </summary>
		protected virtual void LateUpdate()
		{
			// While the slider is at zero nothing is reported; otherwise the modifier is sent
			// every frame.
			if (Mathf.Approximately (modifier, 0)) {
				return;
			}

			if ( OnValueModifierWasChandged != null )
			{
				OnValueModifierWasChandged (modifier);
			}
		}

		/// <summary>
		/// Refreshes the slider panel and the layers of the elements.
		/// </summary>
		private void Refresh()
		{
			// A hidden holder skips the refresh, so panel state and layers can lag until the next
			// change.
			if (holder == null || !iGUIHelper.IsVisible(holder)) {
				return;
			}
			
			sliderPanel.setEnabled(IsUnfolded);
			sliderControll.ValueSilent = modifier;
			
			RefreshLayersElements();
		}
		
		public bool Passive {
			set {
				holder.Passive = value;
				sliderPanel.Passive = value;
			}
		}
		
		public bool Blocked {
			set {
				holder.Blocked = value;
				sliderPanel.Blocked = value;
			}
		}

		/// <summary>
		/// Stores the original layers of the elements.
		/// </summary>
		private void InitializeLayersElements()
		{
			// Original layers are saved once in Awake, so later layer edits outside this class are
			// lost on folding.
			decreseLayerElementsLayers = new int[decreseLayerElements.Length];
			for( int i = 0; i < decreseLayerElements.Length; i++ ) {
				decreseLayerElementsLayers[i] = decreseLayerElements[i].layer;
			}
			
			increaseLayerElementsLayers = new int[increaseLayerElements.Length];
			for( int i = 0; i < increaseLayerElements.Length; i++ ) {
				increaseLayerElementsLayers[i] = increaseLayerElements[i].layer;
			}
		}
		
		/// <summary>
		/// Sets the layers of the elements according to the unfolded state.
		/// </summary>
		private void RefreshLayersElements()
		{
			for( int i = 0; i < decreseLayerElements.Length; i++ ) {
				// Unfolded moves these elements to layer 0 and the increase group to layer 9;
				// folding restores the saved layers.
				int layer = IsUnfolded ? 0 : decreseLayerElementsLayers[i];
				decreseLayerElements[i].setLayer( layer );
			}
			
			for ( int i = 0; i < increaseLayerElements.Length; i++ ) {
				int layer = IsUnfolded ? 9 : increaseLayerElementsLayers[i];
				increaseLayerElements[i].setLayer( layer );
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether is unfolded state is activated or not.
		/// </summary>
		public bool IsUnfolded
		{
			get { return _isUnfolded; }
			set {
				// Only a real change raises the event, so the panel setup above runs once per fold
				// or unfold.
				if (_isUnfolded == value) {
					return;
				}

				_isUnfolded = value;
				if ( OnIsUnfoldedWasChandged != null )
				{
					OnIsUnfoldedWasChandged( _isUnfolded );
				}
			}
		}

		/// <summary>
		/// Gets or sets the value.
		/// </summary>
		/// <value>The value.</value>
		public float Value
		{
			get { return _value; }
			set {
				// Near-equal floats are treated as equal and raise no event.
				if ( Mathf.Approximately(_value, value) ) {
					return;
				}

				float oldValue = _value;
				_value = value;
				if ( OnValueWasChandged != null )
				{
					OnValueWasChandged( oldValue, _value );
				}
			}
		}
		
		public event Action<float> OnValueModifierWasChandged;
	}
}
