/*
 * Header row for one filter category in the gallery, with a toggle title, a count of selected
 * values and a clear button. A click on either header area raises OnExpanded, and the clear button
 * raises OnClear. The owning model reacts and later calls Refresh with the new state. Any change
 * to the toggle or to the count text runs RefreshTitle again, which decides whether the count or
 * the clear button is shown.
 */
namespace ui.screens.gallery
{
    using System;
    using common;
    using iGUI;
    using UnityEngine;

    [RequireComponent(typeof(iGUIElement))]
    public sealed class CategoryOfFilterView : MonoBehaviour
    {
        public const float Height = 48;

        [SerializeField]
        private ToggleButton title;

        [SerializeField]
        private Area header1;

        [SerializeField]
        private Area header2;

        [SerializeField]
        private iGUIElement topLine;

        [SerializeField]
        private Element clearFilterButton;

        [SerializeField]
        private Element numberOfSelectedItems;

        public float Y { get { return Holder.positionAndSize.y; } }

        private void Awake()
        {
            Holder = GetComponent<iGUIElement>();

            header1.clickCallback += () =>
            {
                if (OnExpanded != null)
                    OnExpanded(this);
            };

            header2.clickCallback += () =>
            {
                if (OnExpanded != null)
                    OnExpanded(this);
            };

            clearFilterButton.clickCallback += () =>
            {
                if (OnClear != null)
                    OnClear(this);
            };

            title.CurrentStateChanged += (state) =>
            {
                RefreshTitle();
            };

            numberOfSelectedItems.TitleChanged += (text) =>
            {
                RefreshTitle();
            };
        }

        public void Reset(bool expanded)
        {
            // Drops every subscriber, so a reused view does not keep calling a previous owner's
            // handlers.
            OnExpanded = null;
            OnClear = null;

            if (expanded)
                title.On();
            else
                title.Off();
        }

        public void Refresh(string category, bool expanded, float y, int order, int numberOfSelectedValues, bool drawTopLine)
        {
            title.Title = category;
            Holder.positionAndSize.y = y;
            Holder.order = order;

            if (expanded)
                title.On();
            else
                title.Off();

            topLine.setEnabled(drawTopLine);

            // A count of zero or less becomes an empty title, which hides both the count and the
            // clear button.
            numberOfSelectedItems.Title = numberOfSelectedValues <= 0 ? string.Empty : numberOfSelectedValues.ToString();
            RefreshTitle();
        }

        public event Action<CategoryOfFilterView> OnExpanded;

        public event Action<CategoryOfFilterView> OnClear;

        iGUIElement Holder;

        private void RefreshTitle()
        {
            // Collapsed rows show the count and expanded rows show the clear button. Neither
            // appears without a count.
            numberOfSelectedItems.setEnabled(title.IsOff && !string.IsNullOrEmpty(numberOfSelectedItems.Title));
            clearFilterButton.setEnabled(title.IsOn && !string.IsNullOrEmpty(numberOfSelectedItems.Title));

            RefreshHeaderMargin();
        }

        private void RefreshHeaderMargin()
        {
            var margin = header1.margin;
            // This reads enabled after RefreshTitle's setEnabled calls, so the margin follows the
            // button state that was just set.
            margin.right = clearFilterButton.enabled ? 110 : 48;
            header1.setMargin(margin);
        }
    }
}
