using UnityEngine;
using System.Collections;
using UnityEngine.UI;

/// <summary>
/// Single tooltip box placed beside the pointer and pushed back inside the screen.
/// </summary>
public class TooltipManager : MonoBehaviour 
{
   #pragma warning disable 0649
   [SerializeField] GameObject tooltip;
   [SerializeField] LayoutElement tooltipLayout;

   [SerializeField] UnityEngine.UI.Text label;
   #pragma warning restore 0649

   RectTransform   tooltipRect;
   Coroutine       routine;

   void Awake()
   {
      tooltipRect = tooltip.transform as RectTransform;
      Hide();
   }

   public void Show(string text, Vector3 pos)
   {
      if (string.IsNullOrEmpty(text)) return;

      // Offset 10 units right of the pointer and rounded to whole units.
      pos.x = Mathf.RoundToInt(pos.x + 10);
      pos.y = Mathf.RoundToInt(pos.y);
      pos.z = 0;

      if (label.text != text)     label.text = text;

      tooltip.transform.position = pos;
      tooltip.SetActive(true);

      // A fresh text restarts the placement, so an older pass cannot move the box later.
      if (routine != null)
         StopCoroutine(routine);
      routine = StartCoroutine(reposition());
   }
   public void Hide()
   {
      if (routine != null)
         StopCoroutine(routine);
      tooltip.SetActive(false);
   }

   private IEnumerator reposition()
   {
      // first we make sure that layout element doesn't disturb measuring
      tooltipLayout.enabled = false;
      // then we wait a frame for content to be updated to the new text
      yield return null;
      // now we can enable it back and set minimal required width on it to fit current content
      float width = LayoutUtility.GetPreferredWidth(tooltipRect);
      // Width stays between 64 and 300; longer text wraps at 300.
      tooltipLayout.enabled = true;
      tooltipLayout.preferredWidth = Mathf.Clamp(width, 64f, 300f);
      // wait another frame to actually get updated bounds
      yield return null;

      Rect rect = tooltipRect.rect;
      Vector2 pos = tooltipRect.anchoredPosition;
      rect.x += pos.x;
      rect.y += pos.y;

      // Moves the box back in from the edge it crosses; only one side per axis is corrected.
      if (rect.xMax > Screen.width)
      {
         pos.x = pos.x - (rect.xMax - Screen.width);
      }
      else if (rect.xMin < 0)
      {
         pos.x = pos.x - rect.xMin;
      }

      if (rect.yMax > Screen.height)
      {
         pos.y = pos.y - (rect.yMax - Screen.height);
      }
      else if (rect.yMin < 0)
      {
         pos.y = pos.y - rect.yMin;
      }
      tooltipRect.anchoredPosition = pos;
   }
}
