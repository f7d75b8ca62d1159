namespace AlvoZo.App.Services.Build;

/// <summary>
/// The exit codes a build can end with, as the build help lists them (src/Cli/ExitCodes.cs holds
/// their names).
/// </summary>
internal static class CommandLineBuildExitCodes
{
    /// <summary>
    /// True for 0 (built) through 6 (the project cannot be opened).
    /// </summary>
    public static bool IsDefined(int code) => code is >= 0 and <= 6;
}
