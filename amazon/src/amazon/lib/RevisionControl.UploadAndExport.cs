/*
 * Uploads a local project to the cloud, converts old projects, duplicates projects, exports a
 * project as a standalone viewer package, and requests content downloads. Each public Request*
 * method runs its synchronous Prj4_* counterpart on the thread pool. It then passes the ResultInfo
 * to an answer callback, either directly or queued on vim.MainThreadActions. Progress is relayed
 * through ProgressAsyncInterface wrappers and ScoreCounter. Upload also hooks the static
 * progressCallback event and the static BelbevikProgressArgs.Canceled flag for the duration of
 * Commit. Exports copy a viewer install, the project folder and its markers cache into one place,
 * then patch viewer.config to open the bundled project.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Amazon;
using Amazon.Util;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

namespace amazon.lib
{
	public static partial class RevisionControl
	{
		/// <summary>
		/// Checks the parameters and the project, reopens the project folder as a BelbevikProject,
		/// and prepares that copy for upload. It then commits the copy as revision "New" under the
		/// license id. On success the caller's ref is replaced by the cloud project and the old
		/// object is disposed. On failure the cloud object is disposed and the local project is run
		/// through prj4_cloud_to_local with revision -1.
		/// </summary>
		public static ResultInfo Prj4_UploadProject(CreateProjectParams prms, ref ralveto.Project project, ralveto.ProgressAsyncInterface progressAsync)
		{
			// Each check returns InputError before anything on disk is touched.
			if (string.IsNullOrEmpty(prms.name))
				return new ResultInfo(Result.InputError, "Project name is empty");
			if (!prms.is_cloud)
				return new ResultInfo(Result.InputError, "Project params not cloud");

			if (!project.IsLocal)
				return new ResultInfo(Result.InputError, "Project is cloud project");

			// Versions "v4.00" and later pass.
			if (ralveto.ProjectParams.CompareVersions(project.Params.version, "v4.00") < 0)
				return new ResultInfo(Result.InputError, "Project old version");

			// cloud_prj is opened on the same ProjectPath as project, so the preparation calls
			// below act on the files of the local project's folder.
			BelbevikProject cloud_prj = BelbevikProject.OpenFolderStorage(project.ProjectPath, null);
			cloud_prj.Prj4_selectViewerRevision();
			cloud_prj.Prj4_ClearCloudFlags(); //removing cloud flags
			cloud_prj.Prj4_RenameGuids(); //setting new guids foe all links
			cloud_prj.updateProjectForUploadV4(prms.name, prms.is_full_scene, prms.shared_location_path);
			cloud_prj.Prj4_getRevisionParamsLocal(null);
			Log.Write("Prj4_UploadProject.prms.license.id.ToString(): " + prms.license.id.ToString());
			// Cancel requests from progressAsync set the static flag that the Commit progress
			// reads.
			System.Action cancel_action = ()=> BelbevikProgressArgs.Canceled = true;
			// The flag is reset first, so a cancel left over from an earlier operation does not
			// stop this commit.
			BelbevikProgressArgs.Canceled = false;
			BelbevikProgressArgs pa = new BelbevikProgressArgs("Sync", null, 0f, 1f, 1f);
			// Runs on every progressCallback event and forwards ScoreCounter's operation and byte
			// counts, when available, plus the fraction in args.Value.
			EventHandler<BelbevikProgressArgs> handler = (object obj, BelbevikProgressArgs args) =>
			{
				var si = ScoreCounter.GetScoreInfo();
				if (si != null)
				{
					progressAsync.setOperation((int)si.operation, si.transferredBytes, si.totalBytes);
				}
				progressAsync.set(args.Value);
			};
			progressCallback += handler;
			progressAsync.AddCancelRequestListener(cancel_action);
			ResultInfo result = Commit(cloud_prj.ProjectPath, true, "New", null, cloud_prj, prms.license.id.ToString(), pa, false);
			// Both hooks are removed once Commit returns, so later operations do not report into
			// this progressAsync.
			progressCallback -= handler;
			progressAsync.RemCancelRequestListener(cancel_action);
			if (result.IsOk)
			{
				project.Dispose();
				project = cloud_prj;
			}
			else
			{
				cloud_prj.Dispose();
				// Restores the local state of the folder that the preparation steps above
				// modified.
				project.prj4_cloud_to_local(-1, exclude_editor_content: false);
			}

			return result;
		}
		/// <summary>
		/// Queues Prj4_UploadProject on the thread pool. The answer receives the result and the
		/// project, which is the cloud project after a successful upload and the original project
		/// otherwise. Any exception is reported as Result.Exception.
		/// </summary>
		public static void Prj4_RequestUploadProject(CreateProjectParams prms, ralveto.Project project, Action<ResultInfo, ralveto.Project> answer, ralveto.ProgressAsyncInterface progressAsync, bool answerInMainThread = true)
		{
			// A null answer is ignored. With answerInMainThread the call is queued on
			// MainThreadActions instead of running on the pool thread.
			Action<ResultInfo, ralveto.Project> ans = (ResultInfo res, ralveto.Project prj) => {
				if (answer != null)
				{
					if (answerInMainThread)
						vim.MainThreadActions.Add(() => { answer(res, prj); });
					else
						answer(res, prj);
				}
			};
			ThreadPool.QueueUserWorkItem((_state) =>
			{
				// out_prj starts as the given project and holds the replacement after a successful
				// upload.
				ralveto.Project out_prj = project;
				try
				{
					var result = Prj4_UploadProject(prms, ref out_prj, progressAsync);
					ans(result, out_prj);
				}
				catch (Exception e)
				{
					ans(new ResultInfo(Result.Exception, null, e), out_prj);
				}
			});
		}
		/// <summary>
		/// Non-permanent conversion goes to the local 3.99 path. Permanent conversion is done by
		/// the DorviLin service. Cloud projects also need a live connection, at least EDIT access
		/// and a Windows runtime. Here answer is invoked with no null check.
		/// </summary>
		public static void RequestConvertProject2to4(ralveto.Project project, bool permanent, bool convertViewer, Action<ResultInfo> answer, ralveto.ProgressAsyncInterface progress, bool answerInMainThread = true)
		{
			if (!permanent)
			{
				RequestConvertProject2to399(project, answer, progress, answerInMainThread);
				return;
			}
			if (project.GetProjectReference().IsCloudProject())
			{
				if (!Web.LastConnected)
				{
					answer(new ResultInfo(Result.NetworkProblem));
					return;
				}
				ProjectAccess access = BelbevikProjectInfo.GetAccessLevel(project.GetProjectReference());
				// Relies on ProjectAccess values being ordered, so anything below EDIT is refused.
				if (access < ProjectAccess.EDIT)
				{
					answer(new ResultInfo(Result.AccessDenied));
					return;
				}
				if (vim.HostApp.runtime != vim.HostApp.Runtime.Windows && vim.HostApp.runtime != vim.HostApp.Runtime.Windows64)
				{
					answer(new ResultInfo(Result.Exception, "Convert only for windows"));
					return;
				}
			}
			// Applies to local and cloud projects alike; the request fails with ServiceExeption if
			// WaitConnect(30) returns false.
			if (!DorviLin.ServiceClient.Singleton.WaitConnect(30))
			{
				answer(new ResultInfo(Result.ServiceExeption, "DorviLin is unavailable"));
				return;
			}
			// The storage is closed before the service converts the files, and is reopened when
			// the service answers, whether or not the conversion succeeds.
			project.storage.Close();
			project.storage = null;
			// Resets the shared byte counter to a total of 0 for the service's UpdateDB progress.
			ScoreCounter.Init(0, SyncOperation.UpdateDB);
			DorviLin.ServiceClient.Singleton.appMaster.requestConvert2to4(project.GetProjectReference(), convertViewer, (ResultInfo result) =>
			{
				// On success the revision parameters are reloaded and caches cleared. If any of
				// that throws, the result becomes Exception "Can't reopen project".
				if (result.IsOk)
				{
					try
					{
						project.ReOpenStorage();
						project.Prj4_getRevisionParamsLocal(null);
						clearCaches2(project.GetProjectReference());
					}
					catch (Exception e)
					{
						Log.Write(e.ToString());
						result = new ResultInfo(Result.Exception, "Can't reopen project");
					}
				}
				else
				{
					// On failure the storage is reopened too. Errors here are only logged, and the
					// service's own failure result is kept.
					try
					{
						project.ReOpenStorage();
					}
					catch (Exception e)
					{
						Log.Write(e.ToString());
					}
				}
				if (answerInMainThread)
					vim.MainThreadActions.Add(() => { answer(result); });
				else
					answer(result);
			}, progress);
		}
		/// <summary>
		/// Runs Utils.convertProject2to4 on the thread pool. A successful result is turned into
		/// Canceled if progress reports a cancel request by the time it finishes.
		/// </summary>
		private static void RequestConvertProject2to399(ralveto.Project project, Action<ResultInfo> answer, ralveto.ProgressAsyncInterface progress, bool answerInMainThread = true)
		{
			Action<ResultInfo> ans = (ResultInfo res) => {
				if (answer != null)
				{
					if (answerInMainThread)
						vim.MainThreadActions.Add(() => { answer(res); });
					else
						answer(res);
				}
			};
			ThreadPool.QueueUserWorkItem((_state) =>
			{
				try
				{
					ResultInfo result = Utils.convertProject2to4(project, false, true);
					if (result.IsOk && progress != null && progress.isCancelRequest())
					{
						result = new ResultInfo(Result.Canceled);
					}
					ans(result);
				}
				catch (Exception e)
				{
					ans(new ResultInfo(Result.Exception, null, e));
				}
			});

		}

		/// <summary>
		/// Copies a project into a new local project folder and returns its reference through
		/// resRef. Progress is reported as 0 to 0.7 for the project files and 0.7 to 1.0 for the
		/// markers cache. A cloud source is converted at the given revision; a local source is
		/// converted local-to-local. On every failure after the folder is created, the new folders
		/// are deleted.
		/// </summary>
		public static ResultInfo Prj4_Dublicate(ralveto.ProjectReference srcRef, int revision, bool exclude_editor_content, out ralveto.ProjectReference resRef, ralveto.ProgressAsyncInterface progressAsync)
		{
			var res = ResultInfo.Ok;
			resRef = null;
			string folder_path = null;
			string folder_markers_path = null;
			// Deletes whichever destination folders have been set, swallowing errors. Paths that
			// are still null or empty are skipped, so early exits delete nothing that was not
			// made.
			Action clear_action = () =>
			{
				if (!string.IsNullOrEmpty(folder_path))
				{
					try
					{
						System.IO.Directory.Delete(folder_path, true);
					}
					catch { }
				}
				if (!string.IsNullOrEmpty(folder_markers_path))
				{
					try
					{
						System.IO.Directory.Delete(folder_markers_path, true);
					}
					catch { }
				}
			};

			//creating  empty project 
			string folder_name = null;
			// Derives the base name from the source folder. "P_House_1234" loses "P_" to give
			// "House_1234". The last '_' is at 5 and 5 < 10-2, and "1234" parses as an int, so the
			// name becomes "House". "House_1" keeps its suffix, because 5 < 7-2 is false.
			string projectName = srcRef.FolderName;
			if (projectName.StartsWith("P_")  && projectName.Length > 2)
			{
				projectName = projectName.Substring(2);
			}
			int endDate = projectName.LastIndexOf("_");
			if (endDate > 0 && endDate < projectName.Length - 2)
			{
				string sDate = projectName.Substring(endDate + 1);
				int lastDate;
				if (int.TryParse(sDate, out lastDate))
				{
					projectName = projectName.Substring(0, endDate);
				}
			}
			// Returns early if the folder cannot be created; nothing exists yet to clean up.
			res = prj4_createProjectFolder(projectName, out folder_name);
			if (!res.IsOk)
			{
				return res;
			}
			folder_path = Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, folder_name);
			folder_markers_path = Path.Combine(vim.MarkerAPI.Cache.FolderStorage.folder_path, folder_name);

			// Wraps progressAsync so the copy's 0..1 maps to 0..0.7, and forwards cancel requests
			// to the wrapper.
			ralveto.ProgressAsyncInterface progress = null;
			if (progressAsync != null)
			{
				progress = new ralveto.ProgressAsync((ralveto.ProgressAsyncInterface prs)=>{
					string uid;
					float value = prs.Get(out uid);
					progressAsync.set(value * 0.7f, uid);
				} , progressAsync.IsMainThreadUpdate());
				progressAsync.AddCancelRequestListener(()=> {
					progress.CancelRequest();
				});
			}
			//copy all local files
			res = ralveto.Utils.DirectoryCopy(Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, srcRef.FolderName), folder_path, true, progress);
			if (!res.IsOk)
			{
				clear_action();
				return res;
			}
			//copy markers cache
			if (progressAsync != null)
			{
				// A second wrapper for the markers copy maps 0..1 to 0.7..1.0, so a copy half done
				// shows 0.85.
				progress = new ralveto.ProgressAsync((ralveto.ProgressAsyncInterface prs) => {
					string uid;
					float value = prs.Get(out uid);
					progressAsync.set(0.7f + value * 0.3f, uid);
				}, progressAsync.IsMainThreadUpdate());
				progressAsync.AddCancelRequestListener(() => {
					progress.CancelRequest();
				});
			}
			string srcMarkersPath = Path.Combine(vim.MarkerAPI.Cache.FolderStorage.folder_path, srcRef.FolderName);
			if (Directory.Exists(srcMarkersPath))
			{
				res = ralveto.Utils.DirectoryCopy(srcMarkersPath, folder_markers_path, true, progress);
				if (!res.IsOk)
				{
					clear_action();
					return res;
				}
				// A cloud source's markers cache is converted to local flags in the copy, then
				// flushed and closed before the project itself is opened.
				if (srcRef.IsCloudProject())
				{
					//set local flags in markers cache
					var ref1 = new ralveto.ProjectReference(folder_path + ".vimproj");
					var cache = new vim.MarkerAPI.Cache();
					cache.OpenProject(ref1);
					cache.ConvertCloudToLocal();
					cache.Flush(null, true);
					cache.CloseProject();
				}
			}
			else
			{
				// No markers cache was copied, so clear_action must not delete a markers folder
				// under this name.
				folder_markers_path = null;
			}

			//prepare as local project
			ralveto.Project dest_prj = ralveto.Project.OpenFolderStorageV3_99(folder_path + ".vimproj");
			if (srcRef.IsCloudProject())
			{
				res = dest_prj.prj4_cloud_to_local(revision, exclude_editor_content);
			}
			else
			{
				res = dest_prj.prj4_local_to_local(exclude_editor_content: exclude_editor_content);
			}

			if (!res.IsOk)
			{
				dest_prj.Dispose();
				clear_action();
				return res;
			}
			// The reference is taken before Dispose, since the project object is not used after
			// that.
			dest_prj.Prj4_GC();
			resRef = dest_prj.GetProjectReference();
			dest_prj.Dispose();

			return res;
		}
		/// <summary>
		/// Queues Prj4_Dublicate on the thread pool. On an exception the answer gets
		/// Result.Exception and a null reference.
		/// </summary>
		public static void Prj4_RequestDublicate(ralveto.ProjectReference srcRef, int revision, bool exclude_editor_content, Action<ResultInfo, ralveto.ProjectReference> answer, ralveto.ProgressAsyncInterface progressAsync, bool answerInMainThread = true)
		{
			Action<ResultInfo, ralveto.ProjectReference> ans = (ResultInfo res, ralveto.ProjectReference projectRef) => {
				if (answer != null)
				{
					if (answerInMainThread)
						vim.MainThreadActions.Add(() => { answer(res, projectRef); });
					else
						answer(res, projectRef);
				}
			};
			ThreadPool.QueueUserWorkItem((_state) =>
			{
				try
				{
					ralveto.ProjectReference out_ref;
					ResultInfo result = Prj4_Dublicate(srcRef, revision, exclude_editor_content, out out_ref, progressAsync);
					ans(result, out_ref);
				}
				catch (Exception e)
				{
					ans(new ResultInfo(Result.Exception, null, e), null);
				}
			});
		}
		/// <summary>
		/// On Windows runtimes the registry lookup for the editor location runs once, and the
		/// outcome is cached in the static fields. A lookup that throws counts as unavailable. On
		/// other runtimes the method just returns the current isEditorAvalable value.
		/// </summary>
		public static bool IsEditorAvalable()
		{
			if (vim.HostApp.runtime == vim.HostApp.Runtime.Windows || vim.HostApp.runtime == vim.HostApp.Runtime.Windows64)
			{
				if (!isEditorAvalableChecked)
				{
					isEditorAvalableChecked = true;
					try
					{
						string pathEditor = DorviLin.Utils.RegGetString(DorviLin.Utils.HKEY_LOCAL_MACHINE, @"Software\Daltalia LLC\Evvirel4\Editor", "Location");
						isEditorAvalable = !string.IsNullOrEmpty(pathEditor);
					}
					catch
					{
						isEditorAvalable = false;
					}
				}
			}
			return isEditorAvalable;

		}
		/// <summary>
		/// Builds a macOS app bundle at exePath from the "templates/mac" folder beside the
		/// installed editor. The project and its markers cache are copied into the bundle's
		/// StreamingAssets, and viewer.config is pointed at the bundled project. Any exception is
		/// logged and returned as IOError.
		/// </summary>
		public static ResultInfo Prj4_ExportToAPP(ralveto.ProjectReference projectReference, string exePath, ralveto.ProgressAsyncInterface progressAsync)
		{
			string pathViewer = null;
			string pathEditor = null;
			try
			{
				pathEditor = DorviLin.Utils.RegGetString(DorviLin.Utils.HKEY_LOCAL_MACHINE, @"Software\Daltalia LLC\Evvirel4\Editor", "Location");
				if (string.IsNullOrEmpty(pathEditor))
				{
					return new ResultInfo(Result.Exception, "Editor not found");
				}
				// The template folder is found relative to the directory of the editor executable
				// that the registry names.
				pathViewer = Path.GetDirectoryName(pathEditor);
				pathViewer = Path.Combine(pathViewer, "templates/mac");

				//delete dest dir
				if (Directory.Exists(exePath))
				{
					// An existing bundle at exePath is removed whole, so the template copy starts
					// from empty.
					Directory.Delete(exePath, true);
				}

				//copy template viewer install
				ResultInfo res = ralveto.Utils.DirectoryCopy(pathViewer, exePath, true, null);
				if (!res.IsOk)
				{
					return res;
				}
				string destViewerPath = Path.Combine(exePath, @"Contents\Resources\Data\StreamingAssets");

				//copy all local files
				res = ralveto.Utils.DirectoryCopy(Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, projectReference.FolderName), Path.Combine(destViewerPath, "Project"), true, null);
				if (!res.IsOk)
				{
					return res;
				}
				//copy markers cache
				string srcMarkersPath = Path.Combine(vim.MarkerAPI.Cache.FolderStorage.folder_path, projectReference.FolderName);
				if (Directory.Exists(srcMarkersPath))
				{
					res = ralveto.Utils.DirectoryCopy(srcMarkersPath, Path.Combine(destViewerPath, @".markers_cache\Project"), true, null);
					if (!res.IsOk)
					{
						return res;
					}
				}
				//change viewer.config
				string viewerConfigPath = Path.Combine(exePath, @"Contents\Resources\Data\StreamingAssets\viewer.config");
				string contents = string.Empty;
				using (StreamReader reader = new StreamReader(viewerConfigPath))
				{
					contents = reader.ReadToEnd();
				}
				// These Replace calls change the file only if it holds these exact parameter
				// texts; otherwise the content is written back unchanged.
				string newContents = contents.Replace(@"<parameter name=""ProjectToOpen""></parameter>", @"<parameter name=""ProjectToOpen"">${StreamingAssetsPath}/Project.vimproj</parameter>");
				newContents = newContents.Replace(@"<parameter name=""IsBinaryConsolidated"">false</parameter>", @"<parameter name=""IsBinaryConsolidated"">true</parameter>");
				File.WriteAllText(viewerConfigPath, newContents);

			}
			catch (Exception e)
			{
				Log.Write(e.ToString());
				return new ResultInfo(Result.IOError, null, e);
			}
			return ResultInfo.Ok;
		}
		/// <summary>
		/// Builds a Windows self-extracting executable. A temporary folder is filled with the
		/// viewer install, two runtime DLLs from the editor folder, the project and its markers
		/// cache, and a patched viewer.config. The sfx_packer tool from the editor's "tools" folder
		/// then packs it into exePath. File and config steps return IOError on an exception; the
		/// packing step returns Exception.
		/// </summary>
		public static ResultInfo Prj4_ExportToEXE(ralveto.ProjectReference projectReference, string exePath, ralveto.ProgressAsyncInterface progressAsync)
		{
			string pathViewer = null;
			string pathEditor = null;
			string pathEditorDir = null;
			string sfxFolderPath = null;
			try
			{
				pathViewer = DorviLin.Utils.RegGetString(DorviLin.Utils.HKEY_LOCAL_MACHINE, @"Software\Daltalia LLC\Evvirel4\Viewer", "Location");
				if (string.IsNullOrEmpty(pathViewer))
				{
					return new ResultInfo(Result.Exception, "Viewer not found");
				}
				pathViewer = Path.GetDirectoryName(pathViewer);

				pathEditor = DorviLin.Utils.RegGetString(DorviLin.Utils.HKEY_LOCAL_MACHINE, @"Software\Daltalia LLC\Evvirel4\Editor", "Location");
				if (string.IsNullOrEmpty(pathEditor))
				{
					return new ResultInfo(Result.Exception, "Editor not found");
				}
				pathEditorDir = Path.GetDirectoryName(pathEditor);
				pathEditor = Path.Combine(pathEditorDir, "tools");

				//create sfx folder
				string tempPath = Path.GetTempFileName();
				File.Delete(tempPath);
				Directory.CreateDirectory(tempPath);

				sfxFolderPath = tempPath;

				//copy viewer install
				ResultInfo res = ralveto.Utils.DirectoryCopy(pathViewer, sfxFolderPath, true, null);
				if (!res.IsOk)
				{
					return res;
				}
				// File.Copy is called without overwrite, so an existing DLL of the same name
				// throws and ends the export with IOError.
				File.Copy(Path.Combine(pathEditorDir, "msvcp120.dll"), Path.Combine(sfxFolderPath, "msvcp120.dll"));
				File.Copy(Path.Combine(pathEditorDir, "msvcr120.dll"), Path.Combine(sfxFolderPath, "msvcr120.dll"));

				string destViewerPath = Path.Combine(sfxFolderPath, @"Evvirel_data\StreamingAssets");

				//copy all local files
				res = ralveto.Utils.DirectoryCopy(Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, projectReference.FolderName), Path.Combine(destViewerPath, "Project"), true, null);
				if (!res.IsOk)
				{
					return res;
				}
				//copy markers cache
				string srcMarkersPath = Path.Combine(vim.MarkerAPI.Cache.FolderStorage.folder_path, projectReference.FolderName);
				if (Directory.Exists(srcMarkersPath))
				{
					res = ralveto.Utils.DirectoryCopy(srcMarkersPath, Path.Combine(destViewerPath, @".markers_cache\Project"), true, null);
					if (!res.IsOk)
					{
						return res;
					}
				}
				//change viewer.config
				string viewerConfigPath = Path.Combine(sfxFolderPath, @"Evvirel_data\StreamingAssets\viewer.config");
				string contents = string.Empty;
				using (StreamReader reader = new StreamReader(viewerConfigPath))
				{
					contents = reader.ReadToEnd();
				}
				// Unlike the app bundle, the executable points ProjectToOpen at ${CachePath}.
				string newContents = contents.Replace(@"<parameter name=""ProjectToOpen""></parameter>", @"<parameter name=""ProjectToOpen"">${CachePath}/Project.vimproj</parameter>");
				newContents = newContents.Replace(@"<parameter name=""IsBinaryConsolidated"">false</parameter>", @"<parameter name=""IsBinaryConsolidated"">true</parameter>");
				File.WriteAllText(viewerConfigPath, newContents);
			}
			catch (Exception e)
			{
				Log.Write(e.ToString());
				return new ResultInfo(Result.IOError, null, e);
			}

			try
			{
				// Names the sfx module, the target exePath, the folder to add, no compression, and
				// Evvirel.exe as the program to autorun; each path is wrapped in double quotes.
				string addArgs = "-sfx_module " + '"' + System.IO.Path.Combine(pathEditor, "sfx_core.exe") + '"' + " -target_arhive " + '"' + exePath + '"' + " -add_to_arc " + '"' + sfxFolderPath + '"' + " -compress none -autorun Evvirel.exe -build_arc";
				using (var packerProcess = Process.Start(new ProcessStartInfo()
				{
					Arguments = addArgs,
					FileName = System.IO.Path.Combine(pathEditor, "sfx_packer.exe"),
					WindowStyle = ProcessWindowStyle.Hidden,
					CreateNoWindow = true,
				}))
				{
					// Waits with no timeout; any nonzero exit code fails the export.
					packerProcess.WaitForExit();
					int exit_code = packerProcess.ExitCode;
					if (exit_code != 0)
					{
						return new ResultInfo(Result.Exception, "error create archive");
					}
				}
			}
			catch (Exception e)
			{
				Log.Write(e.ToString());
				return new ResultInfo(Result.Exception, null, e);
			}
			try
			{
				// The temporary folder is removed only after packing succeeds, and errors here do
				// not change the result.
				Directory.Delete(sfxFolderPath, true);
			}
			catch
			{
			}

			return ResultInfo.Ok;
		}

		/// <summary>
		/// Runs the app export when forOSX is set and the exe export otherwise. If a successful
		/// export finds a cancel request, the output is deleted, but the answer still carries the
		/// Ok result. A failed app export also removes its partial bundle.
		/// </summary>
		public static void Prj4_RequestExportToEXE(ralveto.ProjectReference projectReference, string exePath, bool forOSX, Action<ResultInfo> answer, ralveto.ProgressAsyncInterface progressAsync, bool answerInMainThread = true)
		{
			Action<ResultInfo> ans = (ResultInfo res) => {
				if (answer != null)
				{
					if (answerInMainThread)
						vim.MainThreadActions.Add(() => { answer(res); });
					else
						answer(res);
				}
			};

			ThreadPool.QueueUserWorkItem((_state) =>
			{
				try
				{
					ResultInfo result;
					if (forOSX)
					{
						result = Prj4_ExportToAPP(projectReference, exePath, progressAsync);
					}
					else
					{
						result = Prj4_ExportToEXE(projectReference, exePath, progressAsync);
					}
					if (result.IsOk && progressAsync != null && progressAsync.isCancelRequest())
					{
						try
						{
							if (forOSX)
								Directory.Delete(exePath, true);
							else
								File.Delete(exePath);
						}
						catch { }
					}
					if (!result.IsOk && forOSX)
					{
						try
						{
							 Directory.Delete(exePath, true);
						}
						catch { }
					}
					ans(result);
				}
				catch (Exception e)
				{
					ans(new ResultInfo(Result.Exception, null, e));
				}
			});
		}

		/// <summary>
		/// With a null answer nothing happens. If the content already exists locally, the answer
		/// runs at once on the calling thread with its path. Otherwise only a BelbevikProject can
		/// fetch it; any other project type gets Result.Exception.
		/// </summary>
		public static void Prj4_RequestContent(ralveto.Project.IContent content, ralveto.Project.ContentSubtype subtype, Action<ResultInfo, string> answer, ralveto.ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
		{
			if (answer == null)
				return;

			if (content.IsLocalExist(subtype))
			{
				string path = content.FullLocalPath(subtype);
				answer(ResultInfo.Ok, path);
			}
			else
			{
				if (content.project is BelbevikProject)
					(content.project as BelbevikProject).RequestContent(content, subtype, answer, progress, numAttemps, priority);
				else
					answer(new ResultInfo(Result.Exception), null);
			}
		}
		/// <summary>
		/// An empty slot fails with Exception. A file already present, checked with the default
		/// call and then with "" as the second argument, is answered as AlreadyCached with its
		/// path. Only then is a BelbevikProject download requested.
		/// </summary>
		public static void Prj4_RequestContentByIndex(ralveto.Project.IContent content, int indx, Action<ResultInfo, string> answer, ralveto.ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
		{
			if (answer == null)
				return;

			if (content.IsEmpty(indx))
			{
				answer(new ResultInfo(Result.Exception), null);
				return;
			}
			if (content.IsLocalExistByIndex(indx))
			{
				string path = content.FullLocalPathByIndex(indx);
				answer(new ResultInfo(Result.AlreadyCached), path);
				return;
			}
			if (content.IsLocalExistByIndex(indx, ""))
			{
				string path = content.FullLocalPathByIndex(indx, "");
				answer(new ResultInfo(Result.AlreadyCached), path);
				return;
			}

			if (content.project is BelbevikProject)
				(content.project as BelbevikProject).RequestContent(content, indx, answer, progress, numAttemps, priority);
			else
				answer(new ResultInfo(Result.Exception), null);
		}
		/// <summary>
		/// Passes the download of all content to a BelbevikProject; other project types answer
		/// Result.Exception.
		/// </summary>
		public static void Prj4_RequestAllContent(ralveto.Project prj, Action<ResultInfo> answer, ralveto.ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
		{
			if (answer == null)
				return;

			if (prj is BelbevikProject)
				(prj as BelbevikProject).RequestAllContent(answer, progress, numAttemps, priority);
			else
				answer(new ResultInfo(Result.Exception));
		}

		/// <summary>
		/// Gathers content types 0 to 6 plus AmazonLinksTable in slot 7. Slots 5 and 6 are kept
		/// only when the texture format flags select them and the content exists. Whenever one is
		/// kept, slot 3 is dropped. If every non-empty path of the remaining slots is local, the
		/// answer is Ok at once; otherwise the whole list is downloaded.
		/// </summary>
		public static void Prj4_RequestViewerScene(ralveto.Project prj, Action<ResultInfo> answer, ralveto.ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
		{
			if (answer == null)
				return;

			if (!prj.Prj4_IsExistViewerScene())
			{
				answer(new ResultInfo(Result.Exception, "viewer scene not exist"));
				return;
			}

			//viewer scene content
			ralveto.Project.IContent[] contents = new ralveto.Project.IContent[8];
			// Relies on ContentType values 0 to 6 being the first seven viewer content kinds.
			for (int cnt = 0; cnt < 7; cnt++)
				contents[cnt] = prj.GetContent((ralveto.db.ContentType)cnt);
			contents[7] = prj.GetContent(ralveto.db.ContentType.AmazonLinksTable);

			// On Windows both flags are true. Elsewhere only the native format's flag is. With
			// native format DDS, slot 6 is cleared; if slot 5 exists it is kept and slot 3 is
			// dropped, and if slot 5 is null slot 3 stays.
			bool isNativeTextureDDS = UnityHelper.Runtime == Runtime.Windows || UnityHelper.nativeTextureFormat == NativeTextureFormat.DDS;
			bool isNativeTextureETC = UnityHelper.Runtime == Runtime.Windows || UnityHelper.nativeTextureFormat == NativeTextureFormat.ETC;
			bool is_converted = true;
			if (isNativeTextureDDS)
			{
				if (contents[5] == null)
					isNativeTextureDDS = false;
				else
					is_converted = false;
			}
			else
				contents[5] = null;

			if (isNativeTextureETC)
			{
				if (contents[6] == null)
					isNativeTextureETC = false;
				else
					is_converted = false;
			}
			else
				contents[6] = null;

			if (!is_converted)
				contents[3] = null;

			// A single non-empty path missing locally is enough to need the download.
			bool hasAllFiles = true;
			for (int cnt = 0; cnt < contents.Length; cnt++)
			{
				ralveto.Project.IContent content = contents[cnt];
				if (content != null)
				{
					int cnt2 = content.Pathes();
					for (int cnt3 = 0; cnt3 < cnt2; cnt3++)
					{
						if (!content.IsLocalExistByIndex(cnt3) && !content.IsEmpty(cnt3))
						{
							hasAllFiles = false;
							break;
						}
					}
					if (!hasAllFiles)
						break;
				}
			}
			if (hasAllFiles)
			{
				// Answered synchronously here, while the download branch always queues its answer
				// on MainThreadActions.
				answer(ResultInfo.Ok);
			}
			else
			{
				if (prj is BelbevikProject)
				{
					List<ralveto.Project.RequestContentItem> list = new List<ralveto.Project.RequestContentItem>();
					long total_size = 0;
					for (int cnt = 0; cnt < contents.Length; cnt++)
					{
						ralveto.Project.IContent content = contents[cnt];
						if (content != null)
						{
							int cnt2 = content.Pathes();
							for (int cnt3 = 0; cnt3 < cnt2; cnt3++)
							{
								// The list takes every non-empty path that has a local path,
								// including files already present.
								if (content.IsEmpty(cnt3) || string.IsNullOrEmpty(content.FullLocalPathByIndex(cnt3)))
									continue;
								ralveto.Project.RequestContentItem item = new ralveto.Project.RequestContentItem();
								item.cloudPath = content.CloudPathByIndex(cnt3);
								item.localPath = content.FullLocalPathByIndex(cnt3);
								item.location = content.GetLocation(cnt3);
								if (item.location.cloud_size == 0)
									Log.Write("Achtung!! {0} : cloud_size is 0 [{1}]", content, content.LocalPathByIndex(cnt3));
								// Uses cloud_size and falls back to size when it is 0. Entries of
								// cloud_size 1000 and 0 with size 500 give a total of 1500.
								total_size += (item.location.cloud_size != 0) ? item.location.cloud_size : item.location.size;
								list.Add(item);
							}
						}
					}

					// Resets the shared byte counter to the expected download total before the
					// request starts.
					ScoreCounter.Init(total_size, SyncOperation.Update);
					// Relays transferred bytes as operation 0 against total_size, along with the
					// fraction and uid, to the caller's progress when one is given.
					ralveto.ProgressAsync progressUpdate = new ralveto.ProgressAsync((ralveto.ProgressAsyncInterface prs) =>
					{
						if (progress != null)
						{
							long p1, p2;
							prs.GetOperation(out p1, out p2);
							string uid;
							float ret = prs.Get(out uid);
							progress.setOperation(0, p1, total_size);
							progress.set(ret, uid);
						}
					} , false);

					if (progress != null)
						progress.AddCancelRequestListener(() =>  progressUpdate.CancelRequest());

					// Seeds the wrapper with operation 2 and zero bytes transferred out of
					// total_size.
					progressUpdate.setOperation(2, 0, total_size);
					(prj as BelbevikProject).RequestContent(list, (ResultInfo res) => { vim.MainThreadActions.Add(() => { answer(res); }); }, progressUpdate, numAttemps, priority);
				}
				else
					answer(new ResultInfo(Result.Exception));
			}
		}

		/// <summary>
		/// Forwards to the full overload with index 0 and the final flag false.
		/// </summary>
		public static void Prj4_RequestEditorCad(ralveto.Project.Cad cad, Action<ResultInfo> answer, ralveto.ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
		{
			Prj4_RequestEditorCad(cad, 0, answer, progress, numAttemps, priority, false);
		}
		/// <summary>
		/// Calls the full overload with the final flag true and an empty answer. It returns the
		/// second operation value that the call has recorded in pa by the time it returns.
		/// </summary>
		public static long Prj4_GetEditorCadSize(ralveto.Project.Cad cad)
		{
			var pa = new ralveto.ProgressAsyncBase(null, true);
			Prj4_RequestEditorCad(cad, 0, (ResultInfo res) => { }, pa, -1, 1, true);
			pa.GetOperation(out long t1, out long t2);
			return t2;
		}
	}
}
