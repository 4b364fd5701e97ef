/*
 * Runs a timed import scheduler and coordinates loading markers, saving markers and launching a
 * viewer through RPC lock requests to the host. ImportSheduler is a state machine. Begin waits for
 * the online state and a login, loop dispatches on state to doStart or doEndTask, and timers
 * registered with MainThreadActions call back through time_out and Activate. This continues until
 * doEnd clears the ended callback and disposes the working folder DB. The three context classes
 * hold public fields and callbacks that their handle methods read, so callers must fill them
 * before a handler runs. Most RPC replies are moved onto the main thread, and replies to requests
 * already cancelled with CancelRequest are ignored.
 */
using amazon.lib;
using Microsoft.Win32;
using DorviLin;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ralveto;
using vim;

namespace BribeRo
{
	public partial class AppShareGUIMaster : AppMasterClient
	{
		public partial class ImportSheduler
		{
			/// <summary>
			/// loop reads this state to pick the next step: start runs doStart, task runs
			/// doEndTask, and timeout or sleep restart from start.
			/// </summary>
			public enum State
			{
				start,
				task,
				timeout,
				sleep,
				ended
			}

			/// <summary>
			/// Starts as ended, so Run drops requests until Begin sets the state to start.
			/// </summary>
			State state = State.ended;
			/// <summary>
			/// Cleared in doEndTask whenever the marker date advances or the marker is saved.
			/// </summary>
			HashSet<string> startedTaskSet = new HashSet<string>();


			/// <summary>
			/// ended doubles as the running flag: isEnded is true while it is null, so Activate,
			/// Run and loop then return at once.
			/// </summary>
			public ImportSheduler(AppShareGUIMaster _THIS, Action ended)
			{
				THIS = _THIS;
				this.ended = ended;
			}

			/// <summary>
			/// Called from loop after a task. It asks the night window to refresh, then finds the
			/// next due task and the next later task, and either starts the due one, restarts
			/// scheduling through doStart, or tries to end.
			/// </summary>
			private void doEndTask()
			{
				SLog.Write("ImportSheduler.doEndTask {0}", DateTime.Now);
				// BeginInvoke queues the window update on the UI thread without waiting for it, so
				// the scheduling below runs straight on.
				Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
					new Action(() =>
					{
						NightWindow nightWindow = App.THIS.nightWindow;
						if (nightWindow != null) nightWindow.OnExportEnded();
					}));
				ImportTaskDefine taskDefine = null, taskAfter = null;
				findNextTasks(out taskDefine, out taskAfter);


				if (taskDefine != null)
				{
					// The marker only moves forward past a finished task when that task lies
					// strictly between the marker and the next due task. Example: marker 10:00,
					// finished task 11:00, next task 12:00, so the marker becomes 11:00 and is
					// saved.
					if (importMarker.date < importTask.taskDefine.date && importTask.taskDefine.date < taskDefine.date)
					{
						importMarker.date = importTask.taskDefine.date;
						_saveMarker();
						startedTaskSet.Clear();
					}

					doBeginTask(taskDefine);
					return;
				}
				// No task is due now, so the marker is persisted before deciding whether to wait
				// or end.
				saveMarker();
				startedTaskSet.Clear();

				if (taskAfter != null)
				{
					// Going back through doStart lets the later task arm a wakeup timer or end the
					// scheduler.
					state = State.start;
					doStart();
					return;
				}

				tryEnd();
			}

			/// <summary>
			/// Reloads the marker, then starts a due task, arms a wakeup for the next later task,
			/// or ends. A marker result of 4 stops scheduling at once.
			/// </summary>
			private void doStart(bool activateGUI = false)
			{
				importEnd = DateTime.Now;
				loadMarker();
				if (importMarker.result == 4)
				{
					tryEnd();
					return;
				}
				ImportTaskDefine taskDefine = null, taskAfter = null;
				findNextTasks(out taskDefine, out taskAfter);

				if (taskDefine != null)
				{
					doBeginTask(taskDefine);
					return;
				}

				if (taskAfter != null)
				{
					setNextWakeup(taskAfter.date);
					saveMarker();

					// The extra second makes the timer fire just after the task date. Example: a
					// task 90.2 s away gives a 91.2 s timer.
					TimeSpan dt = taskAfter.date - importEnd;
					double sec = dt.TotalSeconds + 1;
					// Removing any pending time_out first keeps a single wakeup registered.
					MainThreadActions.Rem(time_out);

					// A wait under 15 minutes always arms a timer. A longer wait arms one only
					// when the GUI is active or the night window is visible, and otherwise the
					// scheduler ends.
					if (dt.TotalMinutes < 15)
					{
						state = State.timeout;
						SLog.Write("ImportSheduler.doSleep {0}sec {1}:{2}", sec, taskAfter.folderName, taskAfter.cad_uuid);
						MainThreadActions.Add(sec, time_out);
						return;
					}

					if (activateGUI || (App.THIS.nightWindow != null && App.THIS.nightWindow.IsVisible))
					{
						state = State.sleep;
						SLog.Write("ImportSheduler.doLongSleep {0}sec {1}:{2}", sec, taskAfter.folderName, taskAfter.cad_uuid);
						MainThreadActions.Add(sec, time_out);
					}
					else
					{
						tryEnd();
						return;
					}
				}
				else
				{
					if (activateGUI)
					{
						state = State.sleep;
					}
					else
					{
						saveMarker();
						tryEnd();
						return;
					}
				}

				// Only the sleep paths reach here; every other branch has already returned.
				if (App.THIS.nightWindow == null) new NightWindow();
				if (activateGUI && !App.THIS.nightWindow.IsVisible) App.THIS.nightWindow.Show();
			}


			/// <summary>
			/// Login is checked on every pass, and a failed check ends the scheduler through doEnd
			/// even when the night window is open. The timeout and sleep states restart doStart
			/// without activating the GUI.
			/// </summary>
			void loop(bool activateGUI = false)
			{
				if (isEnded()) return;
				if (!checkLogin())
				{
					doEnd();
					return;
				}

				switch (state)
				{
					case State.start: doStart(activateGUI); break;
					case State.task: doEndTask(); break;
					case State.timeout:
					case State.sleep:
						state = State.start;
						doStart();
						break;
				}
			}

			private void time_out()
			{
				Activate();
			}

			/// <summary>
			/// Any call cancels the pending timer, but the loop only runs from the timeout or sleep
			/// state; in start or task the call does nothing more.
			/// </summary>
			public void Activate()
			{
				SLog.Write("ImportSheduler.Activate {0}", DateTime.Now);
				if (isEnded()) return;
				MainThreadActions.Rem(time_out);
				if (State.timeout == state || State.sleep == state) loop();
			}

			/// <summary>
			/// Starts taskDefine at once only while waiting (sleep or timeout), cancelling the
			/// timer first; requests in start, task or ended are dropped.
			/// </summary>
			public void Run(ImportTaskDefine taskDefine)
			{
				SLog.Write("ImportSheduler.Run {0}", DateTime.Now);
				if (isEnded()) return;
				switch (state)
				{
					case State.start:
					case State.task:
					case State.ended: break;
					case State.sleep:
					case State.timeout:
					default:
						MainThreadActions.Rem(time_out);
						doBeginTask(taskDefine);
						break;
				}
			}

			/// <summary>
			/// The login callback closes the markers window and re-enters loop with the GUI active
			/// whatever the login result, so loop's checkLogin decides whether to go on.
			/// </summary>
			void login()
			{
				SLog.Write("ImportSheduler.Stage: login");
				THIS.showMarkersWindow(IntPtr.Zero, null);
				App.THIS.markersWindow.show_login((res_login) =>
				{
					if (App.THIS.markersWindow != null)
					{
						App.THIS.markersWindow.Close();
						App.THIS.markersWindow = null;
					}
					loop(true);
				});
			}

			/// <summary>
			/// A new WorkingFolderDB is created on every Begin and disposed in doEnd. Without the
			/// GUI, loop runs even when the user is not logged in, and its login check then
			/// decides.
			/// </summary>
			public void Begin(bool activateGUI)
			{
				wfDB = new ralveto.WorkingFolderDB();
				state = State.start;
				checkLongMarker = true;

				SLog.Write("ImportSheduler.Stage: wait login");
				THIS.webShareOnlineRequestState(() =>
				{
					if (App.ShareGUI.usr.IsLogin() || !activateGUI)
					{
						loop(activateGUI);
						return;
					}

					login();
				});
			}

			private bool isEnded()
			{
				return ended == null;
			}

			private void doEnd()
			{
				// ended is cleared before the callback runs, so any call made from inside ended_
				// already sees isEnded as true.
				Action ended_ = ended;
				ended = null;
				if (wfDB != null)
				{
					wfDB.Dispose();
					wfDB = null;
				}
				state = State.ended;
				ended_();
			}

			/// <summary>
			/// A visible night window keeps the scheduler alive in sleep, so Activate or Run can
			/// still resume it.
			/// </summary>
			private void tryEnd()
			{
				if (App.THIS.nightWindow == null || !App.THIS.nightWindow.IsVisible)
				{
					doEnd();
					return;
				}
				state = State.sleep;

			}

			/// <summary>
			/// Adds an ended record only when a marker row exists; with no marker it returns
			/// EmptyResult and writes nothing.
			/// </summary>
			private static ResultInfo writeNotLoginMarker(SQLite.SQLiteConnection dbc)
			{
				if (dbc.Table<ralveto.db.Import>().Where(row => ralveto.db.ImportRecordType.marker == row.type).FirstOrDefault() == null)
				{
					return new ResultInfo(Result.EmptyResult);
				}
				ralveto.db.Import endMarker = new ralveto.db.Import()
				{
					type = ralveto.db.ImportRecordType.ended,
					date = DateTime.Now,
					result = -6,
					result_info = "Not login"
				};
				dbc.Insert(endMarker);
				return ResultInfo.Ok;
			}
			private ResultInfo readMarker(SQLite.SQLiteConnection dbc)
			{
				// importMarker becomes null when no marker row exists.
				importMarker = dbc.Table<ralveto.db.Import>().Where(row => ralveto.db.ImportRecordType.marker == row.type).FirstOrDefault();
				return ResultInfo.Ok;
			}
			/// <summary>
			/// Replaces rather than updates: the first marker row found is deleted by id, then
			/// importMarker is inserted as a new row.
			/// </summary>
			private ResultInfo writeMarker(SQLite.SQLiteConnection dbc)
			{
				ralveto.db.Import Old = dbc.Table<ralveto.db.Import>().Where(row => ralveto.db.ImportRecordType.marker == row.type).FirstOrDefault();
				if (Old != null)
				{
					dbc.Delete<ralveto.db.Import>(Old.id);
				}
				dbc.Insert(importMarker);
				return ResultInfo.Ok;
			}

		}

		/// <summary>
		/// Holds one marker-load flow. handleRequestLock asks the host to lock the project. A
		/// granted lock calls onLock, a lock held by a viewer calls getFromViewer, and each outcome
		/// is reported once through answer with the lock progress or null.
		/// </summary>
		private sealed class LoadMarkersContext
		{
			public ralveto.ProgressAsyncInterface lockProgress = null;

			public Action requestLock = null;
			/// <summary>
			/// Counts viewer_busy retries. After three retries spaced 0.5 s apart, the next busy
			/// reply fails the load with "Viewer busy".
			/// </summary>
			public int try_counter = 0;

			public Action<bool> onLoaded = null;
			public Action<DorviLin.AppViewerMirrorClient> getFromViewer = null;

			public Action onLock = null;
			public AppShareGUIMaster owner = null;
			public Project project = null;
			public Action<DorviLin.RPC.Result, ResultInfo, ProgressAsyncInterface> answer = null;

			/// <summary>
			/// Sends no answer when the marker project is not open. With locked true, unsaved cache
			/// changes are flushed before answering, and lockProgress is handed back so the caller
			/// keeps the host lock.
			/// </summary>
			public void handleLoaded(bool locked)
			{
				if (Marker.api.IsOpen())
				{
					if (locked)
					{
						if (Marker.api.getCache().Changed) Marker.api.FlushCache(project, true);
					}
					answer(RPC.Result.OK, ResultInfo.Ok, lockProgress);
				}

			}
			/// <summary>
			/// Asks the viewer that holds the project to flush its marker cache. On "flushed" it
			/// opens the project and calls onLoaded(false), and on "viewer_busy" it cancels and
			/// retries through requestLock.
			/// </summary>
			public void handleGetFromViewer(AppViewerMirrorClient viewer)
			{
				ProgressAsyncInterface lockViewerProgress = null;
				lockViewerProgress = viewer.rpc.requestLock(
					"rpcFlushMarkesCache",
					null,
					(prs, peerId) => { },
					prs => { },
					(prs, peerId) => { },
					(res) =>
						{
							Action dropLock = () =>
								{
									// A null or uncancelled progress means the error did not come
									// from this flow's own CancelRequest, so it is reported.
									if (lockViewerProgress == null || !lockViewerProgress.isCancelRequest())
									{
										SLog.Write("getFromViewer: rpc.error: {0}", res.ToString());
										answer(res, ResultInfo.Ok, null);
									}
								};
							if (res != RPC.Result.OK) MainThreadActions.Add(dropLock);
						},
					(prs, message) =>
						{
							Action loadMarkers = () =>
								{
									ResultInfo resultInfo = Marker.api.OpenProject(project.GetProjectReference(), project, false, true, false);
									// The viewer request is cancelled once the open is attempted,
									// whether it succeeded or failed.
									prs.CancelRequest();
									if (resultInfo.IsOk)
									{
										onLoaded(false);
									}
									else
									{
										ResultInfo openResultInfo = new ResultInfo(
											resultInfo.res,
											"Can't open markers project");
										SLog.Write("getFromViewer: {0}", openResultInfo);
										answer(RPC.Result.OK, openResultInfo, null);
									}
								};
								
							// Example: the first three busy replies raise try_counter to 1, 2 and
							// 3 and retry; the fourth answers InternalError.
							if ("viewer_busy".Equals(message))
							{
								prs.CancelRequest();
								if (try_counter < 3)
								{
									try_counter++;
									MainThreadActions.Add(0.5, requestLock);
								}
								else
								{
									ResultInfo answerInfo = new ResultInfo(Result.InternalError, "Viewer busy");
									SLog.Write("getFromViewer: {0}", answerInfo);
									answer(RPC.Result.OK, answerInfo, null);
								}
							}
							else if ("flushed".Equals(message)) MainThreadActions.Add(loadMarkers);
						}
					);
			}

			/// <summary>
			/// On open failure the host lock is released before answering. Local projects count as
			/// loaded at once. Others wait for SyncList to report 100 percent, and any other
			/// percent is ignored.
			/// </summary>
			public void handleLock()
			{
				ResultInfo resultInfo = Marker.api.OpenProject(project.GetProjectReference(), project, false, true, false);
				if (!resultInfo.IsOk)
				{
					lockProgress.CancelRequest();
					ResultInfo openResultInfo = new ResultInfo(
						resultInfo.res,
						"Can't open markers project");
					SLog.Write(openResultInfo.ToString());
					answer(RPC.Result.OK, openResultInfo, null);
					return;
				}

				if (project.IsLocal)
				{
					onLoaded(true);
					return;
				}

				Marker.api.SyncList((sync_res, percent) =>
				{
					if (100 == percent) onLoaded(true);
				});

			}

			/// <summary>
			/// The first callback gets the peer holding the lock: a viewer is asked to flush
			/// through getFromViewer, and any other peer fails the load. The second callback runs
			/// onLock.
			/// </summary>
			public void handleRequestLock()
			{
				string projectFolderName = project.GetProjectReference().FolderName;
				lockProgress = owner.appShare.rpc.requestLock(
					"rpcLockHostProject",
					MsgArg.SerializeToBytes(new MsgArg() { asString = projectFolderName }),

					(prs, peerId) =>
					{
						MainThreadActions.Add(() =>
							{
								if (!prs.isCancelRequest())
								{
									AppCommon app = ServiceClient.Singleton.GetApp(peerId);
									prs.CancelRequest();
									if (app is AppViewerMirrorClient)
									{
										getFromViewer((AppViewerMirrorClient)app);
									}
									else
									{
										ResultInfo resultInfo = new ResultInfo(
											Result.CanNotOpenProjectLockedNotViewer,
											"project locked not viewer process");
										SLog.Write("loadMarkers.requestLock: {0}", resultInfo);
										answer(RPC.Result.OK, resultInfo, null);
									}
								}
							});
					},
				prs =>
						{
							MainThreadActions.Add(() =>
							{
								if (!prs.isCancelRequest())
								{
									onLock();
								}
							});
						},

					(prs, peerId) =>
					{
						MainThreadActions.Add(() =>
							{
								// When a viewer peer arrives while this lock is held, cached
								// changes are flushed first. If no list sync is running, the lock
								// is just released and the project stays open. Otherwise the
								// project is closed and the load answers Cancel.
								if (!prs.isCancelRequest())
								{
									AppCommon app = ServiceClient.Singleton.GetApp(peerId);
									if (app is AppViewerMirrorClient)
									{
										if (Marker.api.IsOpen())
										{
											if (Marker.api.getCache().Changed)
											{
												Marker.api.FlushCache(project, true);
											}
											if (!Marker.api.IsSyncingList())
											{
												prs.CancelRequest();
												return;
											}

											Marker.api.CloseProject();

										}
										prs.CancelRequest();
										ResultInfo resultInfo = new ResultInfo(
											Result.Cancel,
											"cancel sync for viewer loading");
										SLog.Write("loadMarkers.requestLock: {0}", resultInfo);
										answer(RPC.Result.OK, resultInfo, null);
									}
								}
							});
					},
				res =>
						{
							Action dropLock = () =>
								{
									SLog.Write("loadMarkers.requestLock: rpc.error: {0}", res);
									if (Marker.api.IsOpen()) Marker.api.CloseProject();
									answer(res, ResultInfo.Ok, null);
								};
							// Errors that follow this flow's own cancel are ignored; others close
							// any open project and answer with the RPC result.
							if (res != RPC.Result.OK && !lockProgress.isCancelRequest()) MainThreadActions.Add(dropLock);
						}, null
					);
			}
		}


		/// <summary>
		/// Holds one marker-save flow. A host lock that is granted saves to the project. If a
		/// viewer holds the lock, a transfer request lets the viewer's messages choose between
		/// saving to the project and streaming changes to the viewer.
		/// </summary>
		private sealed class SaveMarkersContext
		{
			public ralveto.ProgressAsyncInterface lockViewerProgress = null;
			public ralveto.ProgressAsyncInterface lockTrancferProgress = null;

			public Action requestLock = null;
			/// <summary>
			/// Allows up to 100 retries spaced 0.5 s apart, about 50 s, while the lock holder is
			/// not a viewer.
			/// </summary>
			public int try_counter = 0;
			public AppViewerMirrorClient viewer = null;

			public Action saveToProject = null;
			public Action saveToViewer = null;
			public Action requestTransfer = null;

			public AppShareGUIMaster owner = null;
			public AppCadMirrorClient appCad = null;
			public Project project = null;
			/// <summary>
			/// Read whenever the cache has changes, so it must not be null then.
			/// </summary>
			public LinkedList<SMarkerOperation> saved_log = null;
			public ProgressAsyncInterface lockProgress = null;
			public Action<DorviLin.RPC.Result, ResultInfo, int> answer = null;

			/// <summary>
			/// Prepends saved_log to the cache log in its original order. Example: saved [a, b] and
			/// changes [c] give [b, c] and then [a, b, c]. It then flushes, closes the project,
			/// releases both locks, launches a viewer, and answers with that viewer's PeerID or -1.
			/// </summary>
			public void handleSaveToProject()
			{
				LinkedList<SMarkerOperation> logChanges = Marker.api.getCache().getLogChanges();
				if (logChanges.Count > 0)
				{
					Dictionary<string, string> actionData = new Dictionary<string, string>();
					actionData.Add("count", logChanges.Count.ToString());
					Statistic.Add(StatActionType.markers_update, 0, actionData);
					if (saved_log.Count > 0)
					{
						for (LinkedListNode<SMarkerOperation> log = saved_log.Last; log != null; log = log.Previous)
						{
							logChanges.AddFirst(log.Value);
						}
					}
					Marker.api.FlushCache(project, true);
				}
				Marker.api.CloseProject();
				if (null != lockProgress) lockProgress.CancelRequest();
				if (null != lockViewerProgress) lockViewerProgress.CancelRequest();
				owner.launchViewer(project, null, (resInfo, _viewer) => {
						if (_viewer != null)
						{
							_viewer.rpc.action("rpcActivateMarkers",
								MsgArg.SerializeToBytes(
								new DorviLin.MsgArg()
								{
									asInt = new DorviLin.MsgArgInt()
									{
										val = appCad.PeerID
									}
								}), _viewer);
							answer(RPC.Result.OK, ResultInfo.Ok, _viewer.PeerID);
							return;
						}
						answer(RPC.Result.OK, ResultInfo.Ok, -1);
					});
			}

			/// <summary>
			/// Does nothing without a viewer. Changes are sent in batches of 32. Example: 70
			/// operations go as 32, 32 and 6.
			/// </summary>
			public void handleSaveToViewer()
			{
				if (viewer != null)
				{
					LinkedList<SMarkerOperation> logChanges = Marker.api.getCache().getLogChanges();
					int opCount = logChanges.Count;
					int opNumber = 0;
					LinkedListNode<SMarkerOperation> node = logChanges.First;
					if (opCount > 0)
					{
						Dictionary<string, string> actionData = new Dictionary<string, string>();
						actionData.Add("count", opCount.ToString());
						Statistic.Add(StatActionType.markers_update, 0, actionData);
					}
					while (opNumber < opCount)
					{
						SMarkerOperations sMarkerOperations = new SMarkerOperations();
						sMarkerOperations.operations = new List<SMarkerOperation>();
						for (int i = 0; i < 32 && opNumber < opCount; i++)
						{
							sMarkerOperations.operations.Add(node.Value);
							opNumber++;
							node = node.Next;
						}
						viewer.rpc.action("rpcImportClashes",
							SMarkerOperations.SerializeToBytes(
							sMarkerOperations), viewer);
					}

					// A closing call with no payload follows the batches, even when there were
					// none.
					viewer.rpc.action("rpcImportClashes",
						null, viewer);
					Marker.api.CloseProject();
				}
			}

			public void handleRequestTransfer()
			{
				// The viewer's messages drive the save: "closed" saves to the project, "start"
				// streams to the viewer, and "end" releases the request and answers -1.
				lockTrancferProgress = viewer.rpc.requestLock(
					"rpcImportClashes",
					null,
					(prs, peerId) => { },
					prs => { },
					(prs, peerId) => { },
					(res) =>
						{
							Action dropLock = () =>
								{
									if (lockTrancferProgress == null || !lockTrancferProgress.isCancelRequest())
									{
										SLog.Write("saveToViewer: rpc.error: {0}", res.ToString());
										answer(res, ResultInfo.Ok, -1);
									}
								};
							if (res != RPC.Result.OK) MainThreadActions.Add(dropLock);
						},
					(prs, message) =>
					{
						MainThreadActions.Add(() =>
						{
							if ("closed".Equals(message))
							{
								saveToProject();
							}
							else if ("start".Equals(message))
							{
								saveToViewer();
							}
							else if ("end".Equals(message))
							{
								prs.CancelRequest();
								answer(RPC.Result.OK, ResultInfo.Ok, -1);
							}
						});
					}
				);
			}

			public void handleRequestLock()
			{
				string projectFolderName = project.GetProjectReference().FolderName;
				lockViewerProgress = owner.appShare.rpc.requestLock(
					"rpcLockHostProject",
					MsgArg.SerializeToBytes(new MsgArg() { asString = projectFolderName }),

					(prs, peerId) =>
					{
						// When the lock holder is a viewer, the transfer is requested. Any other
						// holder triggers a retry through requestLock until try_counter reaches
						// 100.
						MainThreadActions.Add(() =>
						{
							if (!prs.isCancelRequest())
							{
								AppCommon app = ServiceClient.Singleton.GetApp(peerId);
								viewer = app as AppViewerMirrorClient;
								prs.CancelRequest();
								if (viewer != null)
								{
									requestTransfer();
								}
								else
								{
									if (try_counter < 100)
									{
										try_counter++;
										MainThreadActions.Add(0.5, requestLock);
									}
									else
									{
										ResultInfo resultInfo = new ResultInfo(
											Result.CanNotOpenProjectLockedNotViewer,
											"project locked not viewer process");
										SLog.Write("saveMarkers.requestLock: {0}", resultInfo);
										answer(RPC.Result.OK, resultInfo, -1);
									}
								}
							}
						});
					},
					prs =>
					{
						// A granted lock means no viewer holds the project, so changes are written
						// straight to it.
						MainThreadActions.Add(() =>
						{
							if (!prs.isCancelRequest())
							{
								saveToProject();
							}
						});
					},

					(prs, peerId) => { },
				res =>
					{
						Action dropLock = () =>
						{
							if (res != RPC.Result.OK)
							{
								SLog.Write("saveMarkers.requestLock: rpc.error: {0}", res);
								viewer = null;
								answer(res, ResultInfo.Ok, -1);
							}
						};

						// dropLock reports only non-OK results, and only while this flow's lock
						// request is set and not cancelled.
						if (lockViewerProgress != null && !lockViewerProgress.isCancelRequest()) MainThreadActions.Add(dropLock);
					}, null
				);

			}

			/// <summary>
			/// Tells a launched viewer to activate markers for appCad's peer, then answers with the
			/// viewer's PeerID, or -1 when no viewer came back.
			/// </summary>
			public void handleViewerLaunched(ResultInfo resInfo, AppViewerMirrorClient _viewer)
			{
				if (_viewer != null)
				{
					_viewer.rpc.action("rpcActivateMarkers",
						MsgArg.SerializeToBytes(
							new DorviLin.MsgArg()
							{
								asInt = new DorviLin.MsgArgInt()
								{
									val = appCad.PeerID
								}
							}), _viewer);
					answer(RPC.Result.OK, ResultInfo.Ok, _viewer.PeerID);
				}
				else answer(RPC.Result.OK, ResultInfo.Ok, -1);
			}
		}

		private sealed class LaunchViewerContext
		{
			public Action<ResultInfo, AppViewerMirrorClient> doAnswer;
			public AppShareGUIMaster owner;
			public Project project;
			public string viewer_arg;
			public Action<ResultInfo, AppViewerMirrorClient> answer;

			public void handleAnswer(ResultInfo res, AppViewerMirrorClient viewer)
			{
				answer(res, viewer);
			}

			/// <summary>
			/// With no viewer, asks the host to launch one, passing the bucket, the file path and
			/// an optional viewer_arg. An existing viewer is answered later on the main thread, so
			/// doAnswer always runs asynchronously.
			/// </summary>
			public void handleViewerFound(AppViewerMirrorClient viewer)
			{
				if (viewer == null)
				{
					ProjectReference projectReference = project.GetProjectReference();
					// A null or empty bucket name is sent as an empty string, which keeps the file
					// path as the second argument.
					List<string> args = new List<string>()
					{
						String.IsNullOrEmpty(projectReference.BucketName)?"":projectReference.BucketName,
						projectReference.FilePath
					};
					if (!String.IsNullOrEmpty(viewer_arg))
					{
						args.Add(viewer_arg);
					}

					MsgStrings msg = new MsgStrings() { list = args };
					owner.rpc.request(owner.appShare, "rpcRequestLaunchViewer", MsgStrings.SerializeToBytes(msg), (res_launch, data_launch) =>
					{
						MainThreadActions.Add(() =>
						{
							ResultInfo resultInfo;
							if (res_launch != RPC.Result.OK)
							{
								resultInfo = new ResultInfo(
								Result.CanNotOpenProjectLockedNotViewer,
								res_launch.ToString());
								SLog.Write("launchViewer: rpc.error: {0}", res_launch);
								doAnswer(resultInfo, null);
								return;
							}
							// A negative peer id means the launch failed. A non-negative id that
							// does not resolve to a viewer still answers Ok, with a null viewer.
							int peerId = MsgArgInt.Deserialize(data_launch).val;
							if (peerId < 0)
							{
								resultInfo = new ResultInfo(
								Result.CanNotOpenProjectLockedNotViewer,
								"Error launch viewer");
								SLog.Write("launchViewer: error: {0}", resultInfo);
								doAnswer(resultInfo, null);
							}
							else doAnswer(ResultInfo.Ok, ServiceClient.Singleton.GetApp(peerId) as AppViewerMirrorClient);
						});
					});
				}
				else
				{
					MainThreadActions.Add(() =>
						{
							doAnswer(ResultInfo.Ok, viewer);
						});
				}
			}

			internal sealed class ViewerCapture
			{
				public LaunchViewerContext context;
				public AppViewerMirrorClient viewer;
			}

		}

	}
}
