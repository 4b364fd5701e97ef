/*
 * Reads document, part and project content from the SQLite project database as seen from a chosen
 * revision, turns the rows into content and document objects, and keeps a Unity-only cache of
 * documents whose changes reach listeners on the main thread. The query methods share one pattern:
 * run inside query_try, default to currentProjectRev, and pick for each document or part the
 * content row from the latest visible revision. Prj4_AllContent and the removed-document lists
 * build on those queries inside rolled-back transactions, and the create methods map a content
 * type to a content object. The cache methods set flags or fill pending lists, then queue
 * documentsCacheActionFunc once, which clears that state and raises the events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using amazon.lib;
using ralveto.db;
using SQLite;

namespace ralveto
{
	//======================================================================
	public partial class Project : IEnumerable<ProjectEntry> 
	{
		// ==========================================================================
		private Responce queryDocumentContentExternal(string external_uuid, DocumentContentType content_type, ProjectRev projectRev = null)
		{
			// Finds the content of one type for the document with the given external uuid. The
			// projectRev default is applied inside the lambda, so the current revision is read
			// when query_try runs the query. A revision is visible when its number is not above
			// the chosen revision's number and either its branch_type is not above
			// query_branch_type(projectRev) or it is the chosen revision itself.
			return query_try( (dbc) => 
			{
				if(projectRev == null)
					projectRev = currentProjectRev;

				// SQLite takes the bare columns of a grouped row from the row that holds the
				// max(), so each group yields the content stored at the revision with the largest
				// number + branch_type. For example, rows at numbers 3 and 7, both with
				// branch_type 0, give 3 and 7, and the columns come from revision 7. The number
				// column therefore holds that sum, not the plain revision number.
				List<Responce> resp = dbc.Query<Responce>("SELECT "
				                                          +"max(pr.number + pr.branch_type) AS number, "
				                                          +"pr.id AS project_revision_id, "
				                                          +"pr.branch_folder AS branch_folder, "
				                                          +"pr.author AS author, "
				                                          +"pr.created AS created, "
				                                          +"d.id AS id, "
				                                          +"d.uuid AS uuid, "
				                                          +"d.external_uuid AS external_uuid, "
				                                         
				                                          +"d.created_project_revision_id AS created_project_revision_id, "
				                                          +"d.type AS document_type, "
				                                          +"dc.id AS content_id, "
				                                          +"dc.location AS location, "
				                                          +"dc.sub_type AS sub_type " 
				                                          +" FROM DocumentContent dc INNER JOIN Document d ON dc.document_id == d.id "
				                                          +" INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id "
				                                          +" WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.external_uuid == ? AND dc.type == ? "
				                                          +" GROUP BY d.id"
				                                          ,query_branch_type(projectRev),projectRev.id ,projectRev.number ,external_uuid ,content_type);
				
				// GROUP BY d.id gives one row per document. If several documents share the
				// external uuid, only the first row comes back, and no match gives null.
				if(resp != null && resp.Count > 0)
					return resp[0];

				return null;
			});
		}

		/// <summary>
		/// Lists the parts of one document, one row per part, each with its content of content_type
		/// from the latest visible revision. It also returns dp.type as document_part_type.
		/// doc_created_project_revision_id holds the document's creation revision, while
		/// created_project_revision_id holds the part's.
		/// </summary>
		protected List<Responce> queryDocumentParts(int id, DocumentContentType content_type, ProjectRev projectRev = null)
		{
			return query_try( (dbc) => 
			{
				if(projectRev == null)
					projectRev = currentProjectRev;

				List<Responce> resp = dbc.Query<Responce>("SELECT "
				                                          +"max(pr.number + pr.branch_type) AS number, "
				                                          +"pr.id AS project_revision_id, "
				                                          +"pr.branch_folder AS branch_folder, "
				                                          +"pr.author AS author, "
				                                          +"pr.created AS created, "
				                                          +"d.id AS id, "
				                                          +"d.uuid AS uuid, "
				                                          +"d.external_uuid AS external_uuid, "
				                                         
				                                          +"dp.id AS part_id, "
				                                          +"dp.uuid AS part_uuid, "
				                                          +"dp.external_uuid as part_external_uuid, "
				                                         
				                                          +"dp.created_project_revision_id AS created_project_revision_id, "
				                                          +"d.created_project_revision_id AS doc_created_project_revision_id, "
				                                          +"dp.type AS document_part_type, "
				                                          +"dpc.id AS content_id, "
				                                          +"dpc.location AS location, "
				                                          +"dpc.sub_type AS sub_type " 
				                                          +" FROM DocumentPartContent dpc INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id "
				                                          +" INNER JOIN Document d ON dp.document_id == d.id "
				                                          +" INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id "
				                                          +" WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND dpc.type == ? AND d.id == ?  "
				                                          +" GROUP BY dp.id"
				                                          ,query_branch_type(projectRev)
				                                          ,projectRev.id ,projectRev.number ,content_type,id);
				// isPart marks the rows as part content, so callers can tell them from
				// whole-document rows. An empty list is returned as is.
				if(resp != null)
				{
					foreach(Responce r in resp)
						r.isPart = true;
				}
				return resp;
			});
		}

		/// <summary>
		/// Runs the same query as the overload above, but filters by part type across all documents
		/// instead of by one document, and leaves out the document_part_type column.
		/// </summary>
		protected List<Responce> queryDocumentParts(DocumentPartType part_type, DocumentContentType content_type, ProjectRev projectRev = null)
		{
			return query_try( (dbc) => 
			{
				if(projectRev == null)
					projectRev = currentProjectRev;

				List<Responce> resp = dbc.Query<Responce>("SELECT "
				                                          +"max(pr.number + pr.branch_type) AS number, "
				                                          +"pr.id AS project_revision_id, "
				                                          +"pr.branch_folder AS branch_folder, "
				                                          +"pr.author AS author, "
				                                          +"pr.created AS created, "
				                                          +"d.id AS id, "
				                                          +"d.uuid AS uuid, "
				                                          +"d.external_uuid AS external_uuid, "
				                                         
				                                          +"dp.id AS part_id, "
				                                          +"dp.uuid AS part_uuid, "
				                                          +"dp.external_uuid as part_external_uuid, "
				                                         
				                                          +"dp.created_project_revision_id AS created_project_revision_id, "
				                                          +"d.created_project_revision_id AS doc_created_project_revision_id, "
				                                          +"dpc.id AS content_id, "
				                                          +"dpc.location AS location, "
				                                          +"dpc.sub_type AS sub_type " 
				                                          +" FROM DocumentPartContent dpc INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id INNER JOIN Document d ON dp.document_id == d.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id  WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND dp.type == ? AND dpc.type == ?  GROUP BY dp.id"
				                                          ,query_branch_type(projectRev)
				                                          ,projectRev.id ,projectRev.number ,part_type,content_type);
				if(resp != null)
				{
					foreach(Responce r in resp)
						r.isPart = true;
				}
				return resp;
			});
		}
		
		/// <summary>
		/// Looks up one part by its row id. The GROUP BY on dp.id gives at most one row, which is
		/// marked as part content. The result is null when the part has no content of that type
		/// visible from the revision.
		/// </summary>
		protected Responce queryDocumentPartContent(int part_id, DocumentContentType content_type, ProjectRev projectRev = null)
		{
			return query_try( (dbc) => 
			{
				if(projectRev == null)
					projectRev = currentProjectRev;

				List<Responce> resp = dbc.Query<Responce>("SELECT "
				                                          +"max(pr.number + pr.branch_type) AS number, "
				                                          +"pr.id AS project_revision_id, "
				                                          +"pr.branch_folder AS branch_folder, "
				                                          +"pr.author AS author, "
				                                          +"pr.created AS created, "
				                                          +"d.id AS id, "
				                                          +"d.uuid AS uuid, "
				                                          +"d.external_uuid AS external_uuid, "
				                                         
				                                          +"dp.id AS part_id, "
				                                          +"dp.uuid AS part_uuid, "
				                                          +"dp.external_uuid as part_external_uuid, "
				                                         
				                                          +"dp.created_project_revision_id AS created_project_revision_id, "
				                                          +"d.created_project_revision_id AS doc_created_project_revision_id, "
				                                          +"dpc.id AS content_id, "
				                                          +"dpc.location AS location, "
				                                          +"dpc.sub_type AS sub_type " 
				                                          +" FROM DocumentPartContent dpc INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id INNER JOIN Document d ON dp.document_id == d.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id  WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND dp.id == ? AND dpc.type == ?  GROUP BY dp.id"
				                                          ,query_branch_type(projectRev)
				                                          ,projectRev.id ,projectRev.number ,part_id,content_type);
				
				if(resp != null && resp.Count > 0)
				{
					resp[0].isPart = true;
					return resp[0];
				}

				return null;
			});
		}
		
		/// <summary>
		/// Performs the same lookup as the id overload, keyed by the part's uuid. Only the first
		/// grouped row is returned if several parts carry that uuid.
		/// </summary>
		private Responce queryDocumentPartContent(string part_uuid, DocumentContentType content_type, ProjectRev projectRev = null)
		{
			return query_try( (dbc) => 
			{
				if(projectRev == null)
					projectRev = currentProjectRev;

				List<Responce> resp = dbc.Query<Responce>("SELECT "
				                                          +"max(pr.number + pr.branch_type) AS number, "
				                                          +"pr.id AS project_revision_id, "
				                                          +"pr.branch_folder AS branch_folder, "
				                                          +"pr.author AS author, "
				                                          +"pr.created AS created, "
				                                          +"d.id AS id, "
				                                          +"d.uuid AS uuid,"
				                                          +"d.external_uuid AS external_uuid, "
				                                          
				                                          +"dp.id AS part_id, "
				                                          +"dp.uuid AS part_uuid, "
				                                          +"dp.external_uuid as part_external_uuid, "
				                                          
				                                          +"dp.created_project_revision_id AS created_project_revision_id, "
				                                          +"d.created_project_revision_id AS doc_created_project_revision_id, "
				                                          +"dpc.id AS content_id, "
				                                          +"dpc.location AS location, "
				                                          +"dpc.sub_type AS sub_type " 
				                                          +" FROM DocumentPartContent dpc INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id INNER JOIN Document d ON dp.document_id == d.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id  WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND dp.uuid == ? AND dpc.type == ?  GROUP BY dp.id"
				                                          ,query_branch_type(projectRev)
				                                          ,projectRev.id ,projectRev.number ,part_uuid,content_type);
				
				if(resp != null && resp.Count > 0)
				{
					resp[0].isPart = true;
					return resp[0];
				}

				return null;
			});
		}
		
		/// <summary>
		/// Keyed by the part's external uuid across all documents. When parts of several documents
		/// share that external uuid, the first row wins; the doc_id overload below pins the
		/// document.
		/// </summary>
		private Responce queryDocumentPartContentExternal(string part_external_uuid, DocumentContentType content_type, ProjectRev projectRev = null)
		{
			return query_try( (dbc) => 
			{
				if(projectRev == null)
					projectRev = currentProjectRev;

				List<Responce> resp = dbc.Query<Responce>("SELECT "
				                                          +"max(pr.number + pr.branch_type) AS number, "
				                                          +"pr.id AS project_revision_id, "
				                                          +"pr.branch_folder AS branch_folder, "
				                                          +"pr.author AS author, "
				                                          +"pr.created AS created, "
				                                          +"d.id AS id, "
				                                          +"d.uuid AS uuid, "
				                                          +"d.external_uuid AS external_uuid, "
				                                          
				                                          +"dp.id AS part_id, "
				                                          +"dp.uuid AS part_uuid, "
				                                          +"dp.external_uuid as part_external_uuid, "
				                                          
				                                          +"dp.created_project_revision_id AS created_project_revision_id, "
				                                          +"d.created_project_revision_id AS doc_created_project_revision_id, "
				                                          +"dpc.id AS content_id, "
				                                          +"dpc.location AS location, "
				                                          +"dpc.sub_type AS sub_type " 
				                                          +" FROM DocumentPartContent dpc INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id INNER JOIN Document d ON dp.document_id == d.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id  WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND dp.external_uuid == ? AND dpc.type == ?  GROUP BY dp.id"
				                                          ,query_branch_type(projectRev)
				                                          ,projectRev.id ,projectRev.number ,part_external_uuid,content_type);
				
				if(resp != null && resp.Count > 0)
				{
					resp[0].isPart = true;
					return resp[0];
				}

				return null;
			});
		}

		/// <summary>
		/// Narrows the external-uuid lookup to a part of one document, so equal external uuids in
		/// different documents do not collide.
		/// </summary>
		private Responce queryDocumentPartContentExternal(int doc_id, string part_external_uuid, DocumentContentType content_type, ProjectRev projectRev = null)
		{
			return query_try( (dbc) => 
			{
				if(projectRev == null)
					projectRev = currentProjectRev;

				List<Responce> resp = dbc.Query<Responce>("SELECT " 
				                                          +"max(pr.number + pr.branch_type) AS number, "
				                                          +"pr.id AS project_revision_id, "
				                                          +"pr.branch_folder AS branch_folder, "
				                                          +"pr.author AS author, "
				                                          +"pr.created AS created, "
				                                          +"d.id AS id, "
				                                          +"d.uuid AS uuid, "
				                                          +"d.external_uuid AS external_uuid, "
				                                          
				                                          +"dp.id AS part_id, "
				                                          +"dp.uuid AS part_uuid, "
				                                          +"dp.external_uuid as part_external_uuid, "
				                                          
				                                          +"dp.created_project_revision_id AS created_project_revision_id, "
				                                          +"d.created_project_revision_id AS doc_created_project_revision_id, "
				                                          +"dpc.id AS content_id, "
				                                          +"dpc.location AS location, "
				                                          +"dpc.sub_type AS sub_type " 
				                                          +" FROM DocumentPartContent dpc INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id "
				                                          +" INNER JOIN Document d ON dp.document_id == d.id "
				                                          +" INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id "
				                                          +" WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.id == ? AND dp.external_uuid == ? AND dpc.type == ? "
				                                          +" GROUP BY dp.id"
				                                          ,query_branch_type(projectRev)
				                                          ,projectRev.id ,projectRev.number ,doc_id ,part_external_uuid ,content_type);

				if(resp != null && resp.Count > 0)
				{
					resp[0].isPart = true;
					return resp[0];
				}

				return null;
			});
		}
		
		//==========================================================

		public List<IContent> Prj4_AllContent()
		{
			// Collects every content object that has a location at currentProjectRev:
			// project-level scene and editor content first, then document and part content. The
			// work runs in a transaction that is rolled back, so it only reads.
			List<IContent> all_content = new List<IContent>();
			
			ResultInfo res = try_transaction_rollback((dbc) =>
			{				
				// if scene definition is present, then add other scene content
				Responce resp = queryContent(ContentType.v_scene_definition);
				// Scene content is gathered only when the scene definition has a location. A null
				// location means no content at that revision, and the whole scene range is then
				// skipped.
				if(resp != null && resp.location != null)
				{
					// The loops walk enum values by number, so they rely on ContentType keeping
					// v_scene_definition through v_scene_texs_pvrtc contiguous, with both ends
					// included. A value added inside that range is picked up; one added outside is
					// not. The scene definition itself is queried again here and added as the
					// first item.
					for(int i=(int)ContentType.v_scene_definition;i<=(int)ContentType.v_scene_texs_pvrtc;i++)
					{
						Responce r = queryContent((ContentType) i);
						if(r!=null && r.location!=null)
						{
							// branch_folder is not passed, so these objects get null for it,
							// unlike GetContent. createContent returns null for types it does not
							// map, and those are skipped.
							IContent c = createContent(r.content_id,(ContentType) i,r.location);
							if(c != null)
								all_content.Add(c);
						}
					}
				}
				
				// Editor content from e_settings through e_watermark, inclusive, is added whether
				// or not a scene exists.
				for(int i= (int)ContentType.e_settings;i<=(int)ContentType.e_watermark;i++)
				{
					Responce r = queryContent((ContentType) i);
					if(r!=null && r.location!=null)
					{
						IContent c = createContent(r.content_id,(ContentType) i,r.location);
						if(c != null)
							all_content.Add(c);
					}
				}
				
				// Documents of types track through cad, inclusive, are listed by their path
				// content. A null path location means the document has no path at this revision,
				// and its other content is not read.
				for(int i= (int)DocumentType.track;i<=(int)DocumentType.cad;i++)
				{
					List<Responce> lst = queryDocuments((DocumentType) i, DocumentContentType.path);
					if(lst != null)
					{
						foreach(Responce rp in lst)
						{
							if(rp.location != null)
							{
								// k runs from link up to but not including thumb, so thumbnails
								// are left out of the list.
								for(int k=(int)DocumentContentType.link; k< (int)DocumentContentType.thumb;k++)
								{
									Responce r = queryDocumentContent(rp.id,(DocumentContentType) k);
									if(r!=null && r.location!=null)
									{
										// createDocumentContent returns null for pairs of document
										// type and content type it does not map, so only the
										// mapped bodies and properties end up in the list.
										IContent c = createDocumentContent(r.content_id,(DocumentType) i, (DocumentContentType) k,r.sub_type, r.location);
										if(c != null)
											all_content.Add(c);
									}
								}
							}
						}
					}
				}
				
				// Part content follows the same pattern for part types sheet through view, reading
				// each part's content by its part_id.
				for(int i= (int)DocumentPartType.sheet;i<=(int)DocumentPartType.view;i++)
				{
					List<Responce> lst = queryDocumentParts((DocumentPartType) i, DocumentContentType.path);
					if(lst != null)
					{
						foreach(Responce rp in lst)
						{
							if(rp.location != null)
							{
								for(int k=(int)DocumentContentType.link; k< (int)DocumentContentType.thumb;k++)
								{
									Responce r = queryDocumentPartContent(rp.part_id,(DocumentContentType) k);
									if(r!=null && r.location!=null)
									{
										IContent c = createDocumentPartContent(r.content_id,(DocumentPartType) i, (DocumentContentType) k,r.sub_type,r.location);
										if(c != null)
											all_content.Add(c);
									}
								}
							}
						}
					}
				}
				return new ResultInfo(Result.Ok);
			});
			
			// The list is filled as a side effect. The transaction's result only decides between
			// returning that list and returning null.
			if(res.res != Result.Ok)
				return null;
				
			return all_content;
		}

		/// <summary>
		/// Wraps the id, location and branch folder in a new Responce and picks the content class
		/// by type. Definition, items, textures, lights and both compressed texture types share
		/// ViewerSceneContent; scene properties get ViewerScenePropsContent; the three editor types
		/// get ItemContent; thumb gets Trumb. scene_desc and any unlisted type give null, which
		/// callers treat as nothing to add.
		/// </summary>
		protected IContent createContent( int content_id, ContentType content_type, byte[] location, string branch_folder = null) 
		{
			Responce r = new Responce() { content_id = content_id, branch_folder = branch_folder, location = location };
			switch(content_type)
			{
			case ContentType.v_scene_definition:
				return new ViewerSceneContent(this, r);
			case ContentType.v_scene_items:
				return new ViewerSceneContent(this, r);
			case ContentType.v_scene_texs:
				return new ViewerSceneContent(this, r);
			case ContentType.v_scene_lights:
				return new ViewerSceneContent(this, r);
			case ContentType.v_scene_property:
				return new ViewerScenePropsContent(this, r);
			case ContentType.v_scene_texs_dxt:
				return new ViewerSceneContent(this, r);
			case ContentType.v_scene_texs_pvrtc:
				return new ViewerSceneContent(this, r);
			case ContentType.scene_desc:
				return null;
			case ContentType.e_settings:
				return new ItemContent(this,r);
			case ContentType.e_sky:
				return new ItemContent(this, r);
			case ContentType.e_watermark:
				return new ItemContent(this, r);
			case ContentType.thumb:
				return new Trumb(this,r);
			}
			return null;
		}

		/// <summary>
		/// Maps a document type and content type to a content object. A track body gives
		/// TrackContent, and a sheet body gives SheetContent. A cad body, property or user_property
		/// all give CadContent. Every other pair leaves the inner switch through break and returns
		/// null.
		/// </summary>
		protected IContent createDocumentContent(int document_content_id, DocumentType document_type, DocumentContentType document_content_type, DocumentContentSubType document_content_sub_type, byte[] location, string branch_folder = null)
		{
			Responce r = new Responce() { content_id = document_content_id, branch_folder = branch_folder, location = location };

			switch(document_type)
			{
			case DocumentType.track:
				switch(document_content_type)
				{
				case DocumentContentType.body:			return new TrackContent(this, r);
				}
				break;
			case DocumentType.sheet:
				switch(document_content_type)
				{
				// The cast needs DocumentContentSubType values to line up numerically with
				// Sheet.BodyTypeEnum, because C# enum casts do not check the value.
				case DocumentContentType.body:			return new SheetContent(this, (Sheet.BodyTypeEnum)document_content_sub_type, r);
				}
				break;
			case DocumentType.cad:
				switch(document_content_type)
				{
				case DocumentContentType.property:
				case DocumentContentType.user_property:
				case DocumentContentType.body:			return new CadContent(this,r);
				}
				break;
				
			}
			return null;
		}

		/// <summary>
		/// Works like createDocumentContent, but for parts. The Responce is marked isPart, and only
		/// a sheet part's body is mapped, to SheetContent; every other part type or content type
		/// gives null.
		/// </summary>
		protected IContent createDocumentPartContent(int document_part_content_id, DocumentPartType document_part_type, DocumentContentType document_content_type, DocumentContentSubType document_content_sub_type, byte[] location, string branch_folder = null)
		{
			Responce r = new Responce() { content_id = document_part_content_id, branch_folder = branch_folder, location = location, isPart = true };

			switch(document_part_type)
			{
			case DocumentPartType.sheet:
				switch(document_content_type)
				{
				case DocumentContentType.body:			return new SheetContent(this, (Sheet.BodyTypeEnum)document_content_sub_type, r);
				default:
					return null;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the project-level content of one type at currentProjectRev, or null when there
		/// is no row or no location. Unlike Prj4_AllContent, it passes the row's branch_folder
		/// through.
		/// </summary>
		public IContent GetContent(ContentType content_type)
		{
			Responce r = queryContent(content_type);
			if(r == null || r.location == null)
				return null;

			return createContent(r.content_id, content_type, r.location, r.branch_folder);
		}

		/// <summary>
		/// Returns false while the current revision is the main one, so documents are only removed
		/// on another revision. The removal runs through the dbc overload inside a committed
		/// transaction, and the result is whether that transaction reported Ok.
		/// </summary>
		protected bool removeDocument(int id, IDocument idoc)
		{
			if(Prj4_currentProjectRevIsMain())
				return false;
			
			ResultInfo res = try_transaction_commit((dbc) =>
			{				
				return removeDocument(dbc, id);
			});
			return res.IsOk;
		}

		/// <summary>
		/// Uses the same main-revision guard and committed transaction as removeDocument, for a
		/// single part. idoc is passed on to the dbc overload.
		/// </summary>
		protected bool removeDocumentPart(int part_id, IDocument idoc)
		{
			if(Prj4_currentProjectRevIsMain())
				return false;
			
			ResultInfo res = try_transaction_commit((dbc) =>
			{				
				return removeDocumentPart(dbc, part_id, idoc);
			});
			return res.IsOk;
		}
		

		// ==============================================================================
		public void RemoveBatch(List<IDocument> items, Action<ResultInfo, List<IDocument>> answer)
		{
			// Each item's Remove is called even after an earlier one fails. A failure only turns
			// the overall result into UnexpectedError, which does not say which item failed.
			// answer, when given, receives that result and the same list.
			ResultInfo res = new ResultInfo(Result.Ok);

			foreach(IDocument o in items)
			{
				if(!o.Remove())
					res = new ResultInfo(Result.UnexpectedError);
			}
			if(answer!=null)
				answer(res, items);
		}

		public void SaveChangesBatch(List<IDocument> items, Action<ResultInfo, List<IDocument>> answer)
		{
			// Unchanged items are skipped, so a list with nothing changed reports Ok without any
			// save. As in RemoveBatch, one failed save marks the whole batch UnexpectedError, and
			// the rest are still saved.
			ResultInfo res = ResultInfo.Ok;
			foreach(IDocument o in items)
			{
				if(o.IsChanged())
				{
					if(!o.SaveChanges())
						res = new ResultInfo(Result.UnexpectedError);
				}
			}
			if(answer!=null)
				answer(res, items);
		}

		public ResultInfo ApplyAllDocumentsChanges()
		{
			ResultInfo res = ResultInfo.Ok;
			
			// Outside the Unity runtime nothing is saved and Ok is returned. This matches
			// documentsCacheGet, which also holds documents only under Unity.
			if((vim.HostApp.runtime & vim.HostApp.Runtime.Unity) == 0)
				return res;

			// Only documents held in documents_cache are saved. Documents that were never added to
			// the cache are not touched here.
			foreach( var kp in documents_cache)
			{
				IDocument o = kp.Value;
				if(o.IsChanged())
				{
					if(!o.SaveChanges())
						res = new ResultInfo(Result.UnexpectedError);
				}
			}

			return res;
		}

		// ==============================================================================

		protected List<Document> getDocumentsRemoved(DocumentType documentType)
		{
			// Lists the documents of one type that were removed in the current revision. The read
			// runs in a rolled-back transaction, and the list is returned whatever the transaction
			// reports.
			List<Document> lst = new List<Document>();
			ResultInfo res = try_transaction_rollback((dbc) =>
			{				
				List<Responce> lr = queryDocuments(documentType, DocumentContentType.path);
				if(lr != null)
				{
					foreach(Responce r in lr)
					{
						// A removal is a path row with a null location whose latest visible row
						// belongs to currentProjectRev. For example, with current revision id 12,
						// a null location from revision 12 is listed, while one from revision 9
						// was removed earlier and is left out.
						if(r.location == null && r.project_revision_id == currentProjectRev.id)
						{
							Document t = null;
							// The object is built from the row itself. Document types other than
							// the four listed leave t null and are skipped.
							switch( documentType)
							{
							case DocumentType.track:
								t = new Track(this, r);
								break;
							case DocumentType.cad:
								t = new Cad(this, r);
								break;
							case DocumentType.sheet:
								t = new Sheet(this, r);
								break;
							case DocumentType.view:
								t = new ViewPoint(this, r);
								break;
							}
							if(t != null)
								lst.Add(t);
						}
					}
				}
				
				return ResultInfo.Ok;
			});
			
			return lst;
		}

		protected List<DocumentPart> getDocumentPartsRemoved(DocumentPartType documentPartType)
		{
			// Lists removed parts the same way getDocumentsRemoved lists documents. Rows removed
			// in the current revision become Sheet or ViewPoint objects, so both classes serve as
			// DocumentPart here as well as Document above.
			List<DocumentPart> lst = new List<DocumentPart>();
			ResultInfo res = try_transaction_rollback((dbc) =>
			{				
				List<Responce> lr = queryDocumentParts(documentPartType, DocumentContentType.path);
				if(lr != null)
				{
					foreach(Responce r in lr)
					{
						if(r.location == null && r.project_revision_id == currentProjectRev.id)
						{
							DocumentPart t = null;
							switch( documentPartType)
							{
							case DocumentPartType.sheet:
								t = new Sheet(this, r);
								break;
							case DocumentPartType.view:
								t = new ViewPoint(this, r);
								break;
							}
							if(t != null)
								lst.Add(t);
						}
					}
				}
				
				return ResultInfo.Ok;
			});
			
			return lst;
		}

		//===============================================================

		private void documentsCacheActionFunc()
		{
			// Runs from vim.MainThreadActions after tryAddDocumentsCacheAction queued it. Clearing
			// doDocumentsCacheAction first lets a change made by one of the handlers below queue a
			// fresh run instead of being lost.
			doDocumentsCacheAction = null;

			bool editorSettingsChanged = _editorSettingsChanged;
			// Each flag or list is taken and reset before its event fires, so changes a handler
			// causes are collected for the next run rather than reported twice or dropped. Events
			// fire in a fixed order: editor settings, viewer scene, home view point, then removed,
			// added and changed documents.
			_editorSettingsChanged = false;
			if(editorSettingsChanged && OnEditorSettingsChanged != null)
				OnEditorSettingsChanged();

			bool viewerSceneChanged = _viewerSceneChanged;
			_viewerSceneChanged = false;
			if(viewerSceneChanged && OnViewerSceneChanged != null)
				OnViewerSceneChanged();

			bool homeViewPointChanged = _documentsCacheHomeViewPointChanged;
			_documentsCacheHomeViewPointChanged = false;
			if(homeViewPointChanged && OnHomeViewPointChanged != null)
				OnHomeViewPointChanged(Prj4_HomeViewPoint);

			// Removed documents are reported before added ones within one run, so a replacement
			// under the same external uuid reaches listeners as a removal followed by an addition.
			List<IDocument> l = _documentsCacheRemoved;
			_documentsCacheRemoved = null;
			if(l != null && OnDocumentListRemoved != null)
				OnDocumentListRemoved(l);

			l = _documentsCacheAdded;
			_documentsCacheAdded = null;
			if(l != null && OnDocumentListAdded != null)
				OnDocumentListAdded(l);

			List<DocumentChange> d = _documentsCacheChanged;
			_documentsCacheChanged = null;
			if(d != null && OnDocumentListChanged != null)
				OnDocumentListChanged(d);
		}

		/// <summary>
		/// doDocumentsCacheAction doubles as the pending marker. While it is not null a run is
		/// already queued, so many changes between main-thread runs lead to one call of
		/// documentsCacheActionFunc.
		/// </summary>
		private void tryAddDocumentsCacheAction()
		{
			if(doDocumentsCacheAction==null)
			{
				doDocumentsCacheAction = documentsCacheActionFunc;
				vim.MainThreadActions.Add(doDocumentsCacheAction);
			}
		}

		private bool isDocumentsCacheEnabled()
		{
			// The cache works only when documents_cache_enabled is set and the runtime includes
			// the Unity flag, which is tested as a bit mask.
			return documents_cache_enabled && ((vim.HostApp.runtime & vim.HostApp.Runtime.Unity) != 0);
		}
		
		private IDocument documentsCacheGet(string ExternalUUID)
		{
			// Unlike isDocumentsCacheEnabled, this checks only the runtime, not
			// documents_cache_enabled. A missing key leaves doc null, so callers get null both for
			// an unknown uuid and for a placeholder.
			if((vim.HostApp.runtime & vim.HostApp.Runtime.Unity) == 0)
				return null;

			IDocument doc = null;
			documents_cache.TryGetValue(ExternalUUID, out doc);
			// a view that an update changed is held by its uuid alone until it is read again
			return doc is ExternalDocumentEntity ? null : doc;
		}

		/// <summary>
		/// Sets the editor settings flag and, when a handler is attached, queues the main-thread
		/// run that raises OnEditorSettingsChanged. The flag is set even with no handler and stays
		/// set until the next run, so a handler attached before a later queued run still receives
		/// it. Passing false, or having viewer_branch_changed_enable off, skips
		/// prj4_do_viewer_branch_changed.
		/// </summary>
		protected void opEditorSettingsChanged(bool update_viewer_branch_changed=true)
		{
			if(!isDocumentsCacheEnabled())
				return;
			
			if(update_viewer_branch_changed && viewer_branch_changed_enable)
				prj4_do_viewer_branch_changed(true);

			this._editorSettingsChanged = true;
			
			if(OnEditorSettingsChanged != null)
				tryAddDocumentsCacheAction();
		}
		
		/// <summary>
		/// Follows the same pattern as opEditorSettingsChanged, for the viewer scene flag and
		/// OnViewerSceneChanged.
		/// </summary>
		protected void opViewerSceneChanged(bool update_viewer_branch_changed=true)
		{
			if(!isDocumentsCacheEnabled())
				return;

			if(update_viewer_branch_changed && viewer_branch_changed_enable)
				prj4_do_viewer_branch_changed(true);
			
			this._viewerSceneChanged = true;
			
			if(OnViewerSceneChanged != null)
				tryAddDocumentsCacheAction();
		}

		/// <summary>
		/// Follows the same pattern for the home view point. The view point itself is read only
		/// when OnHomeViewPointChanged fires.
		/// </summary>
		protected void opHomeViewPointChanged(bool update_viewer_branch_changed=true)
		{
			if(!isDocumentsCacheEnabled())
				return;

			if(update_viewer_branch_changed && viewer_branch_changed_enable)
				prj4_do_viewer_branch_changed(true);
			
			this._documentsCacheHomeViewPointChanged = true;
			
			if(OnHomeViewPointChanged != null)
				tryAddDocumentsCacheAction();
		}

		private void documentsCacheAdd(string ExternalUUID, IDocument doc, bool update_viewer_branch_changed=true)
		{
			// Nothing happens unless the cache is enabled, so outside Unity documents are neither
			// cached nor reported as added.
			if(!isDocumentsCacheEnabled())
				return;

			if(update_viewer_branch_changed && viewer_branch_changed_enable)
				prj4_do_viewer_branch_changed(true);

			// The cache is keyed by external uuid, so each document must be added under its own
			// key once; the placeholder of a changed view gives way to the view read again.
			IDocument held;
			if(documents_cache.TryGetValue(ExternalUUID, out held) && held is ExternalDocumentEntity)
				documents_cache.Remove(ExternalUUID);
			documents_cache.Add(ExternalUUID, doc);

			// The added document is queued only when OnDocumentListAdded has a listener. With no
			// listener the cache still holds it, but nothing is recorded for a later run.
			if(OnDocumentListAdded != null)
			{
				if(_documentsCacheAdded == null)
					_documentsCacheAdded = new List<IDocument>();
				
				_documentsCacheAdded.Add(doc);
				
				tryAddDocumentsCacheAction();
			}
		}
		
		private void documentsCacheRemove(string ExternalUUID, IDocument idoc, bool update_viewer_branch_changed=true)
		{
			if(idoc == null)
				return;
			
			// The removed flag is set before the enabled check, so the document object is marked
			// removed even outside Unity or with the cache off. A null idoc returns before
			// anything changes.
			idoc.removed = true;
			
			if(!isDocumentsCacheEnabled())
				return;
			
			if(update_viewer_branch_changed && viewer_branch_changed_enable)
				prj4_do_viewer_branch_changed(true);
			
			// The entry goes by key alone, so whatever is held under ExternalUUID is dropped, even
			// when it is another object than idoc, such as a placeholder.
			documents_cache.Remove(ExternalUUID);
			
			if(OnDocumentListRemoved != null)
			{
				if(_documentsCacheRemoved == null)
					_documentsCacheRemoved = new List<IDocument>();
				
				_documentsCacheRemoved.Add(idoc);
				
				tryAddDocumentsCacheAction();
			}
		}
	}
}
