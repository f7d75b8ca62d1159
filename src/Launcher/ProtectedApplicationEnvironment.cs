/*
 * Builds the ProcessStartInfo used to launch the protected application. The executable and working
 * directory come from the layout. Arguments are added one by one through ArgumentList, so each is
 * passed intact without manual quoting. An optional environment dictionary replaces the inherited
 * one, and three CALRILIO_* variables pass layout values to the child. For official builds,
 * profiler, startup-hook and JIT dump variables are removed as the final step, so they are dropped
 * even if inheritedEnvironment supplied them.
 */
using System.Diagnostics;

namespace AlvoZo.Launcher;

internal static class ProtectedApplicationEnvironment
{
    /// <summary>
    /// The app always starts from ContentRoot with the layout values added as CALRILIO_* variables. When
    /// inheritedEnvironment is given, it fully replaces the current process environment.
    /// </summary>
    internal static ProcessStartInfo CreateStartInfo(
        LauncherLayout layout,
        IReadOnlyList<string> arguments,
        bool officialBuild,
        IReadOnlyDictionary<string, string>? inheritedEnvironment = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(arguments);

        var startInfo = new ProcessStartInfo
        {
            FileName = layout.ProtectedApplicationPath,
            WorkingDirectory = layout.ContentRoot,
            UseShellExecute = false,
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        if (inheritedEnvironment is not null)
        {
            // Clears first, so only the supplied variables plus the CALRILIO_* ones below reach the
            // child.
            startInfo.Environment.Clear();
            foreach (var variable in inheritedEnvironment)
            {
                startInfo.Environment[variable.Key] = variable.Value;
            }
        }

        // These are set after the supplied environment is copied, so they override any same-named
        // values from it.
        startInfo.Environment["CALRILIO_STABLE_LAUNCHER_PATH"] = layout.StableLauncherPath;
        startInfo.Environment["CALRILIO_PACKAGE_ROOT"] = layout.PackageRoot;
        startInfo.Environment["CALRILIO_DISTRIBUTION_MODE"] = layout.DistributionMode;

        // Sanitizing runs after every variable is in place; the CALRILIO_* names match none of the
        // filters and are kept.
        if (officialBuild)
        {
            Sanitize(startInfo.Environment);
        }

        return startInfo;
    }

    internal static void Sanitize(IDictionary<string, string?> environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        // Keys are copied into an array first because removing entries while enumerating the live
        // key collection would throw.
        foreach (var key in environment.Keys.Where(IsInstrumentationSetting).ToArray())
        {
            environment.Remove(key);
        }
    }

    private static bool IsInstrumentationSetting(string name)
    {
        // Matching is case-insensitive, mixing exact names and prefixes; for example
        // COR_PROFILER_PATH matches through the COR_PROFILER prefix, while DOTNET_JitStdOutFile
        // must match exactly.
        return name.Equals("DOTNET_STARTUP_HOOKS", StringComparison.OrdinalIgnoreCase)
            || name.Equals("CORECLR_ENABLE_PROFILING", StringComparison.OrdinalIgnoreCase)
            || name.Equals("COR_ENABLE_PROFILING", StringComparison.OrdinalIgnoreCase)
            || name.Equals("DOTNET_ENABLE_PROFILING", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("CORECLR_PROFILER", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("COR_PROFILER", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("DOTNET_PROFILER", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("DOTNET_JitDump", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("DOTNET_JitDisasm", StringComparison.OrdinalIgnoreCase)
            || name.Equals("DOTNET_JitStdOutFile", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("COMPlus_JitDump", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("COMPlus_JitDisasm", StringComparison.OrdinalIgnoreCase)
            || name.Equals("COMPlus_JitStdOutFile", StringComparison.OrdinalIgnoreCase);
    }
}
