/*
 * Runs an in-process HTTP server on a free loopback port so ApiClient can be exercised end to end.
 * A background thread takes one request at a time and records it with the /api/v1 prefix stripped.
 * Whatever Handler currently holds then builds the reply. Standard supplies canned OpenRouter-like
 * answers keyed on path and bearer token, and Dispose closes the listener, which ends the serving
 * loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using OpenRouterGui;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpenRouterGui.Tests;

// A listener on 127.0.0.1 that answers each request through Handler and
// keeps what it was sent.
internal sealed class FakeOpenRouter : IDisposable
{
    public sealed class Request
    {
        /// <summary>
        /// Path has the /api/v1 prefix removed, and Auth is "" when no Authorization header was
        /// sent.
        /// </summary>
        public string Method, Path, Auth, Body;
    }

    private readonly HttpListener _listener = new HttpListener();
    /// <summary>
    /// Entries are added under a lock from the server thread.
    /// </summary>
    public readonly List<Request> Requests = new List<Request>();
    /// <summary>
    /// Handler is read once per request, so a test can swap it between calls. It answers 404 until
    /// replaced.
    /// </summary>
    public Func<Request, (int Status, string Body)> Handler = r => (404, "");

    public FakeOpenRouter()
    {
        // Binding port 0 lets the OS choose a free port, which is released so HttpListener can
        // take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // BaseUrl carries /api/v1 so the client sees real-looking paths, and Serve strips the
        // prefix again.
        BaseUrl = "http://127.0.0.1:" + port + "/api/v1";
        _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        _listener.Start();
        // A background thread does not keep the test process alive.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public string BaseUrl { get; }

    public ApiClient Client() => new ApiClient(BaseUrl);

    private void Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContext throws once Dispose closes the listener, which ends the loop.
            try { context = _listener.GetContext(); }
            catch { return; }
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            string path = context.Request.Url.AbsolutePath;
            // Substring(7) drops the seven characters of "/api/v1".
            var request = new Request
            {
                Method = context.Request.HttpMethod,
                Path = path.StartsWith("/api/v1", StringComparison.Ordinal) ? path.Substring(7) : path,
                Auth = context.Request.Headers["Authorization"] ?? "",
                Body = body,
            };
            lock (Requests) Requests.Add(request);
            (int status, string answer) = Handler(request);
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            // The response length is set before the body is written.
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    // A plain OpenRouter: /key for "sk-api", /credits for "sk-mgmt", the given
    // models, and chat replies that echo the model and the message count.
    public static (int, string) Standard(Request r, string models = "[]")
    {
        switch (r.Path)
        {
            case "/key":
                return r.Auth == "Bearer sk-api"
                    ? (200, "{\"data\":{\"usage\":1.5,\"usage_daily\":0.25,\"usage_weekly\":0.5,\"usage_monthly\":1,\"limit\":5,\"limit_remaining\":3.5}}")
                    : (401, "{\"error\":{\"message\":\"bad key\"}}");
            case "/credits":
                return r.Auth == "Bearer sk-mgmt"
                    ? (200, "{\"data\":{\"total_credits\":10,\"total_usage\":3.25}}")
                    : (403, "");
            case "/models":
                return (200, "{\"data\":" + models + "}");
            case "/chat/completions":
                // The reply "model got N" counts every sent message, including any system prompt.
                var doc = Json.AsObject(Json.Parse(r.Body));
                string reply = Json.GetString(doc, "model") + " got " + Json.AsArray(Json.Get(doc, "messages")).Count;
                return (200, Json.WriteCompact(new JsonObject { { "choices", new List<object> { new JsonObject { { "message", new JsonObject { { "content", reply } } } } } } }));
        }
        return (404, "");
    }

    /// <summary>
    /// The environment lookup answers only EnvApiKey, with the given value.
    /// </summary>
    public static Settings MemorySettings(string envApiKey = null) =>
        new Settings(new MemorySettingsStore(), name => name == Settings.EnvApiKey ? envApiKey : null, new NullProtector());

    public void Dispose() => _listener.Close();
}
