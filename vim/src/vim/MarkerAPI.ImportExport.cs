/*
 * Manages marker data for the open project: fetching snapshot images, applying finished marker
 * operations to the in-memory model, moving markers in and out of ZIP projects, replaying
 * clash-import operations and tracking when projects were last opened. beginOperation passes a new
 * operation to the cache, and endOperation takes an operation's result, updates markersMap,
 * markersList, tags and clashes, and raises the public events. RemoteMarkerOperation feeds remote
 * operations into endOperation, or buffers them while a sync is running. Export and import copy
 * records and their snapshot and attachment files through a temporary Cache opened on a ZIP
 * project, and ConvertLocalToCloud chains Export, Delete and import. All of it depends on the
 * shared projectReference, cache and enable_events state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace vim
{
    public partial class MarkerAPI
    {
        /// <summary>
        /// Gives the caller a local file path for the marker's small or original snapshot. The
        /// answer comes at once when the file is already there, or after a download that is shared
        /// by all callers waiting on the same size. The answer callback may be null. Null entries
        /// are queued like the others and skipped when the download completes.
        /// </summary>
        public void RequestSnapshot(Marker marker, bool small, Action<amazon.lib.ResultInfo, string> answer = null, ralveto.ProgressAsyncInterface progress = null)
        {
            // Without an open project the caller gets UnexpectedError and a null path. An
            // exception thrown by the callback is logged and does not escape.
            if (projectReference == null)
            {
                if (answer != null)
                {
                    try { answer(new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, null, null), null); }
                    catch (Exception ex) { amazon.lib.Log.Write("{0}", ex.ToString()); }
                }
                return;
            }
            // The cached record must exist and must carry snapshot info, or the caller gets the
            // same UnexpectedError answer.
            SMarker sm = cache.Get(marker.GUID);
            if (sm == null || sm.snapshot == null)
            {
                if (answer != null)
                {
                    try { answer(new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, null, null), null); }
                    catch (Exception ex) { amazon.lib.Log.Write("{0}", ex.ToString()); }
                }
                return;
            }
            string full_path;
            // The out parameter is always assigned. Its path is reused below as the download
            // target even when the call returns false.
            if (cache.GetSnapshotFile(sm, small, out full_path))
            {
                // A true result with no pending list for this size is answered immediately. If a
                // download for this size is in flight, the caller joins its queue instead.
                if ((small ? sm.snapshot.requestsSmall : sm.snapshot.requestsOriginal) == null)
                {
                    if (answer != null)
                    {
                        try { answer(amazon.lib.ResultInfo.Ok, full_path); }
                        catch (Exception ex) { amazon.lib.Log.Write("{0}", ex.ToString()); }
                    }
                    return;
                }
            }

            // A non-null pending list means a download for this size has already started. The
            // callback is appended and no second request is made. The first caller creates the
            // list, which marks the download as running.
            if (small)
            {
                if (sm.snapshot.requestsSmall != null)
                {
                    sm.snapshot.requestsSmall.Add(answer);
                    return;
                }
                sm.snapshot.requestsSmall = new List<Action<amazon.lib.ResultInfo, string>>();
                sm.snapshot.requestsSmall.Add(answer);
            }
            else
            {
                if (sm.snapshot.requestsOriginal != null)
                {
                    sm.snapshot.requestsOriginal.Add(answer);
                    return;
                }
                sm.snapshot.requestsOriginal = new List<Action<amazon.lib.ResultInfo, string>>();
                sm.snapshot.requestsOriginal.Add(answer);
            }
            // Only the first caller's progress object is passed to the download. Every queued
            // callback receives the same result and path.
            web.Request_DownloadFile(small ? sm.snapshot.links.small : sm.snapshot.links.original, full_path, res =>
            {
                try
                {
                    // The list is detached and the field reset to null before any callback runs. A
                    // callback that calls RequestSnapshot again therefore sees no pending
                    // download. If one callback throws, the outer catch logs it and the remaining
                    // callbacks in the list are not called.
                    List<Action<amazon.lib.ResultInfo, string>> requests = small ? sm.snapshot.requestsSmall : sm.snapshot.requestsOriginal;
                    if (small) sm.snapshot.requestsSmall = null;
                    else sm.snapshot.requestsOriginal = null;
                    foreach (var req_answer in requests)
                        if (req_answer != null)
                            req_answer(res, full_path);
                }
                catch (Exception ex) { amazon.lib.Log.Write("{0}", ex.ToString()); }
            }, progress);
        }

        /// <summary>
        /// Queues the operation in the cache and then releases the streams the operation holds in
        /// memory. Cloud projects also move on to uploadStep at once.
        /// </summary>
        void beginOperation(SMarkerOperation op)
        {
            cache.OperationExec(op);
            // Streams are released here only when a folder storage path is configured.
            if (!string.IsNullOrEmpty(Cache.FolderStorage.folder_path))
            {
                // избавиться от открытых потоков перед операцией, оставить информацию где взять поток при необходимости
                disposeStreams(op);
            }
            if (projectReference.IsCloudProject())
                uploadStep();
        }

        /// <summary>
        /// Disposes and clears the in-memory streams attached to an operation: the snapshot streams
        /// for Add, and each comment's streams for AddComments. Other codes are left alone.
        /// Exceptions from Dispose are swallowed. Each field is set to null, so a second call on
        /// the same operation does nothing.
        /// </summary>
        void disposeStreams(SMarkerOperation op)
        {
            if (op.code == SMarkerOperation.Code.Add && op.in_marker != null && op.in_marker.snapshot != null)
            {
                if (op.in_marker.snapshot.data_original != null)
                {
                    try { op.in_marker.snapshot.data_original.Dispose(); }
                    catch { }
                    op.in_marker.snapshot.data_original = null;
                }
                if (op.in_marker.snapshot.data_small != null)
                {
                    try { op.in_marker.snapshot.data_small.Dispose(); }
                    catch { }
                    op.in_marker.snapshot.data_small = null;
                }
            }
            if (op.code == SMarkerOperation.Code.AddComments && op.in_comments != null)
            {
                foreach (SMarker.Comment comment in op.in_comments)
                {
                    if (comment.data_original != null)
                    {
                        try { comment.data_original.Dispose(); }
                        catch { }
                        comment.data_original = null;
                    }
                    if (comment.data_small != null)
                    {
                        try { comment.data_small.Dispose(); }
                        catch { }
                        comment.data_small = null;
                    }
                }
            }
        }

        //! используется для удаленной синхронизации
        public void RemoteMarkerOperation(SMarkerOperation op)
        {
            // The operation is stamped with the current project so that endOperation, which drops
            // operations for any other project, accepts it.
            if (projectReference == null) return;
            op.projectReference = projectReference;
            op.src = SMarkerOperation.Src.Remote;
            // While the sync list is running, remote operations are collected in a lazily created
            // buffer instead of being applied.
            if (syncList_execute)
            {
                if (cacheOpInExecSyncList == null) cacheOpInExecSyncList = new List<SMarkerOperation>();
                cacheOpInExecSyncList.Add(op);
                return;
            }
            if (op.code == SMarkerOperation.Code.AddComments)
            {
                // A remote comment addition is dropped silently unless the marker is both loaded
                // and present in the cache.
                if (op.in_marker == null) return;
                Marker mr = GetLoaded(op.in_marker.GUID);
                SMarker sm = cache.Get(op.in_marker.GUID);
                if (mr == null || sm == null) return;
                // While this marker's comments are syncing, the operation is buffered on the
                // marker itself.
                if (mr.IsExecSyncComments)
                {
                    if (mr.cacheCommentsInExecSyncComments == null) mr.cacheCommentsInExecSyncComments = new List<SMarkerOperation>();
                    mr.cacheCommentsInExecSyncComments.Add(op);
                    return;
                }
                if (mr.LastRequestOrderComments != mr.LastOrderComments) // случай когда добавили комментарий не дождавшись конца синхронизации, тогда считать новым комментарии пришедший скорей всего уже не новые
                {
                    // In this case the comments are not inserted and endOperation is not called.
                    // Only the unread counters change. Each incoming comment whose author differs
                    // from the current user's email (case-insensitive) counts: three comments, one
                    // of them by the user, add 2 to both the Marker and the cached SMarker.
                    if (op.out_comments != null)
                    {
                        int newComments = 0;
                        foreach (SMarker.Comment c in op.out_comments) if (!string.Equals(UserInfo.CurrentUserEMail, c.author, StringComparison.InvariantCultureIgnoreCase)) ++newComments;
                        mr.UnreadComments += newComments;
                        sm.unread_comments += newComments;
                        sm.changed = true;
                        cache.changed = true;
                        if (enable_events && OnMarkerChanged != null) OnMarkerChanged(mr, Marker.Field.Header);
                    }
                    return;
                }
            }
            // Every other remote operation, including AddComments when the two comment orders
            // match, is applied as a success.
            endOperation(amazon.lib.ResultInfo.Ok, op);
        }

        /// <summary>
        /// Applies a finished operation to the in-memory model. First the cache records the
        /// completion and the operation's streams are released. On success the Marker is then
        /// created or updated, the per-marker events are raised, OnMarkerOperation is raised for
        /// non-remote sources, and a Change is rechecked for visibility. An AddComments that fails
        /// with IOError takes the comments off the marker again.
        /// </summary>
        void endOperation(amazon.lib.ResultInfo res, SMarkerOperation op)
        {
            if (!object.Equals(projectReference, op.projectReference)) return;
            cache.OperationComplete(res, op);
            disposeStreams(op);
            if (res.IsOk)
            {
                Marker mr = null;
                if (op.in_marker != null)
                    mr = GetLoaded(op.in_marker.GUID);
                List<Marker.Comment> cmnts = null;
                Marker.Field changedFields = Marker.Field.None;
                // An Add or Get for a marker that is not loaded builds a new Marker from in_marker
                // and then overlays the server data in out_marker.
                if (mr == null && (op.code == SMarkerOperation.Code.Add || op.code == SMarkerOperation.Code.Get))
                {
                    mr = new Marker(op.in_marker, true, false, false, false);
                    if (op.out_marker != null)
                        mr.from(op.out_marker, true, false, false, false);
                    // If the marker is not available under the current permission to view public
                    // issues, endOperation returns here. The marker is not stored and no events
                    // are raised, including OnMarkerOperation.
                    if (!mr.isAvailable(IsEnable(mr, Marker.OP.ViewPublicIssue))) return;
                    // The marker starts unread unless its author's email matches the current
                    // user's, compared case-insensitively.
                    mr.Unread = !string.Equals(UserInfo.CurrentUserEMail, mr.Author, StringComparison.InvariantCultureIgnoreCase);
                    mr.isPosted = true;
                    // The marker goes into both markersMap and markersList. The Delete case below
                    // removes it from both, so the two stay in step.
                    markersMap.Add(mr.GUID, mr);
                    markersList.Add(mr);
                    // OnTagsChanged fires only when addTags returns true for this marker's tags.
                    if (addTags(mr.Tags) && enable_events && OnTagsChanged != null)
                    {
                        try { OnTagsChanged(); }
                        catch (Exception ex) { amazon.lib.Log.Write("{0}", ex.ToString()); }
                    }
                    addClash(mr);
                }
                else if (mr != null)
                {
                    switch (op.code)
                    {
                        case SMarkerOperation.Code.Add:
                            if (op.out_marker != null)
                            {
                                /* бывает что при добавлении во время авторизации в аккаунт пришло данные только о роли автора (op.out_marker.author == null)
                                    ко времени получения ответа на добавление авторизация была зарегистрирована и список всех замечаний обновился (туда попала роль)
                                    потом пришло добавление, пока авторизация не пришла. и добавление обновило роль в объекте
                                    тогда возможно автоматом применится фильтр по роли и возможно добавление будет скрыто
                                */
                                mr.from(op.out_marker, true, false, false, false);
                                mr.fromWebDefaults(op.out_marker);
                            }
                            // The marker counts as posted only while the cache holds no logged
                            // change for its GUID.
                            mr.isPosted = !cache.existLogMarkerChange(mr.GUID);
                            if (addTags(mr.Tags) && enable_events && OnTagsChanged != null)
                            {
                                try { OnTagsChanged(); }
                                catch (Exception ex) { amazon.lib.Log.Write("{0}", ex.ToString()); }
                            }
                            break;
                        case SMarkerOperation.Code.Change:
                            // A remote change carries its data in in_marker, while a local one is
                            // already applied to mr. The changed-field mask collects both sources
                            // for the OnMarkerChanged event.
                            if (op.src == SMarkerOperation.Src.Remote) changedFields |= mr.from(op.in_marker, true, false, false, false);
                            // from returns a mask of the fields it changed. Both calls are OR-ed
                            // into changedFields for the event raised below.
                            if (op.out_marker != null) changedFields |= mr.from(op.out_marker, true, false, false, false);
                            mr.isPosted = !cache.existLogMarkerChange(mr.GUID);
                            if (addTags(mr.Tags) && enable_events && OnTagsChanged != null)
                            {
                                try { OnTagsChanged(); }
                                catch (Exception ex) { amazon.lib.Log.Write("{0}", ex.ToString()); }
                            }
                            break;
                        case SMarkerOperation.Code.Delete:
                            // Deletion removes the marker from both collections and from its
                            // clashes.
                            markersMap.Remove(mr.GUID);
                            markersList.Remove(mr);
                            delClash(mr, true);
                            break;
                        // Readed and ReadedComments need no model update at this point.
                        case SMarkerOperation.Code.Readed:
                            break;
                        case SMarkerOperation.Code.AddComments:
                            if (op.out_comments != null)
                            {
                                // insertComments returns the comments it inserted, and each one is
                                // flagged as posted.
                                cmnts = mr.insertComments(op.out_comments);
                                foreach (Marker.Comment c in cmnts)
                                    c.isPosted = true;
                            }
                            // Only remote additions raise the unread count, and only for comments
                            // by someone other than the current user.
                            if (op.src == SMarkerOperation.Src.Remote && cmnts != null)
                            {
                                int newComments = 0;
                                foreach (Marker.Comment c in cmnts) if (!string.Equals(UserInfo.CurrentUserEMail, c.Author, StringComparison.InvariantCultureIgnoreCase)) ++newComments;
                                mr.UnreadComments += newComments;
                            }
                            break;
                        case SMarkerOperation.Code.ReadedComments:
                            break;
                    }
                }

                // One try block covers all the event calls. A handler that throws is logged and
                // also skips updateMarkersUnreadedComments.
                if (mr != null)
                {
                    try
                    {
                        // A Get is announced as an addition, exactly like Add. Readed and
                        // ReadedComments raise no event here.
                        switch (op.code)
                        {
                            case SMarkerOperation.Code.Add:
                            case SMarkerOperation.Code.Get:
                                if (enable_events && OnMarkersAdded != null)
                                {
                                    List<Marker> list = new List<Marker>(1);
                                    list.Add(mr);
                                    OnMarkersAdded(list);
                                }
                                break;
                            case SMarkerOperation.Code.Change:
                                if (enable_events && OnMarkerChanged != null) OnMarkerChanged(mr, changedFields);
                                break;
                            case SMarkerOperation.Code.Delete:
                                if (enable_events && OnMarkerDeleted != null) OnMarkerDeleted(mr);
                                break;
                            case SMarkerOperation.Code.AddComments:
                                if (enable_events && OnMarkerAddedComments != null) OnMarkerAddedComments(mr, cmnts);
                                break;
                        }
                        if (op.src == SMarkerOperation.Src.Remote)
                            updateMarkersUnreadedComments();
                    }
                    catch (Exception ex) { amazon.lib.Log.Write("{0}", ex.ToString()); }
                }
                else if (op.code == SMarkerOperation.Code.AddTags)
                {
                    // An AddTags operation has no marker. OnTagsChanged is raised whatever addTags
                    // returns, unlike the marker cases above.
                    addTags(op.tags);
                    if (enable_events && OnTagsChanged != null)
                    {
                        try { OnTagsChanged(); }
                        catch (Exception ex) { amazon.lib.Log.Write("{0}", ex.ToString()); }
                    }
                }

// information about local operation
                if (enable_events && OnMarkerOperation != null && op.src != SMarkerOperation.Src.Remote)
                {
                    try
                    {
                        // Only these five codes are forwarded. Get, Readed and ReadedComments are
                        // not.
                        switch (op.code)
                        {
                            case SMarkerOperation.Code.Add:
                            case SMarkerOperation.Code.Change:
                            case SMarkerOperation.Code.Delete:
                            case SMarkerOperation.Code.AddComments:
                            case SMarkerOperation.Code.AddTags:
                                OnMarkerOperation(op);
                                break;
                        }
                    }
                    catch (Exception ex) { amazon.lib.Log.Write("{0}", ex.ToString()); }
                }

                if (op.code == SMarkerOperation.Code.Change) // проверка измененного на доступность или необходимость перезагрузить когда измененное подходит по фильтру
                {
                    string cr_uemail = UserInfo.CurrentUserEMail;
                    // Public-view permission is checked without a marker, so the result holds for
                    // the whole project.
                    bool public_allow = IsEnable(null, Marker.OP.ViewPublicIssue);
                    if (mr != null)
                    {
                        // A loaded marker that is no longer available is removed by a synthetic
                        // Delete operation. Its SMarker carries only the GUID. Because the source
                        // is Remote, no OnMarkerOperation is raised for it.
                        if (!mr.isAvailable(public_allow))
                        {
                            SMarker sm = new SMarker();
                            sm.GUID = mr.GUID;
                            sm.update_guid();
                            SMarkerOperation del = new SMarkerOperation();
                            del.projectReference = projectReference;
                            del.code = SMarkerOperation.Code.Delete;
                            del.in_marker = sm;
                            del.src = SMarkerOperation.Src.Remote;
                            del.delete_not_available = true;
                            // This re-enters endOperation for the same project and raises OnMarkerDeleted for
                            // the removed marker.
                            endOperation(amazon.lib.ResultInfo.Ok, del);
                        }
                    }
                    else if (op.src == SMarkerOperation.Src.Remote)
                    {
                        // A remote change to a marker that is not loaded builds a temporary Marker
                        // only to read its fields. It is never added to the collections.
                        mr = new Marker(null, null, null, null, null, null, null, null);
                        changedFields |= mr.from(op.in_marker, true, false, false, false);
                        if (op.out_marker != null) changedFields |= mr.from(op.out_marker, true, false, false, false);
                        bool becameRelevant = false;
                        if ((changedFields & Marker.Field.Visibility) != 0)
                        {
                            // A public issue becomes relevant when the user may view public
                            // issues.
                            if (public_allow && mr.Visibility == Marker.VisibilityEnum.All) becameRelevant = true;
                        }
                        if ((changedFields & Marker.Field.Assigned) != 0)
                        {
                            // Assignment is compared with ordinal, case-sensitive equality, unlike
                            // the author checks above, which ignore case.
                            if (string.Equals(mr.Assigned, cr_uemail)) becameRelevant = true;
                        }
                        if ((changedFields & Marker.Field.Watchers) != 0)
                        {
                            // Any watcher entry equal to the current user's email makes the marker
                            // relevant.
                            foreach (string w in mr.Watchers)
                                if (string.Equals(w, cr_uemail))
                                {
                                    becameRelevant = true;
                                    break;
                                }
                        }
                        // A marker that became relevant is fetched with a Get operation for its
                        // GUID. When that Get completes through endOperation, it takes the Add/Get
                        // branch above that creates the marker.
                        if (becameRelevant)
                        {
                            SMarker sm = new SMarker();
                            sm.GUID = mr.GUID;
                            sm.update_guid();
                            SMarkerOperation get = new SMarkerOperation();
                            get.projectReference = projectReference;
                            get.code = SMarkerOperation.Code.Get;
                            get.in_marker = sm;
                            beginOperation(get);
                        }
                    }
                }
            }
            else if (res.res == amazon.lib.Result.IOError && op.code == SMarkerOperation.Code.AddComments && op.in_marker != null && op.in_comments != null)
            {
                Marker mr = GetLoaded(op.in_marker.GUID);
                if (mr != null)
                {
                    mr.removeComments(op.in_comments);
                    if (enable_events && OnMarkerAddedComments != null)
                    {
                        try
                        {
                            List<Marker.Comment> cmnts = new List<Marker.Comment>(0);
                            OnMarkerAddedComments(mr, cmnts);
                        }
                        catch (Exception ex) { amazon.lib.Log.Write("{0}", ex.ToString()); }
                    }
                }
            }

            // end operation
        }
        // end marker operation

        protected internal bool Export(List<Marker> markers, string file_name)
        {
            // Writes the given markers, or every loaded marker when the list is null, into a new
            // ZIP project through a temporary Cache. Returns false if anything throws.
            try
            {
                // Any existing file is removed first. A failure here is ignored and left to
                // CreateZIP.
                try { if (File.Exists(file_name)) File.Delete(file_name); }
                catch { }
                using (var project = ralveto.Project.CreateZIP(file_name, null))
                {
                    Cache to_cache = new Cache();
                    // makeCacheId gives the temporary cache the id that names its working folder,
                    // which is deleted after Flush.
                    to_cache.OpenProjectZIP(project.GetProjectReference(), project, true);
                    to_cache.makeCacheId();
                    if (markers == null)
                        markers = markersList;
                    foreach (var mr in markers)
                    {
                        // Each Marker is converted to an SMarker record before being written.
                        SMarker sm = mr.create(true);
                        if (sm.snapshot != null)
                            try
                            {
                                string full_path;
                                // Each snapshot size that has a local file is opened read-only and
                                // set on the record while addSnapshot copies it. The using block
                                // disposes it afterwards.
                                if (cache.GetSnapshotFile(sm, true, out full_path))
                                    using (var str = sm.snapshot.data_small = new FileStream(full_path, FileMode.Open, FileAccess.Read))
                                        to_cache.addSnapshot(sm);
                                if (cache.GetSnapshotFile(sm, false, out full_path))
                                    using (var str = sm.snapshot.data_original = new FileStream(full_path, FileMode.Open, FileAccess.Read))
                                        to_cache.addSnapshot(sm);
                            }
                            catch (Exception ex) { amazon.lib.Log.Write("{0}", ex.ToString()); }
                        // The marker record is added after its snapshot files.
                        to_cache.add(sm);
                        // Only Attachment and Markups comments carry files. The small file is
                        // copied only when ExistSmall reports one. A failure on one comment is
                        // logged and the export goes on.
                        if (sm.comments != null)
                            foreach (var comment in sm.comments)
                                if (comment.type == SMarker.Comment.CommentType.Attachment ||
                                    comment.type == SMarker.Comment.CommentType.Markups)
                                    try
                                    {
                                        string file_path;
                                        if (comment.ExistSmall() && cache.GetAttachmentFile(sm, comment, true, out file_path))
                                            using (var str = comment.data_small = new FileStream(file_path, FileMode.Open, FileAccess.Read))
                                                to_cache.addAttachment(sm, comment);
                                        if (cache.GetAttachmentFile(sm, comment, false, out file_path))
                                            using (var str = comment.data_original = new FileStream(file_path, FileMode.Open, FileAccess.Read))
                                                to_cache.addAttachment(sm, comment);
                                    }
                                    catch (Exception ex) { amazon.lib.Log.Write("{0}", ex.ToString()); }
                    }
                    // Flush writes the collected records and files into the ZIP project.
                    to_cache.Flush(project, true);
                    // Deletes the temporary cache's working folder, named by its cacheId guid
                    // under the storage folder.
                    string tmp_folder = Cache.FolderStorage.folder_path + "/" + to_cache.cacheId.guid;
                    if (Directory.Exists(tmp_folder))
                        Directory.Delete(tmp_folder, true);
                }
                return true;
            }
            catch (Exception ex) { amazon.lib.Log.Write("{0}", ex.ToString()); }
            return false;
        }

        public void Import(string file_name)
        {
            if (projectReference == null) return;
            // GUIDs are renamed only when the project has a non-empty bucket name.
            bool renameGuids = !string.IsNullOrEmpty(projectReference.BucketName);
            import(file_name, renameGuids, SMarkerOperation.Src.Import);
        }

        /// <summary>
        /// Reads every record from a ZIP project through a temporary Cache. A record that matches a
        /// loaded marker updates it through Change. Any other record becomes a new Marker, which
        /// gets its snapshot streams and is added. The record's comments are then added in batches.
        /// Any exception is logged, so a failed import may leave part of the records applied.
        /// </summary>
        void import(string file_name, bool renameGuids, SMarkerOperation.Src src)
        {
            try
            {
                using (var project = ralveto.Project.Create(file_name, null, FileAccess.ReadWrite))
                {
                    Cache from_cache = new Cache();
                    from_cache.OpenProjectZIP(project.GetProjectReference(), project, true);
                    from_cache.makeCacheId();
                    foreach (SMarker sm in from_cache.All())
                    {
                        // The source's id and author are dropped before the record is used.
                        sm.id = 0; sm.author = null;
                        // The original markups comment GUID and guid string are kept. Files in
                        // from_cache are still found under the original guid, so it is swapped
                        // back in around each file lookup below.
                        Guid markups_comment_GUID = sm.markups_comment_GUID, new_markups_comment_GUID = markups_comment_GUID;
                        string guid = sm.guid;
                        if (renameGuids)
                        {
                            // The markups comment gets a new GUID, and the same value is given to
                            // the matching comment in the comment loop.
                            if (markups_comment_GUID != Guid.Empty)
                            {
                                new_markups_comment_GUID = Guid.NewGuid();
                                sm.markups_comment_GUID = new_markups_comment_GUID;
                            }
                            sm.GUID = Guid.NewGuid();
                            sm.update_guid();
                        }
                        // After renaming, the fresh GUID matches no loaded marker. Only an import
                        // without renaming can update an existing marker.
                        Marker mr = GetLoaded(sm.GUID);
                        if (mr != null)
                        {
                            mr.from(sm, true, false, false, true);
                            Change(mr, false, src, false);
                        }
                        else
                        {
                            mr = new Marker(sm, true, true, false, false);
                            if (sm.snapshot != null)
                            {
                                // The original guid is put back in for the file lookup and
                                // restored right after.
                                string old_guid = sm.guid; sm.guid = guid;
                                string full_path;
                                if (from_cache.GetSnapshotFile(sm, true, out full_path))
                                    try { mr.snapshot.Data_small = new FileStream(full_path, FileMode.Open, FileAccess.Read); }
                                    catch (Exception ex) { amazon.lib.Log.Write("{0}", ex.ToString()); }
                                if (from_cache.GetSnapshotFile(sm, false, out full_path))
                                    try { mr.snapshot.Data_original = new FileStream(full_path, FileMode.Open, FileAccess.Read); }
                                    catch (Exception ex) { amazon.lib.Log.Write("{0}", ex.ToString()); }
                                sm.guid = old_guid;
                                // The snapshot is kept only if the original-size file could be
                                // opened. A small file alone is not enough.
                                if (mr.snapshot.Data_original == null)
                                    mr.clearSnapshot();
                            }
                            add(mr, src);
                        }
                        // Comments are sent to addComments in batches. Each batch has a single
                        // created time and holds either only attachments or only plain comments.
                        // For example, plain A and B and attachment C all at t1, then plain D at
                        // t2, give the batches [A,B], [C] and [D].
                        if (sm.comments != null && sm.comments.Count > 0)
                        {
                            List<Marker.Comment> adding_comments = new List<Marker.Comment>();
                            DateTime curr_created = DateTime.MinValue;
                            int adding_attachments = 0;
                            foreach (SMarker.Comment smc in sm.comments)
                            {
                                string smc_guid = smc.guid;
                                if (renameGuids)
                                {
                                    // The markups comment gets the new GUID chosen above, and
                                    // every other comment gets a fresh one.
                                    if (smc.GUID == markups_comment_GUID) smc.GUID = new_markups_comment_GUID;
                                    else smc.GUID = Guid.NewGuid();
                                    smc.update_guid();
                                }
                                // A comment whose GUID is already on the marker is skipped, so
                                // importing the same file again without renaming adds nothing
                                // twice.
                                if (mr.Comments != null)
                                {
                                    bool existing = false;
                                    foreach (Marker.Comment c in mr.Comments) if (smc.GUID == c.GUID) { existing = true; break; }
                                    if (existing) continue;
                                }
                                Marker.Comment cmnt = Marker.Comment.create(smc);
                                if (cmnt as Marker.BaseAttachmentComment != null)
                                {
                                    // An attachment that follows plain comments closes the plain
                                    // batch first.
                                    if (adding_comments.Count > 0 && adding_attachments == 0)
                                    {
                                        addComments(mr, adding_comments, false, true, src, true);
                                        adding_comments.Clear();
                                        adding_attachments = 0;
                                    }
                                    Marker.BaseAttachmentComment cmnt_attach = cmnt as Marker.BaseAttachmentComment;
                                    string old_guid = sm.guid; sm.guid = guid;
                                    // Both the marker's and the comment's guid strings are set
                                    // back to the originals for the file lookup, then restored.
                                    string m_guid = smc.guid; smc.guid = smc_guid;
                                    string full_path;
                                    if (smc.ExistSmall() && from_cache.GetAttachmentFile(sm, smc, true, out full_path))
                                        try { cmnt_attach.Data_small = new FileStream(full_path, FileMode.Open, FileAccess.Read); }
                                        catch (Exception ex) { amazon.lib.Log.Write("{0}", ex.ToString()); }
                                    if (from_cache.GetAttachmentFile(sm, smc, false, out full_path))
                                        try { cmnt_attach.Data_original = new FileStream(full_path, FileMode.Open, FileAccess.Read); }
                                        catch (Exception ex) { amazon.lib.Log.Write("{0}", ex.ToString()); }
                                    sm.guid = old_guid;
                                    smc.guid = m_guid;
                                    // An attachment whose original file could not be opened is
                                    // dropped.
                                    if (cmnt_attach.Data_original == null)
                                        cmnt = null;
                                }
                                else if (adding_attachments > 0)
                                {
                                    addComments(mr, adding_comments, false, true, src, true);
                                    adding_comments.Clear();
                                    adding_attachments = 0;
                                }
                                if (cmnt != null)
                                {
                                    if (adding_comments.Count == 0)
                                        curr_created = smc.created;
                                    else if (curr_created != smc.created)
                                    {
                                        addComments(mr, adding_comments, false, true, src, true);
                                        adding_comments.Clear();
                                        adding_attachments = 0;
                                        curr_created = smc.created;
                                    }
                                    adding_comments.Add(cmnt);
                                    if (cmnt as Marker.BaseAttachmentComment != null) ++adding_attachments;
                                }
                            }
                            if (adding_comments.Count > 0)
                                addComments(mr, adding_comments, false, true, src, true);
                        }
                    }
                    // Deletes the temporary cache's working folder.
                    string tmp_folder = Cache.FolderStorage.folder_path + "/" + from_cache.cacheId.guid;
                    if (Directory.Exists(tmp_folder))
                        Directory.Delete(tmp_folder, true);
                }
            }
            catch (Exception ex) { amazon.lib.Log.Write("{0}", ex.ToString()); }
        }

        /// <summary>
        /// Opens the project's file path as a local project with no bucket. If it has markers, they
        /// are exported to an intermediate archive, deleted, and imported again with new GUIDs
        /// under Src.Convert. The archive is then removed, the cache flushed, and the project
        /// closed. If the export fails, the project is closed and IOError is returned; otherwise
        /// the open result is returned.
        /// </summary>
        public amazon.lib.ResultInfo ConvertLocalToCloud(ralveto.ProjectReference _projectReference)
        {
            ralveto.ProjectReference localProject = new ralveto.ProjectReference(null, _projectReference.FilePath, null);
            amazon.lib.ResultInfo res = OpenProject(localProject, null, false, false, false);
            if (!res.IsOk) return res;
            List<Marker> list;
            GetAllLoaded(out list);
            if (list.Count > 0)
            {
                // This name is used for the intermediate archive, which is deleted after the
                // import.
                string guid = ZipConstants.GetTempFileName();
                if (!Export(list, guid)) { CloseProject(); return new amazon.lib.ResultInfo(amazon.lib.Result.IOError, null, null); }
                // The old markers are deleted before the import, which creates them again with
                // renamed GUIDs.
                foreach (Marker mr in list)
                    Delete(mr);
                import(guid, true, SMarkerOperation.Src.Convert);
                try { if (File.Exists(guid)) File.Delete(guid); }
                catch { }
                cache.Flush(null, true);
            }
            CloseProject();
            return res;
        }

        /// <summary>
        /// Replays a clash-import operation through the public marker API with the ClashImport
        /// source. Only Add, Readed, Change, AddComments and ReadedComments are handled. An
        /// operation for a marker that is not loaded is dropped.
        /// </summary>
        public void addImportClashOp(SMarkerOperation op)
        {
            if (projectReference == null) return;
            op.src = SMarkerOperation.Src.ClashImport;
            switch (op.code)
            {
                case SMarkerOperation.Code.Add:
                    if (op.in_marker != null)
                    {
                        // An added marker is announced here with OnMarkersAdded, separately from what Add
                        // itself does.
                        Marker mr = new Marker(op.in_marker, false, false, false, false);
                        Add(mr, op.src);
                        if (enable_events && OnMarkersAdded != null)
                        {
                            try
                            {
                                List<Marker> list = new List<Marker>(1);
                                list.Add(mr);
                                OnMarkersAdded(list);
                            }
                            catch (Exception ex) { amazon.lib.Log.Write("{0}", ex.ToString()); }
                        }
                    }
                    break;
                case SMarkerOperation.Code.Readed:
                    if (op.in_marker != null)
                    {
                        Marker mr = GetLoaded(op.in_marker.GUID);
                        if (mr != null)
                            Readed(mr);
                    }
                    break;
                case SMarkerOperation.Code.Change:
                    if (op.in_marker != null)
                    {
                        Marker mr = GetLoaded(op.in_marker.GUID);
                        if (mr != null)
                        {
                            mr.from(op.in_marker, true, false, false, true);
                            Change(mr, false, op.src, true);
                        }
                    }
                    break;
                case SMarkerOperation.Code.AddComments:
                    if (op.in_marker != null && op.in_comments != null)
                    {
                        Marker mr = GetLoaded(op.in_marker.GUID);
                        if (mr != null)
                        {
                            // Each incoming comment record is converted to a Marker.Comment and
                            // added as one call.
                            List<Marker.Comment> cmnts = new List<Marker.Comment>();
                            foreach (SMarker.Comment smc in op.in_comments)
                            {
                                Marker.Comment cmnt = Marker.Comment.create(smc);
                                cmnts.Add(cmnt);
                            }
                            this.AddComments(mr, cmnts, op.src);
                        }
                    }
                    break;
                case SMarkerOperation.Code.ReadedComments:
                    if (op.in_marker != null)
                    {
                        Marker mr = GetLoaded(op.in_marker.GUID);
                        if (mr != null)
                            ReadedComments(mr);
                    }
                    break;
            }
        }

        /// <summary>
        /// Loads the last-access file the first time it is needed, since a MinValue update time
        /// means it has not been read yet. Returns MinValue for a project with no entry.
        /// </summary>
        public DateTime ProjectLastAccess(ralveto.ProjectReference prj)
        {
            if (lastAccessMap_updateTime == DateTime.MinValue)
                lastAccessLoad();
            SProjectLastAccess pla;
            if (lastAccessMap.TryGetValue(prj, out pla))
                return pla.lastAccess;
            return DateTime.MinValue;
        }

        void lastAccessLoad()
        {
            // Reads the saved last-access list from the storage folder. Each entry is keyed by a
            // new ProjectReference built from its bucket name and file path, so a later entry with
            // the same key replaces an earlier one.
            string file_name = System.IO.Path.Combine(Cache.FolderStorage.folder_path, lastAccessFileName);
            try
            {
                if (System.IO.File.Exists(file_name))
                {
                    SProjectsLastAccess list = null;
                    using (System.IO.FileStream str = System.IO.File.OpenRead(file_name))
                        list = SProjectsLastAccess.Deserialize(str);
                    if (list != null && list.list != null)
                        foreach (SProjectLastAccess pla in list.list)
                        {
                            ralveto.ProjectReference pr = new ralveto.ProjectReference(pla.projectReference.bucketName, pla.projectReference.filePath, null);
                            lastAccessMap[pr] = pla;
                        }
                }
            }
            catch (Exception ex) { amazon.lib.Log.Write("{0}", ex); }
            // The update time is set even after a failed read, so the file is read at most once.
            lastAccessMap_updateTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Records the current UTC time as the project's last access. This changes only the
        /// in-memory map, and loads the file first if it has not been read yet.
        /// </summary>
        void lastAccessOpen(ralveto.ProjectReference prj)
        {
            if (lastAccessMap_updateTime == DateTime.MinValue)
                lastAccessLoad();
            SProjectReference _prj = new SProjectReference { bucketName=prj.BucketName, filePath=prj.FilePath };
            SProjectLastAccess pla = new SProjectLastAccess { projectReference=_prj, lastAccess=DateTime.UtcNow };
            lastAccessMap[prj] = pla;
        }
    }
}
