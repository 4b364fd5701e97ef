/*
 * Gallery model for a project tile, backed by a revision-control ProjectItem that can be local or
 * cloud, cached or not. Assigning Project derives the Id, Title, modification date, status text
 * and ProjectElementState flags. It also marks the preview for reload when its link changes and
 * reports a Kind change when archive or suspension status flips. Spawn wires the view to handlers
 * for edit, delete, cache clearing, unsubscribing and loading from cache. Repaint pushes all
 * derived state to the ProjectElementView, while OnDataWasChangedHandler pushes only the parts
 * named in the change flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using aux;
using amazon.lib;
using ProjectItem = amazon.lib.RevisionControl.ProjectItem;
using application.logic;
using vim;
using ralveto;

namespace ui.screens.gallery.mvc
{
    public sealed class ProjectElementModel : GalleryElementModel
    {
        /// <summary>
        /// Bit flags combined in ProjectElementState. UpdateProjectElementState recomputes Loaded,
        /// UpdateAvailable, Unsubscribable, ClearCachable, LoadCache, Deletable and Cloud, and
        /// leaves Edit, Menu and Duplicatable as they were.
        /// </summary>
        [Flags]
        public enum ProjectElementStateEnum
        {
            None = 0, UpdateAvailable = 1, Loaded = 2, Edit = 4, Menu = 8, Deletable = 16, ClearCachable = 32, Unsubscribable = 64, LoadCache = 128, Cloud = 256, Duplicatable = 512
        }

        private ProjectItem _project;
        private ProjectElementStateEnum _projectElementState;
        public ProjectElementModel(ProjectItem data, GalleryScrollView _controller, GalleryElementView _viewPrefab) : base(_controller, _viewPrefab)
        {
            Project = data;
        }

        /// <summary>
        /// Cloud projects with a cache and detached projects also show the file path of their
        /// reference. Others show only the Id and the modification date.
        /// </summary>
        public string Tooltip
        {
            get
            {
                if (Project.IsCloud && Project.HasCache)
                    return string.Format("Id: {0} ({1})\n{2:dd/MM/yyyy HH:mm:ss}", this.Id, Project.Reference.FilePath, ModificationDate);
                else if (Project.HadBeenDetached)
                    return string.Format("Id: {0} ({1})\n{2:dd/MM/yyyy HH:mm:ss}", this.Id, Project.Reference.FilePath, ModificationDate);
                else
                    return string.Format("Id: {0}\n{1:dd/MM/yyyy HH:mm:ss}", this.Id, ModificationDate);
            }
        }

        public string DetailInformation { get; private set; }

        public ProjectItem Project 
        {
            get { return _project; }
            set
            {
                // The previous item is kept so UpdateContent and CheckFilter can compare it with
                // the new one. On the first assignment it is null.
                ProjectItem old = _project;
                // The stored item is a new ProjectItem constructed from the value, not the
                // assigned instance itself.
                _project = new amazon.lib.RevisionControl.ProjectItem(value);
                Id = _project.Id;
                Title = _project.Title;

                // Cloud projects without a cache take the cloud modification time, or the cache
                // creation time if the cloud entry is not valid. Other projects prefer the
                // last-opened time that ProjectOpener recorded for the Uri, and fall back the same
                // way when none is recorded or it fails to parse.
                DateTime date = default(DateTime);
                if(Project.IsCloud && !Project.HasCache)
                    date = Project.IsValidCloud ? Project.CloudModified : Project.CacheCreated;
                else
                {
                    string dateString;
                    bool found = ProjectOpener.lastOpenedProjects.TryGetValue(Project.Uri, out dateString) 
                        && DateTime.TryParse(dateString, out date);

                    if (!found)
                        date = Project.IsValidCloud ? Project.CloudModified : Project.CacheCreated;
                }
                ModificationDate = date;

                // Local projects show Local. Cloud projects show Offline unless the cloud entry is
                // valid and Web.LastConnected is true. In that case they show, in this priority,
                // Archived, Suspended, WasUpdated, SharedLocation for local-storage references, or
                // Cloud.
                DetailInformation = Project.IsCloud
                    ? Project.IsValidCloud && Web.LastConnected
                        ? Project.CloudArchived
                            ? UserText.Archived
                            : Project.CloudSuspended
                                ? UserText.Suspended
                                : IsUpdateAvailable
                                    ? UserText.WasUpdated
                                    : Project.Reference.IsLocalStorage
                                        ? UserText.SharedLocation
                                        : UserText.Cloud
                        : UserText.Offline
                    : UserText.Local;

                // RefreshProjectState runs after Id is set because it matches the loaded project
                // by Id. It may also replace the Title set above.
                RefreshProjectState();
                UpdateContent(old, Project);
                CheckFilter(old, Project);
            }
        }

        /// <summary>
        /// Compares preview links case-insensitively, treating a null item as an empty link. A
        /// change marks the content UNLOADED, so a first assignment that has a link does so too.
        /// </summary>
        private void UpdateContent(ProjectItem from, ProjectItem to)
        {
            string old = null == from ? string.Empty : from.SmallPreviewLink;
            string current = null == to ? string.Empty : to.SmallPreviewLink;
            if (0 != string.Compare(old, current, true))
                ContentState = ContentStateEnum.UNLOADED;
        }

        /// <summary>
        /// Only archive and suspension changes are reported, as ChangesEnum.Kind. Nothing is
        /// reported when either side is null.
        /// </summary>
        private void CheckFilter(ProjectItem from, ProjectItem to)
        {
            if (null == from || null == to)
                return;

            bool changed = false;
            changed |= from.CloudArchived != to.CloudArchived;
            changed |= from.CloudSuspended != to.CloudSuspended;

            if (changed)
                FierOnDataChanged(ChangesEnum.Kind);
        }

        /// <summary>
        /// Project tiles are not selectable, which is why Select and Unselect throw
        /// NotSupportedException.
        /// </summary>
        public override bool IsSelectable
        {
            get { return false; }
        }

        public override void Select()
        {
            throw new NotSupportedException();
        }

        public override void Unselect()
        {
            throw new NotSupportedException();
        }

        public override void Highlight()
        {
            VisualState |= VisualStateEnum.Highlighted;
        }

        public override void Unhighlight()
        {
            VisualState &= ~VisualStateEnum.Highlighted;
        }

        /// <summary>
        /// Opens the project. On success, input is blocked unless a message box is the current
        /// screen. On failure, the FeaturesController state is reverted.
        /// </summary>
        public override void Action()
        {
            if (null == this.Project)
            {
                string msg = string.Format(UserText.CantOpenProject, string.Empty);
                Trace.Error(msg);
                return;
            }

            bool result = Singleton<ProjectOpener>.Instance.Open(Project, false);
            if (result)
            {
                ScreensEnum current = Singleton<FeaturesController>.Instance.CurrentState;
                if (ScreensEnum.MEASSAGE_BOX != current)
                    UIHelper.IgnoreInput = true;
            }
            else
            {
                Singleton<FeaturesController>.Instance.RevertState();
            }
        }

        /// <summary>
        /// When this project is the loaded one, it is unloaded first. Cloud projects are removed
        /// through RevisionControl.RemoveProject, while local ones only have their caches cleared,
        /// and that call's result is returned.
        /// </summary>
        public override bool Delete()
        {
            if (null == this.Project)
                return false;
            bool isTheSameProject = null != LoadedProject.Instance;
            isTheSameProject = isTheSameProject && ProjectHelper.Id(LoadedProject.Instance) == this.Project.Id;

            if (isTheSameProject)
                LoadedProject.Instance = null;

            if (Project.IsCloud)
            {
                var delOperation = amazon.lib.RevisionControl.RemoveProject(this.Project.Reference);
                return delOperation.IsOk;
            }
            else
            return amazon.lib.RevisionControl.ClearCaches(this.Project.Reference);
                
        }

        /// <summary>
        /// Uses the same unloading step as Delete, then clears the caches for the reference whether
        /// the project is cloud or local.
        /// </summary>
        public bool ClearCaches()
        {
            if (null == this.Project)
                return false;
            bool isTheSameProject = null != LoadedProject.Instance;
            isTheSameProject = isTheSameProject && ProjectHelper.Id(LoadedProject.Instance) == this.Project.Id;

            if (isTheSameProject)
                LoadedProject.Instance = null;

            return amazon.lib.RevisionControl.ClearCaches(this.Project.Reference);
        }

        /// <summary>
        /// The status button focuses this tile in the Controller; the other buttons go to the
        /// handlers below.
        /// </summary>
        protected override GalleryElementView Spawn()
        {
            ProjectElementView result = base.Spawn() as ProjectElementView;
            result.OnStatusWasClicked += delegate
            {
                Controller.FocusedItem = this;
            };
            result.OnEditWasClicked += EditHandler;
            result.OnDeleteWasClicked += DeleteHandler;
            result.OnClearCacheWasClicked += ClearCacheHandler;
            result.OnUnsubscribeWasClicked += UnsubscribeHandler;
            result.OnLoadCasheWasClicked += LoadCacheHandler;
            return result;
        }

        /// <summary>
        /// Unless the project is a valid cloud project and Web.LastConnected is true, the preview
        /// is read locally. It comes from the loaded project when its ProjectPath equals Id;
        /// otherwise the project file is opened and disposed after reading. A failure while opening
        /// is logged, and answer gets null. Online cloud projects download the small preview link,
        /// or get null when there is none.
        /// </summary>
        protected override void RequestPreview(Action<UnityEngine.Texture> answer)
        {
            if (!Project.IsCloud || !Project.IsValidCloud || !Web.LastConnected)
            {
                Texture tex = null;
                var head = LoadedProject.Instance;
                if (null == head || Id != head.ProjectPath)
                {
                    try
                    {
                        string path = Project.Reference.FilePath;
                        using (head = ralveto.Project.Open(path,null,true,false))
                        {
                            tex = ProjectHelper.GetPreviewFromLocalProject(head);
                        }

                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }

                    
                }
                else
                {
                    tex = ProjectHelper.GetPreviewFromLocalProject(head);
                }

                answer(tex);

            }
            else if (!string.IsNullOrEmpty(Project.SmallPreviewLink))
            {
                ProjectHelper.RequestToDownloadImage(Project.SmallPreviewLink, true, FilterMode.Point, answer);
            }
            else
            {
                answer(null);
            }
        }

        /// <summary>
        /// Only an actual change of flags fires a VisualState change.
        /// </summary>
        public ProjectElementStateEnum ProjectElementState 
        {
            get { return _projectElementState; }
            set
            {
                if (_projectElementState == value) return;

                _projectElementState = value;
                FierOnDataChanged(ChangesEnum.VisualState);
            }
        }

        private ProjectElementStateEnum UpdateProjectElementState(ProjectElementStateEnum state)
        {
            bool loaded = ProjectHelper.Match(LoadedProject.Instance, Id, true);
            if (loaded)
                state |= ProjectElementStateEnum.Loaded;
            else
                state &= ~ProjectElementStateEnum.Loaded;

            if (IsUpdateAvailable)
                state |= ProjectElementStateEnum.UpdateAvailable;
            else
                state &= ~ProjectElementStateEnum.UpdateAvailable;

            // Unsubscribable needs a valid cloud project whose access is not INHERITED and whose
            // CloudUpdated is true.
            bool unsubscribable = Project.IsCloud 
                && Project.IsValidCloud
                && (Project.CloudAccess != ProjectAccess.INHERITED)
                && Project.CloudUpdated;

            if (unsubscribable)
                state |= ProjectElementStateEnum.Unsubscribable;
            else
                state &= ~ProjectElementStateEnum.Unsubscribable;

            if (Project.IsCloud && Project.HasCache)
                state |= ProjectElementStateEnum.ClearCachable;
            else
                state &= ~ProjectElementStateEnum.ClearCachable;

            if (Project.IsCloud && Project.IsValidCloud)
                state |= ProjectElementStateEnum.LoadCache;
            else
                state &= ~ProjectElementStateEnum.LoadCache;

            // Local projects are always deletable. A cloud project is deletable only when it is
            // valid and neither suspended nor archived.
            bool deletable = !Project.IsCloud
                || (Project.IsValidCloud && !Project.CloudSuspended && !Project.CloudArchived);

            if(deletable)
                state |= ProjectElementStateEnum.Deletable;
            else
                state &= ~ProjectElementStateEnum.Deletable;

            if (Project.IsCloud)
                state |= ProjectElementStateEnum.Cloud;
            else
                state &= ~ProjectElementStateEnum.Cloud;

            return state;
        }

        /// <summary>
        /// Recomputes the flags, then picks the title. The loaded project's title is used when
        /// ProjectHelper.Match accepts it with the last argument true but not with false; otherwise
        /// the item's own title is used.
        /// </summary>
        public void RefreshProjectState()
        {
            ProjectElementState = UpdateProjectElementState(ProjectElementState);
            ralveto.Project activeProject = LoadedProject.Instance;
            if (aux.ProjectHelper.Match(activeProject, Id,true) && !aux.ProjectHelper.Match(activeProject, Id,false))
                Title = activeProject.Title;
            else 
                Title = Project.Title;
        }

        /// <summary>
        /// True for a valid cloud project with a valid cache whose cloud and cache revisions
        /// differ.
        /// </summary>
        public bool IsUpdateAvailable
        {
            get { return null != Project 
                && Project.IsCloud 
                && Project.IsValidCloud
                && Project.IsValidCache
                    && Project.CloudRevizion != Project.CacheRevizion; }
        }

        private void EditHandler()
        {
            Singleton<ProjectsScreen>.Instance.EditedElement = this;
        }

        /// <summary>
        /// Deletes only after confirmation and reports a failure with the title. The tile is not
        /// removed from the Controller here.
        /// </summary>
        private void DeleteHandler()
        {
            Action<bool> reallyDeleteHandler = delegate(bool wasApproved)
            {
                if (!wasApproved)
                    return;

                bool result = Delete();
                if (!result)
                {
                    Trace.Error(string.Format(aux.UserText.CantDeleteItem, Title));
                }
            };
            Singleton<MessageBoxWindow>.Instance.ShowConfirmation(UserText.reallyDelete, reallyDeleteHandler);
        }

        /// <summary>
        /// The statistic is recorded for both answers, before the approval check. After a
        /// successful clear, the edited element is reset, and a project without a valid cloud entry
        /// is removed from the gallery.
        /// </summary>
        private void ClearCacheHandler()
        {
            Action<bool> reallyCacheClear = delegate(bool wasApproved)
            {
                Dictionary<string, string> stats = new Dictionary<string, string>() { { "user_approved_action", wasApproved.ToString() } };
                Statistics.AddStat(StatActionType.ProjectRevisionRevert, stats);
                if (!wasApproved)
                    return;

                bool result = ClearCaches();
                if (!result)
                {
                    Trace.Error(string.Format(UserText.cantClearCache, Title));
                }
                else
                {
                    Singleton<ProjectsScreen>.Instance.EditedElement = null;
                    if (!Project.IsValidCloud)
                    {
                        Controller.RemoveElement(this);
                    }
                }
            };

            Singleton<MessageBoxWindow>.Instance.ShowConfirmation(UserText.reallyClearCache, reallyCacheClear);
        }

        /// <summary>
        /// After confirmation and a successful unsubscribe, editing is reset and the tile is
        /// removed from the gallery.
        /// </summary>
        private void UnsubscribeHandler()
        {
            Action<bool> reallyCacheClear = delegate(bool wasApproved)
            {
                if (!wasApproved)
                    return;

                bool result = Singleton<RevisionControl>.Instance.UnsubscribeProject(Project.Reference);
                if (!result)
                {
                    Trace.Error(string.Format(UserText.cantUnsubscribe, Title));
                }
                else
                {
                    Singleton<ProjectsScreen>.Instance.EditedElement = null;
                    Controller.RemoveElement(this);
                }
            };

            Singleton<MessageBoxWindow>.Instance.ShowConfirmation(UserText.reallyUnsubscribe, reallyCacheClear);
        }

        /// <summary>
        /// Records a statistic, then opens the project through ProjectOpener with the second
        /// argument true, unlike Action, which passes false.
        /// </summary>
        private void LoadCacheHandler()
        {
            if (null == Project)
            {
                string msg = "Can't load project cache";
                Trace.Error(msg);
                return;
            }

            Statistics.AddStat(StatActionType.CreateVideoTrack, null);

            bool result = Singleton<ProjectOpener>.Instance.Open(Project, true);
        }

        /// <summary>
        /// Repaint pushes the full state (flags, tooltip and status) every time, while the change
        /// handler below pushes only what changed.
        /// </summary>
        public override void Repaint(float x, float y)
        {
            base.Repaint(x, y);
            var element = View as ProjectElementView;

            element.Refresh(VisualState, ProjectElementState);
            element.RefreshTooltip(Tooltip);
            element.RefreshStatus(DetailInformation);
        }

        /// <summary>
        /// Returns early when no ProjectElementView is attached. A VisualState change refreshes
        /// flags and status, an Id change refreshes the tooltip, and a Title change refreshes the
        /// title.
        /// </summary>
        public override void OnDataWasChangedHandler(ChangesEnum changes)
        {
            base.OnDataWasChangedHandler(changes);

            var element = View as ProjectElementView;

            if (null == element)
                return;

            if (changes.Has(ChangesEnum.VisualState))
            {
                element.Refresh(VisualState, ProjectElementState);
                element.RefreshStatus(DetailInformation);
            }
            if (changes.Has(ChangesEnum.Id))
            {
                element.RefreshTooltip(Tooltip);
            }
            if (changes.Has(ChangesEnum.Title))
            {
                element.Refresh(Title);
            }
        }
    }
}
