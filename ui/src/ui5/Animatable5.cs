/*
 * Base for components animated with iTween: subclasses supply the From and Target values plus
 * SetFrom and SetTarget to apply them. Setting AnimationState to ReadyToStart aborts a running
 * tween, raises the state event and calls Animate. iTween then invokes the methods named by
 * onAnimationStartName and onAnimationEndName on this GameObject; these move the state to
 * InProgress and back to Idle and raise the start and finish events. A zero duration skips iTween
 * and runs both steps at once. Reset returns to Idle and removes all subscribers.
 */
using System;
using UnityEngine;

namespace ui5
{
	/// <summary>
	/// Implements basic animation
	/// </summary>
	public abstract class Animatable5 : MonoBehaviour
	{
		#region Protected stuff
		#region Interfaces
		public enum AnimationStateEnum
		{
			Idle,
			ReadyToStart,
			InProgress
		}
		#endregion
		#region Fields
		/// <summary>
		/// iTween calls these methods by name, so renaming AnimationStart or AnimationEnd needs
		/// these strings changed too. onUpdateName stays null unless a subclass sets it.
		/// </summary>
		protected string onAnimationStartName = "AnimationStart";
		protected string onUpdateName;
		protected string onAnimationEndName = "AnimationEnd";

		/// <summary>
		/// In seconds; Awake copies it into animationTime, so a changed default must be in place
		/// before base Awake runs.
		/// </summary>
		protected float defaultAnimationTime = 0.25f;
		protected float animationTime;
		protected iTween.LoopType loopType = iTween.LoopType.none;
		protected iTween.EaseType easeType = iTween.EaseType.easeInOutQuad;
		#endregion
		#region Properties
		protected abstract object From { get; }

		protected abstract object Target { get; }
		#endregion

		#region Protected methods
		protected abstract void SetFrom();

		protected abstract void SetTarget();
		#endregion
		#endregion

		#region Public stuff
		#region Protected properties
		/// <summary>
		/// Written without events or side effects; Reset and the public property both use it.
		/// </summary>
		protected AnimationStateEnum AnimationStateSilent { get; set; }
		#endregion

		#region Methods
		protected virtual void Awake()
		{
			animationTime = defaultAnimationTime;

			// Reset is virtual, so handlers that an override attaches are set up here during
			// Awake.
			Reset();
		}
		#endregion

		#region Events
		private event Action animationStarted;
		public event Action AnimationStarted
		{
			add { animationStarted += value; }
			remove { animationStarted -= value; }
		}

		private event Action animationFinished;
		public event Action AnimationFinished
		{
			add { animationFinished += value; }
			remove { animationFinished -= value; }
		}

		private event Action<AnimationStateEnum, AnimationStateEnum> animationStateWasChanged;
		public event Action<AnimationStateEnum, AnimationStateEnum> AnimationStateWasChanged
		{
			add { animationStateWasChanged += value; }
			remove { animationStateWasChanged -= value; }
		}
		#endregion
		#region Properties
		public AnimationStateEnum AnimationState
		{
			get { return AnimationStateSilent; }
			set
			{
				// A second ReadyToStart before the tween starts is ignored by this check.
				if (AnimationStateSilent == value) {
					return;
				}

				if (value == AnimationStateEnum.ReadyToStart)
				{
					// AbortAnimation ends a running tween through AnimationEnd, which sets Idle
					// via this setter. The old state captured below is therefore Idle, not
					// InProgress.
					AbortAnimation();
				}

				var oldState = AnimationStateSilent;
				AnimationStateSilent = value;

				if (animationStateWasChanged != null)
				{
					animationStateWasChanged(oldState, AnimationStateSilent);
				}

				if (AnimationStateSilent == AnimationStateEnum.ReadyToStart)
				{
					// Animate runs after the event, so listeners see ReadyToStart before any start
					// callback.
					Animate();
				}
			}
		}

		public bool IsInTheProcessOfAnimation { get { return AnimationStateSilent == AnimationStateEnum.InProgress; } }
		#endregion

		#region Public methods
		public virtual void Reset()
		{
			// Written silently, with no state event. All subscribers are cleared, so callers must
			// subscribe again after each Reset.
			AnimationStateSilent = AnimationStateEnum.Idle;

			animationStarted = null;
			animationFinished = null;
			animationStateWasChanged = null;
		}
		#endregion

		#region Protected methods
		protected virtual void Animate()
		{
			// Unity's overloaded equality makes this true for a destroyed component, so a late
			// start on a destroyed object does nothing.
			if (this == null)
			{
				return;
			}

			// For example, an animationTime of 0 calls AnimationStart then AnimationEnd
			// synchronously with no tween.
			if (Mathf.Approximately(animationTime, 0f))
			{
				AnimationStart();
				AnimationEnd();

				return;
			}

			iTween.ValueTo(gameObject, AnimationArguments);
		}

		protected virtual void AnimationStart()
		{
			SetFrom();

			AnimationState = AnimationStateEnum.InProgress;

			if (animationStarted != null)
			{
				animationStarted();
			}
		}

		protected virtual void AnimationEnd()
		{
			SetTarget();

			AnimationState = AnimationStateEnum.Idle;

			if (animationFinished != null)
			{
				animationFinished();
			}
		}

		/// <summary>
		/// Returns whether an animation was running. A stopped tween still ends through
		/// AnimationEnd, so SetTarget applies the final value and the finish event fires.
		/// </summary>
		protected virtual bool AbortAnimation()
		{
			if (!IsInTheProcessOfAnimation)
			{
				return false;
			}

			iTween.Stop(gameObject);
			AnimationEnd();

			return true;
		}

		/// <summary>
		/// ignoretimescale keeps the animation running when Time.timeScale is 0.
		/// </summary>
		protected virtual System.Collections.Hashtable AnimationArguments
		{
			get
			{
				var args = new object[]{
					"from", From,
					"to", Target,
					"time", animationTime,
					"ignoretimescale", true,
					"onstart", onAnimationStartName,
					"onUpdate", onUpdateName,
					"oncomplete", onAnimationEndName,
					"easetype", easeType,
					"loopType", loopType
				};

				return iTween.Hash(args);
			}
		}
		#endregion
		#endregion
	}
}
