using System;
using System.Collections.Generic;
using System.Threading;
using amazon.lib;
using ralveto;
using vim;

namespace DorviLin
{
	// The viewer's side of the service: its start and end, the project and DB locks, and the
	// requests it makes to the service and to the CAD hosts.
	public partial class ViewerMaster
	{
		public static ViewerMaster instance { get; private set; }

		/// <summary>Raised (on the router's thread) when another app takes (true) or frees (false) the DB of the open project.</summary>
		public static event Action<bool> OnLockHostDB;

		const string LockHostDB = "LockHostDB";
		const int ConnectTimeoutSec = 30;
		const int CadAnswerTimeoutMs = 10000;

		/// <summary>Connects the viewer to the service (starting it when needed).</summary>
		public static void OnAwake() {
			if (instance != null)
				return;
			instance = new ViewerMaster( null, 0 );
			instance.ActionOnConnected += app => {
				if (app is AppShareMirrorClient)
					((AppShareMirrorClient)app).eventOnLockHost += instance.onLockHost;
			};
			AppCadMirrorClient.OnMarkerApi += instance.onCadMessage;
			ServiceClient.Singleton.Init( instance, newAppMirror );
			ServiceClient.Singleton.Begin( ConnectTimeoutSec, true, ( bool connected ) => {
				SLog.Write( "ViewerMaster: service {0}", connected ? "connected" : "not connected" );
			} );
		}

		public static void OnAppQuit() {
			if (instance == null)
				return;
			instance.LoadedProjectUnLock();
			ServiceClient.Singleton.End();
		}

		static string lockFolder( ProjectReference reference ) {
			return reference == null || string.IsNullOrEmpty( reference.FilePath ) ? null
				: ProjectReference.GetFolderName( reference.FilePath ).ToLowerInvariant();
		}

		static string currentFolder() {
			return lockFolder( vim.Marker.api.CurrentProjectReference() );
		}

		#region locks

		/// <summary>Whether another app holds the DB of the open project (a sync or an upload runs).</summary>
		public bool IsLockHostDB {
			get {
				var share = appShare;
				var folder = currentFolder();
				return share != null && folder != null && share.IsLockHost( LockHostDB, folder );
			}
		}

		void onLockHost( string id, string folder, int peerId ) {
			if (id != LockHostDB || folder != currentFolder())
				return;
			var e = OnLockHostDB;
			if (e != null)
				e( peerId >= 0 && peerId != PeerID );
		}

		ProgressAsyncInterface projectLock;

		/// <summary>
		/// Holds the project lock of the service for the open project, so that no other app
		/// changes it meanwhile. False when the project is only read, when another app holds the
		/// lock, or without a service.
		/// </summary>
		public bool LoadedProjectLock( Project project, bool readOnly ) {
			LoadedProjectUnLock();
			var share = appShare;
			var folder = lockFolder( project == null ? null : project.GetProjectReference() );
			if (readOnly || share == null || folder == null)
				return false;

			bool granted = false;
			var answered = new ManualResetEvent( false );
			projectLock = share.rpc.requestLock( "rpcLockHostProject", MsgArg.SerializeToBytes( new MsgArg { asString = folder } ),
				( prs, busyPeer ) => { answered.Set(); },
				( prs ) => { granted = true; answered.Set(); },
				( prs, freePeer ) => { },
				( res ) => { answered.Set(); } );
			answered.WaitOne( ConnectTimeoutSec * 1000 );
			if (!granted)
				LoadedProjectUnLock();
			return granted;
		}

		public void LoadedProjectUnLock() {
			var l = Interlocked.Exchange( ref projectLock, null );
			if (l != null)
				l.CancelRequest();
		}

		/// <summary>The collection of unused content is left to the app that holds the DB.</summary>
		public bool IsEnableGC() {
			return !IsLockHostDB;
		}

		/// <summary>Whether no other app than the service and this viewer is connected.</summary>
		public bool IsNotExistOtherApps() {
			lock (ServiceClient.Singleton) {
				foreach (var app in ServiceClient.Singleton.apps)
					if (app != this && app != appShare)
						return false;
			}
			return true;
		}

		#endregion

		#region requests to the service

		/// <summary>answer gets the UNC path of 'path' when it lies on a network share (else what the service found).</summary>
		public void ValidateUNC( string path, Action<string> answer ) {
			appShare.rpc.request( "rpcRequestValidateUNC", MsgArg.SerializeToBytes( new MsgArg { asString = path } ), ( res, data ) => {
				answer( res == RPC.Result.OK && data != null ? MsgArg.Deserialize( data ).asString : path );
			} );
		}

		/// <summary>Has the service import the file (FBX, IFC) into the open project.</summary>
		public void ActivateImport( string path ) {
			rpc.request( appShare, "rpcRequestImport", MsgArg.SerializeToBytes( new MsgArg { asString = path } ), ( res, data ) => {
				if (res != RPC.Result.OK)
					SLog.Write( "ActivateImport {0}: rpc {1}", path, res );
			} );
		}

		public void ActivateImportSheduler() {
			appShare.rpc.action( "rpcActionActivateImportSheduler", null, appShare );
		}

		/// <summary>Launches the editor on the open project.</summary>
		public void LauchEditor() {
			var reference = vim.Marker.api.CurrentProjectReference();
			if (reference == null)
				return;
			rpc.request( appShare, "rpcRequestLaunchEditor", MsgArg.SerializeToBytes( new MsgArg { asString = reference.FilePath } ), ( res, data ) => {
				if (res != RPC.Result.OK || MsgArgInt.Deserialize( data ).val < 0)
					SLog.Write( "LauchEditor: editor not launched ({0})", res );
			} );
		}

		/// <summary>Has the editor apply the project's changed settings (through the service GUI); finish gets the result.</summary>
		public void LaunchEditorForApplyChanges( Action<ResultInfo> finish, ProgressAsyncInterface progress ) {
			var reference = vim.Marker.api.CurrentProjectReference();
			var arg = new MsgArg {
				asBool = new MsgArgBool { val = false },
				// the project as the service GUI reads it: bucket (empty for a local project), path
				asBinary = reference == null ? null : MsgStrings.SerializeToBytes( new MsgStrings { list = new List<string> { reference.BucketName ?? string.Empty, reference.FilePath } } ),
			};
			rpc.task( appShare, "rpcTaskEdit", MsgArg.SerializeToBytes( arg ), ( res, data ) => {
				ResultInfo resultInfo;
				if (res != RPC.Result.OK || data == null) {
					resultInfo = new ResultInfo( Result.EConnect, string.Format( "DorviLin rpc.error {0}", res ) );
				}
				else {
					var msg = MsgArg.Deserialize( data );
					resultInfo = new ResultInfo( (Result)msg.asInt.val, msg.asString );
				}
				vim.MainThreadActions.Add( () => finish( resultInfo ) );
			}, progress );
		}

		#endregion

		#region issue tracker

		// the project the viewer shows (handed in when its issues open)
		Project loadedProject;

		public ResultInfo DoMarkersApi_OpenProject( ProjectReference projectReference, Project project, bool keepProjectPtr, bool enable_events, bool read_only ) {
			loadedProject = project;
			return vim.Marker.api.OpenProject( projectReference, project, keepProjectPtr, enable_events, read_only );
		}

		public void DoMarkersApi_FlushCache( Project project, bool bCommit ) {
			vim.Marker.api.FlushCache( project, bCommit );
		}

		/// <summary>A new issue made from what a CAD host sent.</summary>
		public static void CreateNewMarker( SMarker sm ) {
			vim.Marker.api.Add( new Marker( sm ) );
		}

		// answers of the CAD hosts, by the code they answer
		readonly Dictionary<SMarkerApi.Code, Action<SMarkerApi>> cadAnswers = new Dictionary<SMarkerApi.Code, Action<SMarkerApi>>();

		List<AppCadMirror> cadApps() {
			var list = new List<AppCadMirror>();
			lock (ServiceClient.Singleton) {
				foreach (var app in ServiceClient.Singleton.apps) {
					var cad = app as AppCadMirror;
					if (cad != null && cad.IsConnected)
						list.Add( cad );
				}
			}
			return list;
		}

		void postToCad( AppCadMirror cad, SMarkerApi msg, SMarkerApi.Code answerCode, Action<SMarkerApi> onAnswer ) {
			lock (cadAnswers)
				cadAnswers[answerCode] = onAnswer;
			Post( SMarkerApi.SerializeToBytes( msg ), Router.Msg.TYPE_DEFAULT, cad );
		}

		/// <summary>Shows the issue in the CAD host; finish gets the host's result (0 when shown, -1 without a host).</summary>
		public void OpMarkerView( Marker marker, bool doubleClick, ClashView flags, Action<int> finish ) {
			var cads = cadApps();
			if (cads.Count == 0) {
				finish( -1 );
				return;
			}
			var msg = new SMarkerApi {
				code = SMarkerApi.Code.SelectMarker,
				marker = marker.create( false ),
				small = doubleClick,
				changed_fields = (int)flags,
			};
			postToCad( cads[0], msg, SMarkerApi.Code.OnMarkerView, answer => vim.MainThreadActions.Add( () => finish( answer.result ) ) );
		}

		/// <summary>Asks the CAD host for a new issue at its current view; null without a host or an answer.</summary>
		public SMarker RequestSMarkerFromCad() {
			var cads = cadApps();
			if (cads.Count == 0)
				return null;
			SMarker sm = null;
			var answered = new ManualResetEvent( false );
			postToCad( cads[0], new SMarkerApi { code = SMarkerApi.Code.OpNewMarker }, SMarkerApi.Code.OnNewMarker, answer => {
				sm = answer.marker;
				answered.Set();
			} );
			answered.WaitOne( CadAnswerTimeoutMs );
			return sm;
		}

		// a CAD host's message reaches the host's mirror, which hands it on here
		void onCadMessage( AppCadMirrorClient cad, SMarkerApi answer ) {
			Action<SMarkerApi> onAnswer;
			lock (cadAnswers) {
				if (!cadAnswers.TryGetValue( answer.code, out onAnswer ))
					return;
				cadAnswers.Remove( answer.code );
			}
			onAnswer( answer );
		}

		#endregion

		#region requests of the service GUI

		/// <summary>The service GUI asks the viewer to show the issues of the CAD host (its peer id).</summary>
		public static event Action<int> OnActivateMarkers;

		public void rpcActivateMarkers( AppCommon from, byte[] data ) {
			int cadPeerId = MsgArg.Deserialize( data ).asInt.val;
			vim.MainThreadActions.Add( () => {
				var e = OnActivateMarkers;
				if (e != null)
					e( cadPeerId );
			} );
		}

		/// <summary>The viewer takes the newest revision of its project (the service GUI changed it).</summary>
		public void rpcRequestUpdateViewerRevizionBranch( AppCommon from, byte[] data, Action<byte[]> answer ) {
			vim.MainThreadActions.Add( () => {
				var project = loadedProject;
				bool ok = project != null && project.Prj4_updateViewerRevizionBranch( true );
				answer( MsgArg.SerializeToBytes( new MsgArg {
					asInt = new MsgArgInt { val = (int)(ok ? Result.OK : Result.UnexpectedError) },
					asString = ok ? null : "no project to update",
				} ) );
			} );
		}

		// the viewer's issues, held still while the service GUI reads or writes them
		readonly RPC.LockHost markersHost = new RPC.LockHost();
		// the service GUI's transfer of issue changes, told "end" once its last batch is in
		ProgressAsyncInterface importClashes;

		/// <summary>
		/// Writes the viewer's issues to its project and tells the service GUI ("flushed"), then holds
		/// them until it lets go; "viewer_busy" while another transfer holds them.
		/// </summary>
		public void rpcFlushMarkesCache( AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress ) {
			vim.MainThreadActions.Add( () => {
				if (markersHost.IsLocked) {
					((RPC.ProgressAsync)progress).post( "viewer_busy" );
					answer( null );
					return;
				}
				var project = loadedProject;
				if (project != null)
					vim.Marker.api.FlushCache( project, true );
				markersHost.requestLock( from, () => answer( null ), progress );
				((RPC.ProgressAsync)progress).post( "flushed" );
			} );
		}

		/// <summary>
		/// The service GUI's issue changes: "start" has it send them here (rpcImportClashes actions),
		/// "closed" has it write them to the project when the viewer has none open.
		/// </summary>
		public void rpcImportClashes( AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress ) {
			vim.MainThreadActions.Add( () => {
				if (loadedProject == null || !vim.Marker.api.IsOpen()) {
					((RPC.ProgressAsync)progress).post( "closed" );
					answer( null );
					return;
				}
				importClashes = progress;
				markersHost.requestLock( from, () => answer( null ), progress );
				((RPC.ProgressAsync)progress).post( "start" );
			} );
		}

		/// <summary>A batch of issue changes from the service GUI; null data ends the transfer.</summary>
		public void rpcImportClashes( AppCommon from, byte[] data ) {
			var batch = data == null ? null : SMarkerOperations.Deserialize( data );
			vim.MainThreadActions.Add( () => {
				if (batch == null) {
					var transfer = Interlocked.Exchange( ref importClashes, null );
					if (transfer != null)
						((RPC.ProgressAsync)transfer).post( "end" );
					return;
				}
				foreach (var op in batch.operations)
					vim.Marker.api.getCache().OperationExec( op );
			} );
		}

		#endregion
	}
}
