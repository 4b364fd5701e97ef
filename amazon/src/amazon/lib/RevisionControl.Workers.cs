/*
 * Runs background jobs one at a time from a single queue that something outside must pump by
 * calling WorkersQueue.update, and runs posted callbacks, timed callbacks and tickers on the
 * thread that pumps it. Worker wraps a Work object so that its start, update, cancel and end calls
 * log exceptions instead of throwing them. WorkersQueue moves each Worker from Queue to Busy and
 * then to Ready or Canceled. MainThreadActionsQueue routes the static MainThreadActions hooks into
 * the queue's locked lists. The remaining private classes carry the arguments and results of
 * single server operations, such as listing projects, paging revisions, getting a ticket, sending
 * stats, detaching from the cloud and updating a local copy, and each Run-style method returns a
 * ResultInfo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using vim;
using ralveto;
using LitJson;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        /// <summary>
        /// Keys that a GetLocalizedTextFunc turns into text. The members take implicit values from
        /// zero in declaration order, so inserting one shifts the numbers of every member after it.
        /// </summary>
        public enum LocalizedId
        {
            TeamInviteInvited,
            TeamInviteTeamSize,
            TeamInviteAdded,
            TeamInviteGuest1,
            TeamInviteGuest2,
            TeamInviteLicenseOverflow,
            TeamInviteLinkToManage,
        };
        public delegate string GetLocalizedTextFunc(LocalizedId id);

        public delegate bool MessageBoxRequest(string message, string title);
        public delegate int MessageBoxRequest3(string message);
        /// <summary>
        /// Has the same shape as NameMaker.AppendNames, so that method can be bound to it.
        /// </summary>
        internal delegate void NameMakerDelegate(List<string> list, string sAnnot);

        public partial class Worker
        {
            /// <summary>
            /// WorkersQueue sets these states. BeginWork sets Queue, a successful start sets Busy,
            /// and Ready follows when start or update returns false. Cancel sets Canceled, and
            /// Cancel leaves None, Ready and Canceled workers untouched.
            /// </summary>
            public enum State { None, Queue, Busy, Ready, Canceled }
            /// <summary>
            /// The object handed to BeginWork. Only Worker itself can assign it.
            /// </summary>
            public object data { get; private set; }
            /// <summary>
            /// Returns the verdict of work.start(). An exception is logged and treated as false, so
            /// WorkersQueue.update marks the worker Ready and ends it without ever making it
            /// current.
            /// </summary>
            protected internal bool start()
            {
                try
                {
                    return work.start();
                }
                catch (Exception q)
                {
                    Log.Write("Work.start exception: {0}",q.ToString());
                    return false;
                }
            }
            /// <summary>
            /// The out value from work.update is copied into progress. True keeps the worker
            /// current. False, or a logged exception, makes WorkersQueue finish the worker as
            /// Ready. After an exception, progress keeps its previous value.
            /// </summary>
            protected internal bool update()
            {
                try
                {
                    float process;
                    bool res = work.update(out process);
                    progress = process;
                    return res;
                }
                catch (Exception q)
                {
                    Log.Write("Work.update exception: {0}", q.ToString());
                    return false;
                }
            }
            /// <summary>
            /// WorkersQueue.Cancel calls this before it sets the state to Canceled. An exception
            /// from work.cancel is only logged, so the following end() still runs.
            /// </summary>
            protected internal void doCancel()
            {
                try
                {
                    work.cancel();
                }
                catch (Exception q)
                {
                    Log.Write("Work.cancel exception: {0}", q.ToString());
                }
            }
            /// <summary>
            /// Passes requestCancel to work.end and then raises OnEnded with this worker. Both
            /// calls share one try block, so if work.end throws, OnEnded is skipped and the
            /// exception is only logged.
            /// </summary>
            protected internal void end()
            {
                try
                {
                    work.end(requestCancel);
                    if(this.OnEnded!=null) 
                        this.OnEnded(this);
                }
                catch (Exception q)
                {
                    Log.Write("Work.end exception: {0}", q.ToString());
                }
            }
        }
        /// <summary>
        /// Every member is a no-op default: BeginWork returns null and RemAction and RemTicker
        /// return false. A subclass overrides only the operations it supports.
        /// </summary>
        public abstract class WorkersManager
        {
            protected WorkersManager() { }
            public virtual Worker BeginWork(Work work, object data = null) { return null; }
            public virtual void Cancel(Worker worker) {}
            public virtual void CancelAll() { }
            public virtual void AddWaitCancel(Work work) {}
            public virtual void AddAnswer(Action answer) { }
            public virtual void AddTimeout(double sec, Action timeout) { }
            public virtual bool RemAction(Action action) { return false; }
            public virtual void AddExceptionListener(Action<Exception> listener) { }
            public virtual void AddTicker(Action ticker) { }
            public virtual bool RemTicker(Action ticker) { return false; }
        }
        /// <summary>
        /// Forwards each MainThreadActions hook to the matching method on workersQueue. The actions
        /// are stored there and run later inside WorkersQueue.update.
        /// </summary>
        public class MainThreadActionsQueue : MainThreadActions
        {
            public MainThreadActionsQueue()
            {
                // Registering on construction means a newer instance replaces the one that
                // MainThreadActions.cur held before.
                MainThreadActions.cur = this;
            }
            protected override void add(Action action)
            {
                workersQueue.AddAnswer(action);
            }
            protected override void add(double timeout_sec, Action action)
            {
                workersQueue.AddTimeout(timeout_sec, action);
            }
            protected override bool rem(Action action)
            {
                return workersQueue.RemAction(action);
            }
            protected override void addExceptionListener(System.Action<System.Exception> listener)
            {
                workersQueue.AddExceptionListener(listener);
            }
            protected override void addTicker(System.Action action)
            {
                workersQueue.AddTicker(action);
            }
            protected override bool remTicker(System.Action action)
            {
                return workersQueue.RemTicker(action);
            }
        }
        public class WorkersQueue : WorkersManager
        {
            public WorkersQueue()
            {
                // The instance is created only for its registration side effect in its
                // constructor. The reference is not kept here.
                new MainThreadActionsQueue();
            }
            /// <summary>
            /// Workers waiting to start, in FIFO order. current holds the single worker that update
            /// is pumping.
            /// </summary>
            LinkedList<Worker> queue = new LinkedList<Worker>();
            Worker current = null;
            /// <summary>
            /// Work items polled on each update through endWaitCancel. An item stays in the list as
            /// long as that call returns true.
            /// </summary>
            List<Work> listWaitCanceled = new List<Work>();
            /// <summary>
            /// answers, timeouts and tickers are guarded by locks on themselves. timeouts and
            /// timeouts_time are parallel lists, and entries in both are always added and removed
            /// at the same index.
            /// </summary>
            List<Action> answers = new List<Action>();
            List<Action> timeouts = new List<Action>();
            List<DateTime> timeouts_time = new List<DateTime>();
            /// <summary>
            /// A scratch list reused for each batch in update, so callbacks run after the lock that
            /// collected them is released.
            /// </summary>
            List<Action> exec = new List<Action>();
            List<Action> tickers = new List<Action>();
            /// <summary>
            /// A multicast delegate. Each batch in update that had a failing callback passes it the
            /// last exception of that batch.
            /// </summary>
            Action<Exception> exception_listeners = null;
            
            /// <summary>
            /// This only appends to the queue, and nothing starts until a later update takes the
            /// worker from the front. The override declares no default for data, so a call through
            /// the WorkersManager type picks up the base default of null.
            /// </summary>
            public override Worker BeginWork(Work work,object data)
            {
                Worker worker = new Worker(this, work,data);
                worker.state = Worker.State.Queue;
                queue.AddLast(worker);
                return worker;
            }
            /// <summary>
            /// The loop ends because Cancel on a worker in Queue state removes it from the list,
            /// and BeginWork gives every worker it enqueues that state.
            /// </summary>
            public override void CancelAll()
            {
                if(current!=null)
                {
                    Cancel(current);
                }
                while (queue.Count > 0)
                {
                    Worker w=queue.First.Value;
                    Cancel(w);
                }
            }
            /// <summary>
            /// Only Queue and Busy workers are canceled. A queued worker is unlinked, and a busy
            /// one is released by clearing current so the next update can start another. Then the
            /// Work is told to cancel, the state becomes Canceled and end runs. For any other state
            /// a repeated call does nothing.
            /// </summary>
            public override void Cancel(Worker worker)
            {
                switch (worker.state)
                {
                    case Worker.State.None:
                    default:
                        return;
                    case Worker.State.Queue:
                        queue.Remove(worker);
                        break;
                    case Worker.State.Busy:
                        current = null;
                        break;
                    case Worker.State.Ready:
                        return;
                    case Worker.State.Canceled:
                        return;
                }
                worker.doCancel();
                worker.state = Worker.State.Canceled;
                worker.end();
            }
            public override void AddWaitCancel(Work work)
            {
                listWaitCanceled.Add(work);
            }
            public override void AddAnswer(Action answer)
            {
                lock (answers)
                {
                    answers.Add(answer);
                }
            }
            /// <summary>
            /// The deadline is fixed from local DateTime.Now when the action is added. For example,
            /// sec 2.5 added at 10:00:00 fires on the first update at or after 10:00:02.5.
            /// </summary>
            public override void AddTimeout(double sec, Action timeout)
            {
                lock (timeouts)
                {
                    timeouts.Add(timeout);
                    timeouts_time.Add(DateTime.Now.AddSeconds(sec));
                }
            }
            /// <summary>
            /// Searches pending answers first and then timeouts, removing only the first match. An
            /// action that update has already moved into exec can no longer be removed this way.
            /// </summary>
            public override bool RemAction(Action action)
            {
                lock (answers)
                {
                    bool res = answers.Remove(action);
                    if (res)
                        return res;
                }
                lock (timeouts)
                {
                    int idx = timeouts.IndexOf(action);
                    if (idx >= 0)
                    {
                        timeouts.RemoveAt(idx);
                        timeouts_time.RemoveAt(idx);
                        return true;
                    }
                    return false;
                }
            }
            /// <summary>
            /// Combined into the multicast delegate with +=. Adding the same listener twice makes
            /// it run twice.
            /// </summary>
            public override void AddExceptionListener(Action<Exception> listener)
            {
                exception_listeners += listener;
            }
            public override void AddTicker(Action ticker)
            {
                lock (tickers)
                {
                    tickers.Add(ticker);
                }
            }
            public override bool RemTicker(Action ticker)
            {
                lock (tickers)
                {
                    return tickers.Remove(ticker);
                }
            }
            /// <summary>
            /// An exception counts as false, which drops the work from listWaitCanceled on this
            /// pass.
            /// </summary>
            bool endWaitCancel(Work work)
            {
                try
                {
                    return work.endWaitCancel();
                }
                catch (Exception q)
                {
                    Log.Write("Work.endWaitCancel exception: {0}", q.ToString());
                }
                return false;
            }
            /// <summary>
            /// One pump step, in a fixed order. It advances or finishes the current worker, starts
            /// queued workers until one stays busy, polls the wait-cancel items, runs queued
            /// answers, runs expired timeouts and finally runs every ticker.
            /// </summary>
            public void update()
            {
                if (current != null)
                {
                    // False means the work is done. The worker is detached from current before
                    // end(), so an OnEnded handler that calls BeginWork or Cancel already sees
                    // current as null.
                    bool upd = current.update();
                    if (!upd)
                    {
                        current.state = Worker.State.Ready;
                        Worker end = current;
                        current = null;
                        end.end();
                    }
                }
                // A worker whose start returns false is ended at once as Ready and the loop tries
                // the next one, so several can finish in one call. The loop stops when a worker
                // becomes Busy or the queue is empty.
                while (current == null && queue.Count > 0)
                {
                    Worker next = queue.First.Value;
                    queue.RemoveFirst();
                    if (next.start())
                    {
                        next.state = Worker.State.Busy;
                        current = next;
                    }
                    else
                    {
                        next.state = Worker.State.Ready;
                        next.end();
                    }
                }
                // q and i step back together after a removal, so the item that slid into slot q is
                // still checked. For example, with three items where the first returns false,
                // index 0 is removed, q returns to 0, i drops to 2, and the former second item is
                // checked next.
                for (int i = listWaitCanceled.Count, q = 0; q < i; q++)
                {
                    Work work = listWaitCanceled[q];
                    if(!endWaitCancel(work))
                    {
                        listWaitCanceled.RemoveAt(q);
                        q--;
                        i--;
                    }
                }
                // Swapping under the lock keeps it short. Answers that the callbacks themselves
                // post land in the emptied list and wait for the next update.
                lock (answers)
                {
                    exec.AddRange(answers);
                    answers.Clear();
                }
                if (exec.Count > 0)
                {
                    Exception exception = null;
                    // Every action runs even if an earlier one throws. Only the last exception
                    // reaches the listeners, once per batch, and a listener that throws is
                    // ignored.
                    for (int i = 0; i < exec.Count; i++)
                    {
                        try
                        {
                            exec[i]();
                        }
                        catch (Exception q)
                        {
                            exception = q;
                            Log.Write("{0}", q.ToString());
                        }
                    }
                    exec.Clear();
                    if (exception != null && exception_listeners != null)
                    {
                        try
                        {
                            exception_listeners(exception);
                        }
                        catch { }
                    }
                }
                // Each expired entry moves to exec and is removed from both parallel lists. i--
                // rechecks the slot the following entry shifted into, and DateTime.Now is read
                // again for each entry.
                lock (timeouts)
                {
                    for (int i = 0; i < timeouts.Count; i++)
                    {
                        if (timeouts_time[i] <= DateTime.Now)
                        {
                            exec.Add(timeouts[i]);
                            timeouts.RemoveAt(i);
                            timeouts_time.RemoveAt(i);
                            i--;
                        }
                    }
                }
                // Expired timeouts run with the same per-action catch and last-exception reporting
                // as the answers batch above.
                if (exec.Count > 0)
                {
                    Exception exception = null;
                    for (int i = 0; i < exec.Count; i++)
                    {
                        try
                        {
                            exec[i]();
                        }
                        catch (Exception q)
                        {
                            exception = q;
                            Log.Write("{0}", q.ToString());
                        }
                    }
                    exec.Clear();
                    if (exception != null && exception_listeners != null)
                    {
                        try
                        {
                            exception_listeners(exception);
                        }
                        catch { }
                    }
                }

                // Tickers are copied, not cleared, so each registered ticker runs on every update
                // until RemTicker removes it.
                lock (tickers)
                {
                    exec.AddRange(tickers);
                }
                if (exec.Count > 0)
                {
                    Exception exception = null;
                    for (int i = 0; i < exec.Count; i++)
                    {
                        try
                        {
                            exec[i]();
                        }
                        catch (Exception q)
                        {
                            exception = q;
                            Log.Write("{0}", q.ToString());
                        }
                    }
                    // Clearing here leaves exec empty at the start of the next update.
                    exec.Clear();
                    if (exception != null && exception_listeners != null)
                    {
                        try
                        {
                            exception_listeners(exception);
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Holds the arguments so that PutNew, Put or PutAgain can be called later with no
        /// parameters. Put and PutAgain make the identical PutProject4 call.
        /// </summary>
        private sealed class PutProjectCall
        {
            public BelbevikProject project;
            public string userComments;
            public BelbevikProgressArgs progress;
            public bool checkPermissions;

            public ResultInfo PutNew()
            {
                return RevisionControl.PutNewProject4(project, userComments, progress);
            }

            public ResultInfo Put()
            {
                return RevisionControl.PutProject4(project, userComments, progress, checkPermissions);
            }

            public ResultInfo PutAgain()
            {
                return RevisionControl.PutProject4(project, userComments, progress, checkPermissions);
            }

            /// <summary>
            /// Sends projectRemove with the project's bucketName under PROJECT_ID_TAG, wrapped by
            /// TryWithHandle500 with the label projectRemoveOnCancelCheckin. The response data is
            /// discarded and only ansR is returned.
            /// </summary>
            public ResultInfo RemoveOnCancel()
            {
                return Web.TryWithHandle500(() =>
                {
                    ResultInfo ansR;
                    var result = Web.Request(Web.Methods.projectRemove, out ansR,
                        new[] { Web.PROJECT_ID_TAG, this.project.Params.bucketName });
                    return ansR;
                }, "projectRemoveOnCancelCheckin");
            }
        }

        /// <summary>
        /// A mutable box that NameMaker keeps by reference, so AppendNames reads whatever item was
        /// stored last.
        /// </summary>
        private sealed class ChangesItemHolder
        {
            public KeyValuePair<string, ralveto.difference.Changes> item;
        }

        private sealed class FileTypeHolder
        {
            public ralveto.Project.FileType fileType;
        }

        private sealed class NameMaker
        {
            /// <summary>
            /// Accumulates the short names joined by commas. It starts as null, which string
            /// concatenation treats as empty.
            /// </summary>
            public string names;
            public int nameCount;
            public ChangesItemHolder itemHolder;
            public FileTypeHolder fileTypeHolder;

            /// <summary>
            /// The counter nameCount lives on the instance, so commas continue across successive groups. A
            /// group's annotation is appended only when its list is non-empty.
            /// </summary>
            public void AppendNames(List<string> list, string sAnnot)
            {
                if (list.Count != 0)
                {
                    this.names += sAnnot;
                    foreach (string item in list)
                    {
                        if (this.nameCount > 0)
                        {
                            this.names += ',';
                        }
                        // Each entry is reduced through extractName using the holder's file type,
                        // then shortened against the key of the current changes item.
                        this.names += ralveto.Project.MakeShortName(RevisionControl.extractName(item, this.fileTypeHolder.fileType), this.itemHolder.item.Key);
                        this.nameCount++;
                    }
                }
            }
        }

        /// <summary>
        /// Fetches one page of the project list into lst as ProjectInfo entries. total1 receives
        /// the server's count field, not the number of entries on this page.
        /// </summary>
        private sealed class ListProjectsRequest
        {
            public ICollection<S3Sample.ProjectInfo> lst;
            public BelbevikProgressArgs progress;
            public int page;
            public int commentsAtPage;
            public int total1;
            public bool hideBadProjects;

            public ResultInfo Run()
            {
                // lst is replaced on every Run, so any collection assigned to it beforehand is
                // discarded.
                this.lst = new List<S3Sample.ProjectInfo>();
                var progress = this.progress;
                // Without a caller progress, a new one is created. Otherwise all reporting goes
                // into a child of the caller's progress.
                if (progress == null)
                    this.progress = new BelbevikProgressArgs("ListProjects");
                else
                    this.progress = this.progress.Child(1f, null, 1f);

                this.progress.Increment(0.2f);

                User user;
                // A failed user lookup returns before any list request. A null user is still
                // logged, under a fixed placeholder name.
                var ansR = User.GetUser(out user, false);
                if (ansR.res < Result.Ok)
                    return ansR;
                S3Sample.AccountDB.AddLogEntry(user != null ? user.Name : "anonimous", "listprojects");

                // page and limit are sent as strings taken from the page and commentsAtPage
                // fields.
                var results = Web.Request(
                    Web.Methods.projectGetList, out ansR,
                    new[] { "page", this.page.ToString(), "limit", this.commentsAtPage.ToString() });
                if (ansR.res < Result.Ok)
                {
                    return ansR;
                }

                const string Key_projectNode_revision = "revision";
                const string Key_projectNode_id = "id";
                const string Key_projectNode_title = "title";

                const string Key_fileNode_preview = "preview";
                const string Key_fileNode_smallPreview = "smallPreview";

                this.total1 = results["count"].GetInt();
                this.progress.Increment(0.5f);

                results = results["data"];

                Log.Write("Found projects: {0}, result = {1}", results == null ? -1 : results.Count, ansR);
                if (!results.IsArray)
                {
                    var err = "listProject returns non-array";
                    RevisionControl.ErrorMessage = err;
                    return new ResultInfo(Result.InnerError, err);
                }

                // Spreads the remaining progress evenly over the entries. For example, at 0.7 with
                // 6 entries, each entry adds 0.05. With zero entries the loop does not run.
                var incValue = (1f - this.progress.Value) / results.Count;
                foreach (JsonData result in results)
                {
                    var rev = result[Key_projectNode_revision];
                    var id = result[Key_projectNode_id];
                    var title = result[Key_projectNode_title];
                    // With hideBadProjects, entries lacking a revision or id are skipped.
                    // Otherwise they are kept with revision -1 or a null bucketName.
                    if (this.hideBadProjects && (rev == null || id == null))
                        continue;
                    var pi = new S3Sample.ProjectInfo(null);
                    pi.name = (string)title;
                    pi.revision = -1;
                    // The server's archived and frozen flags map to archived and suspended. A
                    // missing flag leaves the out value that TryGetValue assigns.
                    result.TryGetValue("archived", out pi.archived);
                    result.TryGetValue("frozen", out pi.suspended);
                    JsonData size = null;
                    pi.bucketName = id != null ? id.ToString() : null;
                    var JE = result["accessLevel"];
                    if (JE != null)
                        pi.access = (int)JE;
                    if (rev != null)
                    {
                        // If size is missing, the exception fires before number is read and
                        // revision stays -1. Only KeyNotFoundException is swallowed here.
                        try
                        {
                            size = rev["size"];
                            pi.revision = (int)rev["number"];
                        }
                        catch (KeyNotFoundException)
                        {
                        };
                        string description;
                        RevisionDesc desc;
                        if (rev.TryGetValue("description", out description) &&
                            BelbevikProject.readParamsFromDesc(description, out desc))
                        {
                            // viewerOnly is set when the description parses and its viewer
                            // revision is higher than its vimed revision.
                            pi.viewerOnly = desc.viewerRevision > desc.vimedRevision;
                        }
                    }
                    var owner = result["owner"];
                    if (owner != null)
                        pi.author = (string)owner["fullname"];
                    // An absent or unparsable size yields 0, because TryParse writes 0 on failure.
                    string sizeStr = size != null ? size.ToString() : "0";
                    long.TryParse(sizeStr, out pi.size);

                    pi.date = RevisionControl.getDate(result["updated"]);
                    try
                    {
                        JsonData preview = result[Key_fileNode_preview];
                        // Preview links switch from https: to http: by a plain string replace. Any
                        // exception in this block is ignored, keeping whatever was already
                        // assigned.
                        pi.previewLink = preview != null ? ((string)preview).Replace("https:", "http:") : null;
                        pi.smallPreviewLink = null;
                        preview = result[Key_fileNode_smallPreview];
                        if (preview != null)
                            pi.smallPreviewLink = ((string)preview).Replace("https:", "http:");
                    }
                    catch
                    {
                        //ignore;
                    }
                    try
                    {
                        // A created value that fails to read falls back to the updated date.
                        pi.created = RevisionControl.getDate(result["created"]);
                    }
                    catch
                    {
                        pi.created = pi.date;
                    }
                    bool isLocal;
                    result.TryGetValue("isLocal", out isLocal);
                    if (isLocal)
                    {
                        result.TryGetValue("localPath", out pi.localStorage);
                    }
                    this.lst.Add(pi);
                    this.progress.Increment(incValue);
                }

                // Sets progress to exactly 1, whatever rounding the per-entry increments produced.
                this.progress.SetValue(1f);
                return ansR;
            }
        }

        private sealed class ProgressForwarder
        {
            public ProgressAsyncInterface progressAsync;

            /// <summary>
            /// When ScoreCounter has info, its operation and byte counts are forwarded before the
            /// progress value itself.
            /// </summary>
            public void OnProgress(object obj, BelbevikProgressArgs args)
            {
                var si = ScoreCounter.GetScoreInfo();
                if (si != null) progressAsync.setOperation(
                                        (int)si.operation, si.transferredBytes, si.totalBytes);
                progressAsync.set(args.Value);
            }
        }

        private sealed class AuthTicketRequest
        {
            public string userName;
            public char[] password;
            /// <summary>
            /// Passed by ref, so GetAuthTicket may replace the region. avatar0 is filled through an
            /// out parameter in the same call.
            /// </summary>
            public ServerNode region2;

            public string avatar0;
            public string secret;
            public ITicket ticket;

            public ResultInfo Run()
            {
                ResultInfo ansR;
                ticket = Web.GetAuthTicket(this.userName, this.password, ref this.region2, out ansR, out this.avatar0, this.secret);

                // Any result other than Ok, including Ok_Continue, is returned as is. An Ok result
                // with a null ticket becomes NoTicket.
                if (ansR.res != Result.Ok)
                    return ansR;

                if (ticket == null)
                    return new ResultInfo(Result.NoTicket);

                return ansR;
            }
        }

        private sealed class SendStatsRequest
        {
            public string value;

            public ResultInfo Run()
            {
                // Under the shared session lock, a session is started first if none exists. A
                // failed start is only logged, and the event is still sent.
                lock (amazon.lib.v2.RevisionControl.sessionStartLock)
                {
                    if (string.IsNullOrEmpty(amazon.lib.v2.RevisionControl.SessionId))
                    {
                        var ansR_ = amazon.lib.v2.RevisionControl.StatsSessionStart2(null);
                        if (!ansR_.IsOk)
                            Log.Write("StatsSessionStart2 returned '{0}'", ansR_);
                    }
                }

                JsonData com = null;
                try
                {
                    // Text that does not parse is logged and reported as Ok_Continue rather than
                    // as an error, so that event is dropped.
                    com = JsonMapper.ToObject(this.value);
                }
                catch (LitJson.JsonException q)
                {
                    Log.Write("SendStats : can't parse value : '{0}' [{1}]", this.value, q.Message);
                    return new ResultInfo(Result.Ok_Continue);
                }
                return Web.Stats.TrackEvent(com);
            }
        }

        private sealed class DetachFromCloudRequest
        {
            public ProjectReference item;
            public bool clear_cloud_cache;
            public bool preserveItemsFromCache;
            public bool doesChangeTitle;
            public string title;

            public ResultInfo Run()
            {
                using (var project = ralveto.Project.Open(this.item.FilePath, null, false, true))
                {
                    // A folder-storage project is converted to local storage and then
                    // garbage-collected. Setting clear_cloud_cache to false there keeps its
                    // caches, and a failed conversion returns that result.
                    if (project.IsFolderStorage)
                    {
                        this.clear_cloud_cache = false;
                        var ansR_ = project.prj4_cloud_to_local(-1, false);
                        if (ansR_.IsOk)
                            project.Prj4_GC();
                        else
                            return ansR_;
                    }
                    else
                    {
                        vim.MiscFilesAPI.Cache miscCache = null;
                        // Copies the current items cache before OpenProject so the copy can be put
                        // back afterward.
                        if (this.preserveItemsFromCache && vim.MiscFilesAPI.Instance.CurrentProjectReference() != null)
                        {
                            miscCache = vim.MiscFilesAPI.Instance.GetItemsCacheCopy();
                        }

                        vim.MiscFilesAPI.Instance.OpenProject(project, true);
                        if (miscCache != null)
                        {
                            vim.MiscFilesAPI.Instance.SetItemsCache(miscCache);
                        }

                        vim.MiscFilesAPI.Instance.DetachFromCloud();
                        project.DetachMiscFiles();

                        // The bucket and revision are saved before they are cleared. revision
                        // becomes "0" and every per-kind revision counter becomes -1.
                        project.Params.bucketNameBeforeDetaching = project.Params.bucketName;
                        project.Params.bucketName = string.Empty;
                        project.Params.cloudStorage = null;
                        project.Params.noSyncVimed = null;
                        project.Params.revisionBeforeDetaching = project.Params.revision;
                        project.Params.revision = "0";
                        project.Params.skyRevision = -1;
                        project.Params.viewerRevision = -1;
                        project.Params.vimedRevision = -1;
                        project.Params.watermarkRevision = -1;
                        project.Params.settingsRevision = -1;

                        if (this.doesChangeTitle)
                        {
                            // An empty title falls back to the file name without its extension;
                            // for example, a path ending in plan.prj gives plan.
                            project.Params.title = string.IsNullOrEmpty(this.title)
                                                   ? Path.GetFileNameWithoutExtension(this.item.FilePath)
                                                   : this.title;
                        }

                        // Params are written before the cache flush. A failed flush returns
                        // InnerError without FlushAndSave, and the steps after the using block are
                        // not reached.
                        project.writeRevisionParamsLocal(DateTime.Now, false, false);
                        if (!(vim.MiscFilesAPI.Instance.FlushCache(project, false)))
                        {
                            return new ResultInfo(Result.InnerError, "Error while FlushCache");
                        }
                        project.FlushAndSave();
                    }
                }
                // After the project is disposed, the cached marker and misc-file data for the item
                // are dropped if requested. Then the projects list and the reference itself are
                // detached.
                if (this.clear_cloud_cache)
                {
                    vim.MarkerAPI.Cache.ClearCache(this.item);
                    vim.MiscFilesAPI.Cache.ClearCache(this.item);
                }
                RevisionControl.projectsListDoDetachFromCloud(this.item);
                this.item.DetachFromCloud();

                return new ResultInfo(Result.Ok);
            }
        }

        private sealed class UpdateProjectArgs
        {
            public UpdateMode updateMode;
            public BelbevikProject project;
            public BelbevikProgressArgs progress;
            public int revision;
        }

        /// <summary>
        /// Brings a local copy to a target revision of RemoteHeader. The loop restarts the whole
        /// attempt after a SceneConflictException.
        /// </summary>
        private sealed class UpdateProjectRequest
        {
            public int localRevision;
            public ResultInfo res;
            public bool updatedVimed;
            public string author;
            public DateTime date;
            public string startTimeStamp;
            public UpdateProjectArgs args;

            public ResultInfo Run()
            {
                // Captured once before the loop and compared only in the conflict handler.
                var revisionDate = S3Sample.RemoteHeader.revision.date;

                RevisionControl.AddStatsEvent(S3Sample.RemoteHeader.bucketName, "model");

                while (true)
                {
                    try
                    {
                        // Revert skips all revision logic. The conflict handler can switch to this
                        // mode for the next pass.
                        if (this.args.updateMode == UpdateMode.Revert)
                        {
                            this.args.project.CleanCategories();
                            return this.args.project.Revert(this.args.progress);
                        }

                        BelbevikProjectInfo serverProject = S3Sample.RemoteHeader;

                        if (this.args.updateMode == UpdateMode.Checkout)
                        {
                            // Checkout treats the local copy as revision 0, so the range passed on
                            // starts at 0.
                            this.localRevision = 0;
                        }
                        else
                        {
                            if (this.args.project.Params.Empty)
                            {
                                var err = "no local copy (possible no checkout called)";
                                RevisionControl.ErrorMessage = err;
                                return this.res = new ResultInfo(Result.DataError, err);
                            }

                            else
                            {
                                // A non-numeric local revision becomes -1.
                                if (!int.TryParse(this.args.project.Params.revision, out this.localRevision))
                                {
                                    this.localRevision = -1;
                                }
                                // A target of -1 means the latest revision. If the local revision
                                // already reaches the server's, a higher local number is clamped
                                // and logged; for example, local 12 with server 10 stores "10".
                                // The call then returns Ok_Continue "no update" when the runtime
                                // flag is set or scene.vimed exists; otherwise it only sets
                                // updatedVimed and continues.
                                if (this.args.revision == -1)
                                {
                                    if (this.localRevision >= serverProject.revision.number)
                                    {
                                        Log.Write("localRevision: {0}, remoteHeader.revision: {1}", this.localRevision, serverProject.revision.number);
                                        if (this.localRevision > serverProject.revision.number)
                                        {
                                            RevisionControl.ErrorMessage = "UpdateProject2 : local revision(" + this.localRevision + ") > remote revision(" + serverProject.revision.number + "). " +
                                              "Need to cleanup local copy";
                                            Log.Write("{0}", RevisionControl.ErrorMessage);
                                            this.localRevision = serverProject.revision.number;
                                            this.args.project.Params.revision = this.localRevision.ToString(CultureInfo.InvariantCulture);
                                        }
                                        if (Amazon.Util.UnityHelper.UnityRuntime ||
                                            this.args.project.IsEntryExist("scene.vimed"))
                                        {
                                            RevisionControl.ErrorMessage = "no update";
                                            return this.res = new ResultInfo(Result.Ok_Continue, "no update");
                                        }

                                        else
                                            this.updatedVimed = true;
                                    }
                                }
                            }
                        }
                        // Resolving -1 here means later loop passes see a concrete target.
                        if (this.args.revision == -1)
                            this.args.revision = serverProject.revision.number;

                        this.args.project.CleanCategories();

                        Result res;

                        var list = new List<ProjectRevision>();
                        // Fills list with the revisions between local and target. The size hint
                        // passed is two thirds of the server revision size; for example, 900 gives
                        // 600.
                        long update_size2 = computeRevisionsSize(serverProject.bucketName, this.localRevision, this.args.revision, 2 * serverProject.revision.size / 3, list, serverProject);
                        //if conflicted revision
                        if (this.args.project.Params.needCommit &&
                            RevisionControl.projectWasChangedRequest != null)
                        {
                            var str = string.Empty;
                            foreach (var r in list)
                                str += string.Format("  '{0}'  {1}\n", r.author.fullName, r.date);
                            var res2 = RevisionControl.projectWasChangedRequest(str);
                            if (res2 == 0) //overwrite from server is selected
                            {
                                this.localRevision = this.args.revision;
                                this.args.project.Params.viewerRevision = serverProject.revision.desc.viewerRevision;
                                this.args.project.Params.vimedRevision = serverProject.revision.desc.vimedRevision;
                                this.updatedVimed = true;
                                return new ResultInfo(Result.Ok);
                            }
                            else if (res2 == 2)
                            {
                                return new ResultInfo(Result.UserCanceled);
                            }
                            //else overwrite to server is selected, we up to date, so just go forward and update
                        }
                        int localRevision0 = this.localRevision;
                        res = UpdateScenes(this.args.updateMode, this.args.project, this.args.revision, this.localRevision, ref this.author, ref this.date, this.args.progress.Child(0.9f, "updateScenes"));
                        this.localRevision = localRevision0;
                        // Sync stats are recorded only when UpdateScenes returns a plain Ok.
                        if (res == Result.Ok)
                            amazon.lib.v2.RevisionControl.StatsSyncProject(
                                SyncOperation.Update, 
                                this.args.project.Params.bucketName, 
                                this.startTimeStamp);
                        // Viewpoints are updated whatever the scene result was. Their Ok upgrades
                        // a scene Ok_Continue to Ok but never replaces an error.
                        var res1 = UpdateViewpoints(this.args.project, RevisionControl.loadAllItems, this.args.progress);
                        if (res1 == Result.Ok && res == Result.Ok_Continue)
                            res = Result.Ok;
                        return new ResultInfo(res, RevisionControl.ErrorMessage);

                    }
                    catch (SceneConflictException)
                    {
                        // If the server revision's date is newer than the local date, the next
                        // pass reverts. Otherwise the local copy is stamped with the server number
                        // and the next pass evaluates again.
                        if (revisionDate > this.args.project.Params.localDate)
                        {
                            this.args.updateMode = UpdateMode.Revert;
                        }
                        else
                        {
                            this.localRevision = S3Sample.RemoteHeader.revision.number;
                            this.args.project.Params.revision = this.localRevision.ToString(CultureInfo.InvariantCulture);
                        }
                    }
                }
            }
        }

        private sealed class TransferContext
        {
            public ProgressAsyncInterface progress;
            public Action<ResultInfo> answer;
        }

        private sealed class TransferCallbacks
        {
            public long total_size;
            public TransferContext context;

            public void OnProgress(ProgressAsyncInterface prs)
            {
                if (this.context.progress != null)
                {
                    long transferred, total;
                    prs.GetOperation(out transferred, out total);
                    string text;
                    float value = prs.Get(out text);
                    // Reports the fixed operation code 2 with this object's total_size. Only the
                    // transferred count comes from prs.
                    this.context.progress.setOperation(2, transferred, this.total_size);
                    this.context.progress.set(value, text);
                }
            }

            public void OnAnswer(ResultInfo res)
            {
                // The answer is posted through MainThreadActions. With a MainThreadActionsQueue
                // registered, it runs during a later WorkersQueue.update.
                MainThreadActions.Add(() =>
                {
                    this.context.answer(res);
                });
            }
        }

        private sealed class RevisionsRequest
        {
            public string bucketName;
            public List<Prj4_Revision> list;

            /// <summary>
            /// Pages through projectGetRevisions from page 0, appending to list until page reaches
            /// total, which each request may update. list must be non-null before Run. For example,
            /// total 3 requests pages 0, 1 and 2, while a total left at 0 makes one request.
            /// </summary>
            public ResultInfo Run()
            {
                var ansR = ResultInfo.Ok;
                int total = 0;
                int page = 0;
                while (true)
                {
                    List<amazon.lib.db.ProjectRevJson> revs;
                    ansR = BelbevikProject.updateV4_RequestPage<amazon.lib.db.ProjectRevJson>(
                        this.bucketName,
                        Web.Methods.projectGetRevisions,
                        0,
                        1000000,
                        page,
                        ref total,
                        out revs);
                    // A failed page stops the loop and its result is returned. Entries from
                    // earlier pages stay in list.
                    if (ansR.res != Result.Ok)
                        break;
                    if (revs != null)
                        foreach (var r in revs)
                        {
                            // A missing or unparsable created date becomes DateTime.MinValue.
                            DateTime tmpDate = DateTime.MinValue;
                            DateTime tmp;
                            if (r.created != null && DateTime.TryParse(r.created, out tmp))
                                tmpDate = tmp;

                            this.list.Add(new Prj4_Revision
                            {
                                number = r.number,
                                author = r.author.fullname,
                                created = tmpDate,
                                notes = r.notes,
                                project_version = r.project_version
                            });
                        }
                    page++;
                    if (page >= total)
                        break;
                }
                return ansR;
            }
        }

        private delegate Result Delegate_EditThumbnail(MemoryStream screenshotStream, string contentType, ralveto.ProjectParams Params);
        private delegate ResultInfo Delegate_LicenseRole(int licenseId, int role_id, EdAccessRole role);
        private delegate ResultInfo Delegate_LicenseRoleCreate(int licenseId, EdAccessRole role);
        private delegate ResultInfo Delegate_LicenseRoleDelete(int licenseId, int role_id, int migrate_id);
        private delegate ResultInfo Delegate_LicenseRoleEdit(int licenseId, EdAccessRole role);
        private delegate ResultInfo Delegate_LicenseRoleList(int licenseId, List<EdAccessRoleHeader> list);
        /// <summary>
        /// The collection is the return value, while the status and total count come back through
        /// out parameters.
        /// </summary>
        private delegate ICollection<S3Sample.ProjectInfo> Delegate_ListProjects(
            ITicket ticket,
            int page,
            int commentsAtPage, 
            out Result res,
            out int total,
            bool hideBadProjects);
        private delegate Result Delegate_ProjectEditField(ProjectReference projectReference, string key, string value);
        private delegate Result Delegate_ProjectGet(ProjectReference projectReference, out JsonData data);
        private delegate Result Delegate_ProjectReportHistorySend(ProjectReference projectReference, string from, string till, string sorting);
        private delegate Result Delegate_ProjectReportMembersDelete(ProjectReference projectReference, string email);
        private delegate Result Delegate_ProjectReportMembersEdit(ProjectReference projectReference, string email, int period, bool active);
        private delegate Result Delegate_ProjectReportMembersGet(ProjectReference projectReference, List<ProjectReportMember> list);
        private delegate Result Delegate_ProjectReportSend(ProjectReference projectReference);
        private delegate Result Delegate_ProjectTeam(ProjectReference projectReference, bool all, bool byLicense, List<ralveto.Project.TeamUser> team);
        private delegate Result Delegate_ProjectTeamEditAccess(ProjectReference projectReference, string uid, ProjectAccess access);
        private delegate ProjectTeamInviteResult Delegate_ProjectTeamInvite(ProjectReference projectReference, string email, ProjectAccess access);
        private delegate Result Delegate_ProjectTeamPendingRemove(ProjectReference projectReference, string uid);
        private delegate ResultInfo Delegate_ProjectTeamRoleDelete(ProjectReference projectReference, string uid);
        private delegate ResultInfo Delegate_ProjectTeamRoleEdit(ProjectReference projectReference, string uid, int role_id);
        private delegate ResultInfo Delegate_ProjectTeamRoleInvite(ProjectReference projectReference, IList<string> emails, int role_id, ProjectTeamRoleInviteResult result);
        private delegate ResultInfo Delegate_ProjectTeamShare(ProjectReference projectReference, string member_id);
        private delegate List<ralveto.Project.MiscFileItem> Delegate_SyncMiscFiles(ralveto.Project p, ralveto.Project.FileType t, out Result res);

        /// <summary>
        /// Pairs the outcome of an invite with the text messages that came with it.
        /// </summary>
        private struct ProjectTeamInviteResult
        {
            internal ResultInfo res;
            internal List<string> messages;
        }

        /// <summary>
        /// Login is asynchronous: the result and the region come back through answer instead of a
        /// return value.
        /// </summary>
        public delegate void SharedOnlineLoginDelegate(
            string userName, char[] password,
            ServerNode region, bool rememberMy, 
            Action<ServerNode, ResultInfo> answer);
        public delegate void SharedOnlineLogoutDelegate(Action<ResultInfo> answer);
        public delegate Result UserDataFunc(out LitJson.JsonData data);

        /// <summary>
        /// One revision entry as built by RevisionsRequest. created is DateTime.MinValue when the
        /// server gave no date or gave one that could not be parsed.
        /// </summary>
        public struct Prj4_Revision
        {
            public int number;
            public string author;
            public DateTime created;
            public string notes;
            public string project_version;
        }
    }
}
