/*
 * Keeps an open cloud project's team, permissions, marker list and clash indexes in step with the
 * web service, and uploads the operations queued in the cache log. Each web request captures the
 * current project reference, and its callback drops the response if another project has been
 * opened or closed in the meantime. SyncList sends a GetChanges operation carrying the stored sync
 * timestamp, merges the returned markers into markersMap and markersList, updates clash counts
 * through addClash and delClash, saves the new timestamp and then starts uploadStep.
 * uploadStep_multy drains the log with several requests in flight but never two for the same
 * marker GUID. Events fire only while enable_events is set, and an exception from a handler is
 * logged instead of propagating. syncList_execute blocks overlapping syncs; a visibility resync
 * asked for during one is deferred through syncList_requestResync and run once the sync reports
 * progress 100.
 */
using System.Collections.Generic;

namespace vim {
    public partial class MarkerAPI {
        /// <summary>
        /// Does nothing when no project is open, the project is not a cloud project, or web marker
        /// operations are off. The two requests are issued independently, and each result is
        /// applied in its own callback.
        /// </summary>
        public void TeamAndPermissionUpdate() {
            if (!IsOpen()) return;
            if (!projectReference.IsCloudProject()) return;
            if (!web.MarkerWebOperationEnabled()) return;
            teamUpdate();
            permissionsUpdate();
        }

        public void TeamUpdate() {
            if (!IsOpen()) return;
            if (!projectReference.IsCloudProject()) return;
            if (!web.MarkerWebOperationEnabled()) return;
            teamUpdate();
        }

        public void PermissionUpdate() {
            if (!IsOpen()) return;
            if (!projectReference.IsCloudProject()) return;
            if (!web.MarkerWebOperationEnabled()) return;
            permissionsUpdate();
        }

        /// <summary>
        /// Fetches the team asynchronously and replaces the cached team only when the response
        /// differs from it, raising OnTeamChanged in that case.
        /// </summary>
        private void teamUpdate() {
            var reference = projectReference;
            web.Request_ProjectTeam(reference, delegate(amazon.lib.ResultInfo res, ralveto.ProjectReference pReference, List<ralveto.Project.TeamUser> list) {
                // Drops a response for a project that is no longer the current one, so a late
                // reply cannot overwrite the team of a newly opened project.
                if (!object.Equals(projectReference, pReference)) return;

                if (res.IsOk) {
                    // Removes duplicate UserIds from the received list in place, leaving one entry
                    // per id. For ids [7,3,7], the second 7 goes into dublicate and one 7 is then
                    // removed.
                    var set = new Dictionary<int, ralveto.Project.TeamUser>();
                    var dublicate = new List<ralveto.Project.TeamUser>();
                    foreach (var tu in list) {
                        if (set.ContainsKey(tu.UserId)) {
                            dublicate.Add(tu);
                        } else {
                            set.Add(tu.UserId, tu);
                        }
                    }
                    foreach (var tu in dublicate) {
                        list.Remove(tu);
                    }

                    // A different count means a change. Otherwise every incoming user must exist
                    // in the current team by UserId and be equal under TeamUser.Equals. For
                    // example, team {1,2} against list {1,3} has equal counts, but 3 is missing
                    // from the map, so it counts as changed.
                    bool changed = team.Count != list.Count;
                    if (!changed) {
                        var map = new Dictionary<int, ralveto.Project.TeamUser>();
                        foreach (var tu in team) {
                            map.Add(tu.UserId, tu);
                        }
                        foreach (var tu in list) {
                            if (!map.ContainsKey(tu.UserId)) {
                                changed = true;
                                break;
                            }
                            if (!tu.Equals(map[tu.UserId])) {
                                changed = true;
                                break;
                            }
                        }
                    }
                    if (changed) {
                        // The received list becomes the team itself. team_changed tells FlushCache
                        // to persist it through cache.teamSave.
                        team = list;
                        team_changed = true;

                        if (enable_events && OnTeamChanged != null) {
                            try { OnTeamChanged(); }
                            catch (System.Exception e) { amazon.lib.Log.Write("{0}", e.ToString()); }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// No stale-project check is made here; SetPermissions compares the reference itself before
        /// applying anything.
        /// </summary>
        private void permissionsUpdate() {
            var reference = projectReference;
            web.Request_ProjectPermissions(reference, delegate(amazon.lib.ResultInfo res, ralveto.ProjectReference pReference, SPermissions p) {
                if (res.IsOk) {
                    SetPermissions(pReference, p);
                }
            });
        }

        /// <summary>
        /// Applies permissions only to the open cloud project they belong to. cache.setPermissions
        /// reports whether anything changed, and its restrict flag decides whether a visibility
        /// pass must drop markers and resync.
        /// </summary>
        public void SetPermissions(ralveto.ProjectReference pReference, SPermissions p, bool updateProject = true) {
            if (!IsOpen()) return;
            if (!projectReference.IsCloudProject()) return;
            if (!object.Equals(projectReference, pReference)) return;

            bool restrict;
            bool changed = cache.setPermissions(p, out restrict);
            if (!changed) return;

            // The project parameters and property permissions are updated only when a live,
            // undisposed project object with Params exists. The cache is updated either way.
            if (project != null && !project.IsDisposed && project.Params != null) {
                project.Params.Permissions = p;
                project.updateProjectPropPermisions();
            }

            // Passing true means hidden markers raise delete events, and a resync starts now or
            // after the running sync ends.
            if (restrict) updateVisibility(true);

            if (enable_events && OnPermissionsChanged != null) {
                try { OnPermissionsChanged(); }
                catch (System.Exception e) { amazon.lib.Log.Write("{0}", e.ToString()); }
            }
        }

        /// <summary>
        /// Writes a fixed early timestamp into cloud_sync, creating it if absent. The next SyncList
        /// sends this value as the GetChanges starting point. Both change flags are set so a flush
        /// persists the reset.
        /// </summary>
        private void resetSyncTime() {
            if (cache.cloud_sync == null) {
                cache.cloud_sync = new SMarkerCloudSync();
            }
            cache.cloud_sync.synchronized = "2000-01-01 00:00:00";
            cache.cloud_sync_changed = true;
            cache.Changed = true;
        }

        /// <summary>
        /// Removes every loaded marker whose isAvailable check fails for the current
        /// ViewPublicIssue permission.
        /// </summary>
        private void deleteUnVisibility(bool fire_events) {
            var delmark = new List<Marker>();
            bool public_allow = IsEnable(null, Marker.OP.ViewPublicIssue);
            // Markers are collected first and removed afterwards, because removing from
            // markersList while enumerating it would throw.
            foreach (var it in markersList) {
                if (!it.isAvailable(public_allow)) delmark.Add(it);
            }
            foreach (var m in delmark) {
                markersMap.Remove(m.GUID);
                markersList.Remove(m);
                if (fire_events && enable_events && OnMarkerDeleted != null) {
                    try { OnMarkerDeleted(m); }
                    catch (System.Exception e) { amazon.lib.Log.Write("{0}", e.ToString()); }
                }
                // Keeps the clash counts and value lists consistent with the remaining markers.
                // When fire_events is false, both delete and clash events are suppressed.
                delClash(m, fire_events);
            }
            // Passes the same permission flag on so the cache applies the same visibility rule.
            cache.updateVisibility(public_allow);
        }

        /// <summary>
        /// Runs the deferred resync on the main thread. It is skipped if the project changed after
        /// queuing or if a sync is already running.
        /// </summary>
        private void tryReSynk() {
            var reference = projectReference;
            MainThreadActions.Add(() => {
                if (reference != projectReference) return;
                if (IsSyncingList()) return;

                deleteUnVisibility(true);
                resetSyncTime();
                SyncList(null);
            });
        }

        /// <summary>
        /// With fire_events set and a sync already running, this only sets syncList_requestResync;
        /// doSyncListEvent later runs tryReSynk at progress 100. Without fire_events, no sync is
        /// started here, so the reset timestamp is first used by the next SyncList.
        /// </summary>
        private void updateVisibility(bool fire_events) {
            if (fire_events) {
                if (IsSyncingList()) {
                    syncList_requestResync = true;
                } else {
                    deleteUnVisibility(fire_events);
                    resetSyncTime();
                    SyncList(null);
                }
            } else {
                deleteUnVisibility(fire_events);
                resetSyncTime();
            }
        }

        /// <summary>
        /// Reapplies the cached camera, sheet, section cuts and clash selections to each loaded
        /// marker, using the version stored in its cache entry. Markers without a cache entry are
        /// left unchanged.
        /// </summary>
        internal void UpdateLocalCoordSystem() {
            foreach (var m in markersList) {
                var ss = cache.Get(m.GUID);
                if (ss == null) continue;

                m.setCamera(ss.version, ss.camera);
                m.setSheet(ss.version, ss.sheet);
                m.setSectioncuts(ss.version, ss.sectioncuts);
                m.setClash(ss.clash, ss.selections);
            }
        }

        public ralveto.ProjectReference CurrentProjectReference() { return projectReference; }
        public bool IsOpen() { return projectReference != null; }
        /// <summary>
        /// Reports pending unsaved team or cache changes, and always false when no project is open.
        /// </summary>
        public bool IsChanged() {
            if (projectReference == null) return false;
            return team_changed || cache.Changed;
        }
        /// <summary>
        /// A null project flushes the current one. A project whose reference differs from the open
        /// one is ignored. The team is saved only for cloud projects, and team_changed is cleared
        /// after saving.
        /// </summary>
        public void FlushCache(ralveto.Project project, bool bCommit) {
            if (projectReference == null) return;
            if (project != null && !object.Equals(projectReference, project.GetProjectReference())) return;

            if (team_changed && projectReference.IsCloudProject()) {
                cache.teamSave(team);
                team_changed = false;
            }

            cache.Flush(project, bCommit);
        }

        /// <summary>
        /// OnProjectBeforeClose fires while all state is still intact. Then the cache is closed and
        /// all in-memory state is reset. After that, OnProjectAfterClose fires, the unread count is
        /// posted as 0 and set to -1, and the closed reference is kept in last_r for
        /// lastAccessSave.
        /// </summary>
        public void CloseProject() {
            if (projectReference != null) {
                if (enable_events && OnProjectBeforeClose != null) {
                    try { OnProjectBeforeClose(); }
                    catch (System.Exception e) { amazon.lib.Log.Write("{0}", e.ToString()); }
                }
                cache.CloseProject();
                markersMap.Clear();
                markersList.Clear();
                var last_r = projectReference;
                // Once this is null, pending web callbacks fail their project comparison and leave
                // the cleared state alone.
                projectReference = null;
                project = null;
                team.Clear();
                team_changed = false;
                tagsList.Clear();
                clashesCount = 0;
                foreach (var l in clashPropsLists) {
                    l.Clear();
                }
                foreach (var m in clashPropsCounts) {
                    m.Clear();
                }
                // Resetting the sync and upload flags lets the next opened project start syncing
                // and uploading from scratch.
                syncList_execute = false;
                syncList_executed = false;
                syncList_requestResync = false;
                uploading = false;
                upload_op = null;
                upload_ops.Clear();
                SetProjectLocation(null);
                background_clear();
                if (enable_events && OnProjectAfterClose != null) {
                    try { OnProjectAfterClose(); }
                    catch (System.Exception e) { amazon.lib.Log.Write("{0}", e.ToString()); }
                }
                postMarkersUnreadedComments(0);
                markersUnreadedComments = -1;
                lastAccessSave(last_r);
            }
        }

        /// <summary>
        /// If there marker then will return it, in other cases will return null value.
        /// </summary>
        public Marker GetLoaded(System.Guid guid) {
            // Returns null whenever no project is open, regardless of what the map holds.
            if (projectReference == null) return null;
            if (markersMap.ContainsKey(guid)) return markersMap[guid];
            return null;
        }

        /// <summary>
        /// Return all loaded marker.
        /// </summary>
        public void GetAllLoaded(out List<Marker> result) {
            // Returns a new list, so the caller can change it without affecting markersList; the
            // Marker objects themselves are shared.
            if (projectReference == null) {
                result = new List<Marker>();
                return;
            }
            result = new List<Marker>(markersList);
        }

        /// <summary>
        /// Generate event for all loaded markers.
        /// </summary>
        public void PostAllLoaded() {
            if (projectReference == null) return;
            // Hands subscribers a copy of the loaded marker list through OnMarkersAdded, as if all
            // markers had just been added.
            if (enable_events && OnMarkersAdded != null) {
                var result = new List<Marker>(markersList);
                OnMarkersAdded(result);
            }
        }

        /// <summary>
        /// Returns a new list with the current team, or an empty one when no project is open.
        /// </summary>
        public void GetTeam(out List<ralveto.Project.TeamUser> result) {
            if (projectReference == null) {
                result = new List<ralveto.Project.TeamUser>();
                return;
            }
            result = new List<ralveto.Project.TeamUser>(team);
        }

        /// <summary>
        /// Returns a new list with the known tags, or an empty one when no project is open.
        /// </summary>
        public void GetTags(out List<string> result) {
            if (projectReference == null) {
                result = new List<string>();
                return;
            }
            result = new List<string>(tagsList);
        }

        public bool IsExistClashes() {
            // clashesCount is the number of loaded markers with a clash, kept by addClash and
            // delClash.
            return clashesCount > 0;
        }
        /// <summary>
        /// Out-of-range values, including Num itself, get a fresh empty list. Valid values return
        /// the internal list, so the caller sees later additions and removals.
        /// </summary>
        public List<string> GetClashProps(Marker.ClashProp prop) {
            int i = (int) prop;
            if (i < 0 || i >= (int)Marker.ClashProp.Num) {
                return new List<string>();
            }
            return clashPropsLists[i];
        }
        /// <summary>
        /// Reference-counts each clash property value over all loaded markers; the first clash
        /// marker raises OnClashesExistChanged, and OnClashPropChanged fires when a property gains a value the list did not have.
        /// </summary>
        private void addClash(Marker m) {
            if (!m.IsExistClash()) return;
            clashesCount++;
            if (clashesCount == 1) {
                if (enable_events && OnClashesExistChanged != null) {
                    try { OnClashesExistChanged(); }
                    catch (System.Exception e) { amazon.lib.Log.Write("{0}", e.ToString()); }
                }
            }
            // clashPropsCounts[i] maps each value of property i to the number of loaded clash
            // markers that carry it. clashPropsLists[i] holds the distinct values.
            for (int i=0; i<(int)Marker.ClashProp.Num; i++) {
                var add_values = m.getClashPropList((Marker.ClashProp) i);
                if (add_values == null || add_values.Count == 0) continue;
                bool new_common_values = false;
                var addMap = clashPropsCounts[i];
                for (int j=0; j<add_values.Count; j++) {
                    var value = add_values[j];
                    // For example, marker A with values [L1] and then marker B with [L1, L2] gives
                    // counts L1=2 and L2=1, with list [L1, L2]; only B's L2 is new.
                    if (addMap.ContainsKey(value)) {
                        addMap[value] = addMap[value] + 1;
                    } else {
                        addMap.Add(value, 1);
                        clashPropsLists[i].Add(value);
                        new_common_values = true;
                    }
                }
                // The list is re-sorted only on this branch, just before the event that reports
                // it.
                if (new_common_values && enable_events && OnClashPropChanged != null) {
                    clashPropsLists[i].Sort();
                    try { OnClashPropChanged((Marker.ClashProp) i); }
                    catch (System.Exception e) { amazon.lib.Log.Write("{0}", e.ToString()); }
                }
            }
        }
        /// <summary>
        /// Undoes addClash: a value leaves its list when its count reaches zero, and OnClashesExistChanged fires when
        /// the last clash marker goes away.
        /// </summary>
        private void delClash(Marker m, bool fire_events=true) {
            if (!m.IsExistClash()) return;
            clashesCount--;
            if (clashesCount == 0) {
                if (fire_events && enable_events && OnClashesExistChanged != null) {
                    try { OnClashesExistChanged(); }
                    catch (System.Exception e) { amazon.lib.Log.Write("{0}", e.ToString()); }
                }
            }
            for (int i=0; i<(int)Marker.ClashProp.Num; i++) {
                var del_values = m.getClashPropList((Marker.ClashProp) i);
                if (del_values == null || del_values.Count == 0) continue;
                bool clear_props = false;
                var delMap = clashPropsCounts[i];
                for (int j=0; j<del_values.Count; j++) {
                    var value = del_values[j];
                    // Values missing from the count map are ignored. Continuing the example,
                    // removing B drops L1 from 2 to 1 and keeps it, while L2 reaches 0 and leaves
                    // both the list and the map.
                    if (delMap.ContainsKey(value)) {
                        int n = delMap[value] - 1;
                        if (n <= 0) {
                            clashPropsLists[i].Remove(value);
                            delMap.Remove(value);
                            clear_props = true;
                        } else {
                            delMap[value] = n;
                        }
                    }
                }
                // The event fires only if at least one value disappeared; decrements that leave a
                // value in place are silent.
                if (clear_props && fire_events && enable_events && OnClashPropChanged != null) {
                    try { OnClashPropChanged((Marker.ClashProp) i); }
                    catch (System.Exception e) { amazon.lib.Log.Write("{0}", e.ToString()); }
                }
            }
        }

        public bool IsSyncingList() { return syncList_execute; }

        public bool IsUploading() { return uploading; }

        /// <summary>
        /// Relabels every queued log operation as RegularOffline. It then resyncs only if a sync
        /// has run before in this project and none is running now.
        /// </summary>
        public void OnConnectionEstablished() {
            if (projectReference == null) return;
            if (!projectReference.IsCloudProject()) return;
            if (!UserInfo.IsLogin) return;

            var list = cache.getLog();
            foreach (var o in list) {
                o.src = SMarkerOperation.Src.RegularOffline;
            }
            if (syncList_execute) return;
            if (!syncList_executed) return;
            SyncList(null);
        }

        /// <summary>
        /// Raises OnUploading only when the uploading state actually flips.
        /// </summary>
        private void doTryUploadingEvent(bool _uploading) {
            if (uploading == _uploading) return;
            uploading = _uploading;
            // The state is stored even while events are disabled, so IsUploading stays accurate.
            if (enable_events) {
                amazon.lib.Log.Write("Markers Uploading: {0}", uploading);
                if (OnUploading != null) {
                    try { OnUploading(uploading); }
                    catch (System.Exception e) { amazon.lib.Log.Write("{0}", e.ToString()); }
                }
            }
        }
        private void uploadStep() {
            uploadStep_multy();
        }
        /// <summary>
        /// Starts log operations until the in-flight limit is reached or nothing is eligible. Each
        /// finished request calls uploadStep again to fill the freed slot.
        /// </summary>
        private void uploadStep_multy() {
            // While marker operations are off, nothing is sent; only the uploading state is
            // updated to match the requests still in flight.
            if (!web.MarkerOperationEnabled()) {
                doTryUploadingEvent(upload_ops.Count > 0);
                return;
            }
            // The limit is half the process-wide connection limit, clamped to 1..5. For example, 2
            // gives 1, 10 gives 5, and 0 or 1 gives 1.
            int process_count = System.Net.ServicePointManager.DefaultConnectionLimit / 2;
            if (process_count < 1) process_count = 1;
            if (process_count > 5) process_count = 5;
            while (true) {
                if (upload_ops.Count >= process_count) return;
                SMarkerOperation operation = null;
                var logs = cache.getLog();
                // Picks the first log operation that is not already executing and whose marker has
                // no request in flight. This keeps one request per marker at a time, and the
                // earlier log entry goes first.
                foreach (var o in logs) {
                    if (o.execute) continue;
                    if (upload_ops.ContainsKey(o.in_marker.GUID)) continue;
                    operation = o;
                    break;
                }
                if (operation == null) {
                    doTryUploadingEvent(upload_ops.Count > 0);
                    return;
                }
                doTryUploadingEvent(true);
                // The operation is marked as executing and registered under its marker GUID before
                // the request, so the next loop pass skips it and any other operation for that
                // marker.
                operation.execute = true;
                operation.projectReference = projectReference;
                upload_ops.Add(operation.in_marker.GUID, operation);
                // Local files are attached only when a storage folder is configured. If the
                // snapshot of an AddMarker cannot be opened, the error is only logged and the
                // marker is sent without it.
                if (!string.IsNullOrEmpty(Cache.FolderStorage.folder_path)) {
                    if (operation.code == SMarkerOperation.Code.AddMarker) {
                        string filepath;
                        if (operation.in_marker.snapshot != null && cache.GetSnapshotFile(operation.in_marker, false, out filepath)) {
                            try {
                                operation.in_marker.snapshot.data_original = new System.IO.FileStream(filepath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                            } catch (System.Exception e) {
                                amazon.lib.Log.Write("{0}", e.ToString());
                            }
                        }
                    } else if (operation.code == SMarkerOperation.Code.AddComments) {
                        // Every Attachment or Markups comment needs its file. One missing or
                        // unopenable file fails the whole operation.
                        bool fail = false;
                        foreach (var comment in operation.in_comments) {
                            if (comment.type == SMarker.Comment.CommentType.Attachment || comment.type == SMarker.Comment.CommentType.Markups) {
                                string filepath;
                                if (cache.GetAttachmentFile(operation.in_marker, comment, false, out filepath)) {
                                    try {
                                        comment.data_original = new System.IO.FileStream(filepath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                                    } catch (System.Exception e) {
                                        fail = true;
                                        amazon.lib.Log.Write("{0}", e.ToString());
                                    }
                                } else {
                                    fail = true;
                                }
                            }
                        }
                        // A failed operation is unregistered and finished with IOError through
                        // endOperation. The loop then moves on to the next eligible operation.
                        if (fail) {
                            operation.execute = false;
                            upload_ops.Remove(operation.in_marker.GUID);
                            endOperation(new amazon.lib.ResultInfo(amazon.lib.Result.IOError), operation);
                            continue;
                        }
                    }
                }
                // A local copy of the operation is captured by this callback, which later checks
                // it against upload_ops.
                var opertion_loc = operation;
                web.MarkerOperationExec(operation, delegate(amazon.lib.ResultInfo res, SMarkerOperation op) {
                    // The response is discarded, and its streams disposed, if the project changed
                    // or the marker's entry was cleared, as CloseProject does.
                    if (
                        !object.Equals(projectReference, op.projectReference) ||
                        !upload_ops.ContainsKey(opertion_loc.in_marker.GUID)
                    ) {
                        disposeStreams(opertion_loc);
                        return;
                    }

                    // A different operation now registered for the same marker means this response
                    // is outdated.
                    var op_in_dict = upload_ops[opertion_loc.in_marker.GUID];
                    if (op_in_dict != opertion_loc) {
                        disposeStreams(opertion_loc);
                        return;
                    }

                    // Frees the slot before the result is handled, so a later uploadStep can reuse
                    // it.
                    opertion_loc.execute = false;
                    upload_ops.Remove(opertion_loc.in_marker.GUID);

                    // Only Ok, WrongParameters, NoSuchMarker, AccessDenied and
                    // RequestEntityTooLarge are final and go to endOperation. Any other result
                    // clears execute without ending the operation and starts no new upload; a
                    // later uploadStep, such as the one at the end of SyncList, can pick it again.
                    if (
                        res.res != amazon.lib.Result.Ok &&
                        res.res != amazon.lib.Result.WrongParameters &&
                        res.res != amazon.lib.Result.NoSuchMarker &&
                        res.res != amazon.lib.Result.AccessDenied &&
                        res.res != amazon.lib.Result.RequestEntityTooLarge
                    ) {
                        disposeStreams(opertion_loc);
                        doTryUploadingEvent(upload_ops.Count > 0);
                        return;
                    }

                    endOperation(res, op);

                    uploadStep();
                });
            }
        }
        /// <summary>
        /// Sends one operation at a time, tracked in upload_op and taken from getLogFirst, with the
        /// same file handling and result rules. An attachment failure ends the operation with
        /// IOError and calls uploadStep at once.
        /// </summary>
        private void uploadStep_single() {
            if (!web.MarkerOperationEnabled()) {
                doTryUploadingEvent(upload_op != null);
                return;
            }

            if (upload_op != null) return;

            upload_op = cache.getLogFirst();
            if (upload_op == null) {
                doTryUploadingEvent(false);
                return;
            }

            doTryUploadingEvent(true);
            var operation = upload_op;
            operation.execute = true;
            operation.projectReference = projectReference;
            if (!string.IsNullOrEmpty(Cache.FolderStorage.folder_path)) {
                if (operation.code == SMarkerOperation.Code.AddMarker) {
                    string filepath;
                    if (operation.in_marker.snapshot != null && cache.GetSnapshotFile(operation.in_marker, false, out filepath)) {
                        try {
                            operation.in_marker.snapshot.data_original = new System.IO.FileStream(filepath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                        } catch (System.Exception e) {
                            amazon.lib.Log.Write("{0}", e.ToString());
                        }
                    }
                } else if (operation.code == SMarkerOperation.Code.AddComments) {
                    bool fail = false;
                    foreach (var comment in operation.in_comments) {
                        if (comment.type == SMarker.Comment.CommentType.Attachment || comment.type == SMarker.Comment.CommentType.Markups) {
                            string filepath;
                            if (cache.GetAttachmentFile(operation.in_marker, comment, false, out filepath)) {
                                try {
                                    comment.data_original = new System.IO.FileStream(filepath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                                } catch (System.Exception e) {
                                    fail = true;
                                    amazon.lib.Log.Write("{0}", e.ToString());
                                }
                            } else {
                                fail = true;
                            }
                        }
                    }
                    if (fail) {
                        operation.execute = false;
                        upload_op = null;
                        endOperation(new amazon.lib.ResultInfo(amazon.lib.Result.IOError), operation);
                        uploadStep();
                        return;
                    }
                }
            }

            // A response whose operation is no longer upload_op is outdated; only its streams are
            // disposed.
            web.MarkerOperationExec(operation, delegate(amazon.lib.ResultInfo res, SMarkerOperation op) {
                if (!object.Equals(projectReference, op.projectReference)) {
                    disposeStreams(operation);
                    return;
                }
                if (operation != upload_op) {
                    disposeStreams(operation);
                    return;
                }
                operation.execute = false;
                upload_op = null;

                // Same final result set as the parallel path; other results leave upload_op free
                // and report uploading as off.
                if (
                    res.res != amazon.lib.Result.Ok &&
                    res.res != amazon.lib.Result.WrongParameters &&
                    res.res != amazon.lib.Result.NoSuchMarker &&
                    res.res != amazon.lib.Result.AccessDenied &&
                    res.res != amazon.lib.Result.RequestEntityTooLarge
                ) {
                    disposeStreams(operation);
                    doTryUploadingEvent(false);
                    return;
                }

                endOperation(res, op);

                uploadStep();
            });
        }

        /// <summary>
        /// Calls the caller's answer callback first, then the OnSyncList event. A deferred
        /// visibility resync starts only at progress 100 and only while events are enabled.
        /// </summary>
        private void doSyncListEvent(amazon.lib.ResultInfo res, int progress, System.Action<amazon.lib.ResultInfo, int> answer) {
            if (answer != null) {
                try { answer(res, progress); }
                catch (System.Exception e) { amazon.lib.Log.Write("{0}", e.ToString()); }
            }
            if (enable_events) {
                if (OnSyncList != null) {
                    try { OnSyncList(res, progress); }
                    catch (System.Exception e) { amazon.lib.Log.Write("{0}", e.ToString()); }
                }
                if (progress == 100 && syncList_requestResync) {
                    syncList_requestResync = false;
                    tryReSynk();
                }
            }
        }

        /// <summary>
        /// Corrects the server's unread data for a marker using local operations still waiting in
        /// the log.
        /// </summary>
        private void fixUnread(Marker m, SMarker s) {
            // A marker read locally stays read if the log still holds a read entry for it, even
            // when the server reports it unread.
            if (!m.Unread && s.unread) {
                if (cache.existLogReaded(s.GUID)) {
                    s.unread = false;
                }
            }
            var ieCache = cache.getLog();
            if (ieCache != null && ieCache.Count > 0) {
                int nAdd = 0;
                int nRead = 0;
                // Walks the log in order for this marker. Pending added comments are summed, and
                // for ReadedComments operations the last one wins.
                for (var ie = ieCache.First; ie != null; ie = ie.Next) {
                    var op = ie.Value;
                    if (op.in_marker == null) continue;
                    if (op.in_marker.GUID != s.GUID) continue;
                    if (op.code == SMarkerOperation.Code.AddComments) {
                        if (op.in_comments != null) {
                            nAdd += op.in_comments.Count;
                        }
                    } else if (
                        op.code == SMarkerOperation.Code.ReadedComments
                    ) {
                        nRead = op.comments_readed;
                    }
                }
                // With pending adds, the read position is the local comment count minus those
                // adds; otherwise it is the pending read count.
                int comment_last_readed = 0;
                if (nAdd > 0) {
                    comment_last_readed = m.Comments.Count - nAdd;
                } else if (nRead > 0) {
                    comment_last_readed = nRead;
                }
                // differ is the number of comments the server treats as read. For example,
                // last_order_comments=10 and unread_comments=4 give differ 6. A pending read
                // position of 8 gives t=2, so unread drops to 2. With 12 local comments and 2
                // pending adds, the position is 10, t=4, and unread drops to 0.
                if (comment_last_readed > 0) {
                    int differ = s.last_order_comments - s.unread_comments;
                    int t = comment_last_readed - differ;
                    s.unread_comments -= t;
                }
            }
        }

        public void SyncList(System.Action<amazon.lib.ResultInfo, int> answer, bool detach = false) {
            if (projectReference == null) return;
            // A second caller gets Conflict with progress 100 immediately; its request is not
            // queued.
            if (syncList_execute) { // wait for synchronization
                doSyncListEvent(new amazon.lib.ResultInfo(amazon.lib.Result.Conflict), 100, answer);
                return;
            }

            // Set before the offline checks, so OnConnectionEstablished can retry a sync that
            // could not start.
            syncList_executed = true;

            // With detach, the web-only availability check is used instead of the general
            // marker-operation check.
            bool enoughWeb = !detach ? web.MarkerOperationEnabled() : web.MarkerWebOperationEnabled();
            if (!enoughWeb) {
                doSyncListEvent(new amazon.lib.ResultInfo(amazon.lib.Result.Offline), 100, answer);
                return;
            }
            if (!projectReference.IsCloudProject()) {
                doSyncListEvent(amazon.lib.ResultInfo.Ok, 100, answer);
                return;
            }

            // Without a stored cloud_sync, synchronized keeps whatever default SMarkerOperation
            // gives it.
            var operation = new SMarkerOperation {
                projectReference = projectReference,
                code = SMarkerOperation.Code.GetChanges
            };
            if (cache.cloud_sync != null) {
                operation.synchronized = cache.cloud_sync.synchronized;
            }

            syncList_execute = true;
            // Progress 0 tells listeners that a request is now in flight.
            doSyncListEvent(new amazon.lib.ResultInfo(amazon.lib.Result.Ok), 0, answer);
            
            web.MarkerOperationExec(operation, delegate(amazon.lib.ResultInfo res, SMarkerOperation op) {
                // A response for a project that is no longer open returns without touching any
                // state.
                if (!object.Equals(projectReference, op.projectReference)) return;

                // Cleared before the result is examined, so failed responses also allow a new
                // sync.
                syncList_execute = false;
                if (res.IsOk) {
                    if (op.tags != null && addTags(op.tags)) {
                        if (enable_events && OnTagsChanged != null) {
                            try { OnTagsChanged(); }
                            catch (System.Exception e) { amazon.lib.Log.Write("{0}", e.ToString()); }
                        }
                    }

                    // On a full sync, every loaded marker without a pending local AddMarker is a
                    // removal candidate, and each marker in the response is taken off the list.
                    // For example, with A, B and C loaded, C added locally, and only A returned, B
                    // is deleted while A and C stay.
                    Dictionary<System.Guid, Marker> forFullUpdate = null;
                    if (op.sync_full) {
                        forFullUpdate = new Dictionary<System.Guid, Marker>();
                        foreach (var mm in markersList) {
                            if (!cache.existLogAddMarker(mm.GUID)) {
                                forFullUpdate.Add(mm.GUID, mm);
                            }
                        }
                    }

                    var newbies = new List<Marker>();
                    var delmark = new List<Marker>();
                    if (op.out_markers != null) {
                        foreach (var sm in op.out_markers) {
                            // Deleted markers are removed if loaded. Loaded markers get their
                            // unread data corrected and are updated in place, with OnMarkerChanged
                            // raised when from reports nonzero flags. Unknown markers become new
                            // posted markers unless a local delete for them is pending.
                            var m = GetLoaded(sm.GUID);
                            if (sm.status == SMarker.StatusEnum.Deleted) {
                                if (m != null) delmark.Add(m);
                            } else {
                                if (m != null) {
                                    fixUnread(m, sm);
                                    var f = m.from(sm, true, true, false, false);
                                    if (enable_events && OnMarkerChanged != null && f != 0) {
                                        try { OnMarkerChanged(m, f); }
                                        catch (System.Exception e) { amazon.lib.Log.Write("{0}", e.ToString()); }
                                    }
                                } else {
                                    if (cache.existLogDeleteMarker(sm.GUID)) continue;
                                    m = new Marker(sm);
                                    m.isPosted = true;
                                    markersMap.Add(m.GUID, m);
                                    markersList.Add(m);
                                    newbies.Add(m);
                                    addClash(m);
                                }
                                if (addTags(m.Tags)) {
                                    if (enable_events && OnTagsChanged != null) {
                                        try { OnTagsChanged(); }
                                        catch (System.Exception e) { amazon.lib.Log.Write("{0}", e.ToString()); }
                                    }
                                }
                            }
                            if (forFullUpdate != null && forFullUpdate.ContainsKey(sm.GUID)) {
                                forFullUpdate.Remove(sm.GUID);
                            }
                        }
                    }

                    // The new timestamp replaces the stored one, and both flags are set so the
                    // next flush persists it.
                    cache.OperationComplete(res, op);
                    if (cache.cloud_sync == null) {
                        cache.cloud_sync = new SMarkerCloudSync();
                    }
                    cache.cloud_sync.synchronized = op.synchronized;
                    cache.cloud_sync_changed = true;
                    cache.Changed = true;

                    if (forFullUpdate != null && forFullUpdate.Count > 0) {
                        foreach (var pair in forFullUpdate) {
                            delmark.Add(pair.Value);
                        }
                    }

                    // Removals happen after all merging. Each one raises OnMarkerDeleted and
                    // updates the clash counts with events.
                    foreach (var m in delmark) {
                        markersMap.Remove(m.GUID);
                        markersList.Remove(m);
                        if (enable_events && OnMarkerDeleted != null) {
                            try { OnMarkerDeleted(m); }
                            catch (System.Exception e) { amazon.lib.Log.Write("{0}", e.ToString()); }
                        }
                        delClash(m);
                    }

                    // Raised even when newbies is empty.
                    if (enable_events && OnMarkersAdded != null) {
                        try { OnMarkersAdded(newbies); }
                        catch (System.Exception e) { amazon.lib.Log.Write("{0}", e.ToString()); }
                    }

                    // On success, each held operation is ended as Ok; the list is dropped
                    // afterwards whether or not the sync succeeded.
                    if (cacheOpInExecSyncList != null) {
                        foreach (var oo in cacheOpInExecSyncList) {
                            endOperation(amazon.lib.ResultInfo.Ok, oo);
                        }
                    }

                    updateMarkersUnreadedComments();
                }
                cacheOpInExecSyncList = null;
                // Runs for every response that passed the project check, successful or not. The
                // final progress event may start a deferred resync, and uploadStep then pushes
                // queued local operations.
                if (enable_events && OnMarkersChanged != null) {
                    try { OnMarkersChanged(); }
                    catch (System.Exception e) { amazon.lib.Log.Write("{0}", e.ToString()); }
                }
                doSyncListEvent(res, 100, answer);
                uploadStep();
            });
        }
    }
}
