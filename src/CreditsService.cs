using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenRouterGui;

// The balance summary, model catalogue, chat and key handling shared by
// every front end.
//
// The network methods are async so no front end's UI thread blocks on a
// request; the rest stay synchronous.
internal sealed class CreditsService
{
    /// <summary>
    /// Conversations longer than this are cut to their most recent messages before sending; see
    /// SendChatAsync.
    /// </summary>
    public const int MaxChatHistory = 40;
    private readonly ApiClient _api;
    private readonly Settings _st;

    public CreditsService(ApiClient api, Settings settings)
    {
        _api = api;
        _st = settings;
    }

    public static CreditsService CreateDefault() => new(ApiClient.CreateDefault(), Settings.CreateDefault());

    public Settings Settings => _st;

    // The last-saved balance snapshot, nothing over the network. Null when
    // the balance has never been stored: it is not zero, it is unknown.
    public BalanceSnapshot CachedBalance()
    {
        BalanceInfo? info = _st.LoadLastBalanceInfo();
        if (info == null)
            return null;
        return new BalanceSnapshot
        {
            Remaining = info.Remaining,
            UsageDaily = info.UsageDaily,
            UsageWeekly = info.UsageWeekly,
            UsageMonthly = info.UsageMonthly,
            UsageTotal = info.UsageTotal,
            HasManagementKey = _st.ManagementKey().Item1.Length > 0,
        };
    }

    // The per-key figures first; then, with a management key, the account
    // credits, whose remaining balance wins when that request works.
    // A management key rejected for its rights is flagged on its own; any
    // other management failure keeps the per-key figures.
    public async System.Threading.Tasks.Task<BalanceSnapshot> FetchBalanceAsync()
    {
        string apiKey = _st.ApiKey().Item1;
        if (apiKey.Length == 0)
            return new BalanceSnapshot { Error = "no API key set", ErrorAuth = true };

        KeyInfo info;
        try
        {
            info = await _api.FetchKeyInfoAsync(apiKey).ConfigureAwait(false);
        }
        catch (ApiException error)
        {
            return new BalanceSnapshot { Error = error.Message, ErrorAuth = error is ApiAuthException };
        }

        // The management key is read after the per-key request, so a failing API key returns
        // before it is consulted.
        string management = _st.ManagementKey().Item1;
        var snap = new BalanceSnapshot
        {
            UsageDaily = info.UsageDaily ?? 0,
            UsageWeekly = info.UsageWeekly ?? 0,
            UsageMonthly = info.UsageMonthly ?? 0,
            UsageTotal = info.Usage ?? 0,
            HasManagementKey = management.Length > 0,
            Remaining = info.LimitRemaining,
        };

        if (management.Length > 0)
        {
            try
            {
                CreditsInfo credits = await _api.FetchCreditsAsync(management).ConfigureAwait(false);
                // A missing total or usage counts as zero, so the account balance here is
                // TotalCredits minus TotalUsage, e.g. 10 - 3.25 = 6.75.
                double remaining = (credits.TotalCredits ?? 0) - (credits.TotalUsage ?? 0);
                // This overrides the per-key LimitRemaining only when the credits request
                // succeeded; on failure the per-key value stays.
                snap.Remaining = remaining;
            }
            catch (ManagementAuthException)
            {
                snap.ManagementError = true;
            }
            catch (ApiException)
            {
                // Any other management failure: keep the per-key figures.
            }
        }

        return snap;
    }

    // Fetches the balance and stores it only when there was no error, so a
    // failed request never overwrites the last-saved figures.
    public async System.Threading.Tasks.Task<BalanceSnapshot> RefreshBalanceAsync()
    {
        BalanceSnapshot snap = await FetchBalanceAsync().ConfigureAwait(false);
        // Assumes Error defaults to an empty string on a successful snapshot; a non-empty Error
        // skips saving.
        if (snap.Error.Length == 0)
        {
            // The settings gate serialises this write with the model-mark and key writes on other
            // threads.
            lock (_st.Gate)
            {
                _st.SaveLastBalanceInfo(new BalanceInfo
                {
                    Remaining = snap.Remaining,
                    UsageDaily = snap.UsageDaily,
                    UsageWeekly = snap.UsageWeekly,
                    UsageMonthly = snap.UsageMonthly,
                    UsageTotal = snap.UsageTotal,
                });
            }
        }
        return snap;
    }

    // One row per model with an id, favourites first, then by id.
    public static List<ModelRow> BuildRows(IEnumerable<ModelInfo> models, ISet<string> favorites, ISet<string> pending)
    {
        var rows = new List<ModelRow>();
        foreach (ModelInfo model in models)
        {
            // Models without an id are dropped here and never receive a row.
            if (model.Id.Length == 0)
                continue;
            rows.Add(new ModelRow
            {
                Id = model.Id,
                Name = model.Name,
                Created = model.Created,
                ContextLength = model.ContextLength,
                InputPrice = Format.PricePerMillion(model.PricingPrompt),
                OutputPrice = Format.PricePerMillion(model.PricingCompletion),
                Favorite = favorites.Contains(model.Id),
                IsNew = pending.Contains(model.Id),
            });
        }
        // OrderByDescending puts true before false, so favourites lead; ties sort by ordinal id,
        // independent of culture.
        return rows
            .OrderByDescending(r => r.Favorite)
            .ThenBy(r => r.Id, StringComparer.Ordinal)
            .ToList();
    }

    private static HashSet<string> IdSet(IEnumerable<ModelInfo> models)
        => new HashSet<string>(models.Where(m => m.Id.Length > 0).Select(m => m.Id), StringComparer.Ordinal);

    // The catalogue with the stored marks, leaving the marks untouched.
    public async System.Threading.Tasks.Task<List<ModelRow>> PeekModelsAsync()
    {
        var models = await _api.FetchModelsAsync().ConfigureAwait(false);
        lock (_st.Gate)
        {
            // Reading both sets under the gate keeps them consistent with a concurrent listing or
            // new-model check.
            return BuildRows(models, _st.LoadFavorites(), _st.LoadPending());
        }
    }

    // The catalogue with the stored marks; the pending new-model marks are
    // cleared and every listed model is remembered as seen.
    public async System.Threading.Tasks.Task<List<ModelRow>> ListModelsAsync()
    {
        var models = await _api.FetchModelsAsync().ConfigureAwait(false);
        lock (_st.Gate)
        {
            var rows = BuildRows(models, _st.LoadFavorites(), _st.LoadPending());
            // The rows are built before the marks are cleared, so this listing still shows which
            // models were new.
            _st.SavePending(Array.Empty<string>());
            _st.SaveSeen(IdSet(models));
            return rows;
        }
    }

    // The names of models not seen before, which are also added to the
    // pending marks. With nothing seen yet, the catalogue is only recorded.
    // A failed request reports nothing and changes nothing.
    public async System.Threading.Tasks.Task<List<string>> CheckNewModelsAsync()
    {
        var names = new List<string>();
        List<ModelInfo> models;
        try
        {
            models = await _api.FetchModelsAsync().ConfigureAwait(false);
        }
        catch (ApiException)
        {
            return names;
        }

        lock (_st.Gate)
        {
            var ids = IdSet(models);
            var seen = _st.LoadSeen();
            // An empty seen set means a first run: the whole catalogue is recorded without
            // reporting every model as new.
            if (seen.Count > 0)
            {
                // A catalogue that lists an id twice yields one entry per id, the first
                // occurrence.
                var fresh = models
                    .Where(m => m.Id.Length > 0 && !seen.Contains(m.Id))
                    .GroupBy(m => m.Id)
                    .Select(g => g.First())
                    .OrderBy(m => m.Id, StringComparer.Ordinal)
                    .ToList();
                if (fresh.Count > 0)
                {
                    // Merge with marks not yet cleared by a listing.
                    var pending = _st.LoadPending();
                    foreach (var m in fresh)
                        pending.Add(m.Id);
                    _st.SavePending(pending);
                    foreach (var m in fresh)
                        names.Add(m.Name.Length > 0 ? m.Name : m.Id);
                }
            }
            // Saved even when nothing was fresh, so models that have disappeared drop out of the
            // seen set.
            _st.SaveSeen(ids);
            return names;
        }
    }

    public void SetFavorite(string modelId, bool favorite)
    {
        _st.SetModelFavorite(modelId, favorite);
    }

    // Sends the conversation and returns the trimmed reply. Only the latest
    // MaxChatHistory messages are sent, starting at a user message.
    public async System.Threading.Tasks.Task<string> SendChatAsync(
        string modelId,
        IList<ChatMessage> messages,
        string system = null,
        double? temperature = null,
        System.Threading.CancellationToken ct = default)
    {
        string key = _st.ApiKey().Item1;
        if (key.Length == 0)
            throw new ApiException("no API key set (save one in the GUI or set OPENROUTER_API_KEY)");
        // A null or blank model id is rejected before the request.
        modelId = (modelId ?? "").Trim();
        if (modelId.Length == 0)
            throw new ApiException("choose a model first");
        if (messages.Count == 0)
            throw new ApiException("type a message first");
        foreach (var message in messages)
        {
            if (message.Role != "user" && message.Role != "assistant")
                throw new ApiException($"invalid chat role \"{message.Role}\" (expected user or assistant)");
            if (string.IsNullOrWhiteSpace(message.Content))
                throw new ApiException("chat messages must not be empty");
        }
        // The request must end on a user turn for the model to answer it.
        if (messages[messages.Count - 1].Role != "user")
            throw new ApiException("the last chat message must be a user message");

        var history = messages.ToList();
        if (history.Count > MaxChatHistory)
        {
            // Keeps the last MaxChatHistory messages: 45 messages become messages 6 to 45.
            history = history.Skip(history.Count - MaxChatHistory).ToList();
            // Leading assistant turns are then dropped so the trimmed history starts with a user
            // message; at least one message always remains.
            while (history.Count > 1 && history[0].Role != "user")
                history.RemoveAt(0);
        }

        string reply = (await _api.SendChatMessageAsync(key, modelId, history, system, temperature, ct)
            .ConfigureAwait(false)).Trim();
        if (reply.Length == 0)
            throw new ApiException("the model returned an empty response");
        return reply;
    }

    public KeyStatusInfo KeyStatus()
    {
        var api = _st.ApiKey();
        var mgmt = _st.ManagementKey();
        return new KeyStatusInfo
        {
            HasApiKey = api.Item1.Length > 0,
            ApiHint = Format.MaskKey(api.Item1),
            ApiSource = api.Item2,
            HasManagement = mgmt.Item1.Length > 0,
            ManagementHint = Format.MaskKey(mgmt.Item1),
            ManagementSource = mgmt.Item2,
        };
    }

    public void SaveApiKey(string key)
    {
        lock (_st.Gate)
        {
            // A null key is stored as empty; surrounding whitespace is removed.
            _st.SaveApiKey((key ?? "").Trim());
        }
    }

    public void SaveManagementKey(string key)
    {
        lock (_st.Gate)
        {
            _st.SaveManagementKey((key ?? "").Trim());
        }
    }
}

// The balance figures as shown. Error is empty on success; ErrorAuth marks
// a missing or refused API key; ManagementError a refused Management key.
internal sealed class BalanceSnapshot
{
    public double? Remaining;
    public double UsageDaily, UsageWeekly, UsageMonthly, UsageTotal;
    public bool HasManagementKey;
    public string Error = "";
    public bool ErrorAuth;
    public bool ManagementError;
}

// One model of the catalogue as listed; Favorite is toggled in place by the grid.
internal sealed class ModelRow
{
    public string Id = "", Name = "";
    public double Created, ContextLength;
    public double? InputPrice, OutputPrice;
    public bool IsNew;
    public bool Favorite;
}

// Which keys are set, masked, and where each comes from (Settings.Source*).
internal sealed class KeyStatusInfo
{
    public bool HasApiKey;
    public string ApiHint = "", ApiSource = "";
    public bool HasManagement;
    public string ManagementHint = "", ManagementSource = "";
}
