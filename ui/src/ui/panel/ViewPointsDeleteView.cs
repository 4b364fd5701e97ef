/*
 * Toolbar for the delete-selection mode: its cancel, pick-all and delete buttons each raise a
 * matching parameterless event, and IsVisible shows or hides the whole area.
 */
using System;
using iGUI;
using ui.common;
using UnityEngine;

namespace ui.panel
{
    [RequireComponent(typeof(Area))]
    public sealed  class ViewPointsDeleteView : MonoBehaviour
    {
        [SerializeField] private Area cancel;
        [SerializeField] private Area pickAll;
        [SerializeField] private Area delete;

        private Area Holder;

        /// <summary>
        /// Setting the current value again skips setEnabled.
        /// </summary>
        public bool IsVisible
        {
            get { return Holder.enabled; }
            set 
            {
                if (IsVisible == value)
                    return;

                Holder.setEnabled(value);
            }
        }

        private void Awake()
        {
            Holder = GetComponent<Area>();
        }

        /// <summary>
        /// Handlers are attached once here, after Awake has found the Area holder, and are never
        /// removed.
        /// </summary>
        void Start()
        {
            cancel.clickCallback += FierOnCancel;
            pickAll.clickCallback += FierOnPickAll;
            delete.clickCallback += FierOnDelete;
        }

        public event Action OnCancel;

        /// <summary>
        /// With no subscribers a click on the button is simply ignored; the same holds for the
        /// other two buttons.
        /// </summary>
        private void FierOnCancel()
        {
            if (OnCancel != null)
                OnCancel();
        }

        public event Action OnPickAll;

        private void FierOnPickAll()
        {
            if (OnPickAll != null)
                OnPickAll();
        }

        public event Action OnDelete;

        private void FierOnDelete()
        {
            if (OnDelete != null)
                OnDelete();
        }
    }
}
