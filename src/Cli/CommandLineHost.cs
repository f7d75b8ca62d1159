using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AlvoZo.App.Services.Build;

namespace AlvoZo.Cli;

/// <summary>
/// Runs <c>calrilio</c>'s command line: working out what the arguments mean and then performing it.
/// Everything that touches the outside world is asked for here rather than done, so a person can make
/// each act off the command line and it can be tested without one.
/// </summary>
internal sealed class CommandLineHost
{
    private readonly TextWriter _out;
    private readonly TextWriter _error;
    private readonly Func<CancellationToken, Task<int>> _runMcp;
    private readonly Func<CommandLineBuildArguments, CancellationToken, Task<int>> _runBuild;
    private readonly Func<McpSetupCommand> _setup;

    /// <param name="output">What the tool says about itself on its own standard output.</param>
    /// <param name="error">Reports that name a problem, kept apart from the above.</param>
    /// <param name="runMcp">
    /// Carries a stdio MCP session between an assistant and the running application until it ends,
    /// and returns the exit code that session ends with.
    /// </param>
    /// <param name="runBuild">
    /// Runs a build the arguments asked for and returns the exit code the build tool's own program
    /// would have carried, or null to have <see cref="BuildCommand.RunAsync"/> both write to and
    /// build against the working directory and the process's standard streams.
    /// </param>
    /// <param name="setup">Reads and writes the assistants' configuration.</param>
    public CommandLineHost(
        TextWriter output,
        TextWriter error,
        Func<CancellationToken, Task<int>> runMcp,
        Func<CommandLineBuildArguments, CancellationToken, Task<int>>? runBuild = null,
        Func<McpSetupCommand>? setup = null)
    {
        // Output and error are required; build and setup get defaults that write to these same
        // writers.
        _out = output ?? throw new ArgumentNullException(nameof(output));
        _error = error ?? throw new ArgumentNullException(nameof(error));
        _runMcp = runMcp ?? throw new ArgumentNullException(nameof(runMcp));
        // Without an injected runner the build writes through the same output and error writers as
        // the host.
        _runBuild = runBuild ?? new BuildCommand(output, error).RunAsync;
        // A factory rather than an instance, so setup is only built for the commands that use it.
        _setup = setup ?? (() => new McpSetupCommand(output, error));
    }

    /// <param name="arguments">The command line, without the program name.</param>
    /// <param name="cancellationToken">Ended when the command line is cancelled.</param>
    /// <returns>
    /// 0 on success, 1 when the assistant has no service to relay to, and 2 when the arguments are
    /// wrong.
    /// </returns>
    public Task<int> RunAsync(IReadOnlyList<string> arguments, CancellationToken cancellationToken = default)
    {
        var command = CommandLine.Parse(arguments);
        switch (command.Kind)
        {
            case CommandKind.Help:
                _out.WriteLine(UsageText.For(command.Subcommand));
                return Task.FromResult(ExitCodes.Success);
            case CommandKind.Version:
                _out.WriteLine(UsageText.Version());
                return Task.FromResult(ExitCodes.Success);
            // Build, install and uninstall also need their payload; if it is missing the case
            // falls to the default and is reported as a usage error.
            case CommandKind.Build when command.Build is not null:
                return _runBuild(command.Build, cancellationToken);
            case CommandKind.Mcp:
                return _runMcp(cancellationToken);
            case CommandKind.McpList:
                // Listing is synchronous, so its exit code is wrapped in a completed task.
                return Task.FromResult(_setup().List());
            case CommandKind.McpInstall when command.Client is not null:
                return _setup().InstallAsync(command.Client, cancellationToken);
            case CommandKind.McpUninstall when command.Client is not null:
                return _setup().UninstallAsync(command.Client, cancellationToken);
            default:
                return Task.FromResult(UsageError(command.Error ?? "Invalid arguments.", command.Subcommand));
        }
    }

    private int UsageError(string error, string? subcommand)
    {
        // The error line goes first, then a blank line, then the usage for the subcommand that was
        // being read, or the whole tool's usage when there is none.
        _error.WriteLine($"calrilio: {error}");
        _error.WriteLine();
        _error.WriteLine(UsageText.For(subcommand));
        // 2 marks wrong arguments, apart from the 1 that McpCommand returns when the relay cannot
        // be set up.
        return ExitCodes.UsageError;
    }
}
