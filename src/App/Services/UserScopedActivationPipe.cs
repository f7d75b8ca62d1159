using System.Security.Cryptography;
using System.Text;

namespace AlvoZo.App.Services;

/// <summary>
/// The named pipe a running AlvoZo listens on. Each installation, known by its stable launcher
/// path, and each user get a pipe of their own, so a second copy or another user's AlvoZo is never
/// reached by mistake.
/// </summary>
internal static class UserScopedActivationPipe
{
    /// <summary>
    /// The pipe's name for this launcher path and the current user. Paths are compared as full
    /// paths without a trailing separator and regardless of case, and the name stays short enough
    /// for a Unix socket path.
    /// </summary>
    public static string CreateCurrentName(string stableLauncherPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stableLauncherPath);
        var launcher = Path.GetFullPath(stableLauncherPath).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        var user = Environment.UserDomainName + "\\" + Environment.UserName;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(user + "\n" + launcher));
        return "AlvoZo-" + Convert.ToHexString(hash, 0, 16);
    }

    /// <summary>
    /// Whether the pipe is open now: on Windows under <c>\\.\pipe\</c>, elsewhere as the socket
    /// .NET makes for it in the temporary folder.
    /// </summary>
    public static bool Exists(string name)
    {
        if (OperatingSystem.IsWindows())
        {
            return Directory.EnumerateFiles(@"\\.\pipe\")
                .Any(pipe => string.Equals(pipe, @"\\.\pipe\" + name, StringComparison.OrdinalIgnoreCase));
        }

        return File.Exists(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name));
    }
}
