/*
 * Positions the notification stack so its bottom sits on the bottom panel's top edge, or on the
 * screen bottom when that panel is missing or minimized. Setting Height to a new value triggers an
 * animation toward the target position. The holder snaps to the target y at start and on every
 * resolution change. Screen-state changes decide whether the holder is shown.
 */
using UnityEngine;
using System;
using aux;
using application.logic;
using ui.common;
using ui.screens;

namespace notifications {
    public sealed class NotificationHolder: Animatable {
        private float _height;
        private Vector2 previousPosition;

        private float BottomPanelHeight
        {
            get
            {
                if(Singleton<BottomPanel>.Instance == null || Singleton<BottomPanel>.Instance.Minimized)
                    return 0;
                
                // The extra 1 leaves a one-unit gap above the panel.
                return Singleton<BottomPanel>.Instance.Holder.rect.height + 1;
            }
        }

        private float VisibleYMin { get { return UnityHelpers.ui3ScreenHeight - BottomPanelHeight; } }

        public float Height { 

            get {
                return _height;
            }
			
            set {
                // Nearly equal heights are ignored, so re-setting the same value does not restart
                // the animation.
                if (Mathf.Approximately(_height, value))
                    return;

                _height = value;
                Animate ();
            }
        }

        void OnBottomPanelVisibiltyChanged(bool isBottomPanelVisible){
            
        }        

        protected override void Awake ()
        {
            base.Awake ();
            // This string names updateHolderPosition below, so the two must stay in step.
            onUpdateName = "updateHolderPosition";
        }

        public void updateHolderPosition(Vector2 position) {
            // The holder moves by the change since the last call. The offset from baseRect is then
            // stored as the next reference point.
            Holder.updatePositionDiff(position - previousPosition, false);
            previousPosition = Holder.rect.position - Holder.baseRect.position;
        }

        void Start(){
            Events.Subscribe<ResolutionChange> (OnResolutionChange);

            Singleton<BottomPanel>.Instance.OriginalStateChanged += OnBottomPanelVisibiltyChanged;

            Holder.setY (TargetPosition.y);
        }

        void OnResolutionChange (ResolutionChange eventobject)
        {
            Holder.setY (TargetPosition.y);
        }

        protected override void ProcessStateChanging (ScreensEnum from, ScreensEnum to)
        {
            // Switching to a message box or modal box leaves the holder's visibility as it was.
            if(to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX) return;

			bool setVisible = to == ScreensEnum.SCENE_SCREEN
				|| to == ScreensEnum.RULER_SCREEN
				|| to == ScreensEnum.SECTION_CUT
				|| to == ScreensEnum.MAP_SCREEN;			
            Holder.setEnabled(setVisible);
            
        }

        Vector2 FromPosition { get { return Holder.rect.position; } }

        /// <summary>
        /// X is kept, and y is placed so the stack ends at the visible bottom. Example: a screen
        /// height of 1080 and a 99-high bottom panel give 980, and with a Height of 150 the target
        /// y is 830.
        /// </summary>
        Vector2 TargetPosition {get {return new Vector2 (Holder.rect.x, VisibleYMin - Height);} }

        protected override object From { get { return FromPosition; } }

        protected override object Target { get { return TargetPosition; } }

        protected override void SetFrom ()
        {
            Holder.setY (FromPosition.y);
            // Resetting the reference offset here keeps the first updateHolderPosition step from
            // reusing a stale offset.
            previousPosition = Holder.rect.position - Holder.baseRect.position;
        }

        protected override void SetTarget ()
        {
            Holder.setY (TargetPosition.y);
        }
    }
    
}
