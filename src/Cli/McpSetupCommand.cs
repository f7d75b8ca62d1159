/*
 * Carries out mcp install, mcp install --list and mcp uninstall by driving an AssistantClientSetup
 * with the path of the running executable, writing results to the output writer and problems to
 * the error writer, and returning an ExitCodes value. Install and uninstall resolve the app by its
 * command name, check that it is detected, then run the add or remove step through RunAsync.
 * RunAsync turns setup, file-access and cancellation exceptions into a printed message and a null
 * result. After an install succeeds, the assistant switch is turned on in the discovered
 * installation's user data, but not while the application is open. The internal constructor lets
 * the setup object, executable path, installation lookup and open-application check be supplied
 * from outside.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlvoZo.App.Services;
using AlvoZo.App.Services.Assistants.Setup;

namespace AlvoZo.Cli;

/// <summary>
/// `calrilio mcp install`, `calrilio mcp install --list` and `calrilio mcp uninstall`: they list the AI apps,
/// add the AlvoZo server to an AI app and remove it, and print where the app's
/// settings were backed up.
/// </summary>
internal sealed class McpSetupCommand
{
    private readonly TextWriter _out;
    private readonly TextWriter _error;
    private readonly AssistantClientSetup _setup;
    /// <summary>
    /// Passed to every Detect, AddAsync and RemoveAsync call, so entries are judged and written for
    /// this executable.
    /// </summary>
    private readonly string _commandLineHostPath;
    private readonly Func<CalrilioInstallation> _discover;
    private readonly Func<CalrilioInstallation, bool> _isApplicationOpen;

    /// <summary>
    /// Wires in the real environment; when Environment.ProcessPath is null it throws
    /// InvalidOperationException at construction, before any command runs.
    /// </summary>
    public McpSetupCommand(TextWriter output, TextWriter error)
        : this(output, error, new AssistantClientSetup(new AssistantSetupEnvironment()),
            Environment.ProcessPath ?? throw new InvalidOperationException("Unable to determine the path of calrilio.exe."),
            CalrilioInstallation.DiscoverCurrent, IsApplicationOpen)
    {
    }

    internal McpSetupCommand(
        TextWriter output,
        TextWriter error,
        AssistantClientSetup setup,
        string commandLineHostPath,
        Func<CalrilioInstallation> discover,
        Func<CalrilioInstallation, bool> isApplicationOpen)
    {
        // Every dependency is required and a null one throws ArgumentNullException here, so the
        // other members never check them for null.
        _out = output ?? throw new ArgumentNullException(nameof(output));
        _error = error ?? throw new ArgumentNullException(nameof(error));
        _setup = setup ?? throw new ArgumentNullException(nameof(setup));
        _commandLineHostPath = commandLineHostPath ?? throw new ArgumentNullException(nameof(commandLineHostPath));
        _discover = discover ?? throw new ArgumentNullException(nameof(discover));
        _isApplicationOpen = isApplicationOpen ?? throw new ArgumentNullException(nameof(isApplicationOpen));
    }

    public int List()
    {
        IReadOnlyList<AssistantClientStatus> statuses;
        try
        {
            // Only the three exception types caught below become a Failed exit with one error
            // line; any other exception reaches the caller.
            statuses = _setup.Detect(_commandLineHostPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _error.WriteLine("calrilio: The AI apps could not be listed: " + ex.Message);
            return ExitCodes.Failed;
        }

        // Each column is as wide as its longest entry plus two spaces; e.g. command names of 6 and
        // 11 characters give a name column 13 wide.
        var nameWidth = statuses.Max(status => status.Client.CommandName.Length) + 2;
        var labelWidth = statuses.Max(status => status.Client.DisplayName.Length) + 2;
        foreach (var status in statuses)
        {
            _out.WriteLine(status.Client.CommandName.PadRight(nameWidth) + status.Client.DisplayName.PadRight(labelWidth) + Describe(status));
        }

        // The hint appears only when no client at all was found, and the exit code is still
        // Success.
        if (statuses.All(status => !status.Found))
        {
            _out.WriteLine();
            _out.WriteLine("No AI app was found. For another AI app, copy the setup in AlvoZo: Options > Connected apps > Copy setup.");
        }

        return ExitCodes.Success;
    }

    public async Task<int> InstallAsync(string name, CancellationToken cancellationToken)
    {
        var client = Find(name);
        if (client is null)
        {
            // Find has already printed the unknown name and the app list, so only the code is
            // returned here.
            return ExitCodes.UsageError;
        }

        // A one-client detection runs first, so an app that is not on this PC is reported without
        // AddAsync being called.
        if (!_setup.Detect(client.Id, _commandLineHostPath).Found)
        {
            return NotFound(client);
        }

        var result = await RunAsync(
            client,
            token => _setup.AddAsync(client.Id, _commandLineHostPath, token),
            cancellationToken).ConfigureAwait(false);
        // A null result means RunAsync has already printed a failure or cancellation message.
        if (result is null)
        {
            return ExitCodes.Failed;
        }

        // Changed is false when the entry was already there; the settings path is printed only for
        // a real change.
        _out.WriteLine(result.Changed
            ? $"Added AlvoZo to {client.DisplayName} ({result.Status.ConfigPath})."
            : "AlvoZo is already added to " + client.DisplayName + ".");
        if (result.BackupPath is not null)
        {
            _out.WriteLine("Backup: " + result.BackupPath);
        }

        if (result.RestartNeeded)
        {
            _out.WriteLine("Restart " + client.DisplayName + " to load it: quit it completely, then open it again.");
        }

        // Runs after both a new entry and an already-added one, so running install again can still
        // turn the switch on.
        TurnOnAiAssistants();
        return ExitCodes.Success;
    }

    public async Task<int> UninstallAsync(string name, CancellationToken cancellationToken)
    {
        var client = Find(name);
        if (client is null)
        {
            return ExitCodes.UsageError;
        }

        if (!_setup.Detect(client.Id, _commandLineHostPath).Found)
        {
            // Reported the same way as for install: an error line and Failed, not UsageError.
            return NotFound(client);
        }

        var result = await RunAsync(
            client,
            token => _setup.RemoveAsync(client.Id, _commandLineHostPath, token),
            cancellationToken).ConfigureAwait(false);
        if (result is null)
        {
            return ExitCodes.Failed;
        }

        _out.WriteLine(result.Changed
            ? $"Removed AlvoZo from {client.DisplayName} ({result.Status.ConfigPath})."
            : client.DisplayName + " has no AlvoZo entry; nothing was changed.");
        if (result.BackupPath is not null)
        {
            _out.WriteLine("Backup: " + result.BackupPath);
        }

        // Unlike install, the restart hint also needs Changed, because nothing was removed when
        // Changed is false.
        if (result.Changed && result.RestartNeeded)
        {
            _out.WriteLine("Restart " + client.DisplayName + " for the change to take effect.");
        }

        return ExitCodes.Success;
    }

    /// <summary>
    /// Runs one setup step and prints why it failed or was cancelled; the result is null then.
    /// </summary>
    private async Task<AssistantSetupResult?> RunAsync(
        AssistantClient client,
        Func<CancellationToken, Task<AssistantSetupResult>> step,
        CancellationToken cancellationToken)
    {
        try
        {
            // The token goes straight to the step, so a cancelled step surfaces as
            // OperationCanceledException and is caught below.
            return await step(cancellationToken).ConfigureAwait(false);
        }
        catch (AssistantSetupException ex)
        {
            Failed(client, ex);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The three listed exception types are wrapped as FileAccess, so Failed prints them
            // with its default read or write wording; the original exception is kept as the inner
            // one.
            Failed(client, new AssistantSetupException(AssistantSetupFailure.FileAccess, ex.Message, ex));
            return null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported on the error writer only, and the caller then returns
            // Failed.
            _error.WriteLine("calrilio: Cancelled; " + client.DisplayName + " may need a look: its settings were backed up beside the file first.");
            return null;
        }
    }

    /// <summary>
    /// Maps a state to its list text; e.g. OtherCopy with EntryCommand "x" gives "added for another
    /// copy of AlvoZo: x", and a value outside the enum gives "unknown".
    /// </summary>
    internal static string Describe(AssistantClientStatus status)
    {
        var text = status.State switch
        {
            AssistantClientState.NotFound => "not found",
            AssistantClientState.NotAdded => "not added",
            AssistantClientState.Added => "added",
            AssistantClientState.NeedsRestart => "added, restart the app to load it",
            AssistantClientState.OtherCopy => "added for another copy of AlvoZo: " + status.EntryCommand,
            AssistantClientState.Moved => "added for a copy that is no longer there; run install again to update it",
            AssistantClientState.NeedsConfigFile => "open Settings > Developer > Edit Config in Claude Desktop once",
            AssistantClientState.Unreadable => "settings cannot be read: " + status.Problem?.Detail,
            AssistantClientState.ForeignEntry => "has another server named calrilio, which is left as it is",
            AssistantClientState.Disabled => "added but turned off in the app; run install again to turn it on",
            _ => "unknown"
        };
        // The suffix can follow any state; e.g. NotAdded with MustQuitFirst set reads "not added
        // (quit it completely before you change it)".
        return text + (status.MustQuitFirst ? " (quit it completely before you change it)" : string.Empty);
    }

    /// <summary>
    /// Turns the AI assistant switch on unless AlvoZo is open, reporting what it did;
    /// when it cannot, it says where the setting is.
    /// </summary>
    private void TurnOnAiAssistants()
    {
        CalrilioInstallation installation;
        try
        {
            // If discovery fails with one of the three listed types, only where the setting lives
            // is printed; the install's exit code stays Success.
            installation = _discover();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            _out.WriteLine("Turn on AI assistants in AlvoZo: Options > Connected apps.");
            return;
        }

        // Already on: nothing is printed and nothing is written.
        if (AssistantSwitch.IsOn(installation.UserDataRoot))
        {
            return;
        }

        // While the application is open the switch is not written, and the user is told to turn it
        // on in the open window.
        if (_isApplicationOpen(installation))
        {
            _out.WriteLine("AlvoZo is open: turn on AI assistants there (Options > Connected apps).");
            return;
        }

        // A false result from TryTurnOn prints the same manual instruction as a failed discovery.
        _out.WriteLine(AssistantSwitch.TryTurnOn(installation.UserDataRoot)
            ? "Turned on AI assistants in AlvoZo."
            : "Turn on AI assistants in AlvoZo: Options > Connected apps.");
    }

    private AssistantClient? Find(string name)
    {
        // An unknown name prints the full app list to the error writer and gives null, which both
        // callers turn into UsageError.
        var client = AssistantClient.FindByCommandName(name);
        if (client is not null)
        {
            return client;
        }

        _error.WriteLine("calrilio: Unknown AI app '" + name + "'. Apps:");
        _error.WriteLine(UsageText.AppList());
        return null;
    }

    private int NotFound(AssistantClient client)
    {
        // Returns Failed rather than UsageError, because the name was valid and only the app is
        // absent.
        _error.WriteLine("calrilio: " + client.DisplayName + " was not found on this PC. For another AI app, copy the setup in AlvoZo: Options > Connected apps > Copy setup.");
        return ExitCodes.Failed;
    }

    private int Failed(AssistantClient client, AssistantSetupException exception)
    {
        // For the grouped failures Detail is printed on its own as the whole reason; FileAccess
        // and any value not listed fall to the default read or write wording.
        var why = exception.Failure switch
        {
            AssistantSetupFailure.Malformed => "its settings file is not valid (" + exception.Detail + "). Fix the file, or copy the setup in AlvoZo and add it by hand.",
            AssistantSetupFailure.Unsupported => "its settings file is written in a form AlvoZo does not change (" + exception.Detail + "). Copy the setup in AlvoZo and add it by hand.",
            AssistantSetupFailure.CommandFailed => "its own command failed: " + exception.Detail,
            AssistantSetupFailure.NoConfigFile
                or AssistantSetupFailure.AppRunning
                or AssistantSetupFailure.NotFound
                or AssistantSetupFailure.CommandNotStarted
                or AssistantSetupFailure.NotWritten
                or AssistantSetupFailure.ForeignEntry => exception.Detail,
            _ => "its settings file could not be read or written: " + exception.Detail
        };
        _error.WriteLine("calrilio: " + client.DisplayName + " was not changed: " + why);
        return ExitCodes.Failed;
    }

    /// <summary>
    /// Whether AlvoZo is open for this installation: its activation pipe exists.
    /// </summary>
    private static bool IsApplicationOpen(CalrilioInstallation installation)
    {
        // The pipe name is built from the installation's stable launcher path, and the pipe
        // existing is taken to mean the application is open.
        return UserScopedActivationPipe.Exists(UserScopedActivationPipe.CreateCurrentName(installation.StableLauncherPath));
    }
}
