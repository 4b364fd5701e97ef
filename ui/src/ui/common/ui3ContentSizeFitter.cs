/*
 * Resizes an iGUI container to fit its visible children along X, Y or both. For each axis it sums
 * the container's margin and padding, the width or height of every active child not marked ignore
 * by a ui3ElementLayout, and the spacing between children. It then raises the total to minimalSize
 * if it is smaller. Refresh writes only the axes whose size changed and refreshes the rect once.
 * At runtime and in builds, it runs again whenever the holder is about to refresh its rect.
 */
using iGUI;
using UnityEngine;

namespace ui.common
{
    public class ui3ContentSizeFitter : AreaController
    {
        [SerializeField]
        protected Vector2 minimalSize;

        [SerializeField]
        private bool fitByX = true;

        [SerializeField]
        private bool fitByY = true;

        protected override void OnEnable()
        {
            if (Holder != null)
            {
                // In the editor outside play mode no subscription is made, so sizing happens only
                // through OnEnable and the context-menu commands.
                if (Application.isEditor == false || Application.isPlaying)
                    Holder.OnRectWillRefresh += Refresh;
            }

            Refresh();
        }

        protected override void OnDisable()
        {
            if (Holder != null)
            {
                if (Application.isEditor == false || Application.isPlaying)
                    Holder.OnRectWillRefresh -= Refresh;
            }
        }

        [ContextMenu("Refresh")]
        protected virtual void Refresh()
        {
            if (isActiveAndEnabled == false || Holder == null)
                return;

            // Both axes are written before a single refreshRectSelf call. Approximately avoids
            // rewriting a size that differs only by float noise.
            var needUpdate = false;

            var newWidth = Width;
            if (Mathf.Approximately(Holder.positionAndSize.width, newWidth) == false)
            {
                Holder.positionAndSize.width = newWidth;
                needUpdate = true;
            }

            var newHeight = Height;
            if (Mathf.Approximately(Holder.positionAndSize.height, newHeight) == false)
            {
                Holder.positionAndSize.height = newHeight;
                needUpdate = true;
            }

            if (needUpdate)
            {
                Holder.refreshRectSelf();
            }
        }

        private float Width
        {
            get
            {
                if (Holder == null)
                    return 0;

                // When fitting is off on this axis, the current width is returned, so Refresh sees
                // no change.
                if (fitByX == false)
                    return Holder.positionAndSize.width;

                var itemCount = 0;
                float totalWidth = Holder.margin.left + Holder.margin.right + Holder.padding.left + Holder.padding.right;
                for (var i = 0; i < Holder.itemCount; i++)
                {
                    var item = Holder.items[i];
                    if (item == null || item.isActiveAndEnabled == false)
                        continue;

                    var layout = item.GetComponent<ui3ElementLayout>();
                    if(layout != null && layout.ignore)
                        continue;

                    itemCount += 1;
                    var itemWidth = item.rect.width;
                    totalWidth += itemWidth;
                }

                if (itemCount > 0)
                {
                    // Each counted item adds its left spacing, and all items except the last add
                    // right spacing. Example: margins 4+4, padding 2+2, items 50 and 30,
                    // itemsMargin left 5 and right 3 give 12 + 80 + 10 + 3 = 105. That becomes 120
                    // if minimalSize.x is 120.
                    var itemMargins = Holder.itemsMargin.left * itemCount + Holder.itemsMargin.right * (itemCount - 1);
                    totalWidth += itemMargins;
                }

                return Mathf.Max(minimalSize.x, totalWidth);
            }
        }

        private float Height
        {
            get
            {
                if (Holder == null)
                    return 0;

                if (fitByY == false)
                    return Holder.positionAndSize.height;

                var itemCount = 0;
                float totalHeight = Holder.margin.top + Holder.margin.bottom + Holder.padding.top + Holder.padding.bottom;
                for (var i = 0; i < Holder.itemCount; i++)
                {
                    var item = Holder.items[i];
                    if (item == null || item.isActiveAndEnabled == false)
                        continue;

                    var layout = item.GetComponent<ui3ElementLayout>();
                    if (layout != null && layout.ignore)
                        continue;

                    itemCount += 1;
                    var itemWidth = item.rect.height;
                    totalHeight += itemWidth;
                }

                if (itemCount > 0)
                {
                    // Vertically the same rule applies: top spacing for every item, bottom spacing
                    // only between items.
                    var itemMargins = Holder.itemsMargin.top * itemCount + Holder.itemsMargin.bottom * (itemCount - 1);
                    totalHeight += itemMargins;
                }

                return Mathf.Max(minimalSize.y, totalHeight);
            }
        }

        protected override void OnValidate()
        {
            base.OnValidate();
        }

        /// <summary>
        /// Clears minimalSize so that Refresh sizes purely to the content, then stores that fitted
        /// size as the new minimum. If Holder is not set yet, the container is initialized first.
        /// </summary>
        [ContextMenu("Refresh and update minimal size")]
        protected virtual void RefreshAndUpdateMinimalSize()
        {
            if(Holder == null)
                Initialize();

            minimalSize.x = 0;
            minimalSize.y = 0;

            Refresh();

            minimalSize.x = Holder.positionAndSize.width;
            minimalSize.y = Holder.positionAndSize.height;
        }
    }
}
