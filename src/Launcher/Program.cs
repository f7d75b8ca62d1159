using Velopack;

namespace AlvoZo.Launcher;

/// <summary>
/// AlvoZo.Launcher.exe: finds the installation it belongs to and starts AlvoZo from it, then returns.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        // Velopack's startup hook runs first: it answers the installer's own calls and sets the
        // locator the layout is discovered with.
        VelopackApp.Build().Run();
        try
        {
            var layout = LauncherLayout.Discover();
            using var process = System.Diagnostics.Process.Start(
                ProtectedApplicationEnvironment.CreateStartInfo(layout, args, officialBuild: true));
            return 0;
        }
        catch (FileNotFoundException exception)
        {
            Console.Error.WriteLine($"AlvoZo.Launcher: {exception.Message}");
            return 1;
        }
    }
}
