/*
 * Manages revision branches of a project: each branch is a ProjectRev row in the project database,
 * and non-viewer branches also get a ".branch_" folder under the project folder. Creating a branch
 * adds the row and folder. Updating the viewer branch merges branch folders into the main folder
 * and rewrites the main project zip. Moving import to viewer relinks documents and renumbers
 * branch rows, and the restore, cloud-to-local and GUID-renaming methods rewrite content
 * locations. Every database step runs inside try_transaction_commit or try_transaction_rollback.
 * Most file failures are logged through Log.Write instead of stopping the operation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using IO = System.IO;

// Branch and revision management of Project, moved from Project.ParamsAndTransactions.cs: written against another database schema
// (Document.name/location/branch_id, ProjectRev.local_version, db.SavedView, ...); left out of the build.
namespace ralveto
{
	public	partial	class	Project
	{
		/// <summary>
		/// Returns false for branch type none, for a base revision whose project_version sorts
		/// below "v4.00", or when the branch folder cannot be created. Returns true at once if the
		/// base revision already has the requested branch type. The base is the highest-numbered
		/// ProjectRev when useMainLastRevision is set, otherwise the current revision. The
		/// ProjectRev row is inserted only when isChangeCurrent is set, but validateLayersTable
		/// runs in both cases.
		/// </summary>
		public	bool	Prj4_createRevisionBranch ( ralveto.db.ProjectBranchType branchType ,bool isChangeCurrent = true ,bool useMainLastRevision = true )
		{
			if ( branchType == ralveto.db.ProjectBranchType.none )
				return false;
			ralveto.db.ProjectRev main_revision = _currentProjectRev;
			if ( useMainLastRevision )
			{
				// The lambda's result is ignored. On an empty ProjectRev table LastOrDefault gives
				// null, and both version checks below are then skipped.
				try_transaction_rollback(( dbc ) => {
					main_revision = dbc.Table<ralveto.db.ProjectRev>().OrderBy(pr => pr.number ).LastOrDefault();
					return	new amazon.lib.ResultInfo( amazon.lib.Result.OK ,null ,null);
				} );
			}
			if ( main_revision != null )
			{
				// string.Compare here is culture-sensitive, not ordinal. "v3.70" sorts below
				// "v4.00" and returns false, while "v4.10" passes. A null project_version also
				// sorts below any string, so it is rejected too.
				if ( string.Compare( main_revision.project_version , "v4.00" ) < 0 )
					// нельзя создать ветку для проекта v4.00, он должен быть prj4_cloud_to_local(rev)
					return false;
				// An existing branch of the same type counts as success, and no folder or row is
				// created.
				if ( main_revision.branch_type == branchType )
					return true;
			}

			// The "N" format gives 32 hex digits with no hyphens. The same uuid is stored in the
			// row and hashed into the folder name, which ties the folder to its row.
			var	uuid = Guid.NewGuid().ToString( "N" );
			string	folderName = null;
			// Viewer branches get no folder, so their branch_folder stays null. Later steps that
			// test branch_folder for emptiness therefore skip viewer rows.
			if ( branchType != ralveto.db.ProjectBranchType.viewer )
			{
				folderName = ".branch_" + vim.Hash.Long( uuid );
				try
				{
					var	folderPath = IO.Path.Combine( Prj4_FolderPath() ,folderName );
					// A leftover folder with the same name is removed recursively, so the new
					// branch always starts empty.
					if ( IO.Directory.Exists( folderPath ) )
						IO.Directory.Delete( folderPath ,true );
					IO.Directory.CreateDirectory( folderPath );
				}
				catch (Exception exc)
				{
					// Any file-system failure is logged and the method returns false before any
					// database change is made.
					amazon.lib.Log.Write( exc.ToString() );
					return	false;
				
				}

			}
			// если это монтаж в Viewer, то вставляю строку в projectrev, сохраняя текущий статус
			return	try_transaction_commit(( dbc ) => {
				if ( isChangeCurrent )
				{
					dbc.Insert( new ralveto.db.ProjectRev {
						branch_type = branchType,
						uuid = uuid,
						import_author = "<assembly of " + _currentProjectRev.number + ( main_revision == null ? "" : ", based on " + main_revision.number ) + '>',
						branch_folder = folderName,					
					});
				}

				validateLayersTable( dbc );
				return	new amazon.lib.ResultInfo ( amazon.lib.Result.OK ,null );
			} ).IsOk;
		}

		/// <summary>
		/// Works only for folder storage. One commit transaction asks DetectChanges for the main
		/// revision and the changed revisions. For each changed revision that has a branch folder,
		/// it moves that folder's files into the main folder, and for local_version 1 it also
		/// rebuilds the main project zip. It then stores a negative local_version. After the
		/// commit, the documents cache is updated from the first new revision number, but only if
		/// something changed.
		/// </summary>
		public	bool	Prj4_updateViewerRevizionBranch ( bool documentsCacheApplyChanges = true )
		{
			if ( ! IsFolderStorage )
				return	false;

			bool	changed = false;
			int		from_number = 0;

			if ( ! try_transaction_commit((dbc) =>
			{
				ralveto.db.ProjectRev   main_rev = null;
				List<ralveto.db.ProjectRev>   rev_list = null;
				DetectChanges(dbc,out main_rev,out rev_list);

				// With no main revision and no list, the transaction ends with NoChanges and
				// changed stays false.
				if (main_rev == null && rev_list == null)
					return	new amazon.lib.ResultInfo	( amazon.lib.Result.NoChanges ,null );

				// These are the no-op cases: nothing changed, the first changed revision has
				// branch type none, or there is exactly one changed revision with the same branch
				// uuid and local_version as main.
				if (rev_list == null || rev_list.Count == 0
					|| rev_list[0].branch_type == ralveto.db.ProjectBranchType.none
					|| (rev_list.Count == 1 && string.Compare(main_rev.branch_uuid ,rev_list[0].branch_uuid ) == 0 && main_rev.local_version == rev_list[0].local_version))
				{
					changed = false;
					return	new amazon.lib.ResultInfo	( amazon.lib.Result.OK ,null );
				}

				changed = true;

				// main_folder is null when the main revision has no branch folder; the destination
				// paths below are combined with it.
				var	main_folder = string.IsNullOrEmpty( main_rev.branch_folder ) ? null : IO.Path.Combine( Prj4_FolderPath() ,main_rev.branch_folder );

				// This is read before any branch row is zeroed below. For example, with revisions
				// 1 to 6 it gives 6, and the cache update after the commit starts at revision 7.
				from_number = dbc.Table<ralveto.db.ProjectRev>().Where(pr => 0 < pr.number ).OrderBy(pr => pr.number ).LastOrDefault().number;

				foreach (var	r in rev_list)
				{

					if ( ! string.IsNullOrEmpty( r.branch_folder ) )
					{
						// Setting number to 0 moves the row out of the 0 < number range that the
						// revision queries in this class select.
						r.number = 0;
						dbc.Update(r);

						var	branch_folder = r == null ? null : IO.Path.Combine( Prj4_FolderPath(),r.branch_folder );
						// файлы из ветки r переносятся в основную зону, чтобы диффиренцировать основную зону от текущей разницы
						try
						{
							// This is a deferred query over documents on the import branch. It
							// runs when one of the loops below enumerates it.
							var	contents = dbc.Table<ralveto.db.Document>().Where(d => d.branch_id == ralveto.db.ProjectBranchType.import );
							// For local_version 1 only files referenced by import documents are
							// moved. Otherwise the whole branch folder is scanned.
							if ( r.local_version == 1 )
							{
								foreach (var	c in contents)
								{
									if ( file_content_table_names.Contains(c.type ) )
									{
										var	src = getFullPathOrEmpty(c.location );

										var	relative_path = Utils.SafeMakeRelativePath(branch_folder ,src );
										// A relative path that is still rooted is treated as lying
										// outside the branch folder, and that file is skipped.
										if ( ! IO.Path.IsPathRooted(relative_path ) )
										{
											var	dst = IO.Path.Combine(main_folder ,relative_path );
											try
											{
												// A file that already exists at the destination is
												// kept. If Move throws, Copy is tried, and both
												// exceptions are logged.
												if ( ! IO.File.Exists(dst ) )
												{
													Utils.EnsureDirectory( dst );
													IO.File.Move( src  ,dst );
												}
											}
											catch (Exception exc)
											{
												try
												{
													IO.File.Copy(src,dst);
												}
												catch (Exception exc2)
												{
													amazon.lib.Log.Write("ERROR\n" + exc2.ToString() );
												}
												amazon.lib.Log.Write( exc.ToString() );
											}
										}
									}
								}
							}
							else
							{

								var	old_state_path = "current_state";
								var	current_state = new Dictionary<string ,ralveto.db.DocumentContent>();
								// физические файлы из предыдущей ветвей приносим в текущe, когда происходит монтаж
								if ( IO.Directory.Exists( branch_folder ) )
								{
									
									// The accumulator list is created on the first file found.
									// all_files therefore stays null when nothing is found, which
									// is why it is null-checked before the loop.
									var	all_files = Utils.FindFilesRecursive(branch_folder ,(a , f) =>
										{
										if ( a == null ) a = new List<string>();
										a.Add(f );
											return	a;
										}
										, null ,"3DV" );
									if ( all_files != null )
									foreach ( var	src in all_files )
									{
										var	relative_path = Utils.SafeMakeRelativePath(branch_folder ,src );
										// Files ending in .vzr (any case) are left in the branch
										// folder.
										if ( ! IO.Path.IsPathRooted(relative_path ) && ! relative_path.EndsWith(".vzr" ,StringComparison.OrdinalIgnoreCase ) )
										{
											var	dst = IO.Path.Combine(main_folder ,relative_path );
											try
											{
												// если dst есть, значит этот файл был изменён
												// помещаю в фразе current_state зону с изменёнными файлами, чтобы создать ветку diff
												if ( IO.File.Exists(dst ) )
												{
													// The old main-folder file is moved under
													// current_state at the same relative path. A body
													// DocumentContent with a fresh location is then
													// recorded for it, keyed by that relative path.
													var	old_state_dst = IO.Path.Combine(old_state_path ,relative_path );
													Utils.EnsureDirectory(old_state_dst );
													IO.File.Move(dst ,old_state_dst );
													var	loc = new_file_location( relative_path );

													var	c = new ralveto.db.DocumentContent {
														content_type = ralveto.db.DocumentContentType.body ,
														location = loc
													};
													// A later file with the same relative path replaces
													// the earlier entry in the dictionary.
													current_state[ relative_path ] = c;
												}
											}
											catch(Exception exc)
											{
												amazon.lib.Log.Write( exc.ToString() );
											}
											// This runs whether or not the old file was moved
											// aside. If dst still exists, Move throws, and Copy
											// without overwrite throws as well, so only the log
											// entries remain.
											try
											{
												Utils.EnsureDirectory(dst );
												IO.File.Move(src ,dst );
											}
											catch (Exception exc)
											{
												try
												{
													IO.File.Copy(src  ,dst );
												}
												catch (Exception exc2)
												{
													amazon.lib.Log.Write("ERROR\n" + exc2.ToString() );
												}
												amazon.lib.Log.Write( exc.ToString() );
											}
										}
									}

								}
								// обновляю записи текущего состояния в бд (4.3)
								foreach (var	c in contents)
								{
									if ( file_content_table_names.Contains(c.type ) )
									{
										var	src = getFullPathOrEmpty(c.location );

										var	relative_path = Utils.SafeMakeRelativePath(branch_folder ,src );

										if ( current_state.ContainsKey(relative_path ) )
										{
											// старые записи файловых документов 'import' документов текущего состояния обновляет в бд
											current_state[relative_path ].document_id = dbc.Table<ralveto.db.DocumentContent>().FirstOrDefault(dc => dc.document_id == c.id && dc.content_type == c.content_type )?.document_id ?? current_state[relative_path ].document_id;
										}
										
									}
								}
								// добавляю в бд - записи нового текущего состояния: новые записи файловых документов 'import' со всеми зонами и их атрибутами
								foreach (var	cs in current_state)
								{
									// Entries whose document_id is still 0 found no matching
									// import document and are not inserted.
									if ( cs.Value.document_id != 0 )
										dbc.Insert(cs.Value );
								}
							}

						} catch {}

						// For local_version 1 the main project file is opened read-only and
						// locked. Its body is extracted into memory and opened as a writable zip,
						// and a hash is taken over the body entries. Entry 2 holds ProjectParams
						// JSON and entry 3 holds Prj4_Document JSON.
						if ( r.local_version == 1 )
						{
							using (amazon.lib.StreamFromFile stream = new amazon.lib.StreamFromFile ( getFullPathOrEmpty( main_rev.location ) ,System.IO.FileMode.Open ,System.IO.FileAccess.Read ,(t ,c) => Program.ShowInfo( t ,c ) ))
							{
								stream.Lock( null );
								var entry = ralveto.ProjectZip.ExtractBody ( stream );
								MemoryStream memStream = new MemoryStream();
								entry.CopyTo( memStream );
								var zip = ProjectZip.Open( memStream ,ProjectFile.Mode.ReadWrite );
								var ms = new System.IO.MemoryStream ();
								ProjectZip.BuildBodyStream ( stream ,ms );
								var crc = ProjectZip.HashEntries( ms );
								ProjectParams	prms = new ProjectParams();
								db.v4.Prj4_Document	prj_doc = null;
								try
								{
									if ( zip.entries.TryOpen(2,FileAccess.Read ) )
									{
										var prmsStr = zip.entries.ReadAll();

										if ( prmsStr == null ) 
										{ 
											// prms becomes null only when entry 2 opens but reads
											// nothing. If entry 2 cannot be opened, prms stays the
											// empty instance created above.
											prms = null;
										}
										else 
										{
											prms = LitJson.JsonMapper.ToObject<ProjectParams>( Utils.StreamToString( prmsStr ) );
											// UpdateGuid runs right after deserialisation, so the
											// params object has its GUID updated before the CRC
											// test below.
											prms.UpdateGuid();
										}

										try
										{
											if ( zip.entries.TryOpen( 3 ,System.IO.FileAccess.Read ) )
											prj_doc	= LitJson.JsonMapper.ToObject<db.v4.Prj4_Document>( Utils.StreamToString( zip.entries.ReadAll() ) );
										}
										catch(Exception exc)
										{
												amazon.lib.Log.Write( exc.ToString() );
										}
									}
								}
								catch(Exception exc)
								{
										amazon.lib.Log.Write( exc.ToString() );
								}

								// Entry 2 is regenerated from getRevisionParamsLocal when its
								// content was empty or when the stored CRC of entry 2 differs from
								// the hash of the body entries. The same JSON is also written
								// through writeProjectParams.
								if (prms == null ||
									crc != zip.entries.List[2].Crc)
								{
									prms = getRevisionParamsLocal();
									string	json = prms.ToJson();
									writeProjectParams(json);
									ProjectZip.EntryCreate ( zip.entries.Root ,2 ,json ,(int)DeflateCompression.BestSpeed );
								}

								// Scans upward from entry 3 until the first index that cannot be
								// opened, so counter ends at the first free slot, where the asset
								// entries are written one after another. A byte counter
								// wraps after 255.
								byte	counter = 2;
								for (; ; )
								{
									if ( ! zip.entries.TryOpen( ++counter ,System.IO.FileAccess.Read ) )
										break;
								}
								// Asset entries are appended only when the assetGuidID entry
								// opens. An occupied slot skips that asset without advancing
								// counter. For example, if entries 3 to 5 exist, three assets go
								// to slots 6, 7 and 8.
								if ( zip.entries.TryOpen(ProjectZip.assetGuidID,System.IO.FileAccess.Read ) )
								{
									foreach (var	a in dbc.Table<ralveto.db.DocumentContent>().Where(dc => dc.content_type == ralveto.db.DocumentContentType.asset ))
									if ( ! zip.entries.TryOpen( counter ,System.IO.FileAccess.Read ) )
										ProjectZip.EntryCreate(zip.entries.Root ,counter++ ,a.location ,(int)DeflateCompression.BestSpeed );
								}                               

								// Entries are committed before the zip is closed, and the file
								// lock is released last.
								zip.entries.Commit( (int)DeflateCompression.BestSpeed );
								zip.Close ();
								stream.Unlock();
							}
							db.v4.Prj4_Document prj4doc = null;
							// Entry 3 of the .v3d\v4\entries file supplies project_version. If
							// that entry or its version is missing, the version defaults to
							// "v4.00".
							var pr4docStr = amazon.lib.MD5_Utility.EntryFromXMLFile( getFullPath( ".v3d\\v4\\entries" ) ,3 );
							if ( pr4docStr != null )
								prj4doc = LitJson.JsonMapper.ToObject<db.v4.Prj4_Document>( pr4docStr );

							currentProjectRev.project_version = prj4doc == null || prj4doc.project_version == null
								? "v4.00"
								: prj4doc.project_version;

							string path;
							// The location becomes "/" plus the bucket name only when a bucket
							// name is present and Web_ParseLocation does not flag the main
							// revision's location as REMOTE.
							if ( prj4doc != null
								&& ! string.IsNullOrEmpty( prj4doc.bucket_name )
								&& (db.Web_ParseLocation( main_rev.location ,out path ) & db.CloudFlags.REMOTE) != db.CloudFlags.REMOTE )
								currentProjectRev.location = "/" + prj4doc.bucket_name;
							dbc.Update(currentProjectRev );
						}
					}
				}
				// Both the old value and the count go into the negative value; for example,
				// local_version 2 with three changed revisions becomes -5. rev_list is non-empty
				// here, because every earlier exit returned first.
				currentProjectRev.local_version = -(currentProjectRev.local_version + rev_list.Count);
				dbc.Update(currentProjectRev );
				amazon.lib.Log.Write(currentProjectRev.local_version.ToString() );
				return	new amazon.lib.ResultInfo	( amazon.lib.Result.OK ,null );
			} ).IsOk )
				return	false;

			if ( ! changed )
				return	true;

			// from_number + 1 is the first revision number added after the snapshot taken inside
			// the transaction.
			if ( documentsCacheApplyChanges )
				Prj4_documentsCacheApplyChangesAfterUpdate(from_number + 1 ,string.Empty );

			return	true;
		}

		/// <summary>
		/// Returns true for branch type none, for a viewer branch in a local project, and when
		/// DetectChanges reports neither a main revision nor a list. Every other path inside the
		/// transaction leaves empty false, so the checks below only decide which early return ends
		/// the scan.
		/// </summary>
		bool	Prj4_IsEmptyBranch ( ralveto.db.ProjectRev cur )
		{
			if ( cur.branch_type == ralveto.db.ProjectBranchType.none )
				return true;
			if ( IsLocal && cur.branch_type == ralveto.db.ProjectBranchType.viewer )
				return	true;
			bool empty = false;
			// The setting is read before the transaction; only the value 1 counts as set.
			bool	no_sync_vimed = Prj4_ProjectSettings().no_sync_vimed == 1;


			var	res = try_transaction_rollback((dbc) => 
			{
				db.ProjectRev   main = null;
				List<db.ProjectRev>   rev_list = null;
				DetectChanges(dbc,out main,out rev_list);
				empty = true;

				if (main == null && rev_list == null)
					return	new amazon.lib.ResultInfo( amazon.lib.Result.OK ,null );

				empty = false;

				// The detailed comparison runs only when there are changed revisions and the first
				// one has a real branch type.
				if (rev_list != null && 0 < rev_list.Count 
					&& rev_list[0].branch_type != ralveto.db.ProjectBranchType.none)
				{
					if ( main == null )
					{
						// With no main revision, more than one changed revision or a first
						// revision whose local_version is not 1 ends the check.
						if ( rev_list.Count > 1 
							|| rev_list[0].local_version != 1 )
							return new amazon.lib.ResultInfo( amazon.lib.Result.OK ,null );
					}
					
					if ( no_sync_vimed )
					{
						// When the setting is on, any current revision not committed by a plugin
						// ends the check.
						if ( cur.imp_commit_type != ralveto.db.ProjectCommitType.plugin )
						{
							return new amazon.lib.ResultInfo( amazon.lib.Result.OK ,null );
						}
					}

					if ( string.Compare( cur.project_version , "v4.00" ) < 0 )
						// для всех версий проекта < v4.00 в v4.00, 
						// потому что была попытка избежать добавления 
						// лишних ревизий при отсутствии изменений
						return new amazon.lib.ResultInfo( amazon.lib.Result.OK ,null );


					// propAsInt(pt) reads the property from the current state and propAsInt(pt,
					// main) reads it from the main revision. The first property that differs ends
					// the check.
					foreach (var	pt in version_props)
					{
						if ( propAsInt( pt ) != propAsInt( pt ,main ) )
						{
							empty = false;
							return	new amazon.lib.ResultInfo( amazon.lib.Result.OK ,null );
						}
					}

					
					// The EXCEPT subquery keeps only documents that have no snapshot content.
					// History rows are then excluded from the result.
					var	content = dbc.Query<ralveto.db.DocumentContent>("select * from content where document_id IN ( select document_id from content except select document_id from content where content_type = " + (int)ralveto.db.DocumentContentType.snapshot + " ) and content_type <> " + (int)ralveto.db.DocumentContentType.history +			";");

					var	doc_count = content.Count;
					List<ralveto.db.DocumentContent>    hist_list = null;
					if (main != null)
						hist_list = dbc.Query<ralveto.db.DocumentContent>( "select * from content where content_type = " + (int)ralveto.db.DocumentContentType.history +			";");

					// The number of content rows must equal the number of changed revisions, or
					// the check ends.
					if (doc_count != rev_list.Count)
						return	new amazon.lib.ResultInfo	( amazon.lib.Result.OK ,null );

					for (int	r = 0 ;	r < rev_list.Count ;r ++)
					{
						// Every changed revision must have the same branch type as cur.
						if (rev_list[r].branch_type != cur.branch_type)
							return	new amazon.lib.ResultInfo	( amazon.lib.Result.OK ,null );

						// Если это первая ревизия ветви, то main_new.rev_number < 0
						int		main_number_new = 0;
						if (main != null)
						{
							for ( int	h = 0 ;	h < hist_list.Count ; h ++)
							{
								if ( hist_list[h].branch_id == rev_list[r].uuid )
								{
									main_number_new = hist_list[ h ].change_number;
							
									// hists holds, for each changed revision, the first history
									// row whose branch_id equals that revision's uuid. When there
									// is none, it holds new content created from main for the uuid
									// of revision r.
									var     hists = rev_list.Select( rr => hist_list.FirstOrDefault(hd => hd != null && hd.branch_id == rr.uuid ) ?? main.CreateContent( rev_list[r].uuid ) ).ToList();

									var     hist = hists [r];
									if ( hist.change_number < 0 )
										;
								
									else // main_new.rev_number == 0
										hists [r] = hists [0];

									hists[ 0 ] = main.CreateContent( rev_list[0].uuid );
									//	rev_list - это в порядке, когда самая новая ревизия имеет наименьший индекс в списке
									//	чтобы высчитать сколько ревизий изменилось после нового монтажа, нужно 
									//	USE_SORTED_INDEXES - если main.rev_number == 1, значит в
									//	структуре превышающей дельту
									if ( main.change_number == 1 )
									{
										main_number_new = int.MaxValue; // для проверки main_new.rev_number == 0
										break;
									}
									// When main is exactly one number behind the revision at index
									// REVISIONT_AUTHOR_COUNT - 1, main_number_new is advanced by
									// one.
									if (main.change_number == rev_list[ REVISIONT_AUTHOR_COUNT - 1 ].number - 1)
									{
										main_number_new ++;
										break;
									}
								
									if ( USE_SORTED_INDEXES )
									{
										if ( r == 0 )
										{
											// Это текущая ревизия ветки master
											if ( REVISIONT_AUTHOR_COUNT == 1 )
											{
												// Это первый монтаж
												// main_new.rev_number = 0
												continue;
											}
											// With more than one positive history change number,
											// main_number_new is set from the second history row
											// minus one, and the scan moves to the next history
											// row.
											var     a_count = hists.Count ( i => i.change_number > 0 );
											if ( a_count > 1 )
											{
												main_number_new = hists[1].change_number - 1;
												continue;
											}
										}
									}
									else
									{
										// Without sorted indexes, a matched history row gives -1,
										// and the check below ends the scan when main is present.
										main_number_new = -1;
									}

									break;
								} // if ( hist_list[h].branch_id == rev_list[r].uuid )
							}
						}
						//  if (main != null)

						int	sort_index = USE_SORTED_INDEXES 
							? main_number_new >= 0 
							? 0 
							: -main_number_new 
							: r ;

						if ( r >= doc_count )
						{
							empty = false;
							return	new amazon.lib.ResultInfo	( amazon.lib.Result.OK ,null );
						}

						if (main != null && main_number_new < 0)
						{
							empty = false;
							return	new amazon.lib.ResultInfo	( amazon.lib.Result.OK ,null );
						}

						// The content row at sort_index must carry the revision's number as its
						// change_number, or the check ends.
						if (content[sort_index].change_number != rev_list[r].number )
						{
							return	new amazon.lib.ResultInfo	( amazon.lib.Result.OK ,null );
						}
					}
				}
				return	new amazon.lib.ResultInfo	( amazon.lib.Result.OK ,null );
			});

			return	empty;
		}


		/// <summary>
		/// Branch type none returns true with nothing removed. The commit deletes snapshot content,
		/// the branch row and optionally cur itself. The branch folder is removed only after the
		/// commit succeeds, and a failure to remove it is only logged, so the result still reports
		/// true.
		/// </summary>
		public	bool	Prj4_deleteBranch ( ralveto.db.ProjectRev cur ,bool deleteBranchRecord = true )
		{
			if ( cur.branch_type == ralveto.db.ProjectBranchType.none )
				return true;

			var	r = try_transaction_commit((dbc) =>
				{

					// Snapshot content is collected for every cad document in the database. ToList
					// materialises it so the deletes do not run while the query is being
					// enumerated.
					var	docs = dbc.Table<ralveto.db.Document>().Where(d => d.type == ralveto.db.DocumentType.cad ).SelectMany(d => dbc.Table<ralveto.db.DocumentContent>().Where(c => c.document_id == d.id && c.content_type == ralveto.db.DocumentContentType.snapshot )).ToList();
					foreach ( var	i in docs )
						dbc.Delete(i );
					
					// dbc.Delete receives a new ProjectRev that carries only cur.branch_id.
					dbc.Delete(new ralveto.db.ProjectRev { branch_id = cur.branch_id } );
					
					if ( deleteBranchRecord )
						dbc.Delete(cur );

					return	new amazon.lib.ResultInfo	( amazon.lib.Result.OK ,null );
				} );

			if ( ! r.IsOk )
				return	false;

			if ( ! string.IsNullOrEmpty( cur.branch_folder ) )
			{
				try
				{
					var	branch_folder = IO.Path.Combine( Prj4_FolderPath(),cur.branch_folder );
					if ( IO.Directory.Exists( branch_folder ) )
						IO.Directory.Delete( branch_folder ,true );
				}
				catch (Exception exc)
				{
					amazon.lib.Log.Write( exc.ToString() );
				}
			}

			return	true;
		}

		/// <summary>
		/// Walks positive-numbered revisions in number order and hands the first one of branchType
		/// to Prj4_deleteBranch, which runs its own commit and folder removal. The break limits
		/// each call to one branch. The result reflects only this outer transaction.
		/// </summary>
		public	bool	Prj4_deleteBranches ( ralveto.db.ProjectBranchType branchType )
		{

			var	r = try_transaction_commit((dbc) =>
			{
				var	all = dbc.Table<ralveto.db.ProjectRev>().Where(pr => 0 < pr.number ).OrderBy( pr => pr.number );

				var	remove_from = all.FirstOrDefault(pr => pr.branch_type == branchType );
				foreach (var	a in all)
				{
					if ( a.branch_type == branchType )
					{
						Prj4_deleteBranch(a );
						break;
					}
				}
				
				return	new amazon.lib.ResultInfo	( amazon.lib.Result.OK ,null );
			});
			return	r.IsOk;
		}

		/// <summary>
		/// Returns Ok for a null revision or branch type none. Import branches hand their
		/// non-history import documents to the next other import revision, and both import and
		/// viewer branches collect their file contents. Other types log an error but still return
		/// OK. The file step after the commit runs only when branch_folder is non-empty.
		/// </summary>
		[Obsolete]
		amazon.lib.ResultInfo Prj4_comminLocalBranch(ralveto.db.ProjectRev cur)
		{
			if ( cur == null || cur.branch_type == ralveto.db.ProjectBranchType.none)
				return	amazon.lib.ResultInfo.Ok;
	
			List<IContent>	move_contents = new List<IContent> ();

			string			branch_folder = null;

			var	r = try_transaction_commit((dbc) =>
			{
				{
					var contents = dbc.Table<ralveto.db.Document>().Where(d => d.branch_id == ralveto.db.ProjectBranchType.import && d.type != ralveto.db.DocumentType.history );

					
					if ( cur.branch_type == ralveto.db.ProjectBranchType.import )
					{
						// найти
						ralveto.db.ProjectRev next = null;
						long	next_id2 = -1;
						// The first positive-numbered import revision, in number order, with a
						// different branch_id becomes the next owner.
						foreach (var pr in dbc.Table<ralveto.db.ProjectRev>().Where(pr => 0 < pr.number ).OrderBy(pr => pr.number ))
						{
							if ( pr.branch_type == ralveto.db.ProjectBranchType.import && pr.branch_id != cur.branch_id)
							{
								next = pr;
								break;
							}
						}

						// No other import revision gives branch id 0.
						long	next_id = next == null ? 0 : next.branch_id == ralveto.db.ProjectBranchType.none ? 0 : next.branch_id;

						foreach (var	c in contents)
						{
							// The update is written from a copy built from c, so c itself keeps
							// its old branch_id.
							var	ch_c = new ralveto.db.Document ( c );

							ch_c.branch_id = next_id;
							dbc.Update(ch_c );

							if ( file_content_table_names.Contains(c.type ) )
								move_contents.Add(c );
						}
					}
					else if ( cur.branch_type == ralveto.db.ProjectBranchType.viewer )
					{
						// либо создать ветку с новыми ревизиями или
						// перекинуть новые ревизии в ветку vieweг

						foreach (var	c in contents)
						{
							if ( file_content_table_names.Contains(c.type ) )
								move_contents.Add(c );
						}
					}
					else
					{
						amazon.lib.Log.Write("ERROR\nCurrent branch type " + cur.branch_type + " is not IMPORT" );
						return	new amazon.lib.ResultInfo	( amazon.lib.Result.OK ,null );				
					}

				}

				return	new amazon.lib.ResultInfo	( amazon.lib.Result.OK ,null );
			});
			if ( ! r.IsOk )
				return	r;

			if ( ! string.IsNullOrEmpty( branch_folder ) )
			{
				// перенести все файлы из branch_folder в корень, 
				// если файла с таким же именем нет в корне
				foreach (var	c in move_contents)
				{
					// Each content can have several paths. Each is resolved once under the branch
					// folder and once without a base folder.
					var	plc = c.Pathes();
					for ( int  lpp = 0 ; lpp < plc ;lpp ++ )
				{
						var	src = c.FullLocalPathByIndex(lpp ,branch_folder );
					if ( ! string.IsNullOrEmpty(src ) && IO.File.Exists(src ))
					{
						var	dst = c.FullLocalPathByIndex(lpp ,string.Empty );

						try
						{
							// A destination that already exists is left as it is. A failed Move is
							// logged and then retried as Copy, and any Copy failure is caught by
							// the outer handler.
							if ( ! IO.File.Exists(dst ) )
							{
								try
								{
									Utils.EnsureDirectory( dst );
									IO.File.Move( src ,dst );
								}
								catch (Exception exc)
								{
									amazon.lib.Log.Write( exc.ToString() );
									IO.File.Copy( src ,dst );
								}
							}
						}
						catch (Exception exc)
						{
							amazon.lib.Log.Write( exc.ToString() );
						}
					}
				}
				}
				try
				{
					// After the files are moved the branch folder is removed recursively; a
					// failure is only logged.
					var	removeDir = System.IO.Path.Combine( Prj4_FolderPath(),branch_folder );
					if ( System.IO.Directory.Exists( removeDir ) )
						System.IO.Directory.Delete( removeDir ,true );
				}
				catch (Exception exc)
				{
					amazon.lib.Log.Write( "ERROR deleting branch folder : [{0}]" ,exc.ToString() );
				}
			}

			return	amazon.lib.ResultInfo.Ok;
		}

		/// <summary>
		/// Returns WrongParameters unless from is an import branch and to is a viewer branch. Under
		/// the Unity runtime it collects changed documents, added tracks and the home viewpoint.
		/// The documents cache is disabled for the whole transaction. The commit applies the
		/// argument ops, moves saved-view files, relinks and relocates documents, and renumbers the
		/// from branch. Afterwards change notifications fire for whatever was collected.
		/// </summary>
		protected	amazon.lib.ResultInfo	Prj4_moveImportToViewer(ralveto.db.ProjectRev from ,ralveto.db.ProjectRev to ,vim.MoveImportToViewerArgs moveImportToViewerArgs )
		{
			if ( from.branch_type != ralveto.db.ProjectBranchType.import 
				|| to.branch_type != ralveto.db.ProjectBranchType.viewer 
				)
				return	new amazon.lib.ResultInfo ( amazon.lib.Result.WrongParameters, null, null );

			bool		editorSettingsChanged = false;
			bool		viewerSceneChanged = false;
			Dictionary<string ,IDocument >	changes = null;
			List<string>	track_added = null;
			List<string>	view_added = null;
			List<string>	sheet_added = null;
			ViewPoint		homeBeforeSync = null;

			// The runtime is a bit set; only when the Unity bit is present are the change-tracking
			// collections created. Otherwise they stay null.
			if ( ((vim.HostApp.runtime & vim.HostApp.Runtime.Unity ) != 0) && to.branch_type == ralveto.db.ProjectBranchType.viewer ) 
			{
				changes = new Dictionary<string, IDocument >();
				track_added = new List<string>();
				view_added = new List<string>();
				sheet_added = new List<string>();

				homeBeforeSync = this.Prj4_HomeViewPoint;
			}

			// Does nothing outside Unity or for an empty name. A later call for the same name
			// replaces the earlier snapshot of that document.
			Action<string>	addChangedDocument = (name ) => { if ( changes != null && ! string.IsNullOrEmpty( name ) ) changes[ name ] = new Project.IDocument ( Prj4_GetDoc( name: name ) ); };

			List<ralveto.IContent> move_contents = new List<IContent> ();

			string			from_folder = null;

			var	b_docs_cache = documents_cache_enabled;
			documents_cache_enabled = false;

			var	r = try_transaction_commit( (dbc) => 
			{	

				{
					var cadName = moveImportToViewerArgs.cadName;
					// Each argument is dispatched first by value type and then by op code, and
					// unknown codes are ignored. TEXT_COLOR, TEXT_SIZE_PX and SUN_SHADER change
					// values without setting either settings-changed flag.
					foreach ( var arg in moveImportToViewerArgs.list )
					{
									switch ( arg.valueType )
									{
										case vim.Arg.ValueType.DOUBLE:
										{
											var val = arg.GetDouble();
											switch ( arg.opCod )
											{
												case vim.Arg.OpCod.TEXT_COLOR:
													opViewerSceneSetDouble( name: cadName ,key: vim.OpKeys.textColor ,value: val );
													break;
												default:
													break;
											}
											break;
										}
										case vim.Arg.ValueType.INT:
										{

											var val = arg.GetInt();

											switch ( arg.opCod )
											{
												case vim.Arg.OpCod.STORY_TCS_LINK:
													opEditorSettingsSetInt( vim.OpKeys.storyLinkCoords ,val );
													editorSettingsChanged = true;
													break;
												case vim.Arg.OpCod.STORY_POPUP:
													opEditorSettingsSetInt( vim.OpKeys.storyWindow ,val );
													editorSettingsChanged = true;
													break;
												case vim.Arg.OpCod.KEEP_SELECTED:
													opEditorSettingsSetInt( vim.OpKeys.keepSelected ,val );
													editorSettingsChanged = true;
													break;
												case vim.Arg.OpCod.HOME_WORLD_DOWN_VIEW:
													opEditorSettingsSetInt( vim.OpKeys.homeWorldDownView ,val );
													editorSettingsChanged = true;
													break;
												case vim.Arg.OpCod.OTHER_QUALITIES_SHADOWS:
													opKeyValuesSetInt( key: vim.OpKeys.quality_shadows_shadowmaskMode ,value: val ,name: cadName );
													viewerSceneChanged = true;
													break;
												case vim.Arg.OpCod.TEXT_SIZE_PX:
													opViewerSceneSetInt( name: cadName ,key: vim.OpKeys.textSize ,value: val );
													break;
												default:
													break;
											}
											break;
										}
										case vim.Arg.ValueType.X3DV:
										{
											var xml = arg.GetXml();

											switch ( arg.opCod )
											{
												case vim.Arg.OpCod.BACKGROUND:
													setBackground(xml);
													opEditorSettingsSetString(vim.OpKeys.background ,xml);
													editorSettingsChanged = true;
													// When Background is null, the default background
													// name is marked as changed instead.
													addChangedDocument(Background ?? vim.net.DEFAULT_BACKGROUND_NAME );
													break;

												case vim.Arg.OpCod.SUN_SHADER:
													var cadDoc = Prj4_GetDoc(name: cadName );
													if ( cadDoc != null )
													{
														cadDoc.set_prj4_sun_shader( xml );
														addChangedDocument(cadDoc.name );
													}
													break;
											}
											break;
										}
										case vim.Arg.ValueType.STRING:
										{
											var s = arg.GetString();
											switch ( arg.opCod )
											{
												case vim.Arg.OpCod.TRACK_JOIN:
													opViewerSceneSetString(name: cadName ,key: vim.OpKeys.track_active ,value: s);
													viewerSceneChanged = true;
													track_added?.Add(s );
													
													break;
												case vim.Arg.OpCod.HOME_VP:
													opEditorSettingsSetString( vim.OpKeys.viewPointHome ,s );
													editorSettingsChanged = true;
													break;
												default:
													break;
											}
											break;
										}
									}
					}
				}

				if ( move_contents == null )
					move_contents = new List<IContent> ();
				else
					move_contents.Clear();
				from_folder = null;

				if ( from.branch_type == ralveto.db.ProjectBranchType.import )
				{
					int rev_number = 1;
					List<ulong> doc_ids = new List<UInt64>();

					// Saved views of the from branch are processed in number order, so rev_number
					// ends as the highest number. For file-type documents, the file is moved to
					// the view's location after deleting any file already there. Each view's
					// document_id is collected in doc_ids in that same order.
					foreach (var	from_vp in dbc.Table<ralveto.db.SavedView>().Where(sv => sv.branch_id == from.branch_id ).OrderBy(sv  =>  sv.number ) )
					{
						rev_number = from_vp.number;

						var from_doc = dbc.Get<ralveto.db.Document>( from_vp.document_id );
						if ( file_content_table_names.Contains( from_doc.type ) )
						{
							var	src = getFullPathOrEmpty( from_doc.location );
							try
							{
								if ( src != null && IO.File.Exists( src ) )
								{
									var	dst = getFullPathOrEmpty( from_vp.location );

									if ( ! IO.File.Exists(dst ) )
									{
										Utils.EnsureDirectory( dst );
										if ( from_folder != null )
										{
											// import viewer changes
											changes[from_doc.name ] = new Project.IDocument ( this.Prj4_GetDoc( name: from_doc.name ) ) ;
										}
									}
									else
									{
										IO.File.Delete( dst );
									}
									IO.File.Move( src ,dst );
									from_vp.document_id = from_doc.id;
								}
							}
							catch (Exception exc)
							{
								amazon.lib.Log.Write( exc.ToString() ); 
							}
						}
						else
						{
						}
						dbc.Update( from_vp );
						doc_ids.Add(from_vp.document_id );

					}
					// The lowest-numbered saved view of the branch gets the same file move again,
					// including deleting an existing destination first.
					var from_vp_any = dbc.Table<ralveto.db.SavedView>().Where(sv => sv.branch_id == from.branch_id ).OrderBy(sv => sv.number ).FirstOrDefault();
					if ( from_vp_any != null )
					{
							var from_doc = dbc.Get<ralveto.db.Document>( from_vp_any.document_id );
							var	src = getFullPathOrEmpty( from_doc.location );
							try
							{
								if ( src != null && IO.File.Exists( src ) )
								{
									var	dst = getFullPathOrEmpty( from_vp_any.location );

									if ( ! IO.File.Exists(dst ) )
									{
										Utils.EnsureDirectory( dst );
									}
									else
									{
										IO.File.Delete( dst );
									}
									IO.File.Move( src ,dst );
									from_vp_any.document_id = from_doc.id;
								}
							}
							catch (Exception exc)
							{
								amazon.lib.Log.Write( exc.ToString() );
							}
					}

					var des_list = new List<ProjectEntryDescriptor>();
					// Documents not collected above, and not history, are handled by whether their
					// local file exists. Those with a file go to des_list. The rest are re-pointed
					// at the same-named current document.
					foreach (var	doc in dbc.Table<ralveto.db.Document>().Where(doc => ! doc_ids.Contains(doc.id )  && doc.type != ralveto.db.DocumentType.history ))
					{
						var	src_loc = getFullPathOrEmpty(doc.location );
						if ( ! string.IsNullOrEmpty( src_loc ) && System.IO.File.Exists(src_loc ) )
						{
							var loc = getLocationFromBlob( doc.location );
							des_list.Add( o: doc ,location: (loc) );
						}
						else
						{
							try
							{

								if ( doc is ralveto.db.SavedView )
								{
									var src_vp = doc as ralveto.db.SavedView;
									// The view is read back from its blob, its row is deleted, and
									// a copy is pointed at the same-named document with a freshly
									// written blob. When the new blob location does not match by
									// EqualImageLocation, the copy is not inserted.
									var vp = ralveto.SViewPoint.Deserialize( dbc.OpenBlob("main" ,"blob"  ,"blob" ,src_vp.blob_id ,false ) );
									var p = this.Prj4_GetDoc(name: vp.name );
									dbc.Delete( src_vp );
									var dst_vp = new ralveto.db.SavedView ( src_vp );
									dst_vp.document_id = p.id;

									vim.ItemLocation loc;

									BlobFromStream(new amazon.lib.ItemStream (ralveto.SViewPoint.Serialize( vp ) ,0 ,0) ,dbc ,this ,dst_vp ,out loc );
									if ( ! ViewPoint.EqualImageLocation(loc ,dst_vp.location ) )
 										continue;
									dst_vp.blob_id = loc.blob_id;
									dbc.InsertOrReplace(dst_vp );
								}
								else if ( doc is ralveto.db.Sheet )
								{
									var src_doc = doc as ralveto.db.Sheet;
									var vp = ralveto.Sheet.Deserialize( dbc.OpenBlob("main" ,"blob"  ,"blob" ,src_doc.blob_id ,false ) );
									var p = this.Prj4_GetDoc(name: vp.name );
									dbc.Delete( src_doc );
									var dst_vp = new ralveto.db.Sheet ( src_doc );
									dst_vp.document_id = p.id;

									vim.ItemLocation loc;

									BlobFromStream(new amazon.lib.ItemStream (ralveto.Sheet.Serialize( vp ) ,0 ,0) ,dbc ,this ,dst_vp ,out loc );
									if ( ! ViewPoint.EqualImageLocation(loc ,dst_vp.location ) )
 										continue;
									dst_vp.blob_id = loc.blob_id;
									dbc.InsertOrReplace(dst_vp );
								}
								else
								{
									// The content row is found by document id and the document's
									// change number. The document takes the id of the same-named
									// document, or 0 when there is none, and the content row
									// follows that new id.
									var src_dc = dbc.Table<db.DocumentContent>().FirstOrDefault(c => c.document_id == doc.id && c.change_number == doc.change_number );
									var tdoc = this.Prj4_GetDoc(name: doc.name );
									if ( tdoc != null )
									{
										var td = dbc.Table<db.DocumentContent>().FirstOrDefault(c => c.document_id == tdoc.id && c.content_type == doc.type );
										if ( td != null )
											if ( target.HasContentType( db.DocumentContentType.track ) )
											{
												// User edits track name
												var tdm = LitJson.JsonMapper.ToObject<Track>( Utils.StreamToString( this.Prj4_GetFileLocationAsStreamLoad(td.location ,true) ) );
												var dmm = LitJson.JsonMapper.ToObject<Track>( Utils.StreamToString( this.Prj4_GetFileLocationAsStreamLoad(src_dc.location ,true) ) );
												amazon.lib.Log.Write("[" + tdm.name + "] : [" + dmm.name + ']' );
											}

										doc.id = tdoc.id;
									}
									else
										doc.id = 0;
									dbc.Update(doc );
									if ( src_dc != null )
									{
										src_dc.document_id = doc.id;
										dbc.Update(src_dc );
									}
									else
									{
										amazon.lib.Log.Write("src_dc != null ,but not found" );
									}
								}
							}
							catch (Exception exc)
							{
								amazon.lib.Log.Write( exc.ToString() );
							}
						}
					}
					foreach (ralveto.db.Document des in des_list)
					{
						vim.ItemLocation src_loc = null;
						
						// A location can arrive either as an ItemLocation or as its string form.
						if ( des.location is vim.ItemLocation )
							src_loc = des.location as vim.ItemLocation;
						else if (des.location is string)
						{
							src_loc = new vim.ItemLocation ( (des.location as string) );
						}
						
						// A zero file_cloud_hash is only logged, and the document's location is
						// left unchanged.
						if ( src_loc.file_cloud_hash == 0   )
						{
							amazon.lib.Log.Write("!!! " + src_loc.location );
						}
						else
						{
							vim.ItemLocation loc = null;
							
							if ( src_loc.IsLocalFile )
							{
								try
								{
									var	doc = this.Prj4_GetDoc( des.name );
									
									if ( doc == null )
										throw	new System.Exception("cant find local doc [" + des.name + "]" );



									var c = dbc.Get<ralveto.db.Document>(doc.Id() );
									
									loc = this.new_file_location( public_hash: src_loc.cloud_hash );
									
									var	c_path = c.Path();

									var	dst = getFullPathOrEmpty(loc );
									
									var catch_cloud_hash = ralveto.WEB_IMG.getFileHashFromEntry( dst );

									var exists = IO.File.Exists( dst );

									var catch_hash = exists ? getHashByLocalFullPath(dst) : 0;
									
									vim.web.ImageReplace replace = null;
									if ( null != c.replace )
										replace = new vim.web.ImageReplace ( c.replace );

									bool copied = false;
									// There are three cases. If the destination is missing, the
									// file is moved or streamed there. If both files exist, the
									// source replaces the destination only when their hashes
									// differ, otherwise the source is deleted. If neither exists,
									// the content is streamed and must hash to file_cloud_hash.
									if ( ! IO.File.Exists(dst ) )
									{
										Utils.EnsureDirectory( dst );

										if ( c_path == dst && replace == null )
										{
											IO.File.Move( c_path ,dst );
											using ( var zipStream = new StreamFromFile ( dst ) )
											{
												var fileHash = WEB_IMG.getFileHashFromEntry( zipStream );
												// With a positive cloud size and a hash mismatch,
												// the local file is deleted and downloaded again. A
												// failed download throws.
												if ( loc.cloud_size > 0 && loc.cloud_hash != fileHash )
												{
													string warName = null ,replaceError;
													IO.File.Delete( dst );
													copied = WEB_IMG.Sync_DownloadFileFromCloud( dst ,loc.cloud_size ,loc.cloud_hash ,warName ,out replaceError );
													if ( ! copied )
													{
														throw new System.Exception("Cant download content from cloud");
													}
												}
											};
										}
										else
										{
											using ( var stream = c.GetContent() )
											using ( var outstream = new StreamFromFile ( dst ,IO.FileMode.Create ,IO.FileAccess.Write ) )
												stream.CopyTo( outstream );
											if ( c_path != null && IO.File.Exists( c_path ) )
												IO.File.Delete( c_path );
										}
									}
									else if ( IO.File.Exists( c_path ) )
									{
										var c_path_hash = getHashByLocalFullPath( c_path );
										if ( c_path_hash != catch_hash )
										{
											IO.File.Delete( dst );
											IO.File.Move( c_path ,dst );
										}
										else
										{
											IO.File.Delete( c_path );
										}
									}
									else
									{
										var s = c.GetContent();
										var hash = s.Hash();
										if ( hash != src_loc.file_cloud_hash )
											throw new System.Exception( "hash for got item doesn't wanted hash" );
										if ( hash != catch_hash )
											using ( var outstream = new StreamFromFile ( dst ,IO.FileMode.Create ,IO.FileAccess.Write ) )
												s.CopyTo( outstream );;
									}

									vim.ItemLocation.SetHash( loc ,null );
									vim.ItemLocation.SetHash( loc ,hash: null ,secondary: false ,blob_id: 0 ,offset: 0 );

									amazon.lib.Log.Write("Import intem [" + c_path + "] to viewer" );
								}
								catch
								{
									continue;
								}
							}
							else
							{
								loc = this.new_file_location( public_hash: src_loc.cloud_hash );
								
								vim.ItemLocation.SetHash( loc ,hash: null ,secondary: false ,blob_id: 0 ,offset: 0 );
							}
							// The primary and secondary hashes are cleared at the current offset,
							// the cloud hash and size are kept, and the non-secondary cloud fields
							// are reset. The final string form becomes the document's location.
							vim.ItemLocation.SetHash( loc ,hash: null ,secondary: true ,blob_id: 0 ,offset: loc.offset );
							vim.ItemLocation.SetHash( loc ,hash: null ,secondary: false ,blob_id: 0 ,offset: loc.offset );
							vim.ItemLocation.SetCloudHash( loc ,loc.cloud_hash );
							vim.ItemLocation.SetCloudSize( loc ,loc.cloud_size );
							vim.ItemLocation.SetCloudHash( loc ,hash: null ,secondary: false );
							vim.ItemLocation.SetCloudSize( loc ,length: default(long) ,secondary: false );
							vim.ItemLocation.SetFileCloudHash( loc ,loc.file_cloud_hash );
					
							des.location = loc.ToString();
						}

						{
							// When a same-named document exists, this document takes over its id
							// and the import is traced under that name.
							var	p_d = this.Prj4_GetDoc( name: des.name );
							if ( p_d != null )
							{
								des.id = p_d.id;
								dbc.Update( des );
								logTrace( ralveto.db.ProjectTraceAction.import_item_other_name ,des.name );
							}
						}

						switch ( des.type )
						{
							// Bitmap and replaync documents are only marked as changed, so their
							// table rows keep their ids.
							case ralveto.db.DocumentType.replaync:
							case ralveto.db.DocumentType.bitmap:
							{ 

									addChangedDocument( des.name );

									break;
							}
							default:
							{
								// Other types take their table rows from the last remaining id in
								// doc_ids, and that id is then dropped. For example, with doc_ids
								// [11, 12, 13] the first such document takes 13 and the next takes
								// 12. An empty list yields 0.
								dbc.Execute("update " + doctable( des.type ) + " set document_id = ? where document_id = ?;" ,des.id ,doc_ids.LastOrDefault() );
								doc_ids.Remove( doc_ids.LastOrDefault());
								break;
							}
						}

					}

					// Ids still left in doc_ids are deleted. Cad documents also lose their saved
					// views first.
					foreach ( var doc_id in doc_ids )
					{
						var d = dbc.Get<ralveto.db.Document>( doc_id );
						if ( d.type == ralveto.db.DocumentType.cad )
						{
							var vps = db.GetDocViewPoints(dbc , d.Id() ,-1.0f );
							foreach ( var vp_id in vps )
								dbc.Delete<ralveto.db.SavedView>( vp_id );
						}
						
						dbc.Delete<ralveto.db.Document>( doc_id );
					}						
				}
				{
					ralveto.db.ProjectRev next_rev = null;
					{
						// The next owner of the import documents is the first other import
						// revision in number order; its number becomes their change number.
						foreach (var pr in dbc.Table<ralveto.db.ProjectRev>().Where(pr => 0 < pr.number ).OrderBy(pr => pr.number ))
						{
							if ( pr.branch_type == ralveto.db.ProjectBranchType.import && pr.branch_id != from.branch_id)
							{
								next_rev = pr;
								break;
							}
						}
					}

					if ( next_rev != null )
					{
						var contents = dbc.Table<ralveto.db.Document>().Where(d => d.branch_id == ralveto.db.ProjectBranchType.import && d.type != ralveto.db.DocumentType.history );
						foreach (var	c in contents)
						{
							var	ch_c = new ralveto.db.Document ( c );
							ch_c.branch_id = next_rev.branch_id;
							ch_c.change_number = next_rev.number;
							dbc.Update(ch_c );
						}
					}
				
					var	from_branch_id = from.branch_id;
					// The from branch is given an id derived from the target; for example, target
					// branch 4 gives -5.
					from.branch_id = -1 - to.branch_id;
					// All rows of the old branch id are renamed first. The branch-type update that
					// follows matches the new id, so it must run second, and it skips rows
					// numbered 0.
					dbc.Execute("update ProjectRev set " 
						+ ralveto.db.GetFieldValueSql ( from ,(uint)ralveto.db.ProjectFieldType.branch_id_t )
						+ " where branch_id = ?" ,from_branch_id );
					dbc.Execute("update " + ralveto.db.GetTable( from ) + " set " 
						+ ralveto.db.GetFieldValueSql ( from ,(uint)ralveto.db.ProjectFieldType.branch_type_t )
						+ " where branch_id = ? and number <> 0" ,from.branch_id );
				}

				return	new amazon.lib.ResultInfo	( amazon.lib.Result.OK ,null);

			});
			// The cache flag is restored whether or not the transaction succeeded.
			documents_cache_enabled = b_docs_cache;

			if ( ! r.IsOk )
				return	r;
			if ( changes != null )
			{
				if ( editorSettingsChanged )
					opEditorSettingsChanged();
				if ( viewerSceneChanged )
					opViewerSceneChanged();
				foreach (var c in changes )
				{
					var doc = c.Value;
					doc.UpdateAfterSynk();
				}

				// These lists are non-null whenever changes is non-null, because all of them are
				// created together. The lookups are made only so the named items are loaded again.
				foreach (var track_name in track_added )
				{
					var vp = Prj4_GetTrack ( track_name ); // sync
				}
				foreach (var view_name in view_added )
				{
					var vp = Prj4_GetViewPoint( view_name ); // sync
				}
				foreach (var s_name in sheet_added )
				{
					var vp = Prj4_GetSheet( s_name ); // sync
				}
				var homeAfterSync = this.Prj4_HomeViewPoint;
				// The home viewpoint captured before the sync is compared with != to the one after
				// it, and a difference raises opHomeViewPointChanged.
				if ( homeAfterSync != homeBeforeSync )
					opHomeViewPointChanged();
			}
			return	amazon.lib.ResultInfo.Ok;

		}
		
		/// <summary>
		/// Looks up the import branch and then the viewer branch, each in its own rollback
		/// transaction. The import type is checked here, and the viewer type is checked again by
		/// the overload.
		/// </summary>
		public amazon.lib.ResultInfo Prj4_moveImportToViewer( vim.MoveImportToViewerArgs moveImportToViewerArgs )
		{
			ralveto.db.ProjectRev	from = null;

			var	r = try_transaction_rollback( (dbc) =>
			{
				from = db.GetBranch( dbc ,ralveto.db.ProjectBranchType.import );
					
				return	new amazon.lib.ResultInfo ( amazon.lib.Result.OK ,null );
			});

			if ( ! r.IsOk )
				return	r;

			if ( from.branch_type != ralveto.db.ProjectBranchType.import )
				return new amazon.lib.ResultInfo ( amazon.lib.Result.WrongParameters, null, null );

			ralveto.db.ProjectRev	to = null;

			r = try_transaction_rollback( (dbc) =>
			{
				to = db.GetBranch( dbc ,ralveto.db.ProjectBranchType.viewer );
					
				return	new amazon.lib.ResultInfo ( amazon.lib.Result.OK ,null );
			});

			if ( ! r.IsOk )
				return	r;

			return	Prj4_moveImportToViewer(from ,to ,moveImportToViewerArgs); // from.branch_type == import ,to.branch_type == viewer

		} // Prj4_moveImportToViewer ()
		/// <summary>
		/// Works only on a viewer branch. History rows carrying rev_number name the documents to
		/// restore, and their absence returns NoChanges. Every other non-snapshot content gets its
		/// file and location rebuilt. Change counters are then reset, the restored documents are
		/// deleted, and revisions up to rev_number are dropped.
		/// </summary>
		public	amazon.lib.ResultInfo	prj4_restore_revision ( int	rev_number )
		{
			var		cur = _currentProjectRev;
			if ( cur.branch_type != ralveto.db.ProjectBranchType.viewer )
				return new amazon.lib.ResultInfo ( amazon.lib.Result.WrongParameters, null, null );

			return try_transaction_commit((dbc) =>
			{
				var restore_hists = dbc.Query<ralveto.db.DocumentContent>("select * from content where content_type = " + (int)ralveto.db.DocumentContentType.history + " AND change_number == ?;" ,rev_number );

				if ( restore_hists == null || restore_hists.Count == 0 )
					return new amazon.lib.ResultInfo( amazon.lib.Result.NoChanges,"Nothing to revert" );
				var	restore_doc_ids = new HashSet<long>();
				foreach (var hist in restore_hists )
				{
					restore_doc_ids.Add(hist.document_id );
				}
		
				// One "document_id <> ?" clause is added per restored id, with the arguments in
				// the same order. For example, ids {7, 9} give two clauses, args [7, 9], and then
				// the snapshot filter.
				var nRest = new System.Text.StringBuilder();
				var nRestArgs = new List<object>();
				foreach ( var idRest in restore_doc_ids )
				{
					nRest.Append( "document_id <> ? AND " );
					nRestArgs.Add( idRest );
				}

				nRest.Append( "document_id IN ( select document_id from content except select document_id from content where content_type = " + (int)ralveto.db.DocumentContentType.snapshot + " )" );
				
				var	contents = dbc.Query<ralveto.db.DocumentContent>("select * from content where " + nRest +			";" ,nRestArgs.ToArray() );
				
				foreach ( ralveto.db.DocumentContent des in contents )
				{
					var src_loc = getFileContent(des );
					vim.ItemLocation loc = null;
					
					// Content with a zero file hash is only logged; its table links are still
					// rewritten below.
					if ( src_loc.file_cloud_hash == 0   )
					{
						amazon.lib.Log.Write("!!! " + src_loc.location );
					}
					else
					{
						if ( src_loc.IsLocalFile )
						{
							try
							{
								var	doc = dbc.Get<ralveto.db.Document>( des.document_id );
								var name = doc.name;
								// Content of this named document is skipped entirely, including
								// the table rewrite below.
								if ( name == "[RESTORE_POINT_0]" )
									continue;
								doc = Prj4_GetDoc(name: name );
								
								if ( doc == null )
									throw	new System.Exception("cant find local doc [" + name + "]" );



								var c = dbc.Get<ralveto.db.DocumentContent>( des.id );
								
								// The new public hash is a CRC of the UTF-8 bytes of the old
								// location string, in the public app namespace.
								loc = this.new_file_location( public_hash: ProjectEntry.HashCrc( Utils.UTF8Encode( c.location ) ,0,null,vim.ItemLocation.PUBLIC_APP_NAMESPACE ) );
								
								var	c_path = c == null ? null : getFullPathOrEmpty( c.location );

								var	dst = getFullPathOrEmpty(loc );
								
								var catch_cloud_hash = ralveto.WEB_IMG.getFileHashFromEntry( dst );
								
								var catch_hash = getHashByLocalFullPath(dst );
								
								vim.web.ImageReplace replace = null;
								if ( null != c.replace )
									replace = new vim.web.ImageReplace ( c.replace );

								// The file work runs only when source and destination paths
								// differ. Otherwise only the location is rewritten, in local-file
								// form.
								if ( c_path != dst )
								{
									if ( ! IO.File.Exists(dst ) )
									{
										Utils.EnsureDirectory( dst );

										if ( c_path == dst && replace == null )
										{
											using ( var zipStream = new StreamFromFile ( dst ) )
											{
												var fileHash = WEB_IMG.getFileHashFromEntry( zipStream );
												if ( loc.cloud_size > 0 && loc.cloud_hash != fileHash )
												{
													string warName = null ,replaceError;
													IO.File.Delete( dst );
													var	copied = WEB_IMG.Sync_DownloadFileFromCloud( dst ,loc.cloud_size ,loc.cloud_hash ,warName ,out replaceError );
													if ( ! copied )
													{
														throw new System.Exception("Cant download content from cloud");
													}
												}
											};
										}
										else
										{
											using ( var stream = c.GetContent() )
											using ( var outstream = new StreamFromFile ( dst , IO.FileMode.Create ,IO.FileAccess.Write ) )
												stream.CopyTo( outstream );
										}
									}
									else if ( IO.File.Exists( c_path ) )
									{
										var c_path_hash = getHashByLocalFullPath( c_path );
										if ( c_path_hash != catch_hash )
										{
											IO.File.Delete( dst );
											IO.File.Move(c_path ,dst );
										}
									}
									else
									{
										var s = c.GetContent();
										var hash = s.Hash();
										if ( hash != src_loc.file_cloud_hash )
											throw new System.Exception( "hash for got item doesn't wanted hash" );
										if ( hash != catch_hash )
											using ( var outstream = new StreamFromFile ( dst ,IO.FileMode.Create ,IO.FileAccess.Write ) )
												s.CopyTo( outstream );;
									}
								}

								vim.ItemLocation.SetHash( loc ,null );
								loc = (vim.ItemLocation)loc.ToLocalFileLocation();

								amazon.lib.Log.Write("Import intem [" + c_path + "] to viewer" );
							}
							catch
							{
								continue;
							}
						}
						else
						{
							loc = this.new_file_location( public_hash: src_loc.cloud_hash );
							
							vim.ItemLocation.SetHash( loc ,hash: null ,secondary: false ,blob_id: 0 ,offset: 0 );
						}

						vim.ItemLocation.SetHash( loc ,hash: null ,secondary: true ,blob_id: 0 ,offset: loc.offset );
						vim.ItemLocation.SetHash( loc ,hash: null ,secondary: false ,blob_id: 0 ,offset: loc.offset );
						vim.ItemLocation.SetCloudHash( loc ,loc.cloud_hash );
						vim.ItemLocation.SetCloudSize( loc ,loc.cloud_size );
						vim.ItemLocation.SetCloudHash( loc ,hash: null ,secondary: false );
						vim.ItemLocation.SetCloudSize( loc ,length: default(long) ,secondary: false );
						// восстановить info
						vim.ItemLocation.SetFileCloudHash( loc ,loc.file_cloud_hash );
				
						// The rebuilt location string is written back to the content row by id.
						dbc.Execute("update content set location = ? where id = ?;" ,loc.ToString() ,des.id );
					}

					var	p_d = Prj4_GetDoc( des.document_id );

					 // Rows in the document's type table are re-pointed from the content's
					 // document id to the id of the document that Prj4_GetDoc returns.
					 dbc.Execute("update " + doctable(p_d.type ) + " set document_id = ? where document_id = ?;" ,p_d.id ,des.document_id );

				}

				// These updates apply to every row in each table: local_version becomes -1 and
				// every change_number becomes 1.
				dbc.Execute("update ProjectRev set local_version = '-1';");
				dbc.Execute("update Document set change_number = '1';");
				dbc.Execute("update Document set change_number = '1';");
				dbc.Execute("update Dataview set change_number = '1';");
				dbc.Execute("update Content set change_number = '1';");

				foreach (var idRest in restore_doc_ids )
					dbc.Execute("delete from document where id = ?;" ,idRest );

				// Removes every revision numbered at or below rev_number, including 0 and negative
				// numbers; for example, 3 removes 1, 2 and 3.
				dbc.Execute("delete from projectrev where number <= ?;" ,rev_number );

				return	new amazon.lib.ResultInfo	( amazon.lib.Result.OK ,null);
			});

		} // prj4_restore_revision ()


		/// <summary>
		/// Works only on a viewer branch. It selects the source project's viewer revision and
		/// returns UnexpectedError when there is none. Source contents are read in a rollback
		/// transaction, and files listed in copy_contents are copied into this project folder only
		/// where the destination is missing. The first copy error returns IOError, and otherwise
		/// the result of an empty commit transaction is returned.
		/// </summary>
		public	amazon.lib.ResultInfo	prj4_37copy_to_viewer( ralveto.Project from )
		{
			var		cur = _currentProjectRev;
			if ( cur.branch_type != ralveto.db.ProjectBranchType.viewer )
				return new amazon.lib.ResultInfo ( amazon.lib.Result.WrongParameters, null, null );

			from.Prj4_selectViewerRevision();
			var	from_rev = from._currentProjectRev;
			if ( from_rev == null )
				return	new amazon.lib.ResultInfo ( amazon.lib.Result.UnexpectedError, null, null );

			var copy_contents = new List<IContent>();
			var	r = from.try_transaction_rollback((dbc) =>
			{

				{
					IEnumerable<ralveto.db.DocumentContent> src_contents = dbc.Table<ralveto.db.DocumentContent>();
					// A SubConnection restricts the source to content whose document has
					// object_tag 4 and change_number 1.
					if ( dbc is ralveto.SubConnection )
					{
						var	sc = (ralveto.SubConnection)dbc;
						src_contents = sc.Query<ralveto.db.DocumentContent>("select content.* from content inner join document on document.id = content.document_id where object_tag = 4 and document.change_number = 1;");
					}

					foreach ( var content in src_contents )
					{
						using (var content_stream = content.GetContent() )
						{
							// The descriptor key joins object tag, content type and document id,
							// for example "4:2:15".
							var pe = new ProjectEntryDescriptor ( content_stream ,content.object_tag + ":" + content.content_type + ':' + content.document_id ,content.location );
							pe.find( db.ProjectBranchType.import ,content.id);

						
						
						}
					}
				}

				return	new amazon.lib.ResultInfo ( amazon.lib.Result.OK ,null );	
			});

			if ( ! r.IsOk )
				return	r;

			foreach (var src_loc in copy_contents )
			{
				var	plc = src_loc.Pathes();
				for ( int  lpp = 0 ; lpp < plc ;lpp ++ )
				{
					var	c_path = src_loc.FullLocalPathByIndex(lpp ,null );
					if ( string.IsNullOrEmpty( c_path ) || ! IO.File.Exists( c_path ) )
						continue;
  
					var	dst = IO.Path.Combine( Prj4_FolderPath() ,src_loc.LocalPathByIndex(lpp ,null ) );
					try
					{
						// не мешаю если файл имеет такое же назначение в synk проекте
						if ( ! IO.File.Exists(dst ) )
						{
							Utils.EnsureDirectory( dst );
							IO.File.Copy(c_path ,dst );
						}
					}
					catch (Exception exc)
					{
						amazon.lib.Log.Write( exc.ToString() );
						return	new amazon.lib.ResultInfo ( amazon.lib.Result.IOError ,null ,exc );
					}
				}
			}

			r = try_transaction_commit((dbc) =>
			{
				return	new amazon.lib.ResultInfo ( amazon.lib.Result.OK ,null );				
			});

			return	r;

		} // prj4_37copy_to_viewer ()


		/// <summary>
		/// Selects the viewer revision. A non-negative revision must then be selectable by number,
		/// or WrongParameters is returned, while a negative revision keeps the viewer revision. The
		/// commit optionally strips editor content, returns early for versions below "v4.00", and
		/// downloads content with the current or zero change number. Each downloaded content's
		/// cloud flag is cleared.
		/// </summary>
		public	amazon.lib.ResultInfo	prj4_cloud_to_local( int revision ,bool exclude_editor_content = false)
		{
			var r = new amazon.lib.ResultInfo ( amazon.lib.Result.WrongParameters, null, null );
			
			var cur_number = Prj4_selectViewerRevision();
			if ( revision >= 0 )
			{
				if ( cur_number != revision )
					cur_number = Prj4_selectRevisonByNumber (revision);
				if ( cur_number != revision )
					return r;
			}
			var	cur = _currentProjectRev;
			
			// For every path index it zeroes the cloud hash and size and clears the bit with value
			// 2 in cloud_flags. The location is then written back.
			Action<IContent> clearCloudFlag = ( IContent cnt ) => 
			{
				if ( cnt != null )
				{
					var	plc = cnt.Pathes();
					for ( int 	lpp = 0 ;	lpp < plc ;lpp ++ )
					{
						vim.ItemLocation src_loc = cnt.GetLocation(lpp );
						if ( src_loc != null )
						{
							src_loc.cloud_hash = 0;
							src_loc.cloud_size = 0;
							src_loc.cloud_flags &= ~2;
							cnt.UpdateLocation(lpp ,src_loc);
						}
					}
				}
			};
			return try_transaction_commit((dbc) =>
			{
				if ( exclude_editor_content )
					prj4_remove_editor_content( dbc );

				if ( string.Compare( cur.project_version , "v4.00" ) < 0 )
				{
					amazon.lib.Log.Write("ERROR\nfixing project version" );
					return	amazon.lib.ResultInfo.Ok;
				}
				{
					// With sorted indexes only content at sort index 0 is downloaded, otherwise
					// only body content.
					foreach (var content in dbc.Table<ralveto.db.DocumentContent>().Where(c => ( c.change_number == cur.number || c.change_number == 0 ) && ( USE_SORTED_INDEXES ? c.sort_index == 0 : c.content_type == ralveto.db.DocumentContentType.body ) ))
					{
						downloadFileFromWeb(content ,clearCloudFlag );
					}
					
					// A revision numbered int.MaxValue also gets every change-number-0 content
					// downloaded a second time.
					if ( cur == null || cur.number == int.MaxValue )
						foreach (var content in dbc.Table<ralveto.db.DocumentContent>().Where(c => c.change_number == 0 ))
						{
							downloadFileFromWeb(content ,clearCloudFlag  );
						}
				}
				return	amazon.lib.ResultInfo.Ok;
			});
		}

		/// <summary>
		/// Clears the same cloud fields on every content of the current revision or change number
		/// 0, whatever its type. The transaction result is ignored.
		/// </summary>
		public	void	Prj4_ClearCloudFlags()
		{
			Action<IContent> clearCloudFlag = ( IContent cnt ) => 
			{
				if ( cnt != null )
				{
					var	plc = cnt.Pathes();
					for ( int 	lpp = 0 ;	lpp < plc ;lpp ++ )
					{
						vim.ItemLocation src_loc = cnt.GetLocation(lpp );
						if ( src_loc != null )
						{
							src_loc.cloud_hash = 0;
							src_loc.cloud_size = 0;
							src_loc.cloud_flags &= ~2;
							cnt.UpdateLocation(lpp ,src_loc);
						}
					}
				}
			};

			try_transaction_commit((dbc) =>
			{
				foreach (var content in dbc.Table<ralveto.db.DocumentContent>().Where(c => ( c.change_number == _currentProjectRev.number || c.change_number == 0 )  ) )
				{
					clearCloudFlag(content ); 
				}
				
				return	amazon.lib.ResultInfo.Ok;
			});
		}

		/// <summary>
		/// For session and snapshot content it derives a new path segment, rewrites the content
		/// location, and moves or copies the file to the new path when nothing is there yet.
		/// Afterwards it refreshes the MD5 entry of each mergeable op list file and collects
		/// garbage.
		/// </summary>
		public	void	Prj4_RenameGuids()
		{
			try_transaction_commit((dbc) => 
			{
			foreach (ralveto.db.DocumentContent src_dc in dbc.Table<ralveto.db.DocumentContent>().Where(c => c.content_type ==  db.DocumentContentType.session || c.content_type == db.DocumentContentType.snapshot ) )
			{
				var doc = dbc.Get<ralveto.db.Document>( src_dc.document_id );
				ralveto.db.Document new_doc = null;
				vim.ItemLocation src_loc = null;
				vim.ItemLocation res_cur = null;
				string search = null;
				string replace = null;

				if ( doc.type == ralveto.db.DocumentType.session || doc.type == db.DocumentType.web_session  )
				{
					// For session documents the old guid comes from the viewpoint text. The new
					// guid is the name of the session document, or of the content that
					// queryDocumentContent finds from vem.nextGUID.
					var viewset = new ralveto.SViewPoint( Utils.StreamToString(GetFileContentAsStream(src_dc ,true) ) );
					search = viewset.guid;
					var doc_session = Prj4_GetDoc( name: ProjectFile.sessionFileName );
					ralveto.db.DocumentContent src_ses = null;
					if ( doc_session != null )
						src_ses = dbc.Table<ralveto.db.DocumentContent>().FirstOrDefault(vdm => vdm.document_id == doc_session.Id() && vdm.content_type == ralveto.db.DocumentContentType.session && vdm.change_number == doc_session.change_number );
					if ( src_ses == null )
						src_ses = queryDocumentContent (vem.nextGUID( search ) , db.DocumentContentType.session );
					
					new_doc = dbc.Get<ralveto.db.Document>( src_ses.document_id );

					viewset.guid = new_doc.name;

					src_loc = String_To_ItemLocation( src_dc.location );
					// The slashes make only a whole path segment match; for example, "/abc/" is
					// replaced but "/abcd/" is not.
					search = "/" + search + "/";
					replace = "/" + viewset.guid + "/";

					res_cur = src_loc.replace(search, replace );
				}
				else
				{
					var viewset = ralveto.SViewPoint.Deserialize( GetFileContentAsStream(src_dc ,true) );
					viewset.guid = viewset.name;

					// For snapshots the segment searched for is the location's own hash. It is
					// replaced by the viewpoint name passed through vem.Locals2Str and
					// vem.Str2Locals.
					src_loc = String_To_ItemLocation( src_dc.location );
					search = "/" + src_loc.toHash() + "/";
					replace = "/" + vem.Str2Locals( vem.Locals2Str( viewset.name ) ) + "/";

					res_cur = src_loc.replace(search, replace );
				}

				var new_dc = new ralveto.db.DocumentContent( src_dc );
				new_dc.location = res_cur.ToString();
				dbc.Update( new_dc );

				var new_file = getFullPathOrEmpty( res_cur );
				var old_file = getFullPathOrEmpty( src_loc );

				// When a file already exists at the new path it is kept. Otherwise, if the old
				// file exists, its data from src_loc.offset is copied to the new path, and if not,
				// the file at the content's original location is moved there.
				if ( ! IO.File.Exists( new_file ) )
				{
					if ( IO.File.Exists(old_file ) && search != null )
					{
						using (var inStream = new StreamFromFile ( new_file ,IO.FileMode.OpenOrCreate ,IO.FileAccess.Read ,showProgress: null ) )
						using (var zStream = new StreamFromFile( old_file ) )
						{
								zStream.Seek( src_loc.offset ,IO.SeekOrigin.Begin );
								zStream.SetLength( src_loc.length );
								var folderPath = IO.Path.GetDirectoryName( new_file );
								if ( ! IO.Directory.Exists( folderPath ) )
									IO.Directory.CreateDirectory(folderPath );
								using (var outstream = new StreamFromFile( new_file ) )
									zStream.CopyTo( outstream );
						}
					}
					else
					{
						var path = getFullPathOrEmpty( src_dc.location );
						if ( path != null )
							IO.File.Move( path ,new_file );;
					}
				}
			}

 			foreach (var opEntry in ProjectFile.opListMerchable )
				amazon.lib.MD5.ToEntry( getFullPath( opEntry ) );
			garbage_collect();
			return	new amazon.lib.ResultInfo ( amazon.lib.Result.OK ,null );
			} );
		}

	}
}
