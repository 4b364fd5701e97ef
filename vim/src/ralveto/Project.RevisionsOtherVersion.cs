/*
 * Reads and switches the project's current revision and edits project properties and documents in
 * the project database. Each public method does its database work inside db.RunInTransaction. Most
 * of them load or replace the shared _currentProjectRev field, which later calls read, such as
 * Prj4_UpdateCurrentProjectRev, Prj4_SetProjectScopeSettings and Prj4_RemoveDocument through
 * currentProjectRev. Methods that switch revision first call Cancel with their own cancellation
 * action, then call Prj4_updateLocalParams or fireProjectLoaded_User once the revision is set.
 * Some methods close the database and return SQLError on any exception, while others rethrow it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ralveto
{
	public partial class Project: IEnumerable, System.Collections.Generic.IEnumerable<ProjectEntry>, IDisposable
	{
		/// <summary>
		/// Returns the blob of the property row with the given type, captured from inside the
		/// transaction; First throws when no row has that id.
		/// </summary>
		public byte[] Prj4_PropAsBlob( ralveto.db.ProjectPropType type )
		{
			byte[] res = null;
			db.RunInTransaction( (dbc) => {
				res = dbc.Table<ralveto.db.ProjectProp>().Where( row => row.id == type ).First().asBlob;
				return amazon.lib.ResultInfo.Ok;
			});
			return res;
		}

		/// <summary>
		/// Picks the revision to make current. A non-negative number selects the local-branch
		/// revision with that number. Otherwise, or when none matches, it falls back to the
		/// revision named by the last_revision_id property. For example, -1 skips the number
		/// lookup. When that property is 0, _currentProjectRev stays null.
		/// </summary>
		public amazon.lib.ResultInfo Prj4_SetCurrentRev( int project_revision_num )
		{
			Cancel( db_CancellationAction.Prj4_SetCurrentRev0 );
			try
			{
				db.RunInTransaction( (dbc) => {
					_currentProjectRev = null;
					if( project_revision_num >= 0 )
					{
						_currentProjectRev = dbc.Table<ralveto.db.ProjectRev>().Where( row => row.number == project_revision_num && row.branch_type == ralveto.db.ProjectBranchType.local ).FirstOrDefault();
					}
					if( _currentProjectRev == null )
					{
						var last_revision_id = Prj4_PropAsInt( ralveto.db.ProjectPropType.last_revision_id);
						if( last_revision_id != 0 )
						{
							// First throws when last_revision_id names no row. The catch below
							// then closes the database and returns SQLError.
							_currentProjectRev = dbc.Table<ralveto.db.ProjectRev>().Where( row => row.id == last_revision_id ).First();
						}
					}
					return amazon.lib.ResultInfo.Ok;
				});
				// Listeners are notified only after the transaction completed without throwing.
				fireProjectLoaded_User();
			}catch( Exception e )
			{
				db.Close();
				return new amazon.lib.ResultInfo(amazon.lib.Result.SQLError, null, null );
			}
			return amazon.lib.ResultInfo.Ok;
		}

		/// <summary>
		/// Saves the title and local directory properties, then creates or updates the p_settings
		/// content row. Its no_sync_vimed is 0 for a full scene and 1 otherwise.
		/// </summary>
		public amazon.lib.ResultInfo Prj4_SetProjectScopeSettings( string title, string cloud_storage_local_dir, bool is_full_scene )
		{
			try
			{
				db.RunInTransaction( (dbc) => {
					dbc.Update( new ralveto.db.ProjectProp{ id=ralveto.db.ProjectPropType.title, asString=title } );
					dbc.Update( new ralveto.db.ProjectProp{ id=ralveto.db.ProjectPropType.cloud_storage_local_dir, asString=cloud_storage_local_dir } );
					var got = dbc.Table<ralveto.db.Content>( ).Where( row => row.content_type == ralveto.db.ContentType.p_settings).FirstOrDefault();
					if( got == null )
					{
						// A new settings row is tied to _currentProjectRev.id, so a current
						// revision must already be loaded.
						got = new ralveto.db.Content{ uuid=System.Guid.NewGuid().ToString("N"), content_type=ralveto.db.ContentType.p_settings, 
						project_revision_id=_currentProjectRev.id, location=vim.ProjectSettingsLocation.SerializeToBytes(new vim.ProjectSettingsLocation{no_sync_vimed= is_full_scene?0:1} ) };
						dbc.Insert( got );
					}else
					{
						got.location=vim.ProjectSettingsLocation.SerializeToBytes(new vim.ProjectSettingsLocation{no_sync_vimed= is_full_scene?0:1} );
						dbc.Update(got);
					}
					return amazon.lib.ResultInfo.Ok;
				});
				fireProjectLoaded_User();
			}catch( Exception e )
			{
				db.Close();
				return new amazon.lib.ResultInfo(amazon.lib.Result.SQLError, null, null );
			}
			return amazon.lib.ResultInfo.Ok;
		}

		/// <summary>
		/// Writes the in-memory current revision back to its row. Errors close the database and
		/// return SQLError.
		/// </summary>
		public amazon.lib.ResultInfo Prj4_UpdateCurrentProjectRev()
		{
			try
			{
				db.RunInTransaction( (dbc) => {
					dbc.Update( _currentProjectRev );
					return amazon.lib.ResultInfo.Ok;
				});
			}
			catch( Exception e )
			{
				db.Close();
				return new amazon.lib.ResultInfo(amazon.lib.Result.SQLError, null, null );
			}
			return amazon.lib.ResultInfo.Ok;
		}

		/// <summary>
		/// Loads the revision by id; First throws when the id is missing. The current user takes
		/// over the revision only when it has a different author (compared ignoring case) and is on
		/// neither the local nor the cloud branch. For example, a viewer revision by another author
		/// is rewritten and Ok is returned. A local revision, or one the user already authored,
		/// gives NoChanges.
		/// </summary>
		public amazon.lib.ResultInfo Prj4_SetCurrentRev( int project_revision_id, ref int number )
		{
			Cancel( db_CancellationAction.Prj4_SetCurrentRev0_id );
			// Lambdas cannot capture a ref parameter, so the number goes through this local and is
			// copied out after the transaction.
			int rev_number = number;
			try
			{
				var result = db.RunInTransaction( (dbc) => {
					_currentProjectRev = dbc.Table<ralveto.db.ProjectRev>().Where( row =>  row.id == project_revision_id ).First();
					var author_eq = String.Equals( _currentProjectRev.author, vim.UserInfo.CurrentUserEMail, StringComparison.InvariantCultureIgnoreCase );
					var branch_type_eq = _currentProjectRev.branch_type == ralveto.db.ProjectBranchType.local || _currentProjectRev.branch_type == ralveto.db.ProjectBranchType.cloud;
					var chg1 = !author_eq && !branch_type_eq;
					if( chg1 )
					{
						_currentProjectRev.author = vim.UserInfo.CurrentUserEMail;
						dbc.Update( _currentProjectRev );
					}
					Prj4_updateLocalParams();
					rev_number = _currentProjectRev.number;
					if( !chg1 )
						return new amazon.lib.ResultInfo(amazon.lib.Result.NoChanges, null, null );
					return amazon.lib.ResultInfo.Ok;
				});
				number = rev_number;
				return result;
			}catch( Exception e )
			{
				throw;
			}
		}

		/// <summary>
		/// Re-reads the current revision's row by its id, replacing the in-memory object so unsaved
		/// edits to it are dropped. _currentProjectRev must be non-null, since its id is read
		/// before the transaction.
		/// </summary>
		public amazon.lib.ResultInfo Prj4_DiscardCurrentRevisionChanges( ref int number )
		{
			Cancel(db_CancellationAction.Prj4_DiscardCurrentRevisionChanges);
			int project_revision_id = _currentProjectRev.id;
			int rev_number = number;
			try
			{
				var result = db.RunInTransaction( (dbc) => {
					_currentProjectRev = dbc.Table<ralveto.db.ProjectRev>().Where( row => row.id == project_revision_id ).First();
					Prj4_updateLocalParams();
					rev_number = _currentProjectRev.number;
					return amazon.lib.ResultInfo.Ok;
				});
				number = rev_number;
				return result;
			}catch( Exception e )
			{
				throw;
			}
		}

		/// <summary>
		/// Prefers the first viewer-branch revision and otherwise takes the one named by
		/// last_revision_id, then refreshes local parameters and returns it.
		/// </summary>
		public ralveto.db.ProjectRev Prj4_QueryCurrentProjectRev()
		{
			int number = 0;
			try
			{
				db.RunInTransaction(  (dbc) => {
					_currentProjectRev = dbc.Table<ralveto.db.ProjectRev>().Where( row => row.branch_type == ralveto.db.ProjectBranchType.viewer ).FirstOrDefault();
					if( _currentProjectRev == null )
					{
						var last_revision_id = Prj4_PropAsInt( ralveto.db.ProjectPropType.last_revision_id );
						_currentProjectRev = dbc.Table<ralveto.db.ProjectRev>().Where( row => row.id == last_revision_id ).First();
					}else
					{
						number = _currentProjectRev.number;
					}
					Prj4_updateLocalParams();
					return amazon.lib.ResultInfo.Ok;
				});
			}
			catch( Exception e )
			{
				throw;
			}
			return _currentProjectRev;
		}

		/// <summary>
		/// Re-reads the row of the revision returned by queryLastRevision. The method returns null
		/// when queryLastRevision gives null or the row is gone.
		/// </summary>
		public ralveto.db.ProjectRev Prj4_QueryLastResponceRev()
		{
			ralveto.db.ProjectRev rev = null;
			db.RunInTransaction( (dbc) => {
				var last = queryLastRevision();
				if( last == null )
					return new amazon.lib.ResultInfo(amazon.lib.Result.SQLError, null, null );
				rev = dbc.Table<ralveto.db.ProjectRev>().Where( row => row.id == last.id ).FirstOrDefault();
				return amazon.lib.ResultInfo.Ok;
			});
			return rev;
		}

		/// <summary>
		/// Removes a document from the current revision. Each local part is removed, passing its
		/// cached IDocument when the cache is enabled, and any other part type keeps the document
		/// row. A failed part removal returns SQLError before the cache is touched.
		/// </summary>
		public amazon.lib.ResultInfo Prj4_RemoveDocument( int id, IDocument idoc )
		{
			return db.RunInTransaction( (dbc) => {
				var cur = currentProjectRev;
				var doc = dbc.Table<ralveto.db.Document>().Where( row => row.id == id ).First();
				bool keep_document = false;
				var parts = dbc.Table<ralveto.db.DocumentPart>().Where( row => row.document_id == id );
				if( parts != null )
				{
					foreach( var part in parts )
					{
						if( part.type == ralveto.db.DocumentPartType.local )
						{
							IDocument cached = null;
							if( isDocumentsCacheEnabled() )
								cached = documentsCacheGet( part.external_uuid );
							if( !removeDocumentPart( part.id, cached ) )
								return new amazon.lib.ResultInfo(amazon.lib.Result.SQLError, null, null );
						}
						else
						{
							keep_document = true;
						}
					}
				}
				// A document created in this revision that has only local parts is deleted
				// outright, along with its contents in this revision.
				if( doc.created_project_revision_id == cur.id && !keep_document )
				{
					dbc.Delete<ralveto.db.Document>( id );
					var contents = dbc.Table<ralveto.db.DocumentContent>().Where( row => row.document_id == id && row.project_revision_id == cur.id );
					if( contents != null )
					{
						foreach( var content in contents )
						{
							dbc.Delete<ralveto.db.DocumentContent>( content.id );
						}
					}
				}
				else
				{
					// Otherwise removal is recorded as a path content with a null location. With
					// no path content at all, only the cache entry is removed.
					var pathContent = queryDocumentContent( id, ralveto.db.DocumentContentType.path, null );
					if( pathContent != null )
					{
						// A path from an earlier revision gets a new null-location row for this
						// revision, so the earlier revision keeps its own path. A path from this
						// revision is cleared in place.
						if( pathContent.project_revision_id != cur.id )
						{
							var added = new ralveto.db.DocumentContent{ uuid=System.Guid.NewGuid().ToString("N"), type=ralveto.db.DocumentContentType.path,
								document_id=id, location=null, project_revision_id=cur.id };
							dbc.Insert( added );
						}
						else
						{
							var existing = dbc.Table<ralveto.db.DocumentContent>().Where( row => row.id == pathContent.content_id ).First();
							existing.location = null;
							dbc.Update( existing );
						}
						var revContents = dbc.Table<ralveto.db.DocumentContent>().Where( row => row.document_id == id && row.project_revision_id == cur.id );
						if( revContents != null )
						{
							foreach( var content in revContents )
							{
								// All of this revision's other contents for the document are
								// deleted, leaving only the path row.
								if( content.type != ralveto.db.DocumentContentType.path )
									dbc.Delete<ralveto.db.DocumentContent>( content.id );
							}
						}
					}
				}
				// Runs in both branches, so the cache entry is dropped whether the row was deleted
				// or marked.
				documentsCacheRemove( doc.external_uuid, idoc, true );
				return amazon.lib.ResultInfo.Ok;
			});
		}
	}
}
