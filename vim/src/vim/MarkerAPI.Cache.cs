/*
 * Keeps a per-project local cache of markers, tags, permissions, a pending-operation log,
 * cloud-sync state and the team list, backed either by a folder storage or by a zip storage, and
 * also records when each project was last accessed. OpenProject or OpenProjectZIP first resets
 * everything through CloseProject, picks the storage and calls load, which reads each entry while
 * holding the storage's UpdateMonitor. Edits set per-part dirty flags plus Changed, and Flush
 * calls save, which writes only the dirty parts through ReplaceEntry and can commit them. With zip
 * storage, snapshot and attachment files sit in a side folder under FolderStorage.folder_path
 * named by cacheId.guid, and save copies them into the archive. The log is a linked list that is
 * scanned by marker GUID to find or drop pending operations.
 */
namespace vim
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using amazon.lib;
  using ICSharpCode.SharpZipLib.Zip;
  using ralveto;

  public partial class MarkerAPI
  {
    /// <summary>
    /// Reloads the shared map before writing so that entries written by another process are kept
    /// and not overwritten, then stamps prj with the current UTC time and writes the whole map
    /// back.
    /// </summary>
    private void lastAccessSave(ProjectReference prj)
    {
      string path = Path.Combine(Cache.FolderStorage.folder_path, lastAccessFileName);

      // MinValue means the map has never been loaded in this process, so it is read
      // unconditionally.
      if (lastAccessMap_updateTime == DateTime.MinValue)
      {
        this.lastAccessLoad();
      }
      else
      {
        try
        {
          if (File.Exists(path))
          {
            DateTime mtime = File.GetLastWriteTimeUtc(path);
            // A file written after our last save must come from another writer, so it is merged in
            // by reloading before this entry is added.
            if (mtime > this.lastAccessMap_updateTime)
            {
              this.lastAccessLoad();
            }
          }
        }
        catch (Exception ex)
        {
          Log.Write("{0}", ex);
        }
      }

      try
      {
        SProjectReference r = new SProjectReference()
        {
          bucketName = prj.BucketName,
          filePath = prj.FilePath
        };

        SProjectLastAccess p = new SProjectLastAccess()
        {
          projectReference = r,
          lastAccess = System.DateTime.UtcNow
        };
        // The indexer replaces any earlier entry for the same project, so each project appears
        // once, with its newest time.
        this.lastAccessMap[prj] = p;

        SProjectsLastAccess projectsLastAccess = new SProjectsLastAccess()
        {
          list = new List<SProjectLastAccess>()
        };
        foreach (KeyValuePair<ProjectReference, SProjectLastAccess> pair in this.lastAccessMap)
        {
          projectsLastAccess.list.Add(pair.Value);
        }

        string folder_path = Path.GetDirectoryName(path);
        if (!Directory.Exists(folder_path))
        {
          Directory.CreateDirectory(folder_path);
        }

        // FileMode.Create truncates the old file, so the file always holds exactly the current
        // map.
        using (FileStream f = File.Open(path, FileMode.Create, FileAccess.Write))
        {
          SProjectsLastAccess.Serialize(f, projectsLastAccess);
        }

        // Taken after the write, so this time is at or after the file's own mtime and our own
        // write does not count as foreign on the next call.
        this.lastAccessMap_updateTime = DateTime.UtcNow;
      }
      catch (Exception ex)
      {
        Log.Write("{0}", ex);
      }
    }

    public partial class Cache
    {
      /// <summary>
      /// Either a FolderStorage or a ZipStorage. It is null after CloseProject, which makes Flush,
      /// teamLoad and teamSave do nothing.
      /// </summary>
      private Cache.Storage storage = null;
      private ProjectReference projectReference = null;

      /// <summary>
      /// Forces save to run, and to write the "id" entry, even when Changed is false.
      /// </summary>
      private bool bSaveCacheId = false; // change only make CacheId
      protected internal SPermissions permissions = null; // permissions only for current user

      /// <summary>
      /// markersMap and markersList hold the same marker objects: one is for lookup by GUID and the
      /// other keeps load and add order. add and load fill both.
      /// </summary>
      private Dictionary<Guid, SMarker> markersMap = new System.Collections.Generic.Dictionary<Guid, SMarker>();
      private List<SMarker> markersList = new System.Collections.Generic.List<SMarker>();
      private List<string> tagsList = new List<string>();

      /// <summary>
      /// Markers queued for removal. save deletes their directories and then empties the list.
      /// </summary>
      private List<SMarker> markersDeleted = new System.Collections.Generic.List<SMarker>();

      /// <summary>
      /// Operations not yet sent. Entries whose execute is false are still pending and may be
      /// pruned by the clearLog methods.
      /// </summary>
      private LinkedList<SMarkerOperation> log = new System.Collections.Generic.LinkedList<SMarkerOperation>();
      private bool log_changed = false;

      private bool tags_changed = false;
      private bool permissions_changed = false;
      internal bool changed = false;

      public SMarkerCloudSync cloud_sync = null;
      public bool cloud_sync_changed = false;

      public Cache() { }

      /// <summary>
      /// The folder is found the same way as in OpenProject. Any deletion failure is swallowed, so
      /// a locked or missing folder leaves the call silent.
      /// </summary>
      public static void ClearCache(ProjectReference projectReference)
      {
        string project_folder = MarkerAPI.Cache.FolderStorage.folder_path + "/" + Cache.folderName(projectReference);
        try
        {
          if (Directory.Exists(project_folder))
          {
            Directory.Delete(project_folder, true);
          }
        }
        catch { }
      }

      /// <summary>
      /// Unlike the instance method teamLoad, this returns null, not an empty list, when there is
      /// no "team" entry or reading fails.
      /// </summary>
      public static List<Project.TeamUser> TeamLoad(ProjectReference reference)
      {
        string bucketName = reference.BucketName;
        // A reference with a file path uses its FolderName, and otherwise the bucket name names
        // the storage folder.
        if (!string.IsNullOrEmpty(reference.FilePath))
        {
          bucketName = reference.FolderName;
        }

        FolderStorage storage = new FolderStorage(bucketName);

        lock (storage.UpdateMonitor)
        {
          try
          {
            Stream stream = storage.OpenEntry("team");
            if (stream != null)
            {
              List<Project.TeamUser> team = new List<Project.TeamUser>();

              using (stream)
              {
                SProjectTeam projectTeam = SProjectTeam.Deserialize(stream);

                foreach (SProjectTeamUser u in projectTeam.users)
                {
                  team.Add(new Project.TeamUser(u));
                }
              }

              return team;
            }
          }
          catch (Exception ex)
          {
            Log.Write("{0}", ex.ToString());
          }
        }

        return null;
      }

      public void CopyToFolder(string folderName)
      {
        // For zip-project

        if (this.storage as Cache.ZipStorage == null)
        {
          return;
        }

        // getAttachmentFullPath builds zip-side paths from cacheId.guid, so swapping it to
        // folderName makes the snapshot and attachment copies below land in the target folder. It
        // is restored right after the loop.
        string prev = this.cacheId.guid;
        this.cacheId.guid = folderName;

        foreach (SMarker marker in this.markersList)
        {
          // Marking every marker changed makes the later save write all of them, not just the
          // edited ones.
          marker.changed = true;

          string outFullPath = null;

          // Copy snapshot to cache
          this.GetSnapshotFile(marker, true, out outFullPath);
          // Each file is fetched in both variants of the boolean argument, so both copies reach
          // the target folder.
          this.GetSnapshotFile(marker, false, out outFullPath);

          if (marker.comments != null)
          {
            foreach (SMarker.Comment markerComment in marker.comments)
            {
              if (markerComment.type == SMarker.Comment.CommentType.Attachment ||
                  markerComment.type == SMarker.Comment.CommentType.Markups)
              {
                // Copy attachment to local
                outFullPath = null;
                this.GetAttachmentFile(marker, markerComment, true, out outFullPath);
                this.GetAttachmentFile(marker, markerComment, false, out outFullPath);
              }
            }
          }
        }

        this.cacheId.guid = prev;

        Cache.Storage prevStorage = this.storage;
        // The save below goes to a plain folder named folderName instead of the archive. Every
        // dirty flag is raised so tags, permissions and log are all written there.
        this.storage = new FolderStorage(folderName);
        this.log_changed = true;
        this.tags_changed = true;
        this.permissions_changed = true;
        this.changed = true;
        bool prevSaveCacheId = bSaveCacheId;
        SMarkerCacheId prevCacheId = this.cacheId;
        // cacheId is cleared and bSaveCacheId turned off, so no "id" entry is written into the
        // folder copy. The folder branch of save does not read cacheId.
        bSaveCacheId = false;
        this.cacheId = null;
        // false means CommitUpdates is not called for this one-off folder storage.
        this.save(false);

        // The previous storage, cache id and flag are put back, so the cache keeps working on the
        // zip afterwards.
        this.storage = prevStorage;
        this.cacheId = prevCacheId;
        bSaveCacheId = prevSaveCacheId;
      }

      /// <summary>
      /// Rewrites the log so that every cached marker is re-sent as new. For each marker it adds
      /// one Add operation, then one AddComments per comment, and the old operations follow.
      /// Example: two markers, the first with three comments, and one old entry give 2 + 3 + 1 = 6
      /// entries.
      /// </summary>
      public void ConvertCloudToLocal()
      {
        LinkedList<SMarkerOperation> log_prev = new LinkedList<SMarkerOperation>();
        
        foreach (SMarkerOperation o in this.log)
        {
          log_prev.AddLast(o);
        }

        this.log.Clear();

        foreach (SMarker marker in this.markersList)
        {
          // Resetting id to 0 and using a copy in m0 lets the Add operations carry the marker as
          // not yet known to a server.
          marker.id = 0;
          marker.changed = true;

          SMarker m0 = new SMarker();
          m0.from(marker, false, false, false);

          SMarkerOperation it = new SMarkerOperation
          {
            code = SMarkerOperation.Code.Add,
            in_marker = m0
          };
          // Every AddComments for this marker points to the same m0 object that the Add uses.
          this.log.AddLast(it);

          if (marker.comments != null)
          {
            foreach (SMarker.Comment markerComment in marker.comments)
            {
              it = new SMarkerOperation
              {
                code = SMarkerOperation.Code.AddComments,
                in_marker = m0,
                in_comments = new System.Collections.Generic.List<SMarker.Comment>()
              };
              it.in_comments.Add(markerComment);
              this.log.AddLast(it);
            }
          }
        }

        // Earlier operations are put after the new Add entries, so they run once the markers
        // exist.
        foreach (SMarkerOperation o in log_prev)
        {
          this.log.AddLast(o);
        }

        // The sync state is replaced with one whose synchronized is null, and cloud_sync_changed
        // makes the next save write it.
        this.cloud_sync = new SMarkerCloudSync()
        {
          synchronized = null
        };

        this.cloud_sync_changed = true;
        this.log_changed = true;
        this.changed = true;
      }

      public SMarkerCacheId cacheId
      {
        get;
        private set;
      }

      public bool Changed
      {
        get
        {
          return this.changed;
        }
        // The OnCacheChanged callback runs only when the value actually changes, so repeated sets do not raise
        // it again.
        set
        {
          if (this.changed != value)
          {
            this.changed = value;
            if (Marker.api.OnCacheChanged != null)
            {
              Marker.api.OnCacheChanged(this.changed);
            }
          }
        }
      }

      /// <summary>
      /// Must be called with storage set. Each section has its own try, so a bad tags, permissions,
      /// log or sync entry is logged and the other sections still load.
      /// </summary>
      private void load()
      {
        lock (this.storage.UpdateMonitor)
        {
          try
          {
            Stream stream = this.storage.OpenEntry("tags");
            if (stream != null)
            {
              using (stream)
              {
                SProjectTag projectTag = SProjectTag.Deserialize(stream);
                // A file with no tag list leaves the current list in place rather than setting it
                // to null.
                if (projectTag.tags != null)
                {
                  this.tagsList = projectTag.tags;
                }
              }
            }
          }
          catch (Exception ex)
          {
            Log.Write("{0}", ex.ToString());
          }

          try
          {
            Stream stream = this.storage.OpenEntry("permissions");
            if (stream != null)
            {
              using (stream)
              {
                SPermissions p = SPermissions.Deserialize(stream);
                // Stored permissions are used only if ops has at least 36 entries and the stored
                // email matches the current user, ignoring case. Otherwise permissions keeps its
                // prior value, which is null after CloseProject.
                if (p.ops != null && p.ops.Count >= 36 && string.Equals(p.email, UserInfo.CurrentUserEMail, System.StringComparison.InvariantCultureIgnoreCase))
                {
                  this.permissions = p;
                }
              }
            }
          }
          catch (Exception ex)
          {
            Log.Write("{0}", ex.ToString());
          }

          List<string> markerDirs = this.storage.GetMarkerDirs();
          if (markerDirs != null)
          {
            foreach (string f in markerDirs)
            {
              try
              {
                // A directory name that is not a GUID throws here, and the catch below skips it.
                Guid markerGuid = new Guid(f);
                using (Stream stream = this.storage.OpenEntry(f + "/marker"))
                {
                  if (stream != null)
                  {
                    var m = SMarker.Deserialize(stream);
                    // A duplicate GUID makes Dictionary.Add throw before the list is touched, so
                    // the duplicate is skipped and the map and list stay in step.
                    this.markersMap.Add(m.GUID, m);
                    this.markersList.Add(m);

                    this.addTags(m.tags);
                  }
                  else
                  {
                    Log.Write("Failed OpenEntry '{0}' : stream is null", f + "/marker");
                  }
                }
              }
              catch (Exception ex)
              {
                Log.Write("Failed open marker '{1}' [{0}]", ex.Message, f);
              }
            }
          }
          try
          {
            Stream stream = this.storage.OpenEntry("log");
            if (stream != null)
            {
              using (stream)
              {
                SMarkerOperations markerOperations = SMarkerOperations.Deserialize(stream);
                // Operations are appended in file order, after anything already in the log.
                foreach (var o in markerOperations.operations)
                {
                  this.log.AddLast(o);
                }
              }
            }
          }
          catch (Exception ex)
          {
            Log.Write("Open log failed : {0}", ex.Message);
          }

          try
          {
            Stream stream = this.storage.OpenEntry("sync");
            if (stream != null)
            {
              using (stream)
              {
                this.cloud_sync = SMarkerCloudSync.Deserialize(stream);
              }
            }
          }
          catch (Exception ex)
          {
            Log.Write("Open sync failed : {0}", ex.Message);
          }

          // Only zip storage has an "id" entry. It names the side folder that holds this archive's
          // extracted files.
          if (this.storage as Cache.ZipStorage != null)
          {
            Stream stream = this.storage.OpenEntry("id");
            if (stream != null)
            {
              using (stream)
              {
                this.cacheId = SMarkerCacheId.Deserialize(stream);
              }
            }

            if (this.cacheId == null)
            {
              // No stored id means a new one is made, and bSaveCacheId makes the next save write
              // it into the archive.
              this.cacheId = new SMarkerCacheId();
              this.cacheId.GUID = Guid.NewGuid();
              this.cacheId.update_guid();
              bSaveCacheId = true;
            }
          }
        }
      }
      
      /// <summary>
      /// Copies a comment's files from the side folder into the archive at
      /// "markerGuid/commentGuid/filename" when they are not already there. The small copy is
      /// checked only inside that branch, so an archive that already has the main entry is left
      /// alone.
      /// </summary>
      private void saveCommentToZip(SMarker s, SMarker.Comment sc)
      {
        Cache.ZipStorage zipCache = this.storage as Cache.ZipStorage;

        string zipPath = s.guid + "/" + sc.guid + "/";

        if (!zipCache.ExistEntry(zipPath + sc.filename))
        {
          string originalPath = this.getAttachmentFullPath(s, sc, false);

          // A missing local file is skipped without error, and the archive entry stays absent.
          if (originalPath != null && File.Exists(originalPath))
          {
            try
            {
              FileStream fileStream = new FileStream(originalPath, FileMode.Open, FileAccess.Read);
              this.storage.ReplaceEntry(zipPath + sc.filename, fileStream, true, null);
            }
            catch (Exception ex)
            {
              Log.Write("{0}", ex.ToString());
            }
          }

          if (sc.ExistSmall() && !zipCache.ExistEntry(zipPath + "small_" + sc.filename))
          {
            originalPath = this.getAttachmentFullPath(s, sc, true);
            if (originalPath != null && File.Exists(originalPath))
            {
              try
              {
                FileStream fileStream = new FileStream(originalPath, FileMode.Open, FileAccess.Read);
                this.storage.ReplaceEntry(zipPath + "small_" + sc.filename, fileStream, true, null);
              }
              catch (Exception ex)
              {
                Log.Write("{0}", ex.ToString());
              }
            }
          }
        }
      }

      /// <summary>
      /// Works like saveCommentToZip but for a snapshot at "markerGuid/filename". There is no
      /// ExistSmall check: the small file is copied whenever it exists locally.
      /// </summary>
      private void saveSnapshotToZip(SMarker s)
      {
        if (s.snapshot == null)
        {
          return;
        }

        Cache.ZipStorage zipCache = this.storage as Cache.ZipStorage;

        string zipPath = s.guid + "/";

        if (!zipCache.ExistEntry(zipPath + s.snapshot.filename))
        {
          string originalPath = this.getSnapshotFullPath(s, false);

          if (originalPath != null && File.Exists(originalPath))
          {
            try
            {
              FileStream fileStream = new FileStream(originalPath, FileMode.Open, FileAccess.Read);
              this.storage.ReplaceEntry(zipPath + s.snapshot.filename, fileStream, true, null);
            }
            catch (Exception ex)
            {
              Log.Write("{0}", ex.ToString());
            }
          }

          if (!zipCache.ExistEntry(zipPath + "small_" + s.snapshot.filename))
          {
            originalPath = this.getSnapshotFullPath(s, true);
            if (originalPath != null && File.Exists(originalPath))
            {
              try
              {
                FileStream fileStream = new FileStream(originalPath, FileMode.Open, FileAccess.Read);
                this.storage.ReplaceEntry(zipPath + "small_" + s.snapshot.filename, fileStream, true, null);
              }
              catch (Exception ex)
              {
                Log.Write("{0}", ex.ToString());
              }
            }
          }
        }
      }

      /// <summary>
      /// Does nothing unless Changed or bSaveCacheId is set. Per-part flags alone, such as
      /// tags_changed, do not start a write. The parts are written in a fixed order: deletions,
      /// markers, tags, permissions, log, sync, id, then an optional commit.
      /// </summary>
      private void save(bool bCommit)
      {
        if (this.Changed || bSaveCacheId)
        {
          if (markersDeleted.Count > 0)
          {
            foreach (SMarker marker in this.markersDeleted)
            {
              // The deletions run before the marker loop, so a removed marker's directory is gone
              // before the changed markers are written.
              this.storage.DeleteDir(marker.guid);
            }

            if (this.storage as Cache.ZipStorage != null)
            {
              // With zip storage the side folder also holds copies of the marker's files, so these
              // are removed too. Failures are ignored and do not stop the loop.
              string project_folder = Cache.FolderStorage.folder_path + "/" + this.cacheId.guid + "/";

              foreach (SMarker marker in this.markersDeleted)
              {
                string path = project_folder + marker.guid;
                try
                {
                  if (Directory.Exists(path))
                  {
                    Directory.Delete(path, true);
                  }
                }
                catch (Exception ex)
                {
                  ex.ToString();
                }
              }
            }
            
            markersDeleted.Clear();
          }

          foreach (SMarker marker in this.markersList)
          {
            if (marker.changed)
            {
              // A local copy is captured, so the delegate serializes this exact marker.
              SMarker m = marker;

              this.storage.ReplaceEntry(marker.guid + "/marker", null, true, (stream) =>
              {
                SMarker.Serialize(stream, m);
              });

              // The flag is cleared once the write is queued, so the next save skips unchanged
              // markers.
              marker.changed = false;

              if (this.storage as Cache.ZipStorage != null)
              {
                // convention path = GUID/OriginalName
                this.saveSnapshotToZip(marker);

                // convention path = GUID/CommentId/OriginalName
                if (marker.comments != null)
                {
                  foreach (SMarker.Comment markerComment in marker.comments)
                  {
                    if (markerComment.type == SMarker.Comment.CommentType.Attachment ||
                        markerComment.type == SMarker.Comment.CommentType.Markups)
                    {
                      this.saveCommentToZip(marker, markerComment);
                    }
                  }
                }
              }
            }
          }

          if (tags_changed)
          {
            this.storage.ReplaceEntry("tags", null, true, (stream) =>
            {
              var f = new SProjectTag();
              f.tags = this.tagsList;

              SProjectTag.Serialize(stream, f);
            });

            tags_changed = false;
          }

          if (permissions_changed)
          {
            if (this.permissions != null)
            {
              // A null permissions value writes nothing, yet the flag is still cleared below, so
              // the old entry stays in storage.
              this.storage.ReplaceEntry("permissions", null, true, (stream) =>
              {
                SPermissions.Serialize(stream, this.permissions);
              });
            }

            permissions_changed = false;
          }

          if (log_changed)
          {
            this.storage.ReplaceEntry("log", null, true, (stream) =>
            {
              SMarkerOperations markerOperations = new SMarkerOperations();
              // The linked list is copied into a List because SMarkerOperations holds its
              // operations as a list. The capacity is set to the log count.
              markerOperations.operations = new List<SMarkerOperation>(this.log.Count);

              foreach (var o in this.log)
              {
                markerOperations.operations.Add(o);
              }
              SMarkerOperations.Serialize(stream, markerOperations);
            });

            log_changed = false;
          }

          if (cloud_sync_changed)
          {
            if (cloud_sync != null)
            {
              this.storage.ReplaceEntry("sync", null, true, (stream) =>
              {
                SMarkerCloudSync.Serialize(stream, this.cloud_sync);
              });
            }

            cloud_sync_changed = false;
          }

          if (bSaveCacheId)
          {
            this.storage.ReplaceEntry("id", null, true, (stream) =>
            {
              SMarkerCacheId.Serialize(stream, this.cacheId);
            });

            bSaveCacheId = false;
          }

          // Without a commit, the queued ReplaceEntry updates are left for the storage to commit
          // later.
          if (bCommit)
          {
            this.storage.CommitUpdates();
          }
          // Cleared through the property so the OnCacheChanged callback sees the saved state.
          this.Changed = false;
        }
      }

      /// <summary>
      /// When no project is given, the project is opened and disposed, and the zip storage is
      /// created with no zip manager. load runs only when a project is passed.
      /// </summary>
      public void OpenProjectZIP(ProjectReference projectReference, Project project, bool keepProjectPtr)
      {
        this.CloseProject();

        this.projectReference = projectReference;

        if (project == null)
        {
          using (var loadedProject = Project.Open(projectReference.FilePath, null, true, false))
          {
            this.storage = new ZipStorage(null);
          }
        }
        else
        {
          this.storage = new ZipStorage(project.zipManager);
        }

        if (project != null)
        {
          this.load();

          // Dropping the storage's project reference after load keeps the cache from holding the
          // project unless the caller asks for that.
          if (!keepProjectPtr)
          {
            (this.storage as Cache.ZipStorage).project = null;
          }
        }
      }

      /// <summary>
      /// Cloud projects use FolderName and fall back to BucketName when it is empty. Other projects
      /// always use FolderName, even when it is empty.
      /// </summary>
      private static string folderName(ProjectReference projectReference)
      {
        string str = null;
        if (projectReference.IsCloudProject())
        {
          str = projectReference.FolderName;
          if (string.IsNullOrEmpty(str))
          {
            str = projectReference.BucketName;
          }
        }
        else
        {
          str = projectReference.FolderName;
        }
        return str;
      }

      public void OpenProject(ProjectReference projectReference)
      {
        this.CloseProject();

        this.projectReference = projectReference;

        this.storage = new FolderStorage(Cache.folderName(projectReference));

        this.load();
      }

      /// <summary>
      /// Saving is skipped when no project is open, or when a zip-backed cache is flushed without
      /// its project.
      /// </summary>
      public void Flush(Project project, bool bCommit)
      {
        if (this.storage == null)
        {
          return;
        }

        if ((this.storage as Cache.ZipStorage) != null && project == null)
        {
          return;
        }

        this.save(bCommit);
      }

      /// <summary>
      /// Resets all loaded state and flags and drops the storage. cacheId and bSaveCacheId are left
      /// unchanged.
      /// </summary>
      public void CloseProject()
      {
        this.markersList.Clear();
        this.markersMap.Clear();
        this.tagsList.Clear();
        this.permissions = null;
        this.markersDeleted.Clear();

        this.log.Clear();
        this.log_changed = false;

        // Set through the property so the OnCacheChanged callback hears of the reset.
        this.Changed = false;
        this.tags_changed = false;
        this.permissions_changed = false;

        this.storage = null;
        this.projectReference = null;

        this.cloud_sync = null;
        this.cloud_sync_changed = false;
      }

      /// <summary>
      /// Only folder storage has a team entry. Zip storage, no storage, a missing entry or a read
      /// failure all give an empty list.
      /// </summary>
      public List<Project.TeamUser> teamLoad()
      {
        List<Project.TeamUser> team = new System.Collections.Generic.List<Project.TeamUser>();

        if (this.storage == null)
        {
          return team;
        }

        if (this.storage as Cache.FolderStorage == null)
        {
          return team;
        }

        lock (this.storage.UpdateMonitor)
        {
          try
          {
            Stream stream = this.storage.OpenEntry("team");
            if (stream != null)
            {
              using (stream)
              {
                SProjectTeam projectTeam = SProjectTeam.Deserialize(stream);

                foreach (SProjectTeamUser u in projectTeam.users)
                {
                  team.Add(new Project.TeamUser(u));
                }
              }
            }
          }
          catch (Exception ex)
          {
            Log.Write("{0}", ex.ToString());
          }
        }

        return team;
      }

      /// <summary>
      /// Writes at once under the update lock, without the dirty flags that save uses, so the team
      /// is stored even if Flush never runs. Zip storage is ignored.
      /// </summary>
      public void teamSave(List<Project.TeamUser> team)
      {
        if (this.storage == null)
        {
          return;
        }

        if (this.storage as Cache.FolderStorage == null)
        {
          return;
        }

        lock (this.storage.UpdateMonitor)
        {
          try
          {
            this.storage.ReplaceEntry("team", null, true, (stream) =>
            {
              SProjectTeam projectTeam = new SProjectTeam();
              projectTeam.users = new List<SProjectTeamUser>();

              foreach (Project.TeamUser u in team)
              {
                SProjectTeamUser su = new SProjectTeamUser();
                projectTeam.users.Add(u.to(su));
              }

              SProjectTeam.Serialize(stream, projectTeam);
            }
            );
          }
          catch (Exception ex)
          {
            Log.Write("{0}", ex.ToString());
          }
        }
      }

      /// <summary>
      /// Returns null for an unknown GUID.
      /// </summary>
      public SMarker Get(Guid guid)
      {
        if (this.markersMap.ContainsKey(guid))
        {
          return this.markersMap[guid];
        }
        return null;
      }

      /// <summary>
      /// Returns the live list, not a copy, so a caller who changes it changes the cache itself.
      /// </summary>
      public List<SMarker> All()
      {
        return this.markersList;
      }

      public List<string> Tags()
      {
        return this.tagsList;
      }

      /// <summary>
      /// Returns the same live list as getLog.
      /// </summary>
      public LinkedList<SMarkerOperation> getLogChanges()
      {
        return this.log;
      }
      protected internal LinkedList<SMarkerOperation> getLog()
      {
        return this.log;
      }

      public SMarkerOperation getLogFirst()
      {
        if (this.log.Count == 0)
        {
          return null;
        }

        return this.log.First.Value;
      }

      /// <summary>
      /// True if any logged Add or Change operation refers to this marker, whether it has run or
      /// not. The scan is linear over the whole log.
      /// </summary>
      public bool existLogMarkerChange(Guid GUID)
      {
        if (this.log.Count == 0)
        {
          return false;
        }

        for (var it = this.log.First; it != null; it = it.Next)
        {
          var o = it.Value;
          if (o.in_marker != null && o.in_marker.GUID == GUID)
          {
            if (o.code == SMarkerOperation.Code.Add || o.code == SMarkerOperation.Code.Change)
            {
              return true;
            }
          }
        }
        return false;
      }

      public bool existLogAddMarker(Guid GUID)
      {
        if (this.log.Count == 0)
        {
          return false;
        }

        for (var it = this.log.First; it != null; it = it.Next)
        {
          var o = it.Value;
          if (o.in_marker != null && o.in_marker.GUID == GUID && o.code == SMarkerOperation.Code.Add)
          {
            return true;
          }
        }
        return false;
      }

      /// <summary>
      /// Matches Delete operations for the marker, pending or already run.
      /// </summary>
      public bool existLogDeleteMarker(Guid GUID)
      {
        if (this.log.Count == 0)
        {
          return false;
        }

        for (var it = this.log.First; it != null; it = it.Next)
        {
          var o = it.Value;
          if (o.in_marker != null && o.in_marker.GUID == GUID && o.code == SMarkerOperation.Code.Delete)
          {
            return true;
          }
        }
        return false;
      }

      /// <summary>
      /// Удаляем все не синхронизированные действия с маркером
      /// при этом метод возвращает true если есть синхронизированное добавление маркера
      /// если этого не сделать, то последующая операция добавления маркера (когда мы пытаемся отменить - undo)
      /// загрузит сервер информацию о маркере, но синхронная задача добавления маркера будет запрещена
      /// и мы не сможем по этой записи в логе загрузить информация из облака
      /// в результате получим сбой простейшей операции add - delete - add
      /// </summary>
      /// <param name="s"></param>
      /// <returns></returns>
      private bool clearLogDeletedMarker(SMarker s)
      {
        if (this.log.Count == 0)
        {
          return false;
        }

        bool bret = false;

        // The next node is taken before any removal because LinkedList.Remove detaches cur.
        // Example: with a log of [Add A (run), Change A (pending), Add B], calling this for A
        // removes only Change A and returns false, since the pending operation is not an Add.
        for (var it = this.log.First; it != null;)
        {
          var cur = it;
          it = it.Next;

          var o = cur.Value;
          if (o.in_marker != null && o.in_marker.GUID == s.GUID && o.execute == false)
          {
            if (o.code == SMarkerOperation.Code.Add)
            {
              bret = true;
            }
            this.log.Remove(cur);
          }
        }
        return bret;
      }

      /// <summary>
      /// Matches Readed operations for the marker, whether run or not.
      /// </summary>
      public bool existLogReaded(Guid GUID)
      {
        if (this.log.Count == 0)
        {
          return false;
        }

        for (var it = this.log.First; it != null; it = it.Next)
        {
          var o = it.Value;
          if (o.in_marker != null && o.in_marker.GUID == GUID && o.code == SMarkerOperation.Code.Readed)
          {
            return true;
          }
        }
        return false;
      }

      public void clearLogReadedComments(SMarker s)
      {
        if (this.log.Count == 0)
        {
          return;
        }

        // Removes only pending ReadedComments entries for this marker. The next node is taken
        // before removal, as in clearLogDeletedMarker.
        for (var it = this.log.First; it != null;)
        {
          var cur = it;
          it = it.Next;

          var o = cur.Value;
          if (o.in_marker != null && o.in_marker.GUID == s.GUID && o.execute == false && o.code == SMarkerOperation.Code.ReadedComments)
          {
            this.log.Remove(cur);
          }
        }
      }

      /// <summary>
      /// Unlike load, this leaves bSaveCacheId off, so save does not write the new id unless
      /// something raises that flag.
      /// </summary>
      protected internal void makeCacheId()
      {
        this.cacheId = new SMarkerCacheId();
        this.cacheId.GUID = Guid.NewGuid();
        this.cacheId.update_guid();
        bSaveCacheId = false;
      }

      /// <summary>
      /// A duplicate GUID makes Dictionary.Add throw before the list or flags change. A successful
      /// add marks both the marker and the cache as changed.
      /// </summary>
      protected internal void add(SMarker s)
      {
        this.markersMap.Add(s.GUID, s);
        this.markersList.Add(s);

        s.changed = true;

        this.Changed = true;
      }

      /// <summary>
      /// Keeps only the extension and swaps in a fixed base name. Example: "photo.jpg" gives
      /// "origin.jpg", or "small.jpg" for the small copy, and "README" gives "origin". An empty or
      /// null name is returned as is.
      /// </summary>
      private string attachmentShortName(SMarker.Comment sc, bool small)
      {
        string ret = sc.filename;
        if (string.IsNullOrEmpty(ret))
        {
          return ret;
        }
        int f = ret.LastIndexOf('.');
        if (f >= 0)
        {
          string ext = ret.Substring(f);
          return !small ? ("origin" + ext) : ("small" + ext);
        }
        return !small ? "origin" : "small";
      }

      /// <summary>
      /// Folder storage writes the bytes into the project folder under the short names. Zip storage
      /// writes them straight to the side folder under the stripped file name, with "small_" before
      /// the small copy, and save later copies them into the archive. The data fields are cleared
      /// once written, so calling again writes nothing for that variant.
      /// </summary>
      protected internal void addAttachment(SMarker s, SMarker.Comment sc)
      {
        if (this.storage as Cache.FolderStorage != null)
        {
          string zipPath = s.guid + "/" + sc.guid + "/";

          if (sc.data_original != null)
          {
            this.storage.ReplaceEntry(zipPath + attachmentShortName(sc, false), sc.data_original, false, null);
            sc.data_original = null;
          }
          if (sc.data_small != null)
          {
            this.storage.ReplaceEntry(zipPath + attachmentShortName(sc, true), sc.data_small, false, null);
            sc.data_small = null;
          }
        }
        else
        if (this.storage as Cache.ZipStorage != null)
        {
          string zipPath = Cache.FolderStorage.folder_path + "/" + this.cacheId.guid + "/" + s.guid + "/" + sc.guid + "/";
          string fileName = attachmentFileName(sc);

          if (sc.data_original != null)
          {
            Cache.FolderStorage.DoReplaceEntry(zipPath + fileName, sc.data_original, false, null);
            sc.data_original = null;
          }
          if (sc.data_small != null)
          {
            Cache.FolderStorage.DoReplaceEntry(zipPath + "small_" + fileName, sc.data_small, false, null);
            sc.data_small = null;
          }
        }
      }

      /// <summary>
      /// Strips any directory part, for example "docs\scan.png" gives "scan.png". An empty or null
      /// name is returned unchanged.
      /// </summary>
      private static string attachmentFileName(SMarker.Comment sc)
      {
        string name = sc.filename;
        if (string.IsNullOrEmpty(name))
        {
          return name;
        }
        int i = name.LastIndexOfAny(new char[] { '/', '\\' });
        return i >= 0 ? name.Substring(i + 1) : name;
      }

      /// <summary>
      /// Asking for the small copy when the comment has none falls back to the original. The result
      /// is null when storage is neither kind, as after CloseProject.
      /// </summary>
      private string getAttachmentFullPathShort(SMarker s, SMarker.Comment sc, bool small)
      {
        if (small)
        {
          small = sc.ExistSmall();
        }

        string part_path = s.guid + "/" + sc.guid + "/" + attachmentShortName(sc, small);

        if (this.storage as Cache.FolderStorage != null)
        {
          return (this.storage as Cache.FolderStorage).project_folder_path + part_path;
        }
        else
        if (this.storage as Cache.ZipStorage != null)
        {
          return Cache.FolderStorage.folder_path + "/" + this.cacheId.guid + "/" + part_path;
        }

        return null;
      }


      /// <summary>
      /// Builds the path where addAttachment's zip branch stores the file. Example: a comment file
      /// "pic.png" with a small copy gives "markerGuid/commentGuid/small_pic.png", and without a
      /// small copy it gives "markerGuid/commentGuid/pic.png" under the side folder.
      /// </summary>
      private string getAttachmentFullPath(SMarker s, SMarker.Comment sc, bool small)
      {
        if (small)
        {
          small = sc.ExistSmall();
        }

        string part_path = s.guid + "/" + sc.guid + "/" + (!small ? string.Empty : "small_") + attachmentFileName(sc);

        if (this.storage as Cache.FolderStorage != null)
        {
          return (this.storage as Cache.FolderStorage).project_folder_path + part_path;
        }
        else
        if (this.storage as Cache.ZipStorage != null)
        {
          return Cache.FolderStorage.folder_path + "/" + this.cacheId.guid + "/" + part_path;
        }

        return null;
      }
    }
  }
}
