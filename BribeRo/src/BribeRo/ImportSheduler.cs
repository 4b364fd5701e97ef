using System;
using System.Collections.Generic;
using System.IO;
using amazon.lib;
using DorviLin;
using vim;

namespace BribeRo
{
	public partial class AppShareGUIMaster : AppMasterClient
	{
		/// <summary>
		/// One occurrence of a cad's schedule (ImportLocalLocation of a project scene).
		/// </summary>
		public class ImportTaskDefine
		{
			public DateTime date;
			public string bucketName;
			public string folderName;
			public string cad_uuid;
			public string cad_id;
			public string cad_file_path;
			public string project_title;

			public ImportTaskDefine(DateTime date, ralveto.Project.Cad cad)
			{
				var reference = cad.project.GetProjectReference();
				this.date = date;
				bucketName = reference.BucketName;
				folderName = reference.FolderName;
				cad_uuid = cad.external_uuid;
				cad_id = cad.import_local.cad_id;
				cad_file_path = cad.import_local.cad_file_path;
				project_title = cad.project.Title;
			}

			public string Key { get { return folderName.ToLowerInvariant() + "|" + cad_uuid; } }
		}

		/// <summary>
		/// A running scheduled export and the time each stage took.
		/// </summary>
		public class ImportTask
		{
			public ImportTaskDefine taskDefine;
			public DateTime started = DateTime.Now;
			public long update_time;
			public long export_time;

			public ImportTask(ImportTaskDefine taskDefine)
			{
				this.taskDefine = taskDefine;
			}
		}

		public partial class ImportSheduler
		{
			AppShareGUIMaster THIS;
			Action ended;
			ralveto.WorkingFolderDB wfDB;
			/// <summary>
			/// The one start record: occurrences up to its date are done.
			/// </summary>
			ralveto.db.Import importMarker;
			ImportTask importTask;
			/// <summary>
			/// The time of the last start; occurrences missed before it run once, at the latest of them.
			/// </summary>
			DateTime importEnd;
			bool checkLongMarker;

			public ImportTask CurrentTask { get { return state == State.task ? importTask : null; } }

			/// <summary>
			/// The first time still to run: the marker holds the last one done.
			/// </summary>
			public DateTime ImportMarkerDate()
			{
				return importMarker != null ? importMarker.date.AddTicks(1) : DateTime.MinValue;
			}

			public DateTime ImportEnd()
			{
				return importEnd;
			}

			static string taskKey(string folderName, string cad_uuid)
			{
				return folderName.ToLowerInvariant() + "|" + cad_uuid;
			}

			/// <summary>
			/// True when the cad's export already started since the marker last moved.
			/// </summary>
			public bool isSkipInPeriod(ralveto.Project.Cad cad)
			{
				return startedTaskSet.Contains(taskKey(cad.project.GetProjectReference().FolderName, cad.external_uuid));
			}

			/// <summary>
			/// The first occurrence at or after from: a day whose bit (1 for Sunday ... 0x40 for
			/// Saturday) is set in days_of_week, at time_of_day; DateTime.MinValue when the schedule is
			/// off (no night_Active bit or no day). Occurrences missed before end collapse into the last
			/// of them. excluded tells that the day is in days_exclude. With skip, excluded days are
			/// passed over, and so is the first occurrence when isSkip says it already started.
			/// </summary>
			public static DateTime NextImportDateTime(ImportLocalLocation import_local, DateTime from, bool isSkip, DateTime end, bool skip, out bool excluded)
			{
				excluded = false;
				if (import_local == null || (import_local.days_of_week & MarkersWindow.night_Active) == 0 || (import_local.days_of_week & 0x7f) == 0)
					return DateTime.MinValue;

				DateTime found = DateTime.MinValue;
				// A year of days holds every weekday many times over, even with many days excluded.
				for (DateTime day = from.Date; day < from.Date.AddDays(366); day = day.AddDays(1))
				{
					DateTime t = day + new TimeSpan(import_local.time_of_day);
					if (t < from || (import_local.days_of_week & (1 << (int)day.DayOfWeek)) == 0)
						continue;
					bool isExcluded = import_local.days_exclude != null && import_local.days_exclude.Contains(day.Ticks);
					if (skip && isExcluded)
						continue;
					if (found != DateTime.MinValue && t > end)
						break;
					found = t;
					excluded = isExcluded;
					if (t >= end)
						break;
				}
				if (skip && isSkip && found != DateTime.MinValue)
					return NextImportDateTime(import_local, found.AddTicks(1), false, end, skip, out excluded);
				return found;
			}

			/// <summary>
			/// Looks through the scheduled scenes of every v4 project in the working folder. taskDefine
			/// is the earliest occurrence that is due and not started yet; taskAfter the earliest one
			/// still to come.
			/// </summary>
			void findNextTasks(out ImportTaskDefine taskDefine, out ImportTaskDefine taskAfter)
			{
				taskDefine = null;
				taskAfter = null;
				DateTime now = DateTime.Now;
				if (!Directory.Exists(RevisionControl.cloudProjectsPath))
					return;
				foreach (var di in new DirectoryInfo(RevisionControl.cloudProjectsPath).GetDirectories())
				{
					try
					{
						using (ralveto.Project project = ralveto.Project.OpenFolderStorage(di.FullName + ".vimproj", null, true))
						{
							if (project == null || project.storage == null || project.Params == null || ralveto.ProjectParams.CompareVersions(project.Params.version, "v4.00") < 0)
								continue;
							project.Prj4_selectViewerRevision();
							foreach (ralveto.Project.Cad cad in project.Prj4_GetCads(null))
							{
								if (cad.import_local == null)
									continue;
								bool excluded;
								DateTime dt = NextImportDateTime(cad.import_local, ImportMarkerDate(), isSkipInPeriod(cad), importEnd, true, out excluded);
								if (dt == DateTime.MinValue)
									continue;
								if (dt <= now)
								{
									if (taskDefine == null || dt < taskDefine.date)
										taskDefine = new ImportTaskDefine(dt, cad);
								}
								else if (taskAfter == null || dt < taskAfter.date)
									taskAfter = new ImportTaskDefine(dt, cad);
							}
						}
					}
					catch (Exception e)
					{
						SLog.Write("ImportSheduler.findNextTasks {0}: {1}", di.FullName, e.ToString());
					}
				}
			}

			void doBeginTask(ImportTaskDefine taskDefine)
			{
				SLog.Write("ImportSheduler.doBeginTask {0} {1}:{2}", taskDefine.date, taskDefine.folderName, taskDefine.cad_uuid);
				state = State.task;
				startedTaskSet.Add(taskDefine.Key);
				importTask = new ImportTask(taskDefine);
				if (App.THIS.nightWindow != null)
					App.THIS.nightWindow.OnExportStarted(App.THIS.nightWindow.IsVisible);
				var task = importTask;
				THIS.runImportTask(task, (res) =>
				{
					var record = new ralveto.db.Import()
					{
						type = ralveto.db.ImportRecordType.ended,
						date = DateTime.Now,
						bucketName = task.taskDefine.bucketName,
						folderName = task.taskDefine.folderName,
						cad_uuid = task.taskDefine.cad_uuid,
						cad_file_path = task.taskDefine.cad_file_path,
						project_title = task.taskDefine.project_title,
						result = (int)res.res,
						result_info = res.info,
						update_time = task.update_time,
						export_time = task.export_time,
					};
					if (wfDB != null)
						wfDB.try_transaction_rollback((dbc) => { dbc.Insert(record); return ResultInfo.Ok; });
					loop();
				});
			}

			/// <summary>
			/// Without a login nothing can be exported: a stop record says so.
			/// </summary>
			bool checkLogin()
			{
				if (App.ShareGUI.usr.IsLogin())
					return true;
				if (wfDB != null)
					wfDB.try_transaction_rollback(writeNotLoginMarker);
				return false;
			}

			/// <summary>
			/// The first start begins the schedule now. A marker older than a week is moved to a week
			/// ago, so a long pause does not look through years of days.
			/// </summary>
			void loadMarker()
			{
				wfDB.try_transaction_rollback(readMarker);
				if (importMarker == null)
				{
					importMarker = new ralveto.db.Import() { type = ralveto.db.ImportRecordType.marker, date = importEnd };
					_saveMarker();
				}
				if (checkLongMarker)
				{
					checkLongMarker = false;
					if (importMarker.date < importEnd.AddDays(-7))
						importMarker.date = importEnd.AddDays(-7);
				}
			}

			/// <summary>
			/// Nothing is due before the last start any more: the marker moves up to it.
			/// </summary>
			void saveMarker()
			{
				if (importMarker.date < importEnd)
					importMarker.date = importEnd;
				_saveMarker();
			}

			void _saveMarker()
			{
				if (wfDB != null)
					wfDB.try_transaction_rollback(writeMarker);
			}

			/// <summary>
			/// Has the system's task scheduler start the service at date: a wait of 15 minutes or more
			/// ends this program, and the service's start launches the scheduler again.
			/// </summary>
			void setNextWakeup(DateTime date)
			{
				SLog.Write("ImportSheduler.setNextWakeup {0}", date);
				try
				{
					using (var tasks = new Microsoft.Win32.TaskScheduler.TaskService())
						tasks.AddTask("Evvirel scheduled export", new Microsoft.Win32.TaskScheduler.TimeTrigger(date), new Microsoft.Win32.TaskScheduler.ExecAction(RouterClient.getServiceLocation()));
				}
				catch (Exception e)
				{
					SLog.Write("ImportSheduler.setNextWakeup: {0}", e.Message);
				}
			}
		}

		/// <summary>
		/// A scheduled export without questions: the CAD host is started with the file, the project
		/// is synced under its lock, the scene is exported with its saved options and moved to the
		/// viewer branch, then the CAD host is closed.
		/// </summary>
		void runImportTask(ImportTask task, Action<ResultInfo> done)
		{
			var define = task.taskDefine;
			var location = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, @"Software\Daltalia LLC\Evvirel4\CADs\" + define.cad_id, "Location");
			if (string.IsNullOrEmpty(location))
			{
				done(new ResultInfo(Result.WrongParameters, "CAD host not installed: " + define.cad_id));
				return;
			}
			var launch = new MsgArg() { asStrings = new MsgStrings() { list = new List<string>() { location, define.cad_file_path } }, asBool = new MsgArgBool() { val = true } };
			rpc.request(appShare, "rpcRequestLaunchCad", MsgArg.SerializeToBytes(launch), (res, data) => MainThreadActions.Add(() =>
			{
				var appCad = res == RPC.Result.OK ? ServiceClient.Singleton.GetApp(MsgArgInt.Deserialize(data).val) as AppCadMirrorClient : null;
				if (appCad == null)
				{
					done(new ResultInfo(Result.NoConnections, "CAD host not launched"));
					return;
				}
				Action<ResultInfo> close = (result) =>
				{
					rpc.action("rpcActionCloseCad", MsgArg.SerializeToBytes(new MsgArg() { asInt = new MsgArgInt() { val = appCad.PeerID } }), appShare);
					done(result);
				};
				int wait = 0;
				Action exportWhenOpen = null;
				exportWhenOpen = () =>
				{
					if (string.IsNullOrEmpty(appCad.documentActive))
					{
						if (wait++ < 60)
							MainThreadActions.Add(1, exportWhenOpen);
						else
							close(new ResultInfo(Result.IOError, "CAD host did not open " + define.cad_file_path));
						return;
					}
					var reference = new ralveto.ProjectReference(define.bucketName, ralveto.ProjectReference.MakeFilePath(define.folderName), null);
					tryConvert2to4AndSync(reference, false, ExportType.Night, (rpcRes, resInfo, lockProgress, project) =>
					{
						task.update_time = (DateTime.Now - task.started).Ticks;
						var cad = project != null ? project.Prj4_GetCad(define.cad_uuid, null) : null;
						var move = cad != null && cad.import_local != null ? doCreateBranch(project) : null;
						if (move == null)
						{
							if (lockProgress != null) lockProgress.CancelRequest();
							if (project != null) project.Dispose();
							close(rpcRes != RPC.Result.OK ? new ResultInfo(Result.NoConnections, rpcRes.ToString()) : resInfo.IsOk ? new ResultInfo(Result.MissingObject, define.cad_uuid) : resInfo);
							return;
						}
						move.imported_cad_id = cad.id;
						move.import_local = cad.import_local;
						DateTime exportStart = DateTime.Now;
						doExport(appCad, project, cad, move, false, (resExport, report, warning) =>
						{
							task.export_time = (DateTime.Now - exportStart).Ticks;
							ResultInfo result = resExport == RPC.Result.OK ? project.Prj4_moveImportToViewer(move) : new ResultInfo(Result.UnexpectedError, warning);
							if (!result.IsOk)
								doDeleteBranch(project);
							if (lockProgress != null) lockProgress.CancelRequest();
							project.Dispose();
							close(result);
						});
					});
				};
				exportWhenOpen();
			}));
		}
	}

	/// <summary>
	/// The export result handed back to the CAD host (rpcExportSend) with the signed-in user.
	/// </summary>
	public class ExportSend
	{
		public vim.ExportArgs.ResultInfo resultInfo { get; set; }
		public string user { get; set; }

		public static byte[] SerializeToBytes(ExportSend instance)
		{
			var msg = new MsgArg()
			{
				asBinary = vim.ExportArgs.ResultInfo.SerializeToBytes(instance.resultInfo),
				asString = instance.user
			};
			return MsgArg.SerializeToBytes(msg);
		}
	}
}
