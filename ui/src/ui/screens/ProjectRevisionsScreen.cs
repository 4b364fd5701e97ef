/*
 * Shows the revision history of the currently loaded project in a revisions panel, and minimizes
 * or restores itself as the app moves between screens. Two small adapters expose either a gallery
 * ProjectItem or a loaded Project through the same IProjectRevisionContext the panel reads. Show()
 * puts the loaded project into the panel and then switches the features controller to this screen.
 * The switch reaches ProcessStateChanging, which restores the screen, and leaving the screen
 * minimizes it again. The back element asks the features controller to revert to the previous
 * state.
 */
using UnityEngine;
using System;
using static amazon.lib.RevisionControl;
using aux;
using ralveto;
using ui.common;
using ui.screens.revisions;
using application.logic;
using System.Resources;

namespace ui.screens
{
    public sealed class ProjectRevisionsScreen : ui.common.Screen
    {
		[SerializeField]
		private Area backElement;
		
        [SerializeField]
        private Area panelHolder;

        [SerializeField]
        private RevisionsHistoryPanel panel;

        #region ProjectRevisionWrapper
        /// <summary>
        /// Passes every property straight through to the wrapped ProjectItem, including its own
        /// cache validity and cached revision.
        /// </summary>
        private class ProjectRevisionWrapper : IProjectRevisionContext
        {
            private readonly ProjectItem RawData = null;

            public ProjectRevisionWrapper(ProjectItem data) {
                if (data == null) {
                    throw new ArgumentNullException();
                }
                RawData = data;
            }

            public string Id {
                get{ return RawData.Id; }
            }

            public bool IsCloud {
                get{ return RawData.IsCloud; }
            }

            public string Title {
                get{ return RawData.Title; }
            }

            public bool IsCacheValid {
                get{ return RawData.IsValidCache; }
            }

            public string CacheRevision {
                get{ return RawData.CacheRevizion; }
            }

            public ProjectReference Reference {
                get{ return RawData.Reference; }
            }
        }

        private class ProjectWrapper : IProjectRevisionContext
        {
            private readonly Project RawData = null;

            public ProjectWrapper(Project data) {
                if (data == null) {
                    throw new ArgumentNullException();
                }
                RawData = data;
            }

            /// <summary>
            /// A non-empty bucketNameBeforeDetaching wins, so a detached project still reports the
            /// id it had before detaching; otherwise the id comes from ProjectHelper.Id.
            /// </summary>
            public string Id {
                get{ return string.IsNullOrEmpty(RawData.Params.bucketNameBeforeDetaching) ? ProjectHelper.Id(RawData) : RawData.Params.bucketNameBeforeDetaching; }
            }

            /// <summary>
            /// Returns true for a non-local project, and also for a local one that still records a
            /// revision from before detaching.
            /// </summary>
            public bool IsCloud {
                get{ return !RawData.IsLocal || !string.IsNullOrEmpty(RawData.Params.revisionBeforeDetaching); }
            }

            public string Title {
                get{ return RawData.Title; }
            }

            /// <summary>
            /// A loaded project always reports a valid cache, with its current revision as the
            /// cached one.
            /// </summary>
            public bool IsCacheValid {
                get{ return true; }
            }

            public string CacheRevision {
                get{ return RawData.Params.revision; }
            }

            public ProjectReference Reference {
                get{ return RawData.GetProjectReference(); }
            }
        }
        #endregion

        protected override void Awake()
        {
		base.Awake();
	    	_originalState = true;
        }

        protected override void Start()
        {
            base.Start();

            // Hides the panel holder while the screen is minimized and shows it again when
            // restored.
            OriginalStateChanged += delegate(bool minimized) {
                panelHolder.setEnabled(!minimized);
            };

			backElement.clickCallback += () => Singleton<FeaturesController>.Instance.RevertState();
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            // Message and modal boxes only overlay this screen, so they leave both the animation
            // and the minimized state unchanged.
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX )
            {
                return;
            }

            if( to == ScreensEnum.PROJECT_REVISINS_SCREEN )
            {
                // Coming from the progress, gallery or modal screen shows the panel without
                // animation; any other source uses SmallSmooth.
                switch( from )
                {
                    case ScreensEnum.PROGRESS_SCREEN:
                    case ScreensEnum.PROJECTS_GALLERY_SCREEN:
                    case ScreensEnum.MODAL_SCREEN:
                        AnimationType = AnimationEnum.None;
                        break;

                default:
                    AnimationType = AnimationEnum.SmallSmooth;
                        break;
                }
                // Cancels a pending delayed minimize, so it cannot close the screen after it has
                // just been reopened.
                StopAllCoroutines();
                Minimized = false;
            }
            else if( to == ScreensEnum.PROGRESS_SCREEN || to == ScreensEnum.MODAL_SCREEN )
            {
                // For progress and modal screens the minimize waits 0.3 seconds; every other
                // target minimizes at once.
                var action = MinimizeWithDelay(0.3f);
                StartCoroutine(action);
            }
            else
            {
                Minimized = true;
            }
        }

        public void Show() {
            // With no project loaded the screen stays where it is.
            if (LoadedProject.Instance == null) {
                return;
            }

            // The context is set before the state switch, so the panel already holds this project
            // when the screen is restored.
            panel.Context = new ProjectWrapper(LoadedProject.Instance);
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECT_REVISINS_SCREEN;
        }
    }
}
