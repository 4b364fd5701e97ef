/*
 * Registers the screens list set in the inspector as tab screens keyed by list position (0, 1, 2
 * and so on) after the base Awake wiring, without adding any header buttons.
 */
using UnityEngine;
using System.Collections.Generic;

namespace ui5
{
   public class StaticAnimatedTabs : AnimatedTabs
   {
      #pragma warning disable 0649
      [SerializeField] private List<TabScreen> screens;
      #pragma warning restore 0649

      protected override void Awake()
      {
         base.Awake();

         for (int index = 0; index < screens.Count; ++index)
            tabScreens.Add(index, screens[index]);
      }
   }
}
