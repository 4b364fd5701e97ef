/*
 * Moves the tab selector from its current anchored position to a given one, either instantly with
 * zero duration or over the default animation time.
 */
using UnityEngine;

namespace ui5
{
   public sealed class TabSelectorAnimation : PanelAnimation
   {
      protected override void Awake()
      {
         base.Awake();
      }

      public void AnimateTo(Vector2 position, bool instantly)
      {
         this.animationTime = instantly ? 0 : this.defaultAnimationTime;

         this.FromPosition   = this.Element.anchoredPosition;
         this.TargetPosition = position;

         this.AnimationState = AnimationStateEnum.ReadyToStart;
      }
   }
}
