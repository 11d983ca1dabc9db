/*
 * Tests the HTTP client against FakeOpenRouter, whose Handler maps each request to a status code
 * and body and which records the requests it received. The tests cover the key info values and the
 * Bearer header, and how each failure becomes a specific exception and message: a failure status,
 * a malformed body, an unreachable server or a stalled body. They also cover lenient model
 * parsing, the chat request body, chat reply parsing and the base URLs the client accepts.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OpenRouterGui;
using Xunit;

namespace OpenRouterGui.Tests;

public class ApiClientTests
{
    [Fact]
    public async Task KeyInfoIsReadWithTheBearerKey()
    {
        using var server = new FakeOpenRouter();
        server.Handler = r => FakeOpenRouter.Standard(r);
        // The values come from the Standard response. The assert fixes their order: Usage, daily,
        // weekly, monthly, Limit, LimitRemaining.
        KeyInfo info = await server.Client().FetchKeyInfoAsync("sk-api");
        Assert.Equal(new double?[] { 1.5, 0.25, 0.5, 1, 5, 3.5 },
            new[] { info.Usage, info.UsageDaily, info.UsageWeekly, info.UsageMonthly, info.Limit, info.LimitRemaining });
        Assert.Equal("Bearer sk-api", server.Requests[0].Auth);
    }

    [Fact]
    public async Task StatusCodesAndBodiesBecomeTheirErrors()
    {
        using var server = new FakeOpenRouter();
        // One client is reused while the handler is swapped between calls, so every case goes
        // through the same client.
        var client = server.Client();
        // 401 on a key call and 403 on a credits call map to two different auth exceptions.
        server.Handler = r => (401, "");
        await Assert.ThrowsAsync<ApiAuthException>(() => client.FetchKeyInfoAsync("k"));
        server.Handler = r => (403, "");
        await Assert.ThrowsAsync<ManagementAuthException>(() => client.FetchCreditsAsync("k"));
        // The body is trimmed before it enters the message, so the surrounding spaces do not
        // appear.
        server.Handler = r => (500, "  {\"error\":\"boom\"}  ");
        Assert.Equal("OpenRouter returned HTTP 500: {\"error\":\"boom\"}", (await Assert.ThrowsAsync<ApiException>(() => client.FetchModelsAsync())).Message);
        server.Handler = r => (502, "");
        Assert.StartsWith("OpenRouter returned HTTP 502: ", (await Assert.ThrowsAsync<ApiException>(() => client.FetchModelsAsync())).Message);
        // A 200 whose JSON lacks data fails differently from a body that is not JSON at all.
        server.Handler = r => (200, "{\"other\":1}");
        Assert.Equal("OpenRouter response missing 'data' object", (await Assert.ThrowsAsync<ApiException>(() => client.FetchKeyInfoAsync("k"))).Message);
        server.Handler = r => (200, "not json");
        Assert.StartsWith("could not parse OpenRouter response", (await Assert.ThrowsAsync<ApiException>(() => client.FetchKeyInfoAsync("k"))).Message);
    }

    [Fact]
    public async Task AnUnreachableServerIsAnApiException()
    {
        string url;
        // Disposing the server before the call leaves its URL with nothing listening, so the
        // connection fails.
        using (var server = new FakeOpenRouter())
            url = server.BaseUrl;
        var ex = await Assert.ThrowsAsync<ApiException>(() => new ApiClient(url).FetchModelsAsync());
        Assert.StartsWith("could not reach OpenRouter", ex.Message);

        // Headers arrive and the body stalls: the request timeout still ends the call.
        var stall = new TcpListener(IPAddress.Loopback, 0);
        stall.Start();
        using var release = new ManualResetEventSlim();
        _ = Task.Run(() =>
        {
            using var socket = stall.AcceptSocket();
            socket.Receive(new byte[4096]);
            // The headers promise 100 body bytes but only one is sent. The socket stays open until
            // release is set or 30 seconds pass.
            socket.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100\r\n\r\n{"));
            release.Wait(30000);
        });
        var client = new ApiClient("http://127.0.0.1:" + ((IPEndPoint)stall.LocalEndpoint).Port) { RequestTimeout = TimeSpan.FromSeconds(1) };
        Task<List<ModelInfo>> call = client.FetchModelsAsync();
        // WhenAny against an 8 second delay bounds the wait, so a client that ignored its 1 second
        // timeout fails the assert instead of hanging the test.
        bool ended = await Task.WhenAny(call, Task.Delay(8000)) == call;
        // Released before the asserts, so the background task closes its socket whatever the
        // outcome.
        release.Set();
        stall.Stop();
        Assert.True(ended, "a stalled body outlived the request timeout");
        Assert.Equal("could not reach OpenRouter: request timed out", (await Assert.ThrowsAsync<ApiException>(() => call)).Message);
    }

    [Fact]
    public async Task ModelListIsLenient()
    {
        using var server = new FakeOpenRouter();
        // The bare 1 in data is skipped, and the entry with only an id is kept with null pricing,
        // leaving two models. Prices stay strings; created and context_length become doubles.
        server.Handler = r => (200, "{\"data\":[1,{\"id\":\"a/b\",\"name\":\"AB\",\"created\":5,\"context_length\":8192,\"pricing\":{\"prompt\":\"0.000001\",\"completion\":\"0.000002\"}},{\"id\":\"c\"}]}");
        List<ModelInfo> models = await server.Client().FetchModelsAsync();
        Assert.Equal(2, models.Count);
        Assert.Equal(("a/b", "AB", 5.0, 8192.0, "0.000001", "0.000002"),
            (models[0].Id, models[0].Name, models[0].Created, models[0].ContextLength, models[0].PricingPrompt, models[0].PricingCompletion));
        Assert.Null(models[1].PricingPrompt);
        // Unlike the key info call, a missing data array here gives an empty list, not an error.
        server.Handler = r => (200, "{}");
        Assert.Empty(await server.Client().FetchModelsAsync());
    }

    [Fact]
    public void ChatBodyPutsTheSystemPromptFirstAndTemperatureOnlyWhenGiven()
    {
        var messages = new List<ChatMessage> { new ChatMessage("user", "hi"), new ChatMessage("assistant", "yo") };
        // With a system prompt and a temperature, the system message comes first, stream is false
        // and temperature comes last. With an empty prompt and no temperature, neither one
        // appears.
        Assert.Equal("{\"model\":\"m\",\"messages\":[{\"role\":\"system\",\"content\":\"sys\"},{\"role\":\"user\",\"content\":\"hi\"},{\"role\":\"assistant\",\"content\":\"yo\"}],\"stream\":false,\"temperature\":0.7}",
            ApiClient.BuildChatBody("m", messages, "sys", 0.7));
        Assert.Equal("{\"model\":\"m\",\"messages\":[{\"role\":\"user\",\"content\":\"hi\"},{\"role\":\"assistant\",\"content\":\"yo\"}],\"stream\":false}",
            ApiClient.BuildChatBody("m", messages, ""));
    }

    [Fact]
    public async Task ChatRepliesAndTheirFailures()
    {
        using var server = new FakeOpenRouter();
        var client = server.Client();
        var messages = new List<ChatMessage> { new ChatMessage("user", "hi") };
        // The text parts of an array content are joined without separators and the image part is
        // skipped, giving "ab".
        server.Handler = r => (200, "{\"choices\":[{\"message\":{\"content\":[{\"type\":\"text\",\"text\":\"a\"},{\"type\":\"image_url\"},{\"type\":\"text\",\"text\":\"b\"}]}}]}");
        Assert.Equal("ab", await client.SendChatMessageAsync("k", "m", messages, null));
        Assert.Equal("POST", server.Requests[0].Method);
        server.Handler = r => (200, "{\"choices\":[{\"message\":{\"content\":[{\"type\":\"image_url\"}]}}]}");
        Assert.Equal("OpenRouter response message had no text content", (await Assert.ThrowsAsync<ApiException>(() => client.SendChatMessageAsync("k", "m", messages, null))).Message);
        // An error object in a 200 body still becomes an exception.
        server.Handler = r => (200, "{\"error\":{\"message\":\"rate limited\"}}");
        Assert.Equal("OpenRouter error: rate limited", (await Assert.ThrowsAsync<ApiException>(() => client.SendChatMessageAsync("k", "m", messages, null))).Message);
        server.Handler = r => (200, "{\"choices\":[]}");
        Assert.Equal("OpenRouter response had no choices", (await Assert.ThrowsAsync<ApiException>(() => client.SendChatMessageAsync("k", "m", messages, null))).Message);
    }

    [Fact]
    public void OnlyLoopbackUrlsAreTaken()
    {
        Assert.True(ApiClient.IsLoopbackUrl("http://127.0.0.1:8080/api/v1"));
        Assert.True(ApiClient.IsLoopbackUrl("https://localhost/api"));
        Assert.False(ApiClient.IsLoopbackUrl("https://example.com/api/v1"));
        Assert.False(ApiClient.IsLoopbackUrl("ftp://127.0.0.1/"));
        Assert.False(ApiClient.IsLoopbackUrl("/relative"));
        // The constructor trims spaces and the trailing slash, and an empty URL falls back to
        // DefaultBaseUrl.
        Assert.Equal("http://127.0.0.1:1", new ApiClient(" http://127.0.0.1:1/ ").BaseUrl);
        Assert.Equal(ApiClient.DefaultBaseUrl, new ApiClient("").BaseUrl);
    }
}
