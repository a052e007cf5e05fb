/*
 * Tests the request dispatcher, its counters and events, the local registry and the result parsers
 * against an in-process HTTP echo listener. The listener starts once, when the static EchoUrl is
 * first initialised, and every test that registers a server points it at that URL. Each test
 * registers its own marker object and reads back only that object's responses through Collect, so
 * replies meant for other tests do not get mixed in. The stats test records baseline counts first
 * and asserts only lower bounds, because the shared singletons keep counting across tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using CoreWebServices;
using GalmeVan.Server.Results;
using WebServicesCommon;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Marker objects that serve only as dispatcher keys. UnregisteredServer is never passed to
    /// Register.
    /// </summary>
    class EchoServer { }
    class StatsServer { }
    class UnregisteredServer { }

    /// <summary>
    /// Joining the "Back end" collection gives this class the shared StubFixture, and its tests run
    /// one after another with the other back-end tests.
    /// </summary>
    [Collection("Back end")]
    public class CoreTests
    {
        /// <summary>
        /// Static initialisation runs StartEcho once, so every test in the class shares one
        /// listener thread and one port.
        /// </summary>
        private static readonly string EchoUrl = StartEcho();

        /// <summary>
        /// Answers "METHOD url body"; 404 for paths under /missing.
        /// </summary>
        private static string StartEcho()
        {
            // Random.Next excludes its upper bound, so the port lies between 20000 and 59999.
            string url = "http://127.0.0.1:" + new Random().Next(20000, 60000) + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                // The loop never exits. IsBackground lets the process end even while GetContext is
                // blocked.
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    // A GET has an empty body, so the echo ends in a trailing space. That is why
                    // the expected GET reply is "GET /things?q=a%20b ".
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    byte[] answer = Encoding.UTF8.GetBytes(context.Request.HttpMethod + " " + context.Request.RawUrl + " " + body);
                    // StartsWith matches the raw URL including any query, so "/missing?x=1" also
                    // gets 404.
                    context.Response.StatusCode = context.Request.RawUrl.StartsWith("/missing") ? 404 : 200;
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            // HttpListener prefixes must end in "/". The returned base URL drops it, so that
            // request paths starting with "/" can be appended.
            return url.TrimEnd('/');
        }

        private static List<IResponse> Collect(object server, int count)
        {
            List<IResponse> responses = new List<IResponse>();
            // Until polls every 40 ms for up to 20 seconds and adds each batch GetResponses
            // returns. Its result is ignored, so on timeout Collect returns fewer than count
            // responses, and the caller's assertions fail instead.
            StubFixture.Until(() => { responses.AddRange(WebServiceDispatcher.Instance.GetResponses(server)); return responses.Count >= count; });
            return responses;
        }

        [Fact]
        public void DispatcherSendsEachVerbAndReturnsResponsesPerServer()
        {
            WebServiceDispatcher dispatcher = WebServiceDispatcher.Instance;
            EchoServer echo = new EchoServer();
            dispatcher.Register(echo, EchoUrl, null, null);
            // This request goes to a server that was never registered, and the final assertion
            // expects nothing to come back for that type.
            dispatcher.Get(new UnregisteredServer(), "/ignored", null, RequestPriority.High, "none");
            dispatcher.Put(echo, "/things/1", null, "{\"n\":2}", RequestPriority.Low, "put");
            dispatcher.Post(echo, "/things", null, "{\"n\":1}", RequestPriority.Normal, "post");
            // Expects the space in "a b" to be sent as %20 in the query, with UrlPath keeping only
            // "/things".
            dispatcher.Get(echo, "/things", new Dictionary<string, string> { { "q", "a b" } }, RequestPriority.High, "get");

            // Keying by the State argument lets requests sent at different priorities be checked
            // regardless of arrival order. ToDictionary throws if two responses share a State.
            Dictionary<object, IResponse> byState = Collect(echo, 3).ToDictionary(r => r.State);
            Assert.Equal(3, byState.Count);
            Assert.Equal("GET /things?q=a%20b ", byState["get"].StringResult);
            Assert.Equal("POST /things {\"n\":1}", byState["post"].StringResult);
            Assert.Equal("PUT /things/1 {\"n\":2}", byState["put"].StringResult);
            Assert.Equal("/things", byState["get"].UrlPath);
            Assert.Equal(RequestPriority.Low, byState["put"].Priority);
            Assert.Empty(dispatcher.GetResponses(new UnregisteredServer()));
        }

        [Fact]
        public void StatsCountRequestsAndResponsesAndEventsFire()
        {
            WebServiceDispatcher dispatcher = WebServiceDispatcher.Instance;
            WebServiceStats stats = WebServiceStats.Instance;
            StatsServer server = new StatsServer();
            dispatcher.Register(server, EchoUrl, null, null);
            // Baselines are read before sending, because RequestsSent and the other counters are
            // shared singletons that earlier tests have already raised.
            int sent = stats.RequestsSent[RequestPriority.Normal], completed = stats.ResponsesCompleted[RequestPriority.Normal];
            int failed = stats.ResponsesFailed[RequestPriority.Normal];
            long bytesSent = stats.BytesSent, bytesReceived = stats.BytesReceived;
            List<string> events = new List<string>();
            // LastRequest is read as the request is sent, on the dispatcher's own thread.
            WebServiceDispatcher.RequestDelegate onSent = r => { if (r.Id == "StatsServer") lock (events) events.Add("sent " + stats.LastRequest); };
            WebServiceDispatcher.ResponseDelegate onReceived = r => { if (r.Id == "StatsServer") lock (events) events.Add("received " + r.UrlPath); };
            dispatcher.OnRequestSent += onSent;
            dispatcher.OnResponseReceived += onReceived;
            try
            {
                dispatcher.Post(server, "/counted", null, "12345", RequestPriority.Normal);
                Collect(server, 1);
                dispatcher.Get(server, "/missing", null, RequestPriority.Normal);
                IResponse missing = Collect(server, 1)[0];
                Assert.Null(missing.StringResult);
                Assert.False(missing.Success);
                // Four entries means both "sent" and both "received" events fired for the two
                // requests.
                StubFixture.Until(() => { lock (events) return events.Count == 4; });
            }
            finally
            {
                // Unsubscribing in finally stops these handlers from running, or touching events,
                // during later tests.
                dispatcher.OnRequestSent -= onSent;
                dispatcher.OnResponseReceived -= onReceived;
            }

            // Other tests' requests may still be on their way, so the counts are at least ours.
            Assert.InRange(stats.RequestsSent[RequestPriority.Normal], sent + 2, int.MaxValue);
            Assert.InRange(stats.ResponsesCompleted[RequestPriority.Normal], completed + 1, int.MaxValue);
            Assert.InRange(stats.ResponsesFailed[RequestPriority.Normal], failed + 1, int.MaxValue);
            // The bound counts path plus body for each request: "/counted12345" is 13 characters
            // and "/missing" is 8, so at least 21 bytes more than the baseline.
            Assert.InRange(stats.BytesSent, bytesSent + "/counted12345".Length + "/missing".Length, long.MaxValue);
            // "POST /counted 12345" is 19 characters. Only the 200 reply's echo enters the bound,
            // and the 404 body adds nothing to it.
            Assert.InRange(stats.BytesReceived, bytesReceived + "POST /counted 12345".Length, long.MaxValue);
            // Sorting removes the thread-dependent order. "sent /counted" shows that LastRequest
            // held the path when the send event fired.
            Assert.Equal(new[] { "received /counted", "received /missing", "sent /counted", "sent /missing" }, events.OrderBy(e => e));
            Assert.Contains("Requests Sent: ", stats.ToString());
        }

        [Fact]
        public void RegistryValuesSurviveSaveSessionAndANewInstance()
        {
            // The "not-yet" subfolder is never created here. The second manager can read values
            // back only because SaveSession succeeded on that path.
            string folder = Path.Combine(StubFixture.NewFolder(), "not-yet");
            RegistryManager registry = new RegistryManager(null, null, null, folder);
            registry.SetLocalProperty("a", "k1", "v1");
            // The quotes in the value test that saving and loading escape them.
            registry.SetLocalProperties("a", new Dictionary<string, string> { { "k2", "v \"2\"" } });
            registry.SetLocalProperty("b", "k", "gone");
            registry.DeleteLocalSection("b");
            registry.SaveSession();

            RegistryManager again = new RegistryManager(null, null, null, folder);
            Assert.Equal("v1", again.GetLocalProperty("a", "k1"));
            Assert.Equal("v \"2\"", again.GetLocalProperty("a", "k2"));
            Assert.Equal(new[] { "k1", "k2" }, again.GetLocalPropertyKeys("a"));
            // DeleteLocalSection removed "b" entirely, and a missing key reads back as an empty
            // string, not null.
            Assert.Equal("", again.GetLocalProperty("b", "k"));
            Assert.Equal("", again.GetLocalProperty("a", "missing"));
            // The segment "bad" has no "=", so it is dropped while the valid pairs on both sides
            // are kept.
            Assert.Equal(new Dictionary<string, string> { { "x", "1" }, { "y", "2" } }, Utilities.MapToDictionary("x=1;bad;y=2"));
        }

        [Fact]
        public void ResultParsingFallsBackOnBadInput()
        {
            Competitions competitions = new Competitions();
            competitions.parseJSON("[{\"competitionId\":\"X\",\"startDate\":\"not a date\",\"fixtures\":[{\"fixtureId\":\"F\",\"teamAScore\":\"7\"}]}]");
            // The unparseable startDate falls back to a date about a year ahead. Only the year is
            // compared.
            Assert.Equal(DateTime.Now.AddYears(1).Year, competitions[0].startDate.Year);
            Assert.Equal(7, competitions[0].fixtures[0].teamAScore);
            // Parsing invalid JSON leaves the collection empty, which also discards the
            // competition parsed just before.
            competitions.parseJSON("not json");
            Assert.Empty(competitions);

            News news = new News();
            // The "video" item is dropped and only the text item is kept.
            news.parseJSON("{\"items\":[{\"type\":\"video\"},{\"type\":\"text\",\"message\":\"hi\"}]}");
            Assert.Equal("hi", Assert.IsType<TextNewsItem>(Assert.Single(news)).message);

            ShopActivity activity = new ShopActivity("x", ShopActivity.ShopActivityType.purchased);
            activity.parseJSON("{\"shop_item_id\":\"ball\",\"activity_type\":\"Purchased\"}");
            // The capitalised "Purchased" does not match the purchased value, and parsing sets
            // dismissed.
            Assert.Equal(ShopActivity.ShopActivityType.dismissed, activity.activityType);
        }
    }
}
