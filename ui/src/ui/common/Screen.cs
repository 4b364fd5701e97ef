using System;
using System.Collections;

using UnityEngine;

namespace ui.common
{
	/// <summary>
	/// Generalized screen.
	/// 
	/// The screen may be migrated into the 'on' and 'off' states using an animated 
	/// iterations.
	/// 
	/// The screen states are similar to the 'holder' states, but its process is 
	/// determined by the affiliated <see cref="application.logic.FeaturesController"/>
	/// class instances.
	/// </summary>
	public class Screen : Animatable
	{
		/// <summary>
		/// Possible animation variants.
		/// 
		/// The process of hiding/showing the current screen may be done by the
		/// inertion to positions over.
		/// </summary>
		public enum AnimationEnum {
			/// <summary>
			/// Do not perform any animation.
			/// </summary>
			None,
			/// <summary>
			/// Hide the screen above.
			/// </summary>
			Up,
			/// <summary>
			/// Hide the screen below.
			/// </summary>
			Down,
			/// <summary>
			/// Hide on the left side.
			/// </summary>
			Left,
			/// <summary>
			/// Hide on the right side.
			/// </summary>
			Right,
			// Effects a sliding screen does not draw: the screen shows or hides in place over the animation time.
			Fade, SmallSmooth, MINIMIZATION, SCALE,
			NONE = None, FROM_BOTTOM = Down, Vertical = Down, GO_AWAY = Up
		}

		/// <summary>
		/// The expanded position.
		/// </summary>
		protected Vector2 expandedPosition;
		/// <summary>
		/// The minimized position.
		/// </summary>
		protected Vector2 minimizedPosition;

		/// <summary>
		/// The animation type.
		/// </summary>
		[SerializeField]
		private AnimationEnum _animationType;

		/// <summary>
		/// Occurs when animation type changed.
		/// </summary>
		protected event Action<AnimationEnum, AnimationEnum> AnimationTypeChanged;

		/// <summary>
		/// The screen's previous position (see the <see cref="updateHolderPosition"/> method).
		/// </summary>
		private Vector2 previousPosition;

		private static Action<bool> holderModalStateForceChangedEvt_ = null;

		private static Action<bool> loginModalForceChangedEvt_ = null;

		/// <summary>
		/// Gets a value indicating whether this instance is minimized.
		/// </summary>
		/// <value><c>true</c> if minimized; otherwise, <c>false</c>.</value>
		public virtual bool Minimized { get { return OriginalState; } set { OriginalState = value; } }

		/// <summary>
		/// Minimizes the screen without animation after the given delay.
		/// </summary>
		/// <param name="delay">Delay in seconds.</param>
		protected virtual IEnumerator MinimizeWithDelay(float delay)
		{
			// Waits before minimizing so whatever runs first finishes on the expanded screen.
			yield return new WaitForSeconds(delay);

			AnimationEnum originalAnimationType = AnimationType;
			// Switching to None for the assignment makes the minimize instant; the saved type is
			// put back afterwards.
			AnimationType = AnimationEnum.None;
			Minimized = true;
			AnimationType = originalAnimationType;
			SetTarget();
		}
		
		/// <summary>
		/// Raises the initialize event.
		/// </summary>
		protected override void Awake()
		{
			base.Awake ();
			
			onUpdateName = "updateHolderPosition";
			
			// All input is ignored while any screen animates, and allowed again when it ends.
			AnimationStarted += (bool minimized) => UIHelper.IgnoreInput = true;
			AnimationFinished += (bool minimized) => UIHelper.IgnoreInput = false;
		}

		/// <summary>
		/// Raises the initialize event.
		/// </summary>
		protected virtual void Start()
		{
			// Changing direction moves the off-screen spot, so it is recalculated.
			AnimationTypeChanged += (AnimationEnum from, AnimationEnum to) =>  {
				minimizedPosition = MinimizedPosition;
			};
			
			// The expanded position is taken from the layout once at Start; later layout moves are
			// not picked up.
			expandedPosition = Holder.positionAndSize.position;
			minimizedPosition = MinimizedPosition;
		}

		/// <summary>
		/// Gets the position from which the animation is started.
		/// </summary>
		/// <value>The position value.</value>
		protected Vector2 FromPosition { get { return Minimized ? expandedPosition : minimizedPosition; } }
		
		/// <summary>
		/// Gets the position that is the target of the animation.
		/// </summary>
		/// <value>The position value.</value>
		protected Vector2 TargetPosition { get { return !Minimized ? expandedPosition : minimizedPosition; } }

		/// <summary>
		/// Gets the animation from procedure target value.
		/// </summary>
		/// <value>The aniamtion's from value.</value>
		protected override	object From { get { return FromPosition; } }

		/// <summary>
		/// Gets the animation target value (when the animation is finished the position is 
		/// equial to this value.
		/// </summary>
		/// <value>The animation target value.</value>
		protected override	object Target { get { return TargetPosition; } }
		
		/// <summary>
		/// Specify size and position end-to-start values here. 
		/// 'originalPosition' on show is assigned to 'from' value
		/// 'targetPosition' is assigned to 'to' value 
		/// 
		/// This method is used at the starting of animation 'Show'
		/// procedure.
		/// </summary>
		protected override void SetFrom() 
		{ 
			Holder.setPosition(FromPosition);
			
			// preset the 'previous position', see the note about this method.
			previousPosition = Holder.rect.position - Holder.baseRect.position;
		}
		
		/// <summary>
		/// Specify size and position end-to-start values here. 
		/// 'originalPosition' on show is assigned to 'from' value
		/// 'targetPosition' is assigned to 'to' value 
		/// 
		/// This method is used at the starting of animation 'Hide'
		/// procedure.
		/// </summary>
		protected override void SetTarget() 
		{ 
			Holder.setPosition(TargetPosition);
		}

		/// <summary>
		/// Gets the fetched to screen element position.
		/// </summary>
		/// <value>The position value.</value>
		protected Vector2 MinimizedPosition { 
			get {
				switch(AnimationType) {
				// Up places the screen just above the top edge, at minus its own height; Left does
				// the same with the width.
				case AnimationEnum.Up:    return new Vector2(Holder.rect.x, -Holder.rect.height);
				case AnimationEnum.Down:  return new Vector2(Holder.rect.x, aux.UnityHelpers.ui3ScreenHeight);
				case AnimationEnum.Left:  return new Vector2(-Holder.rect.width, Holder.rect.y);
				case AnimationEnum.Right: return new Vector2(aux.UnityHelpers.ui3ScreenWidth, Holder.rect.y);
				// With None the minimized position equals the current one, so nothing moves.
				default: return Holder.rect.position; // Do nothing, when the animation type is 'none'.
				}
			}
		}

		/// <summary>
		/// Gets or sets the type of the animation.
		/// 
		/// Type of the animation defines moving direction of the screen.
		/// </summary>
		/// <value>The type of the animation, </value>
		protected AnimationEnum AnimationType { 
			get { return _animationType; } 
			set { 
				// Setting the same type does not raise AnimationTypeChanged.
				if (_animationType == value) {
					return; }
				
				AnimationEnum from = _animationType;
				_animationType = value;
				
				if (AnimationTypeChanged != null)
				{
					AnimationTypeChanged(from, _animationType);
				}
			} 
		}

		/// <summary>
		/// Animates the screen; without an animation type only the start and end are raised.
		/// </summary>
		protected override void Animate()
		{
			if (AnimationType == AnimationEnum.None) {
				// just raise the start and end of the animation
				AnimationStart();				AnimationEnd();

				return;
			}
			
			base.Animate ();
		}

		/// <summary>
		/// Updates the 'holder' position.
		/// </summary>
		/// <remarks>
		/// Method was changed in order the animation the actual placed instance will continue 
		/// changing position without stopping that may be generated by the animation only.
		/// 
		/// The minimized position may be either random (depending on the screen title positions)
		/// either bottom/top onel. So, the standard approach to change the position with the 
		/// 'holder.position = ' is not used in the current implementation.
		/// 
		/// The 'holder.position = ' implementation may be used in the single screen case, but 
		/// it may not be interleaved with the other screens.
		/// </remarks>
		/// <param name="position">Position.</param>
		public void updateHolderPosition(Vector2 position)
		{
			// NOTE: At the animation start the 'previousPosition' instance variable is preset 
			// (whether 'Minimized' variable value is true or false). This data is the key assumption 
			// that allows to correctly anchor the holder's position when the animation is processing.
			Holder.updatePositionDiff(position - previousPosition, false);

			// The 'previousPosition' variable is needed to estimate which difference will be 
			// added to the holder's position. The relative coordinates of the holder may not 
			// be taken into account as they may be changed, and any uncontrolled alleration in 
			// relative position will breaks the screen movement.
			previousPosition = Holder.rect.position - Holder.baseRect.position;
		}

		protected override void ProcessStateChanging (application.logic.ScreensEnum from, application.logic.ScreensEnum to)
		{}
	}
}
