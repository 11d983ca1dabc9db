using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OpenRouterGui {
    class ApiException : Exception { public ApiException(string message) : base(message) { } }

    sealed class ApiAuthException : ApiException { public ApiAuthException() : base("OpenRouter API key is invalid or missing") { } }

    // /credits needs a *Management* key; HTTP 401/403 there gets its own
    // message so the user knows why that one endpoint refuses their normal API key.
    sealed class ManagementAuthException : ApiException {
        public ManagementAuthException() : base("Management API key is invalid, or this is a normal API key (a separate Management key is required for /credits)") { }
    }

    sealed class KeyInfo {
        public double? Usage, UsageDaily, UsageWeekly, UsageMonthly, Limit, LimitRemaining;
    }

    sealed class CreditsInfo {
        public double? TotalCredits, TotalUsage;
    }

    sealed class ModelInfo {
        public string Id = "", Name = "";
        public double Created, ContextLength;
        public string PricingPrompt, PricingCompletion;
    }

    sealed class ChatMessage {
        public string Role, Content;
        public ChatMessage(string role, string content) { Role = role; Content = content; }
    }

    sealed class ApiClient {
        public const string DefaultBaseUrl = "https://openrouter.ai/api/v1";
        static readonly HttpClient Http;

        static ApiClient() {
            Http = CreateHttp();
            // prefer modern TLS (1.2 - 1.3 where available).
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13; }
            catch { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; }
        }

        // Timeouts are applied per request via CancellationTokenSource below,
        // not on the shared HttpClient - HttpClient.Timeout is process-wide and
        // the HttpClient is shared by every ApiClient.
        static HttpClient CreateHttp() {
            return new HttpClient {
                Timeout = System.Threading.Timeout.InfiniteTimeSpan,
                DefaultRequestHeaders = { UserAgent = { new ProductInfoHeaderValue(AppInfo.Name, AppInfo.Version) } }
            };
        }

        public string BaseUrl { get; } // trailing slash stripped by the ctor
        public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(10);
        public TimeSpan ChatTimeout    { get; set; } = TimeSpan.FromSeconds(120);

        public ApiClient(string baseUrl = null) {
            var b = (baseUrl == null || baseUrl.Trim().Length == 0) ? DefaultBaseUrl : baseUrl.Trim();
            // Paths are appended as "/key" and the like, so a trailing slash would produce a
            // double slash.
            BaseUrl = b.TrimEnd('/');
        }

        // OPENROUTER_BASE_URL is allowed ONLY when the host is loopback
        // (localhost/127.0.0.1/::1) - a user-supplied URL is otherwise silently
        // ignored to protect the API key. http (not just https) to loopback is
        // permitted.
        public static ApiClient CreateDefault() {
            var env = Environment.GetEnvironmentVariable("OPENROUTER_BASE_URL");
            return new ApiClient(IsLoopbackUrl(env) ? env : null);
        }

        public static bool IsLoopbackUrl(string url) {
            if (string.IsNullOrWhiteSpace(url)) return false;
            Uri u;
            // Only absolute http or https URIs pass; a relative or other-scheme value returns
            // false, which makes the caller use the default.
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out u)) return false;
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return false;
            return u.IsLoopback;
        }

        // Every timeout folds into one ApiException. All HTTP I/O is async and
        // cancellable; the total timeout is a single CancellationTokenSource
        // covering send + body read, and the caller's CancellationToken is linked
        // in so cancelling aborts the request instead of leaving it running.
        async Task<object> SendAsync(HttpMethod method, string path, string bearer, string jsonBody, TimeSpan timeout, CancellationToken ct = default(CancellationToken)) {
            // The caller's token and the timeout both cancel this linked source, so one token
            // covers the whole send and body read.
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
            using (var timeoutGuard = new CancellationTokenSource(timeout))
            using (timeoutGuard.Token.Register(() => { try { linked.Cancel(); } catch { } }))
            using (var req = new HttpRequestMessage(method, BaseUrl + path)) {
                if (!string.IsNullOrEmpty(bearer))
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                if (jsonBody != null)
                    req.Content = new StringContent(jsonBody, new UTF8Encoding(false), "application/json");
                HttpResponseMessage resp;
                try {
                    // ResponseHeadersRead returns once headers arrive, so the status can be
                    // checked before the body is read; the body read below still runs under the
                    // same timeout.
                    resp = await Http.SendAsync(req,
                        HttpCompletionOption.ResponseHeadersRead, linked.Token)
                        .ConfigureAwait(false);
                } catch (Exception ex) when (ct.IsCancellationRequested) {
                    throw new OperationCanceledException("cancelled", ex, ct);
                } catch (Exception ex) when (linked.IsCancellationRequested || ex is OperationCanceledException) {
                    throw new ApiException("could not reach OpenRouter: request timed out");
                } catch (Exception ex) {
                    throw new ApiException("could not reach OpenRouter: " + Innermost(ex));
                }
                using (resp) {
                    int code = (int)resp.StatusCode;
                    // Auth failures are raised before the body is read; only /credits maps to the
                    // Management-key message, every other path to the ordinary key message.
                    if (code == 401 || code == 403) {
                        throw path == "/credits" ? (ApiException)new ManagementAuthException() : new ApiAuthException();
                    }
                    byte[] body;
                    try {
                        // ReadAsByteArrayAsync takes no token, so cancelling disposes the response,
                        // which ends a stalled body read.
                        using (linked.Token.Register(resp.Dispose))
                            body = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    } catch (Exception ex) when (ct.IsCancellationRequested) {
                        throw new OperationCanceledException("cancelled", ex, ct);
                    } catch (Exception ex) when (linked.IsCancellationRequested || ex is OperationCanceledException) {
                        throw new ApiException("could not reach OpenRouter: request timed out");
                    } catch (Exception ex) {
                        throw new ApiException("could not reach OpenRouter: " + Innermost(ex));
                    }
                    if (code < 200 || code > 299) {
                        // report a short snippet of the error body
                        // (fall back to the reason phrase or bare status code when the body is empty)
                        int n = Math.Min(300, body.Length);
                        string snippet = Encoding.UTF8.GetString(body, 0, n).Trim();
                        if (snippet.Length == 0) snippet = string.IsNullOrEmpty(resp.ReasonPhrase) ? code.ToString() : resp.ReasonPhrase;
                        throw new ApiException("OpenRouter returned HTTP " + code + ": " + snippet);
                    }
                    // Only 2xx bodies reach the parser; a body that is not valid JSON becomes an
                    // ApiException carrying the parser's message.
                    try { return Json.Parse(Encoding.UTF8.GetString(body)); }
                    catch (Exception ex) { throw new ApiException("could not parse OpenRouter response: " + ex.Message); }
                }
            } }
        }

        // peel wrapper exceptions (e.g. AggregateException) off so user-visible
        // text is the actual .NET exception, not "System.AggregateException".
        static string Innermost(Exception ex) {
            while (ex.InnerException != null) ex = ex.InnerException;
            return ex.Message;
        }

        static IDictionary<string, object> RequireData(object doc) {
            // A missing or non-object "data" member throws, so fetchers reading single records
            // never return an all-null result silently.
            var data = Json.AsObject(Json.Get(Json.AsObject(doc), "data"));
            if (data == null) throw new ApiException("OpenRouter response missing 'data' object");
            return data;
        }

        // Async fetchers
        public async Task<KeyInfo> FetchKeyInfoAsync(string apiKey, CancellationToken ct = default(CancellationToken)) {
            var data = RequireData(await SendAsync(HttpMethod.Get, "/key", apiKey, null, RequestTimeout, ct).ConfigureAwait(false));
            return new KeyInfo {
                Usage = Json.GetDouble(data, "usage"),
                UsageDaily = Json.GetDouble(data, "usage_daily"),
                UsageWeekly = Json.GetDouble(data, "usage_weekly"),
                UsageMonthly = Json.GetDouble(data, "usage_monthly"),
                Limit = Json.GetDouble(data, "limit"),
                LimitRemaining = Json.GetDouble(data, "limit_remaining"),
            };
        }

        public async Task<CreditsInfo> FetchCreditsAsync(string managementKey, CancellationToken ct = default(CancellationToken)) {
            var data = RequireData(await SendAsync(HttpMethod.Get, "/credits", managementKey, null, RequestTimeout, ct).ConfigureAwait(false));
            return new CreditsInfo {
                TotalCredits = Json.GetDouble(data, "total_credits"),
                TotalUsage = Json.GetDouble(data, "total_usage"),
            };
        }

        public async Task<List<ModelInfo>> FetchModelsAsync(CancellationToken ct = default(CancellationToken)) {
            var doc = await SendAsync(HttpMethod.Get, "/models", null, null, RequestTimeout, ct).ConfigureAwait(false);
            var res = new List<ModelInfo>();
            var data = Json.AsArray(Json.Get(Json.AsObject(doc), "data"));
            // The model list is lenient: a missing "data" array gives an empty list, and
            // non-object entries are skipped below.
            if (data == null) return res;
            foreach (var item in data) {
                var m = Json.AsObject(item);
                if (m == null) continue;
                var pricing = Json.AsObject(Json.Get(m, "pricing"));
                res.Add(new ModelInfo {
                    Id = Json.GetString(m, "id") ?? "",
                    Name = Json.GetString(m, "name") ?? "",
                    Created = Json.GetDouble(m, "created") ?? 0,
                    ContextLength = Json.GetDouble(m, "context_length") ?? 0,
                    PricingPrompt = Json.GetString(pricing, "prompt"),
                    PricingCompletion = Json.GetString(pricing, "completion"),
                });
            }
            return res;
        }

        // The /chat/completions request body: an optional leading system
        // message, then the conversation messages IN ORDER, "stream" always
        // false, "temperature" only when present.
        public static string BuildChatBody(string modelId, IList<ChatMessage> messages, string systemPrompt, double? temperature = null) {
            var arr = new List<object>();
            // An empty or null system prompt adds no system message at all.
            if (!string.IsNullOrEmpty(systemPrompt))
                arr.Add(new JsonObject { { "role", "system" }, { "content", systemPrompt } });
            foreach (var m in messages)
                arr.Add(new JsonObject { { "role", m.Role }, { "content", m.Content } });
            var body = new JsonObject {
                { "model", modelId },
                { "messages", arr },
                { "stream", false },
            };
            // Temperature is omitted rather than sent as null, leaving the choice to the service.
            if (temperature.HasValue) body.Add("temperature", temperature.Value);
            return Json.WriteCompact(body);
        }

        public async Task<string> SendChatMessageAsync(string apiKey, string modelId, IList<ChatMessage> messages, string systemPrompt, double? temperature = null, CancellationToken ct = default(CancellationToken)) {
            string body = BuildChatBody(modelId, messages, systemPrompt, temperature);
            var doc = Json.AsObject(await SendAsync(HttpMethod.Post, "/chat/completions", apiKey, body, ChatTimeout, ct).ConfigureAwait(false));
            var choices = Json.AsArray(Json.Get(doc, "choices"));
            // A 2xx reply without choices may still carry an "error" object, whose message is
            // preferred when it has one.
            if (choices == null || choices.Count == 0) {
                // without choices, report the 'error' message if there is one
                string em = Json.GetString(Json.AsObject(Json.Get(doc, "error")), "message");
                if (!string.IsNullOrEmpty(em)) throw new ApiException("OpenRouter error: " + em);
                throw new ApiException("OpenRouter response had no choices");
            }
            // Only the first choice is used.
            var msg = Json.AsObject(Json.Get(Json.AsObject(choices[0]), "message"));
            return DecodeChatContent(Json.Get(msg, "content"));
        }

        // message.content is usually a string, but OpenRouter can return an
        // array of parts for some models - concatenate the "text" parts then.
        // Non-text parts are skipped; a body with no text content at all
        // is an error.
        public static string DecodeChatContent(object content) {
            var s = content as string;
            if (s != null) return s;
            var arr = Json.AsArray(content);
            if (arr != null) {
                var sb = new StringBuilder();
                foreach (var part in arr) {
                    var p = Json.AsObject(part);
                    if (p != null && Json.GetString(p, "type") == "text")
                        sb.Append(Json.GetString(p, "text") ?? "");
                }
                // An array with no text parts, or only empty text, falls through to the error
                // below.
                if (sb.Length > 0) return sb.ToString();
            }
            throw new ApiException("OpenRouter response message had no text content");
        }
    }
}
