/*
 * Entry point: it sets up Ctrl+C cancellation and the output and error writers, then passes the
 * arguments to CommandLineHost, whose result becomes the process exit code.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace AlvoZo.Cli;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        using var cancellation = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // The first Ctrl+C cancels the token and keeps the process running so the command can
            // stop; a second one is not held back, so the process ends.
            e.Cancel = !cancellation.IsCancellationRequested;
            cancellation.Cancel();
        };

        var output = Console.IsOutputRedirected
            ? Utf8Writer(Console.OpenStandardOutput())
            : Console.Out;
        var error = Console.IsErrorRedirected
            ? Utf8Writer(Console.OpenStandardError())
            : Console.Error;

        // The mcp server factory gets the raw standard streams instead of the writers above.
        var commandLine = new CommandLineHost(
            output,
            error,
            token => new McpCommand(Console.OpenStandardInput(), Console.OpenStandardOutput(), Console.Error).RunAsync(token));
        return await commandLine.RunAsync(args, cancellation.Token);
    }

    /// <summary>
    /// Redirected output is written as UTF-8 without a byte order mark, whatever the console
    /// encoding is.
    /// </summary>
    private static TextWriter Utf8Writer(Stream stream)
    {
        return TextWriter.Synchronized(new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true });
    }
}
