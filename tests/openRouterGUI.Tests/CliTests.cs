/*
 * Runs the command-line front end against a fake server. The constructor sets
 * OPENROUTERGUI_SETTINGS to memory and puts the server's base URL and an API key in environment
 * variables. Each test calls Cli.Run through a helper that captures stdout, stderr and the exit
 * code. The tests check the exact text printed for balance, models and favorites, chat, keys,
 * version and help, plus the exit codes for misuse and service errors.
 */
using System;
using System.IO;
using OpenRouterGui;
using Xunit;

namespace OpenRouterGui.Tests;

public class CliTests : IDisposable
{
    private readonly FakeOpenRouter _server = new FakeOpenRouter();
    /// <summary>
    /// Read by the handler on every request, so a test can change it to alter the model list the
    /// server returns.
    /// </summary>
    private string _models = "[{\"id\":\"a/one\",\"name\":\"One\",\"context_length\":8192,\"pricing\":{\"prompt\":\"0.000001\",\"completion\":\"0.000002\"}},{\"id\":\"b/two\",\"name\":\"Two\"}]";

    public CliTests()
    {
        // The lambda captures the field, not its value, which is what lets
        // ModelsFavoritesAndNewModels add a model later.
        _server.Handler = r => FakeOpenRouter.Standard(r, _models);
        Environment.SetEnvironmentVariable("OPENROUTERGUI_SETTINGS", "memory");
        Environment.SetEnvironmentVariable("OPENROUTER_BASE_URL", _server.BaseUrl);
        Environment.SetEnvironmentVariable(Settings.EnvApiKey, "sk-api");
        // Cleared so that each test starts without a management key.
        Environment.SetEnvironmentVariable(Settings.EnvManagementKey, null);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Settings.EnvApiKey, null);
        Environment.SetEnvironmentVariable("OPENROUTER_BASE_URL", null);
        _server.Dispose();
    }

    private static (int Code, string Out, string Err) Run(Cli cli, params string[] args)
    {
        // NewLine is fixed to \n so the expected strings are the same on every platform.
        var stdout = new StringWriter { NewLine = "\n" };
        var stderr = new StringWriter { NewLine = "\n" };
        int code = cli.Run(args, stdout, stderr);
        return (code, stdout.ToString(), stderr.ToString());
    }

    [Fact]
    public void BalancePrintsTheGuiFigures()
    {
        var (code, output, _) = Run(new Cli(), "balance");
        Assert.Equal(0, code);
        // The remaining balance shows two decimals, while the other figures print only the digits
        // they need, such as $0.5 and $1.
        Assert.Equal("Remaining balance  $3.50\nToday              $0.25\nLast 7 days        $0.5\nThis month         $1\nTotal used         $1.5\n", output);

        // With the management key set to sk-wrong, the command still exits 0; its output just ends
        // with a note that the balance is unavailable.
        Environment.SetEnvironmentVariable(Settings.EnvManagementKey, "sk-wrong");
        (code, output, _) = Run(new Cli(), "balance");
        Assert.Equal(0, code);
        Assert.EndsWith("Management key invalid - balance unavailable\n", output);
    }

    [Fact]
    public void BalanceWithoutAKeyFails()
    {
        Environment.SetEnvironmentVariable(Settings.EnvApiKey, null);
        var (code, output, error) = Run(new Cli(), "balance");
        Assert.Equal((1, "", "openRouterGUI: no API key set\n"), (code, output, error));
    }

    [Fact]
    public void ModelsFavoritesAndNewModels()
    {
        var cli = new Cli();
        // The first new-models run prints nothing. After c/three joins the server's list, the next
        // run prints its name.
        Assert.Equal((0, "", ""), Run(cli, "new-models"));
        _models = _models.Replace("]", ",{\"id\":\"c/three\",\"name\":\"Three\"}]");
        Assert.Equal((0, "Three\n", ""), Run(cli, "new-models"));
        Assert.Equal(0, Run(cli, "favorite", "b/two").Code);

        var lines = Run(cli, "models").Out.Split('\n');
        // Favorites come first with an asterisk. A prompt price of 0.000001 per token shows as
        // $1.00, which is per million tokens, and 8192 shows as 8K; missing values print as a
        // dash.
        Assert.Equal("* b/two    Two        -          -          -", lines[0]);
        Assert.Equal("  a/one    One       8K      $1.00      $2.00", lines[1]);
        // NEW marks c/three once, and the next listing drops it.
        Assert.Equal("  c/three  Three      -          -          -  NEW", lines[2]);
        Assert.DoesNotContain("NEW", Run(cli, "models").Out);

        Assert.Equal(0, Run(cli, "favorite", "-remove", "b/two").Code);
        Assert.StartsWith("  a/one", Run(cli, "models").Out);
    }

    [Fact]
    public void ChatSendsOneMessageWithItsFlags()
    {
        var (code, output, _) = Run(new Cli(), "chat", "-model", "a/one", "-system", "be brief", "-temperature", "0.5", "hello", "there");
        // The words after the flags are joined into one message, "hello there", which sits at
        // index 1 behind the system prompt.
        Assert.Equal((0, "a/one got 2\n"), (code, output));
        var body = Json.AsObject(Json.Parse(_server.Requests[0].Body));
        Assert.Equal(0.5, Json.GetDouble(body, "temperature"));
        Assert.Equal("hello there", Json.GetString(Json.AsObject(Json.AsArray(Json.Get(body, "messages"))[1]), "content"));
    }

    [Fact]
    public void KeysAreShownAndSaved()
    {
        Environment.SetEnvironmentVariable(Settings.EnvApiKey, null);
        var cli = new Cli();
        Assert.Equal("API key         not set\nManagement key  not set\n", Run(cli, "key").Out);
        // The API key shows its first eight and last four characters, sk-or-v1 and 0001, while the
        // management key is fully masked. An empty -management value then clears it.
        Assert.Equal("API key         sk-or-v1...0001 (registry)\nManagement key  ************ (registry)\n",
            Run(cli, "key", "-api", "sk-or-v1-stub-0001", "-management", "sk-mgmt-1234").Out);
        Assert.EndsWith("Management key  not set\n", Run(cli, "key", "-management", "").Out);
    }

    [Fact]
    public void VersionAndHelp()
    {
        Assert.Equal((0, AppInfo.ProgramLine + "\n", ""), Run(new Cli(), "version"));
        foreach (string help in new[] { "-h", "help", "--help" })
        {
            var (code, output, _) = Run(new Cli(), help);
            Assert.Equal(0, code);
            Assert.Contains("balance", output);
            Assert.Contains("--identify", output);
        }
        Assert.Contains("favorite [-remove]", Run(new Cli(), "favorite", "-h").Out);
    }

    [Fact]
    public void MisuseExitsTwoAndServiceErrorsExitOne()
    {
        // Usage errors exit 2 and service errors exit 1; each message goes to stderr with the
        // program name in front.
        Assert.Equal((2, "", "openRouterGUI: unknown command \"frob\"\nRun 'openRouterGUI -h' for usage.\n"), Run(new Cli(), "frob"));
        var bad = Run(new Cli(), "chat", "-model", "a/one", "-temperature", "warm", "hi");
        Assert.Equal(2, bad.Code);
        Assert.StartsWith("openRouterGUI: invalid value \"warm\" for flag -temperature", bad.Err);
        Assert.Equal(2, Run(new Cli(), "favorite").Code);
        Assert.Equal(2, Run(new Cli(), "models", "-x").Code);

        Assert.Equal((1, "", "openRouterGUI: choose a model first\n"), Run(new Cli(), "chat", "hi"));
        _server.Handler = r => (400, "{\"error\":{\"message\":\"x is not a valid model ID\"}}");
        var api = Run(new Cli(), "chat", "-model", "x", "hi");
        Assert.Equal(1, api.Code);
        Assert.StartsWith("openRouterGUI: OpenRouter returned HTTP 400: ", api.Err);
    }
}
