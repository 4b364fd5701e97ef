/*
 * Adds the RectTransform and parent Canvas to the base animation. Pixel-perfect rendering is
 * switched off while an animation runs and back on when it ends, through handlers re-added after
 * each Reset.
 */
using UnityEngine;

namespace ui5
{
	[RequireComponent(typeof(RectTransform))]
	public abstract class AnimatableElement : Animatable5
	{
		public RectTransform Element { get; protected set; }
		public Canvas Canvas { get; protected set; }

		protected bool PixelPerfect { set
		{
			if (!Canvas.isRootCanvas)
			{
				Canvas.overridePixelPerfect = true;
			}

			Canvas.pixelPerfect = value; } }

		protected override void Awake()
		{
			base.Awake();

			Element = transform as RectTransform;
			Canvas = GetComponentInParent<Canvas>();
		}

		public override void Reset()
		{
			base.Reset();

			AnimationStarted += DisablePixelPerfect;
			AnimationFinished += EnablePixelPerfect;
		}

		protected virtual void EnablePixelPerfect()
		{
			PixelPerfect = true;
		}

		protected virtual void DisablePixelPerfect()
		{
			PixelPerfect = false;
		}
	}
}
