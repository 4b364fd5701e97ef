/*
 * Fills one message row: moves it to the given sibling position, sets its text and hands the link
 * list to the hyperlink component.
 */
using ui;
using UnityEngine.UI;
using UnityEngine;

namespace ui5 {
    public sealed class MultilineMessageView : MonoBehaviour {
        [SerializeField]
        private ZText messageElement;
        [SerializeField]
        private Hyperlink hyperlink;

        public MultilineMessageView() {
        }

        public void Refresh(string value, int siblingIndex, System.Collections.Generic.IList<UIHelper.Link> links) {
            transform.SetSiblingIndex(siblingIndex);
            messageElement.text = value;
            hyperlink.ExternalLinks = links;
        }
    }
}
