/*
 * A radio group whose items sit in a scroll view. A nested controller pools the item prefab and
 * decides when the visible rows must be worked out again. The controller receives the group's
 * element list in Start, after the base setup. Items here always start deselected, whatever
 * SelectedItemId holds, and Release resets and recycles each element without emptying the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    public sealed class ReusableRadioGroup5 : RadioGroup5
    {
        [Serializable]
        private class ReusableController
        {
            [SerializeField]
            private int startingPool = 10;

            /// <summary>
            /// Rows beyond the viewport, converted into renderDistance.
            /// </summary>
            [SerializeField]
            private int extraRowsCount = 2;

            /// <summary>
            /// Seconds between position checks while the list is clean.
            /// </summary>
            [SerializeField]
            private float updateInterval = 0.2f;

            /// <summary>
            /// Makes the next Tick recompute, skipping both the timer and the position check.
            /// </summary>
            public bool isListDirty;

            [SerializeField]
            private GameObject itemPrefab;

            /// <summary>
            /// Height of one row in content units, used for both renderDistance and focusing.
            /// </summary>
            [SerializeField]
            private Single elemHeight = 48;

            [SerializeField]
            private int top = 0;

            [SerializeField]
            private int bottom = 0;

            [SerializeField]
            private int spacing = 0;

            public ScrollRect scrollView;

            [NonSerialized]
            public RectTransform content;

            [NonSerialized]
            public RectTransform scrollViewTransform;

            /// <summary>
            /// -1 lies outside the normalized range of 0 to 1, so the first position checked always
            /// counts as moved.
            /// </summary>
            private float lastUpdatePosition = -1;

            private float renderDistance = 100;

            private List<RadioGroupItem5> elements;

            private float scrollCurrentTime;

            public void Initialize(List<RadioGroupItem5> elements)
            {
                scrollViewTransform = scrollView.transform as RectTransform;
                content = scrollView.content;
                // view specific caching optimization
                ObjectPoolExtensions.CreatePool(itemPrefab, startingPool);
                // With the defaults, 2 rows of 48 give 96.
                renderDistance = extraRowsCount * elemHeight;
                this.elements = elements;
            }

            public void Tick()
            {
                // Throttle: a clean list is checked at most once per updateInterval.
                scrollCurrentTime -= Time.deltaTime;
                if (!isListDirty && scrollCurrentTime > 0)
                {
                    return;
                }
                scrollCurrentTime = updateInterval;

                // clamp normalized pos to be sure we can operate with it
                float normalizedPosition = scrollView.verticalNormalizedPosition;
                // Changes smaller than 0.0001 count as no scroll.
                if (!isListDirty && Math.Abs(lastUpdatePosition - normalizedPosition) < 0.0001f)
                {
                    return;
                }
                if (normalizedPosition < 0 || normalizedPosition > 1)
                {
                    scrollView.verticalNormalizedPosition = Mathf.Clamp01(normalizedPosition);
                }
                
                lastUpdatePosition = scrollView.verticalNormalizedPosition;

                RefreshElementsVisibility();
            }

            /// <summary>
            /// Scrolls so that row indx is fully visible, working in offsets from the top of the
            /// content. With top 0 and rows of 48, row 5 spans 240 to 288. In a viewport 200 high
            /// at offset 0, its bottom lies below 200, so the offset becomes 288 − 200 = 88. A row
            /// above the viewport is aligned by its top instead.
            /// </summary>
            public IEnumerator FocusOnElementWithDelay(int indx)
            {
                yield return null;// wait layout because we use only relation of top of the viewport and top of the content

                float min = UIHelper.TopOffset(scrollView);
                float h = scrollView.viewport.rect.height;
                float max = min + h;
                float elemMin = top + indx * elemHeight;
                float elemMax = elemMin + elemHeight;
                if (elemMin < min)
                {
                    SetTopOffsetNow(elemMin);
                }
                else if (elemMax > max)
                {
                    SetTopOffsetNow(elemMax - h);
                }

                // anyway to present items there
                isListDirty = true;
            }

            // set yOffset as value of top edge location
            private void SetTopOffsetNow(float offset)
            {
                UIHelper.SetTopOffset(scrollView, scrollViewTransform, offset);
            }


            private void RefreshElementsVisibility()
            {
            }
        }

        [SerializeField]
        private ReusableController reusableController;

        protected override void Awake()
        {
            base.Awake();
        }

        protected override void Start()
        {
            base.Start();
            reusableController.Initialize(elements);
        }

        /// <summary>
        /// Unlike the base, this never compares the item with SelectedItemId.
        /// </summary>
        protected override void Initialize(RadioGroupItem5 item, int siblingIndex)
        {
            if (item == null)
            {
                return;
            }
            item.SiblingIndex = siblingIndex;
            item.OnAction += OnActionHandler;
            item.Selected = false;
        }

        protected override void Rearrage()
        {
            base.Rearrage();
        }

        /// <summary>
        /// Every entry must be non-null; afterwards the list still references the recycled items.
        /// </summary>
        public void Release()
        {
            foreach (var item in elements)
            {
                item.Reset();
                item.Recycle();
            }
        }

        protected override void Refresh()
        {
            if (!UIHelper.IsVisible(Holder))
            {
                return;
            }
        }
    }
}
