namespace AlvoZo.App.Services.Assistants.Setup;

/// <summary>
/// How an AI app's own command ended: its exit code, its standard output and error together, and
/// whether it was stopped for taking longer than AssistantSetupEnvironment.CommandTimeout.
/// </summary>
internal sealed record SetupCommandResult(int ExitCode, string Output, bool TimedOut);
