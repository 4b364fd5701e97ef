/*
 * Keeps the project's cloud-compression and texture-optimization options as an editable model over
 * the project's editor scene settings JSON, and tracks unsaved edits. Construction loads the
 * values, sometimes through an asynchronous revision-control request. It also subscribes to the
 * project manager's editor-settings event, so changes made elsewhere reload the model, and a
 * static reference keeps only the newest model subscribed. Setters change private fields, set
 * IsChanged and raise OnModelWasChanged. ApplyChanges writes the fields back through Save and,
 * when the stored lightmap values differ, launches the editor with an async process the caller can
 * track. While the last-hope option is on, getters report forced values but the fields keep the
 * user's choices.
 */
using UnityEngine;
using LitJson;

using aux;

namespace project.settings
{
	public sealed class ProjectOptimizationModel : IProjectOptimizationModel
	{
		public ProjectOptimizationModel(ralveto.Project project)
		{
			this.project = project;
			// Only the most recently constructed model stays subscribed: the previous instance's
			// handler is removed before this one's is added.
			if (instance != null)
			{
				Singleton<ProjectManager>.Instance.Prj4_ChangedEditorSettings -= instance.dbChanged;
			}
			
			instance = this;
			Singleton<ProjectManager>.Instance.Prj4_ChangedEditorSettings += instance.dbChanged;
			Load();
		}
		
		/// <summary>
		/// This getter has a side effect. When the viewer holds the host database lock, it shows
		/// the project-locked error box before returning true, so each setter and ApplyChanges that
		/// checks it tells the user why a change was rejected.
		/// </summary>
		bool isBusyDB
		{
			get
			{
				if ((DorviLin.ViewerMaster.instance != null) && (DorviLin.ViewerMaster.instance.IsLockHostDB))
				{
					Singleton<MessageBoxWindow>.Instance.ShowError(UserText.ErrorProjectIsLocked);
					return true;
				}
				return false;
			}
		}

		CloudCompresionTypeEnum _cloudCompresionType = CloudCompresionTypeEnum.None;
		public CloudCompresionTypeEnum CloudCompresionType 
		{
			get 
			{
				// With last-hope optimization on, this reports Maximum but leaves the field
				// untouched, so turning the option off brings back the earlier choice. Save writes
				// the field, not this getter.
				return _lastHopeOptimization == LastHopeOptimizationEnum.On
					? CloudCompresionTypeEnum.Maximum
					: _cloudCompresionType;
			}
			set 
			{
				// The comparison uses the stored field, not the getter, and runs before isBusyDB,
				// so setting an unchanged value never shows the lock error.
				if (_cloudCompresionType == value)
				{
					return;
				}
				if (isBusyDB)
				{
					return;
				}
				
				_cloudCompresionType = value;
				FierOnModelWasChanged();
			}
		}
		
		public bool IsCloudCompresionGroupActive
		{
			get
			{
				// The compression choice is editable only for non-local projects and only while
				// last-hope optimization is off.
				return 
					LastHopeOptimization != LastHopeOptimizationEnum.On 
					&& !project.IsLocal;
			}
		}
		
		bool _shouldTexturesAreOptimizedForDesctop;
		public bool ShouldTexturesAreOptimizedForDesctop 
		{
			get 
			{
				// Forced to true while last-hope optimization is on; the field keeps the user's
				// own value. The two other texture getters follow the same rule.
				return _lastHopeOptimization == LastHopeOptimizationEnum.On
					? true
					: _shouldTexturesAreOptimizedForDesctop;
			}
			set {
				if (_shouldTexturesAreOptimizedForDesctop == value)
				{
					return;
				}
				if (isBusyDB)
				{
					return;
				}
				
				_shouldTexturesAreOptimizedForDesctop = value;
				FierOnModelWasChanged();
			}
		}
		
		bool _shouldTexturesAreOptimizedForIPad;
		public bool ShouldTexturesAreOptimizedForIPad 
		{
			get 
			{
				return _lastHopeOptimization == LastHopeOptimizationEnum.On
					? true
					: _shouldTexturesAreOptimizedForIPad;
			}
			set 
			{
				if (_shouldTexturesAreOptimizedForIPad == value)
				{
					return;
				}
				if (isBusyDB)
				{
					return;
				}
				
				_shouldTexturesAreOptimizedForIPad = value;
				FierOnModelWasChanged();
			}
		}
		
		bool _shouldTexturesArePurged;
		public bool ShouldTexturesArePurged 
		{
			get 
			{
				return _lastHopeOptimization == LastHopeOptimizationEnum.On
					? true
					: _shouldTexturesArePurged;
			}
			set 
			{
				if (_shouldTexturesArePurged == value)
				{
					return;
				}
				if (isBusyDB)
				{
					return;
				}
				
				_shouldTexturesArePurged = value;
				FierOnModelWasChanged();
			}
		}
		
		public bool IsTexturesGroupActive
		{
			get
			{
				// Texture options are locked whenever last-hope optimization is on, which matches
				// the forced true values their getters report.
				return (LastHopeOptimization != LastHopeOptimizationEnum.On);
			}
		}
		
		LastHopeOptimizationEnum _lastHopeOptimization = LastHopeOptimizationEnum.None;
		public LastHopeOptimizationEnum LastHopeOptimization 
		{
			get 
			{
				return _lastHopeOptimization;
			}
			set 
			{
				if (_lastHopeOptimization == value)
				{
					return;
				}
				if (isBusyDB)
				{
					return;
				}
				
				_lastHopeOptimization = value;
				FierOnModelWasChanged();
			}
		}
		
		public event System.Action OnModelWasChanged = delegate {};
		/// <summary>
		/// setChanged is false only for loads, so values read from the project notify listeners
		/// without marking the model dirty.
		/// </summary>
		void FierOnModelWasChanged(bool setChanged = true)
		{
			if (setChanged)
				IsChanged = true;
			OnModelWasChanged();
		}
		public bool IsChanged {get; private set;}
		/// <summary>
		/// Returns null when nothing is pending, when the database is locked, or when Save reports
		/// no stored difference. Otherwise it returns a process that the editor launch drives to
		/// completion.
		/// </summary>
		public threading.ralvetoAsyncProcess ApplyChanges()
		{
			if (!IsChanged)
				return null;
			
			// IsChanged is cleared and listeners are notified before the lock check, so a locked
			// database also leaves the model reported as unchanged.
			IsChanged = false;
			OnModelWasChanged();
			
			if (isBusyDB)
			{
				return null;
			}
			
			// Save's result counts only differences in lCompMethod, the texture flags and lhOpt.
			// Switching between Low and Standart rewrites only settings.compMethod, so that change
			// is stored but launches no editor.
			bool dbWasChanged = this.Save();
			
			if (dbWasChanged && DorviLin.ViewerMaster.instance != null)
			{
				// The process's Finish and Process methods are handed to the editor launch as its
				// callbacks.
				threading.ralvetoAsyncProcess process = new threading.ralvetoAsyncProcess();
				DorviLin.ViewerMaster.instance.LaunchEditorForApplyChanges(
					process.Finish, 
					process.Process);
				
				return process;
			}
			
			return null;
		}
		/// <summary>
		/// Rereads the values at once from the project's current JSON, dropping unsaved edits, and
		/// then clears the dirty flag.
		/// </summary>
		public void Revert()
		{
			EditorSceneSettingsLoaded();
			IsChanged = false;
			OnModelWasChanged();
		}

		void dbChanged()
		{
			// Reloads only for an opened project. Pending edits are dropped because IsChanged is
			// cleared before the load.
			if (project.IsOpened)
			{
				IsChanged = false;
				Load();
			}
		}

		/// <summary>
		/// Maps the stored JSON onto the fields. Missing JSON gives Standart compression with every
		/// flag off. Otherwise, settings.compMethod equal to Low gives Low. If not, an
		/// lm_settings.lCompMethod equal to the geo Low level gives Standart, and any other value
		/// gives Maximum. Example: compMethod Standart with a High lCompMethod reads as Maximum.
		/// </summary>
		void EditorSceneSettingsLoaded()
		{
			JsonData editorSceneSettings = project.Prj4_EditorSceneSettingsJson();
			if (editorSceneSettings == null)
			{
				_cloudCompresionType = CloudCompresionTypeEnum.Standart;
				_shouldTexturesAreOptimizedForDesctop = false;
				_shouldTexturesAreOptimizedForIPad = false;
				_shouldTexturesArePurged = false;
				_lastHopeOptimization = LastHopeOptimizationEnum.Off;
			}
			else
			{
				int settings_compMethod = (int)CloudCompresionTypeEnum.Standart;
				JsonData settings;
				if (editorSceneSettings.TryGetValue("settings", out settings))
				{
					if (!settings.TryGetValue("compMethod", out settings_compMethod))
					{
						settings_compMethod = (int)CloudCompresionTypeEnum.Standart;
					}
				}
				
				// Keys missing from lm_settings leave these defaults, so the flags read as false
				// and lCompMethod as 0.
				bool lm_settings_lhOpt = false;
				int lm_settings_lCompMethod = 0;
				bool lm_settings_TexOptDesktop = false;
				bool lm_settings_TexOptIpad = false;
				bool lm_settings_bPurgeTextures = false;
				JsonData lm_settings;
				if (editorSceneSettings.TryGetValue("lm_settings", out lm_settings))
				{
					lm_settings.TryGetValue("lhOpt", out lm_settings_lhOpt);
					lm_settings.TryGetValue("lCompMethod", out lm_settings_lCompMethod);
					lm_settings.TryGetValue("TexOptDesktop", out lm_settings_TexOptDesktop);
					lm_settings.TryGetValue("TexOptIpad", out lm_settings_TexOptIpad);
					lm_settings.TryGetValue("bPurgeTextures", out lm_settings_bPurgeTextures);
				}
				
				if (settings_compMethod == (int)CloudCompresionTypeEnum.Low)
				{
					_cloudCompresionType = CloudCompresionTypeEnum.Low;
				} 
				else
				{
					if (lm_settings_lCompMethod == (int)GeoSceneCompressionLevelEnum.Low)
					{
						_cloudCompresionType = CloudCompresionTypeEnum.Standart;
					}
					else
					{
						_cloudCompresionType = CloudCompresionTypeEnum.Maximum;
					}
				}
				
				_shouldTexturesAreOptimizedForDesctop = lm_settings_TexOptDesktop;
				_shouldTexturesAreOptimizedForIPad = lm_settings_TexOptIpad;
				_shouldTexturesArePurged = lm_settings_bPurgeTextures;
				_lastHopeOptimization = lm_settings_lhOpt == true
					? LastHopeOptimizationEnum.On
						: LastHopeOptimizationEnum.Off;
			}
		}

		/// <summary>
		/// With no editor scene settings content, the fields load at once. Otherwise the content at
		/// index 0 is requested first and the fields load in the callback, which does not look at
		/// the request result.
		/// </summary>
		void Load()
		{
			ralveto.Project.IContent content = 
				project.GetContent(ralveto.db.ContentType.EditorSceneSettings);
			if (content == null)
			{
				_load();
			}
			else
			{
				amazon.lib.RevisionControl.Prj4_RequestContentByIndex(content, 0, 
					delegate(amazon.lib.ResultInfo resinfo, string path) 
					{
						// Block from initializing when project was be changed
						if (project == LoadedProject.Instance)
						{
							_load();
						}
					});
			}
		}
		
		void _load()
		{
			EditorSceneSettingsLoaded();
			this.FierOnModelWasChanged(false);
		}

		/// <summary>
		/// Inverse of EditorSceneSettingsLoaded. It creates any missing JSON, settings or
		/// lm_settings object, reads the stored values for comparison and writes the model's fields
		/// back. It returns whether the lightmap values changed; any exception is logged and
		/// reported as no change.
		/// </summary>
		bool Save()
		{
			try
			{
				JsonData editorSceneSettings = project.Prj4_EditorSceneSettingsJson();
				if (editorSceneSettings == null)
				{
					editorSceneSettings = new JsonData();
				}
				
				int settings_compMethod = (int)CloudCompresionTypeEnum.Standart;
				JsonData settings;
				if (!editorSceneSettings.TryGetValue("settings", out settings))
				{
					settings = new JsonData();
					editorSceneSettings["settings"] = settings;
				}
				if (!settings.TryGetValue("compMethod", out settings_compMethod))
				{
					settings_compMethod = (int)CloudCompresionTypeEnum.Standart;
				}
				
				bool lm_settings_lhOpt = false;
				int lm_settings_lCompMethod = 0;
				bool lm_settings_TexOptDesktop = false;
				bool lm_settings_TexOptIpad = false;
				bool lm_settings_bPurgeTextures = false;
				JsonData lm_settings;
				if (!editorSceneSettings.TryGetValue("lm_settings", out lm_settings))
				{
					lm_settings = new JsonData();
					editorSceneSettings["lm_settings"] = lm_settings;
				}
				lm_settings.TryGetValue("lhOpt", out lm_settings_lhOpt);
				lm_settings.TryGetValue("lCompMethod", out lm_settings_lCompMethod);
				lm_settings.TryGetValue("TexOptDesktop", out lm_settings_TexOptDesktop);
				lm_settings.TryGetValue("TexOptIpad", out lm_settings_TexOptIpad);
				lm_settings.TryGetValue("bPurgeTextures", out lm_settings_bPurgeTextures);
				
				bool dbWasChanged = false;
				// Low stores compMethod Low with the geo Low level. Standart, and any other value,
				// store compMethod Standart with the geo Low level. Maximum stores compMethod
				// Standart with the geo High level. Reading each pair back through
				// EditorSceneSettingsLoaded gives the same enum value.
				switch (this._cloudCompresionType)
				{
				case CloudCompresionTypeEnum.Low:
					settings_compMethod = (int)CloudCompresionTypeEnum.Low;
					if (lm_settings_lCompMethod != (int)GeoSceneCompressionLevelEnum.Low)
					{
						dbWasChanged = true;
					}
					lm_settings_lCompMethod = (int)GeoSceneCompressionLevelEnum.Low;
					break;
				case CloudCompresionTypeEnum.Standart:
				default:
					settings_compMethod = (int)CloudCompresionTypeEnum.Standart;
					if (lm_settings_lCompMethod != (int)GeoSceneCompressionLevelEnum.Low)
					{
						dbWasChanged = true;
					}
					lm_settings_lCompMethod = (int)GeoSceneCompressionLevelEnum.Low;
					break;
				case CloudCompresionTypeEnum.Maximum:
					settings_compMethod = (int)CloudCompresionTypeEnum.Standart;
					if (lm_settings_lCompMethod != (int)GeoSceneCompressionLevelEnum.High)
					{
						dbWasChanged = true;
					}
					lm_settings_lCompMethod = (int)GeoSceneCompressionLevelEnum.High;
					break;
				}
				
				// The fields are saved rather than the forced getter values, so while last-hope
				// optimization is on the stored texture flags keep the user's choices.
				if (lm_settings_TexOptDesktop != _shouldTexturesAreOptimizedForDesctop)
				{
					dbWasChanged = true;
				}
				lm_settings_TexOptDesktop = _shouldTexturesAreOptimizedForDesctop;
				
				if (lm_settings_TexOptIpad != _shouldTexturesAreOptimizedForIPad)
				{
					dbWasChanged = true;
				}
				lm_settings_TexOptIpad = _shouldTexturesAreOptimizedForIPad;
				
				if (lm_settings_bPurgeTextures != _shouldTexturesArePurged)
				{
					dbWasChanged = true;
				}
				lm_settings_bPurgeTextures = _shouldTexturesArePurged;
				
				if(lm_settings_lhOpt != (_lastHopeOptimization == LastHopeOptimizationEnum.On))
				{
					dbWasChanged = true;
				}
				lm_settings_lhOpt = _lastHopeOptimization == LastHopeOptimizationEnum.On;
				
				settings["compMethod"] = settings_compMethod;
				
				lm_settings["lCompMethod"] = lm_settings_lCompMethod;
				lm_settings["TexOptDesktop"] = lm_settings_TexOptDesktop;
				lm_settings["TexOptIpad"] = lm_settings_TexOptIpad;
				lm_settings["bPurgeTextures"] = lm_settings_bPurgeTextures;
				lm_settings["lhOpt"] = lm_settings_lhOpt;
				
				// Every value is written through a single update of the whole JSON object, after
				// both nested objects are filled.
				project.Prj4_UpdateEditorSceneSettingsJson(editorSceneSettings);
				
				return dbWasChanged;
			}
			catch (System.Exception e)
			{
				Debug.LogException(e);
				return false;
			}
		}

		readonly ralveto.Project project;

		/// <summary>
		/// Holds the newest constructed model; it is used only to move the editor-settings
		/// subscription away from the previous instance.
		/// </summary>
		static ProjectOptimizationModel instance;
	}
}
