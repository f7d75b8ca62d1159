using AlvoZo.App.Services.Build;
using AlvoZo.Cli;

namespace Calrilio.Tests;

public sealed class BuildTests
{
    /// <summary>
    /// Runs "build" in process with Home as the current folder, so relative paths resolve inside
    /// Home; discovery looks only at this installation's copy of calrilio.exe.
    /// </summary>
    private static (int Code, string Output, string Error) Build(Installation installation, params string[] arguments)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var build = new BuildCommand(output, error,
            () => CalrilioInstallation.Discover(installation.Calrilio, null), installation.Home);
        // The relay delegate throws, so a test fails loudly if "build" is ever routed anywhere but
        // the build handler.
        var host = new CommandLineHost(output, error, _ => throw new InvalidOperationException("not the relay"), build.RunAsync);
        var code = host.RunAsync(["build", .. arguments]).GetAwaiter().GetResult();
        return (code, output.ToString(), error.ToString());
    }

    [Fact]
    public void BuildStartsAlvoZoAndRelaysItsLogAndExitCode()
    {
        using var installation = new Installation();
        installation.Write("pack.dctproj", "<project />");

        // Both paths are relative, which is why the log is compared against InHome.
        var (code, output, _) = Build(installation, "pack.dctproj", "--target", "singleplayer", "--output", "built", "--leave-out-broken");

        Assert.Equal(0, code);
        Assert.Contains("Project: " + installation.InHome("pack.dctproj"), output);
        Assert.Contains("Output folder: " + installation.InHome("built"), output);
        Assert.Contains("Target: Singleplayer", output);
        Assert.Contains("Option: --leave-out-broken", output);

        // A missing project file exits 6, apart from both the usage code 2 and the not-installed
        // code 1.
        var missing = Build(installation, "missing.dctproj");
        Assert.Equal(6, missing.Code);
        Assert.Contains("does not exist", missing.Error);
    }

    [Fact]
    public void WithoutAlvoZoBesideItBuildSaysToReinstall()
    {
        using var installation = new Installation(withApplication: false);
        installation.Write("pack.dctproj", "<project />");

        var (code, _, error) = Build(installation, "pack.dctproj");

        Assert.Equal(1, code);
        Assert.Equal("calrilio: AlvoZo is not installed beside calrilio.exe; reinstall it." + Environment.NewLine, error);
    }

    [Theory]
    [InlineData("'xbox' is not a target; use fivem or singleplayer.", "pack.dctproj", "--target", "xbox")]
    [InlineData("'newest' is not an edition; use legacy, enhanced or both.", "pack.dctproj", "--edition", "newest")]
    [InlineData("'--edition' needs a value.", "pack.dctproj", "--edition")]
    [InlineData("'--target' is given twice.", "pack.dctproj", "--target", "fivem", "--target", "fivem")]
    [InlineData("'--replace-output' is given twice.", "--replace-output", "pack.dctproj", "--replace-output")]
    [InlineData("'calrilio build' takes one project file; 'other.dctproj' is one too many.", "pack.dctproj", "other.dctproj")]
    [InlineData("'calrilio build' needs the project file to build.", "--output", "built")]
    [InlineData("Unknown option '--frob'.", "pack.dctproj", "--frob")]
    public void ParseRefusesWhatTheUsageDoesNotDescribe(string message, params string[] arguments)
    {
        Assert.Null(CommandLineBuildArguments.Parse(arguments, out var error));
        Assert.Equal(message, error);
    }

    [Fact]
    public void ParseReadsTheApplicationArgumentsBackIntoTheSameArguments()
    {
        var arguments = CommandLineBuildArguments.Parse(
            ["--edition", "enhanced", "/p/pack.dctproj", "--target", "fivem", "--output", "/p/out dir", "--replace-output",
                "--accept-enhanced-warning", "--leave-out-broken", "--accept-singleplayer-ymt-warning"], out _)!;
        var application = arguments.ToApplicationArguments();

        Assert.Equal("--build", application[0]);
        // Round trip: dropping the leading "--build" must parse back to an equal record, so every
        // option set above has to be written out again.
        Assert.Equal(arguments, CommandLineBuildArguments.Parse(application.Skip(1).ToArray(), out _));
        var plain = new CommandLineBuildArguments("/p/pack.dctproj");
        // Options left at their defaults add nothing after the project path.
        Assert.Equal(["--build", "/p/pack.dctproj"], plain.ToApplicationArguments());
    }

    [Fact]
    public void RelativePathsAreMadeAbsoluteAgainstTheCurrentFolder()
    {
        var current = Path.Combine(Path.GetTempPath(), "work");
        // Discovery throws here, so Resolve must not need the installation.
        var command = new BuildCommand(TextWriter.Null, TextWriter.Null, () => throw new InvalidOperationException(), current);

        var parsed = CommandLineBuildArguments.Parse(["pack.dctproj", "--output", "../built"], out _)!;
        Assert.Equal("pack.dctproj", parsed.ProjectPath);
        var resolved = command.Resolve(parsed);

        Assert.Equal(Path.Combine(current, "pack.dctproj"), resolved.ProjectPath);
        // "../built" climbs out of "work", landing directly in the temp folder.
        Assert.Equal(Path.Combine(Path.GetTempPath(), "built"), resolved.OutputFolder);
        // An absent output folder stays null instead of defaulting to the current folder.
        Assert.Null(command.Resolve(parsed with { OutputFolder = null }).OutputFolder);
    }
}
