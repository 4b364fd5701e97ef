/*
 * Flip-book animation of a RawImage: the inherited tween runs an index from 0 to the last texture,
 * linear and looping, with animationTime set to animationInterval, and setTexture shows the
 * texture at each index. Play and Stop flip Active, which shows or hides the image and starts or
 * aborts the tween.
 */
using UnityEngine.UI;
using UnityEngine;
using iTween5 = iTween;

namespace ui5 {
    [RequireComponent(typeof(RawImage))]
	public sealed class RawImageAnimation : Animatable5
	{
		[SerializeField]
		private Texture2D[] textures;
		[SerializeField]
		private float animationInterval = 3f;
		[SerializeField]
		private bool autoStart;

		private RawImage holder;
		private bool _active;

		public RawImageAnimation() {
		}

		protected override void Awake() {
			base.Awake();

			holder = GetComponent<RawImage>();
			onUpdateName = "setTexture";
			easeType = iTween5.EaseType.linear;
			loopType = iTween5.LoopType.loop;
		}

		void Start() {
			if(autoStart) {
				Play();
			}
		}

		public bool Active { 
			get {
				return _active;
			}
			private set {
				// Repeated Play or Stop calls do nothing.
				if(_active == value) {
					return;
				}
				_active = value;
				holder.enabled = _active;

				if(_active) {
					animationTime = animationInterval;
					AnimationState = AnimationStateEnum.ReadyToStart;
				} else {
					AbortAnimation();
				}
			}
		}

		public void Play() {
			Active = true;
		}

		public void Stop() {
			Active = false;
		}

		private int FromIndex { 
			get {
				return 0;
			}
		}

		private int TargetIndex { 
			get {
				return textures.Length - 1;
			}
		}

		protected override object From {
			get {
				return FromIndex;
			}
		}

		protected override object Target {
			get {
				return TargetIndex; 
			}
		}

		/// <summary>
		/// No snapping to the ends; frames change only through setTexture.
		/// </summary>
		protected override void SetFrom() {
		}

		protected override void SetTarget() {
		}

		private void setTexture(int index) {
			// Indexes past the array end are ignored.
			if(index < textures.Length) {
				holder.texture = textures[index];
			}
		}
	}
}
