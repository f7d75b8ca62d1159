/*
 * These are end-to-end tests of calrilio's mcp install and uninstall subcommands, which add or
 * remove a calrilio entry in the settings files of AI apps found under the test's private home.
 * WithApps prepares a typical home: folders for Cursor and Gemini CLI, a Codex config holding the
 * user's own settings, and an AlvoZo settings.json in the installation's UserData folder. Each
 * test runs the real executable through Installation.Run and checks exit codes and messages. It
 * also checks the exact file contents before and after, including that foreign entries and
 * unreadable files are left as they were.
 */
using System.Text.Json;

namespace Calrilio.Tests;

public sealed class SetupTests
{
    /// <summary>
    /// A Codex TOML config with a comment and another server; the tests check it survives install
    /// and uninstall byte for byte.
    /// </summary>
    private const string Codex = "# my own settings\nmodel = \"o4\"\n\n[mcp_servers.other]\ncommand = \"other\"\nargs = [\"serve\"]\n";

    private static Installation WithApps()
    {
        var installation = new Installation();
        // An empty app folder is enough for the list to report the app as not added rather than
        // not found.
        Directory.CreateDirectory(installation.InHome(".cursor"));
        Directory.CreateDirectory(installation.InHome(".gemini"));
        installation.Write(".codex/config.toml", Codex);
        Directory.CreateDirectory(Path.Combine(installation.Folder, "UserData"));
        // The existing Theme value lets the install test check that turning on AI assistants keeps
        // the other settings.
        File.WriteAllText(Path.Combine(installation.Folder, "UserData", "settings.json"), """{ "Theme": "dark" }""");
        return installation;
    }

    /// <summary>
    /// Reads a file by its path relative to the installation's private home.
    /// </summary>
    private static string Read(Installation installation, string relativePath) => File.ReadAllText(installation.InHome(relativePath));

    [Fact]
    public void ListShowsEachAppAndWhetherAlvoZoIsAdded()
    {
        using var installation = WithApps();

        var (code, output, _) = installation.Run("mcp", "install", "--list");

        Assert.Equal(0, code);
        // Cursor, Gemini CLI and Codex have a folder or config under the home and show not added;
        // Claude Desktop, VS Code and LM Studio have none and show not found.
        Assert.Equal(
            """
            claude-desktop  Claude Desktop  not found
            claude-code     Claude Code     not added
            codex           Codex           not added
            cursor          Cursor          not added
            vscode          VS Code         not found
            lm-studio       LM Studio       not found
            gemini          Gemini CLI      not added

            """.ReplaceLineEndings(), output);
    }

    [Fact]
    public void InstallAddsTheEntryAndTurnsOnAIAssistants()
    {
        using var installation = WithApps();

        var cursor = installation.Run("mcp", "install", "cursor");

        Assert.Equal(0, cursor.Code);
        Assert.StartsWith($"Added AlvoZo to Cursor ({installation.InHome(".cursor/mcp.json")}).", cursor.Output);
        using (var document = JsonDocument.Parse(Read(installation, ".cursor/mcp.json")))
        {
            // The entry is keyed calrilio under mcpServers and runs this installation's
            // calrilio.exe with the single argument mcp.
            var entry = document.RootElement.GetProperty("mcpServers").GetProperty("calrilio");
            Assert.Equal(installation.Calrilio, entry.GetProperty("command").GetString());
            Assert.Equal(["mcp"], entry.GetProperty("args").EnumerateArray().Select(argument => argument.GetString()));
        }

        using (var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(installation.Folder, "UserData", "settings.json"))))
        {
            // Installing also sets AiAssistantsEnabled in AlvoZo's settings while keeping the
            // Theme that was already there.
            Assert.True(settings.RootElement.GetProperty("AiAssistantsEnabled").GetBoolean());
            Assert.Equal("dark", settings.RootElement.GetProperty("Theme").GetString());
        }

        var written = Read(installation, ".cursor/mcp.json");
        // A second install changes nothing: it exits 0 with its own message and leaves the file
        // unchanged byte for byte.
        var again = installation.Run("mcp", "install", "cursor");
        Assert.Equal((0, "AlvoZo is already added to Cursor."), (again.Code, again.Output.TrimEnd()));
        Assert.Equal(written, Read(installation, ".cursor/mcp.json"));

        var codex = installation.Run("mcp", "install", "codex");
        Assert.Equal(0, codex.Code);
        // The Codex entry is appended after a blank line as a TOML table, with the path in a
        // single-quoted literal string so that backslashes need no escaping.
        Assert.Equal(Codex + $"\n[mcp_servers.calrilio]\ncommand = '{installation.Calrilio}'\nargs = [\"mcp\"]\n", Read(installation, ".codex/config.toml"));
        // The output names a backup file on a line starting with Backup:, and that file must hold
        // the config as it was before the change.
        var backup = codex.Output.Split('\n').Single(line => line.StartsWith("Backup: "))["Backup: ".Length..].Trim();
        Assert.Equal(Codex, File.ReadAllText(backup));

        var claude = installation.Run("mcp", "install", "claude-code");
        Assert.Equal(0, claude.Code);
        Assert.Contains("claude-code     Claude Code     added", installation.Run("mcp", "install", "--list").Output);
        // Uninstalling Claude Code must flip its listed status from added back to not added.
        Assert.Equal(0, installation.Run("mcp", "uninstall", "claude-code").Code);
        Assert.Contains("claude-code     Claude Code     not added", installation.Run("mcp", "install", "--list").Output);
    }

    [Fact]
    public void UninstallRemovesTheEntryAndNothingElse()
    {
        using var installation = WithApps();
        // A file that already holds another server lets the test check that uninstall restores it
        // exactly.
        installation.Write(".cursor/mcp.json", "{\n  \"mcpServers\": {\n    \"other\": { \"command\": \"other\" }\n  }\n}\n");
        var cursor = Read(installation, ".cursor/mcp.json");
        Assert.Equal(0, installation.Run("mcp", "install", "cursor").Code);
        Assert.Equal(0, installation.Run("mcp", "install", "codex").Code);

        var removed = installation.Run("mcp", "uninstall", "cursor");
        Assert.Equal(0, removed.Code);
        Assert.StartsWith("Removed AlvoZo from Cursor", removed.Output);
        // After uninstall the file matches its text from before install, not merely its data.
        Assert.Equal(cursor, Read(installation, ".cursor/mcp.json"));
        Assert.Equal(0, installation.Run("mcp", "uninstall", "codex").Code);
        Assert.Equal(Codex, Read(installation, ".codex/config.toml"));

        var again = installation.Run("mcp", "uninstall", "codex");
        // Uninstalling when there is nothing to remove still exits 0.
        Assert.Equal((0, "Codex has no AlvoZo entry; nothing was changed."), (again.Code, again.Output.TrimEnd()));
    }

    [Fact]
    public void AnAppThatCannotBeChangedIsSaidAndLeftAsItWas()
    {
        using var installation = WithApps();
        // Truncated JSON, so the Gemini settings cannot be parsed.
        installation.Write(".gemini/settings.json", """{ "mcpServers": """);

        var vscode = installation.Run("mcp", "install", "vscode");
        Assert.Equal(1, vscode.Code);
        Assert.StartsWith("calrilio: VS Code was not found on this PC.", vscode.Error);

        var unknown = installation.Run("mcp", "install", "nosuch");
        // An unknown app name exits with 2, unlike the 1 for an app that cannot be changed, and
        // the error lists the known apps.
        Assert.Equal(2, unknown.Code);
        Assert.Contains("Unknown AI app 'nosuch'. Apps:", unknown.Error);
        Assert.Contains("  lm-studio       LM Studio", unknown.Error);

        var gemini = installation.Run("mcp", "install", "gemini");
        Assert.Equal(1, gemini.Code);
        // The message gives the parse position; only the line is fixed, since the column depends
        // on the parser.
        Assert.Matches(@"Gemini CLI was not changed: its settings file is not valid \(line 1, column \d+\)", gemini.Error);
        Assert.Equal("""{ "mcpServers": """, Read(installation, ".gemini/settings.json"));
        // A single file in the folder shows that no backup or temporary file was left beside the
        // untouched settings.
        Assert.Single(Directory.GetFiles(installation.InHome(".gemini")));
    }

    [Fact]
    public void EntriesThatDoNotStartThisCopyAreToldApart()
    {
        using var installation = new Installation();
        var other = installation.InHome("old/calrilio.exe");
        installation.Write("old/calrilio.exe", string.Empty);
        // The apps get different kinds of entry: Cursor one for another existing copy, LM Studio
        // one whose executable is gone, Gemini one that does not run calrilio, VS Code a disabled
        // entry for this copy, and Claude only an empty folder.
        installation.Write(".cursor/mcp.json", Entry(other, "mcp"));
        installation.Write(".lmstudio/mcp.json", Entry(installation.InHome("gone/calrilio.exe"), "mcp"));
        installation.Write(".gemini/settings.json", Entry("npx", "calrilio-server"));
        installation.Write(".config/Code/User/mcp.json", """{ "servers": { "calrilio": { "command": "CALRILIO", "args": ["mcp"], "disabled": true } } }""".Replace("CALRILIO", installation.Calrilio));
        Directory.CreateDirectory(installation.InHome(".config/Claude"));

        var list = installation.Run("mcp", "install", "--list").Output;

        Assert.Contains("claude-desktop  Claude Desktop  open Settings > Developer > Edit Config in Claude Desktop once", list);
        Assert.Contains("cursor          Cursor          added for another copy of AlvoZo: " + other, list);
        Assert.Contains("lm-studio       LM Studio       added for a copy that is no longer there; run install again to update it", list);
        Assert.Contains("gemini          Gemini CLI      has another server named calrilio, which is left as it is", list);
        Assert.Contains("vscode          VS Code         added but turned off in the app; run install again to turn it on", list);

        Assert.Equal(0, installation.Run("mcp", "install", "cursor").Code);
        // Install replaces the other copy's entry with this one, and the path is compared as a
        // JSON string so its escaping matches.
        Assert.Contains(JsonSerializer.Serialize(installation.Calrilio), Read(installation, ".cursor/mcp.json"));
        Assert.Equal(0, installation.Run("mcp", "uninstall", "lm-studio").Code);
        Assert.DoesNotContain("calrilio", Read(installation, ".lmstudio/mcp.json"));

        var foreign = installation.Run("mcp", "install", "gemini");
        Assert.Equal(1, foreign.Code);
        // A calrilio entry that runs something else is not overwritten, and install exits with 1.
        Assert.Contains("Gemini CLI was not changed: Its settings already hold another server named calrilio", foreign.Error);
        var kept = installation.Run("mcp", "uninstall", "gemini");
        // Uninstall leaves that entry too, and the file stays exactly as written.
        Assert.Equal((0, "Gemini CLI has no AlvoZo entry; nothing was changed."), (kept.Code, kept.Output.TrimEnd()));
        Assert.Equal(Entry("npx", "calrilio-server"), Read(installation, ".gemini/settings.json"));

        var desktop = installation.Run("mcp", "install", "claude-desktop");
        Assert.Equal(1, desktop.Code);
        // Claude Desktop with only its folder is refused with 1 and told to open its config once.
        Assert.Contains("Open Settings > Developer > Edit Config in Claude Desktop once, then try again.", desktop.Error);
    }

    /// <summary>
    /// Builds a file with one server; the command is JSON-serialised so that Windows paths with
    /// backslashes stay valid, while the argument is inserted as it is.
    /// </summary>
    private static string Entry(string command, string argument) =>
        $$"""{ "mcpServers": { "calrilio": { "command": {{JsonSerializer.Serialize(command)}}, "args": ["{{argument}}"] } } }""";
}
