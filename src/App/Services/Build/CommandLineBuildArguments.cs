namespace AlvoZo.App.Services.Build;

/// <summary>
/// What <c>calrilio build</c> was asked to do, as its usage describes it. A value left null or
/// false leaves the project's own setting, or the Build window's question, in force.
/// </summary>
/// <param name="ProjectPath">The project file to build.</param>
/// <param name="OutputFolder">The folder to build into instead of the project's.</param>
/// <param name="Target">The target to build instead of the project's.</param>
/// <param name="Edition">The FiveM edition to build instead of the project's.</param>
/// <param name="ReplaceOutput">--replace-output.</param>
/// <param name="AcceptEnhancedWarning">--accept-enhanced-warning.</param>
/// <param name="LeaveOutBroken">--leave-out-broken.</param>
/// <param name="AcceptSingleplayerYmtWarning">--accept-singleplayer-ymt-warning.</param>
internal sealed record CommandLineBuildArguments(
    string ProjectPath,
    string? OutputFolder = null,
    CommandLineBuildTarget? Target = null,
    CommandLineBuildEdition? Edition = null,
    bool ReplaceOutput = false,
    bool AcceptEnhancedWarning = false,
    bool LeaveOutBroken = false,
    bool AcceptSingleplayerYmtWarning = false)
{
    /// <summary>
    /// The argument that starts AlvoZo.App.exe as a build rather than as the window.
    /// </summary>
    public const string BuildOption = "--build";

    private static readonly Dictionary<string, CommandLineBuildTarget> Targets = new(StringComparer.Ordinal)
    {
        ["fivem"] = CommandLineBuildTarget.FiveM,
        ["singleplayer"] = CommandLineBuildTarget.Singleplayer,
    };

    private static readonly Dictionary<string, CommandLineBuildEdition> Editions = new(StringComparer.Ordinal)
    {
        ["legacy"] = CommandLineBuildEdition.Legacy,
        ["enhanced"] = CommandLineBuildEdition.Enhanced,
        ["both"] = CommandLineBuildEdition.Both,
    };

    private static readonly string[] Flags =
        ["--replace-output", "--accept-enhanced-warning", "--leave-out-broken", "--accept-singleplayer-ymt-warning"];

    /// <summary>
    /// Reads what follows <c>calrilio build</c>: one project file, each option at most once and
    /// each value one that is listed. Returns null with the error otherwise.
    /// </summary>
    public static CommandLineBuildArguments? Parse(IReadOnlyList<string> arguments, out string? error)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        string? project = null;
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var index = 0; index < arguments.Count; index++)
        {
            var argument = arguments[index];
            if (!argument.StartsWith('-'))
            {
                if (project is not null)
                {
                    return Refuse($"'calrilio build' takes one project file; '{argument}' is one too many.", out error);
                }

                project = argument;
                continue;
            }

            var takesValue = argument is "--target" or "--edition" or "--output";
            if (!takesValue && !Flags.Contains(argument))
            {
                return Refuse($"Unknown option '{argument}'.", out error);
            }

            if (values.ContainsKey(argument))
            {
                return Refuse($"'{argument}' is given twice.", out error);
            }

            if (takesValue && index + 1 == arguments.Count)
            {
                return Refuse($"'{argument}' needs a value.", out error);
            }

            values[argument] = takesValue ? arguments[++index] : string.Empty;
        }

        if (project is null)
        {
            return Refuse("'calrilio build' needs the project file to build.", out error);
        }

        CommandLineBuildTarget? target = null;
        if (values.TryGetValue("--target", out var targetName))
        {
            if (!Targets.TryGetValue(targetName, out var known))
            {
                return Refuse($"'{targetName}' is not a target; use fivem or singleplayer.", out error);
            }

            target = known;
        }

        CommandLineBuildEdition? edition = null;
        if (values.TryGetValue("--edition", out var editionName))
        {
            if (!Editions.TryGetValue(editionName, out var known))
            {
                return Refuse($"'{editionName}' is not an edition; use legacy, enhanced or both.", out error);
            }

            edition = known;
        }

        error = null;
        return new CommandLineBuildArguments(
            project,
            values.GetValueOrDefault("--output"),
            target,
            edition,
            values.ContainsKey(Flags[0]),
            values.ContainsKey(Flags[1]),
            values.ContainsKey(Flags[2]),
            values.ContainsKey(Flags[3]));
    }

    /// <summary>
    /// What AlvoZo.App.exe is started with to build: <see cref="BuildOption"/>, then a command
    /// line that <see cref="Parse"/> reads back into these same arguments.
    /// </summary>
    public IReadOnlyList<string> ToApplicationArguments()
    {
        List<string> arguments = [BuildOption, ProjectPath];
        if (Target is { } target)
        {
            arguments.AddRange(["--target", Targets.First(pair => pair.Value == target).Key]);
        }

        if (Edition is { } edition)
        {
            arguments.AddRange(["--edition", Editions.First(pair => pair.Value == edition).Key]);
        }

        if (OutputFolder is not null)
        {
            arguments.AddRange(["--output", OutputFolder]);
        }

        bool[] set = [ReplaceOutput, AcceptEnhancedWarning, LeaveOutBroken, AcceptSingleplayerYmtWarning];
        arguments.AddRange(Flags.Where((flag, index) => set[index]));
        return arguments;
    }

    private static CommandLineBuildArguments? Refuse(string message, out string? error)
    {
        error = message;
        return null;
    }
}
