// A stand-in for AlvoZo.App.exe, the AlvoZo desktop application, which is a host program outside
// this repository and is not rebuilt here. It does just enough for calrilio's jobs to run: a
// build that reads its arguments and logs them, and a pipe that answers by echoing.
using System.IO.Pipes;
using AlvoZo.App.Services;
using AlvoZo.App.Services.Build;

if (args.Length > 0 && args[0] == CommandLineBuildArguments.BuildOption)
{
    var build = CommandLineBuildArguments.Parse(args[1..], out var error);
    if (build is null)
    {
        Console.Error.WriteLine(error);
        return 2;
    }

    if (!File.Exists(build.ProjectPath))
    {
        Console.Error.WriteLine($"The project {build.ProjectPath} cannot be opened: it does not exist.");
        return 6;
    }

    Console.WriteLine($"Project: {build.ProjectPath}");
    Console.WriteLine($"Target: {build.Target?.ToString() ?? "as the project says"}");
    Console.WriteLine($"Edition: {build.Edition?.ToString() ?? "as the project says"}");
    Console.WriteLine($"Output folder: {build.OutputFolder ?? "as the project says"}");
    (string Flag, bool Set)[] flags =
    [
        ("--replace-output", build.ReplaceOutput), ("--accept-enhanced-warning", build.AcceptEnhancedWarning),
        ("--leave-out-broken", build.LeaveOutBroken), ("--accept-singleplayer-ymt-warning", build.AcceptSingleplayerYmtWarning),
    ];
    foreach (var (flag, _) in flags.Where(flag => flag.Set))
    {
        Console.WriteLine($"Option: {flag}");
    }

    Console.WriteLine("Built.");
    return 0;
}

// As the window: listen on this installation's pipe, serve one connection by writing back each
// line it receives, and end when that connection closes. Standard output is left alone, since it
// is shared with the AI app's stream.
var launcher = Environment.GetEnvironmentVariable("CALRILIO_STABLE_LAUNCHER_PATH") ?? Environment.ProcessPath!;
using var pipe = new NamedPipeServerStream(
    UserScopedActivationPipe.CreateCurrentName(launcher), PipeDirection.InOut, 1,
    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
await pipe.WaitForConnectionAsync();
// The writer is left to the pipe's own disposal: flushing it once the client has gone would throw.
var reader = new StreamReader(pipe);
var writer = new StreamWriter(pipe) { AutoFlush = true };
try
{
    while (await reader.ReadLineAsync() is { } line)
    {
        await writer.WriteLineAsync(line);
    }
}
catch (IOException)
{
    // The client closed the connection while a line was being written back.
}

return 0;
