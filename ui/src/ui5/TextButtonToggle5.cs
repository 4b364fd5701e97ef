/*
 * Implements a toggle button whose title is the text of a Text component. It looks first on its
 * own object and then among its children, and caches the component once one is found.
 */
using UnityEngine;

namespace ui5
{
   public class TextButtonToggle5 : ButtonToggle5, ITextElement5
   {
      UnityEngine.UI.Text _text;
      private UnityEngine.UI.Text text 
      { 
         get
         {
            if (_text == null)
               _text = GetComponent<UnityEngine.UI.Text>();
            
            if (_text == null)
               _text = GetComponentInChildren<UnityEngine.UI.Text>();

            return _text;
         }
         set { _text = value; }
      }

      public string Title
      {
         get { return text.text; }
         set { text.text = value; }
      }

      public string GetText()
      {
         return Title;
      }
   }
}
