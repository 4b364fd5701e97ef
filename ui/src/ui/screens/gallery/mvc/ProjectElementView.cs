/*
 * Draws one project tile in the gallery and turns clicks on its status button and edit-menu areas
 * into public events. Refresh takes the gallery visual state and the project state flags and sets
 * the status button style, the holder state, and which edit controls are visible. Menu mode wins
 * over edit mode, and edit mode wins over normal mode. Reset clears every event subscriber and
 * hides the edit container, so nothing from an earlier binding carries over. Both delete areas
 * raise the same delete event.
 */
using System;
using UnityEngine;
using iGUI;
using ui.common;
using ralveto;

namespace ui.screens.gallery.mvc
{
    /// <summary>
    /// 
    /// we have 4 states of element:
    /// 1. normal
    /// 2. highlighted
    /// 3. loaded
    /// 4. update available
    /// 
    /// and 1 of 2 additional modes:
    /// 1. edit
    /// 2. menu
    /// 
    /// when element is off-top, it can be in any state
    /// 
    /// when element is on-top, he can be in (normal, loaded) or (highlighted, loaded) or (menu) states
    /// 
    ///   (normal, loaded)     / \    (highlighted, loaded)
    ///        ||              / \         ||
    ///        ||             / | \        ||
    ///       1.1            /  |  \      2.1
    ///                     /  1.2  \
    ///
    /// 1.1 - mouse leaves the screen
    /// 1.2 - mouse returns to the screen
    /// 2.1 - mouse leaves the element
    /// 
    /// </summary>
    public sealed class ProjectElementView : GalleryElementView
    {
        [SerializeField]
        private MultistateButton statusElement;

        [SerializeField]
        private Area editContainer;
        [SerializeField]
        private Area readonlyElement;
        [SerializeField]
        private Area editButton;
        [SerializeField]
        private Area editMenu;
        [SerializeField]
        private Area deleteElement;
        [SerializeField]
        private Area deleteFromCloudElement;
        [SerializeField]
        private Area clearCacheElement;
        [SerializeField]
        private Area unsubscribeElement;
        [SerializeField]
        private Area loadCacheElement;
        [SerializeField]
        private Area duplicateElement;

        protected override void Awake()
        {
            base.Awake();

            // Each handler checks for null because Reset may have left the event with no
            // subscribers.
            statusElement.clickCallback += () =>
                {
                    if(OnStatusWasClicked != null)
                    {
                        OnStatusWasClicked();
                    }
                };

            editButton.clickCallback += () =>
                {
                    if(OnEditWasClicked != null)
                    {
                        OnEditWasClicked();
                    }
                };

            deleteElement.clickCallback += () =>
            {
                if (OnDeleteWasClicked != null)
                {
                    OnDeleteWasClicked();
                }
            };

            // Raises the same event as the local delete area. The two are never shown together,
            // because Refresh enables them for non-cloud and cloud projects respectively.
            deleteFromCloudElement.clickCallback += () =>
            {
                if (OnDeleteWasClicked != null)
                {
                    OnDeleteWasClicked();
                }
            };

            clearCacheElement.clickCallback += () =>
            {
                if (OnClearCacheWasClicked != null)
                {
                    OnClearCacheWasClicked();
                }
            };

            unsubscribeElement.clickCallback += () =>
            {
                if (OnUnsubscribeWasClicked != null)
                {
                    OnUnsubscribeWasClicked();
                }
            };

            loadCacheElement.clickCallback += () =>
            {
                if (OnLoadCasheWasClicked != null)
                {
                    OnLoadCasheWasClicked();
                }
            };

            duplicateElement.clickCallback += () =>
            {
                if (OnDuplicateWasClicked != null)
                {
                    OnDuplicateWasClicked();
                }
            };

            //when edit element is clicked we do nothing
            editContainer.clickCallback += () => { };
        }

        public override void Reset()
        {
            base.Reset();

            //reset to initial state
            editContainer.setEnabled(false);
            statusElement.CurrentState = 0;

            // Dropping all subscribers means handlers attached for an earlier project stop firing
            // once the view is reset.
            OnStatusWasClicked = null;
            OnEditWasClicked = null;
            OnDeleteWasClicked = null;
            OnClearCacheWasClicked = null;
            OnUnsubscribeWasClicked = null;
            OnLoadCasheWasClicked = null;
            OnDuplicateWasClicked = null;
        }

        private void ActivateNormalMode()
        {
            editContainer.setEnabled(false);
        }

        /// <summary>
        /// Refresh passes haveOptions into cantEdit. When it is true, the edit button shows and the
        /// read-only marker hides; when false, it is the other way round. The menu is always hidden
        /// in this mode.
        /// </summary>
        private void ActivateEditMode( bool cantEdit )
        {
            editMenu.enabled = false;
            readonlyElement.enabled = !cantEdit;
            editButton.enabled = cantEdit;

            editContainer.setEnabled(true);
        }

        /// <summary>
        /// Shows the menu instead of the edit button and read-only marker, with each entry enabled
        /// by its own flag; canExport controls the duplicate entry.
        /// </summary>
        private void ActivateEditModeMenu(bool canDelete, 
            bool canClearCache, bool canUnsubscribe, 
            bool canLoadCache, bool canDeleteFromCloud, bool canExport )
        {
            editMenu.enabled = true;
            readonlyElement.enabled = false;
            editButton.enabled = false;



            deleteElement.setEnabled(canDelete);

            deleteFromCloudElement.setEnabled(canDeleteFromCloud);

            clearCacheElement.setEnabled(canClearCache);

            unsubscribeElement.setEnabled(canUnsubscribe);

            loadCacheElement.setEnabled(canLoadCache);

            duplicateElement.setEnabled(canExport);

            editContainer.setEnabled(true);
        }

        public event Action OnStatusWasClicked;
        public event Action OnEditWasClicked;
        public event Action OnDeleteWasClicked;
        public event Action OnClearCacheWasClicked;
        public event Action OnUnsubscribeWasClicked;
        public event Action OnLoadCasheWasClicked;
        public event Action OnDuplicateWasClicked;

        /// <summary>
        /// state2 is a flag set tested with Has. A Loaded project sets the holder to state 2, and
        /// this method never sets the holder back.
        /// </summary>
        public void Refresh(GalleryElementModel.VisualStateEnum state1, ProjectElementModel.ProjectElementStateEnum state2)
        {
            if ( state2.Has( ProjectElementModel.ProjectElementStateEnum.Loaded) )
                Holder.CurrentState = 2;

            // The status button is blocked unless an update is available.
            statusElement.Blocked = !state2.Has(ProjectElementModel.ProjectElementStateEnum.UpdateAvailable);
            statusElement.CurrentState = StatusStyleState(state1, state2);

            if (state2.Has(ProjectElementModel.ProjectElementStateEnum.Menu))
            {
                bool notLoaded = !state2.Has(ProjectElementModel.ProjectElementStateEnum.Loaded);

                bool canBeLoadedFromCache = state2.Has(ProjectElementModel.ProjectElementStateEnum.LoadCache);
                // Deletable splits on Cloud: a non-cloud project gets the plain delete entry and a
                // cloud one gets delete-from-cloud. For Deletable with Cloud and not Loaded,
                // canDelete is false and canDeleteAndCloud is true.
                bool canDelete = notLoaded && state2.Has(ProjectElementModel.ProjectElementStateEnum.Deletable) && !state2.Has(ProjectElementModel.ProjectElementStateEnum.Cloud);
                bool canDeleteAndCloud = notLoaded && state2.Has(ProjectElementModel.ProjectElementStateEnum.Deletable) && state2.Has(ProjectElementModel.ProjectElementStateEnum.Cloud);


                bool canClearCache = notLoaded && state2.Has(ProjectElementModel.ProjectElementStateEnum.ClearCachable);
                bool canUnsubscribe = notLoaded && state2.Has(ProjectElementModel.ProjectElementStateEnum.Unsubscribable);
                bool canDuplicate = notLoaded && state2.Has(ProjectElementModel.ProjectElementStateEnum.Duplicatable);

                // Every flag is ANDed with notLoaded, so a loaded project's menu shows no entries.
                ActivateEditModeMenu(notLoaded && canDelete, notLoaded && canClearCache, notLoaded && canUnsubscribe, notLoaded && canBeLoadedFromCache, 
                    notLoaded && canDeleteAndCloud, notLoaded && canDuplicate);
            }
            else if (state2.Has(ProjectElementModel.ProjectElementStateEnum.Edit))
            {
                // Duplicatable is not among the flags counted as options here, unlike in the menu.
                bool haveOptions = state2.Has(ProjectElementModel.ProjectElementStateEnum.Deletable) ||
                                   state2.Has(ProjectElementModel.ProjectElementStateEnum.ClearCachable) ||
                                   state2.Has(ProjectElementModel.ProjectElementStateEnum.Unsubscribable) ||
                                   state2.Has(ProjectElementModel.ProjectElementStateEnum.LoadCache);

                // A loaded project never has options, so it always gets the read-only marker.
                haveOptions &= !state2.Has(ProjectElementModel.ProjectElementStateEnum.Loaded);

                ActivateEditMode(haveOptions);
            }
            else
            {
                ActivateNormalMode();
            }
        }

        public void RefreshTooltip(string tooltip)
        {
            Holder.Tooltip = tooltip;
        }

        public void RefreshStatus( string value )
        {
            statusElement.Title = value;
        }

        /// <summary>
        /// Priority is UpdateAvailable (3), then Loaded (2), then Highlighted (1), else 0. For
        /// example, Loaded together with UpdateAvailable gives 3.
        /// </summary>
        private static int StatusStyleState(GalleryElementModel.VisualStateEnum state1, ProjectElementModel.ProjectElementStateEnum state2)
        {
            if (state2.Has(ProjectElementModel.ProjectElementStateEnum.UpdateAvailable))
                return 3;

            if (state2.Has(ProjectElementModel.ProjectElementStateEnum.Loaded))
                return 2;

            if (state1.Has(GalleryElementModel.VisualStateEnum.Highlighted))
                return 1;

            return 0;
        }
    }
}
