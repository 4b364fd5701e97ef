/*
 * Links rows parsed from JSON items to local ids, inserts them into the project's SQLite database,
 * and then marks a newly created project as a cloud copy of its latest revision. Each
 * SetProjectIds method resolves the uuids carried by an item to the id of an existing Document,
 * DocumentPart or ProjectRev row. It fills the foreign keys, inserts the row and, for content with
 * a location, hands it to registerCloudContent. Because the lookups read rows that must already
 * exist, documents and revisions have to be stored before contents and parts, and parts before
 * part contents. projectCreationFinalize writes the project properties and replaces the local
 * import revision with one copied from the last revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using SQLite;
using vim;
using ralveto;
using ralveto.db;
using amazon.lib.db;

namespace amazon.lib
{
	partial class BelbevikProject : ralveto.Project
	{
		private delegate void SuccCallback();
		private delegate void UpdateProjItemDelegate(
			string itemName,
			bool isProject,
			string progressName,
			int revision,
			float progressScale,
			SuccCallback successCallback);
		/// <summary>
		/// The ref parameters let an implementation pass back a result and add temporary file names
		/// that the caller then sees.
		/// </summary>
		private delegate bool BeginPutSingleItem2Delegate(string filename, Stream stream, string sRevision, BelbevikProgressArgs progress, ref Result res, ref List<string> tmpFileNames);
		private delegate BelbevikProject.ScreenshotInfo[] GetScreenshotFunc(string vimName, BelbevikProgressArgs progress = null);
		private delegate System.Collections.Generic.IDictionary<ulong, string> LoadChunksDelegate(
			ref IEnumerator<ulong> chunksIter, out bool hasMoreItems);
		private enum LockState { Unknown, Locked, Unlocked }
		/// <summary>
		/// Each member is a separate bit, so several changes combine with bitwise OR. For example,
		/// Sky | Chunks gives 0x88, and None (0) means nothing changed.
		/// </summary>
		[Flags]
		internal enum SceneChangedFlags
		{
			None = 0,
			Vimed = 0x01,
			Viewer = 0x02,
			Campos = 0x04,
			Sky = 0x08,
			Watermark = 0x10,
			Settings = 0x20,
			Params = 0x40,
			Chunks = 0x80,
			MiscFiles = 0x100,
			VimFile = 0x200,
			VimDiff = 0x400,
		}
		private delegate ResultInfo delegateCompress(UploadItem it);
		private struct ScreenshotInfo
		{
			public MemoryStream stream;
			public string suffix;
		}
		/// <summary>
		/// Pairs a content object with one of its indexes. AddLocation reads the location stored at
		/// that index and writes it back through UpdateLocation for the same index.
		/// </summary>
		struct ContentPath
		{
			public ralveto.Project.IContent content;
			public int index;

			/// <summary>Stores the content's location at index in the project database.</summary>
			public void AddLocation(SQLiteConnection db)
			{
				content.UpdateLocation(index, content.GetLocation(index));
			}
		}
		private ResultInfo documentContentSetProjectIds(SQLiteConnection dbc, ralveto.Project proj, List<DocumentContentJson> list)
		{
			foreach (var documentContentJson in list)
			{
				// The parameter expressions are rebuilt for each item. The hand-built lambdas
				// below compare a row's uuid with a uuid property of the current item, which is
				// held as a constant, and sqlite-net turns that comparison into a WHERE clause.
				var row = Expression.Parameter(typeof(ralveto.db.Document), "row");
				var rowPR = Expression.Parameter(typeof(ralveto.db.ProjectRev), "row");
				ralveto.db.DocumentContent content = documentContentJson.get();
				// First() fails when no Document has the item's document uuid, and the loop stops
				// after the earlier items were already inserted.
				ralveto.db.Document doc = dbc.Table<ralveto.db.Document>()
					.Where(Expression.Lambda<Func<ralveto.db.Document, bool>>(
						Expression.Equal(
							Expression.Property(row, typeof(ralveto.db.Document).GetMethod("get_uuid")),
							Expression.Property(Expression.Constant(documentContentJson), typeof(DocumentContentJsonTo).GetMethod("get_document_uuid"))
							),
						new[] { row }
						)
					).First();
				ralveto.db.ProjectRev pr = dbc.Table<ralveto.db.ProjectRev>()
					.Where(Expression.Lambda<Func<ProjectRev, bool>>(
						Expression.Equal(
							Expression.Property(rowPR, typeof(ralveto.db.ProjectRev).GetMethod("get_uuid")),
							Expression.Property(Expression.Constant(documentContentJson), typeof(DocumentContentJson).GetMethod("get_revision_uuid"))
							),
						new[] { rowPR }
						)
					).First();
				// The foreign keys are set from the looked-up rows before Insert, so the stored
				// row points at local ids rather than uuids.
				content.document_id = doc.id;
				content.project_revision_id = pr.id;
				dbc.Insert(content);
				// Only content with a location is registered. Registration reads content.id, so it
				// has to come after Insert.
				if (content.location != null)
				{
					registerCloudContent(dbc, this.createDocumentContent(content.id, doc.type, content.type, content.sub_type, content.location, null));
				}
			}
			return ResultInfo.Ok;
		}
		private ResultInfo documentPartSetProjectIds(SQLiteConnection dbc, ralveto.Project proj, List<DocumentPartJson> list)
		{
			foreach (var documentPartJson in list)
			{
				var row = Expression.Parameter(typeof(ralveto.db.Document), "row");
				var rowPR = Expression.Parameter(typeof(ralveto.db.ProjectRev), "row");
				ralveto.db.DocumentPart part = documentPartJson.get();
				ralveto.db.Document doc = dbc.Table<ralveto.db.Document>()
					.Where(Expression.Lambda<Func<ralveto.db.Document, bool>>(
						Expression.Equal(
							Expression.Property(row, typeof(ralveto.db.Document).GetMethod("get_uuid")),
							Expression.Property(Expression.Constant(documentPartJson), typeof(DocumentPartJsonTo).GetMethod("get_document_uuid"))
							),
						new[] { row }
						)
					).First();
				ralveto.db.ProjectRev pr = dbc.Table<ralveto.db.ProjectRev>()
					.Where(Expression.Lambda<Func<ProjectRev, bool>>(
						Expression.Equal(
							Expression.Property(rowPR, typeof(ralveto.db.ProjectRev).GetMethod("get_uuid")),
							Expression.Property(Expression.Constant(documentPartJson), typeof(DocumentPartJson).GetMethod("get_revision_uuid"))
							),
						new[] { rowPR }
						)
					).First();
				// Unlike contents, parts store the revision in created_project_revision_id and are
				// not registered as cloud content.
				part.document_id = doc.id;
				part.created_project_revision_id = pr.id;
				dbc.Insert(part);
			}
			return ResultInfo.Ok;
		}
		private ResultInfo documentPartContentSetProjectIds(SQLiteConnection dbc, ralveto.Project proj, List<DocumentPartContentJson> list)
		{
			foreach (var documentPartContentJson in list)
			{
				var row = Expression.Parameter(typeof(ralveto.db.DocumentPart), "row");
				var rowPR = Expression.Parameter(typeof(ralveto.db.ProjectRev), "row");
				ralveto.db.DocumentPartContent content = documentPartContentJson.get();
				// Part contents find their DocumentPart by uuid, so the parts inserted by
				// documentPartSetProjectIds must already be present.
				ralveto.db.DocumentPart part = dbc.Table<ralveto.db.DocumentPart>()
					.Where(Expression.Lambda<Func<ralveto.db.DocumentPart, bool>>(
						Expression.Equal(
							Expression.Property(row, typeof(ralveto.db.DocumentPart).GetMethod("get_uuid")),
							Expression.Property(Expression.Constant(documentPartContentJson), typeof(DocumentPartContentJsonTo).GetMethod("get_document_part_uuid"))
							),
						new[] { row }
						)
					).First();
				ralveto.db.ProjectRev pr = dbc.Table<ralveto.db.ProjectRev>()
					.Where(Expression.Lambda<Func<ProjectRev, bool>>(
						Expression.Equal(
							Expression.Property(rowPR, typeof(ralveto.db.ProjectRev).GetMethod("get_uuid")),
							Expression.Property(Expression.Constant(documentPartContentJson), typeof(DocumentPartContentJson).GetMethod("get_revision_uuid"))
							),
						new[] { rowPR }
						)
					).First();
				content.document_part_id = part.id;
				content.project_revision_id = pr.id;
				dbc.Insert(content);
				if (content.location != null)
				{
					registerCloudContent(dbc, this.createDocumentPartContent(content.id, part.type, content.type, content.sub_type, content.location, null));
				}
			}
			return ResultInfo.Ok;
		}
		private ResultInfo projectCreationFinalize(SQLiteConnection dbc, BelbevikProjectInfo belbevikProjectInfo)
		{
			var row = Expression.Parameter(typeof(ralveto.db.ProjectRev), "row");

			// If there is no last revision, nothing is written and ProjItemNotFound is returned.
			var responce = queryLastRevision();

			if (responce == null)
				return new ResultInfo(Result.ProjItemNotFound);

			// Each property is written by Update, keyed on its ProjectPropType id.
			dbc.Update(new ProjectProp
			{
				id = ProjectPropType.Is_Cloud,
				asBool = true
			});
			dbc.Update(new ProjectProp
			{
				id = ProjectPropType.AWS_Bucket_Name,
				asString = belbevikProjectInfo.bucketName
			});
			// The region is stored only when the current user has one set.
			if (UserInfo.CurrentUser.ServerRegion !=  null)
			{
				dbc.Update(new ProjectProp
				{
					id = ProjectPropType.Amazon_Region_Id,
					asString = UserInfo.CurrentUser.ServerRegion.id
				});
			}
			
			dbc.Update(new ProjectProp
			{
				id = ProjectPropType.Name,
				asString = belbevikProjectInfo.Name
			});
			// With no cloud storage configured, the API URL is stored as null.
			dbc.Update(new ProjectProp
			{
				id = ProjectPropType.Api_WCF_URL,
				asString = Params.cloudStorage == null ? null : Params.cloudStorage.api
			});
			dbc.Update(new ProjectProp
			{
				id = ProjectPropType.Local_Storage_Path,
				asString = Params.GetLocalStoragePath()
			});
			// The last revision's id and number come from the query response, so a response with
			// id 12 and number 5 stores 12 and 5.
			dbc.Update(new ProjectProp
			{
				id = ProjectPropType.Last_Rev_Id,
				asInt = responce.id
			});
			dbc.Update(new ProjectProp
			{
				id = ProjectPropType.Last_Rev_Number,
				asInt = responce.number
			});

			// Permissions are serialized to bytes only when present; otherwise this property is
			// not written.
			if (belbevikProjectInfo.Permisions != null)
			{
				dbc.Update(new ProjectProp
				{
					id = ProjectPropType.Uris_Permissions_Serial,
					asBlob = vim.SPermissions.SerializeToBytes(belbevikProjectInfo.Permisions)
				});
			}

			// превращает локальную копию в копию последней ревизии
			var curRev = dbc.Table<ralveto.db.ProjectRev>().Where(r => r.branch_type == ProjectBranchType.TeamDevelopmentImports).FirstOrDefault();
			// FirstOrDefault removes at most one existing import revision, which makes room for
			// the new one inserted below.
			if (curRev != null)
			{
				dbc.Delete<ralveto.db.ProjectRev>(curRev.id);
			}

			// Reloads the local ProjectRev whose id equals the response id so that its fields can
			// be copied. First() fails if that revision is not in the local database.
			var lastRev = dbc.Table<ralveto.db.ProjectRev>()
						.Where(Expression
							.Lambda<Func<ProjectRev, bool>>(
								Expression.Equal(
									Expression.Property(row, typeof(ralveto.db.ProjectRev).GetMethod("get_id")),
									Expression.Property(Expression.Constant(responce), typeof(ralveto.db.Responce).GetMethod("get_id"))
									),
									new[] { row }
							)).First();

			// The new import revision gets a fresh uuid in "N" format (32 hex digits, no hyphens),
			// the current user's email and the current UTC time. It copies the version, home
			// viewpoint and number from the last revision, so the local copy starts at that same
			// revision number.
			var rev = new ProjectRev
			{
				uuid = Guid.NewGuid().ToString("N"),
				branch_type = ProjectBranchType.TeamDevelopmentImports,
				branch_folder = null,
				author = UserInfo.CurrentUserEMail,
				created = DateTime.Now.ToUniversalTime(),
				project_version = lastRev.project_version,
				home_viewpoint_uuid = lastRev.home_viewpoint_uuid,
				number = lastRev.number
			};
			dbc.Insert(rev);

			return new ResultInfo(Result.Ok);
		}
	}
}
