/*
 * Connects a license picker view to a UserLicensesModel. Initialize creates the model, and the
 * Model setter subscribes RefreshView to its change event and ShowIndicator to its request event.
 * When the picker becomes visible it asks the model for a fresh license list. Picking a license
 * writes it back to the model. RefreshView fills or clears the picker and shows or hides the
 * loading indicator based on WasRequestSent.
 */
using UnityEngine;
using vim;

using ui5;

namespace licenses
{
    [System.Serializable]
    public sealed class LicensesController
    {
        UserLicensesModel _model;

        [SerializeField]
        FilteredScrollPickLicense licensePicker;                                    // Вид для выбранной лицензии

        [SerializeField]
        RectTransform licenseIndicatorGroup;                                        // индикатор для получения лицензий

        [SerializeField]
        RawImageAnimation licenseIndicator;

        bool _isGettingLicenseListInProgress;

        public UserLicensesModel Model
        {
            get
            {
                return _model;
            }
            // An old model is unsubscribed before the swap so it can no longer drive this view;
            // assigning the same instance returns early so handlers are never added twice.
            private set
            {
                if(_model == value)
                    return;

                if (_model != null)
                {
                    _model.OnModelWasChanges -= RefreshView;
                    _model.OnRequestWasSend -= this.ShowIndicator;
                }

                _model = value;

                if (_model != null)
                {
                    _model.OnModelWasChanges += RefreshView;
                    _model.OnRequestWasSend += this.ShowIndicator;
                }
            }
        }
        
        void ShowIndicator()                                                                // Инструменты для вкл\выкл индикатора получения данных
        {
            IsGettingLicenseListInProgress = true;
        }

        void HideIndicator()
        {
            IsGettingLicenseListInProgress = false;
        }

        /// <summary>
        /// Requires Initialize to have run, because Model stays null until then.
        /// </summary>
        public void RefreshModel()
        {
            Model.FierRequestToRefresh();
        }

        public bool IsGettingLicenseListInProgress
        {
            get
            {
                return _isGettingLicenseListInProgress;
            }
            set
            {
                // Returning early on an unchanged value keeps Play or Stop from being called again
                // on an indicator that is already running or stopped.
                if(_isGettingLicenseListInProgress == value)
                    return;

                _isGettingLicenseListInProgress = value;
                if (_isGettingLicenseListInProgress)
                {
                    licenseIndicatorGroup.gameObject.SetActive(true);
                    licenseIndicator.Play();
                }
                else
                {
                    licenseIndicatorGroup.gameObject.SetActive(false);
                    licenseIndicator.Stop();
                }
            }
        }

        /// <summary>
        /// IsValid means the current license id is not -1. For example, after the model's Dispose
        /// sets id -1 and Licenses to null, the else branch empties the picker.
        /// </summary>
        public void RefreshView()                                    // Метод обновления внешнего вида
        {
            if (Model != null && Model.IsValid)
            {
                licensePicker.Refresh(Model.Licenses);
                licensePicker.Select (Model.CurrentLicense, true);
            }
            else
            {
                licensePicker.selected = null;
                licensePicker.Clear();

            }

            // When a reply arrives, the model clears WasRequestSent before raising its change
            // event, so this refresh hides the indicator on both the success path and the error
            // path.
            if (Model == null || !Model.WasRequestSent)
            {
                HideIndicator();
            }
            else
            {
                ShowIndicator();
            }

        }

        public void Initialize ()
        {
            Model = new UserLicensesModel();

            licensePicker.Init();
            licensePicker.OnVisiblityChanged+=  (bool isVisible) => 
                {
                    if (isVisible)
                    {
                        RefreshModel();
                    }
                };

            // SetCurrentLicense raises the model's change event, so every pick runs RefreshView
            // again.
            licensePicker.OnSelectedChanged +=  (PickLicenseModel model) => 
                {
                    Model.SetCurrentLicense(model.license);
                };
        }

        /// <summary>
        /// Keeps the same model and its subscriptions; Dispose resets the license id to -1, nulls
        /// the list and raises the change event, which clears the picker.
        /// </summary>
        public void ResetModel()
        {
            if (_model != null)
                _model.Dispose();
        }
    }
}
