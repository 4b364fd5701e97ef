/*
 * Tab screen with a RectTransform holder, will/did hooks for appearing and disappearing, and
 * Reset.
 */
using UnityEngine;

namespace ui5
{
    public interface ITabScreen
    {
        RectTransform Holder { get; }
        
        void ViewWillAppear();
        void ViewDidAppear();
        
        void ViewWillDisappear();
        void ViewDidDisappear();

        void Reset();
    }
}
