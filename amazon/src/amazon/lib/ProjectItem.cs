/*
 * Holds the cache and cloud metadata of one project entry, built either from another entry or from
 * a local project file.
 */
using System.IO;
using ralveto;

namespace amazon.lib
{
	public static partial class RevisionControl
	{
		public partial class ProjectItem
		{
			/// <summary>
			/// Copies each property of other field by field.
			/// </summary>
			public ProjectItem(ProjectItem other)
			{
				this.Reference = other.Reference;
				this.Title = other.Title;
				Author = other.Author;
				CloudRevizion = other.CloudRevizion;
				CloudCreated = other.CloudCreated;
				CloudModified = other.CloudModified;
				CloudAccess = other.CloudAccess;
				CloudArchived = other.CloudArchived;
				CloudSuspended = other.CloudSuspended;
				CloudUpdated = other.CloudUpdated;
				SmallPreviewLink = other.SmallPreviewLink;
				CacheRevizion = other.CacheRevizion;
				CacheCreated = other.CacheCreated;
				CacheModified = other.CacheModified;
				CacheSize = other.CacheSize;
				CacheRevitFilePath = other.CacheRevitFilePath;
				Parameters = other.Parameters;
			}
			/// <summary>
			/// Builds an entry from a local project file: cache dates and size come from the file,
			/// and the other values come from project and its Params. Cloud values are not assigned
			/// here.
			/// </summary>
			protected internal ProjectItem(FileInfo file, ralveto.Project project)
			{
				this.Reference = project.GetProjectReference();
				this.Title = project.Title;
				Author = project.Params.author;
				CacheRevizion = project.Params.revision;
				CacheCreated = file.CreationTime;
				CacheModified = file.LastWriteTime;
				CacheSize = file.Length;
				CacheRevitFilePath = project.Params.revitFilePath;
				Parameters = project.Params;
			}
			protected internal object stamp;

		}
	}
}
