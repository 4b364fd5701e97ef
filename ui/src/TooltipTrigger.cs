/*
 * Shows a tooltip once the pointer has rested on an element. Pointer enter starts a per-frame
 * coroutine that counts down 0.55 seconds while the mouse stays still, then passes the text from
 * GetText and the mouse position to the shared TooltipManager. Any movement hides the tooltip and
 * restarts the countdown, and pointer exit stops the coroutine and hides it. TooltipOnText takes
 * its text from a Text caption, by default only when that caption is visibly cut short.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections;

using aux;
using ui5;

[ExecuteInEditMode]
public class TooltipOnText : TooltipTrigger
{
   #pragma warning disable 0649
   [SerializeField] private Text caption;
   [SerializeField] bool showOnlyIfShorten = true;
   #pragma warning restore 0649

   void Awake()
   {

   }

   protected override string GetText()
   {
      // An empty result makes TooltipManager.Show return without showing anything.
      if (caption == null || caption.cachedTextGenerator == null) return string.Empty;

      if (showOnlyIfShorten)
      {
         ZText zt = caption as ZText;
         // Fewer visible characters than the string holds means the text generator dropped
         // characters that did not fit the rect.
         if (caption.cachedTextGenerator.characterCountVisible < caption.text.Length)
         {            
            return caption.text;
         }
         else if (zt != null)
         {
            // When every character fits, ZText's own IsShorten flag decides instead.
            return zt.IsShorten ? caption.text : string.Empty;
         }
         else
            return string.Empty;
      }
      else
         return caption.text;
   }
}

public class TooltipTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
   Coroutine routine;

   public void OnPointerEnter(PointerEventData eventData)
   {
      StopRoutine();
      routine = StartCoroutine(CheckForMouse());
   }

   public void OnPointerExit(PointerEventData eventData)
   {
      StopRoutine();
      HideTooltip();
   }

   private void StopRoutine()
   {
      if (routine != null)
      {
         StopCoroutine(routine);
         routine = null;
      }
   }

   private IEnumerator CheckForMouse()
   {
      float delay = 0.55f;
      float untilShow = delay;
      Vector2 lastMousePos = Input.mousePosition;

      bool showingToolTip = false;

      while (true)
      {
         Vector2 currentMouse = Input.mousePosition;
         // Each axis is compared with Mathf.Approximately, so sub-epsilon jitter does not count as
         // movement.
         bool mouseMoved = !Mathf.Approximately(currentMouse.x, lastMousePos.x) || !Mathf.Approximately(currentMouse.y, lastMousePos.y);

         lastMousePos = currentMouse;

         if (mouseMoved)
         {
            HideTooltip();
            untilShow = delay;
         }
         else if (! showingToolTip) 
         {
            // The countdown uses frame time, so at 60 fps the mouse must rest for about 33 frames
            // before the tooltip shows.
            untilShow -= Time.deltaTime;

            if (untilShow <= 0)
            {
               showingToolTip = true;
               ShowTooltip(Input.mousePosition);
            }
         }
         yield return null;
      }
   }

   virtual protected string GetText()
   {
      return string.Empty;
   }

   private void ShowTooltip(Vector3 position)
   {
      // GetText is evaluated at show time, so the tooltip reflects the caption as it is at that
      // moment.
      Singleton<TooltipManager>.Instance.Show(GetText(), position);
   }
   private void HideTooltip()
   {
      Singleton<TooltipManager>.Instance.Hide();
   }
}
