using System.Collections.Generic;
using AlvoZo.App.Services.Build;

namespace AlvoZo.Cli;

/// <summary>
/// What a command line means, decided without performing it. Parsing is a pure function and keeping it
/// apart from the host lets the whole surface, including rejection, be tested without a console, a
/// pipe or a network.
/// </summary>
/// <param name="Kind">Which kind of command this is.</param>
/// <param name="Subcommand">The command the arguments were read against, or null for the whole tool.</param>
/// <param name="Error">The problem with the arguments, when <paramref name="Kind"/> is <see cref="CommandKind.UsageError"/>.</param>
/// <param name="Arguments">What a build command is handed, minus the build's own name.</param>
internal sealed record ParsedCommand(
    CommandKind Kind,
    string? Subcommand = null,
    string? Error = null,
    IReadOnlyList<string>? Arguments = null)
{
    /// <summary>
    /// The parsed build arguments, when these were <c>calrilio build</c>'s; null otherwise.
    /// </summary>
    public CommandLineBuildArguments? Build { get; init; }

    /// <summary>
    /// The assistant named for an <c>install</c> or <c>uninstall</c>, when there is one.
    /// </summary>
    public string? Client { get; init; }

    /// <summary>
    /// Builds a usage error with no arguments, no build and no client, so the host's switch always
    /// falls through to its default and exits with 2.
    /// </summary>
    public static ParsedCommand Usage(string error, string? subcommand = null) =>
        new(CommandKind.UsageError, subcommand, error);
}
