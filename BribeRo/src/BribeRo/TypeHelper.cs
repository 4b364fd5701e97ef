/*
 * Extension helpers for WPF code. They return a marker's tag or watcher list, or a new empty list
 * when it has none. They also search the visual tree depth-first for the first descendant of a
 * given type, and measure how many pixels of an element's height show inside a container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DorviLin;

using vim;
using System.Windows.Threading;

/// <summary>
/// Helpers for object casting, visibility exploring, viewports etc.
/// </summary>
namespace BribeRo {
    public static class TypeHelper {

        /// <summary>
        /// Returns the marker's own list when it has one, so changes reach the marker. Otherwise it
        /// returns a new empty list that is not attached to the marker.
        /// </summary>
        public static List<String> notNullTags(this Marker m) {
            if (m.Tags != null) {
                return m.Tags;
            }
            return new List<String>();
        }

        public static List<String> notNullWatchers(this Marker m) {
            if (m.Watchers != null) {
                return m.Watchers;
            }
            return new List<String>();
        }

        /// <summary>
        /// Searches depth-first: each child is tested, then its subtree is searched before the next
        /// sibling. Returns null when no descendant is a T.
        /// </summary>
        public static T GetVisualChild<T>(this DependencyObject referenceVisual) where T : DependencyObject {
            DependencyObject child = null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(referenceVisual); i++) {
                child = VisualTreeHelper.GetChild(referenceVisual, i);

                if (child != null && child is T) {
                    break;
                }
                else if (child != null) {
                    child = GetVisualChild<T>(child);

                    if (child != null && child is T) {
                        break;
                    }
                }
            }

            return child as T;
        }

        /// <summary>
        /// Returns the visible height, truncated to whole pixels, of an element inside the
        /// container, or -1 when the element is null, not visible or fully outside. For example, a
        /// 100-pixel-high element whose top sits 30 above the container's top gives 70. The
        /// container must be an ancestor, or TransformToAncestor throws.
        /// </summary>
        public static int UserVisible(this UIElement element, FrameworkElement container) {
            if (element == null || !element.IsVisible)
            {
                return -1;
            }

            Rect bounds = element.TransformToAncestor(container).TransformBounds(new Rect(0.0, 0.0, element.RenderSize.Width, element.RenderSize.Height));
            Rect rect = new Rect(0.0, 0.0, container.ActualWidth, container.ActualHeight);
            Rect rect2 = Rect.Intersect(bounds, rect);
            if (rect2 == Rect.Empty)
            {
                return -1;
            }

            return (int)rect2.Height;
        }
    }
}
