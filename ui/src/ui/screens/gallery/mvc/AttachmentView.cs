/*
 * Gallery cell for an attachment. PDFs show a fixed placeholder texture plus a busy indicator, and
 * Reset turns the indicator off so pooled cells start without it.
 */
using iGUI;
using ui.common;
using UnityEngine;

namespace ui.screens.gallery.mvc {
    public sealed class AttachmentView : ImageElementView {
        [SerializeField]
        Texture pdfPreviewImage;
        [SerializeField]
        Element indicatorElement;

        public override void Reset() {
            base.Reset();
            indicatorElement.setEnabled(false);
        }

        public void RefreshPdfPreview(bool indicator) {
            Refresh(pdfPreviewImage);
            indicatorElement.setEnabled(indicator);
        }
    }
}
