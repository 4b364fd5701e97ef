/*
 * Holds the editable visual settings of one project, read from and written back to its
 * editor-scene settings JSON. Each setting keeps a working value and a baseline (the field ending
 * in 0) that each parse captures. Setters compare working values against the baselines to
 * recompute IsChanged and whether baking is needed, then raise OnModelWasChanged. When the
 * editor-scene content is not local, it is requested and parsed in a callback that raises the
 * event. Only the newest instance listens for editor-settings changes from the project manager,
 * which reload the values and drop pending edits.
 */
using System;
using System.Globalization;
using System.IO;
using aux;
using ralveto;
using ralveto.db;
using vim;
using LitJson;
using amazon.lib;
using threading;

namespace project.settings
{
	public sealed class VisualTabModelImpl : IVisualTabModel
	{
		private ralveto.Project proj;
		/// <summary>
		/// Most recently constructed instance. The constructor moves the dbChanged subscription to
		/// the new model, so earlier models stop reloading.
		/// </summary>
		private static VisualTabModelImpl instance;

		public VisualTabModelImpl(ralveto.Project proj)
		{
			this.proj = proj;
			if (instance != null) {
				Singleton<ProjectManager>.Instance.Prj4_ChangedEditorSettings -= 
					instance.dbChanged;
			}
			instance = this;
			Singleton<ProjectManager>.Instance.Prj4_ChangedEditorSettings += 
				instance.dbChanged;
			// Load may complete later in a download callback, so a new model can hold default
			// values until OnModelWasChanged fires.
			Load();
		}

		/// <summary>
		/// Reads two sections. The settings section holds the watermark path, which is kept only
		/// when watermarkEnabled is present and true. The lm_settings section holds the sketch and
		/// shadow options. A missing settings section leaves the path as it was. At the end every
		/// working value is copied to its baseline, so change detection starts from what was just
		/// read.
		/// </summary>
		private void EditorSceneSettingsLoaded()
		{
			var data = proj.Prj4_EditorSceneSettingsJson();
			if (data == null) return;
			JsonData datasettings;
			if (data.TryGetValue("settings", out datasettings))
			{   bool watermarkEnabled;
			    if (datasettings.TryGetValue("watermarkEnabled", out watermarkEnabled) && watermarkEnabled != false)
			    {
			        datasettings.TryGetValue("watermarkPath", out _waterMarkPath);
			    }
			    else
			    {
			        _waterMarkPath = null;
			    }
			}
			JsonData datasketchmode;
			if (data.TryGetValue( "lm_settings", out datasketchmode))
			{
				datasketchmode.TryGetValue( "bSketchMode", out _isSketchModeActive);
				string hexnumber;
				if (datasketchmode.TryGetValue( "SketchColor", out hexnumber))
				{
					//#011637
					hexnumber = hexnumber.Trim();
					if (hexnumber[0] == '#')
					{
						hexnumber = hexnumber.Substring(1);
					}
					int.TryParse(hexnumber, NumberStyles.HexNumber, null, out _sketchModeColor );
				}
				bool thickLine;
				datasketchmode.TryGetValue( "bSketchThickLine", out thickLine);
				// Only a thick flag is stored, so the width is either Thick or
				// LineWidthEnum.Thing.
				_lineWidth = thickLine ? LineWidthEnum.Thick : LineWidthEnum.Thing;
				datasketchmode.TryGetValue( "bRetainBackground", out _doesRetainBackground);
				datasketchmode.TryGetValue( "isRealtimeShadows", out _areShadowsActive);
			}

			_waterMarkPath0 = _waterMarkPath;
			_isSketchModeActive0 = _isSketchModeActive;
			_sketchModeColor0 = _sketchModeColor;
			_lineWidth0 = _lineWidth;
			_doesRetainBackground0 = _doesRetainBackground;
			_areShadowsActive0 = _areShadowsActive;
		}

		/// <summary>
		/// If the content is already local, it is parsed at once, and the event is raised only when
		/// fire is set. Otherwise it is requested, and the callback parses and fires only on
		/// success and only if this model's project is still the loaded one. A null content leaves
		/// all values unchanged.
		/// </summary>
		private void Load(bool fire = false)
		{
			var content = proj.GetContent(ContentType.editorscene);
			if (content == null) return;
			if (content.IsLocalExistByIndex(0, null))
			{
				EditorSceneSettingsLoaded();
				if (fire) FierOnModelWasChanged();
			}
			else
			{
				amazon.lib.RevisionControl.Prj4_RequestContentByIndex(content, 0, delegate(ResultInfo resinfo, string path)
				{
					if (resinfo.IsSucceeded && proj == LoadedProject.Instance)
					{
						EditorSceneSettingsLoaded();
						FierOnModelWasChanged();
					}
				});
			}
		}

		/// <summary>
		/// Drops pending edits and reloads with notification, but only while the project is open.
		/// </summary>
		private void dbChanged()
		{
			if (proj.IsOpened)
			{
				IsChanged = false;
				IsChangedBakingRequired = false;
				Load(fire: true);
			}
		}

		/// <summary>
		/// Reading this has a side effect: whenever the host database is locked, an error box is
		/// shown, so a setter that hits the lock both rejects the edit and tells the user.
		/// </summary>
		private bool isBusyDB
		{
			get
			{
				if (DorviLin.ViewerMaster.instance != null
				    && DorviLin.ViewerMaster.instance.IsLockHostDB)
				{
					Singleton<MessageBoxWindow>.Instance.ShowError(
						UserText.ErrorProjectIsLocked);
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Paths that match ignoring case, including both null, count as equal. Otherwise both
		/// files must exist and hash alike, so a missing file or a hashing exception counts as
		/// different.
		/// </summary>
		private bool WaterMarkFilesEquals()
		{
			if (String.Compare(_waterMarkPath, _waterMarkPath0, true) == 0) {
					return true;
			}
			if (!File.Exists(_waterMarkPath0)
			    || !File.Exists(_waterMarkPath)) {
				return false;
			}
			try
			{
				var hash0 = vim.Hash.file(0UL, _waterMarkPath0, -1);
				var hash1 = vim.Hash.file(0UL, _waterMarkPath, -1);
				return hash0 == hash1;
			}
			catch (Exception) {}
			return false;
		}

		/// <summary>
		/// Baking is needed when the watermark differs or sketch mode is toggled, or when sketch
		/// mode is on and its color, width or retain-background value changed. For example,
		/// changing the color while sketch mode is off needs no baking. Shadows never take part.
		/// </summary>
		private bool SomethingBakingChanges
		{
			get
			{
				return (!WaterMarkFilesEquals() ||
				        _isSketchModeActive != _isSketchModeActive0 ||
				        (_isSketchModeActive &&
				         (_sketchModeColor != _sketchModeColor0 ||
				          _lineWidth != _lineWidth0 ||
				          _doesRetainBackground != _doesRetainBackground0)));
			}
		}
		private bool SomethingChanges
		{
			get
			{
				return (SomethingBakingChanges) ||
				       (_areShadowsActive != _areShadowsActive0);
			}
		}

		#region IVisualTabModel
		private string _waterMarkPath;
		private string _waterMarkPath0;
		/// <summary>
		/// True while a download started by the WatermarkFilePath getter is pending; the setter
		/// ignores new paths until the callback clears it.
		/// </summary>
		private bool requestWatermark;

		/// <summary>
		/// Returns a path only when the file exists locally. For a stored path whose file is
		/// missing, the getter requests the watermark content and returns null, and each such read
		/// starts another request. The callback forgets the path on failure and raises the change
		/// event so readers call the getter again.
		/// </summary>
		public String WatermarkFilePath
		{
			get
			{
				if (String.IsNullOrEmpty(_waterMarkPath)) return null;
				if (File.Exists(_waterMarkPath)) {
					return _waterMarkPath;
				}
				var content = proj.GetContent(ContentType.watermarkimage);
				if (content != null)
				{
					requestWatermark = true;
					amazon.lib.RevisionControl.Prj4_RequestContentByIndex(content, 0, delegate(ResultInfo resinfo, string path)
					{
						requestWatermark = false;
						if (proj == LoadedProject.Instance)
						{
							if (!resinfo.IsSucceeded)
							{
								_waterMarkPath = null;
							}
							FierOnModelWasChanged();
						}
					});
				}
				return null;
			}
			set
			{
				// Paths are compared ignoring case, so changing only the letter case is not an
				// edit.
				if (String.Compare(_waterMarkPath, value, true) == 0) {
					return;
				}
				if (requestWatermark) return;
				
				_waterMarkPath = value;
				IsChanged = SomethingChanges;
				IsChangedBakingRequired = SomethingBakingChanges;
				FierOnModelWasChanged();
			}
		}

		private bool _isSketchModeActive;
		private bool _isSketchModeActive0;

		public Boolean IsSketchModeActive
		{
			get { return _isSketchModeActive; }
			// Like the other setters: an equal value is a no-op, an edit is rejected while the
			// database is locked, and otherwise the value is stored, both change flags are
			// recomputed and the event is raised.
			set {
				if (_isSketchModeActive == value) {
					return;
 				}
				if (isBusyDB) return;
				_isSketchModeActive = value;
				IsChanged = SomethingChanges;
				IsChangedBakingRequired = SomethingBakingChanges;
				FierOnModelWasChanged();
			}
		}

		/// <summary>
		/// ApplyChanges writes this as "#" plus at least six uppercase hex digits; for example, 255
		/// becomes "#0000FF". The loader parses that form back.
		/// </summary>
		private int _sketchModeColor;
		private int _sketchModeColor0;
		public Int32 SketchModeColor
		{
			get { return _sketchModeColor; }
			set
			{
				if (_sketchModeColor == value) {
					return;
 				}
				if (isBusyDB) return;
				_sketchModeColor = value;
				IsChanged = SomethingChanges;
				IsChangedBakingRequired = SomethingBakingChanges;
				FierOnModelWasChanged();
			}
		}

		private LineWidthEnum _lineWidth;
		private LineWidthEnum _lineWidth0;
		public LineWidthEnum SketchModeLineWidth
		{
			get { return _lineWidth; }
			set {
				if (_lineWidth == value) {
					return;
				}
				if (isBusyDB) return;
				_lineWidth = value;
				IsChanged = SomethingChanges;
				IsChangedBakingRequired = SomethingBakingChanges;
				FierOnModelWasChanged();
			}
		}

		private bool _doesRetainBackground;
		private bool _doesRetainBackground0;

		public Boolean DoesRetainBackground
		{
			get { return _doesRetainBackground; }
			set {
				if (_doesRetainBackground == value) {
					return;
				}
				if (isBusyDB) return;
				_doesRetainBackground = value;
				IsChanged = SomethingChanges;
				IsChangedBakingRequired = SomethingBakingChanges;
				FierOnModelWasChanged();
			}
		}

		private bool _areShadowsActive;
		private bool _areShadowsActive0;
		public bool AreShadowsActive
		{
			get { return _areShadowsActive; }
			set
			{
				if (_areShadowsActive == value) {
					return;
 				}
 				if (isBusyDB) return;
 				_areShadowsActive = value;
 				IsChanged = SomethingChanges;
 				FierOnModelWasChanged();
			}
		}

		#endregion

		#region IAVTabModel
		private event Action modelWasChanged;
		private void FierOnModelWasChanged()
		{
			if (modelWasChanged != null) modelWasChanged();
		}

		public event Action OnModelWasChanged
		{
			add { modelWasChanged += value; }
			remove { modelWasChanged -= value; }
		}
		private bool _isChanged;
		public bool IsChanged
		{
			get { return _isChanged; }
			private set
			{
				if (_isChanged == value) {
					return;
				}
				_isChanged = value;
			}
		}

		/// <summary>
		/// Read by ApplyChanges to decide whether to start baking, and cleared together with
		/// IsChanged there and in dbChanged.
		/// </summary>
		private bool IsChangedBakingRequired { get; set; }

		/// <summary>
		/// Returns null when nothing changed, when the database is locked, when no baking is
		/// needed, or on an exception. Otherwise it returns a process that the editor launch
		/// finishes. The existing JSON is reused, so keys other than the written ones survive. The
		/// change flags are cleared before the save call, so if the save throws, the model reports
		/// no pending changes.
		/// </summary>
		public ralvetoAsyncProcess ApplyChanges()
		{
			if (!IsChanged) return null;
			if (isBusyDB) return null;
			try
			{
				var projectdata = proj.Prj4_EditorSceneSettingsJson()
				                  ?? new JsonData();
				JsonData lmsettings;
				if (!projectdata.TryGetValue("settings", out lmsettings))
				{
					lmsettings = new JsonData();
				}
				// The flag is derived from the path, so an empty path makes the next load treat
				// the watermark as absent.
				lmsettings["watermarkEnabled"] = !string.IsNullOrEmpty(_waterMarkPath);
				lmsettings["watermarkPath"] = _waterMarkPath;
				
				projectdata["settings"] = lmsettings;
				
				JsonData json;
				if (!projectdata.TryGetValue("lm_settings", out json)) json = new JsonData();
				json["bSketchMode"] = _isSketchModeActive;
				var hexstring = "#" + _sketchModeColor.ToString("X06");
				json["SketchColor"] = hexstring;
				json["bSketchThickLine"] = _lineWidth == LineWidthEnum.Thick;
				json["bRetainBackground"] = _doesRetainBackground;
				json["isRealtimeShadows"] = _areShadowsActive;
				projectdata["lm_settings"] = json;
				
				var needBaking = IsChangedBakingRequired;
				IsChanged = false;
				IsChangedBakingRequired = false;
				proj.Prj4_UpdateEditorSceneSettingsJson(projectdata);
				ralvetoAsyncProcess process = null;
				if (Scene.vimRoot != null)
				{
					// Shadows take effect on the live scene at once, whether or not baking
					// follows; the scene stores a preference to disable them, hence the negation.
					Scene.vimRoot.PreferDisabledRealtimeShadows = !_areShadowsActive;
				}
				if (needBaking)
				{
					process = new ralvetoAsyncProcess();
					DorviLin.ViewerMaster.instance.LaunchEditorForApplyChanges(process.Finish, 
						process.Process);
				}

				return process;
			}
			catch (Exception e)
			{
				UnityEngine.Debug.LogException(e);
				return null;
			}
		}

		/// <summary>
		/// Reloads values and baselines from the project, then clears IsChanged and notifies. When
		/// the content is not local, the reload completes later in the download callback.
		/// </summary>
		public void Revert()
		{
			Load();
			IsChanged = false;
			FierOnModelWasChanged();
		}
		#endregion
	}
}
