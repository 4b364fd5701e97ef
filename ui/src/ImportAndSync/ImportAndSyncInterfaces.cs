using System;
using System.Collections.Generic;

namespace ImportAndSync
{
	/// <summary>
	/// The importers a CAD source comes from (shown by name, sorted by value).
	/// </summary>
	public enum ImporterIdEnum
	{
		None,
		Revit,
		Autocad,
		NavisWork,
		Archicad,
		SketchUp,
		FBX,
		IFC
	}

	/// <summary>
	/// How a cloud project is synchronized: everything, or the 3D data only on request.
	/// </summary>
	public enum SyncTypeEnum
	{
		Full = 0,
		Manual = 1
	}

	/// <summary>
	/// The import settings of one CAD source of the project.
	/// </summary>
	public interface IImporterSourceModel
	{
		event Action OnModelWasChanged;
		string SourceFilePath { get; }
		string Id { get; }
		ImporterIdEnum ImporterId { get; }
		string Path { get; }
		bool IsEditable { get; }
		bool IsRemoveable { get; }
		bool IsImport3dModelEditable { get; }
		bool DoesImport3dModel { get; set; }
		bool IsRenderAppearenceEditable { get; }
		bool DoesUseRenderAppearence { get; set; }
		bool IsImportSheetsEditable { get; }
		bool DoesImportSheets { get; set; }
		bool IsImportViewpointsEditable { get; }
		bool DoesImportViewpoints { get; set; }
		IScheduleModel ScheduleModel { get; }
	}

	/// <summary>
	/// The import schedule of a source (or of all sources).
	/// </summary>
	public interface IScheduleModel
	{
		event Action OnModelWasChanged;
		bool IsScheduleEditable { get; }
		bool IsScheduleActive { get; set; }
		ScheduleDayEnum ScheduleDay { get; set; }
		TimeSpan ScheduleTime { get; set; }
		bool IsAutomaticalyCommitEditable { get; }
		bool DoesAutomaticalyCommit { get; set; }
		void FlushChanges();
		void ApplyChanges();
	}

	/// <summary>
	/// The sources of the project with their common schedule, applied together.
	/// </summary>
	public interface ICommonScheduleModel
	{
		event Action OnModelWasChanged;
		bool WasChanged { get; }
		IList<IImporterSourceModel> Models { get; }
		IScheduleModel ScheduleModel { get; }
		bool DoScheduleCustomSettingsEnable { get; }
		void Reset();
		bool RemoveSource(IImporterSourceModel model);
		threading.ralvetoAsyncProcess ApplyChanges();
	}

	/// <summary>
	/// The synchronization settings of the project.
	/// </summary>
	public interface ISyncModel
	{
		event Action OnModelWasChanged;
		bool IsLocal { get; }
		SyncTypeEnum SyncType { get; set; }
		bool IsEditable { get; }
	}
}
