/*
 * Keeps a full string and shows in a Text label the longest version of it that fits the rect
 * width. When the string is cut, the shortener (by default "...") is appended. Assigning fullText
 * or calling RecalculateText redoes the fitting.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
   public class TextShortenerUI : MonoBehaviour 
   {
      [System.NonSerialized] public UnityEngine.UI.Text label;
      RectTransform textTransform;
      
      string _fullText = string.Empty;
      public string fullText
      {
         get { return _fullText; }
         set
         {
            if (_fullText != value)
            {
               _fullText = value;
               SetAndRecalculateText(_fullText, shortener);
            }
         }
      }

      #pragma warning disable 0649
      [SerializeField] string shortener = "...";
      #pragma warning restore 0649

      #region Unity events

      void Awake()
      {
         label       = GetComponent<UnityEngine.UI.Text>();
         textTransform = label.rectTransform;

         // Because _fullText starts empty, this assignment triggers a fit unless the label is
         // already empty.
         fullText = label.text;
      }

      #endregion

      public void RecalculateText()
      {
         SetAndRecalculateText(_fullText, shortener);
      }

      // Check width of text and add shortener if need
      bool NeedToShortenCurrentText()
      {
         // sizeDelta.x equals the rect width only when the horizontal anchors do not stretch.
         return LayoutUtility.GetPreferredWidth(textTransform) > textTransform.sizeDelta.x;
      }
      void SetAndRecalculateText(string full, string pShortener)
      {
         Debug.LogWarning("SetAndRecalculateText");
         // set fullText
         label.text = full;

         if (!NeedToShortenCurrentText()) return;

         label.text = full + pShortener;
         //while width of text longer than width of field, we change short copy of full text
         while (NeedToShortenCurrentText())
         {
            // Each pass drops one character before the shortener. For example, "Hello..." with
            // "..." gives lastIndex 4, which yields "Hell...".
            int lastIndex = label.text.Length - 1 - pShortener.Length;
            // When no character of the full text is left, the label is cleared instead.
            if (lastIndex < 0)
            {
               label.text = string.Empty;
               break;
            }
            label.text = label.text.Substring(0, lastIndex)  + pShortener;
         }
      }
   }
}
