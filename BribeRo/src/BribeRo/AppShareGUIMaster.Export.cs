/*
 * Runs the export of a CAD document from a connected CAD application client through RPC calls to
 * that client and dialogs in the markers window. The option and night-export steps ask the client
 * for its views and worksets, clear the parts the project does not permit, and show a dialog whose
 * result is written back into moveImportToViewerArgs.import_local. The export step runs the
 * "rpcExport" task and, if it succeeds, the "rpcExportSend" task, then records statistics and
 * reports through its answer delegate. RPC callbacks are queued through MainThreadActions before
 * they touch the UI or call an answer.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using System.Windows;
using System.Collections.Generic;
using DorviLin;
using static DorviLin.RPC;
using Result = DorviLin.RPC.Result;
using ResultInfo = vim.ExportArgs.ResultInfo;
using amazon.lib;
using vim;
using System.IO;
using System.Security.Cryptography;
using amazon;

namespace BribeRo {
	//клиент
	public partial class AppShareGUIMaster : AppMasterClient {
		/// <summary>
		/// The answer gets (next_step, renew): on renew it is (false, true) and the dialog's params
		/// are discarded; otherwise the params are stored and next_step is passed on, where true is
		/// posted once more to the main thread, false is logged as cancel and null as close.
		/// </summary>
		void requestExportOptions( AppCadMirrorClient appCad, ralveto.Project project, ralveto.Project.Cad cad, MoveImportToViewerArgs moveImportToViewerArgs, Action<bool?, bool> answer ) {
			// Captured before defaults are filled in, so the AutoCAD branch below can tell that
			// the params were just created and may replace them.
			bool point_import_local_export_params_is_null = moveImportToViewerArgs.import_local.export_params==null;
			if( point_import_local_export_params_is_null ) {
				moveImportToViewerArgs.import_local.export_params=newExportParams( appCad );
			}
			bool enable3d = project.IsEnableEdit(cad);
			bool enable2d = project.IsEnableCreate2d(cad);
			bool enableView = project.IsEnable(vim.Marker.OP.View);
			// For AutoCAD clients both flags are forced off, which clears sheets and views below
			// and passes the disabled state to the dialog.
			if( appCad.config.type==AppType.AutoCAD || appCad.config.type==AppType.AutoCAD_Orbiter ) {
				// autocad plugin cant do first render
				enable2d=false;
				enableView=false;
			}
			if( !enable3d ) {
				moveImportToViewerArgs.import_local.export_params.model3d=false;
			}
			if( !enable2d ) {
				moveImportToViewerArgs.import_local.export_params.sheets=false;
			}
			if( !enableView ) {
				moveImportToViewerArgs.import_local.export_params.views=false;
			}
			SLog.Write("RequestExport.Stage: requestExportOptions");
			switch( appCad.config.type ) {
			case AppType.AutoCAD:
			case AppType.AutoCAD_Orbiter:
				// Fresh defaults for AutoCAD are swapped for a set that only turns on model3d,
				// plus render_appearance for plain AutoCAD but not for AutoCAD_Orbiter.
				if( point_import_local_export_params_is_null ) {
					moveImportToViewerArgs.import_local.export_params=new ExportParams() {
						model3d=true,
						render_appearance=appCad.config.type==AppType.AutoCAD
					};
				}
				send_rpcRequestGetViews();
				break;
			default:
				send_rpcRequestGetViews();
				break;
			}
			void send_rpcRequestGetViews() {
				appCad.rpc.request( "rpcRequestGetViews", null, ( Result res, byte[] data ) => {
					MainThreadActions.Add( () => {
						ExportNightViewsAndWorksets views = null;
						// A failed request, missing data or a deserialization error all leave
						// views null, and the dialog is still shown.
						if( res==Result.OK && data!=null )
							try {
								views=ExportNightViewsAndWorksets.Deserialize( data );
							}
							catch( Exception exp ) {
								SLog.Write( exp.ToString() );
							}
						App.THIS.markersWindow.show_options( appCad, project.Title, moveImportToViewerArgs.import_local.export_params, views, enable3d, enable2d, enableView, ( bool? next_step, vim.ExportParams exportParams, bool renew ) => {
							if( renew ) {
								answer.Invoke( false, true );
								return;
							}
							moveImportToViewerArgs.import_local.export_params=exportParams;
							if( next_step==true) {
								MainThreadActions.Add( () => {
									answer.Invoke( next_step, false );
								} );
							} else if( next_step==false ) {
								SLog.Write( "RequestExport.Stage: requestExportOptions cancel" );
								answer.Invoke( next_step, false );
							}
							else {
								SLog.Write( "RequestExport.Stage: requestExportOptions close" );
								answer.Invoke( next_step, false );
							}
						} );
					} );
				} );
			}
		}
		// the export options of a scene that has none yet
		static ExportParams newExportParams( AppCadMirrorClient appCad ) {
			// Every part of the export is switched on; sheet_format is set to DWF only when the
			// host plugin supports DWF sheets, otherwise it keeps the ExportParams default.
			var export_params=new ExportParams() {
				model3d=true,
				render_appearance=true,
				overwrite_materials=true,
				sheets=true,
				all_sheets=true,
				views=true,
				rooms=true,
				grids=true,
				levels=true
			};
			if( HostApp.IsPluginSupportSheetsDwf( HostAppId(appCad.config.type) ) ) {
				export_params.sheet_format=ExportParams.SheetFormat.DWF;
			}
			return export_params;
		}
		/// <summary>
		/// Unlike the options step, no defaults are filled in here, so import_local.export_params
		/// must already be set. On relink the answer is (null, true) and import_local is left as it
		/// was; otherwise import_local is replaced by the dialog's result and the answer is (ok,
		/// false).
		/// </summary>
		void requestNightExport( AppCadMirrorClient appCad, ralveto.Project project, ralveto.Project.Cad cad,
			vim.MoveImportToViewerArgs moveImportToViewerArgs, Action<bool?,bool> answer ) {
			appCad.rpc.request( "rpcRequestGetViews", null, ( Result res, byte[] data ) => {
				MainThreadActions.Add( () => {
					ExportNightViewsAndWorksets result = null;
					if( res==Result.OK && data!=null )
						try {
							result=ExportNightViewsAndWorksets.Deserialize( data );
						}
						catch( Exception exp ) {
							SLog.Write( exp.ToString() );
						}
					bool enable3d = project.IsEnableEdit(cad);
					bool enable2d = project.IsEnableCreate2d(cad);
					bool enableView = project.IsEnable(vim.Marker.OP.View);
					if( !enable3d ) {
						moveImportToViewerArgs.import_local.export_params.model3d=false;
					}
					if( !enable2d ) {
						moveImportToViewerArgs.import_local.export_params.sheets=false;
					}
					if( !enableView ) {
						moveImportToViewerArgs.import_local.export_params.views=false;
					}
					App.THIS.markersWindow.show_night( appCad,
						project.Title, moveImportToViewerArgs.import_local, project.IsLocal, 
						result, enable3d, enable2d, enableView, 
						( bool? ok, vim.ImportLocalLocation night_params, bool relink ) => {
						if( relink ) {
							answer.Invoke( null,true );
						}
						else {
							moveImportToViewerArgs.import_local=night_params;
							answer.Invoke( ok,false );
						}
					} );
				} );
			} );
		}
		void doExport( AppCommon appCad, ralveto.Project project, ralveto.Project.Cad cad, 
			MoveImportToViewerArgs moveImportToViewerArgs, bool only_selected, 
			Action<Result,ResultInfo,string> answer ) {
			var progress = new ProgressAsync();
			if( App.THIS.markersWindow !=null ) {
				App.THIS.markersWindow.show_progress( progress );
				// The export task starts with these progress values; before the send task they are
				// changed to (0.5, 0).
				App.THIS.markersWindow.set_progress( 0,0.5f ); //начальный сразу ставим
			}
			var export_params = moveImportToViewerArgs.import_local.export_params;
			DateTime startExportTime = DateTime.UtcNow;
			// The same dictionary feeds the Export record and, through doAnswer, the ExportOK
			// record. Dictionary.Add throws on a duplicate key, so doAnswer can run only once per
			// doExport call.
			Dictionary<string, string> statProps = new Dictionary<string, string>();
			statProps.Add( "cad", appCad.config.custom_id );
			statProps.Add( "model3d", export_params.model3d.ToString() );
			statProps.Add( "render_appearance", export_params.render_appearance.ToString() );
			statProps.Add( "sheets", export_params.sheets.ToString() );
			statProps.Add( "views", export_params.views.ToString() );
			statProps.Add( "rooms", export_params.rooms.ToString() );
			statProps.Add( "grids", export_params.grids.ToString() );
			statProps.Add( "levels", export_params.levels.ToString() );
			Statistic.Add( StatActionType.Export, 0f, statProps );
			// Collects the outcome: it counts messages, builds the warning text, updates or closes
			// the window, records statistics and posts the answer to the main thread.
			var doAnswer = new Action<Result,ResultInfo,string>( ( res, report, msgErr ) => {
				string statusString = res.ToString();
				string warning = msgErr;
				if( report!=null ) {
					int warning_count = 0;
					int error_count = 0;
					if( report.errors!=null && report.errors.Length>0 ) {
						for( int i = 0; i<report.errors.Length; i++ ) {
							ResultInfo.Msg m = report.errors[i];
							// Messages exactly at Warning count as warnings, those at or below
							// Error count as errors, and any other level is counted in neither.
							if( m.level==(int) vim.LogLevel.Warning )
								warning_count++;
							else if( m.level<=(int) vim.LogLevel.Error )
								error_count++;
						}
					}
					statProps.Add( "warning_count", warning_count.ToString() );
					statProps.Add( "error_count", error_count.ToString() );
					// If importOptions or its file lists are missing, the empty catch drops these
					// keys; if only to_file fails, from_file stays.
					try {
						statProps.Add( "from_file", string.Join( ";", report.importOptions.file_from_cad.Select( p => p.in_path ) ) );
						statProps.Add( "to_file", string.Join( ";", report.importOptions.export_params.files.Select( p => p.out_path ) ) );
					} catch { }


					// When messages exist, they all replace msgErr, one per line, whatever their
					// level.
					if( report.errors!=null && report.errors.Length>0 ) {
						warning=string.Join( Environment.NewLine, report.errors.Select( p => p.msg ) );
					}
				}
				if( res==Result.Cancel ) {
					statusString="Cancelled";
					warning="Cancelled";
					if( App.THIS.markersWindow !=null ) {
						App.THIS.markersWindow.show_content( "Cancelled", "Cancelled" );
					}
				} else {
					if( res==Result.Error ) warning ="Error: "+warning;
					if( App.THIS.markersWindow !=null ) {
						// On error the window shows the message only if error_show is set, and
						// otherwise stays open; on success it is closed.
						if( res==Result.Error ) {
							if( App.THIS.markersWindow.error_show ) {
								App.THIS.markersWindow.set_progress( 1.0f,1 );
								App.THIS.markersWindow.show_content( "Error", warning,_error:1 );
							}
							//else не закроем, если нельзя показать
						} else
							App.THIS.markersWindow.close();
					}
				}
				statProps.Add( "status", statusString );
				statProps.Add( "time", ( DateTime.UtcNow-startExportTime ).TotalSeconds.ToString() );
				if( !string.IsNullOrWhiteSpace( warning ) )
					statProps.Add( "error_msg", warning.Replace( "\r", "\n" ) );
				Statistic.Add( StatActionType.ExportOK, 0f, statProps );
				// doAnswer can be reached from an RPC callback, so the caller's answer is moved to
				// the main thread.
				MainThreadActions.Add( () => {
					answer.Invoke( res, report, warning );
				} );
			} );
			//если неправильное имя файла - исправим			
			string from = cad.path[0];
			// Only the file name part of cad_file_path is compared: for "C:\p\Model.rvt" it is
			// "Model.rvt", and if the first stored path differs it is overwritten and saved before
			// the export starts.
			string to = System.IO.Path.GetFileName( moveImportToViewerArgs.import_local.cad_file_path );
			if( from!=to ) {
				cad.path[0]=to;
				cad.SaveChanges();
			}
			ExportArgs exportArgs = new ExportArgs() {
				project_folder_name=project.GetProjectReference().FolderName,
				project_revision_id=project.currentProjectRev.id,
				document_cad_id=cad.id,
				export_params=export_params,
				bucket_name=project.GetProjectReference().BucketName,
				only_selected = only_selected
			};
			SLog.Write("RequestExport.Stage: doExport");
			appCad.rpc.task( "rpcExport", ExportArgs.SerializeToBytes(exportArgs), ( Result res, byte[] data ) => {
				if( App.THIS.markersWindow !=null)
					App.THIS.markersWindow.completed();
				SLog.Write("RequestExport.Stage: doExport->rpcExport");
				ExportArgs.Response response=null;
				// A non-OK result is passed on unchanged with an empty message and no report.
				if( res!=Result.OK ) {
					doAnswer( res, null, "" );
					return;
				}
				if( data!=null ) {
					try {
						response=ExportArgs.Response.Deserialize( data );
					} catch { }
					// A response that fails to deserialize counts as a cancel, not an error.
					if( response==null ) {
						doAnswer( Result.Cancel, null, "" );
						return;
					}
					if( !response.sendOk ) {
						// The checks are case-sensitive and run in this order, so a message
						// containing both "Memory" and "license" gets the memory text.
						if( response.message.Contains( "Memory" ) ) {
							doAnswer( Result.Error, null,
							"Not enough memory on server, please try again later" );
						} else if( response.message.Contains( "license" ) ) {
							doAnswer( Result.Error, null,
							"Interop license expired" );
						} else {
							doAnswer( Result.Error, null,
							"Unknown error: "+response.message );
						}
						return;
					}
					//бесконечный ход, если ничего не пришло
					if( response.exportResult==null ) {
						doAnswer( Result.Cancel, null, "" );
						return;
					}
					var progress_send = new ProgressAsync();
					if( App.THIS.markersWindow !=null) {
						App.THIS.markersWindow.set_progress( 0.5f,0 );
						App.THIS.markersWindow.show_progress( progress_send );
					}
					appCad.rpc.task( "rpcExportSend", ExportSend.SerializeToBytes( new ExportSend() { resultInfo=response.exportResult, user=App.THIS.user } ), ( Result res_final, byte[] data_final ) => {
						SLog.Write("RequestExport.Stage: doExport->rpcExport final");
						// The report and message come from the first task's exportResult, whatever
						// res_final says.
						doAnswer( res_final, response.exportResult, response.exportResult.errorMsg );
					}, progress_send );
				} else {
					// An OK result that carries no data is reported as an error with an empty
					// message.
					doAnswer( Result.Error, null, "" );
				}
			}, progress );
		}//doExport

		/// <summary>
		/// The answer is (true, false) without asking when model3d is off, when the request fails,
		/// when data is missing or unreadable, or when nothing is selected; only a true reply shows
		/// the selection dialog, which receives the answer delegate itself.
		/// </summary>
		void checkExportOnlySelected( AppCommon appCad, ExportParams exportParams, Action<bool,bool> answer ) {
			if( !exportParams.model3d ) {
				answer.Invoke( true,false );
				return;
			}
			appCad.rpc.request( "rpcRequestIsSelected", null, ( Result res, byte[] data ) => {
				MainThreadActions.Add( () => {
					//так на сервере плохо... по умолчанию работать
					if( res!=Result.OK ) {
						answer.Invoke( true,false );
					}
					else if( data!=null ) {
						try {
							MsgArg msg = MsgArg.Deserialize( data );
							if( msg.asBool.val ) {
								App.THIS.markersWindow.show_selection( answer );
							} else {
								answer.Invoke( true,false );
							}
						} catch( Exception e ) {
							SLog.Write( e.ToString() );
							answer.Invoke( true,false );
						}
					} else {
						answer.Invoke( true,false );
					}
				} );
			} );
		}
	} // class AppShareGUIMaster
} // namespace
