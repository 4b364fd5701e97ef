/*
 * Builds one importer source model for each CAD in the loaded project, and exposes the list
 * together with a combined schedule view and the project's sync setting. CommonScheduleModelImpl
 * is a lazily created singleton. It listens for project load and unload, host DB lock and
 * permission events, rebuilds its source list on them, and raises OnModelWasChanged so views can
 * redraw. Edits are staged: the nested schedule model writes each value to every editable source,
 * and removed sources wait in a pending list until ApplyChanges commits them. Edit entry points
 * check isBusyDB first, which is true with no project or while the host DB is locked.
 * SyncModelImpl reads and writes the one project setting that picks full or manual sync.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using DorviLin;
using aux;
using threading;
using vim;
using ralveto;
using amazon.lib;



namespace ImportAndSync
{

	public class CommonScheduleModelImpl : ICommonScheduleModel
	{
		/// <summary>
		/// Current sources, replaced wholesale by fillModels; it stays null until the first fill,
		/// so Models returns null before any project has been filled in.
		/// </summary>
		private IList<IImporterSourceModel> models;
        /// <summary>
        /// Sources taken out by RemoveSource whose CAD removal has not run yet; created on the
        /// first removal and reset to null by ApplyChanges or clearModels.
        /// </summary>
        private IList<IImporterSourceModel> modelsRemoved;
		/// <summary>
		/// Dirty flags, combined by WasChanged; ApplyChanges clears each one after it has handled
		/// that kind of change, and project load or unload resets both.
		/// </summary>
		private bool ScheduleChanged = false;
		private bool SourceChanged = false;

		public CommonScheduleModelImpl()
		{
            // These subscriptions keep the source list in step with project load and unload, host
            // DB locking and permission changes.
            Singleton<ProjectOpener>.Instance.AfterLoad +=  projectAfterLoad;
            LoadedProject.OnProjectWillUnloaded += projectBeforeUnload;
            ViewerMaster.OnLockHostDB += onLockHostDB;

            Marker.api.OnPermissionsChanged += onPermissionsChanged;

            // Both inner models get a back reference so they can share this instance's Models list
            // and isBusyDB check.
            ScheduleModel = new CommonScheduleModelInternal(this);
            SyncModel = new SyncModelImpl(this);

            // With no project loaded yet, the list is filled later by projectAfterLoad.
            if (this.project != null)
				fillModels();
		}

        /// <summary>
        /// Busy means nothing can be edited: no project is loaded, or the host DB is locked, in
        /// which case every read of this property also logs an error.
        /// </summary>
        public bool isBusyDB
        {
            get
            {
                if (this.project == null)
                    return true;

                if (ViewerMaster.instance != null && ViewerMaster.instance.IsLockHostDB)
                {
                    Trace.Error(UserText.ErrorProjectIsLocked);
                    return true;
                }
                return false;
            }
        }

        private ralveto.Project project
        {
            get { return LoadedProject.Instance; }
        }

		public bool WasChanged
		{
			get { return this.ScheduleChanged || this.SourceChanged; }
		}

		public IList<IImporterSourceModel> Models
		{
			get { return this.models; }
		}


        public IScheduleModel ScheduleModel
        {
            get;
            private set;
        }

        public SyncModelImpl SyncModel
        {
            get;
            private set;
        }

        /// <summary>
        /// True when the editable sources disagree on any of the four schedule fields, meaning no
        /// single shared value can stand for them all. Example: sources [read-only, A(active, Mon,
        /// 12:00), B(active, Mon, 13:00)] gives firstModel A; the second loop then compares A with
        /// itself and B with A, finds the times differ, and returns true. The count check covers
        /// all sources, not only editable ones.
        /// </summary>
        public bool DoScheduleCustomSettingsEnable
		{
			get
			{
				int cnt = this.Models.Count;
                if (cnt < 2)
                    return false;

                IImporterSourceModel firstModel = null;
				int i = 0;
				for (; i < cnt; i++)
				{
					IImporterSourceModel model = this.Models[i];
					if (model.IsEditable)
					{
						firstModel = model;
						break;
					}
				}

                if (firstModel == null)
                    return false;

                // The scan resumes at the index of firstModel, so sources before it, which are all
                // read-only, are never compared.
                for (; i < cnt; i++)
                {
                    IImporterSourceModel model = this.Models[i];
                    if (model.IsEditable)
                    {
                        if (model.ScheduleModel.IsScheduleActive != firstModel.ScheduleModel.IsScheduleActive
                            || model.ScheduleModel.ScheduleDay != firstModel.ScheduleModel.ScheduleDay
                            || model.ScheduleModel.ScheduleTime != firstModel.ScheduleModel.ScheduleTime
                            || model.ScheduleModel.DoesAutomaticalyCommit != firstModel.ScheduleModel.DoesAutomaticalyCommit
                        )
					        return true;
                    }
				}

				return false;
			}
		}

		/// <summary>
		/// Restores the default schedule: no days, 12:00, active, and auto-commit off where the
		/// first editable source allows it. While the setters run, enableSheduleChanges is false,
		/// so per-source change events reaching itemChanged are ignored; a single doSheduleChanges
		/// call at the end then marks the change and notifies once.
		/// </summary>
		public void Reset()
		{
            if (isBusyDB)
                return;

            this.enableSheduleChanges = false;
            if (this.ScheduleModel.IsAutomaticalyCommitEditable)
            {
			    this.ScheduleModel.DoesAutomaticalyCommit = false;
            }
			this.ScheduleModel.ScheduleDay = ScheduleDayEnum.None;
			this.ScheduleModel.ScheduleTime = TimeSpan.FromHours(12);
			this.ScheduleModel.IsScheduleActive = true;

			this.enableSheduleChanges = true;
			this.doSheduleChanges();
		}

		/// <summary>
		/// Matches by Id rather than by reference. Returns false when busy, when no Id matches, or
		/// when the match is not an ImporterSourceModelImpl. The CAD itself is only removed later
		/// by ApplyChanges; here the source just moves to the pending list and listeners are
		/// notified.
		/// </summary>
		public bool RemoveSource(IImporterSourceModel model)
		{
            if (isBusyDB)
                return false;

            ImporterSourceModelImpl delSource = null;

			foreach (IImporterSourceModel m in this.Models)
			{
				if (m.Id == model.Id)
				{
                    delSource = m as ImporterSourceModelImpl;
					break;
				}
			}


            if (delSource == null)
                return false;

            if (modelsRemoved == null)
                modelsRemoved = new List<IImporterSourceModel>();
            modelsRemoved.Add(delSource);

            this.models.Remove(delSource);
			this.SourceChanged = true;
			this.doSourceChanges();
            return true;
		}

		public event Action OnModelWasChanged;

		/// <summary>
		/// Gate read by doSheduleChanges; Reset turns it off so that its batch of writes produces
		/// one notification.
		/// </summary>
		private bool enableSheduleChanges = true;
		private void doSheduleChanges()
		{
			if (this.enableSheduleChanges)
			{
				this.ScheduleChanged = true;

				if (this.OnModelWasChanged != null)
					this.OnModelWasChanged();
			}
		}

		/// <summary>
		/// Attached in fillModels to the schedule model of each editable source, so a per-source
		/// schedule change marks ScheduleChanged.
		/// </summary>
		private void itemChanged()
		{
			this.doSheduleChanges();
		}

		/// <summary>
		/// Only notifies; callers set SourceChanged themselves.
		/// </summary>
		private void doSourceChanges()
		{
			if (this.OnModelWasChanged != null)
				this.OnModelWasChanged();
		}

		/// <summary>
		/// Commits staged edits in order: the schedule first, then pending removals (CAD removed,
		/// then the source cleaned), then the scene. Returns null when busy, when only the schedule
		/// changed, or when no sources remain. It returns a process only when sources remain after
		/// a removal, and the editor launch completes that process. Listeners are notified even
		/// when nothing was staged.
		/// </summary>
		public ralvetoAsyncProcess ApplyChanges()
		{
			ralvetoAsyncProcess result = null;
            if (isBusyDB)
                return result;

			if (this.ScheduleChanged)
			{
				this.ScheduleModel.ApplyChanges();
                this.ScheduleChanged = false;
            }

			if (this.SourceChanged)
			{
                if (modelsRemoved != null)
                {
                    foreach (IImporterSourceModel mr in modelsRemoved)
                    {
                        var m = mr as ImporterSourceModelImpl;
                        m.Cad.Remove();
                        m.Clean();
                    }
                    this.modelsRemoved = null;
                }

                // With every source gone, the viewer scene is closed and the project's home view
                // point and viewer scene are cleared instead of relaunching the editor.
                if (this.models.Count == 0)
				{
					if (SceneBuilder2.Instance != null)
					{
						SceneBuilder2.Instance.DisableClipping(false);
						SceneBuilder2.Instance.Close();
					}

					this.project.Prj4_HomeViewPoint = null;
					this.project.Prj4_RemoveViewerScene();
				}
				else
				{
					result = new ralvetoAsyncProcess();

					// The editor receives the result's Finish and Process callbacks, which lets
					// the caller track the returned process.
					ViewerMaster.instance.LaunchEditorForApplyChanges(result.Finish, result.Process);
				}

                this.SourceChanged = false;
			}
			if (this.OnModelWasChanged != null)
				this.OnModelWasChanged();

			return result;
		}

        /// <summary>
        /// Only unlocking has an effect: the list is rebuilt and listeners notified. Rebuilding
        /// through clearModels drops any removals not yet applied.
        /// </summary>
        private void onLockHostDB(bool locked)
        {
            if (this.project == null)
                return;

            if (!locked)
            {
                this.fillModels();
                if (this.OnModelWasChanged != null)
                    this.OnModelWasChanged();
            }
        }

        /// <summary>
        /// Rebuilding recreates every source, so each one's IsEditable and its itemChanged
        /// subscription are evaluated again.
        /// </summary>
        private void onPermissionsChanged()
        {
            if (this.project == null)
                return;

            this.fillModels();
            if (this.OnModelWasChanged != null)
                this.OnModelWasChanged();
        }

        /// <summary>
        /// Only editable sources get the itemChanged subscription, so edits to read-only sources
        /// never set ScheduleChanged. The list is a new instance each time, so callers holding the
        /// old Models list keep a stale copy.
        /// </summary>
        private void fillModels()
		{
			this.clearModels();

			List<ralveto.Project.Cad> cads = this.project.Prj4_GetCads(null);
            this.models = new List<IImporterSourceModel>(cads.Count);
			foreach (var cad in cads)
			{
                var modelImpl = new ImporterSourceModelImpl(cad);
                if (modelImpl.IsEditable)
                    modelImpl.ScheduleModel.OnModelWasChanged += this.itemChanged;

                this.models.Add(modelImpl);
            }
		}

		/// <summary>
		/// Cleans both current and pending sources. The current list is emptied but kept, while the
		/// pending list is dropped to null.
		/// </summary>
		private void clearModels()
		{
			if (this.models != null)
			{
				foreach (var model in this.models)
					(model as ImporterSourceModelImpl).Clean();

				this.models.Clear();
			}
            if (this.modelsRemoved != null)
            {
                foreach (var model in this.modelsRemoved)
                    (model as ImporterSourceModelImpl).Clean();

                this.modelsRemoved = null;
            }
		}

		/// <summary>
		/// Flags are reset and listeners notified only when the loaded project has at least one
		/// CAD; with none, the flags are left as they were.
		/// </summary>
		private void projectAfterLoad (ralveto.Project prj)
		{
			this.fillModels ();
            if (this.models.Count > 0)
            {
			    this.ScheduleChanged = false;
		        this.SourceChanged = false;

				if (this.OnModelWasChanged != null)
					this.OnModelWasChanged();
			}
		}

		/// <summary>
		/// Listeners are not notified when the unload happens because the application is quitting.
		/// </summary>
		private void projectBeforeUnload (ralveto.Project prj, bool onAppQuit)
		{
			this.clearModels ();
			this.ScheduleChanged = false;
			this.SourceChanged = false;
            if (!onAppQuit)
            if (this.OnModelWasChanged != null)
					this.OnModelWasChanged();
		}


		/// <summary>
		/// Created on first access; every later caller shares this instance and its ScheduleModel
		/// and SyncModel.
		/// </summary>
		public static CommonScheduleModelImpl Instance
		{
			get
			{
				if (instance == null)
					instance = new CommonScheduleModelImpl();
				return instance;
			}
		}

		private static CommonScheduleModelImpl instance;

        #region ScheduleModelImpl

        /// <summary>
        /// Presents all editable sources as one schedule. Getters read the first editable source,
        /// except IsScheduleActive, which is true if any editable source is active. Setters write
        /// the value to every editable source and then raise this model's own event. While busy,
        /// setters do nothing and raise nothing.
        /// </summary>
        private class CommonScheduleModelInternal : IScheduleModel
        {
            CommonScheduleModelImpl THIS;
            public CommonScheduleModelInternal(CommonScheduleModelImpl _THIS)
            {
                this.THIS = _THIS;
            }


            /// <summary>
            /// Null when no source is editable; the getters then fall back to None, zero, or false.
            /// </summary>
            private IImporterSourceModel firstEditable
            {
                get
                {
                    foreach (IImporterSourceModel source in THIS.Models)
                    {
                        if (source.IsEditable)
                            return source;
                    }
                    return null;
                }
            }

            /// <summary>
            /// Decided at project level (CADs exist and scheduled import is permitted), regardless
            /// of which sources are editable.
            /// </summary>
            public bool IsScheduleEditable
            {
                get
                {
                    var prj = LoadedProject.Instance;
                    return prj != null
                            && prj.Prj4_IsExistCads()
                            && prj.IsEnable(Marker.OP.SHEDULED_IMPORT);
                }
            }

            public bool IsScheduleActive
            {
                get
                {
                    bool result = false;
                    foreach (IImporterSourceModel source in THIS.Models)
                    {
                        if (source.IsEditable && source.ScheduleModel.IsScheduleActive)
                        {
                            result = true;
                            break;
                        }
                    }
                    return result;
                }
                set
                {
                    if (THIS.isBusyDB)
                        return;

                    foreach (IImporterSourceModel source in THIS.Models)
                    {
                        if (source.IsEditable)
                            source.ScheduleModel.IsScheduleActive = value;
                    }
                    this.doChanges();
                }
            }


            public ScheduleDayEnum ScheduleDay
            {
                get
                {
                    IImporterSourceModel file = firstEditable;
                    return file == null ? ScheduleDayEnum.None : file.ScheduleModel.ScheduleDay;
                }
                set
                {
                    if (THIS.isBusyDB)
                        return;

                    foreach (IImporterSourceModel source in THIS.Models)
                    {
                        if (source.IsEditable)
                            source.ScheduleModel.ScheduleDay = value;
                    }

                    this.doChanges();
                }
            }

            public TimeSpan ScheduleTime
            {
                get
                {
                    IImporterSourceModel file = firstEditable;
                    return file == null ? TimeSpan.Zero : file.ScheduleModel.ScheduleTime;
                }
                set
                {
                    if (THIS.isBusyDB)
                        return;

                    foreach (IImporterSourceModel source in THIS.Models)
                    {
                        if (source.IsEditable)
                            source.ScheduleModel.ScheduleTime = value;
                    }
                    this.doChanges();
                }
            }

            public bool IsAutomaticalyCommitEditable
            {
                get
                {
                    IImporterSourceModel file = firstEditable;
                    return file != null && file.ScheduleModel.IsAutomaticalyCommitEditable;
                }
            }

            public bool DoesAutomaticalyCommit
            {
                get
                {
                    IImporterSourceModel file = firstEditable;
                    return file != null && file.ScheduleModel.DoesAutomaticalyCommit;
                }
                set
                {
                    if (THIS.isBusyDB)
                        return;

                    foreach (IImporterSourceModel source in THIS.Models)
                    {
                        if (source.IsEditable)
                            source.ScheduleModel.DoesAutomaticalyCommit = value;
                    }
                    this.doChanges();
                }
            }

            public event Action OnModelWasChanged;

            protected virtual void doChanges()
            {
                if (this.OnModelWasChanged != null)
                {
                    this.OnModelWasChanged();
                }
            }

            /// <summary>
            /// Unlike the outer model's busy check, this one logs a warning and writes nothing.
            /// </summary>
            public void FlushChanges()
            {
                if (THIS.isBusyDB)
                {
                    Trace.Warning(UserText.ErrorProjectIsLocked);
                    return;
                }

                foreach (IImporterSourceModel source in THIS.Models)
                {
                    if (source.IsEditable)
                        source.ScheduleModel.FlushChanges();
                }
            }

            /// <summary>
            /// Flushes each editable source first, so the scheduler is activated with the flushed
            /// values.
            /// </summary>
            public void ApplyChanges()
            {
                if (THIS.isBusyDB)
                {
                    Trace.Warning(UserText.ErrorProjectIsLocked);
                    return;
                }

                this.FlushChanges();

                ViewerMaster.instance.ActivateImportSheduler();
            }


        }

        #endregion


    }



    /// <summary>
    /// The sync type is stored as a 0/1 field in the project settings; with no project, the getters
    /// report a local project, Full sync and not editable.
    /// </summary>
    public class SyncModelImpl : ISyncModel
    {
        CommonScheduleModelImpl commonModel;

        public SyncModelImpl(CommonScheduleModelImpl commonModel)
        {
            this.commonModel = commonModel;
        }

        private ralveto.Project project
        {
            get { return LoadedProject.Instance; }
        }

        public bool IsLocal
        {
            get
            {
                return project == null ? true : project.IsLocal;
            }
        }

        private bool isBusyDB
        {
            get
            {
                return commonModel.isBusyDB;
            }
        }


        public event Action OnModelWasChanged;

        public SyncTypeEnum SyncType
        {
            get
            {
                if (project == null)
                    return SyncTypeEnum.Full;

                var size = project.Prj4_ProjectSettings();
                if (size != null)
                {
                    // Example: no_sync_vimed = 1 reads as Manual, and 0 or a missing settings
                    // object reads as Full.
                    return size.no_sync_vimed > 0 ? SyncTypeEnum.Manual : SyncTypeEnum.Full;
                }
                return SyncTypeEnum.Full;
            }
            // Any value other than Full stores 1. A fresh settings object carrying only this field
            // is written. A null project never reaches the update, because isBusyDB is true then.
            set
            {

                if (isBusyDB)
                    return;

                var ps = new ProjectSettingsLocation();
                ps.no_sync_vimed = value != SyncTypeEnum.Full ? 1 : 0;

                project.Prj4_UpdateProjectSettings(ps);

                this.doChanges();
            }
        }

        public bool IsEditable
        {
            get
            {
                if (project == null)
                    return false;

                return project.IsEnable(Marker.OP.PROMT_SYNC);
            }
        }

        private void doChanges()
        {
            if (OnModelWasChanged != null)
                OnModelWasChanged();
        }
    }
    
}
