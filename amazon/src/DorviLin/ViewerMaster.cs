/*
 * Runs the viewer side of a multi-app link. It starts a separate uploader app through two RPC
 * start requests and sends project upload, revision sync, file download and clipboard image work
 * to it as RPC calls. The upload, sync, download and clipboard requests all go through
 * requestUploaderStart. That method lets only one start request be outstanding: callers who arrive
 * meanwhile are queued in uploader_wait and released together on the main thread once the start
 * ends. RequestSync first takes a host lock named after the project folder. When another peer
 * holds that lock, it opens or updates the project locally instead. Project open/close events and
 * the window handle are broadcast to peers, and newAppMirror picks the mirror class for connecting
 * CAD apps.
 */
using System;

using System.Collections.Generic;

using System.Security.Cryptography;
using System.Threading;
using vim;
using ralveto.db;
using ralveto;
using amazon.lib;
using System.Collections.Specialized;

namespace DorviLin
{
	public partial class ViewerMaster : AppMasterClient
	{
		/// <summary>
		/// Set when a start round trip succeeds and cleared by RequestUploaderStop. It is volatile
		/// because callbacks run on RPC, thread-pool and main threads, and queued waiters read it
		/// when they finally run, not when they are queued.
		/// </summary>
		volatile AppCommon uploader_app = null;
		/// <summary>
		/// Also the lock object for all uploader state; a non-empty list means a start request is
		/// in flight.
		/// </summary>
		List<Action<AppCommon>> uploader_wait = new List<Action<AppCommon>>();
		ulong hwnd;
		/// <summary>
		/// Subscribes to the global project load/close events so peers learn which project the
		/// viewer has open; hwnd is broadcast later from OnConnected.
		/// </summary>
		public ViewerMaster( string custom_id, ulong hwnd ) : base( new AppConfig { type = AppType.Viewer, major_version = 1, minor_version = 0, custom_id = custom_id } ) {
			
			vim.Marker.api.OnProjectAfterLoad += OnProjectAfterLoad;
			vim.Marker.api.OnProjectBeforeClose += OnProjectBeforeClose;
			this.hwnd = hwnd;
		}

		public AppCommon CurrentUploaderApp {
			get {
				return uploader_app;
			}
		}
		/// <summary>
		/// Called with uploader_wait locked. It copies and clears the waiters so that later callers
		/// begin a fresh request. Each copied callback then runs on the main thread with whatever
		/// uploader_app holds at that moment; a throwing callback is logged and the rest still run.
		/// </summary>
		void uploader_load_answer( ) {
			var lst = new List<Action<AppCommon>>( uploader_wait.Count );
			lst.AddRange( uploader_wait );
			uploader_wait.Clear( );
			vim.MainThreadActions.Add( ( ) => {
				foreach (var a in lst) {
					try {
						a( uploader_app );
					}
					catch (Exception e) {
						Log.Write( e.ToString( ) );
					}
				}
			} );
		}
		/// <summary>
		/// Answers at once, inside the lock, when a connected uploader exists. Otherwise it asks
		/// appShare for the uploader's peer id, then sends the same start RPC to that peer. Every
		/// failure along the way still releases the waiters, who then receive the current
		/// uploader_app.
		/// </summary>
		void requestUploaderStart( Action<AppCommon> answer ) {
			lock (uploader_wait) {
				// Another caller already began the round trip, so this one only joins the queue.
				if (uploader_wait.Count > 0) {
					uploader_wait.Add( answer );
					return;
				}
				if (uploader_app != null && uploader_app.IsConnected) {
					answer( uploader_app );
				}
				else {
					uploader_wait.Add( answer );
					object do_request = new object( );
					rpc.request( appShare, "rpcRequestUploaderStart", null, ( RPC.Result rpcRes, byte[] data )=> {
						lock (uploader_wait) {
							if (rpcRes != RPC.Result.OK) {
								uploader_load_answer();	
								return;
							}
							// The first reply carries the uploader's peer id as an int argument.
							var msg = MsgArg.Deserialize( data );
							var serv_peer_id = msg.asInt.val;
							// A null app means this client does not know that peer, so the waiters
							// are released without a second request.
							var _uploader_app = ServiceClient.Singleton.GetApp(serv_peer_id);
							if (_uploader_app != null) {
								// uploader_app becomes usable only when the uploader itself
								// acknowledges the start; a failed reply clears it.
								_uploader_app.rpc.request( _uploader_app, "rpcRequestUploaderStart", null, ( RPC.Result _rpcRes, byte[] _data )=> {
									lock (uploader_wait) {
										if (_rpcRes == RPC.Result.OK) {
											uploader_app = _uploader_app;
										}
										else {
											uploader_app = null;
										}
										uploader_load_answer();
									}
								} );
							}
							else {
								uploader_load_answer();
							}
						}
					} );
				}
			}
		}

		/// <summary>
		/// Clears uploader_app. If the old app was connected, it sends the stop RPC and calls
		/// answer when that reply arrives, whatever its result; otherwise answer runs at once. If a
		/// start is in flight, the stop is queued behind it and runs on the main thread after the
		/// start settles, ignoring the app it is passed.
		/// </summary>
		public void RequestUploaderStop( Action answer ) {
			Action<AppCommon> do_answer = ( _app ) => {
				lock (uploader_wait) {
					var wasApp = uploader_app;
					uploader_app = null;
					if (wasApp != null && wasApp.IsConnected) {
						wasApp.rpc.request( wasApp, "rpcRequestUploaderStop", null, ( RPC.Result rpcRes, byte[] data )=> {
							answer();
						} );
					}
					else {
						answer();
					}
				}
			};
			lock (uploader_wait) {
				if (uploader_wait.Count > 0) {
					uploader_wait.Add( do_answer );
					return;
				}
				do_answer( null );
			}
		}

		/// <summary>
		/// On success the passed project is disposed and reopened from its bucket property and file
		/// path with the viewer revision selected, and that new instance goes to answer. On failure
		/// the original project is returned. answer runs on the main thread unless
		/// answerInMainThread is false.
		/// </summary>
		public void RequestUploadProject( RevisionControl.CreateProjectParams prms, 
		                                 Project project, 
		                                 Action<ResultInfo, Project> answer,
		                                 ProgressAsyncInterface progress,
		                                 bool answerInMainThread = true ) {
			// Each uploader progress update feeds the operation type, byte size and element count
			// to ScoreCounter, then copies the progress value and text to the caller's progress.
			ProgressAsyncInterface wrapProgress = new ProgressAsync( ( ProgressAsyncInterface prs ) => {
				long numElements;
				long size;

				var operationType = (SyncOperation)prs.GetOperation( out size, out numElements );
				ScoreCounter.SetScoreInfo( operationType, size, numElements );

				string operation;
				var currentProgress = prs.Get( out operation );
				progress.set( currentProgress, operation );
			}, false );
			// Cancelling the caller's progress cancels the RPC task through the wrapper; do_answer
			// removes this listener again so it does not outlive the request.
			Action progressCancel = ( ) => {
				wrapProgress.CancelRequest( );
			};
			progress.AddCancelRequestListener( progressCancel );
			Action<ResultInfo, Project> do_answer = ( ResultInfo resultInfo, Project prj ) => {
				progress.RemCancelRequestListener( progressCancel );
				if (answerInMainThread) {
					vim.MainThreadActions.Add( ( ) => {
						answer( resultInfo, prj );
					} );
				}
				else {
					answer( resultInfo, prj );
				}
			};
			// A null uploader means the start round trip failed, which is reported as EConnect.
			requestUploaderStart( ( AppCommon uploader ) => {
				if (uploader == null) {
					do_answer( new ResultInfo( Result.EConnect ), project );
					return;
				}
				// The cr_ fields describe the project to create and its license, taken from prms.
				var args = new UpdaterArgs( ) {
					folder = project.GetProjectReference( ).FolderName,
					cr_name = prms.name,
					cr_lic_id = prms.license.id,
					cr_lic_name = prms.license.name,
					cr_lic_role = (int)prms.license.role,
					cr_lic_region = prms.license.region,
					cr_lic_frozen = prms.license.frozen,
					cr_is_cloud = prms.is_cloud,
                    cr_shared_location_path = prms.shared_location_path,
                    cr_is_full_scene = prms.is_full_scene
				};
				// Resets the score counter before the task begins reporting progress.
				ScoreCounter.Init( 0, SyncOperation.PrepareCommit );
				// A non-OK RPC result becomes EConnect carrying the result's text; otherwise the
				// uploader's own ResultInfo decides the outcome.
				uploader.rpc.task( uploader, "rpcTaskUploaderUpload", UpdaterArgs.SerializeToBytes( args ), ( RPC.Result rpcRes, byte[] data )=> {
					if (rpcRes != RPC.Result.OK) {

						string error_info = string.Format( "DorviLin rpc.error {0}", rpcRes.ToString( ) );
						do_answer( new ResultInfo( global::amazon.lib.Result.EConnect, error_info ), project );
						return;
					}
					var ans = ResultInfo.Deserialize( data );
					if (ans.IsOk) {
						// Built before Dispose, because both values are read from the project
						// about to be disposed.
						var projectReference = new ProjectReference( project.Prj4_PropAsString( ProjectPropType.BuketName ), project.GetProjectReference( ).FilePath, null );
						project.Dispose( );
						project = RevisionControl.OpenProject( projectReference, false );
						project.Prj4_selectViewerRevision( );
						project.Params.license_id = prms.license.id;
						project.Params.license_role = prms.license.role;
						do_answer( ans, project );
					}
					else {
						do_answer( ans, project );
					}
				}, wrapProgress );
			} );
		}

		/// <summary>
		/// Syncs a project to a revision through the uploader while holding a host lock on the
		/// project folder. With project null, the uploader is asked only to update, and the project
		/// is then opened from the location it reports. Every path here passes false as the third
		/// answer argument.
		/// </summary>
		public void RequestSync( Project project, ProjectReference projectReference, int revision, Action<Project, ResultInfo, bool> answer, ProgressAsyncInterface progress, bool alreadyLocked = false, bool checkPermissions = true ) {
			ProgressAsyncInterface lockProgress = null;
			ProgressAsyncInterface wrapProgress = new ralveto.ProgressAsync( ( ProgressAsyncInterface prs ) => {
				long numElements;
				long size;

				var operationType = (SyncOperation)prs.GetOperation( out size, out numElements );
				ScoreCounter.SetScoreInfo( operationType, size, numElements );

				string operation;
				var currentProgress = prs.Get( out operation );
				progress.set( currentProgress, operation );
			}, false );
			Action progressCancel = ( ) => {
				wrapProgress.CancelRequest( );
			};

			progress.AddCancelRequestListener( progressCancel );
			// When the lock was taken here, cancelling its progress ends it before the result is
			// handed on.
			Action<Project, ResultInfo, bool> doAnswer = ( Project prj, ResultInfo resultInfo, bool updated ) => {
				if (lockProgress != null) {
					lockProgress.CancelRequest( );
					Log.Write( string.Format( "END LOCK SyncV4" ) );
				}
				progress.RemCancelRequestListener( progressCancel );
				answer( prj, resultInfo, updated );

			};


			// Single-shot: on_lock clears itself on entry, and the busy and error callbacks null
			// it so that a locked callback arriving after them does nothing.
			Action on_lock = null;
			on_lock = ( ) => {
				on_lock = null;
				try {
					// lockProgress is assigned only on the path that requested the lock, so the
					// sync body runs only there.
					if (lockProgress != null) {
						Log.Write( string.Format( "BEGIN LOCK SyncV4" ) );
						requestUploaderStart( ( AppCommon uploader ) => {
							if (uploader == null) {
								doAnswer( project, new ResultInfo( global::amazon.lib.Result.EConnect ), false );
								return;
							}
							// update_only tells the uploader that no project is open locally.
							var us = new UpdaterArgs( ) {
								bucket = projectReference.BucketName,
								folder = projectReference.FolderName,
								shared_location_path = projectReference.LocalStoragePath,
								update_only = project == null,
								revision = revision,
								check_permission = checkPermissions
							};
							ScoreCounter.Init( 0, SyncOperation.PrepareUpdate );
							uploader.rpc.task( uploader, "rpcTaskUploaderSync", UpdaterArgs.SerializeToBytes( us ), ( RPC.Result rpcRes, byte[] data ) => {
								if (rpcRes != RPC.Result.OK) {

									string error_info = string.Format( "DorviLin rpc.error {0}", rpcRes.ToString( ) );
									doAnswer( project, new ResultInfo( global::amazon.lib.Result.EConnect, error_info ), false );
									return;
								}
								var updaterResult = UpdaterArgs.Deserialize( data );
								var resultInfo = new ResultInfo((Result)updaterResult.result, updaterResult.result_info );
								
								var res = resultInfo.res;
								// Both OK and NotFoundUpdateProjectFile allow opening a project
								// that was not passed in; a project already passed in is returned
								// as it is.
								if (res == Result.OK || res == Result.NotFoundUpdateProjectFile) {
									if (project == null) {
										project = global::amazon.lib.RevisionControl.OpenProject( new ProjectReference( updaterResult.bucket, ProjectReference.MakeFilePath(updaterResult.folder), updaterResult.shared_location_path ), false );
										if (project != null && project.IsFolderStorage) {
											project.Prj4_selectViewerRevision( );
											project.Params.license_id = updaterResult.license_id;
											project.Params.license_role = (UserInfo.UserRole)updaterResult.license_role;
										}
									}
								}
								doAnswer( project, resultInfo, false );
							}, wrapProgress );
						} );
					}
				}
				catch (Exception exc) {
					// Synchronous exceptions, including ones from an uploader callback run inline,
					// end the request with EInternal and no project.
					Log.Write( exc.ToString( ) );
					doAnswer( null, new ResultInfo( global::amazon.lib.Result.EInternal, exc.ToString( ) ), false );
				}
			};
			// Runs when another peer holds the lock. It drops the lock request and the cancel
			// listener and calls answer directly rather than doAnswer. With no project passed, it
			// opens the local file when the bucket is empty, or updates over HTTP when a file path
			// exists.
			Action<ProgressAsyncInterface, int> on_busy = ( ProgressAsyncInterface prs, int peerId ) => {
				prs.CancelRequest( );
				progress.RemCancelRequestListener(progressCancel);
				if (project == null) {
					try {
						if (string.IsNullOrEmpty( projectReference.BucketName )) {
							project = Project.Open( projectReference.FilePath );
						}
						else if (!string.IsNullOrEmpty( projectReference.FilePath )) {
							ResultInfo result_info;
							bool up_project;
							project = global::amazon.lib.RevisionControl.Update( projectReference, out result_info, out up_project, revision: revision, cancelProgress: null, HTTP: true );
						}
						if (project != null) {
							// Projects whose version is before "v4.00" are disposed and
							// reported as NotFound.
							if (ralveto.ProjectParams.CompareVersions( project.Params.version, "v4.00" ) < 0) {
								project.Dispose( );
								project = null;
							}
							else {
								project.Prj4_selectViewerRevision( );
							}
						}
						answer( project, new ResultInfo( (project != null ? Result.OK : Result.NotFound) ), false );
					}
					catch (Exception exc) {
						Log.Write( exc.ToString( ) );
						answer( project, new ResultInfo( Result.NotFound ), false );
					}
				}
				else {
					// A project that was passed in comes back with NotFound, because no sync ran.
					answer( project, new ResultInfo( Result.NotFound ), false );
				}
			};

			if (!alreadyLocked) {
				// The lock key is the project's folder name, sent as the string argument.
				var locked_prj_name = ProjectReference.GetFolderName( projectReference.FilePath );
				// Of the callbacks, the first queues on_busy, the second runs on_lock, the third
				// does nothing and the last reports an RPC error.
				lockProgress = appShare.rpc.requestLock( "rpcLockHostDB", MsgArg.SerializeToBytes( new MsgArg( ) { asString = locked_prj_name } ),
					( ProgressAsyncInterface prs, int peerId ) => {
						if (on_lock != null) {
							on_lock = null;
							ThreadPool.QueueUserWorkItem( ( object _state ) => {
								on_busy( prs, peerId );
							} );
						}
					},
					( ProgressAsyncInterface prs ) => {
						// on_lock is checked again inside the work item because busy or error may
						// have cleared it while the item waited.
						if (on_lock != null) {
							ThreadPool.QueueUserWorkItem( ( object _state ) => {
								if (on_lock != null)
									on_lock( );
							} );

						}
					},
					( ProgressAsyncInterface prs, int peerId )=> {

					},
					( RPC.Result res ) => {
						// A failed lock request answers EConnect with no project.
						if (on_lock != null) {
							on_lock = null;
							string error_info = string.Format( "DorviLin rpc.error {0}", res.ToString( ) );
							answer( null, new ResultInfo( global::amazon.lib.Result.EConnect, error_info ), false );
						}
					} );
			}
			else {
				// With the lock already held, on_lock is queued straight onto the thread pool.
				ThreadPool.QueueUserWorkItem((object _state)=>{
					on_lock();	
				});
				
			}
		}

		/// <summary>
		/// Downloads url to filename through the uploader and answers with the result and the
		/// response headers. Headers are null when the uploader sent no names. The last answer
		/// argument is false on every path.
		/// </summary>
		public void RequestDownloadFileTry( string url, string filename, int timeout, Action<ResultInfo, NameValueCollection, bool> answer, 
		                                   ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1 ) {
			requestUploaderStart( ( AppCommon uploader ) => {
				if (uploader == null) {
					answer( new ResultInfo( Result.EConnect ), null, false );
					return;
				}
				var args = new DownloaderArgs( ) {
					url = url,
					filename = filename,
					timeout = timeout,
					numAttemps = numAttemps,
					priority = priority
				};
				// Progress is relayed only when the caller supplied one, and it updates on the
				// main thread if the caller's progress does.
				ProgressAsync progressUpdate = null;
				if (progress != null) {
					progressUpdate = new ProgressAsync( ( ProgressAsyncInterface prs )=> {
						long size, numElements;
						prs.GetOperation(out size, out numElements);
						progress.setOperation(0, size, numElements);
						string operation;
						var currentProgress = prs.Get( out operation );
						progress.set( currentProgress, operation );
					}, progress.IsMainThreadUpdate( ) );
					progress.AddCancelRequestListener( ()=>{
						progressUpdate.CancelRequest();
					} );
				}
				uploader.rpc.task( uploader, "rpcTaskDownload", DownloaderArgs.SerializeToBytes( args ), ( RPC.Result rpcRes, byte[] data ) => {


					if (rpcRes != RPC.Result.OK) {
						string error_info = string.Format( "DorviLin rpc.error {0}", rpcRes.ToString( ) );
						answer( new ResultInfo( global::amazon.lib.Result.EConnect, error_info ), null, false );
						return;
					}
					var uploaderInfo = DownloaderArgs.Deserialize( data );
					NameValueCollection headers = null;
					// names and values are parallel lists, so headers are rebuilt pair by pair at
					// the same index.
					if (uploaderInfo.names != null) {
						headers = new NameValueCollection( );
						var numHeaders = uploaderInfo.names.Count;
						for (int i = 0; i < numHeaders; ++i) {
							headers.Add( uploaderInfo.names[i], uploaderInfo.values[i] );
						}
					}
					var resultInfo = new ResultInfo( (Result)uploaderInfo.result, uploaderInfo.result_info );
					answer( resultInfo, headers, false );
				}, progressUpdate );
			} );
		}

		/// <summary>
		/// Passes the uploader's reply bytes to answer unchanged, without checking the RPC result.
		/// answer gets null when no uploader could be started.
		/// </summary>
		public void RequestClipboardGetImage( Action<byte[]> answer ) {
			requestUploaderStart( ( AppCommon uploader ) => {
				if (uploader == null) {
					answer( null );
					return;
				}
				uploader.rpc.request( uploader, "rpcRequestClipboardGetImage", null, ( RPC.Result rpcRes, byte[] data )=> {
					answer( data );
				} );
			} );
		}
		#region override AppCommon
		public override void OnConnected( AppClient app ) {
			base.OnConnected( app );
			webShareOnlineOnConnected( app );
			// Only this instance's own connection broadcasts the window handle, not the
			// connections of other apps.
			if (this == app) {
				PostBroadcast( MsgViewer.SerializeToBytes(new MsgViewer( ) { code = MsgViewer.Code.HWND, hwnd = hwnd }), 0);
			}
		}
		#endregion override AppCommon
		private static Action<ProgressAsyncInterface, int> ts;

		#region override ServiceClient
		/// <summary>
		/// Broadcasts the newly loaded project's bucket and file path to all peers.
		/// </summary>
		protected virtual void OnProjectAfterLoad() {
			var msg = new MsgViewer() {
				code = MsgViewer.Code.ProjectOpened,
				projectRef = new ProjectRef() {
					bucketName = vim.Marker.api.CurrentProjectReference().BucketName,
					filePath= vim.Marker.api.CurrentProjectReference().FilePath
				}
			};
			PostBroadcast(MsgViewer.SerializeToBytes(msg), 0);
		}
		/// <summary>
		/// Tells peers the project is closing; the message carries no reference.
		/// </summary>
		protected virtual void OnProjectBeforeClose() {
			var msg = new MsgViewer() {
				code = MsgViewer.Code.ProjectClosed,
			};
			PostBroadcast(MsgViewer.SerializeToBytes(msg), 0);
		}
		/// <summary>
		/// The listed CAD host and importer types, plus any type ordered after Viewer, get
		/// AppCadMirror. Everything else, including a missing config, falls back to the base
		/// factory.
		/// </summary>
		public static AppMirrorClient newAppMirror(MsgConnect msgConnect) {
			if (msgConnect.config != null) {
				switch (msgConnect.config.type) {
				case AppType.Revit:
				case AppType.Autocad:
				case AppType.Navisworks:
				case AppType.NavisworksClashes:
				case AppType.Archicad:
				case AppType.Sketchup:
				case AppType.ImportFBX:
				case AppType.ImportIFC:
				case AppType.Rhino:
					return new AppCadMirror( msgConnect.router_id, msgConnect.config );
				default:
					// the types after the viewer are CAD hosts and importers
					if (msgConnect.config.type > AppType.Viewer)
						return new AppCadMirror( msgConnect.router_id, msgConnect.config );
					break;
				}
			}
			return ServiceClient.NewAppMirror(msgConnect);
		}
		#endregion override ServiceClient
	}
	/// <summary>
	/// Mirror of a connected CAD app; it holds the project reference tied to that app's active
	/// document.
	/// </summary>
	public class AppCadMirror : AppCadMirrorClient
	{
		public ProjectReference projectReference;
		public AppCadMirror( int peer_id, AppConfig config ) : base( peer_id, config ) {
			
		}
		/// <summary>
		/// Switching away from a named document clears the reference under a lock on this. A
		/// rename, or an activation with no previous document, keeps it.
		/// </summary>
		protected override void OnDocumentActive( string prevDoc, string newDoc, bool renamed ) {
			if (!renamed) {
				lock (this) {
					if (!String.IsNullOrEmpty( prevDoc )) {
						projectReference = null;
					}
				}
			}
		}
	}
}
