/*
 * Builds and keeps the list of projects: ProjectItem holds one project's local-cache fields and
 * cloud fields side by side under one ProjectReference. Work_GetProjectsList fills the shared
 * projectsList by scanning local project folders, then local .vimproj files, then paged cloud
 * results, and raises added, changed and deleted events as it goes. It is a state machine advanced
 * by repeated update calls, and each local slice stops once more than 100 ticks have passed. Items
 * present before a run are stamped with the job; each match clears the stamp, and items still
 * stamped at the end are removed. The remaining types hold access roles, permissions read from and
 * written to JSON, invite and report results, and the Work/Worker base these jobs run on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Amazon.S3.Util;
using ICSharpCode.SharpZipLib.Zip;

using Aliyun.OSS;


namespace amazon.lib
{
    public static partial class RevisionControl
    {
		public partial class ProjectItem
		{
			/// <summary>
			/// Builds an item from a project opened from local storage. The cache fields come from
			/// project.Params and the directory's timestamps, and the cloud fields stay at their
			/// defaults, so CloudRevizion is null and IsValidCloud is false. CacheSize is set to 0
			/// rather than measured.
			/// </summary>
			protected internal ProjectItem(DirectoryInfo dir, ralveto.Project project)
			{
				this.Reference = project.GetProjectReference();
				this.Title = project.Title;
				this.Author = project.Params.author;
				this.CacheRevizion = project.Params.revision;
				this.CacheCreated = dir.CreationTime;
				this.CacheModified = dir.LastWriteTime;
				this.CacheSize = 0;
				this.CacheRevitFilePath = project.Params.revitFilePath;
				this.Parameters = project.Params;

				
				// The small preview link is set only when the preview is present locally, so a
				// missing preview leaves SmallPreviewLink null.
				var trumb = project.Prj4_GetTrumb();
				if (trumb != null && trumb.IsLocalExist(ralveto.Project.ContentSubtype.SmallPreview))
					this.SmallPreviewLink = trumb.FullLocalPath(ralveto.Project.ContentSubtype.SmallPreview);
			}


			/// <summary>
			/// Builds an item from one cloud listing entry. The reference carries the bucket name
			/// and local storage but no file path, so HasCache is false until changeFromCache
			/// merges in a local copy. The numeric access value is cast straight to ProjectAccess,
			/// so the two numberings must match.
			/// </summary>
			protected internal ProjectItem(S3Sample.ProjectInfo projectInfo)
			{
				this.Reference = new ralveto.ProjectReference(projectInfo.bucketName, null, projectInfo.localStorage);
				this.Title = projectInfo.name;
				this.Author = projectInfo.author;
				this.CloudCreated = projectInfo.created;
				this.CloudModified = projectInfo.date;
				this.CloudSize = projectInfo.size;
				this.CloudRevizion = projectInfo.revision.ToString();
				this.SmallPreviewLink = projectInfo.smallPreviewLink;
				this.CloudAccess = (ProjectAccess)projectInfo.access;
				this.CloudArchived = projectInfo.archived;
				this.CloudSuspended = projectInfo.suspended;
			}
			

			public ralveto.ProjectReference Reference
			{
				get; protected internal set;
			}

			public bool IsCloud
			{
				get
				{
					return Reference.IsCloudProject();
				}
			}

			public string BucketName
			{
				get
				{
					return Reference.BucketName;
				}
			}

			public string Uri
			{
				get
				{
					return (Web.LastConnected && IsCloud) ? Reference.BucketName : (string.Format("file://{0}", Reference.FilePath));
				}
			}

			public string Id
			{
				get
				{
					return IsCloud ? Reference.BucketName : Reference.FilePath;
				}
			}

			public bool HasCache
			{
				get
				{
					// A local copy exists exactly when the reference carries a file path;
					// unsubscribe keeps this path and clearCache drops it.
					return !string.IsNullOrEmpty(Reference.FilePath);
				}
			}

			public bool IsValidCloud
			{
				get
				{
					// A cloud revision from an earlier listing stops counting as valid while
					// offline.
					return !string.IsNullOrEmpty(CloudRevizion) && Web.LastConnected;
				}
			}

			public bool IsValidCache
			{
				get
				{
					return !string.IsNullOrEmpty(CacheRevizion);
				}
			}

			public string Title
			{
				get; protected internal set;
			}

			public string Author
			{
				get; protected internal set;
			}

			public string CloudRevizion
			{
				get; protected internal set;
			}

			public DateTime CloudCreated
			{
				get; protected internal set;
			}

			public DateTime CloudModified
			{
				get; protected internal set;
			}

			public long CloudSize
			{
				get; protected internal set;
			}

			public string SmallPreviewLink
			{
				get; protected internal set;
			}

			public ProjectAccess CloudAccess
			{
				get; protected internal set;
			}

			public bool CloudSuspended
			{
				get; protected internal set;
			}

			public bool CloudArchived
			{
				get; protected internal set;
			}

			public bool CloudUpdated
			{
				get; protected internal set;
			}

			/// <summary>
			/// Three-way result. Offline it is false. Online it is null until updateEnded has set
			/// CloudUpdated, because the listing run is not yet finished. After that it is true
			/// only when the reference counts as cloud but no cloud revision was received.
			/// </summary>
			public bool? CloudRemoved
			{
				get
				{
					if (Web.LastConnected)
					{
						if (!CloudUpdated)
							return null;

						return (IsCloud && !IsValidCloud) ? true : false;
					}
					else
					{
						return false;
					}
				}
			}

			public string CacheRevizion
			{
				get; protected internal set;
			}

			public DateTime CacheCreated
			{
				get; protected internal set;
			}

			public DateTime CacheModified
			{
				get; protected internal set;
			}

			public long CacheSize
			{
				get; protected internal set;
			}

			public string CacheRevitFilePath
			{
				get; protected internal set;
			}

			public ralveto.ProjectParams Parameters
			{
				get; private set;
			}

			public bool HadBeenDetached
			{
				get {
					// True only for a local item whose parameters still record the bucket it had
					// before detaching; clearCache nulls Parameters, which makes this false.
					return (!IsCloud && Parameters != null && !string.IsNullOrEmpty(Parameters.bucketNameBeforeDetaching));
				}
			}

			public string IdBeforeDetaching
			{
				get {
					return (!IsCloud && Parameters != null) ? Parameters.bucketNameBeforeDetaching : string.Empty;
				}
			}

			public string RevisionBeforeDetaching
			{
				get
				{
					return (!IsCloud && Parameters != null) ? Parameters.revisionBeforeDetaching : string.Empty;
				}
			}

			/// <summary>
			/// Merges a freshly scanned local item into this one and returns true if any field
			/// changed, so the caller can report it once. The reference and all cache fields are
			/// copied. Cloud fields are left alone.
			/// </summary>
			protected internal bool changeFromCache(ProjectItem other)
			{
				var changed = false;

				if (!Equals(Reference, other.Reference))
				{
					Reference = other.Reference;
					changed = true;
				}

				// Title and Author are copied here only when the item already has cloud data.
				if (CloudRevizion != null)
				{
					//cache update
					if (!Equals(Title, other.Title))
					{
						Title = other.Title;
						changed = true;
					}
					if (!Equals(Author, other.Author))
					{
						Author = other.Author;
						changed = true;
					}
				}

				if (!Equals(CacheRevizion, other.CacheRevizion))
				{
					CacheRevizion = other.CacheRevizion;
					changed = true;
				}
				if (CacheCreated != other.CacheCreated)
				{
					CacheCreated = other.CacheCreated;
					changed = true;
				}
				if (CacheModified != other.CacheModified)
				{
					CacheModified = other.CacheModified;
					changed = true;
				}
				if (CacheSize != other.CacheSize)
				{
					CacheSize = other.CacheSize;
					changed = true;
				}
				if (CacheRevitFilePath != other.CacheRevitFilePath)
				{
					CacheRevitFilePath = other.CacheRevitFilePath;
					changed = true;
				}
				// Parameters are compared by reference, so every scan yields a new instance and
				// counts as a change. This step runs last, so the title from Parameters overrides
				// the one copied above.
				if (this.Parameters != other.Parameters)
				{
					this.Parameters = other.Parameters;
					this.Title = this.Parameters.title;
					changed = true;
				}

				return changed;
			}

			/// <summary>
			/// Merges a cloud listing entry into this item and returns true if anything changed. It
			/// copies only the cloud fields plus Title, Author and the preview link, and leaves
			/// Reference and the cache fields alone.
			/// </summary>
			protected internal bool changeFromCloud(ProjectItem other)
			{
				var changed = false;

				if (!Equals(Title, other.Title))
				{
					Title = other.Title;
					changed = true;
				}
				if (!Equals(Author, other.Author))
				{
					Author = other.Author;
					changed = true;
				}
				if (!Equals(CloudRevizion, other.CloudRevizion))
				{
					CloudRevizion = other.CloudRevizion;
					changed = true;
				}
				if (CloudCreated != other.CloudCreated)
				{
					CloudCreated = other.CloudCreated;
					changed = true;
				}
				if (CloudModified != other.CloudModified)
				{
					CloudModified = other.CloudModified;
					changed = true;
				}
				if (CloudSize != other.CloudSize)
				{
					CloudSize = other.CloudSize;
					changed = true;
				}
				if (!Equals(SmallPreviewLink, other.SmallPreviewLink))
				{
					SmallPreviewLink = other.SmallPreviewLink;
					changed = true;
				}
				if (CloudAccess != other.CloudAccess)
				{
					CloudAccess = other.CloudAccess;
					changed = true;
				}
				if (CloudArchived != other.CloudArchived)
				{
					CloudArchived = other.CloudArchived;
					changed = true;
				}
				if (CloudSuspended != other.CloudSuspended)
				{
					CloudSuspended = other.CloudSuspended;
					changed = true;
				}

				return changed;
			}

			/// <summary>
			/// Drops all cloud data and rebuilds the reference from the file path alone, so the
			/// item remains only as a local project.
			/// </summary>
			protected internal void unsubscribe()
			{
				CloudRevizion = null; CloudCreated = DateTime.MinValue; CloudModified = DateTime.MinValue;
				CloudSize = 0; SmallPreviewLink = null; CloudAccess = ProjectAccess.NONE; CloudArchived = false; CloudSuspended = false;
				this.Reference = new ralveto.ProjectReference(null, this.Reference.FilePath, null);
			}

			/// <summary>
			/// Drops all cache data and keeps only the bucket name in the reference, so HasCache,
			/// IsValidCache and HadBeenDetached all become false.
			/// </summary>
			protected internal void clearCache()
			{
				CacheRevizion = null; CacheCreated = DateTime.MinValue; CacheModified = DateTime.MinValue;
				CacheSize = 0;
				this.Reference = new ralveto.ProjectReference(this.Reference.BucketName, null, null);
				this.Parameters = null;
			}
		}

		/// <summary>
		/// Job that rebuilds projectsList in steps. Each update call runs one state handler, and
		/// cloud pages are fetched through an async delegate so update never blocks on the network.
		/// </summary>
		private class Work_GetProjectsList : Work
		{
            /// <summary>
            /// Must be set before the run reaches BeginCloud. When it is null the cloud phase is
            /// skipped and updateEnded does not mark items CloudUpdated.
            /// </summary>
            public ITicket ticket;
			/// <summary>
			/// States run in declaration order, Init through Ended. An exception in Init skips
			/// straight to BeginCloud, and a cloud failure jumps to Ended.
			/// </summary>
			private enum State { Init, Dirs, Files, BeginCloud, Cloud, Ended }

			private State state = State.Init;
			private DirectoryInfo[] dirs;
			private int iDir;
			private FileInfo[] files;
			private int iFile;
			/// <summary>
			/// Zero-based cloud page index; together with pageSize and the server-reported total it
			/// decides when paging stops.
			/// </summary>
			private int page;
			private int pageSize = 24;
			private int total;

			private Result res;
			private Delegate_ListProjects func;
			/// <summary>
			/// Pending cloud request. It is non-null while a request is in flight, which end and
			/// endWaitCancel use to decide whether cancellation must wait for it.
			/// </summary>
			private IAsyncResult iar;

			public Work_GetProjectsList()
			{ }

			public override bool start()
			{
				return true;
			}

			/// <summary>
			/// Copies the list before raising the event, because updateInit passes projectsList
			/// itself and handlers should get a snapshot.
			/// </summary>
			private void postAdded(List<ProjectItem> list)
			{
				if (OnProjectsListAdded != null && list.Count > 0)
				{
					list = new List<ProjectItem>(list);
					OnProjectsListAdded(list);
				}
			}
				
			private void postChanged(List<ProjectItem> list)
			{
				if (OnProjectsListChanged != null && list.Count > 0)
				{
					OnProjectsListChanged(list);
				}		
			}


			/// <summary>
			/// Stamps every existing item with this job so that items not found again can be
			/// removed in updateEnded. It then re-announces the whole current list as added.
			/// </summary>
			private void updateInit()
			{
				//оставляем только себя
				foreach (var prj in projectsList)
					prj.stamp = this;

				postAdded(projectsList);

				try
				{
					var dirCloud = new DirectoryInfo(cloudProjectsPath);
					// When the folder is missing, files and dirs stay null and the Dirs and Files
					// steps simply fall through to the cloud phase.
					if (Directory.Exists(cloudProjectsPath))
					{
						files = dirCloud.GetFiles(string.Format("*{0}", ".vimproj"));
						dirs = dirCloud.GetDirectories();
					}

					iFile = 0;
					iDir = 0;

					state = State.Dirs;
				}
				catch(Exception e)
				{
					Log.Write("Work_GetProjectsList.updateInit exception: {0}", e.ToString());
					state = State.BeginCloud;
				}
			}

			/// <summary>
			/// Elapsed ticks that survive Environment.TickCount wrapping negative, because both
			/// values are masked to non-negative first. Example: prev = int.MaxValue - 10 and a
			/// wrapped cur = int.MinValue + 5 masks to 5; since 5 &lt; prev the result is 5 + 10 =
			/// 15.
			/// </summary>
			private int DeltaTicks(int cur, int prev)
			{
				cur &= int.MaxValue;
				prev &= int.MaxValue;

				if (cur >= prev)
				{
					return cur - prev;
				}
				else
				{
					return cur + (int.MaxValue - prev);
				}
			}

			/// <summary>
			/// Scans project folders from iDir onward, opening each as folder storage at its path
			/// plus ".vimproj". It keeps only projects at version v4.00 or later and merges them
			/// into projectsList. One call handles as many folders as fit in the time slice, and
			/// the state moves to Files once all are done.
			/// </summary>
			private void updateDirs()
			{
				if (dirs != null && iDir < dirs.Length)
				{
					var ticks = Environment.TickCount;
					var added = new List<ProjectItem>();
					var changed = new List<ProjectItem>();

					while (iDir < dirs.Length)
					{
						var dir = dirs[iDir];
						try
						{
							ProjectItem cur = null;
							var path = dir.FullName;
							if (path.EndsWith(Path.PathSeparator.ToString()))
							{
								path = path.Substring(0, path.Length - 1);
							}
							using (var project = ralveto.Project.OpenFolderStorage(path + ".vimproj", null, true))
							{
								if (project != null && project.storage != null)
								{
									// Only project folders at version "v4.00" or later are listed.
									if (project.Params != null && ralveto.ProjectParams.CompareVersions(project.Params.version, "v4.00") >= 0)
									{
										// A project bound to a bucket is skipped when the user has
										// no server region, or when the project's ServerNodeID
										// property differs from the region id. Unbound projects
										// are always kept.
										var moreOneVim = false;
										if (!string.IsNullOrEmpty(project.Params.bucketName))
										{
											if (vim.UserInfo.CurrentUser.ServerRegion == null)
											{
												moreOneVim = true;
											}
											else
											{
												var currentBucketName = project.Prj4_PropAsString(ralveto.db.ProjectPropType.ServerNodeID);
												moreOneVim = !string.Equals(vim.UserInfo.CurrentUser.ServerRegion.id, currentBucketName);
											}
										}

										if (!moreOneVim)
											cur = new ProjectItem(dir, project);
									}
								}
							}

							if (cur != null)
							{								
								var exist = false;
								// Matches first by full reference, then by bucket name. A bucket
								// match that already has a local copy makes this one a duplicate,
								// so it is skipped; a bucket match with no local copy, such as a
								// cloud-only entry, is merged into.
								var indx = projectsListIndexOf(cur.Reference);
								if (indx < 0 && !string.IsNullOrEmpty(cur.Reference.BucketName))
								{
									indx = projectsListIndexOf(cur.Reference.BucketName);
									if (indx >= 0)
									{
										var cand = projectsList[indx];
										if (cand.HasCache)
										{
											exist = true;
										}
									}
								}

								if (!exist)
								{
									// Unbound projects are always shown. Bound ones are shown when
									// the cached team list contains the current user's e-mail, or
									// when no team list is cached at all.
									var displayMe = false;
									if (string.IsNullOrEmpty(cur.Parameters.bucketName))
									{
										displayMe = true;
									}	
									else
									{
										var users = vim.MarkerAPI.Cache.TeamLoad(cur.Reference);

										if(users != null)
										{
											foreach (var user in users)
											{
												if (string.Equals(vim.UserInfo.CurrentUserEMail, user.EMail))
												{
													displayMe = true;
													break;
												}
											}
										}
										else
										{
											displayMe = true;
										}
									}


									if (displayMe)
									{
										if (indx >= 0)
										{
											var item = projectsList[indx];
											if (item.changeFromCache(cur))
											{
												changed.Add(item);
											}

											// Clearing the stamp keeps the item out of the removal
											// pass in updateEnded.
											if (ReferenceEquals(item.stamp, this))
												item.stamp = null;
										}
										else
										{
											projectsList.Add(cur);
											added.Add(cur);
										}
									}
								}
							}
						}
						catch (Exception exc)
						{
							Log.Write("Work_GetProjectsList.updateDirs exception: {0}", exc.ToString());
						}

						// The index advances even after an exception, so a failing folder is
						// logged once and not retried in the next slice.
						iDir++;

						var delta = DeltaTicks(Environment.TickCount, ticks);
						if (delta > 100)
							break;
					}

					// Events are raised once per slice, so listeners see the list grow gradually
					// rather than all at the end.
					postAdded(added);
					postChanged(changed);

					if (iDir >= dirs.Length)
						state = State.Files;
				}
				else
				{
					state = State.Files;
				}
			}

			/// <summary>
			/// Same slicing and merge rules as updateDirs, applied to single .vimproj files. It has
			/// no version check, and its region check compares against vim.ServerNodes.IdV3 instead
			/// of a property read from the project.
			/// </summary>
			private void updateFiles()
			{
				if (files != null && iFile < files.Length)
				{
					var ticks = Environment.TickCount;

					var added = new List<ProjectItem>();
					var changed = new List<ProjectItem>();

					while (iFile < files.Length)
					{
						var file = files[iFile];
						try
						{
							ProjectItem cur = null;

							var project = ralveto.Project.Open(file.FullName, null, true, false);

							if (project != null)
							{
								using (project)
								{
									if (project.Params != null)
									{
										var moreOneVim = false;
										if (!string.IsNullOrEmpty(project.Params.bucketName))
										{
											if (vim.UserInfo.CurrentUser.ServerRegion == null)
											{
												moreOneVim = true;
											}
											else
											{
												moreOneVim = !string.Equals(vim.UserInfo.CurrentUser.ServerRegion.id, vim.ServerNodes.IdV3);
											}
										}
										if (!moreOneVim)
										{
											cur = new ProjectItem(file, project);
										}
									}
								}

								if (cur != null)
								{
									var exist = false;
									var indx = projectsListIndexOf(cur.Reference);
									if (indx < 0 && !string.IsNullOrEmpty(cur.Reference.BucketName))
									{
										indx = projectsListIndexOf(cur.Reference.BucketName);
										if (indx >= 0)
										{
											var cand = projectsList[indx];
											if (cand.HasCache)
											{
												exist = true;
											}
										}
									}

									if (!exist)
									{
										var displayMe = false;
										if (string.IsNullOrEmpty(project.Params.bucketName))
										{
											displayMe = true;
										}
										else
										{
											var users = vim.MarkerAPI.Cache.TeamLoad(cur.Reference);

											if (users != null)
											{
												foreach (var user in users)
												{
													if (string.Equals(vim.UserInfo.CurrentUserEMail, user.EMail))
													{
														displayMe = true;
														break;
													}
												}
											}
											else
											{
												displayMe = true;
											}
										}


										if (displayMe)
										{
											if (indx >= 0)
											{
												var item = projectsList[indx];
												if (item.changeFromCache(cur))
												{
													changed.Add(item);
												}

												if (ReferenceEquals(item.stamp, this))
													item.stamp = null;
											}
											else
											{
												projectsList.Add(cur);
												added.Add(cur);
											}
										}
									}
								}
							}
						}
						catch (Exception exc)
						{
							Log.Write("Work_GetProjectsList.updateFiles exception: {0}", exc.ToString());
						}

						iFile++;

						var delta = DeltaTicks(Environment.TickCount, ticks);
						if (delta > 100)
							break;
					}

					postAdded(added);
					postChanged(changed);

					if (iFile >= files.Length)
						state = State.BeginCloud;
				}
				else
				{
					state = State.BeginCloud;
				}
			}

			/// <summary>
			/// Releases the file array, then starts fetching cloud page 0 asynchronously. It does
			/// this only when connected, with a ticket, and with a current user whose server region
			/// has a non-empty id; otherwise the run ends without cloud data.
			/// </summary>
			private void updateBeginCloud()
			{
				files = null;

				if (!Web.LastConnected || ticket == null || vim.UserInfo.CurrentUser == null || vim.UserInfo.CurrentUser.ServerRegion == null || string.IsNullOrEmpty(vim.UserInfo.CurrentUser.ServerRegion.id))
				{
					state = State.Ended;
				}
				else
				{
					func = new Delegate_ListProjects(ListProjectsRes);
					iar = func.BeginInvoke(ticket, page, pageSize, out res, out total, true, null, null);
					state = State.Cloud;
				}
			}

			/// <summary>
			/// Polls the pending request. On failure it raises OnProjectsListBelbeVikror and ends.
			/// On success it merges each entry by reference, then by bucket name, without the
			/// HasCache duplicate check used for local items.
			/// </summary>
			private void updateCloud()
			{
				if (iar.IsCompleted)
				{
					var infos = func.EndInvoke(out res, out total, iar);

					if (res != Result.SUCCESS)
					{
						if (OnProjectsListBelbeVikror != null)
							OnProjectsListBelbeVikror(new ResultInfo(res, null, null));

						state = State.Ended;
						iar = null;
					}
					else
					{
						var added = new List<ProjectItem>();
						var changed = new List<ProjectItem>();

						foreach (S3Sample.ProjectInfo projInfo in infos)
						{
							var cur = new ProjectItem(projInfo);
							var indx = projectsListIndexOf(cur.Reference);
							if (indx < 0)
							{
								indx = projectsListIndexOf(cur.Reference.BucketName);
							}

							if (indx >= 0)
							{
								var item = projectsList[indx];
								if (item.changeFromCloud(cur))
								{
									changed.Add(item);
								}

								if (ReferenceEquals(item.stamp, this))
									item.stamp = null;
							}
							else
							{
								projectsList.Add(cur);
								added.Add(cur);
							}
						}

						postAdded(added);
						postChanged(changed);

						// Stops when page * pageSize exceeds total. With total 50 and pageSize 24,
						// pages 0, 1 and 2 are requested and the run stops at page 3, since 72 >
						// 50. With total 48 a fourth request is still made, because 48 > 48 is
						// false.
						page++;
						if (page * pageSize > total)
						{
							state = State.Ended;
							iar = null;
						}
						else
						{
							iar = func.BeginInvoke(ticket, page, pageSize, out res, out total, true, null, null);
						}
					}
				}
			}

			/// <summary>
			/// Runs once, because update returns false after it. Items still stamped were found
			/// neither on disk nor in the cloud and are removed and reported. When online with a
			/// ticket, every item is then marked CloudUpdated, which turns CloudRemoved from null
			/// into a definite answer.
			/// </summary>
			private void updateEnded()
			{
				var removed = new List<ProjectItem>();

				foreach (var prj in projectsList)
				{
					if (ReferenceEquals(prj.stamp, this))
					{
						removed.Add(prj);
					}
				}
				if (removed.Count > 0)
				{
					foreach (var prj in removed)
					{
						projectsList.Remove(prj);
					}

					if (OnProjectsListDeleted != null)
						OnProjectsListDeleted(removed);
				}

				if (Web.LastConnected && ticket != null)
				{
					var changed = new List<ProjectItem>();
					foreach(var prj in projectsList)
					{
						if (!prj.CloudUpdated)
						{
							prj.CloudUpdated = true;
							changed.Add(prj);
						}
					}
					if(changed.Count > 0 && OnProjectsListChanged != null)
						OnProjectsListChanged(changed);
				}
			}

			/// <summary>
			/// Progress is always reported as 0. The method returns false only after the Ended step
			/// has run.
			/// </summary>
			public override bool update(out float progress)
			{
				progress = 0;

				switch (state)
				{
				case State.Init: updateInit(); break;
				case State.Dirs: updateDirs(); break;
				case State.Files: updateFiles(); break;
				case State.BeginCloud: updateBeginCloud(); break;
				case State.Cloud: updateCloud(); break;
				case State.Ended: updateEnded(); return false;
				}

				return true;
			}

			/// <summary>
			/// A cancel that arrives while a cloud request is in flight hands the job to the
			/// queue's wait list, so the request is still completed through endWaitCancel.
			/// </summary>
			public override void end(bool canceled)
			{
				if (canceled && iar != null)
				{
					workersQueue.AddWaitCancel(this);
				}
			}

			/// <summary>
			/// Returns true while the request is still running. Once it completes, EndInvoke
			/// collects and discards the result and iar is cleared, so later calls return false.
			/// </summary>
			public override bool endWaitCancel()
			{
				if (iar == null)
					return false;

				if (!iar.IsCompleted)
					return true;

				var infos = func.EndInvoke(out res, out total, iar);
				iar = null;

				return false;
			}
		}

		/// <summary>
		/// Role name and id. Built from JSON, a missing name becomes empty and a missing id leaves
		/// 0, which IsValid rejects. Null data leaves Name null, so ToString can return null.
		/// </summary>
		public class EdAccessRoleHeader
		{
			public EdAccessRoleHeader(int id, string name)
			{
				Id = id; Name = name;
			}
			public EdAccessRoleHeader(LitJson.JsonData data)
			{
				if (data != null)
				{
					string str;
					if (data.TryGetValue("name", out str)) Name = str;

					int i;
					if (data.TryGetValue("id", out i)) Id = i;

					if (Name == null)  Name = string.Empty;
				}
			}
			
			public int Id { get; private set; }
			public string Name { get; set; }
			

			public override string ToString()
			{
				return Name;
			}

			public bool IsValid()
			{
				return Id > 0;
            }

			public void set(EdAccessRoleHeader other)
			{
				this.Id = other.Id;
				this.Name = other.Name;
			}
        }

		/// <summary>
		/// Access role assembled in parts. IsValid needs the header, permissions and stats all
		/// present and a positive header id.
		/// </summary>
		public class EdAccessRole
		{

            public EdAccessRole(RevisionControl.EdAccessRoleHeader header)
			{
				this.header = header;
			}

			public RevisionControl.EdAccessRoleHeader header { get; private set; }
			public RevisionControl.EdAccessRole.Permissions permissions { get; private set; }
			public RevisionControl.EdAccessRole.Stats stats { get; private set; }

			public bool IsValid()
			{
				return (header != null && permissions != null && stats != null && header.Id > 0);
			}
			
			public void set(RevisionControl.EdAccessRoleHeader header) { this.header = header; }
			public void set(RevisionControl.EdAccessRole.Permissions permissions) { this.permissions = permissions; }
			public void set(RevisionControl.EdAccessRole.Stats stats) { this.stats = stats; }

			/// <summary>
			/// Copies the three references from other, so both roles then share the same header,
			/// permissions and stats objects.
			/// </summary>
			public void set(EdAccessRole other)
			{
				this.set(other.header);
				this.set(other.permissions);
				this.set(other.stats);
			}

            /// <summary>
            /// Replaces only the parts present in the JSON, under the keys "permissions" and
            /// "statistics". The header is never read from JSON.
            /// </summary>
            public void set(LitJson.JsonData data)
			{
				if (data != null)
				{
                    LitJson.JsonData dt;
					
					if (data.TryGetValue("permissions", out dt))
						permissions = new RevisionControl.EdAccessRole.Permissions(dt);
					if (data.TryGetValue("statistics", out dt))
						stats = new RevisionControl.EdAccessRole.Stats(dt);
				}
			}
			
			public class Permissions
			{
                public bool edit_3d;
				public bool append_3d;
				public bool edit_2d;
				public bool append_2d;
				public bool add_edit_viewpoints;
				public bool add_edit_videotracks;
				public bool view_public_issues;
				public bool create_issue;
				public bool comment_issue;
				public bool edit_issue_status;
				public bool close_issue;
				public bool edit_issue_title;
				public bool edit_issue_deadline;
				public bool edit_issue_assignee;
				public bool edit_issue_reporter;
				public bool edit_issue_watchers;
				public bool edit_issue_visibility;
				public bool tag_issue;
				public bool create_new_tags;
				public bool edit_issue_markup;
				public bool delete_issue;
				public bool manage_project_rights;
				public bool revert_project_to_older_revision;

				public Permissions(LitJson.JsonData data)
				{
					if(data != null)
					{
						fromJson(data, "edit_3d", ref edit_3d); fromJson(data, "append_3d", ref append_3d);
						fromJson(data, "edit_2d", ref edit_2d); fromJson(data, "append_2d", ref append_2d);
						fromJson(data, "add_edit_viewpoints", ref add_edit_viewpoints); fromJson(data, "add_edit_videotracks", ref add_edit_videotracks); fromJson(data, "view_public_issues", ref view_public_issues);
						fromJson(data, "create_issue", ref create_issue); fromJson(data, "comment_issue", ref comment_issue); fromJson(data, "edit_issue_status", ref edit_issue_status);
						fromJson(data, "close_issue", ref close_issue); fromJson(data, "edit_issue_title", ref edit_issue_title); fromJson(data, "edit_issue_deadline", ref edit_issue_deadline);
						fromJson(data, "edit_issue_assignee", ref edit_issue_assignee); fromJson(data, "edit_issue_reporter", ref edit_issue_reporter); fromJson(data, "edit_issue_watchers", ref edit_issue_watchers);
						fromJson(data, "edit_issue_visibility", ref edit_issue_visibility); fromJson(data, "tag_issue", ref tag_issue); fromJson(data, "create_new_tags", ref create_new_tags);
						fromJson(data, "edit_issue_markup", ref edit_issue_markup); fromJson(data, "delete_issue", ref delete_issue); fromJson(data, "manage_project_rights", ref manage_project_rights);
                        fromJson(data, "revert_project_to_older_revision", ref revert_project_to_older_revision);
					}
                }
				public Permissions()
				{ }
				/// <summary>
				/// Writes a flag as 1 or 0 rather than true or false, followed by a comma unless it
				/// is the last one. For example, ("edit_3d", true, false) gives "edit_3d":1, .
				/// </summary>
				private string toJson(string field_name, bool field, bool last) { return string.Format("\"{0}\":{1}{2}", field_name, field ? 1 : 0, last ? string.Empty : ","); }
				/// <summary>
				/// Builds a JSON object with every flag in declaration order. Only the final field
				/// passes last = true, so the object has no trailing comma.
				/// </summary>
				public string toJson()
				{
					var sb = new System.Text.StringBuilder();

					sb.Append("{");

					sb.Append(toJson("edit_3d", edit_3d, false));
					sb.Append(toJson("append_3d", append_3d, false));
					sb.Append(toJson("edit_2d", edit_2d, false));
					sb.Append(toJson("append_2d", append_2d, false));
					sb.Append(toJson("add_edit_viewpoints", add_edit_viewpoints, false));
					sb.Append(toJson("add_edit_videotracks", add_edit_videotracks, false));
                    sb.Append(toJson("view_public_issues", view_public_issues, false));
					sb.Append(toJson("create_issue", create_issue, false));
					sb.Append(toJson("comment_issue", comment_issue, false));
					sb.Append(toJson("edit_issue_status", edit_issue_status, false));
                    sb.Append(toJson("close_issue", close_issue, false));
					sb.Append(toJson("edit_issue_title", edit_issue_title, false));
					sb.Append(toJson("edit_issue_deadline", edit_issue_deadline, false));
                    sb.Append(toJson("edit_issue_assignee", edit_issue_assignee, false));
					sb.Append(toJson("edit_issue_reporter", edit_issue_reporter, false));
					sb.Append(toJson("edit_issue_watchers", edit_issue_watchers, false));
					sb.Append(toJson("edit_issue_visibility", edit_issue_visibility, false));
                    sb.Append(toJson("tag_issue", tag_issue, false));
					sb.Append(toJson("create_new_tags", create_new_tags, false));
					sb.Append(toJson("edit_issue_markup", edit_issue_markup, false));
					sb.Append(toJson("delete_issue", delete_issue, false));
					sb.Append(toJson("manage_project_rights", manage_project_rights, false));
					sb.Append(toJson("revert_project_to_older_revision", revert_project_to_older_revision, true));

					sb.Append("}");

					return sb.ToString();
				}
				/// <summary>
				/// The TryGetValue result is not checked. The field is set from o either way, with
				/// zero giving false and any other integer giving true.
				/// </summary>
				private void fromJson(LitJson.JsonData data, string field_name, ref bool field) { int o; data.TryGetValue(field_name, out o); field = o == 0 ? false : true; }
            }
			public class Stats
			{
				public int projects;
				public int members;

				/// <summary>
				/// Reads the project and member counts when data is not null; null data leaves both
				/// at 0.
				/// </summary>
				public Stats(LitJson.JsonData data)
				{
                    if (data != null)
					{
						data.TryGetValue("projects", out projects);
						data.TryGetValue("members", out members);
					}
				}
				public Stats()
				{ }
			}
		}

		public class ProjectTeamRoleInviteResult
        {
			public class Member
			{
				/// <summary>
				/// The upper-case names are aliases for the first four, so BASIC equals Invited,
				/// COMMERCIAL equals Added, GUEST equals Guests and TEAM_MEMBER equals Changed.
				/// </summary>
				public enum Category
				{
					Invited, Added, Guests, Changed,
					BASIC = Invited, COMMERCIAL = Added, GUEST = Guests, TEAM_MEMBER = Changed
				}

				public Category category;
				public string email;
				public Result result;
			}

			public int slots_busy;
			public int slots_total;

			public string link;
			public List<Member> members = new List<Member>();
		}

        public class ProjectReportMember
		{
			public string email;
			public int period;
			public bool active;

			/// <summary>
			/// Fields are read only when json is an object; otherwise they keep their defaults of
			/// null, 0 and false.
			/// </summary>
			public ProjectReportMember(LitJson.JsonData json)
			{
				if (json != null && json.IsObject)
				{
					json.TryGetValue("email", out email);
					json.TryGetValue("period", out period);
					json.TryGetValue("active", out active);
				}
			}
		}

		public class UserInvite
		{
			public UserInvite(string tocken, string owner, string project, string preview)
			{
				this.Token = tocken;
				this.Owner = owner;
				this.Project = project;
				this.Preview = preview;
			}
			public string Token { get; private set; }
			public string Owner { get; private set; }
			public string Project { get; private set; }
			public string Preview { get; private set; }
			public object Tag { get; set; }
			protected internal bool updated;
		}

        public class CreateProjectParams
		{
			public string name;
			public vim.UserInfo.License license;
			public bool is_cloud;
			public string shared_location_path;
			public bool is_full_scene;
        }

		/// <summary>
		/// Job lifecycle: start, then update repeatedly until it returns false, then end. When end
		/// is called with canceled set, endWaitCancel may be polled until it returns false. The
		/// defaults do no work and finish at once.
		/// </summary>
		public abstract class Work
		{
			protected Work() { }

			/// <summary> 
			/// Возможен вызов в отдельном потоке.
			/// Если возвращает true - есть работа и ее надо выполнять
			/// </summary>
			public virtual bool start()
			{
				return false;
			}
			/// <summary> 
			/// Возможен вызов в отдельном потоке.
			/// Если возвращает true - работа еще не закончилась
			/// Если возвращает false - работа закончилась без прерывания
			/// </summary>
			public virtual bool update(out float progress)
			{
				progress = 1; 
				return false;
			}
			/// <summary> Возможен вызов в отдельном потоке </summary>
			public virtual void cancel()
			{ }
			/// <summary> Вызывается в основном потоке </summary>
			public virtual void end(bool canceled)
			{ }

			/// <summary> Возможен вызов в отдельном потоке </summary>
			public virtual bool endWaitCancel()
			{
				return false;
			}
		}
		public partial class Worker
		{
			private WorkersManager manager;

			public event Action<Worker> OnEnded;

			protected internal Work work;

			public State state { get; protected internal set; }
			public float progress { get; protected internal set; }

			protected internal bool requestCancel;

			/// <summary>
			/// A new worker starts in State.None with zero progress and no cancel request.
			/// </summary>
			protected internal Worker(WorkersManager manager, Work work, object data)
			{
				state = State.None;
				progress = 0;
				this.manager = manager;
				this.work = work;
				this.data = data;
			}

			/// <summary>
			/// The requestCancel guard makes sure the manager is asked to cancel this worker only
			/// once, however often cancel is called.
			/// </summary>
			public void cancel()
			{
				if (!requestCancel)
				{
					requestCancel = true;
					manager.Cancel(this);
				}
			}
		}
	}
}
