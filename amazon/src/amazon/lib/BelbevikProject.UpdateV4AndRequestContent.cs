/*
 * Synchronizes a local SQLite project database with the server and fetches project files from
 * cloud storage. _updateV4 pulls six paged record sets for a revision range and commits each page
 * in its own transaction, then runs a final rearrange step; the property methods write bucket,
 * server and storage settings into the same database. The RequestContent overloads turn a content
 * slot into a RequestContentItem and keep the local file when it exists and its stored hash is
 * zero or matches. Otherwise they download through a presigned URL, built by getS3PresignedUrl
 * from the s3client property, then verify and decompress the file and move it into place.
 * Concurrent requests for one local path share a single download through the requestsContent map,
 * and batch requests merge per-item progress into one weighted figure. The remaining helpers read
 * a remote table hash from object metadata and insert or remove line breaks in JSON until it
 * parses.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.Remoting.Messaging;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.IO;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Aliyun.OSS;
using vim;
using ralveto;
using ralveto.db;
using ICSharpCode.SharpZipLib.Zip;
using System.Collections.Concurrent;
using SQLite;
using LitJson;
using ExceptionEventArgs = Amazon.Runtime.ExceptionEventArgs;
using File = System.IO.File;


using amazon.lib.db;

namespace amazon.lib
{
    internal partial class BelbevikProject : Project
    {
        #region updateV4

        /// <summary>
        /// Copies server records for the revision range into the local database in a fixed order:
        /// revisions, contents, documents, document contents, document parts, document part
        /// contents, then one rearrangeOnUpdate pass. When updateProgress is true, progress must be
        /// non-null, because progress.set is called here without a null check. Progress then climbs
        /// 0.1, 0.25, 0.4, 0.55, 0.7, 0.85 and 1.
        /// </summary>
        ResultInfo _updateV4(int fromRevisionNum, int toRevisionNum
            , ProgressAsyncInterface progress, bool updateProgress)
        {
            // Checked before every page request. Global cancellation through BelbevikProgressArgs
            // is tested before the caller's own token. Either one records its reason in
            // SetLastError, RevisionControl.ErrorMessage and the log. progress may be null here,
            // unlike in the progress.set calls.
            Func<bool> isInterruptRequested = () =>
            {
                if (BelbevikProgressArgs.Canceled)
                {
                    SetLastError("interrupt requested");
                    RevisionControl.ErrorMessage = "interrupt requested";
                    Log.Write("interrupt requested");
                    return true;
                }
                else if (progress != null && progress.isCancelRequest())
                {
                    SetLastError("cancel requested");
                    RevisionControl.ErrorMessage = "cancel requested";
                    Log.Write("cancel requested");
                    return true;
                }

                return false;
            };

            ResultInfo res = ResultInfo.Ok;
            // An empty range (from greater than to) does no work and reports Ok; equal numbers
            // still go through every fetch.
            if (fromRevisionNum > toRevisionNum)
            {
                return res;
            }

            if (updateProgress)
                progress.set(0.1f);

            // remotePageCount is filled by updateV4_RequestPage through ref. Each loop always
            // requests page 0 and stops once page reaches that count, so a count of 3 fetches
            // pages 0, 1 and 2, while a count of 0 or 1 stops after the first page.
            int remotePageCount;
            int page;
            //total revisions
            remotePageCount = 0;
            page = 0;
            while (true)
            {
                // Every failed step before this point has already returned, so res is Ok here. A
                // cancel therefore returns Ok, and its reason is left only in the messages set by
                // isInterruptRequested.
                if (isInterruptRequested())
                {
                    return res;
                }

                List<ProjectRevJson> list;
                res = updateV4_RequestPage<ProjectRevJson>(Params.bucketName, Web.Methods.projectGetRevisions,
                    fromRevisionNum, toRevisionNum, page, ref remotePageCount, out list);
                if (res.res != Result.Ok)
                    return res;

                //table updating
                if (list != null)
                {
                    res = try_transaction_commit((dbc) =>
                    {
                        foreach (var item in list)
                        {
                            var rev = item.get();
                            // Rows from the revision set are marked as revision deltas before
                            // insertion; the other five sets insert item.get() unchanged.
                            rev.branch_type = ProjectBranchType.revisiondelta;
                            dbc.Insert(rev);
                        }

                        return ResultInfo.Ok;
                    });
                    if (res.res != Result.Ok)
                    {
                        // Earlier pages were committed in separate transactions, so this failed
                        // commit does not undo them by itself. updateV4_rollback is called on
                        // every commit failure in this method.
                        updateV4_rollback();
                        return res;
                    }
                }

                page++;
                if (page >= remotePageCount)
                {
                    break;
                }
            }

            if (updateProgress)
                progress.set(0.25f);


            //total contents
            remotePageCount = 0;
            page = 0;
            while (true)
            {
                if (isInterruptRequested())
                {
                    return res;
                }

                List<ContentJson> list;
                res = updateV4_RequestPage<ContentJson>(Params.bucketName, Web.Methods.projectGetContents,
                    fromRevisionNum, toRevisionNum, page,
                    ref remotePageCount, out list);
                if (res.res != Result.Ok)
                    return res;

                //table updating
                if (list != null)
                {
                    res = try_transaction_commit((dbc) =>
                    {
                        foreach (var item in list)
                        {
                            var rev = item.get();
                            dbc.Insert(rev);
                        }

                        return ResultInfo.Ok;
                    });
                    if (res.res != Result.Ok)
                    {
                        updateV4_rollback();
                        return res;
                    }
                }

                page++;
                if (page >= remotePageCount)
                {
                    break;
                }
            }

            if (updateProgress)
                progress.set(0.4f);


            //total documents
            remotePageCount = 0;
            page = 0;
            while (true)
            {
                if (isInterruptRequested())
                {
                    return res;
                }

                List<DocumentJson> list;
                res = updateV4_RequestPage<DocumentJson>(Params.bucketName, Web.Methods.projectGetDocuments,
                    fromRevisionNum, toRevisionNum, page, ref remotePageCount, out list);
                if (res.res != Result.Ok)
                    return res;

                //table updating
                if (list != null)
                {
                    res = try_transaction_commit((dbc) =>
                    {
                        foreach (var item in list)
                        {
                            var rev = item.get();
                            dbc.Insert(rev);
                        }

                        return ResultInfo.Ok;
                    });
                    if (res.res != Result.Ok)
                    {
                        updateV4_rollback();
                        return res;
                    }
                }

                page++;
                if (page >= remotePageCount)
                {
                    break;
                }
            }

            if (updateProgress)
                progress.set(0.55f);


            //total documentContents
            remotePageCount = 0;
            page = 0;
            while (true)
            {
                if (isInterruptRequested())
                {
                    return res;
                }

                List<DocumentContentJson> list;
                res = updateV4_RequestPage<DocumentContentJson>(Params.bucketName, Web.Methods.projectGetDocumentContents,
                    fromRevisionNum, toRevisionNum, page,
                    ref remotePageCount, out list);
                if (res.res != Result.Ok)
                    return res;

                //table updating
                if (list != null)
                {
                    res = try_transaction_commit((dbc) =>
                    {
                        foreach (var item in list)
                        {
                            var rev = item.get();
                            dbc.Insert(rev);
                        }

                        return ResultInfo.Ok;
                    });
                    if (res.res != Result.Ok)
                    {
                        updateV4_rollback();
                        return res;
                    }
                }

                page++;
                if (page >= remotePageCount)
                {
                    break;
                }
            }

            if (updateProgress)
                progress.set(0.7f);


            //total documentParts
            remotePageCount = 0;
            page = 0;
            while (true)
            {
                if (isInterruptRequested())
                {
                    return res;
                }

                List<DocumentPartJson> list;
                res = updateV4_RequestPage<DocumentPartJson>(Params.bucketName, Web.Methods.projectGetDocumentParts,
                    fromRevisionNum, toRevisionNum, page,
                    ref remotePageCount, out list);
                if (res.res != Result.Ok)
                    return res;

                //table updating
                if (list != null)
                {
                    res = try_transaction_commit((dbc) =>
                    {
                        foreach (var item in list)
                        {
                            var rev = item.get();
                            dbc.Insert(rev);
                        }

                        return ResultInfo.Ok;
                    });
                    if (res.res != Result.Ok)
                    {
                        updateV4_rollback();
                        return res;
                    }
                }

                page++;
                if (page >= remotePageCount)
                {
                    break;
                }
            }

            if (updateProgress)
                progress.set(0.85f);


            //total documentPartContents
            remotePageCount = 0;
            page = 0;
            while (true)
            {
                if (isInterruptRequested())
                {
                    return res;
                }

                List<DocumentPartContentJson> list;
                res = updateV4_RequestPage<DocumentPartContentJson>(Params.bucketName, Web.Methods.projectGetDocumentPartContents,
                    fromRevisionNum, toRevisionNum, page,
                    ref remotePageCount, out list);
                if (res.res != Result.Ok)
                    return res;

                //table updating
                if (list != null)
                {
                    res = try_transaction_commit((dbc) =>
                    {
                        foreach (var item in list)
                        {
                            var rev = item.get();
                            dbc.Insert(rev);
                        }

                        return ResultInfo.Ok;
                    });
                    if (res.res != Result.Ok)
                    {
                        updateV4_rollback();
                        return res;
                    }
                }

                page++;
                if (page >= remotePageCount)
                {
                    break;
                }
            }

            // Runs only after all six sets are stored, in its own transaction, so
            // rearrangeOnUpdate sees every inserted row. Its failure also goes through
            // updateV4_rollback.
            res = try_transaction_commit(((SQLiteConnection dbc) =>
            {
                return rearrangeOnUpdate(fromRevisionNum, toRevisionNum, dbc);
            }));
            if (res.res != Result.Ok)
            {
                updateV4_rollback();
                return res;
            }

            if (updateProgress)
                progress.set(1f);


            return ResultInfo.Ok;
        }
        #endregion

        #region change properties V4 (bucket, servers)

        /// <summary>
        /// Inserts the project property rows in one transaction. bucketName is always written,
        /// serverkey only when the current user has a server region, and S3Service together with
        /// S3LocalDir only when Params.cloudStorage is set. Values come from Params and
        /// UserInfo.CurrentUser.
        /// </summary>
        public ResultInfo fillProjectPropsV4(BelbevikProjectInfo belbevikProjectInfo)
        {
            ResultInfo res = try_transaction_commit((dbc) =>
            {
                {
                    var val = new ProjectProp()
                    {
                        id = ProjectPropType.bucketName,
                        asString = Params.bucketName,
                    };
                    dbc.Insert(val);
                }

                if (UserInfo.CurrentUser.ServerRegion != null)
                {
                    var val = new ProjectProp()
                    {
                        id = ProjectPropType.serverkey,
                        asString = UserInfo.CurrentUser.ServerRegion.id,
                    };
                    dbc.Insert(val);
                }

                if (Params.cloudStorage != null)
                {
                    {
                        var val = new ProjectProp()
                        {
                            id = ProjectPropType.S3Service,
                            asString = Params.cloudStorage.api,
                        };
                        dbc.Insert(val);
                    }
                    {
                        var val = new ProjectProp()
                        {
                            id = ProjectPropType.S3LocalDir,
                            asString = Params.cloudStorage.localDir,
                        };
                        dbc.Insert(val);
                    }
                }

                return ResultInfo.Ok;
            });

            return res;
        }

        /// <summary>
        /// Stores the id of the row returned by queryLastRevision as the revisionNum property. A
        /// null result makes the transaction return SQLiteError without writing.
        /// </summary>
        public ResultInfo updateProjectPropLastRevisionV4()
        {
            var res = try_transaction_commit((dbc) =>
            {
                var val = queryLastRevision();
                if (val == null)
                    return new ResultInfo(Result.SQLiteError);
                ProjectProp value = new ProjectProp()
                {
                    id = ProjectPropType.revisionNum,
                    asInt = val.id,
                };
                dbc.Update(value);

                return ResultInfo.Ok;
            });

            return res;
        }

        /// <summary>
        /// Rewrites the same property rows that fillProjectPropsV4 inserts, under the same
        /// conditions, using Update instead of Insert.
        /// </summary>
        public ResultInfo updateNewProjectPropsV4()
        {
            // projectReference is cleared before the transaction starts, so it is reset even when
            // the update fails.
            projectReference = null;
            var res = try_transaction_commit((dbc) =>
            {
                {
                    var val = new ProjectProp()
                    {
                        id = ProjectPropType.bucketName,
                        asString = Params.bucketName,
                    };
                    dbc.Update(val);
                }

                if (UserInfo.CurrentUser.ServerRegion != null)
                {
                    var val = new ProjectProp()
                    {
                        id = ProjectPropType.serverkey,
                        asString = UserInfo.CurrentUser.ServerRegion.id,
                    };
                    dbc.Update(val);
                }

                if (Params.cloudStorage != null)
                {
                    {
                        var val = new ProjectProp()
                        {
                            id = ProjectPropType.S3Service,
                            asString = Params.cloudStorage.api,
                        };
                        dbc.Update(val);
                    }
                    {
                        var val = new ProjectProp()
                        {
                            id = ProjectPropType.S3LocalDir,
                            asString = Params.cloudStorage.localDir,
                        };
                        dbc.Update(val);
                    }
                }

                return ResultInfo.Ok;
            });

            return res;
        }
        #endregion

        /// <summary>
        /// Builds a new client on every read; the caller owns it and must dispose it. Returns null
        /// when User.GetUser reports a result below Ok. A non-empty local storage path selects
        /// LocalClient. Otherwise a service URL starting with "oss" in any letter case selects
        /// AliyunClient, and any other URL selects AmazonS3Client.
        /// </summary>
        IAmazonS3 s3client
        {
            get
            {
                User user;
                if (User.GetUser(null, out user, false, Params.bucketName) >= Result.Ok)
                {
                    string localStoragePath = Params.GetLocalStoragePath();

                    if (String.IsNullOrEmpty(localStoragePath))
                    {
                        if (S3Sample.settings.S3ServiceURL.StartsWith("oss", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return new S3Sample.AliyunClient(user.Credentials, S3Sample.GetS3Config());
                        }
                        else
                        {
                            return new Amazon.S3.AmazonS3Client(user.Credentials, S3Sample.GetS3Config());
                        }                        
                    }
                    else
                    {
                        return new S3Sample.LocalClient(localStoragePath);
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Returns a presigned HTTPS URL for cloud_path in S3Sample.ProjectsBucket, or null when no
        /// client is available. The link expires lifeTimeMinutes (120 by default) after the current
        /// UTC time, shifted by the local clock offset.
        /// </summary>
        string getS3PresignedUrl(string cloud_path, int lifeTimeMinutes = 120)
        {
            ThrowIfDisposed();
            // A using block accepts a null reference, so the null check below still runs and
            // nothing is disposed in that case.
            using (var s3Client = s3client)
            {
                if (s3Client == null)
                {
                    return null;
                }

                GetPreSignedUrlRequest request = new GetPreSignedUrlRequest
                {
                    BucketName = S3Sample.ProjectsBucket,
                    Key = cloud_path,
                    Expires = DateTime.UtcNow.AddMinutes(lifeTimeMinutes),
                };
                // LocalClockOffset is multiplied by 10,000,000 ticks, so it is read as seconds. An
                // offset of 2.5 gives 25,000,000 ticks and moves the expiry 2.5 seconds later; a
                // negative offset moves it earlier.
                if (ralveto.Utils.LocalClockOffset != 0)
                {
                    var ts = new TimeSpan((long)(ralveto.Utils.LocalClockOffset * 10000000));
                    request.Expires = request.Expires.Add(ts);
                }
                request.Protocol = Amazon.S3.Protocol.HTTPS;

                return s3Client.GetPreSignedURL(request);
            }
        }

        #region RequestContent

        /// <summary>
        /// Resolves the slot index for subtype and queues one download. Rejections found here
        /// (wrong project, no index, no location) call answer on the calling thread, while the
        /// download result is posted to MainThreadActions. A null answer makes the call do nothing.
        /// </summary>
        public void RequestContent(Project.IContent content, Project.ContentSubtype subtype,
            Action<ResultInfo, string> answer, ProgressAsyncInterface progress = null,
            int numAttemps = -1, int priority = 1)
        {
            if (answer == null)
            {
                return;
            }

            if (content.project != this)
            {
                answer(new ResultInfo(Result.InvalidParameter, "content does not belong to this project"), null);
                return;
            }

            int indx = content.GetIndexBySubtype(subtype);
            if (indx < 0)
            {
                answer(new ResultInfo(Result.CANCEL), null);
                return;
            }


            RequestContentItem item = new RequestContentItem()
            {
                cloudPath = content.CloudPathByIndex(indx),
                localPath = content.FullLocalPathByIndex(indx),
                location = content.GetLocation(indx),
            };

            if (item.location == null)
            {
                answer(new ResultInfo(Result.CANCEL), null);
                return;
            }

            // Wrapping answer here is what moves completion onto the main-thread queue. The item
            // overload calls back on whatever thread finishes the work.
            RequestContent(item, (resInfo, filename) =>
            {
                MainThreadActions.Add(() =>
                {
                    answer(resInfo, filename);
                });
            }
                , progress, numAttemps, priority);
        }

        /// <summary>
        /// Same as the subtype overload, but takes the index directly and answers CANCEL when
        /// content.IsEmpty reports that slot as empty.
        /// </summary>
        public void RequestContent(Project.IContent content, int indx, Action<ResultInfo, string> answer,
            ProgressAsyncInterface progress = null,
            int numAttemps = -1, int priority = 1)
        {
            if (answer == null)
            {
                return;
            }

            if (content.project != this)
            {
                answer(new ResultInfo(Result.InvalidParameter, "content does not belong to this project"), null);
                return;
            }

            if (content.IsEmpty(indx))
            {
                answer(new ResultInfo(Result.CANCEL), null);
                return;
            }

            RequestContentItem item = new RequestContentItem()
            {
                cloudPath = content.CloudPathByIndex(indx),
                localPath = content.FullLocalPathByIndex(indx),
                location = content.GetLocation(indx),
            };

            if (item.location == null)
            {
                answer(new ResultInfo(Result.CANCEL), null);
                return;
            }

            RequestContent(item, (resInfo, filename) =>
            {
                MainThreadActions.Add(() =>
                {
                    answer(resInfo, filename);
                });
            }
                , progress, numAttemps, priority);
        }
        
        /// <summary>
        /// Collects every downloadable slot of every project content and fetches them as one batch.
        /// Empty slots, slots without CLOUD_EXIST and slots without a local path are skipped. A
        /// slot with no location aborts the whole batch with CANCEL before anything is requested.
        /// Unlike the single-content overloads, answer is not posted to the main thread.
        /// </summary>
        public void RequestAllContent(Action<ResultInfo> answer
            , ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            if (answer == null)
            {
                return;
            }
            var allContent = Prj4_AllContent();
            if (allContent == null)
            {
                // A null list from Prj4_AllContent is reported as a database error.
                answer(new ResultInfo(Result.SQLiteError));
                return;
            }
            List<RequestContentItem> items = new List<RequestContentItem>(allContent.Count);
            foreach (var content in allContent)
            {
                int num_of_pages = content.Pathes();
                for (int indx = 0; indx < num_of_pages; ++indx)
                {
                    if (content.IsEmpty(indx))
                    {
                        continue;
                    }

                    RequestContentItem item = new RequestContentItem()
                    {
                        cloudPath = content.CloudPathByIndex(indx),
                        localPath = content.FullLocalPathByIndex(indx),
                        location = content.GetLocation(indx),
                    };

                    if (item.location == null)
                    {
                        answer(new ResultInfo(Result.CANCEL));
                        return;
                    }

                    if ((item.location.cloud_flags & (int)Project.IContent.CFile.CloudFlags.CLOUD_EXIST) == 0)
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(item.localPath))
                    {
                        items.Add(item);
                    }
                }
            }

            RequestContent(items, answer, progress, numAttemps, priority);
        }
        /// <summary>
        /// Batch overload that passes a timeout of 0 to each item request.
        /// </summary>
        public void RequestContent(List<RequestContentItem> items
            , Action<ResultInfo> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            RequestContent(items, 0, answer, progress, numAttemps, priority);
        }

        /// <summary>
        /// Downloads several items in parallel and reports one combined result. Each item gets its
        /// own ProgressAsync, whose callback merges all items into the caller's progress. The first
        /// failure cancels the rest, and success is reported only after every item succeeds. The
        /// items list doubles as the lock that guards items_complete, the progress merge and
        /// answer.
        /// </summary>
        public void RequestContent(List<RequestContentItem> items, int timeout
           , Action<ResultInfo> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            if (answer == null)
            {
                return;
            }

            //size
            bool hasSize = true;
            bool toDownload = true;
            // size sums cloud_size over all items. A single zero-sized item turns hasSize off, so
            // the weights fall back to equal shares.
            Int64 size = 0;
            foreach (var item in items)
            {
                size += item.location.cloud_size;
                if (item.location.cloud_size == 0)
                    hasSize = false;

                if (!string.IsNullOrEmpty(item.localPath))
                {
                    if (!File.Exists(item.localPath))
                        toDownload = false;
                }
            }

            if (toDownload)
            {
                if (progress != null)
                {
                    progress.set(1);
                }
                answer(ResultInfo.Ok);
                return;
            }


            int totalCount = items.Count;
            List<float> items_scale = new List<float>(totalCount);
            // The weights sum to 1. With sizes 300 and 100 the scales are 0.75 and 0.25; if any
            // size is 0, four items get 0.25 each.
            if (hasSize)
            {
                foreach (var item in items)
                {
                    items_scale.Add(item.location.cloud_size * 1.0f / size);
                }
            }
            else
            {
                float _scale = 1.0f / totalCount;
                foreach (var item in items)
                {
                    items_scale.Add(_scale);
                }
            }

            List<bool> items_complete = new List<bool>(totalCount);
            List<ProgressAsync> items_progress = new List<ProgressAsync>(totalCount);
            // Marks every unfinished item complete and cancels its progress, so later item
            // callbacks return early and no second answer is sent. Callers hold the lock on items.
            Action cancelAll = () =>
            {
                for (int indx = 0; indx < totalCount; ++indx)
                {
                    if (!items_complete[indx])
                    {
                        items_complete[indx] = true;
                        items_progress[indx].CancelRequest();
                    }
                }
            };
            Func<bool> isAllComplete = () =>
            {
                for (int indx = 0; indx < totalCount; ++indx)
                {
                    if (!items_complete[indx])
                    {
                        return false;
                    }
                }
                return true;
            };

            if (progress != null)
            {
                // The caller's cancel is forwarded only while items are still outstanding, so a
                // finished batch is not answered twice.
                progress.AddCancelRequestListener(() =>
                {
                    lock (items)
                    {
                        if (!isAllComplete())
                        {
                            cancelAll();
                            answer(new ResultInfo(Result.Cancelled));
                        }
                    }
                });
            }
            // Starts at -1 so the first merge always reports. Later values are sent only when they
            // move by more than 0.01: a change from 0.50 to 0.505 is skipped, but 0.50 to 0.52 is
            // sent.
            float value_reported = -1;
            for (int indx = 0; indx < totalCount; ++indx)
            {
                items_complete.Add(false);
                // Every per-item progress tick re-reads the caller's cancel flag, in addition to
                // the listener above. Both paths cancel under the same lock and check
                // isAllComplete first.
                ProgressAsync p = new ProgressAsync((pr) =>
                    {
                        if (progress != null)
                        {
                            lock (items)
                            {
                                if (progress.isCancelRequest())
                                {
                                    if (!isAllComplete())
                                    {
                                        cancelAll();
                                        answer(new ResultInfo(Result.Cancelled));
                                    }
                                }
                                else
                                {
                                    float value = 0;
                                    Int64 operation_bytes = 0;
                                    Int64 operation_bytes_total = 0;
                                    int operation = 0;
                                    for (int indx1 = 0; indx1 < totalCount; ++indx1)
                                    {
                                        // The fraction is weighted by items_scale. Byte counts are
                                        // summed over all items, while operation ends up holding
                                        // the value from the last item.
                                        value += items_progress[indx1].Get() * items_scale[indx1];
                                        Int64 _operation_bytes, _operation_bytes_total;
                                        operation = items_progress[indx1].GetOperation(out _operation_bytes, out _operation_bytes_total);
                                        operation_bytes += _operation_bytes;
                                        operation_bytes_total += _operation_bytes_total;
                                    }
                                    if (Math.Abs(value_reported - value) > 0.01f)
                                    {
                                        value_reported = value;
                                        progress.setOperation(operation, operation_bytes, operation_bytes_total);
                                        progress.set(value);
                                    }
                                }
                            }
                        }
                    }, false);
                items_progress.Add(p);
            }

            // Requests are issued while the lock is held, so item callbacks on other threads wait
            // until every request has started. A callback that runs on this same thread re-enters
            // the lock, which Monitor allows.
            lock (items)
            {
                for (int indx1 = 0; indx1 < totalCount; ++indx1)
                {
                    // Copies the loop variable. A for-loop variable is shared across iterations,
                    // so lambdas that captured indx1 would all see its final value.
                    int indx = indx1;
                    // An item already marked complete here means cancelAll has run, for example
                    // after an earlier item failed synchronously, so the remaining items are not
                    // started.
                    if (items_complete[indx])
                    {
                        return;
                    }

                    RequestContent(items[indx], timeout, (resInfo, filename) =>
                    {
                        lock (items)
                        {
                            // Late results for items already cancelled by cancelAll are dropped.
                            if (items_complete[indx])
                            {
                                return;
                            }
                            items_complete[indx] = true;
                            // Success answers only when this was the last outstanding item. A
                            // failure cancels the others and passes this item's result on.
                            if (resInfo.res == Result.Ok)
                            {
                                if (isAllComplete())
                                {
                                    answer(resInfo);
                                }
                            }
                            else
                            {
                                cancelAll();
                                answer(resInfo);
                            }
                        }
                    }, items_progress[indx], numAttemps, priority);
                }
            }
        }
        /// <summary>
        /// Single-item overload that uses a timeout of 0.
        /// </summary>
        public void RequestContent(RequestContentItem item, Action<ResultInfo, string> answer,
            ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            RequestContent(item, 0, answer, progress, numAttemps, priority);
        }
        /// <summary>
        /// Makes item.localPath hold the verified cloud file. An existing file is kept when
        /// location.hash is 0 or matches. Otherwise it is deleted and the object is downloaded to
        /// localPath plus "_tmp_", checked against cloud_hash, decompressed when a method flag is
        /// set, and moved into place. Requests for the same path share one download: the first
        /// caller registers a list in requestsContent, and later callers join that list.
        /// </summary>
        public void RequestContent(RequestContentItem item, int timeout, Action<ResultInfo, string> answer,
            ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            if (answer == null)
            {
                return;
            }

            if (String.IsNullOrEmpty(item.localPath))
            {
                Log.Write("RequestContentItem.localPath == null, Cancel");
                answer(new ResultInfo(Result.InvalidArgument, "RequestContentItem.localPath == null"), null);
                return;
            }
            // Lower-casing makes paths that differ only in letter case map to one pending
            // download.
            var keyRequest = item.localPath.ToLowerInvariant();
            // Removes the waiting list under the lock, then invokes the callbacks after releasing
            // it. Each callback's exception is caught, so one failing callback does not stop the
            // rest. Every exit after this request is registered must call doAnswer rather than
            // answer, or the waiting callers would never be released.
            Action<ResultInfo, string> doAnswer = (resInfo, path) =>
            {
                List<Action<ResultInfo, string>> list = null;
                lock (requestsContent)
                {
                    if (requestsContent.ContainsKey(keyRequest))
                    {
                        list = requestsContent[keyRequest];
                        requestsContent.Remove(keyRequest);
                    }
                }
                if (list != null)
                {
                    foreach (var requestAnswer in list)
                    {
                        try
                        {
                            requestAnswer(resInfo, path);
                        }
                        catch (Exception e)
                        {
                            Log.Write("{0}", e.ToString());
                        }

                    }
                }
            };

            if (File.Exists(item.localPath))
            {
                // A zero location.hash means no stored hash, so an existing file is accepted
                // without reading it.
                if (item.location.hash != 0)
                {
                    ulong hash_part = Hash.file(0, item.localPath, -1, new byte[16 * 1024]);

                    if (hash_part == item.location.hash)
                    {
                        if (progress != null)
                        {
                            progress.setOperation(0, item.location.cloud_size, item.location.cloud_size);
                            progress.set(1);
                        }

                        answer(ResultInfo.Ok, item.localPath);
                        return;
                    }
                    else
                    {
                        // If a download for this path is already pending, this call joins it
                        // instead of deleting a file the other request is about to replace.
                        lock (requestsContent)
                        {
                            if (requestsContent.ContainsKey(keyRequest))
                            {
                                requestsContent[keyRequest].Add(answer);
                                return;
                            }
                        }

                        // The stale copy must be removed first, because File.Move below fails when
                        // the destination already exists.
                        try
                        {
                            File.Delete(item.localPath);
                            Log.Write("Bad hash. delete file {0}", item.localPath);
                        }
                        catch (Exception e)
                        {
                            Log.Write("{0}", e.ToString());
                            // A failed delete is reported straight to answer, because this request
                            // has not been registered yet.
                            answer(new ResultInfo(Result.CANCEL, e.Message, e), null);
                            return;
                        }
                    }

                }
                else
                {
                    if (progress != null)
                    {
                        progress.setOperation(0, item.location.cloud_size, item.location.cloud_size);
                        progress.set(1);
                    }

                    answer(ResultInfo.Ok, item.localPath);
                    return;
                }
            }

            // The offline check runs before registration, so the Unreachable result reaches only
            // this caller.
            if (!Web.LastConnected)
            {
                answer(new ResultInfo(Result.Unreachable), null);
                return;
            }

            // The check and the add share one lock, so of two concurrent callers only one starts
            // the download.
            lock (requestsContent)
            {
                if (requestsContent.ContainsKey(keyRequest))
                {
                    requestsContent[keyRequest].Add(answer);
                    return;
                }
                var list = new List<Action<ResultInfo, string>>();
                list.Add(answer);
                requestsContent.Add(keyRequest, list);
            }


            // From here on the request is registered, so every failure goes through doAnswer.
            if ((item.location.cloud_flags & (int)Project.IContent.CFile.CloudFlags.CLOUD_EXIST) == 0)
            {
                Log.Write("RequestContentItem {0}, no CLOUD_EXIST flag, Cancel", item.localPath);
                doAnswer(new ResultInfo(Result.CANCEL, "RequestContent : no CLOUD_EXIST flag"), null);
                return;
            }
            // A nonzero method field must be deflate or LZMA; any other value is rejected before
            // downloading.
            if ((item.location.cloud_flags & (int)Project.IContent.CFile.CloudFlags.CF_METHOD_MASK) != 0)
            {
                int method = (item.location.cloud_flags & (int)Project.IContent.CFile.CloudFlags.CF_METHOD_MASK);
                if (method != (int)Project.IContent.CFile.CloudFlags.CF_METHOD_DEFLATE
                    && method != (int)Project.IContent.CFile.CloudFlags.CF_METHOD_LZMA)
                {
                    Log.Write("RequestContentItem {0}, unknown compress method {1}, Cancel", item.localPath, method);
                    doAnswer(new ResultInfo(Result.CommonError, "unknown compress method"), null);
                    return;
                }
            }

            // The object key is the bucket name, a slash, and the cloud path with backslashes
            // turned into slashes. A bucketName of b with a cloudPath of x\y.dat gives b/x/y.dat.
            string cloudName = Params.bucketName + "/" + item.cloudPath;
            cloudName = cloudName.Replace('\\', '/');
            string url = getS3PresignedUrl(cloudName);

            if (url == null)
            {
                doAnswer(new ResultInfo(Result.CANCEL), null);
                return;
            }

            // Downloads to a side file, so a partial transfer never sits at localPath.
            string downloadPath = item.localPath + "_tmp_";
            Web.DownloadFileTry(url, downloadPath, timeout, (resInfo, tmp0, tmp1) =>
            {
                if (resInfo.res != Result.Ok)
                {
                    doAnswer(resInfo, null);
                    return;
                }

                // A zero cloud_hash skips verification. A download that matches the stored local
                // hash is taken as raw data. Any other mismatch with cloud_hash deletes the
                // download and fails with IOException.
                if (item.location.cloud_hash != 0)
                {
                    ulong cloud_hash1 = Hash.file(0, downloadPath, -1, new byte[16*1024]);
                    if (cloud_hash1 == item.location.hash) //client updated cloud data, but server have not synchronized version
                    {
                        item.location.cloud_flags &= ~((int)Project.IContent.CFile.CloudFlags.CF_METHOD_MASK); //flags check after server synchronization
                    }
                    else if (cloud_hash1 != item.location.cloud_hash)
                    {
                        try
                        {
                            File.Delete(downloadPath);
                        }
                        catch
                        {
                        }

                        Log.Write("RequestContentItem {0}, crc error, Cancel", item.localPath);
                        doAnswer(new ResultInfo(Result.IOException, "download file crc error"), null);
                        return;
                    }
                }

                // Final step shared by every success path: moves the finished file to localPath
                // and answers Ok. On a failed move, both files are deleted and IOException is
                // reported.
                Action<string> end = (downloadedPath) =>
                {
                    try
                    {
                        File.Move(downloadedPath, item.localPath);
                    }
                    catch (Exception e)
                    {
                        Log.Write("Bad move. delete file {0}", item.localPath);

                        try
                        {
                            File.Delete(item.localPath);
                        }
                        catch
                        {
                        }
                        try
                        {
                            File.Delete(downloadedPath);
                        }
                        catch
                        {
                        }

                        doAnswer(new ResultInfo(Result.IOException, e.Message), null);
                        return;
                    }

                    doAnswer(ResultInfo.Ok, item.localPath);
                };

                // Decompressed output goes to localPath plus "_tm2_". Deflate runs synchronously
                // here, while LZMA finishes in a callback from RequestLzma2Uncompress.
                if ((item.location.cloud_flags & (int)Project.IContent.CFile.CloudFlags.CF_METHOD_MASK) != 0)
                {
                    string downloadPath2 = item.localPath + "_tm2_";

                    if ((item.location.cloud_flags & (int)Project.IContent.CFile.CloudFlags.CF_METHOD_MASK) == (int)Project.IContent.CFile.CloudFlags.CF_METHOD_DEFLATE)
                    {
                        try
                        {
                            using (var from = File.OpenRead(downloadPath))
                            {
                                using (var to = File.Create(downloadPath2))
                                {
                                    Utils.Decompress2Stream(from, null, to);
                                }
                            }
                            // The compressed download is removed only after decompression
                            // succeeds; on any error, both side files are deleted.
                            File.Delete(downloadPath);
                        }
                        catch (Exception e)
                        {
                            try
                            {
                                File.Delete(downloadPath2);
                            }
                            catch { }
                            try
                            {
                                File.Delete(downloadPath);
                            }
                            catch { }

                            Log.Write("{0}", e.ToString());
                            Log.Write("RequestContentItem {0}, decompress exeption, Cancel", item.localPath);
                            doAnswer(new ResultInfo(Result.IOException, e.Message), null);
                            return;
                        }

                        // end runs outside the try, so a failed move is handled by end itself and
                        // not by the decompression error handler.
                        end(downloadPath2);
                    }
                    else if ((item.location.cloud_flags & (int)Project.IContent.CFile.CloudFlags.CF_METHOD_MASK)
                                == (int)Project.IContent.CFile.CloudFlags.CF_METHOD_LZMA)
                    {
                        ralveto.LZMA.RequestLzma2Uncompress(downloadPath, downloadPath2
                            , (res) =>
                            {
                                if (res.IsOk)
                                {
                                    try
                                    {
                                        File.Delete(downloadPath);
                                    }
                                    catch { }
                                    end(downloadPath2);
                                }
                                else
                                {
                                    try
                                    {
                                        File.Delete(downloadPath2);
                                    }
                                    catch { }
                                    try
                                    {
                                        File.Delete(downloadPath);
                                    }
                                    catch { }

                                    Log.Write("RequestContentItem {0}, decompress lzma error {1}, Cancel", item.localPath, res);
                                    doAnswer(res, null);
                                    return;
                                }
                            });
                    }
                }
                else
                {
                    // Without a method flag, the download is already the final content and is
                    // moved as is.
                    end(downloadPath);
                }
            }, progress, numAttemps, priority);
        }
        #endregion

        #region updating files
        #region getRemoteVimTableHash

        /// <summary>
        /// Reads the Hash metadata of the object named by the prefix followed by the revision
        /// number; prefix t with revision 42 reads t42. Missing metadata returns NotFound and
        /// leaves remoteHash at 1. A Hash value that does not parse as UInt64 returns CANCEL with
        /// remoteHash set to 0, because TryParse writes 0 on failure.
        /// </summary>
        static Result getRemoteVimTableHash(string vimTablePrefix, int remoteHeaderRevision
            , out ulong remoteHash)
        {
            remoteHash = 1;

            NameValueCollection retrievedMetadata;
            if (
                    !S3Sample.ReadingMetadata(vimTablePrefix
                            + remoteHeaderRevision,
                        out retrievedMetadata, false)
                    || null == retrievedMetadata)
            {
                RevisionControl.ErrorMessage = "no metadata";
                return Result.NotFound;
            }

            {
                var hash_str = S3Sample.tryGetMetadata(retrievedMetadata, "Hash");
                if (!UInt64.TryParse(hash_str, out remoteHash))
                {
                    // Writes every metadata key and value into the error text, so the missing hash
                    // can be diagnosed. The += appends to any message already stored.
                    string[] ss = new string[retrievedMetadata.Count];
                    int indx = 0;
                    foreach (string key in retrievedMetadata)
                    {
                        ss[indx++] = string.Format("{0} : {1}", key, retrievedMetadata[key]);
                    }

                    RevisionControl.ErrorMessage += string.Format(" No remote CRC for {0}, meta: {1}"
                        , vimTablePrefix + remoteHeaderRevision
                        , string.Join(" ", ss));

                    return Result.CANCEL;
                }
            }
            return Result.Ok;
        }
        #endregion
        /// <summary>
        /// Repairs JSON text by adding or removing one line break at a time until LitJson parses
        /// it. Each failed parse walks back from the error position to the nearest newline or
        /// carriage return. If the reader expected a comma there, one is inserted; otherwise that
        /// break character is removed. If no break lies before the error, the parse error is
        /// thrown.
        /// </summary>
        static string fixJsonTextAfterMerge(string text)
        {
            for (; ; )
            {
                JsonData data;
                // A fresh reader is built on each pass because text changes after every edit;
                // StringReaderWithPos exposes where parsing stopped.
                StringReaderWithPos stringPos = new StringReaderWithPos(text);
                JsonReader jsonReader = new JsonReader(stringPos);
                try
                {
                    // The parsed data is discarded; only the edited text is returned.
                    data = JsonMapper.ToObject(jsonReader);
                }
                catch (Exception)
                {
                    int pos = stringPos.Pos;
                    bool needComma = false;
                    {
                        // If the reader lists a comma among its expected symbols, the error is
                        // treated as a missing separator. For example, if one line ends with "a":1
                        // and the next starts with "b":2, parsing fails at "b", and a comma goes
                        // in at the line break between them.
                        var es = jsonReader.ExpectedSymbols();
                        if (es != null)
                        {
                            int[] arr;
                            needComma = es.TryGetValue(',', out arr);
                        }
                    }
                    // Scans back from the failure position. Index 0 is never examined, so a pass
                    // that reaches it rethrows the original exception.
                    for (; pos > 0; --pos)
                    {
                        if (text[pos] == '\n' || text[pos] == '\r')
                        {
                            if (needComma)
                                text = text.Insert(pos, ",");
                            else
                                text = text.Remove(pos, 1);
                            break;
                        }
                    }
                    if (pos == 0)
                        throw;
                    // Parses again with the edited text.
                    continue;
                }

                break;
            }
            return text;
        }
        #endregion
    }
}
