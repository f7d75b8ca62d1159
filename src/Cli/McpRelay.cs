using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AlvoZo.Cli;

/// <summary>
/// Relays the assistant-owned standard streams to a per-user AlvoZo instance.
/// </summary>
/// <remarks>
/// The relay is payload opaque: it never interprets MCP JSON-RPC. It stops servicing stdin at EOF or
/// cancellation so a stuck assistant cannot keep a process alive; if the instance end closes first,
/// cancelling the read loop makes that termination prompt.
/// </remarks>
internal static class McpRelay
{
    /// <summary>
    /// 64 KiB per direction, with a new buffer for each pump.
    /// </summary>
    private const int BufferBytes = 64 * 1024;
    private static readonly TimeSpan DrainTime = TimeSpan.FromSeconds(1);

    public static async Task RelayAsync(
        Stream clientInput, Stream clientOutput, Stream application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(clientInput);
        ArgumentNullException.ThrowIfNull(clientOutput);
        ArgumentNullException.ThrowIfNull(application);

        // A linked source, so ending one direction can stop the other without cancelling the
        // caller's token.
        using var relay = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        var toApplication = PumpAsync(clientInput, application, relay.Token);
        var toClient = PumpAsync(application, clientOutput, relay.Token);

        var first = await Task.WhenAny(toApplication, toClient).ConfigureAwait(false);

        // Either direction ending means this client session is over: the assistant closed stdin, or
        // the instance end closed and has nothing more to say.
        relay.Cancel();
        // Disposing the pipe unblocks a read that does not react to the token, so the pump on the
        // application side can finish.
        await application.DisposeAsync().ConfigureAwait(false);

        // Give the other direction a moment to flush, but never a process that keeps a write
        // blocked: the bound is the whole point.
        await Task.WhenAny(first == toApplication ? toClient : toApplication,
            Task.Delay(DrainTime, CancellationToken.None)).ConfigureAwait(false);

        // Faults the catch in PumpAsync lets through are read here so they are not left
        // unobserved; the relay does not wait for them.
        Observe(toApplication);
        Observe(toClient);
    }

    private static async Task PumpAsync(Stream source, Stream destination, CancellationToken cancellationToken)
    {
        var buffer = new byte[BufferBytes];
        try
        {
            while (true)
            {
                var count = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (count == 0)
                {
                    return;
                }

                await destination.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
                // Each chunk is flushed at once so a message is not held back waiting for the
                // buffer to fill.
                await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException
            or IOException or ObjectDisposedException)
        {
            // The other side ended, or this session is over. Either way there is nothing to report:
            // relaying is a wire, not a command.
        }
    }

    private static void Observe(Task pump) => pump.ContinueWith(
        finished => finished.Exception,
        CancellationToken.None,
        TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled
            | TaskContinuationOptions.NotOnRanToCompletion,
        TaskScheduler.Default);
}
