/*
 * Opens a native file-selection dialog limited to one of three fixed filter sets and passes the
 * chosen paths back to the caller. Each BeginInvoke overload first copies the chosen set into
 * currentFilters, which the dialog call then reads, so every call overwrites that shared field.
 * The list overload reports all paths in one callback. The string overload stores its callback in
 * onFinishAction and reports the paths one at a time through onFinishSelection. A successful pick
 * is remembered under a fixed key through FileManager, and exceptions from the caller's callback
 * are logged, not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using FileSystem;
using aux;

using UnityEngine;

public class AttachPictureWindow : MonoBehaviour 
{
	public static AttachPictureWindow Instance { get { return aux.Singleton<AttachPictureWindow>.Instance; } }
	/// <summary>
	/// Key under which FileManager stores the last chosen path; both selection paths write to it.
	/// </summary>
	private const string attachmentPictureLastPathKey = "attachmentPictureLastPathKey";

    public enum FilterMode
    {
        PICTURE,
        PICTURE_AND_PDF,
        PDF_AND_DWF
    }

    /// <summary>
    /// Starts as a no-op so onFinishSelection can call it even before the single-path BeginInvoke
    /// has assigned a callback.
    /// </summary>
    private Action<bool, string> onFinishAction = (a, b) => { };
	
	/// <summary>
	/// Each entry maps a dialog label to semicolon-separated patterns; the first entry combines the
	/// others.
	/// </summary>
	private Dictionary<string, string> filterFiles = new Dictionary<string, string>()
	{
		{"All (*.png, *.jpg, *.pdf)", "*.png;*.jpg;*.pdf"},
        { "Image Files(*.png)", "*.png" },
        { "Image Files(*.jpg)", "*.jpg" },
        { "pdf", "*.pdf" }
	};
	
	private Dictionary<string, string> filterPics = new Dictionary<string, string>()
    {
        { "All (*.png, *.jpg)", "*.png;*.jpg" },
		{ "Image Files(*.png)", "*.png" },
		{ "Image Files(*.jpg)", "*.jpg" }
	};

    private Dictionary<string, string> filterPdfsAndDWFs = new Dictionary<string, string>()
    {
        { "All (*.pdf, *.dwfx)", "*.pdf;*.dwfx" },
        { "pdf", "*.pdf" },
        { "DWF", "*.dwfx" }
    };

    /// <summary>
    /// A FilterMode outside the switch cases leaves the previous set in place, or the empty initial
    /// one.
    /// </summary>
    private Dictionary<string, string> currentFilters = new Dictionary<string, string>();

	public void BeginInvoke(Action<bool, List<string>> onFinish, FilterMode filtermode, bool allowMultiSelect = true)
    {
        switch (filtermode)
        {
            case FilterMode.PICTURE:
                currentFilters = filterPics;
                break;
            case FilterMode.PICTURE_AND_PDF:
                currentFilters = filterFiles;
                break;
            case FilterMode.PDF_AND_DWF:
                currentFilters = filterPdfsAndDWFs;
                break;
        }

        Action<bool, string[]> onFinishDialog = (state, filePaths) =>
        {
            // A null array is treated like an empty selection, so it falls through to the failure
            // branch below.
            if (filePaths == null)
            {
                filePaths = new string[] { };
            }

            List<string> paths = filePaths.ToList();
            Debug.LogWarning("success: " + state + " paths: " + TypeHelper.FormString(paths));

            // Success needs both a true state and at least one path; a true state with an empty
            // array still reports false.
            if (state && paths.Any())
            {
                // Only the first path is remembered, even when several were chosen.
                FileManager.SetLastPathForKey(attachmentPictureLastPathKey, paths.First());
                try
                {
                    onFinish(true, paths);
                }
                catch (Exception e)
                {
                    DebugConsole.LogError("{0}", e);
                }
            }
            else
            {
                // On failure the caller always gets a new empty list, never null.
                onFinish(false, new List<string>());
            }
        };

        NativeDialogs.OpenSelectFileDialog(onFinishDialog, currentFilters, allowMultiSelect);
    }

    /// <summary>
    /// The callback is stored in onFinishAction and called once for each selected file, so picking
    /// three files calls it three times.
    /// </summary>
    public void BeginInvoke(Action<bool, string> onFinish, FilterMode filtermode)
	{
        switch (filtermode)
        {
            case FilterMode.PICTURE:
                currentFilters = filterPics;
                break;
            case FilterMode.PICTURE_AND_PDF:
                currentFilters = filterFiles;
                break;
            case FilterMode.PDF_AND_DWF:
                currentFilters = filterPdfsAndDWFs;
                break;
        }

		onFinishAction = onFinish;
		
        OpenStandaloneAttachPictureWindow();
	}
	
	private void OpenStandaloneAttachPictureWindow()
    {
        Action<bool, string[]> onFinishFileDialog = (state, filePaths) =>
            {
                // A cancelled dialog returns without calling onFinishAction.
                if (!state)
                {
                    return;
                }

                foreach (string path in filePaths)
                {
                    // Each path is wrapped as a successful result so onFinishSelection handles it
                    // like a single pick.
                    FileManager.Result result = new FileManager.Result() { Ok = state, FullPath = path };

                    onFinishSelection(result);
                }
            };

        NativeDialogs.OpenSelectFileDialog(onFinishFileDialog, currentFilters, true);   
	}
	
	private void onFinishSelection(FileManager.Result result)
	{
		if (result.Ok)
		{
		    // Each reported path overwrites the remembered one, so after a multi-file pick the
		    // last path is the one kept.
		    FileManager.SetLastPathForKey(attachmentPictureLastPathKey, result.FullPath);
			try
			{
				onFinishAction(true, result.FullPath);
			}
			catch (Exception e)
			{
				DebugConsole.LogError("{0}", e);
			}			
		}
		else 
		{
			onFinishAction(false, null);
		}
	}
}
