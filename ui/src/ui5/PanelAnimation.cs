/*
 * Base for animations that move Element's anchored position: From and Target box the start and end
 * Vector2 values, and SetFrom and SetTarget snap the element to them.
 */
using iTween5 = iTween;

namespace ui5 {
	public abstract class PanelAnimation : AnimatableElement
	{
		protected PanelAnimation() {
		}

		protected override void Awake() {
			base.Awake();

			// The update callback is named by string, so it must keep matching the public
			// updateHolderPosition method below.
			onUpdateName = "updateHolderPosition";
		}

		protected virtual UnityEngine.Vector2 FromPosition { get; set; }
		protected virtual UnityEngine.Vector2 TargetPosition { get; set; }

		public virtual void updateHolderPosition(UnityEngine.Vector2 position) {
			Element.anchoredPosition = position;
		}

		protected override object From {
			get {
				return FromPosition;
			}
		}

		protected override object Target {
			get {
				return TargetPosition;
			}
		}

		protected override void SetFrom() {
			updateHolderPosition(FromPosition);
		}

		protected override void SetTarget() {
			updateHolderPosition(TargetPosition);
		}
	}
}
