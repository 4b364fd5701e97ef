/*
 * Fills the gallery with projects and keeps it in step with ProjectManager. BuildInternal requests
 * the project list and keeps the request as BuildWorker. Connect subscribes the add, remove and
 * change handlers to ProjectManager's events and Disconnect removes them, so the two calls must be
 * paired. The handlers match each ProjectItem to a gallery element by its Id.
 */
using ralveto;
using aux;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using static amazon.lib.RevisionControl;

namespace ui.screens.gallery.mvc
{
    public sealed class ProjectsBuilder : GalleryElemetsBuilder
    {
        public override string NoElementsMessage
		{
			get { return UserText.YouDontHaveAnyProjects; }
		}

        public override void Connect() {
			base.Connect();

			// Add, Remove and Change are overloaded; the overload that fits each event's delegate
			// type is the one subscribed.
			Singleton<ProjectManager>.Instance.AddedProjects += Add;
		    Singleton<ProjectManager>.Instance.RemovedProjects += Remove;
		    Singleton<ProjectManager>.Instance.ChangedProjects += Change;
		}

		public override void Disconnect()
		{
			base.Disconnect();

		    Singleton<ProjectManager>.Instance.AddedProjects -= Add;
		    Singleton<ProjectManager>.Instance.RemovedProjects -= Remove;
		    Singleton<ProjectManager>.Instance.ChangedProjects -= Change;
		}

		protected override void BuildInternal() {
			UnityEngine.Debug.Log("------------------------------\n request to build projects....");
			BuildWorker = Singleton<ProjectManager>.Instance.RequestProjectList();
		}

        /********/
        //Project
        /********/
        private bool Add(ProjectItem project) {
            if (project == null) {
				return false;
            }

            string id = project.Id;
            // An empty id, or an id already in the gallery, is skipped, so one project never gets
            // two elements.
            if (string.IsNullOrEmpty(id) || Controller.Find(id) != null) {
				return false;
            }

			var projectModel = new ProjectElementModel(project, Controller, elementViewPrefab);
            if (projectModel == null)
				return false;

			return Controller.AddItem2Gallery(projectModel);
        }

		/// <summary>
		/// Drops the bool result so the method fits List.ForEach's Action.
		/// </summary>
		private void Add2(ProjectItem project) {
			Add(project);
		}

        private void Add(List<ProjectItem> projects) {
			projects.ForEach( Add2 );
        }

        private void Remove(List<ProjectItem> projects) {
			// Ids not found in the gallery are logged and skipped rather than stopping the loop.
			foreach (ProjectItem project in projects) {
				GalleryElementModel projectElement = Controller.Find(project.Id);
				if (projectElement == null) {
					UnityEngine.Debug.LogWarning("Can't find and remove project from gallery: " + project.Id + ", Title: " + project.Title);
					continue;
				}

				Controller.RemoveElement(projectElement);
			}
			
        }

        private bool Change(ProjectItem project) {
			// Replaces the Project on the existing model; an unknown id or a non-project element
			// returns false.
			ProjectElementModel projectElementModel = Controller.Find(project.Id) as ProjectElementModel;

			if (projectElementModel == null )
				return false;

			projectElementModel.Project = project;

			return true;
		}

		private void Change2(ProjectItem project) {
			Change( project );
		}

        private void Change(List<ProjectItem> projects) {
			projects.ForEach( Change2 );
        }

		/// <summary>
		/// Returns null for a null or empty collection, a plain copy when no predicate is given,
		/// and otherwise the matching items in their original order.
		/// </summary>
		private IList<T> Where<T> (ICollection<T> collection, Func<T, bool> predicate) {
			if (collection == null || collection.Count == 0)
				return null;

			if (predicate == null)
				return collection.ToList();

			var results = new List<T>(collection.Count);
			foreach (var item in collection) {
				if (!predicate(item))
					continue;

				results.Add(item);
			}

			return results;
		}
    }
}
