/*
 * Runs remote calls between apps over the router on behalf of an owner app. It supports
 * fire-and-forget actions, request/answer calls, and long tasks with progress and cancel, and it
 * builds a queue-based lock protocol on top of tasks. Outgoing requests and tasks wait in maps
 * under an increasing marker until the matching answer arrives; incoming tasks are kept under a
 * key made of method, source peer id and marker. OnInputMsgRPC dispatches received messages by
 * code to handlers that find the named method on the owner's type by reflection. OnDisconnected
 * must be called when an app leaves, so pending calls to it complete with Disconnected and tasks
 * it started here are cancelled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace DorviLin
{
    public class RPC
    {
        /// <summary>
        /// Sent back in MsgRPC.result. The answer delegates here send OK on success, while the
        /// replies built in this class use NotFound, Dublicate or Exception; Disconnected is only
        /// produced locally.
        /// </summary>
        public enum Result
        {
            OK = 0,

            //note:
            //если в инициаторе задачи нет статуса Disconnected в момент вызова обработчика, 
            //то вызов обработчика не был произведён. Например при старте задачи инициатор был уже отключен.
            Disconnected = -1,

            //Не найден метод, либо отсутствует контекст операции (Не ошибка RPC).
            //Оболочка пытается найти метод ищя его по названию, но получает null
            NotFound = -2,

            //Дубликат при попытке добавления
            Dublicate = -3,

            //Поймано исключение при вызове метода
            Exception = -4, 

            //results the handlers give (BribeRo): the user declined, the operation failed
            Cancel = -5,
            Error = -6,
        }

        // switch owner for invoke rpc actions (methods)
        protected AppCommon owner;

        //counter for marking rpc requests
        private int requestMarker = 0;
        /// <summary>
        /// Pending request callbacks keyed by marker. Either onAnswer or onRequestDisconnected
        /// takes an entry out under the lock, and whichever gets it first calls its callback.
        /// </summary>
        private Dictionary<int, Request> requestMap = new Dictionary<int, Request>();

        /// <summary>
        /// A counter separate from requestMarker, so a request and a task can carry the same marker
        /// value; their message codes keep them apart.
        /// </summary>
        private int taskRequestMarker = 0;
        /// <summary>
        /// Tasks this app started on other apps, keyed by marker, kept until task_answer arrives or
        /// the target disconnects.
        /// </summary>
        private Dictionary<int, TaskRequest> taskRequestMap = new Dictionary<int, TaskRequest>();

        //принятые задачи
        private Dictionary<string, Task> taskMap = new Dictionary<string, Task>();


        public RPC(AppCommon owner)
        {
            this.owner = owner;
        }

        //call action<method>(data) to target app on remote client
        public void action(string method, byte[] data, 
                            AppCommon to_app = null, bool include_server_mirror = false)
        {
            // No marker and no reply: the receiver runs the method if it has one, and nothing
            // comes back. Addressing is left to owner.Post.
            var msgRPC = new MsgRPC() { code = MsgRPC.Code.action, method = method, data = data };
            owner.Post(MsgRPC.SerializeToBytes(msgRPC),
                       (byte)Router.Msg.Types.RPC, to_app, include_server_mirror);
        }

        public void actionBroadcast(string method, byte[] data)
        {
            var msgRPC = new MsgRPC() { code = MsgRPC.Code.action, method = method, data = data };
            owner.PostBroadcast(MsgRPC.SerializeToBytes(msgRPC), (byte)Router.Msg.Types.RPC);
        }

        //call method, if exist, passing data to parameter. Errors not processed.
        private void onAction(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            //inspecting method wia reflection and invoke
            var type = owner.GetType();
            // Only a public method with exactly the parameters (AppCommon, byte[]) matches. Its
            // return value is ignored, and an exception from Invoke goes up to the caller of
            // OnInputMsgRPC.
            var method = type.GetMethod(msgRPC.method, new Type[] { typeof(AppCommon), typeof(byte[]) });
            if (method != null)
            {
                method.Invoke(owner, new object[] { from, msgRPC.data });
            }
            else
            {
                SLog.Write("rpc.onAction: method '{0}' not found", msgRPC.method);
            }
        }

        //
        // RPC
        //
        // call method 'method' in remote client, when recived answer from remote client, callback answer
        public void request(String method, byte[] data, Action<Result /*request_result*/, byte[] /*answer_result*/> answer)
        {
            request(owner, method, data, answer);
        }

        public void request(AppCommon target, String method, byte[] data, 
                            Action<Result /*request_result*/, byte[] /*answer_result*/> answer)
        {
            // Fails fast if the master, the owner or the target is not connected. In that case
            // answer gets Disconnected synchronously on the caller's thread and no marker is used.
            if (!owner.AppMaster.IsConnected || !owner.IsConnected || !target.IsConnected)
            {
                answer(Result.Disconnected, null);
                return;
            }

            // The first request from this instance uses marker 0, the next uses 1, and so on.
            int marker = 0;
            lock (this)
                marker = requestMarker++;

            var msgRPC = new MsgRPC() { code = MsgRPC.Code.request, marker = marker, method = method, data = data };
            // The route bit plus dest_peer_id address the target. dest_peer_id is a byte, so the
            // target's PeerID is cast down to the range 0–255.
            var msg = new Router.Msg()
			{
                type = (byte)((byte)Router.Msg.Types.RPC | Router.Msg.TYPE_ROUTE_BIT),
				buf = MsgRPC.SerializeToBytes(msgRPC),
				dest_peer_id = (byte)target.PeerID
			};

            // The callback is registered before posting, so an answer that arrives right after
            // Post can find it.
            var request = new Request() { target = target, answer = answer };
            lock (this)
                requestMap.Add(msgRPC.marker, request);

            owner.Post(msg);
        }

        /// <summary>
        /// Replies NotFound when no public method (AppCommon, byte[], Action&lt;byte[]&gt;) exists.
        /// Otherwise it leaves the reply to the invoked method, which sends OK with its data
        /// whenever it calls the answer delegate, possibly later. If Invoke throws, an Exception
        /// reply is sent. The initiator's onAnswer uses only the first reply for a marker and drops
        /// any later ones.
        /// </summary>
        private void onRequest(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            Func<MsgRPC> makeMsgRPC = () =>
            {
                return new MsgRPC()
                {
                    code = MsgRPC.Code.answer,
                    marker = msgRPC.marker
                };
            };
            // Replies go back to the sender's src_peer_id with the request's marker, so the
            // initiator's onAnswer can match them.
            Func<MsgRPC, Router.Msg> makeMsg = (_msgRPC) =>
            {
                return new Router.Msg()
                {
                    type = (byte)((byte)Router.Msg.Types.RPC | Router.Msg.TYPE_ROUTE_BIT),
                    buf = MsgRPC.SerializeToBytes(_msgRPC),
                    dest_peer_id = msg.src_peer_id
                };
            };

            var type = owner.GetType();
            MethodInfo method = null;
            try
            {
                // Any exception from the lookup is logged and leaves method null, so the caller
                // receives NotFound.
                method = type.GetMethod(msgRPC.method, new Type[] { typeof(AppCommon), typeof(byte[]), typeof(Action<byte[]>) });
            }
            catch (Exception e)
            {
                SLog.Write("{0}", e.ToString());
            }

            //inspecting method
            if (method == null)
            {
                var msgRPCError = makeMsgRPC();
                msgRPCError.result = (int)Result.NotFound;
                owner.Post(makeMsg(msgRPCError));
                
                SLog.Write("rpc.onRequest: method '{0}' not found", msgRPC.method);
                return;
            }

            //else invoke method
            Action<byte[]> answer = (byte[] data) =>
                {
                    var msgRPCAnswer = makeMsgRPC();
                    msgRPCAnswer.data = data;
                    msgRPCAnswer.result = (int)Result.OK;
                    owner.Post(makeMsg(msgRPCAnswer));
                };

            try
            {
                method.Invoke(owner, new object[] { from, msgRPC.data, answer });
            }
            catch (Exception e)
            {
                SLog.Write("{0}", e.ToString());
                var msgRPCException = makeMsgRPC();
                msgRPCException.result = (int)Result.Exception;
                owner.Post(makeMsg(msgRPCException));
            }
        }

        private void onAnswer(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            // Takes the entry out under the lock and calls the callback outside it. An answer with
            // an unknown or already used marker is dropped.
            Request request = null;
            lock (this)
                if (!requestMap.TryGetValue(msgRPC.marker, out request))
                    return;
                else
                    requestMap.Remove(msgRPC.marker);

            request.answer((Result)msgRPC.result, msgRPC.data);
        }

        private void onRequestDisconnected(AppCommon app)
        {
            // Collects matching markers under the lock, then completes each one with Disconnected
            // outside it. A failing callback is logged and does not stop the rest.
            List<int> markers = null;
            lock (this)
            {
                foreach (var r in this.requestMap)
                {
                    if (r.Value.target == app)
                    {
                        if (markers == null)
                            markers = new List<int>();
                        markers.Add(r.Key);
                    }
                }
            }
            if (markers != null)
                foreach (var marker in markers)
                {
                    try
                    {
                        Request request = null;
                        lock (this)
                        {
                            // If onAnswer took this entry after the scan, the indexer throws and
                            // the catch logs it, so the callback still runs only once.
                            request = this.requestMap[marker];
                            this.requestMap.Remove(marker);
                        }
                        request.answer(Result.Disconnected, null);
                    }
                    catch (Exception e)
                    {
                        SLog.Write("{0}", e.ToString());
                    }
                }
        }


        /// <summary>
        /// Pairs a pending answer callback with the app it was sent to, so a disconnect can be
        /// matched by target.
        /// </summary>
        private class Request
        {
            public AppCommon target;
            public Action<Result, byte[]> answer;
        }

        /// <summary>
        /// Also keeps the caller's progress and the cancel listener added to it, so the listener
        /// can be removed when the task ends.
        /// </summary>
        private class TaskRequest
        {
            public AppCommon target;
            public Action<Result, byte[]> answer;
            public ralveto.ProgressAsyncInterface progress;
            public Action progress_listener;
        }

        /// <summary>
        /// A task running here for another app: the app that started it, and the ProgressAsync
        /// handed to the method, which is used to cancel it.
        /// </summary>
        private class Task
        {
            public AppCommon initiator;
            public ralveto.ProgressAsyncInterface progress;
        }

        //
        // TASK
        //
        //call 'method' on remote client and callback 'answer' when answer arrived or task ended (cancel, fail, etc).
        //use 'progress' for set progress and cancel task
        public void task(string method, byte[] data, Action<Result, byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            task(owner, method, data, answer, progress);
        }

        public void task(AppCommon target, string method, byte[] data, 
                         Action<Result, byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            // Same connection check as request. On failure answer gets Disconnected synchronously,
            // and no listener or map entry is created.
            if (!owner.AppMaster.IsConnected || !owner.IsConnected || !target.IsConnected)
            {
                answer(Result.Disconnected, null);
                return;
            }

            int marker = 0;
            lock (this)
                marker = taskRequestMarker++;

            // Every message for this task carries the same marker and method name. The receiver's
            // task key is built from these plus the sender id, which is how its cancel messages
            // find the running task.
            Func<MsgRPC> makeMsgRPC = () =>
            {
                return new MsgRPC()
                {
                    marker = marker,
                    method = method
                };
            };
            Func<MsgRPC, Router.Msg> makeMsg = (_msgRPC) =>
            {
                return new Router.Msg()
                {
                    type = (byte)((byte)Router.Msg.Types.RPC | Router.Msg.TYPE_ROUTE_BIT),
                    buf = MsgRPC.SerializeToBytes(_msgRPC),
                    dest_peer_id = (byte)target.PeerID
                };
            };

            var request = new TaskRequest() { target = target, answer = answer, progress = progress };
            if (progress != null)
            {
                // Cancelling the local progress only sends task_cancel. The local answer still
                // waits for the remote task_answer or a disconnect.
                request.progress_listener = () =>
                {
                    //send task_cancel to target
                    var msgRPC = makeMsgRPC();
                    msgRPC.code = MsgRPC.Code.task_cancel;
                    owner.Post(makeMsg(msgRPC));
                };
                progress.AddCancelRequestListener(request.progress_listener);
            }

            lock (this)
                taskRequestMap.Add(marker, request);

            var msgRPCRequest = makeMsgRPC();
            msgRPCRequest.code = MsgRPC.Code.task_request;
            msgRPCRequest.data = data;
            owner.Post(makeMsg(msgRPCRequest));
        }

        /// <summary>
        /// Removes the entry and detaches the cancel listener before calling answer, so cancelling
        /// the progress afterwards sends nothing.
        /// </summary>
        private void onTaskAnswer(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            TaskRequest request = null;
            lock (this)
                if (!taskRequestMap.TryGetValue(msgRPC.marker, out request))
                    return;
                else
                    taskRequestMap.Remove(msgRPC.marker);

            if (request.progress_listener != null)
                request.progress.RemCancelRequestListener(request.progress_listener);

            request.answer((Result)msgRPC.result, msgRPC.data);
        }

        /// <summary>
        /// The entry stays in the map. Each progress message copies operation, counts, value and
        /// info from its MsgProgress payload into the caller's progress.
        /// </summary>
        private void onTaskProgress(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            TaskRequest request = null;
            lock (this)
                if (!taskRequestMap.TryGetValue(msgRPC.marker, out request))
                    return;
            
            
            if (request.progress != null)
            {
                var msgp = MsgProgress.Deserialize(msgRPC.data);
                request.progress.setOperation(msgp.operation, msgp.complete, msgp.total);
                request.progress.set(msgp.progress, msgp.info);
            }
        }

        /// <summary>
        /// Plain concatenation: method "Run", source peer 3 and marker 7 give the key "Run37".
        /// </summary>
        private string taskKey(Router.Msg msg, MsgRPC msgRPC)
        {
            return msgRPC.method + msg.src_peer_id.ToString() + msgRPC.marker.ToString();
        }
        private void taskRemoveFromMap(Router.Msg msg, MsgRPC msgRPC)
        {
            var key = taskKey(msg, msgRPC);
            Task task = null;
            lock (this)
                if (taskMap.TryGetValue(key, out task))
                    taskMap.Remove(key);
        }

        /// <summary>
        /// Looks up a public method (AppCommon, byte[], Action&lt;byte[]&gt;,
        /// ProgressAsyncInterface), stores the task under taskKey, then invokes it. Failures are
        /// replied as task_answer: NotFound when no method matches, Dublicate when the key is
        /// already present, Exception when Invoke throws.
        /// </summary>
        private void onTaskRequest(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            Func<MsgRPC> makeMsgRPC = () =>
            {
                return new MsgRPC()
                {
                    code = MsgRPC.Code.task_answer,
                    marker = msgRPC.marker
                };
            };
            Func<MsgRPC, Router.Msg> makeMsg = (_msgRPC) =>
            {
                return new Router.Msg()
                {
                    type = (byte)((byte)Router.Msg.Types.RPC | Router.Msg.TYPE_ROUTE_BIT),
                    buf = MsgRPC.SerializeToBytes(_msgRPC),
                    dest_peer_id = msg.src_peer_id
                };
            };

            //inspecting method
            var type = owner.GetType();
            MethodInfo method = null;
            try
            {
                method = type.GetMethod(msgRPC.method, new Type[] 
                { typeof(AppCommon), typeof(byte[]), typeof(Action<byte[]>), typeof(ralveto.ProgressAsyncInterface)});
            }
            catch (Exception e)
            {
                SLog.Write("{0}", e.ToString());
            }

            if (method == null)
            {
                var msgRPCError = makeMsgRPC();
                msgRPCError.result = (int)Result.NotFound;
                owner.Post(makeMsg(msgRPCError));
                SLog.Write("rpc.onTask: method '{0}' not found", msgRPC.method);
                return;
            }

            // Each progress update here is posted to the initiator as task_progress, which
            // onTaskProgress applies there. true is passed to the base as isMainThreadUpdate.
            var task = new Task() { initiator = from };

            //progress for method
            task.progress = new ProgressAsync((ralveto.ProgressAsyncInterface pr) =>
            {
                //notify observers about progress and send progress to initiator
                var msgRPCT = makeMsgRPC();
                msgRPCT.code = MsgRPC.Code.task_progress;
                string pr_info;
                var pr_progress = pr.Get(out pr_info);
                var msgp = new MsgProgress() { progress = pr_progress, info = pr_info };
                long pr_complete, pr_total;
                msgp.operation = pr.GetOperation(out pr_complete, out pr_total);
                msgp.complete = pr_complete;
                msgp.total = pr_total;

                msgRPCT.data = MsgProgress.SerializeToBytes(msgp);
                owner.Post(makeMsg(msgRPCT));

            }, true);


            //storing task in table
            try
            {
                // Dictionary.Add throws on an existing key, and that is how a repeated task is
                // detected.
                lock (this)
                {
                    taskMap.Add(taskKey(msg, msgRPC), task);
                }
            }
            catch (Exception e)
            {
                SLog.Write("{0}", e.ToString());
                var msgRPCException = makeMsgRPC();
                msgRPCException.result = (int)Result.Dublicate;
                owner.Post(makeMsg(msgRPCException));
                return;
            }
            
            
            //else invoke method
            Action<byte[]> answer = (byte[] data) =>
            {
                // The task leaves the map when it answers, so a later cancel for it finds nothing.
                taskRemoveFromMap(msg, msgRPC);
                
                var msgRPCAnser = makeMsgRPC();
                msgRPCAnser.data = data;
                msgRPCAnser.result = (int)Result.OK;
                owner.Post(makeMsg(msgRPCAnser));
            };
            try
            {
                method.Invoke(owner, new object[] { from, msgRPC.data, answer, task.progress });
            }
            catch (Exception e)
            {
                SLog.Write("{0}", e.ToString());
                taskRemoveFromMap(msg, msgRPC);
                var msgRPCException = makeMsgRPC();
                msgRPCException.result = (int)Result.Exception;
                owner.Post(makeMsg(msgRPCException));
            }
        }

        /// <summary>
        /// Cancel is only forwarded to the task's progress and no reply is sent here. The initiator
        /// keeps waiting for the task's own answer or a disconnect.
        /// </summary>
        private void onTaskCancel(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            var key = taskKey(msg, msgRPC);
            Task task = null;
            lock (this)
                if (taskMap.TryGetValue(key, out task))
                    task.progress.CancelRequest();
        }

        /// <summary>
        /// Works in two passes. First, tasks this app started on the departed app complete with
        /// Disconnected and lose their cancel listener. Then tasks the departed app started here
        /// are removed and cancelled. Each pass scans under the lock and acts outside it.
        /// </summary>
        private void onTaskDisconnected(AppCommon app)
        {
            //отменяем незаконченные запросы
            List<int> markers = null;
            lock (this)
            {
                foreach (var r in this.taskRequestMap)
                {
                    if (r.Value.target == app)
                    {
                        if (markers == null)
                            markers = new List<int>();
                        markers.Add(r.Key);
                    }
                }
            }
            if (markers != null)
                foreach (var marker in markers)
                {
                    try
                    {
                        TaskRequest request = null;
                        lock (this)
                        {
                            request = this.taskRequestMap[marker];
                            this.taskRequestMap.Remove(marker);
                        }
                        if (request.progress_listener != null)
                            request.progress.RemCancelRequestListener(request.progress_listener);

                        request.answer(Result.Disconnected, null);
                    }
                    catch (Exception e)
                    {
                        SLog.Write("{0}", e.ToString());
                    }
                }

            //прерываем выполняющиеся задачи
            List<string> keys = null;
            lock (this)
            {
                foreach (var task_pair in this.taskMap)
				{
                    var task = task_pair.Value;
                    if (task.initiator == app)
                    {
                        if (keys == null)
                            keys = new List<string>(); 
                        keys.Add(task_pair.Key);
                    }
				}
            }
            if (keys != null)
                foreach (var key in keys)
                {
                    try
                    {
                        Task task = null;
                        lock (this)
                        {
                            task = taskMap[key];
                            taskMap.Remove(key);
                        }
                        // Cancel happens after removal. An answer the method sends later still
                        // gets posted, but its taskRemoveFromMap finds nothing.
                        task.progress.CancelRequest();
                    }
                    catch (Exception e)
                    {
                        SLog.Write("{0}", e.ToString());
                    }
                }
        }

        //note: contract: if channel closed on server, then on the client must realize
        //the same, and call abort task,
        //because on server RouterClient do it. When app over app channel used ping,
        //but RouterClient desist.


        //
        //  IPC locker
        // 

        public ralveto.ProgressAsyncInterface requestLock(string method, byte[] data, Action<Result> on_lock)
        {
            return requestLock(owner, method, data, on_lock);
        }

        //call server for request 'method', set progress info 'lock' when method answered for request lock,
        //call 'on_lock'. If any errors, then call 'on_lock' with changed Result (that != Ok). 
        //Assumed that 'method' call a LockHost.requestLock function on remote side (require string 'id' and 'data').
        //On target, when task result will ready (that always success), then unlock target app host for 'id'
        public ralveto.ProgressAsyncInterface requestLock(AppCommon target,
                                                      string method, byte[] data, 
                                                      Action<Result> begin_lock)
        {
            // begin_lock runs once. That happens either when the progress info first reads "lock",
            // with OK, or when the task ends before that, with the task's result.
            ProgressAsync progress = null;

            Action<Result> do_lock = null;
            do_lock = (Result res) =>
            {
                // Clearing do_lock inside itself makes both paths see null afterwards, so later
                // progress or answers do nothing.
                do_lock = null; //only one enter

                try
                {
                    begin_lock(res);
                }
                catch (Exception e)
                {
                    // If the caller's handler throws, the request is cancelled through the
                    // progress, which sends task_cancel to the target.
                    SLog.Write(e.ToString());
                    if (progress != null)
                        progress.CancelRequest();
                }
            };

            

            //wait lock
            progress = new ProgressAsync((ralveto.ProgressAsyncInterface prs) =>
            {
                if (do_lock != null)
                {
                    string info;
                    var pos = prs.Get(out info);
                    if (string.Equals("lock", info))
                        do_lock(Result.OK);
                }
            }, false);

            // The task's answer only matters before the lock is granted; after do_lock has run,
            // the end of the task is ignored.
            task(target, method, data, (Result res, byte[] res_data) =>
            {
                if (do_lock != null)
                    do_lock(res);

            }, progress);


            return progress;
		}

		public ralveto.ProgressAsyncInterface requestLock(string method, byte[] data, 
                        Action<ralveto.ProgressAsyncInterface, int /*busy pos*/> on_busy,
                        Action<ralveto.ProgressAsyncInterface> on_lock,
                        Action<ralveto.ProgressAsyncInterface, int /*free pos*/> on_request_free,
                        Action<Result> on_end,
                        Action<ralveto.ProgressAsyncInterface, string> on_custom = null)
        {
            return requestLock(owner, method, data, on_busy, on_lock, on_request_free, on_end, on_custom);
        }

		//lock protocol
        //call server for request 'method', set progress info 'lock' when method answered for request lock,
        //call 'on_lock'. If any errors, then call 'on_lock' with changed Result (that != Ok). 
        //Assumed that 'method' call a LockHost.requestLock function on remote side (require string 'id' and 'data').
        //On target, when task result will ready (that always success), then unlock target app host for 'id'
		public ralveto.ProgressAsyncInterface requestLock(AppCommon target, 
                        string method, byte[] data, 
                        Action<ralveto.ProgressAsyncInterface, int /*busy pos*/> on_busy,
                        Action<ralveto.ProgressAsyncInterface> on_lock, 
                        Action<ralveto.ProgressAsyncInterface, int /*free pos*/> on_request_free,
                        Action<Result> on_end,
                        Action<ralveto.ProgressAsyncInterface, string> on_custom = null)
		{
            // Routes each progress info string: "lock" to on_lock, "busy N" to on_busy,
            // "request_free N" to on_request_free, and any other string to on_custom if given. N
            // is the peer id LockHost writes, or 0 if it does not parse. Example: "busy 7" calls
            // on_busy(prs, 7).
            ProgressAsync progress = new ProgressAsync((ralveto.ProgressAsyncInterface prs) =>
            {
                string info;
                int pos = 0;
                var v = prs.Get(out info);
                if (string.Equals("lock", info))
                {
                    on_lock(prs);
                }
                else
                {
                    if (info.StartsWith("busy "))
                    {
                        int.TryParse(info.Substring("busy ".Length), out pos);
                        on_busy(prs, pos);
                    }
                    else if (info.StartsWith("request_free "))
                    {
                        int.TryParse(info.Substring("request_free ".Length), out pos);
                        on_request_free(prs, pos);
                    }
                    else if (on_custom != null)
                        on_custom(prs, info);
                }
            }, false);

            task(target, method, data, (Result res, byte[] res_data) => {
                // TaskEnded is set before on_end runs, whatever the result.
                progress.TaskEnded = true;
                on_end(res);
            }, progress);

            return progress;
        }

        //dispatch incoming rpc message by its code
        public void OnInputMsgRPC(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            switch (msgRPC.code)
            {
                case MsgRPC.Code.action:
                    onAction(from, msg, msgRPC);
                    break;
                case MsgRPC.Code.request:
                    onRequest(from, msg, msgRPC);
                    break;
                case MsgRPC.Code.answer:
                    onAnswer(from, msg, msgRPC);
                    break;
                case MsgRPC.Code.task_request:
                    onTaskRequest(from, msg, msgRPC);
                    break;
                case MsgRPC.Code.task_cancel:
                    onTaskCancel(from, msg, msgRPC);
                    break;
                case MsgRPC.Code.task_answer:
                    onTaskAnswer(from, msg, msgRPC);
                    break;
                case MsgRPC.Code.task_progress:
                    onTaskProgress(from, msg, msgRPC);
                    break;
                // Unknown codes are ignored.
                default:
                    break;
            }
        }

        /// <summary>
        /// Both passes run on every disconnect, requests first and then tasks.
        /// </summary>
        public void OnDisconnected(AppCommon app)
        {
            onRequestDisconnected(app);
            onTaskDisconnected(app);
        }

        /// <summary>
        /// A progress whose update handler is called with the progress itself. Exceptions from the
        /// handler are logged, not thrown.
        /// </summary>
        public class ProgressAsync : ralveto.ProgressAsyncBase
        {
            public ProgressAsync(Action<ralveto.ProgressAsyncInterface> update = null, bool isMainThreadUpdate = true)
                : base(update, isMainThreadUpdate)
            {
            }

            protected override void doUpdate()
            {
                if (update == null)
                    return;

                // value_reported records the value just handed to the handler.
                value_reported = value;
                try
                {
                    update(this);
                }
                catch (Exception e)
                {
                    SLog.Write("{0}", e.ToString());
                }
            }

            //pass message to update handler once
            public void post(string message)
            {
                // message is set only for this one handler call and is null again afterwards. This
                // is how LockHost's lock state strings reach the handler.
                this.message = message;
                doUpdate();
                this.message = null;
            }
        }


        //blocking locking host
        public class LockHost
        {
            /// <summary>
            /// One queued app: its on_end callback and the progress through which lock state
            /// strings are posted to it.
            /// </summary>
            protected class Item
            {
                public AppCommon app;
                //onFin can be called on anythread
                public Action on_end;
                public ralveto.ProgressAsyncInterface progress;
            }

            //first item locked
            protected LinkedList<Item> queue = new LinkedList<Item>();

            /// <summary>
            /// Empty by default; subclasses can override it.
            /// </summary>
            public virtual string id
            {
                get { return string.Empty; }
            }

            /// <summary>
            /// True while any request is queued, the holder included.
            /// </summary>
            public bool IsLocked
            {
                get { lock (this) { return queue.Count > 0; } }
            }

            /// <summary>
            /// Called under lock(this) when app becomes the holder.
            /// </summary>
            protected virtual void locked(AppCommon app)
            {
            }
            /// <summary>
            /// Called under lock(this) when the holder leaves and nobody is waiting.
            /// </summary>
            protected virtual void unlocked(AppCommon app)
            {
            }

            /// <summary>
            /// Requires the progress given to requestLock to be an RPC.ProgressAsync, since only
            /// that type has post.
            /// </summary>
            protected void post(Item item, string msg)
			{
                (item.progress as ProgressAsync).post(msg);
			}

			//asynh request lock. 
			//call on_lock() when local app can make lock for app 'from' by self RPC.BeginLocking(from) method;
			//call on_end() if lock lost? by app 'from' desire or by self RPC.EndLocking() method;
			public void requestLock(AppCommon from, Action on_end, ralveto.ProgressAsyncInterface progress)
            {
                // Queues the app and attaches a cancel listener, so cancelling the progress
                // removes the item and calls on_end. For a task's progress that cancel can come
                // from onTaskCancel or onTaskDisconnected.
                var item = new Item { app = from, on_end = on_end, progress = progress};

                //progress position cancel request listener
                progress.Threshold = -0.01f;
                // The listener removes itself before handling, so it reaches onCancel once.
                Action listener = null;
                listener = () =>
                {
                    progress.RemCancelRequestListener(listener);
                    onCancel(item);
                };
                progress.AddCancelRequestListener(listener);
                
                addRequest(item);
            }

            private void addRequest(Item item)
            {
                // The first item gets "lock" and becomes the holder. A later item gets "busy
                // <holder peer id>", and the holder gets "request_free <new peer id>". Example:
                // with peer 2 holding, peer 5 joins; 5 sees "busy 2" and 2 sees "request_free 5".
                lock (this)
                {
                    this.queue.AddLast(item);
                    if (this.queue.Count == 1)
                    {
                        post(item, "lock");
                        this.locked(item.app);
                    }
                    else
                    {
                        var first_node = this.queue.First;
                        post(item, "busy " + first_node.Value.app.PeerID.ToString());
                        //notify first node that client has wait > 1
                        //It may be useless because client does not support this chase yet (ver 4.3.0.19)
                        post(first_node.Value, "request_free " + item.app.PeerID.ToString());
                    }
                }
            }

            //on_end call always 
            private void onCancel(Item item)
            {
                // on_end runs for an item still in the queue, inside the lock. Removing the holder
                // passes "lock" and locked() to the next item, or calls unlocked() when the queue
                // empties. Removing a waiter changes nothing for the others.
                lock (this)
                {
                    if (this.queue.Contains(item))
                    {
                        bool first = (item == this.queue.First.Value);
                            
                        this.queue.Remove(item);
                        try
                        {
                            item.on_end();
                        }
                        catch (Exception e)
                        {
                            SLog.Write("{0}", e.ToString());
                        }
                        
                        if (first)
                            if (this.queue.Count > 0)
                            {
                                var next_item_node = this.queue.First;
                                post(next_item_node.Value, "lock");
                                this.locked(next_item_node.Value.app);
                            }
                            else
                                this.unlocked(item.app);
                    }
                }
            }


        }

        
    }


}
