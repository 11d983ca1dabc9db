using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenRouterGui;

// The three text tools: their names, the languages offered, their stored
// settings and the system prompt each one sends.

internal static class TextToolKinds
{
    // The order is the hotkey order: a tool's hotkey id is its index plus one.
    public static readonly TextToolKind[] All = { TextToolKind.Translate, TextToolKind.Check, TextToolKind.Polish };

    public static string Title(TextToolKind kind) => kind switch
    {
        TextToolKind.Translate => "Translate",
        TextToolKind.Check => "Proofread",
        _ => "Rewrite",
    };

    public static string IconName(TextToolKind kind) => kind switch
    {
        TextToolKind.Translate => "languages",
        TextToolKind.Check => "spell-check",
        _ => "pen-line",
    };

    public static string Description(TextToolKind kind) => kind switch
    {
        TextToolKind.Translate => "Translates a text into the language you choose.",
        TextToolKind.Check => "Corrects spelling, grammar and punctuation and changes nothing else.",
        _ => "Rewrites a text so it reads clearly and fluently, keeping its meaning.",
    };

    // The task, the text's language unless it is detected, the language of
    // the answer (or the text's own) and the answer's form.
    public static string SystemPrompt(TextToolKind kind, TextToolSettings settings)
    {
        string task = kind switch
        {
            TextToolKind.Translate => "Translate the user's text.",
            TextToolKind.Check => "Proofread the user's text: correct spelling, grammar and punctuation, and change nothing else.",
            _ => "Rewrite the user's text so it reads clearly and fluently, keeping its meaning.",
        };
        var parts = new List<string> { task };
        if (settings.Input.Length > 0 && settings.Input != "auto")
            parts.Add("The text is written in " + LanguageCatalog.NameOf(settings.Input) + ".");
        parts.Add(settings.Output.Length > 0
            ? "Write the result in " + LanguageCatalog.NameOf(settings.Output) + "."
            : "Write the result in the text's own language.");
        parts.Add("Answer with the resulting text only, without comments, explanations or quotes.");
        return string.Join(" ", parts);
    }
}

internal static class LanguageCatalog
{
    public static readonly (string Code, string Name)[] All =
    {
        ("en", "English"), ("de", "German"), ("fr", "French"), ("es", "Spanish"),
        ("it", "Italian"), ("pt", "Portuguese"), ("nl", "Dutch"), ("pl", "Polish"),
        ("ru", "Russian"), ("uk", "Ukrainian"), ("tr", "Turkish"), ("zh", "Chinese"),
        ("ja", "Japanese"), ("ko", "Korean"),
    };

    // The English name of a code; an unknown code is its own name.
    public static string NameOf(string code) =>
        All.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase)).Name ?? code;
}

// One tool's settings. Input "auto" detects the language; an empty Output
// keeps the text's language; an empty Hotkey registers none.
internal sealed class TextToolSettings
{
    public string Model = "";
    public string Input = "auto";
    public string Output = "";
    public string Hotkey = "";
}

// The settings of all three tools, stored as one JSON object keyed by kind.
internal sealed class TextToolsConfig
{
    private readonly Dictionary<TextToolKind, TextToolSettings> _tools = new();

    public TextToolsConfig()
    {
        foreach (TextToolKind kind in TextToolKinds.All)
            _tools[kind] = new TextToolSettings { Output = kind == TextToolKind.Translate ? "en" : "" };
    }

    public TextToolSettings Get(TextToolKind kind) => _tools[kind];

    // "", bad JSON and missing or mistyped members all give the defaults.
    public static TextToolsConfig FromJson(string json)
    {
        var config = new TextToolsConfig();
        if (string.IsNullOrEmpty(json))
            return config;
        IDictionary<string, object> root;
        try
        {
            root = Json.AsObject(Json.Parse(json));
        }
        catch
        {
            return config;
        }
        foreach (TextToolKind kind in TextToolKinds.All)
        {
            var item = Json.AsObject(Json.Get(root, kind.ToString()));
            if (item == null)
                continue;
            TextToolSettings tool = config.Get(kind);
            tool.Model = Json.GetString(item, "model") ?? tool.Model;
            tool.Input = Json.GetString(item, "input") ?? tool.Input;
            tool.Output = Json.GetString(item, "output") ?? tool.Output;
            tool.Hotkey = Json.GetString(item, "hotkey") ?? tool.Hotkey;
        }
        return config;
    }

    public string ToJson()
    {
        var root = new JsonObject();
        foreach (TextToolKind kind in TextToolKinds.All)
        {
            TextToolSettings tool = Get(kind);
            root.Add(kind.ToString(), new JsonObject
            {
                { "model", tool.Model },
                { "input", tool.Input },
                { "output", tool.Output },
                { "hotkey", tool.Hotkey },
            });
        }
        return Json.WriteCompact(root);
    }
}
