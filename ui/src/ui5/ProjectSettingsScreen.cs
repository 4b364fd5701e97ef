/*
 * The container screen for the project settings tabs. It shows the loaded project's title, a busy
 * indicator and a close button, and passes its appear and disappear animation stages on to the
 * tabs. The selected tab id is saved to PlayerPrefs on each change and restored in Start, which
 * also minimizes the screen. Each minimize resets the tabs. A panel can be moved into the modality
 * placeholder and is returned to its earlier parent when replaced or cleared.
 */
using application.logic;
using UnityEngine;
using UnityEngine.UI;
using ralveto;
using aux;

namespace ui5
{
    public class ProjectSettingsScreen : Screen5
    {
        [SerializeField]
        private Button close;
        [SerializeField]
        private Text projectTitleElement;
        [SerializeField]
        private RawImageAnimation indicator;
        [SerializeField]
        private AnimatedTabs tabs;
        [SerializeField]
        private RectTransform _modalityPlaceHolder;

        private const string ActiveProjectSettingsTabKey = "ActiveProjectSettingsTabKey";

        private Transform _modalityPanelOriginalParent;
        private RectTransform _modalityPanel;

        private bool _isBackgroundTaskInProgress;

        [SerializeField]
        private CanvasGroup screenCanvasGroup;

        public RectTransform ModalityPanel
        {
            get
            {
                return _modalityPanel;
            }
            set
            {
                if( _modalityPanel == value ) return;
                if( _modalityPanel != null )
                {
                    // The previous panel goes back to the parent it had before the move. Passing
                    // false keeps its local layout instead of its world position.
                    _modalityPanel.SetParent( _modalityPanelOriginalParent, false );
                }
                _modalityPanel = value;
                if( _modalityPanel != null )
                {
                    // The parent is recorded before reparenting. Assigning null only returns the
                    // current panel.
                    _modalityPanelOriginalParent = _modalityPanel.parent;
                    _modalityPanel.SetParent( _modalityPlaceHolder, false );
                }
            }
        }

        public AnimatedTabs Tabs
        {
            get { return tabs; }
        }

        public bool IsBackgroundTaskInProgress
        {
            get
            {
                return _isBackgroundTaskInProgress;
            }
            set
            {
                // Only a real change plays or stops the indicator.
                if( _isBackgroundTaskInProgress == value ) return;
                _isBackgroundTaskInProgress = value;
                RefreshIndicator();
            }
        }
        
        public bool IsInteractable
        {
            get
            {
                return screenCanvasGroup.interactable;
            }
            set
            {
                if( IsInteractable == value ) return;
                screenCanvasGroup.interactable = value;
            }
        }

        protected override void Awake()
        {
            base.Awake();

            Tabs.SelectedTabIdWasSet += delegate (int from, int to)
            {
                PlayerPrefs.SetInt(ActiveProjectSettingsTabKey, to);
            };

            close.onClick.AddListener( delegate
            {
                // Close does not minimize the screen here; it only reverts the features controller
                // state.
                Singleton<FeaturesController>.Instance.RevertState();
            } );

            this.AnimationStarted += delegate
            {
                // When appearing, the tabs get WillAppear and the indicator is refreshed as the
                // animation starts. When disappearing, the tabs get WillDisappear now and
                // DidDisappear once the animation finishes.
                if( !Minimized )
                {
                    this.tabs.WillAppear();
                    this.RefreshIndicator();
                }
                else
                {
                    this.tabs.WillDisappear();
                }
            };
            this.AnimationFinished += delegate
            {
                if( !Minimized )
                {
                    this.tabs.DidAppear();
                }
                else
                {
                    this.tabs.DidDisappear();
                    this.RefreshIndicator();
                }
            };

            this.MinimizedWasChanged += delegate( bool minimized )
            {
                if( minimized ) Tabs.Reset();
            };
        }

        protected override void Start()
        {
            base.Start();

            LoadedProject.OnProjectWasChanged += RefreshTitle;
            LoadedProject.OnProjectPropertiesWereChanged += RefreshTitle;

            // Starts minimized. The saved tab id, or 0 if none was saved, is restored through
            // SelectedTabIdSilence.
            Minimized = true;
            Tabs.SelectedTabIdSilence = PlayerPrefs.GetInt( ActiveProjectSettingsTabKey, 0 );
        }

        protected override void ProcessStateChanging( ScreensEnum from, ScreensEnum to )
        {
            //nothing
        }

        private void RefreshIndicator()
        {
            if( IsBackgroundTaskInProgress )
            {
                indicator.Play();
            }
            else
            {
                indicator.Stop();
            }
        }

        private void RefreshTitle( Project project )
        {
            // A null project shows an empty title.
            projectTitleElement.text = ( project == null ) ? string.Empty : project.Title;
        }
    }
}
