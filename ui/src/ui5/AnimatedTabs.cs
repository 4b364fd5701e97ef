/*
 * Runs a tab bar whose headers live in a radio group and whose pages are ITabScreen objects keyed
 * by the same integer id. A header click sets SelectedTabId, which stores the id, looks up its
 * screen, and then raises SelectedTabIdWasSet with the old and new ids. The handler added in Awake
 * moves the selector under the new header and slides the screen in from a side chosen by comparing
 * those ids. The appear and disappear calls only forward to the screen animation, and AddTab
 * registers a header and its screen together.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using aux;

namespace ui5
{
   public class AnimatedTabs : MonoBehaviour
   {
      [SerializeField] private ConvertibleRadioGroup5 tabHeaderButtons;
      [SerializeField] private TabSelectorAnimation selectorAnimation;
      [SerializeField] private TabScreenAnimation tabScreenAnimation;

      protected ITabScreen _selectedTabScreen;
      /// <summary>
      /// Changes the id and resolves its screen without raising SelectedTabIdWasSet, so nothing
      /// animates. An id with no registered screen leaves SelectedTabScreen null.
      /// </summary>
      public int SelectedTabIdSilence
      {
         private get { return _selectedTabId; }
         set
         {
            if (_selectedTabId == value)
               return;

            _selectedTabId = value;

            ITabScreen tmpScreen;
            SelectedTabScreen = tabScreens.TryGetValue(_selectedTabId, out tmpScreen) ? tmpScreen : null;
         }
      }
      public int SelectedTabId
      {
         get { return SelectedTabIdSilence; }
         set
         {
            if (SelectedTabIdSilence == value)
               return;

            // The old id is captured before the change so that the event receives both ends, for
            // example (0, 2).
            int from = SelectedTabIdSilence;

            SelectedTabIdSilence = value;

            if (SelectedTabIdWasSet != null)
               SelectedTabIdWasSet(from, SelectedTabIdSilence);
         }
      }
      public ITabScreen SelectedTabScreen
      {
         get { return _selectedTabScreen; }
         private set
         {
            if (_selectedTabScreen == value) return;

            _selectedTabScreen = value;
         }
      }

      /// <summary>
      /// A public delegate field, so outside code can add handlers or replace the one that Awake
      /// adds.
      /// </summary>
      public Action<int, int> SelectedTabIdWasSet;

      protected Dictionary<int, ITabScreen> tabScreens = new Dictionary<int, ITabScreen>();
      /// <summary>
      /// Starts at -1, so the first assignment of any real id counts as a change.
      /// </summary>
      protected int _selectedTabId                     = -1;

      protected virtual void Awake()
      {
         tabHeaderButtons.OnItemClicked += OnCLicked;

         this.SelectedTabIdWasSet += (from, to) =>
         {
            SetSelector(to, false);

            // A lower new id slides in from the left. For example, going from 2 to 0 gives
            // LeftToRight, and going from 0 to 2 gives RightToLeft.
            TabScreenAnimation.AnimationEnum animation = to < from ? TabScreenAnimation.AnimationEnum.LeftToRight : TabScreenAnimation.AnimationEnum.RightToLeft;
            SetScreen(SelectedTabScreen, animation, false);
         };
      }

      /// <summary>
      /// Snaps the selector and the current screen into place without animation before the panel
      /// shows.
      /// </summary>
      public void WillAppear()
      {
         SetSelector(SelectedTabId, true);
         tabScreenAnimation.Animate(SelectedTabScreen, TabScreenAnimation.AnimationEnum.LeftToRight, true);
      }
      public void DidAppear()
      {
         tabScreenAnimation.ElementDidAppear();
      }
      public void WillDisappear()
      {
         tabScreenAnimation.ElementWillDisappear();
      }
      public void DidDisappear()
      {
         tabScreenAnimation.ElementDidDisappear();
      }

      public void Reset()
      {
         if (SelectedTabScreen != null)
            SelectedTabScreen.Reset();
      }

      private void OnCLicked(RadioGroupItem5 item)
      {
         if (item == null)
            return;

         SelectedTabId = item.Id;
      }

      private void SetSelector(int tabId, bool instantly)
      {
         // The radio group selection is updated even when no header rect is found, in which case
         // the selector stays where it is.
         tabHeaderButtons.SelectedItemId = tabId;

         RectTransform targetRect;
         if (!TryGetHeaderButtonRect(tabId, out targetRect))
            return;

         RectTransform selectorRect = selectorAnimation.Element;

         // The selector takes the header's width but keeps its own height and y, so only its x
         // position animates.
         Vector2 size = targetRect.sizeDelta;
         size.y              = selectorRect.sizeDelta.y;
         selectorRect.sizeDelta = size;

         Vector2 position = targetRect.anchoredPosition;
         position.y         = selectorRect.anchoredPosition.y;

         selectorAnimation.AnimateTo(position, instantly);
      }
      private void SetScreen(ITabScreen screen, TabScreenAnimation.AnimationEnum animationType, bool instantly)
      {
         if (screen == null)
            return;

         tabScreenAnimation.Animate(screen, animationType, instantly);
      }

      private bool TryGetHeaderButtonRect(int tabId, out RectTransform rect)
      {
         rect = null;

         RadioGroupItem5 item = tabHeaderButtons.Find(tabId);

         if (item == null) return false;

         rect = item.holder.Rect;
         return true;
      }

      public bool AddTab(int id, string title, ITabScreen screen)
      {
         // Duplicates are detected through the radio group. tabScreens.Add would throw if the id
         // were already a dictionary key.
         if (tabHeaderButtons.Find(id) != null)
         {
            Debug.Log("Try register tab twice: id " + id + ", title: " + title + "\n  " + this.FullName());
            return false;
         }

         tabHeaderButtons.Add(id, title);

         tabScreens.Add(id, screen);

         return true;
      }
   }
}
