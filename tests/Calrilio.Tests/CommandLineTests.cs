using AlvoZo.Cli;

namespace Calrilio.Tests;

public sealed class CommandLineTests
{
    /// <summary>
    /// No build handler is given and the relay throws, so only parsing, help and usage errors can
    /// succeed here.
    /// </summary>
    private static (int Code, string Output, string Error) Run(params string[] arguments)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var host = new CommandLineHost(output, error, _ => throw new InvalidOperationException("not the relay"));
        var code = host.RunAsync(arguments).GetAwaiter().GetResult();
        return (code, output.ToString(), error.ToString());
    }

    [Fact]
    public void HelpPrintsTheGeneralUsage()
    {
        var (code, output, error) = Run("--help");

        Assert.Equal(0, code);
        Assert.Equal(UsageText.General + Environment.NewLine, output);
        Assert.Empty(error);
    }

    [Fact]
    public void VersionPrintsTheProjectsVersion()
    {
        var (code, output, _) = Run("--version");

        Assert.Equal(0, code);
        // Three numeric parts, with either line ending.
        Assert.Matches(@"^AlvoZo \d+\.\d+\.\d+\r?\n$", output);
    }

    [Theory]
    [InlineData(new[] { "frobnicate" }, "Unknown command 'frobnicate'.", UsageText.General)]
    [InlineData(new string[0], "Name a command.", UsageText.General)]
    [InlineData(new[] { "--frob" }, "Unknown option '--frob'.", UsageText.General)]
    [InlineData(new[] { "--help", "build" }, "'--help' takes no further arguments.", UsageText.General)]
    [InlineData(new[] { "build", "pack.dctproj", "--help" }, "'--help' cannot be combined with other arguments.", UsageText.Build)]
    [InlineData(new[] { "mcp", "serve" }, "'calrilio mcp' takes no arguments apart from install and uninstall; 'serve' is not one.", UsageText.Mcp)]
    public void AUsageErrorIsSaidWithTheMatchingUsageAndExitsTwo(string[] arguments, string message, string usage)
    {
        var (code, output, error) = Run(arguments);

        // Usage errors exit 2 and write nothing to standard output.
        Assert.Equal(2, code);
        Assert.Empty(output);
        // Prefix and message, a blank line, then the usage of the command that was being parsed,
        // not always the general one.
        Assert.Equal($"calrilio: {message}{Environment.NewLine}{Environment.NewLine}{usage}{Environment.NewLine}", error);
    }

    [Fact]
    public void EachCommandsHelpIsItsOwn()
    {
        // Help ends with a newline, hence TrimEnd.
        Assert.Equal(UsageText.Build, Run("build", "--help").Output.TrimEnd());
        // "-h" and "/?" are accepted as well as "--help".
        Assert.Equal(UsageText.Mcp, Run("mcp", "-h").Output.TrimEnd());
        var install = Run("mcp", "install", "--help").Output;
        Assert.All(new[] { "claude-desktop  Claude Desktop", "claude-code     Claude Code", "codex           Codex",
            "cursor          Cursor", "vscode          VS Code", "lm-studio       LM Studio", "gemini          Gemini CLI" },
            app => Assert.Contains("\n  " + app + "\n", install.ReplaceLineEndings("\n")));
        Assert.StartsWith("Usage:\n  calrilio mcp uninstall <app>", Run("mcp", "uninstall", "/?").Output.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void SubcommandsAreReadWithTheirOwnArguments()
    {
        var build = CommandLine.Parse(["build", "pack.dctproj", "--edition", "both"]);
        Assert.Equal(CommandKind.Build, build.Kind);
        Assert.Equal("pack.dctproj", build.Build!.ProjectPath);

        Assert.Equal(CommandKind.Mcp, CommandLine.Parse(["mcp"]).Kind);
        var install = CommandLine.Parse(["mcp", "install", "cursor"]);
        Assert.Equal((CommandKind.McpInstall, "cursor", "mcp install"), (install.Kind, install.Client, install.Subcommand));
        var uninstall = CommandLine.Parse(["mcp", "uninstall", "codex"]);
        Assert.Equal((CommandKind.McpUninstall, "codex"), (uninstall.Kind, uninstall.Client));

        Assert.Equal("'calrilio mcp install' takes one AI app; 'codex' is one too many.",
            CommandLine.Parse(["mcp", "install", "cursor", "codex"]).Error);
        Assert.Equal("Unknown option '--all'.", CommandLine.Parse(["mcp", "uninstall", "--all"]).Error);
    }

    [Fact]
    public void ListIsTakenOnlyAfterInstallAndAlone()
    {
        // "--list" counts only directly after "install" and only with nothing beside it; every
        // other place is a usage error.
        Assert.Equal(CommandKind.McpList, CommandLine.Parse(["mcp", "install", "--list"]).Kind);

        var uninstall = CommandLine.Parse(["mcp", "uninstall", "--list"]);
        Assert.Equal((CommandKind.UsageError, "Unknown option '--list'."), (uninstall.Kind, uninstall.Error));
        Assert.Equal(CommandKind.UsageError, CommandLine.Parse(["mcp", "install", "--list", "cursor"]).Kind);
        Assert.Equal(CommandKind.UsageError, CommandLine.Parse(["mcp", "--list"]).Kind);
        Assert.Equal("'calrilio mcp install' needs the AI app to add AlvoZo to, or --list.",
            CommandLine.Parse(["mcp", "install"]).Error);
    }
}
