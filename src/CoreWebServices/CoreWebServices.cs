/*
 * Queues web service requests by priority, sends them from one background thread, and collects the
 * replies into per-priority queues that callers drain. A caller first registers a server object,
 * keyed by its runtime type name. Get, Post and Put enqueue only for registered keys and wake the
 * worker. On each pass the worker empties the High queue, then Normal, then Low, handing each
 * request to its client with ReceiveCallback as the completion handler. ReceiveCallback wraps
 * every outcome in a Response and queues it, and GetResponses removes and returns those matching
 * the caller's key. The shared WebServiceStats singleton tracks queue sizes, bytes and speeds
 * while StatsEnabled is true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Diagnostics;
using System.Text;
using WebServicesCommon;

namespace CoreWebServices {
    /// <summary>
    /// Enum.GetValues lists members in value order, so every loop over priorities visits High, then
    /// Normal, then Low.
    /// </summary>
    public enum RequestPriority {
        High = 0,
        Normal = 1,
        Low = 2
    };

    /// <summary>
    /// The constructor is protected, so Instance is the dispatcher callers share; building it
    /// starts the worker thread.
    /// </summary>
    public class WebServiceDispatcher {
        public static WebServiceDispatcher Instance = new WebServiceDispatcher();
        /// <summary>
        /// Milliseconds the worker waits between passes when nothing signals it; a new request ends
        /// the wait early.
        /// </summary>
        public static int ProcessIdleTime = 500;
        /// <summary>
        /// Read at each use, so changing it takes effect on the next counter update; when false, no
        /// WebServiceStats values change.
        /// </summary>
        public static bool StatsEnabled = true;

        public delegate void RequestDelegate(IRequest request);
        public delegate void ResponseDelegate(IResponse response);
        /// <summary>
        /// Raised on the worker thread after each request has been handed to its client.
        /// </summary>
        public event RequestDelegate OnRequestSent;
        /// <summary>
        /// Raised from ReceiveCallback after the response is already in its queue, so a handler may
        /// call GetResponses.
        /// </summary>
        public event ResponseDelegate OnResponseReceived;
        
        /// <summary>
        /// Keyed by type name from GetServerID, so two server objects of the same class share one
        /// client.
        /// </summary>
        private Dictionary<string, WebServiceClient> _webServices = new Dictionary<string, WebServiceClient>();
        /// <summary>
        /// One list per priority, all created in the constructor; each list is also the lock
        /// guarding its own contents.
        /// </summary>
        private Dictionary<RequestPriority, List<IResponse>> _responses = new Dictionary<RequestPriority, List<IResponse>>();
        private Dictionary<RequestPriority, List<IRequest>> _requests = new Dictionary<RequestPriority, List<IRequest>>();
        /// <summary>
        /// Starts signalled, so the worker's first wait returns at once; each enqueue sets it
        /// again.
        /// </summary>
        private AutoResetEvent _waitEvent = new AutoResetEvent(true);

        protected WebServiceDispatcher() {
            // Every priority gets its lists before the worker starts, so later dictionary lookups
            // by priority always find an entry.
            foreach (RequestPriority priority in Enum.GetValues(typeof(RequestPriority))) {
                if (!_requests.ContainsKey(priority))
                    _requests[priority] = new List<IRequest>();
                if (!_responses.ContainsKey(priority))
                    _responses[priority] = new List<IResponse>();
            }
            // A background thread does not keep the process alive; the loop has no exit, so it
            // runs until the process ends.
            new Thread(() => ProcessRequests()) { IsBackground = true, Priority = ThreadPriority.Normal }.Start();
        }

        #region Services

        /// <summary>
        /// A second Register with the same type name keeps the first client, and the new URL and
        /// credentials are ignored.
        /// </summary>
        public void Register(object serverObj, string serverURL, string userName, string password) {
            string serverID = GetServerID(serverObj);
            if (!_webServices.ContainsKey(serverID))
                _webServices[serverID] = new WebServiceClient(serverURL, userName, password);
        }

        #endregion

        #region Request Queues

        /// <summary>
        /// A request for an unregistered server is dropped without error; asStream is only passed
        /// on to the GetRequest.
        /// </summary>
        public void Get(object serverObj, string urlPath, IDictionary<string, string> urlParams, RequestPriority priority, object state = null, bool asStream = false) {
            string serverID = GetServerID(serverObj);
            if (_webServices.ContainsKey(serverID)) {
                lock (_requests[priority])
                    _requests[priority].Add(new GetRequest(serverID, urlPath, urlParams, priority, state, asStream));
                // Set after the add, so the worker that wakes finds the request in the list.
                _waitEvent.Set();
            }
        }

        public void Post(object serverObj, string urlPath, IDictionary<string, string> urlParams, string content, RequestPriority priority, object state = null) {
            string serverID = GetServerID(serverObj);
            if (_webServices.ContainsKey(serverID)) {
                lock (_requests[priority])
                    _requests[priority].Add(new PostRequest(serverID, urlPath, urlParams, content, priority, state));
                _waitEvent.Set();
            }
        }

        public void Put(object serverObj, string urlPath, IDictionary<string, string> urlParams, string content, RequestPriority priority, object state = null) {
            string serverID = GetServerID(serverObj);
            if (_webServices.ContainsKey(serverID)) {
                lock (_requests[priority])
                    _requests[priority].Add(new PutRequest(serverID, urlPath, urlParams, content, priority, state));
                _waitEvent.Set();
            }
        }

        /// <summary>
        /// Worker loop: records pool thread counts, drains the queues in priority order, then waits
        /// for a signal or the timeout.
        /// </summary>
        private void ProcessRequests() {
            while (true) {
                try {
                    int threads, ioAsynThreads;
                    ThreadPool.GetAvailableThreads(out threads, out ioAsynThreads);
                    if (StatsEnabled) {
                        WebServiceStats.Instance.AvailableThreads = threads;
                        WebServiceStats.Instance.AvailableIoAsynThreds = ioAsynThreads;
                    }

                    // Each queue is emptied before the next is read, so a High request added while
                    // Low ones are sent waits for the pass to end; the event it set makes the next
                    // pass start at once.
                    foreach (RequestPriority priority in Enum.GetValues(typeof(RequestPriority))) {
                        if (StatsEnabled)
                            WebServiceStats.Instance.RequestsQueued[priority] = _requests[priority].Count;
                        while (_requests[priority].Count > 0) {
                            IRequest request;
                            // Only this worker removes, so the list still holds one here.
                            lock (_requests[priority]) {
                                request = _requests[priority][0];
                                _requests[priority].RemoveAt(0);
                            }

                            if (_webServices.ContainsKey(request.Id)) {
                                // Execute returns the byte count used for stats; the reply arrives
                                // later through ReceiveCallback.
                                long bytesSent = request.Execute(_webServices[request.Id], new CompletionCallback(ReceiveCallback));
                                if (StatsEnabled)
                                    WebServiceStats.Instance.RequestSent(request, bytesSent, _requests[priority].Count);
                                if (OnRequestSent != null)
                                    OnRequestSent(request);
                            }
                        }
                    }
                } catch (Exception ex) {
                    // An exception ends only the current pass: the request that threw was already
                    // dequeued, and the rest are sent on the next pass.
                    Trace.WriteLine(ex.Message);
                }
                // Waits up to ProcessIdleTime ms, 500 by default, or until an enqueue sets the
                // event.
                _waitEvent.WaitOne(ProcessIdleTime);
            }
        }

        #endregion

        #region Response Queue

        /// <summary>
        /// Completion handler for every request: ends the async call, wraps its value, and queues
        /// exactly one Response whatever the outcome.
        /// </summary>
        private void ReceiveCallback(IAsyncResult result) {
            AsyncResult asyncResult = (AsyncResult)result;
            // AsyncState is expected to hold the request itself; the as-cast gives null otherwise.
            IRequest request = asyncResult.AsyncState as IRequest;
            object unknownDelegate = asyncResult.AsyncDelegate;
            try {
                // The invoked delegate's type decides the reply kind: text from
                // AsyncWebServerCaller, a Stream from AsyncWebServerStreamCaller.
                if (unknownDelegate is AsyncWebServerCaller) {
                    string returnValue = (unknownDelegate as AsyncWebServerCaller).EndInvoke(result);
                    var newResponse = new Response(request, returnValue, returnValue != null);
                    // A null reply counts as failure and is passed as -1 bytes; otherwise bytes
                    // are counted in UTF-8, so "héllo" counts 6.
                    ResponseQueued(newResponse, returnValue == null ? -1 : Encoding.UTF8.GetByteCount(returnValue));
                } else if (unknownDelegate is AsyncWebServerStreamCaller) {
                    Stream returnValue = (unknownDelegate as AsyncWebServerStreamCaller).EndInvoke(result);
                    var newResponse = new Response(request, returnValue, returnValue != null);
                    // Stream.Length throws on streams that cannot seek; the catch then queues a
                    // failed response instead.
                    ResponseQueued(newResponse, returnValue == null ? -1 : returnValue.Length);
                } else {
                    // An unrecognised delegate type gives a failed response with no data.
                    ResponseQueued(new Response(request, false), -1);
                }
            } catch (Exception ex) {
                // A call that throws is queued as a failure, so its caller still gets a reply.
                Trace.WriteLine(ex.Message);
                ResponseQueued(new Response(request, false), -1);
            }
        }

        /// <summary>
        /// Adds the response to its priority's queue; a negative byte count marks a failed call,
        /// which has no result.
        /// </summary>
        private void ResponseQueued(IResponse response, long bytesReceived) {
            // The add runs under the same per-priority lock as GetResponses, so a response is
            // never lost between its scan and its removal.
            lock (_responses[response.Priority])
                _responses[response.Priority].Add(response);
            if (StatsEnabled)
                WebServiceStats.Instance.ResponseQueued(response.Priority, bytesReceived, _responses[response.Priority].Count);
            if (OnResponseReceived != null)
                OnResponseReceived(response);
        }

        /// <summary>
        /// Removes and returns every queued response whose Id equals the caller's type name, High
        /// first; an unregistered caller gets an empty list.
        /// </summary>
        public IList<IResponse> GetResponses(object senderServer) {
            List<IResponse> result = new List<IResponse>();
            string serverID = GetServerID(senderServer);

            if (_webServices.ContainsKey(serverID)) {
                foreach (RequestPriority priority in Enum.GetValues(typeof(RequestPriority))) {
                    List<IResponse> toDelete = new List<IResponse>();
                    lock (_responses[priority]) {
                        foreach (IResponse response in _responses[priority].ToArray()) {
                            if (response.Id == serverID) {
                                toDelete.Add(response);
                                result.Add(response);
                            }
                        }
                        // Removal runs once after the scan, still inside the lock, so no response
                        // queued by another thread is added in between.
                        _responses[priority].RemoveAll(response => toDelete.Contains(response));
                    }
                    if (StatsEnabled)
                        WebServiceStats.Instance.ResponsesQueued[priority] = _responses[priority].Count;
                }
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Uses the type name without its namespace, so same-named classes in different namespaces
        /// share a key; a null service throws.
        /// </summary>
        private static string GetServerID(object service) {
            return service.GetType().Name;
        }
    }

    /// <summary>
    /// Id holds the key from GetServerID; it routes the request to its client and, once copied into
    /// the Response, back to GetResponses.
    /// </summary>
    public interface IRequest {
        string Id { get; set; }
        string UrlPath { get; set; }
        IDictionary<string, string> UrlParams { get; set; }
        object State { get; set; }
        RequestPriority Priority { get; set; }
        long Execute(WebServiceClient client, CompletionCallback callback);
    }

    /// <summary>
    /// Passes the request's fields to the Request base, so each response keeps the Id, priority and
    /// State of its request.
    /// </summary>
    public class Response: Request, IResponse, IRequest {
        public string StringResult { get; set; }
        public Stream StreamResult { get; set; }
        public bool Success { get; set; }
        public bool IsStream { get; set; }
        public bool IsDataAvailable { get; set; }

        public Response(IRequest request, string returnValue, bool success = true)
            : base(request.Id, request.UrlPath, request.UrlParams, request.Priority, request.State) {
            StringResult = returnValue;
            Success = success;
            IsStream = false;
            // Set even when the value is null and success is false, so Success must be checked as
            // well.
            IsDataAvailable = true;
        }

        public Response(IRequest request, Stream returnValue, bool success = true)
            : base(request.Id, request.UrlPath, request.UrlParams, request.Priority, request.State) {
            StreamResult = returnValue;
            Success = success;
            IsStream = true;
            IsDataAvailable = true;
        }

        /// <summary>
        /// Used for failures: both results stay null and IsDataAvailable is false.
        /// </summary>
        public Response(IRequest request, bool success)
            : base(request.Id, request.UrlPath, request.UrlParams, request.Priority, request.State) {
            Success = success;
            IsStream = false;
            IsDataAvailable = false;
        }
    }

    /// <summary>
    /// Counters updated by the worker and by ReceiveCallback; RequestSent and ResponseQueued change
    /// them under lock(this).
    /// </summary>
    public class WebServiceStats {
        public static WebServiceStats Instance = new WebServiceStats();

        public int AvailableThreads { get; internal set; }
        public int AvailableIoAsynThreds { get; internal set; }
        
        public Dictionary<RequestPriority, int> RequestsQueued { get; internal set; }
        public Dictionary<RequestPriority, int> RequestsSent { get; internal set; }

        public Dictionary<RequestPriority, int> ResponsesCompleted { get; internal set; }
        public Dictionary<RequestPriority, int> ResponsesQueued { get; internal set; }
        public Dictionary<RequestPriority, int> ResponsesFailed { get; internal set; }

        public long BytesSent { get; internal set; }
        public long BytesReceived { get; internal set; }
        
        /// <summary>
        /// Bytes counted since LastUpdate; UpdateSpeeds turns them into rates and resets them.
        /// </summary>
        public long BytesSentTemp { get; internal set; }
        public long BytesReceivedTemp { get; internal set; }
        public long DownloadSpeed { get; internal set; }
        public long UploadSpeed { get; internal set; }
        public DateTime LastUpdate { get; internal set; }
        public string LastRequest { get; internal set; }

        protected WebServiceStats() {
            RequestsQueued = new Dictionary<RequestPriority, int>();
            foreach (RequestPriority priority in Enum.GetValues(typeof(RequestPriority))) {
                RequestsQueued[priority] = 0;
            }
            RequestsSent = new Dictionary<RequestPriority, int>();
            foreach (RequestPriority priority in Enum.GetValues(typeof(RequestPriority))) {
                RequestsSent[priority] = 0;
            }
            ResponsesCompleted = new Dictionary<RequestPriority, int>();
            foreach (RequestPriority priority in Enum.GetValues(typeof(RequestPriority))) {
                ResponsesCompleted[priority] = 0;
            }
            ResponsesQueued = new Dictionary<RequestPriority, int>();
            foreach (RequestPriority priority in Enum.GetValues(typeof(RequestPriority))) {
                ResponsesQueued[priority] = 0;
            }
            ResponsesFailed = new Dictionary<RequestPriority, int>();
            foreach (RequestPriority priority in Enum.GetValues(typeof(RequestPriority))) {
                ResponsesFailed[priority] = 0;
            }
            LastUpdate = DateTime.Now;
            LastRequest = "";
        }

        internal void RequestSent(IRequest request, long bytes, int queued) {
            lock (this) {
                // The passed count is taken after the dequeue, so it overwrites the value the
                // worker stored before draining.
                RequestsQueued[request.Priority] = queued;
                RequestsSent[request.Priority]++;
                BytesSent += bytes;
                BytesSentTemp += bytes;
                LastRequest = request.UrlPath;
                UpdateSpeeds();
            }
        }

        internal void ResponseQueued(RequestPriority priority, long bytes, int queued) {
            lock (this) {
                ResponsesQueued[priority] = queued;
                // A negative count marks a failed call; only successes add to the received byte
                // totals.
                if (bytes < 0) {
                    ResponsesFailed[priority]++;
                } else {
                    ResponsesCompleted[priority]++;
                    BytesReceived += bytes;
                    BytesReceivedTemp += bytes;
                }
                UpdateSpeeds();
            }
        }

        /// <summary>
        /// Speeds are the bytes since LastUpdate over the seconds since then, renewed at most once
        /// a second.
        /// </summary>
        private void UpdateSpeeds() {
            // For example, 3000 bytes sent over 1.5 seconds sets UploadSpeed to 2000; under one
            // second nothing changes and the bytes keep adding up.
            double seconds = (DateTime.Now - LastUpdate).TotalSeconds;
            if (seconds >= 1) {
                UploadSpeed = (long)(BytesSentTemp / seconds);
                DownloadSpeed = (long)(BytesReceivedTemp / seconds);
                BytesSentTemp = 0;
                BytesReceivedTemp = 0;
                LastUpdate = DateTime.Now;
            }
        }

        public override string ToString() {
            string result = "";
            result += string.Format("Available Threads: {0}\n", AvailableThreads);
            // Each count line gives the total and then High/Normal/Low, as in "Requests Queued: 7
            // (4/2/1)".
            result += string.Format("Requests Queued: {0} ({1}/{2}/{3})\n", RequestsQueued[RequestPriority.High] + RequestsQueued[RequestPriority.Normal] + RequestsQueued[RequestPriority.Low], RequestsQueued[RequestPriority.High], RequestsQueued[RequestPriority.Normal], RequestsQueued[RequestPriority.Low]);
            result += string.Format("Requests Sent: {0} ({1}/{2}/{3})\n", RequestsSent[RequestPriority.High] + RequestsSent[RequestPriority.Normal] + RequestsSent[RequestPriority.Low], RequestsSent[RequestPriority.High], RequestsSent[RequestPriority.Normal], RequestsSent[RequestPriority.Low]);
            result += string.Format("Responses Completed: {0} ({1}/{2}/{3})\n", ResponsesCompleted[RequestPriority.High] + ResponsesCompleted[RequestPriority.Normal] + ResponsesCompleted[RequestPriority.Low], ResponsesCompleted[RequestPriority.High], ResponsesCompleted[RequestPriority.Normal], ResponsesCompleted[RequestPriority.Low]);
            result += string.Format("Responses Failed: {0} ({1}/{2}/{3})\n", ResponsesFailed[RequestPriority.High] + ResponsesFailed[RequestPriority.Normal] + ResponsesFailed[RequestPriority.Low], ResponsesFailed[RequestPriority.High], ResponsesFailed[RequestPriority.Normal], ResponsesFailed[RequestPriority.Low]);
            result += string.Format("Responses Queued: {0} ({1}/{2}/{3})\n", ResponsesQueued[RequestPriority.High] + ResponsesQueued[RequestPriority.Normal] + ResponsesQueued[RequestPriority.Low], ResponsesQueued[RequestPriority.High], ResponsesQueued[RequestPriority.Normal], ResponsesQueued[RequestPriority.Low]);
            result += string.Format("Bytes Sent: {0}\n", BytesSent);
            result += string.Format("Bytes Received: {0}\n", BytesReceived);
            result += string.Format("Download Speed: {0} B/s\n", DownloadSpeed);
            result += string.Format("Upload Speed: {0} B/s\n", UploadSpeed);
            return result;
        }
    }

    /// <summary>
    /// The two delegate shapes ReceiveCallback recognises: URL and content in, text or a Stream
    /// out.
    /// </summary>
    public delegate string AsyncWebServerCaller(string url, string content);
    public delegate Stream AsyncWebServerStreamCaller(string url, string content);
    /// <summary>
    /// Same shape as AsyncCallback, so it receives the IAsyncResult that ReceiveCallback casts to
    /// AsyncResult.
    /// </summary>
    public delegate void CompletionCallback(IAsyncResult result);
}
