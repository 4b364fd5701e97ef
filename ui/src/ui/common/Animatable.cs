using System;
using System.ComponentModel;
using application.logic;
using aux;
using iGUI;
using UnityEngine;

namespace ui.common
{
	/// <summary>
	/// Base for elements that animate between an original and a target state through iTween.
	/// </summary>
	[RequireComponent(typeof(iGUIElement))]
	public abstract class Animatable : MonoBehaviour
	{
		#region Properties

		protected string onAnimationStartName = "AnimationStart";
		protected string onUpdateName;
		protected string onAnimationEndName = "AnimationEnd";
		/// <summary>
		/// Seconds, defaulting to 0.25.
		/// </summary>
		protected float animationTime = defaultAnimationTime;
		protected iTweeniGUI.EaseType easeType = iTweeniGUI.EaseType.easeInOutQuad;
		protected const float defaultAnimationTime = 0.25f;
		#endregion

		#region Accessors
		/// <summary>
		/// Gets a value indicating whether this instance is in the process of animation.
		/// </summary>
		/// <value><c>true</c> if this instance is in the process of animation; otherwise, <c>false</c>.</value>
		public bool IsInTheProcessOfAnimation { get; private set; }
		public virtual bool Visible 
		{ 
			get { return Holder.enabled;}
			set 
			{ 
				if (Holder.enabled == value)
					return;
				Holder.setEnabled(value);
			}
		}
		/// <summary>
		/// Determines if holder visible if <see cref="OriginalState"/> = <c>false</c>.
		/// </summary>
		/// <value><c>true</c> if visible; otherwise, <c>false</c>.</value>
		protected virtual bool HideInOriginalState
		{
			// Default true: the holder is hidden whenever the element rests in its original state.
			get { return true;}
		}

		/// <summary>
		/// Gets the holder.
		/// </summary>
		/// <value>The holder.</value>
		public iGUIElement Holder{ get; protected set;}

		/// <summary>
		/// The original not animated element state.
		/// True if holder visible on the screen while element is not in the 
		/// animation process.
		/// False - else.
		/// </summary>
		[DefaultValue(false)]
		protected virtual bool _originalState { get; set; }

		public bool OriginalState {
			get
			{ 
				return _originalState;
			}
			set
			{ 
				if (_originalState == value)
					return;
				// Finishes the running animation first so the new one starts from the settled end
				// position.
				if (IsInTheProcessOfAnimation)
				{
					iTweeniGUI.Stop(gameObject);
					AnimationEnd ();
				}
				_originalState = value;
				Animate ();

				if (OriginalStateChanged != null)
					OriginalStateChanged (_originalState);
			}
		}

		#endregion

		#region Callbacks

		public event Action<bool> OriginalStateChanged;
		public event Action<bool> AnimationStarted;
		public event Action<bool> AnimationFinished;

		#endregion

		#region Public Methods

		public virtual void Reset()
		{
			// Clears all subscribers; callers must resubscribe after Reset.
			_originalState = true;
			IsInTheProcessOfAnimation = false;
			AnimationStarted = null;
			AnimationFinished = null;
			OriginalStateChanged = null;
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Animate.
		/// </summary>
		protected virtual void Animate()
		{
			// Unity's null check, since Animate can be reached after the object is destroyed.
			if(this == null) return;
			iTweeniGUI.ValueTo(gameObject,AnimationArguments);
		}
		/// <summary>
		/// Animation started.
		/// </summary>
		protected virtual void AnimationStart()
		{
			SetFrom();
			IsInTheProcessOfAnimation = true;
			if (HideInOriginalState)
				Visible = true;
			if (AnimationStarted!=null)
				AnimationStarted(OriginalState);
		}

		/// <summary>
		/// Animation ended.
		/// </summary>
		protected virtual void AnimationEnd()
		{
			SetTarget();
			IsInTheProcessOfAnimation = false;
			// The holder hides only when the animation has returned to the original state.
			if (HideInOriginalState && OriginalState)
				Visible = false;
			if (AnimationFinished!=null)
				AnimationFinished(OriginalState);
		}

		protected virtual void AbortAnimation()
		{
			if (!IsInTheProcessOfAnimation)
				return;
			iTweeniGUI.Stop(gameObject);
			IsInTheProcessOfAnimation = false;
			// An aborted run ends in the state it started from, so the flag is flipped back before
			// snapping to the target.
			_originalState = !_originalState;
			if (HideInOriginalState && OriginalState)
				Visible = false;
			SetTarget();
		}

		#endregion

		#region Events Handler

		protected abstract void ProcessStateChanging(ScreensEnum from, ScreensEnum to);

		#endregion

		#region Service property

		protected abstract object From { get;}
		protected abstract object Target{ get;}

		/// <summary>
		/// Set operation to 'off' position.
		/// </summary>
		protected abstract void SetFrom();
		/// <summary>
		/// Set operation to 'on' position.
		/// </summary>
		protected abstract void SetTarget();
		#endregion

		#region Methods
		protected virtual void Awake()
		{
			Holder = GetComponent<iGUIElement>();
			// The starting state is read from the current visibility: hidden means original.
			if (HideInOriginalState)
				_originalState = !Visible;
		}

		protected virtual void OnEnable()
		{
			Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
		}

		protected virtual void OnDisable()
		{
			if(Singleton<FeaturesController>.Instance!=null)
				Singleton<FeaturesController>.Instance.CurrentStateChanged -= ProcessStateChanging;
		}
		#endregion

		#region Animation Engine
		protected virtual System.Collections.Hashtable AnimationArguments 
		{ 
			get
			{
				// The start and complete names are method names iTween calls on this GameObject by
				// message.
				return iTweeniGUI.Hash(
					"from",From,
					"to",Target, 
					"time",animationTime,
					"ignoretimescale",true,
					"onstart",onAnimationStartName,
					"onUpdate",onUpdateName,
					"oncomplete",onAnimationEndName, 
					"easetype",easeType);
			}
		}
		#endregion
	}
}
