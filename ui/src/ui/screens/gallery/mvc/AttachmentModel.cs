/*
 * Gallery model for one marker attachment, which is either an image or a PDF. Action opens images
 * in the full-view screen, and opens PDFs through AttachmentsStorage with a busy indicator shown
 * until opening finishes. Export asks for a destination in a native save dialog, then runs the
 * iterator Export(path) on the progress screen. That iterator requests the attachment from the
 * marker API, downloads its bytes and writes them, reporting through ExportingProgress until a
 * callback sets it to 1. RequestImage follows the same request-then-download path to hand a
 * preview or the full texture to a callback.
 */
using application.logic;
using amazon.lib;
using System.Collections.Generic;
using ui.screens.gallery;
using UnityEngine;
using vim;
using ralveto;
using aux;
using System;

namespace ui.screens.gallery.mvc {
    public sealed class AttachmentModel : ImageElementModel {
        bool _isIndicatorVisible;

        public AttachmentModel(IGalleryData data, GalleryScrollView _controller, GalleryElementView _viewPrefab) : base(data, _controller, _viewPrefab) {
        }

        public Marker.AttachmentComment Attachment {
            get {
                // Null when the descriptor is not an attachment wrapper.
                AttachGalleryWrapper item = Descriptor as AttachGalleryWrapper;
                return item == null ? null : item.attach;
            }
        }

        public bool IsImage {
            // Anything not of PDF type counts as an image.
            get { return !aux.TypeHelper.IsTypeOf(Attachment, Marker.BaseAttachmentComment.MimeEnum.Pdf); }
        }

        public override bool IsSelectable {
            // On touch platforms only images can be selected; elsewhere the base rule applies.
            get { return !TouchInput.TouchablePlatform ? base.IsSelectable : IsImage; }
        }

        public bool IsIndicatorVisible {
            get { return _isIndicatorVisible; }
            set {
                // Only a real change raises VisualState, which OnDataWasChangedHandler turns into
                // a redraw of the PDF indicator.
                if (_isIndicatorVisible == value) {
                    return;
                }
                _isIndicatorVisible = value;
                FierOnDataChanged(ChangesEnum.VisualState);
            }
        }

        /// <summary>
        /// Attachments belong to their issues and are not deleted from the gallery (its delete
        /// button stays blocked).
        /// </summary>
        public override bool Delete() {
            return false;
        }

        public override void Action() {
            if (aux.TypeHelper.IsTypeOf(Attachment, Marker.BaseAttachmentComment.MimeEnum.Pdf)) {
                // The indicator is shown before opening, and the callback passed to ShowPDF hides
                // it again.
                IsIndicatorVisible = true;
                Action afterOpen = () => {
                    IsIndicatorVisible = false;
                };
                AttachmentsStorage.Instance.ShowPDF(Attachment, afterOpen);
            }
            else {
                // Setting the id switches the app to the full-view screen, which then loads this
                // image.
                AttachmentFullViewScreen.Instance.VisualizedModelId = Id;
            }
        }

        /// <summary>
        /// Открытие диалогового окна на запись внешнего файла
        /// </summary>
        public override void Export() {
            if (LoadedProject.Instance == null || Descriptor == null) {
                return;
            }

            // A cancelled dialog does nothing. An approved one runs the export on the progress
            // screen and reverts the state when the export finishes.
            Action<bool, string> openSaveAnswer = (approved, fullPath) => {
                if (!approved) {
                    return;
                }

                var exportingEnumerator = Export(fullPath);

                ProgressScreen.OperationName = string.Format(aux.UserText.Exporting, Title);
                ProgressScreen.Information = string.Empty;

                Action onFinish = () => {
                    FeaturesController.Instance.RevertState();
                };

                Func<MessageBoxWindow.UserDecisionEnum, bool> proxyAction = (result) => {
                    return false;
                };

                ProgressScreen.Run(exportingEnumerator, proxyAction, onFinish, true);
            };

            string extentionOfSaveFile = string.Empty;
            if (IsImage) {
                // The dialog filter follows the attachment type, while the default extension
                // passed is jpg in both cases.
                extentionOfSaveFile = "JPG Files|*.jpg||";
            }
            else {
                extentionOfSaveFile = "PDF Files|*.pdf||";
            }

            // Colons in the title become dots, because ':' is not accepted in file names on common
            // file systems.
            var originalName = Title.Replace(':', '.');
            NativeDialogs.OpenSaveFileDialog(openSaveAnswer, originalName, extentionOfSaveFile, "jpg");
        }

        /// <summary>
        /// Progress goes to 0.25 after the checks and to 0.85 once the bytes arrive. It reaches 1
        /// when writing ends or any step fails. The loop yields the current value until then, then
        /// yields 1 once more.
        /// </summary>
        public override IEnumerable<float> Export(string fullPath) {
            ExportingProgress = 0;

            if (LoadedProject.Instance == null || Attachment == null) {
                yield break;
            }

            ExportingProgress = 0.25f;
            var marker = AttachmentsStorage.Instance.GetMarker(Attachment);
            if (marker == null || string.IsNullOrEmpty(fullPath)) {
                ExportingProgress = 1;
                yield break;
            }

            Action<ResultInfo, string> answer = (result, path) => {
                // A failed or empty answer sets progress to 1, which lets the waiting loop end.
                if (result.res != Result.OK || string.IsNullOrEmpty(path)) {
                    ExportingProgress = 1;
                    return;
                }

                Action<byte[]> answer2 = (buffer) => {
                    ExportRawData(fullPath, buffer);
                };
                ProjectHelper.RequestToDownloadImage(path, true, FilterMode.Point, answer2);
            };
            Marker.api.RequestAttachment(marker, Attachment, false, answer);

            while (ExportingProgress < 1) {
                yield return ExportingProgress;
            }
            yield return 1;
        }

        /// <summary>
        /// Never overwrites a file: while the path exists, suffixes _0, _1 and so on are tried, for
        /// example photo.jpg, then photo_0.jpg, then photo_1.jpg. Errors are logged and shown to
        /// the user. The finally block always sets progress to 1, which ends the export iterator.
        /// </summary>
        void ExportRawData(string path, byte[] buffer) {
            try {
                ExportingProgress = 0.85f;

                // A missing buffer or path shows a confirmation message and writes nothing.
                if (buffer == null || string.IsNullOrEmpty(path)) {
                    aux.Trace.Confirmation(string.Format(UserText.CantExportItem, Title), UserText.Continue, UserText.Cancel);
                    return;
                }
                var basePath = System.IO.Path.GetDirectoryName(path);
                var extention = System.IO.Path.GetExtension(path);
                var baseFileName = System.IO.Path.GetFileNameWithoutExtension(path);

                var fileName = string.Format("{0}{1}", baseFileName, extention);
                int index = 0;
                while (System.IO.File.Exists(path)) {
                    fileName = string.Format("{0}_{1}{2}", baseFileName, index++, extention);
                    path = System.IO.Path.Combine(basePath, fileName);
                }

                System.IO.File.WriteAllBytes(path, buffer);
            }
            catch (System.Exception e) {
                Debug.LogException(e);
                aux.Trace.Error(string.Format(UserText.CantExportItem, Title));
            }
            finally {
                ExportingProgress = 1;
            }
        }

        protected override void RequestPreview(Action<Texture> answer) {
            RequestImage(true, answer);
        }

        /// <summary>
        /// small selects the preview instead of the full image. PDFs, a null callback, or a missing
        /// project or marker return without calling answer, while an empty path answers null.
        /// </summary>
        public void RequestImage(bool small, Action<Texture> answer) {
            if (answer == null || !IsImage) {
                return;
            }

            Project project = LoadedProject.Instance;
            if (project == null) {
                return;
            }

            var marker = AttachmentsStorage.Instance.GetMarker(Attachment);
            if (marker == null) {
                return;
            }

            Action<ResultInfo, string> request = (ResultInfo res, string path) => {
                if (string.IsNullOrEmpty(path)) {
                    answer.Invoke(null);
                }
                else {
                    ProjectHelper.RequestToDownloadImage(path, true, FilterMode.Point, answer);
                }
            };
            vim.Marker.api.RequestAttachment(marker, Attachment, small, request);
        }

        /// <summary>
        /// Spawns the view on the first repaint, then refreshes its position, title and visual
        /// state, and shows either the preview texture or the PDF placeholder with its indicator.
        /// </summary>
        public override void Repaint(float x, float y) {
            if (View == null) {
                View = Spawn();
            }
            LoadContent();

            AttachmentView item = View as AttachmentView;
            item.Refresh(x, y, Order);
            item.Refresh(Title); 
            item.Refresh(VisualState);

            if (IsImage) {
                item.Refresh(PreviewTexture);
            }
            else {
                item.RefreshPdfPreview(IsIndicatorVisible);
            }
        }

        public override void OnDataWasChangedHandler(ChangesEnum changes) {
            base.OnDataWasChangedHandler(changes);
            AttachmentView item = View as AttachmentView;
            // Only PDF items react here, redrawing the placeholder and indicator after a
            // VisualState change.
            if (changes.Has(ChangesEnum.VisualState)) {
                if (!IsImage) {
                    item.RefreshPdfPreview(IsIndicatorVisible);
                }
            }
        }
    }
}
