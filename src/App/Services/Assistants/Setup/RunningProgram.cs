namespace AlvoZo.App.Services.Assistants.Setup;

/// <summary>
/// A running process of one of the AI apps' program names. Path and StartedUtc are null where
/// they cannot be read.
/// </summary>
internal sealed record RunningProgram(string Name, string? Path, DateTime? StartedUtc);
