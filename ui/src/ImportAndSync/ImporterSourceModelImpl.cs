/*
 * Exposes the local import settings of one project CAD entry to the import UI. Getters read
 * Cad.import_local and report false or None unless the user may edit the entry and export
 * parameters exist. Each setter first refuses while the host database is locked, logging an error.
 * Otherwise it writes only a changed value, persists it through Cad.ImportLocalUpdate and raises
 * OnModelWasChanged. A schedule model over this same instance is created on first request, and
 * Clean drops the subscribers and the CAD reference.
 */
using System;
using ralveto;
using aux;

using DorviLin;

namespace ImportAndSync {
	public class ImporterSourceModelImpl : IImporterSourceModel 
	{		
		private Project.Cad cad;
		
		private IScheduleModel _scheduleModel;
		
		#region OnModelWasChanged	
        private event System.Action OnModelWasChangedEvent;
		public event Action OnModelWasChanged {
			add { OnModelWasChangedEvent += value; }
			remove { OnModelWasChangedEvent -= value; }
		}
		#endregion
        
        public ImporterSourceModelImpl(Project.Cad cad) 
		{
			this.cad = cad;
		}
                
        public Project.Cad Cad 
		{
			get {
				return cad;
			}
		}
        
        private vim.ImportLocalLocation import 
        {
			get {
				return Cad.import_local;
			}
		}
		
		/// <summary>
		/// Reading this property has a side effect: it logs ErrorProjectIsLocked every time the
		/// lock is on.
		/// </summary>
		private bool isBusyDB 
		{
			get {
				if(ViewerMaster.instance != null && ViewerMaster.instance.IsLockHostDB) 
				{
					Trace.Error(UserText.ErrorProjectIsLocked);
					return true;
				}
				return false;
			}
		}		
		
		public string SourceFilePath 
		{
			get { return import.cad_file_path; }
		}
		
		/// <summary>
		/// Returns an empty string when Cad is null, for example after Clean.
		/// </summary>
		public string Id 
		{
			get { return Cad == null ? string.Empty : Cad.UUID; }
		}		
		
		public ImporterIdEnum ImporterId 
		{
			get {
				// Both Navis ids map to NavisWork, and unknown host apps or non-editable sources
				// give None.
				if(!IsEditable) return ImporterIdEnum.None;
				switch((vim.HostApp.Id)import.cad_host_app_id) 
				{
				case vim.HostApp.Id.EIdRevit:
					return ImporterIdEnum.Revit;
				case vim.HostApp.Id.EIdAutocad:
					return ImporterIdEnum.Autocad;
				case vim.HostApp.Id.EIdNavis:
				case vim.HostApp.Id.EIdNavisWorks:
					return ImporterIdEnum.NavisWork;
				case vim.HostApp.Id.EIdArchiCAD:
					return ImporterIdEnum.Archicad;
				case vim.HostApp.Id.EIdSketchUp:
					return ImporterIdEnum.SketchUp;
				case vim.HostApp.Id.EIdFBX:
					return ImporterIdEnum.FBX;
				case vim.HostApp.Id.EIdIFC:
					return ImporterIdEnum.IFC;
				default:
					return ImporterIdEnum.None; 
				}
			}
		}
		
		public string Path 
		{
			// Takes the last entry of Cad.path, so the list must hold at least one item.
			get { return Cad.path[Cad.path.Count - 1]; }
		}
		
		private bool HasUserEnoughtRightsToEdit 
		{
			get {
				Project project = LoadedProject.Instance;
				if(project == null) return false;				
				return project.IsEnableEdit(Cad);				
			}
		}        
        
        public bool IsEditable 
        {
			// This needs edit rights from the loaded project and an existing export_params. With
			// no project loaded it is false.
			get { return HasUserEnoughtRightsToEdit && import != null && import.export_params != null; }
		}
		
		public bool IsRemoveable 
		{
			get { return HasUserEnoughtRightsToEdit; }
		}
		
		public bool IsImport3dModelEditable 
		{
			get {
				if(!IsEditable) return false;
				// FBX and IFC sources never allow toggling 3D model import; every other host app
				// does.
				switch((vim.HostApp.Id)import.cad_host_app_id) {
				case vim.HostApp.Id.EIdFBX:
				case vim.HostApp.Id.EIdIFC:
					return false;
				default:
					return true;
				}
			}
		}
		
		public bool DoesImport3dModel 
		{
			get {return IsEditable && import.export_params.model3d;} 
			set {
				if(isBusyDB) return;
				if(IsEditable && import.export_params.model3d != value) 
				{
					import.export_params.model3d = value;
					doChanges();
				}
			}
		}
		
		public bool IsRenderAppearenceEditable 
		{
			get { return IsEditable && vim.HostApp.IsPluginSupportRenderAppearence((vim.HostApp.Id)import.cad_host_app_id);}  
		}
		
		public bool DoesUseRenderAppearence 
		{
			get { return IsEditable && import.export_params.render_appearance; }
			set {
				if(isBusyDB) return;
				if(IsEditable && import.export_params.render_appearance != value) 
				{
					import.export_params.render_appearance = value;
					doChanges();
				}
			}
		}
		
		public bool IsImportSheetsEditable 
		{
			get { return IsEditable && vim.HostApp.IsPluginSupportSheets((vim.HostApp.Id)import.cad_host_app_id); }
		}
		
		public bool DoesImportSheets 
		{
			get { return IsEditable && import.export_params.sheets; }
			set {
				if(isBusyDB) return;
				if(IsEditable && import.export_params.sheets != value) 
				{
					import.export_params.sheets = value;
					doChanges();
				}
			}
		}
		
		public bool IsImportViewpointsEditable 
		{
			get { return IsEditable && vim.HostApp.IsPluginSupportViewpoints((vim.HostApp.Id)import.cad_host_app_id); }
		}
		
		public bool DoesImportViewpoints 
		{
			get { return IsEditable && import.export_params.views; }
			set {
				if(isBusyDB) return;
				if(IsEditable && import.export_params.views != value) 
				{
					import.export_params.views = value;
					doChanges();
				}
			}
		}        
        
        public IScheduleModel ScheduleModel 
        {
			get {
				if(Cad == null) return null;
				// The model is created lazily, and only while the source is editable. After that
				// it is kept even if editability later changes; until then this returns null.
				if(IsEditable && _scheduleModel == null)
					_scheduleModel = new ScheduleModelImpl(this);
				return _scheduleModel; 
			}
		}
		
		/// <summary>
		/// Writes the whole import location back through the CAD before raising the event.
		/// </summary>
		private void doChanges() 
		{			
			Cad.ImportLocalUpdate(import, true);
			if(OnModelWasChangedEvent != null)
				OnModelWasChangedEvent();
		}
		
		public void Clean() 
		{
			// Removes every subscriber and the CAD reference; after this, Id returns an empty
			// string and ScheduleModel returns null.
			OnModelWasChangedEvent = null;
			cad = null;
		}
    }
}
