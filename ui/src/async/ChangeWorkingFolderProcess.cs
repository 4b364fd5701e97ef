/*
 * Moves the application's working folder to a new location as a yielding routine. It first checks
 * the destination: not empty, a valid full path, not a drive root, neither equal to nor nested
 * inside or around the current folder, empty if it exists, and at most 120 characters after a
 * possible UNC substitution. It then unloads the project, waits for the uploader to stop, disables
 * connections and copies the current folder on a thread-pool worker, polling the ProgressAsync
 * flags the worker sets. On success it stores the new folder, keeps the old one in PlayerPrefs,
 * sends rpcOnExitServiceAndStartViewer and quits; Result is shared between the worker and the
 * routine.
 */
namespace async
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.IO;
	using System.Threading;
	using amazon.lib;
	using application.logic;
	using aux;
	using services;
	using UnityEngine;
	using ui.common;
	using ui.screens;
	using ralveto;
	using ralveto.db;
	using vim;
	using static vim.Marker;

	internal sealed class ChangeWorkingFolderProcess : RoutineProcess
	{
		public ChangeWorkingFolderProcess(String destinationFolder)
		{
			toFolder = destinationFolder;
			OperationName = aux.UserText.ChangeWorkingFolder;
			Information = aux.UserText.progressBarPrepare;
		}

		/// <summary>
		/// Starts as the caller's text and is replaced by its full path, then by its UNC form when
		/// the viewer returns one, so later steps see the normalized destination.
		/// </summary>
		public String toFolder { get; private set; }

		/// <summary>
		/// Created anew by DirectoryCopy; the worker sets TaskEnded, the routine polls it, and
		/// BreakSynchronization cancels and clears it.
		/// </summary>
		private ProgressAsync asyncAction;

		protected override IEnumerable<float> ProcessRoutine()
		{
			Debug.LogFormat("ChangeWorkingFolder, start {0}", toFolder);

			if (String.IsNullOrEmpty(toFolder))
			{
				aux.Trace.Error(aux.UserText.PathNotValid);
				yield break;
			}

			if (DorviLin.ServiceClient.Singleton == null || DorviLin.ServiceClient.Singleton.IsConnected == false)
			{
				aux.Trace.Error(aux.UserText.DorviLinNotActive);
				yield break;
			}

			String curFolder;
			try
			{
				// GetFullPath throws on malformed paths, which is reported as PathNotValid instead
				// of ending the routine with an exception.
				curFolder = Path.GetFullPath(ralveto.Utils.GlobalConfig.WorkingFolder);
				toFolder = Path.GetFullPath(toFolder);
			}
			catch (Exception ex)
			{
				Debug.LogError(ex.ToString());
				aux.Trace.Error(aux.UserText.PathNotValid);
				yield break;
			}

			// For "D:\" IndexOf gives 1, and 1 + 2 equals the length 3, so the path is a bare
			// drive root; "D:\data" has length 7 and passes.
			int iRoot = toFolder.IndexOf(":\\");
			if (iRoot + 2 == toFolder.Length)
			{
				aux.Trace.Error(aux.UserText.PathIsRoot);
				yield break;
			}

			{ // check inclusion of the curFolder and $toFolder$
				// Both paths are lowercased so that the equality and prefix checks ignore case.
				string curFolderLC = curFolder.ToLowerInvariant();
				string destFolderLC = toFolder.ToLowerInvariant();
				if (String.Equals(curFolderLC, destFolderLC))
				{
					aux.Trace.Error(aux.UserText.PathIncludePreviousPath);
					yield break;
				}
				// A shared prefix alone is allowed: "c:\work" and "c:\work2" leave the remainder
				// "2", which has no backslash. "c:\work\sub" leaves "\sub", so one folder contains
				// the other and the move is refused.
				if (curFolderLC.StartsWith(destFolderLC) || destFolderLC.StartsWith(curFolderLC))
				{
					int curLen = curFolderLC.Length;
					int destLen = destFolderLC.Length;
					bool bslashExists = false;
					if (curLen > destLen)
					{
						string endPathPart = curFolderLC.Substring(destLen);
						bslashExists = endPathPart.Contains("\\");
					}
					else
					{
						string endPathPart = destFolderLC.Substring(curLen);
						bslashExists = endPathPart.Contains("\\");
					}

					if (bslashExists)
					{
						aux.Trace.Error(aux.UserText.PathIncludePreviousPath);
						yield break;
					}
				}
			} // end check inclusion of the curFolder and $toFolder$

			try
			{
				// A missing destination passes; an existing one must have no files and no
				// subfolders.
				if (Directory.Exists(toFolder))
				{
					String[] files = Directory.GetFiles(toFolder);
					String[] dirs = Directory.GetDirectories(toFolder);
					if ((files != null && files.Length > 0) || (dirs != null && dirs.Length > 0))
					{
						aux.Trace.Error(aux.UserText.PathNotEmpty);
						yield break;
					}
				}
			}
			catch (Exception ex)
			{
				Debug.LogError(ex.ToString());
				aux.Trace.Error(aux.UserText.PathNotValid);
				yield break;
			}
			// check pathes

			bool isDone = false;
			bool isUnc = false;
			String uncPath = null;
			// The answer sets isDone in every case so the wait loop below ends; only an answer
			// starting with two backslashes replaces the destination.
			Action<String> answer = (String unc) =>
			{
				if (String.IsNullOrEmpty(unc) == false && unc.StartsWith(@"\\"))
				{
					uncPath = unc;
					isUnc = true;
				}
				isDone = true;
			};
			// check toFolder; may return its UNC path
			DorviLin.ViewerMaster.instance.ValidateUNC(toFolder, answer);
			while (isDone == false)
				yield return 0f; // wait
			if (isUnc == true)
				toFolder = uncPath;
			// check toFolder; may return its UNC path

			// check MAX_DIRECTORY_NAME_WITH_TRAILING_BACKSLASH
			{
				// Measured after the UNC substitution, so the limit applies to the path that is
				// finally stored.
				int len = toFolder.Length;
				if (len > 120)
				{
					aux.Trace.Error(aux.UserText.PathVeryLong);
					yield break;
				}
			}

			// unload project
			LoadedProject.Instance = null;
			isDone = false;
			DorviLin.ViewerMaster.instance.RequestUploaderStop(() => { isDone = true; });
			while (isDone == false) // wait for stoping uploader
				yield return 0f; // wait

			Thread.Sleep(100);
			// This check comes before connections are disabled, so aborting here leaves them
			// enabled.
			if (DorviLin.ViewerMaster.instance.IsNotExistOtherApps() == false)
			{
				aux.Trace.Error(aux.UserText.EvvirelComponetsActive);
				yield break;
			}
			// rpcOnEnableConnect(false)
			DorviLin.ViewerMaster.instance.appShare.rpc.action("rpcOnEnableConnect", DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg { asBool = new DorviLin.MsgArgBool { val = false } }), DorviLin.ViewerMaster.instance.appShare);

			// Start folder copy
			DirectoryCopy(curFolder, toFolder);
			while (!asyncAction.TaskEnded)
			{
				String info = aux.UserText.GetLocalizedString("copying");
				Information = String.Format("{0}{1}", info, ProgressIndicatorController.Dots);
				yield return asyncAction.Get();
			}

			if (Result.IsOk == false)
			{
				// The copy failed, so the connections disabled above are enabled again.
				DorviLin.ViewerMaster.instance.appShare.rpc.action("rpcOnEnableConnect", DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg { asBool = new DorviLin.MsgArgBool { val = true } }), DorviLin.ViewerMaster.instance.appShare);
				// A user cancellation ends the routine without an error message.
				if (Result.res != amazon.lib.Result.CancelledByUser)
				{
					// Braces are doubled, which escapes them if the text is later used as a
					// composite format string.
					String infoError = Result.info.Replace("{", "{{").Replace("}", "}}");
					String message = NetworkHelper.ToMessage(Result.res, infoError);
					if (!String.IsNullOrEmpty(amazon.lib.RevisionControl.StackTrace))
						Debug.LogErrorFormat("ChangeWorkingFolder. Error: {0}, stack trace:\n{1}", message, amazon.lib.RevisionControl.StackTrace);
					else
						Debug.LogErrorFormat("ChangeWorkingFolder. Error: {0}", Result);

					aux.Trace.Error(message);
				}
				yield break;
			}
			// End folder copy

			ralveto.Utils.GlobalConfig.SetWindowsWorkingFolder(toFolder);
			PlayerPrefs.SetString("PrevWorkingFolder", curFolder);
			PlayerPrefs.Save();
			DorviLin.ViewerMaster.instance.appShare.rpc.action("rpcOnExitServiceAndStartViewer", null, DorviLin.ViewerMaster.instance.appShare);
			Application.Quit();
		}

		/// <summary>
		/// Does nothing without a task, cancels only a task still running, and always drops the
		/// reference.
		/// </summary>
		private void BreakSynchronization()
		{
			if (asyncAction == null)
				return;

			if (!asyncAction.TaskEnded)
				asyncAction.CancelRequest();

			asyncAction = null;
		}

		private void DirectoryCopy(String sourceDirName, String destDirName)
		{
			// The worker assigns Result before setting TaskEnded, so the polling routine reads a
			// finished Result; an exception becomes an Error result so that TaskEnded is still set
			// and the wait loop ends.
			asyncAction = new ProgressAsync(null, false);
			WaitCallback callback = delegate (object _state)
			{
				try
				{
					Result = ralveto.Utils.DirectoryCopy(sourceDirName, destDirName, true, asyncAction);
				}
				catch (Exception ex)
				{
					Debug.LogException(ex);
					Result = new ResultInfo(amazon.lib.Result.Error, null, null);
				}
				asyncAction.TaskEnded = true;
			};
			ThreadPool.QueueUserWorkItem(callback);
		}

		/// <summary>
		/// Whatever the outcome, the application state returns to the projects gallery screen.
		/// </summary>
		protected override void Finalizer()
		{
			Debug.Log("ChangeWorkingFolder, OnFinal: " + Result);
			aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.PROJECTS_GALLERY_SCREEN;
		}

		protected override void ApplyUserDecision(MessageBoxWindow.UserDecisionEnum decision)
		{
			Debug.LogFormat("ChangeWorkingFolder, OnErrorHandler decision: {0}, Result: {1}", decision, Result);

			// A user break of a run that has not failed cancels the copy and re-enables the
			// connections; a failed copy re-enables them itself, and a successful run ends the application.
			if (Result.IsOk)
			{
				BreakSynchronization();
				DorviLin.ViewerMaster.instance.appShare.rpc.action("rpcOnEnableConnect",
						DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg { asBool = new DorviLin.MsgArgBool { val = true } }),
						DorviLin.ViewerMaster.instance.appShare);
			}
			// Resumes the process after the decision has been applied.
			Continue();
		}
	} // class ChangeWorkingFolderProcess

} // namespace async
