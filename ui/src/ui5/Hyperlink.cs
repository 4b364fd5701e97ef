/*
 * Makes links in a ZText clickable through a Button on the same object. The link list is rebuilt
 * from the text at Start and again whenever the text changes. On a click, the character under the
 * mouse is looked up against the text's own links first and against ExternalLinks only if none
 * matched. A web link opens a URL, a file link opens a document preview, and any other type is
 * logged as an error.
 */
using UnityEngine;

namespace ui5
{
   [RequireComponent(typeof(ZText))]
   [RequireComponent(typeof(UnityEngine.UI.Button))]
   public sealed class Hyperlink : MonoBehaviour 
   {
      #pragma warning disable 0649
      [SerializeField] private bool isLinkSetByUser;
      #pragma warning restore 0649

      public System.Collections.Generic.IList<UIHelper.Link> ExternalLinks{ get; set; }

      ZText                                            textElement;
      UnityEngine.UI.Button                            interactiveElement;
      System.Collections.Generic.IList<UIHelper.Link>  internalLinks;

      private void Start()
      {
         textElement        = this.GetComponent<ZText>();
         interactiveElement = this.GetComponent<UnityEngine.UI.Button>();

         textElement.OnTextWasChanged += Rescan;
         interactiveElement.onClick.AddListener(ScanForLinkClick);

         Rescan();
      }

      /// <summary>
      /// Rescanning on every text change keeps the stored start and end indices aligned with the
      /// current text.
      /// </summary>
      private void Rescan()
      {
         internalLinks = UIHelper.GetHyperlinks(this.textElement.text);
      }

      private void ScanForLinkClick()
      {
         // ExternalLinks are consulted only when no internal link covers the clicked character.
         bool didHandle = ScanForLinkClick(internalLinks);

         if (!didHandle)
            ScanForLinkClick(ExternalLinks);
      }
      private bool ScanForLinkClick(System.Collections.Generic.IList<UIHelper.Link> links)
      {
         if (links == null || links.Count == 0) return false;

         Vector2 mousePosition = Input.mousePosition;

         int characterIndex = UIHelper.GetCharacterIndexFromPosition(textElement, mousePosition);

         UIHelper.Link link = null;
         for (int index = 0, count = links.Count; index < count; ++index)
         {
            link = links[index];
            // Both bounds are inclusive, and the first matching link in list order wins.
            if (characterIndex >= link.startIndex && characterIndex <= link.endIndex)
               break;
            else
               link = null;
         }

         if (link == null) return false;

         Debug.LogFormat("hyperlink was clicked:\n{0}", link);

         // A failure while opening a link is logged, and the method still reports the click as
         // handled, so external links are not tried.
         try
         {
            if (link.linkType == UIHelper.LinkTypeEnum.Web)
               aux.UnityHelpers.OpenURL(link.url);
            else if (link.linkType == UIHelper.LinkTypeEnum.File)
               aux.DocumentHelper.Preview(link.url);
            else
               Debug.LogErrorFormat("No one handler exist for:\n{0}", link);
         }
         catch (System.Exception e)
         {
            Debug.LogException(e);
         }
         
         return true;
      }
   }
}
