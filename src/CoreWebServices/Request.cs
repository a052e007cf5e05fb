/*
 * Describes one queued HTTP call. Request holds the path, query values, priority and caller state.
 * Each subclass's Execute picks the matching WebServiceClient method and starts it asynchronously,
 * with the request itself passed as the call's async state. Execute returns the UTF-8 size of what
 * it sends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CoreWebServices {
    /// <summary>
    /// What the dispatcher queues: the server's Id, the bare UrlPath (managers match responses on
    /// it), the UrlParams that become the query string, and the caller's State.
    /// </summary>
    public class Request : IRequest {
        public string Id { get; set; }
        public string UrlPath { get; set; }
        public IDictionary<string, string> UrlParams { get; set; }
        public object State { get; set; }
        public RequestPriority Priority { get; set; }

        public Request(string id, string urlPath, IDictionary<string, string> urlParams, RequestPriority priority, object state) {
            Id = id;
            UrlPath = urlPath;
            UrlParams = urlParams;
            Priority = priority;
            State = state;
        }

        /// <summary>
        /// A plain request, such as a Response, has nothing to send.
        /// </summary>
        public virtual long Execute(WebServiceClient client, CompletionCallback callback) {
            return 0;
        }

        protected string Url {
            get {
                if (UrlParams == null || UrlParams.Count == 0)
                    return UrlPath;
                // Keys and values are percent-escaped, and a null value becomes empty. UrlPath
                // "/account/devices" with {device_id: "a b"} gives
                // "/account/devices?device_id=a%20b"; pairs follow the dictionary's order.
                return UrlPath + "?" + string.Join("&", UrlParams.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")).ToArray());
            }
        }

        /// <summary>
        /// Starts the call with this request as its AsyncState, which ReceiveCallback reads back;
        /// returns the bytes it sends.
        /// </summary>
        protected long Begin(AsyncWebServerCaller caller, string content, CompletionCallback callback) {
            // Passing this request as the state object is what lets the completion callback
            // recover it, with its UrlPath and State.
            caller.BeginInvoke(Url, content, new AsyncCallback(callback), this);
            // A null content adds nothing to the string, so "/ads" with "{}" counts 6 bytes.
            return Encoding.UTF8.GetByteCount(Url + content);
        }
    }

    public class GetRequest : Request {
        private bool asStream;

        public GetRequest(string id, string urlPath, IDictionary<string, string> urlParams, RequestPriority priority, object state, bool asStream)
            : base(id, urlPath, urlParams, priority, state) {
            this.asStream = asStream;
        }

        public override long Execute(WebServiceClient client, CompletionCallback callback) {
            if (!asStream)
                return Begin(client.Get, null, callback);
            // The stream call goes through a separate delegate type and GetStream, so it cannot
            // use Begin; its count is the URL alone.
            new AsyncWebServerStreamCaller(client.GetStream).BeginInvoke(Url, null, new AsyncCallback(callback), this);
            return Encoding.UTF8.GetByteCount(Url);
        }
    }

    public class PostRequest : Request {
        protected string content;

        public PostRequest(string id, string urlPath, IDictionary<string, string> urlParams, string content, RequestPriority priority, object state)
            : base(id, urlPath, urlParams, priority, state) {
            this.content = content;
        }

        public override long Execute(WebServiceClient client, CompletionCallback callback) {
            return Begin(client.Post, content, callback);
        }
    }

    /// <summary>
    /// Inherits the content field from PostRequest and changes only the verb sent.
    /// </summary>
    public class PutRequest : PostRequest {
        public PutRequest(string id, string urlPath, IDictionary<string, string> urlParams, string content, RequestPriority priority, object state)
            : base(id, urlPath, urlParams, content, priority, state) {
        }

        public override long Execute(WebServiceClient client, CompletionCallback callback) {
            return Begin(client.Put, content, callback);
        }
    }
}
