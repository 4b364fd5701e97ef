/*
 * Adds a title to the radio group item and shows it on its TextButtonToggle5. An empty title is
 * taken from the toggle, in the editor by OnValidate and at run time in Awake. Later title changes
 * and selection changes both refresh the label.
 */
using System;
using UnityEngine;

namespace ui5
{
    [RequireComponent(typeof(TextButtonToggle5))]
    public class RadioGroupTextItem5 : RadioGroupItem5
    {
        public string Title
        {
            get { return _title; }
            set
            {
                if (_title == value)
                {
                    return;
                }
                _title = value;
                if (OnTitleDidChange != null)
                {
                    OnTitleDidChange();
                }
            }
        }

        protected event Action OnTitleDidChange;


        [SerializeField]
        private string _title;

        private TextButtonToggle5 textHolder;


        protected override void Awake()
        {
            base.Awake();
            textHolder = holder as TextButtonToggle5;
            if (string.IsNullOrEmpty(Title))
            {
                Title = textHolder.Title;
            }
            // Subscribed after the default title is set, so that assignment triggers no refresh.
            OnTitleDidChange += Refresh;
        }


        protected override void Refresh()
        {
            // The base call also stops early when the toggle is missing; the same check then
            // guards the title update.
            base.Refresh();
            if (!IsViewInitialized)
            {
                return;
            }
            textHolder.Title = Title;
        }


        private void OnValidate()
        {
            var holder = GetComponent<TextButtonToggle5>();
            if (string.IsNullOrEmpty(_title))
            {
                _title = holder.Title;
            }
        }
    }

}
