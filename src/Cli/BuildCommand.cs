/*
 * Runs a command-line build by launching the protected application as a child process and relaying
 * its output. RunAsync discovers the installation and resolves relative paths against the stored
 * current directory. It then starts the child with redirected streams and the official-build
 * environment, and copies the child's stdout and stderr line by line to the given writers while
 * waiting for it to exit. Cancellation closes the child's standard input instead of killing it.
 * The child's exit code is passed through only when CommandLineBuildExitCodes defines it; any
 * other code becomes ExitCodes.Failed.
 */
using System.Diagnostics;
using System.Text;
using AlvoZo.App.Services.Build;
using AlvoZo.Launcher;

namespace AlvoZo.Cli;

internal sealed class BuildCommand
{
    private static readonly TimeSpan OutputDrainTimeout = TimeSpan.FromSeconds(5);
    private readonly Func<CalrilioInstallation> _discover;
    private readonly TextWriter _out;
    private readonly TextWriter _error;
    private readonly string _currentDirectory;

    public BuildCommand(TextWriter output, TextWriter error)
        : this(output, error, CalrilioInstallation.DiscoverCurrent, Environment.CurrentDirectory)
    {
    }

    /// <summary>
    /// Takes the discovery function and base directory directly; the public constructor supplies
    /// the current installation lookup and the process's current directory.
    /// </summary>
    internal BuildCommand(TextWriter output, TextWriter error, Func<CalrilioInstallation> discover, string currentDirectory)
    {
        _out = output ?? throw new ArgumentNullException(nameof(output));
        _error = error ?? throw new ArgumentNullException(nameof(error));
        _discover = discover ?? throw new ArgumentNullException(nameof(discover));
        _currentDirectory = currentDirectory ?? throw new ArgumentNullException(nameof(currentDirectory));
    }

    public async Task<int> RunAsync(CommandLineBuildArguments arguments, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        CalrilioInstallation discovered;
        try { discovered = _discover(); }
        catch (Exception exception) when (exception is FileNotFoundException or InvalidOperationException) { _error.WriteLine("calrilio: AlvoZo is not installed beside calrilio.exe; reinstall it."); return ExitCodes.Failed; }
        // Discovery can succeed while the application file is absent, so both cases give the same
        // reinstall message.
        if (!File.Exists(discovered.Layout.ProtectedApplicationPath)) { _error.WriteLine("calrilio: AlvoZo is not installed beside calrilio.exe; reinstall it."); return ExitCodes.Failed; }

        // Paths must be absolute before they are passed on, because CreateStartInfo starts the
        // child in the content root, where relative paths would resolve differently.
        CommandLineBuildArguments resolved = Resolve(arguments);
        ProcessStartInfo startInfo = ProtectedApplicationEnvironment.CreateStartInfo(
            discovered.Layout, resolved.ToApplicationArguments(), officialBuild: true);
        // Standard input is redirected so that Cancel has a stream to close as the stop signal.
        startInfo.RedirectStandardInput = true; startInfo.RedirectStandardOutput = true; startInfo.RedirectStandardError = true;
        startInfo.StandardOutputEncoding = Encoding.UTF8; startInfo.StandardErrorEncoding = Encoding.UTF8; startInfo.CreateNoWindow = true;

        Process? process;
        try { process = Process.Start(startInfo); }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException) { _error.WriteLine($"calrilio: AlvoZo could not be started: {exception.Message}"); return ExitCodes.Failed; }
        if (process is null) { _error.WriteLine("calrilio: AlvoZo could not be started."); return ExitCodes.Failed; }

        using (process)
        {
            // Relaying starts before the wait so both pipes keep draining; a child writing to a
            // full, unread pipe could block and never exit.
            Task output = RelayAsync(process.StandardOutput, _out);
            Task error = RelayAsync(process.StandardError, _error);
            using (CancellationTokenRegistration registration = cancellationToken.Register(() => Cancel(process)))
            {
                // The wait uses CancellationToken.None so that, after cancellation, the command
                // still waits for the child to actually exit and reads its real exit code.
                await process.WaitForExitAsync(CancellationToken.None);
            }
            // Waits at most five seconds for the relays to finish after exit, then continues even
            // if output is still pending.
            await Task.WhenAny(Task.WhenAll(output, error), Task.Delay(OutputDrainTimeout, CancellationToken.None));
            int exitCode = process.ExitCode;
            // An exit code outside the defined set, for example one produced by a crash, is
            // reported as unexpected and mapped to Failed.
            if (CommandLineBuildExitCodes.IsDefined(exitCode)) { return exitCode; }
            _error.WriteLine($"calrilio: AlvoZo stopped unexpectedly (exit code {exitCode}).");
            return ExitCodes.Failed;
        }
    }

    internal CommandLineBuildArguments Resolve(CommandLineBuildArguments arguments)
    {
        // GetFullPath leaves absolute paths unchanged and roots relative ones at the stored
        // directory, e.g. "out" with C:\work becomes C:\work\out. A null OutputFolder stays null.
        return arguments with
        {
            ProjectPath = Path.GetFullPath(arguments.ProjectPath, _currentDirectory),
            OutputFolder = arguments.OutputFolder is null
                ? null
                : Path.GetFullPath(arguments.OutputFolder, _currentDirectory),
        };
    }

    private void Cancel(Process process)
    {
        _error.WriteLine("calrilio: cancelling the build.");
        // Closing input can fail if the process has already exited or its streams are disposed;
        // those cases are ignored.
        try { process.StandardInput.Close(); }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException) { }
    }

    private static async Task RelayAsync(StreamReader source, TextWriter target)
    {
        while (await source.ReadLineAsync() is { } line)
        {
            target.WriteLine(line);
            // Flushing after every line makes the child's output appear as it is produced rather
            // than when the writer's buffer fills.
            target.Flush();
        }
    }
}
