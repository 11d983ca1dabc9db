/*
 * Unit tests that pin the observable behaviour of the JSON reader and writer, the display
 * formatters, the command-line flag parser, hotkey chord parsing and Settings persistence. Each
 * test builds its own objects, and the Settings tests use an in-memory store with a pass-through
 * protector. Nothing is shared between tests, so they can run in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using OpenRouterGui;
using Xunit;

namespace OpenRouterGui.Tests;

public class JsonTests
{
    [Fact]
    public void ParseGivesObjectsListsAndNumbers()
    {
        // The document mixes a string, a bool, a null, an exponent number, a value past Int32
        // range and a quoted number, so each getter's type check is exercised.
        var doc = Json.AsObject(Json.Parse("{\"a\":[1,2.5,\"x\",true,null],\"n\":1e3,\"big\":12345678901,\"s\":\"5\"}"));
        var a = Json.AsArray(Json.Get(doc, "a"));
        Assert.Equal(5, a.Count);
        Assert.Equal("x", a[2]);
        // "1e3" comes back as 1000.0, and 12345678901 exceeds Int32 yet still reads back exactly
        // as a double.
        Assert.Equal(1000.0, Json.GetDouble(doc, "n"));
        Assert.Equal(12345678901.0, Json.GetDouble(doc, "big"));
        // GetDouble does not convert the string "5" and yields null, as it does for a missing key.
        // A null object, the wrong container kind, or a number read through GetString also yield
        // null rather than throwing.
        Assert.Null(Json.GetDouble(doc, "s"));
        Assert.Null(Json.GetDouble(doc, "missing"));
        Assert.Null(Json.Get(null, "a"));
        Assert.Null(Json.AsObject(a));
        Assert.Null(Json.AsArray(doc));
        Assert.Null(Json.GetString(doc, "n"));
    }

    [Fact]
    public void ParseTakesDocumentsPastTheSerializerDefaultLimit()
    {
        // The string value alone is three million characters, and it must come back unchanged
        // through Parse and GetString.
        string text = new string('m', 3_000_000);
        Assert.Equal(text, Json.GetString(Json.AsObject(Json.Parse("{\"id\":\"" + text + "\"}")), "id"));
    }

    [Fact]
    public void WriteCompactKeepsOrderAndDuplicatesAndEscapes()
    {
        // The collection initializer adds "b" twice without throwing. The expected text keeps
        // insertion order and both entries, with a plain Dictionary and List nested inside.
        var doc = new JsonObject
        {
            { "b", 0.1 },
            { "a", new List<object> { 1, "q\"\\\n\u0001", null, false } },
            { "b", new Dictionary<string, object> { { "k", 2.5 } } },
        };
        Assert.Equal("{\"b\":0.1,\"a\":[1,\"q\\\"\\\\\\n\\u0001\",null,false],\"b\":{\"k\":2.5}}", Json.WriteCompact(doc));
        Assert.Equal("[\"a\",\"b\"]", Json.WriteCompact(new[] { "a", "b" }));
    }
}

public class FormatTests
{
    [Fact]
    public void MoneyTrimsZerosAndNeverShowsMinusZero()
    {
        // 4.0 loses its trailing zeros, and 0.0034 keeps its digits. Both 0.00004 and -0.00001
        // round to zero and print "$0", so no "-$0" appears. Dollars2 always prints two decimals.
        Assert.Equal("$4", Format.Money(4.0));
        Assert.Equal("$0.0034", Format.Money(0.0034));
        Assert.Equal("$0", Format.Money(0.00004));
        Assert.Equal("$0", Format.Money(-0.00001));
        Assert.Equal("$4.00", Format.Dollars2(4));
    }

    [Fact]
    public void PriceAndContextLabels()
    {
        // PriceLabel prints "-" for null and keeps the significant digits of a value below a cent
        // (0.0034). Other values get two decimals: 0.5 prints "$0.50" and 0 prints "$0.00".
        Assert.Equal("-", Format.PriceLabel(null));
        Assert.Equal("$0.0034", Format.PriceLabel(0.0034));
        Assert.Equal("$0.50", Format.PriceLabel(0.5));
        Assert.Equal("$0.00", Format.PriceLabel(0));
        // ContextLabel prints "-" for 0 and uses thousands and millions: 262144 becomes "262K" and
        // 1_500_000 becomes "1.5M". A whole million such as 2_000_000 shows no decimal.
        Assert.Equal("-", Format.ContextLabel(0));
        Assert.Equal("262K", Format.ContextLabel(262144));
        Assert.Equal("2M", Format.ContextLabel(2_000_000));
        Assert.Equal("1.5M", Format.ContextLabel(1_500_000));
    }

    [Fact]
    public void PricesKeysAndNumbersParse()
    {
        // A per-token price of "0.000002" times 1,000,000 gives 2.0, compared to 9 places because
        // of floating-point error. Empty, non-numeric and negative input all give null.
        Assert.Equal(2.0, Format.PricePerMillion("0.000002")!.Value, 9);
        Assert.Null(Format.PricePerMillion(""));
        Assert.Null(Format.PricePerMillion("abc"));
        Assert.Null(Format.PricePerMillion("-1"));
        // TryParseDouble rejects "NaN" and null and trims surrounding spaces.
        Assert.False(Format.TryParseDouble("NaN", out _));
        Assert.False(Format.TryParseDouble(null, out _));
        Assert.True(Format.TryParseDouble(" 1.5 ", out double v) && v == 1.5);
        // The 12-character key is fully replaced by 12 asterisks. The 23-character key keeps its
        // first 8 and last 4 characters around "...".
        Assert.Equal("************", Format.MaskKey("sk-or-v1-abc"));
        Assert.Equal("sk-or-v1...wxyz", Format.MaskKey("sk-or-v1-0123456789wxyz"));
    }
}

public class FlagSetTests
{
    [Fact]
    public void ParsesFlagFormsAndStopsAtTheFirstArgument()
    {
        string s = null;
        bool b = false;
        int n = 0;
        var fs = new FlagSet();
        fs.String("s", v => s = v);
        fs.Bool("b", v => b = v);
        fs.Int("n", v => n = v);
        // "--s" works like "-s" and takes "-x" as its value even though it starts with a dash.
        // "-b" sets true without consuming an argument, and "-n=-3" carries its value inline.
        // Parsing stops at "rest", so "-b=false" goes into Rest unparsed.
        fs.Parse(new[] { "--s", "-x", "-b", "-n=-3", "rest", "-b=false" });
        Assert.Equal("-x", s);
        Assert.True(b);
        Assert.Equal(-3, n);
        Assert.Equal(new[] { "rest", "-b=false" }, fs.Rest);

        var after = new FlagSet();
        after.Bool("b", v => b = v);
        // "--" ends flag parsing and is itself dropped, so the later "-b" goes to Rest and b keeps
        // false.
        after.Parse(new[] { "-b=false", "--", "-b" });
        Assert.False(b);
        Assert.Equal(new[] { "-b" }, after.Rest);
    }

    [Fact]
    public void MisuseThrowsAndHelpIsRequested()
    {
        var fs = new FlagSet();
        fs.String("s", v => { });
        fs.Int("n", v => { });
        // The same FlagSet is parsed repeatedly. "-help" throws HelpRequested although no such
        // flag is defined, while any other unknown name is a CliException.
        Assert.Throws<FlagSet.HelpRequested>(() => fs.Parse(new[] { "-help" }));
        Assert.Equal("flag provided but not defined: -x", Assert.Throws<CliException>(() => fs.Parse(new[] { "-x" })).Message);
        Assert.Equal("flag needs an argument: -s", Assert.Throws<CliException>(() => fs.Parse(new[] { "-s" })).Message);
        // A name with three leading dashes is a syntax error rather than an unknown flag.
        Assert.Equal("bad flag syntax: ---s", Assert.Throws<CliException>(() => fs.Parse(new[] { "---s" })).Message);
        // Contains is used because the message carries more text after the quoted value.
        Assert.Contains("invalid value \"x\" for flag -n", Assert.Throws<CliException>(() => fs.Parse(new[] { "-n", "x" })).Message);
    }
}

public class HotKeySpecTests
{
    [Fact]
    public void ValidChordsParseToTheirCanonicalText()
    {
        // Canonical trims spaces, ignores case and reorders modifiers, so " shift + ctrl + r "
        // becomes "Ctrl+Shift+R". A bare digit maps to Keys.D5 but prints back as "5".
        Assert.Equal("Ctrl+Shift+R", HotKeySpec.Canonical(" shift + ctrl + r "));
        Assert.True(HotKeySpec.TryParse("Alt+5", out var spec));
        Assert.Equal(Keys.D5, spec.Key);
        Assert.Equal("Alt+5", spec.ToString());
        // "Windows" and "Control" are accepted aliases, printed as Win and Ctrl with Ctrl first.
        Assert.Equal("Ctrl+Win+F5", HotKeySpec.Canonical("Windows+Control+F5"));
    }

    /// <summary>
    /// The rejected cases are: no modifier, a modifier only, two main keys, an empty segment, a
    /// multi-digit number, a modifier key name used as the main key, a comma, and empty text.
    /// </summary>
    [Theory]
    [InlineData("R")]
    [InlineData("Ctrl")]
    [InlineData("Ctrl+A+B")]
    [InlineData("Ctrl++A")]
    [InlineData("Ctrl+12")]
    [InlineData("Ctrl+ShiftKey")]
    [InlineData("Ctrl+A,B")]
    [InlineData("")]
    public void InvalidChordsAreRejected(string text)
    {
        Assert.False(HotKeySpec.TryParse(text, out _));
        // Canonical returns an empty string for any chord TryParse rejects.
        Assert.Equal("", HotKeySpec.Canonical(text));
    }
}

public class SettingsTests
{
    [Fact]
    public void KeysAreStoredAndTheEnvironmentOverridesThem()
    {
        var store = new MemorySettingsStore();
        string env = null;
        // The environment lookup answers only EnvApiKey, and the test changes env to steer it.
        var st = new Settings(store, name => name == Settings.EnvApiKey ? env : null, new NullProtector());
        // ApiKey returns the value with its source, and ("", SourceNone) when nothing is stored or
        // set.
        Assert.Equal(("", Settings.SourceNone), st.ApiKey());
        st.SaveApiKey("sk-saved");
        Assert.Equal(("sk-saved", Settings.SourceRegistry), st.ApiKey());
        // The stored form differs from the plain key even with NullProtector.
        Assert.NotEqual("sk-saved", store.Get(Settings.ApiKeySetting));
        // An environment value of only whitespace is ignored. A padded one is trimmed and takes
        // priority over the saved key.
        env = "  ";
        Assert.Equal(("sk-saved", Settings.SourceRegistry), st.ApiKey());
        env = " sk-env ";
        Assert.Equal(("sk-env", Settings.SourceEnvironment), st.ApiKey());
        st.SaveApiKey("");
        env = null;
        Assert.Equal("", store.Get(Settings.ApiKeySetting));
        // A stored value the reader cannot decode yields no key instead of an exception.
        store.Set(Settings.ManagementKeySetting, "not base64!");
        Assert.Equal(("", Settings.SourceNone), st.ManagementKey());
    }

    [Fact]
    public void BalanceCacheKeepsAnUnknownRemainingApart()
    {
        var store = new MemorySettingsStore();
        var st = new Settings(store, _ => null, new NullProtector());
        Assert.Null(st.LoadLastBalanceInfo());
        // A null Remaining must survive the round trip as null, distinct from the 0 saved
        // afterwards.
        st.SaveLastBalanceInfo(new BalanceInfo { Remaining = null, UsageDaily = 0.1, UsageWeekly = 0.2, UsageMonthly = 0.3, UsageTotal = 4 });
        var info = st.LoadLastBalanceInfo();
        Assert.Null(info.Remaining);
        Assert.Equal(new[] { 0.1, 0.2, 0.3, 4 }, new[] { info.UsageDaily, info.UsageWeekly, info.UsageMonthly, info.UsageTotal });
        st.SaveLastBalanceInfo(new BalanceInfo { Remaining = 0 });
        Assert.Equal(0.0, st.LoadLastBalanceInfo().Remaining);
        // One unparsable field makes the whole load return null.
        store.Set(Settings.LastUsageTotal, "x");
        Assert.Null(st.LoadLastBalanceInfo());
    }

    [Fact]
    public void ModelSetsAreSortedDeduplicatedAndTolerateBadData()
    {
        var store = new MemorySettingsStore();
        var st = new Settings(store, _ => null, new NullProtector());
        // Saving sorts and deduplicates, then writes a JSON array.
        st.SaveSeen(new[] { "b", "a", "a" });
        Assert.Equal("[\"a\",\"b\"]", store.Get(Settings.SeenModelIds));
        // Malformed JSON in the pending set loads as an empty set.
        store.Set(Settings.PendingNewModelIds, "{not json");
        Assert.Empty(st.LoadPending());
        // Favorites add and remove by id, so unmarking m/1 leaves only m/2.
        st.SetModelFavorite("m/1", true);
        st.SetModelFavorite("m/2", true);
        st.SetModelFavorite("m/1", false);
        Assert.Equal(new[] { "m/2" }, st.LoadFavorites().ToArray());
    }
}
