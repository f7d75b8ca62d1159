/*
 * Resolves the installation, then tries a short connect to the activation pipe named from the
 * stable launcher path. If nothing answers, it starts the application and polls that pipe until it
 * connects, the start timeout passes or the token is cancelled. Once connected, McpRelay carries
 * the assistant's streams over the pipe until either side ends. Each failure goes through
 * RefuseAsync, which writes to standard error, answers the assistant through AssistantRefusal and
 * returns ExitCodes.Failed. An access refusal on connect is read as an instance of another user,
 * and the attempt ends there rather than starting or retrying.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using AlvoZo.App.Services;
using AlvoZo.App.Services.Assistants;

namespace AlvoZo.Cli;

/// <summary>
/// Makes sure the AlvoZo application is running and connects the standard input and output of
/// the assistant to its MCP server.
/// </summary>
/// <remarks>
/// Stdio is owned by the live assistant, while the application owns the recipes and build lifecycle.
/// <c>calrilio mcp</c> is the stateless edge between them.
/// </remarks>
internal sealed class McpCommand
{
    /// <summary>
    /// StartTimeout bounds the polling after a start, while the first connect is kept short so a
    /// missing instance costs only half a second before the start is requested.
    /// </summary>
    internal static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan FirstConnectTimeout = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// After a start, each round waits up to 1 s for the pipe and then 250 ms, so one failed round
    /// lasts about 1.25 s and a 60 s timeout allows roughly 48 rounds.
    /// </summary>
    private static readonly TimeSpan ConnectAttemptTimeout = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan ConnectRetryDelay = TimeSpan.FromMilliseconds(250);

    private readonly Func<CalrilioInstallation> _discover;
    private readonly Action<CalrilioInstallation> _startApplication;
    private readonly Func<CalrilioInstallation, bool> _isApplicationRunning;
    private readonly Stream _input;
    private readonly Stream _output;
    private readonly TextWriter _error;
    /// <summary>
    /// The public constructor fixes this to StartTimeout; the internal one lets the caller pick it.
    /// </summary>
    private readonly TimeSpan _startTimeout;

    public McpCommand(Stream input, Stream output, TextWriter error)
        : this(input, output, error, CalrilioInstallation.DiscoverCurrent, installation => installation.StartApplication(),
            StartTimeout)
    {
    }

    internal McpCommand(
        Stream input,
        Stream output,
        TextWriter error,
        Func<CalrilioInstallation> discover,
        Action<CalrilioInstallation> startApplication,
        TimeSpan startTimeout,
        Func<CalrilioInstallation, bool>? isApplicationRunning = null)
    {
        _input = input ?? throw new ArgumentNullException(nameof(input));
        _output = output ?? throw new ArgumentNullException(nameof(output));
        _error = error ?? throw new ArgumentNullException(nameof(error));
        _discover = discover ?? throw new ArgumentNullException(nameof(discover));
        _startApplication = startApplication ?? throw new ArgumentNullException(nameof(startApplication));
        _startTimeout = startTimeout;
        _isApplicationRunning = isApplicationRunning ?? IsApplicationRunning;
    }

    /// <summary>
    /// Only checks that the pipe exists, without connecting, under the same name RunAsync connects
    /// to.
    /// </summary>
    private static bool IsApplicationRunning(CalrilioInstallation installation) =>
        UserScopedActivationPipe.Exists(UserScopedActivationPipe.CreateCurrentName(installation.StableLauncherPath));

    public async Task<int> RunAsync(CancellationToken cancellationToken)
    {
        CalrilioInstallation installation;
        try
        {
            installation = _discover();
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or IOException or UnauthorizedAccessException
                or FileNotFoundException or DirectoryNotFoundException)
        {
            return await RefuseAsync($"The AlvoZo installation could not be found: {exception.Message}",
                cancellationToken);
        }

        // The name depends on the stable launcher path, so this reaches the instance started from
        // that launcher.
        var pipeName = UserScopedActivationPipe.CreateCurrentName(installation.StableLauncherPath);
        var (application, unusable) = await TryConnectAsync(pipeName, FirstConnectTimeout, cancellationToken);
        if (application is null)
        {
            // The connect was refused for access, so starting another instance would not help.
            if (unusable)
            {
                return await RefuseAsync(
                    $"A {ProductInfo.Name} instance for this installation is already running as another user. " +
                    "Ask that user to quit it, then retry.", cancellationToken);
            }

            try
            {
                // Only requests the start; readiness is learned by polling the pipe below.
                _startApplication(installation);
            }
            catch (Exception exception) when (
                exception is InvalidOperationException or IOException or UnauthorizedAccessException
                    or System.ComponentModel.Win32Exception)
            {
                return await RefuseAsync($"{ProductInfo.Name} could not be started: {exception.Message}",
                    cancellationToken);
            }

            // Time is counted from just after the start request, not from the first connect.
            var deadline = Stopwatch.StartNew();
            while (application is null)
            {
                (application, unusable) = await TryConnectAsync(pipeName, ConnectAttemptTimeout, cancellationToken);
                if (application is not null)
                {
                    break;
                }

                if (unusable)
                {
                    return await RefuseAsync(
                        $"The {ProductInfo.Name} instance that started is not reachable by this user. " +
                        "Quit it, then retry.", cancellationToken);
                }

                // TryConnectAsync and DelayAsync swallow cancellation, so the loop has to test the
                // token itself to stop.
                if (cancellationToken.IsCancellationRequested)
                {
                    return await RefuseAsync(
                        $"Cancelled while waiting for {ProductInfo.Name} to start.", cancellationToken);
                }

                // The deadline is tested only after a failed round, so the wait can overrun it: a
                // check at 59.5 s passes, the delay and a 1 s attempt end near 60.75 s, and only
                // then does it refuse.
                if (deadline.Elapsed >= _startTimeout)
                {
                    return await RefuseAsync(
                        $"{ProductInfo.Name} did not answer after {_startTimeout.TotalSeconds:0}s. " +
                        "Retry; if it still fails, start the application and retry.", cancellationToken);
                }

                await DelayAsync(ConnectRetryDelay, cancellationToken);
            }
        }

        try
        {
            // The pipe stream passes to McpRelay, which disposes it when either direction ends.
            await McpRelay.RelayAsync(_input, _output, application, cancellationToken);
            return ExitCodes.Success;
        }
        catch (Exception exception) when (
            exception is IOException or ObjectDisposedException or OperationCanceledException)
        {
            return await RefuseAsync($"The MCP connection to {ProductInfo.Name} failed: {exception.Message}",
                cancellationToken);
        }
    }

    private async Task<int> RefuseAsync(string message, CancellationToken cancellationToken)
    {
        // Written before answering the assistant so the message survives even if the assistant's
        // streams fail.
        _error.WriteLine($"calrilio: {message}");
        try
        {
            await AssistantRefusal.RunAsync(_input, _output, message, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            // The assistant may not be reading the streams it asked for. The standard error write
            // above and the process code are still the fallback contract.
        }

        // Every refusal, cancellation included, ends with the same failure code.
        return ExitCodes.Failed;
    }

    private static async Task<(Stream? Stream, bool Unusable)> TryConnectAsync(
        string pipeName, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // With CurrentUserOnly, a pipe owned by another user fails with
        // UnauthorizedAccessException, which is reported as Unusable.
        var client = new NamedPipeClientStream(
            ".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try
        {
            await client.ConnectAsync(timeout, cancellationToken);
            // On success the caller owns the stream; on each caught failure it is disposed here
            // before returning null.
            return (client, false);
        }
        catch (UnauthorizedAccessException)
        {
            await client.DisposeAsync();
            return (null, true);
        }
        catch (Exception exception) when (
            exception is TimeoutException or IOException or OperationCanceledException)
        {
            await client.DisposeAsync();
            return (null, false);
        }
    }

    private static async Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation is swallowed here, as in the connect attempt, so the retry loop sees the
            // token and refuses instead of throwing.
            await Task.Delay(delay, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
