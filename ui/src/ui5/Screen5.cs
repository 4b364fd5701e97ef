/*
 * Keeps the screen's laid-out anchored position from Awake as its expanded place and derives an
 * off-canvas minimized place from the current AnimationType. Setting Minimized raises
 * MinimizedWasChanged and arms the PanelAnimation base, whose FromPosition and TargetPosition swap
 * with the minimized flag. The screen's own Canvas, if it has one, is turned on when a move starts
 * and kept on afterwards only when the screen ends expanded. The ProcessStateChanging handler is
 * subscribed in Awake and removed in OnDestroy.
 */
using System;
using System.Collections;
using application.logic;
using aux;
using UnityEngine;

namespace ui5
{
	/// <summary>
	/// Generalized uGUI screen: slides between its place in the layout and a place off the canvas
	/// (by AnimationType) when Minimized changes, and decides in ProcessStateChanging, on each change
	/// of the features state, whether to show itself.
	/// </summary>
	public abstract class Screen5 : PanelAnimation
	{
		public enum AnimationEnum
		{
			NONE,
			FROM_BOTTOM,
			FROM_TOP,
			FROM_LEFT,
			FROM_RIGHT
		}

		[SerializeField]
		private AnimationEnum initialAnimationType = AnimationEnum.FROM_BOTTOM;

		/// <summary>The scene holds its screens hidden; each one shows itself when the features state reaches it.</summary>
		private bool minimized = true;
		private Vector2 expandedPosition;
		private Canvas ownCanvas;

		public event Action<bool> MinimizedWasChanged;

		protected AnimationEnum InitialAnimationType
		{
			get { return initialAnimationType; }
		}

		protected AnimationEnum AnimationType { get; set; }

		public bool Minimized
		{
			get { return minimized; }
			set
			{
				if (minimized == value)
					return;
				minimized = value;
				if (MinimizedWasChanged != null)
					MinimizedWasChanged(minimized);
				// NONE gives a zero animation time, so the move completes without a visible slide.
				animationTime = AnimationType == AnimationEnum.NONE ? 0f : defaultAnimationTime;
				AnimationState = AnimationStateEnum.ReadyToStart;
			}
		}

		public bool Visible
		{
			// A screen that is sliding out still counts as visible until its animation ends.
			get { return !minimized || IsInTheProcessOfAnimation; }
		}

		protected override void Awake()
		{
			base.Awake();
			AnimationType = initialAnimationType;
			ownCanvas = GetComponent<Canvas>();
			if (ownCanvas != null)
				ownCanvas.enabled = false;
			// Captured once, so changes to anchoredPosition after Awake are not followed.
			expandedPosition = Element.anchoredPosition;
			Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
		}

		protected virtual void Start()
		{
		}

		protected virtual void OnDestroy()
		{
			var features = Singleton<FeaturesController>.Instance;
			if (features != null)
				features.CurrentStateChanged -= ProcessStateChanging;
		}

		protected abstract void ProcessStateChanging(ScreensEnum from, ScreensEnum to);

		/// <summary>
		/// Minimizes the screen without animation after the given delay.
		/// </summary>
		protected IEnumerator MinimizeWithDelay(float delay)
		{
			yield return new WaitForSeconds(delay);
			// NONE is swapped in only so the setter picks a zero time, then the configured
			// direction is restored. If the screen is already minimized, the setter returns early
			// and nothing moves.
			var type = AnimationType;
			AnimationType = AnimationEnum.NONE;
			Minimized = true;
			AnimationType = type;
		}

		protected override Vector2 FromPosition
		{
			get { return minimized ? expandedPosition : MinimizedPosition; }
		}

		protected override Vector2 TargetPosition
		{
			get { return minimized ? MinimizedPosition : expandedPosition; }
		}

		private Vector2 MinimizedPosition
		{
			get
			{
				// With a canvas, FROM_BOTTOM, an expanded position of (0,0) and a canvas height of
				// 1080, the result is (0,-1080), one full height below.
				var area = Canvas == null ? Element.rect : ((RectTransform)Canvas.transform).rect;
				switch (AnimationType)
				{
					case AnimationEnum.FROM_BOTTOM: return new Vector2(expandedPosition.x, expandedPosition.y - area.height);
					case AnimationEnum.FROM_TOP: return new Vector2(expandedPosition.x, expandedPosition.y + area.height);
					case AnimationEnum.FROM_LEFT: return new Vector2(expandedPosition.x - area.width, expandedPosition.y);
					case AnimationEnum.FROM_RIGHT: return new Vector2(expandedPosition.x + area.width, expandedPosition.y);
					// NONE lands here and uses the FROM_BOTTOM offset, but its move takes no time.
					default: return new Vector2(expandedPosition.x, expandedPosition.y - area.height);
				}
			}
		}

		protected override void AnimationStart()
		{
			// Enabled before the move so the screen is drawn while it slides in or out.
			if (ownCanvas != null)
				ownCanvas.enabled = true;
			base.AnimationStart();
		}

		protected override void AnimationEnd()
		{
			base.AnimationEnd();
			if (ownCanvas != null)
				ownCanvas.enabled = !minimized;
		}
	}
}
