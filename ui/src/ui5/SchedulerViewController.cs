/*
 * Binds the schedule editing controls to an IScheduleModel: an on/off radio group, weekday
 * toggles, 12-hour hour and minute inputs with an AM/PM choice, and an auto-upload toggle. User
 * input writes straight to the model. Refresh redraws every control when the model raises
 * OnModelWasChanged, and a guard flag stops the text it sets from being parsed back as an edit. A
 * click that switches the schedule from off to on is remembered so that SendStatistic can report
 * it once.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

using aux;
using threading;
using ImportAndSync;


namespace ui5
{
    [Serializable]
    public class SchedulerViewController
    {
        [SerializeField]
        CanvasGroup blocker;

        [SerializeField]
        RadioGroup5 activityScheduleControllerElement;


        [SerializeField]
        ButtonToggle5 doesAutomaticalyUploadOnTheCloud;

        [SerializeField]
        CanvasGroup automaticalyUploadOnTheCloudElementBlocker;


        [SerializeField]
        RadioGroupItem5[] weekOfDays;


        [SerializeField]
        InputField hoursElement;

        [SerializeField]
        InputField minutesElement;

        [SerializeField]
        ExpandableComboBox5 am_pmChoser;


        IScheduleModel _model;
        public IScheduleModel Model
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
                    _model.OnModelWasChanged -= Refresh;

                _model = value;

                if (_model != null)
                    _model.OnModelWasChanged += Refresh;
            }
        }


        /// <summary>
        /// Set by a click that turns the schedule from inactive to active, and overwritten by every
        /// later click.
        /// </summary>
        bool NeedSendShedulerActivittyStatistic { get; set; }

        /// <summary>
        /// Sends at most one event per flagged activation, then clears the flag.
        /// </summary>
        public void SendStatistic()
        {
            if (NeedSendShedulerActivittyStatistic)
            {
                var its = new Dictionary<string, string>() { 
                    { "initiator", "viewer" } };
                Statistics.AddStat(vim.StatActionType.SHEDULER_SERVER_DISABLED_INSIDE_VIEWER, its);

                NeedSendShedulerActivittyStatistic = false;
            }
        }

        /// <summary>
        /// True while Refresh writes the controls, so the value-changed callbacks it triggers do
        /// not write back to the model.
        /// </summary>
        bool areInRefreshState = false;
        /// <summary>
        /// Converts the 12-hour inputs to 24-hour time. Hours are clamped to 1..12, and text that
        /// does not parse becomes 0 and then 1. AM maps 12 to 0; PM adds 12 except to 12. Examples:
        /// 12 AM becomes 0, 3 PM becomes 15, and 12 PM stays 12. Minutes are clamped to 0..59. An
        /// empty field leaves the model untouched.
        /// </summary>
        private void UpdateTime()
        {
            if (areInRefreshState || string.IsNullOrEmpty(hoursElement.text) || string.IsNullOrEmpty(minutesElement.text))
                return;

            int hours = 0;
            if (!int.TryParse(hoursElement.text, out hours))
                hours = 0;

            hours = Mathf.Clamp(hours, 1, 12);

            if (am_pmChoser.Items.SelectedItemId == 0)
	        {
                if(hours==12)
                    hours = 0;
	        }
	        else
	        {
                if (hours != 12)
                    hours += 12;
            }

            hours = hours % 24;
            
            int minutes = 0;
            if (!int.TryParse(minutesElement.text, out minutes))
                minutes = 0;

            minutes = Mathf.Clamp(minutes, 0, 59);

            // Skipping an unchanged time avoids a model write, which would raise a change event
            // and a Refresh that rewrites the fields being typed in.
            if (hours == this.Model.ScheduleTime.Hours && minutes == this.Model.ScheduleTime.Minutes)
                return;

            TimeSpan timeSpan = new TimeSpan(hours, minutes, 0);
            this.Model.ScheduleTime = timeSpan;        
        }


        /// <summary>
        /// Both input listeners ignore the passed text and re-read both fields through UpdateTime.
        /// </summary>
        private void UpdateHours(string value)
        {
            this.UpdateTime();
        }

        private void UpdateMinutes(string value)
        {
            this.UpdateTime();
        }



        public void Refresh()
        {
            blocker.interactable = (Model != null && Model.IsScheduleActive);
            // Radio item 0 means active and 1 means inactive, matching the click handler in Init.
            this.activityScheduleControllerElement.SelectedItemId = Model != null && Model.IsScheduleActive ? 0 : 1;

            areInRefreshState = true;
            // The guard is set just above; unguard clears it and is given to the ActionDisposer
            // disposed at the end of the block.
            Action unguard = delegate () { areInRefreshState = false; };
            using (new ActionDisposer(unguard))
            {
                // Each weekday item's Id is a ScheduleDayEnum flag, and the item is selected when
                // the model's day mask contains that flag.
                Action<RadioGroupItem5> flagsRefresh = delegate (RadioGroupItem5 item)
                {
                    ScheduleDayEnum flag = (ScheduleDayEnum)item.Id;
                    item.Selected = Model != null && Model.ScheduleDay.Has(flag);
                };
                Array.ForEach(weekOfDays, flagsRefresh);



                TimeSpan ScheduleTime = Model == null ? TimeSpan.Zero : Model.ScheduleTime;

                //  0 - AM     
                //  1 - PM
                this.am_pmChoser.Items.SelectedItemId = ScheduleTime.Hours <= 11 ? 0 : 1;
                // Shows the 24-hour value in 12-hour form: 0 as 12 AM, 12 as 12 PM, 15 as 3 PM.
                this.hoursElement.text = String.Format("{0}", ScheduleTime.Hours <= 12 ? (ScheduleTime.Hours == 0 ? 12 : ScheduleTime.Hours) : (ScheduleTime.Hours - 12));

                this.minutesElement.text = String.Format("{0}", ScheduleTime.Minutes);


                var automaticalyCommitEd = Model != null && Model.IsAutomaticalyCommitEditable;
                this.automaticalyUploadOnTheCloudElementBlocker.interactable = automaticalyCommitEd;
                // The toggle shows on only when auto-commit is both editable and enabled.
                this.doesAutomaticalyUploadOnTheCloud.SetState(automaticalyCommitEd && Model.DoesAutomaticalyCommit);
            }

        }

        /// <summary>
        /// Must run once before use; each handler dereferences Model, so a model has to be attached
        /// before the user clicks.
        /// </summary>
        public void Init()
        {
            this.NeedSendShedulerActivittyStatistic = false;
            activityScheduleControllerElement.OnItemClicked += delegate (RadioGroupItem5 item)
            {
                bool oldValue = Model.IsScheduleActive;
                Model.IsScheduleActive = item.Id == 0;
                NeedSendShedulerActivittyStatistic = !oldValue && Model.IsScheduleActive;
            };

            doesAutomaticalyUploadOnTheCloud.clickCallback += delegate ()
            {
                // Flips the value read back from the model, which the combined model takes from
                // the first editable source.
                Model.DoesAutomaticalyCommit = !Model.DoesAutomaticalyCommit;
            };          


            // Changing AM/PM re-runs UpdateTime, so the same typed hour is stored again with the
            // other half of the day.
            am_pmChoser.Items.SelectedItemId = 0;
            am_pmChoser.Items.OnSelectedItemChanged += UpdateTime;


            hoursElement.onValueChanged.AddListener(UpdateHours);
            minutesElement.onValueChanged.AddListener(UpdateMinutes);

            // Toggles one day flag in the mask. Example: with Mon set, clicking Wed stores
            // Mon|Wed, and clicking Mon then leaves Wed. Each write goes through the model setter
            // to every editable source.
            Action<RadioGroupItem5> onWeekDayClick = delegate (RadioGroupItem5 item)
            {
                ScheduleDayEnum flag = (ScheduleDayEnum)item.Id;
                if (!Model.ScheduleDay.Has(flag))
                    Model.ScheduleDay |= flag;
                else
                    Model.ScheduleDay &= ~flag;
            };
            // Starts every weekday unselected until the first Refresh, and attaches the toggle
            // handler.
            Action<RadioGroupItem5> flagsInit = delegate (RadioGroupItem5 item)
            {
                item.Selected = false;
                item.OnAction += onWeekDayClick;
            };
            Array.ForEach(weekOfDays, flagsInit);            
        }

        


    }
}
