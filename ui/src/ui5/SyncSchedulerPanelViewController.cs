/*
 * Serializable helper that drives a schedule settings panel bound to an ICommonScheduleModel. The
 * Model setter moves the Refresh subscription to the new model and passes its inner ScheduleModel
 * to the scheduler view. Refresh sets which controls are interactable and which panel shows. Apply
 * commits the changes and reports any background task through OnBackgroundProcessWasStarted. Init
 * wires the buttons and initialises the scheduler view.
 */
using System;
using ImportAndSync;
using threading;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [Serializable]
    internal class SyncSchedulerPanelViewController
    {
        #region Unity Serialize Fields

        [SerializeField]
        private CanvasGroup panelBlocker;
        [SerializeField]
        private Button      applyButton;
        [SerializeField]
        private Button      resetScheguleButton;
        [SerializeField]
        private GameObject  schegulePanel;
        [SerializeField]
        private GameObject  messagePanel;
        [SerializeField]
        private SchedulerViewController schedulerViewController;

        #endregion
        #region Public properties

        public ICommonScheduleModel Model
        {
            get
            {
                return _model;
            }
            set
            {
                if (_model == value)
                {
                    return;
                }

                if (_model != null)
                {
                    Model.OnModelWasChanged -= Refresh;
                }

                _model = value;
                schedulerViewController.Model = _model == null ? null : _model.ScheduleModel;

                if (_model != null)
                {
                    Model.OnModelWasChanged += Refresh;
                }
            }
        }

        #endregion
        #region Public methods

        public void Init()
        {
            // The reset lambda reads Model when clicked, so it resets whichever model is bound at
            // that time.
            resetScheguleButton.onClick.AddListener(() => Model.Reset());

            Model = null;

            schedulerViewController.Init();
            applyButton.onClick.AddListener(ApplyButtonHandler);
        }

        public void Refresh()
        {
            // Each control needs a model; those that depend on the schedule also need a non-null
            // ScheduleModel. With no model, every control is disabled.
            panelBlocker.interactable   = Model != null && Model.ScheduleModel != null && Model.ScheduleModel.IsScheduleEditable;
            DoCustomSettingsEnable      = Model != null && Model.DoScheduleCustomSettingsEnable;
            schedulerViewController.Refresh();
            resetScheguleButton.interactable = Model != null && Model.ScheduleModel != null && Model.ScheduleModel.IsScheduleActive;
            applyButton.interactable         = Model != null && Model.WasChanged;
        }

        #endregion
        #region Public events

        public event Action<ralvetoAsyncProcess> OnBackgroundProcessWasStarted;

        #endregion
        #region Private properties

        /// <summary>
        /// Exactly one of the two panels is shown: custom settings show the message panel and hide
        /// the schedule panel.
        /// </summary>
        private bool DoCustomSettingsEnable
        {
            set
            {
                schegulePanel.SetActive(!value);
                messagePanel.SetActive(value);
            }
        }

        #endregion
        #region Instance fields

        private ICommonScheduleModel _model;

        #endregion

        private void ApplyButtonHandler()
        {
            if (DorviLin.ViewerMaster.instance.IsLockHostDB)
            {
                aux.Trace.Warning(aux.UserText.ErrorProjectIsLocked);
                return;
            }

            // ApplyChanges may return no task. The event is raised only for a non-null task that
            // has subscribers, while SendStatistic runs whenever the lock check passes.
            var task = Model.ApplyChanges();

            if (task != null && OnBackgroundProcessWasStarted != null)
            {
                OnBackgroundProcessWasStarted(task);
            }

            schedulerViewController.SendStatistic();
        }
    }
}
