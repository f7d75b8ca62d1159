/*
 * Works out where the running launcher, the stable launcher, the protected application, the
 * content root and the package root are, and which distribution mode applies. Discover first looks
 * for AlvoZo.App.exe beside the running launcher. It then tries the legacy layout with a "cli"
 * subfolder. Only in recovery mode does it build a layout from Velopack's locator when the
 * application file is missing; otherwise it throws FileNotFoundException. Velopack data is used
 * only when the locator reports the AlvoZo app id, an installed version and existing directories,
 * and any exception while reading it yields no Velopack layout. UserDataRoot is chosen from the
 * resulting mode.
 */
using Velopack.Locators;

namespace AlvoZo.Launcher;

internal sealed record LauncherLayout(
    string ExecutingLauncherPath,
    string StableLauncherPath,
    string ProtectedApplicationPath,
    string ContentRoot,
    string PackageRoot,
    string DistributionMode)
{
    /// <summary>
    /// Compared ordinally against the locator's AppId, and also used as the folder name under
    /// LocalApplicationData.
    /// </summary>
    private const string PackageId = "AlvoZo";
    private const string ContentLauncherFileName = "AlvoZo.Launcher.exe";
    private const string PortableStableStubFileName = "AlvoZo.exe";
    private const string ProtectedApplicationFileName = "AlvoZo.App.exe";

    /// <summary>
    /// The mode "installed", in any case, puts user data at LocalApplicationData\AlvoZo\UserData;
    /// every other mode uses PackageRoot\UserData, e.g. P\UserData for package root P.
    /// </summary>
    public string UserDataRoot => string.Equals(DistributionMode, "installed", StringComparison.OrdinalIgnoreCase)
        ? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            PackageId,
            "UserData")
        : Path.Combine(PackageRoot, "UserData");

    public static LauncherLayout Discover()
    {
        return Discover(
            GetExecutingLauncherPath(),
            allowMissingProtectedApplication: false,
            TryGetVelopackInstallLayout());
    }

    /// <summary>
    /// Same as Discover, except that a missing application file may fall back to the Velopack
    /// recovery layout instead of throwing.
    /// </summary>
    public static LauncherLayout DiscoverForRecovery()
    {
        return Discover(
            GetExecutingLauncherPath(),
            allowMissingProtectedApplication: true,
            TryGetVelopackInstallLayout());
    }

    /// <summary>
    /// Uses the given launcher path and locator instead of the process path and Velopack's global
    /// locator.
    /// </summary>
    internal static LauncherLayout DiscoverFromContentLauncher(
        string contentLauncherPath,
        IVelopackLocator locator)
    {
        return Discover(
            contentLauncherPath,
            allowMissingProtectedApplication: false,
            TryGetVelopackInstallLayout(locator));
    }

    internal static LauncherLayout Discover(
        string executingLauncherPath,
        bool allowMissingProtectedApplication,
        VelopackInstallLayout? velopackLayout)
    {
        // Normalized once so that later comparisons and directory lookups work on a full path.
        executingLauncherPath = Path.GetFullPath(executingLauncherPath);
        var contentRoot = Path.GetDirectoryName(executingLauncherPath)
            ?? throw new InvalidOperationException("Unable to determine the launcher directory.");
        var protectedApplicationPath = Path.Combine(contentRoot, ProtectedApplicationFileName);
        // An application file beside the launcher takes priority; Velopack data can then only
        // refine the roots and mode.
        if (File.Exists(protectedApplicationPath))
        {
            return CreateCurrentLayout(
                executingLauncherPath,
                contentRoot,
                protectedApplicationPath,
                velopackLayout);
        }

        // Legacy portable layout: the launcher sits in a "cli" subfolder, for example
        // X\cli\launcher.exe with the app at X\AlvoZo.App.exe. Here the launcher itself
        // serves as the stable path.
        if (string.Equals(Path.GetFileName(contentRoot), "cli", StringComparison.OrdinalIgnoreCase)
            && Directory.GetParent(contentRoot)?.FullName is { } portableContent
            && !string.IsNullOrWhiteSpace(portableContent))
        {
            var portableProtectedApplication = Path.Combine(
                portableContent,
                ProtectedApplicationFileName);
            if (File.Exists(portableProtectedApplication))
            {
                return new LauncherLayout(
                    executingLauncherPath,
                    StableLauncherPath: executingLauncherPath,
                    portableProtectedApplication,
                    portableContent,
                    PackageRoot: portableContent,
                    DistributionMode: "legacy-portable");
            }
        }

        // The recovery layout is tried only after both file-based layouts fail, and only when the
        // caller allows a missing application.
        if (allowMissingProtectedApplication
            && TryCreateRecoveryLayout(executingLauncherPath, velopackLayout, out var recoveryLayout))
        {
            return recoveryLayout;
        }

        throw new FileNotFoundException("The protected application payload is missing.");
    }

    private static string GetExecutingLauncherPath()
    {
        return Path.GetFullPath(Environment.ProcessPath
            ?? throw new InvalidOperationException("Unable to determine the launcher path."));
    }

    /// <summary>
    /// Starts from portable defaults with the running launcher as the stable path. These are
    /// replaced by Velopack values only when all of the following hold: Velopack's content
    /// directory is this content root, its package root exists and contains it, and the running
    /// file is AlvoZo.Launcher.exe in that content root.
    /// </summary>
    private static LauncherLayout CreateCurrentLayout(
        string executingLauncherPath,
        string contentRoot,
        string protectedApplicationPath,
        VelopackInstallLayout? velopackLayout)
    {
        var packageRoot = contentRoot;
        var stableLauncherPath = executingLauncherPath;
        var distributionMode = "portable";
        if (velopackLayout is not null
            && PathsEqual(velopackLayout.AppContentDirectory, contentRoot)
            && Directory.Exists(velopackLayout.PackageRoot)
            && IsSameOrChildPath(velopackLayout.PackageRoot, contentRoot)
            && PathsEqual(executingLauncherPath, Path.Combine(contentRoot, ContentLauncherFileName)))
        {
            var resolvedStableLauncherPath = GetStableStubPath(velopackLayout);
            // Once the Velopack conditions match, a missing stub is an error rather than a reason
            // to fall back to portable defaults.
            if (!File.Exists(resolvedStableLauncherPath))
            {
                throw new FileNotFoundException("The stable Velopack launcher stub is missing.");
            }

            packageRoot = velopackLayout.PackageRoot;
            stableLauncherPath = resolvedStableLauncherPath;
            distributionMode = velopackLayout.IsPortable ? "portable" : "installed";
        }

        return new LauncherLayout(
            executingLauncherPath,
            stableLauncherPath,
            protectedApplicationPath,
            contentRoot,
            packageRoot,
            distributionMode);
    }

    private static bool TryCreateRecoveryLayout(
        string executingLauncherPath,
        VelopackInstallLayout? velopackLayout,
        out LauncherLayout layout)
    {
        // Callers read the out value only when the method returns true.
        layout = null!;
        if (velopackLayout is null)
        {
            return false;
        }

        var contentRoot = Path.GetFullPath(velopackLayout.AppContentDirectory);
        var packageRoot = Path.GetFullPath(velopackLayout.PackageRoot);
        // The content root and package root must both exist and be nested, and the running file
        // must be the content launcher or the stable stub.
        if (!Directory.Exists(contentRoot)
            || !Directory.Exists(packageRoot)
            || !IsSameOrChildPath(packageRoot, contentRoot)
            || !IsExpectedLauncherPath(executingLauncherPath, contentRoot, velopackLayout))
        {
            return false;
        }

        var stableLauncherPath = GetStableStubPath(velopackLayout);
        var contentLauncherPath = Path.Combine(contentRoot, ContentLauncherFileName);
        // Unlike the normal path, the stable stub must exist here. The protected application
        // itself is not required, which is what makes this a recovery layout.
        if (!File.Exists(stableLauncherPath)
            || (!PathsEqual(executingLauncherPath, stableLauncherPath)
                && !PathsEqual(executingLauncherPath, contentLauncherPath)))
        {
            return false;
        }

        // ProtectedApplicationPath may point at a file that does not exist yet.
        layout = new LauncherLayout(
            executingLauncherPath,
            stableLauncherPath,
            Path.Combine(contentRoot, ProtectedApplicationFileName),
            contentRoot,
            packageRoot,
            velopackLayout.IsPortable ? "portable" : "installed");
        return true;
    }

    private static bool IsExpectedLauncherPath(
        string executingLauncherPath,
        string contentRoot,
        VelopackInstallLayout velopackLayout)
    {
        return PathsEqual(executingLauncherPath, Path.Combine(contentRoot, ContentLauncherFileName))
            || PathsEqual(executingLauncherPath, GetStableStubPath(velopackLayout));
    }

    /// <summary>
    /// In a portable package the stub is "AlvoZo.exe" at the package root. When
    /// installed, the stub carries the same file name as the content launcher, but sits at the
    /// package root.
    /// </summary>
    private static string GetStableStubPath(VelopackInstallLayout velopackLayout)
    {
        // For example, with package root P an installed layout gives P\AlvoZo.Launcher.exe and a
        // portable one gives P\AlvoZo.exe.
        var fileName = velopackLayout.IsPortable
            ? PortableStableStubFileName
            : ContentLauncherFileName;
        return Path.Combine(velopackLayout.PackageRoot, fileName);
    }

    private static VelopackInstallLayout? TryGetVelopackInstallLayout()
    {
        try
        {
            // Reading Velopack's global locator can throw; any exception here means no Velopack
            // layout.
            return VelopackLocator.IsCurrentSet
                ? TryGetVelopackInstallLayout(VelopackLocator.Current)
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static VelopackInstallLayout? TryGetVelopackInstallLayout(IVelopackLocator? locator)
    {
        try
        {
            // Rejects a locator that has no installed version, belongs to another app id, or lacks
            // either directory.
            if (locator is null
                || locator.CurrentlyInstalledVersion is null
                || !string.Equals(locator.AppId, PackageId, StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(locator.AppContentDir)
                || string.IsNullOrWhiteSpace(locator.RootAppDir))
            {
                return null;
            }

            var appContentDirectory = Path.GetFullPath(locator.AppContentDir);
            var packageRoot = Path.GetFullPath(locator.RootAppDir);
            if (!Directory.Exists(appContentDirectory) || !Directory.Exists(packageRoot))
            {
                return null;
            }

            return new VelopackInstallLayout(
                appContentDirectory,
                packageRoot,
                locator.IsPortable);
        }
        catch
        {
            return null;
        }
    }

    private static bool IsSameOrChildPath(string parentPath, string candidatePath)
    {
        // For parent C:\A, candidate C:\A gives "." and C:\A\B gives "B", both true; C:\C gives
        // "..\C", and a path on another drive stays rooted, both false.
        var relativePath = Path.GetRelativePath(parentPath, candidatePath);
        return string.Equals(relativePath, ".", StringComparison.Ordinal)
            || (!Path.IsPathRooted(relativePath)
                && !string.Equals(relativePath, "..", StringComparison.Ordinal)
                && !relativePath.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal));
    }

    internal static bool PathsEqual(string left, string right)
    {
        // Compares full paths case-insensitively, ignoring one or more trailing separators, so
        // C:\A\ and c:\a count as equal.
        return string.Equals(
            Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// TryGetVelopackInstallLayout fills this record with full paths that existed when they were
/// checked.
/// </summary>
internal sealed record VelopackInstallLayout(
    string AppContentDirectory,
    string PackageRoot,
    bool IsPortable);
