using System;
using System.IO;
using System.Diagnostics;
using AlvoZo.App.Services;
using Velopack.Locators;
using AlvoZo.Launcher;

namespace AlvoZo.Cli;

/// <summary>
/// The Velopack application that <c>calrilio.exe</c> was installed alongside. <c>calrilio</c> does not carry a
/// private copy of the renderer or the tool: asking a package for its message loop starts the same
/// application the user starts from the desktop shortcut, inside the existing Velopack installation,
/// rather than a second instance of the same files unpacked somewhere else.
/// </summary>
internal sealed class CalrilioInstallation
{
    internal const string ContentLauncherFileName = "AlvoZo.Launcher.exe";

    private CalrilioInstallation(LauncherLayout layout)
    {
        Layout = layout;
    }

    public LauncherLayout Layout { get; }

    public string StableLauncherPath => Layout.StableLauncherPath;

    public string UserDataRoot => Layout.UserDataRoot;

    /// <summary>
    /// Resolves the package containing the currently running <c>calrilio.exe</c>.
    /// </summary>
    public static CalrilioInstallation DiscoverCurrent()
    {
        // Everything else is located relative to this executable, so without its path there is
        // nothing to discover.
        var processPath = Environment.ProcessPath
            ?? throw new InvalidOperationException("Unable to determine the path of calrilio.exe.");

        IVelopackLocator? locator = null;
        try
        {
            // The locator is optional; if creating it fails in one of these ways, discovery
            // carries on without it.
            locator = VelopackLocator.CreateDefaultForPlatform();
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
                or InvalidOperationException or NotSupportedException or ArgumentException)
        {
            // Without a locator the layout is discovered from the folder this CLI runs from.
        }

        return Discover(processPath, locator);
    }

    internal static CalrilioInstallation Discover(string commandLineHostPath, IVelopackLocator? locator)
    {
        // The full path is taken first so a relative process path still gives the right folder.
        var bundleDirectory = Path.GetDirectoryName(Path.GetFullPath(commandLineHostPath))
            ?? throw new InvalidOperationException("Unable to determine the folder of calrilio.exe.");

        // The layout is worked out from the content launcher expected next to calrilio.exe, not from
        // calrilio.exe itself.
        return new CalrilioInstallation(LauncherLayout.DiscoverFromContentLauncher(
            Path.Combine(bundleDirectory, ContentLauncherFileName),
            locator));
    }

    public void StartApplication()
    {
        // Checked up front so a missing launcher gives a clear file-not-found error rather than a
        // shell error from the start call.
        if (!File.Exists(StableLauncherPath))
        {
            throw new FileNotFoundException(
                "The AlvoZo launcher is missing.", StableLauncherPath);
        }

        // This runs before the start call because the child inherits this process's environment.
        RestoreWindowsDirectory(Environment.GetEnvironmentVariable, Environment.SetEnvironmentVariable);

        // The process handle is released right away; calrilio does not wait for the app and confirms it
        // is up through the pipe instead.
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = StableLauncherPath,
            WorkingDirectory = Layout.PackageRoot,
            UseShellExecute = true,
        });
    }

    /// <summary>
    /// Puts back <c>windir</c> when the environment lacks it, taking it from <c>SystemRoot</c> or,
    /// failing that, from the Windows folder.
    /// </summary>
    internal static void RestoreWindowsDirectory(Func<string, string?> read, Action<string, string> write)
    {
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(write);

        // An existing non-blank value is always left as it is.
        if (!string.IsNullOrWhiteSpace(read("windir")))
        {
            return;
        }

        var systemRoot = read("SystemRoot");
        if (string.IsNullOrWhiteSpace(systemRoot))
        {
            systemRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        }

        // If neither source gives a path, nothing is written rather than setting an empty value.
        if (!string.IsNullOrWhiteSpace(systemRoot))
        {
            write("windir", systemRoot);
        }
    }
}
