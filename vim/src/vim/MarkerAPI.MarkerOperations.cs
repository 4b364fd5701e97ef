/*
 * Handles a project's markers in memory and in the cache. OpenProject has to run first: it fills
 * markersMap, markersList and tagsList from the cache, and most other methods return at once while
 * projectReference is null. The editing methods also return while the project is read-only. Each
 * change updates these collections, queues an SMarkerOperation through beginOperation and may call
 * listeners. Each listener call is wrapped in try/catch, so a throwing handler is only logged and
 * the operation still goes on. BCF export and import turn the positions of cameras, lines and
 * planes between the project's units and the file's, in opposite directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using ralveto;

namespace vim
{
    // The public marker operations of MarkerAPI: open a project's markers, add, change, delete, read, comment, tag,
    // and fetch attachments and comments. Every change is queued in the cache (beginOperation); cloud projects upload
    // the queue and get the result in endOperation.
    public partial class MarkerAPI
    {
        /// <summary>Markers are kept in the project's local coordinates (see PointToLocal) instead of world ones.</summary>
        public static bool IsLocalCoordSystem { get; set; }

        public Cache getCache()
        {
            return cache;
        }

        /// <summary>
        /// SyncComments and RequestAttachment call web without checking it for null, so it has to
        /// be set before they are used.
        /// </summary>
        public void SetWebAPI(Web web)
        {
            this.web = web;
        }

        public Web GetWebAPI()
        {
            return web;
        }

        /// <summary>A project's markers are open.</summary>
        public bool IsEnable()
        {
            // OpenProject sets projectReference only after the cache has opened without an
            // exception.
            return projectReference != null;
        }

        /// <summary>The current user may do op on mr (on the project when mr is null).</summary>
        public bool IsEnable(Marker mr, Marker.OP op)
        {
            // A marker the cache doesn't hold yet is checked through an SMarker built from it. A
            // null mr leaves sm null, which asks about the project as a whole.
            SMarker sm = null;
            if (mr != null)
                sm = cache.Get(mr.GUID) ?? mr.create(false);
            return cache.IsEnable(sm, op);
        }

        /// <summary>
        /// Opens the markers of a project from the cache: a local project with an archive keeps them in it, others in the
        /// markers cache folder. Any open project is closed first.
        /// </summary>
        public ResultInfo OpenProject(ProjectReference projectReference, Project project, bool keepProjectPtr, bool enable_events, bool read_only)
        {
            // Returns before CloseProject, so a null argument leaves the project that is already
            // open untouched.
            if (projectReference == null)
                return new ResultInfo(Result.WrongParameters, "projectReference == null", null);
            CloseProject();
            this.enable_events = enable_events;
            this.read_only = read_only;
            try
            {
                // Only a local project with a zipManager reads from its archive. A cloud project
                // uses the cache folder even when an archive is given.
                if (!projectReference.IsCloudProject() && project != null && project.zipManager != null)
                    cache.OpenProjectZIP(projectReference, project, keepProjectPtr);
                else
                    cache.OpenProject(projectReference);
            }
            catch (Exception ex)
            {
                Log.Write("ERROR at MarkerAPI.OpenProject : {0}", ex.ToString());
                // On failure the cache is closed again, and the method returns before
                // projectReference, project and team are set.
                cache.CloseProject();
                return new ResultInfo(Result.IOError, ex.Message, ex);
            }
            this.projectReference = projectReference;
            // The project object is kept only when keepProjectPtr is set; otherwise the field is
            // null even when a project was passed.
            this.project = keepProjectPtr ? project : null;
            team = cache.teamLoad();
            team_changed = false;

            // Computed once for the whole loop, because the answer is the same for every marker.
            bool public_allow = IsEnable(null, Marker.OP.ViewPublicIssue);
            foreach (SMarker sm in cache.All())
            {
                var mr = new Marker(sm, false, true, true, false);
                // A marker the user may not see is left out of both markersMap and markersList.
                // Later lookups by guid in these collections don't find it.
                if (!mr.isAvailable(public_allow))
                    continue;
                // A marker still counts as posted when the cache holds no logged change for it. A
                // marker with a pending change starts as not posted.
                mr.isPosted = !cache.existLogMarkerChange(mr.GUID);
                markersMap[mr.GUID] = mr;
                markersList.Add(mr);
                addTags(mr.Tags);
                addClash(mr);
            }
            // Project-level tags from the cache come after the markers' own tags. addTags drops
            // duplicates, so this order only decides the order of the list.
            addTags(cache.Tags());

            // Listeners hear about the load only after every visible marker is in the collections.
            // A failing handler doesn't stop the open.
            if (enable_events && OnProjectAfterLoad != null)
            {
                try { OnProjectAfterLoad(); }
                catch (Exception ex) { Log.Write("{0}", ex.ToString()); }
            }
            background_open_project();
            updateMarkersUnreadedComments();
            // The team and permission refresh is done for cloud projects only.
            if (projectReference.IsCloudProject())
                TeamAndPermissionUpdate();
            return ResultInfo.Ok;
        }

        /// <summary>Adds tags to the project's list; true when one of them is new.</summary>
        private bool addTags(List<string> tags)
        {
            if (tags == null)
                return false;
            // Example: tagsList holds "a" and tags is {"a", "b", ""}. Only "b" is added, and the
            // result is true. Empty strings are skipped, and so are tags already present.
            bool added = false;
            foreach (var tag in tags)
            {
                if (!string.IsNullOrEmpty(tag) && !tagsList.Contains(tag))
                {
                    tagsList.Add(tag);
                    added = true;
                }
            }
            return added;
        }

        public void AddTags(List<string> tags)
        {
            if (projectReference == null || read_only || tags == null)
                return;
            // The result of addTags decides only whether listeners are told. The operation is
            // queued even when every tag was already known.
            if (addTags(tags) && enable_events && OnTagsChanged != null)
            {
                try { OnTagsChanged(); }
                catch (Exception ex) { Log.Write("{0}", ex.ToString()); }
            }
            // The list is copied, so a caller changing its list later doesn't alter the queued
            // operation.
            beginOperation(new SMarkerOperation { projectReference = projectReference, code = SMarkerOperation.Code.AddTags, tags = new List<string>(tags) });
        }

        /// <summary>Adds a new marker, with its snapshot and comments, to the open project.</summary>
        public void Add(Marker mr, SMarkerOperation.Src src = SMarkerOperation.Src.Regular)
        {
            if (projectReference == null || read_only || mr == null)
                return;
            // Only a Regular source is checked for the CreateMarker right. Imports and other
            // sources skip that check.
            if (src == SMarkerOperation.Src.Regular && !IsEnable(null, Marker.OP.CreateMarker))
                return;
            add(mr, src);
        }

        private void add(Marker mr, SMarkerOperation.Src src)
        {
            // A guid that is already loaded is ignored silently: no tags are added, no clash is
            // registered and no operation is queued.
            if (markersMap.ContainsKey(mr.GUID))
                return;
            // A new marker counts as not posted until its queued Add operation is done.
            mr.isPosted = false;
            markersMap.Add(mr.GUID, mr);
            markersList.Add(mr);
            if (addTags(mr.Tags) && enable_events && OnTagsChanged != null)
            {
                try { OnTagsChanged(); }
                catch (Exception ex) { Log.Write("{0}", ex.ToString()); }
            }
            addClash(mr);
            beginOperation(new SMarkerOperation { projectReference = projectReference, code = SMarkerOperation.Code.Add, in_marker = mr.create(true), src = src });
        }

        /// <summary>
        /// Writes the edits of a loaded marker into the cache. Fields the user may not change are set back to the cached
        /// values. With addDiffComment the changes are also kept as a comment of the marker.
        /// </summary>
        public void Change(Marker mr, bool addDiffComment, SMarkerOperation.Src src = SMarkerOperation.Src.Regular, bool keepDisabled = false)
        {
            if (projectReference == null || read_only || mr == null)
                return;
            // Only markers the cache already holds can be changed. An unknown marker is ignored,
            // and listeners are not told.
            SMarker sm = cache.Get(mr.GUID);
            if (sm == null)
                return;
            // The Differences comment is built before mr.diff, so the diff can fill its
            // prev_marker and new_marker. Its time uses the server clock: with LocalClockOffset =
            // -2.5, a local UTC time of 12:00:10 becomes 12:00:07.5.
            var diff = new SMarker.Comment {
                type = SMarker.Comment.CommentType.Differences,
                GUID = Guid.NewGuid(),
                author = UserInfo.CurrentUserEMail,
                created = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset),
                prev_marker = new SMarker.Diff(),
                new_marker = new SMarker.Diff(),
            };
            diff.update_guid();
            Marker.Field disabled = Marker.Field.None;
            // disabled collects the fields that were set back. A null d means nothing is left to
            // write.
            SMarker d = mr.diff(cache, sm, diff, ref disabled);
            // Listeners hear of fields that were set back even when nothing else changed and the
            // method returns next. keepDisabled suppresses this event.
            if (disabled != Marker.Field.None && !keepDisabled && enable_events && OnMarkerChanged != null)
            {
                try { OnMarkerChanged(mr, disabled); }
                catch (Exception ex) { Log.Write("{0}", ex.ToString()); }
            }
            if (d == null)
                return;
            mr.isPosted = false;
            if (addTags(mr.Tags) && enable_events && OnTagsChanged != null)
            {
                try { OnTagsChanged(); }
                catch (Exception ex) { Log.Write("{0}", ex.ToString()); }
            }
            // The clash entry is removed and added again, so it reflects the changed values.
            delClash(mr, false);
            addClash(mr);
            beginOperation(new SMarkerOperation { projectReference = projectReference, code = SMarkerOperation.Code.Change, in_marker = d, src = src });
            // The difference comment goes through AddComments. With a Regular source it therefore
            // also needs the CreateComment right; without that right the change is kept but the
            // comment is not.
            if (addDiffComment && diff.differences != 0)
                AddComments(mr, new List<Marker.Comment> { Marker.Comment.create(diff) }, src);
        }

        public void Delete(Marker mr, SMarkerOperation.Src src = SMarkerOperation.Src.Regular)
        {
            if (projectReference == null || read_only || mr == null)
                return;
            // Unlike Add, the right is checked against this marker, not against the project.
            if (src == SMarkerOperation.Src.Regular && !IsEnable(mr, Marker.OP.DeleteMarker))
                return;
            // The marker leaves the in-memory collections at once. The queued Delete carries a
            // cache form of it built from mr.
            markersMap.Remove(mr.GUID);
            markersList.Remove(mr);
            delClash(mr, true);
            beginOperation(new SMarkerOperation { projectReference = projectReference, code = SMarkerOperation.Code.Delete, in_marker = mr.create(false), src = src });
            // Counted again because the removed marker may have been one of those with unread
            // comments.
            updateMarkersUnreadedComments();
        }

        /// <summary>The current user has seen the marker.</summary>
        public void Readed(Marker mr)
        {
            // Unlike the editing methods, this doesn't check read_only. A marker that is already
            // read queues nothing, so repeated calls add no operations.
            if (projectReference == null || mr == null || !mr.Unread)
                return;
            mr.Unread = false;
            beginOperation(new SMarkerOperation { projectReference = projectReference, code = SMarkerOperation.Code.Readed, in_marker = mr.create(false) });
        }

        /// <summary>The current user has read the marker's comments.</summary>
        public void ReadedComments(Marker mr)
        {
            // Returns when the count is already zero, so no duplicate operation is queued.
            if (projectReference == null || mr == null || mr.UnreadComments == 0)
                return;
            mr.UnreadComments = 0;
            beginOperation(new SMarkerOperation { projectReference = projectReference, code = SMarkerOperation.Code.ReadedComments, in_marker = mr.create(false) });
            updateMarkersUnreadedComments();
        }

        public void AddComments(Marker mr, List<Marker.Comment> comments, SMarkerOperation.Src src = SMarkerOperation.Src.Regular)
        {
            // Only a Regular source is checked for the right to comment. Listeners are always
            // told, and comments without a time get the server's current time.
            addComments(mr, comments, src == SMarkerOperation.Src.Regular, true, src, false);
        }

        /// <summary>
        /// Adds comments to a marker: checkEnable asks for the right to comment, fireEvents tells the listeners,
        /// keepCreated keeps the times the comments bring (an import) instead of the server's.
        /// </summary>
        private void addComments(Marker mr, List<Marker.Comment> comments, bool checkEnable, bool fireEvents, SMarkerOperation.Src src, bool keepCreated)
        {
            if (projectReference == null || read_only || mr == null || comments == null || comments.Count == 0)
                return;
            if (checkEnable && !IsEnable(mr, Marker.OP.CreateComment))
                return;
            // Two forms are built: scomments in the cache's form for the operation, and the Marker
            // comments for the listeners.
            var scomments = new List<SMarker.Comment>(comments.Count);
            foreach (var c in comments)
            {
                var sc = c.create();
                // Only comments that have no time (DateTime.MinValue) get the current server time.
                // A time the comment already has is kept either way.
                if (!keepCreated && sc.created == DateTime.MinValue)
                    sc.created = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset);
                // For an attachment the original and small data are carried on the cache comment,
                // so the queued operation holds the file contents.
                var a = c as Marker.BaseAttachmentComment;
                if (a != null)
                {
                    sc.data_original = a.Data_original;
                    sc.data_small = a.Data_small;
                }
                scomments.Add(sc);
            }
            // added is a separate copy of comments, so the caller later changing its own list
            // doesn't change the queued operation or what the listeners got.
            var added = new List<Marker.Comment>(comments.Count);
            mr.addComments(comments);
            foreach (var c in comments)
                added.Add(c);
            beginOperation(new SMarkerOperation { projectReference = projectReference, code = SMarkerOperation.Code.AddComments, in_marker = mr.create(false), in_comments = scomments, comments = added, src = src });
            if (fireEvents && enable_events && OnMarkerAddedComments != null)
            {
                try { OnMarkerAddedComments(mr, added); }
                catch (Exception ex) { Log.Write("{0}", ex.ToString()); }
            }
        }

        /// <summary>Sets the creation time of new comments to the server's clock.</summary>
        public void UpdateCreatedTime(List<Marker.Comment> comments)
        {
            if (comments == null)
                return;
            // One time is taken for all the comments, so they share the same creation time.
            var now = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset);
            foreach (var c in comments)
                c.SetCreated(now);
        }

        /// <summary>Fetches the marker's comments that are not loaded yet; answer gets progress 100 at the end.</summary>
        public void SyncComments(Marker mr, Action<ResultInfo, int, Marker> answer)
        {
            // answer always gets progress 100, on errors and on the cases where nothing is fetched
            // as well.
            if (projectReference == null || mr == null)
            {
                if (answer != null) answer(new ResultInfo(Result.UnexpectedError), 100, mr);
                return;
            }
            SMarker sm = cache.Get(mr.GUID);
            // Local projects, markers missing from the cache, and a disabled web marker service
            // all answer Ok without any request.
            if (sm == null || !projectReference.IsCloudProject() || !web.MarkerWebOperationEnabled())
            {
                if (answer != null) answer(ResultInfo.Ok, 100, mr);
                return;
            }
            // from_last_order_comments limits the request to comments after the point reached by
            // the last successful fetch.
            var op = new SMarkerOperation {
                projectReference = projectReference,
                code = SMarkerOperation.Code.GetComments,
                in_marker = sm,
                from_last_order_comments = mr.LastRequestOrderComments,
            };
            mr.IsExecSyncComments = true;
            web.MarkerOperationExec(op, (res, o) => {
                // Cleared first, whatever the result, so the marker never stays marked as syncing
                // after the request returns.
                mr.IsExecSyncComments = false;
                // If another project was opened while the request ran, the result is dropped and
                // answer is not called.
                if (!object.Equals(projectReference, o.projectReference))
                    return;
                cache.OperationComplete(res, o);
                if (res.IsOk)
                {
                    if (o.out_marker != null)
                        mr.from(o.out_marker, true, false, false, false);
                    // The point of the next request moves forward only on success, so a failed
                    // fetch starts again from the same point.
                    mr.LastRequestOrderComments = mr.LastOrderComments;
                    if (o.out_comments != null && o.out_comments.Count > 0)
                    {
                        // Comments that come from the server are marked posted as soon as they are
                        // inserted.
                        var cmnts = mr.insertComments(o.out_comments);
                        foreach (var c in cmnts)
                            c.isPosted = true;
                        if (enable_events && OnMarkerAddedComments != null)
                        {
                            try { OnMarkerAddedComments(mr, cmnts); }
                            catch (Exception ex) { Log.Write("{0}", ex.ToString()); }
                        }
                    }
                }
                if (answer != null)
                {
                    try { answer(res, 100, mr); }
                    catch (Exception ex) { Log.Write("{0}", ex.ToString()); }
                }
            });
        }

        /// <summary>
        /// Gets the file of an attachment comment (small: its preview): from the cache when there (unless force_request),
        /// else downloaded into it. Callers asking while a download runs wait for it. answerInMainThread hands the answer to
        /// the main thread. force_check_attachment_max_size refuses an attachment larger than the web's upload limit.
        /// </summary>
        public void RequestAttachment(Marker marker, Marker.BaseAttachmentComment attachment, bool small = false, Action<ResultInfo, string> completeFunc = null, bool answerInMainThread = false, ProgressAsyncInterface progress = null, bool force_request = false, bool force_check_attachment_max_size = false)
        {
            // reply is the callback that gets stored and called. With answerInMainThread it posts
            // completeFunc to the main-thread queue instead of calling it directly.
            Action<ResultInfo, string> reply = completeFunc;
            if (completeFunc != null && answerInMainThread)
                reply = (r, p) => MainThreadActions.Add(() => completeFunc(r, p));
            SMarker sm = projectReference == null || marker == null ? null : cache.Get(marker.GUID);
            // The attachment is found by guid among the cached marker's comments. A missing
            // project, marker or comment answers UnexpectedError.
            SMarker.Comment sc = sm == null || attachment == null || sm.comments == null ? null : sm.comments.Find(c => c.GUID == attachment.GUID);
            if (sc == null)
            {
                if (reply != null)
                    reply(new ResultInfo(Result.UnexpectedError), null);
                return;
            }
            // The size limit is checked only when force_check_attachment_max_size is set.
            if (force_check_attachment_max_size && attachment.Size > web.MAX_UPLOAD_SIZE())
            {
                if (reply != null)
                    reply(new ResultInfo(Result.RequestEntityTooLarge), null);
                return;
            }
            string full_path;
            // The cached file is returned only when no download of the same kind is running for
            // this comment. Otherwise the caller waits for the running download below.
            if (cache.GetAttachmentFile(sm, sc, small, out full_path) && !force_request && (small ? sc.requestsSmall : sc.requestsOriginal) == null)
            {
                if (reply != null)
                    reply(ResultInfo.Ok, full_path);
                return;
            }
            var requests = small ? sc.requestsSmall : sc.requestsOriginal;
            // A download is already running: this caller joins its waiting list. A null reply is
            // stored as well and skipped later.
            if (requests != null)
            {
                requests.Add(reply);
                return;
            }
            // The waiting list is stored on the comment before the download starts, so callers
            // arriving meanwhile join it rather than starting a second download.
            requests = new List<Action<ResultInfo, string>> { reply };
            if (small) sc.requestsSmall = requests;
            else sc.requestsOriginal = requests;
            web.Request_DownloadFile(small ? sc.links.small : sc.links.original, full_path, res => {
                // The list is cleared before the answers go out, so a request made from inside an
                // answer starts a fresh check. Every waiting caller gets the same result and path,
                // failures included.
                if (small) sc.requestsSmall = null;
                else sc.requestsOriginal = null;
                foreach (var req in requests)
                {
                    if (req == null)
                        continue;
                    try { req(res, full_path); }
                    catch (Exception ex) { Log.Write("{0}", ex.ToString()); }
                }
            }, progress);
        }

        /// <summary>Counts the markers with unread comments and tells the listeners when the count changed.</summary>
        private void updateMarkersUnreadedComments()
        {
            int n = 0;
            // Only the loaded markers are counted, which leaves out those hidden at open.
            foreach (var m in markersList)
                if (m.UnreadComments > 0)
                    n++;
            postMarkersUnreadedComments(n);
        }

        private void postMarkersUnreadedComments(int n)
        {
            // Listeners are told only when the count differs from the last one they got.
            if (markersUnreadedComments == n)
                return;
            markersUnreadedComments = n;
            if (enable_events && OnMarkersUnreadedComments != null)
            {
                try { OnMarkersUnreadedComments(n); }
                catch (Exception ex) { Log.Write("{0}", ex.ToString()); }
            }
        }

        /// <summary>
        /// One BCF topic folder per marker (named by its guid): markup.bcf with the title and text comments,
        /// viewpoint.bcfv with the camera in world meters, the lines and the section planes, and snapshot.png.
        /// </summary>
        protected internal void ExportToBCF(List<Marker> markers, bcf.BCFFile f)
        {
            // Any folders f held before are replaced.
            f.folders = new List<bcf.Folder>();
            foreach (var m in markers)
            {
                string guid = m.GUID.ToString();
                var folder = new bcf.Folder { Name = guid };
                folder.markup = new bcf.Markup {
                    Header = new bcf.HeaderFile[0],
                    Topic = new bcf.Topic { Guid = guid, Title = m.Title },
                };
                // Only text comments are exported. Each carries the marker's current status, not
                // the status at the time of the comment.
                var comments = new List<bcf.Comment>();
                if (m.Comments != null)
                {
                    foreach (var c in m.Comments)
                    {
                        var tc = c as Marker.TextComment;
                        if (tc == null)
                            continue;
                        comments.Add(new bcf.Comment {
                            Guid = c.GUID.ToString(), Date = c.Created, Author = c.Author ?? c.Reporter, Text = tc.Text,
                            Status = bcfStatus[(int)m.Status], VerbalStatus = bcfStatus[(int)m.Status], Topic = new bcf.TopicRef { Guid = guid },
                        });
                    }
                }
                folder.markup.Comment = comments.ToArray();

                // Every export gets a new viewpoint guid.
                var vi = new bcf.VisualizationInfo { Guid = Guid.NewGuid().ToString() };
                if (m.Camera != null)
                {
                    var pos = m.Camera.Position.createVector3();
                    var fwd = m.Camera.Forward.createVector3();
                    var up = m.Camera.Up.createVector3();
                    // The false argument picks this direction of the conversion; ImportFromBCF
                    // calls it with true for the reverse step.
                    convertToWorld(ref pos, ref fwd, ref up, false);
                    // Positions and the orthogonal scale go through Foot2M. Direction vectors are
                    // written as they are, because they carry no length.
                    var point = new bcf.Point { X = Foot2M(pos.x), Y = Foot2M(pos.y), Z = Foot2M(pos.z) };
                    var dir = new bcf.Direction { X = fwd.x, Y = fwd.y, Z = fwd.z };
                    var upv = new bcf.Direction { X = up.x, Y = up.y, Z = up.z };
                    if (m.Camera.Type == Marker.CameraTransform.CameraType.Orthogonal)
                        vi.OrthogonalCamera = new bcf.OrthogonalCamera { CameraViewPoint = point, CameraDirection = dir, CameraUpVector = upv, ViewToWorldScale = Foot2M(m.Camera.ViewToWorldScale) };
                    else
                        vi.PerspectiveCamera = new bcf.PerspectiveCamera { CameraViewPoint = point, CameraDirection = dir, CameraUpVector = upv, FieldOfView = m.Camera.Fov };
                }
                if (m.Lines != null && m.Lines.Count > 0)
                {
                    vi.Lines = m.Lines.ConvertAll(l => new bcf.Line {
                        StartPoint = new bcf.Point { X = Foot2M(l.Start.x), Y = Foot2M(l.Start.y), Z = Foot2M(l.Start.z) },
                        EndPoint = new bcf.Point { X = Foot2M(l.End.x), Y = Foot2M(l.End.y), Z = Foot2M(l.End.z) },
                    }).ToArray();
                }
                if (m.Sectioncuts != null && m.Sectioncuts.Count > 0)
                {
                    // The plane's location is the point normal * dist. Example: normal (0,0,1) and
                    // dist 10 give the location (0,0,10) before Foot2M.
                    vi.ClippingPlanes = m.Sectioncuts.ConvertAll(p => new bcf.ClippingPlane {
                        Location = new bcf.Point { X = Foot2M(p.normal.x * p.dist), Y = Foot2M(p.normal.y * p.dist), Z = Foot2M(p.normal.z * p.dist) },
                        Direction = new bcf.Direction { X = p.normal.x, Y = p.normal.y, Z = p.normal.z },
                    }).ToArray();
                }
                folder.viewpoint = vi;

                var vp = new bcf.ViewPoint { Guid = vi.Guid, Viewpoint = "viewpoint.bcfv" };
                // The stream is disposed after its copy. The copy is rewound so that writing the
                // file reads it from the start.
                Stream snap = snapshotStream(m);
                if (snap != null)
                {
                    using (snap)
                    {
                        folder.snapshot = new bcf.SnapShot { stream = new MindTouch.IO.ChunkedMemoryStream() };
                        snap.CopyTo(folder.snapshot.stream);
                        folder.snapshot.stream.Position = 0;
                    }
                    vp.Snapshot = "snapshot.png";
                }
                folder.markup.Viewpoints = new[] { vp };
                f.folders.Add(folder);
            }
        }

        // status names written to BCF comments: the StatusEnum names by value (its clash aliases share those values)
        static readonly string[] bcfStatus = { "Open", "InProgress", "Solved", "Closed" };

        /// <summary>The marker's snapshot picture: from the cache, else the stream it was made with (read from its start).</summary>
        private Stream snapshotStream(Marker m)
        {
            // A marker without a snapshot exports none. The caller owns the returned stream and
            // has to dispose it.
            if (m.snapshot == null)
                return null;
            SMarker sm = cache.Get(m.GUID);
            string path;
            // The cached file is preferred over the marker's in-memory data.
            if (sm != null && sm.snapshot != null && cache.GetSnapshotFile(sm, false, out path) && File.Exists(path))
                return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var data = m.snapshot.Data_original;
            if (data == null || !data.CanRead)
                return null;
            // A stream that can't seek is copied from its current position.
            if (data.CanSeek)
                data.Position = 0;
            // A copy is returned, so disposing it doesn't close the marker's own stream.
            var copy = new MemoryStream();
            data.CopyTo(copy);
            copy.Position = 0;
            return copy;
        }

        /// <summary>
        /// Adds a marker for every topic of a BCF file: title, status (of its comments), text comments, camera (converted
        /// from world meters), lines, section planes and snapshot. With replace, a marker with the topic's guid that is already loaded is changed instead.
        /// </summary>
        public bool ImportFromBCF(string path, bool replace)
        {
            if (projectReference == null || read_only)
                return false;
            var f = new bcf.BCFFile();
            // Only a file that fails to load returns false. After this point the method returns
            // true even when topics are skipped.
            if (!f.Load(path))
                return false;
            foreach (var folder in f.folders)
            {
                if (folder.markup == null || folder.markup.Topic == null)
                    continue;
                Guid guid;
                // A topic guid that can't be parsed gets a new guid instead of failing the import.
                if (!Guid.TryParse(folder.markup.Topic.Guid, out guid))
                    guid = Guid.NewGuid();
                // Without replace, a topic whose guid is already loaded is given a new guid, so
                // both markers are kept.
                if (!replace && markersMap.ContainsKey(guid))
                    guid = Guid.NewGuid();

                Marker.CameraTransform camera = null;
                var vi = folder.viewpoint;
                if (vi != null && (vi.PerspectiveCamera != null || vi.OrthogonalCamera != null))
                {
                    // When a viewpoint has both cameras, the perspective one is used.
                    bcf.Point p = vi.PerspectiveCamera != null ? vi.PerspectiveCamera.CameraViewPoint : vi.OrthogonalCamera.CameraViewPoint;
                    bcf.Direction d = vi.PerspectiveCamera != null ? vi.PerspectiveCamera.CameraDirection : vi.OrthogonalCamera.CameraDirection;
                    bcf.Direction u = vi.PerspectiveCamera != null ? vi.PerspectiveCamera.CameraUpVector : vi.OrthogonalCamera.CameraUpVector;
                    // The reverse of the export: positions go through M2Foot, and directions are
                    // taken as they are.
                    var pos = new SMarker.Vector3 { x = M2Foot((float)p.X), y = M2Foot((float)p.Y), z = M2Foot((float)p.Z) };
                    var fwd = new SMarker.Vector3 { x = (float)d.X, y = (float)d.Y, z = (float)d.Z };
                    var up = new SMarker.Vector3 { x = (float)u.X, y = (float)u.Y, z = (float)u.Z };
                    convertToWorld(ref pos, ref fwd, ref up, true);
                    if (vi.PerspectiveCamera != null)
                        camera = new Marker.CameraTransform(new Marker.Vector3(pos), new Marker.Vector3(fwd), new Marker.Vector3(up), (float)vi.PerspectiveCamera.FieldOfView);
                    else
                        camera = new Marker.CameraTransform(Marker.CameraTransform.CameraType.Orthogonal, new Marker.Vector3(pos), new Marker.Vector3(fwd), new Marker.Vector3(up), 0, M2Foot((float)vi.OrthogonalCamera.ViewToWorldScale));
                }
                Marker.Snapshot snapshot = null;
                if (folder.snapshot != null && folder.snapshot.stream != null)
                    snapshot = new Marker.Snapshot("snapshot.png", folder.snapshot.stream, null);

                Func<bcf.Point, Marker.Vector3> toFoot = p => new Marker.Vector3 { x = M2Foot((float)p.X), y = M2Foot((float)p.Y), z = M2Foot((float)p.Z) };
                // Each plane's distance is the dot product of its location and direction, through
                // M2Foot. Example: location (0,0,10) and direction (0,0,1) give M2Foot(10), which
                // reverses the export's normal * dist.
                List<Marker.Plane> planes = vi == null || vi.ClippingPlanes == null ? null : vi.ClippingPlanes.Select(p => new Marker.Plane(
                    new Marker.Vector3 { x = (float)p.Direction.X, y = (float)p.Direction.Y, z = (float)p.Direction.Z },
                    M2Foot((float)(p.Location.X * p.Direction.X + p.Location.Y * p.Direction.Y + p.Location.Z * p.Direction.Z)))).ToList();
                // Imported markers are authored by the current user, not by the file's authors.
                var mr = new Marker(guid, UserInfo.CurrentUserEMail, camera, snapshot, null, planes);
                mr.Title = folder.markup.Topic.Title;
                if (vi != null && vi.Lines != null)
                    mr.Lines = vi.Lines.Select(l => new Marker.Line(0, toFoot(l.StartPoint), toFoot(l.EndPoint))).ToList();
                Marker.StatusEnum status;
                // Each comment with a status name that parses overrides the status, so the last
                // one wins: "Open" followed by "Closed" gives Closed. VerbalStatus is preferred
                // when it is not null, and names that don't parse are ignored.
                foreach (var c in folder.markup.Comment ?? new bcf.Comment[0])
                    if (Enum.TryParse(c.VerbalStatus ?? c.Status, out status))
                        mr.Status = status;
                Marker loaded;
                // The loaded marker is deleted first because add ignores a guid that is already
                // loaded. The Import source skips the DeleteMarker check.
                if (replace && markersMap.TryGetValue(guid, out loaded))
                    Delete(loaded, SMarkerOperation.Src.Import);
                // The Import source skips the CreateMarker check. The open-project and read-only
                // checks were already passed above.
                Add(mr, SMarkerOperation.Src.Import);
                if (folder.markup.Comment != null && folder.markup.Comment.Length > 0)
                {
                    var comments = new List<Marker.Comment>();
                    foreach (var c in folder.markup.Comment)
                        if (!string.IsNullOrEmpty(c.Text))
                            comments.Add(new Marker.TextComment(c.Author, c.Text));
                    // Comments are added without the comment right check. Because keepCreated is
                    // true, a comment without a time is not stamped with the current time, and the
                    // BCF date is not carried over.
                    addComments(mr, comments, false, true, SMarkerOperation.Src.Import, true);
                }
            }
            return true;
        }
    }
}
