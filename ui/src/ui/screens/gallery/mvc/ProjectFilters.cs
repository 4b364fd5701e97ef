/*
 * Filters gallery projects by the storage category chosen in a combo box. A selection goes through
 * the StorageFiler setter, which saves the choice to PlayerPrefs, syncs the combo, and then tells
 * the gallery to filter again. MatchFilter then decides each element from the current category.
 * While the category is Active, matching a cloud project also hides its detached local copies.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using amazon.lib;
using ui.common;
using aux;

namespace ui.screens.gallery.mvc
{
	public sealed class ProjectFilters : GalleryFilters
	{
        /// <summary>
        /// The numbers match the combo item ids; None (-1) stands for no selection.
        /// </summary>
        enum StorageFilerEnum
        {
            None	    = -1,
            Active		= 0,
            Cloud		= 1,
            Local		= 2,
            Shared		= 3,
            Inactive	= 4
	    }

        [SerializeField]
        private ExpandableComboBox storageFilterComboBox;

        private StorageFilerEnum _storageFiler = StorageFilerEnum.None;
        private StorageFilerEnum StorageFiler {
            get{ return _storageFiler; }
            set{
                // Writing the value back to the combo in the change handler can report the same
                // value again, and this equality check ends that cycle.
                if( _storageFiler == value )
                    return;

                _storageFiler = value;
                if( OnStorageFilerChanged != null )
                {
                    OnStorageFilerChanged(_storageFiler);
                }
                FireOnFilterValueChanged();
            }
        }
        private event Action<StorageFilerEnum> OnStorageFilerChanged;

		private const string ProjectStorageFilterKey = "ProjectsScreen.StorageFilterKey";

		public override bool AreFiltersPresent
		{
			get{ return true;}
		}

		public override bool IsActive
		{
            // Neither None nor the default Active category counts as an active filter.
            get { return StorageFiler != StorageFilerEnum.None && StorageFiler != StorageFilerEnum.Active; }

		}
		
		public override string NoMatchesFoundMessage
		{
			get
			{
				return base.NoMatchesFoundMessage;
			}
		}

        protected override void Awake()
        {
            base.Awake();
        }

        protected override void Start()
        {
            base.Start();

            storageFilterComboBox.Items.OnSelectedItemChanged += ( RadioGroupItem item )=>{
                // A null selection maps to None.
                StorageFiler = (StorageFilerEnum)( item==null ? -1 : item.Id );
            };

            OnStorageFilerChanged += ( StorageFilerEnum storage ) => {
                int value = (int) storage;
                PlayerPrefs.SetInt(ProjectStorageFilterKey, value);

                storageFilterComboBox.Items.SelectedItemId = value;
            };

            // Only editor and debug builds restore the saved choice (default Active); other builds
            // always start on Active. Since the field starts at None, this assignment always fires
            // the change, which saves it and syncs the combo.
            StorageFiler = (StorageFilerEnum)(!(Application.isEditor || Debug.isDebugBuild ) ? (int)StorageFilerEnum.Active : PlayerPrefs.GetInt(ProjectStorageFilterKey, (int)StorageFilerEnum.Active ));
        }

		public override bool MatchFilter(GalleryElementModel item)
		{
			// Non-project models never match, and neither does anything while the category is
			// None, since no case handles it.
			if(item is ProjectElementModel)
			{	var projectItem = item as ProjectElementModel;
                if( projectItem == null || projectItem.Project == null )
                    return false;

				var project = projectItem.Project;

                switch (StorageFiler)
				{
					case StorageFilerEnum.Local:
						return !project.IsCloud;
					case StorageFilerEnum.Cloud:
						// Cloud and Shared differ only in Reference.IsLocalStorage, and both
						// exclude archived and suspended projects.
						return project.IsCloud && project.Reference != null && !project.Reference.IsLocalStorage && !project.CloudArchived && !project.CloudSuspended;
					case StorageFilerEnum.Shared:
						return project.IsCloud && project.Reference != null && project.Reference.IsLocalStorage && !project.CloudArchived && !project.CloudSuspended;
					case StorageFilerEnum.Inactive:
						return project.CloudAccess == ProjectAccess.AccessDenied_Unsubscribed && (project.CloudArchived || project.CloudSuspended);
                    case StorageFilerEnum.Active:{
                        // A cloud project that is neither archived nor suspended matches. A local
                        // project that was never detached matches. A detached copy matches only
                        // while its original, looked up by bucketNameBeforeDetaching, is absent
                        // from the gallery.
                        if (project.IsCloud) {
                            if (project.CloudArchived || project.CloudSuspended)
                                return false;

                            // Matching here also hides, as a side effect, every gallery copy
                            // detached from this project.
                            HideDetachedInstances(projectItem);
                            return true;
                        }

                        if (!project.HadBeenDetached)
                            return true;

						GalleryElementModel original = projectItem.Controller.Find(project.Parameters.bucketNameBeforeDetaching);
                        return original == null;
                    }
				}
			}

			return false;
		}

        private void HideDetachedInstances(ProjectElementModel model)
        {
            if (model == null)
                return;

            Predicate<GalleryElementModel> isDetachedCopy = ( GalleryElementModel element ) => {
                var projectElement = element as ProjectElementModel;
                if (projectElement == null)
                    return false;

                // A copy is one whose IdBeforeDetaching equals this model's Id.
                return projectElement.Project.HadBeenDetached && projectElement.Project.IdBeforeDetaching == model.Id;
            };

            GalleryScrollView controller = model.Controller;
            List<GalleryElementModel> detached = controller.FindAll(isDetachedCopy);
            if (detached == null || detached.Count == 0)
                return;

            foreach (GalleryElementModel element in detached)
            {
                controller.HideElement(element);
            }
        }
	}
}
