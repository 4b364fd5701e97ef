/*
 * Fills the attachments gallery with one AttachmentModel per attachment comment, keyed by GUID and
 * skipping ids already present. A full build adds the attachments held by AttachmentsStorage and
 * starts a comment sync for every marker. While connected, added markers, added comments and
 * deleted markers update the gallery live, but only while the gallery or the full view is visible.
 * A counter of pending syncs brackets this work with BuildStarted and BuildStoped.
 */
using application.logic;
using aux;
using System.Collections.Generic;
using ui.screens.gallery.mvc;
using UnityEngine;

namespace ui.screens.gallery.mvc {
    public sealed class AttachmentsBuilder : GalleryElemetsBuilder {
        int tasks;

        public override string NoElementsMessage {
            get {
                var project = LoadedProject.Instance;
                // Shows the loading text while no project is loaded.
                return project == null ? aux.UserText.Loading : string.Format(aux.UserText.YouDontHaveAnyAttachments, project.Title);
            }
        }

        bool IsContextVisible {
            get { return Controller.IsVisible || AttachmentFullViewScreen.Instance.Visible; }
        }

        /// <summary>
        /// Each Connect needs a matching Disconnect; C# events accept duplicate handlers, so
        /// connecting twice would handle every marker event twice.
        /// </summary>
        public override void Connect() {
            base.Connect();

            Markers2.Instance.OnMarkersAdded += HandleMarkersAdded;
            Markers2.Instance.OnMarkerCommentsAdded += HandleMarkerCommentsAdded;
            Markers2.Instance.OnMarkersDeleted += HandleMarkersDeleted;
        }

        public override void Disconnect() {
            base.Disconnect();

            Markers2.Instance.OnMarkersAdded -= HandleMarkersAdded;
            Markers2.Instance.OnMarkerCommentsAdded -= HandleMarkerCommentsAdded;
            Markers2.Instance.OnMarkersDeleted -= HandleMarkersDeleted;
        }

        #region Progress
        bool IsBuildingInProgress {
            get { return tasks > 0; }
        }

        /// <summary>
        /// BuildStarted fires only when the count goes from 0 to 1, and BuildStoped only when it
        /// returns to 0. So three overlapping syncs raise the count to 3, and only the last
        /// completion stops the build.
        /// </summary>
        void IncreaseTasks() {
            tasks++;
            if (tasks == 1) {
                BuildStarted();
            }
        }

        void DecreaseTasks() {
            tasks--;
            if (tasks == 0) {
                BuildStoped();
            }
            // The count should never drop below zero, and it is logged as an error if it does.
            if (tasks < 0) {
                Debug.LogError("This shouldn't happen");
            }
        }
        #endregion

        #region LiveUpdate
        void HandleMarkersAdded(List<MarkerComponent> markers) {
            if (!IsContextVisible) {
                return;
            }

            // Each new marker counts as a pending task until SyncComments calls back, and the
            // comments it already holds are added at once.
            foreach (var marker in markers) {
                IncreaseTasks();
                Markers2.Instance.SyncComments(marker.data, DecreaseTasks);
                HandleMarkerCommentsAdded(marker, marker.data.notNullComments());
            }
        }

        void HandleMarkerCommentsAdded(MarkerComponent marker, List<vim.Marker.Comment> cmnts) {
            if (!IsContextVisible) {
                return;
            }

            List<vim.Marker.AttachmentComment> items = cmnts.GetAttachments();
            Add(items);
        }

        void HandleMarkersDeleted(List<MarkerComponent> markers) {
            if (!IsContextVisible) {
                return;
            }

            // Gathers the attachments from every deleted marker's comments and removes them in one
            // pass.
            List<vim.Marker.AttachmentComment> deletedItems = new List<vim.Marker.AttachmentComment>();
            foreach (var marker in markers) {
                deletedItems.AddRange(aux.TypeHelper.GetAttachments(marker.data.notNullComments()));
            }
            Remove(deletedItems);
        }
        #endregion

        protected override void BuildInternal() {
            List<vim.Marker.AttachmentComment> attachmentsForObjects = AttachmentsStorage.Instance.GetAttaches();
            // Stored attachments are added at once, and each marker's comment sync counts as a
            // pending task.
            Add(attachmentsForObjects);

            Debug.Log("------------------------------\n request to build attachments....");
            System.Action<MarkerComponent> request = (component) => {
                IncreaseTasks();
                Markers2.Instance.SyncComments(component.data, DecreaseTasks);                
            };
            Markers2.Instance.markers.ForEach(request);
        }

        void Add(List<vim.Marker.AttachmentComment> items) {
            items.ForEach(Add);
        }

        void Remove(List<vim.Marker.AttachmentComment> items) {
            items.ForEach(Remove);            
        }

        void Add(vim.Marker.AttachmentComment item) {
            if (item == null) {
                return;
            }

            // The GUID string is the gallery id, and an id already in the controller is skipped,
            // so repeated events do not add duplicates.
            string id = item.GUID.ToString();
            if (string.IsNullOrEmpty(id)) {
                return;
            }

            if (Controller.Find(id) != null) {
                return;
            }

            var wrapper = new AttachGalleryWrapper(item);
            var attachment = new AttachmentModel(wrapper, Controller, elementViewPrefab);
            if (attachment == null) {
                return;
            }

            Controller.AddItem2Gallery(attachment);
        }

        void Remove(vim.Marker.AttachmentComment item) {
            if (item == null) {
                return;
            }

            string id = item.GUID.ToString();
            if (string.IsNullOrEmpty(id)) {
                return;
            }

            // An id not found in the gallery is only logged as a warning.
            var removed = Controller.RemoveElement(id);
            if (!removed) {
                Debug.LogWarning("Can't find and remove project from gallery: , Title: " + item.Filename);
            }
        }
    }
}
