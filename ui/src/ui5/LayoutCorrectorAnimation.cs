/*
 * Animates a LayoutCorrector's target element between its original and corrected anchored
 * positions. Each time the corrector reports a change of corrected state, the element's current
 * position becomes the start, the corrected or initial position becomes the target, and the
 * animation is marked ready to start. A restore request snaps the element back to its initial
 * position unless an animation is running.
 */
using iTween5=iTween;
using UnityEngine;
using UnityEngine.UI;

namespace ui5 {
    [RequireComponent(typeof(LayoutCorrector))]
	public sealed class LayoutCorrectorAnimation : PanelAnimation
    {
        private LayoutCorrector corrector;
		private Vector2 fromPosition;
		private Vector2 targetPosition;

		protected override void Awake() {
			if ( Debug.isDebugBuild ) {
				LayoutCorrector.CallInDebugModeToPreventLinkerOptimization ();
			}
			
			base.Awake();
			AnimationStateSilent = AnimationStateEnum.Idle;

			corrector = GetComponent<LayoutCorrector>();
			corrector.OnIsLayoutCorrectedWasChanged += corrected => {
				Element = corrector.TargetElement;
				// Starting from the current position means a change during a running move
				// continues from where the element is.
				fromPosition = Element.anchoredPosition;
				targetPosition = corrected ? corrector.AnchoredPosition : corrector.InitialAnchoredPositionOfTargetElement;
				Debug.LogFormat ("************************ correct layut ui5:\n{0}\ncorrected: {1}, change position: {2} => {3}", aux.UnityHelpers.FullName(Element), corrected, fromPosition, targetPosition);
				AnimationState = AnimationStateEnum.ReadyToStart;
			};
			corrector.OnRestorePosition += () => {
				// A running animation owns the position, so a restore during it is ignored.
				if ( corrector.TargetElement == null || IsInTheProcessOfAnimation ) {
					return;
				}
				corrector.TargetElement.anchoredPosition = corrector.InitialAnchoredPositionOfTargetElement;
				Debug.LogFormat ("---------------------- restore layut ui5:\n{0}\n{1}", aux.UnityHelpers.FullName(corrector.TargetElement), corrector.InitialAnchoredPositionOfTargetElement);
			};
		}

		protected override Vector2 FromPosition {
			get {
				return fromPosition;
			}
		}

		protected override Vector2 TargetPosition {
			get {
				return targetPosition;
			}
		}
	}
}
