using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace OpenRouterGui
{
    /// <summary>Where settings live.</summary>
    internal interface ISettingsStore
    {
        string Get(string name);
        void Set(string name, string value);
    }

    internal sealed class MemorySettingsStore : ISettingsStore
    {
        private readonly object _gate = new object();
        private readonly Dictionary<string, string> _data =
            new Dictionary<string, string>(StringComparer.Ordinal);
        public string Get(string name)
        {
            // A missing name reads as the empty string, never null, which matches what the
            // registry store returns.
            lock (_gate) return _data.TryGetValue(name, out var v) ? v : "";
        }
        public void Set(string name, string value)
        {
            lock (_gate) _data[name] = value;
        }
        /// <summary>
        /// Returns a copy, so callers can enumerate it while other threads keep writing.
        /// </summary>
        public IDictionary<string, string> Snapshot()
        {
            lock (_gate) return new Dictionary<string, string>(_data);
        }
    }

    internal sealed class RegistrySettingsStore : ISettingsStore
    {
        public const string Path = @"Software\Dorlatec\openrouterCredits";

        /// <summary>
        /// A missing key, a non-string value or any registry error all read as "".
        /// </summary>
        public string Get(string name)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(Path))
                    return key?.GetValue(name) as string ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Failures are logged and swallowed, so a caller cannot tell whether the value was
        /// written.
        /// </summary>
        public void Set(string name, string value)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(Path))
                    key.SetValue(name, value, RegistryValueKind.String);
            }
            catch (Exception e) { Log.Write("registry write failed: " + e.Message); }
        }
    }

    /// <summary>Protects stored secrets.</summary>
    internal interface ISecretProtector
    {
        byte[] Protect(byte[] plain);
        byte[] Unprotect(byte[] cipher);
    }

    internal sealed class DpapiProtector : ISecretProtector
    {
        /// <summary>
        /// CurrentUser scope: the ciphertext can only be decrypted by the same Windows user.
        /// </summary>
        public byte[] Protect(byte[] plain) =>
            ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        public byte[] Unprotect(byte[] cipher) =>
            ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
    }

    /// <summary>
    /// Identity transform; the bytes are kept as plain UTF-8.
    /// </summary>
    internal sealed class NullProtector : ISecretProtector
    {
        public byte[] Protect(byte[] plain) => plain;
        public byte[] Unprotect(byte[] cipher) => cipher;
    }

    internal sealed class BalanceInfo
    {
        /// <summary>
        /// Null means the account reports no remaining amount, which is different from zero.
        /// </summary>
        public double? Remaining;
        public double UsageDaily, UsageWeekly, UsageMonthly, UsageTotal;
    }

    internal sealed class Settings
    {
        public const string ApiKeySetting = "api_key_encrypted";
        public const string ManagementKeySetting = "management_key_encrypted";
        public const string LastRemaining = "last_remaining";
        public const string LastUsageDaily = "last_usage_daily";
        public const string LastUsageWeekly = "last_usage_weekly";
        public const string LastUsageMonthly = "last_usage_monthly";
        public const string LastUsageTotal = "last_usage_total";
        public const string SeenModelIds = "seen_model_ids";
        public const string PendingNewModelIds = "pending_new_model_ids";
        public const string FavoriteModelIds = "favorite_model_ids";
        public const string EnvApiKey = "OPENROUTER_API_KEY";
        public const string EnvManagementKey = "OPENROUTER_MANAGEMENT_KEY";
        /// <summary>
        /// An empty source means no key was found anywhere.
        /// </summary>
        public const string SourceNone = "";
        public const string SourceRegistry = "registry";
        public const string SourceEnvironment = "environment";

        public object Gate { get; } = new object();

        private readonly ISettingsStore _store;
        private readonly Func<string, string> _getenv;
        private readonly ISecretProtector _protector;

        public Settings(ISettingsStore store, Func<string, string> getenv, ISecretProtector protector)
        {
            _store = store;
            _getenv = getenv;
            _protector = protector;
        }

        /// <summary>
        /// Setting OPENROUTERGUI_SETTINGS=memory keeps all settings in memory only, so nothing is
        /// written to the registry.
        /// </summary>
        public static Settings CreateDefault()
        {
            var useMemory = string.Equals(
                Environment.GetEnvironmentVariable("OPENROUTERGUI_SETTINGS"),
                "memory", StringComparison.OrdinalIgnoreCase);
            return new Settings(
                useMemory ? (ISettingsStore)new MemorySettingsStore() : new RegistrySettingsStore(),
                Environment.GetEnvironmentVariable,
                new DpapiProtector());
        }

        private void SaveEncrypted(string name, string secret)
        {
            // An empty secret clears the stored value instead of encrypting zero bytes.
            if (secret.Length == 0) { _store.Set(name, ""); return; }
            try
            {
                var cipher = _protector.Protect(Encoding.UTF8.GetBytes(secret));
                _store.Set(name, Convert.ToBase64String(cipher));
            }
            catch (Exception e)
            {
                Log.Write("encrypting a key failed: " + e.GetType().Name);
            }
        }

        /// <summary>
        /// Bad Base64 or a failed decrypt, for example data from another user, yields "" and the
        /// key counts as unset.
        /// </summary>
        private string LoadEncrypted(string name)
        {
            var b64 = _store.Get(name);
            if (b64.Length == 0) return "";
            try
            {
                var cipher = Convert.FromBase64String(b64);
                return Encoding.UTF8.GetString(_protector.Unprotect(cipher));
            }
            catch { return ""; }
        }

        /// <summary>
        /// The environment variable overrides the saved key whenever it is non-blank after
        /// trimming; a blank variable falls through to the stored one.
        /// </summary>
        private (string value, string source) ResolveKey(string envName, string setting)
        {
            var env = (_getenv(envName) ?? "").Trim();
            if (env.Length > 0) return (env, SourceEnvironment);
            var saved = LoadEncrypted(setting);
            if (saved.Length > 0) return (saved, SourceRegistry);
            return ("", SourceNone);
        }

        public (string value, string source) ApiKey() =>
            ResolveKey(EnvApiKey, ApiKeySetting);
        public (string value, string source) ManagementKey() =>
            ResolveKey(EnvManagementKey, ManagementKeySetting);

        public void SaveApiKey(string key) => SaveEncrypted(ApiKeySetting, key);
        public void SaveManagementKey(string key) => SaveEncrypted(ManagementKeySetting, key);

        // --- last-good balance cache -------------------------------------

        public void SaveLastBalanceInfo(BalanceInfo info)
        {
            // A null Remaining is stored as "" so that loading can tell it apart from 0.
            _store.Set(LastRemaining, info.Remaining.HasValue ? Format.FormatDouble(info.Remaining.Value) : "");
            _store.Set(LastUsageDaily, Format.FormatDouble(info.UsageDaily));
            _store.Set(LastUsageWeekly, Format.FormatDouble(info.UsageWeekly));
            _store.Set(LastUsageMonthly, Format.FormatDouble(info.UsageMonthly));
            _store.Set(LastUsageTotal, Format.FormatDouble(info.UsageTotal));
        }

        /// <summary>
        /// Returns null when nothing usable is cached, so callers must handle a missing cache.
        /// </summary>
        public BalanceInfo LoadLastBalanceInfo()
        {
            // The two spend keys are required; the rest default to 0.
            var daily = _store.Get(LastUsageDaily);
            var total = _store.Get(LastUsageTotal);
            if (daily.Length == 0 || total.Length == 0) return null;
            if (!Format.TryParseDouble(daily, out var d)) return null;
            if (!Format.TryParseDouble(total, out var t)) return null;
            // An absent or unparsable weekly or monthly value leaves the out parameter at 0.
            Format.TryParseDouble(_store.Get(LastUsageWeekly), out var w);
            Format.TryParseDouble(_store.Get(LastUsageMonthly), out var m);

            var info = new BalanceInfo
            {
                UsageDaily = d, UsageWeekly = w, UsageMonthly = m, UsageTotal = t
            };
            var remaining = _store.Get(LastRemaining);
            // Remaining stays null when it is empty or cannot be parsed.
            if (remaining.Length > 0 && Format.TryParseDouble(remaining, out var r))
                info.Remaining = r;
            return info;
        }

        // --- model-ID sets: stored as a JSON array of strings -------------

        private HashSet<string> LoadStringSet(string name)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            var raw = _store.Get(name);
            if (raw.Length == 0) return set;
            try
            {
                var arr = Json.AsArray(Json.Parse(raw));
                if (arr == null) return set;
                foreach (var item in arr)
                    if (item is string s && s.Length > 0) set.Add(s);
            }
            catch { }
            return set;
        }

        /// <summary>
        /// Items are de-duplicated and sorted ordinally, so the same set always produces the same
        /// stored text. For example {"b","a","a"} is stored as ["a","b"].
        /// </summary>
        private void SaveStringSet(string name, IEnumerable<string> set)
        {
            var sorted = set.Distinct(StringComparer.Ordinal).ToList();
            sorted.Sort(StringComparer.Ordinal);
            _store.Set(name, Json.WriteCompact(sorted));
        }

        public HashSet<string> LoadSeen() => LoadStringSet(SeenModelIds);
        public void SaveSeen(IEnumerable<string> ids) => SaveStringSet(SeenModelIds, ids);
        public HashSet<string> LoadPending() => LoadStringSet(PendingNewModelIds);
        public void SavePending(IEnumerable<string> ids) => SaveStringSet(PendingNewModelIds, ids);
        public HashSet<string> LoadFavorites() => LoadStringSet(FavoriteModelIds);

        // Text tools setting.

        public const string TextToolsSetting = "text_tools";

        public TextToolsConfig LoadTextTools() =>
            TextToolsConfig.FromJson(_store.Get(TextToolsSetting));

        public void SaveTextTools(TextToolsConfig config) =>
            _store.Set(TextToolsSetting, config.ToJson());

        /// <summary>Atomically add or remove one model ID from the favourites
        /// set (read-modify-write under the gate).</summary>
        public void SetModelFavorite(string modelId, bool favorite)
        {
            lock (Gate)
            {
                var set = LoadStringSet(FavoriteModelIds);
                if (favorite) set.Add(modelId); else set.Remove(modelId);
                SaveStringSet(FavoriteModelIds, set);
            }
        }
    }
}
