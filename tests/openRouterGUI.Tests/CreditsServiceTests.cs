/*
 * Integration tests that run CreditsService over real HTTP against FakeOpenRouter on loopback,
 * with in-memory settings. The handler answers by bearer key, so saving different keys moves a
 * test between the success, rejected and management paths. Together the tests cover balance
 * refresh and caching, new-model detection, model rows and chat input checks and trimming. They
 * also inspect server.Requests to see what was or was not sent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OpenRouterGui;
using Xunit;

namespace OpenRouterGui.Tests;

public class CreditsServiceTests
{
    /// <summary>
    /// b/two is listed before a/one, and only a/one has pricing, with a prompt price but no
    /// completion price.
    /// </summary>
    private const string TwoModels = "[{\"id\":\"b/two\",\"name\":\"Two\"},{\"id\":\"a/one\",\"name\":\"One\",\"pricing\":{\"prompt\":\"0.000001\"}}]";

    /// <summary>
    /// The caller owns the returned server and must dispose it.
    /// </summary>
    private static (FakeOpenRouter, CreditsService) Start(string models = "[]")
    {
        var server = new FakeOpenRouter();
        server.Handler = r => FakeOpenRouter.Standard(r, models);
        return (server, new CreditsService(server.Client(), FakeOpenRouter.MemorySettings()));
    }

    [Fact]
    public async Task BalanceUsesTheKeyLimitOrTheAccountCredits()
    {
        var (server, svc) = Start();
        using var _ = server;
        // Standard accepts only "Bearer sk-api", so success shows the padded key is trimmed before
        // it reaches the header.
        svc.SaveApiKey(" sk-api ");
        var snap = await svc.RefreshBalanceAsync();
        Assert.Equal("", snap.Error);
        // Without a management key, Remaining is limit_remaining from /key. Usage maps
        // usage_daily, usage_weekly, usage_monthly and usage to 0.25, 0.5, 1 and 1.5.
        Assert.Equal(3.5, snap.Remaining);
        Assert.Equal(new[] { 0.25, 0.5, 1, 1.5 }, new[] { snap.UsageDaily, snap.UsageWeekly, snap.UsageMonthly, snap.UsageTotal });
        Assert.False(snap.HasManagementKey);
        Assert.Equal(3.5, svc.CachedBalance().Remaining);

        svc.SaveManagementKey("sk-mgmt");
        snap = await svc.RefreshBalanceAsync();
        // With a management key, Remaining is total_credits minus total_usage: 10 - 3.25 = 6.75.
        Assert.Equal(6.75, snap.Remaining);
        Assert.True(snap.HasManagementKey && !snap.ManagementError);

        // /credits answers 403 here. That sets ManagementError but leaves Error empty, and
        // Remaining falls back to the key's 3.5.
        svc.SaveManagementKey("sk-wrong");
        snap = await svc.RefreshBalanceAsync();
        Assert.True(snap.ManagementError);
        Assert.Equal("", snap.Error);
        Assert.Equal(3.5, snap.Remaining);
    }

    [Fact]
    public async Task FailuresAreReportedAndNeverOverwriteTheCache()
    {
        var (server, svc) = Start();
        using var _ = server;
        // With no key the refresh fails before any request and leaves no cache.
        var snap = await svc.RefreshBalanceAsync();
        Assert.Equal("no API key set", snap.Error);
        Assert.True(snap.ErrorAuth);
        Assert.Null(svc.CachedBalance());
        Assert.Empty(server.Requests);

        svc.SaveApiKey("sk-api");
        await svc.RefreshBalanceAsync();
        // The 401 reply yields the default ApiAuthException message, not the server's "bad key".
        // The cached 1.5 from the earlier success is kept.
        svc.SaveApiKey("sk-rejected");
        snap = await svc.RefreshBalanceAsync();
        Assert.True(snap.ErrorAuth);
        Assert.Equal(new ApiAuthException().Message, snap.Error);
        Assert.Equal(1.5, svc.CachedBalance().UsageTotal);

        server.Handler = r => (500, "down");
        snap = await svc.RefreshBalanceAsync();
        Assert.False(snap.ErrorAuth);
        Assert.StartsWith("OpenRouter returned HTTP 500", snap.Error);
    }

    [Fact]
    public async Task NewModelCheckRecordsFirstThenReportsAndListingClearsTheMarks()
    {
        // The lambda captures models, so reassigning it changes the server's answer without a new
        // handler.
        string models = TwoModels;
        var server = new FakeOpenRouter();
        server.Handler = r => FakeOpenRouter.Standard(r, models);
        using var _ = server;
        var svc = new CreditsService(server.Client(), FakeOpenRouter.MemorySettings());

        // The first check only records the ids it sees, and the second sees the same ids, so both
        // report nothing.
        Assert.Empty(await svc.CheckNewModelsAsync());
        Assert.Empty(await svc.CheckNewModelsAsync());
        models = "[{\"id\":\"c/three\",\"name\":\"\"},{\"id\":\"d/four\",\"name\":\"Four\"},{\"id\":\"a/one\",\"name\":\"One\"}]";
        // c/three has an empty name and is reported by its id, while d/four is reported by name.
        // The vanished b/two is not reported.
        Assert.Equal(new[] { "c/three", "Four" }, await svc.CheckNewModelsAsync());

        server.Handler = r => (500, "");
        // A failed fetch yields an empty list rather than an exception.
        Assert.Empty(await svc.CheckNewModelsAsync());
        server.Handler = r => FakeOpenRouter.Standard(r, models);

        // Peek shows the IsNew marks without clearing them, since the next List still sees two.
        // That List clears the marks, so the one after sees none.
        Assert.Equal(new[] { "c/three", "d/four" }, (await svc.PeekModelsAsync()).Where(m => m.IsNew).Select(m => m.Id));
        Assert.Equal(2, (await svc.ListModelsAsync()).Count(m => m.IsNew));
        Assert.DoesNotContain(await svc.ListModelsAsync(), m => m.IsNew);
    }

    [Fact]
    public async Task RowsPutFavoritesFirstAndConvertPrices()
    {
        // A third model with an empty id is appended and is absent from the rows.
        var (server, svc) = Start(TwoModels.Replace("]", ",{\"id\":\"\",\"name\":\"no id\"}]"));
        using var _ = server;
        svc.SetFavorite("b/two", true);
        var rows = await svc.ListModelsAsync();
        Assert.Equal(new[] { "b/two", "a/one" }, rows.Select(r => r.Id));
        Assert.True(rows[0].Favorite);
        // a/one's prompt price of 0.000001 per token becomes 1.0 per million. The missing
        // completion price stays null.
        Assert.Equal(1.0, rows[1].InputPrice.Value, 9);
        Assert.Null(rows[1].OutputPrice);
    }

    [Fact]
    public async Task ChatChecksItsInputBeforeSending()
    {
        var (server, svc) = Start(TwoModels);
        using var _ = server;
        var hi = new List<ChatMessage> { new ChatMessage("user", "hi") };
        // The checks come in this order: key, model, empty list, role, blank content, and last
        // role. None of them sends a request.
        Assert.Contains("no API key set", (await Assert.ThrowsAsync<ApiException>(() => svc.SendChatAsync("a/one", hi))).Message);
        svc.SaveApiKey("sk-api");
        Assert.Equal("choose a model first", (await Assert.ThrowsAsync<ApiException>(() => svc.SendChatAsync("  ", hi))).Message);
        Assert.Equal("type a message first", (await Assert.ThrowsAsync<ApiException>(() => svc.SendChatAsync("a/one", new List<ChatMessage>()))).Message);
        Assert.Contains("invalid chat role \"system\"", (await Assert.ThrowsAsync<ApiException>(() => svc.SendChatAsync("a/one", new List<ChatMessage> { new ChatMessage("system", "x") }))).Message);
        Assert.Equal("chat messages must not be empty", (await Assert.ThrowsAsync<ApiException>(() => svc.SendChatAsync("a/one", new List<ChatMessage> { new ChatMessage("user", " ") }))).Message);
        Assert.Equal("the last chat message must be a user message", (await Assert.ThrowsAsync<ApiException>(() => svc.SendChatAsync("a/one", new List<ChatMessage> { new ChatMessage("user", "a"), new ChatMessage("assistant", "b") }))).Message);
        Assert.Empty(server.Requests);
        // The padded model id is trimmed. The fake echoes "a/one got 1" for one message.
        Assert.Equal("a/one got 1", await svc.SendChatAsync(" a/one ", hi));
    }

    [Fact]
    public async Task LongConversationsAreTrimmedToStartWithAUserTurn()
    {
        var (server, svc) = Start(TwoModels);
        using var _ = server;
        svc.SaveApiKey("sk-api");
        // 45 alternating turns, m0 to m44, start and end with a user message.
        var messages = Enumerable.Range(0, 45).Select(i => new ChatMessage(i % 2 == 0 ? "user" : "assistant", "m" + i)).ToList();
        // 40 messages are sent: the system prompt plus the 39 turns m6 to m44, where m6 is a user
        // turn, so the trimmed history starts with the user.
        Assert.Equal("a/one got 40", await svc.SendChatAsync("a/one", messages, "sys"));
        var sent = Json.AsArray(Json.Get(Json.AsObject(Json.Parse(server.Requests.Last().Body)), "messages"));
        Assert.Equal("system", Json.GetString(Json.AsObject(sent[0]), "role"));
        Assert.Equal("m6", Json.GetString(Json.AsObject(sent[1]), "content"));
        Assert.Equal(40, sent.Count);
    }
}
