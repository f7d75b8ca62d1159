using System;
using System.Collections.Generic;
using System.Linq;
using AlvoZo.App.Services.Build;

namespace AlvoZo.Cli;

/// <summary>
/// Turns <c>calrilio</c>'s arguments into <see cref="ParsedCommand"/>s without performing them. <c>calrilio</c>
/// itself only ever acts on behalf of one of its subcommands, so an argument that names no command is
/// something to refuse to read rather than something to guess at.
/// </summary>
internal static class CommandLine
{
    /// <summary>
    /// The build command, which hands everything after its name to the build tool unread.
    /// </summary>
    internal const string BuildCommand = "build";

    /// <summary>
    /// The command an assistant runs to be attached to AlvoZo.
    /// </summary>
    internal const string McpCommand = "mcp";

    /// <summary>
    /// The subcommand that adds AlvoZo to one of the assistants.
    /// </summary>
    internal const string McpInstallCommand = "mcp install";

    /// <summary>
    /// The subcommand that removes AlvoZo from one of the assistants.
    /// </summary>
    internal const string McpUninstallCommand = "mcp uninstall";

    /// <summary>
    /// The option that lists the assistants AlvoZo can be added to.
    /// </summary>
    internal const string ListOption = "--list";

    /// <summary>
    /// Reads <paramref name="arguments"/> as a command line.
    /// </summary>
    /// <remarks>
    /// A subcommand is one word with its own arguments after it, and it is read as such: <c>calrilio build
    /// elden-ring-nightreign</c> is a build rather than an error, and
    /// <c>calrilio mcp install claude-code</c> is one of the assistants being given its entry rather than the
    /// whole tool being run with too many arguments. Everything after a subcommand's name belongs to
    /// that subcommand, so an argument it does not take is refused against what the subcommand takes
    /// rather than against the top level's long list of them.
    /// </remarks>
    public static ParsedCommand Parse(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        if (arguments.Count == 0)
        {
            // An empty command line is refused rather than treated as help, so an assistant
            // started with no arguments gets exit code 2 instead of usage text on standard output.
            return ParsedCommand.Usage("Name a command.");
        }

        var first = arguments[0];
        // Help and version are checked before any command name, so "--help" is never reported as
        // an unknown option.
        if (IsHelp(first))
        {
            return arguments.Count == 1
                ? new ParsedCommand(CommandKind.Help)
                : ParsedCommand.Usage($"'{first}' takes no further arguments.");
        }

        if (string.Equals(first, "--version", StringComparison.Ordinal))
        {
            return arguments.Count == 1
                ? new ParsedCommand(CommandKind.Version)
                : ParsedCommand.Usage("'--version' takes no further arguments.");
        }

        // Everything after the command name is copied once so each subcommand parser reads its own
        // arguments counted from zero.
        var rest = arguments.Skip(1).ToArray();
        if (string.Equals(first, BuildCommand, StringComparison.Ordinal))
        {
            return ParseBuild(rest);
        }

        if (string.Equals(first, McpCommand, StringComparison.Ordinal))
        {
            return ParseMcp(rest);
        }

        // A leading dash decides only the wording of the refusal; both branches return a usage
        // error.
        return first.StartsWith('-')
            ? ParsedCommand.Usage($"Unknown option '{first}'.")
            : ParsedCommand.Usage($"Unknown command '{first}'.");
    }

    private static ParsedCommand ParseBuild(string[] arguments)
    {
        // A lone help flag wins over the empty check, so "calrilio build --help" prints the build's
        // usage instead of asking for a project file.
        if (arguments.Length == 1 && IsHelp(arguments[0]))
        {
            return new ParsedCommand(CommandKind.Help, BuildCommand);
        }

        if (arguments.Length == 0)
        {
            return ParsedCommand.Usage(
                "'calrilio build' needs the project file to build.", BuildCommand);
        }

        // A help flag mixed with build arguments is refused rather than passed through, because
        // the build tool would otherwise read it as one of its own arguments.
        var help = Array.Find(arguments, IsHelp);
        if (help is not null)
        {
            return ParsedCommand.Usage($"'{help}' cannot be combined with other arguments.", BuildCommand);
        }

        // On failure the parser may leave the error null, so a generic message keeps the refusal
        // from being empty.
        var parsed = CommandLineBuildArguments.Parse(arguments, out var error);
        return parsed is not null
            ? new ParsedCommand(CommandKind.Build, BuildCommand, Arguments: arguments) { Build = parsed }
            : ParsedCommand.Usage(error ?? "Invalid arguments.", BuildCommand);
    }

    private static ParsedCommand ParseMcp(string[] arguments)
    {
        if (arguments.Length == 1 && IsHelp(arguments[0]))
        {
            return new ParsedCommand(CommandKind.Help, McpCommand);
        }

        if (arguments.Length == 0)
        {
            // A bare "calrilio mcp" is the relay itself, the form an assistant runs; it takes no
            // arguments at all.
            return new ParsedCommand(CommandKind.Mcp, McpCommand, Arguments: arguments);
        }

        // Only install and uninstall follow 'mcp'; each is read as its own subcommand so that its
        // help and its errors name it.
        var install = string.Equals(arguments[0], "install", StringComparison.Ordinal);
        if (!install && !string.Equals(arguments[0], "uninstall", StringComparison.Ordinal))
        {
            return ParsedCommand.Usage(
                "'calrilio mcp' takes no arguments apart from install and uninstall; " +
                $"'{arguments[0]}' is not one.",
                McpCommand);
        }

        // The help and error text for install and uninstall are looked up by this joined name, so
        // it has to match the constants exactly.
        var subcommand = install ? McpInstallCommand : McpUninstallCommand;
        var rest = arguments.Skip(1).ToArray();
        if (rest.Length == 1 && IsHelp(rest[0]))
        {
            return new ParsedCommand(CommandKind.Help, subcommand);
        }

        var help = Array.Find(rest, IsHelp);
        if (help is not null)
        {
            return ParsedCommand.Usage($"'{help}' cannot be combined with other arguments.", subcommand);
        }

        // "--list" is accepted only after install and only on its own; "uninstall --list" falls
        // through and is refused as an unknown option.
        if (install && rest.Length == 1 && string.Equals(rest[0], ListOption, StringComparison.Ordinal))
        {
            return new ParsedCommand(CommandKind.McpList, subcommand, Arguments: rest);
        }

        if (rest.Length == 0)
        {
            return ParsedCommand.Usage(
                install
                    ? $"'calrilio {McpInstallCommand}' needs the AI app to add AlvoZo to, " +
                      $"or {ListOption}."
                    : $"'calrilio {McpUninstallCommand}' needs the AI app to remove AlvoZo from.",
                subcommand);
        }

        if (rest.Length > 1)
        {
            return ParsedCommand.Usage(
                $"'calrilio {subcommand}' takes one AI app; '{rest[1]}' is one too many.", subcommand);
        }

        // With exactly one argument left, a leading dash marks an option this subcommand does not
        // take; anything else is taken as the assistant's name as typed.
        return rest[0].StartsWith('-')
            ? ParsedCommand.Usage($"Unknown option '{rest[0]}'.", subcommand)
            : new ParsedCommand(
                install ? CommandKind.McpInstall : CommandKind.McpUninstall,
                subcommand,
                Arguments: rest)
            { Client = rest[0] };
    }

    /// <summary>
    /// Comparisons are ordinal and case-sensitive, so "--HELP" or "-H" are not help.
    /// </summary>
    private static bool IsHelp(string argument) =>
        string.Equals(argument, "--help", StringComparison.Ordinal)
        || string.Equals(argument, "-h", StringComparison.Ordinal)
        || string.Equals(argument, "/?", StringComparison.Ordinal);
}
