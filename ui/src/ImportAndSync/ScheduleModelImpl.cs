/*
 * Holds the import schedule for the CAD of an importer source model. The active flag and the
 * weekday share the integer days_of_week, the time of day is stored as TimeSpan ticks, and there
 * is an auto-commit flag. Setters refuse while the host database is locked, change only differing
 * values and raise OnModelWasChanged without saving. FlushChanges persists the import location,
 * and ApplyChanges persists it and then activates the import scheduler.
 */
using System;
using ralveto;
using aux;

using DorviLin;

namespace ImportAndSync {
    public class ScheduleModelImpl : IScheduleModel 
	{
		/// <summary>
		/// Bit flag marking the schedule as active inside days_of_week; all the other bits hold the
		/// day value.
		/// </summary>
		public const int Active = 0x80;
		
		public ImporterSourceModelImpl importerSourceModel { private set; get; }
		
		#region OnModelWasChanged
        private event System.Action OnModelWasChangedEvent;
		public event Action OnModelWasChanged {
			add { OnModelWasChangedEvent += value; }
			remove { OnModelWasChangedEvent -= value; }
		}
		#endregion
                
        public ScheduleModelImpl (ImporterSourceModelImpl importerSourceModel) 
		{
			this.importerSourceModel = importerSourceModel;
		}
        
        #region source cad
        public Project.Cad Cad 
        {
			get { return importerSourceModel.Cad; }
		}
		
		private vim.ImportLocalLocation import 
		{
			get { return Cad.import_local; }
		}
		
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
		#endregion
                
        public bool IsScheduleEditable
        {
			get { return Cad.project.Prj4_IsExistCads() && Cad.project.IsEnable(vim.Marker.OP.ESHEDULE); }
		}		
		
		public bool IsScheduleActive 
		{
			get {
				return (import.days_of_week & Active) != 0;
			}
			set {
				if(isBusyDB) return;
				if((((import.days_of_week & Active) != 0) != value)) 
				{
					if(value)
						import.days_of_week |= Active;
					else
						import.days_of_week &= ~Active;
					doChanges();
				}
			}
		}
		
		public ScheduleDayEnum ScheduleDay 
		{
			get {
				return (ScheduleDayEnum)(import.days_of_week & ~Active);
			}
			set {
				if(isBusyDB) return;
				// Keeps the active bit while replacing the day bits, so 0x83 set to day 5 becomes
				// 0x85.
				if((import.days_of_week & ~Active) != (int)value) 
				{
					int enableValue = import.days_of_week & Active;
					import.days_of_week = (int)value;
					import.days_of_week |= enableValue;
					doChanges();
				}
			}
		}		
		
		public TimeSpan ScheduleTime 
		{
			// time_of_day holds ticks, so 9:30 is stored as 342000000000.
			get { return new TimeSpan(import.time_of_day); }
			set {
				if(isBusyDB) return;
				long ticks = value.Ticks;
				if(import.time_of_day != ticks) 
				{
					import.time_of_day = ticks;
					doChanges();
				}
			}
		}
		
		public bool IsAutomaticalyCommitEditable 
		{
			get { return !Cad.project.IsLocal; }
		}
		
		public bool DoesAutomaticalyCommit 
		{
			// The getter reports false for local projects whatever is stored, while the setter
			// writes the value regardless.
			get { return IsAutomaticalyCommitEditable && import.commit; }
			set {
				if(isBusyDB) return;
				if(import.commit != value) 
				{
					import.commit = value;
					doChanges();
				}
			}
		}
		
		/// <summary>
		/// Only notifies subscribers; nothing reaches the CAD until FlushChanges or ApplyChanges
		/// runs.
		/// </summary>
		protected virtual void doChanges() 
		{
			if(OnModelWasChangedEvent != null)
				OnModelWasChangedEvent();
		}
		
		public void FlushChanges() 
		{
			if(isBusyDB) return;
			Cad.ImportLocalUpdate(import, true); 
		}
		
        public void ApplyChanges() 
        {                             
			// When the database is locked, both the error from isBusyDB and this warning are
			// logged, and nothing is saved.
			if(isBusyDB) 
			{
				Trace.Warning(UserText.ErrorProjectIsLocked);									
				return;
			}
			FlushChanges(); 
			ViewerMaster.instance.ActivateImportSheduler();			
		}		
    }
}
