/*
 * Why a setup step failed; McpSetupCommand.Failed turns each value into the printed explanation.
 */
namespace AlvoZo.App.Services.Assistants.Setup;

internal enum AssistantSetupFailure
{
    Malformed,
    Unsupported,
    CommandFailed,
    FileAccess,
    NoConfigFile,
    AppRunning,
    NotFound,
    CommandNotStarted,
    NotWritten,
    ForeignEntry
}
