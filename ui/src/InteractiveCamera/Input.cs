/*
 * Base for camera input components. Awake caches the required AdvancedCamera, and Start hooks the
 * features controller's screen-change event. Unity's OnEnable and OnDisable then call the
 * InputSubscribe and InputUnsubscribe hooks, so derived classes attach their input handlers only
 * while the component is enabled.
 */
using application.logic;
using aux;
using UnityEngine;

namespace InteractiveCamera
{
    [RequireComponent(typeof(AdvancedCamera))]
    public abstract class Input : MonoBehaviour
    {
        protected AdvancedCamera advancedCamera;

        protected virtual void Awake()
        {
            advancedCamera = GetComponent<AdvancedCamera>();
        }

        protected virtual void Start()
        {
            Singleton<FeaturesController>.Instance.CurrentStateChanged += OnScreenWasChanged;
        }

        protected virtual void OnDestroy()
        {
            if (Singleton<FeaturesController>.Instance != null )
            {
                Singleton<FeaturesController>.Instance.CurrentStateChanged -= OnScreenWasChanged;
            }
        }

        /// <summary>
        /// Unity runs OnEnable before Start, so on first activation input subscriptions are made
        /// before the screen-change handler is attached.
        /// </summary>
        private void OnEnable()
        {
            InputSubscribe();
        }

        private void OnDisable()
        {
            InputUnsubscribe();
        }

        protected virtual void InputSubscribe(){}
        protected virtual void InputUnsubscribe(){}

        /// <summary>
        /// Derived handlers check this to drop input that arrives while the component is disabled.
        /// </summary>
        protected bool IsActive
        {
            get { return enabled; }
        }

        /// <summary>
        /// The four camera screens enable the component; any other screen disables it, which drops
        /// its input subscriptions.
        /// </summary>
        protected virtual void OnScreenWasChanged(ScreensEnum from, ScreensEnum to)
        {
            switch(to)
            {
                case ScreensEnum.RULER_SCREEN:
                case ScreensEnum.SECTION_CUT:
                case ScreensEnum.SCENE_SCREEN:
                case ScreensEnum.TRACK_RECORDER_SCREEN:
                    enabled = true;
                    break;
                default:
                    enabled = false;
                    break;
            }
        }
    }
}
