using aux;
using UnityEngine;
using iGUI;
using application.logic;

namespace ui.common
{
	/// <summary>
	/// Scale animation.
	/// </summary>
	public class ScaleAnimation : Animatable
	{
		protected float visibleScale;
		protected float hidedScale;

		/// <summary>
		/// Gets the scale from used for the animation start.
		/// </summary>
		/// <value>The scale from value.</value>
		protected float FromScale { get { return visibleScale; } }

		/// <summary>
		/// Gets the scale that is the target of the animation.
		/// </summary>
		/// <value>The scale value.</value>
		protected float TargetScale { get { return hidedScale; } }
		
		/// <summary>
		/// Gets the animation from procedure target value.
		/// </summary>
		/// <value>The aniamtion's from value.</value>
		protected override object From { get { return OriginalState? visibleScale : hidedScale; } }
		
		/// <summary>
		/// Gets the animation target value (when the animation is finished scale varable is 
		/// equial to this value.
		/// </summary>
		/// <value>The animation target value.</value>
		protected override object Target { get { return !OriginalState ? visibleScale : hidedScale; } }
		
		/// <summary>
		/// Gets a value indicating whether to hide in the original state or not.
		/// </summary>
		/// <value><c>true</c> if to hide in the original state; otherwise, <c>false</c>.</value>
		protected override bool HideInOriginalState { get { return false; } }

		/// <summary>
		/// Awake this instance to initialize the component.
		/// </summary>
		protected override void Awake()
		{
			base.Awake();
			
			// The animation drives Holder.setScale by name, so the method name must stay in step
			// with the iGUI element.
			onUpdateName = "setScale";
			easeType = iTweeniGUI.EaseType.easeInOutQuad;
			
			visibleScale = 1f;
			hidedScale = 0f;
			
			// Starts not in the original state, so the first animation runs from scale 0 up to 1.
			_originalState = false;
		}

		/// <summary>
		/// Specify size and scale end-to-start values here. 
		/// 'originalScale' on show is assigned to 'from' value
		/// 'targetScale' is assigned to 'to' value 
		/// 
		/// This method is used at the starting of animation 'Show'
		/// procedure.
		/// </summary>
		protected override void SetFrom() {
			// FromScale is always the visible scale, whatever the direction of the run.
			Holder.setScale (FromScale);
		}

		/// <summary>
		/// Specify size and scale end-to-start values here. 
		/// 'originalScale' on show is assigned to 'from' value
		/// 'targetScale' is assigned to 'to' value 
		/// 
		/// This method is used at the starting of animation 'Hide'
		/// procedure.
		/// </summary>
		protected override void SetTarget() {

			Holder.setScale(TargetScale);
		}

		/// <summary>
		/// Handles the screen state changing; nothing to do here.
		/// </summary>
		protected override void ProcessStateChanging (ScreensEnum from, ScreensEnum to)
		{}

		/// <summary>
		/// Reset the component to its original value.
		/// </summary>
		public override void Reset() 
		{
			base.Reset ();
			_originalState = false;
			// Reset restores full visibility, not the hidden scale.
			Holder.setScale (visibleScale);
		}
	}
}
