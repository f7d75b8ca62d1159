/*
 * These are end-to-end and unit tests of calrilio's mcp command, which passes an AI app's JSON-RPC
 * lines to a running AlvoZo over a per-user named pipe. The process tests start calrilio from an
 * Installation and check three things: lines come back through AlvoZo, an AlvoZo that is already
 * listening is reused, and without the app each request gets an error that names the reason. The
 * other tests drive AssistantRefusal, McpRelay and UserScopedActivationPipe directly. They use
 * memory streams, connected pipe pairs and ChunkStream, which fixes exactly where reads split the
 * input.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using AlvoZo.App.Services;
using AlvoZo.App.Services.Assistants;
using AlvoZo.Cli;

namespace Calrilio.Tests;

public sealed class McpTests
{
    /// <summary>
    /// AssertEchoedAsync expects this exact line back from the running AlvoZo.
    /// </summary>
    private const string Request = """{"jsonrpc":"2.0","id":1,"method":"initialize"}""";
    /// <summary>
    /// Upper bound on every wait, so a hung process fails the test instead of blocking the run.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(60);

    [Fact]
    public async Task McpStartsAlvoZoAndRelaysRequestsThroughItsPipe()
    {
        using var installation = new Installation();
        // Derived from the installation's launcher path, so the test can check at the end that
        // AlvoZo's pipe is gone.
        var pipe = UserScopedActivationPipe.CreateCurrentName(Path.Combine(installation.Folder, "AlvoZo.Launcher.exe"));
        using var calrilio = Process.Start(installation.StartInfo("mcp"))!;

        await AssertEchoedAsync(calrilio, Request);
        // A second request with id 2 checks that the relay keeps working after the first answer.
        await AssertEchoedAsync(calrilio, Request.Replace("\"id\":1", "\"id\":2"));
        calrilio.StandardInput.Close();

        // Standard output ends only when AlvoZo, which shares it, has ended too.
        Assert.Empty(await calrilio.StandardOutput.ReadToEndAsync().WaitAsync(Patience));
        await calrilio.WaitForExitAsync().WaitAsync(Patience);
        Assert.Equal(0, calrilio.ExitCode);
        // The pipe disappearing shows that AlvoZo itself stopped once the AI app's input ended.
        Assert.False(UserScopedActivationPipe.Exists(pipe));
    }

    [Fact]
    public async Task McpConnectsToAnAlvoZoThatAlreadyListens()
    {
        using var installation = new Installation();
        var launcher = Path.Combine(installation.Folder, "AlvoZo.Launcher.exe");
        var pipe = UserScopedActivationPipe.CreateCurrentName(launcher);
        var startInfo = new ProcessStartInfo(Path.Combine(installation.Folder, "AlvoZo.App.exe"));
        // Tells the app which launcher path to use, so it listens on the pipe whose name the test
        // derived from that launcher.
        startInfo.Environment["CALRILIO_STABLE_LAUNCHER_PATH"] = launcher;
        using var application = Process.Start(startInfo)!;
        var waited = Stopwatch.StartNew();
        // Polls every 50 ms until AlvoZo's pipe exists, failing once Patience has passed.
        while (!UserScopedActivationPipe.Exists(pipe))
        {
            Assert.True(waited.Elapsed < Patience, "AlvoZo did not listen");
            await Task.Delay(50);
        }

        // Without the launcher, starting another AlvoZo would fail.
        File.Delete(launcher);
        using var calrilio = Process.Start(installation.StartInfo("mcp"))!;
        await AssertEchoedAsync(calrilio, Request);
        calrilio.StandardInput.Close();

        await calrilio.WaitForExitAsync().WaitAsync(Patience);
        Assert.Equal(0, calrilio.ExitCode);
        // The application must exit on its own after the single session ends, within Patience.
        await application.WaitForExitAsync().WaitAsync(Patience);
    }

    [Fact]
    public async Task WithoutAlvoZoEveryRequestIsRefusedWithTheReason()
    {
        using var installation = new Installation(withApplication: false);
        using var calrilio = Process.Start(installation.StartInfo("mcp"))!;
        // One request with id 7, one notification with no id, and one line that is not JSON; only
        // the request may get an answer.
        await calrilio.StandardInput.WriteAsync("""
            {"jsonrpc":"2.0","id":7,"method":"initialize"}
            {"jsonrpc":"2.0","method":"notifications/initialized"}
            not json

            """.ReplaceLineEndings("\n"));
        calrilio.StandardInput.Close();

        var output = await calrilio.StandardOutput.ReadToEndAsync().WaitAsync(Patience);
        var error = await calrilio.StandardError.ReadToEndAsync().WaitAsync(Patience);
        await calrilio.WaitForExitAsync().WaitAsync(Patience);

        // Exactly one non-empty output line, because the notification and the invalid line produce
        // none.
        var answer = Assert.Single(output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        using var document = JsonDocument.Parse(answer);
        Assert.Equal(7, document.RootElement.GetProperty("id").GetInt32());
        // -32000 lies in the JSON-RPC range reserved for server-defined errors.
        Assert.Equal(-32000, document.RootElement.GetProperty("error").GetProperty("code").GetInt32());
        var reason = document.RootElement.GetProperty("error").GetProperty("message").GetString()!;
        Assert.Contains("installation could not be found", reason);
        // The same reason text must also appear on standard error.
        Assert.Contains(reason, error);
        Assert.Equal(1, calrilio.ExitCode);
    }

    [Fact]
    public async Task CancellingWhileAlvoZoStartsStopsTheWait()
    {
        using var installation = new Installation();
        using var cancellation = new CancellationTokenSource();
        var error = new StringWriter();
        // AlvoZo is never started here, so only the cancellation can end the wait before its minute.
        var command = new McpCommand(new MemoryStream(), new MemoryStream(), error,
            () => CalrilioInstallation.Discover(installation.Calrilio, null), _ => cancellation.Cancel(), Patience);

        // The 20-second bound is a third of the Patience minute, so passing shows the wait ended
        // through cancellation and not by timing out, with exit code 1.
        Assert.Equal(1, await command.RunAsync(cancellation.Token).WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.Contains("Cancelled while waiting for AlvoZo to start.", error.ToString());
    }

    [Fact]
    public async Task RefusalAnswersRequestsHoweverTheReadsCutThem()
    {
        var output = new MemoryStream();
        // The first request is cut inside its object across two reads, the second ends with CRLF,
        // and the third has no jsonrpc member; each must still be answered.
        var input = new ChunkStream(
            "{\"jsonrpc\":\"2.0\",\"id\":\"a\",", "\"method\":\"x\"}\n{\"jsonrpc\":\"2.0\",\"id\":5,\"method\":\"y\"}\r\n{\"id\":6,\"method\":\"z\"}\n");

        await AssistantRefusal.RunAsync(input, output, "closed", CancellationToken.None);

        // Each answer keeps the request's id as given, whether string or number, and adds jsonrpc
        // 2.0 and an LF ending.
        Assert.Equal(
            """
            {"jsonrpc":"2.0","id":"a","error":{"code":-32000,"message":"closed"}}
            {"jsonrpc":"2.0","id":5,"error":{"code":-32000,"message":"closed"}}
            {"jsonrpc":"2.0","id":6,"error":{"code":-32000,"message":"closed"}}

            """.ReplaceLineEndings("\n"),
            Encoding.UTF8.GetString(output.ToArray()));
    }

    [Fact]
    public async Task RefusalEndsTheSessionAtALineOverTheLimit()
    {
        var output = new MemoryStream();
        // The refusal reads 16 KiB at a time: the line reaches the limit, then one byte more.
        var input = new ChunkStream([.. Enumerable.Repeat(new string(' ', 16 * 1024), AssistantRefusal.MaxLineBytes / (16 * 1024)), "x", Request + "\n"]);

        await AssistantRefusal.RunAsync(input, output, "closed", CancellationToken.None);

        // No answer at all is written, and a Left of 1 shows that reading stopped before the final
        // chunk holding the request.
        Assert.Equal(0, output.Length);
        Assert.Equal(1, input.Left);
    }

    [Fact]
    public async Task RelayEndsWhenTheAIAppsInputEnds()
    {
        var (server, client) = await PipePairAsync();
        await using var _ = server;
        var output = new MemoryStream();

        // The input ends after hello, and RelayAsync must finish even though the server end never
        // closes.
        await McpRelay.RelayAsync(new MemoryStream("hello\n"u8.ToArray()), output, client, CancellationToken.None)
            .WaitAsync(Patience);

        using var reader = new StreamReader(server);
        // ReadToEnd on the server completes only once the client end has been closed after the
        // forwarded text.
        Assert.Equal("hello\n", await reader.ReadToEndAsync().WaitAsync(Patience));
    }

    [Fact]
    public async Task RelayEndsWhenAlvoZoEnds()
    {
        var (server, client) = await PipePairAsync();
        // An empty pipe whose writer never completes, so the input never ends and only AlvoZo's
        // side can end the relay.
        var input = new System.IO.Pipelines.Pipe();
        var output = new MemoryStream();
        await server.WriteAsync("answer\n"u8.ToArray());
        // Writing one answer and then disposing the server stands for AlvoZo answering and ending.
        await server.DisposeAsync();

        await McpRelay.RelayAsync(input.Reader.AsStream(), output, client, CancellationToken.None).WaitAsync(Patience);

        Assert.Equal("answer\n", Encoding.UTF8.GetString(output.ToArray()));
    }

    [Fact]
    public void ThePipeIsNamedByTheLauncherPath()
    {
        var launcher = Path.Combine(Path.GetTempPath(), "AlvoZo", "AlvoZo.Launcher.exe");
        var name = UserScopedActivationPipe.CreateCurrentName(launcher);

        // Names ignore letter case and resolve .. segments, but a different folder gives a
        // different name.
        Assert.Equal(name, UserScopedActivationPipe.CreateCurrentName(launcher.ToUpperInvariant()));
        Assert.Equal(name, UserScopedActivationPipe.CreateCurrentName(
            Path.Combine(Path.GetTempPath(), "AlvoZo", "..", "AlvoZo", "AlvoZo.Launcher.exe")));
        Assert.NotEqual(name, UserScopedActivationPipe.CreateCurrentName(
            Path.Combine(Path.GetTempPath(), "AlvoZo 2", "AlvoZo.Launcher.exe")));
        // On Unix, .NET places a named pipe as a socket file called CoreFxPipe_ plus the name in
        // the temp folder, and socket paths are limited to a little over 100 bytes.
        Assert.True(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name).Length < 100);
    }

    [Fact]
    public void ThePipeExistsWhileItListensAndNotAfter()
    {
        // A random folder makes sure no pipe with this name exists before the server is created.
        var name = UserScopedActivationPipe.CreateCurrentName(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "L.exe"));
        Assert.False(UserScopedActivationPipe.Exists(name));

        using (new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
        {
            Assert.True(UserScopedActivationPipe.Exists(name));
        }

        // Once the server is disposed, the name must no longer be reported.
        Assert.False(UserScopedActivationPipe.Exists(name));
    }

    private static async Task AssertEchoedAsync(Process calrilio, string line)
    {
        await calrilio.StandardInput.WriteAsync(line + "\n");
        await calrilio.StandardInput.FlushAsync();
        // Each line sent must come back unchanged as the next output line, within Patience.
        Assert.Equal(line, await calrilio.StandardOutput.ReadLineAsync().WaitAsync(Patience));
    }

    private static async Task<(NamedPipeServerStream Server, NamedPipeClientStream Client)> PipePairAsync()
    {
        var name = "calrilio-tests-" + Guid.NewGuid().ToString("N")[..12];
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Both are awaited together because the server's accept and the client's connect each
        // complete only when the other side arrives.
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync());
        return (server, client);
    }

    /// <summary>
    /// Hands out its chunks one read at a time, then ends.
    /// </summary>
    private sealed class ChunkStream(params string[] chunks) : Stream
    {
        private readonly Queue<byte[]> _chunks = new(chunks.Select(Encoding.UTF8.GetBytes));

        public int Left => _chunks.Count;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!_chunks.TryDequeue(out var chunk))
            {
                return 0;
            }

            // A chunk larger than the caller's buffer fails the test instead of being split, so
            // chunk boundaries are always read boundaries.
            Assert.True(chunk.Length <= count, "a chunk is larger than the read");
            chunk.CopyTo(buffer, offset);
            return chunk.Length;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
