/*
 * Fills the gallery with one element per Project.Track of the loaded project and keeps it in step
 * with documents added to or removed from the project. Connect and Disconnect subscribe and
 * unsubscribe the same handlers on ProjectManager, SceneLoader and BuildActivated. A full Build
 * runs on each scene load and scans every track. Incremental add and remove events go through the
 * same per-document Add and Remove. Each one skips documents that are not tracks, and Add also
 * skips tracks the controller already holds by UUID.
 */
using System.Collections.Generic;
using aux;
using UnityEngine;
using ralveto;
using vim;
using System.Linq;
using Project=ralveto.Project;

namespace ui.screens.gallery.mvc
{
    public sealed class VideoTracksBuilder : GalleryElemetsBuilder
    {
        #region constructors

        public VideoTracksBuilder()
        {
        }

        #endregion

        #region implementation of abstract members

        public override string NoElementsMessage
        {
            get
            {
                Project prj = LoadedProject.Instance;
                // Shows the loading text until a project is loaded, then a message that includes
                // the project title.
                return prj == null ? UserText.Loading : string.Format(UserText.YouDontHaveAnyVideotracks,prj.Title);
            }
        }
        #endregion

        #region overriden methods of base class

        public override void Connect ()
        {
            base.Connect ();
            aux.Singleton<ProjectManager>.Instance.Prj4_AddedDocuments+=Add;
            aux.Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments+=Remove;
            aux.Singleton<SceneLoader>.Instance.SceneLoaded+=Build;
            BuildActivated+=BuildWasActivated;
        }

        public override void Disconnect ()
        {
            base.Disconnect ();
            aux.Singleton<ProjectManager>.Instance.Prj4_AddedDocuments-=Add;
            aux.Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments-=Remove;
            aux.Singleton<SceneLoader>.Instance.SceneLoaded-=Build;
            BuildActivated-=BuildWasActivated;
        }

        #endregion

        #region event handlers

        private void Build(string sceneName)
        {
            Build();
        }
        private void BuildWasActivated(bool activated)
        {
        }
        #endregion

        #region implementation of abstract members
        public override void Build()
        {
            // BuildStarted and BuildStoped bracket the scan in pairs, so listeners see a start and
            // a stop for every build.
            BuildStarted();
            BuildInternal();
            BuildStoped();
        }

        protected override void BuildInternal ()
        {
            Project prj = LoadedProject.Instance;
            if (prj == null)
                return;

            List<Project.Track> tracks = prj.Prj4_GetTracks();
            Debug.Log("------------------------------\n request to build videotracks...");
            // Where is lazy: Count() is what actually calls Add for each track. Enumerating added
            // again would call Add a second time, although tracks already present are skipped.
            var added = tracks .Where( Add);
            int videotracks = added.Count();
            // Elements are reordered and refreshed only when the gallery is visible and at least
            // one track was added.
            if(Controller.IsVisible && videotracks>0)
            {
                Controller.ReorderElements();
                Controller.Refresh();
            }

        }

        #endregion

        #region event hadlers

        private void Add(List<Project.IDocument> items)
        {
            // Count() triggers the adds, and the controller reorders only when at least one
            // element was added.
            var added = items.Where(Add);
            if (added.Count() > 0)
            {
                Controller.ReorderElements();
                Controller.Refresh();
            }
        }
        private void Remove(List<Project.IDocument> items)
        {
            var removed = items.Where(Remove);
            if (removed.Count() > 0)
            {
                // A removal refreshes the gallery without reordering it.
                Controller.Refresh();
            }
        }

        private bool Add(Project.IDocument _item)
        {
            // Documents that are not tracks are not counted as added.
            Project.Track item = _item as Project.Track;
            if (item == null)
                return false;

            try
            {
                // A track whose UUID is already in the controller counts as not added, so repeated
                // scans do not create duplicates.
                if (Controller.Find((item.UUID)) != null)
                    return false;

                var model = new VideoTrackElementModel(new DocumentGalleryWrapper(item), Controller, elementViewPrefab);
                if (model == null)
                    return false;

                return Controller.AddItem2Gallery(model);
            }
            catch (System.Exception err)
            {
                // Errors while building an element are logged and reported as not added, so one
                // bad track does not stop the rest.
                Debug.LogException(err);
                return false;
            }
        }

        private bool Remove(Project.IDocument _item)
        {
            Project.Track item = _item as Project.Track;
            if (item == null)
                return false;

            try
            {
                var elm = Controller.Find(item.UUID);
                // Whether the track counts as removed depends on RemoveElement's result for the
                // element found by UUID.
                return Controller.RemoveElement(elm);
            }
            catch (System.Exception err)
            {
                Debug.LogException(err);
                return false;
            }
        }
        #endregion
    }
}
