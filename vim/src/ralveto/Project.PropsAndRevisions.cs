/*
 * Stores and reads typed project properties, selects the current project revision, answers
 * permission checks and runs the revision-aware SQLite queries for a project. Every database
 * access goes through a delegate that is handed to try_transaction_rollback for reads, to
 * try_transaction_commit for writes, or to query_try for raw queries. The selected revision is
 * cached in _currentProjectRev, and its number and project_version are copied into localParams
 * whenever the selection changes. Revision-scoped queries default to currentProjectRev, so they
 * select the latest main revision on first use. Permission checks read Params.Permissions, which
 * Prj4_getProjectParams fills only when the stored permissions pass its checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.Security.Cryptography;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using SQLite;
using ralveto.db;

namespace ralveto
{
	public partial class Project : IEnumerable<ProjectEntry>, IDisposable
	{
		/// <summary>
		/// Rebuilds localParams from the stored properties and keeps the license id and role from
		/// the previous instance across the rebuild. If project_created is false, the result
		/// carries only the given bucketName and the license fields.
		/// </summary>
		protected ProjectParams Prj4_getProjectParams( string bucketName = null )
		{
			int license_id = 0;
			vim.UserInfo.UserRole license_role = vim.UserInfo.UserRole.NONE; 

			// The license fields are captured here because localParams is replaced below.
			if( localParams != null ) {
				license_id = localParams.license_id;
				license_role = localParams.license_role;
			}
			localParams = null;

			try_transaction_rollback( delegate ( SQLiteConnection dbc ) {
				localParams = new ProjectParams{ bucketName = bucketName };

				bool project_created = Prj4_PropAsBool( ProjectPropType.project_created );
				if( project_created ) {
					localParams.title = Prj4_PropAsString( ProjectPropType.title );
					// Once the project is marked as created, the stored bucket_name replaces the
					// bucketName argument, even when the stored value is null.
					localParams.bucketName = Prj4_PropAsString( ProjectPropType.bucket_name );

					string api = Prj4_PropAsString( ProjectPropType.cloud_storage_api );
					string ldir = Prj4_PropAsString( ProjectPropType.cloud_storage_local_dir );
					// A CloudStorage entry is created when either the API or the local directory
					// is non-empty, so a project with neither gets a null cloudStorage.
					if( !String.IsNullOrEmpty( api ) || !String.IsNullOrEmpty( ldir ) )
						localParams.cloudStorage = new ProjectParams.CloudStorage{ api = api, localDir = ldir };

					localParams.revisionBeforeDetaching = Prj4_PropAsString( ProjectPropType.revisionBeforeDetaching );
					localParams.bucketNameBeforeDetaching = Prj4_PropAsString( ProjectPropType.bucketNameBeforeDetaching );

					// Prj4_selectRevisonByNumber( -1 ) picks the main revision with the highest
					// number and falls back to the newest viewer revision. It runs only when
					// nothing is cached, so an existing selection is kept.
					if( Prj4_IsEmpty() )
						Prj4_selectRevisonByNumber( -1 );

					localParams.version = _currentProjectRev.project_version;
					localParams.revision = _currentProjectRev.number.ToString();

					// Permissions are loaded only for projects that have a bucket name and a
					// stored permissions blob.
					if( !String.IsNullOrEmpty( localParams.bucketName ) ) {
						var blob = Prj4_PropAsBlob( ProjectPropType.permissions );
						if( blob != null ) {
							var perm = vim.SPermissions.Deserialize( blob );
							// The deserialized permissions are accepted only when they hold at
							// least 36 ops and belong to the current user, with the email compared
							// case-insensitively. Otherwise Permissions stays null, and the remote
							// checks below then deny everything.
							if( perm.ops.Count >= 36 && String.Equals( perm.email, vim.UserInfo.CurrentUserEMail, StringComparison.InvariantCultureIgnoreCase ) )
								localParams.Permissions = perm;
						}
					}
				}

				return amazon.lib.ResultInfo.Ok;
			} );

			localParams.license_id = license_id;
			localParams.license_role = license_role;
			return localParams;
		}

		/// <summary>
		/// Folder-backed storage rebuilds the parameters from the local database. Any other storage
		/// goes to getRevisionParamsLocal.
		/// </summary>
		public ProjectParams Prj4_getRevisionParamsLocal( string bucketName = null )
		{
			if( storage is FolderStorage )
				return this.Prj4_getProjectParams( bucketName );
			else
				return this.getRevisionParamsLocal( bucketName );
		}

		/// <summary>
		/// Reads the property row keyed by the enum value cast to int. It returns 0 when no row is
		/// found.
		/// </summary>
		public int Prj4_PropAsInt( ProjectPropType type )
		{
			int res = 0;
			try_transaction_rollback( delegate ( SQLiteConnection dbc ) {
				var p = dbc.Get<ProjectProp>( ( int ) type );
				if( p != null )
					res = p.asInt;

				return amazon.lib.ResultInfo.Ok;
			} );
			return res;
		}

		/// <summary>
		/// Same lookup as Prj4_PropAsInt, and it returns false when no row is found.
		/// </summary>
		public bool Prj4_PropAsBool( ProjectPropType type )
		{
			bool res = false;
			try_transaction_rollback( delegate ( SQLiteConnection dbc ) {
				var p = dbc.Get<ProjectProp>( ( int ) type );
				if( p != null )
					res = p.asBool;

				return amazon.lib.ResultInfo.Ok;
			} );
			return res;
		}

		/// <summary>
		/// Same lookup, and it returns null when no row is found. Callers such as
		/// Prj4_getProjectParams test the result with String.IsNullOrEmpty.
		/// </summary>
		public string Prj4_PropAsString( ProjectPropType type )
		{
			string res = null;
			try_transaction_rollback( delegate ( SQLiteConnection dbc ) {
				var p = dbc.Get<ProjectProp>( ( int ) type );
				if( p != null )
					res = p.asString;

				return amazon.lib.ResultInfo.Ok;
			} );
			return res;
		}

		/// <summary>
		/// Same lookup, and it returns DateTime.MinValue when no row is found, so callers can test
		/// for that value to detect a missing property.
		/// </summary>
		public DateTime Prj4_PropAsDateTime( ProjectPropType type )
		{
			DateTime res = DateTime.MinValue;
			try_transaction_rollback( delegate ( SQLiteConnection dbc ) {
				var p = dbc.Get<ProjectProp>( ( int ) type );
				if( p != null )
					res = p.asDateTime;

				return amazon.lib.ResultInfo.Ok;
			} );
			return res;
		}

		/// <summary>
		/// Same lookup, and it returns null when no row is found. rslt is kept but is not part of
		/// the result.
		/// </summary>
		public byte[] Prj4_PropAsBlob( ProjectPropType type )
		{
			byte[] res = null;
			var rslt = try_transaction_rollback( delegate ( SQLiteConnection dbc ) {
				var p = dbc.Get<ProjectProp>( ( int ) type );
				if( p != null )
					res = p.asBlob;

				return amazon.lib.ResultInfo.Ok;
			} );
			return res;
		}

		/// <summary>
		/// Writes an integer property by updating the row whose key is the property type, inside a
		/// committing transaction. The ResultInfo from the transaction helper is passed back to the
		/// caller.
		/// </summary>
		protected amazon.lib.ResultInfo Prj4_PropSet( ProjectPropType type, int val )
		{
			var rslt = try_transaction_commit( delegate ( SQLiteConnection dbc ) {
				// Only asInt is assigned on the new object; the other typed members keep their
				// defaults.
				var prop = new ProjectProp{ id = type, asInt = val };
				dbc.Update( prop );

				return amazon.lib.ResultInfo.Ok;
			} );

			return rslt;
		}

		/// <summary>
		/// Bool variant of the setter; only asBool is assigned before the update.
		/// </summary>
		protected amazon.lib.ResultInfo Prj4_PropSet( ProjectPropType type, bool val )
		{
			var rslt = try_transaction_commit( delegate ( SQLiteConnection dbc ) {
				var prop = new ProjectProp{ id = type, asBool = val };
				dbc.Update( prop );

				return amazon.lib.ResultInfo.Ok;
			} );

			return rslt;
		}

		/// <summary>
		/// String variant of the setter; only asString is assigned before the update.
		/// </summary>
		protected amazon.lib.ResultInfo Prj4_PropSet( ProjectPropType type, string val )
		{
			var rslt = try_transaction_commit( delegate ( SQLiteConnection dbc ) {
				var prop = new ProjectProp{ id = type, asString = val };
				dbc.Update( prop );

				return amazon.lib.ResultInfo.Ok;
			} );

			return rslt;
		}

		/// <summary>
		/// DateTime variant of the setter; only asDateTime is assigned before the update.
		/// </summary>
		protected amazon.lib.ResultInfo Prj4_PropSet( ProjectPropType type, DateTime val )
		{
			var rslt = try_transaction_commit( delegate ( SQLiteConnection dbc ) {
				var prop = new ProjectProp{ id = type, asDateTime = val };
				dbc.Update( prop );

				return amazon.lib.ResultInfo.Ok;
			} );

			return rslt;
		}

		/// <summary>
		/// Blob variant of the setter; only asBlob is assigned before the update.
		/// </summary>
		protected amazon.lib.ResultInfo Prj4_PropSet( ProjectPropType type, byte[] val )
		{
			var rslt = try_transaction_commit( delegate ( SQLiteConnection dbc ) {
				var prop = new ProjectProp{ id = type, asBlob = val };
				dbc.Update( prop );

				return amazon.lib.ResultInfo.Ok;
			} );

			return rslt;
		}

		/// <summary>
		/// Serializes the in-memory Params.Permissions back into the permissions property. When
		/// Permissions is null, nothing is written and Ok is still returned.
		/// </summary>
		public amazon.lib.ResultInfo updateProjectPropPermisions()
		{
			var rslt = try_transaction_commit( delegate ( SQLiteConnection dbc ) {
				if( this.Params.Permissions != null ) {
					var prop = new ProjectProp{ id = ProjectPropType.permissions,
												asBlob = vim.SPermissions.SerializeToBytes( this.Params.Permissions ) };
					dbc.Update( prop );
				}

				return amazon.lib.ResultInfo.Ok;
			} );

			return rslt;
		}

		/// <summary>
		/// Local projects allow every operation. Remote projects need loaded permissions and ask
		/// them for the User role.
		/// </summary>
		public bool IsEnable( vim.Marker.OP op )
		{
			if( IsLocal )
				return true;

			if( this.Params.Permissions == null )
				return false;

			return this.Params.Permissions.IsEnable( vim.Marker.PermissionRole.User, op );
		}

		/// <summary>
		/// True only when neither Edit3d nor Append3d is allowed; either of the two is enough to
		/// enable 3D editing.
		/// </summary>
		public bool isDisableEdit3d()
		{
			return !IsEnable( vim.Marker.OP.Edit3d ) && !IsEnable( vim.Marker.OP.Append3d );
		}

		/// <summary>
		/// 2D counterpart of isDisableEdit3d, built from Edit2d and Append2d.
		/// </summary>
		public bool isDisableEdit2d()
		{
			return !IsEnable( vim.Marker.OP.Edit2d ) && !IsEnable( vim.Marker.OP.Append2d );
		}

		/// <summary>
		/// This is the logical negation of isDisableEdit3d.
		/// </summary>
		public bool IsEnableCreate3d()
		{
			return IsEnable( vim.Marker.OP.Edit3d ) || IsEnable( vim.Marker.OP.Append3d );
		}

		/// <summary>
		/// Edit3d allows editing any cad. Append3d allows it only when the cad's author matches the
		/// current user's email, compared case-insensitively, and the Author role also allows
		/// Append3d. For example, a user with Append3d opening someone else's cad gets false.
		/// </summary>
		public bool IsEnableEdit( Cad cad )
		{
			if( cad == null )
				return false;

			if( IsLocal )
				return true;

			if( this.Params.Permissions == null )
				return false;

			if( IsEnable( vim.Marker.OP.Edit3d ) )
				return true;

			// A user with Append3d who is not the author falls through to false here.
			if( IsEnable( vim.Marker.OP.Append3d ) )
				if( String.Equals( cad.author, vim.UserInfo.CurrentUserEMail, StringComparison.InvariantCultureIgnoreCase ) )
					return this.Params.Permissions.IsEnable( vim.Marker.PermissionRole.Author, vim.Marker.OP.Append3d );

			return false;
		}

		/// <summary>
		/// Without a cad this is only a general 2D check; IsEnable already returns true for local
		/// projects.
		/// </summary>
		public bool IsEnableCreate2d( Cad cad = null )
		{
			if( cad == null )
				return IsEnable( vim.Marker.OP.Edit2d ) || IsEnable( vim.Marker.OP.Append2d );

			// With a cad, the same rule as IsEnableEdit( Cad ) applies, using the 2D operations.
			if( IsLocal )
				return true;

			if( this.Params.Permissions == null )
				return false;

			if( IsEnable( vim.Marker.OP.Edit2d ) )
				return true;

			if( IsEnable( vim.Marker.OP.Append2d ) )
				if( String.Equals( cad.author, vim.UserInfo.CurrentUserEMail, StringComparison.InvariantCultureIgnoreCase ) )
					return this.Params.Permissions.IsEnable( vim.Marker.PermissionRole.Author, vim.Marker.OP.Append2d );

			return false;
		}

		/// <summary>
		/// Applies the cad rule to sheets, but picks the author field by the kind of sheet.
		/// </summary>
		public bool IsEnableEdit( Sheet sheet )
		{
			if( sheet == null )
				return false;

			if( IsLocal )
				return true;

			if( this.Params.Permissions == null )
				return false;

			if( IsEnable( vim.Marker.OP.Edit2d ) )
				return true;

			if( IsEnable( vim.Marker.OP.Append2d ) ) {
				// Part sheets are matched against doc_author, and other sheets against their own
				// author.
				if( sheet.IsPart ) {
					if( String.Equals( sheet.doc_author, vim.UserInfo.CurrentUserEMail, StringComparison.InvariantCultureIgnoreCase ) )
						return this.Params.Permissions.IsEnable( vim.Marker.PermissionRole.Author, vim.Marker.OP.Append2d );
				} else {
					if( String.Equals( sheet.author, vim.UserInfo.CurrentUserEMail, StringComparison.InvariantCultureIgnoreCase ) )
						return this.Params.Permissions.IsEnable( vim.Marker.PermissionRole.Author, vim.Marker.OP.Append2d );
				}
			}

			return false;
		}

		/// <summary>
		/// Sync is allowed when the User role has any one of the seven listed edit or append
		/// operations. The checks go to Permissions directly, so the IsLocal shortcut happens only
		/// once, at the top.
		/// </summary>
		public bool IsEnableSync()
		{
			if( IsLocal )
				return true;

			if( this.Params.Permissions == null )
				return false;

			return this.Params.Permissions.IsEnable( vim.Marker.PermissionRole.User, vim.Marker.OP.Edit3d ) ||
				   this.Params.Permissions.IsEnable( vim.Marker.PermissionRole.User, vim.Marker.OP.Append3d ) ||
				   this.Params.Permissions.IsEnable( vim.Marker.PermissionRole.User, vim.Marker.OP.Edit2d ) ||
				   this.Params.Permissions.IsEnable( vim.Marker.PermissionRole.User, vim.Marker.OP.Append2d ) ||
				   this.Params.Permissions.IsEnable( vim.Marker.PermissionRole.User, vim.Marker.OP.EditVideotracks ) ||
				   this.Params.Permissions.IsEnable( vim.Marker.PermissionRole.User, vim.Marker.OP.EditViewpoints ) ||
				   this.Params.Permissions.IsEnable( vim.Marker.PermissionRole.User, vim.Marker.OP.ChangeMetadata );
		}

		
		/// <summary>
		/// Creates a new project in one committing transaction. It inserts a viewer revision
		/// numbered 0 at version v4.00, marks the project as created, stores the title and local
		/// directory, and attaches a project-settings content row. It returns the revision when the
		/// transaction reports Ok, and null otherwise.
		/// </summary>
		public ProjectRev initProjectV4( string name, bool is_full_scene = true, string cloud_storage_local_dir = null  )
		{
			ProjectRev db_revision_viewer  = null;

			var rslt = try_transaction_commit( delegate ( SQLiteConnection dbc ) {

				// The uuid uses the "N" format, which is 32 hex digits without hyphens. created is
				// stored in UTC.
				db_revision_viewer =  new ProjectRev{ uuid = Guid.NewGuid().ToString( "N" ),
					branch_type = ProjectBranchType.viewer,
					branch_folder = null,
					author = vim.UserInfo.CurrentUserEMail,
					created = DateTime.Now.ToUniversalTime(),
					project_version = "v4.00",
					home_viewpoint_uuid = null,
					number = 0 };
				// The revision is inserted before the content row, because content_ps reads
				// db_revision_viewer.id, which is read after this Insert.
				dbc.Insert( db_revision_viewer );

					dbc.Update( new ProjectProp{ id = ProjectPropType.project_created, asBool = true } );
					dbc.Update( new ProjectProp{ id = ProjectPropType.title, asString = name } );
					dbc.Update( new ProjectProp{ id = ProjectPropType.cloud_storage_local_dir, asString = cloud_storage_local_dir } );

				// no_sync_vimed is 0 for a full scene and 1 otherwise.
				var content_ps = new ralveto.db.Content{ uuid = Guid.NewGuid().ToString( "N" ),
					content_type = ralveto.db.ContentType.p_settings,
					project_revision_id = db_revision_viewer.id,
					location = vim.ProjectSettingsLocation.SerializeToBytes( new vim.ProjectSettingsLocation{ no_sync_vimed = is_full_scene ? 0 : 1 } ) };

				dbc.Insert( content_ps );


				return amazon.lib.ResultInfo.Ok;
			} );

			if( rslt.IsOk )
				return db_revision_viewer;
			
			return null;
		}

		/// <summary>
		/// Marks the project as created and rewrites its title and local directory every time. It
		/// adds a first main revision, number 1 at version v4.01, with its settings content only
		/// when no main revisions exist yet. The return value is true when the commit reports Ok.
		/// </summary>
		public bool updateProjectForUploadV4( string title, bool is_full_scene = true, string cloud_storage_local_dir = null )
		{
			var rslt = try_transaction_commit( delegate ( SQLiteConnection dbc ) {

				
					dbc.Update( new ProjectProp{ id = ProjectPropType.project_created, asBool = true } );
					dbc.Update( new ProjectProp{ id = ProjectPropType.title, asString = title } );
					dbc.Update( new ProjectProp{ id = ProjectPropType.cloud_storage_local_dir, asString = cloud_storage_local_dir } );

				// The list holds main-branch revisions only, so a project with nothing but a
				// viewer revision still gets revision 1 created below.
				var revisions = Prj4_GetListRevisions();

				if (revisions.Count > 0) {
					// update - do nothing just update project props

				} else {
					// LOCAL PROJECT or UPDATE LOCAL PROJECT -- first revision 
					var db_revision_viewer =  new ProjectRev{ uuid = Guid.NewGuid().ToString( "N" ),
						branch_type = ProjectBranchType.main,
						branch_folder = null,
						author = vim.UserInfo.CurrentUserEMail,
						created = DateTime.Now.ToUniversalTime(),
						project_version = "v4.01",
						home_viewpoint_uuid = null,
						number = 1 };
				
					// As in initProjectV4, the revision goes in first because the settings content
					// refers to db_revision_viewer.id.
					dbc.Insert( db_revision_viewer );

					var content_ps = new ralveto.db.Content{ uuid = Guid.NewGuid().ToString( "N" ),
						content_type = ralveto.db.ContentType.p_settings,
						project_revision_id = db_revision_viewer.id,
						location = vim.ProjectSettingsLocation.SerializeToBytes( new vim.ProjectSettingsLocation{ no_sync_vimed = is_full_scene ? 0 : 1 } ) };

				   dbc.Insert( content_ps );
				}

				return amazon.lib.ResultInfo.Ok;
			} );


			return rslt.IsOk;
		}


		/// <summary>
		/// Reports whether no revision is cached. It does not query the database, so it can be true
		/// before the first selection even when revisions exist.
		/// </summary>
		public bool Prj4_IsEmpty()
		{
			return _currentProjectRev == null;
		}

		/// <summary>
		/// Lazily selects the latest main revision, or the newest viewer revision as a fallback, on
		/// first read. It can still return null when the table holds neither kind.
		/// </summary>
		public ProjectRev currentProjectRev
		{
			get
			{
				if( _currentProjectRev == null )
					this.Prj4_selectRevisonByNumber( -1 );
				return _currentProjectRev;
			}
		}

		/// <summary>
		/// The backing value is replaced only when the new revision is a different object
		/// reference.
		/// </summary>
		private ProjectRev _currentProjectRev
		{
			get
			{
				return __currentProjectRev;
			}
			set
			{
				if( __currentProjectRev != value )
					__currentProjectRev = value;
			}
		}

		/// <summary>
		/// False when nothing is cached; it does not trigger a lazy selection.
		/// </summary>
		public bool Prj4_currentProjectRevIsMain()
		{
			if( _currentProjectRev == null )
				return false;
			return _currentProjectRev.branch_type == ProjectBranchType.main;
		}

		/// <summary>
		/// Revisions without a branch_folder use the project folder itself. Others use a subfolder
		/// of it. Reading currentProjectRev here may select a revision as a side effect.
		/// </summary>
		public string Prj4_currentBranchFolderPath()
		{
			if( String.IsNullOrEmpty( this.currentProjectRev.branch_folder ) )
				return this.Prj4_FolderPath();
			return Path.Combine( this.Prj4_FolderPath(), this.currentProjectRev.branch_folder );
		}

		/// <summary>
		/// Copies the cached revision's version and number into localParams. Callers must have a
		/// non-null _currentProjectRev; when localParams is null there is nothing to update.
		/// </summary>
		void Prj4_updateLocalParams()
		{
			if( localParams != null ) {
				localParams.version = _currentProjectRev.project_version;
				localParams.revision = _currentProjectRev.number.ToString();
			}
		}

		/// <summary>
		/// Write-only property; the value is passed straight to data.CurrentDocumentId.
		/// </summary>
		public int Prj4_CurrentDocId
		{
			set
			{
				data.CurrentDocumentId = value;
			}
		}

		/// <summary>
		/// Makes the revision with the given id current and returns its number. It returns 0, and
		/// leaves the selection unchanged, when the id is not found. When fix_author is set, the
		/// revision's author is rewritten to the current user for branches other than main and
		/// cloud, and only the write path commits.
		/// </summary>
		public int Prj4_selectRevisonById( int project_revision_id, bool fix_author = false )
		{
			if( _currentProjectRev != null && _currentProjectRev.id == project_revision_id ) {
				if( fix_author ) {
					// This check on the cached revision applies to non-main, non-cloud branches,
					// as does the database branch below; both paths rewrite authorship under the
					// same conditions.
					bool is_author_changed = !String.Equals( _currentProjectRev.author, vim.UserInfo.CurrentUserEMail, StringComparison.InvariantCultureIgnoreCase ) &&
													( _currentProjectRev.branch_type != ProjectBranchType.main &&
													  _currentProjectRev.branch_type != ProjectBranchType.cloud );
					if( is_author_changed ) {
						_currentProjectRev.author = vim.UserInfo.CurrentUserEMail;
						this.try_transaction_commit( delegate ( SQLiteConnection dbc ) {
							var pr = dbc.Get<ProjectRev>( project_revision_id );
							if( pr != null ) {
								pr.author = _currentProjectRev.author;
								dbc.Update( pr );
							}

							return amazon.lib.ResultInfo.Ok;
						} ); // try_transaction_commit
					}
				}

				// On a cached hit, localParams is not refreshed, because it already reflects this
				// revision.
				return _currentProjectRev.number;
			}

			// project_revision_num stays 0 unless the lookup finds a row.
			int project_revision_num = 0;
			if( fix_author ) {
				this.try_transaction_commit( delegate ( SQLiteConnection dbc ) {
					var pr =  dbc.Get<ProjectRev>( project_revision_id );
					if( pr != null ) {
						project_revision_num = pr.number;

						if( !String.Equals( pr.author, vim.UserInfo.CurrentUserEMail, StringComparison.InvariantCultureIgnoreCase ) && 
							( pr.branch_type != ProjectBranchType.main &&
							  pr.branch_type != ProjectBranchType.cloud ) ) {
							pr.author = vim.UserInfo.CurrentUserEMail;
							dbc.Update( pr );
						}

						// The cache and localParams change only when the selection actually moves
						// to another revision.
						if( _currentProjectRev == null || _currentProjectRev.id != pr.id ) {
							_currentProjectRev = pr;
							Prj4_updateLocalParams();
						}
					}
					
					return amazon.lib.ResultInfo.Ok;
				} ); // try_transaction_commit

			} else {
				// Without fix_author nothing is written, so the read runs under the rollback
				// helper.
				this.try_transaction_rollback( delegate ( SQLiteConnection dbc ) {
					var pr =  dbc.Get<ProjectRev>( project_revision_id );
					if( pr != null ) {
						project_revision_num = pr.number;

						if( _currentProjectRev == null || _currentProjectRev.id != pr.id ) {
							_currentProjectRev = pr;
							Prj4_updateLocalParams();
						}
					}

					return amazon.lib.ResultInfo.Ok;
				} ); // try_transaction_rollback

			}

			return project_revision_num;
		}

		/// <summary>
		/// Selects a main revision by number, or the highest-numbered main revision for any
		/// negative number. For example, -1 on a project with main revisions 1 to 3 selects 3. If
		/// no main revision matches and nothing was cached before, it falls back to the newest
		/// viewer revision and returns its number, or 0.
		/// </summary>
		public int Prj4_selectRevisonByNumber( int project_revision_num )
		{
			// The shortcut applies only to a cached main revision with the same non-negative
			// number; -1 always queries.
			if( _currentProjectRev != null && 
				project_revision_num >= 0 &&
				_currentProjectRev.number == project_revision_num &&
				_currentProjectRev.branch_type == ProjectBranchType.main )
				return project_revision_num;

			this.try_transaction_rollback( delegate ( SQLiteConnection dbc ) {
				if( project_revision_num >= 0 ) {
					var pr = dbc.Table<ProjectRev>().Where( row => row.number == project_revision_num && row.branch_type == ProjectBranchType.main ).FirstOrDefault();
					// When no row matches, the previous selection is kept, so the return below can
					// be the number of a different, earlier selection.
					if( pr != null )
						this._currentProjectRev = pr;
				} else {
					var pr = dbc.Table<ProjectRev>().Where( row => row.branch_type == ProjectBranchType.main ).OrderByDescending( row => row.number ).FirstOrDefault();
					if( pr != null )
						this._currentProjectRev = pr;
				}

				return amazon.lib.ResultInfo.Ok;
			} ); // try_transaction_rollback

			if( _currentProjectRev != null ) {
				Prj4_updateLocalParams();
				return _currentProjectRev.number;
			}

			// This fallback path does not refresh localParams.
			return Prj4_selectViewerRevision();
		}

		/// <summary>
		/// Keeps a cached viewer revision. Otherwise it loads the newest one from the database.
		/// </summary>
		public int Prj4_selectViewerRevision()
		{
			if( _currentProjectRev != null && _currentProjectRev.branch_type == ProjectBranchType.viewer )
				return _currentProjectRev.number;
			return Prj4_selectViewerRevisionReNew();
		}

		/// <summary>
		/// Picks the viewer revision with the highest number and returns that number. If none
		/// exists, it returns 0 and leaves the cache untouched.
		/// </summary>
		public int Prj4_selectViewerRevisionReNew()
		{
			int number = 0;

			this.try_transaction_rollback( delegate ( SQLiteConnection dbc ) {
				var pr =  dbc.Table<ProjectRev>().Where( row => row.branch_type == ProjectBranchType.viewer ).OrderByDescending( row => row.number ).FirstOrDefault();
				if( pr != null ) {
					this._currentProjectRev = pr;
					number = pr.number;
				}

				return amazon.lib.ResultInfo.Ok;
			} ); // try_transaction_rollback
			return number;
		}

		/// <summary>
		/// Returns an id, not a number. For main it comes from the last_revision_id property. For
		/// other branches it is the id of the row holding the highest number, since SQLite fills
		/// bare columns from the max() row. It returns 0 when nothing is found.
		/// </summary>
		public int Prj4_QueryLastRevision( ProjectBranchType branchType )
		{
			int id = 0;
			this.try_transaction_rollback( delegate ( SQLiteConnection dbc ) {
				if( branchType == ProjectBranchType.main ) {
					id = Prj4_PropAsInt( ProjectPropType.last_revision_id );
				} else {
					List<Responce> r = dbc.Query<Responce>( "SELECT pr.id AS id, max(pr.number) AS number FROM ProjectRev pr WHERE pr.branch_type == ? GROUP BY pr.branch_type", branchType );
					if( r != null && r.Count > 0 )
						id = r[ 0 ].id;
				}

				return amazon.lib.ResultInfo.Ok;
			} );
			return id;
		}

		/// <summary>
		/// Highest revision number on the given branch, or 0 when the branch has no rows.
		/// </summary>
		public int Prj4_QueryLastRevisionNumber( ProjectBranchType branchType )
		{
			int num = 0;
			this.try_transaction_rollback( delegate ( SQLiteConnection dbc ) {
					List<Responce> r = dbc.Query<Responce>( "SELECT pr.id AS id, max(pr.number) AS number FROM ProjectRev pr WHERE pr.branch_type == ? GROUP BY pr.branch_type", branchType );
					if( r != null && r.Count > 0 )
						num =r[ 0 ].number;

				return amazon.lib.ResultInfo.Ok;
			} );
			return num;
		}

		/// <summary>
		/// Selects by id, always with author fixing. The first successful call on this project also
		/// reports it to vim.UserInfo.ProjectOpen, and _currentProjectRev_isSelected stops later
		/// calls from reporting it again.
		/// </summary>
		public int Prj4_SelectRevisonById( int project_revision_id )
		{
			int number = this.Prj4_selectRevisonById( project_revision_id, true );
			if( !_currentProjectRev_isSelected ) {
				vim.UserInfo.ProjectOpen( this );
				_currentProjectRev_isSelected = true;
			}

			return number;
		}


		/// <summary>
		/// Creates a viewer branch and reports the project as opened only on success, and only
		/// once, using the same flag as Prj4_SelectRevisonById.
		/// </summary>
		public bool Prj4_CreateViewerRevision()
		{
			bool is_created = this.Prj4_createRevisionBranch( ProjectBranchType.viewer, true, true );
			if( is_created && !_currentProjectRev_isSelected ) {
				vim.UserInfo.ProjectOpen( this );
				_currentProjectRev_isSelected = true;
			}

			return is_created;
		}

		/// <summary>
		/// Returns the highest-numbered main revision without touching the cache, or null when
		/// there is none.
		/// </summary>
		public ProjectRev Prj4_GetLastRevision()
		{
			ProjectRev rev = null;
			this.try_transaction_rollback( delegate ( SQLiteConnection dbc ) {
				rev = dbc.Table<ProjectRev>().Where( row => row.branch_type == ProjectBranchType.main).OrderByDescending( row => row.number ).FirstOrDefault();

				return amazon.lib.ResultInfo.Ok;
			} );
			return rev;
		}

		/// <summary>
		/// Collects every main revision in the order the table returns them; no sort is applied.
		/// The list is empty when there are none.
		/// </summary>
		public List<ProjectRev> Prj4_GetListRevisions()
		{
			List<ProjectRev> list = new List<ProjectRev>();

			this.try_transaction_rollback( delegate ( SQLiteConnection dbc ) {
				var q = dbc.Table<ProjectRev>().Where( row => row.branch_type == ProjectBranchType.main );
				if( q != null ) {
					foreach( var row in q ) {
						list.Add( row );
					}
				}

				return amazon.lib.ResultInfo.Ok;
			} );
			return list;
		}


		/// <summary>
		/// Runs a query delegate while holding a lock on the shared connection object, so
		/// concurrent callers using this connection are serialized. Exceptions are logged and
		/// turned into null, so callers see the same null for an error and for no row.
		/// </summary>
		private Responce query_try( Func<SQLiteConnection, Responce> func )
		{
			try {
				var db = this.sqliteConnection;
				lock( db ) {
					return func.Invoke( db );
				}
			} catch( Exception ex ) {
				amazon.lib.Log.Write( ex.ToString() );
				return null;
			}
		}

		/// <summary>
		/// Same wrapper for queries that return a list. A null result here can mean either a logged
		/// exception or a null returned by the delegate.
		/// </summary>
		private List<Responce> query_try( Func<SQLiteConnection, List<Responce>> func )
		{
			try {
				var db = this.sqliteConnection;
				lock( db ) {
					return func.Invoke( db );
				}
			} catch( Exception ex ) {
				amazon.lib.Log.Write( ex.ToString() );
				return null;
			}
		}

		/// <summary>
		/// First revision of a branch. SQLite fills id, author and created from the row that holds
		/// min(number).
		/// </summary>
		protected Responce queryFirstRevision( ProjectBranchType branchType )
		{
			return query_try( delegate ( SQLiteConnection dbc ) {
				var r = dbc.Query<Responce>( "SELECT min(pr.number) AS number, pr.id AS id, pr.author AS author, pr.created AS created FROM ProjectRev pr WHERE pr.branch_type == ? GROUP BY pr.branch_type", branchType );
				if( r != null && r.Count > 0 )
					return r[ 0 ];
				return null;
			} );
		}

		protected Responce queryLastRevision()
		{
			// The query delegate is built once and kept in lastRevisionQuery for later calls.
			if( lastRevisionQuery == null )
				lastRevisionQuery = delegate ( SQLiteConnection dbc ) {
					// The filter fixes branch_type to main, so ordering by number + branch_type
					// gives the same order as number alone. id, author and created come from the
					// row with the highest number.
					var r = dbc.Query<Responce>( "SELECT max(pr.number + pr.branch_type) AS number, pr.id AS id, pr.author AS author, pr.created AS created FROM ProjectRev pr WHERE pr.branch_type == ? GROUP BY pr.branch_type", ProjectBranchType.main );
					if( r != null && r.Count > 0 )
						return r[ 0 ];
					return null;
				};
			
			return query_try( lastRevisionQuery );
		}

		/// <summary>
		/// Main revisions with a number strictly greater than after, in ascending order of number.
		/// </summary>
		protected List<Responce> queryRevisions( int after )
		{
			return query_try( delegate ( SQLiteConnection dbc ) {
				return dbc.Query<Responce>( "SELECT pr.number AS number, pr.id AS id, pr.author AS author, pr.created AS created FROM ProjectRev pr WHERE pr.branch_type == ? AND pr.number > ?ORDER BY pr.number", ProjectBranchType.main, after );
			} );
		}

		/// <summary>
		/// Finds the newest content of the given type that is visible at projectRev, which defaults
		/// to the current revision. Candidates are rows from branch levels up to query_branch_type(
		/// projectRev ), plus projectRev's own row whatever its branch, with number at or below
		/// projectRev.number. max(number + branch_type) picks the winner, so a tie on number goes
		/// to the larger branch_type value.
		/// </summary>
		protected Responce queryContent( ContentType type, ProjectRev projectRev = null )
		{
			return query_try( delegate ( SQLiteConnection dbc ) {
				// The default is resolved inside the locked delegate, so a lazy revision selection
				// or a null revision surfaces here as a logged exception and a null result.
				if( projectRev == null )
					projectRev = this.currentProjectRev;
				List<Responce> r = dbc.Query<Responce>( "SELECT max(pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, c.id AS content_id, c.location AS location FROM Content c INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND c.content_type == ? GROUP BY c.content_type", query_branch_type( projectRev ), projectRev.id, projectRev.number, type );
				if( r != null && r.Count > 0 )
					return r[ 0 ];
				return null;
			} );
		}

		/// <summary>
		/// Main maps to itself. Any other branch maps to the enum value one below its own, which
		/// caps the branch_type filter in the content and document queries.
		/// </summary>
		private ProjectBranchType query_branch_type( ProjectRev projectRev )
		{
			if( projectRev.branch_type == ProjectBranchType.main )
				return ProjectBranchType.main;
			// The branch type is taken from the projectRev argument, so a non-main revision passed
			// in is filtered by its own branch level.
			return ( ProjectBranchType )( projectRev.branch_type - 1 );
		}

		/// <summary>
		/// Returns one row per document of the given type. Each row carries that document's newest
		/// content of content_type visible at projectRev, chosen by the same max(number +
		/// branch_type) rule as queryContent.
		/// </summary>
		protected List<Responce> queryDocuments( DocumentType type, DocumentContentType content_type, ProjectRev projectRev = null )
		{
			return query_try( delegate ( SQLiteConnection dbc ) {
				if( projectRev == null )
					projectRev = this.currentProjectRev;
				return dbc.Query<Responce>( "SELECT max(pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, d.created_project_revision_id AS created_project_revision_id, dc.id AS content_id, dc.location AS location  FROM DocumentContent dc INNER JOIN Document d ON dc.document_id == d.id INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.type == ? AND dc.type == ? GROUP BY d.id",  query_branch_type( projectRev ), projectRev.id, projectRev.number, type, content_type );
			} );
		}

		/// <summary>
		/// Looks up a single document by id and returns its newest content of content_type visible
		/// at projectRev. The row also includes document_type and sub_type, and the result is null
		/// when nothing matches.
		/// </summary>
		protected Responce queryDocumentContent( int id, DocumentContentType content_type, ProjectRev projectRev = null )
		{
			return query_try( delegate ( SQLiteConnection dbc ) {
				if( projectRev == null )
					projectRev = this.currentProjectRev;
				List<Responce> r = dbc.Query<Responce>( "SELECT max(pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, d.created_project_revision_id AS created_project_revision_id, d.type AS document_type, dc.id AS content_id, dc.location AS location, dc.sub_type AS sub_type  FROM DocumentContent dc INNER JOIN Document d ON dc.document_id == d.id INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.id == ? AND dc.type == ? GROUP BY d.id", query_branch_type( projectRev ), projectRev.id, projectRev.number, id, content_type );
				if( r != null && r.Count > 0 )
					return r[ 0 ];
				return null;
			} );
		}

		/// <summary>
		/// Same as the id overload, but the document is matched by uuid instead of by id.
		/// </summary>
		private Responce queryDocumentContent( string uuid, DocumentContentType content_type, ProjectRev projectRev = null )
		{
			return query_try( delegate ( SQLiteConnection dbc ) {
				if( projectRev == null )
					projectRev = this.currentProjectRev;
				List<Responce> r = dbc.Query<Responce>( "SELECT max(pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, d.created_project_revision_id AS created_project_revision_id, d.type AS document_type, dc.id AS content_id, dc.location AS location, dc.sub_type AS sub_type  FROM DocumentContent dc INNER JOIN Document d ON dc.document_id == d.id INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.uuid == ? AND dc.type == ? GROUP BY d.id", query_branch_type( projectRev ), projectRev.id, projectRev.number, uuid, content_type );
				if( r != null && r.Count > 0 )
					return r[ 0 ];
				return null;
			} );
		}
	}
}
