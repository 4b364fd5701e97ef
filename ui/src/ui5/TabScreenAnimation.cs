/*
 * Slides tab screens horizontally across one screen width. Animate makes the new screen the shown
 * one and demotes the previous one to the hidden one, then marks the animation ready to start.
 * SetFrom reparents both screens under Element and places them, updateElements moves them by a
 * normalized x, and SetTarget parks the hidden screen off to the side and returns it to its
 * original parent. The view lifecycle calls are raised through the AnimationStarted and
 * AnimationFinished handlers attached in Reset.
 */
using UnityEngine;

namespace ui5
{
   public sealed class TabScreenAnimation : PanelAnimation
   {
      public enum AnimationEnum
      {
         LeftToRight = 0, // from left to right
         RightToLeft = 1, // from right to left
      }

      /// <summary>
      /// A parent captured when a screen becomes the shown one is passed on here when that screen
      /// is demoted, so it returns to where it came from.
      /// </summary>
      private Transform toHideOriginalParent;
      private Transform toShowOriginalParent;

      private AnimationEnum animationType;

      private ITabScreen toShowElement;
      private ITabScreen toHideElement;

      protected override void Awake()
      {
         base.Awake();

         // Stores the name of updateElements in the base class's onUpdateName.
         onUpdateName = "updateElements";
      }

      /// <summary>
      /// These four only forward to the currently shown screen and are used by AnimatedTabs for its
      /// own appear and disappear.
      /// </summary>
      public void ElementWillAppear()
      {
         toShowElement.ViewWillAppear();
      }
      public void ElementDidAppear()
      {
         toShowElement.ViewDidAppear();
      }
      public void ElementWillDisappear()
      {
         toShowElement.ViewWillDisappear();
      }
      public void ElementDidDisappear()
      {
         toShowElement.ViewDidDisappear();
      }

      private void WillAppear()
      {
         toShowElement.ViewWillAppear();
         
         if (toHideElement != null)
            toHideElement.ViewWillDisappear();
      }
      private void DidAppear()
      {
         toShowElement.ViewDidAppear();

         if (toHideElement != null)
            toHideElement.ViewDidDisappear();
      }

      public override void Reset()
      {
         base.Reset();

         this.AnimationStarted  += WillAppear;
         this.AnimationFinished += DidAppear;
      }

      /// <summary>
      /// A running animation is aborted first. Passing the already shown screen changes nothing, so
      /// no screen is treated as hidden.
      /// </summary>
      private void Set(ITabScreen element)
      {
         if (this.AnimationState == AnimationStateEnum.InProgress)
            AbortAnimation();

         if (toShowElement == element)
            return;

         toHideOriginalParent = toShowOriginalParent;

         toHideElement = toShowElement;
         toShowElement = element;

         toShowOriginalParent = toShowElement.Holder.parent;
      }
      public void Animate(ITabScreen element, AnimationEnum animationType, bool instantly)
      {
         Set(element);

         this.animationType = animationType;

         this.animationTime = instantly ? 0 : this.defaultAnimationTime;

         this.AnimationState = AnimationStateEnum.ReadyToStart;
      }

      /// <summary>
      /// These are normalized positions. LeftToRight starts at x = -1, one screen width to the
      /// left, and RightToLeft starts at +1, and both end at 0.
      /// </summary>
      protected override Vector2 FromPosition   { get { return animationType == AnimationEnum.LeftToRight ? Vector2.left : Vector2.right; } }
      protected override Vector2 TargetPosition { get { return Vector2.zero; } }

      protected override void SetFrom()
      {
         toShowElement.Holder.SetParent(Element, false);

         Vector2 pos = toShowElement.Holder.anchoredPosition;
         // With Screen.width 1280 and LeftToRight, the incoming screen starts at x = -1280.
         pos.x = FromPosition.x * Screen.width;
         toShowElement.Holder.anchoredPosition = pos;

         if (toHideElement != null)
         {
            toHideElement.Holder.SetParent(Element, false);

            Vector2 position = toHideElement.Holder.anchoredPosition;
            position.x = TargetPosition.x;
            toHideElement.Holder.anchoredPosition = position;
         }
      }
      protected override void SetTarget()
      {
         Vector2 pos = toShowElement.Holder.anchoredPosition;
         pos.x = TargetPosition.x;
         toShowElement.Holder.anchoredPosition = pos;

         if (toHideElement != null)
         {
            Vector2 position = toHideElement.Holder.anchoredPosition;
            // The outgoing screen ends on the side opposite the start. For LeftToRight at a width
            // of 1280, that is +1280.
            position.x = -FromPosition.x * Screen.width;
            toHideElement.Holder.anchoredPosition = position;

            toHideElement.Holder.SetParent(toHideOriginalParent, false);
         }
      }

      /// <summary>
      /// The outgoing screen stays one width away from the incoming one. For LeftToRight at 1280,
      /// position.x -0.5 puts the incoming screen at -640 and the outgoing one at (-0.5 + 1) × 1280
      /// = 640. That runs from (-1280, 0) to (0, 1280).
      /// </summary>
      public void updateElements(Vector2 position)
      {
         Vector2 pos = toShowElement.Holder.anchoredPosition;
         pos.x = position.x * Screen.width;
         toShowElement.Holder.anchoredPosition = pos;

         if (toHideElement != null)
         {
            Vector2 p = toHideElement.Holder.anchoredPosition;
            p.x = (position.x - FromPosition.x) * Screen.width;
            toHideElement.Holder.anchoredPosition = p;
         }
      }
   }
}
