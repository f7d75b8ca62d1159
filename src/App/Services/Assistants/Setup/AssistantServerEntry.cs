using AlvoZo.Launcher;

namespace AlvoZo.App.Services.Assistants.Setup;

/// <summary>
/// One server entry in an AI app's settings: the program it starts and its arguments.
/// </summary>
internal sealed record AssistantServerEntry(string Command, IReadOnlyList<string> Args)
{
    /// <summary>
    /// True when the app keeps the entry but has it switched off.
    /// </summary>
    public bool Disabled { get; init; }

    /// <summary>
    /// The entry that starts this copy: its calrilio.exe with the one argument <c>mcp</c>.
    /// </summary>
    public static AssistantServerEntry For(string commandLineHostPath) => new(commandLineHostPath, ["mcp"]);

    /// <summary>
    /// True when the command names the same file as <paramref name="commandLineHostPath"/>, compared
    /// as full paths the way the launcher compares them, and the arguments are exactly <c>mcp</c>.
    /// </summary>
    public bool StartsThisCopy(string? commandLineHostPath) =>
        commandLineHostPath is not null
        && Command.Length > 0
        && Args.Count == 1
        && string.Equals(Args[0], "mcp", StringComparison.Ordinal)
        && LauncherLayout.PathsEqual(Command, commandLineHostPath);
}
