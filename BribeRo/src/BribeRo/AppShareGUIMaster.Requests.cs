using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using amazon.lib;
using DorviLin;
using ralveto;
using vim;

namespace BribeRo
{
	/// <summary>
	/// The requests that the service forwards to this program (see DorviLin AppServer.cs and
	/// RouterServer.cs) and the steps they share. Each request runs its steps on the main thread and
	/// answers once; a program launched for one request ends after it.
	/// </summary>
	public partial class AppShareGUIMaster : AppMasterClient
	{
		vim.SMarkerApi answerClashesParts;
		public ImportSheduler importSheduler;

		static byte[] resInfoToMsgArg(ResultInfo resInfo)
		{
			return MsgArg.SerializeToBytes(new MsgArg() { asInt = new MsgArgInt() { val = (int)resInfo.res }, asString = resInfo.info });
		}

		/// <summary>
		/// Answers the caller and ends the program, unless a window still shows an error.
		/// </summary>
		void endRequest(Action<byte[]> answer, ResultInfo resInfo)
		{
			SLog.Write("BribeRo: request ended {0}", resInfo.ToString());
			answer(resInfoToMsgArg(resInfo));
			if (App.THIS.markersWindow == null || !App.THIS.markersWindow.error_show)
				App.OpAppExit(0);
		}

		/// <summary>
		/// Once the service's share app connects, the online state follows it (as the viewer's does).
		/// </summary>
		public override void OnConnected(AppClient app)
		{
			base.OnConnected(app);
			webShareOnlineOnConnected(app);
		}

		// **********************************************************************************
		// windows

		/// <summary>
		/// Creates and shows the markers window once; hwndOwner (the CAD host's window) becomes its
		/// owner. closed runs when the window closes.
		/// </summary>
		public void showMarkersWindow(IntPtr hwndOwner, Action closed)
		{
			if (App.THIS.markersWindow == null)
			{
				App.THIS.markersWindow = new MarkersWindow();
				if (hwndOwner != IntPtr.Zero)
					new WindowInteropHelper(App.THIS.markersWindow).Owner = hwndOwner;
				if (closed != null)
					App.THIS.markersWindow.Closed += (s, e) => closed();
				App.THIS.markersWindow.Show();
			}
		}

		public void ShowFolderLogFiles()
		{
			System.Diagnostics.Process.Start("explorer.exe", "\"" + Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, ".logs") + "\"");
		}

		public void ActivateImportSheduler()
		{
			if (importSheduler != null)
				importSheduler.Activate();
		}

		void requireLogin(Action<bool> answer)
		{
			if (usr.IsLogin())
			{
				answer(true);
				return;
			}
			App.THIS.markersWindow.show_login(answer);
		}

		// **********************************************************************************
		// viewer and locks

		/// <summary>
		/// A viewer seen from here: it follows the project the viewer reports open (MsgViewer).
		/// </summary>
		public class AppViewerMirror : AppViewerMirrorClient
		{
			public ralveto.ProjectReference projectReference;

			public AppViewerMirror(int peer_id, AppConfig config) : base(peer_id, config)
			{
			}

			public override void OnInputMsg(AppCommon from, Router.Msg msg)
			{
				base.OnInputMsg(from, msg);
				if ((msg.type & Router.Msg.TYPE_MASK) != Router.Msg.TYPE_DEFAULT)
					return;
				try
				{
					var arg = MsgViewer.Deserialize(msg.buf);
					if (arg.code == MsgViewer.Code.ProjectOpened && arg.projectRef != null)
						projectReference = new ralveto.ProjectReference(arg.projectRef.bucketName, arg.projectRef.filePath, null);
					else if (arg.code == MsgViewer.Code.ProjectClosed)
						projectReference = null;
				}
				catch (Exception e)
				{
					SLog.Write("{0}", e.ToString());
				}
			}
		}

		/// <summary>
		/// Mirrors of the other programs, viewers as AppViewerMirror (for ServiceClient.Init).
		/// </summary>
		public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
		{
			if (msgConnect.config != null && msgConnect.config.type == AppType.Viewer)
				return new AppViewerMirror(msgConnect.router_id, msgConnect.config);
			return ServiceClient.NewAppMirror(msgConnect);
		}

		/// <summary>
		/// Finds a running viewer that has this project open, or gives null.
		/// </summary>
		void requestFindViewer(ralveto.Project project, Action<AppViewerMirrorClient> answer)
		{
			string folder = project.GetProjectReference().FolderName;
			AppViewerMirrorClient found = null;
			lock (ServiceClient.Singleton)
			{
				foreach (var app in ServiceClient.Singleton.apps)
				{
					var viewer = app as AppViewerMirror;
					if (viewer != null && viewer.IsConnected && viewer.projectReference != null &&
						string.Equals(viewer.projectReference.FolderName, folder, StringComparison.InvariantCultureIgnoreCase))
					{
						found = viewer;
						break;
					}
				}
			}
			answer(found);
		}

		/// <summary>
		/// Opens the project in a running viewer, or launches one through the service.
		/// </summary>
		void launchViewer(ralveto.Project project, string viewer_arg, Action<ResultInfo, AppViewerMirrorClient> answer)
		{
			var context = new LaunchViewerContext() { owner = this, project = project, viewer_arg = viewer_arg, answer = answer };
			context.doAnswer = context.handleAnswer;
			requestFindViewer(project, context.handleViewerFound);
		}

		/// <summary>
		/// Takes the service's database lock of the project folder. While another program holds it,
		/// the markers window waits for it (or the lock fails with Disconnected when no window shows).
		/// The answer gets the lock's progress; cancelling it releases the lock.
		/// </summary>
		void lockDB(ralveto.ProjectReference projectReference, Action<RPC.Result, ralveto.ProgressAsyncInterface> answer)
		{
			bool answered = false;
			Action<RPC.Result, ralveto.ProgressAsyncInterface> once = (res, prs) =>
			{
				lock (this)
				{
					if (answered) return;
					answered = true;
				}
				answer(res, prs);
			};
			appShare.rpc.requestLock("rpcLockHostDB", MsgArg.SerializeToBytes(new MsgArg() { asString = projectFolder(projectReference) }),
				(prs, peerId) =>
				{
					lock (this)
					{
						if (answered) return;
						answered = true;
					}
					prs.CancelRequest();
					MainThreadActions.Add(() =>
					{
						if (App.THIS.markersWindow == null)
						{
							answer(RPC.Result.Disconnected, null);
							return;
						}
						App.THIS.markersWindow.show_lock(projectReference, "LockHostDB", (free) =>
						{
							if (free)
								lockDB(projectReference, answer);
							else
								answer(RPC.Result.Cancel, null);
						});
					});
				},
				(prs) => once(RPC.Result.OK, prs),
				(prs, peerId) => { },
				(res) => once(res, null));
		}

		// the issue changes not yet synced when the issues were loaded: saveMarkers sends the viewer
		// only the changes made since, and keeps these ahead of them in the project
		LinkedList<SMarkerOperation> loadedLog = new LinkedList<SMarkerOperation>();

		void loadMarkers(ralveto.Project project, Action<RPC.Result, ResultInfo, ralveto.ProgressAsyncInterface> answer)
		{
			Action<RPC.Result, ResultInfo, ralveto.ProgressAsyncInterface> loaded = (res, resInfo, prs) =>
			{
				if (Marker.api.IsOpen())
				{
					var log = Marker.api.getCache().getLogChanges();
					loadedLog = new LinkedList<SMarkerOperation>(log);
					log.Clear();
				}
				answer(res, resInfo, prs);
			};
			var context = new LoadMarkersContext() { owner = this, project = project, answer = loaded };
			context.onLoaded = context.handleLoaded;
			context.getFromViewer = context.handleGetFromViewer;
			context.onLock = context.handleLock;
			context.requestLock = context.handleRequestLock;
			context.requestLock();
		}

		void saveMarkers(AppCadMirrorClient appCad, ralveto.Project project, ralveto.ProgressAsyncInterface lockProgress, Action<RPC.Result, ResultInfo, int> answer)
		{
			var context = new SaveMarkersContext() { owner = this, appCad = appCad, project = project, lockProgress = lockProgress, answer = answer, saved_log = loadedLog };
			context.saveToProject = context.handleSaveToProject;
			context.saveToViewer = context.handleSaveToViewer;
			context.requestTransfer = context.handleRequestTransfer;
			context.requestLock = context.handleRequestLock;
			context.requestLock();
		}

		// **********************************************************************************
		// project choice

		/// <summary>
		/// Asks for a new or an existing project. A new one is created locally with the CAD file's
		/// name; an existing one is picked in the projects window. null means cancelled.
		/// </summary>
		void chooseProject(string cad_file_path, Action<ralveto.ProjectReference> answer)
		{
			App.THIS.markersWindow.show_new_or_exist((isNew) =>
			{
				if (isNew == null)
				{
					answer(null);
					return;
				}
				if (isNew == true)
				{
					App.THIS.markersWindow.show_new(Path.GetFileNameWithoutExtension(cad_file_path), (prms, back) =>
					{
						if (back)
						{
							chooseProject(cad_file_path, answer);
							return;
						}
						if (prms == null)
						{
							answer(null);
							return;
						}
						App.THIS.markersWindow.show_wait(() => { }, MarkersWindow.WaitMessageId.UpdateProject, false);
						RevisionControl.Prj4_RequestCreateProject(prms, (res, prj) =>
						{
							if (!res.IsOk || prj == null)
							{
								App.THIS.markersWindow.show_error(res.ToString());
								return;
							}
							var reference = prj.GetProjectReference();
							prj.Dispose();
							answer(reference);
						});
					});
					return;
				}
				var projectsWindow = new ProjectsWindow();
				App.THIS.projectsWindow = projectsWindow;
				projectsWindow.Init((item, ok) =>
				{
					projectsWindow.close();
					if (ok == true && item != null)
						answer(item.Reference);
					else if (ok == false)
						chooseProject(cad_file_path, answer);
					else
						answer(null);
				});
				projectsWindow.Show();
			});
		}

		/// <summary>
		/// The project named by the request, else the project the CAD file is linked to (the user may
		/// change it), else one chosen by the user.
		/// </summary>
		void selectProject(MsgArg arg, string cad_id, string cad_file_path, bool choose, Action<ralveto.ProjectReference> answer)
		{
			if (arg.asStrings != null && arg.asStrings.list != null && arg.asStrings.list.Count > 1)
			{
				string bucket = arg.asStrings.list[0];
				answer(new ralveto.ProjectReference(string.IsNullOrEmpty(bucket) ? null : bucket, arg.asStrings.list[1], null));
				return;
			}
			ralveto.db.ProjectLink link = choose ? null : findCadLink(cad_id, cad_file_path);
			if (link == null)
			{
				chooseProject(cad_file_path, answer);
				return;
			}
			var linked = new ralveto.ProjectReference(link.bucketName, ralveto.ProjectReference.MakeFilePath(link.folderName), null);
			App.THIS.markersWindow.show_link(link.folderName, (change) =>
			{
				if (change)
					chooseProject(cad_file_path, answer);
				else
					answer(linked);
			});
		}

		/// <summary>
		/// Common start of the CAD requests: the CAD app, its document, the window, the login, the
		/// project, then the project locked, converted and synced. next gets the open project and the
		/// lock progress; any failure answers the caller.
		/// </summary>
		void beginCadRequest(MsgArg arg, ExportType exportType, Action<byte[]> answer, Action<AppCadMirrorClient, ralveto.Project, ralveto.ProgressAsyncInterface> next)
		{
			var appCad = ServiceClient.Singleton.GetApp(arg.asInt.val) as AppCadMirrorClient;
			if (appCad == null || string.IsNullOrEmpty(appCad.documentActive))
			{
				endRequest(answer, new ResultInfo(Result.WrongParameters, "no CAD document"));
				return;
			}
			string cad_id = appCad.config.custom_id, cad_file_path = appCad.documentActive;
			ulong hwnd = arg.asUInt64 != null ? arg.asUInt64.val : 0;
			showMarkersWindow((IntPtr)(long)hwnd, null);
			requireLogin((logged) =>
			{
				if (!logged)
				{
					endRequest(answer, new ResultInfo(Result.UserCancel));
					return;
				}
				selectProject(arg, cad_id, cad_file_path, exportType == ExportType.Link, (projectReference) =>
				{
					if (projectReference == null)
					{
						endRequest(answer, new ResultInfo(Result.UserCancel));
						return;
					}
					tryConvert2to4AndSync(projectReference, true, exportType, (rpcRes, resInfo, lockProgress, project) =>
					{
						if (project == null)
						{
							if (lockProgress != null) lockProgress.CancelRequest();
							if (rpcRes != RPC.Result.OK)
								resInfo = new ResultInfo(Result.NoConnections, rpcRes.ToString());
							if (!resInfo.IsOk && App.THIS.markersWindow != null)
								App.THIS.markersWindow.show_error(resInfo.ToString());
							endRequest(answer, resInfo.IsOk ? new ResultInfo(Result.UserCancel) : resInfo);
							return;
						}
						bool? relink;
						updateCadLink(project.GetProjectReference().BucketName, project.GetProjectReference().FolderName, cad_id, cad_file_path, out relink);
						next(appCad, project, lockProgress);
					});
				});
			});
		}

		// **********************************************************************************
		// export

		/// <summary>
		/// The export steps on an open, locked project: the scene, the missing scenes, the options
		/// (or the schedule when night is set), the view and selection checks, the export in the CAD
		/// host, then the imported branch moved to the viewer branch and the viewer opened. relink runs
		/// instead of done when the user asks to link the CAD file to another project.
		/// </summary>
		void exportToProject(AppCadMirrorClient appCad, ralveto.Project project, bool night, Action<ResultInfo> done, Action relink)
		{
			string cad_id = appCad.config.custom_id, cad_file_path = appCad.documentActive;
			var move = doCreateBranch(project);
			if (move == null)
			{
				done(new ResultInfo(Result.DBError, "can't create import branch"));
				return;
			}
			Action<ResultInfo> cancel = (res) =>
			{
				doDeleteBranch(project);
				done(res);
			};
			Action relinked = () =>
			{
				doDeleteBranch(project);
				relink();
			};
			requestSelectScene(project, move, appCad.config.type, cad_id, cad_file_path, (resScene, cad, relink) =>
			{
				if (relink)
				{
					relinked();
					return;
				}
				if (!resScene.IsOk || cad == null)
				{
					cancel(resScene.IsOk ? new ResultInfo(Result.UserCancel) : resScene);
					return;
				}
				requestCheckExistScenes(appCad, project, cad, (scenesOk) =>
				{
					if (!scenesOk)
					{
						cancel(new ResultInfo(Result.UserCancel));
						return;
					}
					if (night)
					{
						if (move.import_local.export_params == null)
							move.import_local.export_params = newExportParams(appCad);
						requestNightExport(appCad, project, cad, move, (ok, relinkNight) =>
						{
							if (relinkNight)
							{
								relinked();
								return;
							}
							if (ok == true)
							{
								cad.ImportLocalUpdate(move.import_local, true);
								// the scheduler takes the new schedule and shows it
								appShare.rpc.action("rpcActionActivateImportShedulerGUI", null, appShare);
							}
							cancel(ok == true ? ResultInfo.Ok : new ResultInfo(Result.UserCancel));
						});
						return;
					}
					requestExportOptions(appCad, project, cad, move, (next_step, renew) =>
					{
						if (renew)
						{
							relinked();
							return;
						}
						if (next_step != true)
						{
							cancel(new ResultInfo(Result.UserCancel));
							return;
						}
						checkExportCurrentView(appCad, project, cad, move.import_local.export_params, (viewOk) =>
						{
							MainThreadActions.Add(() =>
							{
								if (!viewOk)
								{
									cancel(new ResultInfo(Result.UserCancel));
									return;
								}
								checkExportOnlySelected(appCad, move.import_local.export_params, (go, only_selected) =>
								{
									if (!go)
									{
										cancel(new ResultInfo(Result.UserCancel));
										return;
									}
									doExport(appCad, project, cad, move, only_selected, (res, report, warning) =>
									{
										if (res != RPC.Result.OK)
										{
											cancel(new ResultInfo(Result.UnexpectedError, warning));
											return;
										}
										var moved = project.Prj4_moveImportToViewer(move);
										if (!moved.IsOk)
										{
											done(moved);
											return;
										}
										cad.ImportLocalUpdate(move.import_local, true);
										launchViewer(project, null, (resViewer, viewer) => done(ResultInfo.Ok));
									});
								});
							});
						});
					});
				});
			});
		}

		/// <summary>
		/// From a CAD host (or, with a project in asStrings, from the viewer's import): asInt is the
		/// CAD app's peer, asUInt64 its window, asBool asks for the schedule instead of an export now.
		/// </summary>
		public void rpcRequestExport(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			var arg = MsgArg.Deserialize(data);
			bool night = arg.asBool != null && arg.asBool.val;
			MainThreadActions.Add(() => export(arg, night, night ? ExportType.Night : ExportType.Export, answer));
		}

		// a relink asks for the project again, without the stored link (ExportType.Link)
		void export(MsgArg arg, bool night, ExportType exportType, Action<byte[]> answer)
		{
			beginCadRequest(arg, exportType, answer, (appCad, project, lockProgress) =>
			{
				Action end = () =>
				{
					if (lockProgress != null) lockProgress.CancelRequest();
					project.Dispose();
				};
				exportToProject(appCad, project, night, (res) =>
				{
					end();
					endRequest(answer, res);
				}, () =>
				{
					end();
					arg.asStrings = null;
					export(arg, night, ExportType.Link, answer);
				});
			});
		}

		/// <summary>
		/// Links the CAD document to a project the user picks, without exporting.
		/// </summary>
		public void rpcRequestProjectLink(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			var arg = MsgArg.Deserialize(data);
			MainThreadActions.Add(() => beginCadRequest(arg, ExportType.Link, answer, (appCad, project, lockProgress) =>
			{
				if (lockProgress != null) lockProgress.CancelRequest();
				project.Dispose();
				endRequest(answer, ResultInfo.Ok);
			}));
		}

		/// <summary>
		/// Opens the project linked to the CAD document (the stored link) in the viewer, to show its markers.
		/// </summary>
		public void rpcRequestLinkViewer(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			var arg = MsgArg.Deserialize(data);
			MainThreadActions.Add(() => beginCadRequest(arg, ExportType.Markers, answer, (appCad, project, lockProgress) =>
			{
				if (lockProgress != null) lockProgress.CancelRequest();
				launchViewer(project, null, (res, viewer) =>
				{
					project.Dispose();
					endRequest(answer, res);
				});
			}));
		}

		/// <summary>
		/// Clash tests of the CAD host imported as markers: the project's markers are loaded, the
		/// clashes window picks and assigns them, then they are saved (through the viewer when it has
		/// the project open) and the viewer shows them.
		/// </summary>
		public void rpcRequestExportClashes(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			var arg = MsgArg.Deserialize(data);
			MainThreadActions.Add(() => beginCadRequest(arg, ExportType.Clashes, answer, (appCad, project, lockProgress) =>
			{
				if (lockProgress != null) lockProgress.CancelRequest();
				App.THIS.markersWindow.show_wait(() => { }, MarkersWindow.WaitMessageId.LoadMarkers, false);
				loadMarkers(project, (rpcRes, resInfo, markersLock) =>
				{
					if (rpcRes != RPC.Result.OK || !resInfo.IsOk)
					{
						project.Dispose();
						endRequest(answer, rpcRes != RPC.Result.OK ? new ResultInfo(Result.NoConnections, rpcRes.ToString()) : resInfo);
						return;
					}
					App.THIS.markersWindow.Hide();
					App.THIS.clashesWindow = new ClashesWindow();
					App.THIS.clashesWindow.Init(appCad, project, (imported) =>
					{
						if (!imported)
						{
							if (markersLock != null) markersLock.CancelRequest();
							if (Marker.api.IsOpen()) Marker.api.CloseProject();
							project.Dispose();
							endRequest(answer, new ResultInfo(Result.UserCancel));
							return;
						}
						App.THIS.markersWindow.show_wait(() => { }, MarkersWindow.WaitMessageId.SaveMarkers, false);
						saveMarkers(appCad, project, markersLock, (res, resSave, viewerPeer) =>
						{
							project.Dispose();
							endRequest(answer, res != RPC.Result.OK ? new ResultInfo(Result.NoConnections, res.ToString()) : resSave);
						});
					});
					App.THIS.clashesWindow.Show();
				});
			}));
		}

		/// <summary>
		/// From the viewer: opens the project (asBinary: MsgStrings bucket, path) for editing and
		/// launches the editor with it. Answers MsgArg (result, info).
		/// </summary>
		public void rpcTaskEdit(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
		{
			var arg = MsgArg.Deserialize(data);
			var list = MsgStrings.Deserialize(arg.asBinary).list;
			var projectReference = new ralveto.ProjectReference(string.IsNullOrEmpty(list[0]) ? null : list[0], list[1], null);
			MainThreadActions.Add(() => tryConvert2to4AndSync(projectReference, false, ExportType.Edit, (rpcRes, resInfo, lockProgress, project) =>
			{
				if (lockProgress != null) lockProgress.CancelRequest();
				if (project == null)
				{
					endRequest(answer, rpcRes != RPC.Result.OK ? new ResultInfo(Result.NoConnections, rpcRes.ToString()) : resInfo);
					return;
				}
				string path = project.GetProjectReference().FilePath;
				project.Dispose();
				rpc.request(appShare, "rpcRequestLaunchEditor", MsgArg.SerializeToBytes(new MsgArg() { asString = path }), (res, _data) =>
				{
					bool launched = res == RPC.Result.OK && MsgArgInt.Deserialize(_data).val >= 0;
					endRequest(answer, launched ? ResultInfo.Ok : new ResultInfo(Result.NoConnections, "editor not launched"));
				});
			}));
		}

		// **********************************************************************************
		// scheduled exports

		/// <summary>
		/// The long request of the scheduler: answered when the scheduler ends. asBool shows the
		/// schedule window.
		/// </summary>
		public void rpcRequestImportShedule(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			bool activateGUI = MsgArg.Deserialize(data).asBool.val;
			MainThreadActions.Add(() =>
			{
				importSheduler = new ImportSheduler(this, () =>
				{
					answer(null);
					App.OpAppExit(0);
				});
				importSheduler.Begin(activateGUI);
			});
		}

		public void rpcActionActivateImportSheduler(AppCommon from, byte[] data)
		{
			MainThreadActions.Add(ActivateImportSheduler);
		}

		public void rpcActionActivateImportShedulerGUI(AppCommon from, byte[] data)
		{
			MainThreadActions.Add(() =>
			{
				if (App.THIS.nightWindow == null) new NightWindow();
				App.THIS.nightWindow.Show();
				App.THIS.nightWindow.Activate();
				App.THIS.nightWindow.OnActivate();
				ActivateImportSheduler();
			});
		}

		// **********************************************************************************
		// uploader for the viewer (amazon AppViewerMaster)

		public void rpcRequestUploaderStart(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			answer(null);
		}

		public void rpcRequestUploaderStop(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			answer(null);
			App.OpAppExit(0);
		}

		/// <summary>
		/// Uploads the local project of UpdaterArgs.folder as a new cloud project (cr_* fields).
		/// </summary>
		public void rpcTaskUploaderUpload(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
		{
			var args = UpdaterArgs.Deserialize(data);
			var prms = new RevisionControl.CreateProjectParams()
			{
				name = args.cr_name,
				license = new UserInfo.License() { id = args.cr_lic_id, name = args.cr_lic_name, role = (UserInfo.UserRole)args.cr_lic_role, region = args.cr_lic_region, frozen = args.cr_lic_frozen },
				is_cloud = args.cr_is_cloud,
				shared_location_path = args.cr_shared_location_path,
				is_full_scene = args.cr_is_full_scene
			};
			var project = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(args.folder));
			if (project == null)
			{
				answer(ResultInfo.SerializeToBytes(new ResultInfo(Result.NoRemoteProject, args.folder)));
				return;
			}
			RevisionControl.Prj4_RequestUploadProject(prms, project, (res, prj) =>
			{
				if (prj != null) prj.Dispose();
				answer(ResultInfo.SerializeToBytes(res));
			}, progress, false);
		}

		/// <summary>
		/// Syncs (or, with update_only, only downloads) the project; the viewer holds its DB lock.
		/// </summary>
		public void rpcTaskUploaderSync(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
		{
			var args = UpdaterArgs.Deserialize(data);
			var projectReference = new ralveto.ProjectReference(args.bucket, ralveto.ProjectReference.MakeFilePath(args.folder), args.shared_location_path);
			ralveto.Project project = args.update_only ? null : RevisionControl.OpenProject(projectReference, false);
			RevisionControl.SyncV4(project, projectReference, args.revision, true, (prj, res, updated) =>
			{
				var reply = new UpdaterArgs() { result = (int)res.res, result_info = res.info, bucket = projectReference.BucketName, folder = projectReference.FolderName, shared_location_path = projectReference.LocalStoragePath };
				if (prj != null)
				{
					reply.license_id = prj.Params.license_id;
					reply.license_role = (int)prj.Params.license_role;
					prj.Dispose();
				}
				answer(UpdaterArgs.SerializeToBytes(reply));
			}, progress, true, args.check_permission);
		}

		public void rpcTaskDownload(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
		{
			var args = DownloaderArgs.Deserialize(data);
			Web.DownloadFileTry(args.url, args.filename, args.timeout, (res, headers, _) =>
			{
				var reply = new DownloaderArgs() { result = (int)res.res, result_info = res.info };
				if (headers != null)
				{
					reply.names = new List<string>(headers.AllKeys);
					reply.values = new List<string>();
					foreach (var name in reply.names)
						reply.values.Add(headers[name]);
				}
				answer(DownloaderArgs.SerializeToBytes(reply));
			}, progress, args.numAttemps, args.priority);
		}

		/// <summary>
		/// The clipboard's picture as PNG bytes, or null. The clipboard is read on the main thread.
		/// </summary>
		public void rpcRequestClipboardGetImage(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			Application.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				byte[] png = null;
				try
				{
					BitmapSource image = Clipboard.ContainsImage() ? Clipboard.GetImage() : null;
					if (image != null)
					{
						var encoder = new PngBitmapEncoder();
						encoder.Frames.Add(BitmapFrame.Create(image));
						using (var stream = new MemoryStream())
						{
							encoder.Save(stream);
							png = stream.ToArray();
						}
					}
				}
				catch (Exception e)
				{
					SLog.Write(e.ToString());
				}
				answer(png);
			}));
		}
	}
}
