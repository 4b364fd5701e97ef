#if !MOBILE
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

using Amazon.S3;
using Amazon.Auth.AccessControlPolicy;
using Amazon.S3.Model; 

using SQLite;
using ralveto;
using ralveto.db;

namespace amazon.lib
{
    using ItemLocation = vim.ItemLocation;

    partial class BelbevikProject : Project
	{

        public bool Prj4_RightChangesCheck()
        {
            if (currentProjectRev.branch_type != ProjectBranchType.INT)
                return false;

            var cur = currentProjectRev;

            if (!IsEnable(vim.Marker.OP.VIEWER_SCENE_PROP))
            {
                if (Prj4_PropAsBool(ProjectPropType.VIEWER_SCENE_CHANGED) == true)
                    return false;
                bool ok = true;
                var res = try_transaction_rollback(delegate (SQLiteConnection db)
                {
                    // check viewer scene file (it's own)
                    var viewer_scene = Prj4_ViewerScene_DefinitionLocalFileName();
                    if (viewer_scene == null)
                    {
                        ok = false;
                        return new ResultInfo(Result.INVALID_STATE, "Unexpected state - no viewer revision");
                    }

                    // check viewer scene file (old scene revs)
                    int old_scene = Prj4_GetViewerSceneIdOld();
                    if (old_scene != 0)
                    {
                        ok = false;
                    }

                    return ResultInfo.Ok;
                });

                if (!ok)
                    return false;
            }

            if (!IsEnable(vim.Marker.OP.TRACKS_REMOVE))
            {
                var li = Prj4_GetTracks();
                if (li != null)
                {
                    foreach (var j in li)
                    {
                        var ids = j.GetContentRevisionIds();
                        if (ids.Contains(cur.id))                        
                            return false;
                    }
                }

                var _li_tracks = getDocumentsRemoved(DocumentType.TRACK);
                if (_li_tracks.Count > 0)
                {
                    return false;
                }
            }

            if (!IsEnable(vim.Marker.OP.VIEWPOINTS_REMOVE))
            {
                if (Prj4_PropAsBool(ProjectPropType.VIEWPOINTS_REMOVED) == true)
                    return false;

                var li = Prj4_GetViewPoints();
                if (li != null)
                {
                    foreach (var j in li)
                    {
                        var ids = j.GetContentRevisionIds();
                        if (ids.Contains(cur.id))
                            return false;
                    }
                }

                var _li_viewpoints = getDocumentsRemoved(DocumentType.VIEWPOINT);
                if (_li_viewpoints.Count > 0)
                {
                    return false;
                }

                var _li_viewpoint_parts = getDocumentPartsRemoved(DocumentPartType.VIEWPOINT);
                if (_li_viewpoint_parts.Count > 0)
                {
                    return false;
                }
            }

            if (!IsEnable(vim.Marker.OP.SHEETS_REMOVE))
            {
                var li_sheets = Prj4_GetListSheets();
                if (li_sheets != null)
                {
                    foreach (var j in li_sheets)
                    {
                        var ids = j.GetContentRevisionIds();
                        if (ids.Contains(cur.id))
                        {
                            if (!IsEnableEdit(j))
                                return false;
                        }
                    }
                }

                var _li_sheets = getDocumentsRemoved(DocumentType.SHEET);
                foreach (var j in _li_sheets)
                {
                    // если лист опубликован - нормально
                    if (!IsEnableEdit(j as Sheet))
                        return false;
                }

                var _li_sheets_p = getDocumentPartsRemoved(DocumentPartType.SHEET);
                foreach (var j in _li_sheets_p)
                {
                    // если лист опубликован - нормально
                    if (!IsEnableEdit(j as Sheet))
                        return false;
                }
            }

            var accum_check = true;
            if (!IsEnable(vim.Marker.OP.CADS_REMOVE))
            {
                accum_check = false;

                var li_cad = Prj4_GetCads(null);
                if (li_cad != null)
                {
                    foreach (var doc in li_cad)
                    {
                        var ids = doc.GetContentRevisionIds();
                        if (ids.Contains(cur.id))
                        {
                            if (!IsEnableEdit(doc))
                            {
                                bool enable = false;
                                var res = try_transaction_rollback(delegate (SQLiteConnection db)
                                {
                                    if (doc.headRev(ViewType.DESIGNER) == null)
                                    {
                                        enable = true;
                                        return ResultInfo.Ok;
                                    }

                                    var r = Project_Editor.CheckCadState(doc);
                                    if (r == CadState.ErrorCached || r == CadState.ErrorWrongVersion
                                     || r == CadState.MissingInCache || r == CadState.ModifiedInCache)
                                    {
                                        enable = true;
                                    }
                                    return ResultInfo.Ok;
                                });

                                if (!enable)
                                    return false;
                            }
                            else
                                accum_check = true;
                        }
                    }
                }

                var _li_cads = getDocumentsRemoved(DocumentType.CAD);
                foreach (var j in _li_cads)
                {
                    // если урезанный файл - нормально
                    if (!IsEnableEdit(j as Cad))
                        return false;
                    
                    accum_check = true;
                }                
            }


            if (!accum_check)
            {
                bool exist = false;

                var res = try_transaction_rollback(delegate (SQLiteConnection db)
                {
                   // scene

                    if (Prj4_IsExistViewerScene())
                        exist = true;

                    if (Prj4_GetListSheets().Count > 0)
                        exist = true;

                    if (Prj4_GetViewPoints().Count > 0)
                        exist = true;

                    return ResultInfo.Ok;
                });

                if (exist)
                    return false;
            }

            return true;                            
        }

        ResultInfo
        uploadContents2 (ProjectRev branch, List<IContent> all_content, BelbevikProgressArgs progress)
        {
            var context = new UploadContext (this, branch, all_content, progress);
            return context.Do ();
        }

        static int MaxUploadTasks ()
        {
            return ralveto.Utils.GlobalConfig.GetMaxUploadTasks ();
        }

        // just simple helper, do nothing more
        void startUploadItem (UploadItem item)
        {
            if (BelbevikProgressArgs.Canceled)
            {
                Log.Write ("Canceling item '{0}'", toRelPath (item.LocalPath));
                return;
            }

            item.sw = Stopwatch.StartNew ();
            Interlocked.Add (ref uploadState.currentUploadsSize, item.size);
            Interlocked.Increment (ref uploadState.numUploadTasks);

            BeginUploadFile (item.cloudPath, item.LocalPath,
                             delegate (IAsyncResult ar) {

                Interlocked.Increment (ref uploadState.uploadEndInvokeInProcess);
                try
                {
                    Interlocked.Add (ref uploadState.currentUploadsSize, -item.size);
                    Interlocked.Decrement (ref uploadState.numUploadTasks);
                    Log.Write ("numUploadTasks {0}->{1}", uploadState.numUploadTasks+1, uploadState.numUploadTasks);


                    Result res = EndUploadFile (ar);
                    if (res != Result.OK)
                    {
                        uploadState.uploadRes = res;
                        return;
                    }

                    // post-upload: save item into cloud.files table
                    var ar_item = ar.AsyncState as UploadItem;
                    if (ar_item != null)
                    {
                        Log.Write ("EndUploadItem [{3}] : '{0}', {2}, time={1}",
                                   toRelPath (item.LocalPath),
                                   ralveto.Utils.MillisecToString (item.sw.ElapsedMilliseconds),
                                   Log.appendSizeString(null, item.size), res);

                        var postRes = postUploadFunc (item);
                        if (!postRes.IsSucceeded)
                        {
                            uploadState.uploadRes = postRes.res;
                            return;
                        }
                    }

                    // next uploading ?
                    while (uploadState.currentUploadsSize < maxUploadQueueSize
                        && uploadState.uploadItemsQueue.Count > 0 && uploadState.numUploadTasks < uploadState.max_upload_tasks)
                    {
                        lock(uploadState.uploadItemsLock)
                        {
                            // two pass list: get smallest item first

                            var li_bigger = new List<UploadItem> (uploadState.uploadItemsQueue);
                            li_bigger.Sort (delegate (UploadItem left, UploadItem right) {
                                if (left.size > right.size)  return 1;
                                if (left.size == right.size) return 0;
                                return -1;
                            });

                            long rest_size = maxUploadQueueSize - uploadState.currentUploadsSize;
                            foreach (var j in li_bigger)
                            {
                                if (j.size <= rest_size || uploadState.currentUploadsSize == 0) {
                                    if (uploadState.numUploadTasks < uploadState.max_upload_tasks)
                                    {
                                        startUploadItem (j);
                                        bool removed = uploadState.uploadItemsQueue.Remove (j);
                                        Log.Write ("remove from upload queue '{0}' [{1}]", toRelPath (j.LocalPath), removed);
                                    }
                                }
                            }
                        }
                    }

                    return;
                } catch (Exception e) {
                    var it = item;
                    bool retry = it.attempCount++ < uploadState.maxUploadAttemps;

                    var  cancel = e as Amazon.Util.AWSSDKUtils.IUserCancelException;
                    if (cancel != null) {
                        retry = false;
                        Log.Write ("CANCELING uploading item '{0}'", toRelPath (item.LocalPath));
                        uploadState.uploadRes = Result.CANCELLED_BY_USER;
                        return;
                    } else if (retry)
                        Log.Write ("WARN attemp {2}/{3} uploading item '{1}' : [{0}]",
                                   e.ToString (), toRelPath (item.LocalPath), item.attempCount, uploadState.maxUploadAttemps);
                    else
                        Log.Write ("ERROR uploading item '{1}' : [{0}]", e.ToString (), toRelPath (item.LocalPath));

                    if (retry)
                    {
                        if (uploadState.max_upload_tasks > minUploadTasks)
                        {
                            int new_mut = uploadState.max_upload_tasks/2;
                            if (new_mut < minUploadTasks) new_mut = minUploadTasks;
                            Interlocked.Exchange (ref uploadState.max_upload_tasks, new_mut);
                            Log.Write ("maxUploadTasks {0}->{1}", uploadState.max_upload_tasks+1, uploadState.max_upload_tasks);
                        }

                        if (item.progress != null)
                        {
                            item.progress.Increment (-item.progress.Value, null, false);
                            Log.Write ("Decrement progress to '{0}'", item.progress.Value);
                        }
                        int sleepSeconds = 1 << item.attempCount;
                        Log.Write ("Sleeping {0}sec...", sleepSeconds);
                        Thread.Sleep (sleepSeconds*1000);
                        addToUpload (item);
                    } else {
                        uploadState.exception = e;
                        uploadState.uploadRes = Result.FAILURE;
                    }
                    return;
                } finally {
                    Interlocked.Decrement (ref uploadState.uploadEndInvokeInProcess);
                }
            }, item, item.progress);
        }

        void addToUpload (UploadItem item)
        {
            long size = uploadState.getUploadItemsSize ();
            if (size < maxUploadQueueSize && uploadState.numUploadTasks < uploadState.max_upload_tasks)
                startUploadItem (item);
            else {
                lock (uploadState.uploadItemsLock)
                    uploadState.uploadItemsQueue.Add (item);

                Log.Write ("added to upload queue '{0}' (curQueueSz={1}, tasks={2}/{3})",
                           toRelPath (item.LocalPath), Log.appendSizeString(null, size), uploadState.numUploadTasks,
                           uploadState.max_upload_tasks);
            }
        }

        ResultInfo doCompess (UploadItem it)
        {
            Interlocked.Increment (ref uploadState.numCompressTasks);

            using (var stopwatch = new Utils.LogStopwatch (
                                        string.Format ("doCompess: {1} '{0}'", toRelPath (it.OrigLocalPath), Log.appendSizeString(null, it.loc.size)),
                                        delegate () { 
                                            Log.Write ("numCompressTasks {0}->{1}", uploadState.numCompressTasks, uploadState.numCompressTasks-1);
                                            Interlocked.Decrement (ref uploadState.numCompressTasks);
                                        }))
            {
                vim.ItemLocation existLoc = null;

                try
                {
                    lock (uploadState.compressed_itemsLock) {
                        if (uploadState.compressed_items.TryGetValue (it.OrigLocalPath, out existLoc))
                        {
                            System.Threading.Thread.Sleep (50);

                            lock (existLoc) {
                                it.loc.cloud_hash = existLoc.cloud_hash;
                                it.loc.cloud_size = existLoc.cloud_size;
                                it.localCPath = existLoc.file_name;
                                Log.Write ("ScoreCounter.DecrementTotal by {0} due compressing",
                                           Log.appendSizeString(null, it.loc.size - it.loc.cloud_size));
                                ScoreCounter.DecrementTotal (it.loc.size - it.loc.cloud_size);

                                Log.Write ("Item already compressed ");
                                return new ResultInfo (Result.SKIPED);
                            }
                        }
                        existLoc = new ItemLocation ();
                        uploadState.compressed_items.Add (it.OrigLocalPath, existLoc);
                    } // lock

                    lock (existLoc)
                    {                        
                        string cname = it.OrigLocalPath + "_tmp_";
                        var buff = new byte[16 * 1024];

                        if (it.compress_flags == 1)
                        {
                            using (var ostr = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream (System.IO.File.Create (cname)))
                            using (var fstr = System.IO.File.OpenRead (it.OrigLocalPath))
                            {
                                bool to_read = true;
                                while (to_read) {
                                    int r = fstr.Read (buff, 0, buff.Length);
                                    if (r > 0) {
                                        ostr.Write (buff, 0, r);
                                    } else {
                                        to_read = false;
                                    }
                                }
                            }
                        } else if (it.compress_flags == (int)ralveto.LZMA.CompressFlags.Lzma2) {
                            var r = ralveto.LZMA.Lzma2Compress (it.OrigLocalPath, cname, null);
                            if (!r.IsOk) {
                                if (existLoc != null && existLoc.hash == 0)
                                    existLoc.cloud_hash = 1;
                                Log.Write ("doCompess lzma : '{0}'", r.ToString ());
                                return r;
                            }
                        } else {
                            if (existLoc != null && existLoc.hash == 0)
                                existLoc.cloud_hash = 1;
                            Log.Write ("doCompess unknown compress method : '{0}'", it.compress_flags);
                            return new ResultInfo (Result.FAILURE, "unknown compress method");
                        }

                        // save real hash & size for this file in cache
                        ulong real_hash = Hash.file (0, cname, -1, buff, false);
                        it.loc.cloud_hash = real_hash;
                        existLoc.cloud_hash = real_hash;

                        long real_size = new System.IO.FileInfo (cname).Length;
                        it.loc.cloud_size = real_size;
                        existLoc.cloud_size = real_size;

                        existLoc.file_name = it.localCPath = cname;

                        Log.Write ("ScoreCounter.DecrementTotal by {0} due compressing",
                            Log.appendSizeString (null, it.loc.size - it.loc.cloud_size));
                        ScoreCounter.DecrementTotal (it.loc.size - it.loc.cloud_size);
                    } // lock

                    stopwatch.ExtInfo = string.Format ("ratio {0}%",
                                                       it.loc.size == 0 ? "n/a" : (100 * it.loc.cloud_size / it.loc.size).ToString ());
                } catch (Exception e) {
                    if (existLoc != null && existLoc.hash == 0)
                        existLoc.cloud_hash = 1;
                    Log.Write ("doCompess : '{0}'", e.ToString ());
                    return new ResultInfo (Result.EXCEPTION, e.Message);
                }
            } // using

            return ResultInfo.Ok;
        } // doCompess


        ResultInfo postUploadFunc (UploadItem it)
        {
            lock (uploadState.postUploadList)
            {
                try
                {
                    Log.Write ("postUpload : '{0}', {3} contents, cloudExist={1} idx=[{2}]",
                               toRelPath (it.LocalPath), it.cloudExist, it.c.index, it.c_list.Count);

                    bool need_update_loc = false;
                    if (it.cloudExist) {
                        foreach (var j in it.c_list) {
                            var loc = j.content.GetLocation (j.index);
                            if ((loc.cloud_flags & 2) == 0) {
                                need_update_loc = true;
                                Log.Write ("  need to update location");
                            }
                        }
                    }

                    if (!it.cloudExist || need_update_loc) {
                        var cloudPath = it.c.content.CloudPathByIndex (it.c.index);
                        var tmp = cloudPath.ToLowerInvariant ();
                        long cloud_fingerprint = (long)vim.Hash.Long (tmp);
                        var res = try_transaction_commit (delegate (SQLiteConnection db) {

                            foreach (var j in it.c_list)
                            {
                                j.AddLocation (db);

                                var loc = j.content.GetLocation (j.index);
                                if (!it.cloudExist) {
                                    loc.cloud_hash = it.loc.hash;
                                    loc.cloud_size = it.loc.size;
                                }
                                // a location keeps no times: the uploaded file's own
                                long cloud_mtime = System.IO.File.GetLastWriteTimeUtc (it.OrigLocalPath).ToFileTimeUtc ();

                                Filesys.LocationSetCloudPath (db, ref loc, cloudPath, cloud_fingerprint);

                                var hash_col = loc.cloud_hash == 0 ? "NULL" : loc.cloud_hash.ToString ();

                                string sql = string.Format(
                                    "Update vobject set changes=changes+1, cload_hash={0}, cload_size={1}, cload_mtime={2}, cload_flags={3}",
                                    hash_col, loc.cloud_size, cloud_mtime, loc.cloud_flags);

                                sql += string.Format(" where id={0}", j.content.content_id);

                                Vars.SqlNonQuery (db, sql);
                            }
                            return ResultInfo.Ok;
                        });

                        if (!res.IsSucceeded) {
                            Log.Write ("CommitV4 error: " + res.ToString ());
                            return res;
                        }

                        // ok - file fully uploaded, we can remove temp compressed
                        if (it.compressed && !it.noRemoveCompress)
                        {
                            ralveto.Utils.TryDeleteFile (it.localCPath);
                        }
                    }
                } catch (Exception e) {
                    return new ResultInfo (Result.EXCEPTION, e.Message);
                } finally {
                    Interlocked.Decrement (ref uploadState.numProcessedItems);
                }
            }

            return ResultInfo.Ok;
        }

        /// <summary>
        /// save it.cloudPath, start uploading, after upload save some info into database
        /// </summary>
        /// <param name="it"></param>
        /// <returns></returns>
        ResultInfo uploadActionFunc (UploadItem it)
        {
            it.cloudPath = it.c.content.CloudPathByIndex (it.c.index);
            Log.Write ("uploadAction: '{0}'->'{1}'", toRelPath (it.LocalPath), it.cloudPath);

            var tmp = it.cloudPath.ToLowerInvariant ();
            long cloud_fingerprint = (long)vim.Hash.Long (tmp);

            // operations with foreign keys are not good in vtrans,
            // ItemLocation.FromFile3 (Hash.file for large files is too slow...)
            // So, pre-upload commits
            UploadItem second_it = null;
            lock (uploadState.filesLock)
            {
                var res = try_transaction_rollback (delegate (SQLiteConnection db) {

                    long cloud_size = it.loc.cloud_size == 0 ? it.loc.size : it.loc.cloud_size;
                    try {
                    for (int j = 0; j < it.c_list.Count; ++j) {
                        Project_V4_Intergaiton.TransactUpdateObject (db, it.c_list[j].content, it.c_list[j].index,
                                                        cloud_fingerprint, it.cloudPath, cloud_size);
                    }
                    }
                    catch(Exception)
                    {
                    }
                    return ResultInfo.Ok;
                });

                if (!res.IsSucceeded) {
                    Log.Write ("CommitV4 error: " + res.ToString ());
                    return res;
                }
            }

            if (!it.cloudExist)
                addToUpload (it);
            else
            {                
                long size = it.loc.cloud_size > 0 ? it.loc.cloud_size : it.loc.size;
                Log.Write ("ScoreCounter.DecrementTotal by {0} item already uploaded", Log.appendSizeString(null, size));
                ScoreCounter.DecrementTotal (size);

                it.progress.SetValue (1, null, false);

                if (second_it == null) {
                    var res = postUploadFunc (it);
                    if (!res.IsSucceeded)
                        return res;
                }
            }

            return ResultInfo.Ok;
        } // uploadAction
	} // partial class BelbevikProject
} // namespace amazon.lib
#endif // !MOBILE
