/*
 * Lists import runs in a WPF window and edits each cad's nightly schedule. Finished runs come from
 * the local database for the last seven days. Planned runs come from the cloud project folders,
 * computed for each cad for the coming week. Rows are grouped by day and sorted by start time.
 * Selecting a row reopens its project and loads the cad into cur_cad, which owns that project
 * until it is replaced. Run, skip, unschedule and schedule-apply each write the cad's
 * import_local, reactivate the scheduler and rebuild the list through fill_tasks. Progress of the
 * running import arrives through show_progress and set_progress and is drawn on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SQLite;
using amazon.lib;
using amazon;
using vim;
using ralveto;
using ralveto.db;
using static ralveto.Utils;
using DorviLin;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Diagnostics;
using System.Windows.Data;
using LocResources;

namespace BribeRo {
	using ImportTask = AppShareGUIMaster.ImportTask;
	using ImportTaskDefine = AppShareGUIMaster.ImportTaskDefine;
	using ImportSheduler = AppShareGUIMaster.ImportSheduler;

	public partial class NightWindow : Window {
		/// <summary>
		/// Bit 128 of days_of_week marks the schedule as active. The lower seven bits are the
		/// weekdays: Sunday is 1, Monday 2, and so on up to Saturday 0x40, as night_get and
		/// night_put map them.
		/// </summary>
		public const int night_Active = 128;

		/// <summary>
		/// One row of the task list, built in one of three ways. From a database import record it
		/// is a finished run and keeps import. From a project cad plus a computed date it is a
		/// planned, delayed, excluded or in-progress run. From a running task definition it is in
		/// progress. Only the first keeps import non-null, and the rest of the window relies on
		/// that to tell finished rows apart.
		/// </summary>
		public class UITask : INotifyPropertyChanged {
			public ralveto.db.Import import;
			public enum Status {
				Ended				= 0,
				OfflineCanceled		= 1,
				UserCanceled		= 2,
				ErrorCanceled		= 3,
				ErrorAccessDenied	= 4,
				Progress			= 5,
				Delayed				= 6,
				Planned				= 7,
				Exclude				= 8
			}

			public event PropertyChangedEventHandler PropertyChanged;

			/// <summary>
			/// CallerMemberName fills in the calling member's name when no name is passed.
			/// update_tasks passes each name explicitly because the icon flags are computed from
			/// status and never raise their own change events.
			/// </summary>
			public void NotifyPropertyChanged([CallerMemberName] string propertyName = "") {
				if (PropertyChanged != null) {
					this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
				}
			}

			/// <summary>
			/// date is the run's start time. date_day is that start truncated to midnight and
			/// serves as the list's group key and as the day matched against days_exclude.
			/// </summary>
			public DateTime	 date							{ get; set; }
			public DateTime	 date_day						{ get; set; }
			public Status	 status							{ get; set; }
			public string	 statusText						{ get { return status.ToString(); } }
			public bool		 isIconOk						{ get { return status == Status.Ended; } }
			public bool		 isIconCancel					{ get { return status == Status.UserCanceled || status == Status.Exclude; } }
			public bool		 isIconError					{ get { return status == Status.ErrorCanceled || status == Status.OfflineCanceled || status == Status.ErrorAccessDenied; } }
			public bool		 isIconWarning					{ get { return status == Status.Delayed; } }
			public bool		 isIconPlanned					{ get { return status == Status.Planned; } }
			public bool		 isIconProgress					{ get { return status == Status.Progress; } }
			public string	 cad_file_path					{ get; set; }
			public string	 cad_file_name					{ get; set; }
			public string	 project_title					{ get; set; }
			public string	 title							{ get { return cad_file_name + " -> " + project_title; } }
			public string	 bucketName						{ get; set; }
			public string	 folderName						{ get; set; }
			public string	 cad_uuid						{ get; set; }
			/// <summary>
			/// Compares date_day with today's midnight, evaluated anew on every read.
			/// </summary>
			public bool		 isCurrentDay					{ get { DateTime td = DateTime.Now; DateTime dd = new DateTime(td.Year, DateTime.Now.Month, DateTime.Now.Day); return (dd == date_day); } }
			public bool		 isExclude						{ get { return status == Status.Exclude; } }

			/// <summary>
			/// import.date is taken as the end of the run, and the four phase durations (stored as
			/// ticks) are subtracted to get the start. For example, an end of 02:30 with phases of
			/// 10, 5, 10 and 5 minutes gives a start of 02:00. Result codes -21, 0, 4 and -6 map to
			/// their own statuses, and any other code becomes ErrorCanceled.
			/// </summary>
			public UITask(ralveto.db.Import import) {
				this.import = import;
				DateTime dt = import.date;
				dt -= new TimeSpan(import.update_time);
				dt -= new TimeSpan(import.export_time);
				dt -= new TimeSpan(import.convert_time);
				dt -= new TimeSpan(import.commit_time);
				date = dt;
				date_day = new DateTime(date.Year, date.Month, date.Day);
				switch(import.result) {
				case -21:
					status = Status.OfflineCanceled;
					break;
				case 0:
					status = Status.Ended;
					break;
				case 4:
					status = Status.UserCanceled;
					break;
				case -6:
					status = Status.ErrorAccessDenied;
					break;
				default:
					status = Status.ErrorCanceled;
					break;
				}

				cad_file_path = import.cad_file_path;
				cad_file_name = Path.GetFileName(cad_file_path);
				project_title = import.project_title;
				bucketName = import.bucketName;
				folderName = import.folderName;
				cad_uuid = import.cad_uuid;
			}

			/// <summary>
			/// Requires cad.import_local to be non-null, because the file path is read from it.
			/// import stays null, so this row counts as a scheduled occurrence, not a finished one.
			/// </summary>
			public UITask(ralveto.Project project, ralveto.Project.Cad cad, DateTime date, Status status) {
				this.date = date;
				date_day = new DateTime(date.Year, date.Month, date.Day);
				this.status = status;
				cad_file_path = cad.import_local.cad_file_path;
				cad_file_name = Path.GetFileName(cad_file_path);
				project_title = project.Title;
				bucketName = project.GetProjectReference().BucketName;
				folderName = project.GetProjectReference().FolderName;
				cad_uuid = cad.external_uuid;
			}

			/// <summary>
			/// Always starts in Progress status, with import null.
			/// </summary>
			public UITask(ImportTaskDefine taskDefine) {
				date = taskDefine.date;
				date_day = new DateTime(date.Year, date.Month, date.Day);
				status = Status.Progress;
				cad_file_path = taskDefine.cad_file_path;
				cad_file_name = Path.GetFileName(cad_file_path);
				project_title = taskDefine.project_title;
				bucketName = taskDefine.bucketName;
				folderName = taskDefine.folderName;
				cad_uuid = taskDefine.cad_uuid;
			}
		}

		/// <summary>
		/// Bound as the list's items source. fill_tasks clears it and refills it.
		/// </summary>
		ObservableCollection<UITask> ui_tasks = new ObservableCollection<UITask>();

		/// <summary>
		/// Registers this window as App.THIS.nightWindow; update_tasks keeps rescheduling itself
		/// only while that registration holds. It subscribes to connection and user changes
		/// (removed in OnClosed), then adds grouping by date_day and sorting by date on the default
		/// view. Finally it fills the list and starts the periodic status refresh.
		/// </summary>
		public NightWindow() {
			InitializeComponent();
			Closing += OnWindowClosing;
			App.SetWindowIco(this);
			Web.OnConnectionChanged += OnConnectionChanged;
			UserInfo.OnChange += updateSignControl;

			App.THIS.nightWindow = this;

			updateSignControl();

			lstTasks.ItemsSource = ui_tasks;
			var view = CollectionViewSource.GetDefaultView(lstTasks.ItemsSource) as ListCollectionView;
			view.GroupDescriptions.Add(new PropertyGroupDescription("date_day"));
			view.SortDescriptions.Add(new SortDescription("date", ListSortDirection.Ascending));
			fill_tasks();
			update_tasks();
        }

		/// <summary>
		/// The close request is always cancelled, so a user close only hides the window and
		/// re-activates the import scheduler.
		/// </summary>
		void OnWindowClosing(object sender, CancelEventArgs e) {
			e.Cancel = true;
			if(IsVisible) {
				this.Hide();
			}
			if (App.ShareGUI != null) {
				App.ShareGUI.ActivateImportSheduler();
			}
		}

		/// <summary>
		/// Clearing App.THIS.nightWindow also ends the update_tasks loop. The progress source is
		/// detached so its updates no longer reach this window.
		/// </summary>
		protected override void OnClosed(EventArgs e) {
			if(App.THIS != null){
				App.THIS.nightWindow = null;
			}
			Web.OnConnectionChanged -= OnConnectionChanged;
			UserInfo.OnChange -= updateSignControl;
			if (progressa!=null) {
				progressa.update -= onUpdateProgress;
				progressa = null;
			}
			if (App.ShareGUI != null) {
				App.ShareGUI.ActivateImportSheduler();
			}
			base.OnClosed(e);
		}

		/// <summary>
		/// Topmost is set on initialization and cleared once content is rendered, which brings the
		/// window to the front once without keeping it above others.
		/// </summary>
		private void Window_ContentRendered(object sender, EventArgs e) {
			Topmost = false;
		}

		private void Window_Initialized(object sender, EventArgs e) {
			Topmost = true;
		}

		/// <summary>
		/// The refresh is deferred through MainThreadActions instead of running inside the
		/// connection event handler itself.
		/// </summary>
		private void OnConnectionChanged(bool isConnected) {
			MainThreadActions.Add(delegate() {
				updateSignControl();
			});
		}

		public void updateSignControl() {
			sing0.updateProperties();
		}

		/// <summary>
		/// The cad of the selected row. Setting a different value, including null, disposes the
		/// previous cad's project, so that project stays open exactly as long as the cad is
		/// current.
		/// </summary>
		ralveto.Project.Cad	_cur_cad;
		ralveto.Project.Cad	cur_cad {
			get {
				return _cur_cad;
			}
			set {
				if (_cur_cad == value) {
					return;
				}
				if (_cur_cad != null) {
					_cur_cad.project.Dispose();
				}
				_cur_cad = value;
			}
		}

        /// <summary>
        /// Re-reads the current cad from its already-open project so edits act on fresh
        /// import_local data; cur_cad must be non-null. The new cad is written to _cur_cad directly
        /// because it comes from the same project, and going through the setter would dispose that
        /// project. If the cad is gone or has no import_local, the property setter releases the
        /// project and false is returned.
        /// </summary>
        private bool check_cur_cad() {
			cur_cad.project.Prj4_selectViewerRevision();
			ralveto.Project.Cad cur_cad_new = cur_cad.project.Prj4_GetCad(cur_cad.external_uuid, null);
			if (cur_cad_new != null && cur_cad_new.import_local != null) {
				_cur_cad = cur_cad_new;
				return (true);
			}
			cur_cad = null;
			return (false);
		}

		/// <summary>
		/// days_exclude holds midnight dates as tick counts. A null list means no day is skipped.
		/// </summary>
		bool curTaskIsSkiped() {
			if (cur_cad.import_local.days_exclude == null) {
				return false;
			}
			DateTime taskDay = cur_task.date_day;
			foreach (long dticks in cur_cad.import_local.days_exclude) {
				DateTime dt = new DateTime(dticks);
				if (dt == taskDay) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Rebuilds the detail pane for a row; a null row shows the empty page. cur_task is set
		/// first, and the earlier cur_cad is released before the row's project is opened. A cad is
		/// kept only if the project is folder storage, the cad has import_local, and its file path
		/// matches the row's path ignoring case. Otherwise the row is shown without schedule
		/// controls.
		/// </summary>
		void selectTask(UITask uit) {
			cur_task = uit;

			cur_cad = null;

			if (uit == null) {
				buttonRun.Visibility = Visibility.Hidden;
				buttonSkip.Visibility = Visibility.Hidden;
				buttonUnSkip.Visibility = Visibility.Hidden;
				buttonUnschedule.Visibility = Visibility.Hidden;
				PageTasksEmpty.Visibility = Visibility.Visible;
				PageTasks.Visibility = Visibility.Hidden;
				return;
			} else {
				PageTasksEmpty.Visibility = Visibility.Hidden;
				PageTasks.Visibility = Visibility.Visible;

				ralveto.Project.Cad lcad = null;
				ralveto.ProjectReference pr = new ProjectReference(uit.bucketName, ProjectReference.MakeFilePath(uit.folderName), null);
				ralveto.Project p = ralveto.Project.Open(pr.FilePath, null, false, false);
				if (p != null && p.IsFolderStorage) {
					p.Prj4_selectViewerRevision();
					lcad = p.Prj4_GetCad(uit.cad_uuid, null);
					if (lcad != null && lcad.import_local != null) {
						if (string.Compare(lcad.import_local.cad_file_path, uit.cad_file_path, true) != 0) {
							lcad = null;
						}
					} else {
						lcad = null;
					}
				}
				// When a cad is kept, the project is not disposed here: ownership passes to
				// cur_cad, whose setter disposes it later.
				if (lcad == null && p != null) {
					p.Dispose();
					p = null;
				}

				cur_cad = lcad;

				InfoEvvirelProject.Text = uit.project_title;
				InfoEvvirelProject.ToolTip = uit.project_title;

				InfoSourceFile.Text = uit.cad_file_name;
				InfoSourceFile.ToolTip = uit.cad_file_path;
				if (cur_cad == null) {
					InfoNextExport.Text = "Not scheduled";
					buttonRun.Visibility = Visibility.Hidden;
					buttonSkip.Visibility = Visibility.Hidden;
					buttonUnSkip.Visibility = Visibility.Hidden;
					buttonUnschedule.Visibility = Visibility.Hidden;
				} else {
					ImportSheduler sh = App.ShareGUI.importSheduler;
					DateTime from = sh.ImportMarkerDate();
					bool isSkipped = sh.isSkipInPeriod(cur_cad);
					DateTime end = sh.ImportEnd();
					// A MinValue marker date means the scheduler has no marker. In that case the
					// next run is searched from now, and the skip flag is ignored.
					if (from == DateTime.MinValue) {
						from = DateTime.Now;
						isSkipped = false;
					}

					bool excluded;
					DateTime next = ImportSheduler.NextImportDateTime(cur_cad.import_local, from, isSkipped, end, true, out excluded);
					if (next == DateTime.MinValue) {
						InfoNextExport.Text = "Not scheduled";
						buttonRun.Visibility = Visibility.Hidden;
						buttonSkip.Visibility = Visibility.Hidden;
						buttonUnSkip.Visibility = Visibility.Hidden;
						buttonUnschedule.Visibility = Visibility.Hidden;
					} else {
						// Formats the time on a 12-hour clock with an AM/PM marker.
						InfoNextExport.Text = string.Format("{0:dd MMM, hh:mm tt}", next);
					}
					// Assigned after the Not scheduled branch, so the Run button depends only on
					// whether a task is running, even when no next run exists.
					buttonRun.Visibility = (sh.CurrentTask == null) ? Visibility.Visible : Visibility.Hidden;

					// Finished rows get no skip buttons. The running row's buttons depend on live
					// progress. Planned rows show Skip or UnSkip depending on whether their day is
					// already in days_exclude.
					if (uit.import != null) {
						buttonSkip.Visibility = Visibility.Hidden;
						buttonUnSkip.Visibility = Visibility.Hidden;
					} else if (uit == this.import_cur_task) {
						updateProgressButtonSkipState();
					} else if (curTaskIsSkiped()) {
						buttonSkip.Visibility = Visibility.Hidden;
						buttonUnSkip.Visibility = Visibility.Visible;
					} else {
						buttonSkip.Visibility = Visibility.Visible;
						buttonUnSkip.Visibility = Visibility.Hidden;
					}

					// Unschedule is offered only while the active bit is set.
					if ((cur_cad.import_local.days_of_week & night_Active) != 0) {
						buttonUnschedule.Visibility = Visibility.Visible;
					} else {
						buttonUnschedule.Visibility = Visibility.Hidden;
					}
				}

				// Every status panel is collapsed first, so exactly one panel matching uit.status
				// is shown afterwards.
				status_Ended.Visibility = Visibility.Collapsed;
				status_OfflineCanceled.Visibility = Visibility.Collapsed;
				status_UserCanceled.Visibility = Visibility.Collapsed;
				status_ErrorCanceled.Visibility = Visibility.Collapsed;
				status_AccessDenied.Visibility = Visibility.Collapsed;
				status_Progress.Visibility = Visibility.Collapsed;
				status_Delayed.Visibility = Visibility.Collapsed;
				status_Planned.Visibility = Visibility.Collapsed;
				status_Exclude.Visibility = Visibility.Collapsed;
				switch(uit.status) {
				// Ended is only set by the import-record constructor, so uit.import is non-null
				// here. Finish time is start plus the four phase durations, and the elapsed text
				// is written only when that total exceeds zero minutes.
				case UITask.Status.Ended:
					status_Ended.Visibility = Visibility.Visible;
					status_started.Text = string.Format("{0:hh:mm tt}", uit.date);
					TimeSpan ts = new TimeSpan(uit.import.update_time);
					ts += new TimeSpan(uit.import.export_time);
					ts += new TimeSpan(uit.import.convert_time);
					ts += new TimeSpan(uit.import.commit_time);
					status_finished.Text = string.Format("{0:hh:mm tt}", uit.date + ts);
					if (ts.TotalMinutes > 0) {
						if (ts.Hours > 0) {
							status_export_time.Text = string.Format(LocResources.Resources.ElapsedTimeHoursMinutes,ts.Hours, ts.Minutes); 
						} else {
							status_export_time.Text = string.Format(LocResources.Resources.ElapsedTimeMinutesOnly, ts.Minutes);
						}
					}
					break;
				case UITask.Status.UserCanceled:
					status_UserCanceled.Visibility = Visibility.Visible;
					break;
				case UITask.Status.OfflineCanceled:
					status_OfflineCanceled.Visibility = Visibility.Visible;
					break;
				case UITask.Status.ErrorCanceled:
					status_ErrorCanceled.Visibility = Visibility.Visible;
					break;
				case UITask.Status.ErrorAccessDenied:
					status_AccessDenied.Visibility = Visibility.Visible;
					break;
				case UITask.Status.Progress:
					status_Progress.Visibility = Visibility.Visible;
					break;
				case UITask.Status.Delayed:
					status_Delayed.Visibility = Visibility.Visible;
					break;
				case UITask.Status.Planned:
					status_Planned.Visibility = Visibility.Visible;
					break;
				case UITask.Status.Exclude:
					status_Exclude.Visibility = Visibility.Visible;
					break;
				}

				// The editor is loaded from the stored schedule. The apply/cancel buttons start
				// hidden because the editor now matches what is stored.
				if (cur_cad == null) {
					PageScheduler.Visibility = Visibility.Collapsed;
				} else {
					PageScheduler.Visibility = Visibility.Visible;
					ImportLocalLocation night_params = cur_cad.import_local;
					night_put(night_params);
					buttons_scheduler.Visibility = Visibility.Hidden;
				}
			}
		}

		/// <summary>
		/// A null selection, as fill_tasks sets while rebuilding, is ignored and leaves the detail
		/// pane unchanged.
		/// </summary>
		private void lstTasks_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			UITask uit = lstTasks.SelectedItem as UITask;
			if(uit != null) {
				selectTask(uit);
			}
		}

		/// <summary>
		/// import_cur_task is the row of the running import, and cur_task is the selected row. Both
		/// are compared by reference. fill_tasks recreates every row, so it re-finds both after
		/// each rebuild.
		/// </summary>
		UITask import_cur_task;
		UITask cur_task;

		/// <summary>
		/// Resets the progress display if a task is running, then rebuilds the list. When
		/// selectStarted is set, it moves the selection to the running row unless that row is
		/// already selected.
		/// </summary>
		public void OnExportStarted(bool selectStarted) {
			if (App.ShareGUI.importSheduler.CurrentTask!=null) {
				onStartProgress(App.ShareGUI.importSheduler.CurrentTask);
			}
			fill_tasks();
			if (selectStarted) {
				if (cur_task != import_cur_task && import_cur_task!=null) {
					lstTasks.SelectedItem = import_cur_task;
					lstTasks.ScrollIntoView(import_cur_task);
				}
			}
		}

		public void OnExportEnded() {
			fill_tasks();
		}

		public void OnActivate() {
			fill_tasks();
		}

		/// <summary>
		/// Rebuilds every row and then restores a selection. eqCurTask records, before the reset,
		/// whether the running row was selected; it later decides which matching row is picked.
		/// </summary>
		private void fill_tasks() {
			bool eqCurTask = (import_cur_task == cur_task);
			lstTasks.SelectedItem = null;
			import_cur_task = null;
			cur_cad = null;
			ui_tasks.Clear();
			ImportSheduler sheduler = App.ShareGUI.importSheduler;
			using (WorkingFolderDB db = new WorkingFolderDB()) {
				// Finished records are kept only if they ended within the last seven days.
				DateTime from_date = DateTime.Now - new TimeSpan(7, 0, 0, 0);
				db.try_transaction_rollback(delegate(SQLiteConnection dbc) {
					// Only records of ended tasks are listed here.
					var tq = dbc.Table<ralveto.db.Import>().Where(row => row.type == ralveto.db.ImportRecordType.ended);
					if (tq != null) {
						foreach(ralveto.db.Import im in tq) {
							if (im.date >= from_date) {
								ui_tasks.Add(new UITask(im));
							}
						}
					}
					return ResultInfo.Ok;
				});
			}

			try {
				// Each subfolder of the cloud projects path is opened as folder storage by
				// appending ".vimproj". The inner try lets one unreadable project be logged
				// without stopping the others.
				DirectoryInfo rootDirectory = new DirectoryInfo(RevisionControl.cloudProjectsPath);
				if (Directory.Exists(RevisionControl.cloudProjectsPath)) {
					DirectoryInfo[] projectFolders = rootDirectory.GetDirectories();
					if (projectFolders != null) {
						for (int i = 0; i != projectFolders.Length; ++i) {
							DirectoryInfo di = projectFolders[i];
							try {
								string fp = di.FullName;
								if (fp.EndsWith(Path.PathSeparator.ToString())) {
									fp = fp.Substring(0, fp.Length - 1);
								}
								ralveto.Project project = ralveto.Project.OpenFolderStorage(fp + ".vimproj", null, false);
								if (project != null && project.storage != null) {
									using (project) {
										// Projects before v4.00 are skipped.
										if (project.Params != null && ralveto.ProjectParams.CompareVersions(project.Params.version,"v4.00") >= 0) {
											project.Prj4_selectViewerRevision();
											List<ralveto.Project.Cad> cads = project.Prj4_GetCads(null);
											foreach (ralveto.Project.Cad cad in cads) {
												if (cad.import_local != null) {
													// Produces up to seven occurrences per cad, none
													// later than seven days from now. Each pass asks the
													// scheduler for the next run after from and then
													// moves from one tick past that run, so the same run
													// is never returned twice. The skip flag applies
													// only to the first occurrence; if that occurrence
													// matches the running task's folder, cad and date,
													// it becomes the in-progress row.
													DateTime dend = DateTime.Now + new TimeSpan(7, 0, 0, 0,0);
													DateTime from = sheduler.ImportMarkerDate();
													bool isSkip = sheduler.isSkipInPeriod(cad);
													DateTime end = sheduler.ImportEnd();
													if (from == DateTime.MinValue) {
														from = DateTime.Now;
														isSkip = false;
													}

                                                    for (int dx = 0; dx != 7; ++dx) {
														bool excluded;
														DateTime dt = ImportSheduler.NextImportDateTime(cad.import_local, from, isSkip, end, false, out excluded);
														if (dt == DateTime.MinValue || dt > dend) {
															break;
														}
														UITask.Status taskStatus = UITask.Status.Planned; 
														if (isSkip) {
															isSkip = false;
															if (sheduler.CurrentTask != null && string.Equals(sheduler.CurrentTask.taskDefine.folderName, project.GetProjectReference().FolderName, StringComparison.InvariantCultureIgnoreCase) && string.Equals(sheduler.CurrentTask.taskDefine.cad_uuid, cad.external_uuid) && dt == sheduler.CurrentTask.taskDefine.date) {
																taskStatus = UITask.Status.Progress;
															}
														}

														from = dt + new TimeSpan(1);
														// A planned occurrence becomes Exclude when the
														// scheduler reports it excluded, or Delayed when its
														// time has already passed.
														if (taskStatus == UITask.Status.Planned) {
															if (excluded) {
																taskStatus = UITask.Status.Exclude;
															} else if (dt < DateTime.Now) {
																taskStatus = UITask.Status.Delayed;
															}
														}
														UITask uit = new UITask(project, cad, dt, taskStatus);
														ui_tasks.Add(uit);
														if (uit.status == UITask.Status.Progress) {
															import_cur_task = uit;
														}
													}
												}
											}
										}
									}
								}
							} catch (Exception exc) {
								SLog.Write("fill_tasks exception 0: {0}", exc.ToString());
							}
						}
					}
				}
			} catch (Exception exc) {
				SLog.Write("fill_tasks exception 1: {0}", exc.ToString());
			}
			// If no computed occurrence was the running task, a row is built from the task's own
			// project. Any failure, such as a missing project or cad, is logged and no row is
			// added.
			if (sheduler.CurrentTask !=null && import_cur_task == null) {
				try {
					using (ralveto.Project project = ralveto.Project.OpenFolderStorage(ProjectReference.MakeFilePath(sheduler.CurrentTask.taskDefine.folderName), null, false)) {
						project.Prj4_selectViewerRevision();
						ralveto.Project.Cad cad = project.Prj4_GetCad(sheduler.CurrentTask.taskDefine.cad_uuid, null);
						var uit = new UITask(project, cad, sheduler.CurrentTask.taskDefine.date, UITask.Status.Progress);
						import_cur_task = uit;
						ui_tasks.Add(uit);
					}
				} catch (Exception exc) {
					SLog.Write("fill_tasks exception 2: {0}", exc.ToString());
				}
			}
			// Restores the previous selection against the new rows. A finished row matches on its
			// record id. A scheduled row matches a scheduled row with the same folder, cad and
			// day, and failing that a finished row for that cad and day. When the running row had
			// been selected, the loop does not break, so the last such finished row wins instead
			// of the first.
			UITask newcur_task = null;
			UITask cur_task_ex = cur_task; cur_task = null;
			if (cur_task_ex!=null) {
				if (cur_task_ex.import != null) {
					foreach (var uit in ui_tasks) {
						if (uit.import != null && uit.import.id == cur_task_ex.import.id) {
							newcur_task = uit;
							break;
						}
					}
				} else {
					foreach (var uit in ui_tasks) {
						if(uit.import == null && string.Equals(uit.folderName,cur_task_ex.folderName,StringComparison.InvariantCultureIgnoreCase) &&  string.Equals(uit.cad_uuid, cur_task_ex.cad_uuid) && uit.date_day == cur_task_ex.date_day) {
							newcur_task = uit;
							break;
						}
					}
					if (newcur_task == null) {
						foreach (var uit in ui_tasks) {
							if (uit.import != null && string.Equals(uit.folderName, cur_task_ex.folderName, StringComparison.InvariantCultureIgnoreCase) && string.Equals(uit.cad_uuid, cur_task_ex.cad_uuid) && uit.date_day == cur_task_ex.date_day) {
								newcur_task = uit;
								if (!eqCurTask) {
									break;
								}
							}
						}
					}
				}
			}
			// Fallback selection: the latest row starting at or before the reference time, or else
			// the earliest row after it. The reference is the previous selection's start, or now
			// if there was no selection.
			if (newcur_task == null && ui_tasks.Count > 0) {
				DateTime tref = DateTime.Now;
				if (cur_task_ex != null) {
					tref = cur_task_ex.date;
				}
				foreach (var uit in ui_tasks) {
					if (uit.date <= tref) {
						if (newcur_task == null) {
							newcur_task = uit;
						} else if (newcur_task.date < uit.date) {
							newcur_task = uit;
						}
					}
				}
				if (newcur_task == null) {
					foreach (var uit in ui_tasks) {
						if (uit.date > tref) {
							if (newcur_task == null) {
								newcur_task = uit;
							} else if (newcur_task.date > uit.date) {
								newcur_task = uit;
							}
						}
					}
				}
			}
			// Setting SelectedItem raises SelectionChanged, which calls selectTask. With no
			// candidate, selectTask(null) shows the empty page directly.
			if (newcur_task != null) {
				lstTasks.SelectedItem = newcur_task;
				lstTasks.ScrollIntoView(newcur_task);
			} else {
				selectTask(null);
			}
			if (ui_tasks.Count > 0) {
				PageTasks.Visibility = Visibility.Visible;
				PageTasksEmpty.Visibility = Visibility.Hidden;
			} else {
				PageTasks.Visibility = Visibility.Hidden;
				PageTasksEmpty.Visibility = Visibility.Visible;
			}
		}

		/// <summary>
		/// Turns Planned rows whose time has passed into Delayed and raises change events for
		/// status and every derived icon property. It then queues itself again with a delay of 60
		/// (in MainThreadActions' units) for as long as the window is registered.
		/// </summary>
		private void update_tasks() {
			foreach (UITask uitask in ui_tasks) {
				if(uitask.status == UITask.Status.Planned) {
					if(uitask.date < DateTime.Now) {
						uitask.status = UITask.Status.Delayed;
						uitask.NotifyPropertyChanged("status");
						uitask.NotifyPropertyChanged("statusText");
						uitask.NotifyPropertyChanged("isIconOk");
						uitask.NotifyPropertyChanged("isIconCancel");
						uitask.NotifyPropertyChanged("isIconError");
						uitask.NotifyPropertyChanged("isIconWarning");
						uitask.NotifyPropertyChanged("isIconPlanned");
						uitask.NotifyPropertyChanged("isIconProgress");
	
					}
				}
			}
			MainThreadActions.Add(60, delegate() {
				if (App.THIS.nightWindow != null) {
					update_tasks();
				}
			});
		}

		private void buttonRun_Click(object sender, RoutedEventArgs e) {
			// A manual run is refused while any import is running. The cad is re-read so the run
			// uses the current stored settings.
			if(cur_cad == null || App.ShareGUI.importSheduler.CurrentTask != null) {
            	return;
			}
			if(check_cur_cad()) {
				ImportTaskDefine taskDefine = new ImportTaskDefine(DateTime.Now, cur_cad);
				App.ShareGUI.importSheduler.Run(taskDefine);
			}
		}

		/// <summary>
		/// Toggles the selected day. On the running row it cancels that run's progress instead. On
		/// a planned row it removes the day from days_exclude if present, otherwise adds it. An
		/// emptied list is stored as null, matching what curTaskIsSkiped treats as nothing skipped.
		/// </summary>
		private void buttonSkip_Click(object sender, RoutedEventArgs e) {
			if(cur_cad == null) {
            	return;
			}
			if (cur_task == this.import_cur_task) {
				skip_progress_Click();
				updateProgressButtonSkipState();
			} else {
				if (check_cur_cad()) {
					DateTime skip_day = cur_task.date_day;
					if (curTaskIsSkiped()) {
						int count = cur_cad.import_local.days_exclude.Count;
						for (int t = 0; t < count; ++t) {
							DateTime dt = new DateTime(cur_cad.import_local.days_exclude[t]);
							if (dt == skip_day) {
								cur_cad.import_local.days_exclude.RemoveAt(t);
								break;
							}
						}
						if (cur_cad.import_local.days_exclude.Count == 0) {
							cur_cad.import_local.days_exclude = null;
						}
					} else {
						if (cur_cad.import_local.days_exclude == null) {
							cur_cad.import_local.days_exclude = new List<long>();
						}
						// Stored as the ticks of the row's midnight, the same form curTaskIsSkiped
						// compares against.
						cur_cad.import_local.days_exclude.Add(skip_day.Ticks);
					}
					cur_cad.ImportLocalUpdate(cur_cad.import_local, true);
					App.ShareGUI.importSheduler.Activate();
					fill_tasks();
				}
			}
		}

		private void buttonUnschedule_Click(object sender, RoutedEventArgs e) {
			if(cur_cad == null) {
            	return;
			}
			if(check_cur_cad()) {
				// Zero clears the active bit and every weekday at once. The cancel call then
				// reloads the editor from the stored, now empty, schedule.
				cur_cad.import_local.days_of_week = 0;
				cur_cad.ImportLocalUpdate(cur_cad.import_local, true);
				schedule_cancel_Click(null, null);
				App.ShareGUI.importSheduler.Activate();
				fill_tasks();
			}
		}

		/// <summary>
		/// Collects the log files of the selected finished run into a fresh temp folder. A file is
		/// taken when its lifetime overlaps the run: created no later than the run's end and last
		/// written no earlier than its start. The temp folder is deleted and recreated first, so
		/// only this run's files remain. Returns null when nothing matches or on any error; rows
		/// without import throw here and are logged.
		/// </summary>
		private string copySessionLogFilesToTmp() {
			try {
				DateTime sd = cur_task.date;
				DateTime se = cur_task.import.date;
				string wf = GlobalConfig.GetWorkingFolder();
				string logf = Path.Combine(wf, ".logs");
				var logd = new DirectoryInfo(logf);
				var files = logd.GetFiles("*.log");
				List<FileInfo> lf = new List<FileInfo>();
				foreach (FileInfo fi in files) {
					if(fi.CreationTime <= se && fi.LastWriteTime >= sd) {
						lf.Add(fi);
					}
				}
				if (lf.Count == 0) {
					return null;
				}
				string tmpf = System.IO.Path.GetTempPath();
				tmpf = Path.Combine(tmpf, "EvvirelLogs");
				if (Directory.Exists(tmpf)) {
					Directory.Delete(tmpf,true);
				}
				Directory.CreateDirectory(tmpf);
				foreach (FileInfo srcfile in lf) {
					string dstfile = Path.Combine(tmpf, srcfile.Name);
					File.Copy(srcfile.FullName, dstfile, true);
				}
				return (tmpf);
			} catch (Exception exc) {
				SLog.Error("{0}", exc.ToString());
			}
			return null;
		}

		private void log_Click(object sender, RoutedEventArgs e) {
			string tmpf = copySessionLogFilesToTmp();
			// With no session files, the whole working log folder is opened instead.
			if (string.IsNullOrEmpty(tmpf)) {
				tmpf = Path.Combine(GlobalConfig.WorkingFolder,".logs");
			}
			System.Diagnostics.Process.Start("explorer.exe", "\"" + tmpf + "\"");
		}

		/// <summary>
		/// time_start is the reference for the elapsed time shown by onUpdateProgress.
		/// </summary>
		public void onStartProgress(ImportTask task) {
			time_start = DateTime.Now;
			export_label.Text = "";
			export_time.Text = "";
			progress_progress.Value = 0;
			progress_percent.Text = string.Format(LocResources.Resources.Export_Progress, 0);
		}

		public void onStopProgress(ImportTask task) {
		}

		/// <summary>
		/// Drawing is posted to the dispatcher. The callback reads the progressa field rather than
		/// its argument, so updates arriving after a skip or detach are dropped. The raw value is
		/// clamped to 0..1 and mapped into the current phase's slice of the bar: offset 0.5, scale
		/// 0.25 and raw 0.4 give 0.6, shown as 60.
		/// </summary>
		private void onUpdateProgress(ProgressAsyncInterface _progressa) {
			App.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => {
				string msg;
				ProgressAsyncBase pa = progressa;
				if (pa == null) {
					return;
				}
				float p = pa.Get(out msg);
				SLog.Write("progress: {0}", p);
				if (p < 0.0f) {
					p = 0.0f;
				}
				if (p > 1.0f) {
					p = 1.0f;
				}
				p = this.progress_offset + p * this.progress_scale;

				progress_progress.Value = p;
				export_label.Text = msg;

				int pint = (int)(p * 100);
				progress_percent.Text = string.Format(LocResources.Resources.Export_Progress, pint);

				DateTime td = DateTime.Now;
				TimeSpan ts = td - time_start;
				// Any positive elapsed span passes this test, so a zero-minute text appears early.
				// ts.Hours is only the hours component of the span.
				if (ts.TotalMinutes > 0) {
					if (ts.Hours > 0) {
						export_time.Text = string.Format(LocResources.Resources.ElapsedTimeHoursMinutes, ts.Hours, ts.Minutes);
						
					} else {
						export_time.Text = string.Format(LocResources.Resources.ElapsedTimeMinutesOnly, ts.Minutes);
					}
				}
			}));
		}

		DateTime time_start;
		ProgressAsyncBase progressa;
		float progress_offset;
		float progress_scale;
		/// <summary>
		/// Swaps the progress subscription: the old source is detached before the new one is
		/// attached, and passing null just detaches. Skip-button state is refreshed because it
		/// depends on whether a source is attached.
		/// </summary>
		public void show_progress(ProgressAsyncBase progressa) {
			if (this.progressa!=null) {
				this.progressa.update -= onUpdateProgress;
				this.progressa = null;
			}
			if (progressa!=null) {
				this.progressa = progressa;
				progressa.update += onUpdateProgress;
			}
			updateProgressButtonSkipState();
		}

		/// <summary>
		/// The offset and scale of the current phase within the overall progress bar, used by
		/// onUpdateProgress.
		/// </summary>
		public void set_progress(float offset,float scale) {
			this.progress_offset = offset;
			this.progress_scale = scale;
		}

		/// <summary>
		/// Requests cancellation and detaches, so the bar stops updating and the Skip button then
		/// hides.
		/// </summary>
		private void skip_progress_Click() {
			if(progressa != null) {
				progressa.CancelRequest();
				progressa.update -= onUpdateProgress;
				progressa = null;
			}
		}

		/// <summary>
		/// Skip is shown only on the running row while a progress source is attached. UnSkip is
		/// never offered for the running row.
		/// </summary>
		void updateProgressButtonSkipState() {
			if (cur_task == import_cur_task) {
				if (progressa != null) {
					buttonSkip.Visibility = Visibility.Visible;
					buttonUnSkip.Visibility = Visibility.Hidden;
				} else {
					buttonSkip.Visibility = Visibility.Hidden;
					buttonUnSkip.Visibility = Visibility.Hidden;
				}
			} else {
				buttonSkip.Visibility = Visibility.Hidden;
				buttonUnSkip.Visibility = Visibility.Hidden;
			}
		}

		/// <summary>
		/// Set while night_put writes the editor controls, so the change handlers do not treat the
		/// load as a user edit.
		/// </summary>
		bool night_ignore_event = false;

		private void night_day_Checked(object sender, RoutedEventArgs e) {
			if (night_ignore_event) {
				return;
			}
			schedule_check();
		}

		private void night_day_Unchecked(object sender, RoutedEventArgs e) {
			if (night_ignore_event) {
				return;
			}
			schedule_check();
		}


		/// <summary>
		/// An empty box is allowed while typing. Otherwise any text that is not 1..12 has the first
		/// change's inserted characters removed: typing 5 after 1 gives 15, and the 5 at offset 1
		/// is removed. Setting Text raises this handler again on the corrected text.
		/// </summary>
		private void night_h_TextChanged(object sender, TextChangedEventArgs e) {
			if (night_ignore_event) {
				return;
			}
			TextBox tb = sender as TextBox;
			int i = -1;
			if (string.IsNullOrWhiteSpace(tb.Text)) {
				return;
			}
			bool conv_ok = int.TryParse(tb.Text, out i);
			if (conv_ok) {
				if (i < 1 || i > 12) {
					conv_ok = false;
				}
			}
			if (!conv_ok) { 
				TextChange change = e.Changes.ElementAt(0);
				int length = change.AddedLength;
				int offset = change.Offset;
				tb.Text = tb.Text.Remove(offset, length);
			}
			schedule_check();
		}

		/// <summary>
		/// On leaving the box, an empty or invalid hour becomes 12.
		/// </summary>
		private void night_h_LostFocus(object sender, RoutedEventArgs e) {
			int i = -1;
			bool conv_ok = int.TryParse(night_h.Text, out i);
			if (conv_ok) {
				if (i < 1 || i > 12) {
					conv_ok = false;
				}
			}
			if (!conv_ok) {
				night_h.Text = "12";
			}
			schedule_check();
		}

		/// <summary>
		/// Same edit rule as the hour box, with minutes limited to 0..59.
		/// </summary>
		private void night_m_TextChanged(object sender, TextChangedEventArgs e) {
			if (night_ignore_event) {
				return;
			}
			TextBox tb = sender as TextBox;
			int i = -1;
			if (string.IsNullOrWhiteSpace(tb.Text)) {
				return;
			}
			bool conv_ok = int.TryParse(tb.Text, out i);
			if (conv_ok) {
				if (i < 0 || i > 59) {
					conv_ok = false;
				}
			}
			if (!conv_ok) {
				TextChange change = e.Changes.ElementAt(0);
				int length = change.AddedLength;
				int offset = change.Offset;
				tb.Text = tb.Text.Remove(offset, length);
			}
			schedule_check();
		}

		/// <summary>
		/// On leaving the box, an empty or invalid minute becomes 0.
		/// </summary>
		private void night_m_LostFocus(object sender, RoutedEventArgs e) {
			int i = -1;
			bool conv_ok = int.TryParse(night_m.Text, out i);
			if (conv_ok) {
				if (i < 0 || i > 59) {
					conv_ok = false;
				}
			}
			if (!conv_ok) {
				night_m.Text = "0";
			}
			schedule_check();
		}
		/// <summary>
		/// The visible label shows the current half of the day, so clicking AM switches to PM and
		/// the reverse.
		/// </summary>
		private void night_am_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
			night_am.Visibility = Visibility.Collapsed;
			night_pm.Visibility = Visibility.Visible;
			schedule_check();
		}

		private void night_pm_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
			night_am.Visibility = Visibility.Visible;
			night_pm.Visibility = Visibility.Collapsed;
			schedule_check();
		}

		/// <summary>
		/// Builds a new schedule from the editor with the active bit always set. Because the object
		/// starts fresh, only the set bits matter. The hour is converted from 12-hour form: 12 AM
		/// gives 0, 12 PM gives 12, 3 PM gives 15. A failed parse leaves 0, which is clamped to 1.
		/// time_of_day is stored as ticks since midnight.
		/// </summary>
		private ImportLocalLocation night_get() {
			ImportLocalLocation night_params = new ImportLocalLocation();

			night_params.days_of_week |= night_Active;
			var sm = night_mon.IsChecked;
			if(sm != null && (bool)sm)	{
				night_params.days_of_week |= 2;
			} else {
				night_params.days_of_week &= ~2;
			}
			sm = night_tue.IsChecked;
			if(sm != null && (bool)sm) {
				night_params.days_of_week |= 4;
			} else {
				night_params.days_of_week &= ~4;
			}
			sm = night_wed.IsChecked;
			if(sm != null && (bool)sm) {
				night_params.days_of_week |= 8;
			} else {
				night_params.days_of_week &= ~8;
			}
			sm = night_thu.IsChecked;
			if(sm != null && (bool)sm) {
				night_params.days_of_week |= 0x10;
			} else {
				night_params.days_of_week &= ~0x10;
			}
			sm = night_fri.IsChecked;
			if(sm != null && (bool)sm) {
				night_params.days_of_week |= 0x20;
			} else {
				night_params.days_of_week &= ~0x20;
			}
			sm = night_sat.IsChecked;
			if(sm != null && (bool)sm) {
				night_params.days_of_week |= 0x40;
			} else {
				night_params.days_of_week &= ~0x40;
			}
			sm = night_sun.IsChecked;
			if (sm != null && (bool)sm) {
				night_params.days_of_week |= 1;
			} else {
				night_params.days_of_week &= ~1;
			}

			int h = 0;
			bool conv_ok = int.TryParse(night_h.Text, out h);
			if(h < 1) {
				h = 1;
			}
			if(h > 12) {
				h = 12;
			}
			if (h==12) {
				h = 0;
			}
			if (night_pm.Visibility == Visibility.Visible) {
				h += 12;
			}

			int m = 0;
			conv_ok = int.TryParse(night_m.Text, out m);
			if(m < 0) {
				m = 0;
			}
			if(m > 59) {
				m = 59;
			}

			TimeSpan ts = new TimeSpan(h, m, 0);
			night_params.time_of_day = ts.Ticks;

			return night_params;
		}
		/// <summary>
		/// When the active bit is clear, days_of_week is set to 0 on the passed object itself, so
		/// the editor shows no days. The stored ticks are converted back to 12-hour form: 0 shows
		/// as 12 AM, and 13:30 as 1:30 PM.
		/// </summary>
		private void night_put(ImportLocalLocation night_params) {
			night_ignore_event = true;
			if ((night_params.days_of_week & night_Active) == 0) {
				night_params.days_of_week = 0;
			}
			night_mon.IsChecked = ((night_params.days_of_week & 2) != 0);
			night_tue.IsChecked = ((night_params.days_of_week & 4) != 0);
			night_wed.IsChecked = ((night_params.days_of_week & 8) != 0);
			night_thu.IsChecked = ((night_params.days_of_week & 0x10) != 0);
			night_fri.IsChecked = ((night_params.days_of_week & 0x20) != 0);
			night_sat.IsChecked = ((night_params.days_of_week & 0x40) != 0);
			night_sun.IsChecked = ((night_params.days_of_week & 1) != 0);

			TimeSpan ts = new TimeSpan(night_params.time_of_day);
			night_m.Text = ts.Minutes.ToString();
			int h = ts.Hours;
			if(h < 12) {
				night_am.Visibility = Visibility.Visible;
				night_pm.Visibility = Visibility.Collapsed;
			} else {
				night_am.Visibility = Visibility.Collapsed;
				night_pm.Visibility = Visibility.Visible;
				h -= 12;
			}
			if (h==0) {
				h = 12;
			}
			night_h.Text = h.ToString();

			buttons_scheduler.Visibility = Visibility.Hidden;

			night_ignore_event = false;
		}

		/// <summary>
		/// Deferred through MainThreadActions. Shows apply/cancel only when the editor differs from
		/// the re-read stored schedule. Because night_get always sets the active bit, an inactive
		/// stored schedule counts as different after any edit.
		/// </summary>
		void schedule_check() {
			MainThreadActions.Add(delegate () {	
				if (cur_cad == null) {
					buttons_scheduler.Visibility = Visibility.Hidden;
					return;
				}
				if (check_cur_cad()) {
					ImportLocalLocation night_params = night_get();
					if (night_params.days_of_week != cur_cad.import_local.days_of_week || night_params.time_of_day != cur_cad.import_local.time_of_day) {
						buttons_scheduler.Visibility = Visibility.Visible;
					} else {
						buttons_scheduler.Visibility = Visibility.Hidden;
					}
				} else {
					buttons_scheduler.Visibility = Visibility.Hidden;
				}
			});
		}

		/// <summary>
		/// Writes the editor's days and time into the fresh cad, persists them, hides the buttons,
		/// and rebuilds the list so the planned rows reflect the new schedule.
		/// </summary>
		private void schedule_ok_Click(object sender, RoutedEventArgs e) {
			if (cur_cad == null) {
				return;
			}
			if (check_cur_cad()) {
				ImportLocalLocation night_params = night_get();
				cur_cad.import_local.time_of_day = night_params.time_of_day;
				cur_cad.import_local.days_of_week = night_params.days_of_week;
				cur_cad.ImportLocalUpdate(cur_cad.import_local, true);
				buttons_scheduler.Visibility = Visibility.Hidden;
				App.ShareGUI.importSheduler.Activate();

				fill_tasks();
			}
		}

		/// <summary>
		/// Discards edits by reloading the stored schedule into the editor.
		/// </summary>
		private void schedule_cancel_Click(object sender, RoutedEventArgs e) {
			if (cur_cad == null) {
				return;
			}
			if (check_cur_cad()) {
				night_put(cur_cad.import_local);
			}
		}
	}
}
