using System.Globalization;

namespace AlvoZo.App.Services.Assistants.Setup;

/// <summary>
/// Reads, writes and backs up an AI app's settings file as bytes, so the editors decide every
/// byte that changes.
/// </summary>
internal static class AssistantConfigFile
{
    /// <summary>
    /// The file's bytes, or none when there is no file.
    /// </summary>
    public static byte[] ReadOrEmpty(string path) => File.Exists(path) ? File.ReadAllBytes(path) : [];

    /// <summary>
    /// Writes a temporary file beside the target and moves it over the target, so the app never
    /// reads a half-written file. The folder is made when it is missing.
    /// </summary>
    public static void WriteAtomically(string path, byte[] bytes)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(folder);
        var temporary = Path.Combine(folder, Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// Copies the file beside itself under a name that carries the time, never over an earlier
    /// backup, and returns the copy's path; null when there is no file.
    /// </summary>
    public static string? Backup(string path, DateTime utcNow)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var stamp = path + "." + utcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var backup = stamp + ".bak";
        for (var number = 2; File.Exists(backup); number++)
        {
            backup = stamp + "-" + number.ToString(CultureInfo.InvariantCulture) + ".bak";
        }

        File.Copy(path, backup, overwrite: false);
        return backup;
    }
}
