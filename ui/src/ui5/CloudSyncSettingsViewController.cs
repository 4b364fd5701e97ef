/*
 * Binds the cloud sync settings panel to an ISyncModel. Clicking the sync type radio group writes
 * the chosen SyncType, the upload button moves to the new-project screen with the loaded project,
 * and Refresh redraws the panel whenever the model raises OnModelWasChanged.
 */
using System;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

using ImportAndSync;

namespace ui5
{
    [Serializable]
    class CloudSyncSettingsViewController
    {
        [SerializeField]
        CanvasGroup panelBlocker;

        [SerializeField]
        CanvasGroup syncTypeViewBlocker;

        [SerializeField]
        RadioGroup5 syncTypeView;

        [SerializeField]
        ButtonToggle5 automaticalySyncButton;


        [SerializeField]
        Button uploadOnTheCloud;

        [SerializeField]
        GameObject localProjectPanel;
        [SerializeField]
        GameObject cloudProjectPanel;




        ISyncModel _model;
        /// <summary>
        /// The setter moves the Refresh subscription from the old model to the new one; returning
        /// early on the same value prevents subscribing twice.
        /// </summary>
        public ISyncModel Model
        {
            get
            {
                return _model;
            }
            set
            {
                if (_model == value)
                    return;

                if (_model != null)
                    Model.OnModelWasChanged -= Refresh;

                _model = value;

                if (_model != null)
                    Model.OnModelWasChanged += Refresh;
            }
        }

        public void Init()
        {
            syncTypeView.OnItemClicked += delegate (RadioGroupItem5 item)
            {
                // Radio item Ids are cast straight to SyncTypeEnum, so they must equal the enum
                // values.
                this.Model.SyncType = (SyncTypeEnum)item.Id;
            };


            uploadOnTheCloud.onClick.AddListener(delegate ()
            {
                aux.Singleton<NewProjectScreen>.Instance.ProjectToUpload = LoadedProject.Instance;
                aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.NEW_PROJECT_SCREEN;
            });

            this.Model = null;
        }

        /// <summary>
        /// Only the first line tolerates a null Model; the following lines read it directly.
        /// </summary>
        public void Refresh()
        {
            this.panelBlocker.interactable = (this.Model != null);

            this.IsLocalProject = this.Model.IsLocal;
            this.syncTypeView.SelectedItemId = (int)this.Model.SyncType;

            this.syncTypeViewBlocker.interactable = this.Model.IsEditable;
        }

        /// <summary>
        /// Write-only switch; exactly one of the two panels is active.
        /// </summary>
        public bool IsLocalProject
        {
            set
            {
                localProjectPanel.SetActive(value);
                cloudProjectPanel.SetActive(!value);
            }
        }
      
    }
}
