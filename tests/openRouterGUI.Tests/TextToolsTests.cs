/*
 * Tests for the text tools. They check that configuration JSON falls back to defaults and survives
 * a Settings round trip, and that system prompts name the task and languages. One test runs
 * TextToolForm end to end: text typed into the form is sent through CreditsService to
 * FakeOpenRouter. It pumps WinForms messages until the reply lands in the output box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using OpenRouterGui;
using Xunit;

namespace OpenRouterGui.Tests;

public class TextToolsTests
{
    [Fact]
    public void ConfigDefaultsRoundTripAndBadJson()
    {
        // Empty, malformed, non-object and wrongly typed input all give the defaults. Translate
        // has model "", input "auto", output "en" and no hotkey, while Polish has an empty output.
        foreach (string json in new[] { "", "{bad", "[1]", "{\"Translate\":{\"model\":3}}" })
        {
            var config = TextToolsConfig.FromJson(json);
            Assert.Equal(("", "auto", "en", ""), (config.Get(TextToolKind.Translate).Model, config.Get(TextToolKind.Translate).Input, config.Get(TextToolKind.Translate).Output, config.Get(TextToolKind.Translate).Hotkey));
            Assert.Equal("", config.Get(TextToolKind.Polish).Output);
        }

        var saved = new TextToolsConfig();
        saved.Get(TextToolKind.Check).Model = "a/one";
        saved.Get(TextToolKind.Check).Input = "de";
        saved.Get(TextToolKind.Polish).Hotkey = "Ctrl+Alt+R";
        var store = new MemorySettingsStore();
        var settings = new Settings(store, _ => null, new NullProtector());
        settings.SaveTextTools(saved);
        var loaded = settings.LoadTextTools();
        // Comparing ToJson output checks every field of every tool at once.
        Assert.Equal(saved.ToJson(), loaded.ToJson());
        Assert.Equal("de", loaded.Get(TextToolKind.Check).Input);

        var partial = TextToolsConfig.FromJson("{\"Check\":{\"hotkey\":\"Alt+P\"}}");
        // Fields missing from a partial entry keep their defaults.
        Assert.Equal(("Alt+P", "auto", ""), (partial.Get(TextToolKind.Check).Hotkey, partial.Get(TextToolKind.Check).Input, partial.Get(TextToolKind.Check).Output));
    }

    [Fact]
    public void PromptsNameTheTaskAndTheLanguages()
    {
        var auto = new TextToolSettings();
        foreach (TextToolKind kind in TextToolKinds.All)
        {
            // With default settings, no prompt states a source language, and the text's own
            // language is used.
            string prompt = TextToolKinds.SystemPrompt(kind, auto);
            Assert.DoesNotContain("written in", prompt);
            Assert.Contains("the text's own language", prompt);
            Assert.Contains("resulting text only", prompt);
        }
        Assert.StartsWith("Translate", TextToolKinds.SystemPrompt(TextToolKind.Translate, auto));
        Assert.StartsWith("Proofread", TextToolKinds.SystemPrompt(TextToolKind.Check, auto));
        Assert.StartsWith("Rewrite", TextToolKinds.SystemPrompt(TextToolKind.Polish, auto));

        // The codes de and fr become German and French, while the unknown "xx" is passed through
        // as given.
        string set = TextToolKinds.SystemPrompt(TextToolKind.Translate, new TextToolSettings { Input = "de", Output = "fr" });
        Assert.Contains("The text is written in German.", set);
        Assert.Contains("Write the result in French.", set);
        Assert.Contains("Write the result in xx.", TextToolKinds.SystemPrompt(TextToolKind.Polish, new TextToolSettings { Output = "xx" }));
    }

    [Fact]
    public void ToolWindowRunsTheInputThroughTheChat()
    {
        using var server = new FakeOpenRouter();
        server.Handler = r => FakeOpenRouter.Standard(r);
        // The environment key is "sk-api", the one Standard accepts.
        var settings = FakeOpenRouter.MemorySettings("sk-api");
        var config = new TextToolsConfig();
        config.Get(TextToolKind.Check).Model = "a/one";
        settings.SaveTextTools(config);
        var svc = new CreditsService(server.Client(), settings);
        // Not disposed: under Mono, destroying a bare NativeWindow's handle throws (TrayContext
        // catches that at exit).
        var hotkeys = new HotKeyManager();
        using var form = new TextToolForm(svc, hotkeys) { AllowExit = true };

        // The form is opened without its hook being shown. Its one editable TextBox is the input,
        // and the read-only one is the output.
        form.OpenFor(TextToolKind.Check, showHook: false);
        var boxes = Descendants(form).OfType<TextBox>().ToList();
        // The padded input is sent trimmed, as "teh text".
        boxes.First(b => !b.ReadOnly).Text = "  teh text  ";
        Descendants(form).OfType<FlatButton>().First(b => b.Text == "Run").PerformClick();
        TextBox output = boxes.First(b => b.ReadOnly);
        var clock = Stopwatch.StartNew();
        // The request completes asynchronously, and DoEvents lets the UI thread process its
        // continuation. The loop gives up after 10 seconds.
        while (output.Text.Length == 0 && clock.Elapsed < TimeSpan.FromSeconds(10))
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }

        // The 2 counts the system prompt plus the user text.
        Assert.Equal("a/one got 2", output.Text);
        var sent = Json.AsArray(Json.Get(Json.AsObject(Json.Parse(server.Requests.Single().Body)), "messages"));
        Assert.Equal(TextToolKinds.SystemPrompt(TextToolKind.Check, config.Get(TextToolKind.Check)), Json.GetString(Json.AsObject(sent[0]), "content"));
        Assert.Equal("teh text", Json.GetString(Json.AsObject(sent[1]), "content"));
    }

    /// <summary>
    /// Walks the control tree depth-first, yielding each control before its children.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
}
