/*
 * Shifts a chosen iGUI element vertically so a point of interest stays visible above the
 * touch-screen keyboard. It animates between a rest offset and a corrected offset through the
 * Animatable base. Callers pick TargetElement, which falls back to Holder, may supply the keyboard
 * height as text, and then set PointInCenter, which computes correctedPosition clamped by the
 * bottom panel and keyboard heights. Corrected, the inverse of OriginalState, decides whether the
 * animation runs toward the corrected offset or the rest offset. animateTargetElement applies each
 * animated step as a position difference.
 */
using System;
using UnityEngine;
using application.logic;
using aux;
using iGUI;

namespace ui
{
    [RequireComponent(typeof(iGUIRoot))]
    sealed public class iOSLayoutCorrector : ui.common.Animatable
    {
        [SerializeField]
        public bool debug;

        [NonSerialized]
        private iGUIElement _targetElement;
        private Vector2 previousPosition;
        private Vector2 correctedPosition;
        private Vector2 originalPosition = Vector2.zero;

        public event Action<iGUIElement> OnTargetChanged;

        [NonSerialized]
        Vector2 initialPositionOfTargetElement = Vector2.zero;
        [NonSerialized]
        Vector2 initialPositionOfTargetElementRelative = Vector2.zero;

        protected override void Awake()
        {
            base.Awake();
            // Runs only in the iPhone player, unless debug is set.
            enabled = Application.platform == RuntimePlatform.IPhonePlayer || debug;
            onUpdateName = "animateTargetElement";
            _originalState = true;

            // A finish reported as true clears the target, so TargetElement falls back to Holder.
            AnimationFinished += delegate(bool state)
            {
                if (state)
                    TargetElement = null;
            };
        }

        public iGUIElement TargetElement
        {
            get
            {
                return _targetElement == null? Holder : _targetElement;
            }
            set
            {
                if(_targetElement == value)
                    return;

                // Before switching, the current target, or Holder when none is set, is moved back
                // to the position recorded when it became the target.
                if(TargetElement != null && TargetElement.positionAndSize.position != initialPositionOfTargetElement) {
                    TargetElement.setPosition(initialPositionOfTargetElement);
                }
                
                // A pending correction is dropped without animating, and the stored point is
                // forgotten.
                if (Corrected)
                {
                    _originalState = true;
                    _pointInCenter = float.NegativeInfinity;
                }

                _targetElement = value;
                initialPositionOfTargetElement = _targetElement == null? Vector2.zero : _targetElement.positionAndSize.position;
                // The offset from the base rect becomes the rest position that animations return
                // to.
                initialPositionOfTargetElementRelative = _targetElement == null? Vector2.zero : _targetElement.rect.position - _targetElement.baseRect.position;
                originalPosition = initialPositionOfTargetElementRelative;

                if (OnTargetChanged != null)
                {
                    OnTargetChanged(_targetElement);
                }
            }
        }

        /// <summary>
        /// Accepts the height as text: empty input is ignored, non-numeric input is logged and
        /// ignored, and "400" sets 400.
        /// </summary>
        public void SetTouchScreenKeyboardHeight(string arg)
        {
            if (String.IsNullOrEmpty(arg))
                return;
            int keyboardHeight = 0;
            if (!Int32.TryParse(arg, out keyboardHeight))
            {
                Debug.LogError("Can't parse TouchScreenKeyboardHeight: " + arg);
                return;
            }
            TouchScreenKeyboardHeight = keyboardHeight;
        }

        # region Points in screen linking

        /// <summary>
        /// Serves as the keyboard height until SetTouchScreenKeyboardHeight supplies one.
        /// </summary>
        int _touchScreenKeyboardHeight = 353;

        public int TouchScreenKeyboardHeight
        {
            get { return _touchScreenKeyboardHeight; }
            private set
            {
                if (_touchScreenKeyboardHeight == value)
                    return;

                _touchScreenKeyboardHeight = value;
            }
        }

        /// <summary>
        /// This is the lowest allowed correction: the bottom panel height, or 0 when minimized,
        /// minus the keyboard height. A 100-pixel panel and a 353-pixel keyboard give -253.
        /// </summary>
        float MaxCorrection
        { get {
            float h1 = Singleton<ui.screens.BottomPanel>.Instance.Minimized ? 0 : Singleton<ui.screens.BottomPanel>.Instance.Holder.rect.height;
            return h1 - TouchScreenKeyboardHeight; } }

        float _pointInCenter = float.NegativeInfinity;

        public float PointInCenter
        {
            get
            {
                return _pointInCenter;
            }
            set
            { 
                // For Holder, both the point and the ideal center are measured from its top edge.
                float r0 = TargetElement == Holder ? TargetElement.rect.y : 0;
                float pic = value - r0;
                if (Mathf.Approximately(_pointInCenter, pic))
                    return;
                
                // Worked case with a target other than Holder: screen 1024 and keyboard 353 give
                // an ideal of 335.5. A point at 600 gives correction -264.5, which MaxCorrection
                // -253 clamps to -253. When not corrected, the result is also held at 0 or below.
                float idealCorrection = (UnityHelpers.ui3ScreenHeight - TouchScreenKeyboardHeight) * 0.5f - r0;
                var correction = idealCorrection - pic;
                var basisCorrection = Mathf.Max(correction, MaxCorrection);

                if (!Corrected)
                    basisCorrection = Mathf.Min(basisCorrection, 0);

                // A near-zero shift with no animation running leaves everything, including the
                // stored point, unchanged.
                if (Mathf.Approximately(basisCorrection, 0) && !IsInTheProcessOfAnimation)
                    return;

                _pointInCenter = pic;

                // During an animation the new point is stored, but the running animation is
                // aborted instead of retargeted.
                if (IsInTheProcessOfAnimation)
                {
                    AbortAnimation();
                    return;
                }

                // When already corrected, the current corrected position becomes the new rest
                // position, so the next shift starts from where the element now sits.
                if (Corrected)
                {
                    originalPosition = correctedPosition;
                    _originalState = true;
                }

                // The new y is the target's current offset from its base rect plus the shift; x
                // keeps the rest position's x.
                var r1 = TargetElement.rect.y - TargetElement.baseRect.y;
                var newY = r1 + basisCorrection;
                correctedPosition.Set(originalPosition.x, newY);
            }
        }

        # endregion
 
        void Restore()
        {
            if (float.IsNegativeInfinity(PointInCenter))
            {
                if (!IsInTheProcessOfAnimation)
                    TargetElement = null;
            }
            else
            {
                _pointInCenter = float.NegativeInfinity;
                originalPosition = initialPositionOfTargetElementRelative;
                Corrected = false;
            }
        }

        # region Animation specified

        /// <summary>
        /// Applies only the change since the last frame, then rereads the real offset, so the
        /// animated value is added as a difference rather than assigned.
        /// </summary>
        public void animateTargetElement(Vector2 position)
        {
            TargetElement.updatePositionDiff(position - previousPosition, false);

            previousPosition = TargetElement.rect.position - TargetElement.baseRect.position; 
        }

        protected override bool HideInOriginalState
        {
            get { return false; }
        }

        public bool Corrected
        {
            get { return !OriginalState; }
            set { OriginalState = !value; }
        }

        /// <summary>
        /// Screen state changes are ignored by this corrector.
        /// </summary>
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
        }

        /// <summary>
        /// From and Target swap with Corrected: the animation moves toward correctedPosition when
        /// corrected and back to originalPosition otherwise.
        /// </summary>
        Vector2 FromPosition
        {
            get
            {
                return Corrected ? originalPosition : correctedPosition;
            }
        }

        Vector2 TargetPosition
        {
            get
            {
                return Corrected ? correctedPosition : originalPosition;
            }
        }

        protected override object From
        {
            get { 
                return FromPosition;
            }
        }

        protected override object Target
        {
            get { 
                return TargetPosition;
            }
        }

        /// <summary>
        /// Jumps to the start position and records it, so the first animateTargetElement delta is
        /// measured from there.
        /// </summary>
        protected override void SetFrom()
        {
            TargetElement.setPosition(FromPosition);
            previousPosition = TargetElement.rect.position - TargetElement.baseRect.position; 
        }

        protected override void SetTarget()
        {
            TargetElement.setPosition(TargetPosition);
        }

        void ResetTargetOnFinish(bool state)
        {
            if (state)
                TargetElement = null;
        }

        # endregion
    }
}
