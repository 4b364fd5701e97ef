/*
 * Tab screen that ties the file list, importer settings panel, sync settings and scheduler
 * controllers to the shared CommonScheduleModelImpl singleton. Models are attached in
 * ViewWillAppear and detached in Reset, and the property setters move event subscriptions along
 * with them. Refresh redraws the child views only while the tab is visible, so ViewDidAppear
 * refreshes again to catch up. Removing a file association calls RemoveSource, and a background
 * process started by the scheduler controller is shown through ApplyChangesProcess.
 */
using System;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

using aux;
using threading;
using ImportAndSync;

namespace ui5
{
    public class ImportAndSyncTab : TabScreen
    {
        [SerializeField]
        ImporterAssociatedFileFilteredScrollViewController associatedFilesContainer;
        [SerializeField]
        ImporterSettingsPanel importerSettingsPanel;
        [SerializeField]
        CloudSyncSettingsViewController syncSettingsController;
        [SerializeField]
        SyncSchedulerPanelViewController syncSchedulerViewController;
        [SerializeField]
        Button importNewFileButton;


        protected override void Awake()
        {
            base.Awake();
            associatedFilesContainer.OnChangeImporterSettings += delegate(IImporterSourceModel source)
            {
                this.importerSettingsPanel.Show(source);
            };
            associatedFilesContainer.OnRemoveAssociation += delegate(IImporterSourceModel file)
            {
                this.CommonScheduleModel.RemoveSource(file);
            };

            importNewFileButton.onClick.AddListener(aux.ProjectHelper.ShowImportNewSourceDialog);
        }


        /// <summary>
        /// Child controllers are initialised before the project-properties subscription, so a
        /// Refresh triggered by that event finds them ready.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            this.associatedFilesContainer.Init();
            this.syncSettingsController.Init();
            this.syncSchedulerViewController.Init();
            this.syncSchedulerViewController.OnBackgroundProcessWasStarted += ApplyChangesProcess;

            LoadedProject.OnProjectPropertiesWereChanged += OnProjectPropertiesChanged;
        }

        private void OnProjectPropertiesChanged(ralveto.Project project)
        {
            // A destroyed tab detaches itself from the static event.
            if (this == null)
            {
                LoadedProject.OnProjectPropertiesWereChanged -= OnProjectPropertiesChanged;
                return;
            }
            this.Refresh();
        }

        /// <summary>
        /// CommonScheduleModel is read without a null check, so this relies on ViewWillAppear
        /// having set it before the tab becomes visible.
        /// </summary>
        protected override void Refresh()
        {
            if (IsVisible == false)
                return;

            ralveto.Project prj = LoadedProject.Instance;
            // The import button is enabled only when a project is loaded and allows creating 3D
            // content.
            importNewFileButton.interactable = prj != null && prj.IsEnableCreate3d();

            associatedFilesContainer.Refresh(CommonScheduleModel.Models);
            syncSchedulerViewController.Refresh();
            syncSettingsController.Refresh();
        }

        /// <summary>
        /// Builds the progress message from the project title, using an empty title when no project
        /// is loaded.
        /// </summary>
        protected override void ApplyChangesProcess(ralvetoAsyncProcess context)
        {
            ralveto.Project prj = LoadedProject.Instance;
            String projectName = prj == null ? String.Empty : prj.Title;
            String msg = String.Format(UserText.GetLocalizedString("Applying scene changes to project \"{0}\""), projectName);
            base.ApplyChangesProcess(context, msg);
        }
        

        ISyncModel _syncModel;
        /// <summary>
        /// The sync settings controller manages its own event subscription, so this setter only
        /// forwards the model.
        /// </summary>
        ISyncModel SyncModel
        {
            get
            {
                return _syncModel;
            }
            set
            {
                if (_syncModel == value)
                    return;

                _syncModel = value;
                syncSettingsController.Model = _syncModel;
            }
        }

        ICommonScheduleModel _commonScheduleModel;
        /// <summary>
        /// The setter swaps this tab's Refresh subscription to the new model and hands the same
        /// model to the scheduler controller.
        /// </summary>
        ICommonScheduleModel CommonScheduleModel
        {
            get
            {
                return _commonScheduleModel;
            }
            set
            {
                if (_commonScheduleModel == value)
                    return;

                if (_commonScheduleModel != null)
                    _commonScheduleModel.OnModelWasChanged -= Refresh;

                _commonScheduleModel = value;

                if (_commonScheduleModel != null)
                    _commonScheduleModel.OnModelWasChanged += Refresh;

                this.syncSchedulerViewController.Model = _commonScheduleModel;
            }
        }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();

            // Both models come from the same singleton, so the two controllers share one busy
            // check and one project.
            CommonScheduleModel = CommonScheduleModelImpl.Instance;
            SyncModel = CommonScheduleModelImpl.Instance.SyncModel;
        }

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            this.associatedFilesContainer.IsActive = true;
            Refresh();
        }

        public override void ViewWillDisappear()
        {
            base.ViewWillDisappear();

            this.associatedFilesContainer.IsActive = false;
        }

        public override void ViewDidDisappear()
        {
            base.ViewDidDisappear();
        }

        /// <summary>
        /// Setting both models to null unsubscribes Refresh and detaches the child controllers.
        /// </summary>
        public override void Reset()
        {
            base.Reset();

            importerSettingsPanel.Close();
            this.SyncModel = null;
            this.CommonScheduleModel = null;
        }

    }
}
