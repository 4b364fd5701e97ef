/*
 * Reads and writes project parameters and keeps a list of misc-file strings, some JSON items and
 * some name-plus-CRC strings, that are matched, replaced or removed. The same partial class also
 * runs work against a folder-backed SQLite database and tracks whether the viewer branch has
 * changes. Most database changes go through try_transaction_commit or try_transaction_rollback,
 * which lock the connection and open a transaction only when none is already open. Params holds
 * the parameters in memory until writeRevisionParamsLocal marks them for a later flush or writes
 * them into the ".vzr/entries" archive entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using IO = System.IO;

namespace ralveto
{
	public	partial	class	Project :System.IDisposable ,System .Collections .IEnumerable ,System .Collections.Generic.IEnumerable<ProjectEntry > 
	{
		/// <summary>
		/// Applies only to Screenshot and Views items; other types return false and leave the list
		/// as it is. Strings that are not JSON are skipped. The first JSON item with the same guid
		/// is overwritten only if its brief JSON differs. If no guid matches, the item is appended.
		/// Returns true only when the list changed.
		/// </summary>
		bool ReplaceMiscFileItem( System.Collections.Generic.List<string> miscFiles ,Project.MiscFileItem m )
		{
			if ( m.type == Project.FileType.Screenshot || m.type == Project.FileType.Views )
			{
				var i = 0;
				for ( ;i < miscFiles.Count ;i ++ )
				{
					var miscStr = miscFiles[ i ];
					if ( ! IsJsonString( miscStr ) )
						continue;
					var		miscI = LitJson.JsonMapper.ToObject<Project.MiscFileItem>( miscStr );
					if ( m.guid == miscI.guid )
					{
						var		str = m.ToBriefJson();
						if ( miscFiles[ i ] != str )
						{

							miscFiles[ i ] = str;
							return true;
						}
						return false;
					}
				}
				miscFiles.Add( m.ToBriefJson() );
				return true;
			}
			return false;
		}

		/// <summary>
		/// Entries are matched by the name part alone, so a stored string with an older CRC is
		/// replaced by the new name-plus-CRC string. Only the first match is checked. Returns false
		/// when that match is already identical.
		/// </summary>
		bool ReplaceMiscFileItem( System.Collections.Generic.List<string> miscFiles ,string entryName ,long crc )
		{
			var		s = ProjectFile.MakeNameCrc( entryName ,crc );
			for ( var	i = 0 ;	i < miscFiles.Count ;i ++ ) 
			{
				var a = miscFiles[ i ];
				if ( ProjectFile.ExtractName( a ) == entryName )
				{
					if ( miscFiles[ i ] != s )
					{
						amazon.lib.Log.Write( "ReplaceMiscFileItem : '{0}' (replace)" ,s );
						miscFiles[ i ] = s;
						return true;
					}
					else
					{
						return false;
					}
				}
			}
			amazon.lib.Log.Write( "ReplaceMiscFileItem : '{0}' (add)" ,s );
			miscFiles.Add( s );
			return true;
		}

		/// <summary>
		/// Screenshot and Views items are found by FindMiscFiles. Other types are found through
		/// their item path. When the archive still holds that entry, the string to remove is
		/// rebuilt from the entry's current CRC, so removal succeeds only if the stored string
		/// carries that same CRC. Otherwise the first string whose name matches is taken.
		/// </summary>
		bool RemoveFromMiscFiles( System.Collections.Generic.List<string> miscFiles ,Project.MiscFileItem m )
		{
			if ( m == null )
				return false;
			string i = null;
			if ( m.type == Project.FileType.Screenshot || m.type == Project.FileType.Views )
			{
				i = FindMiscFiles( miscFiles ,m );
				if ( i == null )
					return false;
			}
			else
			{
				var	miscName = MakeItemPath( m.type ,m.guid ,true );
				var	en = GetEntry( miscName );
				if ( en == null )
				{
					foreach( var a in miscFiles )
					{

						if ( ProjectFile.ExtractName( a ) == miscName )
						{
							i = a;
							break;
						}
					}
				}
				else
				{
					i = ProjectFile.MakeNameCrc( miscName ,en.Crc );
				}
			}
			return miscFiles.Remove( i );
		}
		public	virtual	void	ClearScreenshotsCache (){}

		/// <summary>
		/// Always returns NoChanges. list stays null when no entry matches, so callers must check
		/// for null rather than for an empty list.
		/// </summary>
		protected	virtual	amazon.lib.Result	GetScreenshotsOrTracks ( FileType fileType, out System.Collections.Generic.List<MiscFileItem> list )
		{

			var result = amazon.lib.Result.NoChanges;

			list = null;

			var info = ItemsInfo[ (int)fileType ];

			var	itemsDir = info.Dir;

			// For types that use thumbnails, the thumbnail subfolder is scanned instead of the
			// items folder itself.
			if ( info.NeedThumbnail )
				itemsDir = itemsDir + '/' + ThumbnailDir;

			foreach ( var	e in this )
			{
				// Backslashes are normalised so Windows-style entry paths compare equal to
				// itemsDir. Only files directly inside that folder match, not files in deeper
				// subfolders.
				if ( e.IsFile && System.IO.Path.GetDirectoryName( e.Name ).Replace( '\\' ,'/' ) == itemsDir )
				{
					var	m = new MiscFileItem { title = System.IO.Path.GetFileName( e.Name ) };
					if ( list == null )
						list = new System.Collections.Generic.List<MiscFileItem>();
					list.Add( m );
				}
			}

			return result;
		}

		public	void	AddViewpoint ( vim.SViewPoint vp )
		{
			var	stream = new System.IO.MemoryStream();
			
			vim.SViewPoint.Serialize( stream ,vp );
			try
			{
				// The lambda supplies vp.guid while SaveItem runs. The finally block clears it
				// even if SaveItem throws, so later saves don't pick up this viewpoint's guid. Any
				// exception from SaveItem is swallowed.
				ItemNewGuidFunc = () => vp.guid;
				SaveItem( vp.name ,stream ,FileType.Views ,null ,null );
			}
			catch {}
			finally
			{
				ItemNewGuidFunc = null;
			}
		}

		public Storage storage { get { return _storage; } set { _storage = value; } }

		/// <summary>
		/// The author is always stored in memory. The revision parameters are updated and flushed
		/// only when the project is open.
		/// </summary>
		public void WriteProjectParams( string lastAuthor ,DateTime date ,bool setSyncDate = false )
		{
			Params.author = lastAuthor;

			if ( IsOpened )
			{
				writeRevisionParamsLocal( date ,setSyncDate );

				FlushAndSave();
			}
		}

		public void writeRevisionParamsLocal ( DateTime date ,bool setSyncDate = false ,bool saveToZip = false )
		{
			if ( setSyncDate )
			{
				// The "s" format gives the sortable yyyy-MM-ddTHH:mm:ss pattern, with no time
				// zone.
				Params.syncDate = date.ToString( "s" );
			}
			if ( saveToZip )
			{
				var	paramStream = Params.SaveToStream();
				// Writes the serialized parameters straight into the archive. The other branch
				// only sets the PARAMS flag, so the write happens at a later flush.
				ReplaceFileInZIP( ".vzr/entries" ,paramStream ,date ,true );
			}
			else
			{
				updateFlags |= ChangesFlags.PARAMS;
			}
		}
		public ProjectParams Params
		{
			get
			{
				// On the first read after localParams is set, a clone is kept in localParamsCopy
				// as a snapshot. If cloning fails, the snapshot is a blank ProjectParams. The
				// getter still returns the live localParams, not the copy.
				if ( localParamsCopy == null && localParams != null )
				{
					try
					{
						localParamsCopy = localParams.Clone();
					}
					catch ( Exception exc )
					{
						localParamsCopy = new ProjectParams();
						amazon.lib.Log.Write( "Clone params : {0}" ,exc );
					}
				}
				return localParams;
			}
			set
			{
				localParams = value;
			}
		}
		public	void	getParamsFromStream ( System.IO.Stream stream ,DateTime dt )
		{
			var	reader = new System.IO.StreamReader( stream );
			var js = reader.ReadToEnd();
			try
			{
				// On success the parsed object replaces localParams and takes dt as its local
				// date.
				localParams = LitJson.JsonMapper.ToObject<ProjectParams>( js );
				localParams.localDate = dt;
			}
			catch ( LitJson.JsonException )
			{
				// Falls back to a plain three-line format: revision, author and bucket name, in
				// that order. localParams here is the object that existed before the failed parse.
				// syncDate comes from that object's own localDate, not from dt.
				var sr = new System.IO.StringReader( js );
				localParams.revision = sr.ReadLine();
				localParams.author = sr.ReadLine();
				localParams.bucketName = sr.ReadLine();
				localParams.syncDate = localParams.localDate.ToString( "s" );
			}
			catch ( Exception )
			{
				// On any other failure localParams is left as it was and the error is only logged.
				amazon.lib.Log.Write( "'{0}' : Failed to get project params from [{1}]" ,Name ,js );
			}

		}
		public	ProjectParams	getRevisionParamsLocal ( string bucketName = null )
		{
			// Resets localParams first, so a failed read doesn't leave old parameters behind.
			localParams = null;
			try
			{
				localParams = new ProjectParams ( ) { bucketName = bucketName };
				DateTime	dt;
				using ( var	stream = ExtractFileToStream( ".vzr/entries" ,out dt ) )
				{
					if ( stream == null )
					{
						// When the entries file is missing, the method returns null, but
						// localParams still holds a fresh object with the bucket name and
						// DateTime.MinValue.
						localParams.localDate = DateTime.MinValue;
						return	null;
					}
					getParamsFromStream( stream ,dt );
				}
			}
			catch ( System.IO.IOException exc )
			{
				amazon.lib.Log.Write ( "getRevisionParamsLocal : {0}" ,exc.Message );
			}
			return	localParams;
		} // string getRevisionParamsLocal ( )


		public	bool	Prj4_IsViewerBranchChanged ()
		{
			return viewer_branch_changed;
		}
		/// <summary>
		/// Enables the documents cache before recomputing. It raises OnViewerBranchChanged every
		/// time, even when the value has not changed, unlike prj4_do_viewer_branch_changed below.
		/// </summary>
		public	void	Prj4_UpdateViewerBranchChanges ()
		{
			documents_cache_enabled = true;
			bool changed = prj4_is_viewer_branch_changed();
			viewer_branch_changed = changed;

			if ( OnViewerBranchChanged != null )
				OnViewerBranchChanged( changed );
		}
		void	prj4_do_viewer_branch_changed ( bool changed = true )
		{
			// Raises the event only when the flag actually flips.
			if ( viewer_branch_changed != changed )
			{
				viewer_branch_changed = changed;
				if ( OnViewerBranchChanged != null )
					OnViewerBranchChanged( changed );
			}
		}
		public	bool	prj4_is_viewer_branch_changed ()
		{
			// Checks run in order. With no branch, or a viewer branch on a local project, there
			// are no changes. A changed title or home viewpoint counts as a change. Otherwise the
			// branch counts as changed when it is not empty.
			var curRev = currentProjectRev;
			if ( curRev.branch_type == ralveto.db.ProjectBranchType.none )
				return false;
			if ( IsLocal && curRev.branch_type == ralveto.db.ProjectBranchType.viewer )
				return	false;
			if ( Prj4_PropAsBool( ralveto.db.ProjectPropType.title_changed ) )
				return true;
			if ( Prj4_PropAsBool( ralveto.db.ProjectPropType.home_viewpoint_changed ) )
				return true;
			return	! Prj4_IsEmptyBranch( curRev );
		}


		public	void	Prj4_FixConvertCloudProject2to4()
		{
			// Sets the version to "v4.00" and reloads the parameters within one transaction. The
			// lambda returns Ok, so the change is committed unless something throws.
			try_transaction_commit( (dbc) => 
			{
				ralveto.db.ProjectRev	rev = currentProjectRev;
				rev.project_version = "v4.00";
				dbc.Update(rev );
				Prj4_getProjectParams(null );
			return	amazon.lib.ResultInfo.Ok;
			} );

		}

		private void prj4_remove_editor_content( SQLite.SQLiteConnection dbc)
		{
			foreach( var doc in dbc.Table<ralveto.db.Document>() )
			{
				if ( doc.type == ralveto.db.DocumentType.cad )
				{
						// Every content type of a CAD document is deleted except path and link,
						// which keep its source location.
						for (var c = 0 ; c < (int)ralveto.db.DocumentContentType.SIZE ; c++ )
						{
							if ( c == (int)ralveto.db.DocumentContentType.path || c == (int)ralveto.db.DocumentContentType.link )
								continue;
							var old_cont = queryDocumentContent (doc.id ,(ralveto.db.DocumentContentType)c);
						if ( old_cont != null )
							dbc.Delete<ralveto.db.DocumentContent>( old_cont.content_id );
						}
				}
			}
		}

		public	amazon.lib.ResultInfo	prj4_local_to_local( bool exclude_editor_content = false )
		{
			// Returned when no viewer revision can be selected.
			var r = new amazon.lib.ResultInfo ( amazon.lib.Result.WrongParameters, null, null );

			Prj4_selectViewerRevision();
			var	cur = _currentProjectRev;
			if ( cur == null )
				return r;

			// Only projects older than v4.00 get the transaction. With exclude_editor_content
			// false, it commits with nothing changed. The project version is not updated here.
			if ( ProjectParams.CompareVersions( cur.project_version , "v4.00" ) < 0 )
				return try_transaction_commit((dbc) =>
				{
					if ( exclude_editor_content )
						prj4_remove_editor_content( dbc );
					return	new amazon.lib.ResultInfo ( amazon.lib.Result.OK ,null ); ;
				});

			return amazon.lib.ResultInfo.Ok;
		}
	} // partial	class	Project

	public	partial	class	Project	:System.IDisposable ,System .Collections .IEnumerable ,System .Collections.Generic.IEnumerable<ProjectEntry >
	{
		public	bool	IsFolderStorage			{	get { return storage is FolderStorage; } }

		public	SQLite.SQLiteConnection sqliteConnection
		{
			get
			{
				// When the storage isn't a FolderStorage, the stack trace is logged and the cast
				// below yields null, so reading .dbc throws. The transaction helpers catch this
				// and return UnexpectedError.
				if ( !( storage is FolderStorage ) )
				{
					amazon.lib.Log.Write( "!(storage is FolderStorage)" );
					amazon.lib.Log.Write( "{0}" ,System.Environment.StackTrace );

				}
				#pragma warning disable CS0618 // Тип или член устарел
				return	( storage as FolderStorage ).dbc;
				#pragma warning restore CS0618 // Тип или член устарел
			}
		}

		public	string	Prj4_FolderPath()			
		{
			#pragma warning disable CS0618 // Тип или член устарел
			return	( storage as FolderStorage ).folderPath;
			#pragma warning restore CS0618 // Тип или член устарел
		}

		public	string	toRelPath(string fullPath )
		{
			if ( string.IsNullOrEmpty( fullPath ) )
				return	fullPath;
			// The trailing backslash makes the folder count as a directory in the relative-path
			// calculation. Null or empty input is returned unchanged.
			return	ralveto.Utils.SafeMakeRelativePath( Prj4_FolderPath() + '\\' ,fullPath );
		}

		/// <summary>
		/// Runs func inside a transaction that is always rolled back, even on success, so func's
		/// changes are never kept. When a transaction is already open, it neither begins nor rolls
		/// back and leaves the outcome to the outer caller. The lock serializes all work on the
		/// shared connection.
		/// </summary>
		protected	amazon.lib.ResultInfo	try_transaction_rollback ( Func<SQLite.SQLiteConnection ,amazon.lib.ResultInfo> func )
		{
			SQLite.SQLiteConnection	dbc = null;
			try
			{
				dbc = sqliteConnection;
			}
			catch ( Exception exc )
			{
				amazon.lib.Log.Write( exc.ToString() );
				return	new amazon.lib.ResultInfo ( amazon.lib.Result.UnexpectedError ,null ,exc );
			}
			lock ( dbc )
			{
				bool	inTransaction = dbc.IsInTransaction;
				try
				{
					if ( ! inTransaction )
						dbc.BeginTransaction();
					return	func( dbc );
				}
				catch ( SQLite.SQLiteException exc )
				{
					amazon.lib.Log.Write( exc.ToString() );
					// Exceptions become ResultInfo codes instead of propagating. SQLite errors
					// carry the SQLite result code as text.
					return	new amazon.lib.ResultInfo ( amazon.lib.Result.SQLError ,exc.Result.ToString() ,exc );
				}
				catch ( System.IO.IOException exc )
				{
					amazon.lib.Log.Write( exc.ToString() );
					return	new amazon.lib.ResultInfo ( amazon.lib.Result.IOError ,null ,exc );
				}
				catch ( Exception exc )
				{
					amazon.lib.Log.Write( exc.ToString() );
					return	new amazon.lib.ResultInfo ( amazon.lib.Result.UnexpectedError ,null ,exc );
				}
				finally
				{
					if ( ! inTransaction )
						dbc.Rollback();
				}
			}
		}

		protected	amazon.lib.ResultInfo	try_transaction_commit ( Func<SQLite.SQLiteConnection ,amazon.lib.ResultInfo> func )
		{
			SQLite.SQLiteConnection	dbc = null;
			try
			{
				dbc = sqliteConnection;
			}
			catch ( Exception exc )
			{
				amazon.lib.Log.Write( exc.ToString() );
				return	new amazon.lib.ResultInfo ( amazon.lib.Result.UnexpectedError ,null ,exc );
			}
			lock ( dbc )
			{
				bool	inTransaction = dbc.IsInTransaction;
				try
				{
					if ( ! inTransaction )
						dbc.BeginTransaction();
					// func decides the outcome: only Result.OK commits, and any other result rolls
					// back. In a nested call, nothing is committed or rolled back here, and the
					// outer transaction decides.
					var	result = func( dbc );
					if ( ! inTransaction )
					{
						if ( result.res == amazon.lib.Result.OK )
							dbc.Commit();
						else
							dbc.Rollback();
					}
					return	result;
				}
				catch ( SQLite.SQLiteException exc )
				{
					amazon.lib.Log.Write( exc.ToString() );
					// Rolls back only the transaction this call opened. An outer transaction is
					// left open for its owner.
					if ( ! inTransaction )
						dbc.Rollback();
					return	new amazon.lib.ResultInfo ( amazon.lib.Result.SQLError ,exc.Result.ToString() ,exc );
				}
				catch ( System.IO.IOException exc )
				{
					amazon.lib.Log.Write( exc.ToString() );
					if ( ! inTransaction )
						dbc.Rollback();
					return	new amazon.lib.ResultInfo ( amazon.lib.Result.IOError ,null ,exc );
				}
				catch ( Exception exc )
				{
					amazon.lib.Log.Write( exc.ToString() );
					if ( ! inTransaction )
						dbc.Rollback();
					return	new amazon.lib.ResultInfo ( amazon.lib.Result.UnexpectedError ,exc.Message ,exc );
				}
			}
		}

	} // partial	class	Project
}
