/*
 * A process-wide HTTP server on HttpListener that dispatches requests to handlers registered by
 * verb and path pattern. Start listens on every host at port 5080, starts the WebSocket manager
 * and runs an accept loop that gives each request its own task. HandleAsync adds CORS headers,
 * answers preflight requests, picks the most literal matching route and runs its handler. It
 * closes the response in every case. Route segments starting with ":" capture the request's
 * URL-decoded segment under that name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using EmbedIO;
using Newtonsoft.Json;
using PrilaNor.Helper;

namespace PrilaNor.Web
{
    public class WebServerConnectionEvent
    {
        public bool IsConnected { get; }

        public WebServerConnectionEvent(bool isConnected)
        {
            IsConnected = isConnected;
        }
    }

    /// <summary>
    /// The program's HTTP server on port 5080; a route's path may hold ":name" parameters.
    /// </summary>
    public class GlobalWebServer
    {
        /// <summary>
        /// The prefix uses the * host, so requests to any host name on this port are accepted.
        /// </summary>
        public const int Port = 5080;

        private static readonly object _instanceLock = new object();
        private static GlobalWebServer _instance;

        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        /// <summary>
        /// Guarded by locking the list itself, since registration and matching can run on different
        /// threads.
        /// </summary>
        private readonly List<Route> _routes = new List<Route>();
        private readonly LoggerService Logger = new LoggerService("GlobalWebServer");
        /// <summary>
        /// A new listener is created on each Start after a Stop; the accept loop keeps its own
        /// reference.
        /// </summary>
        private HttpListener _listener;

        public BehaviorEvent<WebServerConnectionEvent> Connected { get; } = new BehaviorEvent<WebServerConnectionEvent>();

        private GlobalWebServer() { }

        public static GlobalWebServer GetInstance()
        {
            lock (_instanceLock)
            {
                // Created on first use; the lock makes concurrent first calls share one instance.
                return _instance ??= new GlobalWebServer();
            }
        }

        public void Start()
        {
            // A second Start while listening does nothing, so the accept loop is not doubled.
            if (_listener?.IsListening == true) return;

            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://*:{Port}/");
            _listener.Start();
            WebSocketManager.GetInstance().Start();
            // The loop receives the listener itself, so after Stop nulls the field it still checks
            // the closed listener and ends.
            _ = Task.Run(() => AcceptLoop(_listener));
            Logger.Log($"GlobalWebServer initialized on port {Port}.");
            Connected.Emit(new WebServerConnectionEvent(true));
        }

        public void Stop()
        {
            if (_listener == null) return;
            // Closing makes the pending GetContextAsync throw, which ends the accept loop.
            _listener.Close();
            _listener = null;
            WebSocketManager.GetInstance().Stop();
            Connected.Emit(new WebServerConnectionEvent(false));
        }

        public void RegisterRoute(string path, Func<IHttpContext, Dictionary<string, string>, Task> handler, HttpVerbs verb)
        {
            var route = new Route(verb, path, handler);
            lock (_routes)
            {
                // Registering the same verb and segments again replaces the handler. Parameter
                // names count, so /a/:id and /a/:name stay two separate routes.
                _routes.RemoveAll(r => r.Verb == verb && r.Segments.SequenceEqual(route.Segments, StringComparer.OrdinalIgnoreCase));
                _routes.Add(route);
            }
        }

        public static Task Json(IHttpContext ctx, object data, HttpStatusCode status = HttpStatusCode.OK)
        {
            // A status the handler set before stays unless another than OK is asked for.
            if (status != HttpStatusCode.OK)
                ctx.Response.StatusCode = (int)status;
            // Reference loops are skipped, and the body is sent as UTF-8 JSON.
            return ctx.SendStringAsync(JsonConvert.SerializeObject(data, JsonSettings), "application/json", Encoding.UTF8);
        }

        public Task SendJson(IHttpContext ctx, object data, HttpStatusCode status) => Json(ctx, data, status);

        /// <summary>The request body read as JSON; the default of T when the body is empty.</summary>
        public static async Task<T> ReadJsonBodyAsync<T>(IHttpContext ctx)
        {
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            // A whitespace-only body counts as empty; malformed JSON throws from DeserializeObject
            // to the caller.
            return string.IsNullOrWhiteSpace(body) ? default : JsonConvert.DeserializeObject<T>(body);
        }

        private async Task AcceptLoop(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContextAsync throws once the listener is closed, and the loop then
                    // returns quietly.
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                // Each request runs on its own task, so a slow handler does not delay accepting
                // others.
                _ = Task.Run(() => HandleAsync(context));
            }
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                // The front-end is a browser page from another origin.
                response.AddHeader("Access-Control-Allow-Origin", "*");
                // Preflight requests end here with 204 and no route lookup; the finally block
                // still closes the response.
                if (context.Request.HttpMethod == "OPTIONS")
                {
                    response.AddHeader("Access-Control-Allow-Methods", "GET, POST, PATCH, DELETE");
                    response.AddHeader("Access-Control-Allow-Headers", "Content-Type");
                    response.StatusCode = 204;
                    return;
                }

                var ctx = new HttpListenerHttpContext(context);
                Dictionary<string, string> parameters = null;
                // An HTTP method that does not parse as an HttpVerbs name gets no route, and so a
                // 404.
                var route = Enum.TryParse(context.Request.HttpMethod, true, out HttpVerbs verb)
                    ? Match(verb, context.Request.Url.AbsolutePath, out parameters)
                    : null;
                if (route == null)
                {
                    await Json(ctx, new { error = "Not found" }, HttpStatusCode.NotFound);
                    return;
                }
                // The handler writes its own response. If it throws, the catch tries to set 500,
                // which fails quietly once headers have been sent.
                await route.Handler(ctx, parameters);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error handling {context.Request.HttpMethod} {context.Request.Url.AbsolutePath}", ex);
                try { response.StatusCode = 500; } catch { }
            }
            finally
            {
                // Runs for every request, including OPTIONS and errors; a failure to close is
                // ignored.
                try { response.Close(); } catch { }
            }
        }

        /// <summary>The route for a request; literal segments win over parameters.</summary>
        private Route Match(HttpVerbs verb, string path, out Dictionary<string, string> parameters)
        {
            var segments = Route.Split(path);
            Route best = null;
            lock (_routes)
            {
                // Only routes with the request's verb and exactly its segment count are
                // considered.
                foreach (var route in _routes.Where(r => r.Verb == verb && r.Matches(segments)))
                {
                    // Matching shapes have equal length, so the ordinal order prefers a literal
                    // earlier in the path. E.g. for /a/b, route /a/b (11) beats /a/:id (10), and
                    // /a/:x (10) beats /:y/b (01). On equal shapes the first registered route
                    // wins.
                    if (best == null || string.CompareOrdinal(route.Shape, best.Shape) > 0)
                        best = route;
                }
            }
            // When nothing matches, the caller still gets an empty dictionary.
            parameters = best?.Parameters(segments) ?? new Dictionary<string, string>();
            return best;
        }

        private class Route
        {
            public HttpVerbs Verb { get; }
            public string[] Segments { get; }
            public Func<IHttpContext, Dictionary<string, string>, Task> Handler { get; }

            /// <summary>One character a segment: 1 for a literal, 0 for a parameter.</summary>
            public string Shape { get; }

            public Route(HttpVerbs verb, string path, Func<IHttpContext, Dictionary<string, string>, Task> handler)
            {
                Verb = verb;
                Segments = Split(path);
                Handler = handler;
                // E.g. /flights/:id/legs gives the shape 101.
                Shape = new string(Segments.Select(s => s.StartsWith(":") ? '0' : '1').ToArray());
            }

            /// <summary>
            /// Empty entries are dropped, so leading, trailing and doubled slashes do not matter:
            /// /a//b/ and a/b split alike.
            /// </summary>
            public static string[] Split(string path) => path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            public bool Matches(string[] segments) =>
                segments.Length == Segments.Length &&
                Segments.Zip(segments, (mine, theirs) => mine.StartsWith(":") || string.Equals(mine, theirs, StringComparison.OrdinalIgnoreCase)).All(m => m);

            public Dictionary<string, string> Parameters(string[] segments) =>
                Segments.Select((s, i) => (s, i)).Where(x => x.s.StartsWith(":"))
                    .ToDictionary(x => x.s.Substring(1), x => Uri.UnescapeDataString(segments[x.i]));
        }
    }
}
