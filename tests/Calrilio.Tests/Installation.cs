/*
 * Each test gets a private copy of the repository's built out folder in the system temp folder,
 * plus an empty home folder beside it, and calrilio.exe is started from that copy. HOME points at
 * the private home, and the variables that move config folders are removed. The repository root is
 * found once, by walking up from the test binaries to the folder that holds calrilio.slnx. The
 * constructor copies files from that root's out folder, Run starts and drains one process, and
 * Dispose deletes the whole temporary root.
 */
using System.Diagnostics;

namespace Calrilio.Tests;

/// <summary>
/// A copy of the built out/ folder in a temporary folder of its own, with a home folder beside it,
/// run as a user runs it.
/// </summary>
internal sealed class Installation : IDisposable
{
    /// <summary>
    /// Computed once, the first time the type is used; throws if no parent folder holds
    /// calrilio.slnx.
    /// </summary>
    public static readonly string Repository = FindRepository();

    /// <summary>
    /// A fresh GUID per instance keeps tests that run in parallel from sharing any files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "calrilio-tests", Guid.NewGuid().ToString("N"));

    public Installation(bool withApplication = true)
    {
        Directory.CreateDirectory(Folder);
        Directory.CreateDirectory(Home);
        // Only top-level files are copied; subfolders of out are not.
        foreach (var file in Directory.GetFiles(Path.Combine(Repository, "out")))
        {
            File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
        }

        // Removing the app executable gives tests an installation in which AlvoZo cannot be
        // started.
        if (!withApplication)
        {
            File.Delete(Path.Combine(Folder, "AlvoZo.App.exe"));
        }
    }

    public string Folder => Path.Combine(_root, "out");

    public string Home => Path.Combine(_root, "home");

    public string Calrilio => Path.Combine(Folder, "calrilio.exe");

    public string InHome(string relativePath) => Path.Combine(Home, relativePath);

    public void Write(string relativePath, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(InHome(relativePath))!);
        File.WriteAllText(InHome(relativePath), text);
    }

    public ProcessStartInfo StartInfo(params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(Calrilio, arguments)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = _root,
        };
        // With HOME set to the private home and the override variables dropped, every AI app's
        // settings path resolves under Home and not under the real user's profile.
        startInfo.Environment["HOME"] = Home;
        startInfo.Environment.Remove("XDG_CONFIG_HOME");
        startInfo.Environment.Remove("XDG_DATA_HOME");
        startInfo.Environment.Remove("CLAUDE_CONFIG_DIR");
        startInfo.Environment.Remove("CODEX_HOME");
        // Puts the repository's Claude Code package bin folder first on PATH, so a claude command
        // is found there before anywhere else.
        startInfo.Environment["PATH"] = Path.Combine(Repository, "node_modules", "@anthropic-ai", "claude-code", "bin")
            + Path.PathSeparator + startInfo.Environment["PATH"];
        return startInfo;
    }

    public (int Code, string Output, string Error) Run(params string[] arguments)
    {
        using var process = Process.Start(StartInfo(arguments))!;
        // Closing standard input at once tells the child that no input will come.
        process.StandardInput.Close();
        // Both streams are read concurrently before waiting, so a full pipe buffer cannot block
        // the child and stall WaitForExit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(TimeSpan.FromSeconds(90)), "calrilio did not finish");
        return (process.ExitCode, output.Result, error.Result);
    }

    public void Dispose()
    {
        try
        {
            // An IOException, such as a file still held open by a child process, is swallowed so
            // that cleanup never fails a test.
            Directory.Delete(_root, recursive: true);
        }
        catch (IOException)
        {
        }
    }

    private static string FindRepository()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "calrilio.slnx")))
        {
            folder = folder.Parent ?? throw new InvalidOperationException("The repository was not found.");
        }

        return folder.FullName;
    }
}
